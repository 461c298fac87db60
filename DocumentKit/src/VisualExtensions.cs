/*
 * Small helpers on WPF objects: freezing a freezable in an expression, and finding the nearest
 * visual ancestor of a type.
 */
using System.Windows;
using System.Windows.Media;

namespace DocumentKit;

public static class VisualExtensions
{
	/// <summary>Freezes and returns the same object, so that it can be used on other threads.</summary>
	public static T Freezing<T>( this T freezable ) where T : Freezable {
		freezable.Freeze();
		return freezable;
	}

	public static T? FindAncestorOfType<T>( this DependencyObject element ) where T : DependencyObject {
		for (var parent = VisualTreeHelper.GetParent( element ); parent != null; parent = VisualTreeHelper.GetParent( parent )) {
			if (parent is T ancestor) {
				return ancestor;
			}
		}
		return null;
	}
}
