/*
 * Multi-value converter that returns true when the first two bound values are equal by the first
 * value's Equals. Any further values are ignored.
 */
using System;
using System.Linq;
using System.Windows.Xps;
using System.Windows.Data;
using System.Globalization;
using Essential;
using System.Windows.Markup;
using System.Windows.Resources;
using System.Diagnostics.CodeAnalysis;

namespace DocumentKit;

public class EqualityConverter : IMultiValueConverter
{
	public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
		if (values.Length < 2) {
			return false;
		}
		// A null first value gives false, even when the second is also null.
		return values.FirstOrDefault()?.Equals(values[1]) ?? false;
	}

	public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
		throw new NotImplementedException();
	}
}
