/*
 * Loads gate rows once from a JSON text asset and groups them by map. ForMap returns a map's
 * gates, and TrySpawn finds one gate's arrival point through ForMap. Each row becomes a Gate
 * holding a trigger box, a spawn point and a table from destination map to destination gate.
 * Arrays missing from a row fall back to defaults, so the row still loads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Each map's gates, from <c>Resources/Data/map_gates.json</c>: a gate's trigger box, where a
    /// character arriving through it stands, and, for an exit, the maps (and their gates) it leads to.
    /// </summary>
    public static class RanGateTable
    {
        [Serializable]
        private sealed class Row
        {
            public int map;
            public int gate;
            public float[] center;
            public float[] size;
            public float[] spawn;
            public bool exit;
            public int[] toMaps;
            public int[] toGates;
        }

        [Serializable] private sealed class File { public Row[] gates; }

        public sealed class Gate
        {
            public int MapId;
            public int GateId;
            public Bounds Trigger;
            public Vector3 Spawn;
            public bool IsExit;
            /// <summary>Destination map id to the gate arrived at there.</summary>
            public readonly Dictionary<int, int> Destinations = new Dictionary<int, int>();
        }

        private static readonly List<Gate> None = new List<Gate>();
        /// <summary>
        /// Null until the first load and never null after it, even when the asset is missing. A
        /// missing asset therefore logs its warning only once.
        /// </summary>
        private static Dictionary<int, List<Gate>> byMap;

        public static IReadOnlyList<Gate> ForMap(int mapId)
        {
            EnsureLoaded();
            return byMap.TryGetValue(mapId, out List<Gate> list) ? list : None;
        }

        /// <summary>Where a character arriving through that gate stands.</summary>
        public static bool TrySpawn(int mapId, int gateId, out Vector3 spawn)
        {
            // Scans the map's gates in file order, and the first gate with a matching id wins. An
            // unknown map or gate returns false with a zero vector.
            foreach (Gate g in ForMap(mapId))
            {
                if (g.GateId != gateId) continue;
                spawn = g.Spawn;
                return true;
            }
            spawn = Vector3.zero;
            return false;
        }

        private static Vector3 V(float[] a, Vector3 fallback)
            => a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : fallback;

        private static void EnsureLoaded()
        {
            if (byMap != null) return;
            byMap = new Dictionary<int, List<Gate>>();
            TextAsset asset = Resources.Load<TextAsset>("Data/map_gates");
            if (asset == null)
            {
                Debug.LogWarning("[RanGateTable] Resources/Data/map_gates.json is missing; no map has gates.");
                return;
            }
            File file = JsonUtility.FromJson<File>(asset.text);
            if (file?.gates == null) return;
            foreach (Row r in file.gates)
            {
                if (r == null) continue;
                // A missing center puts the box at the origin, and a missing size gives a cube 40
                // units on each side. A missing spawn uses the box center, so a row that gives
                // only center (10,0,5) spawns arrivals at (10,0,5).
                Vector3 center = V(r.center, Vector3.zero);
                var g = new Gate
                {
                    MapId = r.map,
                    GateId = r.gate,
                    Trigger = new Bounds(center, V(r.size, new Vector3(40f, 40f, 40f))),
                    Spawn = V(r.spawn, center),
                    IsExit = r.exit,
                };
                // toMaps and toGates are paired by index. A map with no gate at the same index
                // gets gate 0, and a repeated map id keeps its last gate. For example, toMaps
                // [3,7] with toGates [2] gives {3:2, 7:0}.
                if (r.toMaps != null)
                    for (int i = 0; i < r.toMaps.Length; i++)
                        g.Destinations[r.toMaps[i]] = r.toGates != null && i < r.toGates.Length ? r.toGates[i] : 0;
                if (!byMap.TryGetValue(r.map, out List<Gate> list)) byMap[r.map] = list = new List<Gate>();
                list.Add(g);
            }
        }
    }
}
