/*
 * Supplies the model box message and cancel button text from the interface localization table.
 */
namespace Print.UI.ModelBox;

public static class ModelBoxLocalize
{
    public static string Message => LocalizableTable.Interface["ModelBox.Message"];

    public static string Button_Cancel => LocalizableTable.Interface["ModelBox.Button.Cancel"];
}
