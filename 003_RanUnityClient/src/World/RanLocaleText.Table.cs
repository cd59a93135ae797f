using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public static partial class RanLocaleText
    {
        /// <summary>
        /// The named locale table of the active language (Resources/Locale/&lt;lang&gt;/&lt;table&gt;):
        /// key to text, the lines of an entry joined with newlines. Null when the language has no
        /// overlay (Thai, the source language) or the table is missing or unreadable. Tables are
        /// cached until the language changes.
        /// </summary>
        public static Dictionary<string, string> Table(string table)
        {
            if (string.IsNullOrEmpty(table)) return null;
            if (!hooked)
            {
                // Hooked once: a language switch drops every cached table.
                hooked = true;
                RanLanguage.Changed += cache.Clear;
            }
            // A miss is cached as null too, so a missing table is not looked up again.
            if (cache.TryGetValue(table, out var cached)) return cached;
            Dictionary<string, string> map = null;
            string path = RanLanguage.OverlayPath(table);
            var asset = path != null ? Resources.Load<TextAsset>(path) : null;
            if (asset != null)
            {
                File file = null;
                try { file = JsonUtility.FromJson<File>(asset.text); }
                catch (System.Exception e) { Debug.LogWarning("[RanLocaleText] " + path + " did not parse: " + e.Message); }
                if (file?.entries != null)
                {
                    map = new Dictionary<string, string>(file.entries.Length);
                    foreach (var entry in file.entries)
                    {
                        if (entry == null || string.IsNullOrEmpty(entry.key) || entry.lines == null) continue;
                        map[entry.key] = string.Join("\n", entry.lines);
                    }
                }
            }
            cache[table] = map;
            return map;
        }
    }
}
