/*
 * Draws a selection frame over an image box with eight square resize handles, and passes mouse
 * drags and touch gestures to listeners as events. Drags on any Thumb raise StartResize, Resize
 * and EndResize, and TrackingThumb holds the dragged Thumb between start and end. This includes
 * the frame-wide ImageThumb. A touch gesture raises the ImageManipulation events and hides every
 * handle while IsManipulationActive is true. Which handles show depends on ImageOffsetBase, and is
 * recomputed when that property changes and when a gesture starts or ends.
 */
using DocumentKit;
using Print;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BriroTro.PreviewView {
	public partial class PreviewGridViewImageSelectionView : UserControl {
		/// <summary>
		/// All nine Thumbs share the drag handlers, so the Thumb argument is how listeners tell the
		/// frame from a particular handle.
		/// </summary>
		public delegate void SelectionBoxDidMouseDown(PreviewGridViewImageSelectionView selectionBox, Thumb thumb, DragStartedEventArgs e);
		public event SelectionBoxDidMouseDown StartResize;
		public delegate void SelectionBoxDidMouseDragged(PreviewGridViewImageSelectionView selectionBox, DragDeltaEventArgs e);
		public event SelectionBoxDidMouseDragged Resize;
		public delegate void SelectionBoxDidMouseUp(PreviewGridViewImageSelectionView selectionBox, DragCompletedEventArgs e);
		public event SelectionBoxDidMouseUp EndResize;
		/// <summary>
		/// Anchor point of the image. Its change callback recomputes the visible handles, and WPF
		/// only calls it when the stored value actually changes.
		/// </summary>
		public static readonly DependencyProperty ImageOffsetBaseProperty = DependencyProperty.Register("ImageOffsetBase", typeof(OffsetBase), typeof(PreviewGridViewImageSelectionView), new PropertyMetadata(OffsetBase.Center, ImageOffsetBasePropertyChanged));
		public OffsetBase ImageOffsetBase
		{
			get { return (OffsetBase)this.GetValue(ImageOffsetBaseProperty); }
			set { this.SetValue(ImageOffsetBaseProperty, value); }
		}

		/// <summary>
		/// Fill of the handles and border colour of the frame. The Thumb templates in the XAML
		/// reach it through an ancestor RelativeSource binding.
		/// </summary>
		public static readonly DependencyProperty KnobFillBrushProperty = DependencyProperty.Register("KnobFillBrush", typeof(Brush), typeof(PreviewGridViewImageSelectionView), new PropertyMetadata(Brushes.Black));
		public Brush KnobFillBrush
		{
			get { return (Brush)this.GetValue(KnobFillBrushProperty); }
			set { this.SetValue(KnobFillBrushProperty, value); }
		}

		/// <summary>
		/// Set to true on drag start, touch start and context menu; nothing in this class sets it
		/// back to false.
		/// </summary>
		public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(PreviewGridViewImageSelectionView), new PropertyMetadata(false));
		public bool IsSelected
		{
			get { return (bool)this.GetValue(IsSelectedProperty); }
			set { this.SetValue(IsSelectedProperty, value); }
		}

		/// <summary>
		/// Has no change callback, so each place that sets it calls UpdateThumbsVisibility itself.
		/// </summary>
		public static readonly DependencyProperty IsManipulationActiveProperty = DependencyProperty.Register("IsManipulationActive", typeof(bool), typeof(PreviewGridViewImageSelectionView), new PropertyMetadata(false));
		public bool IsManipulationActive
		{
			get { return (bool)this.GetValue(IsManipulationActiveProperty); }
			set { this.SetValue(IsManipulationActiveProperty, value); }
		}

		public PreviewGridViewImageSelectionView() {
			this.InitializeComponent();
		}

		/// <summary>
		/// Collects the handles allowed for the current anchor, then shows those and hides the
		/// rest. Hidden keeps each handle's layout slot. The listed handles sit on the sides away
		/// from the anchor: a Left/Top anchor gets Right, BottomRight and BottomMiddle, and
		/// Center/Center gets all eight. While IsManipulationActive is true the list stays empty,
		/// so all eight are hidden. ImageThumb is not in the array, so the frame itself always
		/// stays visible.
		/// </summary>
		private void UpdateThumbsVisibility() {
			var activeThumbsVisualElements = new List<Thumb>();
			var allThumbsVisualElements = new Thumb[] { this.TopLeftThumb, this.TopMiddleThumb, this.TopRightThumb, this.LeftThumb, this.RightThumb, this.BottomLeftThumb, this.BottomMiddleThumb, this.BottomRightThumb };
			if (!this.IsManipulationActive) {
				switch (this.ImageOffsetBase.HorizontalPosition) {
					case OffsetBaseHorizontalPosition.Left:
						switch (this.ImageOffsetBase.VerticalPosition) {
							case OffsetBaseVerticalPosition.Top:
								activeThumbsVisualElements.Add(this.RightThumb);
								activeThumbsVisualElements.Add(this.BottomRightThumb);
								activeThumbsVisualElements.Add(this.BottomMiddleThumb);
								break;
							case OffsetBaseVerticalPosition.Middle:
								activeThumbsVisualElements.Add(this.TopMiddleThumb);
								activeThumbsVisualElements.Add(this.TopRightThumb);
								activeThumbsVisualElements.Add(this.RightThumb);
								activeThumbsVisualElements.Add(this.BottomRightThumb);
								activeThumbsVisualElements.Add(this.BottomMiddleThumb);
								break;
							case OffsetBaseVerticalPosition.Bottom:
								activeThumbsVisualElements.Add(this.RightThumb);
								activeThumbsVisualElements.Add(this.TopRightThumb);
								activeThumbsVisualElements.Add(this.TopMiddleThumb);
								break;
						}
						break;
					case OffsetBaseHorizontalPosition.Right:
						switch (this.ImageOffsetBase.VerticalPosition) {
							case OffsetBaseVerticalPosition.Top:
								activeThumbsVisualElements.Add(this.LeftThumb);
								activeThumbsVisualElements.Add(this.BottomLeftThumb);
								activeThumbsVisualElements.Add(this.BottomMiddleThumb);
								break;
							case OffsetBaseVerticalPosition.Middle:
								activeThumbsVisualElements.Add(this.TopMiddleThumb);
								activeThumbsVisualElements.Add(this.TopLeftThumb);
								activeThumbsVisualElements.Add(this.LeftThumb);
								activeThumbsVisualElements.Add(this.BottomLeftThumb);
								activeThumbsVisualElements.Add(this.BottomMiddleThumb);
								break;
							case OffsetBaseVerticalPosition.Bottom:
								activeThumbsVisualElements.Add(this.LeftThumb);
								activeThumbsVisualElements.Add(this.TopLeftThumb);
								activeThumbsVisualElements.Add(this.TopMiddleThumb);
								break;
						}
						break;
					case OffsetBaseHorizontalPosition.Middle:
						switch (this.ImageOffsetBase.VerticalPosition) {
							case OffsetBaseVerticalPosition.Top:
								activeThumbsVisualElements.Add(this.LeftThumb);
								activeThumbsVisualElements.Add(this.RightThumb);
								activeThumbsVisualElements.Add(this.BottomLeftThumb);
								activeThumbsVisualElements.Add(this.BottomMiddleThumb);
								activeThumbsVisualElements.Add(this.BottomRightThumb);
								break;
							case OffsetBaseVerticalPosition.Middle:
								// Centred on both axes means every edge may move, so all eight
								// handles are listed.
								foreach (Thumb thumb in allThumbsVisualElements) activeThumbsVisualElements.Add(thumb);
								break;
							case OffsetBaseVerticalPosition.Bottom:
								activeThumbsVisualElements.Add(this.LeftThumb);
								activeThumbsVisualElements.Add(this.RightThumb);
								activeThumbsVisualElements.Add(this.TopLeftThumb);
								activeThumbsVisualElements.Add(this.TopMiddleThumb);
								activeThumbsVisualElements.Add(this.TopRightThumb);
								break;
						}
						break;
				}
			}
			foreach (Thumb thumb in allThumbsVisualElements) thumb.Visibility = activeThumbsVisualElements.Contains(thumb) ? Visibility.Visible : Visibility.Hidden;
		}

		static private void ImageOffsetBasePropertyChanged(DependencyObject _this, DependencyPropertyChangedEventArgs e) {
			(_this as PreviewGridViewImageSelectionView).UpdateThumbsVisibility();
		}

		/// <summary>
		/// Set after the StartResize listeners return and cleared after the EndResize listeners
		/// return. Those listeners therefore see the previous value, not the thumb of the current
		/// drag.
		/// </summary>
		public Thumb TrackingThumb
		{
			get { return (Thumb)this.GetValue(TrackingThumbProperty); }
			set { this.SetValue(TrackingThumbProperty, value); }
		}

		public static DependencyProperty TrackingThumbProperty = DependencyProperty.Register(nameof(TrackingThumb), typeof(Thumb), typeof(PreviewGridViewImageSelectionView));

		/// <summary>
		/// Selects and focuses the box before notifying listeners, so the selection is already set
		/// when a resize begins.
		/// </summary>
		private void Thumb_DragStarted(object sender, DragStartedEventArgs e) {
			Thumb thumb = (Thumb)sender;
			this.IsSelected = true;
			this.Focus();
			this.StartResize?.Invoke(this, thumb, e);
			this.TrackingThumb = thumb;
		}

		private void Thumb_DragDelta(object sender, DragDeltaEventArgs e) {
			this.Resize?.Invoke(this, e);
		}

		private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e) {
			this.EndResize?.Invoke(this, e);
			this.TrackingThumb = null;
		}

		public delegate void SelectionBoxDidStartManipulation(PreviewGridViewImageSelectionView selectionBox, ManipulationStartedEventArgs e);
		public event SelectionBoxDidStartManipulation ImageManipulationStarted;
		public delegate void SelectionBoxDidChangeManipulation(PreviewGridViewImageSelectionView selectionBox, ManipulationDeltaEventArgs e);
		public event SelectionBoxDidChangeManipulation ImageManipulationChanged;
		public delegate void SelectionBoxDidEndManipulation(PreviewGridViewImageSelectionView selectionBox, ManipulationCompletedEventArgs e);
		public event SelectionBoxDidEndManipulation ImageManipulationEnded;

		/// <summary>
		/// Selects and focuses the box before its context menu appears, the same as a drag or touch
		/// start does.
		/// </summary>
		private void UserControl_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
			if (sender == this) {
				this.IsSelected = true;
				this.Focus();
			}
		}

		/// <summary>
		/// Marking the event handled keeps ancestors from starting their own gesture. Making the
		/// enclosing PreviewContainerView the container reports positions and deltas in its
		/// coordinates rather than in this box's, which itself moves as the image is dragged.
		/// </summary>
		private void UserControl_ManipulationStarting(object sender, ManipulationStartingEventArgs e) {
			e.Handled = true;
			e.ManipulationContainer = this.FindAncestorOfType<PreviewContainerView>();
		}

		/// <summary>
		/// Hides all handles for the length of the gesture before listeners are told it has
		/// started.
		/// </summary>
		private void UserControl_ManipulationStarted(object sender, ManipulationStartedEventArgs e) {
			this.IsSelected = true;
			this.Focus();
			this.IsManipulationActive = true;
			this.UpdateThumbsVisibility();
			e.Handled = true;
			this.ImageManipulationStarted?.Invoke(this, e);
		}

		/// <summary>
		/// Handled stops each delta from bubbling on to ancestors that also accept manipulation.
		/// </summary>
		private void UserControl_ManipulationDelta(object sender, ManipulationDeltaEventArgs e) {
			e.Handled = true;
			this.ImageManipulationChanged?.Invoke(this, e);
		}

		/// <summary>
		/// Brings back the anchor-dependent handles before raising ImageManipulationEnded.
		/// </summary>
		private void UserControl_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e) {
			this.IsManipulationActive = false;
			this.UpdateThumbsVisibility();
			e.Handled = true;
			this.ImageManipulationEnded?.Invoke(this, e);
		}
	}
}
