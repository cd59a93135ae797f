using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The colours item names are shown in, and the school names printed beside items.</summary>
    public static class RanItemColors
    {
        /// <summary>Plain text colour for item lines and unknown items.</summary>
        public static readonly Color Default = new Color(0.9f, 0.9f, 0.9f, 1f);

        /// <summary>Dropped money.</summary>
        public static readonly Color Money = new Color(1f, 0.84f, 0.25f, 1f);

        /// <summary>Name colour by item rank, rarest last; ranks past the end take the last colour.</summary>
        static readonly Color[] Ranks =
        {
            Default,                                  // 0 plain
            new Color(0.45f, 0.9f, 0.45f, 1f),        // 1
            new Color(0.4f, 0.7f, 1f, 1f),            // 2
            new Color(0.78f, 0.5f, 1f, 1f),           // 3
            new Color(1f, 0.62f, 0.2f, 1f),           // 4
            new Color(1f, 0.35f, 0.35f, 1f),          // 5
        };

        public static Color Rank(int level)
        {
            if (level <= 0) return Ranks[0];
            return Ranks[level < Ranks.Length ? level : Ranks.Length - 1];
        }

        /// <summary>The school's name from the game texts; empty for an index outside the three schools.</summary>
        public static string SchoolName(int school)
        {
            if (school < 0 || school > 2) return string.Empty;
            return RanGameExtText.Get("NEW_CHAR_SELECT_SCHOOL_NAME", school);
        }
    }
}
