/*
 * Draws two glowing curtain segments on maps whose id modulo 100000 is 211..214, and stops local
 * movement that would cross one. Build creates a host object holding a LineRenderer and a
 * RanLightCurtain for each entry of Lines, and Update ticks those curtains. Blocks and Clip are
 * static and read the same Lines table with GameSession.MapId, so they work whether or not Build
 * ran. All crossing tests use only x and z.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Light curtains across the two corridors on the Club-War maps: drawn as glowing
    /// lines and blocking the client's own movement across them.
    /// </summary>
    public sealed class RanClubWarCurtain : MonoBehaviour
    {
        private const float FloorY = -28.6f;
        private const float Height = 30.0f;

        /// <summary>
        /// Segments lie on the xz plane; y is ignored when testing.
        /// </summary>
        private static readonly float[][] Lines =   // {x1, z1, x2, z2}
        {
            new[] { -380f, -810f, -380f, -620f },
            new[] {  380f, -810f,  380f, -620f },
        };
        private static readonly Color Tint = new Color(0.35f, 0.80f, 1f, 0.85f);

        /// <summary>
        /// Stays null until Build fills it, so Update does nothing on a bare component.
        /// </summary>
        private RanLightCurtain[] curtains;

        /// <summary>211..214: the curtained Club-War maps.</summary>
        private static bool OnMap(int mapId) => mapId % 100000 is >= 211 and <= 214;

        public static void Build(Transform parent, int mapId)
        {
            // On other maps no objects are created.
            if (!OnMap(mapId)) return;
            var host = new GameObject("ClubWarCurtains");
            host.transform.SetParent(parent, false);
            var curtainHost = host.AddComponent<RanClubWarCurtain>();
            curtainHost.curtains = new RanLightCurtain[Lines.Length];
            for (int i = 0; i < Lines.Length; i++)
            {
                float[] l = Lines[i];
                var lo = new GameObject("CurtainLine" + i);
                lo.transform.SetParent(host.transform, false);
                var line = lo.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.SetPosition(0, new Vector3(l[0], FloorY, l[1]));
                line.SetPosition(1, new Vector3(l[2], FloorY, l[3]));
                line.widthMultiplier = 3.6f;
                line.alignment = LineAlignment.View;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                RanGlowLine.Apply(line, Tint);
                // Each curtain is created only after its line is fully set up, then synced to that
                // line.
                var c = new RanLightCurtain(host.transform, "Curtain" + i, Tint, Height);
                c.Sync(line);
                c.SetVisible(true);
                curtainHost.curtains[i] = c;
            }
        }

        private void Update()
        {
            if (curtains == null) return;
            // One shared time value is passed to every curtain in the frame.
            float now = Time.time;
            foreach (var c in curtains) c?.Tick(now);
        }

        /// <summary>
        /// True when the xz step from a to b touches any curtain segment on a curtained map.
        /// </summary>
        public static bool Blocks(Vector3 a, Vector3 b)
        {
            if (!OnMap(Network.GameSession.MapId)) return false;
            if (a.x == b.x && a.z == b.z) return false;   // same spot: nothing crossed
            foreach (var l in Lines)
                if (Crosses(a.x, a.z, b.x, b.z, l[0], l[1], l[2], l[3]))
                    return true;
            return false;
        }

        /// <summary>
        /// Two-dimensional cross product of (a−o) and (b−o); its sign gives the side of a relative
        /// to line o→b. For example, o(0,0), a(1,0), b(0,1) gives 1.
        /// </summary>
        private static float Cross(float ox, float oz, float ax, float az, float bx, float bz)
            => (ax - ox) * (bz - oz) - (az - oz) * (bx - ox);

        /// <summary>
        /// A proper crossing needs each segment's endpoints strictly on opposite sides of the other
        /// segment.
        /// </summary>
        private static bool Crosses(float ax, float az, float bx, float bz, float cx, float cz, float dx, float dz)
        {
            float d1 = Cross(cx, cz, dx, dz, ax, az), d2 = Cross(cx, cz, dx, dz, bx, bz);
            float d3 = Cross(ax, az, bx, bz, cx, cz), d4 = Cross(ax, az, bx, bz, dx, dz);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            // Ending exactly on the curtain (d2 zero, inside its bounding box) also counts as
            // blocked, while starting on it does not, so a unit standing on the line can step
            // away.
            return d2 == 0 && Mathf.Min(cx, dx) <= bx && bx <= Mathf.Max(cx, dx)
                    && Mathf.Min(cz, dz) <= bz && bz <= Mathf.Max(cz, dz);
        }

        // ------------------------------------------------------------------
        // Movement clipping
        // ------------------------------------------------------------------

        /// <summary>Slide the endpoint back along the approach line until it stops crossing a curtain.</summary>
        public static Vector3 Clip(RanNavMesh nav, Vector3 from, int fromCell, Vector3 resolved, ref int endCell)
        {
            // Steps that cross nothing are returned unchanged.
            if (!Blocks(from, resolved)) return resolved;
            Vector3 travel = resolved - from; travel.y = 0f;
            foreach (var l in Lines)
            {
                if (!Crosses(from.x, from.z, resolved.x, resolved.z, l[0], l[1], l[2], l[3])) continue;
                Vector3 along = new Vector3(l[2] - l[0], 0f, l[3] - l[1]).normalized;
                // Keeps only the part of the travel along the curtain, so the move slides parallel
                // to it. For a curtain along z and travel (10,0,5), the slid point is from +
                // (0,0,5).
                Vector3 backed = from + along * Vector3.Dot(travel, along);
                if (nav != null)
                {
                    // The slid point is re-resolved on the navmesh, and the cell it lands in
                    // becomes the new end cell.
                    Vector3 again = nav.ResolveMotion(from, fromCell, backed, out int cell2);
                    if (Blocks(from, again)) break;      // no reachable free step — stay put
                    endCell = cell2;
                    return again;
                }
                // Without a navmesh, the slid point is used only if it crosses no curtain.
                if (Blocks(from, backed)) break;
                return backed;
            }
            // When no slide is free, the unit stays at its start, in its start cell.
            endCell = fromCell;
            return from;
        }
    }
}
