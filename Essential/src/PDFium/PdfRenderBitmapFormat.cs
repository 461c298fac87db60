/*
 * Pixel layouts for a render bitmap, named by bytes per pixel.
 */
namespace PDFium
{
    public enum PdfRenderBitmapFormat
    {
        _1ByteGray = 1,
        _3BytesBGR = 2,
        _4BytesBGRx = 3,
        _4BytesBGRA = 4
    }
}
