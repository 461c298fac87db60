/*
 * Describes a modal dialog as a dependency object with a title, padding, content template,
 * close-button flag, owning parent and optional progress. It also keeps its own list of in-dialog
 * alerts. PresentAlert appends an alert and awaits the button passed to DismissAlert, which
 * removes it and completes the wait. Dismiss routes back through the parent window, so the dialog
 * leaves the window's stack there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Essential;

namespace DocumentKit;

public class Dialog : DependencyObject, IAlertParent, IProgressDisplayer {
    public static DependencyProperty TitleProperty = DependencyProperty.Register(
        "Title",
        typeof(string),
        typeof(Dialog),
        new PropertyMetadata("")
    );
    public string Title {
        get {
            return (string)GetValue(TitleProperty);
        }
        set {
            SetValue(TitleProperty, value);
        }
    }
    /// <summary>
    /// Defaults to 8 on every side.
    /// </summary>
    public static DependencyProperty PaddingProperty = DependencyProperty.Register(
        "Padding",
        typeof(Thickness),
        typeof(Dialog),
        new PropertyMetadata(new Thickness(8))
    );
    public Thickness Padding {
        get {
            return (Thickness)GetValue(PaddingProperty);
        }
        set {
            SetValue(PaddingProperty, value);
        }
    }
    public static DependencyProperty DataTemplateProperty = DependencyProperty.Register(
        "DataTemplate",
        typeof(DataTemplate),
        typeof(Dialog)
    );
    public DataTemplate DataTemplate {
        get {
            return (DataTemplate)(GetValue(DataTemplateProperty));
        }
        set {
            SetValue(DataTemplateProperty, value);
        }
    }
    /// <summary>
    /// Defaults to true, so dialogs show a close button unless turned off.
    /// </summary>
    public static readonly DependencyProperty ShowsCloseButtonProperty = DependencyProperty.Register(
        "ShowsCloseButton",
        typeof(bool),
        typeof(Dialog),
        new PropertyMetadata(true)
    );
    public bool ShowsCloseButton {
        get {
            return (bool)(GetValue(ShowsCloseButtonProperty));
        }
        set {
            SetValue(ShowsCloseButtonProperty, value);
        }
    }
    /// <summary>
    /// Set by the parent when the dialog is presented and cleared to null when it is dismissed.
    /// </summary>
    public static readonly DependencyProperty ParentProperty = DependencyProperty.Register(
        "Parent",
        typeof(IDialogParent),
        typeof(Dialog)
    );
    public IDialogParent Parent {
        get {
            return (IDialogParent)(GetValue(ParentProperty));
        }
        set {
            SetValue(ParentProperty, value);
        }
    }
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        "Progress",
        typeof(Progress),
        typeof(Dialog)
    );
    public Progress Progress {
        get {
            return (Progress)(GetValue(ProgressProperty));
        }
        set {
            SetValue(ProgressProperty, value);
        }
    }
    /// <summary>
    /// The default empty array is shared by every instance, which holds only because the array is
    /// replaced and never changed in place.
    /// </summary>
    public static readonly DependencyProperty DisplayingAlertInfosProperty = DependencyProperty.Register(
        "DisplayingAlertInfos",
        typeof((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[]),
        typeof(Dialog),
        new PropertyMetadata(new (Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[0])
    );
    public (Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[] DisplayingAlertInfos {
        get {
            return ((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)[])(
                GetValue(DisplayingAlertInfosProperty)
            );
        }
        private set {
            SetValue(DisplayingAlertInfosProperty, value);
        }
    }
    /// <summary>
    /// Adds an alert to the end of the list, making it the newest, and suspends until DismissAlert
    /// supplies the chosen button.
    /// </summary>
    public async Task<Alert.Button> PresentAlert(Alert alert) {
        if (
            DisplayingAlertInfos
            .Any(((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource) a) => a.Alert == alert)
        ) {
            throw new Exception("Alert is already displayed!");
        }
        alert.Parent = this;
        (Alert, TaskCompletionSource<Alert.Button>) info = (alert, new TaskCompletionSource<Alert.Button>());
        // A new array is assigned instead of changing the old one, so the dependency property sees
        // a different value and raises the change that observers rely on.
        DisplayingAlertInfos = DisplayingAlertInfos.Append(info).ToArray();
        return await info.Item2.Task;
    }

    /// <summary>
    /// Removes the alert wherever it sits in the list and completes its pending PresentAlert with
    /// the given button; unknown alerts are ignored.
    /// </summary>
    public void DismissAlert(Alert alert, Alert.Button resultButton) {
        var newDisplayingAlertInfos = new List<(Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource)>(
            DisplayingAlertInfos
        );
        var index = newDisplayingAlertInfos.FindIndex(((Alert Alert, TaskCompletionSource<Alert.Button> DismissedTaskCompletionSource) a) => {
            return a.Alert == alert;
        });
        if (index == -1) {
            return;
        }
        var info = newDisplayingAlertInfos[index];
        newDisplayingAlertInfos.RemoveAt(index);
        alert.Parent = null;
        DisplayingAlertInfos = newDisplayingAlertInfos.ToArray();
        // Completed after the list is updated, so a continuation running inline sees the alert
        // already gone.
        info.DismissedTaskCompletionSource.SetResult(resultButton);
    }

    /// <summary>
    /// Does nothing when the dialog has no parent, for example when it is not presented.
    /// </summary>
    public void Dismiss() {
        Parent?.DismissDialog(this);
    }
}
