/*
 * Renders drawing code into a bitmap of a given pixel size and resolution. The drawing is in units
 * of which scale pixels make one (1 draws in pixels; pixels per millimetre draws in millimetres).
 * ImageRenderer2 renders a Drawing onto white and lists every pixel with its colour.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DocumentKit;

public class ImageRenderer
{
	readonly Size Size_px;
	readonly PixelFormat PixelFormat;
	readonly double Scale;
	readonly double Dpi;

	/// <summary>Filled over the whole bitmap before drawing; none leaves it transparent.</summary>
	public Brush? BackgroundBrush { get; set; }

	/// <summary>RenderTargetBitmap takes only Pbgra32 (or Default).</summary>
	public ImageRenderer( Size size_px, PixelFormat pixelFormat, double scale, double dpi ) {
		Size_px = size_px;
		PixelFormat = pixelFormat;
		Scale = scale;
		Dpi = dpi;
	}

	public ImageRenderer( Size size_px, double scale, double dpi ) : this( size_px, PixelFormats.Pbgra32, scale, dpi ) {
	}

	public BitmapSource Render( Action<DrawingContext> draw ) {
		// A bitmap at Dpi makes Dpi / 96 pixels of one device-independent unit.
		var unitsPerPixel = 96.0 / Dpi;
		var visual = new DrawingVisual();
		using (var drawingContext = visual.RenderOpen()) {
			if (BackgroundBrush != null) {
				drawingContext.DrawRectangle( BackgroundBrush, null, new Rect( 0, 0, Size_px.Width * unitsPerPixel, Size_px.Height * unitsPerPixel ) );
			}
			drawingContext.PushTransform( new ScaleTransform( Scale * unitsPerPixel, Scale * unitsPerPixel ) );
			draw( drawingContext );
			drawingContext.Pop();
		}
		var bitmap = new RenderTargetBitmap( (int)Size_px.Width, (int)Size_px.Height, Dpi, Dpi, PixelFormat );
		bitmap.Render( visual );
		bitmap.Freeze();
		return bitmap;
	}
}

public class ImageRenderer2
{
	readonly double Scale;
	readonly double Dpi;

	public ImageRenderer2( double scale, double dpi ) {
		Scale = scale;
		Dpi = dpi;
	}

	/// <summary>Row by row, every pixel of a bitmap of size (pixels).</summary>
	public IEnumerable<(int x, int y, Color color)> GetPixels( Drawing drawing, Size size ) {
		var bitmap = new ImageRenderer( size, PixelFormats.Pbgra32, Scale, Dpi ) {
			BackgroundBrush = Brushes.White,
		}.Render( drawingContext => drawingContext.DrawDrawing( drawing ) );
		var width = bitmap.PixelWidth;
		var pixels = new byte[width * bitmap.PixelHeight * 4];
		bitmap.CopyPixels( pixels, width * 4, 0 );
		for (var y = 0; y < bitmap.PixelHeight; y++) {
			for (var x = 0; x < width; x++) {
				var i = (y * width + x) * 4;
				yield return (x, y, Color.FromArgb( pixels[i + 3], pixels[i + 2], pixels[i + 1], pixels[i] ));
			}
		}
	}
}
