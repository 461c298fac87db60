/*
 * Splits a print task's repeated image into head-height bitmaps, each with the head's position in
 * device pixels. GenerateBitmaps_px places all repeats on the canvas and clips what overhangs it
 * horizontally. It then takes one of three paths: stacked passes of whole repeats when the head
 * can move in Y and one repeat fits it; overlapping passes over the dark rows of a taller image;
 * or one pass at head Y 0. ImageSeparator then cuts each pass into non-white horizontal parts.
 * GetSplittedSequenceAreas_mm runs the same generation and reports each part's source area in
 * millimetres.
 */
using Essential;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Print.Device;
using static Print.Device.ConnectionError;
using DocumentKit;

namespace Print
{
	/// <summary>
	/// Both methods cast this to DeviceConnection, so an implementer of any other type gets an
	/// InvalidCastException on the first call.
	/// </summary>
	public interface IImageSplittable_px : IBlackWhiteSendable
	{
		/// <summary>
		/// Vertical overlap, in millimetres, between consecutive head passes over an image taller
		/// than the head. It is converted to pixels with the device dpi on each call, so changing
		/// it affects every later call.
		/// </summary>
		public static double OVERLAP_MM = 0.3;

		async Task<IEnumerable<Rect>?> GetSplittedSequenceAreas_mm( PrintTask task, Progress progress, bool isRapidlyRepeated )
		{
			var thisDevice = (DeviceConnection)this;

			// Makes the rest run as a continuation, so the caller gets control back before any
			// delay or bitmap work.
			await Task.Yield();

			var deviceDescriptor = thisDevice.DeviceDescriptor;
			var isCancelled = progress.IsCancelled;

			// For calls in rapid succession, waits one second and then reads cancellation again,
			// so a request cancelled during that wait does no bitmap work.
			if( isRapidlyRepeated && !isCancelled )
			{
				await Task.Delay( (int)Math.Round( 1000.0 ) );
				isCancelled = progress.IsCancelled;
			}

			if( isCancelled )
			{
				return null;
			}

			try
			{
				// Runs without debug mode, so no files are written, and only SourceRect_px of each
				// part is used.
				IEnumerable<XYBitmapInfo_px> infos = await ( (IImageSplittable_px)thisDevice ).GenerateBitmaps_px( task, progress, false );

				// The projection is lazy, so the px-to-mm conversion runs only when the caller
				// enumerates the result.
				return infos.Select( delegate ( XYBitmapInfo_px info )
				{
					var sourceBounds = info.SourceRect_px;
					return DpiWpf.ImagePxToMm( deviceDescriptor.Dpi, sourceBounds, true );
				} );
			}
			catch( OperationCanceledException )
			{
				// Cancellation raised by throwIfCancelled in GenerateBitmaps_px returns null, like
				// a cancel before starting. Any other failure, including the missing-image and
				// placement errors, ends in the empty array below.
				return null;
			}
			catch
			{
				return new Rect[] { };
			}
		}

		/// <summary>
		/// Progress is only polled for cancellation here and never updated. When no part is
		/// produced, DocumentImageIsNotInCanvas is thrown.
		/// </summary>
		async Task<XYBitmapInfo_px[]> GenerateBitmaps_px( PrintTask task, Progress? progress = null, bool isDebugMode = false )
		{
			var thisDevice = (DeviceConnection)this;

			DeviceDescriptor? deviceDescriptor = thisDevice.DeviceDescriptor;
			if( deviceDescriptor == null )
			{
				throw new NoDeviceModelInDocument();
			}

			IPrintCanvas? printCanvas;
			IPrintImageSource.ImageWithLayout imageWithLayout;
			{
				IPrintImageSource source = task.PrintImageSource;

				if( source is IPrintImageSource.ImageWithLayout imageWithLayout_ )
				{
					imageWithLayout = imageWithLayout_;
				}
				else
				{
					throw new NoImageInDocument();
				}

				printCanvas = task.Canvas;

				if( printCanvas == null )
				{
					throw new DocumentImageIsNotInCanvas();
				}
			}
			var imageSizeForDisplay_px = imageWithLayout.DrawingOptions.ImageSizeForDisplay_px;

			// Rejects the image only when both sides are under 10 px, so an image of 5 × 500
			// passes this check.
			if( imageSizeForDisplay_px.Width < 10 && imageSizeForDisplay_px.Height < 10 )
			{
				throw new DocumentImageIsTooSmall();
			}

			var drawingOptions = imageWithLayout.DrawingOptions;
			// Threshold scaled to a byte for the row scan of tall images. For example, 0.5 gives
			// Math.Round(127.5) = 128, and a pixel counts as dark when its value is at or below
			// that.
			byte bitmapConversionThreshold_255 = (byte)Math.Round( 255.0 * drawingOptions.ImageBitmapConvertionThreshold );

			var imageSplitInfo = deviceDescriptor.AdditionalInfos.GetValueOrDefault<ImageSplitDeviceInfo>();

			var dpi = deviceDescriptor.Dpi;
			var imageOffsetBase = drawingOptions.ImageOffsetBase;
			Size printableAreaSize_px = DpiWpf.MmToImagePx( dpi, printCanvas.Size_mm );
			Point imageOffset_px = DpiWpf.MmToImagePx( dpi, drawingOptions.ImageOffset_mm );
			var imageRepeatMargin_px = ( x: dpi.MmToImagePx( drawingOptions.ImageRepeatXMargin_mm ), y: dpi.MmToImagePx( drawingOptions.ImageRepeatYMargin_mm ) );
			// Both split limits apply only on devices that support multiple sequences and only
			// when the drawing options enable them. Null leaves that limit out of
			// SplitHorizontalNonwhiteParts_px.
			int? minimumSeparatedMargin_px = (imageSplitInfo.supportsMultipleSequences && drawingOptions.UsesMinimumSeparatedXMargin) ? dpi.MmToImagePx( drawingOptions.MinimumSeparatedXMargin_mm ) : null;
			int? maximumBlackLength_px = (imageSplitInfo.supportsMultipleSequences && drawingOptions.UsesMaximumBlackXLength) ? dpi.MmToImagePx( drawingOptions.MaximumBlackXLength_mm ) : null;
			int additionalWhitespaceLength_start_px = dpi.MmToImagePx( drawingOptions.AdditionalWhitespaceLength_start_mm );
			int additionalWhitespaceLength_end_px = dpi.MmToImagePx( drawingOptions.AdditionalWhitespaceLength_end_mm );
			// Size of all repeats with the margins between them. For example, 2 repeats 400 px
			// wide with a 20 px margin give 2 × 400 + 20 = 820.
			Size allImageSize_px = new Size( width: ( imageSizeForDisplay_px.Width * drawingOptions.ImageRepeatXCount ) + ( imageRepeatMargin_px.x * (drawingOptions.ImageRepeatXCount - 1) ), height: ( imageSizeForDisplay_px.Height * drawingOptions.ImageRepeatYCount ) + (imageRepeatMargin_px.y * (drawingOptions.ImageRepeatYCount - 1)) );
			// Every output bitmap is as tall as the head's dot count, and its width is reduced
			// below by whatever is clipped off the canvas.
			Size outputImageSize_px = new Size( width: allImageSize_px.Width, height: deviceDescriptor.HeadDotCount );
			OverflownInset_px overflownInset_px = new OverflownInset_px() { Left = 0, Right = 0 };
			// Item1 is the head X in the printable area and never changes after clipping. Item2 is
			// the head Y, rewritten for each pass.
			var headOffset_px = ( 0, 0 );
			// On heads that print from the right, X is measured from the right edge, so Left and
			// Right swap formulas and Middle subtracts the offset. Example with width 1000, images
			// 300 and offset 50: Left gives 50 normally, or 1000 − 50 − 300 = 650 from the right.
			if( imageSplitInfo.headPrintsImageFromRight )
			{
				switch( imageOffsetBase.HorizontalPosition )
				{
					case OffsetBaseHorizontalPosition.Left:
						headOffset_px.Item1 = (int)( printableAreaSize_px.Width - imageOffset_px.X - allImageSize_px.Width );
						break;
					case OffsetBaseHorizontalPosition.Right:
						headOffset_px.Item1 = (int)( imageOffset_px.X );
						break;
					case OffsetBaseHorizontalPosition.Middle:
						headOffset_px.Item1 = (int)( ( (printableAreaSize_px.Width - allImageSize_px.Width) * 0.5 ) - imageOffset_px.X );
						break;
				}
			}
			else
			{
				switch( imageOffsetBase.HorizontalPosition )
				{
					case OffsetBaseHorizontalPosition.Left:
						headOffset_px.Item1 = (int)( imageOffset_px.X );
						break;
					case OffsetBaseHorizontalPosition.Right:
						headOffset_px.Item1 = (int)( printableAreaSize_px.Width - imageOffset_px.X - allImageSize_px.Width );
						break;
					case OffsetBaseHorizontalPosition.Middle:
						headOffset_px.Item1 = (int)( ( (printableAreaSize_px.Width - allImageSize_px.Width) * 0.5 ) + imageOffset_px.X );
						break;
				}
			}
			// A negative X means the images begin before the canvas edge. The overhang becomes an
			// inset on the side that edge faces, and the head starts at 0.
			if( headOffset_px.Item1 < 0 )
			{
				if( imageSplitInfo.headPrintsImageFromRight )
				{
					overflownInset_px.Right = -headOffset_px.Item1;
				}
				else
				{
					overflownInset_px.Left = -headOffset_px.Item1;
				}
				headOffset_px.Item1 = 0;
			}
			// Head X of the far end of the output after the inset already taken; any overflow past
			// the canvas width adds to the other inset. Example: width 1000, images 300, Left
			// offset 800 gives 800 + 300 = 1100, so 100 px are cut and 200 remain.
			int rightSideHeadX = (int)( headOffset_px.Item1 + outputImageSize_px.Width - (imageSplitInfo.headPrintsImageFromRight ? overflownInset_px.Right : overflownInset_px.Left) );
			if( rightSideHeadX >= printableAreaSize_px.Width )
			{
				if( imageSplitInfo.headPrintsImageFromRight )
				{
					overflownInset_px.Left += rightSideHeadX - (int)( printableAreaSize_px.Width );
				}
				else
				{
					overflownInset_px.Right += rightSideHeadX - (int)( printableAreaSize_px.Width );
				}
			}
			// When the insets take the whole width, the width becomes 0, which the next check
			// turns into DocumentImageIsNotInCanvas.
			if( outputImageSize_px.Width > overflownInset_px.Left + overflownInset_px.Right )
			{
				outputImageSize_px.Width -= overflownInset_px.Left + overflownInset_px.Right;
			}
			else
			{
				outputImageSize_px.Width = 0;
			}

			if( outputImageSize_px.Width <= 0 || imageSizeForDisplay_px.Height <= 0 )
			{
				throw new DocumentImageIsNotInCanvas();
			}

			// Cancellation surfaces as OperationCanceledException, which
			// GetSplittedSequenceAreas_mm maps to null.
			void throwIfCancelled()
			{
				if( progress?.IsCancelled == true )
				{
					throw new OperationCanceledException();
				}
			}

			// On devices with multiple sequences, adds the start and end whitespace around a part
			// and returns its adjusted X. On other devices the X and the bitmap pass through
			// unchanged.
			Func<int, BitmapSource, (int, BitmapSource)> extendImageForAdditionalWhitespaces = delegate ( int location_px, BitmapSource bitmap )
			{
				if( !imageSplitInfo.supportsMultipleSequences )
				{
					return (location_px, bitmap);
				}
				else
				{
					return ImageSeparator.ImageByExtendingEdges( bitmap, location_px, additionalWhitespaceLength_start_px, additionalWhitespaceLength_end_px, (int)( printableAreaSize_px.Width ), headPrintsImageFromRight: imageSplitInfo.headPrintsImageFromRight );
				}
			};

			throwIfCancelled();

			// All bitmap work runs on the thread pool. The parts read only Item1 of headOffset_px,
			// since Item2 keeps being rewritten per pass.
			var bitmapInfos = await Task.Run( async delegate () 
			{
				List<XYBitmapInfo_px> bitmapInfos = new List<XYBitmapInfo_px>();
				Rect canvasBounds = new Rect( outputImageSize_px );

				// Number of stacked repeats, each with its margin, that fit in the head height.
				// For example, head 128, image 40 and margin 8 give (128 + 8) / (40 + 8) ≈ 2.83,
				// so 2 per pass; a value below 1 means one repeat is taller than the head.
				double imageRepeatYCountIn1Pass = ( outputImageSize_px.Height + imageRepeatMargin_px.y ) / ( imageSizeForDisplay_px.Height + imageRepeatMargin_px.y );
				if( imageSplitInfo.canMoveHeadYPosition )
				{
					if( imageRepeatYCountIn1Pass >= 1 )
					{
						var pass = 0;
						var remainingImageRepeatYCount = drawingOptions.ImageRepeatYCount;
						while( remainingImageRepeatYCount > 0 )
						{
							// A cancelled loop breaks here, and throwIfCancelled after the loop
							// then throws.
							if( progress?.IsCancelled == true )
							{
								break;
							}

							int imageRepeatYCountInThisPass = Math.Min( remainingImageRepeatYCount, (int)( Math.Floor( imageRepeatYCountIn1Pass ) ) );
							var allImageAreaHeightInThisPass_px = (imageSizeForDisplay_px.Height * imageRepeatYCountInThisPass) + (imageRepeatMargin_px.y * (imageRepeatYCountInThisPass - 1));

							int absoluteImageOffsetY_px;
							switch( drawingOptions.ImageOffsetBase.VerticalPosition )
							{
								case OffsetBaseVerticalPosition.Top:
									absoluteImageOffsetY_px = (int)( imageOffset_px.Y );
									break;
								case OffsetBaseVerticalPosition.Middle:
									absoluteImageOffsetY_px = (int)( ( (printableAreaSize_px.Height - allImageSize_px.Height) * 0.5 ) - imageOffset_px.Y );
									break;
								case OffsetBaseVerticalPosition.Bottom:
									absoluteImageOffsetY_px = (int)( printableAreaSize_px.Height - allImageSize_px.Height - imageOffset_px.Y );
									break;
								default:
									absoluteImageOffsetY_px = (int)( imageOffset_px.Y );
									break;
							}
							// Moves the start down past the rows of earlier passes. For example,
							// pass 1 with 2 repeats of 40 + 8 adds 96.
							absoluteImageOffsetY_px += (int)( (imageSizeForDisplay_px.Height + imageRepeatMargin_px.y) * (Math.Floor( imageRepeatYCountIn1Pass ) * pass) );
							headOffset_px.Item2 = absoluteImageOffsetY_px;
							(int Top, int Bottom) OverflownVerticalInset_px = (0, 0);
							// With room above, the head moves up by at most half its unused height
							// so the repeats sit centred in it. For example, head 128, area 88, Y
							// 30 give h = 20, head Y 10, and Top = −20, which draws the repeats 20
							// px lower. A negative Y clamps the head to 0 and clips the overhang.
							if( headOffset_px.Item2 > 0 )
							{
								int h = (int)( ( outputImageSize_px.Height - allImageAreaHeightInThisPass_px ) * 0.5 );
								if( headOffset_px.Item2 < h )
								{
									h = headOffset_px.Item2;
								}
								headOffset_px.Item2 -= h;
								OverflownVerticalInset_px.Top -= h;
							}
							else if( headOffset_px.Item2 < 0 )
							{
								OverflownVerticalInset_px.Top += -headOffset_px.Item2;
								headOffset_px.Item2 = 0;
							}
							var headY_px = headOffset_px.Item2;

							// Head rows that would fall below the printable area; if no head row
							// stays inside, this pass and all later ones are dropped.
							var hiddenBottomHeight_px = headY_px + outputImageSize_px.Height - printableAreaSize_px.Height;
							if( !(outputImageSize_px.Height - hiddenBottomHeight_px > 0) )
							{
								break;
							}

							Rect bottomHiddenRect = default( Rect );
							// The head is raised by the hidden height so it ends at the canvas
							// bottom. The repeats are drawn that much lower (rect.Y below), and
							// the band of that height at the head bitmap's top is filled with
							// 0xff.
							if( hiddenBottomHeight_px > 0 )
							{
								bottomHiddenRect = canvasBounds;
								bottomHiddenRect.Height = hiddenBottomHeight_px;
								headY_px -= (int)( hiddenBottomHeight_px );
							}

							// One rectangle per repeat of this pass, in head-bitmap pixels: X is
							// shifted by the left inset, and Y by the vertical inset and the
							// raised-head band.
							var rangesToFillWhite = Enumerable.Range( 0, drawingOptions.ImageRepeatXCount )
								.SelectMany( x => Enumerable.Range( 0, imageRepeatYCountInThisPass ).Select( y => (x: x, y: y) ) )
								.Select( delegate ( (int x, int y) repeatIndex )
								{
									var rect = new Rect() { Size = imageSizeForDisplay_px };

									rect.X = -overflownInset_px.Left;
									rect.X += (imageSizeForDisplay_px.Width + imageRepeatMargin_px.x) * repeatIndex.x;

									rect.Y += (imageSizeForDisplay_px.Height + imageRepeatMargin_px.y) * repeatIndex.y;
									rect.Y -= OverflownVerticalInset_px.Top;
									rect.Y += bottomHiddenRect.Height;

									return rect;
								} );

							var horizontalBitmapInfos = await ImageSeparator.SplitHorizontalNonwhiteParts_px(
								ImageSeparator.ImageByFillingRects(
									imageWithLayout.OriginalImage.CreateGrayBitmapSource(
										new Rect( outputImageSize_px ),
										rangesToFillWhite.ToArray(),
										drawingOptions.ImageOrientation,
										drawingOptions.FlipsImageHorizontal,
										(drawingOptions.ImageBitmapConvertionThreshold, drawingOptions.ImageBitmapExpansionLevel),
										false ),
									new Rect[] { bottomHiddenRect },
									fillingColor: 0xff,
									new MutableByteArrayHandler( delegate ( ref byte[] buffer, int stride )
									{
										// Leaves the buffer as it is, so only the rectangle fill
										// applies.
										return;
									} ) ),
								imageSplitInfo.headPrintsImageFromRight,
								minimumSeparatedMargin_px,
								maximumBlackLength_px,
								0,
								isDebugMode );

							bitmapInfos.AddRange( horizontalBitmapInfos
								.Select( horizontalBitmapInfo =>
								{
									var extensionInfo = extendImageForAdditionalWhitespaces( headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2 );

									// X comes from the whitespace extension and Y is this pass's
									// head Y. The range starts at the pass's absolute image Y and
									// uses this pass's area height.
									return new XYBitmapInfo_px( new Point( extensionInfo.Item1, headY_px ), extensionInfo.Item2, new IndexRange( absoluteImageOffsetY_px, (int)( allImageAreaHeightInThisPass_px ) ), 1, 0 );
								} ) );

							remainingImageRepeatYCount -= imageRepeatYCountInThisPass;
							pass++;
						}
						throwIfCancelled();
					}
					else
					{
						// Image taller than the head: the rows holding dark pixels are found once,
						// then each vertical repeat is cut into overlapping head-height windows
						// over those rows.
						int overlapAmount_px = dpi.MmToImagePx( OVERLAP_MM );
						// Rows scanned per parallel task. It is reassigned below before any task
						// starts, which matters because the local function reads it only when it
						// runs.
						int strideHeightPerTask_px = 1440;
						// Renders one stride of rows for all horizontal repeats and collects the
						// image-relative Y of every row holding a pixel at or below the threshold.
						async Task<IndexSet> createElementSetPoweringEachPixel_px( int strideIndex )
						{
							return await Task.Run( delegate
							{
								int clipYFromImageTop_px = strideHeightPerTask_px * strideIndex;
								var itPowersElementsRanges_px = Enumerable.Range( 0, drawingOptions.ImageRepeatXCount ).Select( imageRepeatX =>
								{
									var itPowers = new Rect() { Size = imageSizeForDisplay_px };
									itPowers.X = -overflownInset_px.Left;
									itPowers.X += (imageSizeForDisplay_px.Width + imageRepeatMargin_px.x) * imageRepeatX;
									itPowers.Y = -clipYFromImageTop_px;
									return itPowers;
								} );

								var sourceStrideBitmap = imageWithLayout.OriginalImage.CreateGrayBitmapSource(
									new Rect( new Size( width: outputImageSize_px.Width, height: strideHeightPerTask_px ) ),
									itPowersElementsRanges_px.ToArray(),
									drawingOptions.ImageOrientation,
									drawingOptions.FlipsImageHorizontal,
									(drawingOptions.ImageBitmapConvertionThreshold, drawingOptions.ImageBitmapExpansionLevel),
									false );

								var existingHeightPixels = new IndexSet();

								// Bytes in one row; the scan below then reads one byte per pixel.
								int lastWidth = sourceStrideBitmap.PixelWidth * sourceStrideBitmap.Format.BitsPerPixel / 8;
								var pixelByteBuffer = new byte[lastWidth];
								for( var y = 0; y < strideHeightPerTask_px; y++ )
								{
									sourceStrideBitmap.CopyPixels( new Int32Rect( 0, y, sourceStrideBitmap.PixelWidth, 1 ), pixelByteBuffer, lastWidth, 0 );
									int imageYFromTop_px = clipYFromImageTop_px + y;
									// Rows past the image bottom end the scan, so the last stride
									// stops at the image height.
									if( imageYFromTop_px >= imageSizeForDisplay_px.Height )
									{
										break;
									}
									else
									{
										for( var x = 0; x < sourceStrideBitmap.PixelWidth; x++ )
										{
											if( pixelByteBuffer[x] <= bitmapConversionThreshold_255 )
											{
												existingHeightPixels.AddIndex( imageYFromTop_px );
												break;
											}
											else
											{
												continue;
											}
										}
										continue;
									}
								}
								return existingHeightPixels;
							} );
						}

						var nonwhiteYOriginsInImage_px = new IndexSet();
						{
							// Stride count is the image height divided by 1440, rounded up; for
							// example, 3000 rows give 2 + 1 = 3. A single stride shrinks to
							// exactly the image height.
							var exNeedableCount = (int)imageSizeForDisplay_px.Height / strideHeightPerTask_px;
							if( (int)imageSizeForDisplay_px.Height % strideHeightPerTask_px > 0 )
							{
								exNeedableCount++;
							}
							if( exNeedableCount == 1 )
							{
								strideHeightPerTask_px = (int)( imageSizeForDisplay_px.Height );
							}

							// Strides run concurrently and their row sets are merged by union, so
							// completion order does not matter.
							foreach( var existingHeightPixel in await Task.WhenAll(
								Enumerable.Range( 0, exNeedableCount ).Select( createElementSetPoweringEachPixel_px ) ) )
							{
								nonwhiteYOriginsInImage_px.FormUnion( existingHeightPixel );
							}
						}
						throwIfCancelled();

						var parallelActions = new List<Func<Task<(int clipOriginY_px, XYBitmapInfo_px info)[]?>>>();

						// Each vertical repeat gets its own windows, with head Y from the offset
						// base plus one repeat height and margin per index. For example, Top base
						// 50 with 1000 px images and a 20 px margin puts repeat 1 at 1070.
						for( var imageRepeatY = 0; imageRepeatY < drawingOptions.ImageRepeatYCount; imageRepeatY++ )
						{
							throwIfCancelled();

							switch( imageOffsetBase.VerticalPosition )
							{
								case OffsetBaseVerticalPosition.Top:
									headOffset_px.Item2 = (int)( imageOffset_px.Y );
									break;
								case OffsetBaseVerticalPosition.Middle:
									headOffset_px.Item2 = ( (int)( printableAreaSize_px.Height - allImageSize_px.Height ) / 2 ) - (int)( imageOffset_px.Y );
									break;
								case OffsetBaseVerticalPosition.Bottom:
									headOffset_px.Item2 = (int)( printableAreaSize_px.Height - allImageSize_px.Height ) - (int)( imageOffset_px.Y );
									break;
							}
							headOffset_px.Item2 += (int)( imageSizeForDisplay_px.Height + imageRepeatMargin_px.y ) * imageRepeatY;

							// The shared row set is cloned, moved to canvas Y and cut to the
							// printable height, so rows outside the canvas produce no window.
							var nonwhiteYOrigins = nonwhiteYOriginsInImage_px.Clone();
							nonwhiteYOrigins.Shift( headOffset_px.Item2 );
							nonwhiteYOrigins.FormIntersection( new IndexRange( 0, (int)( printableAreaSize_px.Height ) ) );
							// A copy of the head offset as it stands for this repeat, taken
							// because the actions run after the loop has moved on.
							var partHeadOffset_px = headOffset_px;

							// Yields one (clip origin, row ranges) pair per head window. Ranges
							// ending inside the current window join it, and a range no taller than
							// the head starts a new window at its first row. A taller range is
							// walked in steps of head height minus overlap; for example, head 128
							// with overlap 7 steps by 121.
							IEnumerable<(int, IndexRange[])> scanEnumerator()
							{
								if( !nonwhiteYOrigins.IsEmpty )
								{
									/// <summary>
									///  これから作る bitmapInfo.SourceRect_px.Y （= clipOriginY_px）
									///  たいていの場合はプリントヘッドのエレメント上端の位置となる。
									///  ヘッドのエレメントのサイズよりギャップのサイズの方が大きい場合には、clipOriginY_px は飛び飛びで移動する。
									///  そうでない場合はオーバーラップの分移動する。
									///  そうしないと左右のエレメント間で伸ばした黒線がなめらかにつながらないため。
									/// </summary>
									int clipOriginY_px;
									{
										// The first window starts at the first dark row.
										var clipOriginYRange = nonwhiteYOrigins.GetRanges().First();
										clipOriginY_px = (clipOriginYRange.MinIndex!).Value;
									}

									var partYRanges_px = new List<IndexRange>();

									foreach( var nonwhiteYRange_px in nonwhiteYOrigins.GetRanges() )
									{
										if( nonwhiteYRange_px.MaxIndex < clipOriginY_px + outputImageSize_px.Height )
										{
											//ストリップのまま
											partYRanges_px.Add( nonwhiteYRange_px );
										}
										else
										{
											if( nonwhiteYRange_px.Length <= outputImageSize_px.Height )
											{
												yield return (clipOriginY_px, partYRanges_px.ToArray());
												partYRanges_px.Clear();

												clipOriginY_px = (nonwhiteYRange_px.MinIndex!).Value;
												partYRanges_px.Add( nonwhiteYRange_px );
											}
											else
											{
												// If the pending ranges end inside the current
												// window, they are yielded as their own window
												// before the tall range opens a new one at its top.
												if( partYRanges_px.Count > 0 && partYRanges_px.Last().MaxIndex is int last_partMaxY && last_partMaxY < clipOriginY_px + outputImageSize_px.Height )
												{
													//ストリップのまま
													yield return (clipOriginY_px, partYRanges_px.ToArray());
													partYRanges_px.Clear();

													clipOriginY_px = (nonwhiteYRange_px.MinIndex!).Value;
												}
												else
												{
													// A tall range beginning inside the current window
													// shares that window's first step, and the window
													// then advances by head height minus overlap.
													if( nonwhiteYRange_px.MinIndex < clipOriginY_px + outputImageSize_px.Height )
													{
														partYRanges_px.Add( nonwhiteYRange_px );
														yield return (clipOriginY_px, partYRanges_px.ToArray());
														partYRanges_px.Clear();
														clipOriginY_px += (int)( outputImageSize_px.Height ) - overlapAmount_px;
													}
													else
													{
														yield return (clipOriginY_px, partYRanges_px.ToArray());
														partYRanges_px.Clear();

														clipOriginY_px = (nonwhiteYRange_px.MinIndex!).Value;
													}
												}

												partYRanges_px.Add( nonwhiteYRange_px );

												// The window covering the end of the tall range
												// stays open, so later short ranges can still join
												// it.
												while( clipOriginY_px + outputImageSize_px.Height < nonwhiteYRange_px.MaxIndex )
												{
													yield return (clipOriginY_px, partYRanges_px.ToArray());
													clipOriginY_px += (int)( outputImageSize_px.Height ) - overlapAmount_px;
												}
											}
										}
									}

									// Yields the window left open; with no dark rows, nothing is
									// yielded at all.
									yield return (clipOriginY_px, partYRanges_px.ToArray());
								}
							}

							foreach( var tpl in scanEnumerator() )
							{
								IndexRange[] partYRanges_px = tpl.Item2;
								var clipOriginY_px = tpl.Item1;

								// Deferred so that windows can run three at a time below. Returns
								// null when cancelled or when the window holds no ranges.
								async Task<(int clipOriginY_px, XYBitmapInfo_px info)[]?> createBitmapInfo()
								{
									if( progress?.IsCancelled == true )
									{
										return null;
									}

									if( partYRanges_px.Count() == 0 )
									{
										return null;
									}

									var partFirstY = partYRanges_px.First().Location;
									var partHeadY_px = clipOriginY_px;
									int zureInPrinthead = 0;
									// Dark height in the window, measured from whichever is later,
									// the window start or the first dark row.
									int partHeight_px = partYRanges_px.Last().MaxIndex!.Value - Math.Max( clipOriginY_px, partFirstY );
									if( partHeight_px < outputImageSize_px.Height )
									{
										// A short part is centred on the head by half the spare
										// rows, but by no more than the window Y, so the head top
										// stays at or above 0. For example, head 128 and a 40-row
										// part at Y 10 give (128 − 40) / 2 = 44, cut to 10, so
										// head Y is 0.
										zureInPrinthead = ((int)( outputImageSize_px.Height ) - partHeight_px) / 2;
										if( partHeadY_px < zureInPrinthead )
										{
											zureInPrinthead = partHeadY_px;
										}
									}
									// If the centred head would end below the printable area, it
									// is raised by the excess.
									int offsetYBaseMissing = Math.Max( 0, (int)((partHeadY_px - zureInPrinthead) + outputImageSize_px.Height - printableAreaSize_px.Height) );
									if( offsetYBaseMissing > 0 )
									{
										zureInPrinthead += offsetYBaseMissing;
									}

									var partBounds = new Rect( outputImageSize_px );
									// Source area of this window: the output size moved to the
									// head's top in canvas Y.
									partBounds.Offset( 0, clipOriginY_px - zureInPrinthead );

									var itPowersElementsRanges_px = Enumerable.Range( 0, drawingOptions.ImageRepeatXCount ).Select( imageRepeatX =>
									{
										var itPowers = new Rect() { Size = imageSizeForDisplay_px };
										itPowers.X = -overflownInset_px.Left;
										itPowers.X += (imageSizeForDisplay_px.Width + imageRepeatMargin_px.x) * imageRepeatX;
										itPowers.Y = partHeadOffset_px.Item2;
										return itPowers;
									} );

									// 以下、縦方向パーツ毎に一通り画像を生成できるようにしたもの

									var partSourceBitmap = imageWithLayout.OriginalImage.CreateGrayBitmapSource(
										partBounds,
										itPowersElementsRanges_px.ToArray(),
										drawingOptions.ImageOrientation,
										drawingOptions.FlipsImageHorizontal,
										(drawingOptions.ImageBitmapConvertionThreshold, drawingOptions.ImageBitmapExpansionLevel),
										false );

									List<Rect> exFill = new List<Rect>();
									// Fills the top band of the centring shift, the rows above the
									// first dark row and the rows below the last one, so only this
									// window's rows print.
									exFill.Add( new Rect( new Size( outputImageSize_px.Width, (double)( zureInPrinthead ) ) ) );
									int overflowTopExistingHeight_px = partYRanges_px.First().MinIndex!.Value - ( partHeadY_px - zureInPrinthead );
									int overflowBottomExistingHeight_px = partYRanges_px.Last().MaxIndex!.Value - ( partHeadY_px - zureInPrinthead );

									if( overflowTopExistingHeight_px > 0 )
									{
										exFill.Add( new Rect( new Size( outputImageSize_px.Width, overflowTopExistingHeight_px ) ) );
									}
									if( overflowBottomExistingHeight_px < outputImageSize_px.Height )
									{
										exFill.Add( new Rect( 0, overflowBottomExistingHeight_px,
											outputImageSize_px.Width, outputImageSize_px.Height - overflowBottomExistingHeight_px ) );
									}

									// Fills with 0xff, or with 0xcc in debug mode.
									partSourceBitmap = ImageSeparator.ImageByFillingRects(
										partSourceBitmap,
										exFill.ToArray(),
										fillingColor: (byte)( isDebugMode ? 0xcc : 0xff ),
										new MutableByteArrayHandler( delegate ( ref byte[] buffer, int bytesPerRow )
										{
											// For a window that continues a range from the one
											// above, pixels above a sine curve are set to 0xff.
											// The curve has a 12 px period and spans 0.7 of the
											// overlap, starting at row zureInPrinthead.
											if( partFirstY < clipOriginY_px )
											{
												Size triangleWaveSize = new Size( 12, Math.Round( overlapAmount_px * (double)0.7f ) );
												int triangleWaveTop = zureInPrinthead;
												double triangleWaveBottom = triangleWaveTop + triangleWaveSize.Height;
												double triangleWaveMiddle = ( triangleWaveTop + triangleWaveBottom ) / 2.0;
												for( int x = 0; x < partSourceBitmap.PixelWidth; x++ )
												{
													double middle = triangleWaveMiddle;
													middle += ( triangleWaveSize.Height * 0.5 ) * Math.Sin( (x / triangleWaveSize.Width) * Math.PI * 2.0 );
													int y = triangleWaveTop;
													while( y < triangleWaveBottom )
													{
														if( ( y + 0.5f ) < middle )
														{
															buffer[( bytesPerRow * y ) + x] = 0xff;
														}
														y++;
													}
												}
											}
										} ) );

									// Checks cancellation again after rendering and before the
									// horizontal split.
									if( progress?.IsCancelled == true )
									{
										return null;
									}

									var horizontalBitmapInfos = await ImageSeparator.SplitHorizontalNonwhiteParts_px(
										partSourceBitmap,
										imageSplitInfo.headPrintsImageFromRight,
										minimumSeparatedMargin_px,
										maximumBlackLength_px,
										0,
										isDebugMode );

									return horizontalBitmapInfos.Select( horizontalBitmapInfo =>
									{
										var extensionInfo = extendImageForAdditionalWhitespaces( headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2 );

										// The range runs from the window origin to the last dark
										// row or the head bottom, whichever comes first, minus one
										// and never below 0.
										var bitmapInfo = new XYBitmapInfo_px( new Point( extensionInfo.Item1, partHeadY_px - zureInPrinthead ), extensionInfo.Item2, IndexRange.FromTo( clipOriginY_px, Math.Max( 0, Math.Min( partYRanges_px.Last().MaxIndex!.Value, clipOriginY_px + (int)( outputImageSize_px.Height ) ) - 1 ) ), 1, 0 );
										return (clipOriginY_px, bitmapInfo);
									} ).ToArray();
								}

								parallelActions.Add( createBitmapInfo );
							}
						}

						List<(int, XYBitmapInfo_px)> infos = new List<(int, XYBitmapInfo_px)>();
						{
							var performedActionCount = 0;
							while( performedActionCount < parallelActions.Count )
							{
								throwIfCancelled();

								// At most three windows render concurrently. Each batch is awaited
								// before the next, with a cancellation check between batches.
								var strideActions = parallelActions.Skip( performedActionCount ).Take( 3 )
									.Select( a => Task.Run( a ) )
									.ToArray();
								// Null results from cancelled or empty windows add no parts.
								infos.AddRange( ( await Task.WhenAll( strideActions ) ).SelectMany( a => a ?? Array.Empty<(int clipOriginY_px, XYBitmapInfo_px info)>() ).OfType<(int clipOriginY_px, XYBitmapInfo_px info)>() );

								performedActionCount += strideActions.Length;
							}
							throwIfCancelled();
						}

						// Sorted by window origin. OrderBy is stable, so parts of one window and
						// repeats with equal origins keep their order.
						bitmapInfos.AddRange( infos.OrderBy( a => a.Item1 ).Select( a => a.Item2 ) );
					}
				}
				else
				{
					throwIfCancelled();

					var rangesToFillWhite = Enumerable.Range( 0, drawingOptions.ImageRepeatXCount )
						.SelectMany( x => Enumerable.Range( 0, drawingOptions.ImageRepeatYCount ).Select( y => (x: x, y: y) ) )
						.Select( delegate ( (int x, int y) repeatIndex )
						{
							var rect = new Rect() { Size = imageSizeForDisplay_px };

							rect.X = -overflownInset_px.Left;
							rect.X += (imageSizeForDisplay_px.Width + imageRepeatMargin_px.x) * repeatIndex.x;

							rect.Y += (imageSizeForDisplay_px.Height + imageRepeatMargin_px.y) * repeatIndex.y;
							switch( imageOffsetBase.VerticalPosition )
							{
								case OffsetBaseVerticalPosition.Top:
									rect.Y += imageOffset_px.Y;
									break;
								case OffsetBaseVerticalPosition.Middle:
									rect.Y += ( (outputImageSize_px.Height - allImageSize_px.Height) * 0.5 ) - imageOffset_px.Y;
									break;
								case OffsetBaseVerticalPosition.Bottom:
									rect.Y += outputImageSize_px.Height - allImageSize_px.Height - imageOffset_px.Y;
									break;
							}

							return rect;
						} );
					var horizontalBitmapInfos = await ImageSeparator.SplitHorizontalNonwhiteParts_px(imageWithLayout.OriginalImage.CreateGrayBitmapSource(new Rect( outputImageSize_px ), rangesToFillWhite.ToArray(), drawingOptions.ImageOrientation, drawingOptions.FlipsImageHorizontal, (drawingOptions.ImageBitmapConvertionThreshold, drawingOptions.ImageBitmapExpansionLevel), false), imageSplitInfo.headPrintsImageFromRight, minimumSeparatedMargin_px, maximumBlackLength_px, 0, isDebugMode);
					bitmapInfos.AddRange( from horizontalBitmapInfo in horizontalBitmapInfos
																let extensionInfo = extendImageForAdditionalWhitespaces( headOffset_px.Item1 + horizontalBitmapInfo.Item1, horizontalBitmapInfo.Item2 )
																select new XYBitmapInfo_px( new Point( extensionInfo.Item1, 0.0 ), extensionInfo.Item2, new IndexRange( 0, (int)( outputImageSize_px.Height ) ), 1, 0 ) );
				}

				return bitmapInfos;
			} );

			throwIfCancelled();

			if( bitmapInfos.Count >= 1 )
			{
				if( isDebugMode )
				{
					// Debug mode deletes every file already in PRINT_DEBUG_PARTS on the desktop,
					// or creates the folder, then writes each part as a PNG.
					string debugHeaderImageFolderPath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.Desktop ), "PRINT_DEBUG_PARTS" );
					System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo( debugHeaderImageFolderPath );
					if( dirInfo.Exists )
					{
						foreach( var fileInfo in dirInfo.GetFiles() )
						{
							fileInfo.Delete();
						}
					}
					else
					{
						System.IO.Directory.CreateDirectory( debugHeaderImageFolderPath );
					}

					int partNumber = 0;
					foreach( var bitmapInfo in bitmapInfos )
					{
						// The name holds the 1-based part number, the location in mm and the
						// bitmap size in mm, each truncated to int.
						string fileName = $"{partNumber + 1} {{{(int)(DpiWpf.ImagePxToMm( dpi, bitmapInfo.Location_px, true ).X)}, {(int)(DpiWpf.ImagePxToMm( dpi, bitmapInfo.Location_px, true ).Y)}}}, {{{(int)(DpiDouble.ImagePxToMm( dpi, bitmapInfo.Bitmap.PixelWidth, true ))}, {(int)(DpiDouble.ImagePxToMm( dpi, bitmapInfo.Bitmap.PixelHeight, true ))}}}";
						System.IO.FileStream stream = new System.IO.FileStream( System.IO.Path.Combine( debugHeaderImageFolderPath, fileName + ".png" ), System.IO.FileMode.Create );

						try
						{
							PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
							pngBitmapEncoder.Frames.Add( BitmapFrame.Create( bitmapInfo.Bitmap ) );
							pngBitmapEncoder.Save( stream );
							partNumber++;
						}
						finally
						{
							if( stream != null )
							{
								stream.Dispose();
							}
						}
					}
					// Opens the folder in Explorer once all parts are written.
					System.Diagnostics.Process.Start( "explorer", debugHeaderImageFolderPath );
				}

				return bitmapInfos.ToArray();
			}
			else
			{
				// An empty result, for example an all-white image or every pass dropped, is
				// reported as DocumentImageIsNotInCanvas.
				throw new DocumentImageIsNotInCanvas();
			}
		}
	}
}
