using System;
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>Map display names, from the catalogue rows: the title shown in game and its English form.</summary>
    public static class RanMapNames
    {
        private static Dictionary<string, string> englishByTitle;

        public static bool Knows(int mapId) => !string.IsNullOrEmpty(RanMapCatalog.Find(mapId)?.title);

        /// <summary>The map's title; its file name, then "Map N", when it has none.</summary>
        public static string Resolve(int mapId)
        {
            var r = RanMapCatalog.Find(mapId);
            if (r != null && !string.IsNullOrEmpty(r.title)) return r.title;
            if (r != null && !string.IsNullOrEmpty(r.name)) return r.name;
            return "Map " + mapId;
        }

        /// <summary>The English name for a map title, or null when the title is not a known map's.</summary>
        public static string EnglishOf(string title)
        {
            if (string.IsNullOrEmpty(title)) return null;
            if (englishByTitle == null)
            {
                englishByTitle = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var r in RanMapCatalog.Rows)
                    if (!string.IsNullOrEmpty(r.title) && !string.IsNullOrEmpty(r.english))
                        englishByTitle[r.title] = r.english;
            }
            return englishByTitle.TryGetValue(title, out string en) ? en : null;
        }
    }
}
