/*
 * Loads the effects placed on each map once, on the first call to For, and groups them by map id.
 * Rows come from a JSON text asset through small serialisable row classes, and each row becomes a
 * Placement. Vectors missing from the file are filled with defaults, so a row never fails for lack
 * of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The effects placed on each map (fires, fountains, glows), from
    /// <c>Resources/Data/map_effects.json</c>: the effect prefab's name under <c>Effects/</c>, the
    /// placement's own name, and its local position, rotation (Euler degrees) and scale.
    /// </summary>
    public static class RanEffectTable
    {
        public sealed class Placement
        {
            public string EffectName;
            public string Name;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        [Serializable]
        private sealed class Row
        {
            public int map;
            public string effect;
            public string name;
            public float[] pos;
            public float[] rot;
            public float[] scale;
        }

        [Serializable] private sealed class File { public Row[] effects; }

        /// <summary>
        /// This empty list is returned for any map with no placements, so callers never get null.
        /// The same instance is shared by all such callers and reaches them as a read-only list.
        /// </summary>
        private static readonly List<Placement> None = new List<Placement>();
        /// <summary>
        /// Null until EnsureLoaded runs and never null afterwards, even when the asset is missing
        /// or has no rows. Because of this, loading is tried only once per run.
        /// </summary>
        private static Dictionary<int, List<Placement>> byMap;

        public static IReadOnlyList<Placement> For(int mapId)
        {
            EnsureLoaded();
            return byMap.TryGetValue(mapId, out List<Placement> list) ? list : None;
        }

        /// <summary>
        /// Takes the first three numbers of a JSON array as a vector. A null or shorter array gives
        /// the fallback, so [1,2] yields the fallback and not a partial vector.
        /// </summary>
        private static Vector3 V(float[] a, Vector3 fallback)
            => a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : fallback;

        private static void EnsureLoaded()
        {
            if (byMap != null) return;
            byMap = new Dictionary<int, List<Placement>>();
            TextAsset asset = Resources.Load<TextAsset>("Data/map_effects");
            if (asset == null) return;
            File file = JsonUtility.FromJson<File>(asset.text);
            if (file?.effects == null) return;
            foreach (Row r in file.effects)
            {
                // A row with no effect name is dropped, since there is no prefab to place. A
                // missing rotation becomes the identity, and a missing scale becomes one on every
                // axis.
                if (r == null || string.IsNullOrEmpty(r.effect)) continue;
                var p = new Placement
                {
                    EffectName = r.effect,
                    Name = r.name ?? string.Empty,
                    Position = V(r.pos, Vector3.zero),
                    Rotation = Quaternion.Euler(V(r.rot, Vector3.zero)),
                    Scale = V(r.scale, Vector3.one),
                };
                // Creates the map's list the first time that map is seen. Placements keep their
                // file order within a map.
                if (!byMap.TryGetValue(r.map, out List<Placement> list)) byMap[r.map] = list = new List<Placement>();
                list.Add(p);
            }
        }
    }
}
