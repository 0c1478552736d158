/*
 * Binds an enum property to radio-button booleans: true when the value equals the member named by
 * the converter parameter, and that member is written back when checked.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Oblera.Wpf.Common
{
	public class EnumBooleanConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A non-string parameter or undefined value gives UnsetValue. Example: CombineAll with
			// parameter "CombineAll" gives true, with "CombineNone" false; the parameter must name
			// a member of the value's enum.
			var parameterString = parameter as string;
			if (parameterString == null)
				return DependencyProperty.UnsetValue;

			if (Enum.IsDefined(value.GetType(), value) == false)
				return DependencyProperty.UnsetValue;

			return Enum.Parse(value.GetType(), parameterString).Equals(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var parameterString = parameter as string;
			if (parameterString == null)
				return DependencyProperty.UnsetValue;

			// A checked button gives the member named by the parameter; an unchecked one leaves the value alone.
			return value is true ? Enum.Parse(targetType, parameterString) : Binding.DoNothing;
		}

		#endregion
	}
}
