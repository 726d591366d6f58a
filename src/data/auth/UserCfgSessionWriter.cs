/*
 * Writes the username and session id into an INI-style user config under the ClientGame and
 * Station sections, keeping every other line. A missing file starts empty. SetValue finds the
 * section header case-insensitively and replaces the first matching key in that section. If the
 * key is absent it is inserted right after the header, and if the section is absent it is appended
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorlaNix.data.auth
{
    public static class UserCfgSessionWriter
    {
        public static void WriteLauncherSession(string path, string username, string sessionId)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            SetValue(lines, "ClientGame", "loginClientID", username);
            SetValue(lines, "Station", "sessionId", sessionId);
            File.WriteAllLines(path, lines);
        }

        private static void SetValue(List<string> lines, string section, string key, string value)
        {
            var header = lines.FindIndex(line => line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (header < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
                return;
            }

            for (int i = header + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                // Keys are compared by the text before the first equals sign; a line without one
                // compares as its whole trimmed text.
                if (lines[i].Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = key + "=" + value;
                    return;
                }
            }

            lines.Insert(header + 1, key + "=" + value);
        }
    }
}
