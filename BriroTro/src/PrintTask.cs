/*
 * Holds the settings needed to print one image on a device: the image, device, canvas, bitmap
 * conversion, placement, repeat, split and whitespace values. Clone copies every field. The image,
 * descriptor and canvas stay shared, while the device settings get a new dictionary. DeviceSetting
 * reads a stored device value, or else the descriptor's default for that key.
 */
using System.Windows;
using System.Linq;
using System.Collections.Generic;

namespace BriroTro
{
	public class PrintTask
	{
		public OriginalImage? OriginalImage;

		public DeviceDescriptor? DeviceDescriptor;
		public PrintCanvas? Canvas;
		/// <summary>
		/// A 0 to 1 threshold; the default 0.5 becomes byte 127 in
		/// OriginalImage.CreateBitmapSource.
		/// </summary>
		public double ImageBitmapConvertionThreshold = 0.5;

		public int ImageBitmapExpansionLevel;
		public Point ImageOffset_mm;
		public Size ImageSize_px;
		/// <summary>
		/// Counts quarter turns; odd values swap width and height in ImageSizeForDisplay_px.
		/// </summary>
		public int ImageOrientation;

		public ImageOffsetBase ImageOffsetBase;
		public bool FlipsImageHorizontal;

		public uint ImageRepeatXCount = 1;
		public uint ImageRepeatYCount = 1;
		public double ImageRepeatXMargin_mm;
		public double ImageRepeatYMargin_mm;
		public double MinimumSeparatedXMargin_mm = 70;
		public double MaximumBlackXLength_mm = 150;
		public bool UsesMinimumSeparatedXMargin = true;
		public bool UsesMaximumBlackXLength = true;
		public double AdditionalWhitespaceLength_start_mm;
		public double AdditionalWhitespaceLength_end_mm;

		public Dictionary<string, object> DeviceSettingValues = new Dictionary<string, object>();

		/// <summary>
		/// Editing setting values in the clone leaves this instance's dictionary unchanged, though
		/// the stored objects themselves are the same ones.
		/// </summary>
		public PrintTask Clone()
		{
			return new PrintTask {
				OriginalImage = this.OriginalImage,
				DeviceDescriptor = this.DeviceDescriptor,
				Canvas = this.Canvas,
				ImageBitmapConvertionThreshold = this.ImageBitmapConvertionThreshold,
				ImageBitmapExpansionLevel = this.ImageBitmapExpansionLevel,
				ImageOffset_mm = this.ImageOffset_mm,
				ImageSize_px = this.ImageSize_px,
				ImageOrientation = this.ImageOrientation,
				ImageOffsetBase = this.ImageOffsetBase,
				FlipsImageHorizontal = this.FlipsImageHorizontal,
				ImageRepeatXCount = this.ImageRepeatXCount,
				ImageRepeatYCount = this.ImageRepeatYCount,
				ImageRepeatXMargin_mm = this.ImageRepeatXMargin_mm,
				ImageRepeatYMargin_mm = this.ImageRepeatYMargin_mm,
				MinimumSeparatedXMargin_mm = this.MinimumSeparatedXMargin_mm,
				MaximumBlackXLength_mm = this.MaximumBlackXLength_mm,
				UsesMinimumSeparatedXMargin = this.UsesMinimumSeparatedXMargin,
				UsesMaximumBlackXLength = this.UsesMaximumBlackXLength,
				AdditionalWhitespaceLength_start_mm = this.AdditionalWhitespaceLength_start_mm,
				AdditionalWhitespaceLength_end_mm = this.AdditionalWhitespaceLength_end_mm,
				DeviceSettingValues = new Dictionary<string, object>(this.DeviceSettingValues),
			};
		}

		/// <summary>
		/// An 800 × 600 px image with orientation 1 displays as 600 × 800.
		/// </summary>
		public Size ImageSizeForDisplay_px
		{
			get {
				if (this.ImageOrientation % 2 == 0) {
					return this.ImageSize_px;
				}
				else {
					return new Size(this.ImageSize_px.Height, this.ImageSize_px.Width);
				}
			}
		}

		/// <summary>
		/// A stored value of type T is returned as is. Otherwise the first descriptor parameter
		/// with this identifier supplies the default, and First throws if none matches. For int the
		/// default is unboxed as a double and truncated, e.g. 3.0 gives 3, so int defaults must be
		/// stored as doubles.
		/// </summary>
		public T DeviceSetting<T>(string key)
		{
			var value = this.DeviceSettingValues.GetValueOrNull(key);

			if (value is T) {
				return (T)value;
			}
			else {
				var parameter = this.DeviceDescriptor?.ParameterProperties.First(parameter => parameter.Identifier == key);
				value = parameter?.DefaultValue;

				if (typeof(T) == typeof(int)) {
					return (T)(object)(int)(double)value;
				}
				else {
					return (T)value;
				}
			}
		}
	}
}
