using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The Last Survivor event: sign-up on the host channel, rounds fought in groups inside a
    /// shrinking zone, the group board (rank, score, kills) and the result of each round. Names
    /// are hidden in the arena. All traffic goes over the game connection.
    /// </summary>
    public static class RanLastSurvivorClient
    {
        public const uint MsgStateReq = 9920;    // C->S
        public const uint MsgState = 9921;       // S->C
        public const uint MsgRegisterReq = 9922; // C->S [1 join / 0 leave the list]
        public const uint MsgRegisterFb = 9923;  // S->C
        public const uint MsgBoard = 9924;       // S->C
        public const uint MsgZone = 9925;        // S->C
        public const uint MsgResult = 9926;      // S->C
        public const uint MsgLeaveReq = 9927;    // C->S

        public enum LsPhase : byte { Idle = 0, Registering = 1, Running = 2, Finished = 3 }
        public enum LsStatus : byte { None = 0, Registered = 1, Playing = 2, Eliminated = 3, Finished = 4 }
        public enum LsStage : byte { None = 0, Countdown = 1, Fight = 2, Result = 3, Break = 4 }

        public struct Result
        {
            /// <summary>1 passed to the next round, 2 out, 3 the final is over.</summary>
            public int Kind;
            public int Rank;
            public int Score;
            public int GroupSize;
        }

        public sealed class Row
        {
            public int ChaNum;
            public string Name;
            public int Score;
            public int Streak;
        }

        // ---- event state (MsgState) ----
        public static bool HaveState { get; private set; }
        public static bool Enabled { get; private set; }
        public static LsPhase Phase { get; private set; }
        public static LsStatus MyStatus { get; private set; }
        public static int HostChannel { get; private set; }
        public static int MinLevel { get; private set; }
        public static int Registered { get; private set; }
        public static int Round { get; private set; }
        public static bool IsFinal { get; private set; }
        public static int Remaining { get; private set; }
        private static int secondsToNext;
        private static float stateAt;

        public static bool OnHost => HostChannel <= 0 || HostChannel == GameSession.ChannelNo;

        public static int SecondsToNextNow => Mathf.Max(0, secondsToNext - Mathf.FloorToInt(Time.realtimeSinceStartup - stateAt));

        // ---- card values from the event list ----
        public static int CardLevel { get; private set; }
        public static int CardRoundMin { get; private set; }
        public static int CardReadyMin { get; private set; }
        public static int CardGroupSize { get; private set; }

        // ---- the round board (MsgBoard) ----
        public static bool InArena { get; private set; }
        public static LsStage BoardStage { get; private set; }
        public static int BoardRound { get; private set; }
        public static bool BoardFinal { get; private set; }
        public static int GroupIndex { get; private set; }
        public static int GroupCount { get; private set; }
        public static int GroupSize { get; private set; }
        public static int AdvanceCount { get; private set; }
        public static int MyRank { get; private set; }
        public static int MyScore { get; private set; }
        public static int Kills { get; private set; }
        public static int Deaths { get; private set; }
        public static int Assists { get; private set; }
        public static int MyStreak { get; private set; }
        public static readonly List<Row> Top = new List<Row>();
        private static int boardSeconds;
        private static float boardAt;

        public static int BoardSecondsNow => Mathf.Max(0, boardSeconds - Mathf.FloorToInt(Time.realtimeSinceStartup - boardAt));

        /// <summary>Names are hidden while fighting in the arena.</summary>
        public static bool HideNames => InArena;

        // ---- the zone (MsgZone) ----
        public static bool InZone { get; private set; }
        public static float ZoneCenterX { get; private set; }
        public static float ZoneCenterZ { get; private set; }
        public static float ZoneFullRadius { get; private set; }
        public static float ZoneDamagePercent { get; private set; }
        private static float zoneRadius, zoneNextRadius, zoneSecs, zoneSecsToMove, zoneAt;
        private static int zonePhase;

        // ---- results ----
        public static Result LastResult { get; private set; }
        public static float LastResultAt { get; private set; } = -100f;
        /// <summary>Set once the HUD has shown the last result.</summary>
        public static bool LastResultDone = true;

        public static event Action<Result> ResultArrived;
        public static event Action Changed;

        // ---------------------------------------------------------------- requests

        public static void RequestState() => RanWire.Send((NetMsgType)MsgStateReq, Array.Empty<byte>());

        public static void Register() => RanWire.Send((NetMsgType)MsgRegisterReq, new byte[] { 1 });

        public static void Unregister() => RanWire.Send((NetMsgType)MsgRegisterReq, new byte[] { 0 });

        /// <summary>Leaves the arena: that counts as being knocked out.</summary>
        public static void Leave() => RanWire.Send((NetMsgType)MsgLeaveReq, Array.Empty<byte>());

        /// <summary>The event card's values from the event list (level gate, round and sign-up minutes, group size).</summary>
        public static void SetCardInfo(int level, int duration, int ready, int cap)
        {
            CardLevel = level;
            CardRoundMin = duration;
            CardReadyMin = ready;
            CardGroupSize = cap;
        }

        // ---------------------------------------------------------------- clocks

        /// <summary>Moves the local clocks on: a zone waiting to shrink starts shrinking when its wait is up.</summary>
        public static void Tick()
        {
            if (!InZone || zonePhase != 1) return;
            float left = zoneSecs - (Time.realtimeSinceStartup - zoneAt);
            if (left > 0f) return;
            // The wait is over: the shrink runs for its own time from here.
            zonePhase = 2;
            zoneSecs = zoneSecsToMove;
            zoneAt = Time.realtimeSinceStartup;
        }

        /// <summary>The safe radius now: while shrinking it closes from the last radius to the next.</summary>
        public static float ZoneRadiusNow
        {
            get
            {
                if (zonePhase != 2 || zoneSecs <= 0f) return zoneRadius;
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - zoneAt) / zoneSecs);
                return Mathf.Lerp(zoneRadius, zoneNextRadius, t);
            }
        }

        /// <summary>
        /// 0 steady, 1 waiting to shrink (<paramref name="secs"/> until it starts), 2 shrinking
        /// (<paramref name="secs"/> until it stops); the next radius and how long the shrink takes.
        /// </summary>
        public static int ZonePhaseNow(out float secs, out float nextR, out float secsToMove)
        {
            secs = Mathf.Max(0f, zoneSecs - (Time.realtimeSinceStartup - zoneAt));
            nextR = zoneNextRadius;
            secsToMove = zoneSecsToMove;
            if (zonePhase == 2 && secs <= 0f) return 0;
            return zonePhase;
        }

        // ---------------------------------------------------------------- words

        public static string ResultText(Result r)
        {
            switch (r.Kind)
            {
                case 1: return Tr.F("ผ่านเข้ารอบต่อไป! อันดับ {0}/{1}", r.Rank, r.GroupSize);
                case 2: return Tr.F("ตกรอบ - อันดับ {0}/{1}", r.Rank, r.GroupSize);
                default: return r.Rank == 1 ? Tr.T("แชมป์ผู้รอดคนสุดท้าย!") : Tr.F("จบการแข่งขัน - อันดับ {0}", r.Rank);
            }
        }

        /// <summary>A new nameplate in the arena shows the kill streak its player has on the board.</summary>
        public static void DecorateNew(int chaNum, PlayerNameplate plate)
        {
            if (plate == null || !InArena) return;
            if (chaNum == GameSession.ChaNum) { plate.SetKillStreak(MyStreak); return; }
            foreach (Row row in Top)
                if (row.ChaNum == chaNum) { plate.SetKillStreak(row.Streak); return; }
        }

        // ---------------------------------------------------------------- receiving

        public static bool Handle(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case MsgState: OnState(p); return true;
                case MsgRegisterFb: OnRegisterFb(p); return true;
                case MsgBoard: OnBoard(p); return true;
                case MsgZone: OnZone(p); return true;
                case MsgResult: OnResult(p); return true;
                default: return false;
            }
        }

        /// <summary>[enabled u8][phase u8][host i32][min level i32][secs to next i32][registered i32][round i32][final u8][remaining i32][my status u8].</summary>
        private static void OnState(byte[] p)
        {
            if (p == null || p.Length < 28) return;
            int o = 0;
            Enabled = p[o++] != 0;
            Phase = (LsPhase)p[o++];
            HostChannel = BitConverter.ToInt32(p, o); o += 4;
            MinLevel = BitConverter.ToInt32(p, o); o += 4;
            secondsToNext = BitConverter.ToInt32(p, o); o += 4;
            Registered = BitConverter.ToInt32(p, o); o += 4;
            Round = BitConverter.ToInt32(p, o); o += 4;
            IsFinal = p[o++] != 0;
            Remaining = BitConverter.ToInt32(p, o); o += 4;
            MyStatus = (LsStatus)p[o];
            stateAt = Time.realtimeSinceStartup;
            HaveState = true;
            // Out of the fight means out of the arena board and zone.
            if (MyStatus != LsStatus.Playing && InArena) LeaveArena();
            Changed?.Invoke();
        }

        /// <summary>[ok u8][code u8].</summary>
        private static void OnRegisterFb(byte[] p)
        {
            if (p == null || p.Length < 2) return;
            bool ok = p[0] != 0;
            string line;
            switch (p[1])
            {
                case 0: line = ok ? Tr.T("สมัครศึกผู้รอดคนสุดท้ายแล้ว") : Tr.T("ยกเลิกการสมัครแล้ว"); break;
                case 1: line = Tr.T("ยังไม่เปิดรับสมัคร"); break;
                case 2: line = Tr.F("ต้องเลเวล {0} ขึ้นไป", MinLevel); break;
                case 3: line = Tr.F("สมัครได้ที่ช่อง {0} เท่านั้น", HostChannel); break;
                case 4: line = Tr.T("ผู้สมัครเต็มแล้ว"); break;
                default: line = Tr.T("สมัครไม่สำเร็จ"); break;
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(line);
            RequestState();
        }

        /// <summary>
        /// [stage u8][secs i32][round i32][final u8][group u8][groups u8][size i32][advance i32]
        /// [rank i32][score i32][kills i32][deaths i32][assists i32][streak i32][n u8] then rows
        /// [cha i32][name str][score i32][streak i32].
        /// </summary>
        private static void OnBoard(byte[] p)
        {
            if (p == null || p.Length < 48) return;
            int o = 0;
            BoardStage = (LsStage)p[o++];
            boardSeconds = BitConverter.ToInt32(p, o); o += 4;
            BoardRound = BitConverter.ToInt32(p, o); o += 4;
            BoardFinal = p[o++] != 0;
            GroupIndex = p[o++];
            GroupCount = p[o++];
            GroupSize = BitConverter.ToInt32(p, o); o += 4;
            AdvanceCount = BitConverter.ToInt32(p, o); o += 4;
            MyRank = BitConverter.ToInt32(p, o); o += 4;
            MyScore = BitConverter.ToInt32(p, o); o += 4;
            Kills = BitConverter.ToInt32(p, o); o += 4;
            Deaths = BitConverter.ToInt32(p, o); o += 4;
            Assists = BitConverter.ToInt32(p, o); o += 4;
            MyStreak = BitConverter.ToInt32(p, o); o += 4;
            int n = p[o++];
            Top.Clear();
            for (int i = 0; i < n && o + 4 <= p.Length; i++)
            {
                var row = new Row { ChaNum = BitConverter.ToInt32(p, o) };
                o += 4;
                row.Name = RanWire.ReadStrOrEnd(p, ref o);
                if (o + 8 > p.Length) break;
                row.Score = BitConverter.ToInt32(p, o); o += 4;
                row.Streak = BitConverter.ToInt32(p, o); o += 4;
                Top.Add(row);
            }
            boardAt = Time.realtimeSinceStartup;
            bool was = InArena;
            InArena = BoardStage != LsStage.None;
            if (InArena != was) RefreshNames();
            Changed?.Invoke();
        }

        /// <summary>[on u8][cx f32][cz f32][full r f32][r f32][phase u8][secs f32][next r f32][move secs f32][damage % f32].</summary>
        private static void OnZone(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            if (p[0] == 0 || p.Length < 34) { InZone = false; zonePhase = 0; Changed?.Invoke(); return; }
            int o = 1;
            ZoneCenterX = BitConverter.ToSingle(p, o); o += 4;
            ZoneCenterZ = BitConverter.ToSingle(p, o); o += 4;
            ZoneFullRadius = BitConverter.ToSingle(p, o); o += 4;
            zoneRadius = BitConverter.ToSingle(p, o); o += 4;
            zonePhase = p[o++];
            zoneSecs = BitConverter.ToSingle(p, o); o += 4;
            zoneNextRadius = BitConverter.ToSingle(p, o); o += 4;
            zoneSecsToMove = BitConverter.ToSingle(p, o); o += 4;
            ZoneDamagePercent = BitConverter.ToSingle(p, o);
            zoneAt = Time.realtimeSinceStartup;
            InZone = true;
            Changed?.Invoke();
        }

        /// <summary>[kind u8][rank i32][score i32][group size i32].</summary>
        private static void OnResult(byte[] p)
        {
            if (p == null || p.Length < 13) return;
            var r = new Result
            {
                Kind = p[0],
                Rank = BitConverter.ToInt32(p, 1),
                Score = BitConverter.ToInt32(p, 5),
                GroupSize = BitConverter.ToInt32(p, 9),
            };
            LastResult = r;
            LastResultAt = Time.realtimeSinceStartup;
            LastResultDone = false;
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(ResultText(r));
            ResultArrived?.Invoke(r);
            Changed?.Invoke();
        }

        private static void LeaveArena()
        {
            InArena = false;
            InZone = false;
            BoardStage = LsStage.None;
            Top.Clear();
            RefreshNames();
        }

        /// <summary>Plates follow the hidden-name rule and the streak marks at once.</summary>
        private static void RefreshNames()
        {
            var rpm = RemotePlayerManager.Instance;
            if (rpm != null)
                foreach (var kv in rpm.All)
                    if (kv.Value != null && kv.Value.Nameplate != null)
                        kv.Value.Nameplate.SetKillStreak(InArena ? StreakOf(kv.Key) : 0);
            PlayerNameplate.Local?.SetKillStreak(InArena ? MyStreak : 0);
        }

        private static int StreakOf(int chaNum)
        {
            foreach (Row row in Top)
                if (row.ChaNum == chaNum) return row.Streak;
            return 0;
        }
    }
}
