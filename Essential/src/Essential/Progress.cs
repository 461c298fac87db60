/*
 * Tracks a unit of work as a completed and a total unit count and derives from them whether
 * progress is indeterminate, the fraction done and a default status line, whose wording depends on
 * the kind. Each stored property's setter reports a change only when the value actually differs.
 * Cancellation is a one-way flag guarded by a reader-writer lock, so it can be read and set from
 * several threads. The object also holds at most one alert at a time: PresentAlert stores it and
 * awaits a TaskCompletionSource that DismissAlert completes with a button, or that
 * DismissAlertAndThrowCancelError faults with a cancellation.
 */
using System.Threading;

namespace Essential
{
    /// <summary>
    /// The kind selects the wording of the default LocalizedAdditionalDescription: a byte count in
    /// KB, a one-based step number, or plain counts.
    /// </summary>
    public enum ProgressKind { Determinate, Sequence, Data }

    /*
     An observable object that tracks the progress of a particular unit of work.

     If your app’s user interface uses a progress indicator, you might want to track a slice of work using a progress instance. 

     You use progress objects on the producer side of your work—the code that does the work.
     */
    public class Progress : INotifyPropertyChanged_Plus, IAlertParent
    {
        ProgressKind _kind;
        public ProgressKind Kind 
        {
            get { return _kind; }
            // Assigning the current value again is a no-op and raises no change notification.
            set 
            {
                if (_kind != value) 
                {
                    _kind = value;
                    CurrentPropertyDidChange("Kind");
                }
            }
        }

        /// <summary>
        /// The default title comes from the localizable table rather than a literal.
        /// </summary>
        string _title = EssentialAssets.LocalizableTable["Progress.DefaultTitle"];
        public string Title 
        {
            get { return _title; }
            set 
            {
                if (_title != value) 
                {
                    _title = value;
                    CurrentPropertyDidChange("Title");
                }
            }
        }

        string _localizedDescription = "";
        public string LocalizedDescription 
        {
            get { return _localizedDescription; }
            set 
            {
                if (_localizedDescription != value) 
                {
                    _localizedDescription = value;
                    CurrentPropertyDidChange("LocalizedDescription");
                }
            }
        }
        string? _localizedAdditionalDescription = null;
        public string? LocalizedAdditionalDescription 
        {
            // A stored value always wins; setting it back to null makes the getter compute text
            // from the counts again.
            get 
            {
                if (_localizedAdditionalDescription == null)
                {
                    // No text is produced while progress is indeterminate or once the work is
                    // complete.
                    if (IsIndeterminate) {
                        return "";
                    }
                    if (CompletedUnitCount == TotalUnitCount) {
                        return "";
                    }
                    if (Kind == ProgressKind.Data) {
                        // Counts are treated as bytes here: completed 512 of total 2048 gives "0.5
                        // of 2.0 KB".
                        var totalKB = (double)TotalUnitCount / 1024;
                        var completedKB = (double)CompletedUnitCount / 1024;
                        return string.Format("{0} of {1} KB", completedKB.ToString("F1"), totalKB.ToString("F1"));
                    }
                    else if (Kind == ProgressKind.Sequence) 
                    {
                        // Completed steps are zero-based, so the step in progress is the next one:
                        // completed 2 of 5 gives "Area 3 of 5".
                        return string.Format("Area {0} of {1}", CompletedUnitCount + 1, TotalUnitCount);
                    }
                    else 
                    {
                        return string.Format("{0} of {1}", CompletedUnitCount, TotalUnitCount);
                    }
                }
                else 
                {
                    return _localizedAdditionalDescription;
                }
            }
            set 
            {
                if (_localizedAdditionalDescription != value) 
                {
                    _localizedAdditionalDescription = value;
                    CurrentPropertyDidChange("LocalizedAdditionalDescription");
                }
            }
        }

        public bool IsCancellable 
        {
            get { return _isCancellable; }
            set 
            {
                if (_isCancellable != value) 
                {
                    _isCancellable = value;
                    CurrentPropertyDidChange("IsCancellable");
                }
            }
        }

        bool _isCancellable = false;

        long _totalUnitCount = 0;
        public long TotalUnitCount 
        {
            get { return _totalUnitCount; }
            set 
            {
                if (_totalUnitCount != value) 
                {
                    _totalUnitCount = value;
                    CurrentPropertyDidChange("TotalUnitCount");
                }
            }
        }

        long _completedUnitCount = 0;
        public long CompletedUnitCount 
        {
            get { return _completedUnitCount; }
            set 
            {
                if (_completedUnitCount != value) 
                {
                    _completedUnitCount = value;
                    CurrentPropertyDidChange("CompletedUnitCount");
                }
            }
        }

        /// <summary>
        /// These lists name the values each derived property is computed from.
        /// </summary>
        protected string[] KeysForValuesAffectingIsIndeterminate => new string[] {
            "TotalUnitCount", "CompletedUnitCount"
        };

        protected string[] KeysForValuesAffectingFractionCompleted => new string[] {
            "IsIndeterminate",  "TotalUnitCount", "CompletedUnitCount"
        };

        protected string[] KeysForValuesAffectingLocalizedAdditionalDescription => new string[] {
            "FractionCompleted", "IsIndeterminate", "Kind"
        };

        /// <summary>
        /// Progress is indeterminate when there is no positive total or the completed count lies
        /// outside 0 to the total; for example, a total of 0 or 7 completed of 5.
        /// </summary>
        public bool IsIndeterminate => (TotalUnitCount <= 0 || CompletedUnitCount < 0 || CompletedUnitCount > TotalUnitCount);
        public double FractionCompleted 
        {
            get 
            { 
                // Checking IsIndeterminate first means a total of zero is never divided by;
                // otherwise 3 of 4 gives 0.75.
                if (IsIndeterminate) 
                {
                    return 0;
                }
                else 
                {
                    return (double)CompletedUnitCount / (double)TotalUnitCount;
                }
            }
        }

        bool _isCancelled = false;
        public bool IsCancelled 
        {
            get {
                // The read lock lets many readers check the flag at once while excluding a
                // concurrent Cancel.
                CancelledLock.EnterReadLock();
                var value = _isCancelled;
                CancelledLock.ExitReadLock();
                return value;
            }
        }
        public void Cancel() {
            // The unlocked check skips the write lock once cancelled. Two threads can still both
            // get past it, so the old value is read again under the write lock and only the caller
            // that changes false to true raises the notification.
            if (!IsCancelled) {
                CancelledLock.EnterWriteLock();
                var wasCancelled = _isCancelled;
                _isCancelled = true;
                CancelledLock.ExitWriteLock();
                if (!wasCancelled)
                    PropertyDidChangeForKey("IsCancelled");
            }
        }

        ReaderWriterLockSlim CancelledLock = new ReaderWriterLockSlim();

        public Alert? Alert => AlertInfo?.Alert;

        public async Task<Alert.Button> PresentAlert(Alert alert)
        {
            // One alert is displayed at a time: an earlier one is dismissed with the cancel error.
            DismissAlertAndThrowCancelError();
            alert.Parent = this;
            // The TaskCompletionSource is what the caller awaits until the alert is answered or
            // dismissed.
            var alertInfo = new TAlertInfo
            {
                Alert = alert,
                TaskCompletionSource = new TaskCompletionSource<Alert.Button>()
            };
            AlertInfo = alertInfo;
            PropertyDidChangeForKey("Alert");
            PropertyDidChangeForKey("DisplayingAlertInfos");

            // This await faults with OperationCanceledException if another alert replaces this one
            // first.
            return await alertInfo.TaskCompletionSource.Task;
        }

        public void DismissAlert(Alert alert, Alert.Button button)
        {
            // The button is delivered to whichever alert is currently stored; the alert argument
            // itself only has its Parent cleared.
            alert.Parent = null;
            if (AlertInfo != null)
            {
                AlertInfo.Value.TaskCompletionSource.SetResult(button);
            }
            AlertInfo = null;
            PropertyDidChangeForKey("Alert");
            PropertyDidChangeForKey("DisplayingAlertInfos");
        }

        public IEnumerable<(Alert alert, TaskCompletionSource<Alert.Button> taskCompletionSource)> DisplayingAlertInfos 
        {
            get 
            {
                // This yields either no entries or exactly one, since only one alert is held at a
                // time.
                if (AlertInfo != null) 
                {
                    yield return (AlertInfo.Value.Alert, AlertInfo.Value.TaskCompletionSource);
                }
                yield break;
            }
        }

        struct TAlertInfo 
        {
            public Alert Alert;
            public TaskCompletionSource<Alert.Button> TaskCompletionSource;
        }
        /// <summary>
        /// A null value means no alert is being displayed.
        /// </summary>
        TAlertInfo? AlertInfo = null;

        /// <summary>
        /// Nothing is thrown here directly; the awaiter of PresentAlert gets the
        /// OperationCanceledException. Without a current alert this does nothing.
        /// </summary>
        public void DismissAlertAndThrowCancelError()
        {
            if (AlertInfo != null)
            {
                AlertInfo.Value.Alert.Parent = null;
                AlertInfo.Value.TaskCompletionSource.SetException(new OperationCanceledException());
                // The slot is cleared after the task is faulted, so a later DismissAlert finds no
                // alert to complete.
                AlertInfo = null;
                PropertyDidChangeForKey("Alert");
                PropertyDidChangeForKey("DisplayingAlertInfos");
            }
        }
    }
}
