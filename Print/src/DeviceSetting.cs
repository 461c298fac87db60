/*
 * The values of a model's device settings (DeviceSettingParameter), by parameter identifier, with
 * the parameter defaults for keys never set; the undo manager reaches them by key
 * (CurrentDeviceSetting.<key>). SavedDeviceSettingsManager keeps per model the last setting
 * values and offset base across runs (UserSettings.savedDeviceSettings, JSON), and reads a kept
 * canvas and transport.
 * ObjectToDeviceSettingValueConverter reads a JSON setting value as bool, double or string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Print;

/// <summary>
/// Keys are free-form strings, so a key without a matching parameter can still be set, and GetValue
/// and Values return it.
/// </summary>
public class DeviceSetting(DeviceSettingParameter.IParameter[] parameters) : Essential.INotifyPropertyChanged_Plus, Essential.IKeyValueCodable
{
	private readonly Dictionary<string, object> _values = new();

	/// <summary>
	/// Returns null when the key is neither set nor the Identifier of any parameter. With duplicate
	/// identifiers, the first parameter's default wins.
	/// </summary>
	public object GetValue(string key) => _values.TryGetValue(key, out var value) ? value : parameters.FirstOrDefault(parameter => parameter.Identifier == key)?.DefaultValue;

	public void SetValue(string key, object value)
	{
		_values[key] = value;
		// Called unconditionally after storing, even when the stored value is the same, so
		// handlers reading GetValue see the new value.
		PropertyDidChangeForKey(key);
	}

	/// <summary>Every parameter's value, defaults included; a copy.</summary>
	public Dictionary<string, object> Values
		=> parameters.Select(parameter => parameter.Identifier).Concat(_values.Keys).Distinct().ToDictionary(key => key, key => GetValue(key));

	/// <summary>
	/// Saving writes every default too, so after LoadDictionaryForSave each of those keys counts as
	/// set and no longer follows its parameter default.
	/// </summary>
	public Dictionary<string, object> DictionaryForDocumentSaving => Values;

	/// <summary>
	/// Goes through SetValue, so one change notification is raised per entry; keys absent from the
	/// dictionary keep their current values instead of being reset.
	/// </summary>
	public void LoadDictionaryForSave(Dictionary<string, object> dictionary)
	{
		foreach (var (key, value) in dictionary)
		{
			SetValue(key, value);
		}
	}

	/// <summary>
	/// Empty IKeyValueCodable hooks, so nothing here reacts to key-path writes.
	/// </summary>
	public void WillSetObjectForKeyPath(string keyPath, object value) { }
	public void DidSetObjectForKeyPath(string keyPath, object value) { }
}

public static class SavedDeviceSettingsManager
{
	/// <summary>
	/// One model's entry in the saved JSON. The property names are the JSON keys, so renaming one
	/// loses values already saved under it.
	/// </summary>
	private class SavedModelSettings
	{
		/// <summary>
		/// Values are read back through ObjectToDeviceSettingValueConverter, so a saved number
		/// returns as a double whatever type was stored.
		/// </summary>
		public Dictionary<string, object> deviceSettingValues { get; set; } = new();
		public string? canvasIdentifier { get; set; }
		public string? transportTypeIdentifier { get; set; }
		public string? offsetBaseIdentifier { get; set; }
	}

	/// <summary>
	/// Shared by reading and writing, so values round-trip through the same converter.
	/// </summary>
	private static readonly JsonSerializerOptions JsonSerializerOptions = new() { Converters = { new ObjectToDeviceSettingValueConverter() } };

	/// <summary>
	/// Loaded on first access and then kept in memory; later changes made to
	/// UserSettings.savedDeviceSettings outside this class are not read again.
	/// </summary>
	private static Dictionary<string, SavedModelSettings>? _savedSettings;
	private static Dictionary<string, SavedModelSettings> SavedSettings
	{
		get
		{
			if (_savedSettings is null)
			{
				try
				{
					// A malformed stored string is swallowed as no saved settings, and a literal
					// JSON null also leaves the field null.
					_savedSettings = JsonSerializer.Deserialize<Dictionary<string, SavedModelSettings>>(UserSettings.Default.savedDeviceSettings, JsonSerializerOptions);
				}
				catch (JsonException)
				{
				}
				// Both cases fall back to an empty map, so the next Save overwrites the stored
				// string with only the new entries.
				_savedSettings ??= new();
			}
			return _savedSettings;
		}
	}

	/// <summary>
	/// Null when the model has never been saved.
	/// </summary>
	private static SavedModelSettings? Saved(string modelName) => SavedSettings.GetValueOrDefault(modelName);

	/// <summary>
	/// Creates the model's entry on first write and applies the change. It then rewrites the whole
	/// map, all models included, to UserSettings and persists it on every call.
	/// </summary>
	private static void Save(string modelName, Action<SavedModelSettings> change)
	{
		if (!SavedSettings.TryGetValue(modelName, out var settings))
		{
			SavedSettings[modelName] = settings = new();
		}
		change(settings);
		UserSettings.Default.savedDeviceSettings = JsonSerializer.Serialize(SavedSettings, JsonSerializerOptions);
		UserSettings.Default.Save();
	}

	/// <summary>
	/// Overwrites only this key; the model's other keys keep their saved values.
	/// </summary>
	public static void SetLastDeviceSettingValue(object value, string key, string modelName) => Save(modelName, settings => settings.deviceSettingValues[key] = value);
	public static void SetLastImageOffsetBaseIdentifier(string identifier, string modelName) => Save(modelName, settings => settings.offsetBaseIdentifier = identifier);

	/// <summary>
	/// An unknown model name yields a DeviceSetting with no parameters, holding only whatever
	/// values were saved for that name.
	/// </summary>
	public static DeviceSetting LastOrDefaultDeviceSetting(string modelName)
	{
		var deviceDescriptor = DeviceDescriptor.SupportedDeviceDescriptors.FirstOrDefault(descriptor => descriptor.ModelName == modelName);
		var deviceSetting = new DeviceSetting(deviceDescriptor?.ParameterProperties ?? []);
		if (Saved(modelName) is { } saved)
		{
			deviceSetting.LoadDictionaryForSave(saved.deviceSettingValues);
		}
		return deviceSetting;
	}

	/// <returns>The last canvas of the model, or its first canvas with <c>Exists</c> false.</returns>
	public static (IPrintCanvas Canvas, bool Exists) LastOrDefaultCanvas(DeviceDescriptor deviceDescriptor)
	{
		var identifier = Saved(deviceDescriptor.ModelName)?.canvasIdentifier;
		var canvas = deviceDescriptor.Canvases.FirstOrDefault(canvas => canvas.Identifier == identifier);
		// The model must list at least one canvas, since First() throws otherwise.
		return (canvas ?? deviceDescriptor.Canvases.First(), canvas is not null);
	}

	public static (TransportType TransportType, bool Exists) LastOrDefaultTransportType(DeviceDescriptor deviceDescriptor)
	{
		var identifier = Saved(deviceDescriptor.ModelName)?.transportTypeIdentifier;
		var exists = deviceDescriptor.TransportTypes.Any(transportType => transportType.Identifier == identifier);
		// Exists is true only when a listed transport type has the saved identifier. The type is
		// then looked up through TransportType.WithIdentifier rather than taken from the list.
		return (exists ? TransportType.WithIdentifier(identifier!) : deviceDescriptor.TransportTypes.First(), exists);
	}

	/// <returns>The last offset base of the model if still allowed, else its first allowed one (Center when it lists none).</returns>
	public static (OffsetBase OffsetBase, bool Exists) LastOrDefaultImageOffsetBase(DeviceDescriptor deviceDescriptor)
	{
		var offsetBase = OffsetBase.FromIdentifier(Saved(deviceDescriptor.ModelName)?.offsetBaseIdentifier);
		// A saved identifier that FromIdentifier no longer recognises and one the model no longer
		// allows both give Exists false.
		var exists = offsetBase is not null && deviceDescriptor.AllowedOffsetBases.Contains(offsetBase.Value);
		return (exists ? offsetBase!.Value : deviceDescriptor.AllowedOffsetBases.FirstOrDefault(OffsetBase.Center), exists);
	}
}

public class ObjectToDeviceSettingValueConverter : JsonConverter<object>
{
	/// <summary>
	/// Numbers always come back as double, so an integer 3 is read as 3.0; arrays and objects are
	/// kept as their raw JSON text.
	/// </summary>
	public static object? ValueFrom(JsonElement element) => element.ValueKind switch
	{
		JsonValueKind.True => true,
		JsonValueKind.False => false,
		JsonValueKind.Number => element.GetDouble(),
		JsonValueKind.String => element.GetString(),
		JsonValueKind.Null => null,
		_ => element.GetRawText(),
	};

	/// <summary>
	/// ParseValue consumes exactly one complete value from the reader, which the converter contract
	/// requires.
	/// </summary>
	public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		=> ValueFrom(JsonElement.ParseValue(ref reader));

	/// <summary>
	/// Serializes with the runtime type, so the value is written as its own type rather than as an
	/// object with no properties.
	/// </summary>
	public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
		=> JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
