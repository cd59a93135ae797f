using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Item stat scale divisors, loaded from Resources/Data/item_scales.json.
    /// Every raw item-stat value shown to a player should pass through the
    /// matching table.
    /// </summary>
    public static class RanItemScales
    {
        // table key -> values, indexed by the same type id the server uses.
        private static readonly Dictionary<string, float[]> ByKey = new Dictionary<string, float[]>();
        /// <summary>
        /// Set before loading so a missing or bad file is tried, and warned about, only once per
        /// run.
        /// </summary>
        private static bool loaded;

        [Serializable] private sealed class ScaleFile { public Table[] tables; }
        [Serializable] private sealed class Table { public string key; public float[] values; }

        public static float ItemVar(int type) { return Get("ITEMVAR_SCALE", type); }
        // 100 means the raw value is a percentage, so the player sees the value itself.
        public static bool ItemVarIsPercent(int type) { return ItemVar(type) == 100f; }

        public static float BlowVar1(int type) { return Get("BLOW_VAR1_SCALE", type); }
        public static float BlowVar2(int type) { return Get("BLOW_VAR2_SCALE", type); }

        public static float RandomOpt(int type) { return Get("ITEM_RANDOM_OPT_SCALE", type); }
        // -1 when the table or the entry is missing.
        public static float RandomOptInteger(int type)
        {
            EnsureLoaded();
            float[] v;
            // Missing table or index gives -1, not the neutral 1 that Get returns, so callers can
            // tell "absent" from a real value.
            return ByKey.TryGetValue("ITEM_RANDOM_OPT_INTEGER", out v) && type >= 0 && type < v.Length
                ? v[type] : -1f;
        }

        private static float Get(string key, int index)
        {
            EnsureLoaded();
            float[] v;
            // A missing table or out-of-range index gives 1, which leaves a divided raw value
            // unchanged.
            return ByKey.TryGetValue(key, out v) && index >= 0 && index < v.Length ? v[index] : 1f;
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            TextAsset t = Resources.Load<TextAsset>("Data/item_scales");
            if (t == null)
            {
                Debug.LogWarning("[RanItemScales] Resources/Data/item_scales.json is missing - run Tools/import_item_defs.py. Rates will be shown unscaled, so a 30% bonus reads as 0.3.");
                return;
            }
            // JsonUtility maps by field name, so tables, key and values must match the JSON names
            // exactly.
            ScaleFile f = JsonUtility.FromJson<ScaleFile>(t.text);
            if (f == null || f.tables == null) return;
            foreach (Table tb in f.tables)
                if (!string.IsNullOrEmpty(tb.key) && tb.values != null) ByKey[tb.key] = tb.values;
        }
    }
}
