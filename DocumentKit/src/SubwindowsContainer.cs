/*
 * Overlay that shows its window's frontmost dialog, progress and alert (AdvancedWindow finds
 * them), each over a dimmed background that keeps clicks from the content below; an alert lies
 * over a progress, which lies over a dialog. Its buttons close the dialog, cancel the progress and
 * dismiss the alert through the alert's parent with the chosen button.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Essential;

namespace DocumentKit;

public static class SubwindowsContainerLocalize {
	public static string Button_Cancel => Alert.Button.CancelButton.Header;
}

public class NullToCollapsedConverter : TypedValueConverter<object?, Visibility, object>
{
	public override Visibility Convert( object? value, object parameter, CultureInfo culture ) => value == null ? Visibility.Collapsed : Visibility.Visible;

	public override object? ConvertBack( Visibility value, object parameter, CultureInfo culture ) => throw new NotImplementedException();
}

public partial class SubwindowsContainer : UserControl
{
	public SubwindowsContainer() {
		InitializeComponent();
	}

	private void DialogCloseButton_Click( object sender, RoutedEventArgs e ) {
		((Dialog)((FrameworkElement)sender).DataContext).Dismiss();
	}

	private void ProgressCancelButton_Click( object sender, RoutedEventArgs e ) {
		((Progress)((FrameworkElement)sender).DataContext).Cancel();
	}

	private void AlertButton_Click( object sender, RoutedEventArgs e ) {
		var button = (Alert.Button)((FrameworkElement)sender).DataContext;
		if (Window.GetWindow( this ) is AdvancedWindow window && window.FrontmostAlert is Alert alert) {
			alert.Parent?.DismissAlert( alert, button );
		}
	}

	/// <summary>A button's HiddenAccessKey presses it without being shown in its header.</summary>
	private void AlertButton_Loaded( object sender, RoutedEventArgs e ) {
		var element = (Button)sender;
		if (element.DataContext is Alert.Button { HiddenAccessKey: { Length: > 0 } accessKey }) {
			AccessKeyManager.Register( accessKey, element );
		}
	}
}
