/*
 * Cuts a tall layout of PDF pages and bitmap images into a lazy sequence of overlapping A4-sized
 * (210 x 297 mm) bitmaps, each paired with its vertical offset. For each offset, every PDF page is
 * first rasterized into a buffer through one shared PdfRenderer. Those rasters and the clipped
 * bitmaps, shifted up by the offset, are then drawn into one page, with white gradient bars laid
 * over the overlap bands. The renderer is disposed in the finally block once enumeration ends or
 * its enumerator is disposed.
 */
using Essential;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using DocumentKit;
using PDFium;

namespace Print.ImageUtilities
{
	public static class ImageUtility
	{
		/// <summary>
		/// Holds the settings shared by the offset loop and the drawing lambda; outputSize_mm,
		/// overlap_mm and totalHeight_mm must be set before GetYPositions runs.
		/// </summary>
		private class ImageAsPageRenderState()
		{
			public Size outputSize_mm;
			public double overlap_mm;
			public double totalHeight_mm;
			public (Rect targetRect_mm, Rect clipRect_mm, BitmapImage bitmap)[] bitmaps;
			public (int offsetIndex, double offset_mm)[] ys_mm;
			public ChunkedGapOverlapGradient gapOverlapGradient;

			/// <summary>
			/// Steps by page height minus overlap; e.g. total 600, height 297, overlap 10 gives a
			/// step of 287 and offsets 0, 287 and 574, then stops at 861; a total of zero or less
			/// yields nothing.
			/// </summary>
			public IEnumerable< (int offsetIndex, double offset_mm)> GetYPositions()
			{
				var index = 0;
				var offset_mm = 0.0;
				while (offset_mm < totalHeight_mm)
				{
					yield return (index, offset_mm);
					offset_mm += outputSize_mm.Height - overlap_mm;
					index++;
				}
			}
		}

		public static IEnumerable<(double position_mm, BitmapSource bitmapSource)> ChunkedA4ImagesDrawingBars(
			Dpi dpi,
			double totalHeight_mm,
			IEnumerable<(Rect targetRect_mm, Rect clipRect_mm, OriginalImage originalImage)> imageDrawings)
		{
			var state = new ImageAsPageRenderState
			{
				totalHeight_mm = totalHeight_mm,
			};

			// Converts 1000 mm and divides to get pixels per millimetre.
			var dpiFloat = DpiDouble.MmToImagePx(dpi,1000)/1000f;
			const float pageWidth_mm = 210;
			state.outputSize_mm = new Size(pageWidth_mm, 297);

			var imgRenderer = new ImageRenderer(
				DpiWpf.MmToImagePx(dpi,state.outputSize_mm),
				dpiFloat,
				dpi.RawValue)
			{
				BackgroundBrush = Brushes.White
			};

			// An image with both a PDF page and a bitmap lands in both arrays, while one with
			// neither is dropped.
			var pdfsToBeDrawn = imageDrawings.Where(imageDrawing => imageDrawing.originalImage.InternalPdfPage != null)
				.Select(imageDrawing => (imageDrawing.targetRect_mm,imageDrawing.clipRect_mm,imageDrawing.originalImage.InternalPdfPage))
				.ToArray();

			state.bitmaps = imageDrawings.Where(imageDrawing => imageDrawing.originalImage.InternalBitmapImage != null)
				.Select(imageDrawing => (imageDrawing.targetRect_mm, imageDrawing.clipRect_mm, imageDrawing.originalImage.InternalBitmapImage))
				.ToArray();

			// Buffer width is the page width or the widest clip rectangle, whichever is smaller;
			// no renderer exists when there are no PDF pages.
			var pdfRenderer = pdfsToBeDrawn.Length == 0 ? null : new PdfRenderer(
				new Size(
					Math.Min(
						DpiWpf.MmToImagePx(dpi,state.outputSize_mm).Width,
						DpiDouble.MmToImagePx(dpi,pdfsToBeDrawn.Max(pdf => pdf.Item2.Width))),
					DpiWpf.MmToImagePx(dpi,state.outputSize_mm).Height).ToCompatibilitySize(),
				PdfRenderBitmapFormat._3BytesBGR,
				default(PdfRenderOptions));

			try
			{
				// Must be set before ys_mm is computed because the overlap shortens each step.
				state.overlap_mm = 10;
				state.gapOverlapGradient = ChunkedGapOverlapGradient.Strong;

				state.ys_mm = state.GetYPositions().ToArray();
				foreach (var (offsetIndex, offset_mm) in state.ys_mm)
				{
					var pdfBitmapSources = new List<(Rect, BitmapSource)>();
					if (pdfsToBeDrawn.Length != 0 && pdfRenderer != null)
					{
						foreach (var (targetRect_mm, clipRect_mm, pdfPage) in pdfsToBeDrawn)
						{
							// The renderer is reused for every page, so its buffer is wiped first.
							pdfRenderer.Clear();
							var offsetedRect_mm = targetRect_mm;
							// X moves so the clip's left edge lands at zero; Y is never positive,
							// so a page starting below the offset renders from the buffer top and
							// a page starting above it is shifted up past the buffer edge.
							offsetedRect_mm.Location = new Point(targetRect_mm.Left - clipRect_mm.Left, Math.Min(0, targetRect_mm.Top - offset_mm));
							pdfRenderer.DrawPage(pdfPage, DpiWpf.MmToImagePx(dpi,offsetedRect_mm).ToCompatibilityRect(), 0, true);
							var (pdfBuffer, pdfStride) = pdfRenderer.CreateBitmapBuffer();
							// The visible height is the part of the shifted page that falls inside
							// the A4 area.
							var intersection = new Rect(state.outputSize_mm);
							intersection.Intersect(offsetedRect_mm);

							if (!intersection.IsEmpty)
							{
								pdfBitmapSources.Add(
									(new Rect(
										clipRect_mm.X,
										Math.Max(0, targetRect_mm.Top - offset_mm),
										clipRect_mm.Width,
										intersection.Height),
									 BitmapSource.Create(
									 	DpiDouble.MmToImagePx(dpi,clipRect_mm.Width),
									 	DpiDouble.MmToImagePx(dpi,intersection.Height),
									 	96,
									 	96,
									 	System.Windows.Media.PixelFormats.Bgr24,
									 	null,
									 	pdfBuffer,
									 	pdfStride)));
							}
						}
					}
					// The lambda captures this iteration's pdfBitmapSources and offset, so each
					// page draws only its own rasters.
					yield return
						(offset_mm,
						 imgRenderer.Render(
							drawingContext =>
								{
									foreach (var (rect_mm, bitmapSource) in pdfBitmapSources)
									{
										drawingContext.DrawImage(bitmapSource, rect_mm);
									}
									foreach (var (targetRect_mm, clipRect_mm, bitmap) in state.bitmaps)
									{
										var offsetedTargetRect_mm = targetRect_mm;
										offsetedTargetRect_mm.Offset(0, -offset_mm);
										var offsetedClipRect_mm = clipRect_mm;
										offsetedClipRect_mm.Offset(0, -offset_mm);
										drawingContext.PushClip(new RectangleGeometry(offsetedClipRect_mm));
										drawingContext.DrawImage(bitmap, offsetedTargetRect_mm);
										drawingContext.Pop();
									}

									if (state.overlap_mm > 0)
									{
										// The last page gets no fade at its bottom edge.
										if (offsetIndex != state.ys_mm.Length - 1)
										{
											var rect = new Rect(state.outputSize_mm);
											rect.Height = state.overlap_mm;
											rect.Y = state.outputSize_mm.Height - rect.Height;

											drawingContext.DrawRectangle(
												new LinearGradientBrush(
													new GradientStopCollection(
														state.gapOverlapGradient.GradientStops.Select(a =>
															new GradientStop(
																Color.FromArgb(a.Alpha, 255, 255, 255),
																a.Offset))),
													90),
												null,
												rect);
										}

										// The first page gets no fade at its top, and stop offsets
										// are mirrored so this bar fades the other way.
										if (offsetIndex != 0)
										{

											var rect = new Rect(state.outputSize_mm);
											rect.Height = state.overlap_mm;

											drawingContext.DrawRectangle(
												new LinearGradientBrush(
													new GradientStopCollection(
														state.gapOverlapGradient.GradientStops.Select(
															a => new GradientStop(
																Color.FromArgb(a.Alpha, 255, 255, 255),
																1-a.Offset))),
													90),
												null,
												rect);
										}
									}
								})
						);
				}
			}
			finally
			{
				pdfRenderer?.Dispose();
			}

			yield break;
		}
	}
}
