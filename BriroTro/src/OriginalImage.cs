/*
 * Loads an image from raw bytes, first trying PDFium as a PDF and otherwise decoding it as a WPF
 * bitmap. A bitmap keeps its pixel size; a PDF keeps its first page and that page's size in mm,
 * rounded to 0.1. CreateBitmapSource draws the image into each destination rectangle of an output
 * area, applying quarter turns and an optional mirror, and collects the result as 8-bit gray.
 * Covert8BitGrayToBw then reduces that gray to pure black and white, optionally thickening black
 * or white. Dispose releases the PDFium page and document that a PDF image holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using PDFium;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentKit;

namespace BriroTro
{
	/// <summary>
	/// Derives from Component for its Dispose pattern; a PDF-backed instance owns its PdfPage and
	/// PdfDocument until disposed.
	/// </summary>
	public class OriginalImage : System.ComponentModel.Component
	{
		/// <summary>
		/// Empty data, or data that neither parser can use, ends in a plain Exception with a short
		/// English message.
		/// </summary>
		public OriginalImage(string filePath, byte[] data)
		{
			this.FilePath = filePath;

			if (data.Length > 0) {
				PdfDocument? pdfDocument;
				// Any exception from the PDF parser simply means the data is tried as a bitmap
				// next.
				try {
					pdfDocument = new PdfDocument(data);
				}
				catch {
					pdfDocument = null;
				}

				if (pdfDocument == null) {
					// ビットマップなどの非 PDF 画像
					try {
						// Decodes from an in-memory copy of the data, ignoring any embedded color
						// profile, and freezes the result so it is read-only.
						var bi = new BitmapImage();
						var memoryStream = new MemoryStream(data);
						bi.BeginInit();
						bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
						bi.CacheOption = BitmapCacheOption.None;
						bi.StreamSource = memoryStream;
						bi.EndInit();
						bi.Freeze();
						this._bitmapImage = bi;

						// WidthPerHeight comes from the pixel size, e.g. 800 × 600 px gives 1.333.
						System.Windows.Size imageSize_px = new Size((double)bi.PixelWidth, (double)bi.PixelHeight);
						if (imageSize_px.Width < 1 || imageSize_px.Height < 1) {
							throw new Exception("Image size is too small.");
						}

						this.WidthPerHeight = imageSize_px.Width / imageSize_px.Height;
						this.Size_px = imageSize_px;
						this.Data = data;
						this.IsVectorImage = false;
					}
					catch (OutOfMemoryException) {
						throw new Exception("Image is too large.");
					}
					catch {
						throw new Exception("Couldn't load image.");
					}
				}
				else {
					// Only the first page of a PDF is used.
					PdfPage pdfPage;
					try {
						pdfPage = pdfDocument.GetPage(0);
					}
					catch {
						pdfDocument.Dispose();
						throw new Exception("Couldn't get PDF page.");
					}

					// PDF のページサイズ (72 dpi 基準) を mm に換算する。
					System.Windows.Size imageSize_mm = new Size((double)pdfPage.Size.Width / 72 * 25.4, (double)pdfPage.Size.Height / 72 * 25.4);
					// Rounds to 0.1 mm; a 612 × 792 pt page gives 612 / 72 × 25.4 = 215.9 mm by
					// 279.4 mm.
					imageSize_mm.Width = Math.Round(imageSize_mm.Width * 10) / 10;
					imageSize_mm.Height = Math.Round(imageSize_mm.Height * 10) / 10;

					// Pages under 1 mm on either side are refused, and the PDFium objects are
					// disposed first because this instance will not take ownership of them.
					if (imageSize_mm.Width < 1 || imageSize_mm.Height < 1) {
						pdfPage.Dispose();
						pdfDocument.Dispose();
						throw new Exception("Image size is too small.");
					}

					this.WidthPerHeight = imageSize_mm.Width / imageSize_mm.Height;
					this.Size_mm = imageSize_mm;
					// A null Size_px marks a vector image, so GetSizeInfoText reports it in mm.
					this.Size_px = null;
					this._PdfPage = pdfPage;
					this._PdfDocument = pdfDocument;
					this.Data = data;
					this.IsVectorImage = true;
				}
			}
			else {
				throw new Exception("Couldn't load image.");
			}
		}

		private PdfPage? _PdfPage;
		private PdfDocument? _PdfDocument;
		private BitmapImage? _bitmapImage;
		private bool _isDisposed;

		/// <summary>
		/// The _isDisposed guard makes repeated calls release the PDFium page and document only
		/// once, page before document.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!this._isDisposed) {
				if (disposing) {
					this._PdfPage?.Dispose();
					this._PdfDocument?.Dispose();
				}
				this._isDisposed = true;
			}
			base.Dispose(disposing);
		}

		public string FilePath { get; private set; }
		public System.Windows.Size? Size_mm { get; private set; }
		public System.Windows.Size? Size_px { get; private set; }
		public double WidthPerHeight { get; private set; } = 1;
		public bool IsVectorImage { get; private set; }
		public byte[] Data { get; private set; }

		/// <summary>
		/// Bitmaps report pixels, plus mm when a positive dpi is given: 600 × 300 px at 300 dpi
		/// gives "600 × 300 px  (50.8 × 25.4 mm)". PDFs report mm only.
		/// </summary>
		public string GetSizeInfoText(double? dpi)
		{
			if (this.Size_px != null) {
				if (dpi == null || dpi <= 0) {
					return $"{this.Size_px.Value.Width} × {this.Size_px.Value.Height} px";
				}
				else {
					double sizeInMm_width = this.Size_px.Value.Width / dpi.Value * 25.4f;
					double sizeInMm_height = this.Size_px.Value.Height / dpi.Value * 25.4f;
					sizeInMm_width = System.Math.Round(sizeInMm_width * 10) / 10;
					sizeInMm_height = System.Math.Round(sizeInMm_height * 10) / 10;

					return $"{this.Size_px.Value.Width} × {this.Size_px.Value.Height} px  ({sizeInMm_width} × {sizeInMm_height} mm)";
				}
			}
			else if (this.Size_mm != null) {
				return $"{this.Size_mm.Value.Width} × {this.Size_mm.Value.Height} mm";
			}
			else {
				return "";
			}
		}

		/// <summary>
		/// outputBounds_px is the output region in pixels, and destinationRectArray_px holds the
		/// places of the image copies in the same coordinates. orientation counts quarter turns,
		/// and flips mirrors the image horizontally. The result is a frozen Gray8 bitmap of 0 and
		/// 255 values, or null when neither a bitmap nor a PDF page is loaded.
		/// </summary>
		public BitmapSource? CreateBitmapSource(Rect outputBounds_px, Rect[] destinationRectArray_px, double bitmapConvertionThreshold, int bitmapExpansionLevel, int orientation, bool flips, bool isCheap = false)
		{
			// Maps the 0 to 1 threshold to a byte by truncation: 0.5 gives 127.
			byte bitmapConvertionThreshold_byte = (byte)(255 * bitmapConvertionThreshold);

			if (this._bitmapImage != null) {
				var renderer = new ImageRenderer(outputBounds_px.Size, System.Windows.Media.PixelFormats.Pbgra32, 1.0);

				var singleBitmapImage = this._bitmapImage;

				var renderedBitmap = renderer.Render(drawingContext => {
					// The white background keeps every pixel outside the image copies above any
					// threshold below 255.
					drawingContext.DrawRectangle(Brushes.White, null, new Rect(outputBounds_px.Size));

					foreach (var destinationRect_px in destinationRectArray_px) {
						// Copies that miss the output area are skipped; the others are drawn at
						// the origin and moved into place by the transforms.
						if (outputBounds_px.IntersectsWith(destinationRect_px)) {
							var renderingBounds = destinationRect_px;
							renderingBounds.Location = new Point(0, 0);

							// For odd turns the copy is drawn in its unrotated shape: a 100 × 50
							// destination with orientation 1 draws a 50 × 100 image and rotates it
							// to fit.
							if (orientation % 2 != 0) {
								(renderingBounds.Width, renderingBounds.Height) = (renderingBounds.Height, renderingBounds.Width);
							}

							var transformGroup = new TransformGroup();
							if (flips) {
								// The mirror is applied first, about the vertical center of the
								// unrotated bounds, so it follows the image's own horizontal axis.
								transformGroup.Children.Add(new ScaleTransform(-1, 1, renderingBounds.Width / 2, 0));
							}
							transformGroup.Children.Add(new RotateTransform(90 * orientation));
							// Rotating about the origin moves the image out of the positive
							// quadrant; each translation moves it back. At 90° a w × h drawing
							// spans x from -h to 0, so it is shifted right by h.
							switch (orientation % 4) {
								case 1:
									transformGroup.Children.Add(new TranslateTransform(renderingBounds.Height, 0));
									break;
								case 2:
									transformGroup.Children.Add(new TranslateTransform(renderingBounds.Width, renderingBounds.Height));
									break;
								case 3:
									transformGroup.Children.Add(new TranslateTransform(0, renderingBounds.Width));
									break;
							}
							// Moves the copy to its destination, then subtracts the output origin
							// so output coordinates become buffer pixels.
							transformGroup.Children.Add(new TranslateTransform(destinationRect_px.X, destinationRect_px.Y));
							transformGroup.Children.Add(new TranslateTransform(-outputBounds_px.X, -outputBounds_px.Y));

							drawingContext.PushTransform(transformGroup);
							drawingContext.DrawImage(singleBitmapImage, renderingBounds);
							drawingContext.Pop();
						}
					}
				});

				// Gray8 へ埋め込む形でビットマップ化
				int newBytesPerRow = (int)outputBounds_px.Width; // アライメント不要
				// One byte per pixel with rows exactly the output width long, matching the stride
				// passed to the conversion and to BitmapSource.Create.
				var grayBuffer = new byte[newBytesPerRow * (int)outputBounds_px.Height];
				{
					// Bytes within each 4-byte pixel are blue, green, red, alpha. With the weights
					// below, white gives 255 and pure red gives floor(0.21 × 255) = 53.
					int bgra32BytesPerPixel = (System.Windows.Media.PixelFormats.Bgra32.BitsPerPixel) / 8;
					renderedBitmap.AccessBuffer((bgra32Buffer, bgra32Stride) => {
						for (int y = 0; y < (int)outputBounds_px.Height; y++) {
							for (int x = 0; x < (int)outputBounds_px.Width; x++) {
								int bgra32Index = y * bgra32Stride + x * bgra32BytesPerPixel;
								byte gray8Val = (byte)Math.Floor(
									(double)0.21f * bgra32Buffer[bgra32Index + 2] +
									(double)0.72f * bgra32Buffer[bgra32Index + 1] +
										(double)0.07f * bgra32Buffer[bgra32Index]
								);

								var grayIndex = newBytesPerRow * y + x;
								grayBuffer[grayIndex] = gray8Val;
							}
						}
					});
				}

				// The conversion overwrites the gray buffer in place, using the output width as
				// its stride.
				Covert8BitGrayToBw((int)outputBounds_px.Width, (int)outputBounds_px.Height, (int)outputBounds_px.Width, grayBuffer, bitmapConvertionThreshold_byte, bitmapExpansionLevel);

				var bitmap = BitmapSource.Create((int)outputBounds_px.Width, (int)outputBounds_px.Height, 72, 72, PixelFormats.Gray8, null,
					grayBuffer, (int)outputBounds_px.Width
				);
				bitmap.Freeze();
				return bitmap;
			}
			else if (this._PdfPage != null) {
				#region AlwaysMonochrome
				(var bitmapBuffer, int newBytesPerRow) = this._PdfPage.CreateBitmapBuffer(
					outputBounds_px, flips ? new Rect[0] : destinationRectArray_px,
					PdfRenderBitmapFormat.Bitmap8Bpp,
					Colors.White, PdfRenderOptions.LittleCms | PdfRenderOptions.Annotations | PdfRenderOptions.GrayScale,
					orientation,
					isCheap
				);

				// 反転: PDFium は反転しないので、各領域を鏡像の位置に描画し、画像の横方向 (orientation が奇数なら出力の縦方向) に逆順で写す
				if (flips) {
					// When flipping, the first render is given no destination rects, and each copy
					// is filled in here. The visible part of a copy is rendered from its mirror
					// position inside the destination and written back reversed. For a destination
					// spanning x 100 to 300 with a visible part from 250 to 300, the part from 100
					// to 150 is rendered.
					foreach (var destinationRect_px in destinationRectArray_px) {
						var area = Rect.Intersect(outputBounds_px, destinationRect_px);
						// Empty or sub-pixel parts are skipped.
						if (area.IsEmpty || area.Width < 1 || area.Height < 1) continue;
						var mirroredArea = area;
						if (orientation % 2 == 0) mirroredArea.X = destinationRect_px.Left + destinationRect_px.Right - area.Right;
						else mirroredArea.Y = destinationRect_px.Top + destinationRect_px.Bottom - area.Bottom;
						(var areaBuffer, int areaBytesPerRow) = this._PdfPage.CreateBitmapBuffer(
							mirroredArea, new[] { destinationRect_px },
							PdfRenderBitmapFormat.Bitmap8Bpp,
							Colors.White, PdfRenderOptions.LittleCms | PdfRenderOptions.Annotations | PdfRenderOptions.GrayScale,
							orientation,
							isCheap
						);
						// The loop limits clip to the output size, so whole-pixel truncation of
						// the area cannot write past the buffer edge.
						int areaX = (int)(area.X - outputBounds_px.X), areaY = (int)(area.Y - outputBounds_px.Y);
						int areaWidth = (int)area.Width, areaHeight = (int)area.Height;
						for (int y = 0; y < Math.Min(areaHeight, (int)outputBounds_px.Height - areaY); y++) {
							for (int x = 0; x < Math.Min(areaWidth, (int)outputBounds_px.Width - areaX); x++) {
								// For even turns the columns are reversed. For odd turns the rows
								// are reversed, because the image's horizontal then runs down the
								// output.
								bitmapBuffer[(areaY + y) * newBytesPerRow + areaX + x] = (orientation % 2 == 0)
									? areaBuffer[y * areaBytesPerRow + areaWidth - 1 - x]
									: areaBuffer[(areaHeight - 1 - y) * areaBytesPerRow + x];
							}
						}
					}
				}

				// Gray8 へ埋め込む形でビットマップ化
				Covert8BitGrayToBw((int)outputBounds_px.Width, (int)outputBounds_px.Height, newBytesPerRow, bitmapBuffer, bitmapConvertionThreshold_byte, bitmapExpansionLevel);

				// Uses the row stride that PDFium returned rather than the width.
				var bitmap = BitmapSource.Create((int)outputBounds_px.Width, (int)outputBounds_px.Height, 72, 72, PixelFormats.Gray8, null,
					bitmapBuffer, newBytesPerRow
				);
				bitmap.Freeze();

				return bitmap;
				#endregion
			}
			else {
				return null;
			}
		}

		/// <summary>
		/// Works in place on the buffer. At level 0 each byte becomes 255 when above the threshold
		/// and 0 otherwise, so a pixel equal to the threshold turns black. Other levels thicken
		/// black (positive) or white (negative).
		/// </summary>
		public void Covert8BitGrayToBw(int width_px, int height_px, int stride, byte[] bitmapBuffer, byte bitmapConvertionThreshold_byte, int bitmapExpansionLevel = 0)
		{
			if (bitmapExpansionLevel == 0) {
				for (int i = 0; i < stride * height_px; i++) {
					// The loop covers stride × height bytes, including any row padding.
					bitmapBuffer[i] = (byte)(bitmapConvertionThreshold_byte < bitmapBuffer[i] ? 255 : 0);
				}
			}
			else {
				bool draws = bitmapExpansionLevel > 0;
				// Neighbors are painted into the buffer, so every test reads this untouched copy.
				var originalColor = bitmapBuffer.ToArray();
				// Starts from the opposite color so that only painted pixels take the grown color.
				bitmapBuffer.Fill((byte)(draws ? 255 : 0));

				for (int y = 0; y < height_px; y++) {
					for (int x = 0; x < width_px; x++) {
						int i = y * stride + x;
						// Here a pixel is dark only when strictly below the threshold.
						bool isTrue = originalColor[i] < bitmapConvertionThreshold_byte;

						if ((draws && isTrue) || (!draws && !isTrue)) {
							// Writes one pixel at an offset from (x, y), ignoring pixels outside
							// the image; deltaY -1 is the row above.
							var affect = new Action<int, int, byte>((deltaX, deltaY, color) => {
								int affectY = y + deltaY;
								if (0 <= affectY && affectY < height_px) {
									int affectX = x + deltaX;
									if (0 <= affectX && affectX < width_px) {
										bitmapBuffer[affectY * stride + affectX] = color;
									}
								}
							});

							byte color = (byte)(draws ? 0 : 255);
							int absBitmapExpansionLevel = Math.Abs(bitmapExpansionLevel);
							// Growth rises with the magnitude. Level 1 paints the pixel itself and
							// adds the pixels above and to the right on one pixel in four (x and y
							// both even), and level 2 does so on three in four. Level 3 does so on
							// every pixel, level 4 paints a plus shape and level 5 the full 3 × 3
							// block. At level 1 a dark pixel at (2, 4) paints (2, 4), (2, 3) and
							// (3, 4).
							switch (absBitmapExpansionLevel) {
								case 0:
									affect(0, 0, color);
									break;
								case 1:
									affect(0, 0, color);

									if (x % 2 == 0 && y % 2 == 0) {
										affect(0, -1, color);
										affect(1, 0, color);
									}
									break;
								case 2:
									affect(0, 0, color);

									if (x % 2 == 0 || y % 2 == 0) {
										affect(0, -1, color);
										affect(1, 0, color);
									}
									break;
								case 3:
									affect(0, 0, color);
									affect(0, -1, color);
									affect(1, 0, color);
									break;
								case 4:
									affect(0, -1, color);
									affect(-1, 0, color);
									affect(0, 0, color);
									affect(1, 0, color);
									affect(0, 1, color);
									break;
								case 5:
									for (int yy = -1; yy <= 1; yy++) {
										for (int xx = -1; xx <= 1; xx++) {
											affect(xx, yy, color);
										}
									}
									break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows the file name only, or "(image)" when the path is blank.
		/// </summary>
		public override string ToString()
		{
			if (string.IsNullOrWhiteSpace(this.FilePath)) {
				return "(image)";
			}
			else {
				return System.IO.Path.GetFileName(this.FilePath);
			}
		}

		/// <summary>
		/// Lowercase extensions without a leading dot, used to build the open dialog's "*.ext"
		/// filter.
		/// </summary>
		public static string[] AllowedFileExtensions = new[] { "png", "jpg", "jpeg", "tif", "bmp", "gif", "pdf", "ai" }; // ドラッグで読み込むファイルを選別するとき
	}
}
