/*
 * Tracks the one chat room the local character belongs to and exchanges its messages with the
 * server. Invites, room lines and invite answers go out through RanWire. Handle routes incoming
 * room messages to readers that update Room, Owner and Members and print to chat. A Room of 0
 * means no room, and InRoom is derived from it. OnWorldAttached clears this state only when a
 * different character enters the world, so the same character attaching again keeps its room.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Group chat rooms: a player invites others into a room of their own (the player menu's
    /// "invite to room"); whoever accepts joins it, and lines typed with /room reach every member.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8):
    ///   GCHAT_INVITE         i32 ChaNum to invite
    ///   GCHAT_INVITE_ASK     i32 room, i32 inviter ChaNum, str inviter name
    ///   GCHAT_INVITE_ANS     i32 room, u8 yes
    ///   GCHAT_QUIT (empty)
    ///   GCHAT_MESSAGE        client: str text; server: i32 ChaNum, str name, str text
    ///   GCHAT_MEMBER_SYNC    i32 room, i32 owner, u8 n, n × (i32 ChaNum, str name)
    ///   GCHAT_MEMBER_UPDATE  i32 ChaNum, str name, u8 joined (0 left)
    ///   GCHAT_ERROR          i32 code (1 offline, 2 already in a room, 3 room full, 4 refused, 5 no room)
    /// </summary>
    public static class RanGroupChatClient
    {
        public sealed class Member
        {
            public int ChaNum;
            public string Name = string.Empty;
        }

        /// <summary>
        /// Room id from the last member sync. It stays 0 until a sync with a nonzero room arrives,
        /// and it returns to 0 when the local character is reported as having left.
        /// </summary>
        public static int Room { get; private set; }
        public static int Owner { get; private set; }
        public static readonly List<Member> Members = new List<Member>();
        public static bool InRoom => Room != 0;

        /// <summary>
        /// Character number whose room state is currently held, compared on each world attach.
        /// </summary>
        private static int ownerChaNum;

        public static void OnWorldAttached()
        {
            // The same character attaching again keeps its room and members. A different character
            // starts with no room and an empty member list.
            if (ownerChaNum == GameSession.ChaNum) return;
            ownerChaNum = GameSession.ChaNum;
            Room = 0;
            Owner = 0;
            Members.Clear();
        }

        public static void Invite(int chaNum)
        {
            // Numbers of zero or below, and the local character itself, are not sent. Any other
            // number goes out unchanged.
            if (chaNum <= 0 || chaNum == GameSession.ChaNum) return;
            RanWire.Send(NetMsgType.NET_MSG_GCHAT_INVITE, new RanStorageClient.Writer().Int(chaNum).ToArray());
        }

        /// <summary>A line to the room (the chat's /room command).</summary>
        public static void Say(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Without a room the line is never sent, and a system message is printed instead.
            if (!InRoom)
            {
                RanChatManager.PrintSystem(Tr.T("ยังไม่ได้อยู่ในห้องแชท"));
                return;
            }
            RanWire.Send(NetMsgType.NET_MSG_GCHAT_MESSAGE, new RanStorageClient.Writer().Str(text).ToArray());
        }

        /// <summary>
        /// Returns true when the message belongs to room chat, so the caller can stop offering it
        /// elsewhere. Types this class only sends are not matched and return false.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_GCHAT_INVITE_ASK:    HandleAsk(p); return true;
                case NetMsgType.NET_MSG_GCHAT_MESSAGE:       HandleMessage(p); return true;
                case NetMsgType.NET_MSG_GCHAT_MEMBER_SYNC:   HandleSync(p); return true;
                case NetMsgType.NET_MSG_GCHAT_MEMBER_UPDATE: HandleUpdate(p); return true;
                case NetMsgType.NET_MSG_GCHAT_ERROR:         HandleError(p); return true;
                default: return false;
            }
        }

        private static void HandleAsk(byte[] p)
        {
            int at = 0;
            // Only the room id is required. A missing inviter number or name does not stop the
            // invite.
            if (!RanWire.ReadInt(p, ref at, out int room)) return;
            RanWire.ReadInt(p, ref at, out int from);
            RanWire.ReadStr(p, ref at, out string name);
            // An invite from a blocked name is refused at once without showing a dialog. Otherwise
            // only confirming the dialog sends a yes.
            if (RanFriendClient.IsBlockedName(name))
            {
                Answer(room, false);
                return;
            }
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ห้องแชท"),
                Headline = name,
                ConfirmLabel = Tr.T("เข้าร่วม"),
                OnConfirm = () => Answer(room, true),
            };
            req.Line(Tr.F("{0} ชวนคุณเข้าห้องแชท", name));
            RanConfirmDialog.Show(req);
        }

        private static void Answer(int room, bool yes)
        {
            RanWire.Send(NetMsgType.NET_MSG_GCHAT_INVITE_ANS, new RanStorageClient.Writer().Int(room).Byte(yes ? (byte)1 : (byte)0).ToArray());
        }

        private static void HandleMessage(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int chaNum)) return;
            RanWire.ReadStr(p, ref at, out string name);
            RanWire.ReadStr(p, ref at, out string text);
            // Blocked senders are dropped, but the local character's own lines are never filtered
            // by the block list.
            if (chaNum != GameSession.ChaNum && RanFriendClient.IsBlockedName(name)) return;
            // Rich-text tags are stripped from the text, and both name and text go through
            // NeutraliseRich before the line is built.
            string line = "[" + Tr.T("ห้อง") + "] " + RanChatManager.NeutraliseRich(name) + " : "
                          + RanChatManager.NeutraliseRich(RanChatManager.StripRichTags(text));
            RanHudMobile.Instance?.AddChatLine(line, RanChatType.Normal);
        }

        private static void HandleSync(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int room)) return;
            RanWire.ReadInt(p, ref at, out int owner);
            // Only a sync that moves from no room to a room counts as joining, so the welcome line
            // prints once. Later syncs just replace the owner and member list.
            bool joined = Room == 0 && room != 0;
            Room = room;
            Owner = owner;
            Members.Clear();
            // The member count is a single byte, so at most 255 members arrive. A record cut short
            // stops the loop and keeps the members read so far.
            if (at < p.Length)
            {
                int n = p[at++];
                for (int i = 0; i < n; i++)
                {
                    if (!RanWire.ReadInt(p, ref at, out int cha) || !RanWire.ReadStr(p, ref at, out string name)) break;
                    Members.Add(new Member { ChaNum = cha, Name = name });
                }
            }
            if (joined) RanChatManager.PrintSystem(Tr.F("เข้าห้องแชทแล้ว ({0} คน) พิมพ์ /room ข้อความ เพื่อคุยในห้อง", Members.Count));
        }

        private static void HandleUpdate(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int cha)) return;
            RanWire.ReadStr(p, ref at, out string name);
            // A missing joined byte reads as having left. The member is removed first, so a
            // repeated join replaces the entry instead of duplicating it.
            bool joined = at < p.Length && p[at] != 0;
            Members.RemoveAll(m => m.ChaNum == cha);
            if (joined) Members.Add(new Member { ChaNum = cha, Name = name });
            // When the local character is the one leaving, all room state is cleared and InRoom
            // becomes false.
            if (cha == GameSession.ChaNum && !joined)
            {
                Room = 0;
                Owner = 0;
                Members.Clear();
            }
            RanChatManager.PrintSystem(joined ? Tr.F("{0} เข้าห้องแชท", name) : Tr.F("{0} ออกจากห้องแชท", name));
        }

        private static void HandleError(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int code);
            string text;
            // Codes 1 to 4 each get their own text. Code 5 and any unknown code share the general
            // unavailable message.
            switch (code)
            {
                case 1: text = Tr.T("ผู้เล่นนั้นไม่ได้ออนไลน์"); break;
                case 2: text = Tr.T("ผู้เล่นนั้นอยู่ในห้องแชทอื่นแล้ว"); break;
                case 3: text = Tr.T("ห้องแชทเต็มแล้ว"); break;
                case 4: text = Tr.T("ผู้เล่นนั้นไม่รับคำชวน"); break;
                default: text = Tr.T("ห้องแชทใช้ไม่ได้ในตอนนี้"); break;
            }
            RanHudMobile.Instance?.ShowNotice(text);
            RanChatManager.PrintSystem(text);
        }
    }
}
