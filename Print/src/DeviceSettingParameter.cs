/*
 * A device setting a model offers (model JSON "parameterProperties"), chosen by "type": "number"
 * (minValue, maxValue, defaultValue, tickFrequency), "pick" (options, defaultValue) or a bool
 * (defaultValue). "pane" names the inspector pane that shows it ("Print" unless given; "hidden"
 * shows it nowhere). Labels come from the given string table:
 * DeviceSettingParameter_<identifier>_LeftColumnText, …_CheckboxTitleText, …_Option_<option>.
 */
using System.Text.Json;

namespace Print;

public abstract class DeviceSettingParameter : DeviceSettingParameter.IParameter
{
	/// <summary>
	/// What DeviceSetting needs from a parameter: its key, the pane listing it, its fallback value
	/// and its label.
	/// </summary>
	public interface IParameter
	{
		string Identifier { get; }
		string PaneIdentifier { get; }
		object DefaultValue { get; }
		string LocalizedLeftColumnText { get; }
	}

	protected readonly Essential.LocalizableTable LocalizableTable;

	/// <summary>
	/// Private, so only the nested subclasses can derive. defaultValue is the subclass's fallback,
	/// used when the JSON has no "defaultValue".
	/// </summary>
	private DeviceSettingParameter(JsonElement info, Essential.LocalizableTable localizableTable, object defaultValue)
	{
		// A missing "identifier" makes GetProperty throw KeyNotFoundException.
		Identifier = info.GetProperty("identifier").GetString()!;
		PaneIdentifier = info.TryGetProperty("pane", out var pane) ? pane.GetString()! : "Print";
		LocalizableTable = localizableTable;
		// A JSON default is converted like saved values, so a numeric default becomes a double,
		// which DefaultNumber can unbox.
		DefaultValue = info.TryGetProperty("defaultValue", out var defaultValueElement) ? ObjectToDeviceSettingValueConverter.ValueFrom(defaultValueElement) : defaultValue;
	}

	/// <summary>
	/// A missing or unrecognised "type" gives a BoolParameter.
	/// </summary>
	public static IParameter SuitableSubclassObject(JsonElement info, Essential.LocalizableTable localizableTable)
		=> (info.TryGetProperty("type", out var type) ? type.GetString() : null) switch
		{
			"number" => new NumberParameter(info, localizableTable),
			"pick" => new PickParameter(info, localizableTable),
			_ => new BoolParameter(info, localizableTable),
		};

	public string Identifier { get; }
	public string PaneIdentifier { get; }
	public object DefaultValue { get; }
	/// <summary>
	/// Falls back to the identifier when the table has no entry for the key.
	/// </summary>
	public string LocalizedLeftColumnText => LocalizableTable[$"{nameof(DeviceSettingParameter)}_{Identifier}_LeftColumnText"] ?? Identifier;

	public class NumberParameter(JsonElement info, Essential.LocalizableTable localizableTable) : DeviceSettingParameter(info, localizableTable, 0.0)
	{
		/// <summary>
		/// Omitted bounds and step give a 0–1 range with a 0.1 tick.
		/// </summary>
		public double MinValue { get; } = info.TryGetProperty("minValue", out var value) ? value.GetDouble() : 0.0;
		public double MaxValue { get; } = info.TryGetProperty("maxValue", out var value) ? value.GetDouble() : 1.0;
		public double TickFrequency { get; } = info.TryGetProperty("tickFrequency", out var value) ? value.GetDouble() : 0.1;
		/// <summary>
		/// The unbox throws if the JSON default has another kind, for example a string
		/// "defaultValue" on a number parameter; the same holds for DefaultBool and DefaultOption.
		/// </summary>
		public double DefaultNumber => (double)DefaultValue;

		/// <summary>
		/// Math.Clamp throws ArgumentException when MinValue exceeds MaxValue, for example minValue
		/// 5 with maxValue omitted (1.0).
		/// </summary>
		public double ConstrainValue(double value) => Math.Clamp(value, MinValue, MaxValue);
	}

	public class BoolParameter(JsonElement info, Essential.LocalizableTable localizableTable) : DeviceSettingParameter(info, localizableTable, false)
	{
		public bool DefaultBool => (bool)DefaultValue;
		public string LocalizedCheckboxTitleText => LocalizableTable[$"{nameof(DeviceSettingParameter)}_{Identifier}_CheckboxTitleText"] ?? Identifier;
	}

	/// <summary>
	/// When "options" is present it must hold at least one entry, because its first entry is the
	/// fallback default. Without "options", the fallback is the empty string and Options is empty.
	/// </summary>
	public class PickParameter(JsonElement info, Essential.LocalizableTable localizableTable)
		: DeviceSettingParameter(info, localizableTable, info.TryGetProperty("options", out var options) ? options[0].GetString()! : "")
	{
		public string[] Options { get; } = info.TryGetProperty("options", out var optionsElement) ? optionsElement.EnumerateArray().Select(option => option.GetString()!).ToArray() : [];
		public string DefaultOption => (string)DefaultValue;
		/// <summary>
		/// An option with no table entry falls back to the option text itself.
		/// </summary>
		public string LocalizedOptionTitle(string option) => LocalizableTable[$"{nameof(DeviceSettingParameter)}_{Identifier}_Option_{option}"] ?? option;
	}
}
