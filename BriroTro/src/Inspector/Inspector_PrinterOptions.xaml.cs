/*
 * Code-behind for the printer options pane, which only loads its XAML, plus a lookup for its
 * localized title.
 */
using DocumentKit;
using DocumentKit.Inspector;

namespace BriroTro.Inspector;

public static class Inspector_PrinterOptions_Localize
{
    public static string Title => LocalizableTable.Interface["Inspector.PrinterOptions.Title"];
}

public partial class Inspector_PrinterOptions : InspectorPane
{
    public Inspector_PrinterOptions(IInspectorPaneDescriptor paneDescriptor) : base(paneDescriptor)
    {
        InitializeComponent();
    }
}
