using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The maps the client knows, from <c>Resources/Data/maps.json</c>: each map's file name, the
    /// asset name its terrain, pieces and nav mesh are stored under, its display names, whether it
    /// is a peace zone, a PK zone or a sparring map, the item types its rules forbid, and its
    /// minimap frame.
    /// <see cref="RanMapNames"/> and <see cref="RanMapAxis"/> read the same rows.
    /// </summary>
    public static class RanMapCatalog
    {
        [Serializable]
        internal sealed class Row
        {
            public int id;
            public string name;
            public string asset;
            public string title;
            public string english;
            public bool peace;
            public bool pk;
            public bool sparring;
            public int[] blockDrugTypes;
            public float minX;
            public float minZ;
            public float sizeX;
            public float sizeZ;
            public string minimap;
        }

        [Serializable] private sealed class File { public Row[] maps; }

        private static Dictionary<int, Row> byId;

        internal static IEnumerable<Row> Rows
        {
            get { EnsureLoaded(); return byId.Values; }
        }

        internal static Row Find(int mapId)
        {
            EnsureLoaded();
            return byId.TryGetValue(mapId, out Row r) ? r : null;
        }

        /// <summary>The map's file name (e.g. w_school_01), or null for a map not in the catalogue.</summary>
        public static string Resolve(int mapId) => Find(mapId)?.name;

        /// <summary>The name the map's assets are stored under; the file name when no other is given.</summary>
        public static string AssetName(int mapId)
        {
            Row r = Find(mapId);
            if (r == null) return null;
            return string.IsNullOrEmpty(r.asset) ? r.name : r.asset;
        }

        /// <summary>No fighting on this map.</summary>
        public static bool IsPeaceZone(int mapId) => Find(mapId)?.peace ?? false;

        /// <summary>Players may fight here in PK mode.</summary>
        public static bool IsPkZone(int mapId) => Find(mapId)?.pk ?? false;

        /// <summary>Players may duel here.</summary>
        public static bool IsSparringMap(int mapId) => Find(mapId)?.sparring ?? false;

        /// <summary>Whether the map's rules forbid drugs of this item type.</summary>
        public static bool IsBlockDrugItem(int mapId, int itemTypeId)
        {
            Row r = Find(mapId);
            return r?.blockDrugTypes != null && Array.IndexOf(r.blockDrugTypes, itemTypeId) >= 0;
        }

        private static void EnsureLoaded()
        {
            if (byId != null) return;
            byId = new Dictionary<int, Row>();
            TextAsset asset = Resources.Load<TextAsset>("Data/maps");
            if (asset == null)
            {
                Debug.LogWarning("[RanMapCatalog] Resources/Data/maps.json is missing; no map is known.");
                return;
            }
            File file = JsonUtility.FromJson<File>(asset.text);
            if (file?.maps == null) return;
            foreach (Row r in file.maps)
                if (r != null) byId[r.id] = r;
            Debug.Log($"[RanMapCatalog] {byId.Count} map(s).");
        }
    }
}
