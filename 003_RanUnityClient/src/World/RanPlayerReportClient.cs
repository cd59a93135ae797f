/*
 * Builds and sends player and chat-line reports, shows the confirm dialogs that lead to them, and
 * handles the server's reply. Send stores the target in pendingTarget and then posts message 9740
 * with the bytes from Build. Handle reads that target back when the 9741 reply arrives, shows the
 * result as a notice and a local chat line, and on success offers to block the player through
 * AskBlock. ReportPlayer and ShowChatLineMenu only open the report window. NetTypeOf turns a
 * client chat type into the integer written into the packet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public static class RanPlayerReportClient
    {
        public const string Marker = "PlayerReport1021";

        public const byte KindPlayer = 1;

        public const byte KindChat = 2;

        public const int MaxComment = 200;

        /// <summary>
        /// Target of the latest Send. Handle uses it when the reply has no name and clears it on
        /// every reply, so a second Send before the first reply replaces it.
        /// </summary>
        private static string pendingTarget;

        /// <summary>
        /// Returns early on an empty target or a missing NetworkManager, so pendingTarget is set
        /// only when a packet really goes out.
        /// </summary>
        public static void Send(byte kind, byte reason, int chatType, string target, string comment, string quote)
        {
            if (string.IsNullOrEmpty(target) || NetworkManager.Instance == null)
            {
                return;
            }
            pendingTarget = target;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9740u, Build(kind, reason, chatType, target, comment, quote)));
        }

        /// <summary>
        /// Writes the kind byte, the reason byte, then chatType as 4 bytes in BitConverter's
        /// platform byte order, then target, comment and quote as length-prefixed UTF-8 strings.
        /// The comment is cut to MaxComment characters and the quote to 300 before encoding. For
        /// example, a 250-character comment keeps its first 200 characters.
        /// </summary>
        public static byte[] Build(byte kind, byte reason, int chatType, string target, string comment, string quote)
        {
            comment = comment ?? string.Empty;
            if (comment.Length > MaxComment)
            {
                comment = comment.Substring(0, MaxComment);
            }
            quote = quote ?? string.Empty;
            if (quote.Length > 300)
            {
                quote = quote.Substring(0, 300);
            }
            List<byte> b = new List<byte>(64);
            b.Add(kind);
            b.Add(reason);
            b.AddRange(BitConverter.GetBytes(chatType));
            Str(b, target);
            Str(b, comment);
            Str(b, quote);
            return b.ToArray();
        }

        /// <summary>
        /// Writes a ushort byte count followed by the bytes, and null is written as a zero-length
        /// string. The 2000-byte cap applies to the encoded bytes, so it can split a multi-byte
        /// character, and it keeps the count well inside ushort range.
        /// </summary>
        private static void Str(List<byte> b, string s)
        {
            byte[] v = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
            if (v.Length > 2000)
            {
                Array.Resize(ref v, 2000);
            }
            b.AddRange(BitConverter.GetBytes((ushort)v.Length));
            b.AddRange(v);
        }

        /// <summary>
        /// Any chat type not listed maps to 0, and the codes 11 and 12 are never produced.
        /// </summary>
        public static int NetTypeOf(RanChatType t)
        {
            switch (t)
            {
                case RanChatType.Normal:
                    return 2;

                case RanChatType.Private:
                    return 3;

                case RanChatType.Party:
                    return 4;

                case RanChatType.Master:
                    return 5;

                case RanChatType.Guild:
                    return 6;

                case RanChatType.Alliance:
                    return 7;

                case RanChatType.Area:
                    return 8;

                case RanChatType.PartyRecruit:
                    return 9;

                case RanChatType.ToAll:
                    return 10;

                case RanChatType.Faction:
                    return 13;

                default:
                    return 0;
            }
        }

        public static void ReportPlayer(string name)
        {
            if (!CanReport(name))
            {
                return;
            }
            UI.Hud.RanHudWindows.Instance?.PlayerReport.Open(KindPlayer, name, 0, null, null);
        }

        /// <summary>
        /// Ignores the player's own lines and speakers that CanReport rejects. shown is the text
        /// from BodyStart onward when that index lies inside Plain, and the whole of Plain
        /// otherwise. A BodyStart equal to Plain.Length gives an empty string.
        /// </summary>
        public static void ShowChatLineMenu(UI.Hud.RanChatLineMeta meta)
        {
            if (meta == null || meta.Mine || !CanReport(meta.Speaker))
            {
                return;
            }
            string name = meta.Speaker;
            string shown = meta.BodyStart >= 0 && meta.Plain != null && meta.BodyStart <= meta.Plain.Length
                ? meta.Plain.Substring(meta.BodyStart)
                : meta.Plain;
            // When the speaker is already blocked, the block suggestion is left out and a note is
            // shown in its place.
            bool blocked = RanFriendClient.Find(name)?.IsBlock == true;
            UI.Hud.RanConfirmDialog.Request req = new UI.Hud.RanConfirmDialog.Request();
            req.Title = Tr.T("ข้อความแชท");
            req.Headline = name;
            req.ConfirmLabel = Tr.T("รายงานข้อความ");
            req.Danger = true;
            req.OnConfirm = delegate()
            {
                // Body is passed when it is present, and shown is used in its place when Body is
                // null.
                UI.Hud.RanHudWindows.Instance?.PlayerReport.Open(KindChat, name, NetTypeOf(meta.Type), meta.Body ?? shown, shown);
            };
            req.SuggestLabel = blocked ? null : Tr.T("บล็อกผู้เล่นนี้");
            req.OnSuggest = blocked ? null : new Action(delegate()
            {
                AskBlock(name);
            });
            // The quoted preview is cut to 140 characters and passed through Neutral before it is
            // shown.
            req.Line("“" + Neutral(Cut(shown, 140)) + "”");
            if (blocked)
            {
                req.Note = Tr.T("บล็อกผู้เล่นนี้อยู่แล้ว");
            }
            UI.Hud.RanConfirmDialog.Show(req);
        }

        /// <summary>
        /// Refuses empty names and the player's own name, compared without regard to case. Every
        /// entry point uses this check, AskBlock included.
        /// </summary>
        private static bool CanReport(string name)
        {
            return !string.IsNullOrEmpty(name) && !string.Equals(name, GameSession.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false only for other message types, so any 9741 reply counts as handled, even
        /// when it is empty or cannot be read. The reply is a code byte followed by two
        /// length-prefixed strings starting at offset 1.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != 9741u)
            {
                return false;
            }
            try
            {
                if (payload == null || payload.Length < 1)
                {
                    return true;
                }
                int p = 1;
                string name = ReadStr(payload, ref p);
                string sent = ReadStr(payload, ref p);
                // When the reply carries no name, the name falls back to pendingTarget.
                byte code = payload[0];
                if (string.IsNullOrEmpty(name))
                {
                    name = pendingTarget ?? string.Empty;
                }
                pendingTarget = null;
                UI.Hud.RanHudMobile.Instance?.ShowNotice(TextOf(code, sent), 4f);
                RanChatManager.Instance?.LocalSystem(TextOf(code, sent));
                // Only code 0 leads to the follow-up block prompt, and only when the name is known
                // and the player is not already blocked.
                if (code == 0 && name.Length > 0 && RanFriendClient.Find(name)?.IsBlock != true)
                {
                    AskBlock(name, true);
                }
            }
            catch (Exception ex)
            {
                // A reply that fails to parse is logged and still counts as handled.
                Debug.LogWarning("[report] FB อ่านไม่ได้: " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Codes 0, 1, 2, 4 and 5 have fixed local texts. Any other code, 3 included, shows the
        /// server's text through Tr.Server when it is present, and a generic failure text
        /// otherwise.
        /// </summary>
        private static string TextOf(byte code, string serverText)
        {
            switch (code)
            {
                case 0:
                    return Tr.T("ส่งรายงานแล้ว ทีมงานจะตรวจสอบภายใน 24 ชม.");

                case 1:
                    return Tr.T("รายงานได้ไม่เกิน 10 ครั้งต่อชั่วโมง กรุณาลองใหม่ภายหลัง");

                case 2:
                    return Tr.T("รายงานผู้เล่นคนนี้ไปแล้ว รอ 10 นาทีก่อนรายงานซ้ำ");

                case 4:
                    return Tr.T("รายงานตัวเองไม่ได้");

                case 5:
                    return Tr.T("ระบบรายงานยังไม่พร้อม กรุณาลองใหม่ภายหลัง");

                default:
                    if (!string.IsNullOrEmpty(serverText))
                    {
                        return Tr.Server(serverText);
                    }
                    return Tr.T("ส่งรายงานไม่สำเร็จ");
            }
        }

        /// <summary>
        /// afterReport changes only the question line of the dialog.
        /// </summary>
        public static void AskBlock(string name, bool afterReport = false)
        {
            if (!CanReport(name))
            {
                return;
            }
            UI.Hud.RanConfirmDialog.Request req = new UI.Hud.RanConfirmDialog.Request();
            req.Title = Tr.T("บล็อกผู้เล่น");
            req.Headline = name;
            req.ConfirmLabel = Tr.T("บล็อกผู้เล่นนี้");
            req.Danger = true;
            req.OnConfirm = delegate()
            {
                RanFriendClient.Block(name);
                UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("บล็อก {0} แล้ว", name));
            };
            req.Line(afterReport ? Tr.T("บล็อกผู้เล่นนี้ด้วยไหม?") : Tr.T("บล็อกผู้เล่นนี้ไหม?"));
            req.Note = Tr.T("ปลดบล็อกได้ที่เมนูเพื่อน > บล็อก");
            UI.Hud.RanConfirmDialog.Show(req);
        }

        /// <summary>
        /// Reads a ushort length at the current offset, in the same layout Str writes. When the
        /// prefix does not fit, it returns empty and leaves the offset unchanged. When the prefix
        /// fits but the body does not, or the length is 0, the offset moves past the prefix only.
        /// For example, bytes 03 00 followed by three bytes return those three bytes and advance
        /// the offset by 5.
        /// </summary>
        private static string ReadStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length)
            {
                return string.Empty;
            }
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (n <= 0 || at + n > p.Length)
            {
                return string.Empty;
            }
            string s = System.Text.Encoding.UTF8.GetString(p, at, n);
            at += n;
            return s;
        }

        /// <summary>
        /// Returns s unchanged up to max characters, and otherwise its first max characters plus an
        /// ellipsis, so the result can be max+1 characters long.
        /// </summary>
        private static string Cut(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max)
            {
                return s ?? string.Empty;
            }
            return s.Substring(0, max) + "…";
        }

        public static string Neutral(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            return s.Replace("<", "<\u200B");
        }

        public static readonly string[] Reasons = new string[] {
            "คำหยาบ/ด่าทอ",
            "สแปม/โฆษณา",
            "โกง/บอท",
            "เนื้อหาไม่เหมาะสม",
            "อื่น ๆ" };
    }
}
