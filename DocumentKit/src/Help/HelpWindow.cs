/*
 * Window that reads a help FlowDocument from a XAML file beside the application. Links in it use
 * HelpDocumentCommands.GoToLink: a parameter that is an absolute URI opens in the browser, any
 * other names an element of the document, which is scrolled into view.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace DocumentKit.Help;

public class HelpWindow : Window
{
    readonly FlowDocumentReader Reader = new();

    public HelpWindow()
    {
        Title = DocumentKitAssets.LocalizableTable["HelpWindow.Title"];
        Width = 640;
        Height = 720;
        Content = Reader;
        CommandBindings.Add(new CommandBinding(HelpDocumentCommands.GoToLink, GoToLink_Executed));
    }

    /// <summary>
    /// A relative path is taken from the application's folder.
    /// </summary>
    public void LoadFlowDocumentReaderWithXAMLFile(string path)
    {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, path));
        Reader.Document = (FlowDocument)XamlReader.Load(stream);
    }

    void GoToLink_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var link = e.Parameter?.ToString() ?? "";
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        else if (Reader.Document?.FindName(link) is FrameworkContentElement element)
        {
            element.BringIntoView();
        }
    }
}
