/*
 * Finds the culture-specific variant of a resource, named "<name>_<culture><extension>", either
 * embedded in an assembly or as a file in its folder. LocalizedResourceName collects the culture
 * parts of the matching names, and GetBestCultureName picks one for the current UI culture.
 * GetLocalizedResourceStream then opens the chosen resource. When no variant exists, the name and
 * the stream are null, except that a file lookup falls back to the unsuffixed file.
 */
using System.Reflection;

namespace Essential
{
	public static class LocalizedResources
	{
		/// <summary>
		/// Tries, in order: an exact match on the current UI culture name; a supported name with
		/// the same language part before the hyphen (so "de-AT" picks "de-DE" or "de"); any name
		/// starting with "en"; and finally the first name. The list must not be empty.
		/// </summary>
		static string GetBestCultureName(IEnumerable<string> supportedCultureNames)
		{
			var currentName = Thread.CurrentThread.CurrentUICulture.Name;
			if (supportedCultureNames.Contains(currentName)) 
			{
				return currentName;
			}
			// A current culture without a hyphen, such as "fr", skips the language-part step.
			if (currentName.IndexOf('-') > 0)
			{
				var firstPart = currentName.Split('-').First();
				foreach (string cultureName in supportedCultureNames)
				{
					var supportedFirstPart = cultureName.Contains("-") ? cultureName.Split('-').First() : cultureName;
					if (supportedFirstPart == firstPart)
					{
						return cultureName;
					}
				}
			}

			var englishLocalizations = supportedCultureNames.Where(caltureName => caltureName.StartsWith("en"));
			if (englishLocalizations.Count() > 0) 
			{
				return englishLocalizations.First();
			}
			
			return supportedCultureNames.First();
		}

		public static Stream? GetLocalizedResourceStream(this Assembly assembly, bool embeded, string resourceName)
		{
			string? name = assembly.LocalizedResourceName(embeded, resourceName);
			if (name == null)
			{
				return null;
			}
			if (embeded)
			{
				return assembly.GetManifestResourceStream(name);
			}
			else
			{
				// The caller owns the returned stream and must dispose of it.
				return new FileStream(name, FileMode.Open, FileAccess.Read);
			}
		}
		public static string? LocalizedResourceName(this Assembly assembly, bool embeded, string resourceName)
		{
			var extension = Path.GetExtension(resourceName);
			var nameWithoutExtension = Path.GetFileNameWithoutExtension(resourceName);
			if (embeded)
			{
				// Example: for "Help.html", the manifest name "Help_de-DE.html" yields the culture
				// part "de-DE", and the name is rebuilt as "Help_de-DE.html".
				var localizedNames = assembly
					.GetManifestResourceNames()
					.Where(name => name.StartsWith(nameWithoutExtension + "_"))
					.Select(someLocalizedResourceName => 
					{
						return Path.GetFileNameWithoutExtension(someLocalizedResourceName.Remove(0, nameWithoutExtension.Length + 1));
					});
				if (localizedNames.Count() > 0)
				{
					var cultureName = GetBestCultureName(localizedNames);
					return nameWithoutExtension + "_" + cultureName + extension;
				}
			}
			else
			{
				var localNameWithoutExtension = "";
				// Only the part after the last dot is used, so "Docs.Help.rtf" searches for files
				// named "Help_*.rtf".
				var dotIndex = nameWithoutExtension.LastIndexOf('.');
				if (dotIndex == -1)
				{
					localNameWithoutExtension = nameWithoutExtension;
				}
				else
				{
					localNameWithoutExtension = nameWithoutExtension.Substring(dotIndex + 1, nameWithoutExtension.Length - dotIndex - 1);
				}
				if (localNameWithoutExtension.Length > 0)
				{
					// Files are looked up only in the folder that holds the assembly.
					string bundleFolder = Path.GetDirectoryName(assembly.Location);
					var allFileNames = Directory.GetFiles(bundleFolder).Select(path => Path.GetFileName(path));
					var localizedResourceNames = allFileNames.Where(name => name.StartsWith(localNameWithoutExtension + "_") && name.EndsWith(extension));

					if (localizedResourceNames.Count() > 0)
					{
						var localizedNames = localizedResourceNames.Select(someLocalizedResourceName => {
							return Path.GetFileNameWithoutExtension(someLocalizedResourceName.Remove(0, localNameWithoutExtension.Length + 1));
						});
						var cultureName = GetBestCultureName(localizedNames);
						var localizedResourceName = localNameWithoutExtension + "_" + cultureName + extension;
						return Path.Combine(bundleFolder, localizedResourceName);
					}
					else
					{
						// When there is no localized file, the plain file name is returned if that
						// file exists.
						var defaultResourceName = localNameWithoutExtension + extension;
						if (allFileNames.Contains(defaultResourceName))
						{
							return Path.Combine(bundleFolder, defaultResourceName);
						}
					}
				}
			}
			return null;
		}
	}
}
