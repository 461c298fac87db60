/*
 * A canvas listed by a model JSON ("canvases"): identifier, size in mm and an optional figure.
 * Its name comes from the plugin's string table (Print's for models without a plugin) under
 * Canvas_<identifier>_name; its figure is page 0 of "<figureImageName>.pdf", embedded in the
 * plugin's assembly (…Images.<name>.pdf) or beside it, and null when none is shipped.
 */
using PDFium;
using System.IO;
using System.Windows;

namespace Print;

public class BuiltInPrintCanvas : IPrintCanvas
{
	public record struct SerializedInfo
	{
		public string identifier { get; set; }
		public TSize size_mm { get; set; }
		public string? figureImageName { get; set; }

		public record struct TSize
		{
			public double width { get; set; }
			public double height { get; set; }
		}
	}

	private readonly System.Reflection.Assembly _assembly;
	private PdfPage? _cachedFigureImage;

	public BuiltInPrintCanvas(SerializedInfo serializedInfo, IConnectPlugin? plugin)
	{
		Identifier = serializedInfo.identifier;
		Size_mm = new Size(serializedInfo.size_mm.width, serializedInfo.size_mm.height);
		FigureImageName = serializedInfo.figureImageName;
		var localizableTable = plugin?.LocalizableTable ?? LocalizableTable.PrintModel;
		Name = localizableTable["Canvas_" + Identifier + "_name"] ?? Identifier;
		_assembly = plugin?.GetType().Assembly ?? typeof(BuiltInPrintCanvas).Assembly;
	}

	public string Identifier { get; }
	public string Name { get; }
	public Size Size_mm { get; }
	public string FigureImageName { get; }
	public string SizeDescription => $"{Size_mm.Width} × {Size_mm.Height} mm";

	public PdfPage FigureImage
	{
		get
		{
			var imageName = FigureImageName;
			if (_cachedFigureImage is null && !string.IsNullOrEmpty(imageName))
			{
				PdfDocument? pdfDocument = null;
				var resourceName = _assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(".Images." + imageName + ".pdf"));
				if (resourceName is not null)
				{
					using var stream = _assembly.GetManifestResourceStream(resourceName)!;
					using var memoryStream = new MemoryStream();
					stream.CopyTo(memoryStream);
					pdfDocument = new PdfDocument(memoryStream.ToArray());
				}
				else
				{
					var imagePath = Path.Combine(Path.GetDirectoryName(_assembly.Location) ?? "", imageName + ".pdf");
					if (File.Exists(imagePath))
					{
						pdfDocument = new PdfDocument(imagePath);
					}
				}
				if (pdfDocument?.GetPageCount() > 0)
				{
					_cachedFigureImage = pdfDocument.GetPage(0);
				}
			}
			return _cachedFigureImage;
		}
	}

	public bool Equals(IPrintCanvas? other) => Identifier == other?.Identifier && Size_mm == other?.Size_mm;
	public override bool Equals(object? other) => Equals(other as IPrintCanvas);
	public override int GetHashCode() => Identifier.GetHashCode() ^ Size_mm.GetHashCode();
	public override string ToString() => Name;
}
