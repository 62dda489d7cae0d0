using System;
using System.Collections.Generic;
using System.IO;

namespace techdb
{
    /// <summary>
    /// An INI file of [section] headers and key=value lines. Sections and keys match ignoring
    /// case, as in the Windows profile functions.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Sets key=value in [section]; a missing key is added at the end of its section and a
        /// missing section at the end of the file, which is created when it does not exist.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            string newLine = key + "=" + value;

            int sectionStart = lines.FindIndex(line => IsSection(line) && line.Trim().Substring(1, line.Trim().Length - 2).Trim().Equals(section, StringComparison.OrdinalIgnoreCase));
            if (sectionStart < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(newLine);
            }
            else
            {
                // The section's last non-blank line, so that an added key stays before the blank
                // lines that part it from the next section.
                int lastLine = sectionStart;
                bool found = false;
                for (int index = sectionStart + 1; index < lines.Count && !IsSection(lines[index]); index++)
                {
                    string line = lines[index].Trim();
                    if (line.Length == 0)
                        continue;
                    lastLine = index;
                    int separator = line.IndexOf('=');
                    if (!line.StartsWith(";") && separator > 0 && line.Substring(0, separator).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[index] = newLine;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    lines.Insert(lastLine + 1, newLine);
                }
            }
            File.WriteAllLines(path, lines);
        }

        private static bool IsSection(string line)
        {
            string trimmed = line.Trim();
            return trimmed.StartsWith("[") && trimmed.EndsWith("]");
        }
    }
}
