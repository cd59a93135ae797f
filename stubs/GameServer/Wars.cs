// Stand-in for the game server (not the real server): school war rounds and their pillars, capture island rounds, the club war's waiting room, and club death match rounds and kills.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint SwReady = 9900;
        public const uint SwJoin = 9901;
        public const uint SwJoinResult = 9902;
        public const uint SwQueueUpdate = 9903;
        public const uint SwStart = 9904;
        public const uint SwStop = 9905;
        public const uint SwPillarState = 9906;
        public const uint SwStatistics = 9908;
        public const uint SwReward = 9909;
        public const uint SwPositions = 9910;
        public const uint CtiJoinReq = 9870;
        public const uint CtiJoined = 9871;
        public const uint CtiState = 9872;
        public const uint CtiEvent = 9873;
        public const uint CtiResult = 9876;
        public const uint CtiExitReq = 9877;
        public const uint ClubWarLandInfo = 9947;
        public const uint ClubWarGoReq = 9948;
        public const uint CdmRanking = 9953;
        public const uint CdmRankingReq = 9954;
        public const uint CdmMyRank = 9955;
        public const uint CdmSafeTime = 9956;
        public const uint CdmLandInfo = 9957;
    }

    public sealed partial class Character
    {
        /// <summary>Where a war took the character from (map, x, y, z); it goes back there when the war lets it go.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public (int Map, float X, float Y, float Z)? WarBack;
    }

    public sealed partial class Server
    {
        /// <summary>The wars' rounds run from here when their timing options are set.</summary>
        private readonly DateTime warsOrigin = DateTime.UtcNow;

        /// <summary>
        /// A round cycle from the server's start: the phase (index of lengths, in seconds) it is in
        /// now, and the seconds left of it. Phases of no length are skipped.
        /// </summary>
        private (int phase, int left) CycleNow(params int[] lengths)
        {
            long t = (long)(DateTime.UtcNow - warsOrigin).TotalSeconds % Math.Max(1, lengths.Sum());
            for (int i = 0; i < lengths.Length; i++)
            {
                if (t < lengths[i]) return (i, (int)(lengths[i] - t));
                t -= lengths[i];
            }
            return (0, 1);
        }

        /// <summary>
        /// Rounds by the clock: each opens lead seconds before one of the times (local, ascending) on
        /// the days given and runs through its phases (lengths, numbered from 1); between rounds the
        /// phase is 0 and the seconds left count to the next opening.
        /// </summary>
        private static (int phase, int left) RoundNow(DayOfWeek[] days, TimeSpan[] times, int lead, params int[] lengths)
        {
            DateTime now = DateTime.Now;
            for (int d = -1; d <= 8; d++)
                foreach (TimeSpan at in times)
                {
                    DateTime start = now.Date.AddDays(d).Add(at);
                    if (!days.Contains(start.DayOfWeek)) continue;
                    double t = (now - start.AddSeconds(-lead)).TotalSeconds;
                    if (t < 0) return (0, (int)Math.Ceiling(-t));
                    for (int i = 0; i < lengths.Length; i++)
                    {
                        if (t < lengths[i]) return (i + 1, (int)Math.Ceiling(lengths[i] - t));
                        t -= lengths[i];
                    }
                }
            return (0, 0);
        }

        private static readonly DayOfWeek[] EveryDay = (DayOfWeek[])Enum.GetValues(typeof(DayOfWeek));

        /// <summary>The school war's field and the club death match's arena.</summary>
        private static bool IsWarMap(int map) => map == SwMapId || map == CdmMapId;

        /// <summary>Takes a character to a war's map, remembering where it stood.</summary>
        private void TakeToWar(Session s, int map, float x, float z)
        {
            Character c = s.InWorld;
            if (c.MapId != map) c.WarBack ??= (c.MapId, c.X, c.Y, c.Z);
            MoveToMap(s, map, 0, x, 0f, z);
        }

        /// <summary>Sends a character back where a war took it from (the start map when it was not taken).</summary>
        private void SendBackFromWar(Session s)
        {
            Character c = s.InWorld;
            if (c == null) return;
            var back = c.WarBack ?? (StartMapId, -60f + 60f * c.School, 0f, 0f);
            c.WarBack = null;
            MoveToMap(s, back.Map, 0, back.X, back.Y, back.Z);
        }

        /// <summary>Moves the wars along (the play tick, four times a second).</summary>
        private void TickWars()
        {
            TickSw();
            TickCti();
            TickCdm();
        }

        /// <summary>
        /// A character's world is built (on entering, after each map change), and the client's war
        /// states with it: the school war's (with the pillars to a fighter in the field), the
        /// island's (JOINED again to one in the battle), and the arena's safe time on entering it.
        /// </summary>
        private void SendWarStates(Session s)
        {
            EnsurePlayTicker();
            Character c = s.InWorld;
            // A war's map with no round for the character on it (back in the world after one ended) lets it go.
            if ((c.MapId == SwMapId && SwInField(s) == null) || (c.MapId == CdmMapId && CdmPhaseNow().state == 0))
            {
                SendBackFromWar(s);
                return;
            }
            SendSwState(s);
            if (SwInField(s) != null) SendSwPillarMobs(s);
            if (ctiPhase == 1 && ctiIn.Contains(s)) SendCtiJoined(s);
            else if (ctiPhase == 1) s.Send(Msg.CtiState, CtiOpenState());
            if (c.MapId == CdmMapId) s.Send(Msg.CdmSafeTime, new PacketWriter().F32(CdmSafeSeconds));
        }

        /// <summary>
        /// A hit between two players in a war: in the school war's field between schools, in the club
        /// death match's arena while it fights between clubs. PVP_DAMAGE to the map; the blow that
        /// takes the last HP downs the target and counts the kill. Returns whether it was one.
        /// </summary>
        private bool WarHit(Session s, Session t)
        {
            Character c = s.InWorld, tc = t.InWorld;
            SwFighter a = SwInField(s), b = SwInField(t);
            bool sw = a != null && b != null && c.School != tc.School;
            bool cdm = !sw && c.MapId == CdmMapId && CdmPhaseNow().state == 2 && c.ClubId != 0 && tc.ClubId != 0 && c.ClubId != tc.ClubId;
            if (!sw && !cdm) return false;
            bool down = Strike(s, t, out int damage);
            if (sw) a.Damage += damage;
            if (!down) return true;
            Log(s, $"{c.Name} killed {tc.Name} in the {(sw ? "school war" : "club death match")}");
            if (sw)
            {
                a.Kills++;
                b.Deaths++;
                SendSwStatistics();
            }
            else CdmKill(c.ClubId, tc.ClubId);
            return true;
        }

        // ------------------------------------------------------------------ school war

        /// <summary>The war map (RanCtfWarClient.WarMapId), its pillars' crows (host 51, numbers 29-31) and spots.</summary>
        private const int SwMapId = 222, SwPillarGaea = 2000000, SwPillarHp = 1000;
        /// <summary>The share of a pillar's pool one blow gives the striker's school; a full pool (100) takes the pillar.</summary>
        private const int SwPillarShare = 25;
        private static readonly float[][] SwPillarAt = { new[] { -60f, 40f }, new[] { 0f, 40f }, new[] { 60f, 40f } };
        /// <summary>The card's times (its ScheduleTime), sign-up open for the 15 minutes before each, 45 minutes of battle.</summary>
        private static readonly TimeSpan[] SwTimes = { new TimeSpan(0, 0, 0), new TimeSpan(13, 0, 0), new TimeSpan(15, 0, 0), new TimeSpan(17, 0, 0), new TimeSpan(19, 5, 0), new TimeSpan(22, 5, 0) };
        private const int SwReadyMinutes = 15, SwBattleMinutes = 45;
        // Phases and join results as RanCtfWarClient reads them.
        private const int SwIdle = 0, SwOpen = 1, SwBattle = 2, SwOver = 3;
        private const byte SwJoinOk = 0, SwJoinDead = 1, SwJoinChannel = 2, SwJoinLevel = 3, SwJoinNotOpen = 5;
        private const byte NoSchool = 0xFF;

        private sealed class SwFighter
        {
            public Session S;
            public int ChaNum;
            public string Name;
            public byte School, Class;
            public long Damage;
            public int Kills, Deaths;
        }

        /// <summary>The latest round: its winner, times, pillar owners and rows, for the result window.</summary>
        private sealed class SwRound
        {
            public byte Winner = NoSchool;
            public long Begin, End;
            public int[] Owners;
            public List<SwFighter> Rows;
        }

        private readonly List<SwFighter> swFighters = new List<SwFighter>();
        private readonly int[] swOwner = { -1, -1, -1 };
        private readonly byte[,] swPool = new byte[3, 3];
        private int swPhase = -1;
        private long swBegin, swEnd;
        private DateTime swNextPillars;
        private SwRound swLast;

        /// <summary>Options.SwSignupSeconds set: sign-up, battle and result follow each other from the start; otherwise the card's clock.</summary>
        private (int phase, int left) SwPhaseNow() => Options.SwSignupSeconds > 0
            ? CycleNow(0, Options.SwSignupSeconds, Options.SwFightSeconds, Options.SwResultSeconds)
            : RoundNow(EveryDay, SwTimes, SwReadyMinutes * 60, SwReadyMinutes * 60, SwBattleMinutes * 60, Options.SwResultSeconds);

        /// <summary>The next battle's start (unix).</summary>
        private long SwNextStart()
        {
            long now = UnixNow;
            if (Options.SwSignupSeconds <= 0) return now + RoundNow(EveryDay, SwTimes, 0, 1).left;
            var (phase, left) = SwPhaseNow();
            return phase == SwOpen ? now + left
                : now + left + (phase == SwBattle ? Options.SwResultSeconds : 0) + Options.SwSignupSeconds;
        }

        private SwFighter SwInField(Session s) =>
            swPhase == SwBattle && s.InWorld?.MapId == SwMapId ? swFighters.FirstOrDefault(f => f.S == s) : null;

        private byte SwWinner()
        {
            var held = Enumerable.Range(0, 3).Select(k => swOwner.Count(o => o == k)).ToList();
            int best = held.Max();
            return best > 0 && held.Count(h => h == best) == 1 ? (byte)held.IndexOf(best) : NoSchool;
        }

        /// <summary>
        /// READY: byte open, int minutes to the start, byte blocked school (0xFF none), long next
        /// start, int level, int minutes of battle, int cap per school (0: none). START: long start,
        /// long stop. STOP: byte winner, byte 0, long next start. REWARD: byte winner (the others'
        /// short form).
        /// </summary>
        private void SendSwState(Session s)
        {
            switch (swPhase)
            {
                case SwOpen:
                    var (_, left) = SwPhaseNow();
                    s.Send(Msg.SwReady, new PacketWriter().U8(1).I32((left + 59) / 60).U8(NoSchool).I64(SwNextStart())
                        .I32(Options.SwMinLevel).I32((Options.SwSignupSeconds > 0 ? Options.SwFightSeconds : SwBattleMinutes * 60) / 60).I32(0));
                    break;
                case SwBattle:
                    s.Send(Msg.SwStart, new PacketWriter().I64(swBegin).I64(swEnd));
                    s.Send(Msg.SwPillarState, SwPillarState());
                    break;
                case SwOver:
                case SwIdle:
                    s.Send(Msg.SwStop, new PacketWriter().U8(swLast?.Winner ?? NoSchool).U8(0).I64(SwNextStart()));
                    if (swPhase == SwOver) s.Send(Msg.SwReward, new PacketWriter().U8(swLast?.Winner ?? NoSchool));
                    break;
            }
        }

        private void TickSw()
        {
            var (phase, left) = SwPhaseNow();
            if (phase == swPhase)
            {
                if (phase == SwBattle && DateTime.UtcNow >= swNextPillars) SendSwPillars();
                return;
            }
            int was = swPhase;
            swPhase = phase;
            if (was == SwBattle) EndSw();
            if ((was == SwBattle || was == SwOver) && phase != SwOver)
            {
                foreach (SwFighter f in swFighters.Where(f => f.S.InWorld?.MapId == SwMapId).ToList()) SendBackFromWar(f.S);
                swFighters.Clear();
            }
            if (phase == SwBattle)
            {
                swBegin = UnixNow;
                swEnd = swBegin + left;
                Array.Fill(swOwner, -1);
                Array.Clear(swPool);
                foreach (SwFighter f in swFighters.ToList())
                {
                    if (f.S.InWorld == null || f.S.InWorld.Down) swFighters.Remove(f);
                    else SwEnterField(f.S);
                }
                Log(null, $"school war: battle with {swFighters.Count} signed up");
            }
            if (phase != SwOver || was != SwBattle)
                foreach (Session x in InWorldSessions.ToList()) SendSwState(x);
        }

        /// <summary>Into the field, each school south of a pillar of its own.</summary>
        private void SwEnterField(Session s)
        {
            Character c = s.InWorld;
            TakeToWar(s, SwMapId, -60f + 60f * Math.Clamp(c.School, 0, 2), 0f);
            s.Send(Msg.SwStart, new PacketWriter().I64(swBegin).I64(swEnd));
            SendSwPillars();
        }

        /// <summary>GM_MOB_GEN of the three pillars (the world built on the war map shows them).</summary>
        private static void SendSwPillarMobs(Session s)
        {
            var w = new PacketWriter().I32(3);
            for (int i = 0; i < 3; i++)
                w.I32(SwPillarGaea + i).I32(((29 + i) << 16) | 51).I32(1).F32(SwPillarAt[i][0]).F32(0f).F32(SwPillarAt[i][1]).F32(180f)
                    .I32(SwPillarHp).I32(SwPillarHp).F32(1f).I32(0);
            s.Send(Msg.GmMobGen, w);
        }

        /// <summary>
        /// PILLAR_STATE: byte state (2 battle), int seconds left, int players per school (3), per
        /// pillar byte owner (0xFF none) and byte pool % per school (3), then per pillar float x, z.
        /// </summary>
        private byte[] SwPillarState()
        {
            var w = new PacketWriter().U8(SwBattle).I32((int)Math.Max(0, swEnd - UnixNow));
            for (int k = 0; k < 3; k++) w.I32(swFighters.Count(f => f.School == k && f.S.InWorld?.MapId == SwMapId));
            for (int i = 0; i < 3; i++)
            {
                w.U8(swOwner[i] < 0 ? NoSchool : (byte)swOwner[i]);
                for (int k = 0; k < 3; k++) w.U8(swPool[i, k]);
            }
            foreach (float[] at in SwPillarAt) w.F32(at[0]).F32(at[1]);
            return w.ToArray();
        }

        /// <summary>The pillars to everyone (the cards and HUDs count down), and to each fighter in the field POSITIONS: int n, per schoolmate there float x, z.</summary>
        private void SendSwPillars()
        {
            swNextPillars = DateTime.UtcNow.AddSeconds(1);
            byte[] state = SwPillarState();
            foreach (Session x in InWorldSessions.ToList()) x.Send(Msg.SwPillarState, state);
            foreach (SwFighter f in swFighters.Where(f => f.S.InWorld?.MapId == SwMapId))
            {
                var mates = swFighters.Where(m => m != f && m.School == f.School && m.S.InWorld?.MapId == SwMapId).Select(m => m.S.InWorld).ToList();
                var w = new PacketWriter().I32(mates.Count);
                foreach (Character m in mates) w.F32(m.X).F32(m.Z);
                f.S.Send(Msg.SwPositions, w);
            }
        }

        /// <summary>
        /// A blow on a pillar (ATTACK on its gaea id) by a fighter in the field: MOB_DAMAGED to the
        /// map (a pillar never falls), and the striker's school's pool of it grows by SwPillarShare;
        /// a full pool takes the pillar for the school and empties its pools. Returns whether the
        /// target was a pillar.
        /// </summary>
        private bool HitPillar(Session s, int target)
        {
            int i = target - SwPillarGaea;
            if (i < 0 || i >= 3) return false;
            SwFighter f = SwInField(s);
            if (f == null || swOwner[i] == f.School) return true;
            int damage = PvpDamageOf(s.InWorld, out bool critical);
            f.Damage += damage;
            SendToMap(s, Msg.MobDamaged, new PacketWriter().I32(target).I32(damage).I32(SwPillarHp).I32(s.InWorld.ChaNum)
                .U8(critical ? (byte)1 : (byte)0).U8(0).U16(0), true);
            swPool[i, f.School] = (byte)Math.Min(100, swPool[i, f.School] + SwPillarShare);
            if (swPool[i, f.School] >= 100)
            {
                swOwner[i] = f.School;
                for (int k = 0; k < 3; k++) swPool[i, k] = 0;
                Log(s, $"school war: {f.Name} takes pillar {i + 1} for school {f.School}");
            }
            SendSwPillars();
            return true;
        }

        /// <summary>
        /// STATISTICS to the fighters: int n, per fighter byte school, byte class, byte club (0),
        /// str name, long damage, long heal, int kills, int deaths.
        /// </summary>
        private void SendSwStatistics()
        {
            var w = new PacketWriter().I32(swFighters.Count);
            foreach (SwFighter f in swFighters) w.U8(f.School).U8(f.Class).U8(0).Str(f.Name).I64(f.Damage).I64(0).I32(f.Kills).I32(f.Deaths);
            byte[] payload = w.ToArray();
            foreach (SwFighter f in swFighters.Where(f => f.S.InWorld != null)) f.S.Send(Msg.SwStatistics, payload);
        }

        /// <summary>
        /// The battle's end: the school holding the most pillars wins (a tie: none). STOP to everyone,
        /// STATISTICS to the fighters and REWARD: byte winner, byte in war, int item mid, sid, count
        /// (none here), byte given, int contribution (the fighter's damage), byte buffs (0), int
        /// seconds to the way out; the others get the winner alone.
        /// </summary>
        private void EndSw()
        {
            byte winner = SwWinner();
            swLast = new SwRound { Winner = winner, Begin = swBegin, End = UnixNow, Owners = (int[])swOwner.Clone(), Rows = swFighters.ToList() };
            long next = SwNextStart();
            foreach (Session x in InWorldSessions.ToList()) x.Send(Msg.SwStop, new PacketWriter().U8(winner).U8(0).I64(next));
            SendSwStatistics();
            foreach (Session x in InWorldSessions.ToList())
            {
                SwFighter f = swFighters.FirstOrDefault(m => m.S == x);
                var w = new PacketWriter().U8(winner);
                if (f != null) w.Bool(true).I32(0).I32(0).I32(0).U8(0).I32((int)Math.Min(int.MaxValue, f.Damage)).U8(0).I32(Options.SwResultSeconds);
                x.Send(Msg.SwReward, w);
            }
            Log(null, $"school war over: winner {(winner == NoSchool ? "none" : winner.ToString())}");
        }

        /// <summary>
        /// JOIN: byte 1 join (or enter), 0 cancel -> JOIN_RESULT: byte accepted, int queue place
        /// (0: next in), byte result (0 ok, 1 down, 2 not the host channel, 3 level, then int the
        /// level asked; 5 not open), then QUEUE_UPDATE (int place). Open sign-up takes everyone;
        /// a join while the battle runs enters the field at once.
        /// </summary>
        [Packet(Msg.SwJoin)]
        private void OnSwJoin(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            bool join = r.U8() != 0;
            if (c == null || !r.Ok) return;
            SwFighter me = swFighters.FirstOrDefault(f => f.S == s);
            if (!join)
            {
                if (swPhase == SwOpen && me != null) swFighters.Remove(me);
                s.Send(Msg.SwJoinResult, new PacketWriter().Bool(false).I32(-1).U8(SwJoinOk));
                return;
            }
            bool host = OnHostChannel(s);
            byte result = swPhase != SwOpen && swPhase != SwBattle ? SwJoinNotOpen
                : c.Level < Options.SwMinLevel ? SwJoinLevel
                : !host ? SwJoinChannel
                : c.Down ? SwJoinDead
                : SwJoinOk;
            var w = new PacketWriter().Bool(result == SwJoinOk).I32(0).U8(result);
            if (result == SwJoinLevel) w.I32(Options.SwMinLevel);
            s.Send(Msg.SwJoinResult, w);
            Log(s, $"{c.Name} asks to join the school war -> {result}");
            if (result != SwJoinOk) return;
            if (me == null) swFighters.Add(new SwFighter { S = s, ChaNum = c.ChaNum, Name = c.Name, School = (byte)Math.Clamp(c.School, 0, 2), Class = (byte)c.ClassIndex });
            s.Send(Msg.SwQueueUpdate, new PacketWriter().I32(0));
            if (swPhase == SwBattle && c.MapId != SwMapId) SwEnterField(s);
        }

        /// <summary>WAR_RESULT for the school war (kind 1): the latest round's winner and pillars, and its fighters' rows.</summary>
        private bool SendSwResult(Session s, byte kind)
        {
            if (kind != 1 || swLast == null) return false;
            string School(int k) => k >= 0 && k < CtiCountries.Length ? CtiCountries[k] : "-";
            var w = new PacketWriter().U8(kind).Bool(true).Str("School War").I64(swLast.Begin).I64(swLast.End).U8(2);
            w.Str("สรุป").Str(string.Empty).U16(4)
                .U8(1).Str(swLast.Winner == NoSchool ? "ไม่มีผู้ชนะ" : "ผู้ชนะ: สถาบัน" + School(swLast.Winner));
            for (int i = 0; i < 3; i++) w.U8(0).Str($"เสา {i + 1}: " + (swLast.Owners[i] < 0 ? "ว่าง" : School(swLast.Owners[i])));
            var rows = swLast.Rows.OrderByDescending(f => f.Damage).ToList();
            w.Str("สถิติ").Str("0.4,0.25,0.2,0.15").U16((ushort)(rows.Count + 1)).U8(3).Str("ชื่อ\tสถาบัน\tความเสียหาย\tฆ่า/ตาย");
            foreach (SwFighter f in rows) w.U8(0).Str($"{f.Name}\t{School(f.School)}\t{f.Damage}\t{f.Kills}/{f.Deaths}");
            s.Send(Msg.WarResult, w);
            return true;
        }

        // ------------------------------------------------------------------ capture island

        /// <summary>Saturdays 21:00, an hour; the client's own target point. Sides are the three schools.</summary>
        private const int CtiBattleMinutes = 60, CtiTargetPoint = 5000;
        private static readonly string[] CtiCountries = { "เซนต์การ์เดียน", "ฮันบุล", "ฟีนิกซ์" };

        private readonly List<Session> ctiIn = new List<Session>();
        private readonly int[] ctiPoints = new int[3];
        private int ctiPhase = -1;
        private DateTime ctiNextPoint;

        /// <summary>Options.CtiFightSeconds set: a wait, the battle and the result follow each other from the start; otherwise Saturdays 21:00.</summary>
        private (int phase, int left) CtiPhaseNow() => Options.CtiFightSeconds > 0
            ? CycleNow(Options.CtiWaitSeconds, Options.CtiFightSeconds, Options.CtiResultSeconds)
            : RoundNow(new[] { DayOfWeek.Saturday }, new[] { new TimeSpan(21, 0, 0) }, 0, CtiBattleMinutes * 60, Options.CtiResultSeconds);

        private static int CtiCountry(Character c) => Math.Clamp(c.School, 0, 2) + 1;

        /// <summary>STATE as the island's opening to those not in it: byte 1, byte phase 1, int seconds left, int target point.</summary>
        private byte[] CtiOpenState() => new PacketWriter().U8(1).U8(1).I32(CtiPhaseNow().left).I32(CtiTargetPoint).ToArray();

        /// <summary>
        /// STATE to those in the battle: byte 1, byte phase, int seconds left, int target point; the
        /// machine (int owner country, byte points, byte max, byte adding, byte locked, float x, z:
        /// no one holds it here), byte accelerators (0), byte countries, per country int id, str
        /// name, int points, int certifies; byte countries, per country int players.
        /// </summary>
        private void SendCtiState()
        {
            var w = new PacketWriter().U8(1).U8(1).I32(CtiPhaseNow().left).I32(CtiTargetPoint)
                .I32(0).U8(0).U8(0).Bool(false).Bool(false).F32(0f).F32(0f).U8(0).U8(3);
            for (int k = 0; k < 3; k++) w.I32(k + 1).Str(CtiCountries[k]).I32(ctiPoints[k]).I32(0);
            w.U8(3);
            for (int k = 0; k < 3; k++) w.I32(ctiIn.Count(x => CtiCountry(x.InWorld) == k + 1));
            byte[] payload = w.ToArray();
            foreach (Session x in ctiIn) x.Send(Msg.CtiState, payload);
        }

        private void CtiEvent(string line)
        {
            foreach (Session x in ctiIn) x.Send(Msg.CtiEvent, new PacketWriter().Str(line));
        }

        private void TickCti()
        {
            ctiIn.RemoveAll(x => x.InWorld == null);
            var (phase, _) = CtiPhaseNow();
            if (phase == ctiPhase)
            {
                // Each second of the battle scores a point for each player a side has on the island.
                if (phase == 1 && DateTime.UtcNow >= ctiNextPoint)
                {
                    ctiNextPoint = DateTime.UtcNow.AddSeconds(1);
                    foreach (Session x in ctiIn) ctiPoints[CtiCountry(x.InWorld) - 1]++;
                    SendCtiState();
                }
                return;
            }
            int was = ctiPhase;
            ctiPhase = phase;
            byte[] closed = new PacketWriter().U8(0).ToArray();
            if (was == 1)
            {
                foreach (Session x in InWorldSessions.Where(x => !ctiIn.Contains(x)).ToList()) x.Send(Msg.CtiState, closed);
                EndCti();
            }
            if (phase != 2 && (was == 1 || was == 2))
            {
                foreach (Session x in ctiIn) x.Send(Msg.CtiState, closed);
                ctiIn.Clear();
            }
            if (phase == 1)
            {
                Array.Clear(ctiPoints);
                byte[] open = CtiOpenState();
                foreach (Session x in InWorldSessions.ToList()) x.Send(Msg.CtiState, open);
                Log(null, "capture island: open");
            }
        }

        /// <summary>
        /// RESULT to each in the battle: byte victory, int own country, str title, byte countries,
        /// per country (best first) int id, str name, int points, int rank, int machines, int
        /// certifies. Most points wins; a tie at the top: no one.
        /// </summary>
        private void EndCti()
        {
            var order = Enumerable.Range(0, 3).OrderByDescending(k => ctiPoints[k]).ToList();
            int winner = ctiPoints[order[0]] > 0 && ctiPoints[order[0]] != ctiPoints[order[1]] ? order[0] + 1 : 0;
            foreach (Session x in ctiIn)
            {
                int mine = CtiCountry(x.InWorld);
                var w = new PacketWriter().Bool(mine == winner).I32(mine).Str("ผลสงครามชิงเกาะ").U8(3);
                for (int i = 0; i < 3; i++) w.I32(order[i] + 1).Str(CtiCountries[order[i]]).I32(ctiPoints[order[i]]).I32(i + 1).I32(0).I32(0);
                x.Send(Msg.CtiResult, w);
            }
            Log(null, $"capture island over: winner country {winner}");
        }

        /// <summary>JOIN_REQ (empty) while the battle runs -> JOINED: int country, str name, int seconds left; then the island's STATE to all in it.</summary>
        [Packet(Msg.CtiJoinReq)]
        private void OnCtiJoin(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            if (ctiPhase != 1)
            {
                s.Send(Msg.CtiEvent, new PacketWriter().Str("สงครามชิงเกาะยังไม่เปิด"));
                return;
            }
            if (!ctiIn.Contains(s)) ctiIn.Add(s);
            SendCtiJoined(s);
            CtiEvent($"{c.Name} เข้าร่วมฝ่าย {CtiCountries[CtiCountry(c) - 1]}");
            SendCtiState();
        }

        private void SendCtiJoined(Session s)
        {
            int country = CtiCountry(s.InWorld);
            s.Send(Msg.CtiJoined, new PacketWriter().I32(country).Str(CtiCountries[country - 1]).I32(CtiPhaseNow().left));
        }

        /// <summary>EXIT_REQ (empty): out of the battle -> STATE (byte 0); the others are told.</summary>
        [Packet(Msg.CtiExitReq)]
        private void OnCtiExit(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null || !ctiIn.Remove(s)) return;
            s.Send(Msg.CtiState, new PacketWriter().U8(0));
            if (ctiPhase == 1) s.Send(Msg.CtiState, CtiOpenState());
            CtiEvent($"{c.Name} ออกจากเกาะ");
            if (ctiPhase == 1) SendCtiState();
        }

        // ------------------------------------------------------------------ club war's waiting room

        /// <summary>
        /// CLUBWAR_GO_REQ: int room -> the character is moved to the room's map (rooms are numbered by
        /// their map, PvpAndRankings's CLUBWAR_STATE) at its first spawn, then CLUBWAR_LAND_INFO: int room,
        /// byte club map, byte hall, float tax, int owner club, str owner name, byte battle, int
        /// computer gaea, float x, y, z, int owner's logo version, byte alliance off. No club holds
        /// a room, nothing taxes, and there is no computer to certify at here.
        /// </summary>
        [Packet(Msg.ClubWarGoReq)]
        private void OnClubWarGo(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int room = r.I32();
            if (c == null || !r.Ok || c.Down || !MapTitles.ContainsKey(room) || IsWarMap(room) || room == DungeonMapId) return;
            GateInfo spawn = Gates().FirstOrDefault(g => g.MapId == room && g.Spawn.Length == 3);
            float[] at = spawn != null ? spawn.Spawn : new float[3];
            MoveToMap(s, room, spawn?.GateId ?? 0, at[0], at[1], at[2]);
            bool battle = ClubWarNow(DateTime.Now).remain > 0;
            s.Send(Msg.ClubWarLandInfo, new PacketWriter().I32(room).Bool(true).Bool(true).F32(0f).I32(0).Str(string.Empty)
                .Bool(battle).I32(0).F32(0f).F32(0f).F32(0f).I32(0).Bool(false));
            Log(s, $"{c.Name} goes to the club war room of map {room}");
        }

        // ------------------------------------------------------------------ club death match

        private readonly Dictionary<int, (int kills, int deaths)> cdmScores = new Dictionary<int, (int, int)>();
        private int cdmState = -1;
        /// <summary>Seconds safe from attacks on entering the arena.</summary>
        private const float CdmSafeSeconds = 5f;

        /// <summary>Options.CdmOpenSeconds set: the arena's open, fighting and result stages follow each other from the start; otherwise Play's clock.</summary>
        private (byte state, float remain, long nextStart) CdmPhaseNow()
        {
            if (Options.CdmOpenSeconds <= 0) return CdmNow(DateTime.Now);
            var (phase, left) = CycleNow(0, Options.CdmOpenSeconds, Options.CdmFightSeconds, Options.CdmResultSeconds);
            return ((byte)phase, phase == 3 ? 0f : left, phase == 3 ? UnixNow + left : 0);
        }

        private void SendCdmState(Session s)
        {
            var st = CdmPhaseNow();
            s.Send(Msg.CdmState, new PacketWriter().U8(st.state).F32(st.remain).I64(st.nextStart).I32(CdmMapId));
        }

        private IEnumerable<Session> InArena() => InWorldSessions.Where(x => x.InWorld.MapId == CdmMapId).ToList();

        /// <summary>The clubs by score (kills), best first.</summary>
        private List<(int club, int kills, int deaths)> CdmRanked() =>
            cdmScores.Select(x => (club: x.Key, x.Value.kills, x.Value.deaths)).OrderByDescending(x => x.kills).ThenBy(x => x.deaths).ToList();

        /// <summary>
        /// RANKING: byte n, per club int id, str name, int kills, int deaths, int score (its kills);
        /// MYRANK: int place (0: none), int score.
        /// </summary>
        private void SendCdmRanking(Session s)
        {
            var ranked = CdmRanked();
            var w = new PacketWriter().U8((byte)Math.Min(255, ranked.Count));
            foreach (var x in ranked.Take(255))
                w.I32(x.club).Str(clubs.TryGetValue(x.club, out Club club) ? club.Name : string.Empty).I32(x.kills).I32(x.deaths).I32(x.kills);
            s.Send(Msg.CdmRanking, w);
            int place = ranked.FindIndex(x => x.club == s.InWorld.ClubId) + 1;
            s.Send(Msg.CdmMyRank, new PacketWriter().I32(place).I32(place > 0 ? ranked[place - 1].kills : 0));
        }

        private void CdmKill(int killerClub, int victimClub)
        {
            cdmScores.TryGetValue(killerClub, out var k);
            cdmScores[killerClub] = (k.kills + 1, k.deaths);
            cdmScores.TryGetValue(victimClub, out var v);
            cdmScores[victimClub] = (v.kills, v.deaths + 1);
            foreach (Session x in InArena()) SendCdmRanking(x);
        }

        private void TickCdm()
        {
            byte state = CdmPhaseNow().state;
            if (state == cdmState) return;
            int was = cdmState;
            cdmState = state;
            if (state == 2) cdmScores.Clear();
            if (was == 2)
            {
                var ranked = CdmRanked();
                string line = ranked.Count > 0 && clubs.TryGetValue(ranked[0].club, out Club best)
                    ? $"Club Death Match จบแล้ว · อันดับ 1 คลับ {best.Name} ({ranked[0].kills} kills)" : "Club Death Match จบแล้ว";
                foreach (Session x in InArena()) { SendCdmRanking(x); x.Send(Msg.CdmNotice, new PacketWriter().Str(line)); }
            }
            if (state == 0 || (was >= 2 && state == 1))
                foreach (Session x in InArena()) SendBackFromWar(x);
            if (was >= 0)
                foreach (Session x in InWorldSessions.ToList()) SendCdmState(x);
        }

        /// <summary>
        /// CDM_GO_REQ: while the arena is open or fighting, a club member is moved into it (each club
        /// on its own side), then LAND_INFO (int arena map), the state and the ranking; SAFETIME
        /// (float seconds) once its world is built there. Others get a CDM_NOTICE line.
        /// </summary>
        private void CdmGo(Session s)
        {
            Character c = s.InWorld;
            var st = CdmPhaseNow();
            string refusal = st.state != 1 && st.state != 2 ? "The Club Death Match arena is closed now."
                : c.ClubId == 0 || !clubs.ContainsKey(c.ClubId) ? "The arena is open, but only club members may enter."
                : c.Down ? "You cannot enter while down."
                : null;
            if (refusal != null)
            {
                s.Send(Msg.CdmNotice, new PacketWriter().Str(refusal));
                return;
            }
            double angle = c.ClubId * 2.4;
            TakeToWar(s, CdmMapId, (float)(30 * Math.Cos(angle)), (float)(30 * Math.Sin(angle)));
            s.Send(Msg.CdmLandInfo, new PacketWriter().I32(CdmMapId));
            SendCdmState(s);
            SendCdmRanking(s);
            Log(s, $"{c.Name} enters the club death match arena");
        }

        /// <summary>CDM_LEAVE_REQ: out of the arena, back where the character came from.</summary>
        private void CdmLeave(Session s)
        {
            if (s.InWorld.MapId != CdmMapId)
            {
                s.Send(Msg.CdmNotice, new PacketWriter().Str("You are not in the arena."));
                return;
            }
            SendBackFromWar(s);
            SendCdmState(s);
        }

        /// <summary>CDM_RANKING_REQ (empty) -> RANKING and MYRANK.</summary>
        [Packet(Msg.CdmRankingReq)]
        private void OnCdmRankingReq(Session s, PacketReader r)
        {
            if (s.InWorld != null) SendCdmRanking(s);
        }
    }
}
