// Stand-in for the MahApps.Metro library, which no registry here serves: only the members this app
// calls. MetroWindow draws its own title bar (WindowChrome), whose height TitlebarHeight sets, and
// shows the flyouts of its Flyouts control above its content.
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls.Dialogs")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MahApps.Metro.Controls
{
	public class MetroWindow : Window
	{
		static MetroWindow()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
		}

		public static readonly DependencyProperty TitlebarHeightProperty = DependencyProperty.Register(nameof(TitlebarHeight), typeof(int), typeof(MetroWindow), new PropertyMetadata(30, (d, e) => ((MetroWindow)d).UpdateTitleBar()));
		public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, (d, e) => ((MetroWindow)d).UpdateTitleBar()));
		// A window without a frame covers the whole screen when maximized, taskbar included.
		public static readonly DependencyProperty IgnoreTaskbarOnMaximizeProperty = DependencyProperty.Register(nameof(IgnoreTaskbarOnMaximize), typeof(bool), typeof(MetroWindow), new PropertyMetadata(false, (d, e) => ((Window)d).WindowStyle = (bool)e.NewValue ? WindowStyle.None : WindowStyle.SingleBorderWindow));
		public static readonly DependencyProperty FlyoutsProperty = DependencyProperty.Register(nameof(Flyouts), typeof(FlyoutsControl), typeof(MetroWindow), new PropertyMetadata(null, OnFlyoutsChanged));
		public static readonly RoutedEvent FlyoutsStatusChangedEvent = EventManager.RegisterRoutedEvent(nameof(FlyoutsStatusChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MetroWindow));

		private readonly WindowChrome _chrome = new WindowChrome { ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false };
		private FrameworkElement _titleBar;
		internal int OpenDialogs;

		public MetroWindow()
		{
			WindowChrome.SetWindowChrome(this, _chrome);
			UpdateTitleBar();
		}

		public int TitlebarHeight { get => (int)GetValue(TitlebarHeightProperty); set => SetValue(TitlebarHeightProperty, value); }
		public bool ShowTitleBar { get => (bool)GetValue(ShowTitleBarProperty); set => SetValue(ShowTitleBarProperty, value); }
		public bool IgnoreTaskbarOnMaximize { get => (bool)GetValue(IgnoreTaskbarOnMaximizeProperty); set => SetValue(IgnoreTaskbarOnMaximizeProperty, value); }
		public FlyoutsControl Flyouts { get => (FlyoutsControl)GetValue(FlyoutsProperty); set => SetValue(FlyoutsProperty, value); }
		public bool IsAnyDialogOpen => OpenDialogs > 0;

		/// <summary>Raised when a flyout of this window opens or closes.</summary>
		public event RoutedEventHandler FlyoutsStatusChanged { add => AddHandler(FlyoutsStatusChangedEvent, value); remove => RemoveHandler(FlyoutsStatusChangedEvent, value); }

		// The flyouts are logical children, so they inherit the DataContext and find the window's names.
		protected override IEnumerator LogicalChildren => new[] { Content, Flyouts }.Where(c => c != null).GetEnumerator();

		private static void OnFlyoutsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var window = (MetroWindow)d;
			window.RemoveLogicalChild(e.OldValue);
			window.AddLogicalChild(e.NewValue);
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_titleBar = GetTemplateChild("PART_TitleBar") as FrameworkElement;
			if (GetTemplateChild("PART_Min") is Button min)
				min.Click += (s, e) => WindowState = WindowState.Minimized;
			if (GetTemplateChild("PART_Max") is Button max)
				max.Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
			if (GetTemplateChild("PART_Close") is Button close)
				close.Click += (s, e) => Close();
			UpdateTitleBar();
		}

		private void UpdateTitleBar()
		{
			var height = ShowTitleBar ? System.Math.Max(0, TitlebarHeight) : 0;
			_chrome.CaptionHeight = height;
			if (_titleBar != null)
			{
				_titleBar.Height = height;
				_titleBar.Visibility = height > 0 ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}

	/// <summary>Holds a window's flyouts, laid over one another.</summary>
	public class FlyoutsControl : ItemsControl
	{
		static FlyoutsControl()
		{
			ItemsPanelProperty.OverrideMetadata(typeof(FlyoutsControl), new FrameworkPropertyMetadata(new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)))));
		}
	}

	public enum Position { Left, Right }

	/// <summary>A panel at the window's left or right edge, shown while IsOpen.</summary>
	public class Flyout : HeaderedContentControl
	{
		static Flyout()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
		}

		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((Flyout)d).OnIsOpenChanged()));
		public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(Position), typeof(Flyout), new PropertyMetadata(Position.Left, (d, e) => ((Flyout)d).HorizontalAlignment = (Position)e.NewValue == Position.Left ? HorizontalAlignment.Left : HorizontalAlignment.Right));
		public static readonly RoutedEvent IsOpenChangedEvent = EventManager.RegisterRoutedEvent(nameof(IsOpenChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Flyout));

		public Flyout()
		{
			Visibility = Visibility.Collapsed;
			HorizontalAlignment = HorizontalAlignment.Left;
		}

		public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
		public Position Position { get => (Position)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
		public event RoutedEventHandler IsOpenChanged { add => AddHandler(IsOpenChangedEvent, value); remove => RemoveHandler(IsOpenChangedEvent, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("PART_Close") is Button close)
				close.Click += (s, e) => IsOpen = false;
		}

		private void OnIsOpenChanged()
		{
			Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
			RaiseEvent(new RoutedEventArgs(IsOpenChangedEvent, this));
			(Window.GetWindow(this) as MetroWindow)?.RaiseEvent(new RoutedEventArgs(MetroWindow.FlyoutsStatusChangedEvent, this));
		}
	}
}
