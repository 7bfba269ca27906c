using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// Reads texts from the string tables embedded in an assembly, one per language:
    /// "Strings.&lt;LCID&gt;.xml" holding &lt;String id="..."&gt;text&lt;/String&gt; elements.
    /// </summary>
    public static class LocaleResourceReader
    {
        /// <summary>
        /// The language the caller asks for by default (an LCID).
        /// </summary>
        public static int DefaultLanguageID { get; set; } = 1033;

        private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The text with the id in the language's table. Throws when the assembly has no table for
        /// the language, or the table has no such id.
        /// </summary>
        public static string GetEmbeddedResource(string id, int lcid, Assembly assembly)
        {
            Dictionary<string, string> table = GetTable(lcid, assembly);
            string text;
            if (!table.TryGetValue(id, out text))
            {
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "No text '{0}' for language {1}", id, lcid));
            }
            return text;
        }

        private static Dictionary<string, string> GetTable(int lcid, Assembly assembly)
        {
            string name = string.Format(CultureInfo.InvariantCulture, "Strings.{0}.xml", lcid);
            string key = assembly.FullName + "|" + name;
            lock (tables)
            {
                Dictionary<string, string> table;
                if (tables.TryGetValue(key, out table))
                {
                    return table;
                }

                using (Stream stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "No texts for language {0}", lcid), nameof(lcid));
                    }
                    table = new Dictionary<string, string>();
                    foreach (XElement element in XDocument.Load(stream).Root.Elements("String"))
                    {
                        table[(string)element.Attribute("id")] = element.Value;
                    }
                }
                tables[key] = table;
                return table;
            }
        }
    }
}
