/*
 * WPF binding converters that map a bool to a strikethrough decoration or to a Visibility value.
 * The Visibility converters treat null and non-bool input as false, and their ConvertBack treats
 * only Visible as the shown state.
 */
using System;
using ck;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Animation;

namespace IpCameraViewer.Tools
{
	[ValueConversion(typeof(bool), typeof(TextDecorationCollection))]
	public class TextDecorationConverter : IValueConverter
	{
		/// <summary>
		/// The direct cast throws for null or non-bool input. Returning null means no decoration.
		/// </summary>
		public object Convert(object value, Type targetType, object para, CultureInfo culture)
		{
			if ((bool)value)
				return TextDecorations.Strikethrough;
			else
				return null;
		}

		public object ConvertBack(object value, Type targetType, object para, CultureInfo culture)
		{
			return new NotImplementedException();
		}
	}

	public class BoolToVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Virtual so BoolToHiddenConverter can return Hidden, which keeps the element's layout
		/// space, instead of Collapsed. The subclass inherits this ConvertBack.
		/// </summary>
		public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if ((value is bool) && ((bool)value))
				return Visibility.Visible;
			else
				return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is Visibility && (Visibility)value == Visibility.Visible)
				return true;
			else
				return false;
		}
	}

	public class BoolToHiddenConverter : BoolToVisibilityConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if ((value is bool) && ((bool)value))
				return Visibility.Visible;
			else
				return Visibility.Hidden;
		}
	}

	/// <summary>
	/// The inverse mapping: only true collapses. ConvertBack gives false for Visible and true for
	/// any other value.
	/// </summary>
	public class ReverseBoolToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is bool) || !(bool)value)
				return Visibility.Visible;
			else
				return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is Visibility && (Visibility)value == Visibility.Visible)
				return false;
			else
				return true;

		}
	}

}
