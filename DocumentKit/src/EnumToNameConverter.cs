/*
 * Two-way converter between a nullable enum and its member name, with null passing through
 * unchanged in both directions.
 */
using System;
using System.Globalization;

namespace DocumentKit;

public class EnumToNameConverter<TEnum, TParameter> : TypedValueConverter<TEnum?, string?, TParameter>
		where TEnum : struct
{
	public override string? Convert(TEnum? value, TParameter parameter, CultureInfo culture) {
		if (!value.HasValue) {
			return null;
		}
		return Enum.GetName(typeof(TEnum), value);
	}

	public override TEnum? ConvertBack(string? value, TParameter parameter, CultureInfo culture) {
		if (value == null) {
			return null;
		}
		// Parsing ignores case, so "warning" matches Warning; an unknown name throws.
		return (TEnum)Enum.Parse(typeof(TEnum), value, ignoreCase: true);
	}
}
