/*
 * Turns JSON model definitions from the application and from connect plugins into printer model
 * descriptors, and caches the list of supported models. SupportedDeviceDescriptors gathers
 * sources, repeatedly connects each OverrideSerializedInfo onto the resolved entry named by its
 * baseModelName, then orders the results by a model-name list and drops models that are missing,
 * disabled or refused by their plugin. The constructor turns a resolved BaseSerializedInfo into
 * properties, filling defaults and looking up alert texts by the model name and its ancestors.
 * SerializedInfoConverter chooses the struct to decode by whether baseModelName is present.
 * RegisterDeviceDescriptors replaces the cache and bypasses discovery.
 */
using Essential;
using Print.Device;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Print;

/// <summary>
/// プリンタ機器のモデルごとの違いを表す。
/// </summary>
public partial class DeviceDescriptor : IEquatable<DeviceDescriptor>
{
	/// <summary>
	/// Shared by every read of serialized infos; System.Text.Json makes options read-only after
	/// their first use, so the static constructor adds the converter before any deserialization can
	/// happen.
	/// </summary>
	public static JsonSerializerOptions JsonSerializerOptions = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public static ConnectPluginManager ConnectPluginManager { get; } = new ConnectPluginManager();

	/// <summary>
	/// Null means the list has not been built yet; the SupportedDeviceDescriptors getter fills it
	/// on first access and returns the same array afterwards.
	/// </summary>
	private static DeviceDescriptor[]? _supportedDeviceDescriptors = null;

	/// <summary>
	/// Replaces the cache outright, so later reads of SupportedDeviceDescriptors return exactly
	/// these descriptors and skip all source merging.
	/// </summary>
	public static void RegisterDeviceDescriptors(IEnumerable<DeviceDescriptor> deviceDescriptors)
	{
		_supportedDeviceDescriptors = deviceDescriptors.ToArray();
	}

	static DeviceDescriptor()
	{
		_supportedDeviceDescriptors = null;
		JsonSerializerOptions.Converters.Add(new SerializedInfoConverter());
	}

	/// <remarks>
	/// 仕組みとしては、アプリは C# ランタイムが動作している間は同じローカルファイル上の追加モデルが実行途中に変化することはないものとして動作する。
	/// したがってアプリ動作中一度だけ読み込めば十分である。
	/// したがって、たとえば JSON 設定値を編集し保存されたことをシステムの通知機能で受け取って振る舞いを変更する必要はない。
	/// </remarks>
	public static DeviceDescriptor[] SupportedDeviceDescriptors
	{
		get
		{
			// The whole build runs only on the first read while the cache is null.
			if (_supportedDeviceDescriptors is null)
			{
				// modelNames decides both which models appear and their order; allSources only
				// supplies the data looked up by name.
				List<string> modelNames = [];
				List<DeviceDescriptorSource> allSources = [];

				var currentApplicationType = ApplicationType.Current as PrintDeviceApplicationType;

				// Application-supplied infos carry no plugin, and their model names are listed
				// whether or not AdditionalModelNames is set.
				var additionalModelSources = currentApplicationType?.AdditionalModelInfos?.Select(info => new DeviceDescriptorSource(info));
				if (additionalModelSources is not null)
				{
					allSources.AddRange(additionalModelSources);
					modelNames.AddRange(additionalModelSources.Select(source => source.SerializedInfo.modelName));
				}

				var pluginSource = ConnectPluginManager.Plugins.SelectMany(plugin => plugin.DeviceDescriptorSerializedInfos.Select(info => new DeviceDescriptorSource(info, plugin)));
				allSources.AddRange(pluginSource);

				// When the application declares AdditionalModelNames, that list replaces the
				// plugin model names; otherwise every plugin model is listed in plugin order.
				var additionalModelNames = currentApplicationType?.AdditionalModelNames;
				if (additionalModelNames is null)
				{
					modelNames.AddRange(pluginSource.Select(source => source.SerializedInfo.modelName));
				}
				else
				{
					modelNames.AddRange(additionalModelNames);
				}

				// Base entries are complete already and form the pool that overrides can attach
				// to.
				var allConnectedSources = allSources.Where(source => source.SerializedInfo is BaseSerializedInfo).ToList();

				var overridesSources = allSources.Where(source => source.SerializedInfo is OverrideSerializedInfo).ToList();
				// Each pass connects every override whose base is already in the pool, including
				// overrides connected earlier, so chains resolve in any order. Example: with C
				// over B over A and C listed first, pass one connects only B, pass two connects C.
				// A pass with no progress ends the loop, and any override left over is dropped.
				while (overridesSources.Count > 0)
				{
					var sources = overridesSources.ToArray();
					foreach (var source in sources)
					{
						// Casting to a nullable struct makes FirstOrDefault yield null when no
						// pool entry has the base name, instead of a default struct. When several
						// entries share the name, the first one wins.
						if ((allConnectedSources.Where(connectedSource => connectedSource.SerializedInfo.modelName == ((OverrideSerializedInfo)source.SerializedInfo).baseModelName).Select(s => (DeviceDescriptorSource?)s).FirstOrDefault()).TryGetValue(out var baseSource))
						{
							overridesSources.Remove(source);
							// The connected entry keeps the override's plugin, not the base's.
							allConnectedSources.Add(new DeviceDescriptorSource(((OverrideSerializedInfo)source.SerializedInfo).Connected((BaseSerializedInfo)baseSource.SerializedInfo), source.Plugin));
						}
					}
					if (overridesSources.Count == sources.Length) break;
				}

				// Each listed name takes the first pool entry with that name, so a name listed
				// twice yields two descriptors. A name with no entry gives null, which passes the
				// disabled filter and is removed by OfType.
				_supportedDeviceDescriptors = modelNames
				  .Select(modelName => allConnectedSources.Where(source => source.SerializedInfo.modelName == modelName).Select(s => (DeviceDescriptorSource?)s).FirstOrDefault())
				  .Where(sourceOrNull => sourceOrNull?.SerializedInfo.isDisabled != true)
				  .Select(sourceOrNull =>
				  {
					  if (sourceOrNull.TryGetValue(out var source))
					  {
						  var deviceDescriptor = new DeviceDescriptor((BaseSerializedInfo)source.SerializedInfo, source.Plugin);
						  // A plugin can refuse a descriptor; entries without a plugin are always
						  // kept.
						  if (source.Plugin?.SupportsDeviceDescriptor(deviceDescriptor) != false)
						  {
							  return deviceDescriptor;
						  }
					  }
					  return null;
				  })
				  .OfType<DeviceDescriptor>()
				  .ToArray();
			}
			return _supportedDeviceDescriptors;
		}
	}

	public DeviceDescriptor(BaseSerializedInfo serializedInfo, IConnectPlugin plugin)
	{
		ModelName = serializedInfo.modelName;

		LocalizedName = serializedInfo.displayName ?? ModelName;

		PrinterType = serializedInfo.printerType;

		// A missing printVerb falls back to the enum's zero value.
		PrintVerb = serializedInfo.printVerb ?? default;

		NeedsUserAttentionBeforePrint = serializedInfo.needsUserAttentionBeforePrint ?? false;

		// A missing or unparsable colorAbility string leaves ColorAbility at its default value.
		if (serializedInfo.colorAbility is { } colorAbilityString && Enum.TryParse(colorAbilityString, ignoreCase: true, out ColorAbility colorAbility))
		{
			ColorAbility = colorAbility;
		}

		var dpi = new Dpi(serializedInfo.dpi);
		Dpi = dpi;

		HidesDpi = serializedInfo.hidesDpi ?? false;

		HeadDotCount = serializedInfo.headDotCount ?? 1;

		HeadWidth_mm = DpiDouble.ImagePxToMm(dpi, HeadDotCount, true);

		Canvases = serializedInfo.canvases.Select(canvasInfo => new BuiltInPrintCanvas(canvasInfo, plugin)).ToArray();

		// Width and height maxima may come from different canvases: 100×50 and 80×120 mm give
		// 100×120. Max throws when canvases is empty, so every model needs at least one canvas.
		MaxPrintableSize_mm = new Size(Canvases.Max(canvas => canvas.Size_mm.Width), Canvases.Max(canvas => canvas.Size_mm.Height));

		// A model that lists no transports is treated as USB-only.
		var transportTypesStrings = serializedInfo.transportTypes ?? ["usb"];
		TransportTypes = transportTypesStrings.Select(identifier => TransportType.WithIdentifier(identifier)).ToArray();

		// Identifiers that FromIdentifier maps to null are dropped silently by OfType.
		var offsetBases = (serializedInfo.offsetBases ?? []).Select(identifier => OffsetBase.FromIdentifier(identifier)).OfType<OffsetBase>();
		AllowedOffsetBases = offsetBases.ToArray();

		// Texts come from the plugin's own table when there is a plugin, otherwise from the shared
		// print-model table.
		var localizableTable = plugin?.LocalizableTable ?? LocalizableTable.PrintModel;

		string[] ancestorModelNames = serializedInfo.ancestorModelNames ?? [];
		// The model's own name comes first, so its keys take precedence over those of its
		// ancestors.
		ancestorModelNames = [ModelName, .. ancestorModelNames];
		string? copyrightMessage = null;
		string? copyrightInformativeText = null;
		string? copyrightButtonTitle = null;
		string? completionMessage = null;
		string? completionInformativeTextFormat = null;
		foreach (var ancestorModelName in ancestorModelNames)
		{
			completionMessage ??= localizableTable["PrintCompletionAlert_Message_" + ancestorModelName];
			completionInformativeTextFormat ??= localizableTable["PrintCompletionAlert_InformativeText_" + ancestorModelName];
			copyrightMessage ??= localizableTable["CopyrightAlert_Message_" + ancestorModelName];
			copyrightInformativeText ??= localizableTable["CopyrightAlert_InformativeText_" + ancestorModelName];
			copyrightButtonTitle ??= localizableTable["CopyrightAlert_ButtonTitle_" + ancestorModelName];
		}
		if (copyrightMessage is not null && copyrightInformativeText is not null && copyrightButtonTitle is not null)
		{
			CopyrightAlertInfo = new()
			{
				Message = copyrightMessage,
				InformativeText = copyrightInformativeText,
				ButtonTitle = copyrightButtonTitle
			};
			NeedsUserAttentionBeforePrint = true;
		}
		// The completion alert needs both texts; the video name is passed through as given.
		if (completionMessage is not null && completionInformativeTextFormat is not null)
		{
			CompletionAlertInfo = new()
			{
				Message = completionMessage,
				InformativeText = completionInformativeTextFormat,
				VideoFileName = serializedInfo.completionAlertVideoName
			};
		}

		if (serializedInfo.maintenanceActions is { } maintenanceActions)
		{
			MaintenanceActions = maintenanceActions.Select(info => new MaintenanceAction(info, plugin)).ToArray();
		}
		else
		{
			MaintenanceActions = [];
		}

		// VisibleMaintenanceActions holds only Visible actions; the IncludingDebug list holds
		// every action that is not Hidden.
		VisibleMaintenanceActions = MaintenanceActions.Where(a => a.Visibility == MaintenanceAction._Visibility.Visible).ToArray();
		VisibleMaintenanceActionsIncludingDebug = MaintenanceActions.Where(a => a.Visibility != MaintenanceAction._Visibility.Hidden).ToArray();

		if (serializedInfo.parameterProperties is { } parameterInfos)
		{
			// Uses the same plugin-or-shared table fallback as the alert texts.
			ParameterProperties = parameterInfos.Select(info => DeviceSettingParameter.SuitableSubclassObject(info, plugin?.LocalizableTable ?? LocalizableTable.PrintModel)).ToArray();
		}
		else
		{
			ParameterProperties = [];
		}

		AdditionalInfos = new(serializedInfo.additionalInfos ?? []);
	}

	public string ModelName { get; private set; }
	public string LocalizedName { get; private set; }
	public string? PrinterType { get; private set; }
	public PrintVerb PrintVerb { get; private set; }
	public bool NeedsUserAttentionBeforePrint { get; private set; }
	public BuiltInPrintCanvas[] Canvases { get; private set; }
	public Size? FixedOutputSize_mm { get; private set; }
	public ColorAbility ColorAbility { get; private set; }
	public int HeadDotCount { get; private set; }

	public double HeadWidth_mm { get; private set; }

	public Dpi Dpi { get; private set; }
	public bool HidesDpi { get; set; }

	public OffsetBase[] AllowedOffsetBases { get; private set; }
	public TransportType[] TransportTypes { get; private set; }

	public Size MaxPrintableSize_mm { get; private set; }

	public TCompletionAlertInfo? CompletionAlertInfo { get; private set; }
	public TCopyrightAlertInfo? CopyrightAlertInfo { get; private set; }
	public MaintenanceAction[] MaintenanceActions { get; private set; }
	public MaintenanceAction[] VisibleMaintenanceActions { get; private set; }
	public MaintenanceAction[] VisibleMaintenanceActionsIncludingDebug { get; private set; }

	public DeviceAdditionalInfoDictionary AdditionalInfos { get; private set; }

	public DeviceSettingParameter.IParameter[] ParameterProperties { get; private set; }

	public override string ToString() => this.ModelName;

	/// <summary>
	/// Equality and hashing both use ModelName alone, so two descriptors built from different data
	/// but with the same name count as equal.
	/// </summary>
	public override int GetHashCode() => ModelName.GetHashCode();
	public bool Equals(DeviceDescriptor? anotherDeviceDescriptor)
	{
		if (anotherDeviceDescriptor is null)
		{
			return false;
		}
		return ModelName.Equals(anotherDeviceDescriptor.ModelName);
	}

	public override bool Equals(object? other)
	{
		// A null argument or one of another type yields a null name, so the result is false.
		var otherModelName = (other as DeviceDescriptor)?.ModelName;
		if (otherModelName is not null)
		{
			return ModelName == otherModelName;
		}
		return false;
	}

	public DeviceConnection NewConnection(TransportType transportType)
	{
		// Select is lazy, so plugins are asked in order only until one returns a connection; when
		// none does, a DummyDeviceConnection is returned instead of null.
		return ConnectPluginManager.Plugins.Select(p => p.NewConnection(this, transportType)).Where(a => a is not null).FirstOrDefault() ?? new DummyDeviceConnection(descriptor: this, transportType: transportType);
	}

	public bool ShowsCompletionAlert => CompletionAlertInfo is not null;
	public string PrintProgressTitle
	{
		get
		{
			var localizableTable = LocalizableTable.PrintModel;
			var verbName = PrintVerb switch
			{
				PrintVerb.Print => "Print",
				PrintVerb.ScreenMaking => "ScreenMaking",
			};
			// The key is made from the verb, e.g. "PrintProgress_title_ScreenMaking".
			return localizableTable["PrintProgress_title_" + verbName];
		}
	}
	// プリントボタンのタイトル
	public string PrintButtonTitle
	{
		get
		{
			// The "Prepare" keys are used when a completion alert will follow. Only the Print verb
			// can add the ellipsis: Print with attention required and no completion alert gives
			// the text of "Inspector_Print_PrintButtonTitle_Print" followed by "…".
			string title = "";
			bool confirmationNeeded = false;
			if (PrintVerb == PrintVerb.ScreenMaking)
			{
				title = ShowsCompletionAlert ? "PrepareScreenMaking" : "StartScreenMaking";
			}
			else
			{
				title = ShowsCompletionAlert ? "PreparePrint" : "Print";
				confirmationNeeded = NeedsUserAttentionBeforePrint;
			}
			title = "Inspector_Print_PrintButtonTitle_" + title;
			return LocalizableTable.PrintModel[title] + (confirmationNeeded ? "…" : "");
		}
	}

	public string DebugMultiplePrintButtonTitle => PrintButtonTitle + " (Multiple)";

	// プリントメニューのタイトル
	public string PrintMenuItemTitle
	{
		get
		{
			// Same choice of key and ellipsis as PrintButtonTitle, with a "Menu_" prefix.
			string title = "";
			bool confirmationNeeded = false;
			if (PrintVerb == PrintVerb.ScreenMaking)
			{
				title = ShowsCompletionAlert ? "PrepareScreenMaking" : "StartScreenMaking";
			}
			else
			{
				title = ShowsCompletionAlert ? "PreparePrint" : "Print";
				confirmationNeeded = NeedsUserAttentionBeforePrint;
			}
			title = "Menu_" + title;
			return LocalizableTable.PrintModel[title] + (confirmationNeeded ? "…" : "");
		}
	}

	// インスペクタのタイトル
	public string PrintInspectorPaneTitle
	{
		get
		{
			string title = "";
			if (PrintVerb == PrintVerb.ScreenMaking)
			{
				title = "ScreenMaking";
			}
			else
			{
				title = "Print";
			}
			title = "Inspector_Print_Title_" + title;
			// The key is "Inspector_Print_Title_Print" or "Inspector_Print_Title_ScreenMaking".
			return LocalizableTable.PrintModel[title];
		}
	}

	// オプション設定領域のタイトル
	public string PrintInspectorOptionsExpanderTitle
	{
		get
		{
			string title = "";
			if (PrintVerb == PrintVerb.ScreenMaking)
			{
				title = "ScreenMaking";
			}
			else
			{
				title = "Print";
			}
			title = "Inspector_Print_OptionsExpanderTitle_" + title;
			// The key is "Inspector_Print_OptionsExpanderTitle_" followed by the verb name.
			return LocalizableTable.PrintModel[title];
		}
	}

	// シリアライズ情報には BaseSerializedInfo と OverrideSerializedInfo があり、
	// baseModelName プロパティの有無で判別してデコードするためのカスタムデコーダクラス。
	private class SerializedInfoConverter : JsonConverter<ISerializedInfo>
	{
		/// <summary>
		/// Utf8JsonReader is a struct, so readerCopy still points at the start of the object.
		/// Reading the object into an element moves the original reader past it, as a converter
		/// must, and the copy is then decoded again as the chosen type. TryGetProperty on
		/// JsonElement is case-sensitive, so the key must be spelled exactly "baseModelName" even
		/// though the options ignore case.
		/// </summary>
		public override ISerializedInfo? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var readerCopy = reader;
			var readResult = JsonSerializer.Deserialize<JsonElement>(ref reader, options);
			if (readResult.TryGetProperty(nameof(OverrideSerializedInfo.baseModelName), out var baseModelNameJsonElement))
			{
				return JsonSerializer.Deserialize<OverrideSerializedInfo>(ref readerCopy, options);
			}
			else
			{
				return JsonSerializer.Deserialize<BaseSerializedInfo>(ref readerCopy, options);
			}
		}
		public override void Write(Utf8JsonWriter writer, ISerializedInfo value, JsonSerializerOptions options)
		{
			// Only reading is supported; serializing any ISerializedInfo throws.
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Plugin is null for entries that come from the application.
	/// </summary>
	private record struct DeviceDescriptorSource(ISerializedInfo SerializedInfo, IConnectPlugin? Plugin = null);

	public record struct OverrideSerializedInfo : ISerializedInfo, IEquatable<OverrideSerializedInfo>
	{
		public string modelName { get; set; }
		public string baseModelName { get; set; }
		public bool? isDisabled { get; set; }
		public string? displayName { get; set; }
		public string? printerType { get; set; }
		public BuiltInPrintCanvas.SerializedInfo[]? canvases { get; set; }
		public string[]? transportTypes { get; set; }
		public string? colorAbility { get; set; }
		public string[]? offsetBases { get; set; }
		public Dictionary<string, JsonElement>? additionalInfos { get; set; }
		public JsonElement[]? parameterProperties { get; set; }
		public MaintenanceAction.SerializedInfo[]? maintenanceActions { get; set; }

		/// <summary>
		/// Starts from a copy of the base struct. isDisabled and modelName always come from the
		/// override, so an override without isDisabled clears the base's value. The other listed
		/// fields replace the base's only when they are set, and fields that the override lacks,
		/// such as dpi, printVerb and headDotCount, are always inherited.
		/// </summary>
		public BaseSerializedInfo Connected(BaseSerializedInfo baseSerializedInfo)
		{
			var newInfo = baseSerializedInfo;
			newInfo.isDisabled = isDisabled;
			newInfo.modelName = modelName;
			if (displayName is not null)
			{
				newInfo.displayName = displayName;
			}
			if (printerType is not null)
			{
				newInfo.printerType = printerType;
			}
			if (canvases is not null)
			{
				newInfo.canvases = canvases;
			}
			if (transportTypes is not null)
			{
				newInfo.transportTypes = transportTypes;
			}
			if (colorAbility is not null)
			{
				newInfo.colorAbility = colorAbility;
			}
			if (offsetBases is not null)
			{
				newInfo.offsetBases = offsetBases;
			}
			if (this.additionalInfos is { } additionalInfos)
			{
				if (newInfo.additionalInfos is null)
				{
					newInfo.additionalInfos = additionalInfos.ToDictionary(pair => pair.Key, pair => pair.Value);
				}
				else
				{
					// The override's keys win and keys found only in the base are appended: base
					// {a:1, b:2} with override {b:9} gives {b:9, a:2}.
					newInfo.additionalInfos = additionalInfos.Concat(newInfo.additionalInfos.Where(pair => !additionalInfos.ContainsKey(pair.Key))).ToDictionary(pair => pair.Key, pair => pair.Value);
				}
			}
			if (parameterProperties is not null)
			{
				if (newInfo.parameterProperties is null)
				{
					newInfo.parameterProperties = parameterProperties.ToArray();
				}
				else
				{
					// Parameters are matched by their "identifier" JSON property; GetProperty
					// throws if an element lacks it.
					newInfo.parameterProperties = Connected(newInfo.parameterProperties, parameterProperties, identifierHandler: (jsonElement) => jsonElement.GetProperty("identifier").GetString()!).ToArray();
				}
			}
			if (maintenanceActions is not null)
			{
				if (newInfo.maintenanceActions is null)
				{
					newInfo.maintenanceActions = maintenanceActions.ToArray();
				}
				else
				{
					newInfo.maintenanceActions = Connected(newInfo.maintenanceActions, maintenanceActions, a => a.identifier).ToArray();
				}
			}
			// The override's name is put first, so for C over B over A the stored list is [C, B].
			if (newInfo.ancestorModelNames is null)
			{
				newInfo.ancestorModelNames = [modelName];
			}
			else
			{
				newInfo.ancestorModelNames = [modelName, .. newInfo.ancestorModelNames];
			}
			return newInfo;
		}

		/// <summary>
		/// コレクション <paramref name="baseCollection"/> と <paramref name="overrideCollection"/> を、
		/// <paramref name="overrideCollection"/> の要素で <paramref name="baseCollection"/> の要素を上書きするように要素ごとに組み合わせて新しいコレクションを作成する。
		/// </summary>
		/// <param name="identifierHandler">要素ごとに上書きするか否か判定するためのIDを返します。</param>
		internal static IEnumerable<T> Connected<T>(IEnumerable<T> baseCollection, IEnumerable<T> overrideCollection, Func<T, string> identifierHandler)
		{
			var baseCollectionIdentifiers = baseCollection.Select(a => identifierHandler(a));
			var connectedIdentifiers = baseCollectionIdentifiers.Concat(overrideCollection.Select(a => identifierHandler(a)).Where(a => !baseCollectionIdentifiers.Contains(a)));
			var connectedCollection = connectedIdentifiers.Select(identifier =>
			{
				if (false == overrideCollection.Any(a => identifierHandler(a) == identifier))
				{
					return baseCollection.First(a => identifierHandler(a) == identifier);
				}
				return overrideCollection.First(a => identifierHandler(a) == identifier);
			});
			return connectedCollection.ToArray();
		}
	}

	/// <summary>
	/// The only shape the constructor accepts; overrides must be connected into this form before a
	/// descriptor can be built.
	/// </summary>
	public record struct BaseSerializedInfo : ISerializedInfo, IEquatable<BaseSerializedInfo>
	{
		public bool? isDisabled { get; set; }
		public string modelName { get; set; }
		public string? displayName { get; set; }
		public string? printerType { get; set; }
		public PrintVerb? printVerb { get; set; }
		public bool? needsUserAttentionBeforePrint { get; set; }
		public BuiltInPrintCanvas.SerializedInfo[] canvases { get; set; }
		public string[]? transportTypes { get; set; }
		public string? colorAbility { get; set; }
		public int? headDotCount { get; set; }
		public double dpi { get; set; }
		public bool? hidesDpi { get; set; }
		public string[]? offsetBases { get; set; }
		public string completionAlertVideoName { get; set; }
		public Dictionary<string, JsonElement>? additionalInfos { get; set; }
		public JsonElement[]? parameterProperties { get; set; }
		public MaintenanceAction.SerializedInfo[]? maintenanceActions { get; set; }
		public string[]? ancestorModelNames { get; set; }
	}

	/// <summary>
	/// The attribute routes every deserialization of ISerializedInfo through the converter, even
	/// when the options lack it.
	/// </summary>
	[JsonConverter(typeof(SerializedInfoConverter))]
	public interface ISerializedInfo
	{
		bool? isDisabled { get; set; }
		/// <summary>
		/// These two members are what the source merging reads before the concrete type is known.
		/// </summary>
		string modelName { get; set; }
	}
}
