/*
 * Builds and redraws the club window from the static state in RanClubClient, RanClubBattleClient
 * and RanClubWarClient, and turns taps into requests on those clients. Each redraw goes through
 * Refresh, which picks the active tab pane, destroys its children and rebuilds them from scratch,
 * so panes hold no state of their own beyond a few selection fields (page, grade, channel, war).
 * Refresh runs on tab clicks, on local paging, and on client change events, which are subscribed
 * only while the component is enabled. Popups (action sheets, confirmations, text entry) share the
 * single `sheet` overlay field, so opening one always closes the previous one first.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Club window with information, management, storage and battle tabs.
    ///
    /// All data comes from RanClubClient: it echoes what the server says about our own club and
    /// only reports actions back (invite, grade change, notice, storage, dissolve...).
    /// </summary>
    public sealed class RanClubWindow : RanAtlasWindow
    {
        /// <summary>
        /// Single lazily created window shared by the static entry points Toggle and OpenStorage.
        /// </summary>
        private static RanClubWindow instance;

        protected override string Title { get { return RanGameWord.Get("CLUB_WINDOW_NAME_STATIC"); } }

        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.84f; } }

        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowBack = new Color(0.140f, 0.145f, 0.160f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Online = new Color(0.36f, 0.86f, 0.30f);
        private static readonly Color Offline = new Color(0.45f, 0.45f, 0.48f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);

        /// <summary>
        /// One bit per club authority. An index in AuthFlags pairs with the same index in AuthDesc,
        /// and the same bits are checked through HasAuth elsewhere in this window: 2 kick, 4 notice
        /// edit, 8 emblem edit, 64 grade change, 128 take items, 256 locker money.
        /// </summary>
        private static readonly uint[] AuthFlags = { 1u, 2u, 4u, 8u, 16u, 32u, 64u, 128u, 256u, 512u, 1024u, 2048u };
        private static readonly string[] AuthDesc = {
            "ชวนสมาชิก", "ไล่สมาชิก", "แก้ประกาศ", "แก้ตราคลับ", "สิทธิ์ CDM", "อัพยศคลับ",
            "แก้ยศสมาชิก", "ใช้ล็อกเกอร์", "เงินล็อกเกอร์", "จับพันธมิตร", "เลิกพันธมิตร", "ศึกคลับ/เสียบคอม"
        };

        /// <summary>
        /// Used only in the leave confirmation text; the block itself is not enforced here.
        /// </summary>
        private const int LeaveJoinBlockHours = 1;
        /// <summary>
        /// Rows per page in the member list; it also caps the deposit picker page.
        /// </summary>
        private const int PageSize = 6;

        /// <summary>
        /// Layout constants in unscaled design units. Each pane is placed at BodyY below the tabs
        /// and fills the rest: 520 - 2*8 = 504 wide and 400 - 40 - 8 = 352 high.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f, Height = 400f, Pad = 8f;
            public const float TabY = 4f, TabH = 30f, TabW = 110f;
            public const float BodyY = 40f;
        }

        /// <summary>
        /// Tab indices are 0 information, 1 management, 2 storage, 3 battle; `tab` selects among
        /// them.
        /// </summary>
        private readonly RectTransform[] tabButtons = new RectTransform[4];
        private readonly System.Collections.Generic.List<RectTransform> spawned = new System.Collections.Generic.List<RectTransform>();
        private int tab;

        private RectTransform infoPane;
        private RectTransform mgmtPane;
        private RectTransform lockerPane;
        private RectTransform battlePane;
        private Text headerText;
        private Text noticeText;
        private Text emptyText;
        private RectTransform sheet;
        private int memberPage;

        /// <summary>Toggle from the HUD club button.</summary>
        public static void Toggle(Transform canvas)
        {
            // Creates the window on first use. After toggling, an open window asks the server for
            // fresh club info and draws what is already cached meanwhile.
            if (instance == null) instance = Create<RanClubWindow>(canvas);
            instance.Toggle();
            if (instance.IsOpen)
            {
                RanClubClient.SendInfoReq();
                instance.Refresh();
            }
        }

        /// <summary>Open straight onto the locker tab (NPC dialogue OPEN_CLUB_STORAGE).</summary>
        public static void OpenStorage(Transform canvas, int npcGaeaId)
        {
            // Sets the NPC id and tab before Show so the first Refresh builds the locker pane. The
            // id stays in storageNpc, which BuildLocker uses to request storage contents.
            if (instance == null) instance = Create<RanClubWindow>(canvas);
            instance.storageNpc = npcGaeaId;
            instance.tab = 2;
            instance.Show();
            instance.Refresh();
        }

        protected override void BuildContent()
        {
            // Full-size background behind the tabs and panes; raycastTarget is off so it never
            // swallows taps meant for the controls above it.
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backFill = back.gameObject.AddComponent<Image>();
            backFill.color = PanelBack;
            backFill.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Entries follow the tab index order 0 to 3; the indices passed to RanGameWord are
            // word-table indices, not tab indices.
            string[] tabs = {
                RanGameWord.Get("WB_CLUB_WINDOW_TAB", 0), // information
                RanGameWord.Get("WB_CLUB_WINDOW_TAB", 3), // management
                RanGameWord.Get("WB_CLUB_WINDOW_TAB", 2), // storage
                Tr.T("แบทเทิล")
            };
            for (int i = 0; i < 4; i++)
            {
                // Copy of the loop variable so each tab's click handler keeps its own index.
                int captured = i;
                tabButtons[i] = RanPartyWindowParts.RectButton(Place, Scale,
                    (p, n, w, t) => TextAt(p, n, w, t), Body, "Tab" + i,
                    new Vector4(Design.Pad + i * (Design.TabW + 4f), Design.TabY, Design.TabW, Design.TabH),
                    tabs[i], Color.white, () => { tab = captured; Refresh(); });
            }

            // "no club" state.
            emptyText = TextAt(Body, "Empty",
                new Vector4(Design.Pad, 188f, Design.Width - Design.Pad * 2f, 24f),
                RanGameText.Get("WB_CLUBWINDOW_NO_REGISTED_CLUB"), TextAnchor.MiddleCenter, TextOff);

            // All four panes share one rectangle; Refresh shows at most one of them at a time.
            infoPane = Place(Body, "InfoPane",
                new Vector4(Design.Pad, Design.BodyY, Design.Width - Design.Pad * 2f, Design.Height - Design.BodyY - Design.Pad));
            mgmtPane = Place(Body, "MgmtPane",
                new Vector4(Design.Pad, Design.BodyY, Design.Width - Design.Pad * 2f, Design.Height - Design.BodyY - Design.Pad));
            lockerPane = Place(Body, "LockerPane",
                new Vector4(Design.Pad, Design.BodyY, Design.Width - Design.Pad * 2f, Design.Height - Design.BodyY - Design.Pad));
            battlePane = Place(Body, "BattlePane",
                new Vector4(Design.Pad, Design.BodyY, Design.Width - Design.Pad * 2f, Design.Height - Design.BodyY - Design.Pad));

            // Draws the initial state once the panes exist.
            Refresh();
        }

        /// <summary>
        /// Each change event redraws the open tab. The vote-support probe runs here so the
        /// master-vote button can appear once RanClubClient raises VoteSupportChanged.
        /// </summary>
        private void OnEnable()
        {
            RanClubBattleClient.Changed += Refresh;
            RanClubClient.Changed += Refresh;
            RanClubClient.StorageChanged += Refresh;
            RanClubClient.MarkChanged += OnMarkChanged;
            RanClubClient.VoteSupportChanged += Refresh;
            RanClubClient.ProbeVoteSupport();
        }

        /// <summary>
        /// Detaches the same handlers so a disabled window no longer rebuilds itself on club
        /// updates.
        /// </summary>
        private void OnDisable()
        {
            RanClubBattleClient.Changed -= Refresh;
            RanClubClient.Changed -= Refresh;
            RanClubClient.StorageChanged -= Refresh;
            RanClubClient.MarkChanged -= OnMarkChanged;
            RanClubClient.VoteSupportChanged -= Refresh;
        }

        // --- refresh ------------------------------------------------------

        private void Refresh()
        {
            // Events or calls can arrive before BuildContent has created the panes; without this
            // guard the SetActive calls below would fail.
            if (infoPane == null) return;

            for (int i = 0; i < tabButtons.Length; i++)
                RanPartyWindowParts.SetTabOn(tabButtons[i], i == tab);

            // Outside a club only the empty message is visible and no pane is built.
            bool inClub = RanClubClient.InClub;
            emptyText.gameObject.SetActive(!inClub);
            infoPane.gameObject.SetActive(inClub && tab == 0);
            mgmtPane.gameObject.SetActive(inClub && tab == 1);
            lockerPane.gameObject.SetActive(inClub && tab == 2);
            battlePane.gameObject.SetActive(inClub && tab == 3);
            if (!inClub) return;

            // Any tab value other than 0, 1 or 2 falls through to the battle pane.
            if (tab == 0) BuildInfo();
            else if (tab == 1) BuildManagement();
            else if (tab == 2) BuildLocker();
            else BuildBattle();
        }

        /// <summary>
        /// Walks backwards over the children. Unity destroys them at the end of the frame, so the
        /// rebuilt rows coexist with the old ones only until then.
        /// </summary>
        private void Clear(RectTransform pane)
        {
            for (int i = pane.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(pane.GetChild(i).gameObject);
        }

        // --- information --------------------------------------------------

        private void BuildInfo()
        {
            // Rebuilds the information tab: header card, notice card, club-war line and one page
            // of members. Rows are placed in design units from the pane's top-left.
            Clear(infoPane);
            float content = Design.Width - Design.Pad * 2f;

            // Header panel - the club name reads as a title, not plain row text.
            RectTransform head = Place(infoPane, "Head", new Vector4(0, 0, content, 58f));
            Image headFill = head.gameObject.AddComponent<Image>();
            headFill.color = RowBack;
            headFill.raycastTarget = false;
            RanPartyWindowParts.Outline(head, RowEdge);
            // Name is drawn left-aligned and the rank label below shares the same rectangle but is
            // right-aligned, so both fit on one line.
            Text headText = Label(head, "Name", new Vector4(10f, 4f, content - 20f, 26f),
                RanClubClient.ClubName ?? "", Gold, TextAnchor.MiddleLeft);
            headText.fontSize = Mathf.Max(10, Mathf.RoundToInt(17f * Scale));
            headText.fontStyle = FontStyle.Bold;
            // Grade index is clamped to 0..9 for the word lookup; the bracket shows current member
            // count over MaxMember.
            Label(head, "Rank", new Vector4(10f, 4f, content - 20f, 26f),
                string.Format("{0}   [{1}/{2}]", RanGameWord.Get("CLUB_GRADE", Mathf.Clamp(RanClubClient.Rank, 0, 9)),
                    RanClubClient.Members.Count, RanClubClient.MaxMember), TextOn, TextAnchor.MiddleRight);
            string master = RanClubClient.MasterName;
            // A non-positive organize time shows "-". Otherwise the date is formatted in the local
            // time zone, with the current culture only when Tr.IsThai, else invariant month names.
            string date = RanClubClient.OrganizeUnix <= 0 ? "-"
                : DateTimeOffset.FromUnixTimeSeconds(RanClubClient.OrganizeUnix).ToLocalTime()
                    .ToString("d MMM yyyy", Tr.IsThai ? System.Globalization.CultureInfo.CurrentCulture
                        : System.Globalization.CultureInfo.InvariantCulture);
            // Allied club names joined with commas, or "-" with no alliance.
            string allies = RanClubClient.Alliance.Count == 0 ? "-"
                : string.Join(", ", RanClubClient.Alliance.ConvertAll(a => a.Name));
            bool isMaster = RanClubClient.IsMaster;
            // Only a non-master sees the vote button, and only once the server reports voting
            // support. The detail label narrows by another 96 units to leave room for it: with
            // content 504 the width is 296 instead of 392.
            bool canHostileVote = !isMaster && RanClubClient.VoteSupported;
            Text info = Label(head, "Detail",
                new Vector4(10f, 32f, canHostileVote ? content - 208f : content - 112f, 22f),
                RanGameWord.Get("WB_CLUB_BASIC_INFO_MASTER_MARK") + " " + master
                    + "    " + Tr.F("ก่อตั้ง {0}    พันธมิตร: {1}", date, allies),
                TextOff, TextAnchor.MiddleLeft);
            if (!isMaster) RanAtlasWindow.WrapInside(info, 1);
            // Masters get the alliance menu in the header; everyone else gets the leave button,
            // which asks for confirmation first.
            if (isMaster)
                Button(head, "Alliance", new Vector4(content - 96f, 31f, 88f, 24f), Tr.T("พันธมิตร"), ShowAllianceMenu);
            else
            {
                if (canHostileVote)
                    Button(head, "MasterVote", new Vector4(content - 192f, 31f, 88f, 24f), Tr.T("โหวตหัวกิล"),
                        () => RanClubVoteWindow.Open(transform.parent));
                Button(head, "Leave", new Vector4(content - 96f, 31f, 88f, 24f), Tr.T("ออกจากคลับ"),
                    () => Confirm(Tr.F("ออกจากคลับ {0}?\nออกแล้วจะเข้าคลับใหม่ได้อีกครั้งหลัง {1} ชั่วโมง", RanClubClient.ClubName, LeaveJoinBlockHours), RanClubClient.Leave));
            }

            // Notice is its own card below the header.
            RectTransform noticeBox = Place(infoPane, "NoteCard", new Vector4(0, 64f, content, 52f));
            Image noticeFill = noticeBox.gameObject.AddComponent<Image>();
            noticeFill.color = RowBack;
            noticeFill.raycastTarget = false;
            RanPartyWindowParts.Outline(noticeBox, RowEdge);
            Label(noticeBox, "NoticeTitle", new Vector4(10f, 2f, 160f, 18f),
                RanGameWord.Get("WB_CLUB_WINDOW_INFO_RIGHT_SIDE"), Gold, TextAnchor.MiddleLeft);
            Label(noticeBox, "Notice", new Vector4(10f, 20f, content - 110f, 30f),
                string.IsNullOrEmpty(RanClubClient.Notice) ? "-" : RanClubClient.Notice,
                TextOn, TextAnchor.UpperLeft).horizontalOverflow = HorizontalWrapMode.Wrap;
            // The edit button appears only for grades holding authority bit 4.
            if (RanClubClient.HasAuth(4u))
                Button(noticeBox, "EditNotice", new Vector4(content - 92f, 12f, 84f, 28f),
                    RanGameWord.Get("WB_CLUB_WINDOW_INFO_NOTICE_EDIT"), ShowNoticeEdit);

            RectTransform warBox = Place(infoPane, "ClubWar", new Vector4(0, 120f, content, 26f));
            Image warFill = warBox.gameObject.AddComponent<Image>();
            warFill.color = RowBack;
            warFill.raycastTarget = false;
            RanPartyWindowParts.Outline(warBox, RowEdge);
            // Own captured war room, if any. With one, the line shows its name and commission,
            // plus the pending rate when a change is pending.
            RanClubWarClient.Room own = RanClubWarClient.MyClubRoom;
            string warText = own != null
                ? Tr.F("Club War: ยึด {0} · ภาษี {1:0.##}%", own.Name, own.Commission)
                  + (own.Pending ? Tr.F(" (จะเป็น {0:0.##}%)", own.PendingRate) : string.Empty)
                : Tr.T("Club War: ยังไม่ได้ยึดห้องคอม");
            Label(warBox, "WarLine", new Vector4(10f, 0f, content - 200f, 26f),
                warText, own != null ? Gold : TextOff, TextAnchor.MiddleLeft);
            Button(warBox, "WarRooms", new Vector4(content - 184f, 2f, 84f, 22f),
                Tr.T("ห้อง"), () => RanClubWarWindow.Toggle(transform.parent));
            // The tax button needs both a captured room and master status.
            if (own != null && RanClubClient.IsMaster)
                Button(warBox, "WarTax", new Vector4(content - 92f, 2f, 84f, 22f),
                    Tr.T("ตั้งภาษี"), RanClubWarTaxWindow.Open);

            // Members - online first, paged by 6, tap opens an action sheet.
            System.Collections.Generic.List<RanClubClient.Member> list =
                new System.Collections.Generic.List<RanClubClient.Member>(RanClubClient.Members);
            // Sorts a copy so the shared Members list keeps its order: online members first, then
            // by name ignoring case with ordinal comparison.
            list.Sort((a, b) => a.Online == b.Online ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                                                    : (a.Online ? -1 : 1));
            int count = list.Count;
            // Ceiling division with at least one page. For 13 members, (13 + 5) / 6 = 3 pages; for
            // 0 members, 1 page.
            int pages = Mathf.Max(1, (count + PageSize - 1) / PageSize);
            // Keeps the stored page valid when the list shrinks between refreshes.
            memberPage = Mathf.Clamp(memberPage, 0, pages - 1);
            // Pager controls appear only when there is more than one page; they sit at y 328, just
            // below the sixth row.
            if (pages > 1)
            {
                Button(infoPane, "PgPrev", new Vector4(content - 150f, 328f, 34f, 24f), "<",
                    () => { memberPage = Mathf.Max(0, memberPage - 1); Refresh(); });
                Label(infoPane, "Pg", new Vector4(content - 112f, 328f, 74f, 24f),
                    (memberPage + 1) + "/" + pages, TextOff, TextAnchor.MiddleCenter);
                Button(infoPane, "PgNext", new Vector4(content - 36f, 328f, 34f, 24f), ">",
                    () => { memberPage = Mathf.Min(pages - 1, memberPage + 1); Refresh(); });
            }

            float top = 150f;
            float rowH = 28f;
            float pitch = 30f;
            int shown = 0;
            // Starts at the first member of the current page and stops after PageSize rows. Rows
            // begin at 150 with a 30-unit pitch, so the sixth row spans 300 to 328.
            for (int i = memberPage * PageSize; i < count; i++)
            {
                RanClubClient.Member m = list[i];
                if (shown >= PageSize) break;
                float y = top + shown * pitch;

                RectTransform row = Place(infoPane, "M" + m.ChaNum, new Vector4(0, y, content, rowH));
                Image rowFill = row.gameObject.AddComponent<Image>();
                rowFill.color = RowBack;
                rowFill.raycastTarget = false;
                RanPartyWindowParts.Outline(row, RowEdge);

                RectTransform dot = Place(row, "Dot", new Vector4(6f, rowH * 0.5f - 5f, 10f, 10f));
                Image dotImage = dot.gameObject.AddComponent<Image>();
                dotImage.color = m.Online ? Online : Offline;
                dotImage.raycastTarget = false;

                // The master mark prefixes the name only for the member whose ChaNum matches
                // MasterChaNum.
                string tag = m.ChaNum == RanClubClient.MasterChaNum ? RanGameWord.Get("WB_CLUB_BASIC_INFO_MASTER_MARK") : string.Empty;
                string classAbbrev = RanCharClassWord.Abbrev(m.ClassIndex);
                // Uses the grade's name only for an index in 0..9 with a defined Grades entry;
                // otherwise the raw number is shown.
                string grade = m.Grade >= 0 && m.Grade < 10 && RanClubClient.Grades[m.Grade] != null
                    ? RanClubClient.Grades[m.Grade].Name : m.Grade.ToString();
                Label(row, "Name", new Vector4(22f, 0f, 150f, rowH), tag + m.Name, TextOn, TextAnchor.MiddleLeft);
                // Channel tag only for online members on a positive channel; it is a color tag, so
                // rich text is switched on for this label.
                string chNum = m.Online && m.Channel > 0 ? string.Format("  <color=#5CDB4D>CH {0}</color>", m.Channel) : string.Empty;
                string statusText = string.Format("Lv.{0}  {1}  {2}{3}",
                    m.Level, classAbbrev, grade, chNum);
                Text rowInfo = Label(row, "Info",
                    new Vector4(176f, 0f, content - 182f, rowH),
                    statusText, TextOff, TextAnchor.MiddleLeft);
                if (rowInfo != null) rowInfo.supportRichText = true;
                Text rowSeen = Label(row, "Seen",
                    new Vector4(content - 236f, 0f, 228f, rowH),
                    SeenText(m), TextOff, TextAnchor.MiddleRight);
                if (rowSeen != null) rowSeen.supportRichText = true;

                // Transparent full-row hit area. The row's other images have raycastTarget off, so
                // this is the only part that receives the tap.
                RectTransform tap = Place(row, "Tap", new Vector4(0, 0, content, rowH));
                Image tapFill = tap.gameObject.AddComponent<Image>();
                tapFill.color = new Color(1f, 1f, 1f, 0f);
                tapFill.raycastTarget = true;
                // The handler gets the character number, not the member object, so OnMemberTapped
                // looks the member up again when tapped.
                int chaNum = m.ChaNum;
                RanHudButton action = tap.gameObject.AddComponent<RanHudButton>();
                action.Id = "club_m" + m.ChaNum;
                action.Init(tapFill, null, null);
                action.Released += () => OnMemberTapped(chaNum);

                shown++;
            }
        }

        /// <summary>
        /// How long ago a member was last seen, for the members panel.
        /// </summary>
        private static string SeenText(RanClubClient.Member m)
        {
            // Online members get a green label; a non-positive last-play time means no known
            // history.
            if (m.Online) return "<color=#5CDB4D>" + Tr.T("ออนไลน์") + "</color>";
            if (m.LastPlayUnix <= 0) return Tr.T("ไม่ออนไลน์");
            // Elapsed seconds since last play, clamped at zero for a future timestamp. Example:
            // 93784 s gives days 1, hours 7384 / 3600 = 2, shown as days plus hours.
            long ago = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - m.LastPlayUnix;
            if (ago < 0) ago = 0;
            long days = ago / 86400;
            long hours = ago % 86400 / 3600;
            long minutes = ago % 3600 / 60;
            if (days > 0) return Tr.F("ไม่ออนไลน์ {0} วัน {1} ชม.", days, hours);
            if (hours > 0) return Tr.F("ไม่ออนไลน์ {0} ชม.", hours);
            // Under an hour the minutes are shown with a floor of 1, so 59 seconds reads as one
            // minute.
            return Tr.F("ไม่ออนไลน์ {0} นาที", Math.Max(1, minutes));
        }

        /// <summary>
        /// Builds the action sheet for a tapped member from the current club state.
        /// </summary>
        private void OnMemberTapped(int chaNum)
        {
            RanClubClient.Member m = RanClubClient.Find(chaNum);
            // Ignores a tap on a member who has left since the list was drawn.
            if (m == null) return;
            bool me = chaNum == GameSession.ChaNum;
            bool isMaster = RanClubClient.IsMaster;
            var actions = new System.Collections.Generic.List<(string, Action)>();
            // For other members: whisper via a "/w" chat command, party invite when not in a party
            // or leading one, kick with bit 2, grade change with bit 64, and hand-over for the
            // club master. On your own row the master can dissolve the club and others can leave.
            if (!me)
            {
                actions.Add((RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN", 3), () => { RanChatManager.Instance?.Submit("/w " + m.Name); Hide(); }));
                if (!RanPartyClient.InParty || RanPartyClient.IsMaster)
                    actions.Add((Tr.T("ชวนตี้"), () => { RanPartyClient.Invite(0, m.Name); Hide(); }));
                if (RanClubClient.HasAuth(2u))
                    actions.Add((RanGameWord.Get("WB_CLUB_BASIC_INFO_BTN"), () => RanClubClient.KickMember(chaNum))); // Kick
                if (RanClubClient.HasAuth(64u))
                    actions.Add((RanGameWord.Get("WB_CLUB_BASIC_INFO_BTN", 3), // Grade change
                        () => ShowGradePicker(chaNum)));
                if (isMaster)
                    actions.Add((RanGameWord.Get("WB_CLUB_BASIC_INFO_BTN", 1), () => RanClubClient.HandOver(chaNum)));
            }
            else if (isMaster)
                actions.Add((RanGameWord.Get("CLUB_BUTTON", 5), () => RanClubClient.DissolveClub(false)));
            else
                actions.Add((RanGameWord.Get("CLUB_BUTTON", 6), () => RanClubClient.Leave()));
            ShowSheet(m.Name, actions);
        }

        /// <summary>
        /// Lists all ten grades 0..9, falling back to the index for undefined ones; picking one
        /// sends SetMemberGrade for that member.
        /// </summary>
        private void ShowGradePicker(int chaNum)
        {
            var items = new System.Collections.Generic.List<(string, Action)>();
            for (int i = 0; i < 10; i++)
            {
                int grade = i;
                string name = RanClubClient.Grades[i] != null ? RanClubClient.Grades[i].Name : i.ToString();
                items.Add((name, () => RanClubClient.SetMemberGrade(chaNum, grade)));
            }
            ShowSheet(RanGameWord.Get("CLUB_GRADE"), items);
        }

        // --- management ---------------------------------------------------

        private int mgmtGrade = 1;

        private void BuildManagement()
        {
            // Rebuilds the management tab: own nickname, grade editor with authority grid, and
            // club emblem.
            Clear(mgmtPane);
            float content = Design.Width - Design.Pad * 2f;

            // Own club nick.
            Label(mgmtPane, "NickTitle", new Vector4(0, 0, 90f, 24f),
                RanGameWord.Get("WB_CLUB_WINDOW_MANAGEMENT_TAB", 0), TextOff, TextAnchor.MiddleLeft);
            Label(mgmtPane, "Nick", new Vector4(94f, 0, content - 190f, 24f),
                string.IsNullOrEmpty(RanClubClient.MyNick) ? "-" : RanClubClient.MyNick, TextOn, TextAnchor.MiddleLeft);
            Button(mgmtPane, "EditNick", new Vector4(content - 84f, 0, 84f, 26f),
                Tr.T("แก้ไข"), ShowNickEdit);

            // Grade editor - pick a grade, rename it, tick its authorities.
            bool canGrade = RanClubClient.HasAuth(64u);
            Label(mgmtPane, "GradeTitle", new Vector4(0, 30f, 60f, 24f),
                RanGameWord.Get("WB_CLUB_WINDOW_MANAGEMENT_TAB", 3), TextOff, TextAnchor.MiddleLeft);
            Button(mgmtPane, "GradePrev", new Vector4(64f, 30f, 30f, 26f), "<",
                () => { mgmtGrade = Mathf.Max(1, mgmtGrade - 1); Refresh(); });
            string gradeName = RanClubClient.Grades[mgmtGrade] != null ? RanClubClient.Grades[mgmtGrade].Name : mgmtGrade.ToString();
            Label(mgmtPane, "GradeName", new Vector4(98f, 30f, 120f, 26f),
                "[" + mgmtGrade + "] " + gradeName, TextOn, TextAnchor.MiddleCenter);
            Button(mgmtPane, "GradeNext", new Vector4(222f, 30f, 30f, 26f), ">",
                () => { mgmtGrade = Mathf.Min(9, mgmtGrade + 1); Refresh(); });
            if (canGrade)
                Button(mgmtPane, "RenameGrade", new Vector4(258f, 30f, 84f, 26f),
                    Tr.T("แก้ไข"), () => ShowGradeNameEdit(mgmtGrade));

            // Authority bits of the selected grade, or 0 when the grade is undefined.
            uint flag = RanClubClient.Grades[mgmtGrade] != null ? RanClubClient.Grades[mgmtGrade].Flag : 0;
            float gridY = 62f;
            // Two-column grid: index i lands in column i % 2 and row i / 2, so twelve flags fill
            // six rows 30 units apart from y 62.
            for (int i = 0; i < AuthFlags.Length; i++)
            {
                int col = i % 2;
                int row = i / 2;
                float x = col * (content * 0.5f);
                float y = gridY + row * 30f;
                // Checkbox text reflects the bits read at build time.
                bool on = (flag & AuthFlags[i]) != 0;
                int captured = i;
                string desc = ClubAuthorityDesc(i);
                // Toggling XORs one bit into the flags read at build time and sends the whole set;
                // the new state appears only on a later Refresh. Without grade authority the null
                // action makes Button draw a grey, inert entry.
                Button(mgmtPane, "Flag" + i, new Vector4(x, y, content * 0.5f - 6f, 26f),
                    (on ? "[x] " : "[  ] ") + desc,
                    canGrade
                        ? () => { uint next = flag ^ AuthFlags[captured]; RanClubClient.SetGradeFlag(mgmtGrade, next); }
                        : (Action)null);
            }

            // Club emblem.
            float markTop = gridY + AuthFlags.Length / 2 * 30f + 8f;
            Label(mgmtPane, "MarkTitle", new Vector4(0, markTop + 6f, 90f, 24f),
                Tr.T("โลโก้คลับ"), TextOff, TextAnchor.MiddleLeft);
            RectTransform markSlot = Place(mgmtPane, "MarkImg", new Vector4(94f, markTop, 48, 33f));
            RawImage markImage = markSlot.gameObject.AddComponent<RawImage>();
            // Without a cached emblem texture the image is disabled and a placeholder label shows
            // instead.
            Texture2D mark = RanClubClient.MarkOf(RanClubClient.ClubId);
            markImage.texture = mark;
            markImage.enabled = mark != null;
            markImage.raycastTarget = false;
            RanPartyWindowParts.Outline(markSlot, RowEdge);
            if (mark == null)
                Label(mgmtPane, "MarkNone", new Vector4(94f, markTop, 100f, 33f),
                    Tr.T("ยังไม่มี"), TextOff, TextAnchor.MiddleLeft);
            if (RanClubClient.HasAuth(8u))
                Button(mgmtPane, "MarkEdit", new Vector4(200f, markTop + 3f, 110f, 28f),
                    Tr.T("วาด/แก้โลโก้"), OpenMarkEditor);
        }

        private RanClubMarkWindow markEditor;

        private void OpenMarkEditor()
        {
            // Editor window is created once, on first use, under the same canvas parent.
            if (markEditor == null) markEditor = RanAtlasWindow.Create<RanClubMarkWindow>(transform.parent);
            markEditor.ShowEditor();
        }

        private void OnMarkChanged(int clubId)
        {
            // Redraws only for this club's emblem and only while the window is open.
            if (IsOpen && clubId == RanClubClient.ClubId) Refresh();
        }

        private string ClubAuthorityDesc(int index)
        {
            // Falls back to the index for any authority without a description.
            return index >= 0 && index < AuthDesc.Length ? Tr.T(AuthDesc[index]) : index.ToString();
        }

        // --- locker -------------------------------------------------------

        private int lockerChannel;

        /// <summary>Storage NPC id passed to OpenStorage; 0 when the window was opened otherwise.</summary>
        private int storageNpc;

        /// <summary>
        /// Rebuilds the locker tab, gated first by authority and then by whether storage can be
        /// reached.
        /// </summary>
        private void BuildLocker()
        {
            Clear(lockerPane);
            float content = Design.Width - Design.Pad * 2f;

            // Either item authority (128) or money authority (256) is enough to view the locker.
            if (!RanClubClient.HasAuth(128u) && !RanClubClient.HasAuth(256u))
            {
                Label(lockerPane, "NoAuth", new Vector4(0, 0, content, 44f),
                    Tr.T("ตำแหน่งของคุณไม่มีสิทธิ์ใช้คลังสโมสร"), TextOff, TextAnchor.MiddleLeft);
                return;
            }
            // Opened from the HUD with no storage loaded yet, the tab only points the user to the
            // NPC.
            if (storageNpc == 0 && RanClubClient.StorageChannels == 0)
            {
                Label(lockerPane, "NeedNpc", new Vector4(0, 0, content, 44f),
                    Tr.T("เปิดคลังสโมสรได้ที่ NPC คลังสโมสร"), TextOff, TextAnchor.MiddleLeft);
                return;
            }
            // Opened via an NPC but not loaded yet: requests the contents on this refresh, then
            // draws with one placeholder channel until they arrive.
            if (storageNpc != 0 && RanClubClient.StorageChannels == 0)
                RanClubClient.StorageReq(storageNpc);

            Label(lockerPane, "Money", new Vector4(0, 0, content, 22f),
                string.Format("{0}: {1:n0}", RanGameWord.Get("WB_CLUB_WINDOW_STORAGE_MONEY", 1), RanClubClient.StorageMoney),
                Gold, TextAnchor.MiddleLeft);

            // Channel buttons.
            int channels = Mathf.Max(1, RanClubClient.StorageChannels);
            for (int i = 0; i < channels && i < 6; i++)
            {
                int captured = i;
                Button(lockerPane, "Ch" + i, new Vector4(i * 44f, 26f, 40f, 26f),
                    RanGameWord.Get("WB_CLUB_WINDOW_STORAGE_LABEL", i),
                    () => { lockerChannel = captured; Refresh(); });
            }
            // Clamped after the buttons so a stale selection from a larger channel count stays in
            // range.
            lockerChannel = Mathf.Clamp(lockerChannel, 0, channels - 1);

            // A channel beyond the received Storage array yields no rows.
            System.Collections.Generic.List<RanClubClient.StorageItem> slots =
                lockerChannel < RanClubClient.Storage.Length ? RanClubClient.Storage[lockerChannel] : null;
            float rowY = 58f;
            float rowH = 28f;
            if (slots != null)
            {
                // Lists at most eight items of the selected channel.
                for (int i = 0; i < slots.Count && i < 8; i++)
                {
                    RanClubClient.StorageItem it = slots[i];
                    long guid = it.Item.Guid;
                    RanItemTable.Item data = RanItemTable.Get(it.Item.MainId, it.Item.SubId);
                    string name = data != null && !string.IsNullOrEmpty(data.Name) ? data.Name
                        : it.Item.MainId + "/" + it.Item.SubId;
                    Button(lockerPane, "Item" + guid, new Vector4(0, rowY + i * (rowH + 2f), content * 0.6f, rowH),
                        name + " x" + it.Item.Count,
                        () =>
                        {
                            // Checked at tap time because money-only authority also opens this
                            // tab.
                            if (!RanClubClient.HasAuth(128u))
                            {
                                RanHudMobile.Instance?.ShowNotice(Tr.T("ตำแหน่งของคุณไม่มีสิทธิ์หยิบของจากคลังสโมสร"));
                                return;
                            }
                            // Uses lockerChannel when tapped, which is the channel whose rows were
                            // drawn by this build.
                            RanClubClient.StorageToInven(lockerChannel, guid);
                        });
                }
            }

            // Only the club master gets the deposit button; money buttons need bit 256.
            if (RanClubClient.IsMaster)
                Button(lockerPane, "Deposit", new Vector4(content * 0.62f, 126f, content * 0.36f, 30f), Tr.T("ฝากของ"),
                    () => ShowDepositPicker(0));
            if (RanClubClient.HasAuth(256u))
            {
                Button(lockerPane, "MoneyIn", new Vector4(content * 0.62f, 58f, content * 0.36f, 30f),
                    RanGameWord.Get("WB_CLUB_WINDOW_STORAGE_MONEY", 3), () => ShowMoneyEntry(true));
                Button(lockerPane, "MoneyOut", new Vector4(content * 0.62f, 92f, content * 0.36f, 30f),
                    RanGameWord.Get("WB_CLUB_WINDOW_STORAGE_MONEY", 4), () => ShowMoneyEntry(false));
            }
        }

        // --- action sheets & entry -----------------------------------------

        private void ShowSheet(string caption, System.Collections.Generic.List<(string Label, Action Act)> items)
        {
            // Only one popup exists at a time; the previous sheet or entry is closed first.
            CloseOverlay(ref sheet);
            float width = 240f;
            float rowH = 42f;
            float pad = Design.Pad;
            // Caption height grows by 22 per started block of 24 characters, up to four lines.
            // Example: 30 characters gives 22 * ceil(1.25) = 44; with three items the sheet is 8 +
            // 44 + 4 + 3 * 47 + 42 + 8 = 247 high.
            float captionH = caption.Length > 24 ? 22f * Mathf.Min(4, Mathf.CeilToInt(caption.Length / 24f)) : 22f;
            float height = pad + captionH + 4f + items.Count * (rowH + 5f) + rowH + pad;
            // Centered inside the window's design area.
            sheet = Overlay("Sheet", (Design.Width - width) * 0.5f, (Design.Height - height) * 0.5f, width, height);

            Text cap = TextAt(sheet, "Caption", new Vector4(6f, pad, width - 12f, captionH), caption, TextAnchor.MiddleCenter, Gold);
            cap.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            cap.horizontalOverflow = HorizontalWrapMode.Wrap;

            float y = pad + captionH + 4f;
            foreach (var item in items)
            {
                // Each row gets its own copy of the action for its closure.
                Action act = item.Act;
                RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t), sheet, "Item",
                    new Vector4(pad, y, width - pad * 2f, rowH), item.Label, Color.white,
                    () => { CloseOverlay(ref sheet); act?.Invoke(); });
                y += rowH + 5f;
            }
            // A cancel row is always appended, so an empty item list still gives a dismissible
            // message.
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t), sheet, "Cancel",
                new Vector4(pad, y, width - pad * 2f, rowH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f), () => CloseOverlay(ref sheet));
        }

        private void ShowAllianceMenu()
        {
            var items = new System.Collections.Generic.List<(string, Action)>();
            // Alliance exists when allies are listed or a chief club id is set; this club leads it
            // when the chief id is its own.
            bool has = RanClubClient.Alliance.Count > 0 || RanClubClient.AllianceChiefId != 0;
            bool master = has && RanClubClient.AllianceChiefId == RanClubClient.ClubId;
            // Without an alliance the sheet only carries the explanation and the cancel row.
            if (!has)
                ShowSheet(Tr.F("ยังไม่มีพันธมิตร · ชวนได้โดยแตะตัวละครหัวหน้าสโมสรอื่น แล้วกด \"{0}\" (สูงสุด {1} สโมสร)",
                    Tr.T("ชวนเป็นพันธมิตร"), 3), items);
            else
            {
                if (master)
                {
                    // The leader can remove each other club, behind a confirmation, or dissolve
                    // the alliance; members can only leave.
                    foreach (RanClubClient.AllianceClub c in RanClubClient.Alliance)
                        if (c.ClubId != RanClubClient.ClubId)
                        {
                            RanClubClient.AllianceClub club = c;
                            items.Add((Tr.F("ถอด {0} ออกจากพันธมิตร", club.Name),
                                () => Confirm(Tr.F("ถอดสโมสร {0} ออกจากพันธมิตร?", club.Name), () => RanClubClient.AllianceDel(club.ClubId))));
                        }
                    items.Add((Tr.T("ยุบพันธมิตร"), () => Confirm(Tr.T("ยุบพันธมิตรทั้งหมด? ทุกสโมสรจะไม่เป็นพันธมิตรกันอีก"), RanClubClient.AllianceDis)));
                }
                else
                    items.Add((Tr.T("ออกจากพันธมิตร"), () => Confirm(Tr.T("ออกจากพันธมิตร?"), RanClubClient.AllianceSec)));
                ShowSheet(Tr.F("พันธมิตร: {0}", string.Join(", ", RanClubClient.Alliance.ConvertAll(a => a.Name))), items);
            }
        }

        /// <summary>
        /// One-item sheet; the cancel row comes from ShowSheet.
        /// </summary>
        private void Confirm(string question, Action yes)
        {
            var items = new System.Collections.Generic.List<(string, Action)> { (Tr.T("ยืนยัน"), yes) };
            ShowSheet(question, items);
        }

        private void ShowNoticeEdit()
        {
            // Notice text is limited to 200 characters, nicknames and grade names to 16.
            ShowTextEntry(RanGameWord.Get("WB_CLUB_WINDOW_INFO_NOTICE_EDIT", 1), RanClubClient.Notice, 200,
                RanClubClient.SetNotice);
        }

        private void ShowNickEdit()
        {
            ShowTextEntry(RanGameWord.Get("WB_CLUB_WINDOW_MANAGEMENT_TAB", 2), RanClubClient.MyNick, 16,
                RanClubClient.SetNick);
        }

        private void ShowGradeNameEdit(int index)
        {
            ShowTextEntry(RanGameWord.Get("WB_CLUB_WINDOW_MANAGEMENT_TAB", 6),
                RanClubClient.Grades[index]?.Name ?? string.Empty, 16,
                name => RanClubClient.SetGradeName(index, name));
        }

        /// <summary>Compact text entry for notice/nick/grade name - an input field plus Ok/Cancel.</summary>
        private void ShowTextEntry(string title, string initial, int limit, Action<string> onOk)
        {
            // Shares the `sheet` field with ShowSheet, so an open sheet is replaced by the entry
            // box.
            CloseOverlay(ref sheet);
            float width = 360f;
            float height = 150f;
            sheet = Overlay("Entry", (Design.Width - width) * 0.5f, (Design.Height - height) * 0.5f, width, height);
            Text cap = TextAt(sheet, "Title", new Vector4(0, 6f, width, 22f), title, TextAnchor.MiddleCenter, Gold);
            cap.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            RectTransform fieldBox = Place(sheet, "Field", new Vector4(14f, 36f, width - 28f, 40f));
            Image fieldImage = fieldBox.gameObject.AddComponent<Image>();
            fieldImage.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldImage.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldBox, RowEdge);
            Text fieldText = TextAt(fieldBox, "Text", new Vector4(8f, 0f, width - 44f, 40f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            // Rich text is off so typed tags are shown literally.
            fieldText.supportRichText = false;
            InputField field = fieldBox.gameObject.AddComponent<InputField>();
            field.textComponent = fieldText;
            field.characterLimit = limit;
            field.text = initial ?? string.Empty;

            float btnW = 120f;
            float btnH = 40f;
            float btnY = height - btnH - 10f;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t), sheet, "Ok",
                new Vector4(width * 0.5f - btnW - 8f, btnY, btnW, btnH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white,
                () => { string text = field.text.Trim(); CloseOverlay(ref sheet); onOk?.Invoke(text); });
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t), sheet, "Cancel",
                new Vector4(width * 0.5f + 8f, btnY, btnW, btnH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f),
                () => CloseOverlay(ref sheet));
            // Focuses the field so typing can start right away.
            field.ActivateInputField();
        }

        private void ShowMoneyEntry(bool deposit)
        {
            // Twelve-character entry. Commas are removed before parsing, so "1,500" becomes 1500;
            // non-numbers, zero and negatives are rejected with a notice.
            ShowTextEntry(RanGameWord.Get("WB_CLUB_WINDOW_STORAGE_MONEY", deposit ? 3 : 4), string.Empty, 12, value =>
            {
                long amount;
                if (!long.TryParse(value?.Replace(",", string.Empty), out amount) || amount <= 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่จำนวนเงินเป็นตัวเลขที่มากกว่า 0"));
                    return;
                }
                // Both directions are blocked locally when short; the server still checks.
                if (deposit && amount > GameSession.Money)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("เงินติดตัวไม่พอ"));
                    return;
                }
                if (!deposit && amount > RanClubClient.StorageMoney)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("เงินในคลังสโมสรไม่พอ"));
                    return;
                }
                if (deposit) RanClubClient.StorageSaveMoney(amount);
                else RanClubClient.StorageDrawMoney(amount);
            });
        }

        /// <summary>
        /// Deposit picker paged six items at a time; offset is the first candidate shown.
        /// </summary>
        private void ShowDepositPicker(int offset)
        {
            // Only tradeable, unbound items can be deposited.
            var candidates = new System.Collections.Generic.List<GameSession.OwnedItem>();
            // Candidates are bag items with a known table entry that pass
            // RanTradeRules.CanExchange and are not bound.
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                RanItemTable.Item data = RanItemTable.Get(owned.MainId, owned.SubId);
                if (data == null || !RanTradeRules.CanExchange(data, owned) || owned.IsBound) continue;
                candidates.Add(owned);
            }
            if (candidates.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีไอเทมที่ฝากเข้าคลังสโมสรได้ (ต้องเป็นของที่แลกเปลี่ยนได้)"));
                return;
            }
            // A channel opens only once the club rank reaches it.
            if (lockerChannel > RanClubClient.Rank)
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.F("คลังช่องที่ {0} ยังไม่เปิด - ต้องเลื่อนระดับสโมสรก่อน", lockerChannel + 1));
                return;
            }
            // An offset past the end wraps to the first page.
            if (offset >= candidates.Count) offset = 0;
            // Channel captured now so a later tab change does not redirect the deposit.
            int channel = lockerChannel;
            var items = new System.Collections.Generic.List<(string, Action)>();
            for (int i = offset; i < candidates.Count && i < offset + 6; i++)
            {
                GameSession.OwnedItem it = candidates[i];
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                string name = data != null && !string.IsNullOrEmpty(data.Name) ? data.Name : it.MainId + "/" + it.SubId;
                items.Add((string.Format("{0} x{1}", name, it.Count),
                    () => RanClubClient.InvenToStorage(channel, it.Guid, Mathf.Max(1, it.Count))));
            }
            // The next item appears whenever there are more than six candidates. From the last
            // page it wraps: with 14 candidates, offsets go 0, 6, 12, then 18 resets to 0.
            if (candidates.Count > 6)
            {
                int next = offset + 6;
                items.Add((Tr.T("ถัดไป >"), () => ShowDepositPicker(next)));
            }
            ShowSheet(Tr.T("ฝากของเข้าคลังสโมสร"), items);
        }

        // --- battle tab ---------------------------------------------------
        private int battleSelected = -1;

        private void BuildBattle()
        {
            // Rebuilds the battle tab: win/loss/draw record, up to six ongoing wars, and master
            // actions for the selected war.
            Clear(battlePane);
            // Pane width divided by Scale, back into the unscaled units used by the rectangles
            // below.
            float width = battlePane.rect.width / Scale;
            Label(battlePane, "Record", new Vector4(0, 0, width, 20), Tr.F("สถิติ: {0} ชนะ {1} แพ้ {2} เสมอ",
                RanClubClient.BattleWin, RanClubClient.BattleLose, RanClubClient.BattleDraw), Gold, TextAnchor.MiddleLeft);

            System.Collections.Generic.List<RanClubBattleClient.War> wars = RanClubBattleClient.Wars;
            if (wars.Count == 0)
            {
                Label(battlePane, "None", new Vector4(0, 120f, width, 24f), Tr.T("ไม่มีศึกสโมสรที่กำลังดำเนินอยู่"), TextOff, TextAnchor.MiddleCenter);
                // Clears the selection when no war remains.
                battleSelected = -1;
                return;
            }
            // A selection past the end of a shrunken list is dropped.
            if (battleSelected >= wars.Count) battleSelected = -1;
            for (int i = 0; i < wars.Count && i < 6; i++)
            {
                RanClubBattleClient.War w = wars[i];
                int captured = i;
                // Rows start at y 28 with a 44-unit pitch; the selected row gets a darker gold
                // fill and a gold outline.
                float y = 28f + i * 44f;
                RectTransform cell = Place(battlePane, "War" + i, new Vector4(0, y, width, 40f));
                cell.gameObject.AddComponent<Image>().color = battleSelected == i ? new Color(0.24f, 0.200f, 0.120f, 1f) : RowBack;
                RanPartyWindowParts.Outline(cell, battleSelected == i ? Gold : RowEdge);
                // Clicking the selected row deselects it; clicking another row selects that one.
                cell.gameObject.AddComponent<Button>().onClick.AddListener(() => { battleSelected = battleSelected == captured ? -1 : captured; Refresh(); });
                Label(cell, "Vs", new Vector4(8f, 2f, width - 16f, 18f), "[VS] " + w.Name, Gold, TextAnchor.MiddleLeft);
                // Non-positive end time shows "-", otherwise local hour and minute.
                string ends = w.EndsAtUnix <= 0 ? "-" : DateTimeOffset.FromUnixTimeSeconds(w.EndsAtUnix).ToLocalTime().ToString("HH:mm");
                Label(cell, "Score", new Vector4(8f, 20f, width - 16f, 18f), Tr.F("ฆ่าได้:{0}/ถูกฆ่าไป:{1}   สิ้นสุด {2} น.", w.MyKills, w.MyDeaths, ends), TextOn, TextAnchor.MiddleLeft);
            }
            // Truce and surrender buttons need a valid selection and master status; both go
            // through ClubBattleAsk confirmation before the request is sent.
            if (battleSelected >= 0 && battleSelected < wars.Count && RanClubClient.IsMaster)
            {
                RanClubBattleClient.War w = wars[battleSelected];
                // Buttons sit 40 units above the pane's bottom edge, in unscaled units.
                float by = battlePane.rect.height / Scale - 40f;
                Button(battlePane, "Armistice", new Vector4(0, by, 120f, 34f), Tr.T("พักรบ"),
                    () => RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(Tr.F("ขอพักรบกับสโมสร {0} ไหม?", w.Name),
                        () => RanClubBattleClient.OfferTruce(w.Club)));
                Button(battlePane, "Submit", new Vector4(128f, by, 120f, 34f), Tr.T("ยอมแพ้"),
                    () => RanHudWindows.Instance?.ClubBattleAsk.ShowConfirm(Tr.F("ยอมแพ้ต่อสโมสร {0} ไหม?", w.Name),
                        () => RanClubBattleClient.Surrender(w.Club)));
            }
        }

        // --- small drawing helpers ----------------------------------------

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text result = TextAt(parent, name, win, text, anchor, color);
            result.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            return result;
        }

        /// <summary>
        /// A null action draws a grey button with an empty handler, so callers can show disabled
        /// entries by passing null.
        /// </summary>
        private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease)
        {
            return RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t), parent, name,
                win, caption, onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f),
                onRelease ?? (() => { }));
        }

        private void CloseOverlay(ref RectTransform overlay)
        {
            CloseModalOverlay(ref overlay);
        }

        /// <summary>
        /// Every popup uses the window's panel colors and a 0.45 backdrop value passed to
        /// ModalOverlay.
        /// </summary>
        private RectTransform Overlay(string name, float x, float y, float w, float h)
        {
            return ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);
        }
    }
}
