/*
 * Defines a routed "go to link" command and a reverse lookup that returns the key of a dictionary
 * entry holding a given resource.
 */
using System.Windows;
using System.Windows.Input;

namespace DocumentKit.Help;

public static class HelpDocumentCommands
{
    public static RoutedUICommand GoToLink = new("Go To Link", "GoToLink", typeof(HelpDocumentCommands));
}

public static class ResourceHelper
{
    public static string GetResourceName(ResourceDictionary dictionary, object resource)
    {
        // Scans the keys in order and returns the first one whose value is the same object
        // reference. It returns null when nothing matches.
        foreach (var key in dictionary.Keys)
            if (dictionary[key] == resource) return key?.ToString();

        // not found
        return null;
    }

    public static string GetResourceName(this FrameworkElement element, object resource)
    {
        return GetResourceName(element.Resources, resource);
    }

    public static string GetResourceName(this FrameworkContentElement element, object resource)
    {
        return GetResourceName(element.Resources, resource);
    }

}
