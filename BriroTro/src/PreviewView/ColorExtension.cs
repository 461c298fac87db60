/*
 * Converts alpha, hue, saturation and brightness into a WPF Color using the six-sector hue
 * formula. The preview tiles use it to build their palette from a sequence number.
 */
using System;
using System.Windows.Media;

namespace BriroTro.PreviewView {
	static class ColorExtension {
		public static Color FromAhsb(double alpha, double hue, double saturation, double brightness) {
			int r = 0, g = 0, b = 0;
			// With zero saturation, hue plays no part and all three channels take the brightness
			// level.
			if (saturation == 0) {
				var level = (int)(brightness * 255 + 0.5);
				b = level;
				g = level;
				r = level;
			} else {
				// Wraps any hue into [0,1), so -0.42 becomes 0.58, and multiplying by 6 picks one
				// of six sectors. For example, hue 0.42 with saturation 1 and brightness 0.5 gives
				// sector 2.52 and fraction 0.52. That makes minimum 0 and rising 0.26, so case 2
				// yields RGB 0, 128, 66.
				var huePosition = hue - Math.Floor(hue);
				var sector = huePosition * 6;
				var fraction = sector - Math.Floor(sector);
				var minimum = brightness * (1 - saturation);
				var falling = brightness * (1 - (saturation * fraction));
				var rising = brightness * (1 - (saturation * (1 - fraction)));
				// Adding 0.5 before the int cast rounds each non-negative channel to the nearest
				// integer.
				switch ((int)(sector)) {
					case 0:
						r = (int)(brightness * 255 + 0.5);
						g = (int)(rising * 255 + 0.5);
						b = (int)(minimum * 255 + 0.5);
						break;
					case 1:
						r = (int)(falling * 255 + 0.5);
						g = (int)(brightness * 255 + 0.5);
						b = (int)(minimum * 255 + 0.5);
						break;
					case 2:
						r = (int)(minimum * 255 + 0.5);
						g = (int)(brightness * 255 + 0.5);
						b = (int)(rising * 255 + 0.5);
						break;
					case 3:
						r = (int)(minimum * 255 + 0.5);
						g = (int)(falling * 255 + 0.5);
						b = (int)(brightness * 255 + 0.5);
						break;
					case 4:
						r = (int)(rising * 255 + 0.5);
						g = (int)(minimum * 255 + 0.5);
						b = (int)(brightness * 255 + 0.5);
						break;
					case 5:
						r = (int)(brightness * 255 + 0.5);
						g = (int)(minimum * 255 + 0.5);
						b = (int)(falling * 255 + 0.5);
						break;
				}
			}
			// Convert.ToByte throws OverflowException outside 0 to 255. All four inputs must
			// therefore stay within 0 to 1, and then alpha 0.36 becomes 92.
			return Color.FromArgb(Convert.ToByte(255 * alpha), Convert.ToByte(r), Convert.ToByte(g), Convert.ToByte(b));
		}
	}
}
