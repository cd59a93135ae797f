// Stand-in for the game server (not the real server): blocking a name, the move to a friend, the country pick and the settings kept per character.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint FriendBlock = 9304;
        public const uint FriendBlockFb = 9309;
        public const uint FriendMoveReq = 9311;
        public const uint FriendMoveFb = 9312;
        public const uint CountryInfo = 9720;
        public const uint CountrySetReq = 9721;
        public const uint CountrySetFb = 9722;
        public const uint SettingsSave = 9742;
        public const uint SettingsLoad = 9743;
    }

    public sealed partial class Character
    {
        public int Continent, Country;
        /// <summary>The client's settings blob (UTF-8 JSON) by kind: 1 the bot, 2 the war potions.</summary>
        public Dictionary<int, string> Settings = new Dictionary<int, string>();
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as RanFriendClient, RanCountryClient and
    /// RanSettingsCloud write and read them.
    /// </summary>
    public sealed partial class Server
    {
        private const int BlockOn = 1, BlockFail = 0;
        private const int FriendMoveFail = 0, FriendMoveOk = 1, FriendMoveNoItem = 2, FriendMoveMyCondition = 4, FriendMoveFriendChannel = 7, FriendMoveFriendOff = 10;

        /// <summary>
        /// FRIEND_BLOCK: str name -> FRIEND_BLOCK_FB: int 1 blocked / 0 no such character, str name;
        /// the name is kept on the list as blocked (flag -1) and the list goes out again.
        /// </summary>
        [Packet(Msg.FriendBlock)]
        private void OnFriendBlock(Session s, PacketReader r)
        {
            string name = r.Str().Trim();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Character who = CharacterNamed(name);
            if (who == null || who == c)
            {
                s.Send(Msg.FriendBlockFb, new PacketWriter().I32(BlockFail).Str(name));
                return;
            }
            AddFriend(c, who, -1);
            Store.Save();
            s.Send(Msg.FriendBlockFb, new PacketWriter().I32(BlockOn).Str(who.Name));
            SendFriends(s);
        }

        /// <summary>
        /// FRIEND_MOVE_REQ: str name -> FRIEND_MOVE_FB: int code (1 done, 2 no friend card nor valid
        /// travel pass, 4 down, 7 the friend is on another channel, 10 the friend is not in the
        /// world, 0 not a listed friend), on 7 then int the friend's channel number (the client
        /// moves there and asks again); on 1 a friend card is used up (a travel pass is kept) and
        /// MAP_CHANGE puts the character where the friend stands.
        /// </summary>
        [Packet(Msg.FriendMoveReq)]
        private void OnFriendMove(Session s, PacketReader r)
        {
            string name = r.Str();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            FriendEntry f = c.Friends.FirstOrDefault(e => e.Flag == 1 && string.Equals(CharacterOf(e.ChaNum)?.Name ?? e.Name, name, StringComparison.Ordinal));
            Session at = f != null ? SessionOfChaNum(f.ChaNum) : null;
            Item card = FirstBagCard(c, "FRIEND_CARD");
            bool pass = c.Items.Any(i => i.Slot < 0 && LivePass(i));
            int code = f == null ? FriendMoveFail : at == null ? FriendMoveFriendOff : c.Down ? FriendMoveMyCondition
                : card == null && !pass ? FriendMoveNoItem : at.Channel != s.Channel ? FriendMoveFriendChannel : FriendMoveOk;
            var w = new PacketWriter().I32(code);
            if (code == FriendMoveFriendChannel) w.I32(at.Channel.ChannelNo);
            s.Send(Msg.FriendMoveFb, w);
            if (code != FriendMoveOk) return;
            if (card != null)
            {
                UseOne(c, card);
                SendItems(s);
            }
            Character to = at.InWorld;
            MoveToMap(s, to.MapId, to.GateId, to.X, to.Y, to.Z);
            Log(s, $"to friend {to.Name}: map {to.MapId}");
        }

        /// <summary>A travel pass whose time has not run out (false for null).</summary>
        private static bool LivePass(Item item) => IsCard(item, "TRAVEL_PASS") && SecondsLeft(item) > 0;

        /// <summary>COUNTRY_SET_REQ: int continent, int country -> COUNTRY_SET_FB: byte 1, int continent, int country; kept with the character.</summary>
        [Packet(Msg.CountrySetReq)]
        private void OnCountrySet(Session s, PacketReader r)
        {
            int continent = r.I32(), country = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            c.Continent = continent;
            c.Country = country;
            Store.Save();
            s.Send(Msg.CountrySetFb, new PacketWriter().U8(1).I32(continent).I32(country));
        }

        /// <summary>SETTINGS_SAVE: byte kind, int length, that many bytes of UTF-8 JSON -> kept per character (no answer).</summary>
        [Packet(Msg.SettingsSave)]
        private void OnSettingsSave(Session s, PacketReader r)
        {
            byte kind = r.U8();
            int length = r.I32();
            byte[] body = r.Bytes(length);
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            c.Settings[kind] = System.Text.Encoding.UTF8.GetString(body);
            Store.Save();
        }

        /// <summary>Called by BONUS_TIME_REQ (Play.cs), which the client sends once its world listens.</summary>
        partial void OnSocial3WorldAttached(Session s);

        /// <summary>
        /// On entering: COUNTRY_INFO (int continent, int country) and, for the bot (1) and the war
        /// potions (2), SETTINGS_LOAD: byte kind, byte 1 kept / 0 none, int length, the kept bytes.
        /// </summary>
        partial void OnSocial3WorldAttached(Session s)
        {
            Character c = s.InWorld;
            s.Send(Msg.CountryInfo, new PacketWriter().I32(c.Continent).I32(c.Country));
            for (byte kind = 1; kind <= 2; kind++)
            {
                byte[] body = c.Settings.TryGetValue(kind, out string json) ? System.Text.Encoding.UTF8.GetBytes(json) : Array.Empty<byte>();
                s.Send(Msg.SettingsLoad, new PacketWriter().U8(kind).U8(body.Length > 0 ? (byte)1 : (byte)0).I32(body.Length).Bytes(body));
            }
        }
    }
}
