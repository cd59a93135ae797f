using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanSkillAimShape
    {
        /// <summary>Fixed body size used for the caster and for the strike in the aim readout.</summary>
        public const float BodyRadius = 4f;

        /// <summary>Fixed range added on top of the skill's apply range for a fan.</summary>
        public const float RevisionRange = 20f;

        /// <summary>Body radius assumed for the target at the far edge of a fan.</summary>
        public const float MobBodyRadius = 6f;

        /// <summary>Reach of a fan: the target's body, the strike's body, the skill's apply range and the
        /// fixed range revision.</summary>
        public static float FanRadius(float applyRange, float anchorBody)
        {
            // Example: apply range 30 gives 6 + 4 + 30 + 20 = 60.
            return anchorBody + BodyRadius + applyRange + RevisionRange;
        }

        public static Shape Of(RanSkillTable.Skill skill, int level)
        {
            if (skill == null || skill.Role == "PASSIVE") return NotAimable;

            // Level is clamped to at least 1. A missing level entry leaves angle 0, which becomes
            // a full circle, and pierce 0.
            var lv = skill.At(Mathf.Max(1, level));
            float applyRange = skill.ApplyRangeOf(lv);
            int angle = lv != null ? lv.Angle : 0;
            int pierce = lv != null ? lv.Pierce : 0;

            // Example: a TarRange of 50 gives a reach of 56. An apply range of 30 gives a unit of
            // 36.
            float reach = BodyRadius + skill.TarRange + 2f;
            float unit = BodyRadius + applyRange + 2f;

            float radius = FanRadius(applyRange, MobBodyRadius);
            // No angle means a full circle.
            float half = angle > 0 ? angle * 0.5f : 180f;

            int realm = skill.ImpactRealm;
            int side = skill.ImpactSide;
            switch (skill.ImpactTarget)
            {
                case 0: // TAR_SELF - everything else on a self skill aims elsewhere (buffs, auras).
                    if (realm == 1 && applyRange > 0f)
                        // A SELF skill with a STRIKE is a splash AROUND the caster: the ground read for it
                        // is the ring it will reach, centred on the player.
                        return new Shape(Kind.SelfCircle, unit, unit, unit, 0f, 0);
                    return NotAimable;

                case 1: // TAR_LAND_POINT - placed on a spot: ground traps and marks, and area strikes.
                    if (RanSkillTable.IsGroundTrap(skill))
                        return new Shape(Kind.Ground, reach, Mathf.Max(applyRange, 1f), reach, 0f, 0);
                    switch (realm)
                    {
                        case 0: // a single strike aimed at whatever you picked
                            return new Shape(Kind.Arrow, reach, 0f, reach, 0f, 0);
                        case 1: // CIRCLE
                            return new Shape(Kind.TargetCircle, reach, unit, reach, 0f, 0);
                        case 3: // FAN: a hostile victim selector
                            // Only side 1 yields a fan. Any other side is not aimable.
                            if (side != 1) return NotAimable;
                            return new Shape(Kind.Fan, reach, 0f, radius, half, 0);
                        default:
                            return NotAimable;
                    }

                case 2: // TAR_SPECIFIC - a PENETRABLE line.
                    if (side != 1) return NotAimable;
                    // Length is the apply range plus 10, the corridor half as wide as the apply range.
                    return new Shape(Kind.Line, reach, Mathf.Max(applyRange * 0.5f, BodyRadius), 
                                     8f + applyRange + 2f, 0f, Mathf.Max(1, pierce));

                case 3: // TAR_SPEC_TO_LAND_POINT
                    if (realm == 3)
                        return new Shape(Kind.Fan, reach, 0f, radius, half, 0);
                    if (realm == 1)
                        return new Shape(Kind.TargetCircle, reach, unit, reach, 0f, 0);
                    return NotAimable;

                case 4: // TAR_LAND_POINT_TO_SPEC - you confirm a spot on the ground
                    return new Shape(Kind.Ground, reach, Mathf.Max(applyRange, 1f), reach, 0f, 0);

                default:
                    return NotAimable;
            }
        }

        public static bool CanAim(RanSkillTable.Skill skill, int level) => Of(skill, level).Aimable;

        /// <summary>
        /// Kind None is what makes a shape not aimable. A default Shape is also None, since None is
        /// the first enum value.
        /// </summary>
        public static readonly Shape NotAimable = new Shape(Kind.None, 0f, 0f, 0f, 0f, 0);
        public enum Kind
        {
            None,
            /// <summary>A drag arrow only - the strike lands where you released.</summary>
            Arrow,
            /// <summary>A PENETRABLE bolt: length + corridor width, striking anything inside.</summary>
            Line,
            /// <summary>Swept WEDGE at the caster, rotating about them.</summary>
            Fan,
            /// <summary>A circle on a spot chosen by DRAGGING it onto the field.</summary>
            TargetCircle,
            /// <summary>A circle dropped on the ground where you release.</summary>
            Ground,
            /// <summary>Ring the caster stands in (strike realm CIRCLE on a self target, with a STRIKE).</summary>
            SelfCircle,
        }
        public readonly struct Shape
        {
            public readonly Kind Kind;
            public readonly float Reach, Radius, Length, HalfAngle;
            public readonly int Pierce;
            public Shape(Kind kind, float reach, float radius, float length, float halfAngle, int pierce)
            {
                Kind = kind;
                Reach = reach;
                Radius = radius;
                Length = length;
                HalfAngle = halfAngle;
                Pierce = pierce;
            }
            public bool Aimable => Kind != Kind.None;

            public bool AimsAtGround => Kind == Kind.Ground;
        }
    }
}
