/*
 * Code-behind for the rolling inspector pane, which owns one Inspector_Rolling_ViewModel and hands
 * it the pane's DataContext whenever that changes. The localize class builds each lookup key by
 * prefixing "Inspector.Rolling.".
 */
using DocumentKit;
using DocumentKit.Inspector;
using DocumentKit.Controls;
using System.Windows;

namespace BriroTro.Inspector
{
    public static class Inspector_Rolling_Localize
    {
        static string Get(string key) => LocalizableTable.Interface["Inspector.Rolling."+key];
        public static string Title                 => Get("Title");
        public static string Label_Cylinder        => Get("Label.Cylinder");
        public static string Label_Diameter        => Get("Label.Diameter");
        public static string Label_Circumference   => Get("Label.Circumference");
    }

    public partial class Inspector_Rolling : InspectorPane
    {
        public Inspector_Rolling_ViewModel ViewModel { get; } = new();

        public Inspector_Rolling(IInspectorPaneDescriptor paneDescriptor) : base(paneDescriptor)
        {
            InitializeComponent();
            DataContextChanged += DataContextDidChange;
        }

        void DataContextDidChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not a PrintDocument yields null, which blanks the fields and
            // turns edits into no-ops.
            ViewModel.Document = DataContext as PrintDocument;
        }
    }
}
