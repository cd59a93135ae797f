using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The text lines of the skill tooltip's effect part: the basic effect, the impact add-ons,
    /// the special (spec) rows and the skills a spec links to. The names of the effect kinds come
    /// from the comment table (SKILL_BASIC_TYPE, IMPACT_ADDON, SPEC_ADDON); the numbers are
    /// filled into printf templates the way the game's own texts are written.
    /// </summary>
    public static class RanSkillSpecText
    {
        /// <summary>One spec row of a skill at one level (0-based index).</summary>
        public struct SpecRow
        {
            public int Row;
            public int Type;
            public float V1;
            public float V2;
            public int Flag;
            public int NativeId;
            public int LinkId;
        }

        /// <summary>
        /// Impact add-on types whose value is a rate kept as a fraction (0.1 = 10%). Shown ×100.
        /// </summary>
        private static readonly HashSet<int> AddonRates = new HashSet<int> { 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 };

        /// <summary>Spec types whose first value is a fraction shown as a percentage.</summary>
        private static readonly HashSet<int> SpecRatesV1 = new HashSet<int> { 14, 17, 18, 19, 21, 22, 23, 24, 31, 32, 33 };

        /// <summary>Spec types whose second value is a fraction shown as a percentage.</summary>
        private static readonly HashSet<int> SpecRatesV2 = new HashSet<int> { 1, 2, 3, 4, 5, 53 };

        /// <summary>Fills a printf template ("%s", "%d", "%2.1f", "%%") with the arguments.</summary>
        public static string Format(string template, params object[] args)
        {
            if (string.IsNullOrEmpty(template)) return string.Empty;
            return RanItemCustom.Printf(template, args);
        }

        /// <summary>The game text of <paramref name="key"/> filled with the arguments.</summary>
        public static string Fmt(string key, params object[] args)
        {
            return Format(RanGameText.Get(key), args);
        }

        /// <summary>The value at a 0-based level index, clamped to the row; 0 for an empty row.</summary>
        public static float At(float[] values, int index)
        {
            if (values == null || values.Length == 0) return 0f;
            return values[Mathf.Clamp(index, 0, values.Length - 1)];
        }

        public static float ScaleImpactAddon(int type) => AddonRates.Contains(type) ? 100f : 1f;

        public static float ScaleVar1(int type) => SpecRatesV1.Contains(type) ? 100f : 1f;

        public static float ScaleVar2(int type) => SpecRatesV2.Contains(type) ? 100f : 1f;

        public static SpecRow RowOf(RanSkillTable.Skill skill, int row, int level)
        {
            var r = new SpecRow { Row = row, NativeId = -1, LinkId = -1 };
            if (skill?.Specs == null || row < 0 || row >= skill.Specs.Length) return r;
            var (type, v1, v2) = skill.Specs[row];
            r.Type = type;
            r.V1 = At(v1, level);
            r.V2 = At(v2, level);
            r.Flag = skill.SpecFlagAt(row, level);
            r.NativeId = skill.SpecNativeIdAt(row, level);
            r.LinkId = skill.SpecLinkIdAt(row, level);
            return r;
        }

        /// <summary>
        /// The basic effect line: "name : value" with the duration when the effect lasts. An
        /// empty string when there is nothing to say (value 0).
        /// </summary>
        public static string Basic(int basicType, string role, float life, float value)
        {
            if (value == 0f) return string.Empty;
            string name = RanComment.GetOrNull("SKILL_BASIC_TYPE", basicType) ?? RanGameWord.Get("SKILL_BASIC_INFO", 13);
            string amount = value > 0f ? "+" + Number(value) : Number(value);
            // A passive skill lasts as long as it is learned; only timed effects show a duration.
            if (life > 0f && role != "PASSIVE")
                return Format("%s : %s (%s)", name, amount, Seconds(life));
            return Format("%s : %s", name, amount);
        }

        /// <summary>One impact add-on line, from its table value and its shown value.</summary>
        public static string Impact(float life, float original, float scaled, string role, int type)
        {
            if (type <= 0 || original == 0f) return string.Empty;
            string name = RanComment.GetOrNull("IMPACT_ADDON", type) ?? ("#" + type);
            string amount = (scaled > 0f ? "+" : string.Empty) + Number(scaled)
                + (ScaleImpactAddon(type) > 1f ? "%" : string.Empty);
            if (life > 0f && role != "PASSIVE")
                return Format("%s : %s (%s)", name, amount, Seconds(life));
            return Format("%s : %s", name, amount);
        }

        /// <summary>
        /// One spec line. <paramref name="linked"/> is set for the rows of kind 99 that stand for
        /// another skill; a counter-attack row notes whether the damage is applied.
        /// </summary>
        public static string Special(float life, float value1, float value2, SpecRow row, int impactTarget,
            bool linked, RanSkillTable.Skill.CounterAttackRow counter)
        {
            if (row.Type <= 0) return string.Empty;
            if (linked)
            {
                RanSkillTable.Skill link = SkillOf(row.LinkId >= 0 ? row.LinkId : row.NativeId);
                if (link == null) return string.Empty;
                return Format("%s Lv.%d", link.Name, Mathf.Max(1, (int)value2));
            }
            if (value1 == 0f && value2 == 0f) return string.Empty;
            string name = RanComment.GetOrNull("SPEC_ADDON", row.Type) ?? ("#" + row.Type);
            var parts = new List<string>(2);
            if (value1 != 0f) parts.Add(Number(value1) + (ScaleVar1(row.Type) > 1f ? "%" : string.Empty));
            if (value2 != 0f) parts.Add(Number(value2) + (ScaleVar2(row.Type) > 1f ? "%" : string.Empty));
            string text = Format("%s : %s", name, string.Join(" / ", parts));
            if (life > 0f) text += " (" + Seconds(life) + ")";
            // A counter-attack spec tells whether the returned hit does damage.
            if (counter.Specs != null && Array.IndexOf(counter.Specs, row.Type) >= 0)
                text += counter.DamageApply ? Tr.T(" · สะท้อนความเสียหาย") : Tr.T(" · สะท้อนผล");
            // A self-only skill never targets others, so the rate applies to the caster alone.
            if (impactTarget == RanSkillTable.TarSelf && row.Flag != 0) text += Tr.T(" (ตัวเอง)");
            return text;
        }

        /// <summary>The names of the skills the spec rows link to at this level, in row order.</summary>
        public static List<string> Link(RanSkillTable.Skill skill, int level)
        {
            var lines = new List<string>();
            if (skill?.Specs == null) return lines;
            for (int i = 0; i < skill.Specs.Length; i++)
            {
                int id = skill.SpecLinkIdAt(i, level);
                if (id < 0) continue;
                RanSkillTable.Skill link = SkillOf(id);
                if (link != null && !lines.Contains(link.Name)) lines.Add(link.Name);
            }
            return lines;
        }

        /// <summary>
        /// A linked skill id packs the main id in the low 16 bits and the sub id in the high 16,
        /// as the table's multi-target link does.
        /// </summary>
        private static RanSkillTable.Skill SkillOf(int packed)
        {
            if (packed < 0) return null;
            uint id = (uint)packed;
            return RanSkillTable.Get((int)(id & 0xffffu), (int)((id >> 16) & 0xffffu));
        }

        private static string Number(float value)
        {
            return RanTextFormat.CutZero(value, 2);
        }

        private static string Seconds(float life)
        {
            return RanTextFormat.CutZero(life, 1) + RanGameWord.Get("WAITSERVER_TIMELEFT_UNIT", 0);
        }
    }
}
