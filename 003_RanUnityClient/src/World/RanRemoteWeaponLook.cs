/*
 * Keeps the last weapon look ids for each character number in a static dictionary. Set stores only
 * ids that CharacterAssembler.HasWeaponLook accepts, and TryGet reads them back.
 */
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World
{
    /// <summary>
    /// Keeps the last weapon look announced for each character.
    /// </summary>
    public static class RanRemoteWeaponLook
    {
        private sealed class Look
        {
            public int Mid;
            public int Sid;
        }

        private static readonly Dictionary<int, Look> looks = new Dictionary<int, Look>();

        public static void Set(int chaNum, int mid, int sid)
        {
            // An id the assembler rejects also removes any earlier entry, so TryGet then fails for
            // that character.
            if (!CharacterAssembler.HasWeaponLook(mid)) { looks.Remove(chaNum); return; }
            looks[chaNum] = new Look { Mid = mid, Sid = sid };
        }

        public static bool TryGet(int chaNum, out int mid, out int sid)
        {
            if (looks.TryGetValue(chaNum, out Look look) && look != null)
            {
                mid = look.Mid; sid = look.Sid; return true;
            }
            // On a miss, mid is int.MinValue, sid is -1 and the method returns false.
            mid = int.MinValue; sid = -1; return false;
        }
    }
}
