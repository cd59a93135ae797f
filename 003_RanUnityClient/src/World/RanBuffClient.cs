using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The skill effects (buffs and debuffs) that hold on the player, on other players in view and
    /// on monsters, as the server reports them, and the player's own requests about them (cancel a
    /// buff, eat a lunch box). It listens to the packet handler itself.
    ///
    /// Wire (little-endian):
    ///   SKILL_FACT_HOLD   i32 holder ChaNum, u8 slot, i32 mid, i32 sid, i32 level, f32 seconds left
    ///                     (below 0: no end), i32 flags (1 stun, 2 control lost, 4 taunt, 8 invisible), i32 caster ChaNum
    ///   SKILL_FACT_END    i32 holder ChaNum, u8 slot
    ///   SKILL_FACT_SYNC   i32 holder ChaNum, u8 count, then count facts as in HOLD from the slot on
    ///   CROW_FACT_HOLD / CROW_FACT_END   as HOLD / END with the monster's gaea id as holder
    ///   SKILL_FACT_RESET_REQ i32 slot;  SKILL_FACT_RESET_FB i32 result, i32 slot
    ///   LUNCHBOX_USE      i32 mid, i32 sid, i64 guid;  LUNCHBOX_FB i32 result
    /// </summary>
    public static class RanBuffClient
    {
        public const int Slots = 32;
        public const int FlagStun = 1;
        public const int FlagControlLost = 2;
        public const int FlagTaunt = 4;
        /// <summary>The holder is unseen by players outside its party.</summary>
        public const int FlagInvisible = 8;

        /// <summary>One effect in one slot of its holder.</summary>
        public sealed class Fact
        {
            public int Slot;
            public int MainId;
            public int SubId;
            public int Level;
            public int Flags;
            public int Caster;
            public bool Infinite;
            /// <summary>Time.time at which a timed effect ends.</summary>
            public float EndsAt;

            public bool IsSet => MainId > 0 || SubId > 0;
            public float AgeLeft => Infinite ? float.PositiveInfinity : Mathf.Max(0f, EndsAt - Time.time);
            public bool Running => IsSet && (Infinite || EndsAt > Time.time);
            public bool Stun => (Flags & FlagStun) != 0;
            public bool ControlLost => (Flags & FlagControlLost) != 0;
            public bool Taunt => (Flags & FlagTaunt) != 0;
            public bool Invisible => (Flags & FlagInvisible) != 0;
        }

        private static readonly Fact[] own = new Fact[Slots];
        private static readonly Dictionary<int, SortedDictionary<int, Fact>> remote = new Dictionary<int, SortedDictionary<int, Fact>>();
        private static readonly Dictionary<int, SortedDictionary<int, Fact>> crows = new Dictionary<int, SortedDictionary<int, Fact>>();
        private static bool othersDirty;
        private static PacketHandler listening;

        /// <summary>The player's own effects by slot; empty slots are null.</summary>
        public static IReadOnlyList<Fact> Facts => own;

        /// <summary>True while Changed is being raised for other holders only.</summary>
        public static bool OthersOnly { get; private set; }

        public static event Action Changed;

        public static bool IsStunned => StunSecondsLeft > 0f;

        public static float StunSecondsLeft
        {
            get
            {
                float left = 0f;
                foreach (Fact f in own)
                    if (f != null && f.Stun && f.Running) left = Mathf.Max(left, f.Infinite ? 3600f : f.AgeLeft);
                return left;
            }
        }

        public static bool ControlLost
        {
            get
            {
                foreach (Fact f in own) if (f != null && f.ControlLost && f.Running) return true;
                return false;
            }
        }

        /// <summary>Who taunts the player now, or 0.</summary>
        public static int TaunterChaNum
        {
            get
            {
                foreach (Fact f in own) if (f != null && f.Taunt && f.Running && f.Caster != 0) return f.Caster;
                return 0;
            }
        }

        public static void EnsureListening()
        {
            PacketHandler handler = PacketHandler.Instance;
            if (handler == null || handler == listening) return;
            if (listening != null) listening.OnPacketReceived -= OnPacket;
            handler.OnPacketReceived += OnPacket;
            listening = handler;
        }

        /// <summary>Forgets every effect (a new character, a new world).</summary>
        public static void Clear()
        {
            Array.Clear(own, 0, own.Length);
            remote.Clear();
            crows.Clear();
            othersDirty = false;
            Raise(false);
        }

        public static void ForgetRemote(int chaNum)
        {
            if (remote.Remove(chaNum)) othersDirty = true;
        }

        public static void ForgetCrow(int gaeaId)
        {
            if (crows.Remove(gaeaId)) othersDirty = true;
        }

        public static IEnumerable<KeyValuePair<int, Fact>> RemoteFactsOf(int chaNum)
        {
            if (remote.TryGetValue(chaNum, out SortedDictionary<int, Fact> facts))
                foreach (KeyValuePair<int, Fact> kv in facts)
                    if (kv.Value.Running) yield return kv;
        }

        public static IEnumerable<Fact> CrowFactsOf(int gaeaId)
        {
            if (crows.TryGetValue(gaeaId, out SortedDictionary<int, Fact> facts))
                foreach (Fact f in facts.Values)
                    if (f.Running) yield return f;
        }

        /// <summary>
        /// Adds (holder, mid, sid) for each running effect on other players, and for each on a
        /// monster that the player cast (holder = minus the monster's gaea id).
        /// </summary>
        public static void CollectRemoteRunning(HashSet<(int, int, int)> into)
        {
            if (into == null) return;
            foreach (KeyValuePair<int, SortedDictionary<int, Fact>> holder in remote)
                foreach (Fact f in holder.Value.Values)
                    if (f.Running) into.Add((holder.Key, f.MainId, f.SubId));
            int me = GameSession.ChaNum;
            foreach (KeyValuePair<int, SortedDictionary<int, Fact>> holder in crows)
                foreach (Fact f in holder.Value.Values)
                    if (f.Running && f.Caster == me) into.Add((-holder.Key, f.MainId, f.SubId));
        }

        /// <summary>Once a frame, after the packets: one Changed for all other holders' changes.</summary>
        public static void FlushOthers()
        {
            if (!othersDirty) return;
            othersDirty = false;
            Raise(true);
        }

        /// <summary>Asks the server to end the player's own effect in this slot.</summary>
        public static void SendResetReq(int slot)
        {
            if (slot < 0 || slot >= Slots) return;
            RanWire.Send(NetMsgType.NET_MSG_SKILL_FACT_RESET_REQ, new RanStorageClient.Writer().Int(slot).ToArray());
        }

        public static void SendLunchBoxUse(int mainId, int subId, long guid)
        {
            RanWire.Send(NetMsgType.NET_MSG_LUNCHBOX_USE, new RanStorageClient.Writer().Int(mainId).Int(subId).Long(guid).ToArray());
        }

        private static void OnPacket(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_SKILL_FACT_HOLD:     HandleHold(p, false); break;
                case NetMsgType.NET_MSG_SKILL_FACT_END:      HandleEnd(p, false); break;
                case NetMsgType.NET_MSG_SKILL_FACT_SYNC:     HandleSync(p); break;
                case NetMsgType.NET_MSG_CROW_FACT_HOLD:      HandleHold(p, true); break;
                case NetMsgType.NET_MSG_CROW_FACT_END:       HandleEnd(p, true); break;
                case NetMsgType.NET_MSG_SKILL_FACT_RESET_FB: HandleResetFb(p); break;
                case NetMsgType.NET_MSG_LUNCHBOX_FB:         HandleLunchBoxFb(p); break;
            }
        }

        private static bool ReadFact(byte[] p, ref int at, out Fact fact)
        {
            fact = null;
            if (p == null || at + 1 + 4 * 3 + 4 + 4 + 4 > p.Length) return false;
            int slot = p[at++];
            int mid = BitConverter.ToInt32(p, at); at += 4;
            int sid = BitConverter.ToInt32(p, at); at += 4;
            int level = BitConverter.ToInt32(p, at); at += 4;
            float left = BitConverter.ToSingle(p, at); at += 4;
            int flags = BitConverter.ToInt32(p, at); at += 4;
            int caster = BitConverter.ToInt32(p, at); at += 4;
            fact = new Fact
            {
                Slot = slot, MainId = mid, SubId = sid, Level = level, Flags = flags, Caster = caster,
                Infinite = left < 0f, EndsAt = Time.time + Mathf.Max(0f, left),
            };
            return true;
        }

        private static void HandleHold(byte[] p, bool crow)
        {
            int at = 0;
            if (p == null || p.Length < 4) return;
            int holder = BitConverter.ToInt32(p, at); at += 4;
            if (!ReadFact(p, ref at, out Fact fact) || fact.Slot >= Slots) return;
            Put(holder, fact, crow);
        }

        private static void Put(int holder, Fact fact, bool crow)
        {
            if (!crow && holder == GameSession.ChaNum)
            {
                own[fact.Slot] = fact;
                Raise(false);
                return;
            }
            var map = crow ? crows : remote;
            if (!map.TryGetValue(holder, out SortedDictionary<int, Fact> facts))
                map[holder] = facts = new SortedDictionary<int, Fact>();
            facts[fact.Slot] = fact;
            othersDirty = true;
        }

        private static void HandleEnd(byte[] p, bool crow)
        {
            if (p == null || p.Length < 5) return;
            int holder = BitConverter.ToInt32(p, 0);
            int slot = p[4];
            if (!crow && holder == GameSession.ChaNum)
            {
                if (slot < Slots && own[slot] != null)
                {
                    own[slot] = null;
                    Raise(false);
                }
                return;
            }
            var map = crow ? crows : remote;
            if (map.TryGetValue(holder, out SortedDictionary<int, Fact> facts) && facts.Remove(slot))
            {
                if (facts.Count == 0) map.Remove(holder);
                othersDirty = true;
            }
        }

        private static void HandleSync(byte[] p)
        {
            if (p == null || p.Length < 5) return;
            int holder = BitConverter.ToInt32(p, 0);
            int count = p[4];
            int at = 5;
            bool mine = holder == GameSession.ChaNum;
            if (mine) Array.Clear(own, 0, own.Length);
            else remote.Remove(holder);
            for (int i = 0; i < count; i++)
            {
                if (!ReadFact(p, ref at, out Fact fact)) break;
                if (fact.Slot >= Slots) continue;
                if (mine) own[fact.Slot] = fact;
                else Put(holder, fact, false);
            }
            if (mine) Raise(false);
            else othersDirty = true;
        }

        private static void HandleResetFb(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int result = BitConverter.ToInt32(p, 0);
            if (result != 0) RanHudMobile.Instance?.ShowNotice(Tr.T("ยกเลิกผลสกิลนี้ไม่ได้"));
        }

        private static void HandleLunchBoxFb(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            int result = BitConverter.ToInt32(p, 0);
            if (result != 0) RanHudMobile.Instance?.ShowNotice(Tr.T("ใช้กล่องข้าวไม่สำเร็จ"));
        }

        private static void Raise(bool othersOnly)
        {
            OthersOnly = othersOnly;
            try { Changed?.Invoke(); }
            finally { OthersOnly = false; }
        }
    }
}
