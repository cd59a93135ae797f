using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// What each mob can drop (Resources/Mobs/mob-drops: crow id to a list of
    /// [mainId, subId, chance per million]).
    /// </summary>
    public static class RanMobDrops
    {
        private const string TablePath = "Mobs/mob-drops";

        public sealed class Drop
        {
            public int MainId;
            public int SubId;
            /// <summary>Chance of the drop in parts per million.</summary>
            public int ChancePerMillion;

            /// <summary>The chance in percent: 1,000,000 is 100.</summary>
            public float Percent => ChancePerMillion / 10000f;
        }

        private static Dictionary<int, List<Drop>> drops;
        private static readonly List<Drop> none = new List<Drop>();

        /// <summary>The drops of a mob; empty when the table lists none.</summary>
        public static IReadOnlyList<Drop> ForCrow(int crowId)
        {
            if (drops == null) Load();
            return drops.TryGetValue(crowId, out var list) ? list : none;
        }

        /// <summary>The chance as text, with as many decimals as a small chance needs: "12%", "2.5%", "0.05%", "&lt;0.01%".</summary>
        public static string Format(Drop d)
        {
            if (d == null) return string.Empty;
            float p = d.Percent;
            if (p >= 100f) return "100%";
            if (p <= 0f) return "0%";
            if (p < 0.01f) return "<0.01%";
            string text = p >= 10f ? p.ToString("0.#", CultureInfo.InvariantCulture)
                : p >= 1f ? p.ToString("0.##", CultureInfo.InvariantCulture)
                : p.ToString("0.###", CultureInfo.InvariantCulture);
            return text + "%";
        }

        private static void Load()
        {
            drops = new Dictionary<int, List<Drop>>();
            var asset = Resources.Load<TextAsset>(TablePath);
            var root = asset != null ? RanJson.Obj(RanJson.Parse(asset.text)) : null;
            if (root == null) return;
            foreach (var kv in root)
            {
                if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int crowId)) continue;
                var rows = RanJson.Arr(kv.Value);
                if (rows == null) continue;
                var list = new List<Drop>(rows.Count);
                foreach (object raw in rows)
                {
                    var row = RanJson.Arr(raw);
                    if (row == null || row.Count < 3) continue;
                    list.Add(new Drop { MainId = Int(row[0]), SubId = Int(row[1]), ChancePerMillion = Int(row[2]) });
                }
                drops[crowId] = list;
            }
        }

        private static int Int(object o) => o is System.IConvertible c ? c.ToInt32(CultureInfo.InvariantCulture) : 0;
    }
}
