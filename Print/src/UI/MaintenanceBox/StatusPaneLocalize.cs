/*
 * Supplies the status pane's reload and copy-as-text button captions and its title, each read from
 * the interface table on every access.
 */
namespace Print.UI.MaintenanceBox;

public static class StatusPaneLocalize
{
    public static string Button_Reload => LocalizableTable.Interface["MaintenanceBox.Status.Button.Reload"];

    public static string Button_CopyAsText => LocalizableTable.Interface["MaintenanceBox.Status.Button.CopyAsText"];

    public static string Label_Title => LocalizableTable.Interface["MaintenanceBox.Status.Label.Title"];
}
