using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-frame fault guard for components that run every frame: counts consecutive failing
    /// frames (the caller resets its counter after a clean frame), reports the first fault of a
    /// run with its stack, and tells the caller when to give up. A cosmetic component gives up
    /// after a few faults in a row; a vital one (a body, a name plate) keeps trying for a while,
    /// since the next good frame restores it.
    /// </summary>
    public static class RanFrameFault
    {
        /// <summary>Consecutive faults after which a cosmetic component stops.</summary>
        public const int CosmeticLimit = 3;
        /// <summary>Consecutive faults after which a vital component stops (about two seconds of frames).</summary>
        public const int VitalLimit = 120;

        /// <summary>
        /// Notes a fault of <paramref name="where"/>. True when the caller should disable itself.
        /// </summary>
        public static bool Note(string where, Exception e, ref int frameFaults, bool cosmetic)
        {
            frameFaults++;
            int limit = cosmetic ? CosmeticLimit : VitalLimit;
            // The first fault of a run is reported in full; repeats of the same run stay quiet so
            // a broken frame loop cannot flood the log.
            if (frameFaults == 1)
                Debug.LogError($"[fault] {where}: {e}");
            if (frameFaults < limit) return false;
            Debug.LogError($"[fault] {where}: {frameFaults} failing frames in a row - {(cosmetic ? "effect" : "component")} stopped.");
            return true;
        }
    }
}
