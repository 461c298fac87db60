/*
 * Describes a printable canvas by name, millimetre size, preview page and size text; canvases are
 * equatable and identifiable.
 */
using Essential;
using PDFium;
using System.Windows;

namespace Print;

public interface IPrintCanvas : IEquatable<IPrintCanvas>, IIdentification
{
    string Name { get; }
    Size Size_mm { get; }
    string FigureImageName { get; }
    PdfPage FigureImage { get; }
    string SizeDescription { get; }
}
