using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Profiling;

namespace RanUnityClient.World
{
    /// <summary>
    /// Reclaim sweep for a session that stays open for hours: a material-cache
    /// purge, <c>Resources.UnloadUnusedAssets</c>, then <c>GC.Collect</c>.
    ///
    /// <para>Fires on a period (while running) and on <c>Application.lowMemory</c>.</para>
    /// </summary>
    public sealed class RanLongSessionSweep : MonoBehaviour
    {
        /// <summary>Seconds between sweeps while the app keeps running.</summary>
        const float PeriodSeconds = 1200f;
        /// <summary>Floor between two sweeps, whatever the trigger.</summary>
        const float MinGapSeconds = 60f;

        static RanLongSessionSweep instance;
        /// <summary>
        /// Starts at zero, so the first periodic sweep comes about 20 minutes after startup and a
        /// low-memory sweep is refused in the first 60 seconds.
        /// </summary>
        float lastSweepAt;
        bool running;

        public static int SweepCount;
        public static int LastSweepMs;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // One sweeper per process; lite pages get neither the sweeper nor the lowMemory hook.
            if (instance != null || RanPage.IsLite) return;
            // Hidden, never saved, and kept across scene loads, so the period survives scene
            // changes.
            var go = new GameObject("RanLongSessionSweep") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RanLongSessionSweep>();
            Application.lowMemory += OnLowMemory;
        }

        /// <summary>
        /// A sweep by another owner already did the reclaim work: the next sweep
        /// request within MinGapSeconds is suppressed and the period restarts.
        /// </summary>
        public static void NoteExternalSweep()
        {
            if (instance != null) instance.lastSweepAt = Time.realtimeSinceStartup;
        }

        static void OnLowMemory()
        {
            if (instance != null) instance.Request("lowMemory");
        }

        void Update()
        {
            if (Time.realtimeSinceStartup - lastSweepAt >= PeriodSeconds) Request("period");
        }

        void Request(string reason)
        {
            // The unload spans several frames; without the running check a low-memory request then
            // could start a second sweep.
            if (running || Time.realtimeSinceStartup - lastSweepAt < MinGapSeconds) return;
            StartCoroutine(Sweep(reason));
        }

        IEnumerator Sweep(string reason)
        {
            running = true;
            // Stamped at the start, so Update stops requesting while the unload is pending.
            lastSweepAt = Time.realtimeSinceStartup;
            float startedAt = Time.realtimeSinceStartup;
            long before = Profiler.GetTotalAllocatedMemoryLong();

            // Referenced caches first, so their assets are actually orphaned by the
            // unload below instead of surviving behind a live reference.
            RanMaterialCachePurge.Run();
            yield return Resources.UnloadUnusedAssets();
            // Runs only after the asset unload completes.
            GC.Collect();

            SweepCount++;
            // Includes the frames spent waiting on the unload, e.g. 0.35 s gives 350.
            LastSweepMs = (int)((Time.realtimeSinceStartup - startedAt) * 1000f);
            long after = Profiler.GetTotalAllocatedMemoryLong();
            // 1048576 bytes is one MB; integer division truncates, e.g. 1,572,864 bytes prints 1.
            Debug.Log($"[mem] long-session sweep ({reason}): {before / 1048576} MB -> {after / 1048576} MB "
                + $"after {Time.realtimeSinceStartup / 60f:F0} min");
            running = false;
        }
    }
}
