// The Spirit 245 recipe series: each idMain,idSub pair in Source is given a new
// id under main id 900, with subids counting up from 800 in the table's order.
//
// Up raises a stat value by ten percent, rounded to the nearest whole number;
// UpRate does the same for a rate, at a precision of 1/10000.
namespace RanUnityClient.World
{
    internal static class RanSpirit245
    {
        internal const int Percent = 10;

        /// <summary>Interleaved idMain,idSub pairs, one per new subid.</summary>
        internal static readonly int[] Source = {
            308, 20, 308, 21, 308, 22, 308, 23, 308, 24, 308, 25, 308, 26, 308, 27,
            310, 106, 310, 107, 310, 108, 310, 109, 310, 110, 310, 111, 310, 112, 310, 128,
            311, 106, 311, 107, 311, 108, 311, 109, 311, 110, 311, 111, 311, 112, 311, 128,
            313, 106, 313, 107, 313, 108, 313, 109, 313, 110, 313, 111, 313, 112, 313, 128,
            312, 106, 312, 107, 312, 108, 312, 109, 312, 110, 312, 111, 312, 112, 312, 128
        };

        internal const int NewMainId = 900;
        internal const int FirstSubId = 800;
        /// <summary>
        /// 80 entries give 40 pairs, so the new subids run from 800 to 839.
        /// </summary>
        internal static int Count { get { return Source.Length / 2; } }

        internal static bool IsSpirit(int mainId, int subId)
        {
            // Example: (900, 839) is a spirit item and (900, 840) is not.
            return mainId == NewMainId && subId >= FirstSubId && subId < FirstSubId + (Source.Length / 2);
        }

        internal static int Up(int value)
        {
            if (value <= 0)
                return value;
            // Adding 50 before dividing by 100 rounds half up: 25 gives 2800 / 100 = 28, and 24
            // gives 2690 / 100 = 26. Zero and negative values come back unchanged. value × 110
            // must stay within int range, so value must be at most 19,522,579.
            return ((value * (100 + Percent)) + 50) / 100;
        }

        internal static float UpRate(float value)
        {
            if (value <= 0f)
                return value;
            // The rate is first rounded to 1/10000: 0.15 becomes 1500, then 1650, and comes back
            // as 0.165.
            int source = UnityEngine.Mathf.RoundToInt(value * 10000f);
            return ((source * (100 + Percent) + 50) / 100) / 10000f;
        }
    }
}
