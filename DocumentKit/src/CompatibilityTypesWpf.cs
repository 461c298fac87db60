/*
 * Extension methods that copy geometry and color values between WPF structs and the Essential
 * compatibility types, field by field. Size and Rect convert both ways, Point converts only to
 * WPF, and Color converts only from WPF. No scaling or rounding happens; each component is copied
 * as is.
 */
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;
using Essential;
using CompatibilityTypes = Essential.CompatibilityTypes;

namespace DocumentKit;

public static class CompatibilityTypesWpf
{
	public static CompatibilityTypes.Size ToCompatibilitySize(this Size wpfSize) => new(wpfSize.Width, wpfSize.Height);
	public static CompatibilityTypes.Rect ToCompatibilityRect(this Rect wpfRect) => new(wpfRect.X, wpfRect.Y, wpfRect.Width, wpfRect.Height);
	public static CompatibilityTypes.Color ToCompatibilityColor(this Color wpfColor) => new() { A = wpfColor.A, R = wpfColor.R, G = wpfColor.G, B = wpfColor.B };
	public static Rect ToWpfRect(this CompatibilityTypes.Rect compatibilityRect) => new(compatibilityRect.X, compatibilityRect.Y, compatibilityRect.Width, compatibilityRect.Height);
	public static Size ToWpfSize(this CompatibilityTypes.Size compatibilitySize) => new(compatibilitySize.Width, compatibilitySize.Height);
	public static Point ToWpfPoint(this CompatibilityTypes.Point compatibilityPoint) => new(compatibilityPoint.X, compatibilityPoint.Y);
}
