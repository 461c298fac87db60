/*
 * Finds the culture-specific variant of a resource and opens it as a stream. The resource is
 * either an embedded manifest resource or a file beside the assembly. Both branches of
 * LocalizedResourceName collect the culture suffixes of names shaped like base_culture.ext and
 * pass them to _getBestCultureName, which ranks them against the current thread's UI culture.
 * GetLocalizedResourceStream builds on that name and returns null whenever no name was found.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace DocumentKit
{
    
    static class LocalizedResources
    {
        /// <summary>
        /// Picks the exact UI culture name if it is offered, else the first offer that shares its
        /// language code, else the first name starting with en, else the first name of all; the
        /// order of the input decides ties.
        /// </summary>
        private static string _getBestCultureName(System.Collections.Generic.IEnumerable<string> supportedCultureNames)
        {
            string bestSupportedCultureName = Thread.CurrentThread.CurrentUICulture.Name;
            if (supportedCultureNames.Contains(bestSupportedCultureName))
            {
                return bestSupportedCultureName;
            }

            // Only a name with a region part reaches the language step; e.g. UI culture fr-CA with
            // offers de and fr-FR yields fr-FR, while a neutral fr skips straight to the English
            // fallback.
            if (bestSupportedCultureName.IndexOf('-') > 0)
            {
                string bestLanguageCode = bestSupportedCultureName.Split('-').First();
                foreach (string cultureName in supportedCultureNames)
                {
                    if ((cultureName.Contains("-") ? cultureName.Split('-').First() : cultureName) == bestLanguageCode)
                    {
                        return cultureName;
                    }
                }
            }
            System.Collections.Generic.IEnumerable<string> englishCultureNames = supportedCultureNames.Where((string cultureName) => { return cultureName.StartsWith("en"); });
            if (englishCultureNames.Count() > 0)
            {
                return englishCultureNames.First();
            }
            return supportedCultureNames.First();
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it; a file is opened read-only, and
        /// opening fails if the file has disappeared since its name was found.
        /// </summary>
        public static Stream GetLocalizedResourceStream(this Assembly assembly, bool embeded, string resourceName)
        {
            string localizedResourceName = LocalizedResourceName(assembly, embeded, resourceName);
            if (localizedResourceName == null)
            {
                return null;
            }
            if (embeded)
            {
                return assembly.GetManifestResourceStream(localizedResourceName);
            }
            return new FileStream(localizedResourceName, FileMode.Open, FileAccess.Read);
        }
        public static string LocalizedResourceName(this Assembly assembly, bool embeded, string resourceName)
        {
            string extension = Path.GetExtension(resourceName);
            string nameWithoutExtension = Path.GetFileNameWithoutExtension(resourceName);
            if (embeded)
            {
                // Embedded names carry their namespace, so DocumentKit.Help.txt matches
                // DocumentKit.Help_de-DE.txt, and stripping the prefix and the extension leaves
                // de-DE.
                System.Collections.Generic.IEnumerable<string> cultureNames = assembly.GetManifestResourceNames()
                    .Where((string name) => { return name.StartsWith(nameWithoutExtension + "_"); })
                    .Select((string someLocalizedResourceName) => 
                    { return Path.GetFileNameWithoutExtension(someLocalizedResourceName.Remove(0, nameWithoutExtension.Length + 1)); });
                if (cultureNames.Count() == 0)
                {
                    return null;
                }
                string cultureName = _getBestCultureName(cultureNames);
                return nameWithoutExtension + "_" + cultureName + extension;
            }
            else
            {
                string localNameWithoutExtension = "";
                // Files beside the assembly have no namespace, so only the text after the last dot
                // is kept; e.g. DocumentKit.Help becomes Help.
                int lastIndexOfDot = nameWithoutExtension.LastIndexOf('.');
                if (lastIndexOfDot == -1)
                {
                    localNameWithoutExtension = nameWithoutExtension;
                }
                else
                {
                    localNameWithoutExtension = nameWithoutExtension.Substring(lastIndexOfDot + 1, nameWithoutExtension.Length - lastIndexOfDot - 1);
                }
                if (localNameWithoutExtension.Length > 0)
                {
                    string directoryPath = Path.GetDirectoryName(assembly.Location);
                    System.Collections.Generic.IEnumerable<string> names = Directory.GetFiles(directoryPath).Select((string path) => { return Path.GetFileName(path); });
                    System.Collections.Generic.IEnumerable<string> filteredNames = names.Where(
                        (string name) => { return name.StartsWith(localNameWithoutExtension + "_") && name.EndsWith(extension); });
                    if (filteredNames.Count() > 0)
                    {
                        string cultureName = _getBestCultureName(filteredNames.Select((string someLocalizedResourceName) => { return Path.GetFileNameWithoutExtension(someLocalizedResourceName.Remove(0, localNameWithoutExtension.Length + 1)); }));
                        string localizedName = localNameWithoutExtension + "_" + cultureName + extension;
                        return Path.Combine(directoryPath, localizedName);
                    }
                    else
                    {
                        // With no culture variant present, the unsuffixed file such as Help.txt is
                        // the fallback; if it is absent too, the method returns null.
                        string localizedName = localNameWithoutExtension + extension;
                        if (names.Contains(localizedName))
                        {
                            return Path.Combine(directoryPath, localizedName);
                        }
                    }
                }
            }
            return null;
        }
    }
}
