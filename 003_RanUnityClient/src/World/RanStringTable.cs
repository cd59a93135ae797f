using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// One keyed text table of the game (gameword, comment, gameexttext, gameintext). Each key
    /// holds one or more indexed lines. The table is read on first use from a Resources JSON file
    /// ({"entries":[{"key":..., "lines":[...]}]}); an optional override file of the same shape
    /// replaces whole entries, and the active language's overlay (RanLocaleText, table named
    /// after the file) replaces them again. A language change drops the table so it reloads.
    /// </summary>
    public sealed class RanStringTable
    {
        [System.Serializable] class Entry { public string key; public string[] lines; }
        [System.Serializable] class File { public Entry[] entries; }

        readonly string path;
        readonly string overridePath;
        readonly Dictionary<string, string[]> byKey = new Dictionary<string, string[]>();
        bool loaded;
        bool hooked;

        public RanStringTable(string path, string overridePath)
        {
            this.path = path;
            this.overridePath = overridePath;
        }

        /// <summary>The line at <paramref name="index"/> of the key, or null when the key or the line is missing.</summary>
        public string Get(string key, int index = 0)
        {
            if (key == null || index < 0) return null;
            EnsureLoaded();
            return byKey.TryGetValue(key, out var lines) && index < lines.Length ? lines[index] : null;
        }

        /// <summary>How many lines the key holds; 0 for a missing key.</summary>
        public int LineCount(string key)
        {
            if (key == null) return 0;
            EnsureLoaded();
            return byKey.TryGetValue(key, out var lines) ? lines.Length : 0;
        }

        /// <summary>All lines of the key joined with newlines, or null for a missing key.</summary>
        public string GetParagraph(string key)
        {
            if (key == null) return null;
            EnsureLoaded();
            return byKey.TryGetValue(key, out var lines) ? string.Join("\n", lines) : null;
        }

        void EnsureLoaded()
        {
            if (loaded) return;
            // Set first, so a missing file is not looked up again on every call.
            loaded = true;
            if (!hooked)
            {
                hooked = true;
                RanLanguage.Changed += () => { loaded = false; byKey.Clear(); };
            }
            if (!Merge(path))
                Debug.LogWarning("[RanStringTable] Resources/" + path + ".json is missing; its texts show as their keys.");
            if (!string.IsNullOrEmpty(overridePath)) Merge(overridePath);
            // The overlay holds each entry's lines already joined; split them back into lines.
            var overlay = RanLocaleText.Table(System.IO.Path.GetFileName(path));
            if (overlay != null)
                foreach (var kv in overlay)
                    byKey[kv.Key] = kv.Value.Split('\n');
        }

        bool Merge(string resource)
        {
            var asset = Resources.Load<TextAsset>(resource);
            if (asset == null) return false;
            File file = null;
            try { file = JsonUtility.FromJson<File>(RanTextEntities.DecodeJson(asset.text)); }
            catch (System.Exception e) { Debug.LogWarning("[RanStringTable] " + resource + " did not parse: " + e.Message); }
            if (file?.entries == null) return true;
            foreach (var entry in file.entries)
            {
                // An entry without a key or lines is skipped; a repeated key keeps the later entry.
                if (entry == null || string.IsNullOrEmpty(entry.key) || entry.lines == null || entry.lines.Length == 0) continue;
                byKey[entry.key] = entry.lines;
            }
            return true;
        }
    }
}
