using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// How a map's ground lines up with its minimap: the world rectangle (XZ) the minimap picture
    /// covers. UV (0,0) is the rectangle's min corner, (1,1) its max; the in-game coordinates
    /// shown to players are world units divided by ten from that corner.
    /// </summary>
    public static class RanMapAxis
    {
        /// <summary>World units per shown map coordinate.</summary>
        public const float UnitsPerCoord = 10f;

        public sealed class Info
        {
            public int MapId;
            public string Name;
            public string MinimapTexture;
            public float MinX, MinZ, SizeX, SizeZ;
        }

        /// <summary>The map's frame, or null when the catalogue gives it none.</summary>
        public static Info Resolve(int mapId)
        {
            var r = Frame(mapId);
            if (r == null) return null;
            return new Info
            {
                MapId = mapId,
                Name = RanMapNames.Resolve(mapId),
                MinimapTexture = r.minimap,
                MinX = r.minX, MinZ = r.minZ, SizeX = r.sizeX, SizeZ = r.sizeZ,
            };
        }

        /// <summary>The catalogue row when it gives the map a frame; read as is, so the per-frame callers allocate nothing.</summary>
        private static RanMapCatalog.Row Frame(int mapId)
        {
            var r = RanMapCatalog.Find(mapId);
            return r == null || r.sizeX <= 0f || r.sizeZ <= 0f ? null : r;
        }

        public static bool TryMinimapUv(int mapId, Vector3 world, out Vector2 uv)
        {
            uv = Vector2.zero;
            var r = Frame(mapId);
            if (r == null) return false;
            uv = new Vector2((world.x - r.minX) / r.sizeX, (world.z - r.minZ) / r.sizeZ);
            return true;
        }

        /// <summary>The ground point under a minimap UV; false outside the picture or without a frame.</summary>
        public static bool TryWorldFromUv(int mapId, Vector2 uv, out Vector3 world)
        {
            world = Vector3.zero;
            var r = Frame(mapId);
            if (r == null || uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) return false;
            world = new Vector3(r.minX + uv.x * r.sizeX, 0f, r.minZ + uv.y * r.sizeZ);
            var me = PlayerMovement.LocalPlayer;
            if (me != null) world.y = me.transform.position.y;
            return true;
        }

        /// <summary>The coordinates shown to players for a world point.</summary>
        public static bool TryMapPos(int mapId, Vector3 world, out int x, out int y)
        {
            x = y = 0;
            var r = Frame(mapId);
            if (r == null) return false;
            x = Mathf.FloorToInt((world.x - r.minX) / UnitsPerCoord);
            y = Mathf.FloorToInt((world.z - r.minZ) / UnitsPerCoord);
            return true;
        }
    }
}
