/*
 * Keeps the last aura look ids for each character number in a static dictionary. Set records or
 * clears an entry, and Of reads it back, giving (0, -1) when none is stored.
 */
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>
    /// Last announced aura look per remote character.
    /// </summary>
    public static class RanRemoteAura
    {
        private sealed class Look { public int Mid, Sid; }
        private static readonly Dictionary<int, Look> looks = new Dictionary<int, Look>();

        public static void Set(int chaNum, int mid, int sid)
        {
            // A mid of zero, negative or 65535 removes the entry rather than storing it.
            if (mid <= 0 || mid == 65535) { looks.Remove(chaNum); return; }
            looks[chaNum] = new Look { Mid = mid, Sid = sid };
        }

        public static (int Mid, int Sid) Of(int chaNum)
        {
            return looks.TryGetValue(chaNum, out Look look) && look != null
                ? (look.Mid, look.Sid)
                : (0, -1);
        }
    }
}
