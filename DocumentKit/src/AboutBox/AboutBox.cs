/*
 * Dialog content that shows the application's icon, name, version (of the entry assembly) and
 * copyright, and an OK button that dismisses its dialog.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Essential;

namespace DocumentKit.AboutBox;

/// <summary>
/// Builds its whole layout in code in the constructor.
/// </summary>
public class AboutBox : DialogContent {
    public static readonly DependencyProperty CopyrightTextProperty = DependencyProperty.Register(
        "CopyrightText",
        typeof(string),
        typeof(AboutBox),
        new PropertyMetadata("")
    );
    public string CopyrightText {
        get {
            return (string)(GetValue(CopyrightTextProperty));
        }
        set {
            SetValue(CopyrightTextProperty, value);
        }
    }

    public AboutBox() {
        var applicationType = ApplicationType.Current;
        var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 240 };
        // The 64 × 64 icon is added only when the application type provides an icon URI.
        if (applicationType.ApplicationIconUri is { } iconUri) {
            panel.Children.Add(new Image { Source = BitmapFrame.Create(iconUri), Width = 64, Height = 64 });
        }
        panel.Children.Add(new TextBlock { Text = applicationType.Name, FontWeight = FontWeights.Bold, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) });
        // Uses the entry assembly's cleaned version text, or an empty string when there is no
        // entry assembly, inside the localized version format.
        var version = Assembly.GetEntryAssembly()?.GetName().GetCleanedVersionText() ?? "";
        panel.Children.Add(new TextBlock { Text = string.Format(DocumentKitAssets.LocalizableTable["AboutBox.Label.Version.Format"], version), HorizontalAlignment = HorizontalAlignment.Center });
        var copyrightTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        copyrightTextBlock.SetBinding(TextBlock.TextProperty, new Binding(nameof(CopyrightText)) { Source = this });
        panel.Children.Add(copyrightTextBlock);
        // IsDefault lets Enter press OK; the null-conditional Dismiss does nothing when the
        // content is not in a dialog.
        var okButton = new Button { Content = Alert.Button.OkButton.Header, IsDefault = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        okButton.Click += (sender, e) => Dialog?.Dismiss();
        panel.Children.Add(okButton);
        Content = panel;
    }
}
