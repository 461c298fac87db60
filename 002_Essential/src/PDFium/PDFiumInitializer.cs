/*
 * Calls FPDF_InitLibrary on construction; PdfDocument's static constructor creates it once.
 */
namespace PDFium {
	class PDFiumInitializer {

		~PDFiumInitializer() {
		}

		public PDFiumInitializer() {
			PInvoke.FPDF_InitLibrary();
		}
	}
}
