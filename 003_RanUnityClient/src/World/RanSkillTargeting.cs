using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Works out what a skill is cast at before the request goes out: the target it needs, the
    /// ground point of a land skill, and the extra targets of a skill with a multi-target second
    /// part (mobs around the main target, within the linked skill's area).
    /// </summary>
    public static class RanSkillTargeting
    {
        /// <summary>A second-part target: crow kind (0 player, 2 mob) and id.</summary>
        public struct Target
        {
            public int Crow;
            public int Id;

            public Target(int crow, int id)
            {
                Crow = crow;
                Id = id;
            }
        }

        public struct Result
        {
            public bool Ok;
            /// <summary>The ground point the cast carries, or null.</summary>
            public Vector3? LandPoint;
            /// <summary>Why the cast cannot go out; empty when Ok.</summary>
            public string Refusal;
        }

        /// <summary>Most second-part targets one cast carries (as the request allows).</summary>
        public const int MaxSecondTargets = 24;

        public static Result Select(RanSkillTable.Skill skill, int level, int targetId, bool targetIsPlayer,
            Vector3 castPosition, Vector3? landPoint)
        {
            var r = new Result { Ok = true, LandPoint = landPoint, Refusal = string.Empty };
            if (skill == null)
            {
                r.Ok = false;
                r.Refusal = "unknown skill";
                return r;
            }
            switch (skill.ImpactTarget)
            {
                case RanSkillTable.TarLand:
                    // A land skill needs a point: the chosen one, else the target's feet.
                    if (r.LandPoint == null)
                    {
                        Vector3? at = PositionOf(targetId, targetIsPlayer);
                        if (at == null)
                        {
                            r.Ok = false;
                            r.Refusal = "no ground point";
                            return r;
                        }
                        r.LandPoint = RanLandAim.DropToGround(at.Value, castPosition.y);
                    }
                    break;
                case RanSkillTable.TarSpec:
                case RanSkillTable.TarSelfToSpec:
                    // A ground trap placed on a point needs no target.
                    if (RanSkillTable.IsGroundTrap(skill) && r.LandPoint != null) break;
                    if (targetId == 0)
                    {
                        r.Ok = false;
                        r.Refusal = "no target";
                        return r;
                    }
                    if (PositionOf(targetId, targetIsPlayer) == null && !(targetIsPlayer && targetId == GameSession.ChaNum))
                    {
                        r.Ok = false;
                        r.Refusal = "target not in sight";
                        return r;
                    }
                    break;
            }
            return r;
        }

        /// <summary>
        /// Mobs around the main target that a multi-target second part also hits, nearest first,
        /// the main target left out.
        /// </summary>
        public static List<Target> SecondTargets(RanSkillTable.Skill skill, int level, int targetId, bool targetIsPlayer)
        {
            var list = new List<Target>();
            RanSkillTable.Skill sub = skill?.SubSkill;
            WorldNet net = WorldNet.Instance;
            if (sub == null || net == null || targetId == 0) return list;
            Vector3? centre = PositionOf(targetId, targetIsPlayer);
            if (centre == null) return list;
            RanSkillTable.LevelData data = sub.At(level);
            float radius = data != null && data.Range > 0 ? data.Range * 0.1f : sub.TarRange;
            int wanted = data != null && data.Targets > 0 ? data.Targets : MaxSecondTargets;
            var found = new List<(int gaeaId, Vector3 pos)>();
            net.CollectMobsInRadius(centre.Value, radius, found);
            found.Sort((a, b) => (a.pos - centre.Value).sqrMagnitude.CompareTo((b.pos - centre.Value).sqrMagnitude));
            foreach (var (id, _) in found)
            {
                if (list.Count >= Mathf.Min(wanted, MaxSecondTargets)) break;
                if (!targetIsPlayer && id == targetId) continue;
                list.Add(new Target(2, id));
            }
            return list;
        }

        /// <summary>
        /// Whether <paramref name="at"/> lies in the fan of <paramref name="length"/> opening from
        /// <paramref name="from"/> along <paramref name="dir"/>; <paramref name="cosHalf"/> is the
        /// cosine of the half angle (-1 for a full circle). Measured flat.
        /// </summary>
        public static bool InFan(Vector3 from, Vector3 dir, float length, float cosHalf, Vector3 at, out float distance)
        {
            Vector3 off = at - from;
            off.y = 0f;
            distance = off.magnitude;
            if (distance > length) return false;
            if (distance < 0.001f || cosHalf <= -1f) return true;
            Vector3 flatDir = dir;
            flatDir.y = 0f;
            if (flatDir.sqrMagnitude < 0.0001f) return true;
            return Vector3.Dot(off / distance, flatDir.normalized) >= cosHalf;
        }

        private static Vector3? PositionOf(int id, bool isPlayer)
        {
            if (id == 0) return null;
            if (isPlayer)
            {
                if (id == GameSession.ChaNum)
                    return PlayerMovement.LocalPlayer != null ? PlayerMovement.LocalPlayer.transform.position : (Vector3?)null;
                RemotePlayer remote = RemotePlayerManager.Instance?.GetPlayer(id);
                return remote != null ? remote.transform.position : (Vector3?)null;
            }
            return WorldNet.Instance != null ? WorldNet.Instance.MobPosition(id) : null;
        }
    }
}
