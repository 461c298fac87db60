/*
 * A user control hosting the document tab list. It collapses itself when set to hide with one
 * document, starts the New command from its new-tab item, fills tooltips on demand, and passes
 * dropped files to the hosting window. Visibility is recomputed both when the list's items change
 * and when HidesWhenOneDocument changes, so either order of setup ends in the same state.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Essential;

namespace DocumentKit;

public static class TabBarLocalize {
	public static string Button_NewDocument = DocumentKitAssets.LocalizableTable["DocumentsTabBar.Button.NewDocument"];
}

public partial class TabBar : UserControl
{
	public static readonly DependencyProperty ItemToolTipTemplateProperty = DependencyProperty.Register(
			nameof(ItemToolTipTemplate),
			typeof(DataTemplate),
			typeof(TabBar)
	);

	public static readonly DependencyProperty HidesWhenOneDocumentProperty = DependencyProperty.Register(
			nameof(HidesWhenOneDocument),
			typeof(bool),
			typeof(TabBar),
			new PropertyMetadata(false)
	);

	public TabBar() {
		InitializeComponent();
		((INotifyCollectionChanged)ListBox.Items).CollectionChanged += ( sender, e ) => UpdateVisibility();
	}

	/// <summary>Collapsed while HidesWhenOneDocument is set and at most one document is open.</summary>
	void UpdateVisibility() {
		// For example, with the flag set, 0 or 1 items collapse the bar and 2 items show it.
		Visibility = HidesWhenOneDocument && ListBox.Items.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
	}

	protected override void OnPropertyChanged( DependencyPropertyChangedEventArgs e ) {
		base.OnPropertyChanged( e );
		if (e.Property == HidesWhenOneDocumentProperty) {
			UpdateVisibility();
		}
	}

	public ListBox ItemsControl => ListBox;

	public DataTemplate ItemToolTipTemplate {
		get => (DataTemplate)GetValue( ItemToolTipTemplateProperty );
		set => SetValue( ItemToolTipTemplateProperty, value );
	}

	public bool HidesWhenOneDocument {
		get => (bool)GetValue( HidesWhenOneDocumentProperty );
		set => SetValue( HidesWhenOneDocumentProperty, value );
	}

	private void NewTabListBoxItem_MouseLeftButtonUp( object sender, MouseButtonEventArgs e ) {
		var item = (ListBoxItem)sender;
		if (ApplicationCommands.New.CanExecute( null, item )) {
			// The item is passed as the command target, so routing starts from the item and
			// reaches whatever command binding sits above it.
			ApplicationCommands.New.Execute( null, item );
		}
	}

	private void Border_ToolTipOpening( object sender, ToolTipEventArgs e ) {
		var border = (Border)sender;
		var tooltip = (ToolTip)border.ToolTip;
		if (tooltip != null) {
			// Load the content lazily
			tooltip.ContentTemplate = ItemToolTipTemplate;
			tooltip.Content = border.DataContext;
		}
	}

	protected override void OnPreviewDragOver( DragEventArgs e ) {
		base.OnPreviewDragOver( e );

		if (!e.Handled && e.Data.GetDataPresent( DataFormats.FileDrop )) {
			e.Handled = true; // Disable ListBox's internal drag-drop ability so it does not capture dropped files
			e.Effects = DragDropEffects.Copy;
		}
	}

	protected override void OnDrop( DragEventArgs e ) {
		base.OnDrop( e );

		if (e.Data.GetDataPresent( DataFormats.FileDrop )) {
			var files = (string[])e.Data.GetData( DataFormats.FileDrop );

			if (files.Length > 0) {
				// check before casting cause could be null
				if (Window.GetWindow( this ) is IDocumentOpenable controller) {
					controller.OpenFiles( files );
				}
			}

			// The drop is marked handled even when the list is empty or no hosting window
			// implements IDocumentOpenable, so file drops stop here.
			e.Handled = true;
		}
	}
}
