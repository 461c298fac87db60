/*
 * Tests the PDFium-backed PdfDocument. A minimal PDF is built by hand, written to a temp file,
 * then opened, measured and rendered into a gray buffer. A file holding no PDF data must be
 * refused with FileNotFoundException.
 */
using System.Text;
using Essential;
using PDFium;
using Xunit;

namespace Tests.Essential;

public class PdfDocumentTests
{
	/// <summary>A one-page PDF, 100 by 50 points, with a black square over its left half.</summary>
	static byte[] SquarePdf()
	{
		var content = "0 0 0 rg 0 0 50 50 re f";
		var objects = new[] {
			"<< /Type /Catalog /Pages 2 0 R >>",
			"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
			"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 100 50] /Contents 4 0 R >>",
			$"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
		};
		var pdf = new StringBuilder("%PDF-1.4\n");
		var offsets = new List<int>();
		// Each object's offset is taken before the object is appended, because the xref table must
		// point to where each "n 0 obj" starts. Since the text is ASCII, character counts equal
		// byte offsets.
		for (var i = 0; i < objects.Length; i++) {
			offsets.Add(pdf.Length);
			pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
		}
		var xref = pdf.Length;
		// Entry 0 is the free list head, followed by one fixed-width 20-byte entry per object. The
		// count is therefore objects.Length + 1, here 5.
		pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
		offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
		pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
		return Encoding.ASCII.GetBytes(pdf.ToString());
	}

	[Fact]
	public void APageRendersItsContentIntoTheBuffer()
	{
		var path = Path.Combine(Path.GetTempPath(), $"square-{Guid.NewGuid()}.pdf");
		File.WriteAllBytes(path, SquarePdf());
		try {
			using var document = new PdfDocument(path);
			Assert.Equal(1, document.GetPageCount());
			using var page = document.GetPage(0);
			Assert.Equal(new CompatibilityTypes.Size(100, 50), page.Size);

			var bounds = new CompatibilityTypes.Rect(0, 0, 100, 50);
			var white = new CompatibilityTypes.Color { A = 255, R = 255, G = 255, B = 255 };
			// In 1-byte gray, each pixel is one byte and rows are stride bytes apart. Pixel (25,
			// 25) lies inside the black square covering x 0 to 50. Pixel (75, 25) lies in the
			// right half, which keeps the white fill.
			var (buffer, stride) = page.CreateBitmapBuffer(bounds, new[] { bounds }, PdfRenderBitmapFormat._1ByteGray, white, PdfRenderOptions.None, 0);
			Assert.Equal(0, buffer[25 * stride + 25]);
			Assert.Equal(255, buffer[25 * stride + 75]);
		} finally {
			File.Delete(path);
		}
	}

	[Fact]
	public void DataThatIsNoPdfIsRefused()
	{
		// GetTempFileName creates an empty file, so the path exists. The exception therefore comes
		// from the content, not from a missing file.
		var path = Path.GetTempFileName();
		try {
			Assert.Throws<FileNotFoundException>(() => new PdfDocument(path));
		} finally {
			File.Delete(path);
		}
	}
}
