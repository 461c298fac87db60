/*
 * A host that shows and removes alerts for the editor.
 */
namespace DocumentKit
{
    public interface IAlertParent
    {
        void PresentAlert(Alert alert);
        void DismissAlert(Alert alert);
    }
}
