using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Lazy content: model pieces that may arrive after a character is first built. A build runs
    /// inside a MissScope that collects the pieces it could not find; the caller then asks
    /// WhenReady to call it back (to redress) once those pieces are in. Pins keep a content
    /// bucket loaded while a mob that uses it is on screen.
    /// This client ships all its content under Resources, so nothing ever arrives late:
    /// <see cref="Enabled"/> is false, scopes stay empty and WhenReady runs at once.
    /// </summary>
    public static class RanLazyContent
    {
        /// <summary>One missing piece: the bucket (bundle) it lives in and its asset name.</summary>
        public readonly struct MissKey : IEquatable<MissKey>
        {
            public readonly string Bucket;
            public readonly string Asset;

            public MissKey(string bucket, string asset)
            {
                Bucket = bucket;
                Asset = asset;
            }

            public bool Equals(MissKey other) { return Bucket == other.Bucket && Asset == other.Asset; }
            public override bool Equals(object obj) { return obj is MissKey k && Equals(k); }
            public override int GetHashCode() { return (Bucket ?? string.Empty).GetHashCode() * 31 + (Asset ?? string.Empty).GetHashCode(); }
        }

        /// <summary>The pieces found missing while the scope was open.</summary>
        public sealed class MissScope : IDisposable
        {
            public readonly string Owner;
            public readonly int Priority;
            readonly List<MissKey> misses = new List<MissKey>();

            internal MissScope(string owner, int priority)
            {
                Owner = owner;
                Priority = priority;
            }

            public IReadOnlyList<MissKey> Misses => misses;
            public int Count => misses.Count;

            public void Dispose()
            {
                scopes.Remove(this);
            }
        }

        sealed class Waiter
        {
            public List<MissKey> Misses;
            public UnityEngine.Object Owner;
            public Action Callback;
            public int Priority;
        }

        static readonly List<MissScope> scopes = new List<MissScope>();
        static readonly Dictionary<string, Waiter> waiting = new Dictionary<string, Waiter>();
        static readonly Dictionary<string, HashSet<string>> pins = new Dictionary<string, HashSet<string>>();

        /// <summary>False: every piece ships with the client, so none is ever fetched late.</summary>
        public static bool Enabled => false;

        /// <summary>Opens a scope that collects the misses of one build (dispose it when the build ends).</summary>
        public static MissScope BeginScope(string owner, int priority = 0)
        {
            var scope = new MissScope(owner, priority);
            scopes.Add(scope);
            return scope;
        }

        /// <summary>
        /// Calls back once the missing pieces are in. A newer request under the same key replaces
        /// the older one. With nothing missing the callback runs at once.
        /// </summary>
        public static void WhenReady(string key, List<MissKey> misses, UnityEngine.Object owner, Action callback, int priority = 0)
        {
            if (callback == null) return;
            if (misses == null || misses.Count == 0 || !Enabled)
            {
                if (key != null) waiting.Remove(key);
                // A destroyed owner (Unity null) gets no callback.
                if (owner != null) callback();
                return;
            }
            waiting[key ?? string.Empty] = new Waiter { Misses = misses, Owner = owner, Callback = callback, Priority = priority };
        }

        /// <summary>True while a WhenReady under the key is still waiting.</summary>
        public static bool HasPending(string key)
        {
            return key != null && waiting.ContainsKey(key);
        }

        /// <summary>Keeps the bucket loaded for the holder.</summary>
        public static void Pin(string holder, string bucket)
        {
            if (string.IsNullOrEmpty(holder) || string.IsNullOrEmpty(bucket)) return;
            if (!pins.TryGetValue(holder, out var set)) pins[holder] = set = new HashSet<string>();
            set.Add(bucket);
        }

        /// <summary>Drops every pin of the holder.</summary>
        public static void UnpinAll(string holder)
        {
            if (holder != null) pins.Remove(holder);
        }

        /// <summary>Before a warp: pins and pending redresses of the old map are released.</summary>
        public static void PreWarpRelease()
        {
            pins.Clear();
            waiting.Clear();
        }

        /// <summary>The first loading screen is gone: late pieces may now be fetched. Nothing to fetch here.</summary>
        public static void OnFirstLoadingScreenDropped()
        {
        }

        /// <summary>The world is torn down: everything is released.</summary>
        public static void OnTeardown()
        {
            pins.Clear();
            waiting.Clear();
            scopes.Clear();
        }
    }
}
