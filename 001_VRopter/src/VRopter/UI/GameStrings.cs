using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace VRopter.UI
{
    /// <summary>
    /// The game's string table: strings.txt in the game folder, one "id&lt;TAB&gt;text" line each, read
    /// one byte a character (Latin-1), so marker bytes such as the credits' 178 come through as they
    /// are. In the text, \n stands for a line break and \\ for a backslash; other lines are ignored.
    /// </summary>
    public static class GameStrings
    {
        public const string FileName = "strings.txt";

        static Dictionary<int, string> table;
        static string loadedFrom;

        /// <summary>The string with this id, or the fallback when the table or the id is missing.</summary>
        public static string Get(int id, string fallback)
        {
            string path = Path.Combine(GameFiles.Root, FileName);
            // Read again when the game folder changes, so a newly chosen folder brings its own table.
            if (table == null || path != loadedFrom)
            {
                table = Read(path);
                loadedFrom = path;
            }
            return table.TryGetValue(id, out string text) ? text : fallback;
        }

        static Dictionary<int, string> Read(string path)
        {
            var strings = new Dictionary<int, string>();
            if (!File.Exists(path)) return strings;
            foreach (string line in File.ReadAllLines(path, Encoding.Latin1))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && int.TryParse(line.AsSpan(0, tab), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    strings[id] = Unescape(line.Substring(tab + 1));
            }
            return strings;
        }

        static string Unescape(string s)
        {
            var text = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char e = s[++i];
                    c = e == 'n' ? '\n' : e;
                }
                text.Append(c);
            }
            return text.ToString();
        }
    }
}
