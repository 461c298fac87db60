/*
 * Provides a window base class that keeps a stack of presented dialogs and exposes the topmost
 * dialog, the topmost progress and the topmost alert as dependency properties. PresentDialog
 * pushes a dialog and returns a task, and DismissDialog pops it and completes that task. Observers
 * built in the constructor watch key paths such as FrontmostDialog.Progress and the alert lists.
 * When these report a change, the window recomputes FrontmostProgress and FrontmostAlert and
 * mirrors them on the taskbar button. Subclasses can override the key-path lists to add more
 * sources of progress and alerts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using Essential;

namespace DocumentKit;

/// <summary>
/// Window that hosts modal dialogs and drives the taskbar progress indicator from whichever
/// progress or alert is frontmost.
/// </summary>
public class AdvancedWindow : Window, IDialogParent {
    /// <summary>
    /// Holds the key-path observers made in the constructor for the lifetime of the window.
    /// </summary>
    IPropertyObserver<object>[] Observers = new IPropertyObserver<object>[0];
    /// <summary>
    /// Presented dialogs in presentation order, so the last entry is the frontmost. Each dialog is
    /// paired with the source that completes the task PresentDialog returned for it.
    /// </summary>
    protected ObservableCollection<(Dialog Dialog, TaskCompletionSource DismissedTaskCompletionSource)> PresentedDialogInfos = new ObservableCollection<(Dialog Dialog, TaskCompletionSource DismissedTaskCompletionSource)>();

    /// <summary>
    /// The constructor reads the virtual key-path properties, so overrides in a subclass decide
    /// which paths are watched from the start.
    /// </summary>
    public AdvancedWindow() : base() {
        var observers = new List<IPropertyObserver<object>>();
        // For each progress key path, three observers are made: one for the progress object
        // itself, one for its IsIndeterminate and one for its FractionCompleted.
        observers.AddRange(ProgressKeyPaths.SelectMany<string, PropertyObserver<AdvancedWindow>>((string keyPath) => {
            return new [] {
                new PropertyObserver<AdvancedWindow>(owner: this, keyPath: keyPath, callback: ((AdvancedWindow sender, DependencyPropertyChangedEventArgs args) => {
                    // A different progress object may now be frontmost, so it is recomputed.
                    // Command states are requeried because commands may depend on whether work is
                    // in progress.
                    sender.UpdateFrontmostProgress();
                    CommandManager.InvalidateRequerySuggested();
                })),
                new PropertyObserver<AdvancedWindow>(owner: this, keyPath: keyPath + ".IsIndeterminate", callback: ((AdvancedWindow sender, DependencyPropertyChangedEventArgs args) => {
                    sender.UpdateTaskbarProgress();
                })),
                new PropertyObserver<AdvancedWindow>(owner: this, keyPath: keyPath + ".FractionCompleted", callback: ((AdvancedWindow sender, DependencyPropertyChangedEventArgs args) => {
                    sender.UpdateTaskbarProgress();
                })),
            };
        }));
        // Alert lists are watched per path, and any change recomputes the frontmost alert before
        // the taskbar is updated. The taskbar update reads FrontmostAlert, so the order of these
        // two calls matters.
        observers.AddRange(DisplayingAlertInfosKeyPaths.Select<string, PropertyObserver<AdvancedWindow>>((string keyPath) => {
            return new PropertyObserver<AdvancedWindow>(owner: this, keyPath: keyPath, callback: ((AdvancedWindow sender, DependencyPropertyChangedEventArgs args) => {
                sender.UpdateFrontmostAlert();
                sender.UpdateTaskbarProgress();
            }));
        }));
        Observers = observers.ToArray();
    }

    /// <summary>
    /// Pushes a dialog onto the stack, makes it frontmost and returns a task that completes only
    /// when DismissDialog is called for it.
    /// </summary>
    public Task PresentDialog(Dialog dialog) {
        if (
            PresentedDialogInfos
            .Any(((Dialog Dialog, TaskCompletionSource DismissedTaskCompletionSource) a) => a.Dialog == dialog)
        ) {
            // Presenting the same dialog twice is rejected, so each dialog has exactly one pending
            // task.
            throw new Exception("Alert is already displayed!");
        }
        dialog.Parent = this;
        (Dialog, TaskCompletionSource) info = (dialog, new TaskCompletionSource());
        PresentedDialogInfos.Add(info);
        FrontmostDialog = dialog;
        return info.Item2.Task;
    }

    /// <summary>
    /// Removes a dialog from anywhere in the stack; a dialog that is not presented is ignored.
    /// </summary>
    public void DismissDialog(Dialog dialog) {
        if (
            !PresentedDialogInfos
                .TryGetFirst(
                    ((Dialog Dialog, TaskCompletionSource DismissedTaskCompletionSource) a) =>
                        a.Dialog == dialog,
                    out var info
                )
        ) {
            return;
        }
        dialog.Parent = null;
        PresentedDialogInfos.Remove(info);
        // On an empty stack, LastOrDefault yields a default tuple whose Dialog is null, so
        // FrontmostDialog is cleared.
        FrontmostDialog = PresentedDialogInfos.LastOrDefault().Dialog;
        // The result is set last, so code awaiting PresentDialog, which may run inline here,
        // already sees the updated stack and frontmost dialog.
        info.DismissedTaskCompletionSource.SetResult();
    }

    public static readonly DependencyProperty FrontmostDialogProperty = DependencyProperty.Register(
        "FrontmostDialog",
        typeof(Dialog),
        typeof(AdvancedWindow)
    );
    public Dialog FrontmostDialog {
        get {
            return (Dialog)(GetValue(FrontmostDialogProperty));
        }
        set {
            SetValue(FrontmostDialogProperty, value);
        }
    }

    /// <summary>
    /// Searched in order, so earlier paths take priority over later ones.
    /// </summary>
    public virtual IEnumerable<string> ProgressKeyPaths {
        get {
            return new [] {
                "FrontmostDialog.Progress",
            };
        }
    }

    /// <summary>
    /// Resolves each key path against the window and returns the first value that is a Progress.
    /// Paths that resolve to null or to another type are skipped by OfType. The method returns null
    /// when no path yields a progress.
    /// </summary>
    Progress GetFrontmostProgress() {
        return (
            ProgressKeyPaths
            .Select((string keyPath) => {
                return ReflectorUtil.GetObjectForKeyPath(this, keyPath);
            })
            .OfType<Progress>()
            .FirstOrDefault()
        );
    }

    protected void UpdateFrontmostProgress() {
        FrontmostProgress = GetFrontmostProgress();
    }

    public static readonly DependencyProperty FrontmostProgressProperty = DependencyProperty.Register(
        "FrontmostProgress",
        typeof(Progress),
        typeof(AdvancedWindow)
    );
    public Progress FrontmostProgress {
        get {
            return (Progress)(GetValue(FrontmostProgressProperty));
        }
        private set {
            SetValue(FrontmostProgressProperty, value);
        }
    }

    /// <summary>
    /// Listed lowest priority first: the frontmost alert is taken from the end of the combined
    /// list.
    /// </summary>
    public virtual IEnumerable<string> DisplayingAlertInfosKeyPaths {
        get {
            return new [] {
                "FrontmostProgress.DisplayingAlertInfos",
                "FrontmostDialog.DisplayingAlertInfos",
            };
        }
    }

    /// <summary>
    /// Concatenates the alert lists from every key path in order and takes the last alert. For
    /// example, progress alerts [A] and dialog alerts [B, C] yield C, the newest alert of the
    /// frontmost dialog. The method returns null when all lists are empty or missing.
    /// </summary>
    Alert GetFrontmostAlert() {
        return (
            DisplayingAlertInfosKeyPaths
            .Select((string keyPath) => {
                return ReflectorUtil.GetObjectForKeyPath(this, keyPath);
            })
            .OfType<IEnumerable<(Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)>>()
            .SelectMany(array => array)
            .Select(((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource) a) => a.Item1)
            .LastOrDefault()
        );
    }

    protected void UpdateFrontmostAlert() {
        FrontmostAlert = GetFrontmostAlert();
    }

    public static readonly DependencyProperty FrontmostAlertProperty = DependencyProperty.Register(
        "FrontmostAlert",
        typeof(Alert),
        typeof(AdvancedWindow)
    );
    public Alert FrontmostAlert {
        get {
            return (Alert)(GetValue(FrontmostAlertProperty));
        }
        private set {
            SetValue(FrontmostAlertProperty, value);
        }
    }

    /// <summary>
    /// Creates the taskbar info on first use, then shows alerts in preference to progress.
    /// </summary>
    void UpdateTaskbarProgress() {
        if (TaskbarItemInfo == null) {
            TaskbarItemInfo = new TaskbarItemInfo();
        }
        if (FrontmostAlert != null) {
            // A full bar makes the alert state visible at any progress level. Warnings, and any
            // other type that is not a failure, show as paused, while failures show as an error.
            TaskbarItemInfo.ProgressValue = 1;
            TaskbarItemInfo.ProgressState = FrontmostAlert.AlertType switch {
                Alert.Type.Warning => TaskbarItemProgressState.Paused,
                Alert.Type.Error => TaskbarItemProgressState.Error,
                _ => TaskbarItemProgressState.Paused,
            };
        } else if (FrontmostProgress != null) {
            if (FrontmostProgress.IsIndeterminate) {
                // An indeterminate progress leaves ProgressValue untouched, since the
                // indeterminate state ignores it.
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            } else {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = FrontmostProgress.FractionCompleted;
            }
        } else {
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
        }
    }
}
