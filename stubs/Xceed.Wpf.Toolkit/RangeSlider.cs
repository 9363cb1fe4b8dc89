// Stand-in for the Extended WPF Toolkit (Xceed), which no registry here serves: RangeSlider with
// Minimum, Maximum, LowerValue, HigherValue, their change events and the template part
// PART_TrackBackground. Two thumbs are dragged along the track; LowerValue stays <= HigherValue.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Xceed.Wpf.Toolkit
{
	public class RangeSlider : Control
	{
		const double ThumbWidth = 12;

		static readonly ControlTemplate DefaultTemplate = (ControlTemplate)XamlReader.Parse(
			"<ControlTemplate TargetType='Control' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><Grid>" +
			"<Border Name='PART_TrackBackground' Height='4' Margin='6,0' Background='Gray' VerticalAlignment='Center'/>" +
			"<Thumb Name='PART_LowerThumb' Width='12' Height='18' HorizontalAlignment='Left'/>" +
			"<Thumb Name='PART_HigherThumb' Width='12' Height='18' HorizontalAlignment='Left'/></Grid></ControlTemplate>");

		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
			nameof(Minimum), typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0, OnChanged));
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
			nameof(Maximum), typeof(double), typeof(RangeSlider), new PropertyMetadata(1.0, OnChanged));
		public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(
			nameof(LowerValue), typeof(double), typeof(RangeSlider), new PropertyMetadata(0.0, OnChanged,
				(d, v) => Math.Max(((RangeSlider)d).Minimum, Math.Min((double)v, ((RangeSlider)d).HigherValue))));
		public static readonly DependencyProperty HigherValueProperty = DependencyProperty.Register(
			nameof(HigherValue), typeof(double), typeof(RangeSlider), new PropertyMetadata(1.0, OnChanged,
				(d, v) => Math.Min(((RangeSlider)d).Maximum, Math.Max((double)v, ((RangeSlider)d).LowerValue))));

		public static readonly RoutedEvent LowerValueChangedEvent = EventManager.RegisterRoutedEvent(
			nameof(LowerValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));
		public static readonly RoutedEvent HigherValueChangedEvent = EventManager.RegisterRoutedEvent(
			nameof(HigherValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RangeSlider));

		public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
		public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
		public double LowerValue { get => (double)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }
		public double HigherValue { get => (double)GetValue(HigherValueProperty); set => SetValue(HigherValueProperty, value); }

		public event RoutedEventHandler LowerValueChanged { add => AddHandler(LowerValueChangedEvent, value); remove => RemoveHandler(LowerValueChangedEvent, value); }
		public event RoutedEventHandler HigherValueChanged { add => AddHandler(HigherValueChangedEvent, value); remove => RemoveHandler(HigherValueChangedEvent, value); }

		Thumb _lower, _higher;

		public RangeSlider()
		{
			Template = DefaultTemplate;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_lower = (Thumb)GetTemplateChild("PART_LowerThumb");
			_higher = (Thumb)GetTemplateChild("PART_HigherThumb");
			_lower.DragDelta += (s, e) => LowerValue += ValueOf(e.HorizontalChange);
			_higher.DragDelta += (s, e) => HigherValue += ValueOf(e.HorizontalChange);
			Place();
		}

		// Width the thumbs travel: the lower one ends where the higher one starts.
		double Travel => Math.Max(1, ActualWidth - 2 * ThumbWidth);

		double ValueOf(double pixels) => pixels / Travel * (Maximum - Minimum);

		void Place()
		{
			if (_lower == null) return;
			var range = Maximum - Minimum;
			_lower.Margin = new Thickness(range > 0 ? (LowerValue - Minimum) / range * Travel : 0, 0, 0, 0);
			_higher.Margin = new Thickness(ThumbWidth + (range > 0 ? (HigherValue - Minimum) / range * Travel : Travel), 0, 0, 0);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			Place();
		}

		static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var slider = (RangeSlider)d;
			if (e.Property == LowerValueProperty)
				slider.RaiseEvent(new RoutedEventArgs(LowerValueChangedEvent));
			else if (e.Property == HigherValueProperty)
				slider.RaiseEvent(new RoutedEventArgs(HigherValueChangedEvent));
			else
			{
				slider.CoerceValue(LowerValueProperty);
				slider.CoerceValue(HigherValueProperty);
			}
			slider.Place();
		}
	}
}
