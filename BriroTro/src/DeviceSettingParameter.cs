/*
 * Builds setting descriptions from dictionaries. SuitableSubclassObject makes a NumberParameter
 * for type "number" and a BoolParameter for any other type, and the constructors read the
 * identifier, the pane and each type's own keys. Labels come from the static LocalizableTable,
 * which must be set first, and fall back to the identifier when the table returns null.
 */
using System;
using System.Collections.Generic;

namespace BriroTro
{
	public class DeviceSettingParameter
	{
		public string PaneIdentifier { get; } = "Print";

		private DeviceSettingParameter(Dictionary<string, object> dictionary)
		{
			// Required: a missing identifier throws KeyNotFoundException, and a non-string value
			// throws InvalidCastException.
			this.Identifier = (string)dictionary["identifier"];

			if (dictionary.TryGetValue("pane", out object paneIdentifier)) {
				this.PaneIdentifier = (string)paneIdentifier;
			}
		}

		public static DeviceSettingParameter SuitableSubclassObject(Dictionary<string, object> dictionary)
		{
			if (LocalizableTable == null) {
				throw new Exception($"{nameof(DeviceSettingParameter)}.LocalizableTable must be set!");
			}

			string typeName = (string)dictionary["type"];
			// A missing "type" key throws; an unknown or misspelt type yields a BoolParameter.
			switch (typeName) {
				case "number":
					return new NumberParameter(dictionary);
				default:
					return new BoolParameter(dictionary);
			}
		}

		public string Identifier { get; }
		public object DefaultValue { get; private set; }
		public static DocumentKit.LocalizableTable LocalizableTable { get; set; }

		public string LocalizedLeftColumnText
		{
			get => LocalizableTable[$"{nameof(DeviceSettingParameter)}_{this.Identifier}_LeftColumnText"] ?? this.Identifier;
		}


		public class NumberParameter : DeviceSettingParameter
		{
			public NumberParameter(Dictionary<string, object> dictionary) : base(dictionary)
			{
				if (dictionary.TryGetValue("min", out object minValue)) {
					// These are unboxing casts, so min, max, default and tickFrequency must be
					// boxed doubles; a boxed integer throws InvalidCastException.
					this.MinValue = (double)minValue;
				}

				if (dictionary.TryGetValue("max", out object maxValue)) {
					this.MaxValue = (double)maxValue;
				}

				if (dictionary.TryGetValue("default", out object defaultValue)) {
					this.DefaultValue = (double)defaultValue;
				}
				else {
					this.DefaultValue = 0.0;
				}

				if (dictionary.TryGetValue("tickFrequency", out object tickFrequency)) {
					this.TickFrequency = (double)tickFrequency;
				}
			}

			public double MinValue { get; }
			/// <summary>
			/// Without keys the range is 0 to 1 and the default is 0, while the tick is 0.1f
			/// widened to double, about 0.10000000149.
			/// </summary>
			public double MaxValue { get; } = 1.0;

			public double DefaultNumber
			{
				get => (double)this.DefaultValue;
			}

			public double TickFrequency { get; } = 0.1f;

			/// <summary>
			/// Clamps to the range: with 0 and 1, -0.2 gives 0 and 1.5 gives 1; NaN passes through
			/// because both comparisons are false.
			/// </summary>
			public double ConstrainValue(double value)
			{
				var numberValue = value;
				if (numberValue < this.MinValue) {
					numberValue = this.MinValue;
				}
				else if (numberValue > this.MaxValue) {
					numberValue = this.MaxValue;
				}

				return numberValue;
			}
		}


		public class BoolParameter : DeviceSettingParameter
		{
			public BoolParameter(Dictionary<string, object> dictionary) : base(dictionary)
			{
				if (dictionary.TryGetValue("default", out object defaultValue)) {
					// Stored uncast, so a non-bool default fails only when DefaultBool is read.
					this.DefaultValue = defaultValue;
				}
				else {
					this.DefaultValue = false;
				}

				if (dictionary.TryGetValue("negates", out object negates)) {
					this.Negates = (bool)negates;
				}
			}

			public bool DefaultBool
			{
				get => (bool)this.DefaultValue;
			}

			public bool Negates { get; }

			public string LocalizedCheckboxTitleText
			{
				get => DeviceSettingParameter.LocalizableTable[$"{nameof(DeviceSettingParameter)}_{this.Identifier}_CheckboxTitleText"] ?? this.Identifier;
			}
		}
	}
}
