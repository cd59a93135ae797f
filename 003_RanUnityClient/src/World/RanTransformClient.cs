using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Transformations on other players that change what this client may see of them: a player
    /// holding an invisibility effect (RanBuffClient.FlagInvisible) is hidden from view and from
    /// targeting through its <see cref="RanTransformVisual"/>, unless it is in the player's party.
    /// It follows the buff client's remote effects and re-applies them to bodies that spawn again.
    /// </summary>
    public static class RanTransformClient
    {
        private static readonly HashSet<int> invisible = new HashSet<int>();
        private static bool listening;

        public static void EnsureListening()
        {
            if (listening) return;
            listening = true;
            RanBuffClient.Changed += Refresh;
            RanPartyClient.Changed += Refresh;
        }

        public static void Clear()
        {
            foreach (int chaNum in new List<int>(invisible)) Apply(chaNum, false);
            invisible.Clear();
        }

        public static void ForgetRemote(int chaNum)
        {
            invisible.Remove(chaNum);
        }

        /// <summary>A body (re)spawned: give it the state it holds.</summary>
        public static void OnPlayerSpawned(int chaNum)
        {
            bool hidden = HidesFromMe(chaNum);
            if (hidden) invisible.Add(chaNum);
            else invisible.Remove(chaNum);
            Apply(chaNum, hidden);
        }

        private static bool HidesFromMe(int chaNum)
        {
            if (chaNum == GameSession.ChaNum || RanPartyClient.IsPartyMate(chaNum)) return false;
            foreach (KeyValuePair<int, RanBuffClient.Fact> kv in RanBuffClient.RemoteFactsOf(chaNum))
                if (kv.Value.Invisible) return true;
            return false;
        }

        private static void Refresh()
        {
            if (RemotePlayerManager.Instance == null) return;
            var now = new HashSet<int>();
            foreach (KeyValuePair<int, RemotePlayer> kv in RemotePlayerManager.Instance.All)
                if (kv.Value != null && HidesFromMe(kv.Key)) now.Add(kv.Key);
            foreach (int chaNum in new List<int>(invisible))
                if (!now.Contains(chaNum)) { invisible.Remove(chaNum); Apply(chaNum, false); }
            foreach (int chaNum in now)
                if (invisible.Add(chaNum)) Apply(chaNum, true);
        }

        private static void Apply(int chaNum, bool hidden)
        {
            RemotePlayer p = RemotePlayerManager.Instance?.GetPlayer(chaNum);
            if (p == null) return;
            RanTransformVisual visual = p.GetComponent<RanTransformVisual>();
            if (!hidden)
            {
                if (visual != null) visual.InvisibleToMe = false;
                return;
            }
            if (visual == null) visual = p.gameObject.AddComponent<RanTransformVisual>();
            visual.InvisibleToMe = true;
        }
    }
}
