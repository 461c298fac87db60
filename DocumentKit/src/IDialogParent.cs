/*
 * Contracts between dialogs and what shows them: a dialog parent (the window) presents and
 * dismisses dialogs, and a progress displayer exposes the progress of its current work, if any.
 */
using System.Threading.Tasks;
using Essential;

namespace DocumentKit;

public interface IDialogParent {
    Task PresentDialog(Dialog dialog);
    void DismissDialog(Dialog dialog);
}

public interface IProgressDisplayer {
    Progress? Progress { get; }
}
