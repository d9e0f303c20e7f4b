/*
 * Parses a tweak file into section name, control number and value, and answers lookups with a
 * caller fallback. A missing file yields an empty TweakFile, so every lookup returns its fallback.
 * Blank lines and lines starting with #, % or ; are skipped, entries before the first header are
 * ignored, a repeated header adds to the same section, and a repeated control keeps the last
 * value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace VRopter.Missions {
/// <summary>Reads Ctrl&lt;n&gt;_Value entries from a sectioned .twk tweak file.</summary>
public sealed class TweakFile {
	public static TweakFile Load(string name) {
		var file = new TweakFile();
		string path = Path.Combine(GameFiles.Root, "tweak", name);
		if (!File.Exists(path)) return file;
		Dictionary<int, double> section = null;
		foreach (var raw in File.ReadLines(path)) {
			string line = raw.Trim();
			if (line.Length == 0 || line[0] is '#' or '%' or ';') continue;
			if (line[0] == '[' && line.EndsWith("]")) {
				// The key is the whole bracketed text, so "[Fire Miss]" gives "Fire Miss".
				string id = line[1..^1];
				if (!file.sections.TryGetValue(id, out section)) {
					section = new Dictionary<int, double>();
					file.sections[id] = section;
				}
				continue;
			}
			if (section != null && line.StartsWith("Ctrl")) {
				int underscore = line.IndexOf("_Value=");
				if (underscore >= 0 && int.TryParse(line.Substring(4, underscore - 4), out int ctrl) &&
					double.TryParse(line[(underscore + 7)..], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
					section[ctrl] = value;
			}
		}
		return file;
	}
	private readonly Dictionary<string, Dictionary<int, double>> sections = new();
	public bool Has(string section) => sections.ContainsKey(section);
	public double Get(string section, int ctrl, double fallback) =>
		sections.TryGetValue(section, out var values) && values.TryGetValue(ctrl, out double value) ? value : fallback;
	/// <summary>
	/// Truncates toward zero: 2.9 gives 2, -2.9 gives -2.
	/// </summary>
	public int Int(string section, int ctrl, int fallback) => (int)Math.Truncate(Get(section, ctrl, fallback));
	/// <summary>
	/// Keeps whole 1/65536 steps: 0.5 stays 0.5, while 0.1 becomes 6553/65536, about 0.099991.
	/// </summary>
	public float Float(string section, int ctrl, float fallback) => (float)(Math.Truncate(Get(section, ctrl, fallback) * 65536.0) / 65536.0);
}
}
