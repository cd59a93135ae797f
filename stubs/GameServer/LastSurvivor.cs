// Stand-in for the game server (not the real server): last survivor rounds run from their sign-ups, hits between players in those rounds and in club battles, club battles ended by their time, and the PK zones of the map table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint LsBoard = 9924;
        public const uint LsZone = 9925;
        public const uint LsResult = 9926;
        public const uint ClubBattleKill = 9765;
        public const uint ClubBattleBoard = 9891;
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ hits between players

        private int PvpDamageOf(Character c, out bool critical)
        {
            critical = playRandom.Next(10) == 0;
            int damage = 4 + c.Pow * 2 + c.Str + c.Level * 2 + playRandom.Next(5);
            return critical ? damage * 2 : damage;
        }

        /// <summary>
        /// A blow of s on t: the damage rolled comes off t's HP and PVP_DAMAGE goes to the map, then
        /// PLAYER_VITALS while HP is left, else t goes down. Returns whether it went down.
        /// </summary>
        private bool Strike(Session s, Session t, out int damage)
        {
            Character c = s.InWorld, tc = t.InWorld;
            damage = PvpDamageOf(c, out bool critical);
            tc.Hp = Math.Max(0, tc.Hp - damage);
            SendPvpDamage(s, c, tc, damage, critical);
            if (tc.Hp > 0)
            {
                SendVitals(t);
                return false;
            }
            GoDown(t);
            return true;
        }

        private void SendPvpDamage(Session s, Character c, Character tc, int damage, bool critical) =>
            SendToMap(s, Msg.PvpDamage, new PacketWriter().I32(c.ChaNum).I32(tc.ChaNum).I32(damage).I32(tc.Hp).I32(tc.MaxHp)
                .Bool(critical).U8(0).I32(0).U8(1), true);

        /// <summary>
        /// A hit on a player outside a duel: it lands between two fighters of a last survivor round
        /// in its fight stage, between foes of the school war's field and the death match's arena
        /// (Wars.cs), and between members of two clubs at war. Returns whether it was one
        /// of these (HitPlayer then does nothing more).
        /// </summary>
        private bool PvpHit(Session s, int target)
        {
            Session t = SessionOfChaNum(target);
            if (t == null || t == s || DuelOf(s) != null || t.InWorld.MapId != s.InWorld.MapId || t.InWorld.Down) return false;
            LsEntry a = LsFighter(s), b = LsFighter(t);
            if (a != null && b != null)
            {
                LsHit(a, b);
                return true;
            }
            if (WarHit(s, t)) return true;
            ClubWar war = s.InWorld.ClubId != 0 && t.InWorld.ClubId != s.InWorld.ClubId ? WarOf(s.InWorld.ClubId, t.InWorld.ClubId) : null;
            if (war == null) return PkHit(s, t);
            ClubHit(s, t, war);
            return true;
        }

        // ------------------------------------------------------------------ PK zones

        private const int PkReasonPeace = 1, PkReasonMap = 2;
        private Dictionary<int, (bool peace, bool pk)> mapRules;

        /// <summary>The peace and PK flags of each map, from the client's map table (Resources/Data/maps.json).</summary>
        private (bool peace, bool pk) MapRules(int mapId)
        {
            if (mapRules == null)
            {
                mapRules = new Dictionary<int, (bool, bool)>();
                string path = FindDataFile("maps.json");
                if (path != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (JsonElement m in doc.RootElement.GetProperty("maps").EnumerateArray())
                        mapRules[m.GetProperty("id").GetInt32()] = (
                            m.TryGetProperty("peace", out JsonElement p) && p.GetBoolean(),
                            m.TryGetProperty("pk", out JsonElement k) && k.GetBoolean());
                }
            }
            return mapRules.TryGetValue(mapId, out var rules) ? rules : (false, false);
        }

        /// <summary>Why PK mode may not turn on here: 4 no PK channel, 1 a peace map, 2 no PK map; 0 it may.</summary>
        private int PkRefusal(Session s, Character c)
        {
            var rules = MapRules(c.MapId);
            return s.Channel == null || !s.Channel.Pk ? PkReasonChannel : rules.peace ? PkReasonPeace : !rules.pk ? PkReasonMap : PkReasonOk;
        }

        // ------------------------------------------------------------------ club battles

        /// <summary>The kills of each member in each running club battle.</summary>
        private readonly Dictionary<ClubWar, Dictionary<int, int>> clubWarKills = new Dictionary<ClubWar, Dictionary<int, int>>();

        /// <summary>
        /// A hit between members of two clubs at war: PVP_DAMAGE to the map; the blow that takes the
        /// last HP downs the target (the revive window) and counts a kill for the striker's club:
        /// CLUB_BATTLE_KILL and CLUB_BATTLE_BOARD to both clubs.
        /// </summary>
        private void ClubHit(Session s, Session t, ClubWar war)
        {
            Character c = s.InWorld, tc = t.InWorld;
            if (!Strike(s, t, out _)) return;
            if (c.ClubId == war.A) war.KillsA++;
            else war.KillsB++;
            if (!clubWarKills.TryGetValue(war, out Dictionary<int, int> kills)) clubWarKills[war] = kills = new Dictionary<int, int>();
            kills[c.ChaNum] = kills.TryGetValue(c.ChaNum, out int k) ? k + 1 : 1;
            foreach ((int club, int enemy, int mine, int theirs) in new[] { (war.A, war.B, war.KillsA, war.KillsB), (war.B, war.A, war.KillsB, war.KillsA) })
            {
                if (!clubs.TryGetValue(club, out Club to)) continue;
                ToClub(to, Msg.ClubBattleKill, new PacketWriter().I32(enemy).I32(mine).I32(theirs));
                var rows = kills.Select(x => (c: CharacterOf(x.Key), n: x.Value)).Where(x => x.c != null).OrderByDescending(x => x.n).Take(255).ToList();
                var w = new PacketWriter().I32(enemy).U8((byte)rows.Count);
                foreach (var x in rows) w.Str(x.c.Name).I32(x.n).Bool(x.c.ClubId == club);
                ToClub(to, Msg.ClubBattleBoard, w);
            }
            Log(s, $"{c.Name} killed {tc.Name} in the club battle ({war.KillsA}:{war.KillsB})");
        }

        /// <summary>A club battle whose time is up ends on its kills: more kills win (CLUB_BATTLE_OVER 0 / 1), even kills draw (2).</summary>
        private void TickClubWars()
        {
            long now = UnixNow;
            foreach (ClubWar war in clubWars.Where(w => now >= w.EndsAt).ToList())
            {
                int a = war.KillsA > war.KillsB ? OverWon : war.KillsA < war.KillsB ? OverLost : OverDraw;
                int b = a == OverWon ? OverLost : a == OverLost ? OverWon : OverDraw;
                foreach ((int id, int outcome) in new[] { (war.A, a), (war.B, b) })
                {
                    if (!clubs.TryGetValue(id, out Club club)) continue;
                    if (outcome == OverWon) club.Win++;
                    else if (outcome == OverLost) club.Lose++;
                    else club.Draw++;
                }
                EndClubWar(war, a, b);
            }
            foreach (ClubWar gone in clubWarKills.Keys.Where(w => !clubWars.Contains(w)).ToList()) clubWarKills.Remove(gone);
        }

        // ------------------------------------------------------------------ last survivor rounds

        // Board stages and result kinds, as RanLastSurvivorClient numbers them.
        private const byte LsStageNone = 0, LsStageCountdown = 1, LsStageFight = 2, LsStageResult = 3;
        private const byte LsPass = 1, LsOut = 2, LsFinalOver = 3;
        /// <summary>A round of this many players or fewer is the final; others pass their top fifth.</summary>
        private const int LsFinalSize = 10;
        private const float LsZoneDamagePercent = 5f, LsZoneEndShare = 0.3f;
        private const double LsSafeSeconds = 5, LsAssistSeconds = 10;

        private sealed class LsEntry
        {
            public Session S;
            public int ChaNum;
            public string Name;
            public int Score, Kills, Deaths, Assists, Streak;
            public bool Out;
            public DateTime SafeUntil;
            public readonly Dictionary<int, DateTime> HitBy = new Dictionary<int, DateTime>();
        }

        private sealed class LsGame
        {
            public readonly List<LsEntry> All = new List<LsEntry>();
            public List<LsEntry> Round = new List<LsEntry>();
            public int RoundNo;
            public bool Final, Over;
            public byte Stage;
            public DateTime StageEnd, NextBoard;
            public int Advance;
            public float Cx, Cz, Full, End;
            public DateTime ShrinkAt;
        }

        private LsGame ls;
        /// <summary>With Options.LsSignupSeconds set: when the open sign-up closes.</summary>
        private DateTime? lsOpenUntil;
        private byte lsClockPhase;

        private LsEntry LsFighter(Session s) =>
            ls != null && ls.Stage == LsStageFight ? ls.Round.FirstOrDefault(e => e.S == s && !e.Out) : null;

        /// <summary>
        /// The event's phase now (1 sign-up, 2 running, 3 the final's result) and the seconds to the
        /// next step. Without a round it follows Options.LsSignupSeconds (sign-up open from the start
        /// and again after each event), or else the clock's schedule.
        /// </summary>
        private (byte phase, int secsToNext) LsPhaseNow()
        {
            DateTime now = DateTime.UtcNow;
            if (ls != null) return (ls.Over ? (byte)3 : (byte)2, Math.Max(0, (int)Math.Ceiling((ls.StageEnd - now).TotalSeconds)));
            if (Options.LsSignupSeconds <= 0) return LsNow(DateTime.Now);
            lsOpenUntil ??= now.AddSeconds(Options.LsSignupSeconds);
            return (1, Math.Max(0, (int)Math.Ceiling((lsOpenUntil.Value - now).TotalSeconds)));
        }

        /// <summary>LS_STATE's round fields: int round, byte final, int remaining, byte my status (0 none, 1 signed up, 2 fighting, 3 out, 4 done).</summary>
        private void WriteLsRound(PacketWriter w, Character c)
        {
            LsEntry me = ls?.All.FirstOrDefault(e => e.ChaNum == c.ChaNum);
            byte status = me == null ? (c.LsRegistered ? (byte)1 : (byte)0) : ls.Over ? (byte)4 : me.Out ? (byte)3 : (byte)2;
            w.I32(ls?.RoundNo ?? 0).Bool(ls != null && ls.Final).I32(ls?.All.Count(e => !e.Out) ?? 0).U8(status);
        }

        private void SendLsStateAll()
        {
            foreach (Session x in InWorldSessions.ToList()) SendLsState(x);
        }

        /// <summary>Starts the event when the sign-up closes with two or more signed up, or as soon as the sign-ups reach Options.LsCap.</summary>
        private void TickLs(DateTime now)
        {
            if (ls == null)
            {
                List<Session> signed = Sessions.Where(x => x.InWorld != null && x.InWorld.LsRegistered).ToList();
                bool closes;
                if (Options.LsSignupSeconds > 0)
                {
                    LsPhaseNow();
                    closes = now >= lsOpenUntil.Value;
                }
                else
                {
                    byte phase = LsNow(DateTime.Now).phase;
                    closes = lsClockPhase == 1 && phase != 1;
                    lsClockPhase = phase;
                }
                if (signed.Count >= Math.Max(2, Options.LsCap) || (closes && signed.Count >= 2)) StartLs(signed, now);
                else if (closes)
                {
                    foreach (Session x in signed) x.InWorld.LsRegistered = false;
                    if (Options.LsSignupSeconds > 0) lsOpenUntil = now.AddSeconds(Options.LsSignupSeconds);
                    SendLsStateAll();
                }
                return;
            }
            foreach (LsEntry e in ls.Round.Where(e => !e.Out && e.S.InWorld == null).ToList()) KnockOut(e, now);
            if (ls == null) return;
            if (now >= ls.StageEnd)
            {
                if (ls.Stage == LsStageCountdown) BeginFight(now);
                else if (ls.Stage == LsStageFight) EndRound(now);
                else if (ls.Stage == LsStageResult)
                {
                    if (ls.Over) { EndLs(now); return; }
                    BeginRound(now);
                }
            }
            if (ls.Stage == LsStageFight && now >= ls.NextBoard) BurnOutsideZone(now);
            if (now >= ls.NextBoard) SendBoards(now);
        }

        private void StartLs(List<Session> signed, DateTime now)
        {
            ls = new LsGame();
            foreach (Session x in signed)
            {
                x.InWorld.LsRegistered = false;
                ls.All.Add(new LsEntry { S = x, ChaNum = x.InWorld.ChaNum, Name = x.InWorld.Name });
            }
            Log(null, $"last survivor starts with {ls.All.Count} players");
            BeginRound(now);
        }

        private void BeginRound(DateTime now)
        {
            ls.Round = ls.All.Where(e => !e.Out).ToList();
            foreach (LsEntry e in ls.Round)
            {
                e.Score = e.Kills = e.Deaths = e.Assists = e.Streak = 0;
                e.HitBy.Clear();
            }
            ls.RoundNo++;
            ls.Final = ls.Round.Count <= LsFinalSize;
            ls.Advance = ls.Final ? 0 : Math.Max(1, (int)Math.Ceiling(ls.Round.Count * 0.2));
            ls.Stage = LsStageCountdown;
            ls.StageEnd = now.AddSeconds(Options.LsCountdownSeconds);
            SendLsStateAll();
            SendBoards(now);
            if (ls.Round.Count <= 1) EndRound(now);
        }

        /// <summary>
        /// The fight: the zone is drawn round the fighters (its centre where they stand on average,
        /// its radius reaching the farthest with room to spare); it waits half the fight, then closes
        /// to 30% over the other half. LS_ZONE: byte 1, float cx, cz, full r, r, byte phase 1, float
        /// secs to the shrink, float end r, float shrink secs, float damage % a second outside.
        /// </summary>
        private void BeginFight(DateTime now)
        {
            ls.Stage = LsStageFight;
            ls.StageEnd = now.AddSeconds(Options.LsFightSeconds);
            List<Character> here = ls.Round.Select(e => e.S.InWorld).Where(c => c != null).ToList();
            ls.Cx = here.Count > 0 ? here.Average(c => c.X) : 0f;
            ls.Cz = here.Count > 0 ? here.Average(c => c.Z) : 0f;
            ls.Full = Math.Max(150f, here.Count > 0 ? here.Max(c => Dist(c.X, c.Z, ls.Cx, ls.Cz)) + 100f : 0f);
            ls.End = ls.Full * LsZoneEndShare;
            float half = Options.LsFightSeconds / 2f;
            ls.ShrinkAt = now.AddSeconds(half);
            var w = new PacketWriter().U8(1).F32(ls.Cx).F32(ls.Cz).F32(ls.Full).F32(ls.Full).U8(1).F32(half).F32(ls.End).F32(half).F32(LsZoneDamagePercent);
            byte[] zone = w.ToArray();
            foreach (LsEntry e in ls.Round.Where(e => !e.Out)) e.S.Send(Msg.LsZone, zone);
            SendBoards(now);
        }

        private float ZoneRadius(DateTime now)
        {
            if (now < ls.ShrinkAt) return ls.Full;
            double span = (ls.StageEnd - ls.ShrinkAt).TotalSeconds;
            float t = span <= 0 ? 1f : (float)Math.Min(1.0, (now - ls.ShrinkAt).TotalSeconds / span);
            return ls.Full + (ls.End - ls.Full) * t;
        }

        /// <summary>Once a second of the fight a fighter outside the zone loses 5% of the most HP; at none it dies.</summary>
        private void BurnOutsideZone(DateTime now)
        {
            float r = ZoneRadius(now);
            foreach (LsEntry e in ls.Round.Where(e => !e.Out).ToList())
            {
                Character c = e.S.InWorld;
                if (c == null || Dist(c.X, c.Z, ls.Cx, ls.Cz) <= r) continue;
                c.Hp = Math.Max(0, c.Hp - Math.Max(1, (int)(c.MaxHp * LsZoneDamagePercent / 100f)));
                if (c.Hp == 0) LsDeath(e, null, now);
                else SendVitals(e.S);
            }
        }

        /// <summary>A hit in the fight: none lands on a fighter still safe after rising; striking ends the striker's own safety.</summary>
        private void LsHit(LsEntry a, LsEntry b)
        {
            DateTime now = DateTime.UtcNow;
            a.SafeUntil = now;
            if (now < b.SafeUntil) return;
            Character c = a.S.InWorld, tc = b.S.InWorld;
            int damage = PvpDamageOf(c, out bool critical);
            tc.Hp = Math.Max(0, tc.Hp - damage);
            b.HitBy[a.ChaNum] = now;
            SendPvpDamage(a.S, c, tc, damage, critical);
            if (tc.Hp == 0) LsDeath(b, a, now);
            else SendVitals(b.S);
        }

        /// <summary>
        /// A death in the fight costs 1 point and the streak; the killer gets 3 (5 for ending a streak
        /// of 3 or more), each other striker of the last 10 seconds 1 as an assist. The dead rises at
        /// once with full HP, safe for 5 seconds: dying does not knock out.
        /// </summary>
        private void LsDeath(LsEntry victim, LsEntry killer, DateTime now)
        {
            victim.Deaths++;
            victim.Score -= 1;
            if (killer != null)
            {
                killer.Kills++;
                killer.Streak++;
                killer.Score += victim.Streak >= 3 ? 5 : 3;
            }
            foreach (LsEntry helper in ls.Round.Where(e => e != killer && e != victim && victim.HitBy.TryGetValue(e.ChaNum, out DateTime at) && (now - at).TotalSeconds <= LsAssistSeconds))
            {
                helper.Assists++;
                helper.Score += 1;
            }
            victim.Streak = 0;
            victim.HitBy.Clear();
            victim.SafeUntil = now.AddSeconds(LsSafeSeconds);
            Character c = victim.S.InWorld;
            if (c != null)
            {
                c.Hp = c.MaxHp;
                SendVitals(victim.S);
            }
            Log(victim.S, $"{victim.Name} fell in the last survivor round{(killer != null ? " to " + killer.Name : string.Empty)}");
            SendBoards(now);
        }

        /// <summary>The round's standing: score, then kills, then fewer deaths.</summary>
        private List<LsEntry> Standing() =>
            ls.Round.OrderBy(e => e.Out).ThenByDescending(e => e.Score).ThenByDescending(e => e.Kills).ThenBy(e => e.Deaths).ThenBy(e => e.ChaNum).ToList();

        /// <summary>
        /// LS_BOARD to each fighter of the round: byte stage, int secs, int round, byte final, byte
        /// group 1, byte groups 1, int size, int advance, int rank, score, kills, deaths, assists,
        /// streak, byte n, then the top ten (int chaNum, str name, int score, int streak).
        /// </summary>
        private void SendBoards(DateTime now)
        {
            ls.NextBoard = now.AddSeconds(1);
            List<LsEntry> order = Standing();
            int secs = Math.Max(0, (int)Math.Ceiling((ls.StageEnd - now).TotalSeconds));
            foreach (LsEntry e in ls.Round.Where(e => !e.Out))
            {
                var w = new PacketWriter().U8(ls.Stage).I32(secs).I32(ls.RoundNo).Bool(ls.Final).U8(1).U8(1).I32(ls.Round.Count).I32(ls.Advance)
                    .I32(order.IndexOf(e) + 1).I32(e.Score).I32(e.Kills).I32(e.Deaths).I32(e.Assists).I32(e.Streak);
                List<LsEntry> top = order.Where(x => !x.Out).Take(10).ToList();
                w.U8((byte)top.Count);
                foreach (LsEntry x in top) w.I32(x.ChaNum).Str(x.Name).I32(x.Score).I32(x.Streak);
                e.S.Send(Msg.LsBoard, w);
            }
        }

        /// <summary>LS_RESULT: byte kind (1 passed, 2 out, 3 the final is over), int rank, int score, int group size.</summary>
        private static void SendLsResult(LsEntry e, byte kind, int rank, int size) =>
            e.S.Send(Msg.LsResult, new PacketWriter().U8(kind).I32(rank).I32(e.Score).I32(size));

        /// <summary>
        /// The round's end: in the final every fighter gets its place; else the top fifth pass and
        /// the rest are out. The board shows the result stage for Options.LsResultSeconds.
        /// </summary>
        private void EndRound(DateTime now)
        {
            List<LsEntry> order = Standing().Where(e => !e.Out).ToList();
            for (int i = 0; i < order.Count; i++)
            {
                bool pass = !ls.Final && i < ls.Advance;
                if (!pass && !ls.Final) order[i].Out = true;
                SendLsResult(order[i], ls.Final ? LsFinalOver : pass ? LsPass : LsOut, i + 1, ls.Round.Count);
            }
            ls.Over = ls.Final;
            ls.Stage = LsStageResult;
            ls.StageEnd = now.AddSeconds(Options.LsResultSeconds);
            byte[] off = new PacketWriter().U8(0).ToArray();
            foreach (LsEntry e in ls.Round) e.S.Send(Msg.LsZone, off);
            SendBoards(now);
            SendLsStateAll();
            Log(null, $"last survivor round {ls.RoundNo} over: {string.Join(", ", order.Select(e => e.Name + " " + e.Score))}");
        }

        /// <summary>A fighter who leaves (or drops) is out with the last place; a round left with one fighter ends at once.</summary>
        private void KnockOut(LsEntry e, DateTime now)
        {
            if (e.Out) return;
            e.Out = true;
            if (e.S.InWorld != null)
            {
                SendLsResult(e, LsOut, ls.Round.Count(x => !x.Out) + 1, ls.Round.Count);
                e.S.Send(Msg.LsZone, new PacketWriter().U8(0));
            }
            if (ls.Stage != LsStageResult && ls.Round.Count(x => !x.Out) <= 1) EndRound(now);
            else SendLsStateAll();
        }

        /// <summary>LS_LEAVE_REQ from a fighter: out of the event.</summary>
        private void LsLeave(Session s)
        {
            LsEntry e = ls?.Round.FirstOrDefault(x => x.S == s && !x.Out);
            if (e != null) KnockOut(e, DateTime.UtcNow);
        }

        private void EndLs(DateTime now)
        {
            List<LsEntry> all = ls.All;
            ls = null;
            if (Options.LsSignupSeconds > 0) lsOpenUntil = now.AddSeconds(Options.LsSignupSeconds);
            foreach (LsEntry e in all.Where(e => e.S.InWorld != null)) e.S.Send(Msg.LsBoard, new PacketWriter().U8(LsStageNone).Bytes(new byte[47]));
            SendLsStateAll();
        }
    }
}
