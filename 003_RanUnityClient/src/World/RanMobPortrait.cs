using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Mob portraits for the boss windows: the sprite Mobs/Portraits/{crowId}, loaded once and
    /// cached. While the map content is still arriving an absent portrait counts as loading and
    /// is asked again; PortraitsChanged tells the windows when such a wait has ended.
    /// </summary>
    public static class RanMobPortrait
    {
        private const string Root = "Mobs/Portraits/";

        private static readonly Dictionary<int, Sprite> cache = new Dictionary<int, Sprite>();
        private static readonly HashSet<int> waiting = new HashSet<int>();

        /// <summary>Raised when portraits that were loading have resolved.</summary>
        public static event Action PortraitsChanged;

        /// <summary>The portrait of a mob; null when it has none or it is still loading.</summary>
        public static Sprite ForCrow(int crowId)
        {
            if (cache.TryGetValue(crowId, out Sprite s)) return s;
            s = RanMapBundles.Load<Sprite>(Root + crowId);
            if (s != null || RanMapBundles.ContentReady)
            {
                cache[crowId] = s;
                waiting.Remove(crowId);
            }
            else if (waiting.Add(crowId))
            {
                Poller.Ensure();
            }
            return s;
        }

        /// <summary>True while the mob's portrait may still arrive with the content.</summary>
        public static bool IsLoading(int crowId) => !cache.ContainsKey(crowId) && !RanMapBundles.ContentReady;

        private sealed class Poller : MonoBehaviour
        {
            private static Poller instance;
            private float next;

            public static void Ensure()
            {
                if (instance != null) return;
                var go = new GameObject("RanMobPortrait");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Poller>();
            }

            private void Update()
            {
                if (Time.unscaledTime < next || waiting.Count == 0) return;
                next = Time.unscaledTime + 1f;
                if (!RanMapBundles.ContentReady) return;
                // The content is complete: every waited portrait resolves now, found or not.
                foreach (int crowId in new List<int>(waiting)) ForCrow(crowId);
                waiting.Clear();
                PortraitsChanged?.Invoke();
            }
        }
    }
}
