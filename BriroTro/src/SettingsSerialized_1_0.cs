/*
 * The Settings.json entry of a document file (format 1.0), as PrintDocument writes and reads it
 * with System.Text.Json. Nullable members are left out of the file when null.
 */
using System.Text.Json;

namespace BriroTro;

/// <summary>
/// Properties use lower camel case. Non-nullable members take their default values when absent from
/// the file. Nullable ones let a reader tell a missing setting from zero or false.
/// </summary>
public class SettingsSerialized_1_0
{
    /// <summary>
    /// Plain serializable counterparts of Point and Size.
    /// </summary>
    public struct TOffset
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
    public struct TSize
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public string minimumApplicationVersion { get; set; }
    public string? imageOriginalFilePath { get; set; }
    public double? imageBitmapConversionThreshold { get; set; }
    public int? imageBitmapExpansionLevel { get; set; }
    public TOffset imageOffset_mm { get; set; }
    public TSize imageSize_px { get; set; }
    public int imageOrientation { get; set; }
    public bool flipsImageHorizontal { get; set; }
    public string? modelName { get; set; }
    public string? imageOffsetBase { get; set; }
    /// <summary>
    /// Stored as int, while PrintTask keeps the repeat counts as uint.
    /// </summary>
    public int imageRepeatXCount { get; set; }
    public int imageRepeatYCount { get; set; }
    public double imageRepeatXMargin_mm { get; set; }
    public double imageRepeatYMargin_mm { get; set; }
    public bool? usesMinimumSeparatedXMargin { get; set; }
    public bool? usesMaximumBlackXLength { get; set; }
    public double? minimumSeparatedXMargin_mm { get; set; }
    public double? maximumBlackXLength_mm { get; set; }
    public double? additionalWhitespaceLength_start_mm { get; set; }
    public double? additionalWhitespaceLength_end_mm { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so its content can vary from device to device.
    /// </summary>
    public JsonElement? currentDeviceSetting { get; set; }
    public string? canvasIdentifier { get; set; }
}
