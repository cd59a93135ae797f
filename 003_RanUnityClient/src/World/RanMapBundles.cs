using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Where the client's content comes from: models, effects, animations, sounds and map parts,
    /// by path under the content root. This build carries all of it in Resources, so every part
    /// is local: the Ensure steps have nothing to fetch, nothing is preloaded, and mobs come in
    /// no lazy buckets. A path that is absent loads as null, as Resources.Load gives.
    /// </summary>
    public static class RanMapBundles
    {
        /// <summary>Raised with a bundle's name when it opens; local content opens none.</summary>
        public static event Action<string> BundleOpened;

        /// <summary>Preloading may be switched off after a failure; it stays off once off.</summary>
        public static bool PreloadEnabled { get; set; } = true;

        /// <summary>Preloading needs bundles to stream from; local content has none.</summary>
        public static bool CanPreload => false;

        /// <summary>All content is present from the start, so a miss is a real miss.</summary>
        public static bool ContentReady => true;

        private static readonly Dictionary<string, bool> presence = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            return Resources.Load<T>(path);
        }

        public static GameObject LoadPrefab(string path) => Load<GameObject>(path);

        /// <summary>The character stage's content; local, so nothing to wait for.</summary>
        public static IEnumerator EnsureStage()
        {
            yield break;
        }

        /// <summary>A map's content; local, so nothing to wait for.</summary>
        public static IEnumerator Ensure(string mapAsset)
        {
            yield break;
        }

        /// <summary>A music track; local, so nothing to wait for.</summary>
        public static IEnumerator EnsureBgm(string track)
        {
            yield break;
        }

        public static bool StageReady(bool includeRoster) => true;

        /// <summary>Whether the map has content of its own to build: its terrain.</summary>
        public static bool Ready(string mapAsset)
        {
            if (string.IsNullOrEmpty(mapAsset)) return false;
            string path = "World/" + mapAsset + "_Terrain";
            if (!presence.TryGetValue(path, out bool present))
                presence[path] = present = Resources.Load<GameObject>(path) != null;
            return present;
        }

        /// <summary>1 when the asset is present, 0 when absent (never unknown: all content is local).</summary>
        public static int PreloadAsset(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            if (!presence.TryGetValue(path, out bool present))
                presence[path] = present = Resources.Load<UnityEngine.Object>(path) != null;
            return present ? 1 : 0;
        }

        /// <summary>Local content is always loaded.</summary>
        public static bool PreloadReady(string path) => true;

        public static void ForgetPreloads() => presence.Clear();

        public static void WarmPreloadIndex() { }

        public static void SweepPreloadHolds() { }

        /// <summary>Mob models are local, so always ready.</summary>
        public static bool MobReady(string modelId) => true;

        /// <summary>The lazy bucket a mob model ships in; none for local content.</summary>
        public static string MobBundleOf(string modelId) => null;

        /// <summary>Asks for a mob's bucket; local models need no fetch, so nothing opens.</summary>
        public static void RequestMob(string modelId)
        {
            if (BundleOpened != null && MobBundleOf(modelId) is string bucket) BundleOpened(bucket);
        }
    }
}
