/*
 * Localized strings for the toolbar, its menus and its buttons, plus two routed UI commands that
 * take their text from those strings. Each ToolbarLocalize getter is expression-bodied, so it
 * looks its key up in LocalizableTable.Interface again on every read. The commands read their text
 * only once.
 */
using System.Windows.Input;

namespace Print.UI
{
    public static class ToolbarLocalize
    {
        /// <summary>
        /// No string is cached here, so a caller always gets whatever the table holds for the key
        /// at the moment of the read.
        /// </summary>
        public static string CommandName_NewWorkspace => LocalizableTable.Interface["Command.NewWorkspace"];

        public static string CommandName_OpenWorkspace => LocalizableTable.Interface["Command.OpenWorkspace"];

        public static string CommandName_SaveWorkspace => LocalizableTable.Interface["Command.SaveWorkspace"];

        public static string CommandName_SaveWorkspaceAs => LocalizableTable.Interface["Command.SaveWorkspaceAs"];

        public static string CommandName_CloseWorkspace => LocalizableTable.Interface["Command.CloseWorkspace"];

        public static string CommandName_Exit => LocalizableTable.Interface["Command.Exit"];

        public static string MenuName_File => LocalizableTable.Interface["Menu.File"];

        public static string MenuName_Edit => LocalizableTable.Interface["Menu.Edit"];

        public static string MenuName_Help => LocalizableTable.Interface["Menu.Help"];

        public static string MenuButton_ToolTip => LocalizableTable.Interface["Toolbar.MenuButton.ToolTip"];

        public static string HelpButton_ToolTip => LocalizableTable.Interface["Toolbar.HelpButton.ToolTip"];

        public static string MaintenanceButton_Title => LocalizableTable.Interface["Toolbar.MaintenanceButton.Title"];

        public static string MaintenanceButton_ToolTip => LocalizableTable.Interface["Toolbar.MaintenanceButton.ToolTip"];

        public static string ToggleInspectorButton_ToolTip => LocalizableTable.Interface["Toolbar.ToggleInspectorButton.ToolTip"];

        public static string DeviceComboBox_ToolTip => LocalizableTable.Interface["Toolbar.DeviceComboBox.ToolTip"];

    }

    public static class PrintUICommands
    {
        /// <summary>
        /// The text is read when PrintUICommands is first initialized and then kept. Unlike the
        /// ToolbarLocalize getters, it does not follow later changes to the table's strings. The
        /// name and owner type identify the command for routing.
        /// </summary>
        public static RoutedUICommand Maintenance { get; } = new RoutedUICommand(ToolbarLocalize.MaintenanceButton_Title,
                                                                                 nameof(Maintenance),
                                                                                 typeof(PrintUICommands));

        /// <summary>
        /// The command's text is the device combo box tooltip string, fixed at type initialization
        /// in the same way as Maintenance.
        /// </summary>
        public static RoutedUICommand SelectModel { get; } = new RoutedUICommand(ToolbarLocalize.DeviceComboBox_ToolTip,
                                                                                 nameof(SelectModel),
                                                                                 typeof(PrintUICommands));


    }

}
