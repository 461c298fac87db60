using System.Windows;
using Essential;

namespace DocumentKit;

public class WpfAlert : Alert
{
	private DataTemplate? _accessoryViewTemplate;

	public WpfAlert(string message, string additionalMessage, string title = "", string subtitle = "", object? dataContext = null)
			: base(message, additionalMessage, title, subtitle, dataContext) {
	}

	/// <summary>Since WPF has no native alert accessory view support, this can be a DataTemplate for the DataContext: the Alert</summary>
	public DataTemplate? AccessoryViewTemplate {
		get => _accessoryViewTemplate;
		set {
			_accessoryViewTemplate = value;
			CurrentPropertyDidChange(nameof(AccessoryViewTemplate));
		}
	}
}
