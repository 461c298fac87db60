/*
 * Tracks the progress of a long task for display: total and completed unit counts, a title,
 * descriptions and a cancel flag. Each settable property raises a change notification under its
 * own name, and only when the value really changes. IsIndeterminate, FractionCompleted and the
 * default additional description are worked out from the counts and Kind on every read. Cancelling
 * is one-way: Cancel sets a flag behind a reader-writer lock, so one thread can read IsCancelled
 * while another cancels.
 */
using System;
using System.Threading;
using Foundation;

namespace DocumentKit
{
    /// <summary>
    /// Picks the wording of the default additional description: Sequence counts numbered areas, and
    /// Data shows byte counts as kilobytes.
    /// </summary>
    public enum ProgressKind
    {
        Sequence,
        Data
    }
    public class Progress:  INotifyPropertyChanged_Plus
    {

        ProgressKind _kind;
        public ProgressKind Kind {
            get {
                return _kind; ;
            }
            set {
                if (_kind != value) {
                    _kind = value;
                    PropertyDidChangeForKey("Kind");
                }
            }
        }
        /// <summary>
        /// Starts as a localized default title.
        /// </summary>
        string _title = LocalizableTable.DocumentKit["Progress.DefaultTitle"];
        public string Title {
            get {
                return _title; ;
            }
            set {
                if (_title != value) {
                    _title = value;
                    PropertyDidChangeForKey("Title");
                }
            }
        }
        string _localizedDescription = "";
        public string LocalizedDescription {
            get {
                return _localizedDescription; ;
            }
            set {
                if (_localizedDescription != value) {
                    _localizedDescription = value;
                    PropertyDidChangeForKey("LocalizedDescription");
                }
            }
        }
        /// <summary>
        /// Null means the text is worked out from the counts. Setting a string overrides that text,
        /// and setting null again brings the derived text back.
        /// </summary>
        string _localizedAdditionalDescription = null;
        public string LocalizedAdditionalDescription {
            get {
                if (_localizedAdditionalDescription == null) {
                    // No count text is shown when the progress is indeterminate or finished.
                    if (IsIndeterminate)
                        return "";
                    if (CompletedUnitCount == TotalUnitCount)
                        return "";
                    switch (Kind) {
                        case ProgressKind.Data:
                            // Counts are treated as bytes: 512 of 2048 gives "0.5 of 2.0 KB".
                            var totalInKB = (double)TotalUnitCount / 1024.0;
                            var completedInKB = (double)CompletedUnitCount / 1024.0;
                            return ($"{completedInKB.ToString("F1")} of {totalInKB.ToString("F1")} KB");
                        case ProgressKind.Sequence:
                            // Names the area being worked on, counted from one: 2 completed of 5
                            // gives "Area 3 of 5".
                            return $"Area {CompletedUnitCount + 1} of {TotalUnitCount}";

                    }
                    // Reached only if Kind holds a value outside its two members.
                    return $"{CompletedUnitCount} of {TotalUnitCount}";
                } else {
                    return _localizedAdditionalDescription;
                }
            }
            set {
                if (_localizedAdditionalDescription != value) {
                    _localizedAdditionalDescription = value;
                    PropertyDidChangeForKey("LocalizedAdditionalDescription");
                }
            }
        }
        bool _isCancellable = false;
        public bool IsCancellable {
            get { return _isCancellable; }
            set{
                if (_isCancellable != value) {
                    _isCancellable = value;
                    PropertyDidChangeForKey("IsCancellable");
                }
            }
        }
        long _totalUnitCount = 0;
        public long TotalUnitCount {
            get { return _totalUnitCount; }
            set {
                if (_totalUnitCount != value) {
                    _totalUnitCount = value;
                    PropertyDidChangeForKey("TotalUnitCount");
                }
            }
        }
        long _completedUnitCount = 0;
        public long CompletedUnitCount {
            get { return _completedUnitCount; }
            set {
                if (_completedUnitCount != value) {
                    _completedUnitCount = value;
                    PropertyDidChangeForKey("CompletedUnitCount");
                }
            }
        }
        /// <summary>
        /// These arrays name the properties each derived value is computed from, so a change to any
        /// of them also changes that derived value.
        /// </summary>
        protected string[] KeysForValuesAffectingIsIndeterminate => new string[] { "TotalUnitCount", "CompletedUnitCount" };
        protected string[] KeysForValuesAffectingFractionCompleted => new string[] { "IsIndeterminate", "TotalUnitCount", "CompletedUnitCount" };
        protected string[] KeysForValuesAffectingLocalizedAdditionalDescription => new string[] { "FractionCompleted", "IsIndeterminate", "Kind" };

        /// <summary>
        /// A total of 0 or less, a negative completed count, or a completed count above the total
        /// all count as indeterminate: 6 of 5 is indeterminate.
        /// </summary>
        public bool IsIndeterminate => (TotalUnitCount <= 0) || CompletedUnitCount < 0 || CompletedUnitCount > TotalUnitCount;
        /// <summary>
        /// Ranges from 0 to 1 and is 0 while indeterminate: 1 of 4 gives 0.25.
        /// </summary>
        public double FractionCompleted => IsIndeterminate ? 0 : (double)CompletedUnitCount / (double)TotalUnitCount;
        /// <summary>
        /// Guards _isCancelled for reads and writes from different threads.
        /// </summary>
        ReaderWriterLockSlim CancelledLock = new ReaderWriterLockSlim();
        bool _isCancelled = false;
        public bool IsCancelled {
            get {
                CancelledLock.EnterReadLock();
                var r = _isCancelled;
                CancelledLock.ExitReadLock();
                return r;
            }
        }
        /// <summary>
        /// Once cancelled, later calls do nothing, and the notification is raised only the first
        /// time; nothing resets the flag.
        /// </summary>
        public void Cancel()
        {
            if (!IsCancelled) {
                    CancelledLock.EnterWriteLock();
                    var wasCancelled = _isCancelled;
                    _isCancelled = true;
                    CancelledLock.ExitWriteLock();
                    if (!wasCancelled)
                        PropertyDidChangeForKey("IsCancelled");
            }
        }


    }
}
