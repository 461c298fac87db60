/*
 * The maintenance box. The status pane lists DeviceConnection.GetStatus of the model's connection
 * (loaded when the box appears and on Reload; Copy as text puts "label: value" lines on the
 * clipboard). The actions pane lists the model's visible maintenance actions; an action is shown
 * through the dialog a plugin makes for it, or else performed through the connection. Work runs
 * with the dialog's progress shown, and errors are presented on the dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DocumentKit;
using Essential;
using Print.Device;

namespace Print.UI.MaintenanceBox;

public partial class MaintenanceBox : DialogContent
{
    public static string Title => LocalizableTable.Interface["MaintenanceBox.Title"];

    public static DependencyProperty DeviceDescriptorProperty = DependencyProperty.Register(nameof(DeviceDescriptor), typeof(DeviceDescriptor), typeof(MaintenanceBox));

    public DeviceDescriptor DeviceDescriptor
    {
        get => (DeviceDescriptor)GetValue(DeviceDescriptorProperty);
        set => SetValue(DeviceDescriptorProperty, value);
    }

    public static DependencyProperty TransportTypeProperty = DependencyProperty.Register(nameof(TransportType), typeof(TransportType), typeof(MaintenanceBox));

    public TransportType TransportType
    {
        get => (TransportType)GetValue(TransportTypeProperty);
        set => SetValue(TransportTypeProperty, value);
    }

    public MaintenanceBox()
    {
        InitializeComponent();
    }

    private async void DialogContent_Loaded(object sender, RoutedEventArgs e)
    {
#if DEBUG
        var actions = DeviceDescriptor.VisibleMaintenanceActionsIncludingDebug;
#else
        var actions = DeviceDescriptor.VisibleMaintenanceActions;
#endif
        ActionsItemsControl.ItemsSource = actions;
        ActionsPane.Visibility = actions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        await Reload();
    }

    private async Task Reload()
    {
        ReloadButton.IsEnabled = false;
        await Perform(async progress => StatusListView.ItemsSource = await DeviceDescriptor.NewConnection(TransportType).GetStatus(progress));
        ReloadButton.IsEnabled = true;
    }

    private async void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        await Reload();
    }

    private void CopyAsTextButton_Click(object sender, RoutedEventArgs e)
    {
        var lines = StatusListView.Items.OfType<DeviceConnection.IStatusElement>()
            .Select(element => element.LocalizedLabel + DeviceConnection.IStatusElement.ColonSeparator + element.LocalizedValue);
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is not MaintenanceAction action) return;

        await Perform(async progress =>
        {
            foreach (var plugin in DeviceDescriptor.ConnectPluginManager.Plugins)
            {
                if (await plugin.MakeDialogForMaintenanceAction(action, DeviceDescriptor, TransportType, progress) is Dialog actionDialog)
                {
                    Dialog.Progress = null;
                    await Dialog.Parent.PresentDialog(actionDialog);
                    return;
                }
            }
            await DeviceDescriptor.NewConnection(TransportType).PerformMaintenanceAction(action, progress);
        });
    }

    /// <summary>Runs the operation with a new progress shown on the dialog; a cancel ends it quietly, an error is presented.</summary>
    private async Task Perform(Func<Progress, Task> operation)
    {
        Exception? error = null;
        var progress = new Progress();
        Dialog.Progress = progress;
        try
        {
            await operation(progress);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            error = e;
        }
        Dialog.Progress = null;
        if (error != null)
        {
            await ((IAlertParent)Dialog).PresentError(error);
        }
    }
}
