/*
 * Code-behind for the print inspector pane, which switches between an expander and a plain title
 * label depending on whether the embedded parameter stack view has any parameter controllers. An
 * observer on that view's ParameterViewControllers drives the two visibility dependency
 * properties. The Advanced button pushes the "advanced" page onto the nearest enclosing Inspector,
 * and the Loaded handler shows the debug multiple-print button only when the application type
 * enables it.
 */
using DocumentKit;
using DocumentKit.Inspector;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using System.Threading.Tasks;
using System.Windows;

namespace BriroTro.Inspector;

public static class Inspector_Print_Localize
{
    public static string Button_Advanced => LocalizableTable.Interface["Inspector.Print.Button.Advanced"];
}

public static class Inspector_Print_Static
{
    /// <summary>
    /// One shared converter instance, reachable from XAML through this static property.
    /// </summary>
    public static CollectionContainsConverter StringCollectionContainsConverter { get; } = new(true);
}

public partial class Inspector_Print : InspectorPane
{
    /// <summary>
    /// Both visibilities default to Hidden, which keeps their layout space reserved until the
    /// observer callback sets Visible or Collapsed.
    /// </summary>
    public static new DependencyProperty ExpanderVisibilityProperty = DependencyProperty.Register("ExpanderVisibility",     typeof(Visibility), typeof(Inspector_Print), new PropertyMetadata(Visibility.Hidden));
    public static new DependencyProperty TitleLabelVisibilityProperty = DependencyProperty.Register("TitleLabelVisibility", typeof(Visibility), typeof(Inspector_Print), new PropertyMetadata(Visibility.Hidden));

    IPropertyObserver<object> ParameterStackViewControllersObserver;

    public Inspector_Print(IInspectorPaneDescriptor paneDescriptor) : base(paneDescriptor)
    {
        InitializeComponent();
        // Created after InitializeComponent because _parameterStackView is a field assigned from
        // the XAML during that call.
        ParameterStackViewControllersObserver = new PropertyObserver<Print.UI.ParameterStackView.ParameterStackView>(_parameterStackView, "ParameterViewControllers", (sender, args) => {
            // With any parameter controllers, the expander takes over and the title label
            // collapses. With none, the expander collapses and the label appears only if the
            // application type asks for it even without options.
            if (sender.ParameterViewControllers.Length > 0) {
                ExpanderVisibility  = Visibility.Visible;
                TitleLabelVisibility = Visibility.Collapsed;
            }
            else {
                ExpanderVisibility = Visibility.Collapsed;
                if (Essential.ApplicationType.Current.ObjAs<BriroTroApplicationType>().ShowsPrintInspectorLabelEvenIfNoOption) {
                    TitleLabelVisibility = Visibility.Visible;
                }
                else {
                    TitleLabelVisibility = Visibility.Collapsed;
                }
            }
        });
    }

    public Visibility ExpanderVisibility
    {
        get => (Visibility)GetValue(ExpanderVisibilityProperty);
        set => SetValue(ExpanderVisibilityProperty, value);
    }

    public Visibility TitleLabelVisibility
    {
        get => (Visibility)GetValue(TitleLabelVisibilityProperty);
        set => SetValue(TitleLabelVisibilityProperty, value);
    }


    void AdvancedButton_Click(object sender, RoutedEventArgs e)
    {
        // If the pane is not inside an Inspector, the click does nothing.
        if (this.FindAncestorOfType<DocumentKit.Inspector.Inspector>() is DocumentKit.Inspector.Inspector inspector)
        {
            inspector.PushPage(AdvancedPaneIdentifier);
        }
    }

    public string AdvancedPaneIdentifier => "advanced";

    void InspectorPane_Loaded(object sender, RoutedEventArgs e)
    {
        var appType = Essential.ApplicationType.Current.ObjAs<BriroTroApplicationType>();
        // Re-evaluated on every Loaded event, so the button follows the current application type
        // each time the pane is loaded.
        DebugMultitplePrintButton.Visibility = appType.ShowsDebugMultiplePrint ? Visibility.Visible : Visibility.Collapsed;
    }

    async Task WiFiDirectTest()
    {
        // https://learn.microsoft.com/en-us/windows/uwp/devices-sensors/wi-fi-direct
        var devices = await DeviceInformation.FindAllAsync(WiFiDirectDevice.GetDeviceSelector());
        foreach (var device in devices) {}
    }

}
