/*
 * Turns one skill table entry and a rank into an ordered list of styled tooltip lines. Build is
 * the only public entry point. It resolves the level data for the rank, then appends sections in a
 * fixed order: name, grade and element, type, weapon, cost and cooldown, optional learn
 * requirements, area, basic effect, addons, specs, state blow and links. A distinct sub-skill's
 * addon, spec and blow sections follow under their own heading, and the filled-in description
 * comes last. Requirement lines compare the skill's learn step with live GameSession values.
 * FillDescription substitutes printf-style placeholders with addon and spec values chosen by
 * nearby keywords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>Builds the web-client skill tooltip from table/skill1.lua GLOBALS.</summary>
    public static class RanSkillTooltip
    {
        /// <summary>
        /// Style tag that the renderer reads for each line; Requirement marks a met learn
        /// condition, and Unmet marks a condition or weapon check the current character fails.
        /// </summary>
        public enum Kind
        {
            Normal,
            Heading,
            Effect,
            Requirement,
            Unmet,
            Description
        }

        /// <summary>
        /// Immutable pair of display text and style; Build returns these in display order.
        /// </summary>
        public readonly struct Line
        {
            public readonly string Text;
            public readonly Kind Style;

            public Line(string text, Kind style)
            {
                Text = text;
                Style = style;
            }
        }

        /// <summary>
        /// Codes compared against skill.ImpactTarget in AddLabel4; any other value produces no area
        /// text.
        /// </summary>
        private const int TarSelf = 0;   // EMIM_SELF
        private const int TarSpec = 1;   // EMIM_TAR
        private const int TarSelfToSpec = 2;
        private const int TarZone = 3;
        private const int TarLand = 4;

        /// <summary>
        /// Realm codes used by AddLabel4; value 2 has no constant, so such skills get no area line.
        /// </summary>
        private const int RealmSelf = 0;
        private const int RealmZone = 1;
        private const int RealmFanwize = 3;

        /// <summary>
        /// SideEnemy is compared in AddLabel4, while Side() maps the same 0/1/other values to key
        /// suffixes with literals.
        /// </summary>
        private const int SideParty = 0;   // skill1.lua: 0 아군 HP
        private const int SideEnemy = 1;   // 1 적 MP
        private const int SideAnybody = 2; // 2 모두 SP

        private const int ForHp = 0;
        private const int ForMp = 1;
        private const int ForSp = 2;

        /// <summary>
        /// Weapon slot value that, like 0, means the skill has no weapon requirement in AddLabel2.
        /// </summary>
        private const int SkillAttNoCare = 25;

        /// <summary>
        /// Level cap that LevelScaledNote divides by to scale a spec value linearly with the
        /// player's level.
        /// </summary>
        private const float ServerMaxLevel = 260f;

        /// <summary>
        /// At receives the rank clamped to at least 1, while the later helpers receive the
        /// zero-based index rank-1 clamped to 0. Rank 3 gives At(3) and index 2; rank 0 gives At(1)
        /// and index 0, so an unlearned skill shows its first level.
        /// </summary>
        public static List<Line> Build(RanSkillTable.Skill skill, int rank, bool showRequirements)
        {
            var lines = new List<Line>();
            // A null skill yields an empty list rather than null, so callers can iterate the
            // result unconditionally.
            if (skill == null) return lines;

            int index = Math.Max(rank - 1, 0);
            RanSkillTable.LevelData level = skill.At(Math.Max(rank, 1));

            // Each helper only appends, so the call order here is the display order.
            AddName(lines, skill, rank);
            AddLabel1(lines, skill);
            AddLabel2(lines, skill, level, rank);
            if (showRequirements) AddLabel3(lines, skill, rank);
            AddLabel4(lines, skill, level);
            AddLabel5(lines, skill, level);
            AddLabel5_1(lines, skill, index);
            AddLabel5_2(lines, skill, index);
            AddLabel6(lines, skill, index);
            AddLabel7(lines, skill, index);

            RanSkillTable.Skill sub = skill.SubSkill;
            // The reference check stops a skill whose SubSkill points back to itself from listing
            // its own effects twice.
            if (sub != null && !ReferenceEquals(sub, skill))
            {
                // The heading is inserted at the recorded position only when the sub-skill
                // sections added something, so it sits directly above them and never appears
                // alone.
                int start = lines.Count;
                AddLabel5_1(lines, sub, index);
                AddLabel5_2(lines, sub, index);
                AddLabel6(lines, sub, index);
                if (lines.Count > start) lines.Insert(start, new Line(RanLanguage.IsThai ? "+ ผลเพิ่มเติม: " + sub.Name : "+ Also: " + sub.Name, Kind.Heading));
            }

            // The description is appended after any sub-skill block so it stays the last line.
            AddLabel8(lines, skill, index);
            return lines;
        }

        private static void AddName(List<Line> lines, RanSkillTable.Skill skill, int rank)
        {
            // Rank 0 shows the bare name; rank 5 shows "Name (5Lv)".
            string text = rank > 0 ? string.Format("{0} ({1}Lv)", skill.Name, rank) : skill.Name;
            lines.Add(new Line(text, Kind.Heading));
        }

        private static void AddLabel1(List<Line> lines, RanSkillTable.Skill skill)
        {
            // A character in the range U+0E00 to U+0E7F marks the localized word as Thai script,
            // which switches the line to a different word order.
            string element = RanComment.Get("ELEMENT", skill.Element);
            string basic = RanGameWord.Get("SKILL_BASIC_INFO", 1) ?? string.Empty;
            bool thai = false;
            foreach (char c in basic)
            {
                if (c >= 0x0E00 && c <= 0x0E7F)
                {
                    thai = true;
                    break;
                }
            }
            string text;
            if (thai)
            {
                // Thai layout strips a fixed word from the trimmed label and puts it before "grade
                // / element"; other languages put the grade first and the label directly after it.
                string title = basic.Trim().Replace("เป็น", string.Empty);
                text = string.Format("{0} {1} / {2}", title, skill.Grade, element);
            }
            else text = string.Format("{0}{1}/ {2}", skill.Grade, basic, element);
            lines.Add(new Line(text, Kind.Normal));
        }

        private static void AddLabel2(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level, int rank)
        {
            // The action-type word gets a passive suffix or a suffix by Apply; an Apply other than
            // MELEE, RANGE or MAGIC adds nothing, and MAGIC picks word 6 for ImpactSide 0 and word
            // 7 otherwise.
            string basic = RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", skill.ActionType);

            if (skill.Role == "PASSIVE")
                basic += RanGameWord.Get("SKILL_BASIC_INFO", 8); // Activate
            else switch (skill.Apply)
            {
                case "MELEE":
                    basic += "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", 4);
                    break;
                case "RANGE":
                    basic += "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", 5);
                    break;
                case "MAGIC":
                    basic += "/ " + RanGameWord.Get("SKILL_TOOLTIP_BASIC_TYPE", skill.ImpactSide == 0 ? 6 : 7);
                    break;
            }
            lines.Add(new Line(basic, Kind.Normal));

            // A slot counts as required only when it is neither 0 nor SkillAttNoCare; the word
            // index is the slot value minus 1.
            bool left = skill.UseLeftItem != 0 && skill.UseLeftItem != SkillAttNoCare;
            bool right = skill.UseRightItem != 0 && skill.UseRightItem != SkillAttNoCare;
            if (left || right)
            {
                string item = left ? RanGameWord.Get("SKILL_ADVANCED_USE_ITEM", skill.UseLeftItem - 1) : string.Empty;
                if (right)
                {
                    if (left) item += "/";
                    item += RanGameWord.Get("SKILL_ADVANCED_USE_ITEM", skill.UseRightItem - 1);
                }
                // With no left-hand requirement, a skill flagged by the weapon rule replaces the
                // whole item text, including any right-hand word, with three fixed words.
                if (!left && RanSkillWeaponRule.IsNinjaAllLineBuff(skill.MainId, skill.SubId))
                    item = RanGameWord.Get("SKILL_ADVANCED_USE_ITEM", 14) + "/" + RanGameWord.Get("SKILL_ADVANCED_USE_ITEM", 15) + "/" + RanGameWord.Get("SKILL_ADVANCED_USE_ITEM", 16);
                // The line turns Unmet when the local weapon check reports any hand other than
                // None.
                bool failed = RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None;
                lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 9) + " : " + item, failed ? Kind.Unmet : Kind.Normal));
            }

            // Passive skills show no cost. Cost skips zero and negative amounts, bullets and
            // batteries share word 7, and entries are joined with two spaces.
            if (skill.Role != "PASSIVE" && level != null)
            {
                var costs = new List<string>();
                void Cost(int wordIndex, int value)
                {
                    if (value > 0) costs.Add(string.Format("{0} {1}", RanGameWord.Get("SKILL_CDATA_CVL_BASIC_USE_VALUE", wordIndex), value));
                }
                Cost(0, level.UseArrow);
                Cost(1, level.UseCharm);
                Cost(7, level.UseBullet);
                Cost(7, level.UseBattery);
                Cost(3, level.UseHp);
                Cost(4, level.UseMp);
                Cost(5, level.UseSp);
                Cost(6, level.UseCp);
                if (costs.Count > 0)
                    lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 10) + " : " + string.Join("  ", costs), Kind.Normal));
            }

            // A cooldown line needs a positive table Delay. With a rank, the shown length comes
            // from RanSkillCooldowns.BaseLengthOf instead of the raw Delay, formatted to one
            // decimal and followed by the unit word.
            if (level != null && level.Delay > 0f)
            {
                float delay = rank > 0 ? RanSkillCooldowns.BaseLengthOf(skill, rank) : level.Delay;
                lines.Add(new Line(string.Format("{0} :{1:0.0}", RanGameWord.Get("SKILL_CDATA_CVL_BASIC", 0), delay) + RanGameWord.Get("WAITSERVER_TIMELEFT_UNIT", 0), Kind.Normal));
            }
        }

        private static void AddLabel3(List<Line> lines, RanSkillTable.Skill skill, int rank)
        {
            RanSkillTable.LearnRule rule = skill.Learn;
            // No learn rule, or no step for this rank, means no requirement section at all.
            RanSkillTable.LearnStep step = rule?.StepFor(rank);
            if (step == null) return;

            var parts = new List<Line>();

            // Stats with a need of 0 or less are omitted; a stat is met when the current sum is at
            // least the need.
            void Stat(int wordIndex, int need, int have)
            {
                if (need > 0)
                    parts.Add(new Line(string.Format("{0} {1}", RanGameWord.Get("SKILL_ADVANCED_INFO_STATS", wordIndex), need), have >= need ? Kind.Requirement : Kind.Unmet));
            }

            if (rule.HasPrerequisite)
            {
                RanSkillTable.Skill required = RanSkillTable.Get(rule.RequiresMain, rule.RequiresSub);
                // The prerequisite text shows SkillLvl+1, but the check needs the current skill
                // level to be greater than SkillLvl. For example, SkillLvl 2 displays "3Lv" and is
                // met once the session reports level 3 or more.
                bool learned = GameSession.SkillLevel(rule.RequiresMain, rule.RequiresSub) > step.SkillLvl;
                // Falls back to "main/sub" ids when the required skill is not in the table.
                string text = required != null ? required.Name : string.Format("{0}/{1}", rule.RequiresMain, rule.RequiresSub);
                if (step.SkillLvl > 0) text += string.Format(" {0}Lv", step.SkillLvl + 1);
                parts.Add(new Line(text, learned ? Kind.Requirement : Kind.Unmet));
            }
            if (step.Skp > 0)
                parts.Add(new Line(string.Format("{0} {1}", RanGameWord.Get("SKILL_ADVANCED_INFO", 2), step.Skp), GameSession.SkillPoint >= step.Skp ? Kind.Requirement : Kind.Unmet));
            if (step.Level > 0)
                parts.Add(new Line(string.Format("{0} {1}", RanGameWord.Get("SKILL_ADVANCED_INFO", 3), step.Level), GameSession.Level >= step.Level ? Kind.Requirement : Kind.Unmet));

            // Word indexes 0 to 3 and then 5 are used; index 4 is skipped.
            Stat(0, step.Pow, GameSession.SumPow);
            Stat(1, step.Str, GameSession.SumStr);
            Stat(2, step.Spi, GameSession.SumSpi);
            Stat(3, step.Dex, GameSession.SumDex);
            Stat(5, step.Sta, GameSession.SumSta);

            // The section header is added only when at least one condition line exists, and it
            // always comes before them.
            if (parts.Count == 0) return;

            lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 11) + " :", Kind.Normal));
            lines.AddRange(parts);
        }

        private static void AddLabel4(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level)
        {
            string text = null;
            // Table ranges are shown at one tenth: a Range of 150 displays as 15.
            float rangeM = skill.Range * 0.1f;
            float levelM = level != null ? level.Range * 0.1f : 0f;
            int targets = level != null ? level.Targets : 0;

            // Each branch needs its displayed numbers to be positive; otherwise text stays null
            // and the area section is skipped.
            switch (skill.ImpactTarget)
            {
                case TarSelf:
                    if (skill.ImpactRealm == RealmSelf) text = RanGameText.Get("SKILL_AREA_SELF_SELF");
                    else if (skill.ImpactRealm == RealmZone && levelM > 0 && targets > 0)
                        text = RanSkillSpecText.Format(RanGameText.Get(Side(skill, "SKILL_AREA_SELF_ZONE_")), levelM, targets);
                    break;
                case TarSpec:
                    if (skill.ImpactRealm == RealmSelf && rangeM > 0)
                        text = RanSkillSpecText.Format(RanGameText.Get(Side(skill, "SKILL_AREA_TARGET_SELF_")), rangeM);
                    else if (skill.ImpactRealm == RealmZone && rangeM > 0 && levelM > 0 && targets > 0)
                        text = RanSkillSpecText.Format(RanGameText.Get(Side(skill, "SKILL_AREA_TARGET_ZONE_")), rangeM, levelM, targets);
                    else if (skill.ImpactRealm == RealmFanwize && skill.ImpactSide == SideEnemy && rangeM > 0 && level != null && level.Angle > 0 && targets > 0)
                        text = RanSkillSpecText.Format(RanGameText.Get("SKILL_AREA_TARGET_FANWIZE_ENEMY"), rangeM, level.Angle, targets);
                    break;
                case TarSelfToSpec:
                    if (skill.ImpactSide == SideEnemy && rangeM > 0 && targets > 0)
                    {
                        // Displayed pierce count is the table value plus one, so Pierce 2 shows 3
                        // and a missing level shows 1.
                        int pierce = (level != null ? level.Pierce : 0) + 1;
                        text = RanSkillSpecText.Format(RanGameText.Get("SKILL_AREA_TOSPEC_ENEMY"), rangeM, targets, pierce);
                    }
                    break;
                case TarZone:
                    if (levelM > 0 && targets > 0)
                        text = RanSkillSpecText.Format(RanGameText.Get(Side(skill, "SKILL_AREA_ZONE_")), levelM, targets);
                    break;
                case TarLand:
                    // The land target is the only case that always yields text, using the plain
                    // key when Range is 0 or less.
                    text = skill.Range <= 0 ? RanGameText.Get("SKILL_AREA_LAND") : RanSkillSpecText.Format(RanGameText.Get("SKILL_AREA_LAND_RANGE"), rangeM);
                    break;
            }

            if (string.IsNullOrEmpty(text)) return;

            // Both the area header and the area text use the Heading style.
            lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 12), Kind.Heading));
            lines.Add(new Line(text, Kind.Heading));
        }

        private static string Side(RanSkillTable.Skill skill, string prefix)
        {
            // Builds side-specific text keys: ImpactSide 0 appends OUR, 1 appends ENEMY, and
            // anything else appends ANYBODY.
            return prefix + (skill.ImpactSide == 0 ? "OUR" : skill.ImpactSide == 1 ? "ENEMY" : "ANYBODY");
        }

        private static void AddLabel5(List<Line> lines, RanSkillTable.Skill skill, RanSkillTable.LevelData level)
        {
            if (level == null) return;
            // The effect header appears only for NORMAL or PASSIVE skills with a nonzero value,
            // but the basic line below is attempted for every role.
            if (level.Value != 0f && (skill.Role == "NORMAL" || skill.Role == "PASSIVE"))
                lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 13), Kind.Effect));

            // Only negative values are scaled by the skill's display damage multiplier and
            // rounded; for example, -10 with a multiplier of 1.5 shows -15. Positive values pass
            // through unchanged.
            float shown = level.Value < 0f ? UnityEngine.Mathf.Round(level.Value * RanSkillTable.DisplayDamageMul(skill)) : level.Value;
            string text = RanSkillSpecText.Basic(skill.BasicType, skill.Role, level.Life, shown);
            if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text, Kind.Effect));
        }

        private static void AddLabel5_1(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            if (skill.Addons == null || skill.Addons.Length == 0) return;
            // Duration for this index, or 0 when the level row is missing.
            float life = skill.LevelAt(level)?.Life ?? 0f;

            foreach (RanSkillTable.Skill.AddonRow addon in skill.Addons)
            {
                float original = addon.VarAt(level);
                // Impact receives both the raw and the type-scaled value.
                float scaled = original * RanSkillSpecText.ScaleImpactAddon(addon.Type);
                string text = RanSkillSpecText.Impact(life, original, scaled, skill.Role, addon.Type);
                if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text, Kind.Effect));
            }
        }

        private static void AddLabel5_2(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            if (skill.Specs == null || skill.Specs.Length == 0) return;
            float life = skill.LevelAt(level)?.Life ?? 0f;
            // The counter-attack row is looked up once and shared by every spec line.
            RanSkillTable.Skill.CounterAttackRow counter = skill.CounterAttackAt(level);

            for (int i = 0; i < skill.Specs.Length; i++)
            {
                RanSkillSpecText.SpecRow row = RanSkillSpecText.RowOf(skill, i, level);
                float value1 = row.V1 * RanSkillSpecText.ScaleVar1(row.Type);
                float value2 = row.V2 * RanSkillSpecText.ScaleVar2(row.Type);
                string text = RanSkillSpecText.Special(life, value1, value2, row, skill.ImpactTarget, false, counter);
                // Each spec line may carry a level-scaled note after it.
                if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text + LevelScaledNote(row.Type, value1), Kind.Effect));
            }
        }

        private static string LevelScaledNote(int specType, float v1Scaled)
        {
            int level = GameSession.Level;
            // A note appears only for session levels 1 to 259 and a positive value. It scales
            // linearly: 20 at level 130 becomes 20*130/260 = 10.
            if (level <= 0 || level >= ServerMaxLevel || v1Scaled <= 0f) return string.Empty;
            float trueAtLevel = v1Scaled * level / ServerMaxLevel;
            // Only spec types 21 to 24 get a note. The format strings use {0} for the level and
            // {1} for the scaled value, regardless of their order in the text.
            switch (specType)
            {
                case 21:
                case 22: return Tr.F(" (ผลจริงที่เลเวล {0}: {1:0.#}%)", level, trueAtLevel);
                case 23:
                case 24: return Tr.F(" (สะท้อนใส่มอนสเตอร์จริง {1:0.#}% ที่เลเวล {0})", level, trueAtLevel);
            }
            return string.Empty;
        }

        private static void AddLabel6(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            int blow = skill.StateBlow;
            // StateBlow 0 means the skill applies no state, so nothing is added.
            if (blow == 0) return;

            RanSkillTable.Skill.BlowRow row = skill.BlowAt(level);
            float life = skill.LevelAt(level)?.Life ?? 0f;
            float rate = row.Rate;
            bool v1 = row.Var1 != 0f;
            bool v2 = row.Var2 != 0f;
            float v1Pct = System.Math.Abs(row.Var1);
            float v2Pct = System.Math.Abs(row.Var2);
            // Picks the text variant: both vars nonzero gives no suffix, only Var1 gives "_1",
            // only Var2 gives "_2", and neither gives null, which skips types that need a variant.
            string sfx = v1 ? (v2 ? string.Empty : "_1") : (v2 ? "_2" : null);

            string text = null;
            switch (blow)
            {
                case 1:  // EMSTATE_BLOW_NUMB
                    // Vars are shown as absolute values; each case decides separately whether a
                    // var is multiplied by 100.
                    if (sfx != null) text = Blow("NUMB", sfx, rate, life, v1Pct * 100f, v2Pct * 100f);
                    break;
                case 2:  // STUN
                    // Stun text ignores both vars and always has a line.
                    text = RanSkillSpecText.Fmt("DES_STATE_BLOW_STUN", rate, life);
                    break;
                case 3:  // STONE
                    if (sfx != null) text = Blow("STONE", sfx, rate, life, v1Pct * 100f, v2Pct);
                    break;
                case 4:  // BURN
                    if (sfx != null) text = Blow("BURN", sfx, rate, life, v1Pct * 100f, v2Pct);
                    break;
                case 5:  // FROZEN
                    if (sfx != null) text = Blow("FROZEN", sfx, rate, life, v1Pct * 100f, v2Pct * 100f);
                    break;
                case 6:  // MAD
                    if (sfx != null) text = Blow("MAD", sfx, rate, life, v1Pct, v2Pct);
                    break;
                case 7:  // POISON
                    if (sfx != null) text = Blow("POISON", sfx, rate, life, v1Pct, v2Pct);
                    break;
                case 8:  // CURSE
                    // Curse passes life before rate; when both vars are set, no curse line is
                    // produced.
                    if (v1 && !v2) text = RanSkillSpecText.Fmt("DES_STATE_BLOW_CURSE", life, rate, v1Pct);
                    else if (!v1 && !v2) text = RanSkillSpecText.Fmt("DES_STATE_BLOW_CURSE_1", life);
                    break;
                // Unknown blow types get generic lines from the comment tables and return early.
                // These lines test the signed raw values, so negative rates or vars are left out.
                default:
                    lines.Add(new Line(RanComment.Get("BLOW", blow), Kind.Effect));
                    if (row.Rate > 0) lines.Add(new Line(RanSkillSpecText.Format("%s :%2.1f", RanGameWord.Get("SKILL_STATE_BLOW", 0), row.Rate), Kind.Effect));
                    if (row.Var1 > 0) lines.Add(new Line(RanSkillSpecText.Format("%s :%2.1f", RanComment.Get("BLOW_VAR1", blow), row.Var1), Kind.Effect));
                    if (row.Var2 > 0) lines.Add(new Line(RanSkillSpecText.Format("%s :%2.1f", RanComment.Get("BLOW_VAR2", blow), row.Var2), Kind.Effect));
                    return;
            }
            if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text, Kind.Effect));
        }

        private static string Blow(string name, string suffix, float rate, float life, float var1, float var2)
        {
            string key = "DES_STATE_BLOW_" + name + suffix;
            // The argument list follows the suffix; the "_2" variant puts var2 in the third slot.
            if (suffix.Length == 0) return RanSkillSpecText.Fmt(key, rate, life, var1, var2);
            if (suffix == "_1") return RanSkillSpecText.Fmt(key, rate, life, var1);
            return RanSkillSpecText.Fmt(key, rate, life, var2);
        }

        /// <summary>
        /// Each entry holds a keyword to look for in description text, the codes to prefer when the
        /// placeholder is followed by "%%", and the codes to prefer otherwise. Codes are addon
        /// types as-is and spec types plus 100, matching FillDescription, and earlier codes win.
        /// </summary>
        private static readonly (string, int[], int[])[] DescKeys = new (string, int[], int[])[]
        {
            ("เคลื่อนที่", new[] { 114 }, new[] { 114 }),
            ("วิ่ง", new[] { 114 }, new[] { 114 }),
            ("ดีเลย์", new[] { 119 }, new[] { 119 }),
            ("ตีไว", new[] { 118 }, new[] { 118 }),
            ("ตีเร็ว", new[] { 118 }, new[] { 118 }),
            ("ความเร็วโจมตี", new[] { 118, 9 }, new[] { 118 }),
            ("EXP", new[] { 139 }, new[] { 139 }),
            ("ประสบการณ์", new[] { 139 }, new[] { 139 }),
            ("Drop", new[] { 138 }, new[] { 138 }),
            ("ดรอป", new[] { 138 }, new[] { 138 }),
            ("HP", new[] { 14 }, new[] { 14 }),
            ("ป้องกัน", new[] { 10, 4 }, new[] { 4, 10 }),
            ("หลบหลีก", new[] { 2 }, new[] { 2 }),
            ("แม่นยำ", new[] { 1 }, new[] { 1 }),
            ("โจมตี", new[] { 9, 3 }, new[] { 3, 9 }),
            ("ความแรง", new[] { 9, 3 }, new[] { 3, 9 }),
        };

        internal static string FillDescription(RanSkillTable.Skill skill, int index)
        {
            string desc = skill.Description;
            // Null, empty or placeholder-free descriptions are returned unchanged.
            if (string.IsNullOrEmpty(desc) || desc.IndexOf('%') < 0) return desc;

            // Parallel lists: codes[i] identifies the source of reals[i], with specs first and
            // then addons.
            var codes = new List<int>();
            var reals = new List<float>();
            if (skill.Specs != null)
                foreach ((int type, float[] values1, float[] values2) in skill.Specs)
                {
                    float v1 = RanSkillSpecText.At(values1, index), v2 = RanSkillSpecText.At(values2, index);
                    codes.Add(100 + type);
                    // Spec type 53 always uses its second value; other specs use the first value
                    // unless it is zero.
                    reals.Add(type == 53 ? v2 : v1 != 0 ? v1 : v2);
                }
            if (skill.Addons != null)
                foreach (RanSkillTable.Skill.AddonRow addon in skill.Addons)
                {
                    codes.Add(addon.Type);
                    reals.Add(addon.VarAt(index));
                }
            if (reals.Count == 0) return desc;

            // Marks values already placed, so each value fills at most one placeholder.
            var used = new bool[reals.Count];
            StringBuilder result = new StringBuilder(desc.Length + 16);
            int start = 0;
            for (int i = 0; i < desc.Length; i++)
            {
                char c = desc[i];
                if (c != '%') { result.Append(c); continue; }
                // "%%" outside a placeholder becomes a single literal percent sign.
                if (i + 1 < desc.Length && desc[i + 1] == '%') { result.Append('%'); i++; continue; }

                // Skips flags, width and precision. If no d, f, i or u specifier follows, only the
                // '%' is copied and scanning resumes at the next character.
                int j = i + 1;
                while (j < desc.Length && "-+ 0#".IndexOf(desc[j]) >= 0) j++;
                while (j < desc.Length && char.IsDigit(desc[j])) j++;
                int precision = 0;
                if (j < desc.Length && desc[j] == '.')
                {
                    j++;
                    int from = j;
                    while (j < desc.Length && char.IsDigit(desc[j])) j++;
                    if (j > from) precision = int.Parse(desc.Substring(from, j - from));
                }
                if (j >= desc.Length || "dfiu".IndexOf(desc[j]) < 0) { result.Append(c); continue; }

                // A placeholder followed by "%%" is treated as a percentage: values of 5 or less
                // are multiplied by 100, so "%.1f%%" with 0.125 prints 12.5, and the following
                // "%%" then prints as "%".
                bool percent = j + 2 < desc.Length && desc[j + 1] == '%' && desc[j + 2] == '%';
                // Only the text since the previous placeholder is searched for keywords, so each
                // value is matched by its own nearby wording.
                int chosen = PickDescValue(desc.Substring(start, i - start), percent, codes, used);
                // Once every value is used, later placeholders are copied verbatim.
                if (chosen < 0) { result.Append(desc, i, j - i + 1); i = j; start = j + 1; continue; }

                used[chosen] = true;
                // Signs are dropped, non-f specifiers print with no decimals, precision is capped
                // at 4, and the invariant culture keeps '.' as the decimal point.
                float value = Math.Abs(reals[chosen]);
                if (percent && value <= 5f) value *= 100f;
                if (desc[j] != 'f') precision = 0;
                result.Append(value.ToString("F" + Math.Min(precision, 4), CultureInfo.InvariantCulture));
                i = j;
                start = j + 1;
            }
            return result.ToString();
        }

        private static int PickDescValue(string segment, bool percent, List<int> codes, bool[] used)
        {
            // Keeps the keyword whose last occurrence ends latest in the segment. On a tie, the
            // longer keyword wins, so a compound keyword beats a shorter keyword it ends with.
            int best = -1, bestLength = 0;
            int[] prefer = null;
            foreach ((string key, int[] percents, int[] plain) in DescKeys)
            {
                int at = segment.LastIndexOf(key, StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                int end = at + key.Length;
                if (end <= best && end != best || end == best && key.Length <= bestLength) continue;
                best = end;
                bestLength = key.Length;
                prefer = percent ? percents : plain;
            }
            // Returns the first unused value whose code is in the preferred list, trying codes in
            // list order. Otherwise it returns the first unused value of any code, or -1 when all
            // are used.
            if (prefer != null)
                foreach (int code in prefer)
                    for (int i = 0; i < codes.Count; i++)
                        if (!used[i] && codes[i] == code) return i;
            for (int i = 0; i < codes.Count; i++)
                if (!used[i]) return i;
            return -1;
        }

        private static void AddLabel7(List<Line> lines, RanSkillTable.Skill skill, int level)
        {
            var links = RanSkillSpecText.Link(skill, level);
            // The links header is added only when RanSkillSpecText.Link returns at least one
            // entry.
            if (links.Count > 0)
            {
                lines.Add(new Line(RanGameWord.Get("SKILL_BASIC_INFO", 14), Kind.Effect));
                foreach (string text in links)
                    if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text, Kind.Effect));
            }

            if (skill.Specs == null) return;
            float life = skill.LevelAt(level)?.Life ?? 0f;
            for (int i = 0; i < skill.Specs.Length; i++)
            {
                // Only spec type 99 is shown here, with a blank line before each one.
                if (skill.Specs[i].Item1 != 99) continue;
                lines.Add(new Line(string.Empty, Kind.Effect));
                RanSkillSpecText.SpecRow row = RanSkillSpecText.RowOf(skill, i, level);
                // Values are truncated to int and then converted to ushort, and the true flag
                // selects this section's form of the spec text.
                string text = RanSkillSpecText.Special(life, (ushort)(int)row.V1, (ushort)(int)row.V2, row, skill.ImpactTarget, true, skill.CounterAttackAt(level));
                if (!string.IsNullOrEmpty(text)) lines.Add(new Line(text, Kind.Effect));
            }
        }

        private static void AddLabel8(List<Line> lines, RanSkillTable.Skill skill, int index)
        {
            // Skills without a description add no line; otherwise the text is filled using the
            // zero-based index.
            if (string.IsNullOrEmpty(skill.Description)) return;
            lines.Add(new Line(FillDescription(skill, index), Kind.Description));
        }
    }
}
