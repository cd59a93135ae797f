// Stand-in for the game server (not the real server): duels and PK mode, capture-the-flag rounds, war results, the ranking boards (HTTP), rank titles, the bot's auto-sale, the client's view notices and the club war rooms' state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PkModeReq = 9550;
        public const uint PkModeFb = 9551;
        public const uint ConfrontReq = 9565;
        public const uint ConfrontTar = 9566;
        public const uint ConfrontAns = 9567;
        public const uint ConfrontFb = 9568;
        public const uint ConfrontStart = 9569;
        public const uint ConfrontFight = 9570;
        public const uint ConfrontEnd = 9571;
        public const uint ConfrontEndBrd = 9572;
        public const uint ConfrontGiveUp = 9573;
        public const uint CtfQueueReq = 9770;
        public const uint CtfQueueFb = 9771;
        public const uint CtfJoined = 9772;
        public const uint CtfState = 9773;
        public const uint CtfEvent = 9774;
        public const uint CtfResult = 9775;
        public const uint CtfExit = 9776;
        public const uint RankLooksReq = 9818;
        public const uint RankLooks = 9819;
        public const uint RankTitleFull = 9855;
        public const uint RankTitleMineReq = 9856;
        public const uint RankTitleMine = 9857;
        public const uint RankTitleWear = 9858;
        public const uint WarResultReq = 9882;
        public const uint WarResult = 9883;
        public const uint PvpDamage = 9557;
        public const uint AutoSellBotState = 9632;
        public const uint AutoSellRemote = 9633;
        public const uint AutoSellFb = 9634;
        public const uint ClientScreenReach = 9737;
        public const uint ClientBadWordHide = 9738;
        public const uint ClubWarState = 9940;
        public const uint ClubWarStateReq = 9941;
    }

    public sealed partial class Session
    {
        /// <summary>How far (world units) the client's screen reaches; 60000: everything.</summary>
        public int ScreenReach = 60000;
        /// <summary>The client asked for offensive chat to be hidden.</summary>
        public bool HideBadWords;
    }

    public sealed partial class Character
    {
        public bool PkOn;
        public int DuelWins, DuelLosses;
        /// <summary>The rank title worn by key; empty: the best one (automatic).</summary>
        public string WornTitle = string.Empty;
        /// <summary>The bot runs (AUTO_SELL_BOT_STATE); the last auto-sale and the gold all of them brought.</summary>
        public bool BotRunning;
        public DateTime AutoSoldAt;
        public long AutoSellGold;
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ the clock

        private Timer playTicker;

        /// <summary>Starts the once-a-quarter-second tick that moves duels and CTF rounds along, ends hostile marks and tends pets and vehicles.</summary>
        private void EnsurePlayTicker()
        {
            if (playTicker != null) return;
            playTicker = new Timer(_ =>
            {
                if (stopping.IsCancellationRequested)
                {
                    playTicker?.Dispose();
                    return;
                }
                lock (Gate)
                {
                    try { TickDuels(DateTime.UtcNow); TickCtf(DateTime.UtcNow); TickLs(DateTime.UtcNow); TickClubWars(); TickHostile(DateTime.UtcNow); TickCare(DateTime.UtcNow); TickWars(); TickDungeons(); }
                    catch (Exception e) { Log(null, "play tick failed: " + e); }
                }
            }, null, 250, 250);
        }

        partial void OnPlaySessionClosed(Session session)
        {
            Duel duel = DuelOf(session);
            if (duel != null) EndDuel(duel, session, DuelDisWin, DuelDisLoss);
            duelAsks.Remove(session.Id);
            LeaveCtf(session, false);
        }

        // ------------------------------------------------------------------ PK mode

        // PK_MODE_FB reasons as the HUD names them.
        private const int PkReasonOk = 0, PkReasonChannel = 4;

        /// <summary>
        /// PK_MODE_REQ: byte on, byte filter -> PK_MODE_FB (byte on, int reason). Only a PK map (not
        /// a peace one) on a PK channel lets it on (LastSurvivor's PkRefusal); off is always taken.
        /// </summary>
        [Packet(Msg.PkModeReq)]
        private void OnPkModeReq(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            bool on = r.U8() != 0;
            int filter = r.U8() & 3;
            if (c == null || !r.Ok) return;
            int reason = on ? PkRefusal(s, c) : PkReasonOk;
            if (reason == PkReasonOk) { c.PkOn = on; c.PkFilter = filter; }
            s.Send(Msg.PkModeFb, new PacketWriter().Bool(c.PkOn).I32(reason));
            Log(s, $"{c.Name} PK mode {(c.PkOn ? "on" : "off")} (reason {reason})");
        }

        // ------------------------------------------------------------------ duels

        // CONFRONT_FB answers and CONFRONT_END outcomes, as RanPvpClient numbers them.
        private const int ConfrontFail = 0, ConfrontAgree = 1, ConfrontRefuse = 2, ConfrontAlreadyMe = 7,
            ConfrontAlreadyTar = 8, ConfrontDieYou = 10, ConfrontDieMe = 11;
        private const int DuelWin = 1, DuelLoss = 2, DuelTime = 3, DuelMoveMap = 4, DuelDisWin = 5, DuelDisLoss = 6;
        private const double DuelCountdownSeconds = 5, DuelSeconds = 30 * 60, DuelAskSeconds = 35;

        private sealed class DuelAsk
        {
            public int From, Type;
            public byte Bound;
            public ushort Recover;
            public float Ratio1, Ratio2;
            public DateTime At;
        }

        private sealed class Duel
        {
            public Session A, B;
            public int MapId;
            public DateTime FightAt, EndAt;
            public bool Fighting;
        }

        /// <summary>The open ask per asked session id (one at a time).</summary>
        private readonly Dictionary<int, DuelAsk> duelAsks = new Dictionary<int, DuelAsk>();
        private readonly List<Duel> duels = new List<Duel>();

        private Duel DuelOf(Session s) => duels.FirstOrDefault(d => d.A == s || d.B == s);

        private void SendConfrontFb(Session s, int type, int chaNum, int fb) =>
            s.Send(Msg.ConfrontFb, new PacketWriter().I32(type).I32(chaNum).I32(fb).F32(0f));

        /// <summary>
        /// CONFRONT_REQ: int type, int target, byte bound, ushort recover limit, float, float. The
        /// target must stand on the asker's map, alive and out of a duel; then it is asked with
        /// CONFRONT_TAR (int type, int asker, int name length, name). A refusal is CONFRONT_FB
        /// (int type, int chaNum, int code, float seconds). Only the one-on-one duel (type 1) is held.
        /// </summary>
        [Packet(Msg.ConfrontReq)]
        private void OnConfrontReq(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int type = r.I32(), target = r.I32();
            byte bound = r.U8();
            ushort recover = r.U16();
            float ratio1 = r.F32(), ratio2 = r.F32();
            if (c == null || !r.Ok) return;
            EnsurePlayTicker();
            Session t = SessionOfChaNum(target);
            int fb = t == null || t == s || type != 1 || t.Channel != s.Channel || t.InWorld.MapId != c.MapId ? ConfrontFail
                : c.Down ? ConfrontDieMe
                : t.InWorld.Down ? ConfrontDieYou
                : DuelOf(s) != null ? ConfrontAlreadyMe
                : DuelOf(t) != null || duelAsks.ContainsKey(t.Id) ? ConfrontAlreadyTar
                : ConfrontAgree;
            if (fb != ConfrontAgree)
            {
                SendConfrontFb(s, type, target, fb);
                return;
            }
            duelAsks[t.Id] = new DuelAsk { From = c.ChaNum, Type = type, Bound = bound, Recover = recover, Ratio1 = ratio1, Ratio2 = ratio2, At = DateTime.UtcNow };
            t.Send(Msg.ConfrontTar, new PacketWriter().I32(type).I32(c.ChaNum).Str32(c.Name));
            Log(s, $"{c.Name} asks {t.InWorld.Name} to a duel");
        }

        /// <summary>
        /// CONFRONT_ANS: int type, int asker, int answer (1 agree, 2 refuse). A refusal goes back to
        /// the asker as CONFRONT_FB; an agreement starts the duel: CONFRONT_START to both, and five
        /// seconds later CONFRONT_FIGHT.
        /// </summary>
        [Packet(Msg.ConfrontAns)]
        private void OnConfrontAns(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int type = r.I32(), from = r.I32(), answer = r.I32();
            if (c == null || !r.Ok) return;
            if (!duelAsks.TryGetValue(s.Id, out DuelAsk ask) || ask.From != from) return;
            duelAsks.Remove(s.Id);
            Session asker = SessionOfChaNum(from);
            if (asker == null) return;
            if (answer != ConfrontAgree)
            {
                SendConfrontFb(asker, ask.Type, c.ChaNum, ConfrontRefuse);
                return;
            }
            int fb = asker.InWorld.MapId != c.MapId ? ConfrontFail
                : DuelOf(asker) != null ? ConfrontAlreadyMe
                : DuelOf(s) != null ? ConfrontAlreadyTar
                : asker.InWorld.Down ? ConfrontDieMe
                : c.Down ? ConfrontDieYou
                : ConfrontAgree;
            if (fb != ConfrontAgree)
            {
                SendConfrontFb(asker, ask.Type, c.ChaNum, fb);
                return;
            }
            var duel = new Duel { A = asker, B = s, MapId = c.MapId, FightAt = DateTime.UtcNow.AddSeconds(DuelCountdownSeconds) };
            duel.EndAt = duel.FightAt.AddSeconds(DuelSeconds);
            duels.Add(duel);
            Character a = asker.InWorld;
            float cx = (a.X + c.X) / 2f, cy = (a.Y + c.Y) / 2f, cz = (a.Z + c.Z) / 2f;
            foreach ((Session to, Character partner) in new[] { (asker, c), (s, a) })
            {
                to.Send(Msg.ConfrontStart, new PacketWriter().I32(ask.Type).I32(partner.ChaNum).F32(cx).F32(cy).F32(cz)
                    .U8(ask.Bound).U16(ask.Recover).F32(ask.Ratio1).F32(ask.Ratio2).Str32(partner.Name));
            }
            Log(s, $"duel {a.Name} vs {c.Name} starts");
        }

        /// <summary>CONFRONT_GIVE_UP: the one who gives up loses, the partner wins.</summary>
        [Packet(Msg.ConfrontGiveUp)]
        private void OnConfrontGiveUp(Session s, PacketReader r)
        {
            Duel duel = DuelOf(s);
            if (duel == null) return;
            EndDuel(duel, s, DuelWin, DuelLoss);
        }

        /// <summary>
        /// Ends a duel: CONFRONT_END_BRD (int chaNum, int outcome) to everyone on the map for each side,
        /// first, while the duelists' clients still know their partner and so skip its line; then CONFRONT_END
        /// (int outcome) to each side - <paramref name="otherEnd"/> to the partner of <paramref name="by"/>,
        /// <paramref name="byEnd"/> to it. Wins and losses are kept.
        /// </summary>
        private void EndDuel(Duel duel, Session by, int otherEnd, int byEnd)
        {
            duels.Remove(duel);
            Session other = duel.A == by ? duel.B : duel.A;
            var sides = new List<(Session s, Character c, int end)>();
            if (by.InWorld != null) sides.Add((by, by.InWorld, byEnd));
            if (other.InWorld != null) sides.Add((other, other.InWorld, otherEnd));
            foreach (var side in sides)
                foreach (Session x in Sessions.Where(x => x.InWorld != null && x.Channel == side.s.Channel && x.InWorld.MapId == duel.MapId))
                    x.Send(Msg.ConfrontEndBrd, new PacketWriter().I32(side.c.ChaNum).I32(side.end));
            foreach (var side in sides)
            {
                if (side.end == DuelWin || side.end == DuelDisWin) side.c.DuelWins++;
                if (side.end == DuelLoss || side.end == DuelDisLoss) side.c.DuelLosses++;
                side.s.Send(Msg.ConfrontEnd, new PacketWriter().I32(side.end));
            }
            Store.Save();
        }

        private void TickDuels(DateTime now)
        {
            foreach (int id in duelAsks.Where(kv => (now - kv.Value.At).TotalSeconds > DuelAskSeconds).Select(kv => kv.Key).ToList())
                duelAsks.Remove(id);
            foreach (Duel duel in duels.ToList())
            {
                bool aGone = duel.A.InWorld == null, bGone = duel.B.InWorld == null;
                if (aGone || bGone)
                {
                    EndDuel(duel, aGone ? duel.A : duel.B, DuelDisWin, DuelDisLoss);
                    continue;
                }
                if (duel.A.InWorld.MapId != duel.MapId || duel.B.InWorld.MapId != duel.MapId)
                {
                    EndDuel(duel, duel.A, DuelMoveMap, DuelMoveMap);
                    continue;
                }
                if (!duel.Fighting && now >= duel.FightAt)
                {
                    duel.Fighting = true;
                    duel.EndAt = now.AddSeconds(DuelSeconds);
                    duel.A.Send(Msg.ConfrontFight, (byte[])null);
                    duel.B.Send(Msg.ConfrontFight, (byte[])null);
                }
                else if (duel.Fighting && now >= duel.EndAt)
                    EndDuel(duel, duel.A, DuelTime, DuelTime);
            }
        }

        // ------------------------------------------------------------------ capture the flag

        /// <summary>Players it takes, and the most a round holds; seconds of the countdown, the set-up and the fight.</summary>
        private const int CtfMin = 2, CtfMax = 10, CtfCountdown = 10, CtfPrep = 10, CtfFight = 180, CtfWinPoint = 3;
        /// <summary>How near (in world units) a player must come to a flag to take it, or to the home flag to score.</summary>
        private const float CtfReach = 30f;
        /// <summary>How far (in world units) each side's base lies from the middle of the field.</summary>
        private const float CtfBaseOffset = 100f;

        private sealed class CtfPlayer
        {
            public Session S;
            public int ChaNum;
            public string Name;
            public byte Team;
            public int Score, FlagGain, FlagReturn;
        }

        private sealed class CtfFlag
        {
            public float HomeX, HomeZ, X, Z;
            /// <summary>0 home, 1 carried, 2 dropped.</summary>
            public byte State;
            public CtfPlayer Carrier;
        }

        private sealed class CtfRound
        {
            public readonly List<CtfPlayer> Players = new List<CtfPlayer>();
            public readonly CtfFlag[] Flags = { new CtfFlag(), new CtfFlag() };
            public readonly int[] Score = new int[2];
            public byte Phase;
            public DateTime PhaseEnd;
            public DateTime NextState;
        }

        private readonly List<Session> ctfQueue = new List<Session>();
        private DateTime? ctfStartAt;
        private CtfRound ctf;

        private void SendCtfQueue(Session s, bool inQueue)
        {
            int secs = ctfStartAt.HasValue ? Math.Max(0, (int)Math.Ceiling((ctfStartAt.Value - DateTime.UtcNow).TotalSeconds)) : -1;
            s.Send(Msg.CtfQueueFb, new PacketWriter().Bool(inQueue).I32(ctfQueue.Count).I32(secs).I32(CtfMin).I32(CtfMax));
        }

        private void SendCtfQueueAll()
        {
            ctfStartAt = ctfQueue.Count >= CtfMin ? ctfStartAt ?? DateTime.UtcNow.AddSeconds(CtfCountdown) : null;
            foreach (Session q in ctfQueue) SendCtfQueue(q, true);
        }

        /// <summary>
        /// CTF_QUEUE_REQ: byte 1 join / 0 leave -> CTF_QUEUE_FB (byte in queue, int count, int secs to
        /// start or -1, int min, int max) to each queued player. With enough players a countdown runs,
        /// then the round starts.
        /// </summary>
        [Packet(Msg.CtfQueueReq)]
        private void OnCtfQueueReq(Session s, PacketReader r)
        {
            bool join = r.U8() != 0;
            if (s.InWorld == null || !r.Ok) return;
            EnsurePlayTicker();
            bool inRound = ctf != null && ctf.Players.Any(p => p.S == s);
            if (join && !inRound && !ctfQueue.Contains(s) && ctfQueue.Count < CtfMax) ctfQueue.Add(s);
            else if (!join) ctfQueue.Remove(s);
            if (!ctfQueue.Contains(s)) SendCtfQueue(s, false);
            SendCtfQueueAll();
        }

        /// <summary>CTF_EXIT: leaves the round (or the queue); the client is told the battle is over for it.</summary>
        [Packet(Msg.CtfExit)]
        private void OnCtfExit(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            LeaveCtf(s, true);
        }

        private void LeaveCtf(Session s, bool tell)
        {
            if (ctfQueue.Remove(s)) SendCtfQueueAll();
            CtfPlayer me = ctf?.Players.FirstOrDefault(p => p.S == s);
            if (me == null) return;
            foreach (CtfFlag f in ctf.Flags.Where(f => f.Carrier == me))
            {
                f.Carrier = null;
                f.State = 2;
            }
            ctf.Players.Remove(me);
            if (tell) s.Send(Msg.CtfState, new PacketWriter().U8(0));
            CtfEvent($"{me.Name} left the battle.");
            // A side left empty loses at once.
            if (ctf.Phase < 2 && (ctf.Players.All(p => p.Team != 0) || ctf.Players.All(p => p.Team != 1)))
                FinishCtf();
        }

        private void CtfEvent(string line)
        {
            foreach (CtfPlayer p in ctf.Players) p.S.Send(Msg.CtfEvent, new PacketWriter().Str(line));
        }

        private void StartCtf()
        {
            ctf = new CtfRound { Phase = 0, PhaseEnd = DateTime.UtcNow.AddSeconds(CtfPrep) };
            for (int i = 0; i < ctfQueue.Count; i++)
            {
                Character c = ctfQueue[i].InWorld;
                if (c == null) continue;
                ctf.Players.Add(new CtfPlayer { S = ctfQueue[i], ChaNum = c.ChaNum, Name = c.Name, Team = (byte)(ctf.Players.Count % 2) });
            }
            ctfQueue.Clear();
            ctfStartAt = null;
            // The bases lie CtfBaseOffset either way along the east-west line through the middle of
            // where the sides' first players stand, each on its player's side (red west when they
            // stand together), so a flag is carried across before it scores.
            Character red = ctf.Players.First(p => p.Team == 0).S.InWorld, blue = ctf.Players.First(p => p.Team == 1).S.InWorld;
            float midX = (red.X + blue.X) / 2f, midZ = (red.Z + blue.Z) / 2f, redSide = red.X <= blue.X ? -1f : 1f;
            for (byte team = 0; team < 2; team++)
            {
                CtfFlag f = ctf.Flags[team];
                f.HomeX = f.X = midX + (team == 0 ? redSide : -redSide) * CtfBaseOffset;
                f.HomeZ = f.Z = midZ;
            }
            foreach (CtfPlayer p in ctf.Players)
            {
                var w = new PacketWriter().U8(p.Team).I32(CtfPrep);
                List<CtfPlayer> mine = ctf.Players.Where(x => x.Team == p.Team).ToList(), theirs = ctf.Players.Where(x => x.Team != p.Team).ToList();
                w.U8((byte)mine.Count);
                foreach (CtfPlayer x in mine) w.Str(x.Name);
                w.U8((byte)theirs.Count);
                foreach (CtfPlayer x in theirs) w.Str(x.Name);
                p.S.Send(Msg.CtfJoined, w);
            }
            Log(null, $"CTF round starts with {ctf.Players.Count} players");
        }

        /// <summary>CTF_STATE: byte 1, byte phase, int red, int blue, int secs, per flag (byte state, float x, z), int win point.</summary>
        private void SendCtfState()
        {
            int secs = Math.Max(0, (int)Math.Ceiling((ctf.PhaseEnd - DateTime.UtcNow).TotalSeconds));
            var w = new PacketWriter().U8(1).U8(ctf.Phase).I32(ctf.Score[0]).I32(ctf.Score[1]).I32(secs);
            foreach (CtfFlag f in ctf.Flags) w.U8(f.State).F32(f.X).F32(f.Z);
            w.I32(CtfWinPoint);
            byte[] payload = w.ToArray();
            foreach (CtfPlayer p in ctf.Players) p.S.Send(Msg.CtfState, payload);
        }

        private static float Dist(float x1, float z1, float x2, float z2) => (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (z1 - z2) * (z1 - z2));

        /// <summary>
        /// The flag rules, on the players' reported positions: one who reaches the enemy flag takes
        /// it; one who reaches a dropped own flag sends it home; a carrier who reaches the own flag
        /// standing home scores a point.
        /// </summary>
        private void MoveFlags()
        {
            foreach (CtfPlayer p in ctf.Players)
            {
                Character c = p.S.InWorld;
                if (c == null) continue;
                CtfFlag own = ctf.Flags[p.Team], enemy = ctf.Flags[1 - p.Team];
                if (enemy.State != 1 && Dist(c.X, c.Z, enemy.X, enemy.Z) <= CtfReach)
                {
                    enemy.State = 1;
                    enemy.Carrier = p;
                    CtfEvent($"{p.Name} took the {(p.Team == 0 ? "blue" : "red")} flag!");
                }
                if (own.State == 2 && Dist(c.X, c.Z, own.X, own.Z) <= CtfReach)
                {
                    own.State = 0;
                    own.X = own.HomeX;
                    own.Z = own.HomeZ;
                    p.FlagReturn++;
                    p.Score += 1;
                    CtfEvent($"{p.Name} returned the {(p.Team == 0 ? "red" : "blue")} flag.");
                }
                if (enemy.Carrier == p)
                {
                    enemy.X = c.X;
                    enemy.Z = c.Z;
                    if (own.State == 0 && Dist(c.X, c.Z, own.HomeX, own.HomeZ) <= CtfReach)
                    {
                        enemy.State = 0;
                        enemy.Carrier = null;
                        enemy.X = enemy.HomeX;
                        enemy.Z = enemy.HomeZ;
                        ctf.Score[p.Team]++;
                        p.FlagGain++;
                        p.Score += 3;
                        CtfEvent($"{p.Name} scored for {(p.Team == 0 ? "red" : "blue")}!");
                    }
                }
            }
        }

        private void TickCtf(DateTime now)
        {
            ctfQueue.RemoveAll(q => q.InWorld == null);
            if (ctf == null && ctfStartAt.HasValue && now >= ctfStartAt.Value && ctfQueue.Count >= CtfMin) StartCtf();
            if (ctf == null) return;
            ctf.Players.RemoveAll(p => p.S.InWorld == null);
            if (ctf.Phase == 0 && now >= ctf.PhaseEnd)
            {
                ctf.Phase = 1;
                ctf.PhaseEnd = now.AddSeconds(CtfFight);
                CtfEvent("The battle begins!");
            }
            if (ctf.Phase == 1)
            {
                MoveFlags();
                if (now >= ctf.PhaseEnd || ctf.Score.Any(x => x >= CtfWinPoint)) FinishCtf();
            }
            if (ctf != null && ctf.Phase == 2 && now >= ctf.PhaseEnd)
            {
                foreach (CtfPlayer p in ctf.Players) p.S.Send(Msg.CtfState, new PacketWriter().U8(0));
                ctf = null;
                return;
            }
            if (ctf != null && now >= ctf.NextState)
            {
                ctf.NextState = now.AddSeconds(1);
                if (ctf.Phase < 2) SendCtfState();
            }
        }

        /// <summary>
        /// CTF_RESULT: byte winner (0 red, 1 blue, 2 draw), int red, int blue, int n, then per player
        /// str name, byte team, int score, flags taken, flags returned, kills, deaths, contribution,
        /// medals. The round closes ten seconds later.
        /// </summary>
        private void FinishCtf()
        {
            SendCtfState();   // the final score stays on the players' screens until the round closes
            ctf.Phase = 2;
            ctf.PhaseEnd = DateTime.UtcNow.AddSeconds(10);
            bool redLeft = ctf.Players.Any(p => p.Team == 0), blueLeft = ctf.Players.Any(p => p.Team == 1);
            byte win = redLeft && !blueLeft ? (byte)0 : blueLeft && !redLeft ? (byte)1
                : ctf.Score[0] > ctf.Score[1] ? (byte)0 : ctf.Score[1] > ctf.Score[0] ? (byte)1 : (byte)2;
            var w = new PacketWriter().U8(win).I32(ctf.Score[0]).I32(ctf.Score[1]).I32(ctf.Players.Count);
            foreach (CtfPlayer p in ctf.Players.OrderByDescending(p => p.Score))
                w.Str(p.Name).U8(p.Team).I32(p.Score).I32(p.FlagGain).I32(p.FlagReturn).I32(0).I32(0)
                    .I32(p.Score + (p.Team == win ? 5 : 0)).I32(p.Team == win ? 1 : 0);
            byte[] payload = w.ToArray();
            foreach (CtfPlayer p in ctf.Players) p.S.Send(Msg.CtfResult, payload);
            Log(null, $"CTF round over: {ctf.Score[0]}:{ctf.Score[1]}");
        }

        // ------------------------------------------------------------------ war results

        /// <summary>
        /// WAR_RESULT_REQ: byte kind (1 school war, 2 club war) -> WAR_RESULT: byte kind, byte
        /// present, str name, long begin, long end, byte tab count, tabs. The school war's latest
        /// round once one has ended (Wars.cs); the club war is not held here, so it has no result.
        /// </summary>
        [Packet(Msg.WarResultReq)]
        private void OnWarResultReq(Session s, PacketReader r)
        {
            byte kind = r.U8();
            if (s.InWorld == null || !r.Ok || SendSwResult(s, kind)) return;
            string name = kind == 2 ? "Club War" : "School War";
            s.Send(Msg.WarResult, new PacketWriter().U8(kind).U8(0).Str(name).I64(0).I64(0).U8(0));
        }

        // ------------------------------------------------------------------ ranking boards

        private sealed class RankBoard
        {
            public string By, LabelTh, LabelEn, ColumnTh, ColumnEn;
            public byte Id, Unit;
            public Func<Character, long> Score;
            public Func<long, string> Show;
        }

        private static readonly RankBoard[] RankBoards =
        {
            new RankBoard { By = "level", Id = 1, Unit = 1, LabelTh = "เลเวล", LabelEn = "Level", ColumnTh = "เลเวล", ColumnEn = "Level",
                Score = c => c.Level, Show = v => v.ToString(CultureInfo.InvariantCulture) },
            new RankBoard { By = "rich", Id = 2, Unit = 3, LabelTh = "ความรวย", LabelEn = "Wealth", ColumnTh = "เงิน", ColumnEn = "Money",
                Score = c => c.Money, Show = v => v.ToString("N0", CultureInfo.InvariantCulture) },
            new RankBoard { By = "duel", Id = 3, Unit = 5, LabelTh = "ดวล", LabelEn = "Duels", ColumnTh = "ชนะ", ColumnEn = "Wins",
                Score = c => c.DuelWins, Show = v => v.ToString(CultureInfo.InvariantCulture) },
        };

        /// <summary>The ranked characters of a world group on a board, best first (ties: the earlier character).</summary>
        private List<(Character c, long score)> Ranked(RankBoard board, int worldGroup, int? school = null)
        {
            if (!Store.Worlds.Any(w => w.Group == worldGroup)) return new List<(Character, long)>();
            return Store.AllCharacters
                .Where(c => school == null || c.School == school.Value)
                .Select(c => (c, score: board.Score(c)))
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score).ThenBy(x => x.c.ChaNum)
                .ToList();
        }

        private static string QueryParam(HttpListenerRequest request, string key) => request.QueryString[key] ?? string.Empty;

        /// <summary>
        /// GET /api/ranking?by=&amp;srv=&amp;lang=[&amp;school=]: the board as RanRankingWindow.BoardJ
        /// reads it (tabs, school filter chips, columns, rows, the podium), ranked from the
        /// server's characters.
        /// </summary>
        [Http("/api/ranking")]
        private HttpReply OnRankingHttp(HttpListenerRequest request)
        {
            bool thai = QueryParam(request, "lang") != "en";
            RankBoard board = RankBoards.FirstOrDefault(b => b.By == QueryParam(request, "by")) ?? RankBoards[0];
            int.TryParse(QueryParam(request, "srv"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int srv);
            int? school = int.TryParse(QueryParam(request, "school"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int sc) && sc >= 0 ? sc : null;
            List<(Character c, long score)> ranked = Ranked(board, srv, school);
            string L(string t, string e) => thai ? t : e;

            var filters = new List<object> { new { param = "school", value = "-1", label = L("ทุกสถาบัน", "All schools"), on = school == null } };
            for (int i = 0; i < 3; i++)
                filters.Add(new { param = "school", value = i.ToString(CultureInfo.InvariantCulture), label = L("สถาบัน ", "School ") + (i + 1), on = school == i });
            var body = new
            {
                by = board.By,
                srv,
                title = L("อันดับ", "Ranking") + " - " + L(board.LabelTh, board.LabelEn),
                note = L($"{ranked.Count} ตัวละคร", $"{ranked.Count} characters"),
                tabs = RankBoards.Select(b => new { by = b.By, label = L(b.LabelTh, b.LabelEn) }).ToArray(),
                filters = filters.ToArray(),
                columns = new[]
                {
                    new { label = "#", w = 0.5f, align = "c" },
                    new { label = L("ชื่อ", "Name"), w = 2f, align = "l" },
                    new { label = L("เลเวล", "Level"), w = 1f, align = "c" },
                    new { label = L(board.ColumnTh, board.ColumnEn), w = 1.2f, align = "r" },
                },
                rows = ranked.Take(100).Select((x, i) => new
                {
                    cells = new[] { (i + 1).ToString(CultureInfo.InvariantCulture), x.c.Name, x.c.Level.ToString(CultureInfo.InvariantCulture), board.Show(x.score) },
                    cha = x.c.Name,
                }).ToArray(),
                podium = ranked.Take(3).Select((x, i) => new { rank = i + 1, cha = x.c.Name, line1 = x.c.Name, line2 = board.Show(x.score) }).ToArray(),
            };
            return HttpReply.Text(JsonSerializer.Serialize(body), "application/json; charset=utf-8");
        }

        /// <summary>
        /// RANK_LOOKS_REQ: byte n, then per name (ushort length, UTF-8) -> RANK_LOOKS: byte n, then per
        /// name str name, byte found, and when found ushort length + the PLAYER_SPAWN look.
        /// </summary>
        [Packet(Msg.RankLooksReq)]
        private void OnRankLooksReq(Session s, PacketReader r)
        {
            int n = r.U8();
            var names = new List<string>();
            for (int i = 0; i < n && r.Ok; i++) names.Add(r.Str());
            if (!r.Ok) return;
            var w = new PacketWriter().U8((byte)names.Count);
            foreach (string name in names)
            {
                Character c = Store.AllCharacters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
                w.Str(name).Bool(c != null);
                if (c == null) continue;
                byte[] look = WriteSpawn(c).ToArray();
                w.U16((ushort)look.Length).Bytes(look);
            }
            s.Send(Msg.RankLooks, w);
        }

        // ------------------------------------------------------------------ rank titles

        private sealed class RankTitle
        {
            public string Key;
            public RankBoard Board;
            public int Rank;
            public byte Tier => (byte)(Rank == 1 ? 1 : Rank <= 3 ? 2 : 3);
            public uint Color => Rank == 1 ? 0xFFC531FFu : Rank <= 3 ? 0xFF9A3CFFu : 0x7DFFB8FFu;
            public string TextTh => Rank == 1 ? "แชมป์" + Board.LabelTh : Rank <= 3 ? "ยอดฝีมือ" + Board.LabelTh : "ท็อป 10 " + Board.LabelTh;
            public string TextEn => Rank == 1 ? Board.LabelEn + " Champion" : Rank <= 3 ? Board.LabelEn + " Master" : "Top 10 " + Board.LabelEn;
        }

        /// <summary>A character's titles: one per board where it ranks in the top 10 of its world group.</summary>
        private List<RankTitle> TitlesOf(Character c)
        {
            var titles = new List<RankTitle>();
            foreach (RankBoard board in RankBoards)
            {
                int rank = Ranked(board, 1).FindIndex(x => x.c == c) + 1;
                if (rank >= 1 && rank <= 10) titles.Add(new RankTitle { Key = board.By, Board = board, Rank = rank });
            }
            return titles;
        }

        /// <summary>The title shown over a character: the one it wears, else its best (lowest tier, then rank).</summary>
        private RankTitle ShownTitle(Character c)
        {
            List<RankTitle> titles = TitlesOf(c);
            return titles.FirstOrDefault(t => t.Key == c.WornTitle)
                ?? titles.OrderBy(t => t.Tier).ThenBy(t => t.Rank).FirstOrDefault();
        }

        /// <summary>
        /// RANK_TITLE_MINE: byte version 1, byte flags (1 open, 2 automatic), str worn key, ushort n
        /// titles (str key, byte board, sub, tier, rank, icon, icon arg, uint color1, color2, byte aura,
        /// str text th, en, board th, en, long expiry), ushort n boards (byte board, sub, str th, en,
        /// int my rank, long my score, int next rank, long target score, byte unit, byte flags 1).
        /// </summary>
        private void SendMyTitles(Session s, Character c)
        {
            List<RankTitle> titles = TitlesOf(c);
            bool auto = !titles.Any(t => t.Key == c.WornTitle);
            var w = new PacketWriter().U8(1).U8((byte)(1 | (auto ? 2 : 0))).Str(auto ? string.Empty : c.WornTitle).U16((ushort)titles.Count);
            foreach (RankTitle t in titles)
                w.Str(t.Key).U8(t.Board.Id).U8(0).U8(t.Tier).U8((byte)t.Rank).U8(0).U8(0).U32(t.Color).U32(t.Color).U8(0)
                    .Str(t.TextTh).Str(t.TextEn).Str(t.Board.LabelTh).Str(t.Board.LabelEn).I64(0);
            w.U16((ushort)RankBoards.Length);
            foreach (RankBoard b in RankBoards)
            {
                List<(Character c, long score)> ranked = Ranked(b, 1);
                int rank = ranked.FindIndex(x => x.c == c) + 1;
                long score = b.Score(c);
                // The goal: the next rank up, or the top 10 from outside it.
                int next = rank == 1 ? 0 : rank >= 2 && rank <= 10 ? rank - 1 : 10;
                long target = next == 0 ? 0 : next <= ranked.Count ? ranked[next - 1].score : 1;
                w.U8(b.Id).U8(0).Str(b.LabelTh).Str(b.LabelEn).I32(rank).I64(score).I32(next).I64(target).U8(b.Unit).U8(1);
            }
            s.Send(Msg.RankTitleMine, w);
        }

        /// <summary>
        /// RANK_TITLE_FULL: byte version 1, byte enabled 1, ushort n holders (int chaNum, byte board,
        /// sub, tier, rank, icon, icon arg, uint color1, color2, byte aura, str th, en), ushort 0 guilds:
        /// the title each character in the world shows.
        /// </summary>
        private PacketWriter WriteTitleRoster()
        {
            var shown = InWorldSessions.Select(x => (c: x.InWorld, t: ShownTitle(x.InWorld))).Where(x => x.t != null).ToList();
            var w = new PacketWriter().U8(1).U8(1).U16((ushort)shown.Count);
            foreach (var (c, t) in shown)
                w.I32(c.ChaNum).U8(t.Board.Id).U8(0).U8(t.Tier).U8((byte)t.Rank).U8(0).U8(0).U32(t.Color).U32(t.Color).U8(0).Str(t.TextTh).Str(t.TextEn);
            w.U16(0);
            return w;
        }

        [Packet(Msg.RankTitleMineReq)]
        private void OnRankTitleMineReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendMyTitles(s, s.InWorld);
            s.Send(Msg.RankTitleFull, WriteTitleRoster());
        }

        /// <summary>
        /// RANK_TITLE_WEAR: ushort length + key (empty: automatic). A key the character doesn't hold
        /// changes nothing. The answer is RANK_TITLE_MINE, and everyone in the world gets the new roster.
        /// </summary>
        [Packet(Msg.RankTitleWear)]
        private void OnRankTitleWear(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            string key = r.Str();
            if (c == null || !r.Ok) return;
            if (key.Length == 0 || TitlesOf(c).Any(t => t.Key == key))
            {
                c.WornTitle = key;
                Store.Save();
            }
            SendMyTitles(s, c);
            byte[] roster = WriteTitleRoster().ToArray();
            foreach (Session x in InWorldSessions) x.Send(Msg.RankTitleFull, roster);
        }

        // ------------------------------------------------------------------ duel hits

        private readonly Random playRandom = new Random();

        /// <summary>
        /// A plain attack on a player (ATTACK with crow 0) lands only on the partner of a running duel
        /// on the same map: PVP_DAMAGE (int attacker, target, damage, hp, max hp, byte crit, byte type 0,
        /// int skill 0, byte flags 1 = physical) to the map and the target's new vitals. The blow that
        /// would take the last HP leaves 1 and ends the duel: the attacker wins.
        /// </summary>
        private void HitPlayer(Session s, int target)
        {
            Character c = s.InWorld;
            if (PvpHit(s, target)) return;
            Session t = SessionOfChaNum(target);
            Duel duel = DuelOf(s);
            if (t == null || duel == null || !duel.Fighting || (duel.A != t && duel.B != t) || t.InWorld.MapId != c.MapId) return;
            Character tc = t.InWorld;
            int damage = PvpDamageOf(c, out bool critical);
            bool last = tc.Hp - damage <= 0;
            tc.Hp = Math.Max(1, tc.Hp - damage);
            SendPvpDamage(s, c, tc, damage, critical);
            SendVitals(t);
            if (last) EndDuel(duel, t, DuelWin, DuelLoss);
        }

        // ------------------------------------------------------------------ the bot's auto-sale

        // AUTO_SELL_FB answers, as RanAutoSell numbers them.
        private const int SellOk = 0, SellNoPass = 1, SellTooSoon = 2, SellNoBot = 3, SellNotInBag = 5, SellNotSellable = 6, SellWorthless = 7;
        private const double SellGapSeconds = 3;

        /// <summary>AUTO_SELL_BOT_STATE: byte running.</summary>
        [Packet(Msg.AutoSellBotState)]
        private void OnAutoSellBotState(Session s, PacketReader r)
        {
            bool running = r.U8() != 0;
            if (s.InWorld == null || !r.Ok) return;
            s.InWorld.BotRunning = running;
        }

        /// <summary>
        /// AUTO_SELL_REMOTE: int n, then per row long guid, int count. Needs an auto-sale pass card
        /// (900/0..2) with time left in the bag, the bot running and 3 s since the last sale. Each row
        /// in the bag with a sell price is sold at it; the pass cards are not. The answer is
        /// AUTO_SELL_FB: int result, int rows sold, long gold of this sale, int n refused + guids,
        /// int n sold + (long guid, int count, long gold); a sale where nothing sold answers the first
        /// refusal's reason. Then the new bag and money.
        /// </summary>
        [Packet(Msg.AutoSellRemote)]
        private void OnAutoSellRemote(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            int n = r.I32();
            if (c == null || !r.Ok || n <= 0 || n > 300) return;
            var rows = new List<(long guid, int count)>();
            for (int i = 0; i < n && r.Ok; i++) rows.Add((r.I64(), r.I32()));
            if (!r.Ok) return;
            DateTime now = DateTime.UtcNow;
            int fb = !c.Items.Any(i => i.Slot < 0 && i.Mid == 900 && i.Sid <= 2 && SecondsLeft(i) > 0) ? SellNoPass
                : !c.BotRunning ? SellNoBot
                : (now - c.AutoSoldAt).TotalSeconds < SellGapSeconds ? SellTooSoon
                : SellOk;
            var refused = new List<long>();
            var sold = new List<(long guid, int count, long gold)>();
            int firstRefusal = SellOk;
            if (fb == SellOk)
            {
                foreach ((long guid, int count) in rows)
                {
                    Item item = BagItem(c, guid);
                    ItemDef def = item != null ? DefOf(item.Mid, item.Sid) : null;
                    int why = item == null ? SellNotInBag : item.Mid == 900 || item.Wrapped ? SellNotSellable
                        : def == null || def.SellPrice <= 0 ? SellWorthless : SellOk;
                    if (why != SellOk)
                    {
                        refused.Add(guid);
                        if (firstRefusal == SellOk) firstRefusal = why;
                        continue;
                    }
                    int take = Math.Max(1, Math.Min(count, item.Count));
                    item.Count -= take;
                    if (item.Count <= 0) c.Items.Remove(item);
                    sold.Add((guid, take, def.SellPrice * take));
                }
                if (sold.Count == 0) fb = firstRefusal;
            }
            long gain = sold.Sum(x => x.gold);
            if (sold.Count > 0)
            {
                c.AutoSoldAt = now;
                c.Money += gain;
                c.AutoSellGold += gain;
                Store.Save();
            }
            var w = new PacketWriter().I32(fb).I32(sold.Count).I64(gain).I32(refused.Count);
            foreach (long guid in refused) w.I64(guid);
            w.I32(sold.Count);
            foreach (var x in sold) w.I64(x.guid).I32(x.count).I64(x.gold);
            s.Send(Msg.AutoSellFb, w);
            if (sold.Count == 0) return;
            SendItems(s);
            SendMoney(s, gain);
            Log(s, $"{c.Name} auto-sold {sold.Count} row(s) for {gain}");
        }

        // ------------------------------------------------------------------ what the client tells of its view

        /// <summary>CLIENT_SCREEN_REACH: ushort reach (60000: everything). Kept; no answer.</summary>
        [Packet(Msg.ClientScreenReach)]
        private void OnClientScreenReach(Session s, PacketReader r)
        {
            int reach = r.U16();
            if (r.Ok) s.ScreenReach = reach;
        }

        /// <summary>CLIENT_BADWORD_HIDE: byte hide. Kept; no answer.</summary>
        [Packet(Msg.ClientBadWordHide)]
        private void OnClientBadWordHide(Session s, PacketReader r)
        {
            bool hide = r.U8() != 0;
            if (r.Ok) s.HideBadWords = hide;
        }

        /// <summary>The club war's rounds, as the event card tells them: Mondays, Wednesdays and Fridays from 21:00, an hour each.</summary>
        private static readonly DayOfWeek[] ClubWarDays = { DayOfWeek.Monday, DayOfWeek.Wednesday, DayOfWeek.Friday };
        private const int ClubWarStartHour = 21, ClubWarMinutes = 60;

        /// <summary>Seconds left of the round running now (0: none), and the next round's start (unix).</summary>
        private static (int remain, long nextStart) ClubWarNow(DateTime now)
        {
            int remain = 0;
            for (int day = -1; day <= 7; day++)
            {
                DateTime start = now.Date.AddDays(day).AddHours(ClubWarStartHour);
                if (!ClubWarDays.Contains(start.DayOfWeek)) continue;
                if (now >= start && now < start.AddMinutes(ClubWarMinutes)) remain = (int)Math.Ceiling((start.AddMinutes(ClubWarMinutes) - now).TotalSeconds);
                if (start > now) return (remain, new DateTimeOffset(start).ToUnixTimeSeconds());
            }
            return (remain, 0);
        }

        /// <summary>
        /// CLUBWAR_STATE_REQ -> CLUBWAR_STATE: byte host, byte any battle, byte room count, per room
        /// int id, str name, int club map, int hall map, int owner club, str owner name, float tax,
        /// byte battle, int seconds left, long next start, byte tax pending, float pending tax; then
        /// per room int owner's logo version (0: no owner), byte maps taxed, int map each. The
        /// stand-in's world has a computer room on each map of the map table but the wars' and the dungeon's own (numbered by its map,
        /// the map its own hall and taxed map); nothing here certifies, so no club holds one. The
        /// war is hosted on the first channel of the player's world.
        /// </summary>
        [Packet(Msg.ClubWarStateReq)]
        private void OnClubWarStateReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            bool host = OnHostChannel(s);
            var (remain, nextStart) = ClubWarNow(DateTime.Now);
            List<int> maps = MapTitles.Keys.Where(m => !IsWarMap(m) && m != DungeonMapId).OrderBy(m => m).ToList();
            var w = new PacketWriter().Bool(host).Bool(remain > 0).U8((byte)maps.Count);
            foreach (int map in maps)
                w.I32(map).Str("ห้องคอม " + MapTitle(map)).I32(map).I32(map).I32(0).Str(string.Empty).F32(0f)
                    .Bool(remain > 0).I32(remain).I64(nextStart).Bool(false).F32(0f);
            foreach (int map in maps) w.I32(0).U8(1).I32(map);
            s.Send(Msg.ClubWarState, w);
        }
    }
}
