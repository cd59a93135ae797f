/*
 * Tracks the club battles this character's club is fighting and wraps the club-battle messages in
 * both directions. The sending methods check only what the client knows (positive ids, being
 * master, an existing war); the server decides the rest, and its feedback codes become chat lines
 * and notices. Incoming begin, kill, board and over messages add, update or remove War entries in
 * the static Wars list, and each raises Changed. Challenges and truce offers are passed on through
 * events for the UI to answer. OnWorldAttached clears the list when a different character enters
 * the world.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Club battles: a club master declares a timed battle on another club, the other master
    /// answers, and while it runs kills between the two clubs are counted, outside safe zones.
    /// Either side may offer a truce or surrender. Each running battle is a <see cref="War"/>.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8):
    ///   CLUB_BATTLE_REQ    i32 target club, i32 minutes
    ///   CLUB_BATTLE_ASK    i32 from club, str club name, i32 minutes
    ///   CLUB_BATTLE_ANS    i32 from club, u8 yes
    ///   CLUB_BATTLE_FB     i32 result, str club name
    ///   CLUB_BATTLE_BEGIN  i32 enemy club, str name, i64 end (unix s), i32 my kills, i32 my deaths
    ///   CLUB_BATTLE_KILL   i32 enemy club, i32 my kills, i32 my deaths
    ///   CLUB_BATTLE_OVER   i32 enemy club, i32 outcome (0 won, 1 lost, 2 draw, 3 truce, 4 surrender)
    ///   CLUB_BATTLE_BOARD  i32 enemy club, u8 n, then n × (str name, i32 kills, u8 mine)
    ///   CLUB_BATTLE_ARMISTICE_REQ i32 club; _ASK i32 club, str name; _ANS i32 club, u8 yes; _FB i32 result
    ///   CLUB_BATTLE_SUBMIT_REQ i32 club; _FB i32 result
    /// </summary>
    public static class RanClubBattleClient
    {
        /// <summary>
        /// Result codes of the feedback messages; HandleFb shows a generic failure for any code not
        /// listed here.
        /// </summary>
        public const int FbOk = 0;
        public const int FbRefused = 1;
        public const int FbNotMaster = 2;
        public const int FbNoClub = 3;
        public const int FbAlready = 4;
        public const int FbOffline = 5;

        /// <summary>
        /// Outcome codes of OVER. An unknown code prints as a draw, the same as OverDraw.
        /// </summary>
        public const int OverWon = 0;
        public const int OverLost = 1;
        public const int OverDraw = 2;
        public const int OverTruce = 3;
        public const int OverSurrender = 4;

        /// <summary>
        /// New wars take these colours in turn by list size, so a seventh war reuses the first
        /// colour. After a war ends, two running wars can end up sharing a colour.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(1.00f, 0.35f, 0.35f), new Color(1.00f, 0.60f, 0.20f), new Color(0.90f, 0.30f, 0.90f),
            new Color(1.00f, 0.85f, 0.25f), new Color(0.35f, 0.90f, 0.90f), new Color(0.60f, 0.45f, 1.00f),
        };

        public sealed class War
        {
            public int Club;
            public string Name = string.Empty;
            /// <summary>
            /// Seconds since the Unix epoch, as sent by the server.
            /// </summary>
            public long EndsAtUnix;
            public int MyKills;
            public int MyDeaths;
            public Color Color;
            /// <summary>Kills per member of both clubs (mine = ours).</summary>
            public readonly List<(string name, int kills, bool mine)> Board = new List<(string name, int kills, bool mine)>();
        }

        public static readonly List<War> Wars = new List<War>();

        public static bool InBattle => Wars.Count > 0;

        public static event Action Changed;
        /// <summary>
        /// Passes the challenging club's id, its name, and the proposed battle minutes.
        /// </summary>
        public static event Action<int, string, int> Challenged;
        /// <summary>
        /// Passes the offering club's id and name.
        /// </summary>
        public static event Action<int, string> TruceOffered;

        /// <summary>
        /// ChaNum of the character that Wars belongs to; starts at 0.
        /// </summary>
        private static int ownerChaNum;

        public static void OnWorldAttached()
        {
            // Re-entering the world as the same character keeps the wars. A different ChaNum
            // clears the list and notifies listeners.
            if (ownerChaNum != GameSession.ChaNum)
            {
                Wars.Clear();
                ownerChaNum = GameSession.ChaNum;
                Changed?.Invoke();
            }
        }

        /// <summary>Battles count outside safe zones.</summary>
        public static bool IsClubBattleZone(int mapId) => mapId > 0 && !RanMapCatalog.IsPeaceZone(mapId);

        public static War Find(int club)
        {
            foreach (War w in Wars) if (w.Club == club) return w;
            return null;
        }

        /// <summary>The colour a club's members take while we are at war with it, or null.</summary>
        public static Color? WarColorOf(int clubId)
        {
            // Club 0 means no club and is never looked up, so clubless players get null.
            War w = clubId != 0 ? Find(clubId) : null;
            return w != null ? w.Color : (Color?)null;
        }

        public static void Declare(int targetClub, int minutes)
        {
            // A bad id, non-positive minutes, or a sender who is not master drops the request with
            // no message to the player.
            if (targetClub <= 0 || minutes <= 0 || !RanClubClient.IsMaster) return;
            RanWire.Send(NetMsgType.NET_MSG_CLUB_BATTLE_REQ, new RanStorageClient.Writer().Int(targetClub).Int(minutes).ToArray());
        }

        public static void Answer(int fromClub, bool yes)
        {
            // Sent without checks; the server matches it to a pending challenge.
            RanWire.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ANS, new RanStorageClient.Writer().Int(fromClub).Byte(yes ? (byte)1 : (byte)0).ToArray());
        }

        public static void OfferTruce(int club)
        {
            // A truce can only be offered to a club that is already in Wars; surrender below works
            // the same way.
            if (Find(club) == null) return;
            RanWire.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_REQ, new RanStorageClient.Writer().Int(club).ToArray());
        }

        public static void AnswerTruce(int fromClub, bool yes)
        {
            RanWire.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_ANS, new RanStorageClient.Writer().Int(fromClub).Byte(yes ? (byte)1 : (byte)0).ToArray());
        }

        public static void Surrender(int club)
        {
            if (Find(club) == null) return;
            RanWire.Send(NetMsgType.NET_MSG_CLUB_BATTLE_SUBMIT_REQ, new RanStorageClient.Writer().Int(club).ToArray());
        }

        /// <summary>
        /// Returns false for message types this class doesn't own.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CLUB_BATTLE_ASK:           HandleAsk(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_FB:            HandleFb(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_BEGIN:         HandleBegin(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_KILL:          HandleKill(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_OVER:          HandleOver(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_BOARD:         HandleBoard(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_ASK: HandleTruceAsk(p); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_FB:  HandleSmallFb(p, Tr.T("อีกฝ่ายไม่รับการพักรบ")); return true;
                case NetMsgType.NET_MSG_CLUB_BATTLE_SUBMIT_FB:     HandleSmallFb(p, Tr.T("ยอมแพ้ไม่สำเร็จ")); return true;
                default: return false;
            }
        }

        private static void HandleAsk(byte[] p)
        {
            int at = 0;
            // Only the club id is checked, so a packet cut short after the id still raises
            // Challenged.
            if (!RanWire.ReadInt(p, ref at, out int fromClub)) return;
            RanWire.ReadStr(p, ref at, out string name);
            RanWire.ReadInt(p, ref at, out int minutes);
            Challenged?.Invoke(fromClub, name, minutes);
        }

        private static void HandleFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            RanWire.ReadStr(p, ref at, out string name);
            switch (result)
            {
                case FbOk: Print(Tr.F("ส่งคำท้าศึกถึงสโมสร {0} แล้ว", name)); break;
                case FbRefused: Refuse(Tr.F("สโมสร {0} ไม่รับศึก", name)); break;
                case FbNotMaster: Refuse(Tr.T("เฉพาะหัวหน้าสโมสรเท่านั้นที่ประกาศศึกได้")); break;
                case FbNoClub: Refuse(Tr.T("ไม่พบสโมสรนั้น")); break;
                case FbAlready: Refuse(Tr.F("กำลังรบกับสโมสร {0} อยู่แล้ว", name)); break;
                case FbOffline: Refuse(Tr.F("หัวหน้าสโมสร {0} ไม่ได้ออนไลน์", name)); break;
                default: Refuse(Tr.T("ประกาศศึกไม่สำเร็จ")); break;
            }
        }

        private static void HandleBegin(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int club)) return;
            RanWire.ReadStr(p, ref at, out string name);
            RanWire.ReadLong(p, ref at, out long ends);
            RanWire.ReadInt(p, ref at, out int kills);
            RanWire.ReadInt(p, ref at, out int deaths);
            // A BEGIN for a war already listed refreshes its fields and keeps its colour. A new
            // war takes the palette colour at the current list size, so with two wars running the
            // third gets Palette[2].
            War w = Find(club);
            if (w == null)
            {
                w = new War { Club = club, Color = Palette[Wars.Count % Palette.Length] };
                Wars.Add(w);
            }
            w.Name = name;
            w.EndsAtUnix = ends;
            w.MyKills = kills;
            w.MyDeaths = deaths;
            Print(Tr.F("เริ่มศึกสโมสรกับ {0}", name));
            Changed?.Invoke();
        }

        private static void HandleKill(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int club)) return;
            War w = Find(club);
            if (w == null) return;
            // The counts are read straight into the war's fields; a KILL for a club not in Wars is
            // ignored.
            RanWire.ReadInt(p, ref at, out w.MyKills);
            RanWire.ReadInt(p, ref at, out w.MyDeaths);
            Changed?.Invoke();
        }

        private static void HandleOver(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int club)) return;
            RanWire.ReadInt(p, ref at, out int outcome);
            War w = Find(club);
            // The name is read before the war is removed. An OVER for an unknown club still
            // prints, with an empty name.
            string name = w != null ? w.Name : string.Empty;
            if (w != null) Wars.Remove(w);
            switch (outcome)
            {
                case OverWon: Print(Tr.F("ชนะศึกสโมสรกับ {0}", name)); break;
                case OverLost: Print(Tr.F("แพ้ศึกสโมสรกับ {0}", name)); break;
                case OverTruce: Print(Tr.F("พักรบกับสโมสร {0} แล้ว", name)); break;
                case OverSurrender: Print(Tr.F("ศึกกับสโมสร {0} จบด้วยการยอมแพ้", name)); break;
                default: Print(Tr.F("ศึกสโมสรกับ {0} เสมอ", name)); break;
            }
            Changed?.Invoke();
        }

        private static void HandleBoard(byte[] p)
        {
            int at = 0;
            // Needs the club id plus one byte for the row count.
            if (!RanWire.ReadInt(p, ref at, out int club) || at + 1 > p.Length) return;
            War w = Find(club);
            if (w == null) return;
            // The count is a single byte, so the board holds at most 255 rows.
            int n = p[at++];
            // The board is cleared first, then filled until the first incomplete row, so a
            // truncated packet leaves only the rows read in full.
            w.Board.Clear();
            for (int i = 0; i < n; i++)
            {
                if (!RanWire.ReadStr(p, ref at, out string name) || !RanWire.ReadInt(p, ref at, out int kills) || at + 1 > p.Length) break;
                w.Board.Add((name, kills, p[at++] != 0));
            }
            Changed?.Invoke();
        }

        private static void HandleTruceAsk(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int club)) return;
            RanWire.ReadStr(p, ref at, out string name);
            TruceOffered?.Invoke(club, name);
        }

        /// <summary>
        /// Shared by the truce and surrender feedback: success shows nothing, and any other code
        /// shows the given text.
        /// </summary>
        private static void HandleSmallFb(byte[] p, string failText)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            if (result != FbOk) Refuse(failText);
        }

        private static void Print(string text)
        {
            // Goes to the system chat and, when the HUD exists, also shows as a notice.
            RanChatManager.PrintSystem(text);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        private static void Refuse(string text)
        {
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            // Refusals skip the system chat and go to the HUD chat in the refused colour, plus a
            // notice. Both are skipped when there is no HUD.
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }
    }
}
