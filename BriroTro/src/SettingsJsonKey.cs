/*
 * Gives typed access to a settings dictionary parsed from JSON. Each SettingsJsonKey pairs a
 * property name with the type expected for its value. The extension methods look that name up in a
 * Dictionary<string, object> and convert the stored object with JsonValueCast: a JObject is
 * deserialized into T, a long becomes int or double when T asks for one, and anything else is cast
 * directly. The static key classes group the keys by the file format version that added them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BriroTro
{
	/// <summary>
	/// The type parameter is never stored; it only lets GetValue and GetValueOrNull infer their
	/// result type from the key passed in.
	/// </summary>
	struct SettingsJsonKey<TValue>
	{
		public SettingsJsonKey(string name)
		{
			this.Name = name;
		}

		public override string ToString()
		{
			return this.Name;
		}

		public string Name;
	}

	static class SettingsJsonKeyExtensions
	{
		/// <summary>
		/// Both GetValueOrNull overloads have the same name and parameters, and C# cannot tell
		/// overloads apart by generic constraints alone, so the optional parameter of one of these
		/// types gives each overload a different signature.
		/// </summary>
		public class RequireClass<T> where T : class { }
		public class RequireStruct<T> where T : struct { }

		private static T JsonValueCast<T>(object value)
		{
			if (value is JObject) {
				return ((JObject)value).ToObject<T>();
			}
			else if (value is long) // JSON から読んだ数値型オブジェクトはこれになっていることが多い
			{
				// For example, a long 3 read through a SettingsJsonKey<int> becomes int 3 via
				// Convert.ToInt32, which throws OverflowException outside the int range.
				if (typeof(T) == typeof(int) ||
					typeof(T) == typeof(int?)
				) {
					return (T)(object)Convert.ToInt32((long)value);
				}
				else if (typeof(T) == typeof(double) || typeof(T) == typeof(double?)) {
					return (T)(object)Convert.ToDouble((long)value);
				}
			}

			// Unboxing needs the exact type, so for example a boxed long read through a bool key
			// throws InvalidCastException here.
			return (T)value;
		}

		public static T GetValue<T>(this Dictionary<string, object> dictionary, SettingsJsonKey<T> key)
		{
			// The dictionary indexer throws KeyNotFoundException when the name is absent.
			return JsonValueCast<T>(dictionary[key.Name]);
		}
		public static T? GetValueOrNull<T>(this Dictionary<string, object> dictionary, SettingsJsonKey<T> key, RequireClass<T>? _dummy = null) where T : class
		{
			var value = dictionary.GetValueOrNull(key.Name);
			if (value == null) {
				return null;
			}

			return JsonValueCast<T>(value);
		}
		/// <summary>
		/// For value types the result is Nullable&lt;T&gt;, so a null value comes back as null
		/// rather than default(T).
		/// </summary>
		public static T? GetValueOrNull<T>(this Dictionary<string, object> dictionary, SettingsJsonKey<T> key, RequireStruct<T>? _dummy = null) where T : struct
		{
			var value = dictionary.GetValueOrNull(key.Name);
			if (value == null) {
				return null;
			}

			return JsonValueCast<T>(value);
		}
	}

	/// <summary>
	/// 設定値のファイル保存情報。このファイルのトップにあるものので、
	/// ファイルフォーマット 1.0 として最初に定義されたものたち。
	/// </summary>
	class SettingsJsonKey_1_0
	{
		/// <summary>
		/// Lookups use key.Name as the dictionary key, so each string must match the JSON property
		/// name as stored.
		/// </summary>
		public static SettingsJsonKey<double> imageBitmapConversionThreshold = new SettingsJsonKey<double>("imageBitmapConversionThreshold");
		public static SettingsJsonKey<int> imageOrientation = new SettingsJsonKey<int>("imageOrientation");
		public static SettingsJsonKey<bool> flipsImageHorizontal = new SettingsJsonKey<bool>("flipsImageHorizontal");
		public static SettingsJsonKey<string> modelName = new SettingsJsonKey<string>("modelName");
		public static SettingsJsonKey<string> imageOffsetBase = new SettingsJsonKey<string>("imageOffsetBase");
		public static SettingsJsonKey<int> imageRepeatXCount = new SettingsJsonKey<int>("imageRepeatXCount");
		public static SettingsJsonKey<int> imageRepeatYCount = new SettingsJsonKey<int>("imageRepeatYCount");
		public static SettingsJsonKey<double> imageRepeatXMargin_mm = new SettingsJsonKey<double>("imageRepeatXMargin_mm");
		public static SettingsJsonKey<double> imageRepeatYMargin_mm = new SettingsJsonKey<double>("imageRepeatYMargin_mm");
		public static SettingsJsonKey<string> imageOriginalFilePath = new SettingsJsonKey<string>("imageOriginalFilePath");
		/// <summary>
		/// If the stored value is a JObject, JsonValueCast deserializes it into the requested
		/// dictionary type with ToObject.
		/// </summary>
		public static SettingsJsonKey<Dictionary<string, double>> imageOffset_mm = new SettingsJsonKey<Dictionary<string, double>>("imageOffset_mm");
		public static SettingsJsonKey<Dictionary<string, double>> imageSize_px = new SettingsJsonKey<Dictionary<string, double>>("imageSize_px");
		public static SettingsJsonKey<Dictionary<string, object>> currentDeviceSetting = new SettingsJsonKey<Dictionary<string, object>>("currentDeviceSetting");
	}

	/// <summary>
	/// 設定値のファイル保存情報。このファイルのトップにあるものので、
	/// ファイルフォーマット 1.2 で追加されたもたち。
	/// </summary>
	class SettingsJsonKey_1_2
	{
		public static SettingsJsonKey<bool> usesMinimumSeparatedXMargin = new SettingsJsonKey<bool>("usesMinimumSeparatedXMargin");
		public static SettingsJsonKey<bool> usesMaximumBlackXLength = new SettingsJsonKey<bool>("usesMaximumBlackXLength");
		public static SettingsJsonKey<double> minimumSeparatedXMargin_mm = new SettingsJsonKey<double>("minimumSeparatedXMargin_mm");
		public static SettingsJsonKey<double> maximumBlackXLength_mm = new SettingsJsonKey<double>("maximumBlackXLength_mm");
	}

	/// <summary>
	/// 設定値のファイル保存情報。このファイルのトップにあるものので、
	/// ファイルフォーマット 1.3 で追加されたもたち。
	/// </summary>
	class SettingsJsonKey_1_3
	{
		public static SettingsJsonKey<int> imageBitmapExpansionLevel = new SettingsJsonKey<int>("imageBitmapExpansionLevel");
	}

	/// <summary>
	/// 設定値のファイル保存情報。このファイルのトップにあるものので、
	/// ファイルフォーマット 1.5 で追加されたもたち。
	/// </summary>
	class SettingsJsonKey_1_5
	{
		public static SettingsJsonKey<string> minimumApplicationVersion = new SettingsJsonKey<string>("minimumApplicationVersion");
		public static SettingsJsonKey<double> additionalWhitespaceLength_start_mm = new SettingsJsonKey<double>("additionalWhitespaceLength_start_mm");
		public static SettingsJsonKey<double> additionalWhitespaceLength_end_mm = new SettingsJsonKey<double>("additionalWhitespaceLength_end_mm");
	}

	/// <summary>
	/// 設定値のファイル保存情報。このファイルのトップにあるものので、
	/// ファイルフォーマット 1.6 で追加されたもたち。
	/// </summary>
	class SettingsJsonKey_1_6
	{
		public static SettingsJsonKey<string> canvasIdentifier = new SettingsJsonKey<string>("canvasIdentifier");
	}
}
