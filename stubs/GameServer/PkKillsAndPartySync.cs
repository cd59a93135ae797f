// Stand-in for the game server (not the real server): what an ordinary PK kill does (bright, living points, the killer's streak, the kill history) and party members kept up to date with each other's HP, place, level and map.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint BrightUpdate = 9554;
        public const uint BrightBrd = 9555;
        public const uint LivingUpdate = 9556;
        public const uint PkComboBrd = 9558;
        public const uint PkComboEndBrd = 9559;
        public const uint PkKillHistory = 9560;
        public const uint PartyMbrUpdate = 9188;
        public const uint PartyMbrMoveMap = 9189;
    }

    public sealed partial class Character
    {
        /// <summary>Living points, earned by killing villains (bright below -20).</summary>
        public int Living;
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ PK: the killer's price

        // The event window's bright card: a first strike costs 1, a kill 9; bright stays within
        // -3000..0; a villain (below -20) costs nothing to strike or kill and gives living points;
        // another school on a PK channel costs nothing.
        private const int BrightFirstStrike = 1, BrightKill = 9, BrightMin = -3000, BrightVillain = -20, LivingPerVillain = 1;

        /// <summary>Kills in a row per character (chaNum), until it falls.</summary>
        private readonly Dictionary<int, int> pkStreaks = new Dictionary<int, int>();

        private static bool PkFree(Session s, Character c, Character tc) =>
            tc.Bright < BrightVillain || (s.Channel.Pk && c.School != tc.School);

        /// <summary>BRIGHT_UPDATE (int bright) and LIVING_UPDATE (int living) to the character, sent once its world listens.</summary>
        private void SendBright(Session s)
        {
            s.Send(Msg.BrightUpdate, new PacketWriter().I32(s.InWorld.Bright));
            s.Send(Msg.LivingUpdate, new PacketWriter().I32(s.InWorld.Living));
        }

        /// <summary>Bright lost: BRIGHT_UPDATE to the striker, BRIGHT_BRD (int chaNum, int bright) to the others on the map.</summary>
        private void LoseBright(Session s, Character c, Character tc, int points)
        {
            if (PkFree(s, c, tc) || c.Bright <= BrightMin) return;
            c.Bright = Math.Max(BrightMin, c.Bright - points);
            Store.Save();
            s.Send(Msg.BrightUpdate, new PacketWriter().I32(c.Bright));
            SendToMap(s, Msg.BrightBrd, new PacketWriter().I32(c.ChaNum).I32(c.Bright), false);
        }

        /// <summary>
        /// An ordinary PK kill (Pk.cs's PkHit, after the victim went down): the killer's bright, or
        /// living points for a villain killed (LIVING_UPDATE); the killer's streak grows (PK_COMBO_BRD
        /// to the map: int killer, int kills in a row, int victim, byte killer's school); and
        /// PK_KILL_HISTORY to both (int killer, int victim, byte levels and schools of the two,
        /// int length + killer's name, int length + victim's name).
        /// </summary>
        private void PkKill(Session s, Session t)
        {
            Character c = s.InWorld, tc = t.InWorld;
            if (tc.Bright < BrightVillain)
            {
                c.Living += LivingPerVillain;
                s.Send(Msg.LivingUpdate, new PacketWriter().I32(c.Living));
            }
            LoseBright(s, c, tc, BrightKill);
            pkStreaks.TryGetValue(c.ChaNum, out int kills);
            pkStreaks[c.ChaNum] = ++kills;
            SendToMap(s, Msg.PkComboBrd, new PacketWriter().I32(c.ChaNum).I32(kills).I32(tc.ChaNum).U8((byte)c.School), true);
            var history = new PacketWriter().I32(c.ChaNum).I32(tc.ChaNum)
                .U8((byte)Math.Min(255, c.Level)).U8((byte)Math.Min(255, tc.Level)).U8((byte)c.School).U8((byte)tc.School)
                .Str32(c.Name).Str32(tc.Name);
            s.Send(Msg.PkKillHistory, history);
            t.Send(Msg.PkKillHistory, history);
            Log(s, $"{c.Name} killed {tc.Name} (PK, {kills} in a row, bright {c.Bright})");
        }

        /// <summary>A fall ends the character's streak: PK_COMBO_END_BRD (int chaNum) to the map.</summary>
        private void EndPkStreak(Session s)
        {
            if (pkStreaks.Remove(s.InWorld.ChaNum))
                SendToMap(s, Msg.PkComboEndBrd, new PacketWriter().I32(s.InWorld.ChaNum), true);
        }

        // ------------------------------------------------------------------ party members

        /// <summary>
        /// PARTY_MBR_UPDATE (int party, int chaNum, float x, y, z, int hp, maxHp, level, mp, maxMp)
        /// to the other members of the character's party: its HP, place or level changed.
        /// </summary>
        private void SendPartyMemberUpdate(Session s)
        {
            Party p = PartyOf(s);
            if (p == null) return;
            Character c = s.InWorld;
            byte[] w = new PacketWriter().I32(p.Id).I32(c.ChaNum).F32(c.X).F32(c.Y).F32(c.Z)
                .I32(c.Hp).I32(c.MaxHp).I32(c.Level).I32(c.Mp).I32(c.MaxMp).ToArray();
            foreach (Session m in p.Members.Where(m => m != s)) m.Send(Msg.PartyMbrUpdate, w);
        }

        /// <summary>PARTY_MBR_MOVEMAP (int party, int chaNum, int map) to the other members, then the member's place there.</summary>
        private void SendPartyMemberMap(Session s)
        {
            Party p = PartyOf(s);
            if (p == null) return;
            byte[] w = new PacketWriter().I32(p.Id).I32(s.InWorld.ChaNum).I32(s.InWorld.MapId).ToArray();
            foreach (Session m in p.Members.Where(m => m != s)) m.Send(Msg.PartyMbrMoveMap, w);
            SendPartyMemberUpdate(s);
        }
    }
}
