using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The client's own check before a skill request goes out: the map, the weapon in hand, the
    /// costs against the character's HP/MP/SP/CP, the target and its distance. The server checks
    /// again; this only spares a request that would be refused and names the reason.
    /// </summary>
    public static class RanSkillCheck
    {
        public enum Result
        {
            Ok,
            /// <summary>Not enough SP: the cast still goes out (the server decides).</summary>
            NotSp,
            NotHp,
            NotMp,
            NotCp,
            /// <summary>The weapon in hand does not fit the skill.</summary>
            NotItem,
            NoTarget,
            TargetDead,
            TargetTooFar,
            /// <summary>Refused for a reason held in <see cref="LastFailReason"/> (or the peace zone).</summary>
            Failed,
        }

        /// <summary>Whether the last <see cref="Result.Failed"/> came from a peace zone.</summary>
        public static bool LastFailWasPeaceZone { get; private set; }

        /// <summary>Words for the last <see cref="Result.Failed"/>; empty when there are none.</summary>
        public static string LastFailReason { get; private set; } = string.Empty;

        /// <summary>
        /// Checks one cast. <paramref name="extraReach"/> is added to the skill's reach (body
        /// sizes); <paramref name="groundPoint"/> says the skill lands on a chosen point and needs
        /// no target.
        /// </summary>
        public static Result Check(RanSkillTable.Skill skill, int level, int mapId, int target, bool targetAlive,
            float distance, float extraReach, int hp, int mp, int sp, int cp, bool groundPoint)
        {
            LastFailWasPeaceZone = false;
            LastFailReason = string.Empty;
            if (skill == null)
            {
                LastFailReason = Tr.T("ไม่รู้จักสกิลนี้");
                return Result.Failed;
            }

            // Hostile skills are not used in a peace zone.
            if (skill.ImpactSide == RanSkillTable.SideEnemy && RanMapCatalog.IsPeaceZone(mapId))
            {
                LastFailWasPeaceZone = true;
                return Result.Failed;
            }

            if (RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None) return Result.NotItem;

            RanSkillTable.LevelData data = skill.At(level);
            if (data != null)
            {
                // HP is paid from what is left above 1: a cast never kills its caster.
                if (data.UseHp > 0 && hp <= data.UseHp) return Result.NotHp;
                if (data.UseMp > 0 && mp < data.UseMp) return Result.NotMp;
                if (data.UseCp > 0 && cp < data.UseCp) return Result.NotCp;
            }

            // Skills on the caster, on the ground or on a chosen point need no target.
            bool needsTarget = skill.ImpactTarget == RanSkillTable.TarSpec
                || skill.ImpactTarget == RanSkillTable.TarSelfToSpec;
            if (needsTarget && !groundPoint)
            {
                if (target == 0) return Result.NoTarget;
                // A resurrect skill is aimed at the dead.
                if (!targetAlive && !skill.IsResurrect) return Result.TargetDead;
                float reach = skill.TarRange + extraReach;
                if (distance > reach) return Result.TargetTooFar;
            }

            // SP last: every other need is met, and SP alone does not stop the request.
            if (data != null && data.UseSp > 0 && sp < data.UseSp) return Result.NotSp;
            return Result.Ok;
        }

        /// <summary>The game text key of a refusal, or null for results that show no line.</summary>
        public static string MessageKey(Result result)
        {
            switch (result)
            {
                case Result.NotHp: return "SKILL_NOTHP";
                case Result.NotMp: return "SKILL_NOTMP";
                case Result.NotCp: return "SKILL_NOTCP";
                case Result.NotItem: return "SKILL_NOTITEM";
                case Result.NoTarget: return "NOTARGET_SKILL";
                case Result.TargetDead: return "NOTARGET_SKILL";
                default: return null;
            }
        }
    }
}
