// Stand-in for the MahApps.Metro.IconPacks library, which no registry here serves: only the icons
// and kinds this app uses. An icon draws a ring in its Foreground with the capitals of its Kind's
// name inside (e.g. "VG" for ViewGrid), 16 x 16 unless Width/Height say otherwise.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks
{
	public abstract class PackIconBase<TKind> : Control where TKind : struct
	{
		public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(TKind), typeof(PackIconBase<TKind>), new FrameworkPropertyMetadata(default(TKind), FrameworkPropertyMetadataOptions.AffectsRender));

		static PackIconBase()
		{
			ForegroundProperty.OverrideMetadata(typeof(PackIconBase<TKind>), new FrameworkPropertyMetadata((d, e) => ((UIElement)d).InvalidateVisual()));
		}

		public TKind Kind { get => (TKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

		protected override Size MeasureOverride(Size constraint) => new Size(16, 16);

		protected override void OnRender(DrawingContext dc)
		{
			var size = System.Math.Min(ActualWidth, ActualHeight);
			var centre = new Point(ActualWidth / 2, ActualHeight / 2);
			// The transparent square makes the whole icon take mouse clicks.
			dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
			dc.DrawEllipse(null, new Pen(Foreground, size / 12), centre, size * 0.45, size * 0.45);
			var letters = new string(Kind.ToString().Replace("Solid", "").Where(char.IsUpper).ToArray());
			var text = new FormattedText(letters, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size * 0.9 / (letters.Length + 0.6), Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
			dc.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height / 2));
		}
	}

	public enum PackIconMaterialKind
	{
		Android, ArrowLeft, Cloud, ContentCopy, Delete, Eye, Facebook, Filmstrip, Import, Lan, LinkVariantOff, Lock,
		OpenInNew, Pencil, Play, Plus, Record, Send, ViewGrid, ViewQuilt, VolumeHigh, Web, Webcam
	}

	public class PackIconMaterial : PackIconBase<PackIconMaterialKind>
	{
	}

	public enum PackIconFontAwesomeKind { EyeSlashSolid, EyeSolid, SyncSolid }

	public class PackIconFontAwesome : PackIconBase<PackIconFontAwesomeKind>
	{
	}
}
