/*
 * Maps equipment grades to an effect level, and turns the highest levels into named body-piece
 * strings. Only grades of 10 and above (level 6 or 7) yield a piece. PiecesFor gathers the four
 * armour slots of a grade pack in the order body, leg, hand, foot.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGradeCps
    {
        public const int LightningFromGrade = 10;

        public static bool HasLightning(int grade)
        {
            return grade >= LightningFromGrade;
        }

        public static int EffectLevel(int grade)
        {
            if (grade <= 0) return 0;
            // Grades 1 to 9 rise one level every two grades, so 1-2 give 1 and 9 gives 5. From 10
            // on the level is grade minus 4, so 10 gives 6.
            if (grade <= 9) return 1 + (grade - 1) / 2;
            return grade - 4;
        }

        public static string PieceFor(int sex, string part, int grade)
        {
            int level = EffectLevel(grade);
            // Levels above 7 fold into 7, so grade 12 still gives "+7". Any grade whose level is
            // below 6 has no piece and returns null.
            if (level > 7) level = 7;
            if (level != 6 && level != 7) return null;

            string gender = Mathf.Clamp(sex, 0, 1) == 0 ? "m" : "w";
            return gender + "_bs_" + part + "_enchent+" + level;
        }

        public static string[] PiecesFor(int sex, RanGradeGlow.GradePack grades)
        {
            string body = PieceFor(sex, "body", grades.Upper);
            string leg = PieceFor(sex, "leg", grades.Lower);
            string hand = PieceFor(sex, "hand", grades.Hand);
            string foot = PieceFor(sex, "foot", grades.Foot);
            // Null when no slot has a piece. Otherwise the array keeps null entries for slots
            // without one.
            if (body == null && leg == null && hand == null && foot == null) return null;
            return new string[] { body, leg, hand, foot };
        }
    }
}
