/*
 * Exposes the actions pane title text, looked up in the interface localization table.
 */
namespace Print.UI.MaintenanceBox;

public static class ActionsPaneLocalize
{
    public static string Label_Title => LocalizableTable.Interface["MaintenanceBox.Actions.Label.Title"];
}
