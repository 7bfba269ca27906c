using System;
using System.IO;

namespace Noahlink_Wireless_Firmware_Upgrader
{
    /// <summary>
    /// Reads values of an INI file: "[Section]" lines, "Key=Value" lines, ';' and '#' comments.
    /// Section and key names are matched case-insensitively.
    /// </summary>
    internal class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            path = Path.GetFullPath(iniPath);
        }

        /// <summary>
        /// The value of the key in the section, trimmed; "" when either is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0
                    && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return "";
        }
    }
}
