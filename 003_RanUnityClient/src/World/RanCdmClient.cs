using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Club Death Match: clubs fight in one arena and every kill scores for the club. Keeps the
    /// round's state (0 waiting, 1 open, 2 fighting, 3-4 over and rewarding), the arena map,
    /// the club ranking and our club's place, and sends the go and leave requests.
    /// </summary>
    public static class RanCdmClient
    {
        public sealed class RankRow
        {
            public int ClubId;
            public string Name;
            public int Kills;
            public int Deaths;
            public int Score;
        }

        public static bool HaveState { get; private set; }
        public static int State { get; private set; }
        public static long NextStartUnix { get; private set; }
        public static int ArenaMapId { get; private set; }
        public static int MyRank { get; private set; }
        public static int MyScore { get; private set; }
        public static readonly List<RankRow> Ranking = new List<RankRow>();
        private static float remain;
        private static float remainAt;
        private static float safeUntil;

        /// <summary>Seconds left of the round (open or fighting), counted on from the last state.</summary>
        public static float RemainNow => Mathf.Max(0f, remain - (Time.realtimeSinceStartup - remainAt));

        /// <summary>On the arena map.</summary>
        public static bool OnArena => ArenaMapId != 0 && GameSession.MapId == ArenaMapId;

        /// <summary>The round is fighting (kills count).</summary>
        public static bool InBattle => State == 2;

        /// <summary>Just entered or revived: safe from attacks for a moment.</summary>
        public static bool SafeNow => Time.realtimeSinceStartup < safeUntil;

        public static event Action Changed;

        /// <summary>A new world: the state is asked again; the ranking is kept until it is replaced.</summary>
        public static void OnWorldAttached()
        {
            safeUntil = 0f;
            RequestState();
        }

        public static void RequestState() => RanWire.Send(NetMsgType.NET_MSG_CDM_STATE_REQ, Array.Empty<byte>());

        public static void RequestRanking() => RanWire.Send(NetMsgType.NET_MSG_CDM_RANKING_REQ, Array.Empty<byte>());

        /// <summary>Asks to be moved to the arena (only club members of the allowed level get in).</summary>
        public static void RequestGo() => RanWire.Send(NetMsgType.NET_MSG_CDM_GO_REQ, Array.Empty<byte>());

        public static void RequestLeave() => RanWire.Send(NetMsgType.NET_MSG_CDM_LEAVE_REQ, Array.Empty<byte>());

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CDM_STATE: OnState(p); return true;
                case NetMsgType.NET_MSG_CDM_NOTICE: OnNotice(p); return true;
                case NetMsgType.NET_MSG_CDM_RANKING: OnRanking(p); return true;
                case NetMsgType.NET_MSG_CDM_MYRANK: OnMyRank(p); return true;
                case NetMsgType.NET_MSG_CDM_SAFETIME: OnSafeTime(p); return true;
                case NetMsgType.NET_MSG_CDM_LAND_INFO: OnLandInfo(p); return true;
                default: return false;
            }
        }

        /// <summary>[state u8][remain secs f32][next start unix i64][arena map i32].</summary>
        private static void OnState(byte[] p)
        {
            if (p == null || p.Length < 13) return;
            int was = State;
            State = p[0];
            remain = BitConverter.ToSingle(p, 1);
            remainAt = Time.realtimeSinceStartup;
            NextStartUnix = BitConverter.ToInt64(p, 5);
            if (p.Length >= 17) ArenaMapId = BitConverter.ToInt32(p, 13);
            HaveState = true;
            // A round that starts fighting clears last round's places.
            if (State == 2 && was != 2) { MyRank = 0; MyScore = 0; Ranking.Clear(); }
            Changed?.Invoke();
        }

        private static void OnNotice(byte[] p)
        {
            int o = 0;
            RanWire.ReadStr(p, ref o, out string raw);
            if (string.IsNullOrEmpty(raw)) return;
            string line = Tr.Server(raw);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(line);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(line);
        }

        /// <summary>[n u8] then [club i32][name str][kills i32][deaths i32][score i32].</summary>
        private static void OnRanking(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            Ranking.Clear();
            int n = p[0], o = 1;
            for (int i = 0; i < n && o + 4 <= p.Length; i++)
            {
                var row = new RankRow { ClubId = BitConverter.ToInt32(p, o) };
                o += 4;
                row.Name = RanWire.ReadStrOrEnd(p, ref o);
                if (o + 12 > p.Length) break;
                row.Kills = BitConverter.ToInt32(p, o); o += 4;
                row.Deaths = BitConverter.ToInt32(p, o); o += 4;
                row.Score = BitConverter.ToInt32(p, o); o += 4;
                Ranking.Add(row);
            }
            Changed?.Invoke();
        }

        /// <summary>[rank i32][score i32].</summary>
        private static void OnMyRank(byte[] p)
        {
            if (p == null || p.Length < 8) return;
            MyRank = BitConverter.ToInt32(p, 0);
            MyScore = BitConverter.ToInt32(p, 4);
            Changed?.Invoke();
        }

        /// <summary>[seconds f32]: safe after entering or reviving.</summary>
        private static void OnSafeTime(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            float secs = BitConverter.ToSingle(p, 0);
            safeUntil = Time.realtimeSinceStartup + Mathf.Max(0f, secs);
            if (secs > 0f)
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("ป้องกันการโจมตี {0} วินาที", Mathf.CeilToInt(secs)));
        }

        /// <summary>[arena map i32].</summary>
        private static void OnLandInfo(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            ArenaMapId = BitConverter.ToInt32(p, 0);
            Changed?.Invoke();
        }
    }
}
