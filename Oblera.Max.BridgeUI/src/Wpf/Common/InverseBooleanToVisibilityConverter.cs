/*
 * Maps booleans to visibility the inverse way and acts as its own markup extension, so XAML can
 * use it without a resource entry.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Oblera.Wpf.Common
{
	[ValueConversion(typeof(bool), typeof(Visibility))]
	public class InverseBooleanToVisibilityConverter : MarkupExtension, IValueConverter
	{
		private static InverseBooleanToVisibilityConverter _instance;

		/// <summary>
		/// True gives Collapsed; false, a null bool? or any non-bool value gives Visible.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			bool b = false;
			if (value is bool)
				b = (bool)value;
			else if (value is bool?)
			{
				var nullable = (bool?)value;
				b = nullable.HasValue && nullable.Value;
			}
			return b ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Visible gives false; Hidden, Collapsed or a non-Visibility value gives true.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is Visibility)
				return ((Visibility)value) != Visibility.Visible;
			return true;
		}

		/// <summary>
		/// Every XAML use shares one instance, created on first use.
		/// </summary>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return _instance ?? (_instance = new InverseBooleanToVisibilityConverter());
		}
	}
}
