// Stand-in for the game server (not the real server): the social area - chat relayed to its listeners, group chat rooms, the storage (locker), and trade between two players.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PlayerMoney = 9128;
        public const uint ChatLink = 9110;
        public const uint ChatLinkFb = 9111;
        public const uint ChatPrivateFail = 9145;
        public const uint GchatInvite = 9710;
        public const uint GchatInviteAsk = 9711;
        public const uint GchatInviteAns = 9712;
        public const uint GchatMessage = 9715;
        public const uint GchatMemberSync = 9716;
        public const uint GchatMemberUpdate = 9717;
        public const uint GchatError = 9718;

        public const uint StorageOpenReq = 9200;
        public const uint StorageInfo = 9201;
        public const uint StorageItems = 9202;
        public const uint StorageDeposit = 9203;
        public const uint StorageWithdraw = 9204;
        public const uint StorageSaveMoney = 9206;
        public const uint StorageDrawMoney = 9207;
        public const uint StorageMoney = 9208;
        public const uint StorageFb = 9209;

        public const uint TradeReq = 9220;
        public const uint TradeTar = 9221;
        public const uint TradeTarAns = 9222;
        public const uint TradeFb = 9223;
        public const uint TradeItemRegist = 9224;
        public const uint TradeItemRegistTar = 9225;
        public const uint TradeItemRemove = 9226;
        public const uint TradeItemRemoveTar = 9227;
        public const uint TradeMoney = 9228;
        public const uint TradeMoneyTar = 9229;
        public const uint TradeLock = 9230;
        public const uint TradeLockTar = 9231;
        public const uint TradeAgree = 9232;
        public const uint TradeAgreeTar = 9233;
        public const uint TradeCompleteTar = 9234;
        public const uint TradeCancel = 9235;
        public const uint TradeCancelTar = 9236;
    }

    /// <summary>One item kept in a character's storage channel.</summary>
    public sealed class StoredItem
    {
        public int Channel;
        public Item Item;
    }

    public sealed partial class Character
    {
        /// <summary>The storage's five channels of items (channel 0 always open).</summary>
        public List<StoredItem> Storage = new List<StoredItem>();
        public long StorageMoney;
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as the client's RanChatManager,
    /// RanGroupChatClient, RanStorageClient and RanTradeClient write and read them.
    /// </summary>
    public sealed partial class Server
    {
        // chat numbers of RanPlayerReportClient.NetTypeOf
        private const int ChatNormal = 2, ChatPrivate = 3, ChatParty = 4, ChatMaster = 5, ChatGuild = 6,
                          ChatAlliance = 7, ChatArea = 8, ChatRecruit = 9, ChatToAll = 10, ChatFaction = 13;
        public const int ChatMaxLength = 200;
        public const int StorageChannels = 5;
        public const int StorageChannelCells = 24;

        /// <summary>Sessions with a character in the world.</summary>
        private IEnumerable<Session> InWorldSessions => Sessions.Where(x => x.InWorld != null);

        private Session SessionOfName(string name) =>
            InWorldSessions.FirstOrDefault(x => string.Equals(x.InWorld.Name, name, StringComparison.OrdinalIgnoreCase));

        private Session SessionOfChaNum(int chaNum) =>
            InWorldSessions.FirstOrDefault(x => x.InWorld.ChaNum == chaNum);

        /// <summary>PLAYER_MONEY: long balance, long change, long amount received (0 for a loss).</summary>
        private void SendMoney(Session s, long change)
        {
            s.Send(Msg.PlayerMoney, new PacketWriter().I64(s.InWorld.Money).I64(change).I64(Math.Max(0, change)));
        }

        /// <summary>The bag row (not a worn item) with this guid, or null.</summary>
        private static Item BagItem(Character c, long guid) => c.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);

        // ------------------------------------------------------------------ chat

        /// <summary>
        /// CHAT_LINK: int type, str whisper target, str text -> CHAT_LINK_FB: int type, int speaker,
        /// str speaker name, str text, str target, byte 0 (no links), to the type's listeners: the
        /// map for normal and area lines, the channel for a shout, the school for faction lines,
        /// the party or club when the party and club areas know them, and for a whisper the named
        /// player plus the speaker. A whisper to a name not in the world gets CHAT_PRIVATE_FAIL.
        /// </summary>
        [Packet(Msg.ChatLink)]
        private void OnChat(Session s, PacketReader r)
        {
            int type = r.I32();
            string target = r.Str();
            string text = r.Str();
            if (s.InWorld == null || !r.Ok) return;
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return;
            if (text.Length > ChatMaxLength) text = text.Substring(0, ChatMaxLength);
            Character c = s.InWorld;

            PacketWriter Line(string to) => new PacketWriter().I32(type).I32(c.ChaNum).Str(c.Name).Str(text).Str(to ?? string.Empty).U8(0);

            if (type == ChatPrivate)
            {
                Session to = SessionOfName(target);
                if (to == null || to == s)
                {
                    s.Send(Msg.ChatPrivateFail, new PacketWriter().Str(target ?? string.Empty));
                    return;
                }
                byte[] payload = Line(to.InWorld.Name).ToArray();
                to.Send(Msg.ChatLinkFb, payload);
                s.Send(Msg.ChatLinkFb, payload);
                return;
            }

            IEnumerable<Session> listeners;
            switch (type)
            {
                case ChatToAll:
                case ChatRecruit:
                    listeners = InWorldSessions.Where(x => x.Channel == s.Channel);
                    if (type == ChatToAll) SpendLoudSpeaker(s);
                    break;
                case ChatFaction:
                    listeners = InWorldSessions.Where(x => x.Channel == s.Channel && x.InWorld.School == c.School);
                    break;
                case ChatParty:
                case ChatMaster:
                    listeners = PartySessions(s);
                    break;
                case ChatGuild:
                case ChatAlliance:
                    listeners = ClubChatListeners(s, type == ChatAlliance);
                    break;
                default:
                    type = type == ChatArea ? ChatArea : ChatNormal;
                    listeners = OnSameMap(s);
                    break;
            }
            byte[] line = Line(string.Empty).ToArray();
            bool self = false;
            foreach (Session x in listeners.ToList())
            {
                x.Send(Msg.ChatLinkFb, line);
                if (x == s) self = true;
            }
            if (!self) s.Send(Msg.ChatLinkFb, line);
        }

        // ------------------------------------------------------------------ group chat rooms

        /// <summary>The most members a group chat room takes.</summary>
        public const int ChatRoomMax = 8;
        private const int GchatOffline = 1, GchatInRoom = 2, GchatFull = 3, GchatRefused = 4, GchatNoRoom = 5;

        private sealed class ChatRoom
        {
            public int Id;
            public int Owner;
            /// <summary>Each member's session, and the character it joined as.</summary>
            public readonly List<(Session Session, int ChaNum, string Name)> Members = new List<(Session, int, string)>();
        }

        /// <summary>The rooms, each of two members or more; a room is made when the first one asked in says yes.</summary>
        private readonly Dictionary<int, ChatRoom> chatRooms = new Dictionary<int, ChatRoom>();
        /// <summary>The invitations out: the room asked into (one not made yet has its number kept here), by whom, whom.</summary>
        private readonly List<(int Room, Session From, Session To)> chatInvites = new List<(int, Session, Session)>();
        private int nextChatRoomId = 1;

        private ChatRoom ChatRoomOf(Session s) => chatRooms.Values.FirstOrDefault(x => x.Members.Any(m => m.Session == s));

        /// <summary>
        /// Members whose character left the world are taken out of their rooms: GCHAT_MEMBER_UPDATE (int chaNum,
        /// str name, byte 0) to the others, and a room left with one member is closed, that member
        /// told it has left too. Invitations from or to them are dropped.
        /// </summary>
        private void PruneChatRooms()
        {
            foreach (ChatRoom room in chatRooms.Values.ToList())
            {
                foreach (var gone in room.Members.Where(m => !IsLive(m.Session) || m.Session.InWorld.ChaNum != m.ChaNum).ToList())
                {
                    room.Members.Remove(gone);
                    foreach (var m in room.Members) m.Session.Send(Msg.GchatMemberUpdate, new PacketWriter().I32(gone.ChaNum).Str(gone.Name).U8(0));
                }
                if (room.Members.Count >= 2) continue;
                foreach (var m in room.Members) m.Session.Send(Msg.GchatMemberUpdate, new PacketWriter().I32(m.ChaNum).Str(m.Name).U8(0));
                chatRooms.Remove(room.Id);
            }
            chatInvites.RemoveAll(x => !IsLive(x.From) || !IsLive(x.To));
        }

        /// <summary>
        /// GCHAT_INVITE: int chaNum -> GCHAT_INVITE_ASK to that player: int room, int inviter, str
        /// inviter's name; the inviter's room, or the number of the one its first yes will make.
        /// GCHAT_ERROR (int code) to the inviter instead: 1 not in the world, 2 in a room already,
        /// 3 the room is full.
        /// </summary>
        [Packet(Msg.GchatInvite)]
        private void OnGchatInvite(Session s, PacketReader r)
        {
            int target = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneChatRooms();
            Session to = SessionOfChaNum(target);
            ChatRoom room = ChatRoomOf(s);
            int code = to == null || to == s ? GchatOffline
                : ChatRoomOf(to) != null ? GchatInRoom
                : room != null && room.Members.Count >= ChatRoomMax ? GchatFull
                : 0;
            if (code != 0)
            {
                s.Send(Msg.GchatError, new PacketWriter().I32(code));
                return;
            }
            int id = room?.Id ?? chatInvites.Where(x => x.From == s && !chatRooms.ContainsKey(x.Room)).Select(x => x.Room).FirstOrDefault();
            if (id == 0) id = nextChatRoomId++;
            chatInvites.RemoveAll(x => x.To == to && x.Room == id);
            chatInvites.Add((id, s, to));
            to.Send(Msg.GchatInviteAsk, new PacketWriter().I32(id).I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
        }

        /// <summary>
        /// GCHAT_INVITE_ANS: int room, byte yes. A no goes back to the inviter (GCHAT_ERROR 4). A yes
        /// joins the room (made now with the inviter when it is the first yes, the inviter getting
        /// GCHAT_MEMBER_SYNC of the room as it opens): GCHAT_MEMBER_UPDATE (int chaNum, str name,
        /// byte 1) to the members, and GCHAT_MEMBER_SYNC (int room, int owner, byte n, n x (int
        /// chaNum, str name)) to the one who joined. GCHAT_ERROR to the one answering when it cannot:
        /// 2 in another room now, 3 full, 5 no such invitation or the room is gone.
        /// </summary>
        [Packet(Msg.GchatInviteAns)]
        private void OnGchatInviteAns(Session s, PacketReader r)
        {
            int id = r.I32();
            bool yes = r.U8() != 0;
            if (s.InWorld == null || !r.Ok) return;
            PruneChatRooms();
            var invite = chatInvites.FirstOrDefault(x => x.Room == id && x.To == s);
            chatInvites.Remove(invite);
            chatRooms.TryGetValue(id, out ChatRoom room);
            int code = invite.To == null ? GchatNoRoom
                : !yes ? GchatRefused
                : room == null && ChatRoomOf(invite.From) != null ? GchatNoRoom
                : ChatRoomOf(s) != null ? GchatInRoom
                : room != null && room.Members.Count >= ChatRoomMax ? GchatFull
                : 0;
            if (code != 0)
            {
                (code == GchatRefused ? invite.From : s).Send(Msg.GchatError, new PacketWriter().I32(code));
                return;
            }
            if (room == null)
            {
                room = new ChatRoom { Id = id, Owner = invite.From.InWorld.ChaNum };
                room.Members.Add((invite.From, invite.From.InWorld.ChaNum, invite.From.InWorld.Name));
                chatRooms[id] = room;
                SendChatRoom(invite.From, room);
            }
            foreach (var m in room.Members) m.Session.Send(Msg.GchatMemberUpdate, new PacketWriter().I32(s.InWorld.ChaNum).Str(s.InWorld.Name).U8(1));
            room.Members.Add((s, s.InWorld.ChaNum, s.InWorld.Name));
            SendChatRoom(s, room);
            Log(s, $"{s.InWorld.Name} joins chat room {id} ({room.Members.Count})");
        }

        private static void SendChatRoom(Session s, ChatRoom room)
        {
            var w = new PacketWriter().I32(room.Id).I32(room.Owner).U8((byte)room.Members.Count);
            foreach (var m in room.Members) w.I32(m.ChaNum).Str(m.Name);
            s.Send(Msg.GchatMemberSync, w);
        }

        /// <summary>GCHAT_MESSAGE: str text -> GCHAT_MESSAGE: int chaNum, str name, str text to every member, the speaker included; GCHAT_ERROR 5 outside a room.</summary>
        [Packet(Msg.GchatMessage)]
        private void OnGchatMessage(Session s, PacketReader r)
        {
            string text = (r.Str() ?? string.Empty).Trim();
            if (s.InWorld == null || !r.Ok || text.Length == 0) return;
            PruneChatRooms();
            ChatRoom room = ChatRoomOf(s);
            if (room == null)
            {
                s.Send(Msg.GchatError, new PacketWriter().I32(GchatNoRoom));
                return;
            }
            if (text.Length > ChatMaxLength) text = text.Substring(0, ChatMaxLength);
            byte[] line = new PacketWriter().I32(s.InWorld.ChaNum).Str(s.InWorld.Name).Str(text).ToArray();
            foreach (var m in room.Members) m.Session.Send(Msg.GchatMessage, line);
        }

        // ------------------------------------------------------------------ storage

        /// <summary>STORAGE_OPEN_REQ: int npc -> STORAGE_INFO, then STORAGE_ITEMS for each channel.</summary>
        [Packet(Msg.StorageOpenReq)]
        private void OnStorageOpen(Session s, PacketReader r)
        {
            r.I32();
            if (s.InWorld == null) return;
            SendStorage(s, true);
        }

        /// <summary>
        /// STORAGE_INFO: long money, per channel byte usable + long expiry (channel 0 always, 1 to 3
        /// while a storage card's time runs, see Market.cs); STORAGE_ITEMS: byte channel, int count, item records.
        /// </summary>
        private void SendStorage(Session s, bool withInfo)
        {
            Character c = s.InWorld;
            if (withInfo)
            {
                var info = new PacketWriter().I64(c.StorageMoney);
                for (int ch = 0; ch < StorageChannels; ch++) info.Bool(StorageChannelOpen(c, ch)).I64(ch == 0 ? 0 : c.StorageExpiry[ch]);
                s.Send(Msg.StorageInfo, info);
            }
            for (int ch = 0; ch < StorageChannels; ch++)
            {
                List<StoredItem> items = c.Storage.Where(x => x.Channel == ch).ToList();
                var w = new PacketWriter().U8((byte)ch).I32(items.Count);
                foreach (StoredItem x in items) WriteItemRecord(w, x.Item);
                s.Send(Msg.StorageItems, w);
            }
        }

        private const int StorageOk = 0, StorageFail = 1, StorageNoRoom = 2, StorageNoMoney = 3, StorageLocked = 4;

        /// <summary>STORAGE_DEPOSIT: int channel, long bag guid, int count (0 all) -> STORAGE_FB, STORAGE_ITEMS, PLAYER_ITEMS.</summary>
        [Packet(Msg.StorageDeposit)]
        private void OnStorageDeposit(Session s, PacketReader r)
        {
            int channel = r.I32();
            long guid = r.I64();
            int count = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            int result = StorageOk;
            Item item = BagItem(c, guid);
            if (!StorageChannelOpen(c, channel)) result = channel > 0 && channel < StorageChannels ? StorageLocked : StorageFail;
            else if (item == null) result = StorageFail;
            else if (c.Storage.Count(x => x.Channel == channel) >= StorageChannelCells) result = StorageNoRoom;
            if (result == StorageOk)
            {
                if (count <= 0 || count >= item.Count)
                {
                    c.Items.Remove(item);
                    item.Cell = -1;
                    c.Storage.Add(new StoredItem { Channel = channel, Item = item });
                }
                else
                {
                    item.Count -= count;
                    c.Storage.Add(new StoredItem { Channel = channel, Item = new Item { Mid = item.Mid, Sid = item.Sid, Count = count, Guid = Store.NewGuid() } });
                }
                Store.Save();
            }
            s.Send(Msg.StorageFb, new PacketWriter().I32(result));
            if (result != StorageOk) return;
            SendStorage(s, false);
            SendItems(s);
        }

        /// <summary>STORAGE_WITHDRAW: int channel, long storage guid, int count (0 all) -> STORAGE_FB, STORAGE_ITEMS, PLAYER_ITEMS.</summary>
        [Packet(Msg.StorageWithdraw)]
        private void OnStorageWithdraw(Session s, PacketReader r)
        {
            int channel = r.I32();
            long guid = r.I64();
            int count = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            StoredItem stored = c.Storage.FirstOrDefault(x => x.Channel == channel && x.Item.Guid == guid);
            int cell = FreeCell(c);
            int result = stored == null ? StorageFail : cell < 0 ? StorageNoRoom : StorageOk;
            if (result == StorageOk)
            {
                Item item = stored.Item;
                if (count <= 0 || count >= item.Count)
                {
                    c.Storage.Remove(stored);
                    PutInBag(c, item);
                }
                else
                {
                    item.Count -= count;
                    c.Items.Add(new Item { Cell = cell, Mid = item.Mid, Sid = item.Sid, Count = count, Guid = Store.NewGuid() });
                }
                Store.Save();
            }
            s.Send(Msg.StorageFb, new PacketWriter().I32(result));
            if (result != StorageOk) return;
            SendStorage(s, false);
            SendItems(s);
        }

        /// <summary>STORAGE_SAVE_MONEY: long amount -> STORAGE_MONEY, PLAYER_MONEY (or STORAGE_FB no money).</summary>
        [Packet(Msg.StorageSaveMoney)]
        private void OnStorageSaveMoney(Session s, PacketReader r)
        {
            long amount = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            if (amount <= 0 || amount > c.Money)
            {
                s.Send(Msg.StorageFb, new PacketWriter().I32(StorageNoMoney));
                return;
            }
            c.Money -= amount;
            c.StorageMoney += amount;
            Store.Save();
            s.Send(Msg.StorageMoney, new PacketWriter().I64(c.StorageMoney));
            SendMoney(s, -amount);
        }

        /// <summary>STORAGE_DRAW_MONEY: long amount -> STORAGE_MONEY, PLAYER_MONEY (or STORAGE_FB no money).</summary>
        [Packet(Msg.StorageDrawMoney)]
        private void OnStorageDrawMoney(Session s, PacketReader r)
        {
            long amount = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            if (amount <= 0 || amount > c.StorageMoney)
            {
                s.Send(Msg.StorageFb, new PacketWriter().I32(StorageNoMoney));
                return;
            }
            c.StorageMoney -= amount;
            c.Money += amount;
            Store.Save();
            s.Send(Msg.StorageMoney, new PacketWriter().I64(c.StorageMoney));
            SendMoney(s, amount);
        }

        // ------------------------------------------------------------------ trade

        private const int TradeSlots = 12;
        private const int TradeAnsOk = 0, TradeAnsCancel = 1, TradeAnsTooFar = 2, TradeAnsBusy = 3, TradeAnsDead = 4;
        private const int TradeCancelNormal = 0, TradeCancelOther = 1, TradeCancelMyInven = 2, TradeCancelTarInven = 3;
        public const float TradeRange = 200f;

        private sealed class TradeSide
        {
            public Session Session;
            public readonly long[] Box = new long[TradeSlots];
            public long Money;
            public bool Lock, Agree;
        }

        private sealed class Trade
        {
            public TradeSide A, B;
            public TradeSide SideOf(Session s) => A.Session == s ? A : B.Session == s ? B : null;
            public TradeSide Other(TradeSide side) => side == A ? B : A;
        }

        /// <summary>Who asked whom (target session -> asking session).</summary>
        private readonly Dictionary<Session, Session> tradeInvites = new Dictionary<Session, Session>();
        private readonly Dictionary<Session, Trade> trades = new Dictionary<Session, Trade>();

        private static bool Near(Character a, Character b, float range)
        {
            if (a.MapId != b.MapId) return false;
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return dx * dx + dz * dz <= range * range;
        }

        /// <summary>A trade whose two players are both still in the world, or null (a dead one is dropped).</summary>
        private Trade TradeOf(Session s)
        {
            if (!trades.TryGetValue(s, out Trade t)) return null;
            if (t.A.Session.InWorld != null && t.B.Session.InWorld != null && Sessions.Contains(t.A.Session) && Sessions.Contains(t.B.Session))
                return t;
            EndTrade(t, TradeCancelOther);
            return null;
        }

        private void EndTrade(Trade t, int reason)
        {
            trades.Remove(t.A.Session);
            trades.Remove(t.B.Session);
            var w = new PacketWriter().I32(reason);
            t.A.Session.Send(Msg.TradeCancelTar, w);
            t.B.Session.Send(Msg.TradeCancelTar, w);
        }

        private static void ToBoth(Trade t, uint type, PacketWriter w)
        {
            byte[] payload = w.ToArray();
            t.A.Session.Send(type, payload);
            t.B.Session.Send(type, payload);
        }

        /// <summary>TRADE_REQ: int target -> TRADE_TAR: int master, str name to the target (or TRADE_FB refusal to the asker).</summary>
        [Packet(Msg.TradeReq)]
        private void OnTradeReq(Session s, PacketReader r)
        {
            int target = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Session to = SessionOfChaNum(target);
            string name = to?.InWorld?.Name ?? string.Empty;
            int refusal = -1;
            if (to == null || to == s || to.Channel != s.Channel) refusal = TradeAnsCancel;
            else if (!Near(s.InWorld, to.InWorld, TradeRange)) refusal = TradeAnsTooFar;
            else if (TradeOf(to) != null || TradeOf(s) != null) refusal = TradeAnsBusy;
            else if (to.InWorld.Down) refusal = TradeAnsDead;
            if (refusal >= 0)
            {
                s.Send(Msg.TradeFb, new PacketWriter().I32(target).I32(refusal).Str(name));
                return;
            }
            tradeInvites[to] = s;
            to.Send(Msg.TradeTar, new PacketWriter().I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
        }

        /// <summary>TRADE_TAR_ANS: int master, int answer -> TRADE_FB to both (each naming the other), or the refusal to the master.</summary>
        [Packet(Msg.TradeTarAns)]
        private void OnTradeAnswer(Session s, PacketReader r)
        {
            int master = r.I32();
            int answer = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            if (!tradeInvites.TryGetValue(s, out Session asker) || asker.InWorld == null || asker.InWorld.ChaNum != master) return;
            tradeInvites.Remove(s);
            if (answer != TradeAnsOk || TradeOf(asker) != null || TradeOf(s) != null)
            {
                asker.Send(Msg.TradeFb, new PacketWriter().I32(s.InWorld.ChaNum).I32(answer == TradeAnsOk ? TradeAnsBusy : TradeAnsCancel).Str(s.InWorld.Name));
                return;
            }
            var t = new Trade { A = new TradeSide { Session = asker }, B = new TradeSide { Session = s } };
            trades[asker] = t;
            trades[s] = t;
            asker.Send(Msg.TradeFb, new PacketWriter().I32(s.InWorld.ChaNum).I32(TradeAnsOk).Str(s.InWorld.Name));
            s.Send(Msg.TradeFb, new PacketWriter().I32(asker.InWorld.ChaNum).I32(TradeAnsOk).Str(asker.InWorld.Name));
        }

        /// <summary>TRADE_ITEM_REGIST: long guid -> TRADE_ITEM_REGIST_TAR: int chaNum, byte slot, item record, to both.</summary>
        [Packet(Msg.TradeItemRegist)]
        private void OnTradeRegist(Session s, PacketReader r)
        {
            long guid = r.I64();
            Trade t = s.InWorld != null && r.Ok ? TradeOf(s) : null;
            if (t == null) return;
            TradeSide side = t.SideOf(s);
            Item item = BagItem(s.InWorld, guid);
            if (side.Lock || item == null || side.Box.Contains(guid)) return;
            int slot = Array.IndexOf(side.Box, 0L);
            if (slot < 0) return;
            side.Box[slot] = guid;
            side.Agree = false;
            t.Other(side).Agree = false;
            ToBoth(t, Msg.TradeItemRegistTar, WriteItemRecord(new PacketWriter().I32(s.InWorld.ChaNum).U8((byte)slot), item));
        }

        /// <summary>TRADE_ITEM_REMOVE: long guid -> TRADE_ITEM_REMOVE_TAR: int chaNum, byte slot, to both (both unlock).</summary>
        [Packet(Msg.TradeItemRemove)]
        private void OnTradeRemove(Session s, PacketReader r)
        {
            long guid = r.I64();
            Trade t = s.InWorld != null && r.Ok ? TradeOf(s) : null;
            if (t == null) return;
            TradeSide side = t.SideOf(s);
            int slot = Array.IndexOf(side.Box, guid);
            if (side.Lock || slot < 0 || guid == 0) return;
            side.Box[slot] = 0;
            Unsettle(t);
            ToBoth(t, Msg.TradeItemRemoveTar, new PacketWriter().I32(s.InWorld.ChaNum).U8((byte)slot));
        }

        /// <summary>TRADE_MONEY: long money -> TRADE_MONEY_TAR: int chaNum, long money, to both (both unlock).</summary>
        [Packet(Msg.TradeMoney)]
        private void OnTradeMoney(Session s, PacketReader r)
        {
            long money = r.I64();
            Trade t = s.InWorld != null && r.Ok ? TradeOf(s) : null;
            if (t == null) return;
            TradeSide side = t.SideOf(s);
            if (side.Lock || money < 0) return;
            side.Money = Math.Min(money, s.InWorld.Money);
            Unsettle(t);
            ToBoth(t, Msg.TradeMoneyTar, new PacketWriter().I32(s.InWorld.ChaNum).I64(side.Money));
        }

        private static void Unsettle(Trade t)
        {
            t.A.Lock = t.B.Lock = false;
            t.A.Agree = t.B.Agree = false;
        }

        /// <summary>TRADE_LOCK (empty) -> TRADE_LOCK_TAR: int chaNum, to both.</summary>
        [Packet(Msg.TradeLock)]
        private void OnTradeLock(Session s, PacketReader r)
        {
            Trade t = s.InWorld != null ? TradeOf(s) : null;
            if (t == null) return;
            TradeSide side = t.SideOf(s);
            side.Lock = true;
            t.A.Agree = t.B.Agree = false;
            ToBoth(t, Msg.TradeLockTar, new PacketWriter().I32(s.InWorld.ChaNum));
        }

        /// <summary>
        /// TRADE_AGREE (empty) -> TRADE_AGREE_TAR: int chaNum, int 0, to both. When both sides have
        /// agreed the boxes and money change hands: TRADE_COMPLETE_TAR, PLAYER_ITEMS and
        /// PLAYER_MONEY to both; a bag too small ends it with TRADE_CANCEL_TAR instead.
        /// </summary>
        [Packet(Msg.TradeAgree)]
        private void OnTradeAgree(Session s, PacketReader r)
        {
            Trade t = s.InWorld != null ? TradeOf(s) : null;
            if (t == null) return;
            TradeSide side = t.SideOf(s);
            if (!t.A.Lock || !t.B.Lock || side.Agree) return;
            side.Agree = true;
            ToBoth(t, Msg.TradeAgreeTar, new PacketWriter().I32(s.InWorld.ChaNum).I32(0));
            if (!t.A.Agree || !t.B.Agree) return;
            CompleteTrade(t);
        }

        private void CompleteTrade(Trade t)
        {
            Character a = t.A.Session.InWorld, b = t.B.Session.InWorld;
            List<Item> fromA = t.A.Box.Where(g => g != 0).Select(g => BagItem(a, g)).ToList();
            List<Item> fromB = t.B.Box.Where(g => g != 0).Select(g => BagItem(b, g)).ToList();
            if (fromA.Contains(null) || fromB.Contains(null) || t.A.Money > a.Money || t.B.Money > b.Money)
            {
                EndTrade(t, TradeCancelNormal);
                return;
            }
            int freeA = FreeCells(a) + fromA.Count;
            int freeB = FreeCells(b) + fromB.Count;
            if (freeA < fromB.Count || freeB < fromA.Count)
            {
                trades.Remove(t.A.Session);
                trades.Remove(t.B.Session);
                t.A.Session.Send(Msg.TradeCancelTar, new PacketWriter().I32(freeA < fromB.Count ? TradeCancelMyInven : TradeCancelTarInven));
                t.B.Session.Send(Msg.TradeCancelTar, new PacketWriter().I32(freeB < fromA.Count ? TradeCancelMyInven : TradeCancelTarInven));
                return;
            }
            foreach (Item i in fromA) a.Items.Remove(i);
            foreach (Item i in fromB) b.Items.Remove(i);
            foreach (Item i in fromB) PutInBag(a, i);
            foreach (Item i in fromA) PutInBag(b, i);
            long deltaA = t.B.Money - t.A.Money;
            a.Money += deltaA;
            b.Money -= deltaA;
            Store.Save();
            trades.Remove(t.A.Session);
            trades.Remove(t.B.Session);
            ToBoth(t, Msg.TradeCompleteTar, new PacketWriter());
            SendItems(t.A.Session);
            SendItems(t.B.Session);
            SendMoney(t.A.Session, deltaA);
            SendMoney(t.B.Session, -deltaA);
        }

        /// <summary>TRADE_CANCEL (empty) -> TRADE_CANCEL_TAR: int 0 (normal), to both.</summary>
        [Packet(Msg.TradeCancel)]
        private void OnTradeCancel(Session s, PacketReader r)
        {
            Trade t = s.InWorld != null ? TradeOf(s) : null;
            if (t == null) return;
            EndTrade(t, TradeCancelNormal);
        }

        /// <summary>A closed connection ends its trade and forgets its invitations.</summary>
        partial void OnSocialSessionClosed(Session s)
        {
            OnMarketSessionClosed(s);
            PruneChatRooms();
            tradeInvites.Remove(s);
            foreach (Session k in tradeInvites.Where(kv => kv.Value == s).Select(kv => kv.Key).ToList()) tradeInvites.Remove(k);
            if (trades.TryGetValue(s, out Trade t))
            {
                trades.Remove(t.A.Session);
                trades.Remove(t.B.Session);
                TradeSide other = t.SideOf(s) == t.A ? t.B : t.A;
                other.Session.Send(Msg.TradeCancelTar, new PacketWriter().I32(TradeCancelOther));
            }
        }
    }
}
