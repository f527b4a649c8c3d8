/*
 * A mod's options: `key = value` lines in `<modId>.cfg` in the mod's folder, numbers in the
 * invariant culture. A missing file, key or number gives the fallback. Version changes whenever
 * the file's contents differ from the last read, so callers re-read only then.
 */
using System;
using System.Globalization;
using System.IO;

namespace AGDKit
{
    public static class ModOptions
    {
        // The mod's folder, as the mod loader names it; Kit.Init sets it.
        internal static string Folder;
        private static string _lastText;
        private static int _version;

        public static int Version
        {
            get
            {
                string text = Read(Kit.ModId);
                if (text != _lastText) { _lastText = text; _version++; }
                return _version;
            }
        }

        public static float Float(string modId, string key, float fallback)
        {
            string text = Read(modId);
            if (text == null) return fallback;
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq < 0 || line.Substring(0, eq).Trim() != key) continue;
                float value;
                return float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
            }
            return fallback;
        }

        private static string Read(string modId)
        {
            if (Folder == null || modId == null) return null;
            string path = Path.Combine(Folder, modId + ".cfg");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
