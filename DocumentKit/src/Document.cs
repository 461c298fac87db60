/*
 * Base class of a document: its undo manager, its file path and the title shown in the tab bar,
 * reading and writing through the subclass's ReadFromPath and WriteToPath, and the alerts and the
 * progress of its current operation, which the DocumentsWindow showing it observes as
 * "CurrentDocument.DisplayingAlertInfos" and "CurrentDocument.Progress". HasUnsavedChanges follows
 * the undo manager's saved state. While the document is reading a file or undoing or redoing,
 * CurrentOperationIsPerformedByUser is false. DocumentClassProperties<T> holds the file types of a
 * document class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Essential;

namespace DocumentKit;

public class FileTypeInfo {
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Lower case, without the dot: "brt".
    /// </summary>
    public string Extension { get; set; } = "";
}

public static class DocumentClassProperties<T> where T : Document {
    public static FileTypeInfo[] FileTypeInfos = new FileTypeInfo[0];
}

public abstract class Document : INotifyPropertyChanged_Plus, IAlertParent, IProgressDisplayer {
    public UndoManager UndoManager { get; } = new UndoManager();

    public Document() {
        UndoManager.PropertyChanged += (sender, e) => {
            if (e.PropertyName == nameof(Essential.UndoManager.IsCurrentStateSaved)) {
                PropertyDidChangeForKey(nameof(HasUnsavedChanges));
            }
        };
    }

    public bool HasUnsavedChanges => !UndoManager.IsCurrentStateSaved;

    string? _filePath;
    /// <summary>
    /// Null until the document has been read from or written to a file.
    /// </summary>
    public string? FilePath {
        get => _filePath;
        private set {
            _filePath = value;
            PropertyDidChangeForKey(nameof(FilePath));
        }
    }

    /// <summary>
    /// The title while the document has no file.
    /// </summary>
    protected virtual string PreferredTitle => DocumentKitAssets.LocalizableTable["Document.Untitled"];

    /// <summary>
    /// The file name without extension once there is a file, else PreferredTitle.
    /// </summary>
    public string DisplayName => FilePath != null ? Path.GetFileNameWithoutExtension(FilePath) : PreferredTitle;

    protected string[] KeysForValuesAffectingDisplayName => new[] { nameof(FilePath), nameof(PreferredTitle) };

    /// <summary>
    /// What a tab's tooltip shows of it.
    /// </summary>
    public override string ToString() => DisplayName;

    protected abstract void WriteToPath(string path);
    protected abstract void ReadFromPath(string path);

    bool IsReading;

    public bool CurrentOperationIsPerformedByUser => !IsReading && !UndoManager.IsUndoing && !UndoManager.IsRedoing;

    /// <summary>
    /// What is read is not an edit: the undo stacks are cleared and the state counts as saved.
    /// </summary>
    internal void Read(string path) {
        IsReading = true;
        try {
            ReadFromPath(path);
        } finally {
            IsReading = false;
        }
        FilePath = path;
        UndoManager.ClearAllOperations();
        UndoManager.MarkCurrentStateAsSaved();
    }

    internal void Write(string path) {
        WriteToPath(path);
        FilePath = path;
        UndoManager.MarkCurrentStateAsSaved();
    }

    #region Alerts

    /// <summary>
    /// Oldest first; replaced, never changed in place, like Dialog's.
    /// </summary>
    public (Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[] DisplayingAlertInfos { get; private set; } = new (Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[0];

    public async Task<Alert.Button> PresentAlert(Alert alert) {
        alert.Parent = this;
        (Alert, TaskCompletionSource<Alert.Button>) info = (alert, new TaskCompletionSource<Alert.Button>());
        DisplayingAlertInfos = DisplayingAlertInfos.Append(info).ToArray();
        PropertyDidChangeForKey(nameof(DisplayingAlertInfos));
        return await info.Item2.Task;
    }

    public void DismissAlert(Alert alert, Alert.Button resultButton) {
        var infos = DisplayingAlertInfos.Where(((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource) a) => a.Alert == alert).ToArray();
        if (infos.Length == 0) {
            return;
        }
        alert.Parent = null;
        DisplayingAlertInfos = DisplayingAlertInfos.Except(infos).ToArray();
        PropertyDidChangeForKey(nameof(DisplayingAlertInfos));
        // Completed after the list is updated, as in Dialog.DismissAlert.
        infos[0].DismissedTaskCompletionSource.SetResult(resultButton);
    }

    /// <summary>
    /// The same alert as IAlertParent's default PresentError, reachable through a class reference.
    /// </summary>
    public Task<Alert.Button> PresentError(Exception error) {
        return PresentAlert(new Alert(error.Message, (error as Error)?.RecoverySuggestion ?? ""));
    }

    /// <summary>
    /// Runs the operation and presents its error, first passed through errorWillPresent (a null
    /// result presents nothing). Nothing is rethrown, so nested calls present an error once.
    /// </summary>
    public async Task TryAndPresentError(Func<Task> operation, Func<Exception, Exception>? errorWillPresent = null) {
        try {
            await operation();
        } catch (Exception error) {
            var presentedError = errorWillPresent != null ? errorWillPresent(error) : error;
            if (presentedError != null) {
                await PresentError(presentedError);
            }
        }
    }

    #endregion

    #region Progress

    Progress? _progress;
    /// <summary>
    /// The progress of the operation that PerformOperationAndShowError is running, else null.
    /// </summary>
    public Progress? Progress {
        get => _progress;
        private set {
            _progress = value;
            PropertyDidChangeForKey(nameof(Progress));
        }
    }

    /// <summary>
    /// Runs the operation with a new progress that the window shows, then presents its error
    /// unless it was a cancellation. Nothing is rethrown.
    /// </summary>
    public async Task PerformOperationAndShowError(Func<Progress, Task> operation) {
        var progress = new Progress();
        Progress = progress;
        Exception? operationError = null;
        try {
            await operation(progress);
        } catch (Exception error) {
            operationError = error;
        }
        if (Progress == progress) {
            Progress = null;
        }
        if (operationError != null && operationError is not OperationCanceledException) {
            await PresentError(operationError);
        }
    }

    #endregion
}
