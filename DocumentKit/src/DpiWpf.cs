/*
 * Extension methods that apply a Dpi's single-value pixel and millimetre conversions to each
 * component of WPF Point, Size and Rect values. A helper also gives a bitmap's physical size in
 * millimetres from its own resolution. Position and size components are converted independently.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Essential;

namespace DocumentKit;

public static class DpiWpf
{
	/// <summary>
	/// Coordinates are cast to int before converting, so 10.9 px is treated as 10 px. The round
	/// flag is passed through unchanged to the Dpi overload.
	/// </summary>
	public static Point ImagePxToMm( this Dpi self, Point imagePx, bool round = true ) {
		return new Point(
				self.ImagePxToMm( (int)imagePx.X, round ),
				self.ImagePxToMm( (int)imagePx.Y, round )
		);
	}
	public static Size ImagePxToMm( this Dpi self, Size imagePx, bool round = true ) {
		return new Size(
				self.ImagePxToMm( (int)imagePx.Width, round ),
				self.ImagePxToMm( (int)imagePx.Height, round )
		);
	}
	public static Rect ImagePxToMm( this Dpi self, Rect imagePx, bool round = true ) {
		return new Rect(
				self.ImagePxToMm(  (int)imagePx.X,      round ),
				self.ImagePxToMm(  (int)imagePx.Y,      round ),
				self.ImagePxToMm(  (int)imagePx.Width,  round ),
				self.ImagePxToMm(  (int)imagePx.Height, round )
		);
	}
	public static Point MmToImagePx( this Dpi self, Point mm ) {
		return new Point(
				(double)self.MmToImagePx( mm.X ),
				(double)self.MmToImagePx( mm.Y )
		);
	}
	public static Size MmToImagePx( this Dpi self, Size mm ) {
		return new Size(
				(double)self.MmToImagePx( mm.Width ),
				(double)self.MmToImagePx( mm.Height )
		);
	}
	public static Rect MmToImagePx( this Dpi self, Rect mm ) {
		return new Rect(
				(double)self.MmToImagePx( mm.X ),
				(double)self.MmToImagePx( mm.Y ),
				(double)self.MmToImagePx( mm.Width ),
				(double)self.MmToImagePx( mm.Height )
		);
	}

	/// <summary>
	/// Width uses DpiX and height uses DpiY, so a bitmap with different horizontal and vertical
	/// resolutions is measured per axis.
	/// </summary>
	public static Size GetSize_mm( this BitmapSource self ) {
		double PxToMm( int value_px, double dpi ) {
			return new Dpi( dpi ).ImagePxToMm( value_px, round: true );
		}
		return new Size(
				PxToMm( self.PixelWidth,  self.DpiX ),
				PxToMm( self.PixelHeight, self.DpiY )
		);
	}
}
