// Stand-in for the game server (not the real server): the club's logo, the club war owner's tax, the guide's club answers, the channel list and the move to an event's host channel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint ChannelTransferReq = 9195;
        public const uint ChannelTransferFb = 9196;
        public const uint ChannelListReq = 9197;
        public const uint ChannelListFb = 9198;
        public const uint ClubMarkChange = 9791;
        public const uint ClubMarkChangeFb = 9792;
        public const uint ClubMarkInfoReq = 9793;
        public const uint ClubMarkInfoFb = 9794;
        public const uint ClubMarkHdInfoReq = 9797;
        public const uint ClubMarkHdInfoFb = 9798;
        public const uint ClubWarCommissionReq = 9945;
        public const uint ClubWarCommissionFb = 9946;
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as RanClubClient, RanClubWarClient and
    /// RanChannelTransfer write and read them.
    /// </summary>
    public sealed partial class Server
    {
        // ------------------------------------------------------------------ the guide's club answers

        /// <summary>The guide's answers (Play.cs): make a club (talk action 7), rank up (8), the club war tax (10), the club storage (11).</summary>
        private const int ClubMakeTalkNid = 21, ClubTaxTalkNid = 22, ClubRankTalkNid = 23, ClubStorageTalkNid = 24;
        private const int TalkActionClubMake = 7, TalkActionClubRank = 8, TalkActionClubTax = 10, TalkActionClubStorage = 11;

        /// <summary>The guide's club answers, asked of by NPC_TALK_SELECT: NPC_TALK_ACTION (int gaeaId, int sub, int result 0).</summary>
        private bool ClubTalkSelect(Session s, int gaeaId, int nid)
        {
            int sub = nid == ClubMakeTalkNid ? TalkActionClubMake : nid == ClubTaxTalkNid ? TalkActionClubTax
                : nid == ClubRankTalkNid ? TalkActionClubRank : nid == ClubStorageTalkNid ? TalkActionClubStorage : -1;
            if (sub < 0) return false;
            s.Send(Msg.NpcTalkAction, new PacketWriter().I32(gaeaId).I32(sub).I32(0));
            return true;
        }

        // ------------------------------------------------------------------ club logo

        /// <summary>The 16x11 logo: 4 bytes (b, g, r, x) per pixel, top row first.</summary>
        public const int ClubMarkBytes = 16 * 11 * 4;
        /// <summary>Seconds a club waits between two logo changes.</summary>
        public const int ClubMarkCooldownSeconds = 60;
        private const byte MarkFbFail = 0, MarkFbOk = 1, MarkFbTooSoon = 2;
        /// <summary>The grade right (CLUB_GRADES flag) to change the logo.</summary>
        private const uint AuthMark = 1u << 3;

        private sealed class ClubMark
        {
            public int Ver;
            public byte[] Raw;
            public DateTime At;
        }

        private readonly Dictionary<int, ClubMark> clubMarks = new Dictionary<int, ClubMark>();

        /// <summary>The logo version CLUB_INFO carries (0: none yet).</summary>
        private int ClubMarkVer(int clubId) => clubMarks.TryGetValue(clubId, out ClubMark m) ? m.Ver : 0;

        /// <summary>
        /// CLUB_MARK_CHANGE: the 704 logo bytes -> CLUB_MARK_CHANGE_FB: byte 1 changed, 2 changed
        /// less than a minute ago, 0 not in a club, without the logo right or not a whole logo.
        /// When changed, every member in the world gets CLUB_INFO again with the new version.
        /// </summary>
        [Packet(Msg.ClubMarkChange)]
        private void OnClubMarkChange(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            byte[] raw = r.Remaining == ClubMarkBytes ? r.Bytes(ClubMarkBytes) : null;
            Club club = ClubOf(s);
            ClubMember me = club?.Find(s.InWorld.ChaNum);
            clubMarks.TryGetValue(club?.Id ?? 0, out ClubMark held);
            byte code = raw == null || club == null || (ClubGradeAuth(club, me) & AuthMark) == 0 ? MarkFbFail
                : held != null && (DateTime.UtcNow - held.At).TotalSeconds < ClubMarkCooldownSeconds ? MarkFbTooSoon
                : MarkFbOk;
            s.Send(Msg.ClubMarkChangeFb, new PacketWriter().U8(code));
            if (code != MarkFbOk) return;
            clubMarks[club.Id] = new ClubMark { Ver = (held?.Ver ?? 0) + 1, Raw = raw, At = DateTime.UtcNow };
            Log(s, $"{s.InWorld.Name} changed the logo of club {club.Name}");
            foreach (Session m in ClubSessions(club)) SendClub(m, club);
        }

        /// <summary>The rights of a member's grade, as CLUB_GRADES gives them (the master all).</summary>
        private static uint ClubGradeAuth(Club club, ClubMember m) =>
            m == null ? 0u : m.ChaNum == club.Master ? AllAuth : club.Grades[m.Grade].Flag;

        /// <summary>CLUB_MARK_INFO_REQ: int club -> CLUB_MARK_INFO_FB: byte has one, int club, int version, then the 704 bytes.</summary>
        [Packet(Msg.ClubMarkInfoReq)]
        private void OnClubMarkInfoReq(Session s, PacketReader r)
        {
            int clubId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            var w = new PacketWriter();
            if (clubMarks.TryGetValue(clubId, out ClubMark m)) w.U8(1).I32(clubId).I32(m.Ver).Bytes(m.Raw);
            else w.U8(0).I32(clubId).I32(0);
            s.Send(Msg.ClubMarkInfoFb, w);
        }

        /// <summary>CLUB_MARK_HD_INFO_REQ: int club -> CLUB_MARK_HD_INFO_FB: byte 0 (the stand-in keeps no picture logos), int club, int version 0.</summary>
        [Packet(Msg.ClubMarkHdInfoReq)]
        private void OnClubMarkHdInfoReq(Session s, PacketReader r)
        {
            int clubId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            s.Send(Msg.ClubMarkHdInfoFb, new PacketWriter().U8(0).I32(clubId).I32(0));
        }

        // ------------------------------------------------------------------ club war tax

        /// <summary>The tax ceiling (percent) of a room's owner.</summary>
        public const float ClubWarMaxCommission = 20f;
        private const int CommissionFail = 0, CommissionRange = 2, CommissionNotClub = 3;

        /// <summary>
        /// CLUBWAR_COMMISSION_REQ: float rate -> CLUBWAR_COMMISSION_FB: int result, float rate.
        /// 2: outside 0..20; 3: the player is not the master of a club that holds a club war room.
        /// Nothing certifies here, so no club holds a room (PvpAndRankings's CLUBWAR_STATE lists them unowned)
        /// and every rate in range is answered 3.
        /// </summary>
        [Packet(Msg.ClubWarCommissionReq)]
        private void OnClubWarCommissionReq(Session s, PacketReader r)
        {
            float rate = r.F32();
            if (s.InWorld == null || !r.Ok) return;
            int result = float.IsNaN(rate) || rate < 0f || rate > ClubWarMaxCommission ? CommissionRange : CommissionNotClub;
            Log(s, $"{s.InWorld.Name} asks for a club war tax of {rate}% -> {result}");
            s.Send(Msg.ClubWarCommissionFb, new PacketWriter().I32(result).F32(rate));
        }

        // ------------------------------------------------------------------ channel list and move

        private const byte ChannelFlagPk = 1, ChannelFlagFull = 2, ChannelFlagMaintenance = 4;

        /// <summary>
        /// CHANNEL_LIST_REQ (empty) -> CHANNEL_LIST_FB: int count, then per channel of the player's
        /// world int number, byte flags (1 PK, 2 full, 4 closed), int players on it, int capacity.
        /// </summary>
        [Packet(Msg.ChannelListReq)]
        private void OnChannelListReq(Session s, PacketReader r)
        {
            WorldInfo world = s.Channel != null ? Store.WorldOf(s.Channel) : null;
            if (s.InWorld == null || world == null) return;
            var w = new PacketWriter().I32(world.Channels.Count);
            foreach (ChannelInfo channel in world.Channels)
            {
                int players = PlayersOn(channel);
                byte flags = (byte)((channel.Pk ? ChannelFlagPk : 0) | (players >= channel.Capacity ? ChannelFlagFull : 0)
                    | (channel.Closed ? ChannelFlagMaintenance : 0));
                w.I32(channel.ChannelNo).U8(flags).I32(players).I32(channel.Capacity);
            }
            s.Send(Msg.ChannelListFb, w);
        }

        private const int TransferOk = 0, TransferFull = 1, TransferSame = 2, TransferNone = 3;

        /// <summary>The channel hosting the events of a world: its first (none without a world).</summary>
        private static ChannelInfo HostChannel(WorldInfo world) => world?.Channels.FirstOrDefault();

        /// <summary>Whether the player is on the channel hosting its world's events.</summary>
        private bool OnHostChannel(Session s) => s.Channel != null && HostChannel(Store.WorldOf(s.Channel)) == s.Channel;

        /// <summary>
        /// CHANNEL_TRANSFER_REQ: int channel (0: the host of the event named), str event id ->
        /// CHANNEL_TRANSFER_FB: int result (0 go, 1 full, 2 already there, 3 no such channel),
        /// int channel, byte PK, int world group, str event id, str host, int port. Every event is
        /// hosted on the first channel of the player's world; a move is made by logging in again
        /// on the channel named, at this server.
        /// </summary>
        [Packet(Msg.ChannelTransferReq)]
        private void OnChannelTransferReq(Session s, PacketReader r)
        {
            int wanted = r.I32();
            string eventId = r.Str();
            if (s.InWorld == null || s.Channel == null || !r.Ok) return;
            WorldInfo world = Store.WorldOf(s.Channel);
            ChannelInfo to = wanted == 0 ? HostChannel(world)
                : world?.Channels.FirstOrDefault(c => c.ChannelNo == wanted);
            int result = to == null || to.Closed ? TransferNone
                : to == s.Channel ? TransferSame
                : Sessions.Count(x => x.InWorld != null && x.Channel == to) >= to.Capacity ? TransferFull
                : TransferOk;
            s.Send(Msg.ChannelTransferFb, new PacketWriter().I32(result).I32(to?.ChannelNo ?? wanted).Bool(to?.Pk ?? false)
                .I32(world?.Group ?? 0).Str(eventId ?? string.Empty).Str("127.0.0.1").I32(Options.Port));
        }
    }
}
