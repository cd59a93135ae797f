/*
 * Collects a one-line text snapshot of runtime counters, spread over several frames. Begin clears
 * any pending result, writes uptime and memory figures and sets step to 0. Each later Step appends
 * one counter group and advances step. The call after the last group finishes the line, caps its
 * length and sets step back to -1. Callers can poll Busy to see whether more Steps are needed,
 * then call TakeResult once to hand over the finished line.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

namespace RanUnityClient.World
{
    // Builds a short line of runtime counters, one group per Step() so no single frame pays for all of them.
    public static class RanPerfDetail
    {
        private const long MB = 1048576L;
        private static StringBuilder sb;
        private static string result;

        public static bool Enabled = true;
        /// <summary>
        /// -1 means idle; 0 to 6 selects the next counter group, and any higher value falls to the
        /// default branch, which finishes the line.
        /// </summary>
        private static int step = -1;

        public static void Sample() { }

        public static void ResetWindow() { }

        public static bool Busy => step >= 0;

        public static void Begin(float worldSeconds)
        {
            // While a line is being built, TakeResult returns null instead of an older line.
            result = null;
            if (!Enabled)
            {
                step = -1;
                // With counters off, the result is an empty line rather than null, and Busy stays
                // false, so a caller polling after Begin still gets a finished value at once.
                result = "";
                return;
            }
            sb = new StringBuilder(120);
            // Minutes are truncated: 185 seconds since startup prints a3. A negative worldSeconds
            // prints w-.
            sb.Append("|6D a").Append((int)(Time.realtimeSinceStartup / 60f));
            sb.Append(" w").Append(worldSeconds >= 0f ? ((int)(worldSeconds / 60f)).ToString() : "-");
            sb.Append(" u");
            // Integer division truncates to whole megabytes: 1,572,864 bytes prints u1.
            try { sb.Append(Profiler.GetTotalAllocatedMemoryLong() / MB); }
            catch (Exception) { sb.Append('-'); }
            sb.Append(" m");
            try { sb.Append(Profiler.GetMonoUsedSizeLong() / MB); }
            catch (Exception) { sb.Append('-'); }
            step = 0;
        }

        public static void Step()
        {
            // Calling Step before Begin, or after the line has finished, does nothing.
            if (step < 0 || sb == null) return;
            try
            {
                switch (step)
                {
                    case 0:
                    {
                        sb.Append(" V");
                        // FindObjectsSortMode.None skips sorting, and only active objects are
                        // returned, so the count excludes disabled renderers.
                        var renderers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
                        int visible = 0;
                        for (int i = 0; i < renderers.Length; i++)
                            if (renderers[i] != null && renderers[i].isVisible) visible++;
                        sb.Append(visible).Append('/').Append(renderers.Length);
                        break;
                    }
                    case 1:
                        // Resources.FindObjectsOfTypeAll also returns loaded assets that are not
                        // in a scene, so this counts every loaded material, not just the ones in
                        // use.
                        sb.Append(" mt").Append(Resources.FindObjectsOfTypeAll<Material>().Length);
                        break;
                    case 2:
                    {
                        sb.Append(" P");
                        var systems = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
                        long particles = 0;
                        for (int i = 0; i < systems.Length; i++)
                            if (systems[i] != null) particles += systems[i].particleCount;
                        // Particles are shown in truncated thousands: 2,999 live particles print
                        // as 2.
                        sb.Append(systems.Length).Append('/').Append(particles / 1000L);
                        break;
                    }
                    case 3:
                    {
                        sb.Append(" A");
                        var sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                        int playing = 0;
                        for (int i = 0; i < sources.Length; i++)
                            if (sources[i] != null && sources[i].isPlaying) playing++;
                        sb.Append(playing).Append('/').Append(sources.Length);
                        break;
                    }
                    case 4:
                        sb.Append(" N").Append(UnityEngine.Object.FindObjectsByType<Animator>(FindObjectsSortMode.None).Length);
                        break;
                    case 5:
                    {
                        sb.Append(" K");
                        var skinned = UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None);
                        int visible = 0;
                        for (int i = 0; i < skinned.Length; i++)
                            if (skinned[i] != null && skinned[i].isVisible) visible++;
                        sb.Append(visible).Append('/').Append(skinned.Length);
                        break;
                    }
                    case 6:
                        sb.Append(" R").Append(UnityEngine.Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None).Length);
                        sb.Append(" M").Append(WorldNet.Instance != null ? WorldNet.Instance.MobCount : 0);
                        sb.Append(" F").Append(RanSkillEffects.LiveCount);
                        sb.Append(" S").Append(RanLongSessionSweep.SweepCount).Append('/').Append(RanLongSessionSweep.LastSweepMs);
                        break;
                    default:
                    {
                        sb.Append(' ').Append(RemotePlayerManager.TakeDressStats());
                        string line = sb.ToString();
                        // The finished line is capped at 116 characters, so the last groups are
                        // cut off when many digits push it over.
                        result = line.Length > 116 ? line.Substring(0, 116) : line;
                        sb = null;
                        step = -1;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // For groups 0 to 6, a failure writes '-' as that group's value and step still
                // advances, so one failing query does not stall the sequence.
                sb.Append('-');
            }
            step++;
        }

        public static string TakeResult()
        {
            // Taking the result clears it, so each finished line is returned once and later calls
            // get null until another run completes.
            string taken = result;
            result = null;
            return taken;
        }
    }
}
