using System;
using System.Globalization;
using System.Windows.Data;

namespace DocumentKit;

/// <summary>
///   Should be used in preferance to IValueConverter, cause need to handle null and pass
///   non-null, typed inputs/outputs.
///
///   Use as a subclass with override methods! Which means the Values. But is type safe.
/// </summary>
public abstract class TypedValueConverter<TOriginal, TConverted, TParameter> : IValueConverter
{
	public object Convert( object value, Type targetType, object parameter, CultureInfo culture = null ) =>
			Convert(
					value != null ? (TOriginal)value : default!,
					parameter != null ? (TParameter)parameter : default!,
					culture ?? CultureInfo.CurrentUICulture
			);

	public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture = null ) =>
			ConvertBack(
					value != null ? (TConverted)value : default!,
					parameter != null ? (TParameter)parameter : default!,
					culture ?? CultureInfo.CurrentUICulture
			);

	public abstract TConverted Convert( TOriginal      value, TParameter parameter, CultureInfo culture );
	public abstract TOriginal  ConvertBack( TConverted value, TParameter parameter, CultureInfo culture );
}
