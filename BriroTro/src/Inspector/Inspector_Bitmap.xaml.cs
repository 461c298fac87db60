/*
 * Inspector pane for the bitmap conversion of a black-and-white device: the document's conversion
 * threshold (0 to 1) and its expansion level (-5 to 5: negative widens white, positive black).
 */
using DocumentKit.Inspector;

namespace BriroTro.Inspector;

public partial class Inspector_Bitmap : InspectorPane
{
    public Inspector_Bitmap(IInspectorPaneDescriptor paneDescriptor) : base(paneDescriptor)
    {
        InitializeComponent();
    }
}
