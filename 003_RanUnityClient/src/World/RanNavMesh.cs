using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A level's walkable surface: triangle cells on the XZ plane, each wall either linked to the
    /// neighbouring cell that shares it or closed. Read from <c>Resources/NavMesh/&lt;map asset&gt;</c>
    /// (JSON: <c>verts</c> as x,y,z triples, <c>cells</c> as vertex index triples); the links are
    /// found from the shared edges. Wall i of a cell runs from its vertex i to vertex i+1.
    /// </summary>
    public sealed class RanNavMesh
    {
        [Serializable] private sealed class File { public float[] verts; public int[] cells; }

        private sealed class Cell
        {
            public readonly int[] V = new int[3];
            public readonly int[] Link = { -1, -1, -1 };
            public Vector3 Center;
        }

        private Vector3[] verts;
        private Cell[] cells;

        private static readonly Dictionary<string, RanNavMesh> cache = new Dictionary<string, RanNavMesh>(StringComparer.OrdinalIgnoreCase);

        public int CellCount => cells.Length;

        /// <summary>The map's mesh, or null when none was exported for it. Loaded once per map.</summary>
        public static RanNavMesh Load(string mapAsset)
        {
            if (string.IsNullOrEmpty(mapAsset)) return null;
            if (cache.TryGetValue(mapAsset, out RanNavMesh known)) return known;
            RanNavMesh mesh = null;
            TextAsset asset = Resources.Load<TextAsset>("NavMesh/" + mapAsset);
            if (asset != null)
            {
                try { mesh = Parse(JsonUtility.FromJson<File>(asset.text)); }
                catch (Exception e) { Debug.LogWarning($"[RanNavMesh] NavMesh/{mapAsset} is unreadable: {e.Message}"); }
            }
            if (mesh == null) RanRuntimeCounters.Inc(RanCounter.NoNavmesh, mapAsset);
            cache[mapAsset] = mesh;
            return mesh;
        }

        private static RanNavMesh Parse(File f)
        {
            if (f?.verts == null || f.cells == null || f.verts.Length < 9 || f.cells.Length < 3) return null;
            var m = new RanNavMesh();
            m.verts = new Vector3[f.verts.Length / 3];
            for (int i = 0; i < m.verts.Length; i++)
                m.verts[i] = new Vector3(f.verts[i * 3], f.verts[i * 3 + 1], f.verts[i * 3 + 2]);
            int n = f.cells.Length / 3;
            m.cells = new Cell[n];
            var edges = new Dictionary<long, (int cell, int wall)>();
            for (int c = 0; c < n; c++)
            {
                var cell = new Cell();
                for (int k = 0; k < 3; k++)
                {
                    int vi = f.cells[c * 3 + k];
                    if (vi < 0 || vi >= m.verts.Length) return null;
                    cell.V[k] = vi;
                }
                cell.Center = (m.verts[cell.V[0]] + m.verts[cell.V[1]] + m.verts[cell.V[2]]) / 3f;
                m.cells[c] = cell;
                for (int k = 0; k < 3; k++)
                {
                    int a = cell.V[k], b = cell.V[(k + 1) % 3];
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (edges.TryGetValue(key, out var other))
                    {
                        cell.Link[k] = other.cell;
                        m.cells[other.cell].Link[other.wall] = c;
                    }
                    else edges[key] = (c, k);
                }
            }
            return m;
        }

        // ------------------------------------------------------------------ geometry (XZ)

        private static float Cross(Vector3 o, Vector3 a, Vector3 b)
            => (a.x - o.x) * (b.z - o.z) - (a.z - o.z) * (b.x - o.x);

        private Vector3 P(int cell, int k) => verts[cells[cell].V[k]];

        public bool Contains(int cell, Vector3 p)
        {
            Vector3 a = P(cell, 0), b = P(cell, 1), c = P(cell, 2);
            float d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
            const float eps = 1e-4f;
            bool neg = d1 < -eps || d2 < -eps || d3 < -eps;
            bool pos = d1 > eps || d2 > eps || d3 > eps;
            return !(neg && pos);
        }

        /// <summary>The cell holding the point, else the cell whose centre lies nearest; -1 for an empty mesh.</summary>
        public int NearestCell(Vector3 p)
        {
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < cells.Length; i++)
            {
                if (Contains(i, p)) return i;
                Vector3 d = cells[i].Center - p; d.y = 0f;
                if (d.sqrMagnitude < bestD) { bestD = d.sqrMagnitude; best = i; }
            }
            return best;
        }

        /// <summary>Height of the cell's plane under the point.</summary>
        public float HeightAt(int cell, Vector3 p)
        {
            if (cell < 0 || cell >= cells.Length) return p.y;
            Vector3 a = P(cell, 0), b = P(cell, 1), c = P(cell, 2);
            float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(den) < 1e-6f) return cells[cell].Center.y;
            float wa = ((b.z - c.z) * (p.x - c.x) + (c.x - b.x) * (p.z - c.z)) / den;
            float wb = ((c.z - a.z) * (p.x - c.x) + (a.x - c.x) * (p.z - c.z)) / den;
            return wa * a.y + wb * b.y + (1f - wa - wb) * c.y;
        }

        /// <summary>The point itself when inside the cell, else the nearest point on its rim.</summary>
        public Vector3 ClampToCell(int cell, Vector3 p)
        {
            if (cell < 0 || Contains(cell, p)) return p;
            Vector3 best = p;
            float bestD = float.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                Vector3 q = ClosestOnSegment(P(cell, k), P(cell, (k + 1) % 3), p);
                Vector3 d = q - p; d.y = 0f;
                if (d.sqrMagnitude < bestD) { bestD = d.sqrMagnitude; best = q; }
            }
            // Pulled a hair toward the centre, so the point tests as inside.
            Vector3 toCenter = cells[cell].Center - best; toCenter.y = 0f;
            best += toCenter * 0.001f;
            best.y = p.y;
            return best;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a; ab.y = 0f;
            float len = ab.sqrMagnitude;
            if (len < 1e-8f) return a;
            Vector3 ap = p - a; ap.y = 0f;
            float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / len);
            return a + (b - a) * t;
        }

        /// <summary>Where the segment p-q crosses the wall a-b, as the fraction along p-q; false when it does not.</summary>
        private static bool SegmentCross(Vector3 p, Vector3 q, Vector3 a, Vector3 b, out float t)
        {
            t = 0f;
            float rx = q.x - p.x, rz = q.z - p.z, sx = b.x - a.x, sz = b.z - a.z;
            float den = rx * sz - rz * sx;
            if (Mathf.Abs(den) < 1e-9f) return false;
            float qpx = a.x - p.x, qpz = a.z - p.z;
            t = (qpx * sz - qpz * sx) / den;
            float u = (qpx * rz - qpz * rx) / den;
            return t >= -1e-5f && t <= 1f + 1e-5f && u >= -1e-5f && u <= 1f + 1e-5f;
        }

        /// <summary>
        /// Walks the segment from cell to cell. Returns the cell reached and, when a closed wall
        /// stops it, that wall and the fraction of the segment travelled.
        /// </summary>
        private int Walk(int cell, Vector3 from, Vector3 to, out int blockedWall, out float travelled)
        {
            blockedWall = -1;
            travelled = 1f;
            int previous = -1;
            for (int guard = 0; guard < cells.Length + 4 && cell >= 0; guard++)
            {
                if (Contains(cell, to)) return cell;
                int exitWall = -1;
                float exitT = -1f;
                for (int k = 0; k < 3; k++)
                {
                    if (cells[cell].Link[k] == previous && previous >= 0) continue;
                    Vector3 a = P(cell, k), b = P(cell, (k + 1) % 3);
                    // Only a wall with the target on its far side can be the way out.
                    if (Cross(a, b, to) * Cross(a, b, cells[cell].Center) > 0f) continue;
                    if (SegmentCross(from, to, a, b, out float t) && t > exitT) { exitT = t; exitWall = k; }
                }
                if (exitWall < 0) return cell;
                int next = cells[cell].Link[exitWall];
                if (next < 0)
                {
                    blockedWall = exitWall;
                    travelled = Mathf.Clamp01(exitT);
                    return cell;
                }
                previous = cell;
                cell = next;
            }
            return cell;
        }

        /// <summary>
        /// Where a move from <paramref name="from"/> toward <paramref name="to"/> ends on the mesh:
        /// the target itself when reachable, else a slide along the closed wall that stops it.
        /// </summary>
        public Vector3 ResolveMotion(Vector3 from, int fromCell, Vector3 to, out int endCell)
        {
            if (fromCell < 0 || fromCell >= cells.Length) fromCell = NearestCell(from);
            endCell = fromCell;
            if (fromCell < 0) return to;
            int cell = Walk(fromCell, from, to, out int wall, out float t);
            if (wall < 0) { endCell = cell; return to; }

            Vector3 hit = Vector3.Lerp(from, to, Mathf.Max(0f, t - 0.01f));
            Vector3 a = P(cell, wall), b = P(cell, (wall + 1) % 3);
            Vector3 along = b - a; along.y = 0f;
            Vector3 rest = to - hit; rest.y = 0f;
            Vector3 slid = hit;
            if (along.sqrMagnitude > 1e-8f)
            {
                along.Normalize();
                slid = hit + along * Vector3.Dot(rest, along);
            }
            int slideCell = Walk(cell, hit, slid, out int wall2, out float t2);
            if (wall2 >= 0) slid = Vector3.Lerp(hit, slid, Mathf.Max(0f, t2 - 0.01f));
            endCell = slideCell;
            return ClampToCell(slideCell, slid);
        }

        /// <summary>True when a straight walk from one point reaches the other without meeting a closed wall.</summary>
        public bool LineOfSightTest(int fromCell, Vector3 from, int toCell, Vector3 to)
        {
            if (fromCell < 0 || toCell < 0) return true;
            if (fromCell == toCell) return true;
            int reached = Walk(fromCell, from, to, out int wall, out _);
            return wall < 0 && reached == toCell;
        }

        /// <summary>
        /// The point on a waypoint's link wall where the line from the vantage toward the next
        /// point (toward the end point when <paramref name="final"/>) crosses it, kept a little
        /// inside the wall's ends. False when the waypoint sits on no wall.
        /// </summary>
        public bool GetTurningPoint(out Vector3 point, int cell, int linkWall, Vector3 vantage, Vector3 next, Vector3 end, bool final)
        {
            point = Vector3.zero;
            if (cell < 0 || cell >= cells.Length || linkWall < 0 || linkWall > 2) return false;
            Vector3 a = P(cell, linkWall), b = P(cell, (linkWall + 1) % 3);
            Vector3 aim = final ? end : next;
            float rx = aim.x - vantage.x, rz = aim.z - vantage.z, sx = b.x - a.x, sz = b.z - a.z;
            float den = rx * sz - rz * sx;
            float u;
            if (Mathf.Abs(den) < 1e-9f)
            {
                u = 0.5f;
            }
            else
            {
                float qpx = a.x - vantage.x, qpz = a.z - vantage.z;
                u = (qpx * rz - qpz * rx) / den;
            }
            u = Mathf.Clamp(u, 0.1f, 0.9f);
            point = a + (b - a) * u;
            return true;
        }

        /// <summary>A* over the cells; the path's inner waypoints sit on the middles of the walls it crosses.</summary>
        public bool FindPath(RanNavPath path, Vector3 start, int startCell, Vector3 end, int endCell)
        {
            if (startCell < 0 || endCell < 0) return false;
            int n = cells.Length;
            var g = new float[n];
            var from = new int[n];
            var fromWall = new int[n];
            var closed = new bool[n];
            for (int i = 0; i < n; i++) { g[i] = float.MaxValue; from[i] = -1; fromWall[i] = -1; }
            var open = new List<int> { startCell };
            g[startCell] = 0f;
            bool found = startCell == endCell;
            while (!found && open.Count > 0)
            {
                int bi = 0;
                float bf = float.MaxValue;
                for (int i = 0; i < open.Count; i++)
                {
                    float f = g[open[i]] + Vector3.Distance(cells[open[i]].Center, end);
                    if (f < bf) { bf = f; bi = i; }
                }
                int c = open[bi];
                open.RemoveAt(bi);
                if (c == endCell) { found = true; break; }
                closed[c] = true;
                for (int k = 0; k < 3; k++)
                {
                    int nb = cells[c].Link[k];
                    if (nb < 0 || closed[nb]) continue;
                    float cost = g[c] + Vector3.Distance(cells[c].Center, cells[nb].Center);
                    if (cost >= g[nb]) continue;
                    g[nb] = cost;
                    from[nb] = c;
                    fromWall[nb] = k;
                    if (!open.Contains(nb)) open.Add(nb);
                }
            }
            if (!found) return false;

            var chain = new List<int>();
            for (int c = endCell; c != startCell && c >= 0; c = from[c]) chain.Add(c);
            chain.Reverse();
            path.Setup(this, start, startCell, end, endCell, chain.Count + 2);
            foreach (int c in chain)
            {
                int prev = from[c];
                int wall = fromWall[c];
                Vector3 mid = (P(prev, wall) + P(prev, (wall + 1) % 3)) * 0.5f;
                path.AddWayPoint(mid, prev, wall);
            }
            path.EndPath();
            return true;
        }
    }
}
