/*
 * The application: makes applicationType.json read as a BriroTroApplicationType before anything
 * reads ApplicationType.Current, has print completion videos play in a loop, and opens the main
 * window from Startup, which DocumentApp raises only in the first running instance.
 */
using System.Windows;
using Essential;

namespace BriroTro;

public partial class App : DocumentKit.DocumentApp
{
    static App()
    {
        ApplicationType.DeserializedClass = typeof(BriroTroApplicationType);
        Print.UI.DeviceDescriptorUIExtension.CompletionAlertVideoElementType = typeof(CompletionAlertVideoAccessoryViewMediaElement);
    }

    void App_Startup(object sender, StartupEventArgs e)
    {
        new MainWindow().Show();
    }
}
