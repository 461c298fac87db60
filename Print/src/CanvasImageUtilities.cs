/*
 * Pixel-level helpers for grayscale print images: each copies pixels into a byte array, edits or
 * scans it, and returns a new frozen bitmap or crops of the source. Buffers are addressed as one
 * byte per pixel, so row y, column x sits at stride * y + x. Filling paints chosen rectangles one
 * colour, edge extension pads an image with white inside the printable width and reports its new
 * left position, and splitting cuts the image into column groups that hold dark pixels. A struct
 * pairs a placed bitmap with the source row range it came from and its repeat settings.
 */
using DocumentKit;
using Essential;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Print
{
    public static class ImageSeparator
    {
        /// <summary>
        /// Copies the pixels into a buffer, lets the handler rewrite or replace it through the ref
        /// parameter, and builds a frozen bitmap from whatever buffer comes back; the result is
        /// always Gray8 with the source size and stride, whatever the source format.
        /// </summary>
        public static BitmapSource ImageWithOperation(BitmapSource bitmap, MutableByteArrayHandler handler)
        {
            var stride = bitmap.PixelWidth * bitmap.Format.BitsPerPixel / 8;
            var bytes = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(bytes, stride, 0);

            handler(ref bytes, stride);

            var newBitmap = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, bitmap.DpiX, bitmap.DpiY, PixelFormats.Gray8, null, bytes, stride);
            newBitmap.Freeze();

            return newBitmap;
        }


        /// <summary>
        /// 特定の矩形を指定色で塗った画像を得る
        /// </summary>
        /// <param name="bitmap">変換元</param>
        /// <param name="rects_px">塗る矩形</param>
        /// <param name="fillingColor">単色画像の場合、何色にするか。255なら白、0なら黒</param>
        /// <param name="additionalOperations">矩形塗りの操作の後にさらにやる操作。ここの操作には色チェックがないので注意</param>
        public static BitmapSource ImageByFillingRects(BitmapSource bitmap, Rect[] rects_px, byte fillingColor, MutableByteArrayHandler additionalOperations = null)
        {
            // Empty rectangles are dropped first, so a call with only empty rectangles and no
            // extra operation returns the source bitmap itself without copying.
            var whiteRects = rects_px.ToList();
            whiteRects.RemoveAll(rect => rect.IsEmpty);

            MutableByteArrayHandler handler = (ref byte[] buffer, int stride) =>
            {
                var canvasRect = new Rect(new Size(bitmap.PixelWidth, bitmap.PixelHeight));
                foreach (var rect in whiteRects)
                {
                    // Clipping to the bitmap keeps indexes inside the buffer; rectangles lying
                    // wholly outside are skipped.
                    var fillRect = Rect.Intersect(rect, canvasRect);
                    if (fillRect.IsEmpty)
                    {
                        continue;
                    }

                    // Bounds are truncated to integers: X 2.5 with width 3 fills columns 2 to 4,
                    // since the end (int)5.5 is 5 and exclusive.
                    for (int i = (int)fillRect.Y; i < (int)(fillRect.Y + fillRect.Height); i++)
                    {
                        for (int j = (int)fillRect.X; j < (int)(fillRect.X + fillRect.Width); j++)
                        {
                            buffer[stride * i + j] = fillingColor;
                        }
                    }
                }

                additionalOperations?.Invoke(ref buffer, stride);
            };

            if (whiteRects.Count == 0 && additionalOperations == null)
            {
                return bitmap;
            }

            return ImageWithOperation(bitmap, handler);
        }

        /// <summary>
        /// 指定サイズが足りるならそれぞれの端を拡張した画像と何ピクセル左に合わせるのかを返す
        /// </summary>
        public static (int positionX_px, BitmapSource newBitmap) ImageByExtendingEdges(
            BitmapSource bitmap,
            int location_px,
            int additionalWhitespaceLength_start_px,
            int additionalWhitespaceLength_end_px,
            int printableAreaWidth_px,
            bool headPrintsImageFromRight)
        {
            // まず、余白として何ピクセルにすべきかを計算する
            int positionX = 0;
            // Item1 is the padding added left of the image and Item2 the padding added to its
            // right.
            var additionalWhitespaceLength_px = (0, 0);

            if (headPrintsImageFromRight)
            {
                // Printing from the right puts the start padding on the right and the end padding
                // on the left; start padding is capped at location_px, and end padding at the room
                // left in the printable width, never below zero.
                additionalWhitespaceLength_px.Item2 = Math.Min(location_px, additionalWhitespaceLength_start_px);
                additionalWhitespaceLength_px.Item1 = Math.Max(0, Math.Min(printableAreaWidth_px - bitmap.PixelWidth - location_px, additionalWhitespaceLength_end_px));

                positionX = location_px - additionalWhitespaceLength_px.Item2;
            }
            else
            {
                // A 100 px image at location 30 with start 50, end 40 and printable width 200 gets
                // Item1 = min(30, 50) = 30 and Item2 = min(200 - 100 - 30, 40) = 40, giving a 170
                // px image at position 0.
                additionalWhitespaceLength_px.Item1 = Math.Min(location_px, additionalWhitespaceLength_start_px);
                additionalWhitespaceLength_px.Item2 = Math.Max(0, Math.Min(printableAreaWidth_px - bitmap.PixelWidth - location_px, additionalWhitespaceLength_end_px));

                positionX = location_px - additionalWhitespaceLength_px.Item1;
            }

            // もとが単色画像だったとして仮定
            var srcBitmap = bitmap;

            // 実際に拡張
            if (additionalWhitespaceLength_px.Item1 > 0 || additionalWhitespaceLength_px.Item2 > 0)
            {
                var srcSize_px = (width: bitmap.PixelWidth, height: bitmap.PixelHeight);
                var desSize_px = (width: additionalWhitespaceLength_px.Item1 + srcSize_px.width + additionalWhitespaceLength_px.Item2, height: srcSize_px.height);

                var desStride = desSize_px.width;
                var desBytes = new byte[desStride * srcSize_px.height];
                // The whole buffer starts white (255) and only the source columns are overwritten
                // afterwards.
                desBytes.Fill((byte)255);

                var srcStride = srcSize_px.width;
                var srcBytes = new byte[srcStride * srcSize_px.height];
                // Both buffers use the pixel width as stride, so the copy treats the source as one
                // byte per pixel.
                bitmap.CopyPixels(srcBytes, srcStride, 0);

                // とりあえず愚直に
                for (int y = 0; y < desSize_px.height; y++)
                {
                    for (int x = 0; x < bitmap.PixelWidth; x++)
                    {
                        int desX = additionalWhitespaceLength_px.Item1 + x;

                        desBytes[desStride * y + desX] = srcBytes[srcStride * y + x];
                    }
                }

                srcBitmap = BitmapSource.Create(desSize_px.width, desSize_px.height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Gray8, null, desBytes, desStride);
                srcBitmap.Freeze();
            }

            return (positionX, srcBitmap);
        }


        /// <summary>
        /// 非白部分を左右に分けて、左右の余白をつけた画像を返す
        /// </summary>
        /// <param name="searchFromRight">右から探索するかどうか（左右の余白をつける都合上、ちゃんと設定してください）</param>
        /// <param name="minimumSeparatedMargin_px">つないだ時にこのピクセル数離れるまでは別々に出力します</param>
        /// <param name="ignoringTopInset_px">上部を除いて余白判定をとります</param>
        public static async Task<(int, BitmapSource)[]> SplitHorizontalNonwhiteParts_px(BitmapSource bitmap, bool searchFromRight, int? minimumSeparatedMargin_px, int? maximumBlackLength_px, int ignoringTopInset_px, bool isDebugMode)
        {
            var bitmapSize_px = (width: bitmap.PixelWidth, height: bitmap.PixelHeight);
            var stride = bitmapSize_px.width;
            var bytes = new byte[stride * bitmapSize_px.height];
            bitmap.CopyPixels(bytes, bitmapSize_px.width, 0);

            // 黒っぽい座標
            IndexSet blackIndexes = new IndexSet();
            for (int i = 0; i < bitmapSize_px.width; i++)
            {
                // x座標
                int x = searchFromRight ? (bitmapSize_px.width - 1) - i : i;
                // Rows above ignoringTopInset_px are never examined, and a column's scan stops at
                // its first byte below 200.
                for (int j = ignoringTopInset_px; j < bitmapSize_px.height; j++)
                {
                    // y座標
                    byte color = (bytes[j * stride + x]);
                    if (color < 200)
                    {
                        // Stores the scan index i rather than x, so when searching from the right,
                        // index 0 is the rightmost column.
                        blackIndexes.AddIndex(i);
                        break;
                    }
                }
            }

            IndexRange? previous = null;
            int? start = null;
            // Walks the dark column ranges in order and adds the gap before a range into the set
            // when it lies close to the previous range, so nearby ranges become one crop; start
            // marks where the current merged group began.
            foreach (var r in blackIndexes.GetRanges())
            {
                if (start == null)
                {
                    start = r.MinIndex;
                }

                if (previous != null)
                {
                    // ひとつ前の範囲との距離が離れている場合は出力範囲をくっつけない
                    if (minimumSeparatedMargin_px != null
                        && !(r.MinIndex < (previous.Value.MaxIndex + minimumSeparatedMargin_px)))
                    {
                        // A gap that reaches the margin starts a new group: with margin 10 after a
                        // range ending at 20, a range at 25 is joined because 25 < 30, while one
                        // at 35 is not.
                        start = r.MinIndex;
                    }
                    // ひとつ前の範囲の開始から（黒画像の長さが）長すぎる場合は出力範囲をくっつけない
                    else if (maximumBlackLength_px != null
                        && r.MinIndex - start > maximumBlackLength_px)
                    {
                        // A group is also cut once the next range begins more than
                        // maximumBlackLength_px after the group start, which bounds each crop's
                        // width.
                        start = r.MinIndex;
                    }
                    else
                    {
                        // 直前の範囲の終了-現在の映像範囲の最初は出力に含まれるようにする
                        blackIndexes.AddRange(IndexRange.FromTo(previous.Value.MaxIndex.Value, r.MinIndex.Value));
                    }
                }
                else
                {
                    start = r.MinIndex;
                }

                previous = r;
            }

            var tuples = new List<(int, BitmapSource)>();
            if (!blackIndexes.IsEmpty)
            {
                foreach (var r in blackIndexes.GetRanges())
                {
                    var body = new Rect(r.MinIndex.Value, 0, r.Length, bitmapSize_px.height);

                    // searchFromRight対策
                    if (searchFromRight)
                    {
                        // Mirrors the scan index back to a bitmap X: with width 100, a range at
                        // index 10 of length 5 becomes X = 100 - 15 = 85.
                        body.X = bitmapSize_px.width - (body.X + body.Width);
                    }

                    // ぶっ壊れないように
                    body = Rect.Intersect(
                        new Rect(body.X, body.Y, body.Width, body.Height),
                        new Rect(new Size(bitmapSize_px.width, bitmapSize_px.height)));

                    if (body.IsEmpty)
                    {
                        continue;
                    }

                    var inkBitmap = new CroppedBitmap(bitmap, new Int32Rect((int)body.X, (int)body.Y, r.Length, bitmapSize_px.height));
                    inkBitmap.Freeze();

                    // The stored position is the scan index, which counts from the right edge when
                    // searchFromRight is set.
                    tuples.Add((r.MinIndex.Value, inkBitmap));
                }
            }

            return tuples.ToArray();
        }
    }

    /// <summary>
    /// Holds where a bitmap is placed, which source rows it covers, how many times it repeats and
    /// the gap between repeats; by default it is placed once with no gap.
    /// </summary>
    public struct XYBitmapInfo_px
    {
        public Point Location_px;
        public BitmapSource Bitmap;
        public IndexRange SourceYRange_px;
        public int RepeatCount;
        public int RepeatMargin_px;

        public XYBitmapInfo_px(Point location_px, BitmapSource bitmap, IndexRange sourceYRange_px, int repeatCount = 1, int repeatMargin_px = 0)
        {
            this.Location_px = location_px;
            this.Bitmap = bitmap;
            this.SourceYRange_px = sourceYRange_px;
            this.RepeatCount = repeatCount;
            this.RepeatMargin_px = repeatMargin_px;
        }

        /// <summary>
        /// X comes from the placement, Y and height from the source row range, width from the
        /// bitmap; the .Value access throws when the range has no minimum.
        /// </summary>
        public Rect SourceRect_px => new Rect(this.Location_px.X, this.SourceYRange_px.MinIndex.Value, this.Bitmap.PixelWidth, this.SourceYRange_px.Length);
    }
}
