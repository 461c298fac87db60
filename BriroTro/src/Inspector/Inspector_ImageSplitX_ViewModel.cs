/*
 * Exposes five image-splitting settings of a PrintDocument for two-way binding, forwarding reads
 * and writes to whatever Document is currently set. The constructor builds one observer per
 * setting on the key path "Document.<name>", and each observer re-raises the change under the same
 * name on this view model, so bindings refresh when the document's value changes. The setters
 * raise no notifications themselves and rely on that observer path.
 */
using System.Linq;
using DocumentKit;
using Essential;

namespace BriroTro.Inspector;

public class Inspector_ImageSplitX_ViewModel : INotifyPropertyChanged_Plus
{
    /// <summary>
    /// One observer per forwarded property, held for the lifetime of the view model.
    /// </summary>
    IPropertyObserver<object>[] DocumentObservers;

    public Inspector_ImageSplitX_ViewModel()
    {
        DocumentObservers = new[] {
            "UsesMinimumSeparatedXMargin",
            "UsesMaximumBlackXLength",
            "MinimumSeparatedXMargin_mm",
            "MaximumBlackXLength_mm",
            "AdditionalWhitespaceLength_end_mm"
        }.Select(propertyName => new PropertyObserver<Inspector_ImageSplitX_ViewModel>(this, "Document." + propertyName, (sender, e) => {
            // propertyName is captured per lambda, so each observer reports only its own setting;
            // the listed names must match this class's property names exactly or the binding never
            // refreshes.
            sender.PropertyDidChangeForKey(propertyName);
        }))
        .ToArray();
    }

    PrintDocument _document;
    public PrintDocument Document
    {
        get => _document;
        set
        {
            // Assigning the same document again raises nothing.
            if (_document != value)
            {
                _document = value;
                PropertyDidChangeForKey("Document");
            }
        }
    }

    public bool UsesMinimumSeparatedXMargin
    {
        // With no document, reads give false or an empty string and writes are ignored.
        get => Document?.UsesMinimumSeparatedXMargin ?? false;
        set
        {
            if (Document is null) return;
            Document.UsesMinimumSeparatedXMargin = value;
        }
    }
    public bool UsesMaximumBlackXLength
    {
        get => Document?.UsesMaximumBlackXLength ?? false;
        set
        {
            if (Document is null) return;
            Document.UsesMaximumBlackXLength = value;
        }
    }
    public string MinimumSeparatedXMargin_mm
    {
        get => Document?.MinimumSeparatedXMargin_mm.ToString() ?? "";
        set
        {
            if (Document is null) return;
            // Text that fails to parse in the current culture is ignored and the document keeps
            // its value; parsed values are clamped to 0 to 600 mm, so "750" stores 600 and "-3"
            // stores 0.
            if (double.TryParse(value, out double double_value))
            {
                if (double_value < 0)   double_value = 0;
                if (double_value > 600) double_value = 600;
                Document.MinimumSeparatedXMargin_mm = double_value;
            }
        }
    }
    public string MaximumBlackXLength_mm
    {
        get => Document?.MaximumBlackXLength_mm.ToString() ?? "";
        set
        {
            if (Document is null) return;
            if (double.TryParse(value, out double double_value))
            {
                if (double_value < 0)   double_value = 0;
                if (double_value > 600) double_value = 600;
                Document.MaximumBlackXLength_mm = double_value;
            }
        }
    }
    public string AdditionalWhitespaceLength_end_mm
    {
        get => Document?.AdditionalWhitespaceLength_end_mm.ToString() ?? "";
        set
        {
            if (Document is null) return;
            if (double.TryParse(value, out double double_value))
            {
                // Same parsing rule, but the trailing whitespace is capped at 100 mm, so "150"
                // stores 100.
                if (double_value < 0)   double_value = 0;
                if (double_value > 100) double_value = 100;
                Document.AdditionalWhitespaceLength_end_mm = double_value;
            }
        }
    }
}
