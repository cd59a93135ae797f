/*
 * Per-map sun data is read from a JSON text asset once, on the first query, and noon, night and
 * cycle lookups are answered from it. Every public method goes through Find, which builds the map
 * dictionary lazily. Make turns a row's float triples into a Sun, and a missing or short array
 * gives a default Sun whose Valid is false. An unknown map also gives default, and Cycles gives
 * false for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Each map's sunlight, from <c>Resources/Data/map_suns.json</c>: the sun's direction and its
    /// diffuse and ambient colours at noon and at night, and whether the map runs the day/night
    /// cycle. A side that is not authored comes back with Valid false.
    /// </summary>
    public static class RanSunTable
    {
        public struct Sun
        {
            public Vector3 Direction;
            public Color Diffuse;
            public Color Ambient;
            public bool Valid;
        }

        [Serializable]
        private sealed class Row
        {
            public int map;
            public bool cycles;
            public float[] noonDir, noonDiffuse, noonAmbient;
            public float[] nightDir, nightDiffuse, nightAmbient;
        }

        [Serializable] private sealed class File { public Row[] suns; }

        /// <summary>
        /// Null until the first Find, then built once and never reloaded, so a missing asset leaves
        /// it empty for the whole session and every lookup falls back.
        /// </summary>
        private static Dictionary<int, Row> byMap;

        public static Sun Noon(int mapId)
        {
            Row r = Find(mapId);
            return r == null ? default : Make(r.noonDir, r.noonDiffuse, r.noonAmbient);
        }

        public static Sun Night(int mapId)
        {
            Row r = Find(mapId);
            return r == null ? default : Make(r.nightDir, r.nightDiffuse, r.nightAmbient);
        }

        public static bool Cycles(int mapId) => Find(mapId)?.cycles ?? false;

        private static Sun Make(float[] dir, float[] diffuse, float[] ambient)
        {
            // Only the first three entries of each array are read, so the colours always get alpha
            // 1 from the three-argument Color constructor.
            if (dir == null || dir.Length < 3 || diffuse == null || diffuse.Length < 3 || ambient == null || ambient.Length < 3)
                return default;
            return new Sun
            {
                Direction = new Vector3(dir[0], dir[1], dir[2]),
                Diffuse = new Color(diffuse[0], diffuse[1], diffuse[2]),
                Ambient = new Color(ambient[0], ambient[1], ambient[2]),
                Valid = true,
            };
        }

        private static Row Find(int mapId)
        {
            if (byMap == null)
            {
                byMap = new Dictionary<int, Row>();
                TextAsset asset = Resources.Load<TextAsset>("Data/map_suns");
                if (asset == null)
                    Debug.LogWarning("[RanSunTable] Resources/Data/map_suns.json is missing; every map keeps the fixed daylight.");
                else
                {
                    File file = JsonUtility.FromJson<File>(asset.text);
                    if (file?.suns != null)
                        foreach (Row r in file.suns)
                            if (r != null) byMap[r.map] = r;
                }
            }
            return byMap.TryGetValue(mapId, out Row row) ? row : null;
        }
    }
}
