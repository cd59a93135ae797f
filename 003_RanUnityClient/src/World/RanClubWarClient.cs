/*
 * Mirrors the Club-War state that the server pushes into static fields, and sends the player's own
 * requests back. Handle sends each inbound message type to a parser. The parsers read fields with
 * BitConverter and read length-prefixed strings through ReadStr. They then replace the Rooms or
 * KillRank lists or overwrite scalar fields, and most of them finish by raising Changed.
 * OnWorldAttached must run on world entry: it hooks the talk-action listener once and asks for
 * fresh state. Tick must be called every frame so the timers count down between server updates.
 * RequestGo and OnState share PendingGoRoom, which holds a go request until a state reports this
 * channel as host.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of Club-War: room state, landmark ownership, the owner's gold tax (%),
    /// certification and the kill ranking.
    /// </summary>
    public static class RanClubWarClient
    {
        /// <summary>
        /// Handle accepts only the inbound ids, so a packet carrying one of the request ids
        /// (StateReq, CertifyReq, CommissionReq, GoReq) returns false there.
        /// </summary>
        public const uint MsgState = 9940, MsgStateReq = 9941, MsgNotice = 9942, MsgCertifyFb = 9943;
        public const uint MsgCertifyReq = 9944, MsgCommissionReq = 9945, MsgCommissionFb = 9946;
        public const uint MsgLandInfo = 9947, MsgGoReq = 9948;
        public const uint MsgCertifyStatus = 9949;
        public const uint MsgKillRank = 9996;

        /// <summary>
        /// OnCertifyFb maps each code to a text key, and it treats the span IngTimeout..Complete
        /// (13..16) as ending channelling through a range pattern, so these values must stay
        /// contiguous.
        /// </summary>
        public const int CdFail = 0, CdOk = 1, CdBadNpc = 2, CdNotMaster = 3, CdAlreadyCertify = 4;
        public const int CdOtherCertifying = 5, CdAlreadyGuid = 6, CdNotTime = 7, CdDistance = 8, CdNotItem = 9;
        public const int CdNotCondition = 10, CdAlready = 11, CdHaveGuidClub = 12, CdIngTimeout = 13;
        public const int CdIngDistance = 14, CdIngDie = 15, CdComplete = 16;

        /// <summary>
        /// Any result not listed here, including CmFail, falls to the FB_FAIL text in
        /// OnCommissionFb.
        /// </summary>
        public const int CmFail = 0, CmOk = 1, CmRange = 2, CmNotClub = 3, CmAlready = 4, CmBattle = 5;

        /// <summary>The live kill/death table last pushed by the server.</summary>
        public static readonly List<KillRankRow> KillRank = new();
        public static int KillRankRoom { get; private set; }
        /// <summary>
        /// Goes up on every kill-rank packet that passes the length check, even one with zero rows,
        /// so a view can compare it with a stored value to detect a refresh.
        /// </summary>
        public static int KillRankVersion { get; private set; }

        public sealed class KillRankRow
        {
            public string Name = "";
            /// <summary>
            /// Rows added by OnKillRank always overwrite the 255 defaults for School and
            /// ClassIndex.
            /// </summary>
            public int School = 255, ClassIndex = 255, Kills, Deaths;
        }

        public sealed class Room
        {
            /// <summary>
            /// RoomOfMap matches on ClubMap and HallMap, and MyClubRoom compares OwnerClub with the
            /// player's club id.
            /// </summary>
            public int Id, ClubMap, HallMap, OwnerClub;
            public string Name = string.Empty, OwnerName = string.Empty;
            public float Commission;
            public bool Battle;
            /// <summary>
            /// RemainSec is the server value at the moment OnState ran, and RemainStamp is the real
            /// time of that moment, so RemainNow subtracts the time elapsed since. For example, 300
            /// received at 1000s gives 270 at 1030s.
            /// </summary>
            public int RemainSec;
            public float RemainStamp;
            /// <summary>
            /// Zero means no scheduled start; NextStartUnix() skips rooms with zero.
            /// </summary>
            public long NextStartUnix;
            public bool Pending;
            public float PendingRate;
            /// <summary>
            /// Filled from the trailing section of the state packet; it stays 0 when the packet
            /// ends before that room's entry.
            /// </summary>
            public int OwnerMarkVer;
            /// <summary>
            /// Cleared and refilled per room from the trailing section; it stays empty if the
            /// packet ends before that room's entry.
            /// </summary>
            public readonly List<int> TaxMaps = new();

            /// <summary>Seconds left in the running battle, counted down locally since the last state.</summary>
            public float RemainNow => !Battle ? 0f
                : Mathf.Max(0f, RemainSec - (Time.realtimeSinceStartup - RemainStamp));
        }

        /// <summary>
        /// RequestCommission refuses rates outside 0..MaxCommission locally and sends nothing.
        /// </summary>
        public const float MaxCommission = 20f;
        public const int EmCommission = 10;
        public const float CertifyReach = 2000f;

        /// <summary>
        /// OnState rebuilds this list with new Room objects each time, so a Room reference kept
        /// across a state update is no longer in the list.
        /// </summary>
        public readonly static List<Room> Rooms = new();
        public static bool Host { get; private set; }
        public static bool AnyBattle { get; private set; }
        /// <summary>
        /// Set after the first parsed state and never reset in this class; RequestGo defers only
        /// once it is true.
        /// </summary>
        public static bool HaveState { get; private set; }

        /// <summary>
        /// Written by OnLandInfo. A packet cut short returns early and leaves the later Land fields
        /// at their previous values.
        /// </summary>
        public static int LandRoomId { get; private set; }
        public static bool LandIsClubMap { get; private set; }
        public static bool LandIsHall { get; private set; }
        public static bool LandBattle { get; private set; }
        public static bool LandAllianceOff { get; private set; }
        public static float LandCommission { get; private set; }
        public static string LandOwnerName { get; private set; } = "";
        public static int LandOwnerClub { get; private set; }
        /// <summary>Ownership change counter of the landmark the player is standing on — the emblem cache key.</summary>
        public static int LandOwnerMarkVer { get; private set; }
        public static int ComputerGaea { get; private set; }
        public static Vector3 ComputerPos { get; private set; }

        public static bool Channelling { get; private set; }
        public static float ChannelSecondsLeft { get; private set; }
        /// <summary>
        /// Gauge denominator; OnCertifyFb sets it equal to the starting seconds, so the gauge
        /// begins full.
        /// </summary>
        public static float ChannelTotalSeconds { get; private set; } = 60f;
        public static int ChannelRoomId { get; private set; }

        public static int CertifyStatusRoom { get; private set; }
        public static string CertifyStatusName { get; private set; } = string.Empty;
        public static string CertifyStatusClub { get; private set; } = string.Empty;
        public static int CertifyStatusTotal { get; private set; } = 60;
        /// <summary>
        /// Counted down by Tick independently of Channelling; OnCertifyStatus sets it again.
        /// </summary>
        public static float CertifyStatusLeft { get; private set; }

        public static event Action Changed;
        public static event Action<string> Noticed;

        /// <summary>
        /// Guards EnsureListening so the talk-action handler is added only once.
        /// </summary>
        private static bool listening;

        /// <summary>
        /// Find returns null when no room matches; with duplicate ids the first one wins.
        /// </summary>
        public static Room RoomById(int id) => Rooms.Find(r => r.Id == id);
        /// <summary>
        /// A map id of 0 or less returns null without searching, so rooms whose ClubMap or HallMap
        /// is 0 can never match.
        /// </summary>
        public static Room RoomOfMap(int mapId) => mapId <= 0 ? null
            : Rooms.Find(r => r.ClubMap == mapId || r.HallMap == mapId);
        public static Room LandRoom => LandRoomId != 0 ? RoomById(LandRoomId) : null;

        /// <summary>The room owned by the player's club, if any.</summary>
        public static Room MyClubRoom => !RanClubClient.InClub ? null
            : Rooms.Find(r => r.OwnerClub == RanClubClient.ClubId);

        /// <summary>
        /// Returns the earliest non-zero start over all rooms, or 0 when there is none. For starts
        /// 0, 500 and 300 the result is 300.
        /// </summary>
        public static long NextStartUnix()
        {
            long best = 0;
            foreach (Room r in Rooms)
                if (r.NextStartUnix > 0 && (best == 0 || r.NextStartUnix < best)) best = r.NextStartUnix;
            return best;
        }

        /// <summary>Called once the game world is up (world-enter waterfall).</summary>
        public static void OnWorldAttached()
        {
            // Clears any gauge left from before; RequestCertify is ignored while Channelling is
            // true, so without this reset a new certify could be blocked.
            Channelling = false;
            ChannelSecondsLeft = 0f;
            EnsureListening();
            RequestState();
        }

        /// <summary>
        /// OnWorldAttached runs on every world entry. Without the flag, the handler would be
        /// subscribed again each time and the tax window would open once per subscription.
        /// </summary>
        private static void EnsureListening()
        {
            if (listening) return;
            listening = true;
            RanQuestState.ActionReceived += OnTalkAction;
        }

        /// <summary>Talk action 10 with result 0 opens the tax window.</summary>
        private static void OnTalkAction(int gaeaId, int sub, int result)
        {
            if (sub != 10 || result != 0) return;
            RanClubWarTaxWindow.Open();
        }

        /// <summary>Counts the certify status and channel timers down locally.</summary>
        public static void Tick(float dt)
        {
            // Mathf.Max clamps at zero. Reaching zero does not end channelling; only OnCertifyFb
            // and OnLandInfo clear it.
            if (CertifyStatusLeft > 0f) CertifyStatusLeft = Mathf.Max(0f, CertifyStatusLeft - dt);
            if (!Channelling) return;
            ChannelSecondsLeft = Mathf.Max(0f, ChannelSecondsLeft - dt);
        }

        public static void RequestState() => Send(MsgStateReq, Array.Empty<byte>());
        public static void RequestCertify(int npcGaeaId)
        {
            // A zero NPC id or an active channel drops the request, so a second certify is not
            // sent while one is running.
            if (npcGaeaId == 0 || Channelling) return;
            Send(MsgCertifyReq, BitConverter.GetBytes(npcGaeaId));
        }
        public static void RequestCommission(float rate)
        {
            if (rate < 0f || rate > MaxCommission)
            {
                RanChatManager.PrintSystem(RanGameText.Get("EMGUIDCOMMISSION_FB_RANGE"));
                return;
            }
            // The body is the 4-byte float from BitConverter.
            Send(MsgCommissionReq, BitConverter.GetBytes(rate));
        }
        /// <summary>Enters a room's battle; off the host channel the player is moved there first.</summary>
        public static void RequestGo(int roomId)
        {
            if (roomId == 0) return;
            // Host channel → go directly. Otherwise move to the host channel first and
            // send the request once the state there says this is the host.
            if (HaveState && !Host) { PendingGoRoom = roomId; if (!RanChannelTransfer.Ask("clubwar_eroom"))
                RanChatManager.PrintSystem(Tr.T("ย้ายไปชาแนลเจ้าภาพไม่ได้ในตอนนี้")); return; }
            // Before any state has arrived, HaveState is false, so the request goes out directly
            // instead of being deferred.
            Send(MsgGoReq, BitConverter.GetBytes(roomId));
        }
        /// <summary>Go pressed off the host channel → sent again once the host state arrives.</summary>
        public static int PendingGoRoom;

        /// <summary>
        /// With no NetworkManager instance the packet is silently dropped.
        /// </summary>
        private static void Send(uint type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>
        /// Returns true when the type was consumed, so the caller can try other handlers on false.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case MsgState: OnState(p); return true;
                case MsgNotice: OnNotice(p); return true;
                case MsgCertifyFb: OnCertifyFb(p); return true;
                case MsgCommissionFb: OnCommissionFb(p); return true;
                case MsgLandInfo: OnLandInfo(p); return true;
                case MsgCertifyStatus: OnCertifyStatus(p); return true;
                case MsgKillRank: OnKillRank(p); return true;
                default: return false;
            }
        }

        private static void OnKillRank(byte[] p)
        {
            // The header needs 5 bytes: an int32 room id and a one-byte row count, so there are at
            // most 255 rows. A shorter packet keeps the old table and does not bump the version.
            if (p == null || p.Length < 5) return;
            int o = 0;
            KillRankRoom = BitConverter.ToInt32(p, o); o += 4;
            int n = p[o++];
            // Cleared before parsing, so a packet with zero rows empties the table.
            KillRank.Clear();
            for (int i = 0; i < n && o < p.Length; i++)
            {
                KillRankRow row = new KillRankRow { Name = ReadStr(p, o, out o) };
                // After the name, each row needs 10 more bytes: school, class, kills and deaths. A
                // truncated row stops parsing and keeps the rows already read.
                if (o + 2 + 8 > p.Length) break;
                row.School = p[o++];
                row.ClassIndex = p[o++];
                row.Kills = BitConverter.ToInt32(p, o); o += 4;
                row.Deaths = BitConverter.ToInt32(p, o); o += 4;
                KillRank.Add(row);
            }
            KillRankVersion++;
        }

        private static void OnState(byte[] p)
        {
            // Three header bytes: host flag, battle flag and room count. A shorter packet changes
            // nothing.
            if (p == null || p.Length < 3) return;
            int o = 0;
            Host = p[o++] != 0;
            AnyBattle = p[o++] != 0;
            int n = p[o++];
            Rooms.Clear();
            for (int i = 0; i < n && o < p.Length; i++)
            {
                Room r = new Room();
                // A room cut off partway is not added, so the trailing section lines up only with
                // complete rooms.
                if (o + 4 > p.Length) break;
                r.Id = BitConverter.ToInt32(p, o); o += 4;
                r.Name = Tr.Server(ReadStr(p, o, out o));
                if (o + 12 > p.Length) break;
                r.ClubMap = BitConverter.ToInt32(p, o); o += 4;
                r.HallMap = BitConverter.ToInt32(p, o); o += 4;
                r.OwnerClub = BitConverter.ToInt32(p, o); o += 4;
                r.OwnerName = ReadStr(p, o, out o);
                // Needs 22 bytes: commission, battle flag, remaining seconds, next start, pending
                // flag and pending rate.
                if (o + 4 + 1 + 4 + 8 + 1 + 4 > p.Length) break;
                r.Commission = BitConverter.ToSingle(p, o); o += 4;
                r.Battle = p[o++] != 0;
                r.RemainSec = BitConverter.ToInt32(p, o); o += 4;
                // Stamped at parse time so that RemainNow can count down locally.
                r.RemainStamp = Time.realtimeSinceStartup;
                r.NextStartUnix = BitConverter.ToInt64(p, o); o += 8;
                r.Pending = p[o++] != 0;
                r.PendingRate = BitConverter.ToSingle(p, o); o += 4;
                Rooms.Add(r);
            }
            // Trailing mark versions and tax maps, one entry per room in the same order.
            for (int i = 0; i < Rooms.Count && o + 5 <= p.Length; i++)
            {
                Room r = Rooms[i];
                // Each trailing entry needs at least 5 bytes: an int32 version and a one-byte map
                // count.
                int ver = BitConverter.ToInt32(p, o); o += 4;
                int mapCount = p[o++];
                r.TaxMaps.Clear();
                // Each map id is 4 bytes; a truncated list keeps the ids read so far.
                for (int m = 0; m < mapCount && o + 4 <= p.Length; m++, o += 4) r.TaxMaps.Add(BitConverter.ToInt32(p, o));
                r.OwnerMarkVer = ver;
                // Passes the owner club and its version on to RanClubClient.
                RanClubClient.NoteMarkVersion(r.OwnerClub, ver);
            }
            HaveState = true;
            // "Go" pressed before the host state arrived → send it now that this is the host.
            if (PendingGoRoom != 0 && Host)
            {
                // Cleared before sending, so a later state cannot send the same go request again.
                int go = PendingGoRoom; PendingGoRoom = 0;
                Send(MsgGoReq, BitConverter.GetBytes(go));
            }
            Changed?.Invoke();
        }

        private static void OnNotice(byte[] p)
        {
            // Layout is a one-byte banner flag followed by the string at offset 1. An empty text
            // shows nothing and raises nothing.
            if (p == null || p.Length < 3) return;
            bool banner = p[0] != 0;
            string text = Tr.Server(ReadStr(p, 1, out _));
            if (string.IsNullOrEmpty(text)) return;
            // Banner notices also go to chat on the next line.
            if (banner) RanHudMobile.Instance?.ShowNotice(text);
            RanHudMobile.Instance?.AddChatLine(text);
            Noticed?.Invoke(text);
        }

        private static void OnCertifyFb(byte[] p)
        {
            // Three int32 values: result, room id and the seconds left.
            if (p == null || p.Length < 12) return;
            int result = BitConverter.ToInt32(p, 0), roomId = BitConverter.ToInt32(p, 4), left = BitConverter.ToInt32(p, 8);
            string key = result switch
            {
                CdFail => "EMCDCERTIFY_FAIL",
                CdOk => "EMCDCERTIFY_OK", CdBadNpc => "EMCDCERTIFY_BADNPC", CdNotMaster => "EMCDCERTIFY_NOTMASTER",
                CdAlreadyCertify => "EMCDCERTIFY_AREADYCERTIFY", CdOtherCertifying => "EMCDCERTIFY_OTHERCERTIFING",
                CdAlreadyGuid => "EMCDCERTIFY_AREADYGUID", CdNotTime => "EMCDCERTIFY_NOTTIME",
                CdDistance => "EMCDCERTIFY_DISTANCE", CdNotItem => "EMCDCERTIFY_NOTITEM",
                CdNotCondition => "EMCDCERTIFY_NOTCONDITION", CdAlready => "EMCDCERTIFY_AREADY",
                CdHaveGuidClub => "EMCDCERTIFY_HAVEGUIDCLUB",
                CdIngTimeout => "EMCDCERTIFY_ING_TIMEOUT", CdIngDistance => "EMCDCERTIFY_ING_DISTANCE",
                CdIngDie => "EMCDCERTIFY_ING_DIE", CdComplete => "EMCDCERTIFY_COMPLETE",
                _ => null,
            };
            // An unknown code still shows, as a generic line with its number.
            string text = key != null ? RanGameText.Get(key) : $"Club War certify {result}";
            // OK, complete and already-certifying show as a notice and in chat;
            // the rest are system lines.
            if (result == CdOk || result == CdComplete || result == CdAlreadyCertify)
            { RanHudMobile.Instance?.ShowNotice(text); RanHudMobile.Instance?.AddChatLine(text); }
            else RanChatManager.PrintSystem(text);
            switch (result)
            {
                case CdOk:
                    Channelling = true;
                    // A non-positive count falls back to 60 seconds. For example, left 45 makes
                    // both the remaining and the total seconds 45.
                    ChannelSecondsLeft = left > 0 ? left : 60f;
                    ChannelTotalSeconds = ChannelSecondsLeft;
                    ChannelRoomId = roomId;
                    break;
                // Fail and codes 13..16 end the channel; codes 2..12 leave the current channelling
                // state as it is.
                case CdFail:
                case >= CdIngTimeout and <= CdComplete:
                    Channelling = false; ChannelSecondsLeft = 0f;
                    break;
            }
            Changed?.Invoke();
        }

        private static void OnCommissionFb(byte[] p)
        {
            // An int32 result followed by the float rate.
            if (p == null || p.Length < 8) return;
            int result = BitConverter.ToInt32(p, 0);
            float rate = BitConverter.ToSingle(p, 4);
            string key = result switch
            {
                CmOk => "EMGUIDCOMMISSION_FB_OK", CmRange => "EMGUIDCOMMISSION_FB_RANGE",
                CmNotClub => "EMGUIDCOMMISSION_FB_NOTCLUB", CmAlready => "EMGUIDCOMMISSION_FB_ALREADY",
                CmBattle => "EMGUIDCOMMISSION_FB_BATTLE", _ => "EMGUIDCOMMISSION_FB_FAIL",
            };
            // Only the OK text gets the rate, which replaces the "%2.2f%%" placeholder with two
            // decimals in the current culture, e.g. 5.5 → "5.50%". A text without the placeholder
            // stays unchanged.
            string text = result == CmOk ? RanGameText.Get(key).Replace("%2.2f%%", $"{rate:0.00}%") : RanGameText.Get(key);
            // OK shows as a notice and in chat; failures stay in chat so the reason can be read.
            if (result == CmOk) { RanHudMobile.Instance?.ShowNotice(text); RanHudMobile.Instance?.AddChatLine(text); }
            else RanChatManager.PrintSystem(text);
            Changed?.Invoke();
        }

        private static void OnCertifyStatus(byte[] p)
        {
            // This handler raises no Changed event, so views read these fields themselves.
            if (p == null || p.Length < 4) return;
            int o = 0;
            int roomId = BitConverter.ToInt32(p, o); o += 4;
            string name = ReadStr(p, o, out o);
            string club = ReadStr(p, o, out o);
            // Nothing is stored unless the whole packet parses, so the status fields always change
            // together.
            if (o + 8 > p.Length) return;
            int left = BitConverter.ToInt32(p, o); o += 4;
            int total = BitConverter.ToInt32(p, o);
            CertifyStatusRoom = roomId;
            CertifyStatusName = name ?? string.Empty;
            CertifyStatusClub = club ?? string.Empty;
            // A non-positive total falls back to 60, and a negative left is clamped to 0.
            CertifyStatusTotal = total > 0 ? total : 60;
            CertifyStatusLeft = Mathf.Max(0, left);
        }

        private static void OnLandInfo(byte[] p)
        {
            // Parsing is staged: each bounds check returns early, leaving later fields at their
            // old values and skipping Changed.
            if (p == null || p.Length < 4) return;
            int o = 0;
            LandRoomId = BitConverter.ToInt32(p, o); o += 4;
            if (o + 2 > p.Length) return;
            LandIsClubMap = p[o++] != 0;
            LandIsHall = p[o++] != 0;
            if (o + 8 > p.Length) return;
            LandCommission = BitConverter.ToSingle(p, o); o += 4;
            LandOwnerClub = BitConverter.ToInt32(p, o); o += 4;
            LandOwnerName = ReadStr(p, o, out o);
            // Needs 17 bytes: battle flag, computer id and three position floats.
            if (o + 1 + 4 + 12 > p.Length) return;
            LandBattle = p[o++] != 0;
            ComputerGaea = BitConverter.ToInt32(p, o); o += 4;
            float x = BitConverter.ToSingle(p, o), y = BitConverter.ToSingle(p, o + 4), z = BitConverter.ToSingle(p, o + 8); o += 12;
            ComputerPos = new Vector3(x, y, z);
            // Optional tail: the mark version defaults to 0 when absent. o is not advanced, so the
            // alliance flag byte is read at o + 4.
            LandOwnerMarkVer = o + 4 <= p.Length ? BitConverter.ToInt32(p, o) : 0;
            LandAllianceOff = o + 4 < p.Length && p[o + 4] != 0;
            // An owner club of 0 reports no version.
            if (LandOwnerClub != 0) RanClubClient.NoteMarkVersion(LandOwnerClub, LandOwnerMarkVer);
            // Off the club map the channel gauge is dropped.
            if (!LandIsClubMap) { Channelling = false; ChannelSecondsLeft = 0f; }
            Changed?.Invoke();
        }

        /// <summary>Sell price after the landmark owner's tax.</summary>
        public static long ApplySellTax(long price)
            => LandCommission > 0f ? (long)(price * ((100f - LandCommission) * 0.01f)) : price;

        /// <summary>
        /// Reads a uint16 length followed by that many UTF-8 bytes. For offset 10 and length 5 it
        /// reads bytes 12..16 and sets next to 17. Fewer than 2 bytes gives an empty string with
        /// next unchanged; an overlong length sets next to p.Length, so the caller's next bounds
        /// check stops parsing.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length) return string.Empty;
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            // A bad length must never read past the buffer.
            if (offset + 2 + len > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, len);
        }
    }
}
