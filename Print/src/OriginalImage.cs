/*
 * Loads an image from a stream into memory and renders it as color or 8-bit gray bitmaps for a
 * given output area, one or more destination rectangles, a quarter-turn orientation and optional
 * mirroring. The constructor first tries to open the bytes as a PDF and otherwise decodes them as
 * a raster BitmapImage, so exactly one of _bitmapImage or _pdfPage/_pdfDocument ends up set. Every
 * render and drawing method branches on which one is set: raster images go through a WPF
 * DrawingGroup built by Bitmap_DrawingGroup, and PDFs (first page only) go through pdfium via
 * PdfBitmapBuffer. Gray output can then be thresholded to black and white, with optional growth of
 * black or white dots. Dispose releases the kept PDF page and document.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentKit;
using Essential;

namespace Print;

public class OriginalImage: Component
{
    #region Tupple

    /// <summary>
    /// Extensions without the dot, turned into the "*.png;*.jpg;…" pattern of the open-file dialog
    /// filter in ByChoosingImageFiles.
    /// </summary>
    public static string[] AllowedFileExtensions = new string[] { "png", "jpg", "jpeg", "tif", "bmp", "gif", "pdf", "ai", };

    #endregion

    #region Init

    /// <summary>
    /// FilePath falls back to the FileStream's name, else "Dropped". Throws if the stream can't be
    /// read, the content decodes as neither format, or a side is under 1 px (raster) or 1 mm (PDF).
    /// </summary>
    public OriginalImage(Stream stream, string? filePath = null, bool disposeStream = false)
    {
        if (!string.IsNullOrEmpty(filePath))
            FilePath = filePath;
        else
        {
            if(stream is FileStream fileStream)
            {
                var fileName = fileStream.Name;
                if (fileName != null && !string.IsNullOrWhiteSpace(fileName))
                    FilePath = fileName;
                else
                    FilePath = "Dropped";
            }
            else
                FilePath = "Dropped";
        }

        // An unreadable stream goes to the else branch below, which disposes it if asked and
        // throws.
        if (stream.CanRead)
        {
            using var memoryStream = new MemoryStream();

            // Copies from the stream's current position; Data keeps these bytes for either format.
            stream.CopyTo(memoryStream);
            Data = memoryStream.ToArray();
            // BitmapImage reads StreamSource from its current position, which is the end after
            // CopyTo; without this reset the raster decode gets no bytes.
            memoryStream.Position = 0;
            // Disposing here is possible because every byte is already held in memoryStream and
            // Data.
            if (disposeStream)
                stream.Dispose();

            PDFium.PdfDocument? pdfDoc = null;
            // Any exception from the PDF constructor is taken to mean "not a PDF", and the raster
            // path is tried instead.
            try
            {
                pdfDoc = new PDFium.PdfDocument(Data);
            }
            catch
            {
                pdfDoc = null;
            }

            if (pdfDoc is null)
            {
                BitmapImage bitmapImage;
                try
                {
                    bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // OnLoad makes WPF decode all pixels at EndInit, so the image stays usable
                    // after memoryStream is disposed at the end of this block.
                    bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = memoryStream;
                    bitmapImage.EndInit();
                    // Frozen so the bitmap can be read from other threads and cannot be changed
                    // later.
                    bitmapImage.Freeze();

                    _bitmapImage = bitmapImage;

                    // Raster images keep Size_mm null. Example: 3000 × 2000 px gives
                    // WidthPerHeight 1.5.
                    var size_px = new Size(bitmapImage.PixelWidth, bitmapImage.PixelHeight);
                    if (size_px.Width >= 1 && size_px.Height >= 1)
                    {
                        WidthPerHeight = size_px.Width / size_px.Height;
                        Size_px = size_px;
                        IsVectorImage = false;
                        return;
                    }
                    else
                        throw new Exception("Image size is too small.");

                }
                catch(OutOfMemoryException)
                {
                    throw new Exception("Image is too large.");
                }
                catch(Exception exception)
                {
                    throw exception;
                }
            }
            else
            {
                PDFium.PdfPage pdfPage;
                try
                {
                    // Only page index 0 is ever used; a failure here disposes the document before
                    // throwing.
                    pdfPage = pdfDoc.GetPage(0);
                }
                catch
                {
                    pdfDoc.Dispose();
                    throw new Exception("Couldn't get PDF page.");
                }

                // PDF points are 1/72 inch and an inch is 25.4 mm. Example: 595 × 842 pt becomes
                // 209.905… × 297.038… mm, rounded to 209.9 × 297.0 mm below.
                var size_mm = new Size(pdfPage.Size.Width / 72.0 * 25.4, pdfPage.Size.Height / 72.0 * 25.4);
                size_mm.Width = Math.Round(size_mm.Width * 10.0) / 10.0;
                size_mm.Height = Math.Round(size_mm.Height * 10.0) / 10.0;

                // A side under 1 mm is rejected, and the page and document are released because
                // nothing else will own them.
                if (size_mm.Width >= 1 && size_mm.Height >= 1)
                {
                    WidthPerHeight = size_mm.Width / size_mm.Height;
                    Size_mm = size_mm;
                    Size_px = null;

                    // Page and document stay open for later renders; Dispose releases them.
                    _pdfPage = pdfPage;
                    _pdfDocument = pdfDoc;
                    IsVectorImage = true;
                }
                else
                {
                    pdfPage.Dispose();
                    pdfDoc.Dispose();
                    throw new Exception("Image size is too small.");
                }
            }
        }
        else
        {
            if (disposeStream)
                stream.Dispose();
            throw new Exception("Couldn't load image.");
        }
    }

    /// <summary>
    /// The bitmap is re-encoded as PNG into a new MemoryStream, which the main constructor disposes
    /// after copying it.
    /// </summary>
    public OriginalImage(BitmapSource bitmapSource) : this(_SourceStreamFrom(bitmapSource), null, disposeStream: true)
    {
    }

    #endregion
    #region Dispose

    /// <summary>
    /// _isDisposed keeps a second Dispose from releasing the PDF objects twice; they are released
    /// only when called with disposing true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                _pdfPage?.Dispose();
                _pdfDocument?.Dispose();
            }

            _isDisposed = true;
        }

        base.Dispose(disposing);
    }

    #endregion
    #region Properties

    private PDFium.PdfPage? _pdfPage = null;
    private PDFium.PdfDocument? _pdfDocument = null;
    private BitmapImage? _bitmapImage = null;

    private bool _isDisposed;

    public string? FilePath { get; private set; }

    /// <summary>
    /// Stays 1 until the constructor sets it from pixels (raster) or millimetres (PDF).
    /// </summary>
    public double WidthPerHeight { get; private set; } = 1;

    public bool IsVectorImage { get; private set; } = false;
    public BitmapImage? InternalBitmapImage => _bitmapImage;
    public PDFium.PdfPage? InternalPdfPage => _pdfPage;

    public byte[] Data { get; private set; } = new byte[0];

    /// <summary>
    /// Set only for PDFs.
    /// </summary>
    public Size? Size_mm { get; private set; }

    /// <summary>
    /// Set only for raster images.
    /// </summary>
    public Size? Size_px { get; private set; }

    #endregion
    #region Initial File Selection

    /// <exception cref="OperationCanceledException"></exception>
    public static OriginalImage ByChoosingImageFile(OriginalImage? oldImage)
        => ByChoosingImageFiles(oldImage, allowMultiple: false).First();

    /// <exception cref="OperationCanceledException"></exception>
    public static OriginalImage[] ByChoosingImageFiles(OriginalImage? oldImage, bool allowMultiple = true)
    {
        // Filter text is "<localized name>|*.png;*.jpg;…" as OpenFileDialog expects.
        var filter = LocalizableTable.PrintModel["ImageFileFilterName"] ?? "Image";
        filter += "|";
        filter += String.Join(";", AllowedFileExtensions.Select(allowedExtension => $"*.{allowedExtension}"));

        var oflDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizableTable.PrintModel[$"ChooseImageFileDialog_Title_{(allowMultiple ? "Multiple" : "Single")}"] ?? "Choose Images.",
            Filter = filter,
            Multiselect = allowMultiple,
        };

        string? initialDirectoryPath = null;

        // Initial folder priority: the folder of oldImage's file if it exists, then the saved last
        // image folder, then the Desktop.
        var oldDirectoryPath = oldImage?.FilePath is { } x ? Directory.GetParent(x)?.FullName : null;
        if (!string.IsNullOrEmpty(oldDirectoryPath) && Directory.Exists(oldDirectoryPath))
            initialDirectoryPath = oldDirectoryPath;
        else
            if (Directory.Exists(UserSettings.Default.lastImageDirectoryPath))
            initialDirectoryPath = UserSettings.Default.lastImageDirectoryPath;

        oflDialog.InitialDirectory = initialDirectoryPath ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // ShowDialog returns bool?; anything but true (cancel or close) throws
        // OperationCanceledException.
        var result = oflDialog.ShowDialog();
        if (result == true)
        {
            // Each file is opened read-only and loaded; an exception from any one leaves through
            // ToArray, so nothing is returned and the folder below is not saved.
            var images = oflDialog.FileNames.Select(filePath =>
            {
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                return new OriginalImage(fileStream, filePath);
            }).ToArray();

            if (images.Length == 0)
                throw new OperationCanceledException();

            // The first chosen file's folder is saved in user settings for the next dialog.
            var firstFilePath = oflDialog.FileNames.First();
            var lastDirectoryPath = Directory.GetParent(firstFilePath);
            if (lastDirectoryPath is not null)
            {
                UserSettings.Default.lastImageDirectoryPath = lastDirectoryPath.FullName;
                UserSettings.Default.Save();
            }

            return images;
        }
        else
            throw new OperationCanceledException();
    }

    #endregion
    #region Image

    private static Stream _SourceStreamFrom(BitmapSource bitmapSource)
    {
        // Converting to Rgb24 drops any alpha channel, so the PNG handed to the main constructor
        // is 24-bit.
        var convertedBitmap = new FormatConvertedBitmap(bitmapSource, PixelFormats.Rgb24, null, 0.0);
        var pngEncoder = new PngBitmapEncoder();
        var memoryStream = new MemoryStream();
        pngEncoder.Frames.Add(BitmapFrame.Create(convertedBitmap));
        pngEncoder.Save(memoryStream);
        memoryStream.Position = 0;

        return memoryStream;
    }

    /// <summary>
    /// Draws a white background the size of outputBounds_px, then the bitmap into every destination
    /// rectangle that intersects it, with output-bound coordinates shifted so outputBounds_px's
    /// top-left becomes the origin. Orientation counts quarter turns.
    /// </summary>
    private DrawingGroup Bitmap_DrawingGroup(Rect outputBounds_px, Rect[] destinationRectArray_px, int orientation, bool flips) 
    {
        var bitmapImage = _bitmapImage!;
        var drawingGroup = new DrawingGroup();
        using var drawingContext = drawingGroup.Open();

        // backgroundColor
        drawingContext.DrawRectangle(Brushes.White, null, new Rect(outputBounds_px.Size));

        foreach (var destinationRect_px in destinationRectArray_px)
        {
            if (outputBounds_px.IntersectsWith(destinationRect_px))
            {
                var itemRect = destinationRect_px;
                itemRect.Location = new Point();
                // Odd orientations (90° or 270°) lay the image out with swapped sides so that
                // after rotation it fills the rectangle. Example: a 300 × 200 destination at
                // orientation 1 uses a 200 × 300 item, which turns into 300 × 200.
                if (orientation % 2 != 0)
                {
                    itemRect.Width = destinationRect_px.Height;
                    itemRect.Height = destinationRect_px.Width;
                }
                var transformGroup = new TransformGroup();
                // flip
                if (flips)
                    transformGroup.Children.Add(new ScaleTransform(-1, 1, itemRect.Width / 2, 0));
                // rotate
                transformGroup.Children.Add(new RotateTransform(90 * orientation, 0, 0));
                // Rotating about the origin moves the item out of the positive quadrant; these
                // shifts bring it back. Example, orientation 1: 90° maps (x, y) to (−y, x), so x
                // spans −Height..0 and adding Height restores 0..Height. Orientation 2 maps to
                // (−x, −y), orientation 3 to (y, −x).
                switch (orientation % 4)
                {
                case 1: transformGroup.Children.Add(new TranslateTransform(itemRect.Height, 0)); break;
                case 2: transformGroup.Children.Add(new TranslateTransform(itemRect.Width, itemRect.Height)); break;
                case 3: transformGroup.Children.Add(new TranslateTransform(0, itemRect.Width)); break;
                }
                // move
                transformGroup.Children.Add(new TranslateTransform(destinationRect_px.X, destinationRect_px.Y));
                // First place the item at its destination, then move it into output-bound
                // coordinates.
                transformGroup.Children.Add(new TranslateTransform(-outputBounds_px.X, -outputBounds_px.Y));
                drawingContext.PushTransform(transformGroup);
                var drawingGroup_ = new DrawingGroup();
                drawingGroup_.Children.Add(new ImageDrawing(bitmapImage, itemRect));
                // HighQuality bitmap scaling is set on the outer group that holds all items.
                drawingGroup.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
                drawingContext.DrawDrawing(drawingGroup_);
                drawingContext.Pop();
            }
        }

        return drawingGroup;
    }

    public BitmapSource Bitmap_CreateBgra32Bitmap(Rect outputBounds_px, Rect[] destinationRectArray_px, int orientation, bool flips, Essential.Dpi dpi) 
    {
        // Renders the drawing into a premultiplied BGRA bitmap the size of outputBounds_px at the
        // given dpi.
        var renderer = new DocumentKit.ImageRenderer(outputBounds_px.Size, PixelFormats.Pbgra32, 1.0, dpi.RawValue);
        return renderer.Render(drawingContext =>
        {
             var drawingGroup = Bitmap_DrawingGroup(outputBounds_px, destinationRectArray_px, orientation, flips);
             drawingContext.DrawDrawing(drawingGroup);
        });
    }

    public byte[] Bitmap_CreateGray8BitmapBuffer(Rect outputBounds_px, Rect[] destinationRectArray_px, int orientation, bool flips, Essential.Dpi dpi) 
    {
        var drawingGroup = Bitmap_DrawingGroup(outputBounds_px, destinationRectArray_px, orientation, flips).Freezing();
        var renderer2 = new DocumentKit.ImageRenderer2(1.0, dpi.RawValue);
        var pixels = renderer2.GetPixels(drawingGroup, outputBounds_px.Size);
        // One byte per pixel with no padding, so stride equals width.
        var grayBitmapBuffer = new byte[(int)outputBounds_px.Size.Width * (int)outputBounds_px.Size.Height];
        foreach (var pixel in pixels)
        {
            // Luminance with weights 0.21/0.72/0.07, truncated by the cast. Example: pure red
            // (255, 0, 0) gives 53.55, stored as 53.
            grayBitmapBuffer[(int)outputBounds_px.Size.Width * pixel.y + pixel.x] = (byte)(0.21f * pixel.color.R + 0.72f * pixel.color.G + 0.07f * pixel.color.B);
        }
        return grayBitmapBuffer;
    }

    /// <summary>
    /// The page rendered by PDFiumWpf.CreateBitmapBufferWpf, mirrored when flips as the bitmap path
    /// mirrors (in the image's own axes: across the vertical axis of each area for even
    /// orientations, the horizontal one for odd). pdfium does not mirror, so each area is rendered
    /// at its mirrored place and copied back reversed.
    /// </summary>
    private static (byte[], int) PdfBitmapBuffer(PDFium.PdfPage pdfPage, Rect outputBounds_px, Rect[] destinationRectArray_px, PDFium.PdfRenderBitmapFormat bitmapFormat, int bytesPerPixel, PDFium.PdfRenderOptions options, int orientation, bool flips, bool isCheap)
    {
        // Without flipping, pdfium draws every destination rectangle straight into the output
        // buffer. With flipping, this call gets no rectangles and the loop below fills each area.
        var (buffer, stride) = DocumentKit.PDFiumWpf.CreateBitmapBufferWpf(pdfPage, outputBounds_px, flips ? [] : destinationRectArray_px, bitmapFormat, Colors.White, options, orientation, isCheap: isCheap);
        if (!flips)
            return (buffer, stride);
        foreach (var destinationRect_px in destinationRectArray_px)
        {
            var area = Rect.Intersect(outputBounds_px, destinationRect_px);
            if (area.IsEmpty || area.Width < 1 || area.Height < 1)
                continue;
            // The visible area is reflected inside its destination rectangle. Example: destination
            // x 100..300, visible area x 250..300, so the mirrored area is x 100..150, whose
            // reversed pixels are what the mirrored image shows at 250..300.
            var mirroredArea = area;
            if (orientation % 2 == 0)
                mirroredArea.X = destinationRect_px.Left + destinationRect_px.Right - area.Right;
            else
                mirroredArea.Y = destinationRect_px.Top + destinationRect_px.Bottom - area.Bottom;
            var (areaBuffer, areaStride) = DocumentKit.PDFiumWpf.CreateBitmapBufferWpf(pdfPage, mirroredArea, [destinationRect_px], bitmapFormat, Colors.White, options, orientation, isCheap: isCheap);
            // Offset of the area inside the output buffer, truncated to whole pixels.
            var (areaX, areaY) = ((int)(area.X - outputBounds_px.X), (int)(area.Y - outputBounds_px.Y));
            var (areaWidth, areaHeight) = ((int)area.Width, (int)area.Height);
            // Bounds are clamped so truncated doubles never write past the output buffer's edges.
            for (var y = 0; y < Math.Min(areaHeight, (int)outputBounds_px.Height - areaY); y++)
            for (var x = 0; x < Math.Min(areaWidth, (int)outputBounds_px.Width - areaX); x++)
            {
                // Reads the area buffer reversed along x for even orientations, along y for odd,
                // copying one pixel (bytesPerPixel bytes) at a time.
                var (sourceX, sourceY) = (orientation % 2 == 0) ? (areaWidth - 1 - x, y) : (x, areaHeight - 1 - y);
                Array.Copy(areaBuffer, sourceY * areaStride + sourceX * bytesPerPixel, buffer, (areaY + y) * stride + (areaX + x) * bytesPerPixel, bytesPerPixel);
            }
        }
        return (buffer, stride);
    }

    /// <summary>
    /// Raster images render through WPF at the given dpi; PDFs render as 4-byte BGRA through
    /// pdfium, wrapped as Bgr32 so the fourth byte is not read as alpha. isCheap is passed only on
    /// the PDF path.
    /// </summary>
    public BitmapSource CreateColorBitmapSource(Rect outputBounds_px, Rect[] destinationRectArray_px, int orientation, bool flips, Essential.Dpi dpi, bool isCheap = false)
    {
        if (_bitmapImage is {} bitmapImage)
        {
            var bitmapBuffer = Bitmap_CreateBgra32Bitmap(outputBounds_px, destinationRectArray_px, orientation, flips, dpi);
            bitmapBuffer.Freeze();
            return bitmapBuffer;
        }
        else if (_pdfPage is { } pdfPage)
        {
            var (bitmapBuffer, bitmapStride) = PdfBitmapBuffer(pdfPage, outputBounds_px, destinationRectArray_px, PDFium.PdfRenderBitmapFormat._4BytesBGRA, 4, PDFium.PdfRenderOptions.None, orientation, flips, isCheap);
            var bitmapSource = BitmapSource.Create((int)outputBounds_px.Width, (int)outputBounds_px.Height, dpi.RawValue, dpi.RawValue, PixelFormats.Bgr32, null, bitmapBuffer, bitmapStride);
            bitmapSource.Freeze();
            return bitmapSource;
        }
        throw new Exception("Invalid image");
    }

    /// <summary>
    /// Raster images render at 96 dpi and are converted to gray; PDFs render with pdfium's
    /// Grayscale option into 1-byte gray. Both results are Gray8 bitmaps tagged 72 dpi, optionally
    /// converted to black and white first.
    /// </summary>
    public BitmapSource CreateGrayBitmapSource(Rect outputBounds_px, Rect[] destinationRectArray_px, int orientation, bool flips, (double bitmapConvertionThreshold, int bitmapExpansionLevel)? blackWhiteConversion = default, bool isCheap = false)
    {
        void convertToblackWhiteIfNeeded(int width_px, int height_px, int stride, byte[] grayBitmapBuffer)
        {
            if (blackWhiteConversion is { } conversion)
            {
                // Threshold is a fraction scaled to a byte. Example: 0.5 gives 127.5, truncated to
                // 127.
                var bitmapConvertionThreshold_byte = (byte)(255.0 * conversion.bitmapConvertionThreshold);
                Convert8BitGrayToBw(width_px: width_px, height_px: height_px, stride: stride, grayBitmapBuffer, bitmapConvertionThreshold_byte, conversion.bitmapExpansionLevel);
            }
        }

        if (_bitmapImage is { } bitmapImage)
        {
            var grayBitmapBuffer = Bitmap_CreateGray8BitmapBuffer(outputBounds_px, destinationRectArray_px, orientation, flips, new Essential.Dpi(96));
            // Bitmap-path gray buffers have stride equal to width; the PDF path below passes
            // pdfium's stride.
            convertToblackWhiteIfNeeded(width_px: (int)outputBounds_px.Width, height_px: (int)outputBounds_px.Height, stride: (int)outputBounds_px.Width, grayBitmapBuffer);
            var bitmapSource = BitmapSource.Create((int)outputBounds_px.Width, (int)outputBounds_px.Height, 72.0, 72.0, PixelFormats.Gray8, null, grayBitmapBuffer, (int)outputBounds_px.Width);
            bitmapSource.Freeze();
            return bitmapSource;
        }
        else if (_pdfPage is { } pdfPage)
        {
            var bitmapRenderOption = PDFium.PdfRenderOptions.Grayscale;
            var (grayBitmapBuffer, grayBitmapStride) = PdfBitmapBuffer(pdfPage, outputBounds_px, destinationRectArray_px, PDFium.PdfRenderBitmapFormat._1ByteGray, 1, bitmapRenderOption, orientation, flips, isCheap);
            convertToblackWhiteIfNeeded(width_px: (int)outputBounds_px.Width, height_px: (int)outputBounds_px.Height, stride: grayBitmapStride, grayBitmapBuffer);
            var bitmapSource = BitmapSource.Create((int)outputBounds_px.Width, (int)outputBounds_px.Height, 72.0, 72.0, PixelFormats.Gray8, null, grayBitmapBuffer, grayBitmapStride);
            bitmapSource.Freeze();
            return bitmapSource;
        }
        throw new Exception("Invalid image");
    }

    /// <summary>
    /// Works in place. Level 0 is a plain threshold over stride × height bytes: a value strictly
    /// above the threshold becomes 255, anything else 0.
    /// </summary>
    public void Convert8BitGrayToBw(int width_px, int height_px, int stride, byte[] bitmapBuffer, byte bitmapConvertionThreshold_byte, int bitmapExpansionLevel = 0)
    {
        if (bitmapExpansionLevel == 0)
        {
            for (var index = 0; index < stride * height_px; index++)
                bitmapBuffer[index] = (bitmapConvertionThreshold_byte < bitmapBuffer[index]) ? (byte)255 : (byte)0;
            return;
        }

        // A positive level grows black: start all white and paint black around each pixel below
        // the threshold. A negative level grows white the same way around pixels at or above it.
        // Reads come from a copy so painted pixels never spread further.
        var isBlackExpanded = bitmapExpansionLevel > 0;
        var sourceData = bitmapBuffer.ToArray();
        bitmapBuffer.Fill(isBlackExpanded ? (byte)255 : (byte)0);
        for (var y = 0; y < height_px; y += 1)
        for (var x = 0; x < width_px; x += 1)
        {
            var index = y * stride + x;
            var isBlack = sourceData[index] < bitmapConvertionThreshold_byte;
            if (isBlackExpanded ? isBlack : !isBlack)
            {
                Action<int, int, byte> setColor = (deltaX, deltaY, color) =>
                {
                    var y_ = y + deltaY;
                    if (0 <= y_ && y_ < height_px)
                    {
                        var x_ = x + deltaX;
                        if (0 <= x_ && x_ < width_px)
                            bitmapBuffer[y_ * stride + x_] = color;
                    }
                };

                var colorByte = (byte)(isBlackExpanded ? 0 : 255);
                var absBitmapExpansionLevel = Math.Abs(bitmapExpansionLevel);
                // Patterns: 1 adds the pixel above and to the right only where x and y are both
                // even; 2 where either is even; 3 always; 4 is a plus of five pixels; 5 and beyond
                // fill a square of side 2 × (level − 4) + 1, so level 6 paints 5 × 5.
                switch(absBitmapExpansionLevel) 
                {
                    case 0:
                        setColor(0, 0, colorByte);
                        break;
                    case 1:
                        setColor(0, 0, colorByte);
                        if (x % 2 == 0 && y % 2 == 0)
                        {
                            setColor(0, -1, colorByte);
                            setColor(1, 0, colorByte);
                        }
                        break;
                    case 2:
                        setColor(0, 0, colorByte);
                        if (x % 2 == 0 || y % 2 == 0)
                        { 
                            setColor(0, -1, colorByte);
                            setColor(1, 0, colorByte);
                        }
                        break;
                    case 3:
                        setColor(0, 0, colorByte);
                        setColor(0, -1, colorByte);
                        setColor(1, 0, colorByte);
                        break;
                    case 4:
                        setColor(0, -1, colorByte);
                        setColor(-1, 0, colorByte);
                        setColor(0, 0, colorByte);
                        setColor(1, 0, colorByte);
                        setColor(0, 1, colorByte);
                        break;
                    default:
                        var level = absBitmapExpansionLevel - 4;
                        for (var deltaY = -level; deltaY <= level; deltaY += 1)
                        for (var deltaX = -level; deltaX <= level; deltaX += 1)
                            setColor(deltaX, deltaY, colorByte);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Raster images are drawn directly and WPF scales them. PDFs are rasterized at the rect size
    /// times contextToPxFactor, rounded and at least 1 px. Example: 100 × 50 with factor 2 renders
    /// 200 × 100 px, drawn into 100 × 50.
    /// </summary>
    public ImageDrawing Drawing(Rect destinationRect, double contextToPxFactor)
    {
        if (_bitmapImage is {} bitmapImage)
        {
            return new ImageDrawing(bitmapImage, destinationRect);
        }
        else if (_pdfPage is { } pdfPage)
        {
            var expandedRect = destinationRect.Size;
            expandedRect.Width = Math.Max(1.0, Math.Round(expandedRect.Width * contextToPxFactor));
            expandedRect.Height = Math.Max(1.0, Math.Round(expandedRect.Height * contextToPxFactor));

            // Orientation 0, no flip, one destination covering the whole output.
            var bitmapSource = CreateColorBitmapSource(new Rect(expandedRect), new Rect[] { new Rect(expandedRect) }, 0, false, new Essential.Dpi(96));
            return new ImageDrawing(bitmapSource, destinationRect);
        }
        throw new Exception("Invalid image");
    }

    public void Draw(DrawingContext drawingContext, Rect destinationRect, double contextToPxFactor)
        => drawingContext.DrawDrawing(Drawing(destinationRect, contextToPxFactor));

    /// <summary>
    /// Raster images give pixels, plus millimetres when a dpi is passed; PDFs give millimetres;
    /// otherwise an empty string.
    /// </summary>
    public string GetSizeInfoText(Essential.Dpi? dpi = null)
    {
        if (Size_px is { } size_px)
        {
            if (dpi is { } dpi_)
            {
                var size_mm = DocumentKit.DpiWpf.ImagePxToMm(dpi_, size_px, round: true);
                // Rounded again to 0.1 mm for display.
                size_mm.Width = Math.Round(size_mm.Width * 10.0) / 10.0;
                size_mm.Height = Math.Round(size_mm.Height * 10.0) / 10.0;
                return $"{size_px.Width} × {size_px.Height} px  ({size_mm.Width} × {size_mm.Height} mm)";
            }
            else
                return $"{size_px.Width} × {size_px.Height} px";
        }
        else
            if (Size_mm is { } size_mm)
                return $"{size_mm.Width} × {size_mm.Height} mm";
            else
                return "";
    }

    /// <summary>
    /// Shows only the file-name part of FilePath; "Dropped" comes back unchanged.
    /// </summary>
    public string DisplayName => (!string.IsNullOrWhiteSpace(FilePath) ? Path.GetFileName(FilePath) : "(image)")!;

    public override string ToString()
        => DisplayName;

    #endregion
}
