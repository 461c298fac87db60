/*
 * PdfPage.CreateBitmapBuffer in WPF geometry and colour types.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PDFium;

namespace DocumentKit;

/// <summary>
/// Lets WPF callers render a PdfPage by converting WPF geometry and colour types before the call.
/// </summary>
public static class PDFiumWpf
{
	/// <summary>
	/// Converts the bounds, each destination rectangle in order, and the colour, then passes every
	/// other argument through unchanged and returns the page's result as it is.
	/// </summary>
	public static (byte[], int) CreateBitmapBufferWpf( PdfPage page, Rect outputBounds_px, Rect[] destinationRectArray_px, PdfRenderBitmapFormat bitmapFormat, Color backgroundColor, PdfRenderOptions options, int orientation, bool isCheap = false ) =>
			page.CreateBitmapBuffer(
					outputBounds_px.ToCompatibilityRect(),
					destinationRectArray_px.Select( rect => rect.ToCompatibilityRect() ).ToArray(),
					bitmapFormat,
					backgroundColor.ToCompatibilityColor(),
					options,
					orientation,
					isCheap
			);
}
