/*
 * Lazily parses a pipe-separated text resource into a dictionary of three effect names and serves
 * them by integer key. Every public lookup calls Load first, and only the first call builds the
 * table. A missing resource leaves an empty table, so every lookup returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Birth, falling and blow effects per crow, loaded from Data/crow_effects.
    /// </summary>
    public static class RanCrowEffects
    {
        private static Dictionary<int, Row> rows;

        private static void Load()
        {
            // rows is assigned before the asset is read, so a missing or unreadable file is never
            // loaded again.
            if (rows != null) return;
            rows = new Dictionary<int, Row>();
            var asset = Resources.Load<TextAsset>("Data/crow_effects");
            if (asset == null) return;
            foreach (var raw in asset.text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('|');
                if (f.Length < 4) continue;
                var ids = f[0].Split(',');
                // A kept line looks like "a,b|birth|falling|blow". Blank lines, lines starting
                // with #, lines with fewer than four fields, and ids that are not two integers are
                // skipped.
                if (ids.Length != 2 || !int.TryParse(ids[0], out int crow) || !int.TryParse(ids[1], out int sgItem)) continue;
                // The key puts sgItem in the high bits and the low 16 bits of crow in the low
                // bits: crow 5 with sgItem 3 gives (3 << 16) | 5 = 196613. A later line with the
                // same key overwrites the earlier row.
                rows[(sgItem << 16) | (crow & 0xffff)] = new Row { Birth = f[1], Falling = f[2], Blow = f[3] };
            }
        }

        /// <summary>Birth effect for a crow, or null when none is listed.</summary>
        public static string BirthOf(int crowId) { Load(); return rows.TryGetValue(crowId, out var r) ? r.Birth : null; }
        public static string FallingOf(int crowId) { Load(); return rows.TryGetValue(crowId, out var r) ? r.Falling : null; }
        public static string BlowOf(int crowId) { Load(); return rows.TryGetValue(crowId, out var r) ? r.Blow : null; }

        private sealed class Row { public string Birth, Falling, Blow; }
    }
}
