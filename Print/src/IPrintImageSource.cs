/*
 * Defines the forms of image data a print job can carry, as nested types sharing the
 * IPrintImageSource marker: an original image with drawing options, ready canvas-sized bitmaps
 * with an output count, a factory for raw bytes, and fragments of a canvas taller than one sheet.
 */
using Essential;
using PDFium;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Print;

public interface IPrintImageSource
{
    struct ImageWithLayout : IPrintImageSource
    {
        public OriginalImage OriginalImage { get; set; }
        public TDrawingOptions DrawingOptions { get; set; }

        public record struct TDrawingOptions(
            double ImageBitmapConvertionThreshold,
            int ImageBitmapExpansionLevel,
            Point ImageOffset_mm,
            Size ImageSize_px,
            int ImageOrientation, OffsetBase ImageOffsetBase,
            bool FlipsImageHorizontal,
            int ImageRepeatXCount, int ImageRepeatYCount,
            double ImageRepeatXMargin_mm, double ImageRepeatYMargin_mm,
            double MinimumSeparatedXMargin_mm, double MaximumBlackXLength_mm,
            double AdditionalWhitespaceLength_start_mm, double AdditionalWhitespaceLength_end_mm,
            bool UsesMinimumSeparatedXMargin,
            bool UsesMaximumBlackXLength)
        {
            /// <summary>
            /// Default settings: threshold 0.5, no expansion, centred with no offset, one copy each
            /// way, no margins, minimum separation 70 mm and maximum black length 150 mm, both
            /// enabled.
            /// </summary>
            public static TDrawingOptions Default() => new()
            {
                ImageBitmapConvertionThreshold = .5,
                ImageBitmapExpansionLevel = 0,
                ImageOffset_mm = default,
                ImageSize_px = default,
                ImageOrientation = 0,
                ImageOffsetBase = OffsetBase.Center,
                FlipsImageHorizontal = false,
                ImageRepeatXCount = 1, ImageRepeatYCount = 1,
                ImageRepeatXMargin_mm = 0, ImageRepeatYMargin_mm = 0,
                MinimumSeparatedXMargin_mm = 70, MaximumBlackXLength_mm = 150,
                AdditionalWhitespaceLength_start_mm = 0, AdditionalWhitespaceLength_end_mm = 0,
                UsesMinimumSeparatedXMargin = true,
                UsesMaximumBlackXLength = true
            };

            /// <summary>
            /// Odd orientation values swap width and height for display: orientation 1 with 300×100
            /// px gives 100×300 px, while 0 or 2 keep the stored size.
            /// </summary>
            public Size ImageSizeForDisplay_px
                => (ImageOrientation % 2 == 0) ? ImageSize_px : new(ImageSize_px.Height, ImageSize_px.Width);
        }
    }

    record struct CanvasSizedImages : IPrintImageSource
    {
        public int OutputsCount { get; set; }
        public IEnumerable<BitmapSource> PrintSizedBitmapSources { get; set; }
    }

    record struct RawImageData : IPrintImageSource
    {
        /// <summary>
        /// The bytes are produced only when the factory is invoked, not when this value is built.
        /// </summary>
        public Func<byte[]> RawImageDataFactory { get; set; }
    }

    /// <summary>
    /// キャンバスの幅いっぱいの画像だが、高さがキャンバスの高さを超えて、超えたぶんを複数枚の紙に分割して印刷するためのデータ。
    /// いわゆる「縦に長いキャンバス」を印刷するためのデータ。
    /// 
    /// 画像の配置の原点はキャンバスの左上隅とする。
    /// </summary>
    record struct LongCanvas : IPrintImageSource
    {
        public double TotalHeight_mm { get; set; }
        /// <summary>
        /// VOffset_mm positions each fragment vertically within TotalHeight_mm.
        /// </summary>
        public IEnumerable<(double VOffset_mm, BitmapSource Fragment)> ImageFragments { get; set; }
    }
}
