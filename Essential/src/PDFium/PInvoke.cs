/*
 * Declares the PDFium C exports that the PDFium wrappers call directly, holding
 * PdfDocument.PDFiumLock around each call. The module is bound by name on the first call, after
 * PdfDocument's static constructor has loaded it from its platform folder. Handles are plain
 * IntPtr values where IntPtr.Zero means failure or none. Whoever obtains a handle pairs it with
 * the matching close or destroy call.
 */
using System;
using System.Runtime.InteropServices;

namespace PDFium
{
    /// <summary>Class providing direct access to the PDFium exports.</summary>
    class PInvoke
    {
        [DllImport("PDFium.dll")]
        public static extern void FPDF_InitLibrary();

        [DllImport("PDFium.dll")]
        public static extern void FPDF_DestroyLibrary();

        [DllImport("PDFium.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPWStr)] string file_path, [MarshalAs(UnmanagedType.LPWStr)] string password);

        /// <summary>
        /// The byte array is marshaled as a pointer to its contents for the call; PdfDocument
        /// passes a null password.
        /// </summary>
        [DllImport("pdfium.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FPDF_LoadMemDocument(byte[] data_buf, int size, [MarshalAs(UnmanagedType.LPWStr)] string password);

        [DllImport("PDFium.dll")]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int page);

        [DllImport("PDFium.dll")]
        public static extern double FPDF_GetPageWidth(IntPtr page);

        [DllImport("PDFium.dll")]
        public static extern double FPDF_GetPageHeight(IntPtr page);

        [DllImport("PDFium.dll")]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport("PDFium.dll")]
        public static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport("PDFium.dll")]
        public static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport("PDFium.dll")]
        public static extern void FPDF_QuickDrawPage(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, PdfRenderOptions flags);

        /// <summary>
        /// Draws into a region of the bitmap given by start and size in pixels; PdfPage passes the
        /// truncated destination rect, with the orientation as rotate.
        /// </summary>
        [DllImport("PDFium.dll")]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, PdfRenderOptions flags);

        [DllImport("PDFium.dll")]
        public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

        [DllImport("PDFium.dll")]
        public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, PdfRenderBitmapFormat format, IntPtr first_scan, int stride);

        /// <summary>
        /// color is the packed 32-bit value built by PdfRenderer.Clear.
        /// </summary>
        [DllImport("PDFium.dll")]
        public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        /// <summary>
        /// Points into native memory that FPDFBitmap_Destroy frees; PdfRenderer copies from it
        /// before that happens.
        /// </summary>
        [DllImport("PDFium.dll")]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport("PDFium.dll")]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport("PDFium.dll")]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport("PDFium.dll")]
        public static extern void FPDFBitmap_CompositeBitmap(IntPtr destinationBitmap, int destinationLeft, int destinationTop, int width, int height, IntPtr sourceBitmap, int sourceLeft, int sourceTop, PdfBlendType blendType, IntPtr clipRegion = default(IntPtr), bool rgbByteOrder = false);
    }
}
