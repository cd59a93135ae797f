/*
 * Keeps the client's view of the mail box and of the NPC potion shop. Each class has its own
 * Handle method that takes incoming messages and returns whether it consumed them. Each feedback
 * handler decodes a payload with the bounds-checked readers and updates the static inbox state. It
 * then shows a message and raises events so the UI can redraw. The Send methods build request
 * payloads with Writer and hand them to NetworkManager. The inbox, content cache and unread count
 * are shared by every handler. BoxOpened only becomes true when the open feedback arrives, not
 * when SendBoxOpen is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the mail box (NET_MSG_POST_* messages).
    /// </summary>
    public static class RanPostClient
    {
        // state
        public const byte StateUnread     = 0;
        public const byte StateRead       = 1;
        public const byte StateUserDelete = 2;
        public const byte StateAutoDelete = 3;
        public const byte StateReturn     = 4;

        // type
        public const byte TypeText      = 0;
        public const byte TypeMoney     = 1;
        public const byte TypeItem      = 2;
        public const byte TypeMoneyItem = 3;

        // class
        public const byte ClassUser   = 0;
        public const byte ClassSystem = 1;
        public const byte ClassGm     = 2;

        // result
        public const int Ok               = 0;
        /// <summary>
        /// Result codes are compared against the int result field of the send, read, take, return
        /// and delete feedback. Ok (0) is the only value treated as success; ResultText turns the
        /// others into a message.
        /// </summary>
        public const int RecverNotExist   = 1;
        public const int SenderNotExist   = 2;
        public const int NotEnoughMoney   = 3;
        public const int WrongAttach01    = 4;
        public const int NoTradeAttach01  = 5;
        public const int WrongCharge      = 6;
        public const int SameAccount      = 7;
        public const int LowLevel         = 8;
        public const int ExceedMoney      = 9;
        public const int CoolTimeRemain   = 10;
        public const int NotExist         = 11;
        public const int ReacceptItem     = 12;
        public const int ReacceptMoney    = 13;
        public const int NotEnoughInven   = 14;
        public const int SystemPostReturn = 15;
        public const int InvalidReturn    = 16;
        public const int EmptyReturn      = 17;
        public const int DbError          = 18;
        public const int NotAvailable     = 19;
        public const int EmptyTitleContent= 20;
        public const int MinusMoney       = 21;
        public const int EmptyAgentSide   = 22;
        public const int InvalidAccess    = 23;
        public const int Etc              = 24;

        /// <summary>
        /// One inbox entry. HandleList fills the fields in the order they appear on the wire,
        /// except ExpireUnix, which is filled afterwards from a separate trailing block.
        /// </summary>
        public sealed class PostRow
        {
            public long   PostId;
            /// <summary>
            /// Holds one of the State constants. HandleReadFb moves it from StateUnread to
            /// StateRead, and RemoveRow checks it to decide whether the unread count drops.
            /// </summary>
            public byte   State;
            public byte   Type;
            public byte   PostClass;
            public int    SenderChaNum;
            public string SenderName = string.Empty;
            public long   SendUnix;
            public long   ReturnUnix;
            public int    Design;
            public long   Charge;
            public long   AttachMoney;
            public bool   MoneyTaken;
            public bool   ItemTaken;
            public bool   HasItem;
            public string Title   = string.Empty;
            public GameSession.OwnedItem Item;
            public long   ExpireUnix; // sent AFTER the rows, in the same order
        }

        /// <summary>
        /// Cleared and rebuilt on every list message. Read and take feedback change rows in place,
        /// and return or delete feedback removes them.
        /// </summary>
        public static readonly List<PostRow> Inbox = new List<PostRow>();
        /// <summary>
        /// Mail bodies keyed by post id, filled only by successful read feedback. Return and delete
        /// feedback leave entries here; only RemoveLocal drops one.
        /// </summary>
        static readonly Dictionary<long, string> contents = new Dictionary<long, string>();

        /// <summary>
        /// Set true only by open feedback with enable 1, and set false by SendBoxClose before its
        /// request goes out.
        /// </summary>
        public static bool BoxOpened { get; private set; }
        public static int  AllPost { get; private set; }
        /// <summary>
        /// Overwritten by open and notify messages. Read feedback and RemoveRow lower it by one,
        /// clamped so it never goes below 0.
        /// </summary>
        public static int  UnreadCount { get; private set; }

        /// <summary>
        /// Returns null until a successful read feedback has cached the body for this id. A body
        /// sent with no text is cached as an empty string.
        /// </summary>
        public static string ContentOf(long postId)
        {
            string c;
            return contents.TryGetValue(postId, out c) ? c : null;
        }

        public static event Action Opened;
        public static event Action InboxChanged;
        public static event Action<int, int, long> SendFb;   // reqId, result, currPostId
        public static event Action<long, int> ReadFb;
        public static event Action<long, int> TakeFb;
        public static event Action<long, int> ReturnFb;
        public static event Action<long, int> DeleteFb;
        public static event Action<int, int, int> NameChecked; // reqId, chaNum (0: no such character), userNum

        /// <summary>Fired whenever the unread count can have changed.</summary>
        public static event Action NotifyChanged;

        /// <summary>
        /// Returns true for the nine post feedback types, even when the payload is too short to
        /// parse, and false for anything else so the caller can offer the message elsewhere.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_POST_BOX_OPEN_FB:   HandleBoxOpenFb(payload);    return true;
                case NetMsgType.NET_MSG_POST_LIST:          HandleList(payload);         return true;
                case NetMsgType.NET_MSG_POST_REQ_CHANUM_FB: HandleReqChaNumFb(payload);  return true;
                case NetMsgType.NET_MSG_POST_SEND_FB:       HandleSendFb(payload);       return true;
                case NetMsgType.NET_MSG_POST_READ_FB:       HandleReadFb(payload);       return true;
                case NetMsgType.NET_MSG_POST_TAKE_FB:       HandleTakeFb(payload);       return true;
                case NetMsgType.NET_MSG_POST_RETURN_FB:     HandleReturnFb(payload);     return true;
                case NetMsgType.NET_MSG_POST_DELETE_FB:     HandleDeleteFb(payload);     return true;
                case NetMsgType.NET_MSG_POST_NOTIFY:        HandleNotify(payload);       return true;
            }
            return false;
        }

        /// <summary>
        /// Expects three ints: enable, total and unread. If any is missing it returns without
        /// changing state or raising events.
        /// </summary>
        static void HandleBoxOpenFb(byte[] p)
        {
            var r = 0;
            int enable, allPost, unread;
            if (!ReadInt(p, ref r, out enable)) return;
            if (!ReadInt(p, ref r, out allPost)) return;
            if (!ReadInt(p, ref r, out unread)) return;

            // Enable 1 opens the box and raises NotifyChanged before Opened. Enable 2 and every
            // other value leave BoxOpened unchanged and only show a refusal text.
            switch (enable)
            {
                case 1:
                    BoxOpened = true;
                    AllPost = allPost;
                    UnreadCount = unread;
                    if (NotifyChanged != null) NotifyChanged();
                    if (Opened != null) Opened();
                    break;

                case 2:
                    Refuse(Tr.T("\u0e2d\u0e22\u0e39\u0e48\u0e44\u0e01\u0e25\u0e15\u0e39\u0e49\u0e08\u0e14\u0e2b\u0e21\u0e32\u0e22"));
                    break;

                default:
                    Refuse(RanGameText.Get("POSTBOX_ERROR_MSG_OPEN_PROCESSING"));
                    break;
            }
        }

        /// <summary>
        /// A list message is a byte count, then that many rows, then optionally a marker byte
        /// followed by one long per row.
        /// </summary>
        static void HandleList(byte[] p)
        {
            var r = 0;
            byte count;
            // Because the count is a single byte, a message can carry at most 255 rows.
            if (!ReadByte(p, ref r, out count)) return;

            // The inbox is cleared before parsing, so a truncated message leaves only the rows
            // that parsed fully before the break.
            Inbox.Clear();
            for (var i = 0; i < count; i++)
            {
                var row = new PostRow();
                byte moneyB, itemB, hasItem;
                if (!ReadLong(p, ref r, out row.PostId)) break;
                if (!ReadByte(p, ref r, out row.State)) break;
                if (!ReadByte(p, ref r, out row.Type)) break;
                if (!ReadByte(p, ref r, out row.PostClass)) break;
                if (!ReadInt(p, ref r, out row.SenderChaNum)) break;
                if (!ReadStr(p, ref r, out row.SenderName)) break;
                if (!ReadLong(p, ref r, out row.SendUnix)) break;
                if (!ReadLong(p, ref r, out row.ReturnUnix)) break;
                if (!ReadInt(p, ref r, out row.Design)) break;
                if (!ReadLong(p, ref r, out row.Charge)) break;
                if (!ReadLong(p, ref r, out row.AttachMoney)) break;
                if (!ReadByte(p, ref r, out moneyB)) break;
                if (!ReadByte(p, ref r, out itemB)) break;
                row.MoneyTaken = moneyB != 0;
                row.ItemTaken = itemB != 0;
                if (!ReadStr(p, ref r, out row.Title)) break;
                if (!ReadByte(p, ref r, out hasItem)) break;
                row.HasItem = hasItem != 0;
                // The item record is only present when the hasItem byte is nonzero. A failed item
                // read drops this row and all later rows.
                if (row.HasItem && !WorldNet.TryReadItemRecord(p, ref r, -1, out row.Item)) break;

                Inbox.Add(row);
            }

            // the expiry times follow the rows, in the same order
            byte more;
            // The expiry block is read only if every announced row parsed and the next byte equals
            // 0xE1. Otherwise ExpireUnix stays 0. If the block is short, later rows keep 0.
            if (Inbox.Count == count && ReadByte(p, ref r, out more) && more == 0xE1)
            {
                for (var i = 0; i < Inbox.Count; i++)
                {
                    long t;
                    if (!ReadLong(p, ref r, out t)) break;
                    Inbox[i].ExpireUnix = t;
                }
            }
            // Raised even when parsing stopped early, so listeners always redraw from whatever
            // Inbox holds.
            if (InboxChanged != null) InboxChanged();
        }

        /// <summary>
        /// Payload is reqId, chaNum and userNum; reqId is passed back unchanged so the caller can
        /// match the answer to its request.
        /// </summary>
        static void HandleReqChaNumFb(byte[] p)
        {
            var r = 0;
            int reqId, chaNum, userNum;
            if (!ReadInt(p, ref r, out reqId)) return;
            if (!ReadInt(p, ref r, out chaNum)) return;
            if (!ReadInt(p, ref r, out userNum)) return;

            // The name-check callback fires whether or not the name was found.
            if (chaNum == 0)
                Refuse(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_RECVERNAME"));

            if (NameChecked != null) NameChecked(reqId, chaNum, userNum);
        }

        /// <summary>
        /// Payload is reqId, result and a long. The long is passed to ResultText as its amount, so
        /// for ExceedMoney a positive value is shown as the money cap.
        /// </summary>
        static void HandleSendFb(byte[] p)
        {
            var r = 0;
            int reqId, result;
            long currPostId;
            if (!ReadInt(p, ref r, out reqId)) return;
            if (!ReadInt(p, ref r, out result)) return;
            if (!ReadLong(p, ref r, out currPostId)) return;

            // Subscribers to SendFb get the result after the message is shown, whether it
            // succeeded or failed.
            if (result == Ok) Print(RanGameText.Get("POSTBOX_MSG_SEND"));
            else Refuse(ResultText(result, currPostId));

            if (SendFb != null) SendFb(reqId, result, currPostId);
        }

        /// <summary>
        /// Payload is postId, result and the body string. If the string is missing, ReadStr leaves
        /// content as an empty string.
        /// </summary>
        static void HandleReadFb(byte[] p)
        {
            var r = 0;
            long postId;
            int result;
            if (!ReadLong(p, ref r, out postId)) return;
            if (!ReadInt(p, ref r, out result)) return;

            string content;
            ReadStr(p, ref r, out content);

            if (result == Ok)
            {
                // The body is cached even when the post id is not in Inbox.
                contents[postId] = content;
                var row = Find(postId);
                // Only the first successful read of an unread row lowers the count. For example,
                // unread 3 becomes 2, and a second read of the same row leaves it at 2.
                if (row != null && row.State == StateUnread)
                {
                    row.State = StateRead;
                    UnreadCount = Math.Max(0, UnreadCount - 1);
                    if (NotifyChanged != null) NotifyChanged();
                }
                if (InboxChanged != null) InboxChanged();
            }
            else Refuse(ResultText(result));

            if (ReadFb != null) ReadFb(postId, result);
        }

        /// <summary>
        /// Payload is postId, result and two flag bytes. On success the flags replace the row's
        /// taken flags, rather than being added to them.
        /// </summary>
        static void HandleTakeFb(byte[] p)
        {
            var r = 0;
            long postId;
            int result;
            byte takeMoney, takeItem;
            if (!ReadLong(p, ref r, out postId)) return;
            if (!ReadInt(p, ref r, out result)) return;
            if (!ReadByte(p, ref r, out takeMoney)) return;
            if (!ReadByte(p, ref r, out takeItem)) return;

            if (result == Ok)
            {
                var row = Find(postId);
                if (row != null)
                {
                    row.MoneyTaken = takeMoney != 0;
                    row.ItemTaken = takeItem != 0;
                }
                // "received %s": the item's name, or the amount when there was no item
                var msg = RanGameText.Get("POSTBOX_MSG_TAKE_ITEM");
                if (msg.Contains("%s"))
                {
                    // The item name comes from RanItemTable. If there is no row, no item, or no
                    // name, the attached money is used, for example 5000 is formatted as 5,000. If
                    // there is no money either, fixed text is used.
                    var what = row != null && row.HasItem ? RanItemTable.Get(row.Item.MainId, row.Item.SubId)?.Name : null;
                    if (string.IsNullOrEmpty(what))
                        what = row != null && row.AttachMoney > 0 ? Tr.F("{0:N0} เงิน", row.AttachMoney) : Tr.T("ของที่แนบมา");
                    msg = msg.Replace("%s", what);
                }
                Print(msg);
                if (InboxChanged != null) InboxChanged();
            }
            else Refuse(ResultText(result));

            if (TakeFb != null) TakeFb(postId, result);
        }

        /// <summary>
        /// On success the row is removed locally, with the unread count adjusted by RemoveRow; its
        /// cached body stays in contents.
        /// </summary>
        static void HandleReturnFb(byte[] p)
        {
            var r = 0;
            long postId;
            int result;
            if (!ReadLong(p, ref r, out postId)) return;
            if (!ReadInt(p, ref r, out result)) return;

            if (result == Ok)
            {
                RemoveRow(postId);
                if (InboxChanged != null) InboxChanged();
            }
            else Refuse(ResultText(result));

            if (ReturnFb != null) ReturnFb(postId, result);
        }

        /// <summary>
        /// Same flow as return feedback: on success RemoveRow adjusts the unread count, and the
        /// cached body is kept.
        /// </summary>
        static void HandleDeleteFb(byte[] p)
        {
            var r = 0;
            long postId;
            int result;
            if (!ReadLong(p, ref r, out postId)) return;
            if (!ReadInt(p, ref r, out result)) return;

            if (result == Ok)
            {
                RemoveRow(postId);
                if (InboxChanged != null) InboxChanged();
            }
            else Refuse(ResultText(result));

            if (DeleteFb != null) DeleteFb(postId, result);
        }

        /// <summary>
        /// Replaces the unread count with the server's value. The new-mail notice is printed only
        /// when the count rises: 2 to 3 prints it, but 3 to 1 does not.
        /// </summary>
        static void HandleNotify(byte[] p)
        {
            var r = 0;
            int unread;
            if (!ReadInt(p, ref r, out unread)) return;

            if (unread > UnreadCount) Print(RanGameText.Get("POSTBOX_MSG_RECEIVE_NEW"));
            UnreadCount = unread;
            if (NotifyChanged != null) NotifyChanged();
        }

        // --- senders ------------------------------------------------------
        public static void SendBoxOpen(int gaeaId, long cardGuid)
        {
            // Only sends the request; the box counts as open once HandleBoxOpenFb receives enable
            // 1.
            Send(NetMsgType.NET_MSG_POST_BOX_OPEN, new Writer().Int(gaeaId).Long(cardGuid).ToArray());
        }

        public static void SendBoxClose()
        {
            // Cleared locally right away, without waiting for any reply.
            BoxOpened = false;
            Send(NetMsgType.NET_MSG_POST_BOX_CLOSE, Array.Empty<byte>());
        }

        public static void SendListReq()
        {
            Send(NetMsgType.NET_MSG_POST_LIST_REQ, new byte[1]); // present = 0
        }

        public static void SendReqChaNum(int reqId, string name)
        {
            // The name is looked up by the server, and the answer comes back through
            // HandleReqChaNumFb with the same reqId.
            Send(NetMsgType.NET_MSG_POST_REQ_CHANUM, new Writer()
                .Int(reqId).Str(name).ToArray());
        }

        /// <summary>
        /// Field order must match what the server expects. The zero long after attachMoney and the
        /// trailing zero int are always written in those fixed positions.
        /// </summary>
        public static void SendPostSend(int reqId, int recverChaNum, string recverName,
            string title, string content, long attachMoney, long attachGuid, int attachCount)
        {
            Send(NetMsgType.NET_MSG_POST_SEND, new Writer()
                .Int(reqId)
                .Int(recverChaNum).Str(recverName)
                .Str(title).Str(content)
                .Long(attachMoney).Long(0).Long(attachGuid).Int(attachCount)
                .Int(0)
                .ToArray());
        }

        public static void SendRead(long postId)
        {
            Send(NetMsgType.NET_MSG_POST_READ, new Writer().Long(postId).ToArray());
        }

        public static void SendTake(long postId, bool takeMoney, bool takeItem)
        {
            // Each flag is written as one byte, 1 or 0, and the reply comes back through
            // HandleTakeFb.
            Send(NetMsgType.NET_MSG_POST_TAKE, new Writer()
                .Long(postId).Byte(takeMoney ? (byte)1 : (byte)0).Byte(takeItem ? (byte)1 : (byte)0)
                .ToArray());
        }

        public static void SendReturn(long postId)
        {
            Send(NetMsgType.NET_MSG_POST_RETURN, new Writer().Long(postId).ToArray());
        }

        public static void SendDelete(long postId)
        {
            Send(NetMsgType.NET_MSG_POST_DELETE, new Writer().Long(postId).ToArray());
        }

        /// <summary>
        /// Every post request goes through here. If NetworkManager.Instance is null, the request is
        /// dropped and nothing reports the drop.
        /// </summary>
        static void Send(NetMsgType type, byte[] body)
        {
            var nm = NetworkManager.Instance;
            if (nm == null) return;
            nm.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // --- result ENUM --------------------------------------------------
        public static string ResultText(int result, long amount = 0)
        {
            // Ok maps to an empty string. Codes with no case of their own, such as SenderNotExist,
            // WrongCharge, InvalidReturn, DbError and Etc, fall through to the generic send-failed
            // text.
            switch (result)
            {
                case Ok:                return string.Empty;
                case SystemPostReturn:  return Tr.T("จดหมายระบบส่งคืนไม่ได้");
                case EmptyReturn:       return Tr.T("รับของไปแล้ว ส่งคืนไม่ได้");
                case ReacceptItem:
                case ReacceptMoney:     return Tr.T("รับไปแล้ว");
                case NotExist:          return Tr.T("ไม่พบจดหมาย");
                case RecverNotExist:    return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_FOUND_RECEIVER");
                case NotEnoughMoney:    return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_MONEY_LACK");
                case WrongAttach01:
                case NoTradeAttach01:   return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_TRADING");
                case SameAccount:       return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_SAME_ACCOUNT");
                case LowLevel:          return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_LEVEL");
                case ExceedMoney:
                    return amount > 0
                        ? Tr.F("แนบเงินได้สูงสุด {0:N0}", amount)
                        : RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_LIMIT");
                case CoolTimeRemain:    return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_COOLTIME");
                case NotEnoughInven:    return RanGameText.Get("POSTBOX_ERROR_MSG_TAKE_NOTENOUGH_INVEN");
                case EmptyTitleContent: return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_TITLE");
                case NotAvailable:      return RanGameText.Get("POSTBOX_ERROR_MSG_OPEN_PROCESSING");
                case InvalidAccess:     return Tr.T("ยังมีของ/เงินค้างอยู่ในจดหมาย - รับก่อนแล้วค่อยลบ");
                default:                return RanGameText.Get("POSTBOX_ERROR_MSG_SEND_FAILED");
            }
        }

        /// <summary>
        /// Linear scan that returns the first row with a matching id, or null.
        /// </summary>
        public static PostRow Find(long postId)
        {
            foreach (var row in Inbox) if (row.PostId == postId) return row;
            return null;
        }

        /// <summary>
        /// Shared by return and delete feedback and by RemoveLocal. It raises NotifyChanged only
        /// when the removed row was unread, and it does not raise InboxChanged itself.
        /// </summary>
        static void RemoveRow(long postId)
        {
            var row = Find(postId);
            if (row == null) return;
            if (row.State == StateUnread)
            {
                UnreadCount = Math.Max(0, UnreadCount - 1);
                if (NotifyChanged != null) NotifyChanged();
            }
            Inbox.Remove(row);
        }
        /// <summary>
        /// Removes a row and its cached content from the local inbox only.
        /// No-op when the row is not in the inbox.
        /// </summary>
        public static void RemoveLocal(long postId)
        {
            // The early return means InboxChanged is not raised for an id that was never in the
            // inbox.
            if (Find(postId) == null) return;
            RemoveRow(postId);
            contents.Remove(postId);
            if (InboxChanged != null) InboxChanged();
        }

        static void Print(string text) { RanTradeClient.Print(text); }
        static void Refuse(string text) { RanTradeClient.Refuse(text); }

        // --- packet helpers -----------------------------------------------
        internal sealed class Writer
        {
            /// <summary>
            /// Builds a payload by appending values in call order. Ints and longs use
            /// BitConverter's byte order, which is the same order the Read helpers decode.
            /// </summary>
            readonly List<byte> bytes = new List<byte>(64);
            public Writer Int(int v)   { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                var utf8 = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Strings longer than 65535 UTF-8 bytes are cut at the byte level so the length
                // fits the ushort prefix.
                if (utf8.Length > 65535) Array.Resize(ref utf8, 65535);
                bytes.AddRange(BitConverter.GetBytes((ushort)utf8.Length));
                bytes.AddRange(utf8);
                return this;
            }
            public byte[] ToArray() { return bytes.ToArray(); }
        }

        /// <summary>
        /// Every reader leaves v at its default and does not move the cursor when too few bytes
        /// remain, so callers can stop on the first false.
        /// </summary>
        static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }
        static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8;
            return true;
        }
        static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at]; at += 1;
            return true;
        }
        /// <summary>
        /// Reads a ushort length followed by that many UTF-8 bytes. If the length prefix says more
        /// bytes than remain, it returns false after moving past the prefix only.
        /// </summary>
        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            var len = BitConverter.ToUInt16(p, at); at += 2;
            if (at + len > p.Length) return false;
            if (len > 0) { v = Encoding.UTF8.GetString(p, at, len); at += len; }
            return true;
        }
    }
    /// <summary>
    /// Client side of the NPC potion shop.
    /// </summary>
    public static class RanPotionShopClient
    {
        public const int VirtualGaeaId = -7700;

        const uint MsgReq = 0x2630; // 9744
        const uint MsgFb  = 0x2631; // 9745

        /// <summary>
        /// Shown in the notice for feedback code 1; it is not sent to the server.
        /// </summary>
        public const long InstantPrice = 1000000;

        /// <summary>
        /// Holds only the most recent callback passed to Probe; an earlier pending one is replaced.
        /// </summary>
        static Action onNpcList;

        /// <summary>True once the server has sent its list of potion shop NPCs.</summary>
        public static bool NpcListKnown { get; private set; }
        /// <summary>
        /// Stays true for the rest of the session, so Probe sends the query at most once.
        /// </summary>
        public static bool Asked { get; private set; }

        /// <summary>Ask the server which crows are shops, then run `then`.
        /// The question is sent once per session.</summary>
        public static void Probe(Action then = null)
        {
            // Once the list is known, the callback runs at once and nothing is sent.
            if (NpcListKnown)
            {
                if (then != null) then();
                return;
            }
            onNpcList = then;
            if (Asked) return; // already asked - a late answer will still fire `then`
            Asked = true;
            Send(1);
        }

        /// <summary>
        /// Starting contents of PotionNpcCrows, used until a list message from the server replaces
        /// them.
        /// </summary>
        static readonly int[] BuiltinPotionCrows = {
            65569, 65571, 65581, 65585, 65587, 65605,
            131080, 131141,
            196616, 196641, 196643, 196647, 196675, 196677,
            262152, 262177, 262179, 262185, 262193,
            327721,
            393225, 393230, 393248, 393250, 393283,
            458761, 458784, 458786,
            524339, 524355,
            589861, 589869, 589871, 589873, 589891,
            655411,
            720904, 720937, 720941,
            786481, 786483, 786499, 786505,
            917512, 917553,
            983089,
            1048625,
            1245233,
            1703989,
            2097203,
            2162739,
            2883593,
            3735561
        };

        /// <summary>
        /// Cleared and refilled by op-1 feedback; until then it holds the built-in ids.
        /// </summary>
        public static readonly HashSet<int> PotionNpcCrows =
            new HashSet<int>(BuiltinPotionCrows);

        /// <summary>
        /// Sends op 2; the result arrives as op-2 feedback in Handle.
        /// </summary>
        public static void BuyInstant() { Send(2); }

        static void Send(byte op)
        {
            if (NetworkManager.Instance == null) return;
            // The request payload is a single op byte.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgReq, new[] { op }));
        }

        public static bool Handle(uint msgType, byte[] payload)
        {
            // Any message of the feedback type is treated as consumed, including empty,
            // unrecognised or failing payloads; exceptions are only logged.
            if (msgType != MsgFb) return false;
            try
            {
                if (payload == null || payload.Length < 1) return true;
                // Op 1 layout is the op byte, an int count, then count int ids starting at offset
                // 5.
                if (payload[0] == 1 && payload.Length >= 5)
                {
                    int count = BitConverter.ToInt32(payload, 1);
                    PotionNpcCrows.Clear();
                    // The loop also stops at the payload end. For example, a count of 3 in a
                    // 13-byte payload adds only 2 ids.
                    for (int i = 0; i < count && 5 + i * 4 + 4 <= payload.Length; i++)
                        PotionNpcCrows.Add(BitConverter.ToInt32(payload, 5 + i * 4));
                    NpcListKnown = true;

                    // The callback is cleared before it runs, so a Probe call from inside it sees
                    // NpcListKnown true and runs straight away instead of being stored again.
                    var then = onNpcList;
                    onNpcList = null;
                    if (then != null) then();
                    return true;
                }
                // Op 2 layout is op, code byte, crow int at 2, seconds-left int at 6 and price
                // long at 10, which is 18 bytes in all.
                if (payload[0] == 2 && payload.Length >= 18)
                {
                    byte code = payload[1];
                    int crow = BitConverter.ToInt32(payload, 2);
                    int left = BitConverter.ToInt32(payload, 6);
                    long price = BitConverter.ToInt64(payload, 10);
                    var h = RanUnityClient.UI.Hud.RanHudMobile.Instance;
                    // Code 0 opens the shop window for the crow; codes 1 to 3 only show a notice,
                    // and other codes show nothing.
                    switch (code)
                    {
                        case 0:
                        {
                            RanUnityClient.UI.Hud.RanHudWindows.Instance?.NpcShop.OpenFor(crow);
                            // Minutes are seconds divided by 60, rounded up and at least 1: 61
                            // seconds shows 2 and 0 shows 1. A zero price selects the second
                            // notice.
                            h?.ShowNotice(price > 0
                                ? Tr.F("เปิดร้านยาด่วน จ่าย {0:N0} - ใช้ได้อีก {1} นาที", price, Mathf.Max(1, Mathf.CeilToInt(left / 60f)))
                                : Tr.F("ร้านยาด่วนยังเปิดอยู่ - เหลือ {0} นาที (ไม่เสียเงินซ้ำ)", Mathf.Max(1, Mathf.CeilToInt(left / 60f))));
                            break;
                        }
                        case 1: h?.ShowNotice(Tr.F("เงินไม่พอ - ร้านยาด่วนต้องใช้ {0:N0}", InstantPrice)); break;
                        case 2: h?.ShowNotice(Tr.T("ร้านยาด่วนปิดอยู่ตอนนี้")); break;
                        case 3: h?.ShowNotice(Tr.T("ตัวละครล้มอยู่ - ฟื้นก่อนจึงจะเปิดร้านยาได้")); break;
                    }
                    return true;
                }
            }
            catch (Exception ex) { Debug.LogWarning("[potionshop] " + ex.Message); }
            return true;
        }
    }
}
