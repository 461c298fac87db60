/*
 * The model box: lists DeviceDescriptor.SupportedDeviceDescriptors by name. Choosing one sets it as
 * the document's model (MainWindow rebuilds the inspector from there); either button dismisses the
 * dialog.
 */
using System.Windows;
using System.Windows.Controls;
using DocumentKit;

namespace Print.UI.ModelBox;

public partial class ModelBox : DialogContent
{
    public ModelBox()
    {
        InitializeComponent();
        ModelsItemsControl.ItemsSource = DeviceDescriptor.SupportedDeviceDescriptors;
    }

    private void ModelButton_Click(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is DeviceDescriptor deviceDescriptor && Document is IPrintDocument document)
        {
            document.DeviceDescriptor = deviceDescriptor;
        }
        Dialog?.Dismiss();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Dialog?.Dismiss();
    }
}
