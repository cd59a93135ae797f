/*
 * Builds a path as a list of waypoints and then straightens it against the owning nav mesh. Setup
 * clears the list, stores the mesh, start and end, and adds the start point. AddWayPoint appends
 * intermediate points, and EndPath appends the stored end point, so the calls must run in that
 * order before any query. GetFurthestVisibleWayPoint walks back from the last waypoint to find the
 * furthest one the mesh can see from a vantage index. It may move that waypoint to a turning point
 * computed by the mesh, rewriting the list entry in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A list of waypoints between a start point and an end point, with
    /// furthest-visible-waypoint smoothing against the owning nav mesh.
    /// </summary>
    public sealed class RanNavPath
    {
        public struct Waypoint
        {
            public Vector3 Position;
            public int CellId;
            /// <summary>
            /// Edge index used when asking the mesh for a turning point; start and end points carry
            /// -1.
            /// </summary>
            public int LinkWall;
        }

        private readonly List<Waypoint> waypoints = new List<Waypoint>(32);
        /// <summary>
        /// Set by Setup; every line-of-sight and turning-point query goes through it, so queries
        /// before Setup have no mesh.
        /// </summary>
        private RanNavMesh parent;
        private Waypoint startPoint;
        private Waypoint endPoint;

        public IReadOnlyList<Waypoint> Waypoints => waypoints;
        public int Count => waypoints.Count;
        public Waypoint this[int index] => waypoints[index];

        public void Clear()
        {
            waypoints.Clear();
        }

        public void Setup(RanNavMesh mesh, Vector3 start, int startCell, Vector3 end, int endCell, int expectedWaypoints)
        {
            waypoints.Clear();
            parent = mesh;

            startPoint = new Waypoint { Position = start, CellId = startCell, LinkWall = -1 };
            endPoint = new Waypoint { Position = end, CellId = endCell, LinkWall = -1 };

            // Capacity is only ever raised, never shrunk, so a long path keeps its buffer for
            // later, shorter ones.
            if (expectedWaypoints > waypoints.Capacity)
            {
                waypoints.Capacity = expectedWaypoints;
            }

            waypoints.Add(startPoint);
        }

        public void AddWayPoint(Vector3 point, int cellId, int linkWall)
        {
            waypoints.Add(new Waypoint { Position = point, CellId = cellId, LinkWall = linkWall });
        }

        public void EndPath()
        {
            waypoints.Add(endPoint);
        }

        /// <summary>
        /// Returns the furthest waypoint index the vantage can see, or vantage + 1 when only the
        /// next one is reachable; an index at or past the end comes back as Count or unchanged.
        /// </summary>
        public int GetFurthestVisibleWayPoint(int vantage)
        {
            if (vantage >= waypoints.Count)
            {
                return vantage;
            }

            Waypoint wFrom = waypoints[vantage];
            int firstTarget = vantage + 1;

            if (firstTarget >= waypoints.Count)
            {
                return firstTarget;
            }

            // Scan from the far end downward, so the first hit is the furthest visible waypoint;
            // e.g. Count 5, vantage 1 tests 4, 3, 2, and if none is visible it reaches 1 and
            // returns 2.
            int visible = waypoints.Count - 1;

            while (true)
            {
                if (vantage == visible)
                {
                    return visible + 1;
                }

                if (parent.LineOfSightTest(wFrom.CellId, wFrom.Position, waypoints[visible].CellId, waypoints[visible].Position))
                {
                    if (ChangePositionFurthestVisibleWayPoint(vantage, visible))
                    {
                        return visible;
                    }
                    else
                    {
                        int count = 0;
                        // The visible waypoint's moved position would leave the vantage's sight,
                        // so earlier waypoints are tried instead, without a further line-of-sight
                        // test.
                        return GetFurthestVisibleWayPointChild(vantage, firstTarget, visible - 1, ref count);
                    }
                }

                visible--;
            }
        }

        private int GetFurthestVisibleWayPointChild(int vantage, int firstTarget, int visible, ref int count)
        {
            if (vantage == visible)
            {
                return visible + 1;
            }

            // Caps the recursion at 100 steps, returning whatever index it has reached.
            if (++count > 100)
            {
                return visible;
            }

            if (ChangePositionFurthestVisibleWayPoint(vantage, visible))
            {
                return visible;
            }

            return GetFurthestVisibleWayPointChild(vantage, firstTarget, visible - 1, ref count);
        }

        private bool ChangePositionFurthestVisibleWayPoint(int vantage, int visible)
        {
            int nNext = visible + 1;

            // The last waypoint is the fixed end point, so it is accepted without moving.
            if (nNext >= waypoints.Count)
            {
                return true;
            }

            Waypoint wVan = waypoints[vantage];
            Waypoint wVis = waypoints[visible];
            Waypoint wNext = waypoints[nNext];

            // No turning point means the waypoint stays where it is and still counts as accepted.
            if (!parent.GetTurningPoint(out Vector3 fNewVis, wVis.CellId, wVis.LinkWall, wVan.Position, wNext.Position, endPoint.Position, false))
            {
                return true;
            }

            // Apparently it moved too far forward.
            if (!parent.LineOfSightTest(wVan.CellId, wVan.Position, wVis.CellId, fNewVis))
            {
                return false;
            }

            // Only when a waypoint follows the next one does the code check that the moved point
            // keeps the path ahead visible.
            int nNextNext = nNext + 1;

            if (nNextNext < waypoints.Count)
            {
                bool bLOS = parent.LineOfSightTest(wVis.CellId, fNewVis, wNext.CellId, wNext.Position);

                if (bLOS)
                {
                    if (!parent.GetTurningPoint(out Vector3 fVisNext, wNext.CellId, wNext.LinkWall, wVan.Position, waypoints[nNextNext].Position, endPoint.Position, false))
                    {
                        return true;
                    }

                    bLOS = parent.LineOfSightTest(wVis.CellId, fNewVis, wNext.CellId, fVisNext);
                }

                if (!bLOS)
                {
                    // Either the moved point cannot see the next waypoint or its own turning
                    // point, so the turning point is recomputed with the final flag set to true.
                    if (!parent.GetTurningPoint(out fNewVis, wVis.CellId, wVis.LinkWall, wVan.Position, wNext.Position, endPoint.Position, true))
                    {
                        return true;
                    }
                }
            }

            // Waypoint is a struct, so the changed copy must be stored back into the list.
            wVis.Position = fNewVis;
            waypoints[visible] = wVis;

            return true;
        }
    }
}
