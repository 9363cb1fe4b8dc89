// Stand-in for the Extended WPF Toolkit (Xceed), which no registry here serves: ColorPicker with
// SelectedColor and SelectedColorChanged. A drop-down of the named WPF colours (plus the selected
// colour when it has no name).
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
	public class ColorPicker : ComboBox
	{
		public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
			nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

		public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
			nameof(SelectedColorChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

		public Color? SelectedColor { get => (Color?)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

		public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
		{
			add => AddHandler(SelectedColorChangedEvent, value);
			remove => RemoveHandler(SelectedColorChangedEvent, value);
		}

		public ColorPicker()
		{
			foreach (var p in typeof(Colors).GetProperties())
				Items.Add(MakeItem((Color)p.GetValue(null), p.Name));
		}

		static ComboBoxItem MakeItem(Color color, string name)
		{
			var row = new StackPanel { Orientation = Orientation.Horizontal };
			row.Children.Add(new Border { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
			row.Children.Add(new TextBlock { Text = name });
			return new ComboBoxItem { Content = row, Tag = color };
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (SelectedItem is ComboBoxItem item) SelectedColor = (Color)item.Tag;
		}

		static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var picker = (ColorPicker)d;
			var color = (Color?)e.NewValue;
			if (color == null)
				picker.SelectedItem = null;
			else
			{
				var item = picker.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (Color)i.Tag == color.Value);
				if (item == null) picker.Items.Insert(0, item = MakeItem(color.Value, color.Value.ToString()));
				picker.SelectedItem = item;
			}
			picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, color, SelectedColorChangedEvent));
		}
	}
}
