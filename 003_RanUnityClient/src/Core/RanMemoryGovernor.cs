using System;
using UnityEngine;

namespace RanUnityClient.Core
{
    /// <summary>
    /// Watches the managed heap and pauses the dressing of other characters while it runs high,
    /// so a crowd cannot push the client out of memory. Dressing resumes once the heap falls back
    /// below the lower mark.
    /// </summary>
    public static class RanMemoryGovernor
    {
        /// <summary>Above this many bytes dressing pauses.</summary>
        public static long PauseAboveBytes = 1536L * 1024 * 1024;
        /// <summary>Below this many bytes a pause ends.</summary>
        public static long ResumeBelowBytes = 1280L * 1024 * 1024;

        private const float CheckEvery = 1f;
        private static float nextCheck = -1f;
        private static bool paused;

        /// <summary>True while the heap is over budget; measured at most once a second.</summary>
        public static bool DressPaused
        {
            get
            {
                float now = Time.unscaledTime;
                if (now >= nextCheck)
                {
                    nextCheck = now + CheckEvery;
                    long used = GC.GetTotalMemory(false);
                    if (!paused && used > PauseAboveBytes)
                    {
                        paused = true;
                        Debug.LogWarning($"[Memory] heap {used / (1024 * 1024)} MB - dressing of other characters paused.");
                    }
                    else if (paused && used < ResumeBelowBytes)
                    {
                        paused = false;
                        Debug.Log($"[Memory] heap {used / (1024 * 1024)} MB - dressing resumed.");
                    }
                }
                return paused;
            }
        }
    }
}
