/*
 * Loads the supported device models from an embedded plist once, in the static constructor, and
 * exposes each as an immutable descriptor. The descriptor constructor reads one model dictionary
 * into properties and builds the inspector pages and panes that model shows. Each dictionary value
 * may arrive either as a Json.NET token or as a plain list or dictionary. Instances answer unit
 * conversions between image pixels and millimetres at the model's DPI, choose a device connection
 * by printer type, and pick localized titles for print or screen making. Equality and hashing use
 * ModelName only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PlistCS;
using Newtonsoft.Json.Linq;
using System.Reflection;
using BriroTro.Device;
using BriroTro.Inspector;

namespace BriroTro
{
    public class DeviceDescriptor : IEquatable<DeviceDescriptor>
    {
        static DeviceDescriptor()
        {
			// Assigned before any descriptor is built, because the title properties read this
			// list.
			ScreenMakingPrinterTypes = new string[] { "silk", "apollon" };
			var supportedDevicePrinterTypes = new string[] { "foilXYG", "silk" };

            using (var plistResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BriroTro.SOSModelInfos.plist"))
            {
                var deviceInfos = (List<object>)Plist.readPlist(plistResourceStream, plistType.Auto);
                var descriptors = new List<DeviceDescriptor>();
                foreach (Dictionary<string, object> deviceInfo in deviceInfos)
                {
					var descriptor = new DeviceDescriptor(deviceInfo);
					// Plist models with any other printer type are dropped here.
					if (supportedDevicePrinterTypes.Contains(descriptor.PrinterType))
						descriptors.Add(descriptor);
				}

                // When the application names its seed models, any plist model whose ModelName is
                // not in that list is removed.
                if (ApplicationType.Current.SeedModelNames != null)
                    descriptors.RemoveAll((deviceDescriptor) => (!ApplicationType.Current.SeedModelNames.Contains(deviceDescriptor.ModelName)));

                // Additional models skip both filters above. Each one is inserted at index 0, so
                // for additional models A then B the array starts B, A, followed by the plist
                // models.
                if (ApplicationType.Current.AdditionalModelInfos != null)
                {
                    foreach (var deviceInfo in ApplicationType.Current.AdditionalModelInfos)
                        descriptors.Insert(0, new DeviceDescriptor(deviceInfo));
                }

                SupportedDeviceDescriptors = descriptors.ToArray();
            }
        }
		public static DeviceDescriptor[] SupportedDeviceDescriptors { get; private set; }

		/// <summary>
		/// The indexer is used for modelName, printerType, dpi, headDotCount, canvases and
		/// imageOffsetBases, so a dictionary missing any of them throws KeyNotFoundException.
		/// Optional keys fall back to defaults through GetValueOrNull.
		/// </summary>
		private DeviceDescriptor(Dictionary<string, object> dictionary)
        {
            ModelName = (string)dictionary[DictionaryKey.modelName.ToString()];
            LocalizedName = (string)(dictionary.GetValueOrNull(DictionaryKey.displayName.ToString()) ?? ModelName);
            PrinterType = (string)dictionary[DictionaryKey.printerType.ToString()];
            CanMoveHeadYPosition = (bool)(dictionary.GetValueOrNull(DictionaryKey.canMoveHeadYPosition.ToString()) ?? false);
            HeadPrintsImageFromRight = (bool)(dictionary.GetValueOrNull(DictionaryKey.headPrintsImageFromRight.ToString()) ?? false);
            SupportsMultipleSequences = (bool)(dictionary.GetValueOrNull(DictionaryKey.supportsMultipleSequences.ToString()) ?? false);
            DPI = Convert.ToDouble(dictionary[DictionaryKey.dpi.ToString()]);
            HeadDotCount = Convert.ToInt32(dictionary[DictionaryKey.headDotCount.ToString()]);
			// Must follow the DPI assignment, because ImagePxToMm divides by DPI.
			HeadWidth_mm = this.ImagePxToMm(this.HeadDotCount);

			object canvases;
			// JArray values arrive as Json.NET tokens. Anything else is treated as a list whose
			// dictionary elements become canvases, and non-dictionary elements are skipped.
			if ((canvases = dictionary[DictionaryKey.canvases.ToString()]) is JArray)
			{
				this.Canvases = (canvases as JArray).Select(value => new PrintCanvas(value)).ToArray();
			}
			else
			{
				this.Canvases = (canvases as IEnumerable<object>).OfType<Dictionary<string, object>>().Select(canvasInfo => new PrintCanvas(canvasInfo)).ToArray();
			}

			this.AllowedImageOffsetBases = (dictionary[DictionaryKey.imageOffsetBases.ToString()] as IEnumerable<object>).Select(offsetBaseIdentifierObj =>
				{
					string identifier;
					if (offsetBaseIdentifierObj is JValue)
						identifier = (offsetBaseIdentifierObj as JValue).ToObject<string>();
					else
						identifier = (string)offsetBaseIdentifierObj;
					return ImageOffsetBase.FromIdentifier(identifier).Value;
				}).ToArray();

			object thicknessesObj;
			if (dictionary.TryGetValue(DictionaryKey.tapeThicknesses_mm.ToString(), out thicknessesObj))
			{
				if (thicknessesObj is JArray)
				{
					this.TapeThicknesses_mm = (thicknessesObj as JArray).Select(value => value.ToObject<double>()).ToArray();
				}
				else
				{
					this.TapeThicknesses_mm = (thicknessesObj as IEnumerable).Cast<object>().Select(value => Convert.ToDouble(value)).ToArray();
				}
			}
			else
			{
				// An absent key yields an empty array, which makes SupportsTapePrint false.
				this.TapeThicknesses_mm = new double[] { };
			}
			this.SupportsTapePrint = (TapeThicknesses_mm.Length > 0);

			this.ShouldStartScreenMakingManually = (bool)(dictionary.GetValueOrNull(DictionaryKey.shouldStartScreenMakingManually.ToString()) ?? false);
			this.CompletionAlertVideoName = (string)dictionary.GetValueOrNull(DictionaryKey.completionAlertVideoName.ToString());
			this.InitializesPositionBeforePrint = (bool)(dictionary.GetValueOrNull(DictionaryKey.initializesPositionBeforePrint.ToString()) ?? false);
			// An absent offset becomes 0 mm.
			this.DeviceAdditionalXOffset_leading_mm = (double?)dictionary.GetValueOrNull(DictionaryKey.deviceAdditionalXOffset_leading_mm.ToString()) ?? 0;
			this.DeviceAdditionalXOffset_trailing_mm = (double?)dictionary.GetValueOrNull(DictionaryKey.deviceAdditionalXOffset_trailing_mm.ToString()) ?? 0;

			IEnumerable<Dictionary<string, object>> parameterPropertyInfos = null;
			// An absent key becomes an empty list, so the model has no parameters and gets no
			// advanced tab.
			object parameterPropertyValue = dictionary.GetValueOrNull(DictionaryKey.parameterProperties.ToString()) ?? new List<Dictionary<string, object>>();
			if (parameterPropertyValue is JArray)
			{
				parameterPropertyInfos = (parameterPropertyValue as JArray).Select(value => value.ToObject<Dictionary<string, object>>());
			}
			else
			{
				parameterPropertyInfos = (parameterPropertyValue as IEnumerable<object>).OfType<Dictionary<string, object>>();
			}
			// This query is lazy. The Any call below runs SuitableSubclassObject over the infos
			// again instead of reading ParameterProperties.
			var parameterPropertysObj = parameterPropertyInfos.Select(info => DeviceSettingParameter.SuitableSubclassObject(info));
			this.ParameterProperties = parameterPropertysObj.ToArray();

			InspectorPageDescriptor advancedTabDescriptor = null;
			// An advanced tab is built only when at least one parameter belongs to the
			// "PrinterOptions" pane. Example: with SupportsMultipleSequences its panes are Bitmap,
			// ImageSplitX, PrinterOptions, Print, and it shows the print preview.
			if (parameterPropertysObj.Any(value => value.PaneIdentifier == "PrinterOptions"))
			{
				var advancedTabPaneIdentifiers = new List<string>();

				advancedTabPaneIdentifiers.Add("Bitmap");
				if (SupportsMultipleSequences)
					advancedTabPaneIdentifiers.Add("ImageSplitX");

				if (ParameterProperties.Length > 0)
					advancedTabPaneIdentifiers.Add("PrinterOptions");

				advancedTabPaneIdentifiers.Add("Print");

				advancedTabDescriptor = new InspectorPageDescriptor("advanced", advancedTabPaneIdentifiers, true);
			}

			// The general tab's localized name key becomes "InspectorTabName_screenMaking" for
			// silk and apollon, and "InspectorTabName_print" otherwise.
			string printerDependedIdentifier = (new List<string> { "silk", "apollon" }.Contains(this.PrinterType)) ? "screenMaking" : "print";

			var generalPanesIdentifiers = new List<string>(new string[] { "Image", "Bitmap", "ImagePlace", "ImageRepeat", "Print" });
			// When the advanced tab exists it owns the Bitmap pane, so general shrinks to Image,
			// ImagePlace, ImageRepeat, Print.
			if (advancedTabDescriptor != null)
			{
				int advancedTabBitmapPaneIndex = generalPanesIdentifiers.IndexOf("Bitmap");
				if (advancedTabBitmapPaneIndex != -1)
					generalPanesIdentifiers.RemoveAt(advancedTabBitmapPaneIndex);
			}
			var generalTabDescriptor = new InspectorPageDescriptor("general", printerDependedIdentifier, generalPanesIdentifiers);

            var inspectorTabDescriptors = new List<InspectorPageDescriptor>(new[] { generalTabDescriptor });
			if (advancedTabDescriptor != null)
				inspectorTabDescriptors.Add(advancedTabDescriptor);

			// Extra pages are read only when the value is a List<object>; any other shape is
			// ignored.
			var tabDescriptorsObj = dictionary.GetValueOrNull(DictionaryKey.inspectorPages.ToString()) as List<object>;
			if (tabDescriptorsObj?.OfType<Dictionary<string, object>>() is IEnumerable<Dictionary<string, object>> tabDescriptorsAsDictionary)
			{
				foreach (var inspectorTabDescriptorDictionary in tabDescriptorsAsDictionary)
				{
					inspectorTabDescriptors.Add(new InspectorPageDescriptor(inspectorTabDescriptorDictionary));
				}
			}
			this.InspectorPageDescriptors = inspectorTabDescriptors.ToArray();

            HasAdvancedParameters = advancedTabDescriptor != null;
			// InspectorPageDescriptors holds every page built. Only the identifiers listed here
			// become visible tabs, and the default is "general" alone, so the advanced tab appears
			// only if listed.
			var tabIdentifiers = (dictionary.GetValueOrNull(DictionaryKey.inspectorTabPageIdentifiers.ToString()) as List<object>)?.OfType<string>();
			if (tabIdentifiers == null)
			{
				var defaultTabIdentifiers = new List<string>();
				defaultTabIdentifiers.Add("general");
				tabIdentifiers = defaultTabIdentifiers;
			}
			// First throws InvalidOperationException when a listed identifier matches no page.
			this.InspectorTabPageDescriptors = tabIdentifiers.Select(identifier => InspectorPageDescriptors.First(descriptor => descriptor.Identifier == identifier)).ToArray();
		}

        public string ModelName { get; private set; }
		public string LocalizedName { get; private set; }
        public string PrinterType { get; private set; }
		public PrintCanvas[] Canvases { get; private set; }
		public bool CanMoveHeadYPosition { get; private set; }
        public bool HeadPrintsImageFromRight { get; private set; }
        public bool SupportsMultipleSequences { get; private set; }

        public int HeadDotCount { get; private set; }
        public double HeadWidth_mm { get; private set; }
        public double DPI { get; private set; }
		public ImageOffsetBase[] AllowedImageOffsetBases { get; private set; }
		public double[] TapeThicknesses_mm { get; private set; }
		public bool SupportsTapePrint { get; private set; }

		public bool ShouldStartScreenMakingManually { get; private set; }
		public string CompletionAlertVideoName { get; private set; }
		public bool InitializesPositionBeforePrint { get; private set; }

		public double DeviceAdditionalXOffset_leading_mm { get; private set; }
		public double DeviceAdditionalXOffset_trailing_mm { get; private set; }

		public string CanvasDescription { get; private set; }
		public InspectorPageDescriptor[] InspectorPageDescriptors { get; private set; }
		public InspectorPageDescriptor[] InspectorTabPageDescriptors { get; private set; }
		public DeviceSettingParameter[] ParameterProperties { get; private set; }
		public bool HasAdvancedParameters { get; private set; }

		public override string ToString()
		{
			return this.ModelName;
		}

        /// <summary>
        /// Hashes the same key that Equals compares, so descriptors with one ModelName collapse in
        /// sets and dictionary keys.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ModelName.GetHashCode();
        }

        public bool Equals(DeviceDescriptor anotherDeviceDescriptor)
        {
            if (anotherDeviceDescriptor == null)
                return false;

            return this.ModelName.Equals(anotherDeviceDescriptor.ModelName);
        }

        public override bool Equals(object other)
        {
            var obj = (other as DeviceDescriptor)?.ModelName;
            if (obj == null)
                return false;
            return ((this?.ModelName) == (obj));
        }

        private static string[] ScreenMakingPrinterTypes;

		/// <summary>
		/// A new connection object is returned on every call. An unrecognised printer type gets a
		/// DummyDeviceConnection rather than an exception.
		/// </summary>
		public DeviceConnection NewConnection()
		{
			switch (PrinterType)
			{
				case "apollon":
					return new ApollonDeviceConnection(this);

				case "foilXYG":
					return new FoilXYGDeviceConnection(this);

				case "silk":
					return new SilkDeviceConnection(this);

				default:
					return new DummyDeviceConnection(this);
			}
		}

		/// <summary>
		/// Converts through inches and rounds to 0.1 mm. Example: 600 px at 300 DPI gives
		/// 600/300*25.4*10 = 508, which rounds to 508 and becomes 50.8 mm.
		/// </summary>
		public double ImagePxToMm(int imagePx)
        {
            return Math.Round(imagePx / this.DPI * 25.4f * 10) / 10.0;
		}
		/// <summary>
		/// Coordinates are truncated to int before conversion, so 10.9 px converts as 10 px.
		/// </summary>
		public Point ImagePxToMm(Point imagePx)
		{
			return new Point(ImagePxToMm((int)imagePx.X), ImagePxToMm((int)imagePx.Y));
		}
		public Size ImagePxToMm(Size imagePx)
		{
			return new Size(ImagePxToMm((int)imagePx.Width), ImagePxToMm((int)imagePx.Height));
		}
		public Rect ImagePxToMm(Rect imagePx)
		{
			return new Rect(ImagePxToMm((int)imagePx.X), ImagePxToMm((int)imagePx.Y), ImagePxToMm((int)imagePx.Width), ImagePxToMm((int)imagePx.Height));
		}

		/// <summary>
		/// The inverse conversion, rounded to a whole pixel. Example: 50.8 mm at 300 DPI gives
		/// 300*(50.8/25.4) = 600 px.
		/// </summary>
		public int MmToImagePx(double mm)
		{
			return (int)Math.Round(this.DPI * (mm / 25.4f));
		}
		/// <summary>
		/// These results are whole pixel values stored in the double-based WPF structs.
		/// </summary>
		public Point MmToImagePx(Point mm)
		{
			return new Point(MmToImagePx(mm.X), MmToImagePx(mm.Y));
		}
		public Size MmToImagePx(Size mm)
		{
			return new Size(MmToImagePx(mm.Width), MmToImagePx(mm.Height));
		}
		public Rect MmToImagePx(Rect mm)
		{
			return new Rect(MmToImagePx(mm.X), MmToImagePx(mm.Y), MmToImagePx(mm.Width), MmToImagePx(mm.Height));
		}

		public string PrintProgressTitle
		{
			get
			{
				bool isScreenMakingPrinterType = ScreenMakingPrinterTypes.Contains(this.PrinterType);
				// The localization key is "PrintProgress_title_ScreenMaking" or
				// "PrintProgress_title_Print".
				return LocalizableTable.Main["PrintProgress_title_" + (isScreenMakingPrinterType? "ScreenMaking" : "Print")];
			}
		}
		public string PrintButtonTitle
		{
			get
			{
				string title = "";
				// Screen-making models get "PrepareScreenMaking" when they start manually and
				// "StartScreenMaking" otherwise. Example: silk with manual start gives
				// "Inspector_Print_PrintButtonTitle_PrepareScreenMaking".
				if (ScreenMakingPrinterTypes.Contains(this.PrinterType))
				{
					if (this.ShouldStartScreenMakingManually)
						title = "PrepareScreenMaking";
					else
						title = "StartScreenMaking";
				}
				else
				{
					title = "Print";
				}

				title = "Inspector_Print_PrintButtonTitle_" + title;
				return LocalizableTable.Main[title];
			}
		}
		public string PrintMenuItemTitle
		{
			get
			{
                string title = "";
                // The same choice as PrintButtonTitle, but under the "PrintDocument_Menu_" key
                // prefix.
                if (ScreenMakingPrinterTypes.Contains(this.PrinterType))
				{
					if (this.ShouldStartScreenMakingManually)
						title = "PrepareScreenMaking";
					else
						title = "StartScreenMaking";
				}
				else
				{
					title = "Print";
				}

				title = "PrintDocument_Menu_" + title;
				return LocalizableTable.Main[title];
			}
		}
		public string PrintInspectorPaneTitle
		{
			get
			{
                string title = "";
                // Unlike the button and menu titles, ShouldStartScreenMakingManually does not
                // change this title.
                if (ScreenMakingPrinterTypes.Contains(this.PrinterType))
					title = "ScreenMaking";
				else
					title = "Print";

				title = "Inspector_Print_Title_" + title;
				return LocalizableTable.Main[title];
			}
		}

		InspectorPageDescriptor PageDescriptor(string identifier) => InspectorPageDescriptors.First(descriptor => descriptor.Identifier == identifier);

		/// <summary>
		/// Member names are the exact dictionary keys, read through ToString().
		/// </summary>
		enum DictionaryKey
		{
			modelName,
			displayName,
			printerType,
			canvases,
			canMoveHeadYPosition,
			headPrintsImageFromRight,
			supportsMultipleSequences,
			minimumSeparatedMargin_mm,
			maximumBlackLength_mm,
			headDotCount,
			dpi,
			imageOffsetBases,
			shouldStartScreenMakingManually,
			completionAlertVideoName,
			initializesPositionBeforePrint,
			deviceAdditionalXOffset_leading_mm,
			deviceAdditionalXOffset_trailing_mm,
			parameterProperties,
			inspectorTabPageIdentifiers,
			inspectorPages,
			tapeThicknesses_mm,
			shouldShowPrintPreview,
		}
    }

    /// <summary>
    /// Names one inspector pane. The pane class is located from the identifier by naming
    /// convention.
    /// </summary>
    public class InspectorPaneDescriptor
    {
        public string Identifier { get; }
        public InspectorPaneDescriptor(string identifier)
        {
			this.Identifier = identifier;
        }
		public Pane NewViewController()
		{
			// Example: identifier "Bitmap" resolves to BriroTro.Inspector.Inspector_Bitmap. A
			// null assembly name makes Activator search the executing assembly, and the type needs
			// a public parameterless constructor and must derive from Pane.
			string name = "BriroTro.Inspector.Inspector_" + this.Identifier;
			return (Pane)Activator.CreateInstance(null, name).Unwrap();
		}
		public override string ToString()
		{
			return this.Identifier;
		}
    }

	/// <summary>
	/// A tab page: its identifier, localized name, ordered panes, and whether it shows the print
	/// preview.
	/// </summary>
	public class InspectorPageDescriptor
	{
		public string Identifier { get; }
		public string LocalizedName { get; }
		public InspectorPaneDescriptor[] PaneDescriptors { get; }
        public bool ShouldShowPrintPreview { get; }

        /// <summary>
        /// Uses the identifier as the localization key as well, so "advanced" reads
        /// "InspectorTabName_advanced".
        /// </summary>
        public InspectorPageDescriptor(string identifier, IEnumerable<string> paneIdentifiers, bool shouldShowPrintPreview = false)
            : this(identifier, identifier, paneIdentifiers, shouldShowPrintPreview)
		{
		}
		public InspectorPageDescriptor(string identifier, string localizableIdentifier, IEnumerable<string> paneIdentifiers, bool shouldShowPrintPreview = false)
		{
			this.Identifier = identifier;
			this.LocalizedName = LocalizableTable.Main["InspectorTabName_" + localizableIdentifier];
			this.PaneDescriptors = paneIdentifiers.Select(paneIdentifier => new InspectorPaneDescriptor(paneIdentifier)).ToArray();
            this.ShouldShowPrintPreview = shouldShowPrintPreview;
		}
		public override string ToString()
		{
			return this.Identifier;
		}
	}

	public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns default(TValue) for a null or empty dictionary or a missing key. A key present
        /// with a null value also returns null, so the two cases look the same to callers.
        /// </summary>
        public static TValue GetValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key)
        {
            TValue result;
            if (source != null && source.Count > 0 && source.TryGetValue(key, out result))
            {
                return result;
            }
            return default(TValue);
        }
    }

}
