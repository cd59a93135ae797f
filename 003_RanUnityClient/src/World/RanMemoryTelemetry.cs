using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Logs a named moment of the session with the managed heap's size at that moment.</summary>
    public static class RanMemoryTelemetry
    {
        public static void Event(string what)
        {
            long mb = GC.GetTotalMemory(false) / (1024 * 1024);
            Debug.Log($"[Memory] {what}: heap {mb} MB at {Time.realtimeSinceStartup:F0} s.");
        }
    }
}
