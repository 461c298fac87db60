/*
 * Presents the document's cylinder as two editable text values, diameter and circumference, both
 * read from the single Cylinder value. An edit replaces the whole Cylinder. One observer on
 * "Document.Cylinder" then raises changes for both properties, so editing one field refreshes the
 * other.
 */
using System.Linq;
using DocumentKit;
using Essential;

namespace BriroTro.Inspector;

public class Inspector_Rolling_ViewModel : INotifyPropertyChanged_Plus
{
    IPropertyObserver<object>[] DocumentCylinderObservers;

    public Inspector_Rolling_ViewModel()
    {
        DocumentCylinderObservers = new[] {
            "Cylinder"
        }.Select(propertyName => new PropertyObserver<Inspector_Rolling_ViewModel>(this, "Document." + propertyName, (sender, e) => {
            // Both are raised because either setter changes the one Cylinder that both values are
            // read from.
            sender.PropertyDidChangeForKey("Diameter_mm");
            sender.PropertyDidChangeForKey("Circumference_mm");
        }))
        .ToArray();
    }

    PrintDocument _document;
    public PrintDocument Document
    {
        get => _document;
        set
        {
            if (_document != value)
            {
                _document = value;
                PropertyDidChangeForKey("Document");
            }
        }
    }

    public string Diameter_mm
    {
        get => Document is not null ? Document.Cylinder.Diameter_mm    .ToString() : "";
        set
        {
            if (Document is null) return;
            if (double.TryParse(value, out var double_value)) {
                // Unparsable text is ignored; no range check is made here, and the parsed number
                // goes straight to the factory.
                Document.Cylinder    = PrintDocument.TCylinder.WithDiameter_mm(double_value);
            }
        }
    }

    public string Circumference_mm
    {
        get => Document is not null ? Document.Cylinder.Circumference_mm.ToString() : "";
        set
        {
            if (Document is null) return;
            if (double.TryParse(value, out var double_value)) {
                Document.Cylinder = PrintDocument.TCylinder.WithCircumference_mm(double_value);
            }
        }
    }
}
