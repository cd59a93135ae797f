using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Finds a specific crow among the live mobs.
    ///
    /// Mobs are the children of the "Mobs" container. Their names carry the identity:
    /// "Mob_{GaeaId}_crow{CrowID}".
    /// </summary>
    public static class RanCrowScan
    {
        private const string Prefix = "Mob_";
        private const string Sep = "_crow";

        public static Transform MobsRoot()
        {
            var wn = WorldNet.Instance;
            // The Mobs container lives under the world instance's parent.
            return wn != null && wn.transform.parent != null ? wn.transform.parent.Find("Mobs") : null;
        }

        /// <summary>
        /// "Mob_12_crow34" gives gaeaId 12 and crowId 34; both parts must parse whole as ints, so
        /// any trailing text fails.
        /// </summary>
        public static bool Parse(string name, out int gaeaId, out int crowId)
        {
            gaeaId = crowId = 0;
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Prefix)) return false;
            // Searches ordinally from after the prefix, so the first "_crow" after the gaea id is
            // the split point.
            int sep = name.IndexOf(Sep, Prefix.Length, System.StringComparison.Ordinal);
            if (sep < 0) return false;
            return int.TryParse(name.Substring(Prefix.Length, sep - Prefix.Length), out gaeaId)
                && int.TryParse(name.Substring(sep + Sep.Length), out crowId);
        }

        /// <summary>0 when that mob is not a crow.</summary>
        public static int CrowIdOf(int gaeaId)
        {
            var t = WorldNet.Instance?.MobRoot(gaeaId);
            return t != null && Parse(t.name, out _, out int crow) ? crow : 0;
        }

        /// <summary>
        /// Nearest live mob inside <paramref name="within"/> wearing one of the given crows, by world-space XZ.
        /// A positive <paramref name="leash"/> also drops mobs farther than it from <paramref name="anchor"/>, on XZ.
        /// </summary>
        public static int Nearest(ICollection<int> crowIds, Vector3 from, float within,
                                  bool mobsOnly, Vector3 anchor, float leash, out Vector3 position)
        {
            position = Vector3.zero;
            var root = MobsRoot();
            var wn = WorldNet.Instance;
            // A null or empty crow set returns 0 without scanning.
            if (root == null || wn == null || crowIds == null || crowIds.Count == 0) return 0;

            int best = 0;
            // Seeding with within squared keeps only mobs strictly closer than within; an equal
            // distance keeps the earlier child.
            float bestSq = within * within;
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                if (!Parse(child.name, out int gid, out int crow)) continue;
                if (!crowIds.Contains(crow)) continue;
                // Without mobsOnly, any active child with a matching name counts, alive or not.
                if (mobsOnly && !wn.IsMobAlive(gid)) continue;
                var p = child.position;

                if (leash > 0f)
                {
                    // The leash is measured from anchor, independently of the within radius around
                    // from.
                    var a = p - anchor; a.y = 0f;
                    if (a.magnitude > leash) continue;
                }

                var d = p - from; d.y = 0f;
                float sq = d.sqrMagnitude;
                if (sq >= bestSq) continue;
                bestSq = sq;
                best = gid;
                position = p;
            }
            // 0 with position left at zero when nothing qualified.
            return best;
        }
    }
}
