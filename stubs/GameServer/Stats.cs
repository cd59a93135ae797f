// Stand-in for the game server (not the real server): the character's combat values, stat points spent (with their preview) and the stat reset card; an own buff cancelled and the lunch box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint StatUpReq = 9116;
        public const uint PlayerStatsUpdate = 9117;
        public const uint PlayerCombatStats = 9131;
        public const uint StatPreviewReq = 9134;
        public const uint StatPreviewFb = 9135;
        public const uint SkillFactEnd = 9251;
        public const uint SkillFactResetReq = 9252;
        public const uint SkillFactResetFb = 9253;
        public const uint LunchBoxUse = 9255;
        public const uint LunchBoxFb = 9256;
        public const uint ResetSkillStats = 9501;
        public const uint ResetSkillStatsFb = 9502;
    }

    public sealed partial class Character
    {
        /// <summary>The skill effects holding on the character by slot, as SKILL_FACT_HOLD put them, with their end.</summary>
        [JsonIgnore] public Dictionary<int, (int Mid, int Sid, DateTime Until)> Facts = new Dictionary<int, (int, int, DateTime)>();
    }

    public sealed partial class Server
    {
        /// <summary>
        /// What one point of each stat adds to max HP, MP and SP, a new character's maximums too
        /// (Login.NewCharacter). Stats here go in the status window's order: pow, dex, spi, int, str, sta.
        /// </summary>
        private static readonly int[,] PerPoint = { { 0, 0, 0 }, { 0, 0, 6 }, { 0, 8, 0 }, { 0, 4, 0 }, { 10, 0, 0 }, { 8, 0, 2 } };

        /// <summary>The reset card's order (pow, str, spi, dex, int, sta, as StartStats) in the status window's order.</summary>
        private static readonly int[] ResetOrder = { 0, 4, 2, 1, 3, 5 };

        private static int[] StatsOf(Character c) => new[] { c.Pow, c.Dex, c.Spi, c.Int, c.Str, c.Sta };

        /// <summary>Adds what n points on one stat give to max HP, MP and SP.</summary>
        private static void AddMaxima(int stat, int n, ref int hp, ref int mp, ref int sp)
        {
            hp += PerPoint[stat, 0] * n;
            mp += PerPoint[stat, 1] * n;
            sp += PerPoint[stat, 2] * n;
        }

        /// <summary>The grade defence of the worn gear.</summary>
        private static int GearDefense(Character c) => c.Items.Where(i => i.Slot >= 0).Sum(i => i.GradeDefense);

        /// <summary>Adds n points (or takes them) to one stat, with the maximums it feeds.</summary>
        private static void AddStat(Character c, int stat, int n)
        {
            switch (stat)
            {
                case 0: c.Pow += n; break;
                case 1: c.Dex += n; break;
                case 2: c.Spi += n; break;
                case 3: c.Int += n; break;
                case 4: c.Str += n; break;
                case 5: c.Sta += n; break;
            }
            AddMaxima(stat, n, ref c.MaxHp, ref c.MaxMp, ref c.MaxSp);
            c.Hp = Math.Min(c.Hp, c.MaxHp);
            c.Mp = Math.Min(c.Mp, c.MaxMp);
            c.Sp = Math.Min(c.Sp, c.MaxSp);
        }

        /// <summary>
        /// The status window's derived rows with extra points on the stats: damage low and high (pow and
        /// the held weapon's damage and grade: slot 5, or 11 while the extreme class holds its second set),
        /// defence (level, sta and the worn grades), melee, range and magic power (pow, dex, spi), hit and
        /// avoid (level and dex), max HP, MP and SP.
        /// </summary>
        private static int[] Derived(Character c, int[] extra)
        {
            int[] st = StatsOf(c);
            int hp = c.MaxHp, mp = c.MaxMp, sp = c.MaxSp;
            for (int i = 0; i < 6; i++)
            {
                st[i] += extra[i];
                AddMaxima(i, extra[i], ref hp, ref mp, ref sp);
            }
            Item weapon = c.WornAt(c.ArmSub ? 11 : 5);
            ItemDef def = weapon != null ? DefOf(weapon.Mid, weapon.Sid) : null;
            int grade = weapon?.GradeDamage ?? 0;
            int defense = c.Level + st[5] + GearDefense(c);
            return new[]
            {
                st[0] + (def?.DamageMin ?? 0) + grade, st[0] + (def?.DamageMax ?? 0) + grade, defense,
                st[0], st[1], st[2], c.Level + st[1] * 2, c.Level + st[1], hp, mp, sp,
            };
        }

        /// <summary>
        /// PLAYER_COMBAT_STATS (108 bytes, as WorldNet.HandlePlayerCombatStats reads it): int damage low,
        /// high, defence, hit, avoid, melee, range, magic power, five resists (none here), body defence,
        /// gear defence; the six stat sums (pow, str, spi, dex, int, sta) and the six gear shares (none).
        /// </summary>
        private void SendCombatStats(Session s)
        {
            Character c = s.InWorld;
            int[] d = Derived(c, new int[6]);
            int gear = GearDefense(c);
            var w = new PacketWriter().I32(d[0]).I32(d[1]).I32(d[2]).I32(d[6]).I32(d[7]).I32(d[3]).I32(d[4]).I32(d[5])
                .I32(0).I32(0).I32(0).I32(0).I32(0).I32(d[2] - gear).I32(gear)
                .I32(c.Pow).I32(c.Str).I32(c.Spi).I32(c.Dex).I32(c.Int).I32(c.Sta);
            for (int i = 0; i < 6; i++) w.I32(0);
            s.Send(Msg.PlayerCombatStats, w);
        }

        /// <summary>PLAYER_STATS_UPDATE: ushort pow, dex, spi, int, str, sta, int free points (WorldNet.HandlePlayerStatsUpdate).</summary>
        private void SendStats(Session s)
        {
            Character c = s.InWorld;
            var w = new PacketWriter();
            foreach (int v in StatsOf(c)) w.U16((ushort)v);
            s.Send(Msg.PlayerStatsUpdate, w.I32(c.StatPoint));
        }

        /// <summary>The stats, the maximums they feed (PLAYER_EXP) and the combat values, after a change.</summary>
        private void SendStatsChanged(Session s)
        {
            SendStats(s);
            SendExp(s, false);
            SendCombatStats(s);
        }

        /// <summary>STAT_PREVIEW_REQ: six int pending points (status window order) -> STAT_PREVIEW_FB: eleven int changes of the derived rows.</summary>
        [Packet(Msg.StatPreviewReq)]
        private void OnStatPreview(Session s, PacketReader r)
        {
            int[] pending = new int[6];
            for (int i = 0; i < 6; i++) pending[i] = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            int[] now = Derived(c, new int[6]), then = Derived(c, pending);
            var w = new PacketWriter();
            for (int i = 0; i < now.Length; i++) w.I32(then[i] - now[i]);
            s.Send(Msg.StatPreviewFb, w);
        }

        /// <summary>STAT_UP_REQ: byte stat (status window order) -> one free point on it; the stats, maximums and combat values follow.</summary>
        [Packet(Msg.StatUpReq)]
        private void OnStatUp(Session s, PacketReader r)
        {
            int stat = r.U8();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            if (stat < 6 && c.StatPoint > 0)
            {
                c.StatPoint--;
                AddStat(c, stat, 1);
                Store.Save();
            }
            SendStatsChanged(s);
        }

        /// <summary>
        /// RESET_SKILL_STATS: long card guid, ushort amount, six ushort points to take back (pow, str, spi,
        /// dex, int, sta) -> RESET_SKILL_STATS_FB: int result (0 done, 1 no reset card). The card row's
        /// amount rules: 65535 gives back every point put in above the class's start, a RESET_B card the
        /// picked points up to its amount, a RESET_A card its amount spread evenly; then the stats follow.
        /// </summary>
        [Packet(Msg.ResetSkillStats)]
        private void OnResetSkillStats(Session s, PacketReader r)
        {
            long guid = r.I64();
            r.U16();
            int[] asked = new int[6];
            for (int i = 0; i < 6; i++) asked[i] = r.U16();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            ItemDef def = card != null ? DefOf(card.Mid, card.Sid) : null;
            if (def == null || (def.Type != "RESET_A" && def.Type != "RESET_B"))
            {
                s.Send(Msg.ResetSkillStatsFb, new PacketWriter().I32(1));
                return;
            }
            int[] st = StatsOf(c), have = new int[6], take = new int[6];
            for (int i = 0; i < 6; i++) have[i] = Math.Max(0, st[ResetOrder[i]] - StartStats[ClassGroup(c.ClassIndex), i]);
            int left = def.CureVolume == 65535 ? int.MaxValue : def.CureVolume;
            if (def.Type == "RESET_B" && def.CureVolume != 65535)
                for (int i = 0; i < 6; i++) { take[i] = Math.Min(Math.Min(asked[i], have[i]), left); left -= take[i]; }
            else
                for (bool moved = true; left > 0 && moved;)
                {
                    moved = false;
                    for (int i = 0; i < 6 && left > 0; i++)
                        if (take[i] < have[i]) { take[i]++; left--; moved = true; }
                }
            for (int i = 0; i < 6; i++)
            {
                AddStat(c, ResetOrder[i], -take[i]);
                c.StatPoint += take[i];
            }
            UseOne(c, card);
            Store.Save();
            Log(s, $"{c.Name} reset {take.Sum()} stat points");
            s.Send(Msg.ResetSkillStatsFb, new PacketWriter().I32(0));
            SendItems(s);
            SendStatsChanged(s);
        }

        // ------------------------------------------------------------------ own buffs

        /// <summary>The lunch box's buff (the table's max HP buff) and the slot it takes, after the buff box's.</summary>
        private static readonly (int Mid, int Sid) LunchBoxSkill = (13, 3);
        private const int LunchBoxLevel = 1;
        private const float LunchBoxSeconds = 1800f;
        private static int LunchBoxSlot => BuffBoxChoices.Length;

        /// <summary>
        /// SKILL_FACT_RESET_REQ: int slot -> SKILL_FACT_RESET_FB: int result (0 ended, 1 nothing there), int
        /// slot; an ended buff goes with SKILL_FACT_END: int holder, byte slot.
        /// </summary>
        [Packet(Msg.SkillFactResetReq)]
        private void OnSkillFactReset(Session s, PacketReader r)
        {
            int slot = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            bool held = c.Facts.TryGetValue(slot, out var fact) && fact.Until > DateTime.UtcNow;
            c.Facts.Remove(slot);
            s.Send(Msg.SkillFactResetFb, new PacketWriter().I32(held ? 0 : 1).I32(slot));
            if (held) s.Send(Msg.SkillFactEnd, new PacketWriter().I32(c.ChaNum).U8((byte)slot));
        }

        /// <summary>
        /// A buff holds on the session's character in a slot until its seconds are over: SKILL_FACT_HOLD, as
        /// RanBuffClient reads it (int holder, byte slot, int mid, int sid, int level, float seconds left, int flags, int caster).
        /// </summary>
        private static void HoldFact(Session s, byte slot, int mid, int sid, int level, float seconds, int caster)
        {
            s.InWorld.Facts[slot] = (mid, sid, DateTime.UtcNow.AddSeconds(seconds));
            s.Send(Msg.SkillFactHold, new PacketWriter().I32(s.InWorld.ChaNum).U8(slot).I32(mid).I32(sid)
                .I32(level).F32(seconds).I32(0).I32(caster));
        }

        /// <summary>
        /// LUNCHBOX_USE: int mid, int sid, long guid -> one lunch box is eaten and its buff holds on the
        /// eater (SKILL_FACT_HOLD, as the buff box's); LUNCHBOX_FB: int result (0 eaten, 1 no lunch box, 3 down).
        /// </summary>
        [Packet(Msg.LunchBoxUse)]
        private void OnLunchBoxUse(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = OwnedItem(c, mid, sid, guid);
            int result = !IsCard(box, "LUNCH_BOX") ? 1 : c.Down ? 3 : 0;
            if (result == 0)
            {
                UseOne(c, box);
                Store.Save();
                SendItems(s);
                HoldFact(s, (byte)LunchBoxSlot, LunchBoxSkill.Mid, LunchBoxSkill.Sid, LunchBoxLevel, LunchBoxSeconds, c.ChaNum);
            }
            s.Send(Msg.LunchBoxFb, new PacketWriter().I32(result));
        }
    }
}
