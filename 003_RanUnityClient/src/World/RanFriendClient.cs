/*
 * Keeps the client's friend and block list in the shared Friends list and turns server friend
 * messages into list updates, chat lines and notices. Handle routes each friend message type to a
 * handler that parses the payload with the Read helpers, which move a shared offset forward and
 * return false when the bytes run out. Outgoing requests are built with Writer and sent through
 * Send. Changed fires after the handlers that can alter entries, so views can redraw. A move to a
 * friend is checked locally in MoveTo; if the server answers that the friend is on another
 * channel, the name is parked, the channel is switched, and TryResumeWarp retries the move once
 * the next friend list arrives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Client side of the friend list. A list entry is i32 ChaNum,
    /// i32 Flag, u8 online, i32 ClassIndex, i32 Level, i32 MapID and a
    /// length-prefixed UTF-8 name; the club names follow the entries.
    /// Flag is a state (see the Flag constants), not a count.</summary>
    public static class RanFriendClient
    {
        /// <summary>
        /// Flag values as they arrive in list entries and state updates; IsBlock and IsValid
        /// compare only against FlagBlock and FlagValid.
        /// </summary>
        public const int FlagBlock = -1;
        public const int FlagOff = 0;
        public const int FlagValid = 1;
        public const int FlagBetray = 2;
        public const string BlockMarker = "BlockHidesChat1021";

        /// <summary>
        /// Shared by every handler and view; OnWorldAttached clears it only when the character
        /// changes, and HandleInfo merges into it by ChaNum rather than rebuilding it.
        /// </summary>
        public static readonly List<Friend> Friends = new List<Friend>();

        public sealed class Friend
        {
            public int ChaNum;
            public string Name = string.Empty;
            public int Flag;
            public int ClassIndex;
            public int Level;
            public int MapId;
            public bool Online;
            public string ClubName = string.Empty;

            public bool IsBlock => Flag == FlagBlock;
            public bool IsValid => Flag == FlagValid;
        }

        public static event Action Changed;
        public static event Action<string> AddRequest;

        /// <summary>
        /// Name of the last add request still waiting for an answer; a newer request overwrites it
        /// and AnswerAdd clears it.
        /// </summary>
        public static string PendingRequest { get; private set; }

        public static void ClearPendingRequest() => PendingRequest = null;

        /// <summary>
        /// Yields every entry that is not blocked, so Off and Betray entries are included along
        /// with FlagValid ones.
        /// </summary>
        public static IEnumerable<Friend> Valid
        {
            get { foreach (var f in Friends) if (!f.IsBlock) yield return f; }
        }

        public static IEnumerable<Friend> Blocked
        {
            get { foreach (var f in Friends) if (f.IsBlock) yield return f; }
        }

        /// <summary>
        /// Ordinal, case-sensitive match returning the first entry with that name; IsBlockedName
        /// ignores case instead.
        /// </summary>
        public static Friend Find(string name)
        {
            foreach (var f in Friends)
                if (string.Equals(f.Name, name, StringComparison.Ordinal)) return f;
            return null;
        }

        /// <summary>
        /// ChaNum of the character the current list belongs to; it is 0 until the first attach.
        /// </summary>
        static int ownerChaNum;

        public static void OnWorldAttached()
        {
            // For the same character the old entries stay until HandleInfo merges the fresh list;
            // a different character's entries are dropped first.
            if (ownerChaNum != GameSession.ChaNum)
            {
                Friends.Clear();
                ownerChaNum = GameSession.ChaNum;
            }

            SendListReq();
        }

        /// <summary>
        /// Returns true when the message type is one of the friend messages handled here, false for
        /// any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_FRIEND_INFO: HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_ADD_LURE: HandleAddLure(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_ADD_FB: HandleAddFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_DEL_FB: HandleDelFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_BLOCK_FB: HandleBlockFb(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_STATE: HandleState(payload); return true;
                case NetMsgType.NET_MSG_FRIEND_MOVE_FB: HandleMoveFb(payload); return true;
                default: return false;
            }
        }

        static void HandleInfo(byte[] p)
        {
            int r = 0;
            // Layout: i32 count, then count entries, then up to count club names in the same
            // order.
            if (!ReadInt(p, ref r, out int count)) return;
            // Mathf.Max keeps the capacity from going negative; with count -1 the loop runs zero
            // times and parsed.Count (0) differs from count, so club names are skipped.
            var parsed = new List<Friend>(Mathf.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                // Only a failed ChaNum read stops the loop; a later field cut short keeps its
                // default (0 or empty) and the entry is still stored.
                if (!ReadInt(p, ref r, out int chaNum)) break;
                ReadInt(p, ref r, out int flag);
                ReadByte(p, ref r, out byte online);
                ReadInt(p, ref r, out int klass);
                ReadInt(p, ref r, out int level);
                ReadInt(p, ref r, out int map);
                ReadStr(p, ref r, out string name);

                // Matching on ChaNum updates the existing Friend object in place, so references
                // held elsewhere see the new values; entries absent from this message stay in
                // Friends.
                var existing = FindByChaNum(chaNum);
                var f = existing ?? new Friend();
                f.ChaNum = chaNum;
                f.Flag = flag;
                f.Online = online != 0;
                f.ClassIndex = klass;
                f.Level = level;
                f.MapId = map;
                f.Name = name;
                if (existing == null) Friends.Add(f);
                parsed.Add(f);
            }

            // Club names are paired with entries by index, so they are read only when every entry
            // parsed; e.g. count 3 with two entries parsed leaves the club names unread.
            if (parsed.Count == count)
            {
                // Stops early when the payload ends, leaving ClubName unchanged on the remaining
                // entries.
                for (int i = 0; i < count && r < p.Length; i++)
                {
                    if (!ReadStr(p, ref r, out string club)) break;
                    parsed[i].ClubName = club ?? string.Empty;
                }
            }

            Changed?.Invoke();
            // A move to a friend put off by a channel switch goes on once the new world has the list.
            TryResumeWarp();
        }

        static void HandleAddLure(byte[] p)
        {
            int r = 0;
            if (!ReadStr(p, ref r, out string requester)) return;

            // A request from a blocked name is answered with a refusal at once, without setting
            // PendingRequest or raising AddRequest; the match ignores case.
            if (IsBlockedName(requester))
            {
                AnswerAdd(false, requester);
                return;
            }

            // Set before the event is raised, so a handler can already read PendingRequest.
            PendingRequest = requester;
            AddRequest?.Invoke(requester);
        }

        static void HandleAddFb(byte[] p)
        {
            int r = 0;
            // Code 1 shows the success text through Print; 3 and 4 have their own texts and every
            // other code the generic failure, all through Refuse.
            if (!ReadInt(p, ref r, out int fb)) return;
            ReadStr(p, ref r, out string name);

            switch (fb)
            {
                case 1: Print(RanTextFormat.Boost(RanGameText.Get("FRIEND_ADD_OK"), name)); break;
                case 3: Refuse(RanTextFormat.Boost(RanGameText.Get("EMFRIENDADD_ABSENCE"), name)); break;
                // The %d placeholder is filled with the literal 60.
                case 4: Refuse(RanGameText.Get("FRIEND_ADD_MAX").Replace("%d", "60")); break;
                default: Refuse(RanTextFormat.Boost(RanGameText.Get("FRIEND_ADD_FAIL"), name)); break;
            }
        }

        static void HandleDelFb(byte[] p)
        {
            int r = 0;
            if (!ReadInt(p, ref r, out int success)) return;
            ReadStr(p, ref r, out string name);
            // A third int follows in this message and is read only to move past it.
            ReadInt(p, ref r, out _);

            // The entry with that name is removed whatever the success code says.
            var f = Find(name);
            if (f != null) Friends.Remove(f);

            if (success == 1) Print(RanTextFormat.Boost(RanGameText.Get("FRIEND_DEL_OK"), name));
            else Refuse(RanTextFormat.Boost(RanGameText.Get("FRIEND_DEL_FAIL"), name));
            Changed?.Invoke();
        }

        static void HandleBlockFb(byte[] p)
        {
            int r = 0;
            if (!ReadInt(p, ref r, out int fb)) return;
            ReadStr(p, ref r, out _);

            // The list itself is not touched here; Changed still fires.
            if (fb == 1) Print(RanGameText.Get("EMFRIENDBLOCK_ON"));
            else if (fb == 2) Print(RanGameText.Get("EMFRIENDBLOCK_OFF"));
            else Refuse(RanGameText.Get("EMFRIENDBLOCK_FAIL"));
            Changed?.Invoke();
        }

        static void HandleState(byte[] p)
        {
            int r = 0;
            // Layout differs from a list entry: name first, then flag, online byte, map and level;
            // class and club are not sent.
            if (!ReadStr(p, ref r, out string name)) return;
            ReadInt(p, ref r, out int flag);
            ReadByte(p, ref r, out byte online);
            ReadInt(p, ref r, out int map);
            ReadInt(p, ref r, out int level);

            // Entries are found by name here (ordinal), not by ChaNum; an unknown name updates
            // nothing, but Changed still fires.
            var f = Find(name);
            if (f != null)
            {
                bool wasOnline = f.Online;
                f.Flag = flag;
                f.Online = online != 0;
                f.MapId = map;
                f.Level = level;
                // The notice is printed only on an offline-to-online change of an entry whose Flag
                // is FlagValid, so repeated online states and blocked entries stay silent.
                if (!wasOnline && f.Online && f.IsValid)
                    Print(RanTextFormat.Boost(RanGameText.Get("FRIEND_ONLINE"), name));
            }
            Changed?.Invoke();
        }

        public static void SendListReq() => Send(NetMsgType.NET_MSG_FRIEND_LIST_REQ, Array.Empty<byte>());

        public static void Add(string name) => Send(NetMsgType.NET_MSG_FRIEND_ADD, new Writer().Str(name).ToArray());

        public static void AnswerAdd(bool ok, string reqName)
        {
            // Cleared before sending, so the pending request is dropped even if Send finds no
            // network manager.
            ClearPendingRequest();
            Send(NetMsgType.NET_MSG_FRIEND_ADD_ANS, new Writer().Byte((byte)(ok ? 1 : 0)).Str(reqName).ToArray());
        }

        /// <summary>
        /// Body is the name followed by delFlag as an i32.
        /// </summary>
        public static void Del(string name, int delFlag = 0) =>
            Send(NetMsgType.NET_MSG_FRIEND_DEL, new Writer().Str(name).Int(delFlag).ToArray());

        public static void Block(string name) => Send(NetMsgType.NET_MSG_FRIEND_BLOCK, new Writer().Str(name).ToArray());

        /// <summary>Checks locally that the friend is known and online and that
        /// a friend card or a valid travel pass is at hand, then asks the server.</summary>
        public static void MoveTo(string name)
        {
            // Each failed check refuses with its own text and sends nothing.
            var f = Find(name);
            if (f == null)
            {
                Refuse(RanGameText.Get("EM2FRIEND_FB_FAIL"));
                return;
            }

            if (!f.Online)
            {
                Refuse(RanGameText.Get("EM2FRIEND_FB_FRIEND_CONDITION"));
                return;
            }

            bool hasRoute = false;
            // A friend card anywhere in the bag is enough; failing that, a valid travel pass from
            // RanTravelPass also gives a route.
            foreach (var slot in GameSession.Bag)
            {
                var e = RanItemTable.Get(slot.MainId, slot.SubId);
                if (e?.IsFriendCard == true) { hasRoute = true; break; }
            }

            if (!hasRoute && RanTravelPass.FindValid() != null) hasRoute = true;

            if (!hasRoute)
            {
                Refuse(RanGameText.Get("EM2FRIEND_FB_NO_ITEM"));
                return;
            }

            // Remembered only once the local checks pass; HandleMoveFb needs it to retry on
            // another channel.
            lastMoveName = name;
            Send(NetMsgType.NET_MSG_FRIEND_MOVE_REQ, new Writer().Str(name).ToArray());
        }

        public static bool IsBlockedName(string name)
        {
            // Null or empty never counts as blocked.
            if (string.IsNullOrEmpty(name)) return false;
            for (int i = 0; i < Friends.Count; i++)
                if (Friends[i].IsBlock
                    && string.Equals(Friends[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Never cleared, so a channel retry uses the most recent name that passed MoveTo's checks.
        /// </summary>
        static string lastMoveName;

        /// <summary>
        /// Set by HandleMoveFb when a channel switch starts; read once by TryResumeWarp.
        /// </summary>
        public static string PendingWarpName;
        public static int PendingWarpChannel;

        public static void TryResumeWarp()
        {
            var name = PendingWarpName;
            if (string.IsNullOrEmpty(name)) return;

            // Cleared before the channel check and before MoveTo, so a parked move is tried at
            // most once; if the session is not on the channel that was switched to, it is dropped.
            PendingWarpName = null;
            if (GameSession.ChannelNo != PendingWarpChannel) return;

            // MoveTo repeats all local checks, and its request may again draw code 7 and another
            // switch.
            MoveTo(name);
        }

        static void HandleMoveFb(byte[] p)
        {
            int r = 0;
            if (!ReadInt(p, ref r, out int fb)) return;

            // Code 7 followed by a positive channel starts a switch and parks the name instead of
            // showing a message; if the channel int is missing or not positive, no name is
            // remembered, or SwitchTo returns false, it falls through to the plain code 7 text.
            if (fb == 7 && ReadInt(p, ref r, out int channel) && channel > 0
                && lastMoveName != null && RanChannelTransfer.SwitchTo(channel))
            {
                PendingWarpName = lastMoveName;
                PendingWarpChannel = channel;
                Print(Tr.F("เพื่อนอยู่ชาแนล {0} - กำลังย้ายไปชาแนล {0} แล้ววาปหาเพื่อนให้อัตโนมัติ", channel));
                return;
            }

            string key;
            switch (fb)
            {
                case 1: key = "EM2FRIEND_FB_OK"; break;
                case 2: key = "EM2FRIEND_FB_NO_ITEM"; break;
                case 3: key = "EM2FRIEND_FB_FRIEND_CONDITION"; break;
                case 4: key = "EM2FRIEND_FB_MY_CONDITION"; break;
                case 5: key = "EM2FRIEND_FB_PK_CONDITION"; break;
                case 6: key = "EM2FRIEND_FB_MAP_CONDITION"; break;
                case 7: key = "EM2FRIEND_FB_FRIEND_CHANNEL"; break;
                case 8: key = "EM2FRIEND_FB_IMMOVABLE"; break;
                case 9: key = "EM2FRIEND_FB_FRIEND_BLOCK"; break;
                case 10: key = "EM2FRIEND_FB_FRIEND_OFF"; break;
                case 11: key = "EM2FRIEND_FB_FRIEND_INSTANTMAP"; break;
                default: key = "EM2FRIEND_FB_FAIL"; break;
            }

            // Only code 1 goes through Print; code 5 shows its own text with the current
            // BrightPoint, and the rest use Refuse with the mapped key.
            if (fb == 1) { Print(RanGameText.Get(key)); return; }

            if (fb == 5)
            {
                Refuse(Tr.F("วาร์ปหาเพื่อนไม่ได้: ค่าความเลวของคุณสูงเกินไป (ตอนนี้ {0})\nค่าจะฟื้นเอง +1 ทุก 20 นาทีที่ออนไลน์และไม่ตาย",
                    RanPvpClient.BrightPoint));
                return;
            }

            Refuse(RanGameText.Get(key));
        }

        static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the request is dropped without notice.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        static Friend FindByChaNum(int chaNum)
        {
            foreach (var f in Friends)
                if (f.ChaNum == chaNum) return f;
            return null;
        }

        static void Print(string text)
        {
            // Empty text is ignored; the same text goes both to the chat log and to the on-screen
            // notice.
            if (string.IsNullOrEmpty(text)) return;
            RanHudMobile.Instance?.AddChatLine(text, RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        static void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Only the chat line gets the color tag; the notice receives the plain text.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanHudMobile.Instance?.AddChatLine($"<color=#{hex}>{text}</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // Bounds are checked first, so a short payload returns false with v 0 and the offset
            // unchanged.
            if (p == null || at + 4 > p.Length) return false;
            // BitConverter reads in the machine's byte order.
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at += 1;
            return true;
        }

        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            // The u16 length prefix is consumed even when the body then proves too short, so on
            // that failure the offset has still moved by 2.
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + n > p.Length) return false;
            // Length 0 is valid and yields the empty string.
            if (n > 0)
            {
                v = Encoding.UTF8.GetString(p, at, n);
                at += n;
            }
            return true;
        }

        /// <summary>
        /// Builds a body in the layout the Read helpers parse: raw i32 and u8 values, and strings
        /// as a u16 byte count followed by UTF-8 bytes.
        /// </summary>
        internal sealed class Writer
        {
            readonly List<byte> bytes = new List<byte>(32);

            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                var b = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Strings longer than 65535 bytes are cut so their length fits the u16 prefix.
                if (b.Length > ushort.MaxValue) Array.Resize(ref b, ushort.MaxValue);
                bytes.AddRange(BitConverter.GetBytes((ushort)b.Length));
                bytes.AddRange(b);
                return this;
            }

            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
