using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// How much experience a mob gives for the level gap between the player and the mob, from
    /// <c>Resources/Data/exp_rate.json</c>: <c>rates[i]</c> is the factor when the player stands
    /// <c>i - offset</c> levels above the mob. Outside the table the nearest end applies; 0 means
    /// the mob gives nothing.
    /// </summary>
    public static class RanExpRate
    {
        [Serializable] private sealed class File { public int offset; public float[] rates; }

        private static File table;
        private static bool loaded;

        public static bool Ready
        {
            get
            {
                EnsureLoaded();
                return table?.rates != null && table.rates.Length > 0;
            }
        }

        public static float Rate(int playerLevel, int mobLevel)
        {
            if (!Ready) return 1f;
            int i = Mathf.Clamp(playerLevel - mobLevel + table.offset, 0, table.rates.Length - 1);
            return table.rates[i];
        }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            TextAsset asset = Resources.Load<TextAsset>("Data/exp_rate");
            if (asset != null) table = JsonUtility.FromJson<File>(asset.text);
        }
    }
}
