/*
 * Maps an Alert.Type to one of the system icons as a WPF BitmapSource for bindings. The icons are
 * converted once into static fields when the class is first used, and Convert only picks one of
 * them. Converting back is not supported.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Essential;

namespace DocumentKit;

public class AlertTypeToIconBitmapSourceConverter : TypedValueConverter<Alert.Type, BitmapSource?, object>
{
	public static BitmapSource AppIcon = IconToBitmapSource(SystemIcons.Application);
	public static BitmapSource ErrorIcon = IconToBitmapSource(SystemIcons.Error);
	public static BitmapSource Information = IconToBitmapSource(SystemIcons.Information);
	public static BitmapSource WarningIcon = IconToBitmapSource(SystemIcons.Warning);

	public static BitmapSource IconToBitmapSource(Icon icon) => Imaging.CreateBitmapSourceFromHIcon(
			icon.Handle,
			System.Windows.Int32Rect.Empty,
			BitmapSizeOptions.FromEmptyOptions()
	);

	/// <summary>
	/// Plain yields null, so no icon shows. Any value other than Plain, Information or Warning
	/// falls through to the error icon.
	/// </summary>
	public override BitmapSource? Convert(Alert.Type value, object parameter, System.Globalization.CultureInfo culture) => value switch
	{
		Alert.Type.Plain => null,
		Alert.Type.Information => Information,
		Alert.Type.Warning => WarningIcon,
		_ => ErrorIcon
	};

	public override Alert.Type ConvertBack(BitmapSource? value, object parameter, System.Globalization.CultureInfo culture) => throw new NotImplementedException();
}
