/*
 * Colour-coded tile for one zero-based sequence number, which it labels one-based. Changing
 * Sequence refreshes the label text, the colours and the tooltip. Changing SourceRect_mm refreshes
 * only the tooltip, and hovering refreshes the colours through a property observer.
 */
using DocumentKit;
using Print;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriroTro.PreviewView {
	public partial class PreviewGridViewSequenceView : UserControl, INotifyPropertyChanged {
		/// <summary>
		/// SequenceText is a computed property, so this callback raises PropertyChanged for it;
		/// that is what makes the NumberLabel binding in the XAML re-read the text.
		/// </summary>
		public static DependencyProperty SequenceProperty = DependencyProperty.Register(nameof(Sequence), typeof(int), typeof(PreviewGridViewSequenceView), new PropertyMetadata(-1, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => {
			if (sender is PreviewGridViewSequenceView instance) {
				instance.PropertyChanged?.Invoke(sender, new PropertyChangedEventArgs(nameof(SequenceText)));
				instance.UpdateColors();
				instance.UpdateToolTip();
			}
		}));
		public event PropertyChangedEventHandler PropertyChanged;
		public int Sequence { get => (int)GetValue(SequenceProperty); set => SetValue(SequenceProperty, value); }
		/// <summary>
		/// Sequence 0 shows "1", and the default of -1 shows "0".
		/// </summary>
		public string SequenceText { get => (this.Sequence + 1).ToString(); }
		public static DependencyProperty SourceRectProperty = DependencyProperty.Register(nameof(SourceRect_mm), typeof(Rect), typeof(PreviewGridViewSequenceView), new PropertyMetadata(default(Rect), (DependencyObject sender, DependencyPropertyChangedEventArgs e) => {
			(sender as PreviewGridViewSequenceView)?.UpdateToolTip();
		}));
		public Rect SourceRect_mm { get => (Rect)GetValue(SourceRectProperty); set => SetValue(SourceRectProperty, value); }

		/// <summary>
		/// Kept in a field so the hover observer stays referenced by this view for its lifetime.
		/// </summary>
		private IPropertyObserver<object> IsMouseOverObserver;

		public PreviewGridViewSequenceView() {
			this.InitializeComponent();
			this.IsMouseOverObserver = new PropertyObserver<PreviewGridViewSequenceView>(this, UIElement.IsMouseOverProperty, (PreviewGridViewSequenceView sender, DependencyPropertyChangedEventArgs args) => sender.UpdateColors());
		}

		private void UpdateColors() {
			// Multiplying by 0.42 spreads neighbouring numbers far apart on the colour wheel: 0
			// gives 0, 1 gives 0.42, 2 gives 0.84 and 3 gives 0.26. For -1 the C# remainder stays
			// negative at -0.42, and FromAhsb wraps that to 0.58.
			var backgroundHue = this.Sequence * .42 % 1;
			// All three brushes share the hue and differ in saturation and alpha. The fill is
			// translucent, at alpha 0.36 under the mouse and 0.3 otherwise.
			this.BackgroundRectangle.Fill = new SolidColorBrush(ColorExtension.FromAhsb(this.IsMouseOver ? .36 : .3, backgroundHue, 1, .5));
			this.BackgroundRectangle.Stroke = new SolidColorBrush(ColorExtension.FromAhsb(1, backgroundHue, .9, .5));
			this.NumberLabel.Background = new SolidColorBrush(ColorExtension.FromAhsb(1, backgroundHue, .5, .5));
		}

		/// <summary>
		/// Size is a struct, so rounding this copy leaves SourceRect_mm untouched. Each side is
		/// rounded to one decimal, so 12.34 becomes 12.3. The format string receives the label
		/// text, the width and the height as arguments 0, 1 and 2.
		/// </summary>
		private void UpdateToolTip() {
			Size rectSize = this.SourceRect_mm.Size;
			rectSize.Width = Math.Round(rectSize.Width * 10) / 10;
			rectSize.Height = Math.Round(rectSize.Height * 10) / 10;
			this.ToolTip = String.Format(LocalizableTable.Interface["Preview.SequenceToolTipFormat"], this.SequenceText, rectSize.Width, rectSize.Height);
		}
	}
}
