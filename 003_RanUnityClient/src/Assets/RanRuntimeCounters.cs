/*
 * Keeps one integer per RanCounter value, plus up to MaxPaths distinct path strings for each
 * counter, all behind the single Gate lock so any thread may call in. Callers change values with
 * Inc, Add or Max, read them with Get, Paths or ToCompactJson, and zero everything with Reset.
 * Values and PathLists share the same index, which is the counter's enum value, and Valid rejects
 * anything outside 0 to RanCounter.N.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.Assets
{
    public static class RanRuntimeCounters
    {
        public const int MaxPaths = 8;
        static readonly string[] Names =
        {
            "LazyReq","LazyMiss","LazyEvict","LazyEvictMB","GoldIndexMismatch","GoldMissCreate",
            "CompletionApplied","CompletionGiveUp","CompletionMaxSec","SweepCount","SweepMsMax",
            "SfxRetryHit","ClipOff","MissPiece","BundleFail","BundleRetry","BundleStall",
            "NoNavmesh","Exceptions","StaleMiss","StaleCap5s","FxCapped","OutfitDowngrade",
            "Login5Retry","Login5WaitSecMax","HeapGrowEvents","PreGrowGrantedMB","RtCountMax"
        };
        static readonly object Gate = new object();
        static readonly int[] Values = new int[(int)RanCounter.N];
        static readonly List<string>[] PathLists = new List<string>[(int)RanCounter.N];
        static readonly IReadOnlyList<string> NoPaths = Array.Empty<string>();

        static bool Valid(RanCounter c) { return c >= 0 && c < RanCounter.N; }
        /// <summary>
        /// An index with no entry in Names falls back to the enum's own name, so it still gets a
        /// JSON key.
        /// </summary>
        public static string NameOf(RanCounter c) { return (int)c >= 0 && (int)c < Names.Length ? Names[(int)c] : c.ToString(); }

        public static void Inc(RanCounter c, string path = null)
        {
            if (!Valid(c)) return;
            lock (Gate)
            {
                int i = (int)c;
                // Saturates at int.MaxValue rather than wrapping to a negative number.
                if (Values[i] < int.MaxValue) Values[i]++;
                if (string.IsNullOrEmpty(path)) return;
                var l = PathLists[i];
                if (l == null) PathLists[i] = l = new List<string>(MaxPaths);
                // Once MaxPaths distinct paths are stored, further paths are dropped, but the
                // count above has already been bumped; duplicates are matched ordinally.
                if (l.Count >= MaxPaths) return;
                for (int k = 0; k < l.Count; k++) if (string.Equals(l[k], path, StringComparison.Ordinal)) return;
                l.Add(path);
            }
        }
        public static void Add(RanCounter c, int v)
        {
            if (!Valid(c) || v == 0) return;
            // The sum is taken in long and clamped to 0..int.MaxValue, so a value of 5 plus -9
            // stores 0, not -4.
            lock (Gate) { long s = (long)Values[(int)c] + v; Values[(int)c] = s > int.MaxValue ? int.MaxValue : s < 0 ? 0 : (int)s; }
        }
        public static void Max(RanCounter c, int v)
        {
            if (!Valid(c)) return;
            // Keeps a high-water mark; a smaller v leaves the value unchanged.
            lock (Gate) { if (v > Values[(int)c]) Values[(int)c] = v; }
        }
        public static int Get(RanCounter c) { if (!Valid(c)) return 0; lock (Gate) return Values[(int)c]; }
        public static IReadOnlyList<string> Paths(RanCounter c)
        {
            if (!Valid(c)) return NoPaths;
            // Returns a copy, so callers can iterate it outside the lock while Inc keeps
            // appending.
            lock (Gate) { var l = PathLists[(int)c]; return l != null && l.Count > 0 ? l.ToArray() : NoPaths; }
        }
        public static string ToCompactJson(bool nonZeroOnly)
        {
            var sb = new System.Text.StringBuilder(256);
            sb.Append('{');
            bool first = true;
            lock (Gate)
                for (int i = 0; i < Values.Length; i++)
                {
                    int v = Values[i];
                    if (nonZeroOnly && v == 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    // With nonZeroOnly and counters 0 and 9 at 3 and 1, this produces
                    // {"LazyReq":3,"SweepCount":1}; names are written without escaping.
                    sb.Append('"').Append(NameOf((RanCounter)i)).Append("\":").Append(v);
                }
            sb.Append('}');
            return sb.ToString();
        }
        public static void Reset()
        {
            // Path lists are cleared but kept allocated for reuse.
            lock (Gate) for (int i = 0; i < Values.Length; i++) { Values[i] = 0; PathLists[i]?.Clear(); }
        }
    }
}
