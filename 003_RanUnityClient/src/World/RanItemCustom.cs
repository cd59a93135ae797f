using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// One owned item's own state as shown to the player: its grade ("+7"), its graded name,
    /// whether it carries random options; and the printf filler of the item texts.
    /// </summary>
    public static class RanItemCustom
    {
        /// <summary>Grade kinds for <see cref="GetGrade"/>.</summary>
        public const int GradeShown = 0, GradeDamage = 1, GradeDefense = 2;

        /// <summary>
        /// The item's grade: kind 1 the attack grade, 2 the defence grade, 0 the grade that counts
        /// for the item (attack for a hand-held weapon, defence for other gear, the higher of the
        /// two when the row is unknown).
        /// </summary>
        public static int GetGrade(GameSession.OwnedItem owned, int kind, RanItemTable.Item def)
        {
            switch (kind)
            {
                case GradeDamage: return owned.GradeDamage;
                case GradeDefense: return owned.GradeDefense;
            }
            if (def == null) return owned.GradeDamage > owned.GradeDefense ? owned.GradeDamage : owned.GradeDefense;
            return def.SuitSlot == 5 ? owned.GradeDamage : owned.GradeDefense;
        }

        /// <summary>The grade shown on the item's icon and name; 0 for an empty slot.</summary>
        public static int DisplayGrade(GameSession.OwnedItem owned)
        {
            if (owned.Count <= 0 && owned.MainId <= 0) return 0;
            return GetGrade(owned, GradeShown, RanItemTable.Get(owned.MainId, owned.SubId));
        }

        /// <summary>The row's name with the item's grade in front ("+7 Sword"), or the bare name at grade 0.</summary>
        public static string GradedName(RanItemTable.Item def, GameSession.OwnedItem owned)
        {
            if (def == null) return string.Empty;
            return GradedName(def.Name, GetGrade(owned, GradeShown, def));
        }

        public static string GradedName(string name, int grade)
        {
            name = name ?? string.Empty;
            return grade > 0 ? "+" + grade + " " + name : name;
        }

        /// <summary>Whether the item carries at least one random option.</summary>
        public static bool HasRandomOptions(GameSession.OwnedItem owned)
        {
            if (owned.Options == null) return false;
            foreach (var option in owned.Options)
                if (option.Type != 0) return true;
            return false;
        }

        /// <summary>Fills a printf template ("%s", "%d", "%.1f"...) with the arguments in order.</summary>
        public static string Printf(string template, params object[] args)
        {
            return RanTextFormat.Format(template, args, false);
        }
    }
}
