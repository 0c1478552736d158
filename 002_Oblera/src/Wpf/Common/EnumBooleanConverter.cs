using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Oblera.Wpf.Common
{
	/// <summary>
	/// Maps an enum value to a bool for each member named by the converter parameter, so one enum
	/// property can drive a set of radio buttons.
	/// </summary>
	public class EnumBooleanConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var parameterString = parameter as string;
			if (parameterString == null)
				return DependencyProperty.UnsetValue;

			// A value that names no enum member gives UnsetValue.
			if (Enum.IsDefined(value.GetType(), value) == false)
				return DependencyProperty.UnsetValue;

			// Throws if the parameter names no member of the enum.
			return Enum.Parse(value.GetType(), parameterString).Equals(value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var parameterString = parameter as string;
			if (parameterString == null)
				return DependencyProperty.UnsetValue;

			// Returns the member named by the parameter, whatever bool value came in.
			return Enum.Parse(targetType, parameterString);
		}

		#endregion
	}
}
