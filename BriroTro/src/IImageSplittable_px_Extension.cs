/*
 * Cuts a print task's image into the bitmap parts a print head prints, each with a head position
 * in image pixels and the vertical range it covers. GenerateBitmaps_px checks the task, converts
 * millimetres to pixels, and fixes the horizontal head offset and how much overflows the printable
 * area. It then takes one of three paths: passes holding whole image rows, head-height windows
 * over the non-white rows of a taller image, or one fixed strip. ImageSeparator splits each
 * rendered strip into non-white horizontal parts. GetSplittedSequenceAreas_mm runs this on a pool
 * task and reports the parts' rectangles in millimetres.
 */
using DocumentKit;
using BriroTro.Device;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BriroTro
{
    public static class IImageSplittable_px_Extension
    {
        /// <summary>
        /// Overlap between consecutive head-height windows when one run of non-white rows is taller
        /// than the head; it also sets the height of the wavy seam. It is a mutable static, so a
        /// change affects every later call.
        /// </summary>
        public static double OVERLAP_MM = 0.3; // vertical overlap between parts

        public static void A(this IImageSplittable_px this_)
        {
        }

        /// <summary>
        /// Returns the Progress at once and calls handler on the pool thread, not the UI thread.
        /// The handler gets null when cancelled, an empty array when generation fails any other
        /// way, and otherwise one millimetre rectangle per part. With isRapidlyRepeated it waits
        /// one second first, so a caller that cancels this Progress within that second skips the
        /// work.
        /// </summary>
        public static Progress GetSplittedSequenceAreas_mm(this IImageSplittable_px this_, PrintTask task, bool isRapidlyRepeated, Action<Rect[]> handler)
        {
            // The receiver must also be a DeviceConnection, or this cast throws
            // InvalidCastException on the caller's thread.
            DeviceConnection deviceConnection = (DeviceConnection)this_;
            var deviceDescriptor = deviceConnection.DeviceDescriptor;
            Progress progress = new Progress();
            Task.Run(() =>
            {
                // Cancellation before the work starts gives null without generating anything.
                bool isCancelled = progress.IsCancelled;
                if (isRapidlyRepeated && !isCancelled)
                {
                    Thread.Sleep((int)Math.Round(1.0 * 1000));
                    isCancelled = progress.IsCancelled;
                }

                if (isCancelled)
                {
                    handler(null);
                    return;
                }

                try
                {
                    var bitmapInfos = GenerateBitmaps_px(this_, task, progress);
                    // Each part's SourceRect_px is converted with the descriptor's
                    // pixel-to-millimetre scale.
                    handler(bitmapInfos.Select(info =>
                    {
                        var rect = info.SourceRect_px;
                        return deviceDescriptor.ImagePxToMm(rect);
                    }).ToArray());
                }
                catch (OperationCanceledException error)
                {
                    handler(null);
                } catch (Exception e)
                {
                    handler(new Rect[0]);
                }
            });
            return progress;
        }

        /// <summary>
        /// Produces the printable parts for a task, or throws. Bad input raises
        /// NoDeviceModelInDocument, NoImageInDocument, DocumentImageIsNotInCanvas or
        /// DocumentImageIsTooSmall, and a cancelled progress raises OperationCanceledException.
        /// DocumentImageIsNotInCanvas is thrown again when nothing printable remains. progress may
        /// be null, which turns cancellation off; isDebugMode also writes each part as a PNG.
        /// </summary>
        public static XYBitmapInfo_px[] GenerateBitmaps_px(this IImageSplittable_px this_, PrintTask task,
                                                           Progress progress = null, bool isDebugMode = false)
        {
            DeviceConnection deviceConnection = (DeviceConnection)this_;
            var deviceDescriptor = deviceConnection.DeviceDescriptor;
            if (deviceDescriptor == null)
            {
                throw new DeviceError.NoDeviceModelInDocument();
            }
            if (task.OriginalImage == null)
            {
                throw new DeviceError.NoImageInDocument();
            }
            PrintCanvas canvas = task.Canvas;
            if (canvas == null)
            {
                throw new DeviceError.DocumentImageIsNotInCanvas();
            }
            Size imageSizeForDisplay_px = task.ImageSizeForDisplay_px;
            // Fails only when both sides are under 10 px, so a 5 by 200 px image passes.
            if (imageSizeForDisplay_px.Width < 10 && imageSizeForDisplay_px.Height < 10)
            {
                throw new DeviceError.DocumentImageIsTooSmall();
            }
            // The 0-to-1 threshold in 0-255 gray steps: 0.5 gives Math.Round(127.5) = 128 under
            // banker's rounding. Only the non-white row scan of the tall-image path uses it.
            byte bitmapConversionThreshold_255 = (byte)Math.Round(255.0 * task.ImageBitmapConvertionThreshold);
            double imageBitmapExpansionLevel = task.ImageBitmapExpansionLevel;
            ImageOffsetBase imageOffsetBase = task.ImageOffsetBase;
            // The printable area and the offset come from the canvas and task in millimetres and
            // are converted with the device's scale, like the lengths below.
            Size printableAreaSize_px = deviceDescriptor.MmToImagePx(canvas.Size_mm);
            Point point = deviceDescriptor.MmToImagePx(task.ImageOffset_mm);
            ValueTuple<int, int> imageRepeatMargin_px = new ValueTuple<int, int>(deviceDescriptor.MmToImagePx(task.ImageRepeatXMargin_mm), deviceDescriptor.MmToImagePx(task.ImageRepeatYMargin_mm));

            // The separator's gap and black-length limits apply only when the device supports
            // several sequences and the task enables them; otherwise null is passed.
            int? minimumSeparatedMargin_px = default;
            if (deviceDescriptor.SupportsMultipleSequences && task.UsesMinimumSeparatedXMargin)
            {
                minimumSeparatedMargin_px = new int?(deviceDescriptor.MmToImagePx(task.MinimumSeparatedXMargin_mm));
            }

            int? maximumBlackLength_px = default;
            if (deviceDescriptor.SupportsMultipleSequences && task.UsesMaximumBlackXLength)
            {
                maximumBlackLength_px = new int?(deviceDescriptor.MmToImagePx(task.MaximumBlackXLength_mm));
            }

            int additionalWhitespaceLength_start_px = deviceDescriptor.MmToImagePx(task.AdditionalWhitespaceLength_start_mm);
            int additionalWhitespaceLength_end_px = deviceDescriptor.MmToImagePx(task.AdditionalWhitespaceLength_end_mm);

            // The whole tiled image including the margins between copies: 100 px wide, 3 copies
            // and a 10 px margin give 3 * 100 + 2 * 10 = 320 px.
            Size absoluteRepeatedImageSize_px = new Size
            {
                Width = imageSizeForDisplay_px.Width * task.ImageRepeatXCount + imageRepeatMargin_px.Item1 * (task.ImageRepeatXCount - 1),
                Height = imageSizeForDisplay_px.Height * task.ImageRepeatYCount + imageRepeatMargin_px.Item2 * (task.ImageRepeatYCount - 1)
            };
            // Each rendered strip is one head pass tall; its width starts as the full tiled width
            // and is cropped below.
            Size outputImageSize_px = new Size
            {
                Width = absoluteRepeatedImageSize_px.Width,
                Height = deviceDescriptor.HeadDotCount
            };

            // Pixels cut off the left and right of the tiled image where it would lie outside the
            // printable width.
            OverflownInset_px overflownInset_px = new OverflownInset_px() { Left = 0, Right = 0 };
            // Head position in pixels as (x, y); x is final after the cropping below, and y is set
            // per pass or per window.
            ValueTuple<int, int> headOffset_px = new ValueTuple<int, int>(0, 0);  // (x, y)

            // HEAD OFFSET X
            if (deviceDescriptor.HeadPrintsImageFromRight)
            {
                // When the head prints from the right, the X offset is measured from the right
                // edge, so Left and Right swap. With area 1000, image 320 and X 50, Left gives
                // 630, Right 50 and Middle (1000 - 320) / 2 - 50 = 290; printing from the left
                // they give 50, 630 and 390.
                switch (imageOffsetBase.HorizontallyPosition)
                {
                    case ImageOffsetBaseHorizontallyPosition.Left:
                        headOffset_px.Item1 = (int)(printableAreaSize_px.Width - point.X - outputImageSize_px.Width);
                        break;
                    case ImageOffsetBaseHorizontallyPosition.Right:
                        headOffset_px.Item1 = (int)(point.X);
                        break;
                    case ImageOffsetBaseHorizontallyPosition.Middle:
                        headOffset_px.Item1 = (int)((printableAreaSize_px.Width - outputImageSize_px.Width) * 0.5 - point.X);
                        break;
                }
            }
            else
            {
                switch (imageOffsetBase.HorizontallyPosition)
                {
                    case ImageOffsetBaseHorizontallyPosition.Left:
                        headOffset_px.Item1 = (int)(point.X);
                        break;
                    case ImageOffsetBaseHorizontallyPosition.Right:
                        headOffset_px.Item1 = (int)(printableAreaSize_px.Width - point.X - outputImageSize_px.Width);
                        break;
                    case ImageOffsetBaseHorizontallyPosition.Middle:
                        headOffset_px.Item1 = (int)((printableAreaSize_px.Width - outputImageSize_px.Width) * 0.5 + point.X);
                        break;
                }
            }

            // A negative offset means the image starts before the head's first position. That many
            // pixels are cut from the side that lies there (the right side when printing from the
            // right), and the head starts at 0; an offset of -40 gives an inset of 40.
            if (headOffset_px.Item1 < 0)
            {
                if (deviceDescriptor.HeadPrintsImageFromRight)
                {
                    overflownInset_px.Right = -headOffset_px.Item1;
                }
                else
                {
                    overflownInset_px.Left = -headOffset_px.Item1;
                }
                headOffset_px.Item1 = 0;
            }

            // Where the image ends in head coordinates after the first cut; anything at or past
            // the printable width is cut from the other side. Area 1000, offset 700 and width 320
            // give 1020, so 20 px more are cut.
            int rightSideHeadX = (int)(headOffset_px.Item1
                + outputImageSize_px.Width
                - (deviceDescriptor.HeadPrintsImageFromRight ? overflownInset_px.Right : overflownInset_px.Left));
            if (rightSideHeadX >= printableAreaSize_px.Width)
            {
                if (deviceDescriptor.HeadPrintsImageFromRight)
                {
                    overflownInset_px.Left += rightSideHeadX - (int)printableAreaSize_px.Width;
                }
                else
                {
                    overflownInset_px.Right += rightSideHeadX - (int)printableAreaSize_px.Width;
                }
            }
            // The strip loses both insets; if they cover the whole width it becomes 0, and the
            // check below throws DocumentImageIsNotInCanvas.
            if (outputImageSize_px.Width > overflownInset_px.Left + overflownInset_px.Right)
            {
                outputImageSize_px.Width -= (overflownInset_px.Left + overflownInset_px.Right);
            }
            else
            {
                outputImageSize_px.Width = 0;
            }

            if (isDebugMode)
            {
                Debug.WriteLine($"overflownInset_px.Left = {overflownInset_px.Left}, Right = {overflownInset_px.Right}");
            }

            if (outputImageSize_px.Width <= 0 || imageSizeForDisplay_px.Height <= 0)
            {
                throw new DeviceError.DocumentImageIsNotInCanvas();
            }

            // Turns a cancelled Progress into OperationCanceledException. It is called between
            // stages and inside deferred work, except in the parallel scans, which only return
            // early.
            Action checkProgress = () =>
            {
                if (progress != null && progress.IsCancelled)
                {
                    throw new OperationCanceledException();
                }
            };

            checkProgress();

            // For devices with several sequences, ImageSeparator.ImageByExtendingEdges adds the
            // start and end whitespace within the printable width and may move the part's X. Other
            // devices get the location and bitmap back unchanged.
            var extendImageForAdditionalWhitespaces = new System.Func<int, BitmapSource, ValueTuple<int, BitmapSource>>((location_px, bitmap) =>
            {
                if (!deviceDescriptor.SupportsMultipleSequences)
                {
                    return new ValueTuple<int, BitmapSource>(location_px, bitmap);
                }
                return ImageSeparator.ImageByExtendingEdges(bitmap, location_px,
                    additionalWhitespaceLength_start_px, additionalWhitespaceLength_end_px, (int)printableAreaSize_px.Width,
                    deviceDescriptor.HeadPrintsImageFromRight);
            });

            List<XYBitmapInfo_px> bitmapInfos = new List<XYBitmapInfo_px>();

            // Template rectangle at the origin with the strip's size, used to build the top band
            // that is whitened.
            Rect renderedBitmapSource_px = new Rect(outputImageSize_px);

            // How many tiled rows fit in one head pass; the margin is added on top because the
            // last row in a pass needs no margin after it. Head 600, image 180 and margin 20 give
            // 620 / 200 = 3.1, and three rows take 3 * 180 + 2 * 20 = 580 px.
            double printHeightRatio = ((double)outputImageSize_px.Height + imageRepeatMargin_px.Item2) / (imageSizeForDisplay_px.Height + imageRepeatMargin_px.Item2);
            if (deviceDescriptor.CanMoveHeadYPosition)
            {
                // At least one whole row fits, so each pass prints floor(ratio) rows and no row is
                // split between passes.
                if (printHeightRatio >= 1)
                {
                    // SUPPORTS VERTICALLY blank gap between images.
                    int absoluteImageOffsetY_px;
                    double allImageAreaHeightInThisPass_px;
                    int imageCountInThisPass;
                    int imageYOrigin = 0;
                    // heightBalance counts the rows not yet printed and imageYOrigin numbers the
                    // pass; 7 rows at 3 per pass give passes of 3, 3 and 1.
                    for (int heightBalance = (int)task.ImageRepeatYCount; heightBalance > 0; heightBalance -= imageCountInThisPass, imageYOrigin++)
                    {
                        checkProgress();

                        imageCountInThisPass = Math.Min(heightBalance, (int)Math.Floor(printHeightRatio));
                        // Height of this pass's block of rows: 580 px for 3 rows in the example,
                        // 180 px for 1.
                        allImageAreaHeightInThisPass_px
                            = imageSizeForDisplay_px.Height * imageCountInThisPass
                            + imageRepeatMargin_px.Item2 * (imageCountInThisPass - 1);

                        ImageOffsetBaseVerticallyPosition verticalOrigin = task.ImageOffsetBase.VerticallyPosition;
                        switch (verticalOrigin)
                        {
                            case ImageOffsetBaseVerticallyPosition.Middle:
                                // Middle centres the whole tiled height in the printable area and
                                // subtracts the Y offset; Top and any other base use the Y offset
                                // as it is.
                                absoluteImageOffsetY_px = (int)((printableAreaSize_px.Height - absoluteRepeatedImageSize_px.Height) * 0.5 - point.Y);
                                break;
                            case ImageOffsetBaseVerticallyPosition.Top:
                            default:
                                absoluteImageOffsetY_px = (int)(point.Y);
                                break;
                        }

                        // Each pass starts floor(ratio) row pitches lower: with a 200 px pitch and
                        // 3 rows per pass, pass 1 starts 600 px down.
                        absoluteImageOffsetY_px += (int)((imageSizeForDisplay_px.Height + imageRepeatMargin_px.Item2) * (Math.Floor(printHeightRatio) * imageYOrigin));

                        headOffset_px.Item2 = absoluteImageOffsetY_px;
                        var zureInPrinthead_px = new ValueTuple<int, int>(0, 0);
                        // Moves the head up by half the spare head height so the block sits
                        // centred in the pass, but never above the area's top. The spare is (600 -
                        // 580) / 2 = 10; with a block at Y 5 the head goes to 0, and the rows are
                        // drawn 5 px down in the strip.
                        if (headOffset_px.Item2 > 0)
                        {
                            int tmpJumpInHead = (int)((outputImageSize_px.Height - allImageAreaHeightInThisPass_px) * 0.5);
                            if (headOffset_px.Item2 < tmpJumpInHead)
                            {
                                tmpJumpInHead = headOffset_px.Item2;
                            }
                            headOffset_px.Item2 -= tmpJumpInHead;
                            zureInPrinthead_px.Item1 -= tmpJumpInHead;
                        }
                        else if (headOffset_px.Item2 < 0)
                        {
                            // The block starts above the area: the head stays at 0 and the rows
                            // are drawn that much higher, so their top is cut off.
                            zureInPrinthead_px.Item1 += -headOffset_px.Item2;
                            headOffset_px.Item2 = 0;
                        }

                        int headY_px = headOffset_px.Item2;
                        double blankSpaceAtBottom;
                        // How far this pass would run past the printable bottom. An overhang of a
                        // whole head height or more means the pass lies entirely outside, so the
                        // loop stops and drops the later passes. A smaller positive overhang moves
                        // the head up and the rows down by the same amount, and that top band is
                        // whitened later. Area 1000, head Y 500 and head 600 give an overhang of
                        // 100, a head at 400 and 100 white rows on top.
                        if ((blankSpaceAtBottom = (headY_px + outputImageSize_px.Height) - printableAreaSize_px.Height) < outputImageSize_px.Height)
                        {
                            Rect virtualRectToRemoveAtTop = default(Rect);
                            if (blankSpaceAtBottom > 0)
                            {
                                virtualRectToRemoveAtTop = renderedBitmapSource_px;
                                virtualRectToRemoveAtTop.Height = blankSpaceAtBottom;
                                headY_px -= (int)blankSpaceAtBottom;
                            }

                            List<Rect> rectangles_px = new List<Rect>();
                            // One rectangle per copy in this pass: after the left inset, X steps
                            // by the image width plus margin and Y by the image height plus
                            // margin, offset by the centring shift.
                            for (int repeatingIndexOfX = 0; repeatingIndexOfX < task.ImageRepeatXCount; repeatingIndexOfX++)
                            {
                                for (int repeatingIndexOfY = 0; repeatingIndexOfY < imageCountInThisPass; repeatingIndexOfY++)
                                {
                                    Rect rect = new Rect()
                                    {
                                        Size = imageSizeForDisplay_px,
                                        X = -overflownInset_px.Left
                                            + (imageSizeForDisplay_px.Width + imageRepeatMargin_px.Item1) * repeatingIndexOfX,
                                        Y = (imageSizeForDisplay_px.Height + imageRepeatMargin_px.Item2) * repeatingIndexOfY
                                            - zureInPrinthead_px.Item1,
                                    };
                                    rect.Y += virtualRectToRemoveAtTop.Height;
                                    rectangles_px.Add(rect);
                                }
                            }
                            // Renders the copies into one head-height strip with the task's
                            // threshold, expansion, orientation and flip.
                            var bitmap = task.OriginalImage.CreateBitmapSource(new Rect(outputImageSize_px), rectangles_px.ToArray(),
                                task.ImageBitmapConvertionThreshold, task.ImageBitmapExpansionLevel, task.ImageOrientation,
                                task.FlipsImageHorizontal);

                            checkProgress();

                            // The strip is converted to Gray8, the overhang band at its top (empty
                            // when there is none) is filled with 0xFF, and the result is split
                            // into non-white horizontal parts, each an X offset within the strip
                            // plus its bitmap.
                            var horizontalBitmapInfos = ImageSeparator.SplitHorizontalNonwhiteParts_px(
                                ImageSeparator.ImageByFillingRects(
                                    new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0),
                                    new Rect[] { virtualRectToRemoveAtTop }, 0xFF,
                                    new MutableByteArrayHandler((ref byte[] buffer, int stride) => { })),
                                deviceDescriptor.HeadPrintsImageFromRight, minimumSeparatedMargin_px, maximumBlackLength_px,
                                isDebugMode: isDebugMode);

                            checkProgress();

                            bitmapInfos.AddRange(horizontalBitmapInfos.Select(horizontalBitmapInfo =>
                            {
                                checkProgress();

                                // Each part's X is the head offset plus its offset in the strip,
                                // extended with whitespace where the device allows. All parts of a
                                // pass share the head Y, and their range is built from the block's
                                // Y origin in the area and the block's height.
                                var extended = extendImageForAdditionalWhitespaces(headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2);
                                return new XYBitmapInfo_px(new Point(extended.Item1, headY_px), extended.Item2,
                                    new IndexRange(absoluteImageOffsetY_px, (int)allImageAreaHeightInThisPass_px));
                            }));
                        }
                        else
                        {
                            // Reached at the first pass that lies fully below the printable area.
                            break;
                        }
                    }
                }
                else
                {
                    // Tall-image path: one image row is higher than a head pass, so non-white rows
                    // are grouped into head-height windows instead.
                    int overlapAmount_px = deviceDescriptor.MmToImagePx(OVERLAP_MM);

                    // FIND SEGMENTS IN THE IMAGE
                    IndexSet nonwhiteYOriginsInImage_px = new IndexSet();
                    // Guards the shared set of non-white image rows, into which the parallel
                    // strides merge.
                    object nonwhiteYOriginsInImage_px_Lock = new object();
                    {
                        // Rows are scanned in strides of 1440 px rendered in parallel; 3000 rows
                        // give 3 strides, the last holding 120 real rows.
                        int strideHeight_px = 1440 * 1;
                        int numberOfStrides = (int)imageSizeForDisplay_px.Height / strideHeight_px;
                        if ((int)imageSizeForDisplay_px.Height % strideHeight_px > 0)
                        {
                            ++numberOfStrides;
                        }
                        // With a single stride, the stride shrinks to the image height so no
                        // taller bitmap is rendered.
                        if (numberOfStrides == 1)
                        {
                            strideHeight_px = (int)imageSizeForDisplay_px.Height;
                        }

                        // Only the X copies are rendered: every Y copy has the same rows, so one
                        // scan of the image serves them all.
                        Parallel.For(0, numberOfStrides, strideIndex =>
                         {
                             // Cancellation just ends this stride; the checkProgress after the
                             // loop raises the exception.
                             if (progress != null && progress.IsCancelled)
                             {
                                 return;
                             }
                             // Rectangle Y of minus this value shifts the copies up, so the
                             // stride's bitmap starts at image row clipYFromImageTop_px.
                             int clipYFromImageTop_px = strideHeight_px * strideIndex;
                             List<Rect> rectangles_px = new List<Rect>();
                             for (int repeatingIndexOfX = 0; repeatingIndexOfX < task.ImageRepeatXCount; repeatingIndexOfX++)
                             {
                                 Rect rect = new Rect()
                                 {
                                     Size = imageSizeForDisplay_px,
                                     X = -overflownInset_px.Left
                                        + (imageSizeForDisplay_px.Width + imageRepeatMargin_px.Item1) * repeatingIndexOfX,
                                     Y = -clipYFromImageTop_px,
                                 };
                                 rectangles_px.Add(rect);
                             }
                             var bitmap = task.OriginalImage.CreateBitmapSource(new Rect(new Size(outputImageSize_px.Width, strideHeight_px)), rectangles_px.ToArray(),
                                 task.ImageBitmapConvertionThreshold, task.ImageBitmapExpansionLevel, task.ImageOrientation, task.FlipsImageHorizontal);

                             IndexSet strideNonwhiteYOriginsInImage_px = new IndexSet();
                             ImageSeparator.AccessBuffer(new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0),
                                new ByteArrayHandler((byte[] buffer, int bytesPerRow) =>
                                {
                                    for (int y = 0; y < strideHeight_px; y++)
                                    {
                                        int absoluteY = clipYFromImageTop_px + y;
                                        // The last stride's bitmap is full height, so rows past
                                        // the image's end are skipped.
                                        if (absoluteY >= imageSizeForDisplay_px.Height)
                                        {
                                            break;
                                        }
                                        for (int x = 0; x < bitmap.PixelWidth; x++)
                                        {
                                            // A row counts as non-white at its first pixel at or
                                            // below the threshold, and the rest of the row is
                                            // skipped.
                                            if (buffer[bytesPerRow * y + x] <= bitmapConversionThreshold_255)
                                            {
                                                strideNonwhiteYOriginsInImage_px.AddIndex(absoluteY);
                                                break;
                                            }
                                        }
                                    }

                                    // Each stride collects into its own set and merges once, so
                                    // the lock is held only briefly.
                                    lock (nonwhiteYOriginsInImage_px_Lock)
                                    {
                                        nonwhiteYOriginsInImage_px.FormUnion(strideNonwhiteYOriginsInImage_px);
                                    }
                                }));
                         });
                    }

                    checkProgress();
                    // Windows are collected as actions and run together by Parallel.Invoke below;
                    // their parts are kept per window start Y and read out in ascending Y.
                    List<Action> parallelActions = new List<Action>();
                    var bitmapInfosGroupedByY = new Dictionary<int, List<XYBitmapInfo_px>>();
                    object bitmapInfosGroupedByY_lock = new object();
                    // Each Y copy is handled separately, reusing the single row scan.
                    for (int repeatingIndexOfY = 0; repeatingIndexOfY < task.ImageRepeatYCount; repeatingIndexOfY++)
                    {
                        checkProgress();

                        ImageOffsetBaseVerticallyPosition verticalOrigin = imageOffsetBase.VerticallyPosition;
                        switch (verticalOrigin)
                        {
                            case ImageOffsetBaseVerticallyPosition.Top:
                                headOffset_px.Item2 = (int)(point.Y);
                                break;
                            case ImageOffsetBaseVerticallyPosition.Middle:
                                // Middle centres the tiled height in the printable area and
                                // subtracts the Y offset; Top uses the Y offset directly.
                                headOffset_px.Item2 = (int)(printableAreaSize_px.Height - absoluteRepeatedImageSize_px.Height) / 2 - (int)point.Y;
                                break;
                        }
                        // Copy index times the row pitch: with a 180 px image and a 20 px margin,
                        // copy 2 starts 400 px lower.
                        headOffset_px.Item2 += (int)(imageSizeForDisplay_px.Height + imageRepeatMargin_px.Item2) * repeatingIndexOfY;

                        // OMIT OUT OF Y RANGE
                        var partYOrigins_px = nonwhiteYOriginsInImage_px.Clone();
                        // Shifts the scanned rows to this copy's place in the printable area and
                        // keeps only those within the area's height.
                        partYOrigins_px.Shift(headOffset_px.Item2);
                        partYOrigins_px.FormIntersection(new IndexRange(0, (int)printableAreaSize_px.Height));

                        // A copy with no visible non-white row yields no window.
                        if (partYOrigins_px.IsEmpty == false)
                        {
                            // Tuple copy taken now, because the deferred action runs after later
                            // copies have moved headOffset_px on.
                            var partHeadOffset = headOffset_px;

                            // Queues one head pass whose window starts at clipOriginY_px in area
                            // coordinates and prints only the given non-white ranges; an empty
                            // range list queues an action that does nothing.
                            Action<int, IndexRange[]> addMaybeSplittedPart = (clipOriginY_px, partYRanges_px) =>
                            {
                                parallelActions.Add(() =>
                                {
                                    if ((progress != null && progress.IsCancelled) || partYRanges_px.Length == 0)
                                    {
                                        return;
                                    }
                                    int partFirstY = partYRanges_px.First().Location;

                                    int zureInPrinthead = 0;

                                    var lastRange = partYRanges_px.Last();

                                    // If the content from the window start to the last range's end
                                    // is shorter than the head, the window moves up by half the
                                    // spare so the content sits centred, but not above 0. Head 600
                                    // and 400 px of content give a 100 px shift when
                                    // clipOriginY_px is at least 100.
                                    int height = (int)(lastRange.MaxIndex - Math.Max(clipOriginY_px, partFirstY));
                                    if (height < outputImageSize_px.Height)
                                    {
                                        int pos = (int)(outputImageSize_px.Height - height) / 2;
                                        zureInPrinthead = pos;
                                        if (clipOriginY_px < zureInPrinthead)
                                        {
                                            zureInPrinthead = clipOriginY_px;
                                        }
                                    }

                                    // A window that would run past the printable bottom moves up
                                    // by the excess: area 1000, clip 700, shift 0 and head 600
                                    // move it up 300 to start at 400.
                                    int blankSpaceAtBottom = Math.Max(0, clipOriginY_px - zureInPrinthead + (int)outputImageSize_px.Height - (int)printableAreaSize_px.Height);
                                    if (blankSpaceAtBottom > 0)
                                    {
                                        zureInPrinthead += blankSpaceAtBottom;
                                    }

                                    // The window in area coordinates; the copies are placed at
                                    // this image copy's head Y, so the bitmap shows exactly the
                                    // area rows under the window.
                                    Rect partBitmapSourceRect_px = new Rect(outputImageSize_px);
                                    partBitmapSourceRect_px.Offset(0, clipOriginY_px - zureInPrinthead);
                                    
                                    List<Rect> rectangles_px = new List<Rect>();
                                    {
                                        for (int repeatingIndexOfX = 0; repeatingIndexOfX < task.ImageRepeatXCount; repeatingIndexOfX++)
                                        {
                                            Rect rect = new Rect()
                                            {
                                                Size = imageSizeForDisplay_px,
                                                X = -overflownInset_px.Left
                                                                + (imageSizeForDisplay_px.Width + imageRepeatMargin_px.Item1) * repeatingIndexOfX,
                                                Y = partHeadOffset.Item2,
                                            };
                                            rectangles_px.Add(rect);
                                        }
                                    }
                                    var bitmap = task.OriginalImage.CreateBitmapSource(partBitmapSourceRect_px, rectangles_px.ToArray(),
                                        task.ImageBitmapConvertionThreshold, task.ImageBitmapExpansionLevel, task.ImageOrientation, task.FlipsImageHorizontal);

                                    // Bands to blank, each measured from the window start: the
                                    // rows above clipOriginY_px, those before the first assigned
                                    // range and those after the last.
                                    List<Rect> virtualRects = new List<Rect>();
                                    virtualRects.Add(new Rect(new Size(outputImageSize_px.Width, zureInPrinthead)));


                                    int beforeFirstBlackY = partYRanges_px.First().Location - (clipOriginY_px - zureInPrinthead);
                                    int afterLastBlackY = partYRanges_px.Last().MaxIndex.Value - (clipOriginY_px - zureInPrinthead);
                                    if (beforeFirstBlackY > 0)
                                    {
                                        virtualRects.Add(new Rect(new Size(outputImageSize_px.Width, beforeFirstBlackY)));
                                    }
                                    if (afterLastBlackY < outputImageSize_px.Height)
                                    {
                                        virtualRects.Add(new Rect(0, afterLastBlackY, outputImageSize_px.Width, outputImageSize_px.Height - afterLastBlackY));
                                    }

                                    bitmap = new FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0);
                                    // Blank bands are filled white, or with gray 204 in debug
                                    // mode.
                                    bitmap = ImageSeparator.ImageByFillingRects(bitmap, virtualRects.ToArray(), (byte)(isDebugMode ? 204 : 0xFF), new MutableByteArrayHandler((ref byte[] buffer, int bytesPerRow) =>
                                    {
                                        // When the first range began above this window, it
                                        // continues from the previous window. In a band 0.7 times
                                        // the overlap high, starting at the window's first printed
                                        // row, pixels whose centre lies above a sine curve with a
                                        // 12 px period are whitened, so the join between windows
                                        // follows a wave. A 10 px overlap gives a 7 px band, and
                                        // the curve swings 3.5 px around its middle.
                                        if (partFirstY < clipOriginY_px)
                                        {
                                            Size overlapSize = new Size(12, Math.Round(overlapAmount_px * (double)0.7f));
                                            int overlapRangeStart = zureInPrinthead;
                                            double overlapRangeEnd = overlapRangeStart + overlapSize.Height;
                                            double overlapCenterY = (overlapRangeStart + overlapRangeEnd) / 2.0;
                                            for (int x = 0; x < bitmap.PixelWidth; x++)
                                            {
                                                double overlapBoundaryY = overlapCenterY + overlapSize.Height * 0.5 * Math.Sin((x / overlapSize.Width) * 3.1415926535897931 * 2);
                                                for (int y = overlapRangeStart; y < overlapRangeEnd; y++)
                                                {
                                                    if (y + 0.5f < overlapBoundaryY)
                                                    {
                                                        buffer[bytesPerRow * y + x] = 0xFF;
                                                    }
                                                }
                                            }
                                        }
                                    }));

                                    // A window cancelled here is dropped; the checkProgress after
                                    // Parallel.Invoke throws.
                                    if (progress != null && progress.IsCancelled)
                                    {
                                        return;
                                    }

                                    var horizontalBitmapInfos = ImageSeparator.SplitHorizontalNonwhiteParts_px(bitmap,
                                        deviceDescriptor.HeadPrintsImageFromRight, minimumSeparatedMargin_px, maximumBlackLength_px,
                                        isDebugMode: isDebugMode);

                                    foreach (var horizontalBitmapInfo in horizontalBitmapInfos)
                                    {
                                        var extended = extendImageForAdditionalWhitespaces(headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2);


                                        // Part X is the head offset plus its offset in the window;
                                        // Y is the window start after the centring and bottom
                                        // shifts.
                                        var location_px = new Point(extended.Item1, clipOriginY_px - zureInPrinthead);
                                        var bitmapSource_px = extended.Item2;


                                        var startY = clipOriginY_px;
                                        // The covered range runs from clipOriginY_px to one before
                                        // the smaller of the last range's end and the window
                                        // bottom, and never below 0.
                                        var endY = Math.Max(0, Math.Min(partYRanges_px.Last().MaxIndex.Value, clipOriginY_px + (int)outputImageSize_px.Height) - 1);


                                        var bitmapInfo = new XYBitmapInfo_px(location_px, bitmapSource_px, IndexRange.FromTo(startY, endY));
                                        // The actions run in parallel, so the dictionary is
                                        // locked; windows of different Y copies that start at the
                                        // same Y share one list, in the order their actions take
                                        // the lock.
                                        lock (bitmapInfosGroupedByY_lock)
                                        {
                                            var groupedBitmapInfos = bitmapInfosGroupedByY.GetValueOrNull(clipOriginY_px);
                                            if (groupedBitmapInfos != null)
                                            {
                                                groupedBitmapInfos.Add(bitmapInfo);
                                                bitmapInfosGroupedByY[clipOriginY_px] = groupedBitmapInfos;
                                            }
                                            else
                                            {
                                                bitmapInfosGroupedByY[clipOriginY_px] = new List<XYBitmapInfo_px>() { bitmapInfo };
                                            }
                                        }
                                    }
                                });
                            };

                            // Walks the non-white ranges from top to bottom, opening the first
                            // window at the first range. A range that ends inside the current
                            // window joins it. A range that fits a head height but not this window
                            // closes the window and opens one at its own start. A longer range is
                            // cut into windows stepping by the head height minus the overlap, and
                            // its last piece stays pending for the next window.
                            var rangesInClippedPart = new List<IndexRange>();
                            // GetRanges is not empty here because of the IsEmpty check above.
                            int currentClipOriginY_px = partYOrigins_px.GetRanges().First().MinIndex.GetValueOrDefault();
                            foreach (var rg in partYOrigins_px.GetRanges())
                            {
                                if (rg.MaxIndex < currentClipOriginY_px + outputImageSize_px.Height)
                                {
                                    rangesInClippedPart.Add(rg);
                                }
                                else if (rg.Length <= outputImageSize_px.Height)
                                {
                                    addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                                    rangesInClippedPart.Clear();

                                    currentClipOriginY_px = rg.MinIndex.GetValueOrDefault();
                                    rangesInClippedPart.Add(rg);
                                }
                                else
                                {
                                    // Pending ranges that fit the current window are flushed, and
                                    // the long range starts its own window.
                                    if (rangesInClippedPart.Count > 0 && rangesInClippedPart.Last().MaxIndex <
                                        currentClipOriginY_px + outputImageSize_px.Height)
                                    {
                                        addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                                        rangesInClippedPart.Clear();

                                        currentClipOriginY_px = rg.MinIndex.GetValueOrDefault();
                                    }
                                    else
                                    {
                                        // The long range starts inside the current window, so it
                                        // is printed there with the pending ranges, and the next
                                        // window begins one head height minus the overlap lower.
                                        if (rg.MinIndex < currentClipOriginY_px + outputImageSize_px.Height)
                                        {
                                            rangesInClippedPart.Add(rg);
                                            addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                                            rangesInClippedPart.Clear();
                                            currentClipOriginY_px = currentClipOriginY_px + (int)outputImageSize_px.Height - overlapAmount_px;
                                        }
                                        else
                                        {
                                            addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                                            rangesInClippedPart.Clear();
                                            currentClipOriginY_px = rg.MinIndex.GetValueOrDefault();
                                        }
                                    }
                                    rangesInClippedPart.Add(rg);

                                    // Example with head 600 and overlap 8: a range from 100 to
                                    // 1500 opened at 100 gives windows at 100 and 692, then the
                                    // window at 1284 reaches past 1500 and is left for the next
                                    // flush.
                                    while (currentClipOriginY_px + outputImageSize_px.Height < rg.MaxIndex)
                                    {
                                        addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                                        currentClipOriginY_px = currentClipOriginY_px + (int)outputImageSize_px.Height - overlapAmount_px;
                                    }
                                }
                            }

                            // add the remained
                            addMaybeSplittedPart(currentClipOriginY_px, rangesInClippedPart.ToArray());
                        }
                    }
                    // Every queued window runs now; Parallel.Invoke returns when all of them have
                    // finished.
                    checkProgress();
                    Parallel.Invoke(parallelActions.ToArray());

                    // Parts are appended in ascending window start Y, whatever order the actions
                    // finished in.
                    foreach (var bitmapInfo in bitmapInfosGroupedByY.OrderBy(a => a.Key).SelectMany(a => a.Value))
                    {
                        bitmapInfos.Add(bitmapInfo);
                    }
                }
            }
            else
            {
                // Fixed-head path: the head cannot move across, so all X and Y copies are rendered
                // into one head-height strip at Y 0, and whatever falls outside it is not printed.
                checkProgress();

                List<Rect> rectangles_px = new List<Rect>();
                for (int repeatingIndexOfX = 0; repeatingIndexOfX < task.ImageRepeatXCount; repeatingIndexOfX++)
                {
                    for (int repeatingIndexOfY = 0; repeatingIndexOfY < task.ImageRepeatYCount; repeatingIndexOfY++)
                    {
                        Rect rect = new Rect()
                        {
                            Size = imageSizeForDisplay_px,
                            X = -overflownInset_px.Left
                                + (imageSizeForDisplay_px.Width + imageRepeatMargin_px.Item1) * repeatingIndexOfX,
                            Y = (imageSizeForDisplay_px.Height + imageRepeatMargin_px.Item2) * repeatingIndexOfY,
                        };
                        ImageOffsetBaseVerticallyPosition verticalOrigin = imageOffsetBase.VerticallyPosition;
                        switch (verticalOrigin)
                        {
                            case ImageOffsetBaseVerticallyPosition.Top:
                                rect.Y += point.Y;
                                break;
                            case ImageOffsetBaseVerticallyPosition.Middle:
                                // Middle centres the tiled height within the head height rather
                                // than the printable area and then subtracts the Y offset; Top
                                // adds the offset.
                                rect.Y += (outputImageSize_px.Height - absoluteRepeatedImageSize_px.Height) * 0.5 - point.Y;
                                break;
                        }
                        rectangles_px.Add(rect);
                    }
                }
                foreach (var horizontalBitmapInfo in ImageSeparator.SplitHorizontalNonwhiteParts_px(
                    new FormatConvertedBitmap(
                        task.OriginalImage.CreateBitmapSource(new Rect(outputImageSize_px), rectangles_px.ToArray(),
                        task.ImageBitmapConvertionThreshold, task.ImageBitmapExpansionLevel, task.ImageOrientation, task.FlipsImageHorizontal),
                    System.Windows.Media.PixelFormats.Gray8, null, 0),
                    deviceDescriptor.HeadPrintsImageFromRight, minimumSeparatedMargin_px, maximumBlackLength_px,
                    isDebugMode: isDebugMode))
                {
                    var extended = extendImageForAdditionalWhitespaces(headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2);
                    // Each part covers the whole head height from 0.
                    bitmapInfos.Add(new XYBitmapInfo_px(new Point(extended.Item1, 0), extended.Item2,
                        new IndexRange(0, (int)outputImageSize_px.Height)));
                }
            }

            checkProgress();

            // OUTPUT RESULT
            if (bitmapInfos.Count > 0)
            {
                // Debug output is queued on the UI thread, so this method returns before the files
                // exist. The folder is created or emptied, each part is saved as a PNG, and
                // Explorer opens the folder.
                if (isDebugMode)
                {
                    deviceConnection.PerformOnMainThread(() =>
                    {
                        var outputFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "PRINT_DEBUG_PARTS");
                        if (Directory.Exists(outputFolderPath))
                        {
                            var di = new DirectoryInfo(outputFolderPath);
                            foreach (FileInfo file in di.GetFiles())
                            {
                                file.Delete();
                            }
                        }
                        else
                        {
                            Directory.CreateDirectory(outputFolderPath);
                        }


                        int indexFor = 0;
                        foreach (var bitmapInfo in bitmapInfos)
                        {
                            // The name holds the 1-based index and the location and size in whole
                            // millimetres, for example "1 {12, 0}, {40, 8}.png".
                            string fileName = $"{indexFor + 1} {{{(int)deviceDescriptor.ImagePxToMm(bitmapInfo.Location_px).X}, {(int)deviceDescriptor.ImagePxToMm(bitmapInfo.Location_px).Y}}}, {{{(int)deviceDescriptor.ImagePxToMm(bitmapInfo.Bitmap.PixelWidth)}, {(int)deviceDescriptor.ImagePxToMm(bitmapInfo.Bitmap.PixelHeight)}}}";
                            using (var stream = new FileStream(Path.Combine(outputFolderPath, fileName + ".png"), FileMode.Create))
                            {
                                PngBitmapEncoder encoder = new PngBitmapEncoder();
                                encoder.Frames.Add(BitmapFrame.Create(bitmapInfo.Bitmap));
                                encoder.Save(stream);
                            }
                            indexFor++;
                        }
                        Process.Start("explorer", outputFolderPath);
                    });
                }
            }
            else
            {
                // No path produced a part, for example when every non-white row of a tall image
                // fell outside the printable area.
                throw new DeviceError.DocumentImageIsNotInCanvas();
            }

            return bitmapInfos.ToArray();
        }
    }
}
