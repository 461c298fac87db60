/*
 * Formats an assembly's version as dotted text that always keeps major and minor and drops
 * trailing build and revision parts that are zero or unset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DocumentKit
{
    public static class AssemblyNameExtension
    {
        public static string GetCleanedVersionText(this AssemblyName assemblyName)
        {
            System.Version assemblyVersion = assemblyName.Version;
            List<int> versionNumberList = new List<int>() { assemblyVersion.Major, assemblyVersion.Minor };
            // Unset parts report -1, so they are dropped as well.
            if (assemblyVersion.Build > 0 || assemblyVersion.Revision > 0)
            {
                versionNumberList.Add(assemblyVersion.Build);
            }
            if (assemblyVersion.Revision > 0)
            {
                versionNumberList.Add(assemblyVersion.Revision);
            }
            return string.Join(".", versionNumberList.Select((int number) => { return number.ToString(); }));
        }
    }
}
