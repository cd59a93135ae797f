using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Keeps the PASSIVE auras of buffs standing around whoever holds them: one aura per
    /// (holder, buff), spawned from the effect groups timed PASSIVE and removed when the buff ends.
    /// </summary>
    public static class RanBuffAura
    {
        static readonly Dictionary<(int, int, int), Aura> live = new Dictionary<(int, int, int), Aura>();
        // Buffs whose passive group came out empty even though one was expected - reported once, not every pass.
        static readonly HashSet<(int, int)> reported = new HashSet<(int, int)>();
        // Buffs that have been handled at least once.
        static readonly HashSet<(int, int, int)> seen = new HashSet<(int, int, int)>();
        // True between Attach and Detach; the periodic rescan only runs while it is set.
        static bool attached;

        sealed class Aura
        {
            public List<GameObject> Objects;
            public Transform Anchor;
        }

        public static void Attach()
        {
            // Unsubscribing first keeps a repeated Attach from registering the handler twice.
            RanBuffClient.Changed -= OnBuffChanged;
            RanBuffClient.Changed += OnBuffChanged;
            // A switch of the skill effect option clears the spawned auras and the tracking with them,
            // so the rescan that follows recreates them.
            RanSkillFxOption.Changed -= ClearAll;
            RanSkillFxOption.Changed += ClearAll;
            attached = true;
            Ticker.Ensure();
        }

        // A change that only concerns other players is left to the periodic rescan.
        static void OnBuffChanged()
        {
            if (!RanBuffClient.OthersOnly)
                Refresh();
        }

        public static void Detach()
        {
            RanBuffClient.Changed -= OnBuffChanged;
            RanSkillFxOption.Changed -= ClearAll;
            attached = false;
            ClearAll();
        }

        public static void Refresh()
        {
            int me = RanUnityClient.Network.GameSession.ChaNum;
            var wanted = new HashSet<(int, int, int)>();
            var facts = RanBuffClient.Facts;
            if (facts != null)
                for (int i = 0; i < facts.Count; i++)
                {
                    RanBuffClient.Fact fact = facts[i];
                    if (fact != null && fact.IsSet)
                        wanted.Add((me, fact.MainId, fact.SubId));
                }
            // Other players wear theirs as far as the server says so, and the monsters the player's own pet
            // spells hold - one aura per (holder, buff), same rule as our own.
            RanBuffClient.CollectRemoteRunning(wanted);

            // A player is destroyed and respawned on entering view - an aura pointing at the destroyed
            // instance would stop refreshing with no removal to tell anyone, so its entry is forgotten
            // and the rescan puts an aura on the new instance below.
            foreach (var pair in new List<KeyValuePair<(int, int, int), Aura>>(live))
                if (pair.Value.Anchor == null)
                {
                    // A destroyed Transform compares equal to null under Unity's object equality,
                    // and that marks the anchor as stale.
                    Remove(pair.Key);
                    seen.Remove(pair.Key);
                }

            foreach (var key in new List<(int, int, int)>(seen))
                if (!wanted.Contains(key))
                    Remove(key);
            // False means not ready yet (no effect system, no holder, or a body still being
            // dressed), so the key stays out of seen and is retried on the next rescan. True, even
            // when nothing spawned, stops further attempts.
            foreach (var key in wanted)
                if (!seen.Contains(key) && Add(key))
                    seen.Add(key);
            // Keys no longer wanted leave seen, so a buff that returns gets its aura spawned
            // again.
            foreach (var key in new List<(int, int, int)>(seen))
                if (!wanted.Contains(key))
                    seen.Remove(key);
        }

        static bool Add((int Holder, int MainId, int SubId) key)
        {
            var fx = RanSkillEffects.Instance;
            if (fx == null)
                return false;
            var skill = RanSkillTable.Get(key.MainId, key.SubId);
            // Returning true marks a skill without effect data as handled, so it is not looked up
            // again on every pass.
            if (skill?.Effects == null)
                return true;
            Transform owner;
            // Holder encoding: this character's ChaNum is the player, a negative value is the
            // negated argument for MobRoot, and any other value is another player's ChaNum.
            if (key.Holder == RanUnityClient.Network.GameSession.ChaNum)
                owner = fx.PlayerTransform;
            else if (key.Holder < 0)
            {
                // A monster the character's own pet spells hold.
                owner = WorldNet.Instance != null ? WorldNet.Instance.MobRoot(-key.Holder) : null;
            }
            else
            {
                var rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(key.Holder) : null;
                // A body being dressed has no resting place yet.
                if (rp != null && !rp.Dressed)
                    return false;
                owner = rp != null ? rp.transform : null;
            }
            if (owner == null)
                return false;

            var objects = new List<GameObject>();
            int wantedGroups = 0;
            int element = 0;
            int passive = RanSkillTable.TimePassive;
            foreach (var group in skill.Effects.TargetBody)
                AddGroup(objects, ref wantedGroups, fx, skill, group, element, passive, owner, true);
            foreach (var group in skill.Effects.TargetZone)
                AddGroup(objects, ref wantedGroups, fx, skill, group, element, passive, owner, false);
            // Only keys that spawned something enter live, so Remove on any other key does
            // nothing.
            if (objects.Count > 0)
                live[key] = new Aura { Objects = objects, Anchor = owner };
            // reported is keyed by buff alone and is never cleared, so the warning appears once
            // per buff across all holders, even after ClearAll.
            if (objects.Count == 0 && wantedGroups > 0 && reported.Add((key.MainId, key.SubId)))
                Debug.Log($"[BuffAura] {skill.Name} ({key.MainId},{key.SubId}) has {wantedGroups} PASSIVE " +
                          "group(s) but none of them spawned - the effect is missing or its name did not resolve (see [SkillFX]).");
            return true;
        }

        static void AddGroup(List<GameObject> into, ref int wanted, RanSkillEffects fx, RanSkillTable.Skill skill,
                             RanSkillTable.EffectGroup group, int element, int passive, Transform owner, bool onBody)
        {
            if (group == null || group.When != passive)
                return;
            string name = group.For(element);
            if (string.IsNullOrEmpty(name))
                return;
            wanted++;
            var instance = fx.SpawnHeld(name, owner.position, owner, skill);
            if (instance == null)
                return;
            if (!onBody)
            {
                instance.transform.localRotation = Quaternion.Euler(0, -90, 0);
                // A ground group whose travel carries flag 8192 is left in the world instead of following the holder.
                var travel = instance.GetComponentInChildren<RanEffectTravel>(true);
                if (travel != null && (travel.Flag & 8192u) != 0)
                    instance.transform.SetParent(null, true);
            }
            into.Add(instance);
        }

        static void Remove((int, int, int) key)
        {
            if (!live.TryGetValue(key, out var aura))
                return;
            foreach (var o in aura.Objects)
                if (o != null)
                    UnityEngine.Object.Destroy(o);
            live.Remove(key);
        }

        /// <summary>Destroys every spawned aura and forgets which buffs were handled.</summary>
        public static void ClearAll()
        {
            foreach (var aura in live.Values)
                foreach (var o in aura.Objects)
                    if (o != null)
                        UnityEngine.Object.Destroy(o);
            live.Clear();
            seen.Clear();
        }

        /// <summary>Drives a periodic rescan: a holder can come into view with no local message.</summary>
        sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// At most four rescans a second.
            /// </summary>
            const float Interval = 0.25f;
            static Ticker instance;

            public static void Ensure()
            {
                if (instance != null)
                    return;
                var go = new GameObject("RanBuffAuraTicker");
                // The ticker survives scene loads, so rescans continue after one.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Ticker>();
            }

            float next;

            void Update()
            {
                // Unscaled time keeps the rescan running while the time scale is zero.
                if (!attached || Time.unscaledTime < next)
                    return;
                next = Time.unscaledTime + Interval;
                Refresh();
            }
        }
    }
}
