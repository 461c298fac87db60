using System.Linq;
using System.Reflection;

namespace Essential;

public static class AssemblyNameExtension
{
    /// <summary>
    /// Major and minor version, followed by the build number when it or the revision is greater than zero, then by the revision when it is.
    /// </summary>
    public static string GetCleanedVersionText(this AssemblyName assemblyName)
    {
        var version = assemblyName.Version;
        var components = new List<int> { version.Major, version.Minor };
        if (version.Build > 0 || version.Revision > 0)
        {
            components.Add(version.Build);
        }
        if (version.Revision > 0)
        {
            components.Add(version.Revision);
        }
        return string.Join(".", components.Select(number => number.ToString()));
    }
}
