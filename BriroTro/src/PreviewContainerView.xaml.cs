/*
 * A panel that shows the print preview. It sizes a preview grid to the canvas's aspect ratio,
 * centres optional top and bottom padding views in the space left over, and shows a progress bar
 * while sequence areas are being computed. Property observers on paths under DataContext trigger a
 * re-layout, a refresh of the size description, or a new sequence computation. Dropped files, TIFF
 * streams or bitmaps are loaded into the PrintDocument, and dropped document files are passed to
 * the MainWindow to open. Sequence splitting runs asynchronously. A GUID per run, a progress
 * object and a rerun flag work together so that only the latest run updates the grid and
 * overlapping change requests collapse into a single rerun.
 */
using Essential;
using Print;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO.Packaging;
using DocumentKit;
using System.IO;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace BriroTro
{
    /// <summary>
    /// Interaction logic for PreviewContainerView.xaml
    /// </summary>
    public partial class PreviewContainerView : System.Windows.Controls.Panel
    {
        #region - ShowsSequences Dependency Property

        /// <summary>Dependency property registration.</summary>
        public static DependencyProperty ShowsSequencesProperty = DependencyProperty.Register(nameof(ShowsSequences), typeof(bool), typeof(PreviewContainerView), new PropertyMetadata(false,
            (DependencyObject sender, DependencyPropertyChangedEventArgs e) => { (sender as PreviewContainerView)?.ShowSequencesDidChange(); }
        ));

        #endregion
        #region - Instance

        /// <summary>
        /// These are stored in fields, so the observer objects stay referenced by the view after
        /// the constructor returns.
        /// </summary>
        private IPropertyObserver<object?> _printableSizeObserver, _canvasObserver, _deviceObserver;
        private IPropertyObserver<object?>[] _sequencePropertiesObservers;

        public PreviewContainerView() {
            InitializeComponent();
            _printableSizeObserver = new PropertyObserver<PreviewContainerView>(this, "DataContext.Canvas.Size_mm", (PreviewContainerView sender, DependencyPropertyChangedEventArgs e) => {
                sender.InvalidateArrange();/// when the printable-size changes, the view must update its layout.
            });
            _canvasObserver = new PropertyObserver<PreviewContainerView>(this, "DataContext.Canvas" ,(PreviewContainerView sender, DependencyPropertyChangedEventArgs e) => {
                sender.UpdateMaxSizeDescription();
            });
            _deviceObserver = new PropertyObserver<PreviewContainerView>(this, "DataContext.DeviceDescriptor" ,(PreviewContainerView sender, DependencyPropertyChangedEventArgs e) => {
                sender.UpdateMaxSizeDescription();
            });
            // One observer is created per key path that the document says affects sequences. Each
            // change calls SetNeedsUpdateSequences with discarding enabled, which cancels a
            // running split and schedules a rerun.
            _sequencePropertiesObservers = PrintDocument.KeyPathsForValuesAffectingSequences.Select(keyPath => {
                return new PropertyObserver<PreviewContainerView>(this, "DataContext." + keyPath, (PreviewContainerView sender, DependencyPropertyChangedEventArgs e) => {
                    sender.SetNeedsUpdateSequences();
                });
            }).ToArray();
        }

        #endregion
        #region - Measuring & arranging

        /// <summary>
        /// ArrangeOverride reads DesiredSize from both padding views, so they must be measured here
        /// first.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) {
            TopPaddingView.Measure(availableSize);
            BottomPaddingView.Measure(availableSize);
            return base.MeasureOverride(availableSize);
        }
        /// <summary>
        /// Fits the preview grid inside the space left by the padding views and margins, keeping
        /// the canvas aspect ratio. Example: finalSize 400x300, empty padding views, canvas 200x100
        /// mm. The inner rect is X=4, Y=2, 392x296, and its ratio of 1.32 is below 2. The grid
        /// therefore becomes 392 wide by 196 high, and Y = 2 + (300 - 200) * 0.54 = 56, placing it
        /// slightly below centre.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) {
            PrintDocument? document = (PrintDocument?)base.DataContext;
            // The bar covers the whole panel only while a split is running. The
            // CurrentSequenceSplittingProgress setter invalidates arrange, so this visibility is
            // re-evaluated whenever a split starts or ends.
            if (this.CurrentSequenceSplittingProgress == null) {
                ProcessingSequencesBar.Visibility = Visibility.Hidden;
            }
            else {
                ProcessingSequencesBar.Visibility = Visibility.Visible;
                Rect processingSequencesBarRect = new Rect(finalSize);
                ProcessingSequencesBar.Arrange(processingSequencesBarRect);
            }
            IPrintCanvas? canvas = document?.Canvas;
            // Without a canvas, or with a zero height, the grid and padding views are left
            // unarranged. This also prevents the division by printableArea.Height further down.
            if (canvas == null) { return finalSize; }
            Size printableArea = canvas.Size_mm;
            if (printableArea.Height <= 0 || finalSize.Height <= 0) { return finalSize; }
            float paddingTopMargin = 4;
            Rect topPaddingRect = new Rect(TopPaddingView.DesiredSize);
            // An empty padding view takes no margin, so the grid can use that space.
            if (topPaddingRect.Height == 0) { paddingTopMargin = 0; }
            topPaddingRect.X += (finalSize.Width - topPaddingRect.Width) * 0.5;
            topPaddingRect.Y += paddingTopMargin;
            float paddingBottomMargin = 4;
            Rect bottomPaddingRect = new Rect(BottomPaddingView.DesiredSize);
            if (bottomPaddingRect.Height == 0) { paddingBottomMargin = 0; }
            bottomPaddingRect.X += (finalSize.Width - bottomPaddingRect.Width) * 0.5;
            bottomPaddingRect.Y = finalSize.Height - paddingBottomMargin - bottomPaddingRect.Height;
            Thickness innerMargin = new Thickness(4, 2, 4, 2);
            Rect innerRect = new Rect(finalSize);
            innerRect.X = innerMargin.Left;
            innerRect.Y = topPaddingRect.Bottom + innerMargin.Top;
            innerRect.Width = Math.Max(0, finalSize.Width - innerMargin.Left - innerMargin.Right);
            innerRect.Height = Math.Max(0, finalSize.Height - (topPaddingRect.Bottom + innerMargin.Top + innerMargin.Bottom + (bottomPaddingRect.Height + paddingBottomMargin)));
            // Once margins and padding are subtracted there may be no room left; the grid is
            // collapsed to an empty rect rather than given a zero-sized ratio.
            if (innerRect.Width == 0 || innerRect.Height == 0) {
                PreviewGridView.Arrange(new Rect(0,0,0,0));
                return finalSize;
            }
            double innerRatio = innerRect.Width / innerRect.Height;
            double printableRatio = printableArea.Width / printableArea.Height;
            Rect previewGridRect = innerRect;
            // If the space is relatively narrower than the canvas, the width is kept and the
            // height derived. The leftover vertical space is split 54/46, which places the grid a
            // little low. Otherwise the height is kept, and the width is derived and centred
            // horizontally.
            if (innerRatio < printableRatio) {
                previewGridRect.Height = previewGridRect.Width / printableRatio;
                previewGridRect.Y = paddingTopMargin + topPaddingRect.Height + innerMargin.Top + (finalSize.Height - (paddingTopMargin + topPaddingRect.Height + innerMargin.Top + previewGridRect.Height + innerMargin.Bottom + bottomPaddingRect.Height + paddingBottomMargin)) * 0.54;
            }
            else {
                previewGridRect.Width = previewGridRect.Height * printableRatio;
                previewGridRect.X = (finalSize.Width - previewGridRect.Width) * 0.5;
            }
            // Each padding view is moved to the middle of the gap between the panel edge and the
            // grid, rather than staying against the edge.
            topPaddingRect.Y += ((previewGridRect.Top - innerMargin.Top - paddingTopMargin - topPaddingRect.Height) * 0.5);
            bottomPaddingRect.Y -= ((finalSize.Height - previewGridRect.Bottom - innerMargin.Bottom - paddingBottomMargin - bottomPaddingRect.Height) * 0.5);
            PreviewGridView.Arrange(previewGridRect);
            TopPaddingView.Arrange(topPaddingRect);
            BottomPaddingView.Arrange(bottomPaddingRect);
            return finalSize;
        }

        #endregion
        #region - 프린트 영역에 대한 설명

        /// <summary>
        /// The text format depends on whether the device can move its head along Y. The XY format
        /// also receives the head width. Without a document, device or canvas, the label is cleared
        /// to an empty string.
        /// </summary>
        private void UpdateMaxSizeDescription() {
            PrintDocument? document = base.DataContext as PrintDocument;

            DeviceDescriptor? deviceDescriptor = document?.DeviceDescriptor;
            IPrintCanvas? canvas = document?.Canvas;

            List<string> descriptions = new();

            if (deviceDescriptor != null && canvas != null) {
                if (deviceDescriptor.AdditionalInfos.GetValueOrDefault<ImageSplitDeviceInfo>().canMoveHeadYPosition) {
                    descriptions.Add(string.Format(PreviewContainerViewLocalize.AreaDescriptionFormat_XYDevice, canvas.Size_mm.Width, canvas.Size_mm.Height, deviceDescriptor.HeadWidth_mm));
                }
                else {
                    descriptions.Add(string.Format(PreviewContainerViewLocalize.AreaDescriptionFormat_XDevice, canvas.Size_mm.Width, canvas.Size_mm.Height));
                }
            }
            string description = string.Join("\n", descriptions);
            SizeLabel.Text = description;
        }

        #endregion
        #region - Drop files

        /// <summary>
        /// File lists, TIFF and bitmap data are accepted in that order of preference. Any accepted
        /// drag is shown as a copy; other data is left unhandled.
        /// </summary>
        protected override void OnPreviewDragOver(DragEventArgs e) {
            base.OnPreviewDragOver(e);
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Handled = true;
            }
            else if (e.Data.GetDataPresent(DataFormats.Tiff)) {
                e.Handled = true;
                Console.WriteLine("TIFFF");
            }
            else if (e.Data.GetDataPresent(DataFormats.Bitmap)) {
                e.Handled = true;
            }
            if (e.Handled) {
                e.Effects = DragDropEffects.Copy;
            }
        }
        /// <summary>
        /// Does nothing when there is no PrintDocument. For file drops, each path is checked by its
        /// lowercase extension with the dot removed. Image extensions are loaded into the document,
        /// document extensions are opened through the MainWindow, and paths without an extension
        /// are skipped. A failing image load shows a message box and the loop continues with the
        /// next file.
        /// </summary>
        private async Task AsyncOnDrop(DragEventArgs e) {
            PrintDocument? document = (PrintDocument?)base.DataContext;
            if (document != null) {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                    string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (droppedFiles.Length > 0) {
                        foreach (string file in droppedFiles) {
                            if (System.IO.Path.HasExtension(file) == true) {
                                string[] allowedFileExtensions = OriginalImage.AllowedFileExtensions;
                                string fileExtension = System.IO.Path.GetExtension(file).ToLower();
                                /// file extension has "." at first -> fix to remove.
                                if (fileExtension.StartsWith(".")) { fileExtension = fileExtension.Substring(1); }
                                if (allowedFileExtensions.Contains(fileExtension)) {
                                    try {
                                        await document.LoadImageFromFile(file, FileAccess.Read);
                                    }
                                    catch (Exception ex) {
                                        MessageBox.Show($"An unhandled exception occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }
                                else if (DocumentClassProperties<PrintDocument>.FileTypeInfos.Any(fileTypeInfo => fileTypeInfo.Extension == fileExtension)) {
                                    if (Window.GetWindow(this) is MainWindow mainWindow) {
                                        mainWindow.OpenFiles(new string[] { file });
                                    }
                                }
                            }
                        }
                    }
                }
                else if (e.Data.GetDataPresent(DataFormats.Tiff)) {
                    System.Console.WriteLine("OnDrop() - b");
                    try {
                        // Other programs hand TIFF data over as a stream.
                        BitmapSource bitmapSource = BitmapFrame.Create((Stream)e.Data.GetData(DataFormats.Tiff), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        await document.LoadImageFromBitmapSource(bitmapSource);
                    }
                    catch (Exception ex) {
                        MessageBox.Show($"An unhandled exception occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (e.Data.GetDataPresent(DataFormats.Bitmap)) {
                    System.Console.WriteLine("OnDrop() - c");
                    try {
                        BitmapSource? bitmapSource = (BitmapSource?)e.Data.GetData(DataFormats.Bitmap);
                        await document.LoadImageFromBitmapSource(bitmapSource);
                    }
                    catch (Exception ex) {
                        System.Console.WriteLine("exception!!!");
                        MessageBox.Show($"An unhandled exception occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    System.Console.WriteLine("OnDrop() - c.");
                }
            }
        }
        /// <summary>
        /// The event is marked handled and the load is started without awaiting it, so this handler
        /// returns immediately while the loading continues asynchronously.
        /// </summary>
        protected override void OnDrop(DragEventArgs e) {
            base.OnDrop(e);
            e.Handled = true;
            AsyncOnDrop(e).ContinueWith(_ => { });
        }

        #endregion
        #region - 시퀀스 화면 표시

        /// <summary>
        /// The base result is discarded; any point tested here reports PreviewGridView as the hit
        /// visual.
        /// </summary>
        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) {
            base.HitTestCore(hitTestParameters);
            return new PointHitTestResult(PreviewGridView, hitTestParameters.HitPoint);
        }
        protected override GeometryHitTestResult HitTestCore(GeometryHitTestParameters hitTestParameters) {
            var result = base.HitTestCore(hitTestParameters);
            Console.WriteLine("HitTest: {0}", result);
            return result;
        }
        /// <summary>
        /// Turning sequences on deselects the image and starts a split without cancelling one
        /// already running. Turning them off clears the rects, cancels the run, and clears the
        /// identifier so that the pending run's completion is ignored.
        /// </summary>
        private void ShowSequencesDidChange() {
            if (this.ShowsSequences) {
                PreviewGridView.DeselectImage();
                this.SetNeedsUpdateSequences(discardsCurrentOperation: false);
            }
            else {
                PreviewGridView.SplittedImageSourceRects_mm = new Rect[0];
                this.CurrentSequenceSplittingProgress?.Cancel();
                this.CurrentSequenceSplittingProgress = null;
                this.CurrentSequenceSplittingIdentifier = null;
                this.ShouldSplitSequenceAgain = false;
            }
        }
        private Progress? _currentSequenceSplittingProgress = null;
        public Progress? CurrentSequenceSplittingProgress {
            get { return _currentSequenceSplittingProgress; }
            // Only a real change invalidates arrange, which is what shows or hides
            // ProcessingSequencesBar.
            private set {
                if (_currentSequenceSplittingProgress != value) {
                    _currentSequenceSplittingProgress = value;
                    this.InvalidateArrange();
                }
            }
        }
        public bool ShowsSequences {
            get {
                return (bool)GetValue(ShowsSequencesProperty);
            }
            set {
                SetValue(ShowsSequencesProperty, value);
            }
        }
        /// <summary>
        /// The current rects are cleared at once so that stale areas are never shown. If a split is
        /// already running, only the first discarding request cancels it and flags a rerun; later
        /// requests before it ends add nothing, so several changes lead to one rerun.
        /// </summary>
        private void SetNeedsUpdateSequences(bool discardsCurrentOperation = true) {
            if (this.ShowsSequences) {
                PreviewGridView.SplittedImageSourceRects_mm = new Rect[0];
                if (this.CurrentSequenceSplittingProgress == null) {
                    _startNewAsync().ContinueWith(_ => { });
                }
                else {
                    if (this.ShouldSplitSequenceAgain == false && discardsCurrentOperation == true) {
                        this.CurrentSequenceSplittingProgress?.Cancel();
                        this.ShouldSplitSequenceAgain = true;
                    }
                }
            }
        }
        /// <summary>
        /// Identifies the run whose result may be applied. Any completion carrying a different GUID
        /// is ignored.
        /// </summary>
        private Guid? CurrentSequenceSplittingIdentifier = null;
        /// <summary>
        /// Set when a running split was cancelled because its inputs changed. When that run
        /// completes, a fresh split is started.
        /// </summary>
        private bool ShouldSplitSequenceAgain = false;
        /// <summary>
        /// Each run gets a new GUID and progress object, and the progress object is passed to the
        /// document so it can be cancelled. With no PrintDocument as DataContext, the awaited task
        /// is null and the resulting exception falls into the silent catch. Cancellation is also
        /// silent, while other errors are presented through the document. Either way, completion is
        /// reported with rects still null.
        /// </summary>
        private async Task _startNewAsync(bool isAgain = false) {
            Guid sequenceSplittingIdentifier = Guid.NewGuid();
            this.CurrentSequenceSplittingIdentifier = sequenceSplittingIdentifier;
            Progress progress = new Essential.Progress();
            this.CurrentSequenceSplittingProgress = progress;
            Rect[]? rects_mm = null;
            try {
                rects_mm = await ((PrintDocument?)base.DataContext)?.GetSplittedSequenceAreas_mm(isAgain, progress);
            }
            catch (Exception error) when (error is not OperationCanceledException && base.DataContext is PrintDocument document) {
                await document.PresentError(error);
            }
            catch (Exception) {
            }
            this.SequenceSplittingOperationDidEnd(rects_mm, sequenceSplittingIdentifier);
        }
        private void SequenceSplittingOperationDidEnd(Rect[]? rects_mm, Guid sequenceSplittingIdentifier) {
            // A run that was superseded or switched off no longer matches and changes nothing,
            // including the progress object.
            if (this.CurrentSequenceSplittingIdentifier == sequenceSplittingIdentifier) {
                // A null result, from cancellation or failure, leaves the grid with the empty
                // rects set when the update was requested.
                if (rects_mm != null) {
                    PreviewGridView.SplittedImageSourceRects_mm = rects_mm;
                }
                this.CurrentSequenceSplittingIdentifier = null;
                if (this.ShouldSplitSequenceAgain == true) {
                    this.ShouldSplitSequenceAgain = false;
                    // The progress object is not cleared before the rerun, and the new run
                    // replaces it directly, so the bar stays visible across the restart. It is set
                    // to null only when no rerun is pending.
                    _startNewAsync(isAgain: true).ContinueWith(_ => { });
                }
                else {
                    this.CurrentSequenceSplittingProgress = null;
                }
            }
        }

        #endregion
    }
}
