/*
 * Help window that loads help.xaml and handles About and ShowUserInfoBox by running them on its
 * owner MainWindow, then closing itself.
 */
using DocumentKit.Help;
using System.Windows;
using System.Windows.Input;

namespace BriroTro.Help;

public class HelpWindow : DocumentKit.Help.HelpWindow
{
    public HelpWindow()
    {
        LoadFlowDocumentReaderWithXAMLFile("help.xaml");
        foreach (ICommand command in new ICommand[] {
            MainWindowCommands.About,
            MainWindowCommands.ShowUserInfoBox,
        })
        {
            CommandBindings.Add(new(command, MainWindowCommand_Executed));
        }
    }

    void MainWindowCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var command = (RoutedCommand)e.Command;
        // With no MainWindow owner, or if the command cannot run there, nothing happens and the
        // window stays open.
        if (Owner is MainWindow mainWindow && command.CanExecute(null, mainWindow))
        {
            command.Execute(null, mainWindow);
            Close();
        }
    }
}
