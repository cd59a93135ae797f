/*
 * Each school's logo sprite is loaded from Resources on first request and cached; the tried flags
 * keep a missing sprite null without loading again, and a school outside 0..2 gives null.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The three schools' logos, <c>Resources/UI/school_logo_0..2</c>; null where the art is absent.</summary>
    public static class RanSchoolLogo
    {
        private static readonly Sprite[] cache = new Sprite[3];
        private static readonly bool[] tried = new bool[3];

        public static Sprite Get(int school)
        {
            if (school < 0 || school >= cache.Length) return null;
            if (!tried[school])
            {
                tried[school] = true;
                cache[school] = Resources.Load<Sprite>("UI/school_logo_" + school);
            }
            return cache[school];
        }
    }
}
