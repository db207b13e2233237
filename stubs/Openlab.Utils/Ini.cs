/*
 * Stand-in for the INI reader of the outside utility library Openlab.Utils, which cannot be had.
 */
using System.Collections.Generic;
using System.IO;

namespace Openlab.Utils.Ini
{
    /// <summary>
    /// Sections of key=value lines; lines starting with ; or # are comments.
    /// </summary>
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        public IniFile(string path)
        {
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    current = new Dictionary<string, string>();
                    sections[name] = current;
                    SectionNames.Add(name);
                }
                else if (current != null && line.Contains("=") && !line.StartsWith(";") && !line.StartsWith("#"))
                {
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
        }

        public List<string> SectionNames { get; } = new List<string>();

        /// <summary>
        /// The value of a key, or null when the section or key is missing.
        /// </summary>
        public string this[string section, string key]
        {
            get
            {
                Dictionary<string, string> values;
                string value;
                return sections.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : null;
            }
        }
    }
}
