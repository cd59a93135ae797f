using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// When each swing of an attack set lands, as a fraction of its clip, per sex and weapon rig,
    /// from <c>Resources/Data/strike_times.json</c>. Swings without a row land halfway.
    /// </summary>
    public static class RanStrikeTimes
    {
        public const float Default = 0.5f;

        [Serializable] private sealed class Row { public int sex; public int sub; public float[] strikes; }
        [Serializable] private sealed class File { public Row[] rows; }

        private static Dictionary<int, float[]> byRig;

        /// <summary>One fraction for each of <paramref name="count"/> swing variants.</summary>
        public static float[] For(int sex, RanAniSubType sub, int count)
        {
            EnsureLoaded();
            var result = new float[Mathf.Max(0, count)];
            byRig.TryGetValue(Key(sex, (int)sub), out float[] known);
            for (int i = 0; i < result.Length; i++)
                result[i] = known != null && i < known.Length && known[i] > 0f && known[i] < 1f ? known[i] : Default;
            return result;
        }

        private static int Key(int sex, int sub) => (sub << 1) | (sex == 0 ? 0 : 1);

        private static void EnsureLoaded()
        {
            if (byRig != null) return;
            byRig = new Dictionary<int, float[]>();
            TextAsset asset = Resources.Load<TextAsset>("Data/strike_times");
            if (asset == null) return;
            File file = JsonUtility.FromJson<File>(asset.text);
            if (file?.rows == null) return;
            foreach (Row r in file.rows)
                if (r?.strikes != null) byRig[Key(r.sex, r.sub)] = r.strikes;
        }
    }
}
