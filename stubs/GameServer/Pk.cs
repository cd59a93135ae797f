// Stand-in for the game server (not the real server): hits between players by the PK mode and filter the client sets, the strikers marked hostile by them, and the odd/even game's limits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PlayHostileAdd = 9552;
        public const uint PlayHostileDel = 9553;
    }

    public sealed partial class Character
    {
        /// <summary>PK_MODE_REQ's filter: bit 1 spares clubmates, bit 2 the own school.</summary>
        public int PkFilter;
    }

    public sealed partial class Session
    {
        /// <summary>The map whose world the client last built (BONUS_TIME_REQ); 0 before the first, -1 after a MAP_CHANGE.</summary>
        public int WorldBuiltFor;
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ a world built

        /// <summary>
        /// BONUS_TIME_REQ (Play.cs) comes once the client's world listens, on entering and after each
        /// map change. What MAP_CHANGE's handler sent before the rebuild went with the old world, so a
        /// world built after a map change (the same map's too) or for another map than the last gets the map's mobs again (its loading screen
        /// waits for them) and, in the event dungeon, its stage's notices; every new world is shown the players on the map afresh
        /// and gets the character's quests (the client never asks for them). Then the odd/even game's limits.
        /// </summary>
        private void OnWorldBuilt(Session s)
        {
            Character c = s.InWorld;
            if (s.WorldBuiltFor != 0 && s.WorldBuiltFor != c.MapId)
            {
                SendMobsAround(s, c);
                SendStageStart(s);
            }
            s.WorldBuiltFor = c.MapId;
            SendQuestSync(s, c);
            sights.Remove(s.Id);
            SendGambleInfo(s);
            SendBright(s);
        }

        // ------------------------------------------------------------------ PK hits

        /// <summary>How long (s) a striker and the one struck may strike each other without PK mode.</summary>
        private const float HostileSeconds = 60f;

        private sealed class HostileMark
        {
            public Session Holder;
            public int Other, MapId;
            public DateTime Until;
        }

        /// <summary>(holder, other): the holder may strike the other back until the mark runs out.</summary>
        private readonly Dictionary<(int holder, int other), HostileMark> hostileMarks = new Dictionary<(int, int), HostileMark>();

        private bool HostileTo(Character c, Character other) =>
            hostileMarks.TryGetValue((c.ChaNum, other.ChaNum), out HostileMark m) && m.MapId == c.MapId && m.Until > DateTime.UtcNow;

        /// <summary>
        /// A hit on a player outside duels, last survivor rounds and club battles, by the client's
        /// rules (RanPvpClient.CanAttack): only where PK mode may be on (a PK channel, a PK map that
        /// is not a peace one; LastSurvivor's PkRefusal) and never on a party mate. A striker the target
        /// marked hostile may strike back; otherwise the striker's filter spares clubmates (1) and the
        /// own school (2), and then another school may be struck on a PK channel, anyone with PK mode
        /// on. PVP_DAMAGE to the map; both are marked hostile to each other for 60 s (HOSTILE_ADD:
        /// int chaNum, int 0, byte bad (the other struck first), byte 0, float seconds, int length +
        /// name); the blow that takes the last HP downs the target (the revive window). Returns
        /// whether the hit landed.
        /// </summary>
        private bool PkHit(Session s, Session t)
        {
            Character c = s.InWorld, tc = t.InWorld;
            if (s.Channel != t.Channel || PkRefusal(s, c) != PkReasonOk) return false;
            Party party = PartyOf(s);
            if (party != null && party.Members.Contains(t)) return false;
            bool first = !HostileTo(c, tc);
            if (first)
            {
                if ((c.PkFilter & 1) != 0 && c.ClubId != 0 && c.ClubId == tc.ClubId) return false;
                if ((c.PkFilter & 2) != 0 && c.School == tc.School) return false;
                if (!c.PkOn && (!s.Channel.Pk || c.School == tc.School)) return false;
            }
            int damage = PvpDamageOf(c, out bool critical);
            tc.Hp = Math.Max(0, tc.Hp - damage);
            SendPvpDamage(s, c, tc, damage, critical);
            MarkHostile(s, c, tc, false);
            MarkHostile(t, tc, c, true);
            if (first) LoseBright(s, c, tc, BrightFirstStrike);
            Log(s, $"{c.Name} struck {tc.Name} for {damage} (PK)");
            if (tc.Hp > 0)
            {
                SendVitals(t);
                return true;
            }
            GoDown(t);
            PkKill(s, t);
            ForgetHostile(c.ChaNum, tc.ChaNum);
            ForgetHostile(tc.ChaNum, c.ChaNum);
            return true;
        }

        /// <summary>Marks (or keeps marked) <paramref name="other"/> hostile to the holder; the client hears only of a new mark.</summary>
        private void MarkHostile(Session holder, Character c, Character other, bool bad)
        {
            bool known = HostileTo(c, other);
            hostileMarks[(c.ChaNum, other.ChaNum)] = new HostileMark
            {
                Holder = holder, Other = other.ChaNum, MapId = c.MapId, Until = DateTime.UtcNow.AddSeconds(HostileSeconds),
            };
            if (!known)
            {
                holder.Send(Msg.PlayHostileAdd, new PacketWriter().I32(other.ChaNum).I32(0).Bool(bad).U8(0).F32(HostileSeconds)
                    .Str32(other.Name));
            }
            EnsurePlayTicker();
        }

        /// <summary>PvpAndRankings's tick: marks run out, or go when their holder leaves the map.</summary>
        private void TickHostile(DateTime now)
        {
            foreach (var key in hostileMarks.Where(x => x.Value.Until <= now || x.Value.Holder.InWorld?.MapId != x.Value.MapId)
                .Select(x => x.Key).ToList())
                ForgetHostile(key.holder, key.other);
        }

        /// <summary>HOSTILE_DEL: int chaNum, to the holder still in the world.</summary>
        private void ForgetHostile(int holder, int other)
        {
            if (!hostileMarks.Remove((holder, other), out HostileMark m)) return;
            if (m.Holder.InWorld != null) m.Holder.Send(Msg.PlayHostileDel, new PacketWriter().I32(other));
        }

        // ------------------------------------------------------------------ odd-even limits

        /// <summary>
        /// MGAME_ODDEVEN_INFO (ItemActionsAndMall's game): long min bet, long max bet, float seconds to decide,
        /// float shuffle seconds, byte n + n float rates; sent once the client's world listens, so its
        /// bet pad keeps to the bets the game takes.
        /// </summary>
        private void SendGambleInfo(Session s)
        {
            var w = new PacketWriter().I64(GambleMinBet).I64(GambleMaxBet).F32(60f).F32(2f).U8((byte)GambleRates.Length);
            foreach (float rate in GambleRates) w.F32(rate);
            s.Send(Msg.GambleInfo, w);
        }
    }
}
