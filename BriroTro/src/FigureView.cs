/*
 * Shows the figure of the document's canvas (its FigureImage, a PDF page) under the preview, for
 * example the direction in which to set the frame. Shows nothing when the canvas has no figure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DocumentKit;
using Print;

namespace BriroTro
{
    public class FigureView : Image
    {
        private IPropertyObserver<object?> _canvasObserver;

        public FigureView() {
            MaxHeight = 64;
            _canvasObserver = new PropertyObserver<FigureView>(this, "DataContext.Canvas", (FigureView sender, DependencyPropertyChangedEventArgs e) => {
                sender.Source = FigureBitmap((e.NewValue as IPrintCanvas)?.FigureImage);
            });
        }

        private static BitmapSource? FigureBitmap(PDFium.PdfPage? page) {
            if (page == null) { return null; }
            var size_pt = page.Size.ToWpfSize();
            var bounds_px = new Rect(0, 0, Math.Ceiling(size_pt.Width * 2), Math.Ceiling(size_pt.Height * 2));
            var (buffer, stride) = PDFiumWpf.CreateBitmapBufferWpf(page, bounds_px, new[] { bounds_px }, PDFium.PdfRenderBitmapFormat._4BytesBGRA, Colors.White, PDFium.PdfRenderOptions.None, 0);
            var bitmap = BitmapSource.Create((int)bounds_px.Width, (int)bounds_px.Height, 144, 144, PixelFormats.Bgra32, null, buffer, stride);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
