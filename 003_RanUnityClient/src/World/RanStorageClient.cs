using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the character's storage (the locker): five channels of items and the stored
    /// money. Channel 0 is always usable, 1 to 3 open for a time with a storage charge card, and 4
    /// is the premium channel. The storage opens at a locker keeper NPC or, without one, through a
    /// storage connect card.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8):
    ///   STORAGE_OPEN_REQ    i32 npc gaea id
    ///   STORAGE_INFO        i64 money, then per channel (5) u8 usable, i64 expiry (unix s, 0 none)
    ///   STORAGE_ITEMS       u8 channel, i32 count, item records (the bag's record)
    ///   STORAGE_DEPOSIT     i32 channel, i64 bag guid, i32 count (0 = all)
    ///   STORAGE_WITHDRAW    i32 channel, i64 storage guid, i32 count (0 = all)
    ///   STORAGE_SAVE_MONEY / STORAGE_DRAW_MONEY  i64 amount
    ///   STORAGE_MONEY       i64 stored money
    ///   STORAGE_FB          i32 result (0 ok)
    ///   STORAGE_CARD_USE    i64 card guid, i32 channel (1..3);  STORAGE_CARD_FB i32 result, i32 channel
    ///   STORAGE_CONNECT_FB  i32 result: the storage opened from a card (then INFO and ITEMS follow)
    ///   STORAGE_CONNECT_CLOSE (empty): the card-opened storage closed
    /// </summary>
    public static class RanStorageClient
    {
        public const int Channels = 5;

        public const int FbOk = 0;
        public const int FbFail = 1;
        public const int FbNoRoom = 2;
        public const int FbNoMoney = 3;
        public const int FbLocked = 4;
        public const int FbNotOpen = 5;

        public static readonly bool[] Usable = new bool[Channels] { true, false, false, false, false };
        public static readonly long[] ExpiresAt = new long[Channels];
        public static readonly List<GameSession.OwnedItem>[] Items =
        {
            new List<GameSession.OwnedItem>(), new List<GameSession.OwnedItem>(), new List<GameSession.OwnedItem>(),
            new List<GameSession.OwnedItem>(), new List<GameSession.OwnedItem>(),
        };

        public static long Money { get; private set; }
        /// <summary>The server has told the channels' state since the last Reset.</summary>
        public static bool InfoReceived { get; private set; }
        /// <summary>The keeper the storage was opened at (0 when opened by card).</summary>
        public static int NpcGaeaId { get; private set; }
        public static bool ByCard { get; private set; }

        public static event Action Changed;
        /// <summary>The storage was opened by a storage connect card, with no NPC.</summary>
        public static event Action OpenedByCard;

        /// <summary>Forgets everything the server told; channel 0 stays usable.</summary>
        public static void Reset()
        {
            for (int i = 0; i < Channels; i++)
            {
                Items[i].Clear();
                Usable[i] = i == 0;
                ExpiresAt[i] = 0;
            }
            Money = 0;
            InfoReceived = false;
            Changed?.Invoke();
        }

        /// <summary>The storage window closed; a card-opened storage tells the server.</summary>
        public static void NoteClosed()
        {
            if (ByCard) RanWire.Send(NetMsgType.NET_MSG_STORAGE_CONNECT_CLOSE, Array.Empty<byte>());
            ByCard = false;
            NpcGaeaId = 0;
        }

        public static void Open(int npcGaeaId)
        {
            NpcGaeaId = npcGaeaId;
            ByCard = false;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_OPEN_REQ, new Writer().Int(npcGaeaId).ToArray());
        }

        public static void Deposit(int channel, long guid, int count)
        {
            if (channel < 0 || channel >= Channels || !Usable[channel] || guid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_DEPOSIT, new Writer().Int(channel).Long(guid).Int(count).ToArray());
        }

        public static void Withdraw(int channel, long guid, int count)
        {
            if (channel < 0 || channel >= Channels || guid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_WITHDRAW, new Writer().Int(channel).Long(guid).Int(count).ToArray());
        }

        public static void SaveMoney(long amount)
        {
            if (amount <= 0 || amount > GameSession.Money) return;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_SAVE_MONEY, new Writer().Long(amount).ToArray());
        }

        public static void DrawMoney(long amount)
        {
            if (amount <= 0 || amount > Money) return;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_DRAW_MONEY, new Writer().Long(amount).ToArray());
        }

        /// <summary>Uses a storage charge card on channel 1, 2 or 3.</summary>
        public static void UseCard(long cardGuid, int channel)
        {
            if (cardGuid == 0 || channel < 1 || channel > 3) return;
            RanWire.Send(NetMsgType.NET_MSG_STORAGE_CARD_USE, new Writer().Long(cardGuid).Int(channel).ToArray());
        }

        /// <summary>Time left on a timed channel: "3 days 4 h", "2 h 10 min", or the usable word.</summary>
        public static string FormatTimeLeft(int channel)
        {
            if (channel < 0 || channel >= Channels) return string.Empty;
            long expires = ExpiresAt[channel];
            if (expires <= 0) return RanGameWord.Get("STORAGE_USABLE", 0);
            long left = expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (left <= 0) return RanGameWord.Get("STORAGE_USABLE", 1);
            long days = left / 86400, hours = left % 86400 / 3600, minutes = left % 3600 / 60;
            if (days > 0) return Tr.F("เหลือ {0} วัน {1} ชม.", days, hours);
            if (hours > 0) return Tr.F("เหลือ {0} ชม. {1} นาที", hours, minutes);
            return Tr.F("เหลือ {0} นาที", Math.Max(1, minutes));
        }

        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_STORAGE_INFO:       HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_ITEMS:      HandleItems(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_MONEY:      HandleMoney(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_FB:         HandleFb(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_CARD_FB:    HandleCardFb(payload); return true;
                case NetMsgType.NET_MSG_STORAGE_CONNECT_FB: HandleConnectFb(payload); return true;
                default: return false;
            }
        }

        private static void HandleInfo(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadLong(p, ref at, out long money)) return;
            Money = money;
            for (int i = 0; i < Channels; i++)
            {
                if (at + 1 > p.Length) break;
                Usable[i] = p[at++] != 0 || i == 0;
                RanWire.ReadLong(p, ref at, out ExpiresAt[i]);
            }
            InfoReceived = true;
            Changed?.Invoke();
        }

        private static void HandleItems(byte[] p)
        {
            if (p == null || p.Length < 5) return;
            int channel = p[0];
            int at = 1;
            RanWire.ReadInt(p, ref at, out int count);
            if (channel < 0 || channel >= Channels) return;
            var list = Items[channel];
            list.Clear();
            for (int i = 0; i < count; i++)
            {
                if (!WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem item)) break;
                list.Add(item);
            }
            Changed?.Invoke();
        }

        private static void HandleMoney(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadLong(p, ref at, out long money)) return;
            Money = money;
            Changed?.Invoke();
        }

        private static void HandleFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            switch (result)
            {
                case FbOk: return;
                case FbNoRoom:  Notice(RanGameText.Get("INVEN_LOCKER_OPEN_FAIL")); break;
                case FbNoMoney: Notice(RanGameText.Get("BUY_REBUYITEM_NOT_ENOUGH_MONEY")); break;
                case FbLocked:  Notice(RanGameText.Get("STORAGE_SPAN_END")); break;
                case FbNotOpen: Notice(Tr.T("ยังไม่ได้เปิดตู้เก็บของ")); break;
                default:        Notice(Tr.T("ย้ายของในตู้เก็บของไม่สำเร็จ")); break;
            }
        }

        private static void HandleCardFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            RanWire.ReadInt(p, ref at, out int channel);
            if (result == FbOk)
                Notice(Tr.F("เปิดใช้ตู้เก็บของช่อง {0} แล้ว", channel));
            else
                Notice(Tr.T("ใช้บัตรตู้เก็บของไม่สำเร็จ"));
        }

        private static void HandleConnectFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            if (result != FbOk)
            {
                Notice(Tr.T("เปิดตู้เก็บของไม่สำเร็จ"));
                return;
            }
            ByCard = true;
            NpcGaeaId = 0;
            OpenedByCard?.Invoke();
        }

        private static void Notice(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>A little-endian payload builder shared by the clients that send plain fields.</summary>
        public sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(32);

            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }

            /// <summary>u16 byte length + UTF-8, cut to 2000 bytes.</summary>
            public Writer Str(string s)
            {
                byte[] v = Encoding.UTF8.GetBytes(s ?? string.Empty);
                if (v.Length > 2000) Array.Resize(ref v, 2000);
                bytes.AddRange(BitConverter.GetBytes((ushort)v.Length));
                bytes.AddRange(v);
                return this;
            }

            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
