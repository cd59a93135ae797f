/*
 * Keeps the client's picture of the player's guild in static state and exchanges club packets with
 * the server. Handle routes each incoming club message to a parser that reads the payload with the
 * Read helpers into the properties and lists, then raises Changed, StorageChanged, VoteChanged or
 * MarkChanged so listeners can redraw. The request methods build bodies with Writer and go out
 * through Send. Logos are fetched on demand: MarkOf and NoteMarkVersion ask the server, the two
 * mark handlers fill in-memory caches, and MarkChanged tells callers to draw again.
 * OnWorldAttached is expected on entering a world; it wipes everything on a character switch and
 * asks for fresh club info.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    // Guild, client-side. No base class.
    public static class RanClubClient
    {
        // --- Packet types -------------------------------------------------------------------
        const uint MsgMarkChange      = 9791u;
        /// <summary>
        /// The Req types are sent by the logo cache code, and the Fb types are the answers that
        /// Handle routes to the mark handlers; the HD change answer is consumed without any action.
        /// </summary>
        const uint MsgMarkChangeFb    = 9792u;
        const uint MsgMarkInfoReq     = 9793u;
        const uint MsgMarkInfoFb      = 9794u;
        // HD emblem (variable-size PNG, replaces the 16x11 logo in-game).
        const uint MsgMarkHdChange    = 9795u;
        const uint MsgMarkHdChangeFb  = 9796u;
        const uint MsgMarkHdInfoReq   = 9797u;
        const uint MsgMarkHdInfoFb    = 9798u;
        public const int MarkHdW = 64, MarkHdH = 44;
        /// <summary>
        /// 24 * 1024 = 24576 bytes, which still fits the ushort length that SendMarkHdChange writes
        /// ahead of the PNG.
        /// </summary>
        public const int MarkHdMaxBytes = 24 * 1024;        // keep the upload small

        // The 16x11 logo, 4 bytes per pixel, cached per clubId together with its version.
        public const int MarkW = 16, MarkH = 11, MarkBytes = MarkW * MarkH * 4;
        /// <summary>
        /// With a request stamped at t = 100 s, calls up to t = 108 return without sending; the
        /// first call after that sends again.
        /// </summary>
        const float MarkAskRetrySeconds = 8f;

        // ClubAuthBitData - grade.Flag, tested with HasAuth(flag).
        public const uint AuthJoin         = 1u << 0;     // accept/reject join requests
        /// <summary>
        /// A grade's Flag is an OR of these bits. A grade holding AuthJoin and AuthMark has Flag 9
        /// (1 | 8), so HasAuth(AuthMark) passes for it and HasAuth(AuthKick) fails.
        /// </summary>
        public const uint AuthKick         = 1u << 1;     // kick
        public const uint AuthNotice       = 1u << 2;     // edit the board
        public const uint AuthMark         = 1u << 3;
        public const uint AuthDeathMatch   = 1u << 4;
        public const uint AuthRankUp       = 1u << 5;
        public const uint AuthChange       = 1u << 6;
        public const uint AuthItem         = 1u << 7;     // guild storage
        public const uint AuthMoney        = 1u << 8;
        public const uint AuthAlliance     = 1u << 9;
        public const uint AuthAllianceDis  = 1u << 10;
        public const uint AuthClubBattle   = 1u << 11;
        public const uint AuthCd           = 1u << 12;

        // EMCLUB_NEW_FB_* kind
        public const int KindNew = 0, KindDis = 1, KindMemberReq = 2, KindMemberDel = 3,
                         KindSecede = 4, KindAuthority = 5, KindRank = 6, KindNick = 7,
                         KindNotice = 8, KindGradeName = 9, KindAllianceReq = 10,
                         KindAllianceDel = 11, KindAllianceSec = 12, KindAllianceDis = 13,
                         KindStorageUser = 14;

        /// <summary>
        /// Only VoteOpCast carries a payload beyond the op byte: SendVoteReq appends the
        /// candidate's ChaNum for it alone.
        /// </summary>
        public const byte VoteOpStatus = 0, VoteOpCast = 1, VoteOpWithdraw = 2;

        // Leader vote state, as pushed by the server.
        public sealed class VoteCandidate
        {
            /// <summary>
            /// Filled by HandleVoteInfo in wire order: ChaNum, Name, Level, a class byte, Votes, an
            /// eligible byte, Note.
            /// </summary>
            public int ChaNum;
            public string Name = string.Empty;
            public int Level;
            public int ClassIndex;
            public int Votes;
            public bool Eligible;
            public string Note = string.Empty;
        }

        public sealed class VoteState
        {
            /// <summary>
            /// Read from a single byte, so it only ranges 0 to 255.
            /// </summary>
            public int Ver;
            public bool Open;
            public int MasterChaNum;
            public string MasterName = string.Empty;
            /// <summary>
            /// Stays -1 when the payload ends before this field.
            /// </summary>
            public int MasterOfflineHours = -1;
            public int OfflineDays;
            public int VotesNeeded;
            public int MyVoteChaNum;
            public bool CanVote;
            public string Reason = string.Empty;      // block reason; "" when allowed
            public string Message = string.Empty;     // shown as a notice when not empty
            /// <summary>
            /// Filled only from the optional trailing block of the vote packet; empty when that
            /// block is absent.
            /// </summary>
            public readonly List<VoteCandidate> Candidates = new List<VoteCandidate>();
        }

        public sealed class Member
        {
            /// <summary>
            /// Every field except Channel comes from the fixed record read by ReadMember.
            /// </summary>
            public int ChaNum;
            public int ClassIndex;
            public int Level;
            public int Grade;
            public int MapId;
            public bool Online;
            /// <summary>
            /// Not part of the member record: filled from the channel list after a roster page,
            /// from add/state packets, and forced to 0 when the member goes offline.
            /// </summary>
            public int Channel;
            /// <summary>
            /// Server value, except that HandleMemberState overwrites it with local UTC seconds
            /// when it sees an online member go offline.
            /// </summary>
            public long LastPlayUnix;
            public string Name = string.Empty;
            public string Nick = string.Empty;
        }

        public sealed class Grade
        {
            /// <summary>
            /// Equals the slot the grade occupies in Grades.
            /// </summary>
            public int Index;
            public uint Flag;
            public string Name = string.Empty;
        }

        public sealed class AllianceClub
        {
            /// <summary>
            /// Rebuilt from scratch on every HandleInfo.
            /// </summary>
            public int ClubId;
            public string Name = string.Empty;
            public string MasterName = string.Empty;
        }

        public sealed class StorageItem
        {
            /// <summary>
            /// The record as parsed by WorldNet.TryReadItemRecord; HandleStorageUpdate removes
            /// entries by its Guid.
            /// </summary>
            public GameSession.OwnedItem Item;
        }

        // Ask kind
        public const int AskJoin = 0, AskAuthority = 1, AskAlliance = 2;

        // --- UI events --------------------------------------------------------------------

        public static event Action<int> MarkUploadFb;

        /// <summary>
        /// Raised with a club id whenever a cached logo or HD emblem for that club is replaced, or
        /// a shown HD emblem is dropped.
        /// </summary>
        public static event Action<int> MarkChanged;

        /// <summary>
        /// Fired after info, roster, grade, notice and master updates and on Reset; listeners
        /// reread the static state.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Arguments are fromChaNum, kind, fromName and clubName, in the order HandleAsk reads
        /// them.
        /// </summary>
        public static event Action<int, int, string, string> AskReceived;
        /// <summary>
        /// Fired by HandleStorage and HandleStorageUpdate, never by Changed's handlers.
        /// </summary>
        public static event Action StorageChanged;

        public static void RaiseMarkChanged(int clubId)
        {
            // Club 0 stands for no club, so it never produces an event.
            if (clubId != 0) MarkChanged?.Invoke(clubId);
        }

        // Memory-only logo cache: ClubId -> (ver, raw bytes, texture). Lookups that got no answer
        // are retried at most every 8 seconds.
        static readonly Dictionary<int, (int Ver, byte[] Raw, Texture2D Tex)> marks =
            new Dictionary<int, (int, byte[], Texture2D)>();
        /// <summary>
        /// Time of the last logo request per club, in realtimeSinceStartup seconds; checked against
        /// MarkAskRetrySeconds.
        /// </summary>
        static readonly Dictionary<int, float> markAskedAt = new Dictionary<int, float>();
        // HD emblem (variable-size PNG), cached per clubId: version + the loaded texture.
        static readonly Dictionary<int, (int Ver, Texture2D Tex)> marksHd = new Dictionary<int, (int Ver, Texture2D Tex)>();
        /// <summary>
        /// Same role for HD emblem requests, kept apart so an HD request doesn't block a logo
        /// request or the reverse.
        /// </summary>
        static readonly Dictionary<int, float> markHdAskedAt = new Dictionary<int, float>();

        // The logo to draw, or null when none has arrived yet.
        public static Texture2D MarkOf(int clubId)
        {
            // Order of preference: a loaded HD texture, then the 16x11 logo, then nothing while a
            // request goes out.
            if (clubId == 0) return null;
            if (marksHd.TryGetValue(clubId, out var hd) && hd.Tex != null) return hd.Tex;
            // A cached logo is returned at once, and the HD emblem fetch is started so a later
            // call can switch to it.
            if (marks.TryGetValue(clubId, out var mk)) { AskHd(clubId); return mk.Tex; }
            float now = Time.realtimeSinceStartup;
            // Never cache the null: a club without a mark yet would then never receive one.
            if (markAskedAt.TryGetValue(clubId, out var at) && now - at <= MarkAskRetrySeconds) return null;  // didn't arrive, or no answer
            // Stamped before sending, so repeated calls in the same frame send just one pair of
            // requests.
            markAskedAt[clubId] = now;
            Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(clubId).ToArray());
            // Both the logo and the HD emblem are requested together for a club not seen before.
            Send((NetMsgType)MsgMarkHdInfoReq, new Writer().Int(clubId).ToArray());
            return null;
        }

        /// <summary>
        /// Reacts to a version number learned elsewhere; a version of 0 or less means there is no
        /// logo to fetch.
        /// </summary>
        public static void NoteMarkVersion(int clubId, int ver)
        {
            if (clubId == 0 || ver <= 0) return;
            if (marks.TryGetValue(clubId, out var mk) && mk.Ver >= ver)    // same version, nothing new
            { AskHd(clubId); return; }
            float now = Time.realtimeSinceStartup;
            if (markAskedAt.TryGetValue(clubId, out var at) && now - at <= MarkAskRetrySeconds) return;   // asked recently, wait for that answer
            // Stamped before sending so the 8-second window also covers MarkOf for this club.
            markAskedAt[clubId] = now;
            Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(clubId).ToArray());
            Send((NetMsgType)MsgMarkHdInfoReq, new Writer().Int(clubId).ToArray());
        }

        /// <summary>
        /// Returns the 704 stored bytes in the server's order, or null when not in a club or the
        /// own logo hasn't arrived.
        /// </summary>
        public static byte[] MyMarkRaw()
        {
            return InClub && marks.TryGetValue(ClubId, out var mk) ? mk.Raw : null;
        }

        // Separate from the logo cache: a club can have one without the other.
        static void AskHd(int clubId)
        {
            // An entry exists even when the server reported no emblem (HandleMarkHdInfoFb stores a
            // null texture), so such a club is not asked again until Reset.
            if (marksHd.ContainsKey(clubId)) return;
            float now = Time.realtimeSinceStartup;
            if (markHdAskedAt.TryGetValue(clubId, out var at) && now - at <= MarkAskRetrySeconds) return;
            markHdAskedAt[clubId] = now;
            Send((NetMsgType)MsgMarkHdInfoReq, new Writer().Int(clubId).ToArray());
        }

        // null clears the emblem; otherwise the PNG bytes follow their length.
        public static void SendMarkHdChange(byte[] png)
        {
            // An empty array or one over 24576 bytes is dropped without sending; null is allowed
            // and means clear.
            if (png != null && (png.Length == 0 || png.Length > MarkHdMaxBytes)) return;
            // Body is a flag byte, then for an upload a ushort length and the bytes: a 1000-byte
            // PNG gives 1 + 2 + 1000 = 1003 bytes; clearing sends the single byte 0.
            var w = new Writer().Byte(png != null ? (byte)1 : (byte)0);
            if (png != null)
                w.UShort((ushort)png.Length).Bytes(png);
            Send((NetMsgType)MsgMarkHdChange, w.ToArray());
        }

        /// <summary>
        /// Payload: byte existed, int clubId, int version, then when existed is non-zero a ushort
        /// length and that many PNG bytes.
        /// </summary>
        static void HandleMarkHdInfoFb(byte[] p)
        {
            int at = 0;
            // 9 bytes is the fixed header: 1 + 4 + 4.
            if (p == null || p.Length < 9) return;
            byte existed = p[at]; at += 1;
            if (!ReadInt(p, ref at, out int clubId)) return;
            if (!ReadInt(p, ref at, out int ver)) return;
            bool held = marksHd.TryGetValue(clubId, out var prev);
            // No emblem: the version is stored with a null texture so AskHd stops asking, and
            // MarkChanged fires only if a texture had been showing, letting MarkOf fall back to
            // the 16x11 logo.
            if (existed == 0) { marksHd[clubId] = (ver, null); if (held && prev.Tex != null) MarkChanged?.Invoke(clubId); return; }
            if (p.Length - at < 2) return;
            // The length is assembled low byte first.
            ushort n = (ushort)(p[at] | (p[at + 1] << 8)); at += 2;
            // A zero length or a PNG cut short leaves the cache unchanged.
            if (n == 0 || p.Length - at < n) return;
            if (prev.Ver == ver && prev.Tex != null) return;    // same version, keep the texture
            var png = new byte[n]; Buffer.BlockCopy(p, at, png, 0, n);
            // The existing Texture2D is reused and reloaded in place; a new one starts at 2x2 and
            // LoadImage resizes it to the PNG's size.
            var tex = prev.Tex;
            if (tex == null) { tex = new Texture2D(2, 2, TextureFormat.RGBA32, false); tex.wrapMode = TextureWrapMode.Clamp; }
            if (!tex.LoadImage(png)) return;    // not a PNG we can show; keep the old one
            tex.filterMode = FilterMode.Bilinear;
            // Stored only after a successful load, so a failed decode keeps the previous version
            // and texture.
            marksHd[clubId] = (ver, tex);
            MarkChanged?.Invoke(clubId);
        }
        /// <summary>
        /// Accepts exactly MarkBytes (704) bytes and sends the array itself as the body, with no
        /// header.
        /// </summary>
        public static void SendMarkChange(byte[] argb)
        {
            if (argb == null || argb.Length != MarkBytes) return;
            Send((NetMsgType)MsgMarkChange, argb);
        }

        static void HandleMarkChangeFb(byte[] p)
        {
            // The result code is the first byte, or 0 when the payload is empty, which selects the
            // third message.
            int f = p != null && p.Length >= 1 ? p[0] : 0;
            if (RanHudMobile.Instance != null) RanHudMobile.Instance.ShowNotice(
                f == 1 ? Tr.T("เปลี่ยนโลโก้คลับแล้ว") :
                f == 2 ? Tr.T("เพิ่งเปลี่ยนโลโก้ไป รอครบ 1 นาทีแล้วลองใหม่") :
                         Tr.T("เปลี่ยนโลโก้ไม่สำเร็จ"));
            // Raised after the notice, with the same code that chose the message.
            MarkUploadFb?.Invoke(f);
        }

        /// <summary>
        /// Payload: byte existed, int clubId, int version, then 704 pixel bytes when existed is
        /// non-zero.
        /// </summary>
        static void HandleMarkInfoFb(byte[] p)
        {
            int at = 0;
            // 9 bytes is the fixed header: 1 + 4 + 4.
            if (p == null || p.Length < 9) return;
            byte existed = p[at]; at += 1;
            if (!ReadInt(p, ref at, out int clubId)) return;
            if (!ReadInt(p, ref at, out int ver)) return;       // the logo version
            // Nothing is cached when the logo is absent or short, so after the 8-second window
            // MarkOf will ask again.
            if (existed == 0 || p.Length - at < MarkBytes) return;
            // An equal version keeps the current texture; any different version, older or newer,
            // is loaded.
            if (marks.TryGetValue(clubId, out var held) && held.Ver == ver) return;
            var raw = new byte[MarkBytes]; Buffer.BlockCopy(p, at, raw, 0, MarkBytes);

            // Server row 0 is the top of the logo, pixels stored as b;g;r;x. Texture rows start
            // at the bottom, so the rows are flipped on the way in.
            var tex = held.Tex;
            // A texture is created only the first time this club's logo arrives; later versions
            // overwrite the same object.
            if (tex == null)
            {
                tex = new Texture2D(MarkW, MarkH, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;      // 16x11 drawn at a few pixels per cell
                tex.wrapMode = TextureWrapMode.Clamp;
            }
            // For x = 3 on server row y = 0, the source offset is (0 * 16 + 3) * 4 = 12 and the
            // target index is (11 - 1 - 0) * 16 + 3 = 163, the top texture row.
            var px = new Color32[MarkW * MarkH];
            for (int y = 0; y < MarkH; y++)
                for (int x = 0; x < MarkW; x++)
                {
                    int s = (y * MarkW + x) * 4;
                    // Blue, green and red are taken from offsets 0, 1 and 2; the fourth byte is
                    // ignored and alpha is forced to 255.
                    px[(MarkH - 1 - y) * MarkW + x] = new Color32(raw[s + 2], raw[s + 1], raw[s], 255);
                }
            tex.SetPixels32(px);
            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            tex.Apply(false, false);
            // The raw bytes are kept alongside so MyMarkRaw can return them.
            marks[clubId] = (ver, raw, tex);
            MarkChanged?.Invoke(clubId);
        }

        // --- State ----------------------------------------------------------------------

        static int ownerChaNum;
        /// <summary>
        /// True between the first and the final page of a paged roster; see HandleMembers.
        /// </summary>
        static bool membersReceiving;

        /// <summary>
        /// 0 means no club; InClub and most checks key off this.
        /// </summary>
        public static int ClubId { get; private set; }
        public static string ClubName { get; private set; } = string.Empty;
        public static int MasterChaNum { get; private set; }
        public static string MasterName { get; private set; } = string.Empty;
        public static int MasterLevel { get; private set; }
        public static int DeputyChaNum { get; private set; }
        public static int Rank { get; private set; }
        public static int MaxMember { get; private set; }
        public static long OrganizeUnix { get; private set; }
        public static long DissolutionUnix { get; private set; }
        public static long AuthorityUnix { get; private set; }
        public static long NoticeUnix { get; private set; }
        public static string Notice { get; private set; } = string.Empty;
        public static string NoticeBy { get; private set; } = string.Empty;
        public static int MyGrade { get; private set; }
        public static string MyNick { get; private set; } = string.Empty;
        public static int BattleWin { get; private set; }
        public static int BattleDraw { get; private set; }
        public static int BattleLose { get; private set; }

        public static int AllianceChiefId { get; private set; }     // the chief club's id; 0 = none

        /// <summary>
        /// These three come from the full storage packet; money and income are also replaced by
        /// storage update kind 2.
        /// </summary>
        public static long StorageMoney { get; private set; }
        public static long IncomeMoney { get; private set; }
        /// <summary>
        /// The count the server sent; only the first six channels can be held in Storage.
        /// </summary>
        public static int StorageChannels { get; private set; }

        public static bool InClub => ClubId != 0;

        /// <summary>
        /// Compares the club master with the logged-in character.
        /// </summary>
        public static bool IsMaster => InClub && MasterChaNum == GameSession.ChaNum;

        public static bool HasAuth(uint flag)
        {
            // The master passes every check; anyone else needs a received grade at a valid index
            // with the bit set. A grade not yet received gives false.
            return IsMaster || (MyGrade >= 0 && MyGrade < Grades.Length && Grades[MyGrade] != null
                                && (Grades[MyGrade].Flag & flag) != 0u);
        }

        /// <summary>
        /// Order of arrival; a re-added member moves to the end.
        /// </summary>
        public static readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// Indexed by grade number 0 to 9; MyGrade selects the caller's own entry.
        /// </summary>
        public static readonly Grade[] Grades = new Grade[10];       // null = not yet received
        public static readonly List<AllianceClub> Alliance = new List<AllianceClub>();   // extra clubs, not the chief
        /// <summary>
        /// Fixed at six channels; Reset and HandleStorage clear the lists but never replace them.
        /// </summary>
        public static readonly List<StorageItem>[] Storage = NewStorage();          // one list per channel

        /// <summary>
        /// Runs once for the readonly field; every channel starts as an empty list.
        /// </summary>
        static List<StorageItem>[] NewStorage()
        {
            var a = new List<StorageItem>[6];
            for (int i = 0; i < a.Length; i++) a[i] = new List<StorageItem>();
            return a;
        }

        /// <summary>
        /// Linear scan that returns the first match or null.
        /// </summary>
        public static Member Find(int chaNum)
        {
            foreach (var m in Members) if (m.ChaNum == chaNum) return m;
            return null;
        }

        // A member of my own guild: from the roster, or from the broadcast tag table.
        public static bool IsClubMate(int chaNum)
        {
            // The roster branch skips the player's own character; the tag branch needs both club
            // ids non-zero and equal.
            if (InClub && chaNum != GameSession.ChaNum && Find(chaNum) != null) return true;
            return tags.TryGetValue(chaNum, out var t) && t.ClubId != 0 && t.ClubId == ClubId;
        }

        // A member of an allied guild, known from the broadcast tag alone.
        public static bool IsAllianceMate(int chaNum)
        {
            // Only meaningful while the own club belongs to an alliance.
            if (!InClub || AllianceChiefId == 0) return false;
            var (club, _, _) = TagOf(chaNum);
            // A character in the own club, or with no tag, is not counted as allied.
            if (club == 0 || club == ClubId) return false;
            if (club == AllianceChiefId) return true;
            // Alliance holds the other member clubs, so the chief is tested separately above.
            foreach (var a in Alliance) if (a.ClubId == club) return true;
            return false;
        }

        // <chaNum, (clubId, clubName, nick)>, broadcast by the server.
        static readonly Dictionary<int, (int ClubId, string ClubName, string Nick)> tags = new Dictionary<int, (int ClubId, string ClubName, string Nick)>();
        /// <summary>
        /// An unknown character yields (0, "", "").
        /// </summary>
        public static (int clubId, string clubName, string nick) TagOf(int chaNum)
            => tags.TryGetValue(chaNum, out var t) ? t : (0, string.Empty, string.Empty);
        /// <summary>
        /// A club id of 0 removes the entry, so the table only holds characters that are in some
        /// club; null strings are stored as empty.
        /// </summary>
        public static void SetTag(int chaNum, int clubId, string clubName, string nick)
        {
            if (clubId == 0) { tags.Remove(chaNum); return; }
            tags[chaNum] = (clubId, clubName ?? string.Empty, nick ?? string.Empty);
        }

        // --- Receive dispatch -------------------------------------------------------------

        public static void OnWorldAttached()
        {
            // The first attach after logging in as a different character wipes all club state; a
            // ChaNum of 0 neither resets nor claims ownership.
            if (GameSession.ChaNum != 0 && ownerChaNum != GameSession.ChaNum)
            {
                Reset();
                ownerChaNum = GameSession.ChaNum;
            }
            // Tags are cleared on every attach; broadcasts in the new world refill them.
            tags.Clear();
            if (!InClub) return;
            // Restores the own nameplate from cached state right away, before the info answer
            // arrives.
            PlayerNameplate.Local?.SetClubTag(MyNick, ClubName, true, ClubId);
            SendInfoReq();
        }

        /// <summary>
        /// Leaves ownerChaNum alone; OnWorldAttached sets it after calling this.
        /// </summary>
        public static void Reset()
        {
            ClubId = 0;
            ClubName = string.Empty;
            Members.Clear();
            Alliance.Clear();
            tags.Clear();
            Vote = null;
            membersReceiving = false;
            // With grades gone, HasAuth is false for non-masters until HandleGrades runs again.
            for (int i = 0; i < Grades.Length; i++) Grades[i] = null;
            for (int i = 0; i < Storage.Length; i++) Storage[i].Clear();
            // The logo caches go too, so a character switch starts clean.
            marks.Clear();
            marksHd.Clear();
            markAskedAt.Clear();
            markHdAskedAt.Clear();
            // Clears the own nameplate tag and then notifies listeners of the empty state.
            PlayerNameplate.Local?.SetClubTag(string.Empty, string.Empty, false, 0);
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns true for every club type it recognises, including the ignored HD change answer,
        /// and false for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CLUB_INFO:           HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MEMBERS:        HandleMembers(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MEMBER_ADD:     HandleMemberAdd(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MEMBER_DEL_BRD: HandleMemberDel(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MEMBER_STATE:   HandleMemberState(payload); return true;
                case NetMsgType.NET_MSG_CLUB_GRADES:         HandleGrades(payload); return true;
                case NetMsgType.NET_MSG_CLUB_FB:             HandleFb(payload); return true;
                case NetMsgType.NET_MSG_CLUB_ASK:            HandleAsk(payload); return true;
                case NetMsgType.NET_MSG_CLUB_NOTICE:         HandleNotice(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MASTER_CHANGE:  HandleMasterChange(payload); return true;
                case NetMsgType.NET_MSG_CLUB_MEMBER_GRADE_BRD: HandleMemberGradeBrd(payload); return true;
                case NetMsgType.NET_MSG_CLUB_DEL:            HandleClubDel(payload); return true;
                case NetMsgType.NET_MSG_CLUB_BRD:            HandleBrd(payload); return true;
                case NetMsgType.NET_MSG_CLUB_STORAGE:        HandleStorage(payload); return true;
                case NetMsgType.NET_MSG_CLUB_STORAGE_UPDATE: HandleStorageUpdate(payload); return true;
                case (NetMsgType)MsgMarkChangeFb:       HandleMarkChangeFb(payload); return true;
                case (NetMsgType)MsgMarkInfoFb:         HandleMarkInfoFb(payload); return true;
                case (NetMsgType)MsgMarkHdInfoFb:   HandleMarkHdInfoFb(payload); return true;
                case (NetMsgType)MsgMarkHdChangeFb: return true;    // nothing to do
                case NetMsgType.NET_MSG_CLUB_VOTE_INFO:           HandleVoteInfo(payload); return true;
                default: return false;
            }
        }

        static void HandleInfo(byte[] p)
        {
            int at = 0;
            // Only the club id is checked; everything after is read unconditionally.
            if (!ReadInt(p, ref at, out int clubId)) return;
            if (clubId == 0) { Reset(); return; }                // not (or no longer) in a club
            ClubId = clubId;
            membersReceiving = false;       // a fresh roster is starting
            // The Read helpers zero their output on failure, so a payload cut short leaves the
            // remaining fields at 0 or empty rather than their old values.
            ReadStr(p, ref at, out string name);
            ClubName = name;
            // Kept to decide at the end whether MasterChanged should fire.
            int beforeMaster = MasterChaNum;
            ReadInt(p, ref at, out int master);
            MasterChaNum = master;
            ReadStr(p, ref at, out string masterName);
            MasterName = masterName;
            ReadInt(p, ref at, out int masterLvl);
            MasterLevel = masterLvl;
            ReadInt(p, ref at, out int deputy);
            DeputyChaNum = deputy;
            ReadInt(p, ref at, out int rank);
            Rank = rank;
            ReadInt(p, ref at, out int markVer);
            // Cached version 3 with markVer 4 sends a request; an equal version or markVer 0 does
            // not. Only the logo is requested here, and the time is stamped so MarkOf waits out
            // the retry window.
            if (markVer > 0 && (!marks.TryGetValue(clubId, out var mk) || mk.Ver < markVer))
            { markAskedAt[clubId] = Time.realtimeSinceStartup; Send((NetMsgType)MsgMarkInfoReq, new Writer().Int(clubId).ToArray()); }
            ReadLong(p, ref at, out long organize);
            OrganizeUnix = organize;
            ReadLong(p, ref at, out long dissolution);
            DissolutionUnix = dissolution;
            ReadLong(p, ref at, out long authority);
            AuthorityUnix = authority;
            ReadInt(p, ref at, out int memberNum);       // ignored: the roster is sent separately
            ReadInt(p, ref at, out int maxMember);
            MaxMember = maxMember;
            ReadInt(p, ref at, out int skip);            // ignored
            ReadLong(p, ref at, out long noticeAt);
            NoticeUnix = noticeAt;
            ReadStr(p, ref at, out string notice);
            Notice = notice;
            ReadStr(p, ref at, out string noticeBy);
            NoticeBy = noticeBy;
            ReadStr(p, ref at, out string noticeByNick);     // ignored
            ReadInt(p, ref at, out int grade);
            MyGrade = grade;
            ReadStr(p, ref at, out string nick);
            MyNick = nick;
            ReadInt(p, ref at, out int allianceChief);
            AllianceChiefId = allianceChief;
            // Cleared before reading, so an info packet without the list leaves no allied clubs.
            Alliance.Clear();
            // A count followed by (id, name, master) triples; the loop stops at the first id that
            // can't be read.
            if (ReadInt(p, ref at, out int allianceNum))
                for (int i = 0; i < allianceNum; i++)
                {
                    if (!ReadInt(p, ref at, out int aid)) break;
                    ReadStr(p, ref at, out string aname);
                    ReadStr(p, ref at, out string amaster);
                    Alliance.Add(new AllianceClub { ClubId = aid, Name = aname, MasterName = amaster });
                }
            // The battle counts are overwritten only when present, unlike the fields above.
            if (ReadInt(p, ref at, out int w)) BattleWin = w;
            if (ReadInt(p, ref at, out int d)) BattleDraw = d;
            if (ReadInt(p, ref at, out int l)) BattleLose = l;
            // The own character is put in the tag table too, so tag lookups see the own club.
            SetTag(GameSession.ChaNum, ClubId, ClubName, MyNick);
            PlayerNameplate.Local?.SetClubTag(MyNick, ClubName, true, ClubId);
            RemotePlayerManager.Instance?.RefreshClubTags();
            Changed?.Invoke();
            // Fires only when both the old and new masters are known and differ, so the first info
            // after login never raises it.
            if (beforeMaster != 0 && master != 0 && beforeMaster != master)
                MasterChanged?.Invoke();
        }

        static void HandleMembers(byte[] p)
        {
            int at = 0;
            // Each page: int total (unused), int count, count member records, an end byte, then
            // one channel int per member read.
            if (!ReadInt(p, ref at, out int total)) return;
            if (!ReadInt(p, ref at, out int count)) return;
            // The first page after HandleInfo or the previous final page clears the roster; later
            // pages append. With pages of 3 and 2 members and the end byte set only on the second,
            // the roster ends with 5 entries.
            if (!membersReceiving) { Members.Clear(); membersReceiving = true; }
            // Channels follow the roster, one per member read.
            var stamped = new List<Member>(Mathf.Max(0, count));
            for (int i = 0; i < count; i++)
            {
                var m = ReadMember(p, ref at);
                if (m == null) break;
                Members.Add(m);
                stamped.Add(m);
            }
            // A missing end byte leaves receiving on, so the next page appends rather than
            // clearing.
            if (ReadByte(p, ref at, out byte ended) && ended != 0) membersReceiving = false;
            // Channels are matched by position to the members read from this page only; a short
            // list leaves the rest at 0.
            for (int i = 0; i < stamped.Count && ReadInt(p, ref at, out int ch); i++)
                stamped[i].Channel = ch;
            Changed?.Invoke();
        }

        static void HandleMemberAdd(byte[] p)
        {
            int at = 0;
            // The member record is required; the trailing channel is optional.
            var m = ReadMember(p, ref at);
            if (m == null) return;
            if (ReadInt(p, ref at, out int ch)) m.Channel = ch;     // already online
            var existing = Find(m.ChaNum);
            if (existing != null) Members.Remove(existing);         // reconnect, update in place
            // Appended whether new or replacing an old entry, so a returning member moves to the
            // end of the roster.
            Members.Add(m);
            Changed?.Invoke();
        }

        static void HandleMemberDel(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            // The secede flag and the name are skipped; only the id is used.
            ReadByte(p, ref at, out _);          // secede
            ReadStr(p, ref at, out _);           // name
            var m = Find(chaNum);
            if (m != null) Members.Remove(m);
            Changed?.Invoke();
        }

        static void HandleMemberState(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            ReadByte(p, ref at, out byte online);
            ReadInt(p, ref at, out int mapId);
            ReadInt(p, ref at, out int level);
            // The channel is optional; without it an online member keeps the channel it had.
            bool chOk = ReadInt(p, ref at, out int ch);
            var m = Find(chaNum);
            if (m != null)
            {
                bool wasOnline = m.Online;
                m.Online = online != 0;
                m.MapId = mapId;
                m.Level = level;
                // Online with channel 5 sets 5; online with no channel keeps the old one; offline
                // always sets 0.
                if (chOk || !m.Online) m.Channel = m.Online ? ch : 0;   // offline entries carry none
                if (wasOnline && !m.Online) m.LastPlayUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            // Fired even when the character isn't in the roster.
            Changed?.Invoke();
        }

        static void HandleGrades(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int count)) return;
            // At most ten entries are read, whatever count says.
            for (int i = 0; i < count && i < Grades.Length; i++)
            {
                if (!ReadInt(p, ref at, out int index)) break;
                ReadUInt(p, ref at, out uint flag);
                ReadStr(p, ref at, out string name);
                // Each entry carries its own index, so entries may arrive in any order; an index
                // outside 0 to 9 is read past but discarded, and grades not mentioned keep their
                // previous values.
                if (index >= 0 && index < Grades.Length)
                    Grades[index] = new Grade { Index = index, Flag = flag, Name = name };
            }
            Changed?.Invoke();
        }

        static void HandleFb(byte[] p)
        {
            int at = 0;
            // Payload: int kind, int code, long value, string text; value and text default to 0
            // and empty when absent.
            if (!ReadInt(p, ref at, out int kind)) return;
            if (!ReadInt(p, ref at, out int code)) return;
            ReadLong(p, ref at, out long value);
            ReadStr(p, ref at, out string text);
            string line = FbText(kind, code, value, text);
            // FbText returns empty for an unknown kind, so such feedback is dropped silently.
            if (string.IsNullOrEmpty(line)) return;
            // Success lines use the guild colour, everything else the refusal colour.
            if (IsOkCode(kind, code)) Print(line); else Refuse(line);
        }

        static void HandleAsk(byte[] p)
        {
            int at = 0;
            // The sender and kind are required; the names default to empty.
            if (!ReadInt(p, ref at, out int fromChaNum)) return;
            if (!ReadInt(p, ref at, out int kind)) return;
            ReadStr(p, ref at, out string fromName);
            ReadStr(p, ref at, out string clubName);
            AskReceived?.Invoke(fromChaNum, kind, fromName, clubName);
        }

        static void HandleNotice(byte[] p)
        {
            int at = 0;
            // The timestamp is required; notice text and author default to empty.
            if (!ReadLong(p, ref at, out long unix)) return;
            ReadStr(p, ref at, out string notice);
            ReadStr(p, ref at, out string by);
            NoticeUnix = unix;
            Notice = notice;
            NoticeBy = by;
            Changed?.Invoke();
        }

        static void HandleMasterChange(byte[] p)
        {
            int at = 0;
            // The new master's id is required; level and name default to 0 and empty.
            if (!ReadInt(p, ref at, out int master)) return;
            ReadInt(p, ref at, out int level);
            ReadStr(p, ref at, out string name);
            bool changed = MasterChaNum != master;
            MasterChaNum = master;
            MasterName = name;
            MasterLevel = level;
            var newMaster = Find(master);
            // Grade 0 is written as the master's grade here.
            if (newMaster != null) newMaster.Grade = 0;     // now the master
            Changed?.Invoke();
            // Fires only when the id actually differs from the current master.
            if (changed) MasterChanged?.Invoke();
        }

        /// <summary>
        /// Null until the first vote packet arrives; ClearVote drops it again.
        /// </summary>
        public static VoteState Vote { get; private set; }
        public static event Action VoteChanged;
        public static event Action MasterChanged;
        public static void ClearVote() { Vote = null; }
        /// <summary>
        /// Only set to true, on the first vote packet; nothing in this class sets it back.
        /// </summary>
        public static bool VoteSupported { get; private set; }
        public static event Action VoteSupportChanged;

        /// <summary>
        /// Starts far in the past so the first probe goes out immediately.
        /// </summary>
        static float voteProbeAt = -999f;

        // A server without vote support never answers; probe at most once per 30 s.
        public static void ProbeVoteSupport()
        {
            // A probe at t = 40 s blocks further probes until t = 70 s; once supported, or outside
            // a club, nothing is sent.
            if (VoteSupported || !InClub || Time.realtimeSinceStartup - voteProbeAt < 30f) return;
            voteProbeAt = Time.realtimeSinceStartup;
            SendVoteReq(VoteOpStatus);
        }

        /// <summary>
        /// The body is the op byte alone (1 byte) or, for a cast, the op byte plus the candidate id
        /// (5 bytes).
        /// </summary>
        public static void SendVoteReq(byte op, int candidateChaNum = 0)
        {
            var w = new Writer().Byte(op);
            if (op == VoteOpCast) w.Int(candidateChaNum);
            Send(NetMsgType.NET_MSG_CLUB_VOTE_REQ, w.ToArray());
        }

        static void HandleVoteInfo(byte[] payload)
        {
            // A new object each time, so listeners holding the previous Vote keep an unchanged
            // copy.
            var v = new VoteState();
            int at = 0;
            // The version byte is required; every later field keeps its default when the payload
            // ends early.
            if (!ReadByte(payload, ref at, out byte ver)) return;
            v.Ver = ver;
            if (ReadByte(payload, ref at, out byte open)) v.Open = open != 0;
            if (ReadInt(payload, ref at, out int mc)) v.MasterChaNum = mc;
            if (ReadStr(payload, ref at, out string mn)) v.MasterName = mn;
            if (ReadInt(payload, ref at, out int moh)) v.MasterOfflineHours = moh;
            if (ReadInt(payload, ref at, out int od)) v.OfflineDays = od;
            if (ReadInt(payload, ref at, out int vn)) v.VotesNeeded = vn;
            if (ReadInt(payload, ref at, out int me)) v.MyVoteChaNum = me;
            if (ReadByte(payload, ref at, out byte can)) v.CanVote = can != 0;
            if (ReadStr(payload, ref at, out string reason)) v.Reason = reason;

            // Trailing block, so a payload without it still yields the state above.
            if (payload != null && at + 2 <= payload.Length)
            {
                // Candidate count is an unsigned 16-bit value.
                int n = BitConverter.ToUInt16(payload, at); at += 2;
                bool ok = true;
                for (int i = 0; i < n; i++)
                {
                    var c = new VoteCandidate();
                    // Reads one candidate in wire order; a short record stops the loop, keeps the
                    // candidates already added and skips Message.
                    if (!ReadInt(payload, ref at, out c.ChaNum) || !ReadStr(payload, ref at, out c.Name)
                        || !ReadInt(payload, ref at, out c.Level) || !ReadByte(payload, ref at, out var cls)
                        || !ReadInt(payload, ref at, out c.Votes) || !ReadByte(payload, ref at, out var el)
                        || !ReadStr(payload, ref at, out c.Note)) { ok = false; break; }
                    c.ClassIndex = cls;
                    c.Eligible = el != 0;
                    v.Candidates.Add(c);
                }
                // The message is read only after a complete candidate list.
                if (ok && ReadStr(payload, ref at, out string msg)) v.Message = msg;
            }

            Vote = v;
            // The support event fires once, the first time any vote state arrives.
            if (!VoteSupported) { VoteSupported = true; VoteSupportChanged?.Invoke(); }
            VoteChanged?.Invoke();
            // A non-empty message is also shown as a notice, passed through Tr.Server.
            if (!string.IsNullOrEmpty(v.Message))
                RanHudMobile.Instance?.ShowNotice(Tr.Server(v.Message));
        }

        static void HandleMemberGradeBrd(byte[] p)
        {
            int at = 0;
            // Both ids are required; the roster entry and the own grade are updated independently.
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int grade)) return;
            var m = Find(chaNum);
            if (m != null) m.Grade = grade;
            // Keeps MyGrade, and with it HasAuth, in step when the own grade changes.
            if (chaNum == GameSession.ChaNum) MyGrade = grade;
            Changed?.Invoke();
        }

        static void HandleClubDel(byte[] p)
        {
            // The payload is not read; the club state is wiped first and then the message is
            // printed.
            Reset();
            Print(RanGameWord.Get("WB_CLUBWINDOW_NO_REGISTED_CLUB", 0));
        }

        static void HandleBrd(byte[] p)
        {
            int at = 0;
            // The character and club ids are required; name and nick default to empty.
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int clubId)) return;
            ReadStr(p, ref at, out string clubName);
            ReadStr(p, ref at, out string nick);
            // A club id of 0 removes the character's tag.
            SetTag(chaNum, clubId, clubName, nick);
            // My own tag also updates this player's nameplate.
            if (chaNum == GameSession.ChaNum)
            {
                MyNick = nick;
                PlayerNameplate.Local?.SetClubTag(nick, clubName, clubId != 0, clubId);
            }
            // Only the one remote player named in the broadcast is refreshed.
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshClubTag();
        }

        /// <summary>
        /// Payload: long money, long income, int channels, then per channel an int count and that
        /// many item records.
        /// </summary>
        static void HandleStorage(byte[] p)
        {
            int at = 0;
            if (!ReadLong(p, ref at, out long money)) return;
            if (!ReadLong(p, ref at, out long income)) return;
            if (!ReadInt(p, ref at, out int channels)) return;
            StorageMoney = money;
            IncomeMoney = income;
            StorageChannels = channels;
            // All six lists are cleared first, so channels not sent end up empty.
            for (int i = 0; i < Storage.Length; i++) Storage[i].Clear();
            // Channels beyond the six lists are not read.
            for (int ch = 0; ch < channels && ch < Storage.Length; ch++)
            {
                if (!ReadInt(p, ref at, out int count)) break;
                for (int i = 0; i < count; i++)
                {
                    // A record that fails to parse ends that channel; reading continues with the
                    // next channel's count.
                    if (!WorldNet.TryReadItemRecord(p, ref at, -1, out var item)) break;
                    Storage[ch].Add(new StorageItem { Item = item });
                }
            }
            StorageChanged?.Invoke();
        }

        static void HandleStorageUpdate(byte[] p)
        {
            int at = 0;
            // Kind 0 adds an item record, 1 removes by guid, 2 replaces money and income; other
            // kinds only notify.
            if (!ReadInt(p, ref at, out int kind)) return;
            if (!ReadInt(p, ref at, out int channel)) return;
            if (kind == 0)          // in
            {
                // The record is read before the channel is checked, so an out-of-range channel
                // discards a valid item.
                if (WorldNet.TryReadItemRecord(p, ref at, -1, out var item) && channel >= 0 && channel < Storage.Length)
                    Storage[channel].Add(new StorageItem { Item = item });
            }
            else if (kind == 1)     // out
            {
                // A missing guid still notifies listeners, then returns without removing anything.
                if (!ReadLong(p, ref at, out long guid)) { StorageChanged?.Invoke(); return; }
                if (channel >= 0 && channel < Storage.Length)
                    Storage[channel].RemoveAll(s => s.Item.Guid == guid);
            }
            else if (kind == 2)
            {
                // These reads are unchecked: a missing value becomes 0.
                ReadLong(p, ref at, out long m);
                ReadLong(p, ref at, out long i);
                StorageMoney = m;
                IncomeMoney = i;
            }
            StorageChanged?.Invoke();
        }

        // ===== Requests =================================================================

        public static void CreateClub(int npcGaeaId, string name)
            => Send(NetMsgType.NET_MSG_CLUB_NEW, new Writer().Int(npcGaeaId).Str(name).ToArray());

        /// <summary>
        /// Empty body; the answer arrives as NET_MSG_CLUB_INFO and goes through HandleInfo.
        /// </summary>
        public static void SendInfoReq() => Send(NetMsgType.NET_MSG_CLUB_INFO_REQ, Array.Empty<byte>());

        /// <summary>
        /// Body: int chaNum then the name string; null becomes empty.
        /// </summary>
        public static void InviteMember(int chaNum, string name)
            => Send(NetMsgType.NET_MSG_CLUB_MEMBER_REQ, new Writer().Int(chaNum).Str(name ?? string.Empty).ToArray());

        /// <summary>
        /// Body: int masterChaNum then one byte, 1 for accept and 0 for refuse.
        /// </summary>
        public static void AnswerJoin(int masterChaNum, bool ok)
            => Send(NetMsgType.NET_MSG_CLUB_MEMBER_ANS, new Writer().Int(masterChaNum).Byte(ok ? (byte)1 : (byte)0).ToArray());

        public static void KickMember(int chaNum)
            => Send(NetMsgType.NET_MSG_CLUB_MEMBER_DEL, new Writer().Int(chaNum).ToArray());

        public static void Leave() => Send(NetMsgType.NET_MSG_CLUB_SECEDE, Array.Empty<byte>());

        /// <summary>
        /// Body is the target character id alone.
        /// </summary>
        public static void HandOver(int chaNum)
            => Send(NetMsgType.NET_MSG_CLUB_AUTHORITY_REQ, new Writer().Int(chaNum).ToArray());

        public static void AnswerHandOver(bool ok)
            => Send(NetMsgType.NET_MSG_CLUB_AUTHORITY_ANS, new Writer().Byte(ok ? (byte)1 : (byte)0).ToArray());

        public static void RankUp(int npcGaeaId)
            => Send(NetMsgType.NET_MSG_CLUB_RANK_UP, new Writer().Int(npcGaeaId).ToArray());

        public static void SetNick(string nick)
            => Send(NetMsgType.NET_MSG_CLUB_NICK, new Writer().Str(nick ?? string.Empty).ToArray());

        public static void SetNotice(string notice)
            => Send(NetMsgType.NET_MSG_CLUB_NOTICE_REQ, new Writer().Str(notice ?? string.Empty).ToArray());

        public static void SetMemberGrade(int chaNum, int grade)
            => Send(NetMsgType.NET_MSG_CLUB_MEMBER_GRADE, new Writer().Int(chaNum).Int(grade).ToArray());

        public static void SetGradeName(int index, string name)
            => Send(NetMsgType.NET_MSG_CLUB_GRADE_NAME, new Writer().Int(index).Str(name ?? string.Empty).ToArray());

        /// <summary>
        /// Body is 12 bytes: the int 1, then the grade index and the flag bits.
        /// </summary>
        public static void SetGradeFlag(int index, uint flag)
            => Send(NetMsgType.NET_MSG_CLUB_GRADE_FLAGS, new Writer().Int(1).Int(index).UInt(flag).ToArray());

        // cancel: true withdraws the pending dissolution, false starts the timer.
        public static void DissolveClub(bool cancel)
            => Send(NetMsgType.NET_MSG_CLUB_DISSOLVE_REQ, new Writer().Byte(cancel ? (byte)1 : (byte)0).ToArray());

        /// <summary>
        /// Body is the NPC's id; the contents come back as NET_MSG_CLUB_STORAGE.
        /// </summary>
        public static void StorageReq(int npcGaeaId)
            => Send(NetMsgType.NET_MSG_CLUB_STORAGE_REQ, new Writer().Int(npcGaeaId).ToArray());

        /// <summary>
        /// Body is 12 bytes: channel then guid.
        /// </summary>
        public static void StorageToInven(int channel, long guid)
            => Send(NetMsgType.NET_MSG_CLUB_STORAGE_TO_INVEN, new Writer().Int(channel).Long(guid).ToArray());

        /// <summary>
        /// Body is 16 bytes: channel, guid, then count.
        /// </summary>
        public static void InvenToStorage(int channel, long guid, int count)
            => Send(NetMsgType.NET_MSG_CLUB_INVEN_TO_STORAGE, new Writer().Int(channel).Long(guid).Int(count).ToArray());

        public static void StorageSaveMoney(long money)
            => Send(NetMsgType.NET_MSG_CLUB_STORAGE_SAVE_MONEY, new Writer().Long(money).ToArray());

        public static void StorageDrawMoney(long money)
            => Send(NetMsgType.NET_MSG_CLUB_STORAGE_DRAW_MONEY, new Writer().Long(money).ToArray());

        /// <summary>
        /// Body is the target character id alone.
        /// </summary>
        public static void AllianceReq(int chaNum)
            => Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_REQ, new Writer().Int(chaNum).ToArray());

        /// <summary>
        /// Body: the requester's character id then one byte, 1 for accept and 0 for refuse.
        /// </summary>
        public static void AnswerAlliance(int reqChaNum, bool ok)
            => Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_ANS, new Writer().Int(reqChaNum).Byte(ok ? (byte)1 : (byte)0).ToArray());

        /// <summary>
        /// Body is the club id to remove from the alliance.
        /// </summary>
        public static void AllianceDel(int clubId)
            => Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_DEL_REQ, new Writer().Int(clubId).ToArray());

        public static void AllianceSec() => Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_SEC_REQ, Array.Empty<byte>());

        public static void AllianceDis() => Send(NetMsgType.NET_MSG_CLUB_ALLIANCE_DIS_REQ, Array.Empty<byte>());

        static void Send(NetMsgType type, byte[] body)
        {
            // Without a NetworkManager instance the request is dropped silently.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>
        /// Code 1 is success for every kind; for dissolution, code 2 also counts as success.
        /// </summary>
        static bool IsOkCode(int kind, int code) => code == 1
                                                 || (kind == KindDis && code == 2);

        /// <summary>
        /// Looks up a roster name by id, or empty when the character isn't listed.
        /// </summary>
        static string MemberName(long chaNum)
        {
            foreach (var m in Members) if (m.ChaNum == chaNum) return m.Name;
            return string.Empty;
        }

        /// <summary>
        /// Maps a feedback kind and code to display text; value and text are inserted where a
        /// template uses them, and an unknown kind gives an empty string.
        /// </summary>
        static string FbText(int kind, int code, long value, string text)
        {
            switch (kind)
            {
                case KindNew:
                    switch (code)
                    {
                        // The packet's text is passed to RanTextFormat.Boost together with the
                        // template.
                        case 1: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_NEW_FB_OK"), text);
                        case 2: return RanGameText.Get("EMCLUB_NEW_FB_ALREADY");
                        case 3: return RanGameText.Get("EMCLUB_NEW_FB_NOTMASTER");
                        case 4: return RanGameText.Get("EMCLUB_NEW_FB_NOTMEMBER");
                        case 5: return RanGameText.Get("EMCLUB_NEW_FB_NOTEXIST_MEM");
                        case 6: return RanGameText.Get("EMCLUB_NEW_FB_MEM_ALREADY");
                        case 7: return RanGameText.Get("EMCLUB_NEW_FB_MASTER_LVL");
                        // Every "%d" in the template is replaced with value.
                        case 9: return RanGameText.Get("EMCLUB_NEW_FB_NOTMONEY").Replace("%d", value.ToString());
                        case 10: return RanGameText.Get("EMCLUB_NEW_FB_NAME");
                        case 11: return RanGameText.Get("EMCLUB_NEW_FB_BADNAME");
                        case 12: return RanGameText.Get("EMCLUB_NEW_FB_OTHERSCHOOL");
                        case 13: return RanGameText.Get("EMCLUB_NEW_FB_THAICHAR_ERROR");
                        default: return RanGameText.Get("EMCLUB_NEW_FB_FAIL");
                    }
                case KindDis:
                    return code == 1 ? RanGameText.Get("EMCLUB_DIS_FB_OK")
                         : code == 2 ? RanGameText.Get("EMCLUB_DIS_FB_CANCEL")
                         : RanGameText.Get("EMCLUB_DIS_FB_FAIL");
                case KindMemberReq:
                    switch (code)
                    {
                        case 1: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_MEMBER_REQ_FB_OK"), text);
                        case 2: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_MEMBER_REQ_FB_REFUSE"), text);
                        case 3: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_MEMBER_REQ_FB_ALREADY"), text);
                        case 4: return RanGameText.Get("EMCLUB_MEMBER_REQ_FB_MAXNUM");
                        // The template is rewritten so the count reads in hours, then "%d" gets
                        // value, with 0 or less shown as 1.
                        case 5: return RanGameText.Get("EMCLUB_MEMBER_REQ_FB_SECEDED")
                            .Replace("%d วัน", "%d ชั่วโมง").Replace("%1% days", "%d hour(s)").Replace("%d", (value > 0 ? value : 1).ToString());
                        case 6: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_MEMBER_REQ_FB_OTHERSCHOOL"), text);
                        case 7: return RanGameText.Get("EMCLUB_MEMBER_REQ_FB_CLUBBATTLE");
                        case 8: return RanGameText.Get("EMCLUB_MEMBER_REQ_FB_NOT_SAME_COUNTRY");
                        case 9: return RanGameText.Get("EMCLUB_MEMBER_REQ_FB_NONEXISTENT");
                        default: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_MEMBER_REQ_FB_FAIL"), text);
                    }
                case KindMemberDel:
                    return code == 1 ? RanGameText.Get("EMCLUB_MEMBER_DEL_FB_OK") : RanGameText.Get("EMCLUB_MEMBER_DEL_FB_FAIL");
                case KindSecede:
                    return RanGameText.Get(code == 1 ? "EMCLUB_MEMBER_SECEDE_FB_OK" : "EMCLUB_MEMBER_SECEDE_FB_FAIL");
                case KindAuthority:
                    switch (code)
                    {
                        // value is treated as a character id and resolved to a name through the
                        // roster; a member not listed gives an empty name.
                        case 1: return RanTextFormat.Boost(RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_OK"), GameSession.Name, MemberName(value));
                        case 2: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_REFUSE");
                        case 3: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_NOMASTER");
                        case 4: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_NOONLINE");
                        case 5: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_ALLIANCE");
                        case 6: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_CLUBBATTLE");
                        case 7: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_CONFING");
                        case 8:   // value = unix time the window opens; round UP, never under-report
                        {
                            long left = value - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            // Rounds up: 3601 seconds left gives (3601 + 3599) / 3600 = 2 hours;
                            // 3600 gives 1; a time already passed also gives 1.
                            long hours = left > 0 ? (left + 3599) / 3600 : 1;
                            return RanTextFormat.Boost(RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_TIME"), hours);
                        }
                        case 9: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_GUIDNBATTLE");
                        case 10: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_CDMBATTLE");
                        case 11: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_OFF");
                        default: return RanGameText.Get("EMCLUB_AUTHORITY_REQ_FB_FAIL");
                    }
                case KindRank:
                    switch (code)
                    {
                        case 1: return RanGameText.Get("EMCLUB_RANK_FB_OK");
                        case 2: return RanGameText.Get("EMCLUB_RANK_FB_MAX");
                        case 3: return RanGameText.Get("EMCLUB_RANK_FB_MASTER_LVL").Replace("%d", value.ToString());
                        case 4: return RanGameText.Get("EMCLUB_RANK_FB_AVER_LIVING").Replace("%d", value.ToString());
                        // "N0" formats with group separators and no decimals, for example
                        // 1,500,000.
                        case 5: return RanGameText.Get("EMCLUB_RANK_FB_NOTMONEY").Replace("%d", value.ToString("N0"));
                        default: return RanGameText.Get("EMCLUB_RANK_FB_FAIL");
                    }
                case KindNick:
                    if (code == 1) return RanGameText.Get("EMCLUB_MEMBER_NICK_FB_OK");
                    return code == 2 ? RanGameText.Get("EMCLUB_MEMBER_NICK_FB_BADNAME") : RanGameText.Get("EMCLUB_MEMBER_NICK_FB_FAIL");
                case KindNotice:
                    if (code == 1) return RanGameText.Get("EMCLUB_NOTICE_FB_OK");
                    return code == 2 ? RanGameText.Get("EMCLUB_NOTICE_FB_NOTMATER") : RanGameText.Get("EMCLUB_NOTICE_FB_FAIL");
                case KindStorageUser:
                    // Someone else is already using the guild storage.
                    return string.IsNullOrEmpty(text)
                        ? Tr.T("มีสมาชิกคนอื่นกำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง")
                        : Tr.F("{0} กำลังใช้คลังสโมสรอยู่ ลองใหม่อีกครั้งภายหลัง", text);
                case KindAllianceReq:
                    switch (code)
                    {
                        case 1: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_OK");
                        case 2: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_NOTMASTER");
                        case 3: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_NOTCHIEF");
                        case 4: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_TARNOTMASTER");
                        case 5: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_ALREADY");
                        case 6: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_SAMECLUB");
                        case 7: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_MAX");
                        case 8: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_REFUSE");
                        case 12: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_OTHERSCHOOL");
                        case 19: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_NO_AUTHORITY");
                        default: return RanGameText.Get("EMCLUB_ALLIANCE_REQ_FB_FAIL");
                    }
                // Codes 1 and 2 both choose the OK text.
                case KindAllianceDel: return RanGameText.Get(code == 1 || code == 2 ? "EMCLUB_ALLIANCE_DEL_FB_OK" : "EMCLUB_ALLIANCE_DEL_FB_FAIL");
                case KindAllianceSec: return RanGameText.Get(code == 1 ? "EMCLUB_ALLIANCE_SEC_FB_OK" : "EMCLUB_ALLIANCE_SEC_FB_FAIL");
                case KindAllianceDis: return RanGameText.Get(code == 1 ? "EMCLUB_ALLIANCE_DIS_FB_OK" : "EMCLUB_ALLIANCE_DIS_FB_FAIL");
                // An empty result makes HandleFb print nothing.
                default: return string.Empty;
            }
        }

        // Success lines go to chat in the guild colour and show as a notice.
        static void Print(string text)
        {
            // Empty text is ignored; otherwise the line goes to chat wrapped in a colour tag and
            // also shows as a notice.
            if (string.IsNullOrEmpty(text)) return;
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Guild);
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        // Failure lines, in the refusal colour.
        static void Refuse(string text)
        {
            // Same as Print except for the colour.
            if (string.IsNullOrEmpty(text)) return;
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        // ===== Reading ==================================================================

        internal sealed class Writer
        {
            /// <summary>
            /// Collects the body in a growing list; each value is appended in BitConverter's byte
            /// order.
            /// </summary>
            readonly List<byte> bytes = new List<byte>(64);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer UShort(ushort v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Bytes(byte[] b) { bytes.AddRange(b); return this; }
            public Writer UInt(uint v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            /// <summary>
            /// Strings are written as a ushort byte count followed by UTF-8 bytes: "abc" becomes 5
            /// bytes, 3 then 0 then the three letters; null writes a zero length.
            /// </summary>
            public Writer Str(string s)
            {
                var a = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Longer input is cut to 65535 bytes so the length fits the ushort.
                if (a.Length > 65535) Array.Resize(ref a, 65535);
                bytes.AddRange(BitConverter.GetBytes((ushort)a.Length));
                bytes.AddRange(a);
                return this;
            }
            public byte[] ToArray() => bytes.ToArray();
        }

        static Member ReadMember(byte[] p, ref int at)
        {
            // Any field that can't be read makes the whole record null, and callers stop at that
            // point.
            var m = new Member();
            if (!ReadInt(p, ref at, out m.ChaNum)) return null;
            if (!ReadInt(p, ref at, out m.ClassIndex)) return null;
            if (!ReadInt(p, ref at, out m.Level)) return null;
            if (!ReadInt(p, ref at, out m.Grade)) return null;
            if (!ReadInt(p, ref at, out m.MapId)) return null;
            if (!ReadByte(p, ref at, out byte online)) return null;
            m.Online = online != 0;
            if (!ReadLong(p, ref at, out m.LastPlayUnix)) return null;
            if (!ReadStr(p, ref at, out m.Name)) return null;
            if (!ReadStr(p, ref at, out m.Nick)) return null;
            return m;
        }

        /// <summary>
        /// Each reader zeroes its output first, checks that enough bytes remain, and only then
        /// advances at; a null payload fails without throwing.
        /// </summary>
        static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }

        static bool ReadUInt(byte[] p, ref int at, out uint v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToUInt32(p, at); at += 4;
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
        /// A ushort byte count followed by UTF-8 bytes; with 6 bytes remaining and a length of 5,
        /// at moves by 7 in total. A count larger than what remains fails and leaves at just past
        /// the length.
        /// </summary>
        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            // A zero length succeeds and yields an empty string.
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }
    }
}
