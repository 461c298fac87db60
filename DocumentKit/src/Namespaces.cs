/*
 * Namespaces that other parts import although they use nothing from them
 * (Print UI/MaintenanceBox/*Localize.cs, UI/ModelBox/ModelBoxLocalize.cs; BriroTro Inspector/Image.xaml.cs).
 * A namespace exists only through a type in it, so each holds an empty marker.
 */
namespace DocumentKit.UIComponents
{
	public static class UIComponentsNamespace { }
}

namespace DocumentKit.UI.WPF.Localization
{
	public static class LocalizationNamespace { }
}
