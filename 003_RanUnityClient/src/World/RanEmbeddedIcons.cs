/*
 * Turns base64 PNG text from a JSON text asset into sprites on demand. Load fills a path-to-text
 * table once, and Get decodes a path the first time it is asked for. Every result is cached, a
 * null included, so a missing or broken icon is decoded and warned about only once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Icons that ship inside the data rather than as art files: a base64 PNG per resource path
    /// in Resources/Data/embedded_icons.json ({"icons":[{"path":..., "png":...}]}). Decoded once
    /// per path; null when the path is not embedded.
    /// </summary>
    public static class RanEmbeddedIcons
    {
        [System.Serializable] class Row { public string path; public string png; }
        [System.Serializable] class IconFile { public Row[] icons; }

        static Dictionary<string, string> pngByPath;
        /// <summary>
        /// Holds every path that has been asked for, with misses stored as null, so later calls
        /// return at once without decoding again.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Sprite Get(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue(path, out Sprite sprite)) return sprite;
            Load();
            sprite = null;
            if (pngByPath.TryGetValue(path, out string png))
            {
                try
                {
                    // The 2×2 size is only a starting size, because LoadImage resizes the texture
                    // to the decoded PNG. If LoadImage reports failure, the sprite stays null and
                    // that null is cached.
                    var tex = new Texture2D(2, 2);
                    if (tex.LoadImage(System.Convert.FromBase64String(png)))
                        sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                catch (System.FormatException e)
                {
                    Debug.LogWarning("[RanEmbeddedIcons] " + path + " is not valid base64: " + e.Message);
                }
            }
            cache[path] = sprite;
            return sprite;
        }

        static void Load()
        {
            if (pngByPath != null) return;
            pngByPath = new Dictionary<string, string>();
            var asset = Resources.Load<TextAsset>("Data/embedded_icons");
            if (asset == null) return;
            IconFile file = null;
            // A parse failure is logged and leaves the table empty, so every later lookup misses.
            try { file = JsonUtility.FromJson<IconFile>(asset.text); }
            catch (System.Exception e) { Debug.LogWarning("[RanEmbeddedIcons] embedded_icons.json did not parse: " + e.Message); }
            if (file?.icons == null) return;
            // Rows with an empty path or empty image text are skipped. When two rows share a path,
            // the later row replaces the earlier one.
            foreach (var row in file.icons)
                if (row != null && !string.IsNullOrEmpty(row.path) && !string.IsNullOrEmpty(row.png)) pngByPath[row.path] = row.png;
        }
    }
}
