using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Whether the next rank of a skill can be learned, from its learn rule (class, character
    /// level, skill points, money, stats, prerequisite skill), and the words for a refusal. The
    /// codes are the ones the server sends back in SKILL_UP_FB for a refused row.
    /// </summary>
    public static class RanSkillLearn
    {
        public enum Check
        {
            Ok = 0,
            Max = 1,
            Level = 2,
            Points = 3,
            Money = 4,
            Stats = 5,
            Prerequisite = 6,
            Class = 7,
            Scroll = 8,
            NoRule = 9,
        }

        /// <summary>
        /// The check for going from <paramref name="rank"/> (0 = not learned) to the next rank,
        /// with points and money already promised to other rows counted as spent.
        /// </summary>
        public static Check CheckNext(RanSkillTable.Skill skill, int rank, int promisedPoints, long promisedMoney,
            out RanSkillTable.LearnStep step)
        {
            step = null;
            if (skill == null) return Check.NoRule;
            int max = skill.MaxLevel > 0 ? skill.MaxLevel : (skill.Levels?.Length ?? 0);
            if (rank >= max) return Check.Max;
            RanSkillTable.LearnRule rule = skill.Learn;
            if (rule == null) return Check.NoRule;
            step = rule.StepFor(rank);
            if (step == null) return Check.Max;
            if (rule.ClassMask != 0 && (rule.ClassMask & GameSession.CharClassBit) == 0) return Check.Class;
            // A scroll skill learns its first rank from the book item, not from the window.
            if (rule.UseScroll && rank == 0) return Check.Scroll;
            if (rule.HasPrerequisite
                && GameSession.SkillLevel(rule.RequiresMain, rule.RequiresSub) < System.Math.Max(1, step.SkillLvl))
                return Check.Prerequisite;
            if (GameSession.Level < step.Level) return Check.Level;
            if (!StatsMet(rule, step)) return Check.Stats;
            if (GameSession.SkillPoint - promisedPoints < step.Skp) return Check.Points;
            if (rule.Money > 0 && GameSession.Money - promisedMoney < rule.Money) return Check.Money;
            return Check.Ok;
        }

        /// <summary>
        /// The one requirement that is missing for the next rank, in words; null when none is
        /// missing or when no specific line fits (the caller then uses <see cref="RefusalText"/>).
        /// </summary>
        public static string RequirementText(RanSkillTable.Skill skill, int rank, int promisedPoints)
        {
            RanSkillTable.LearnStep step = skill?.Learn?.StepFor(rank);
            if (step == null) return null;
            RanSkillTable.LearnRule rule = skill.Learn;
            if (rule.HasPrerequisite
                && GameSession.SkillLevel(rule.RequiresMain, rule.RequiresSub) < System.Math.Max(1, step.SkillLvl))
            {
                RanSkillTable.Skill need = RanSkillTable.Get(rule.RequiresMain, rule.RequiresSub);
                string name = need != null ? need.Name : rule.RequiresMain + "/" + rule.RequiresSub;
                return Tr.F("ต้องมีสกิล {0} Lv.{1}", name, System.Math.Max(1, step.SkillLvl));
            }
            if (GameSession.Level < step.Level) return Tr.F("ต้องเลเวล {0}", step.Level);
            if (!StatsMet(rule, step)) return Tr.T("ค่าสถานะไม่ถึงเกณฑ์");
            int left = GameSession.SkillPoint - promisedPoints;
            if (left < step.Skp) return Tr.F("แต้มสกิลไม่พอ ({0}/{1})", left, step.Skp);
            return null;
        }

        public static string RefusalText(int code)
        {
            switch ((Check)code)
            {
                case Check.Ok: return string.Empty;
                case Check.Max: return Tr.T("ระดับสูงสุดแล้ว");
                case Check.Level: return Tr.T("เลเวลไม่ถึง");
                case Check.Points: return Tr.T("แต้มสกิลไม่พอ");
                case Check.Money: return Tr.T("เงินไม่พอ");
                case Check.Stats: return Tr.T("ค่าสถานะไม่ถึงเกณฑ์");
                case Check.Prerequisite: return Tr.T("ยังไม่ได้เรียนสกิลที่ต้องมีก่อน");
                case Check.Class: return Tr.T("อาชีพนี้เรียนไม่ได้");
                case Check.Scroll: return Tr.T("ต้องเรียนจากคัมภีร์สกิล");
                default: return Tr.T("เรียนสกิลนี้ไม่ได้");
            }
        }

        /// <summary>
        /// Stats: every listed stat must be met, or, for an "only one" rule, any one of them.
        /// </summary>
        private static bool StatsMet(RanSkillTable.LearnRule rule, RanSkillTable.LearnStep step)
        {
            if (!step.HasStatRequirement && step.Int == 0) return true;
            var needs = new (int need, int have)[]
            {
                (step.Pow, GameSession.Power), (step.Str, GameSession.Str), (step.Spi, GameSession.Spirit),
                (step.Dex, GameSession.Dex), (step.Int, GameSession.Intel), (step.Sta, GameSession.Sta),
            };
            bool any = false, all = true;
            foreach (var (need, have) in needs)
            {
                if (need == 0) continue;
                if (have >= need) any = true; else all = false;
            }
            return rule.OnlyOneStats ? any : all;
        }
    }
}
