/*
 * Describes one printer model to the host as a JSON descriptor and creates connections for
 * descriptors whose printer type is "apollon". The constructor reads a region file once, and the
 * result picks the display name. The host reads DeviceDescriptorsJson, then passes a descriptor
 * back to NewConnection. Localized strings come from an embedded resource table shared through a
 * static class.
 */
using DocumentKit;
using Essential;
using Print;
using Print.Device;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using MiScreenConnect.Device;

namespace MiScreenConnect {
	public class MiScreenConnectPlugin : IConnectPlugin {
		public MiScreenConnectPlugin() {
			string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string sarPath = Path.Combine(assemblyPath, "SpecialRegion.txt");
			// A missing file counts as "worldwide". IsChina is set only when the text starts with
			// "china", checked as written, so leading whitespace or a different case gives false.
			string sar = File.Exists(sarPath)? File.ReadAllText(sarPath) : "worldwide";
			this.IsChina = sar.StartsWith("china");
		}
		
		/// <summary>
		/// In this interpolated verbatim string, doubled braces and doubled quotes become literal
		/// JSON. The region name and ImageSplitDeviceInfo.Key are inserted on every read. 1728 head
		/// dots at 203.2 dpi span 8.5 in, about 215.9 mm, which covers the 210 mm width.
		/// </summary>
		public string DeviceDescriptorsJson => $@"[
	{{
		""modelName"": ""MiScreen"",
		""displayName"": ""{(this.IsChina? "海蓝宝 a4" : "MiScreen a4")}"",
		""printerType"": ""apollon"",
		""shouldStartScreenMakingManually"": true,
		""completionAlertVideoName"": ""screenMakingWIN_worldwide"",
		""printVerb"": ""screenMaking"",
		""dpi"": 203.2,
		""hidesDpi"": true,
		""mmPrintAreaX"": 210,
		""mmPrintAreaY"": 300,
		""headDotCount"": 1728,
		""offsetBases"": [ ""top"", ""center"" ],
		""additionalInfos"": {{ ""{ImageSplitDeviceInfo.Key}"": {{ ""headPrintsImageFromRight"": true }} }},
		""parameterProperties"": [
			{{
				""identifier"": ""density"",
				""type"": ""number"",
				""minValue"": -8.0,
				""maxValue"": 8.0,
				""defaultValue"": 0.0,
				""tickFrequency"": 1.0,
				""pane"": ""hidden""
			}}
		],
		""canvases"": [
			{{
				""identifier"": ""apollonNormalFrame"",
				""size_mm"": {{
					""width"": 210,
					""height"": 300
				}},
				""figureImageName"": ""ApollonFrameDirection""
			}},
			{{
				""identifier"": ""apollonHalfFrame"",
				""size_mm"": {{
					""width"": 210,
					""height"": 105
				}}
			}}
		]
	}}
]";

		public DeviceConnection NewConnection(DeviceDescriptor deviceDescriptor, TransportType transportType) {
			DeviceConnection? deviceConnection;
			// For any other printer type the method returns null, so callers must handle a null
			// connection.
			if (deviceDescriptor.PrinterType == "apollon") {
				deviceConnection = new MiScreenDeviceConnection(deviceDescriptor, transportType);
			} else {
				deviceConnection = null;
			}
			return deviceConnection;
		}
		/// <summary>
		/// No maintenance dialog is offered; the task always completes with null.
		/// </summary>
		public async Task<Dialog?> MakeDialogForMaintenanceAction(MaintenanceAction maintenanceAction, DeviceDescriptor deviceDescriptor, TransportType transportType, Progress progress) => null;
		public Essential.LocalizableTable LocalizableTable => MiScreenConnectConstants.LocalizableTable;
		private bool IsChina;
	}

	public static class MiScreenConnectConstants {
		public static Essential.LocalizableTable LocalizableTable { get; } = new Essential.LocalizableTable(Assembly.GetExecutingAssembly(), "MiScreenConnect.Localization.Localizable.strings", false);
	}
}
