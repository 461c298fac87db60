/*
 * The alert shown after a successful print: built from the model's CompletionAlertInfo (message,
 * informative text with the model name as {0}), with a looping video of VideoFileName
 * (<app folder>/<name>.mp4) as accessory when that file exists. Null when the model has none.
 * The app may set the video element type (a MediaElement subclass) it wants played.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DocumentKit;
using Essential;

namespace Print.UI;

public static class DeviceDescriptorUIExtension
{
    public static Type CompletionAlertVideoElementType { get; set; } = typeof(MediaElement);

    public static Alert? PrintCompletionAlert(this DeviceDescriptor deviceDescriptor)
    {
        if (deviceDescriptor.CompletionAlertInfo is not { } info) return null;

        var alert = new WpfAlert(info.Message, string.Format(info.InformativeText, deviceDescriptor.LocalizedName))
        {
            AlertType = Alert.Type.Information,
        };
        var videoPath = Path.Combine(AppContext.BaseDirectory, info.VideoFileName + ".mp4");
        if (info.VideoFileName is not null && File.Exists(videoPath))
        {
            var factory = new FrameworkElementFactory(CompletionAlertVideoElementType);
            factory.SetValue(MediaElement.SourceProperty, new Uri(videoPath));
            factory.SetValue(FrameworkElement.MaxWidthProperty, 480.0);
            alert.AccessoryViewTemplate = new DataTemplate { VisualTree = factory };
        }
        return alert;
    }
}
