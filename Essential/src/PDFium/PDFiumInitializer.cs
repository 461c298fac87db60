/*
 * Calls FPDF_InitLibrary on construction; PdfDocument's static constructor creates it once.
 */
namespace PDFium {
	static class PDFiumInitializerHolder {
		public static PDFiumInitializer? initializer;
	}

	/// <summary>pdfium's FXDIB blend modes, named by the composite import.</summary>
	public enum PdfBlendType { Normal, Multiply, Screen, Overlay, Darken, Lighten, ColorDodge, ColorBurn, HardLight, SoftLight, Difference, Exclusion, Hue, Saturation, Color, Luminosity }

	class PDFiumInitializer {

		~PDFiumInitializer() {
		}

		public PDFiumInitializer() {
			PInvoke.FPDF_InitLibrary();
		}
	}
}
