/*
 * Builds a read-only string lookup from a strings-table text whose entries look like "key" =
 * "value";, optionally loading that text from assembly resources. The constructor sorts parsed
 * entries into plain keys and keys ending in _WIN. It rewrites "Mac" to "PC" in plain values only.
 * Each _WIN entry then replaces the plain entry under its stripped key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Essential
{
    public class LocalizableTable
    {
        static string GetString(Assembly assembly, string resourceName, bool mergeWithLocal)
        {
            string sourceString = "";
            // The resource fetched with true is read first; with mergeWithLocal, the one fetched
            // with false is appended after a newline if it exists. Later duplicates therefore win
            // when parsed.
            using (var stream = assembly.GetLocalizedResourceStream(true, resourceName))
            {
                using (var reader = new StreamReader(stream))
                {
                    sourceString += reader.ReadToEnd();
                }
            }
            if (mergeWithLocal)
            {
                using (var stream = assembly.GetLocalizedResourceStream(false, resourceName))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            sourceString += "\n";
                            sourceString += reader.ReadToEnd();
                        }
                    }
                }
            }
            return sourceString;
        }
        public LocalizableTable(Assembly assembly, string resourceName, bool mergeWithLocal = false) : this(GetString(assembly, resourceName, mergeWithLocal)) { }


        Dictionary<string, string> LocalizedDictionary = new Dictionary<string, string>();

        public LocalizableTable(string sourceText)
        {
            string TARGET_SUFFIX = "_WIN";
            var tmpLocalizedDictionary = new Dictionary<string, string>();
            var tmpLocalizedWindowsDictionary = new Dictionary<string, string>();
            // Matches "Mac" only when no lowercase letter follows, so "MacOS" becomes "PCOS" but
            // "Machine" is left alone.
            var macRegex = new Regex(@"Mac(?![a-z])");
            foreach (var textMatch in TableRegex.Matches(sourceText).OfType<Match>())
            {
                var key = textMatch.Groups[1].Value;
                // Turns the two-character sequence backslash-n into a real newline.
                var value = textMatch.Groups[2].Value.Replace("\\n", "\n");
                if (key.EndsWith(TARGET_SUFFIX))
                {
                    // Kept apart so these values escape the Mac rewrite and override plain entries
                    // regardless of order.
                    tmpLocalizedWindowsDictionary[key] = value;
                }
                else
                {
                    tmpLocalizedDictionary[key] = macRegex.Replace(value, "PC");
                }
            }
            foreach (var localizedWindowsPair in tmpLocalizedWindowsDictionary)
            {
                var localizedWindowsKey = localizedWindowsPair.Key;
                // "SAVE_WIN" becomes "SAVE".
                var key = localizedWindowsKey.Remove(localizedWindowsKey.Length - TARGET_SUFFIX.Length);
                tmpLocalizedDictionary[key] = localizedWindowsPair.Value;
            }
            LocalizedDictionary = tmpLocalizedDictionary;
        }

        public string? this[string key]
        {
            get
            {
                // Missing keys yield null rather than throwing.
                if (!LocalizedDictionary.ContainsKey(key))
                {
                    return null;
                }
                return LocalizedDictionary[key];
            }
        }

        public bool ContainsKey(string key) => LocalizedDictionary.ContainsKey(key);

        public IEnumerable<string> AllKeys => LocalizedDictionary.Keys;

        /// <summary>
        /// Spaces around "=" are allowed. Since "." stops at line breaks, each entry must sit on
        /// one line.
        /// </summary>
        static Regex TableRegex = new Regex(@"""(.*?)"" *= *""(.*?[^\\]?)"";");
    }
}
