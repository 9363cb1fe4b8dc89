// Stand-in for the MahApps.Metro library, which no registry here serves: only the controls and
// members this app calls. Their looks are in Themes/Generic.xaml.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
	/// <summary>An on/off switch with a header; Click comes after IsChecked has changed.</summary>
	public class ToggleSwitch : ToggleButton
	{
		static ToggleSwitch()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
		}

		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(ToggleSwitch));
		public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
	}

	/// <summary>A number box with up and down buttons; Value stays within Minimum..Maximum, null when empty.</summary>
	public class NumericUpDown : Control
	{
		static NumericUpDown()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
		}

		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));
		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

		private TextBox _text;

		public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
		public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
		public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
		public event RoutedPropertyChangedEventHandler<double?> ValueChanged { add => AddHandler(ValueChangedEvent, value); remove => RemoveHandler(ValueChangedEvent, value); }

		private static object CoerceValue(DependencyObject d, object value)
		{
			var n = (NumericUpDown)d;
			return value == null ? null : (object)Math.Max(n.Minimum, Math.Min(n.Maximum, (double)value));
		}

		private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var n = (NumericUpDown)d;
			n.ShowValue();
			n.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_text = GetTemplateChild("PART_TextBox") as TextBox;
			if (_text != null)
			{
				_text.LostFocus += (s, e) => Commit();
				_text.KeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(); };
			}
			if (GetTemplateChild("PART_Up") is ButtonBase up)
				up.Click += (s, e) => Value = (Value ?? 0) + 1;
			if (GetTemplateChild("PART_Down") is ButtonBase down)
				down.Click += (s, e) => Value = (Value ?? 0) - 1;
			ShowValue();
		}

		private void Commit()
		{
			if (string.IsNullOrWhiteSpace(_text.Text))
				Value = null;
			else if (double.TryParse(_text.Text, out var v))
				Value = v;
			ShowValue();
		}

		private void ShowValue()
		{
			if (_text != null)
				_text.Text = Value?.ToString();
		}
	}

	/// <summary>A time of day typed as hh:mm; a text that is no time of day leaves SelectedTime as it was.</summary>
	public class TimePicker : TextBox
	{
		public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan?), typeof(TimePicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowTime()));

		public TimeSpan? SelectedTime { get => (TimeSpan?)GetValue(SelectedTimeProperty); set => SetValue(SelectedTimeProperty, value); }

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			Commit();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Key == Key.Enter)
				Commit();
		}

		private void Commit()
		{
			if (TimeSpan.TryParse(Text, out var t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1))
				SelectedTime = t;
			ShowTime();
		}

		private void ShowTime() => Text = SelectedTime?.ToString(@"hh\:mm");
	}

	/// <summary>A square button with a title at its lower left.</summary>
	public class Tile : Button
	{
		static Tile()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(Tile), new FrameworkPropertyMetadata(typeof(Tile)));
		}

		public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(Tile));
		public static readonly DependencyProperty TitleFontSizeProperty = DependencyProperty.Register(nameof(TitleFontSize), typeof(double), typeof(Tile), new PropertyMetadata(16d));
		public static readonly DependencyProperty CountFontSizeProperty = DependencyProperty.Register(nameof(CountFontSize), typeof(double), typeof(Tile), new PropertyMetadata(28d));

		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public double TitleFontSize { get => (double)GetValue(TitleFontSizeProperty); set => SetValue(TitleFontSizeProperty, value); }
		public double CountFontSize { get => (double)GetValue(CountFontSizeProperty); set => SetValue(CountFontSizeProperty, value); }
	}

	/// <summary>A spinning ring, shown while IsActive.</summary>
	public class ProgressRing : Control
	{
		static ProgressRing()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
		}

		public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing), new PropertyMetadata(true));
		public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
	}

	public class MetroProgressBar : ProgressBar
	{
	}

	/// <summary>A button that opens its items as a menu below it.</summary>
	public class DropDownButton : ContentControl
	{
		static DropDownButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DropDownButton), new FrameworkPropertyMetadata(typeof(DropDownButton)));
		}

		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(DropDownButton), new PropertyMetadata(null, (d, e) => ((DropDownButton)d)._menu.ItemsSource = (IEnumerable)e.NewValue));
		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(DropDownButton), new PropertyMetadata(null, (d, e) => ((DropDownButton)d)._menu.ItemTemplate = (DataTemplate)e.NewValue));
		public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(DropDownButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DropDownButton)d)._menu.IsOpen = (bool)e.NewValue));
		public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(nameof(Click), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DropDownButton));

		private readonly ContextMenu _menu = new ContextMenu { Placement = PlacementMode.Bottom };

		public DropDownButton()
		{
			_menu.PlacementTarget = this;
			_menu.Closed += (s, e) => IsExpanded = false;
		}

		public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
		public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
		public ItemCollection Items => _menu.Items;
		public event RoutedEventHandler Click { add => AddHandler(ClickEvent, value); remove => RemoveHandler(ClickEvent, value); }

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("PART_Button") is Button button)
				button.Click += (s, e) =>
				{
					IsExpanded = true;
					RaiseEvent(new RoutedEventArgs(ClickEvent, this));
				};
		}
	}

	public static class TreeHelper
	{
		/// <summary>The first element of type T below parent in the visual tree whose Name is childName.</summary>
		public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
		{
			for (var i = 0; parent != null && i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is T && (child as FrameworkElement)?.Name == childName)
					return (T)child;
				var below = child.FindChild<T>(childName);
				if (below != null)
					return below;
			}
			return null;
		}
	}
}
