/*
 * Shows the player's rank titles and leaderboard standing in a two-column window, and sends the
 * requests that refresh them or change the worn title. Every reply arrives as message 9857 through
 * a static packet hook; it is parsed into a MineData, kept in the static `latest`, and handed to
 * the open instance, which rebuilds both columns from it. Outgoing requests share one throttle
 * clock, so a request made too soon is queued and sent later by Update. A reply timer in the same
 * Update either clears on a reply or, after a set time, unlocks the buttons and reports that the
 * server did not answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Server Ranking Titles (ระบบฉายาจัดอันดับ).
    /// The server re-validates every request. Opened from the side menu "ฉายา".
    ///
    /// Two columns on one atlas frame:
    ///   left  = ฉายาที่ฉันมี (titles the requester owns), each with its own wear button
    ///   right = อันดับของฉัน (rank + how to move up), refreshed every ~10 minutes
    /// </summary>
    public sealed class RanRankTitleWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design pixels, passed to Place and TextAt as x, y, width, height. The two
        /// columns are 572 and 414 wide inside a 1000-wide frame.
        /// </summary>
        private static class Design
        {
            public const float Width = 1000f;   // two columns share the frame
            public const float Height = 470f;
            public const float LeftX = 4f;
            public const float LeftW = 572f;
            /// <summary>
            /// Right edge stays 4 from the frame edge: 1000 - 414 - 4 = 582, leaving a 6-pixel gap
            /// after the left column, which ends at 4 + 572 = 576.
            /// </summary>
            public const float RightX = Width - 414f - 4f;
            public const float RightW = 414f;
            public const float HeadH = 40f;
            /// <summary>
            /// Lists start 8 below the 40-high column heads, so each list is 470 - 48 - 4 = 418
            /// tall.
            /// </summary>
            public const float ListTop = HeadH + 8f;
            public const float CardH = 108f;      // one owned title, full detail
            public const float AutoH = 92f;
            public const float BoardH = 76f;
            public const float BtnW = 136f;
            public const float BtnH = 64f;
        }

        /// <summary>
        /// The single window, created on first use and cleared in OnDestroy.
        /// </summary>
        private static RanRankTitleWindow instance;
        /// <summary>
        /// The last parsed reply. It is static, so data received while no window exists is still
        /// drawn when the window is next built.
        /// </summary>
        private static MineData latest;

        protected override string Title { get { return Tr.T("ฉายาของฉัน"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.86f; } }
        protected override float MaxScreenFraction { get { return 0.94f; } }

        /// <summary>
        /// Builds the window on first call under the chosen canvas, then flips its visibility;
        /// opening also starts a fresh load through OnOpened. If no root canvas exists, nothing
        /// happens.
        /// </summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanRankTitleWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            if (instance.IsOpen) instance.OnOpened();
        }

        /// <summary>
        /// An already open window is shown again and reloaded instead of being toggled shut;
        /// otherwise this relies on Toggle opening the closed or new window.
        /// </summary>
        public static void OpenFromMenu()
        {
            if (instance != null && instance.IsOpen)
            {
                instance.Show();
                instance.OnOpened();
                return;
            }
            ToggleFromMenu();
        }

        /// <summary>
        /// Reuses the existing window's parent. Otherwise it picks the root canvas with the highest
        /// sortingOrder, and on a tie the first one found wins.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas root = null;
            foreach (Canvas canvas in canvases)
            {
                if (canvas == null || !canvas.isRootCanvas) continue;
                if (root == null || canvas.sortingOrder > root.sortingOrder) root = canvas;
            }
            return root != null ? root.transform : null;
        }

        private void OnDestroy()
        {
            // Only the tracked instance clears the static, so a stray second copy being destroyed
            // cannot orphan the live one.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Clears leftover timeout and queued-wear state from an earlier opening before asking for
        /// fresh data, and draws whatever `latest` already holds so the old data shows while the
        /// new request is out.
        /// </summary>
        private void OnOpened()
        {
            EnsureListening();
            timedOut = false;
            pendingWear = null;
            wearInFlight = false;
            Redraw();
            RequestMine();
        }

        // == server contract =====================================================================

        // Minimum gap between two requests sent from this window.
        private float lastSendAt = -10f;

        /// <summary>
        /// Gap in seconds enforced between any two sends from this window. lastSendAt starts at -10
        /// so the very first request is never throttled.
        /// </summary>
        private const float MinRequestGap = 2.05f;
        /// <summary>
        /// Seconds without a reply before the window gives up and shows the timeout state.
        /// </summary>
        private const float ReplyTimeout = 8f;

        /// <summary>
        /// Unscaled time the current wait began, or -1 when nothing is awaited. Update compares it
        /// against ReplyTimeout.
        /// </summary>
        private float waitingSince = -1f;
        private bool timedOut;
        private bool pendingReq;     // a refresh is waiting for the throttle gap
        private string pendingWear;  // a wear key waiting for the throttle gap; null = none
        private bool wearInFlight;   // a wear request is out; both columns lock until it lands

        /// <summary>
        /// The PacketHandler the static OnPacket is attached to, so the hook is added once per
        /// handler instance and not again on each open.
        /// </summary>
        private static PacketHandler hooked;

        /// <summary>
        /// If the handler object has been replaced, this detaches from the old one before attaching
        /// to the new one, so replies are never delivered twice.
        /// </summary>
        private static void EnsureListening()
        {
            PacketHandler ph = PacketHandler.Instance;
            if (ph == null || ph == hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }

        /// <summary>
        /// Static so it keeps receiving replies whether or not a window exists. A malformed packet
        /// is logged and dropped, and `latest` keeps its previous value.
        /// </summary>
        private static void OnPacket(uint msgType, byte[] p)
        {
            if (msgType != 9857u) return;
            MineData md;
            try { md = Parse(p); }
            catch (Exception e) { Debug.LogWarning("[ranktitle] bad 9857: " + e.Message); return; }
            if (md == null) return;
            latest = md;
            // Any accepted reply, whether to a refresh or to a wear, clears the waiting state
            // through OnMine.
            if (instance != null) instance.OnMine();
        }

        /// <summary>
        /// A reply ends the wait, clears any timeout and releases the wear lock, so the buttons
        /// come back on the next status update. The columns are rebuilt only when the window is
        /// visible.
        /// </summary>
        private void OnMine()
        {
            waitingSince = -1f;
            timedOut = false;
            wearInFlight = false;
            if (IsOpen) Redraw();
        }

        /// <summary>
        /// One owned title as the server sends it. Tier 1 to 3 drives styling; Color1 and Color2
        /// are packed RGBA (see ColorOf); Expires is Unix seconds, where 0 or less means no expiry
        /// line is drawn.
        /// </summary>
        private sealed class TitleRow
        {
            public string Key = string.Empty;
            public byte Board, Sub, Tier, Rank, Icon, IconArg, Aura;
            public uint Color1, Color2;
            public string TextTh = string.Empty, TextEn = string.Empty;
            public string BoardTh = string.Empty, BoardEn = string.Empty;
            public long Expires;
        }

        /// <summary>
        /// One leaderboard line. Flags bit 1 marks the board open, bit 2 a guild board and bit 4
        /// suppression; MyRank and NextRank of 0 or below mean not ranked and no goal.
        /// </summary>
        private sealed class BoardRow
        {
            public byte Board, Sub, Unit, Flags;
            public int MyRank, NextRank;
            public long MyScore, TargetScore;
            public string BoardTh = string.Empty, BoardEn = string.Empty;
        }

        /// <summary>
        /// Flags bit 1 means the system is open and bit 2 means automatic mode. An empty WornKey
        /// matches no title card.
        /// </summary>
        private sealed class MineData
        {
            public byte Flags;
            public string WornKey = string.Empty;
            public TitleRow[] Titles = new TitleRow[0];
            public BoardRow[] Boards = new BoardRow[0];
        }

        /// <summary>
        /// Reads, in order: version, flags, worn key, a u16 title count with that many titles, then
        /// a u16 board count with boards. Strings are u16 length plus UTF-8, and numbers use
        /// BitConverter's host byte order. A short packet gives a partial result instead of
        /// failing: for example, a count of 3 with the second title cut off yields one title and no
        /// boards.
        /// </summary>
        private static MineData Parse(byte[] p)
        {
            if (p == null || p.Length < 2) return null;
            int at = 0;
            // Only version 1 is understood; any other leading byte discards the whole packet.
            if (p[at++] != 1) return null;          // version
            MineData md = new MineData { Flags = p[at++] };
            if (!RdS(p, ref at, out md.WornKey)) return null;
            int count;
            // A packet that ends right after the worn key still counts as a valid reply with no
            // titles and no boards.
            if (!RdU16(p, ref at, out count)) return md;
            List<TitleRow> titles = new List<TitleRow>();
            for (int i = 0; i < count; i++)
            {
                TitleRow t = new TitleRow();
                // After the key come six single bytes (board, sub, tier, rank, icon, icon
                // argument), hence the check for 6 bytes before they are read.
                if (!RdS(p, ref at, out t.Key) || at + 6 > p.Length) break;
                t.Board = p[at++]; t.Sub = p[at++]; t.Tier = p[at++]; t.Rank = p[at++];
                t.Icon = p[at++]; t.IconArg = p[at++];
                if (!RdU32(p, ref at, out t.Color1) || !RdU32(p, ref at, out t.Color2)
                    || at + 1 > p.Length) break;
                t.Aura = p[at++];
                if (!RdS(p, ref at, out t.TextTh) || !RdS(p, ref at, out t.TextEn)
                    || !RdS(p, ref at, out t.BoardTh) || !RdS(p, ref at, out t.BoardEn)
                    || !RdI64(p, ref at, out t.Expires)) break;
                titles.Add(t);
            }
            md.Titles = titles.ToArray();
            // A cut-off title section leaves the read position mid-row, so the board section is
            // not attempted.
            if (titles.Count < count) return md;    // truncated title section
            int bc;
            if (!RdU16(p, ref at, out bc)) return md;
            List<BoardRow> boards = new List<BoardRow>();
            for (int i = 0; i < bc; i++)
            {
                BoardRow b = new BoardRow();
                // Board rows are 2 bytes, two strings, int32, int64, int32, int64, then the unit
                // and flag bytes; a row missing any part is dropped together with the rows after
                // it.
                if (at + 2 > p.Length) break;
                b.Board = p[at++]; b.Sub = p[at++];
                if (!RdS(p, ref at, out b.BoardTh) || !RdS(p, ref at, out b.BoardEn)
                    || !RdI32(p, ref at, out b.MyRank) || !RdI64(p, ref at, out b.MyScore)
                    || !RdI32(p, ref at, out b.NextRank) || !RdI64(p, ref at, out b.TargetScore)
                    || at + 2 > p.Length) break;
                b.Unit = p[at++]; b.Flags = p[at++];
                boards.Add(b);
            }
            md.Boards = boards.ToArray();
            return md;
        }

        /// <summary>
        /// Checks that both the length prefix and the payload fit before moving `at`. For example,
        /// 03 00 61 62 63 gives "abc" and advances by 5, while a zero length gives an empty string
        /// and advances by 2.
        /// </summary>
        private static bool RdS(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }

        /// <summary>
        /// Each fixed-size reader leaves `at` untouched and v at 0 when too few bytes remain, so
        /// callers can stop cleanly at the first short field.
        /// </summary>
        private static bool RdU16(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (at + 2 > p.Length) return false;
            v = BitConverter.ToUInt16(p, at); at += 2; return true;
        }

        private static bool RdI32(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }

        private static bool RdU32(byte[] p, ref int at, out uint v)
        {
            v = 0;
            if (at + 4 > p.Length) return false;
            v = BitConverter.ToUInt32(p, at); at += 4; return true;
        }

        private static bool RdI64(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8; return true;
        }

        /// <summary>Seconds left until the network throttle lets us send again.</summary>
        private float WaitLeft
        {
            // Positive while the throttle is still closed. For example, after a send at t = 5,
            // WaitLeft is 1.05 at t = 6 and drops below zero at t = 7.05.
            get { return MinRequestGap - (Time.unscaledTime - lastSendAt); }
        }

        /// <summary>
        /// A refresh asked for too soon is only flagged; Update sends it once the gap has passed.
        /// The timer starts now so the status line already says loading.
        /// </summary>
        private void RequestMine()
        {
            if (WaitLeft > 0f) { pendingReq = true; MarkWaiting(); return; }
            pendingReq = false;
            Send(NetMsgType.NET_MSG_RANK_TITLE_MINE_REQ, new byte[0]);
        }

        /// <summary>key = a title's own key, or string.Empty for automatic mode.</summary>
        private void RequestWear(string key)
        {
            // The lock is taken before the throttle check, so a second tap on any wear button is
            // ignored even while the first wear is still queued.
            if (wearInFlight) return;          // both columns lock while one is out
            wearInFlight = true;
            // A queued refresh is dropped in favour of the wear; the wear's reply, like any reply,
            // also redraws the columns.
            pendingReq = false;
            // An empty key is kept as empty and not as null, because null in pendingWear means
            // nothing is queued.
            if (WaitLeft > 0f) { pendingWear = key ?? string.Empty; MarkWaiting(); Redraw(); return; }
            SendWear(key ?? string.Empty);
            Redraw();
        }

        /// <summary>
        /// Body is a two-byte little-endian length followed by the UTF-8 key, capped at 200 bytes.
        /// For example, "abc" gives 03 00 61 62 63, and an empty key (automatic mode) gives just 00
        /// 00.
        /// </summary>
        private void SendWear(string key)
        {
            pendingWear = null;
            byte[] raw = Encoding.UTF8.GetBytes(key);
            int n = Mathf.Min(raw.Length, 200);
            byte[] b = new byte[2 + n];
            b[0] = (byte)(n & 0xff); b[1] = (byte)(n >> 8);
            Buffer.BlockCopy(raw, 0, b, 2, n);
            Send(NetMsgType.NET_MSG_RANK_TITLE_WEAR, b);
        }

        /// <summary>
        /// The throttle clock and the reply timer start even when there is no connection, so with
        /// no link the request fails through the normal timeout path rather than right away.
        /// </summary>
        private void Send(NetMsgType type, byte[] body)
        {
            lastSendAt = Time.unscaledTime;
            MarkWaiting();                    // restart the timeout: the tick moves the deadline
            NetworkManager nm = NetworkManager.Instance;
            if (nm == null || !nm.IsConnected) return;
            nm.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>
        /// Starts or restarts the reply timer and refreshes the status line at once.
        /// </summary>
        private void MarkWaiting()
        {
            waitingSince = Time.unscaledTime;
            timedOut = false;
            UpdateStatus();
        }

        /// <summary>
        /// Sends at most one queued request per frame, and a wear goes first. A refresh still
        /// queued waits until a later frame, by which time the wear's send has closed the throttle
        /// again.
        /// </summary>
        private void Update()
        {
            if (pendingWear != null && WaitLeft <= 0f) SendWear(pendingWear);
            else if (pendingReq && WaitLeft <= 0f) { pendingReq = false; Send(NetMsgType.NET_MSG_RANK_TITLE_MINE_REQ, new byte[0]); }

            // The timeout counts only time spent waiting on the server, not time still waiting on
            // the throttle, because Send restarts waitingSince when the queued request finally
            // goes out.
            if (waitingSince >= 0f && pendingWear == null && !pendingReq
                && Time.unscaledTime - waitingSince > ReplyTimeout)
            {
                waitingSince = -1f;
                timedOut = true;
                wearInFlight = false;          // give the buttons back rather than lock them forever
                Redraw();
            }
        }

        // == view ================================================================================

        private Text leftStatus, centerStatus;
        private RectTransform titleContent, boardContent;
        private GameObject retryGo;

        /// <summary>Title cards we instantiated, so a redraw can drop them.</summary>
        private readonly List<GameObject> titleItems = new List<GameObject>();
        private readonly List<GameObject> boardItems = new List<GameObject>();
        private readonly List<RanHudButton> wearButtons = new List<RanHudButton>();

        protected override void BuildContent()
        {
            // body back so the sub-cards never show the frame background through
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject
                .AddComponent<Image>();
            // Opaque backdrop across the whole client area; it ignores raycasts so it never takes
            // clicks from the frame.
            back.color = PanelBack;
            back.raycastTarget = false;

            // ----- left column: ฉายาที่ฉันมี -------------------------------------------------------

            RectTransform head = Place(Body, "LeftHead", new Vector4(Design.LeftX, 4f, Design.LeftW, Design.HeadH));
            Bar(head, HeadBack);
            Text lt = TextAt(head, "T", new Vector4(12f, 0f, 260f, 40f), Tr.T("ฉายาที่ฉันมี"),
                TextAnchor.MiddleLeft, Gold);
            lt.fontSize = Mathf.RoundToInt(21f * Scale); lt.fontStyle = FontStyle.Bold; WrapInside(lt, 1);
            leftStatus = TextAt(head, "S", new Vector4(270f, 0f, 290f, 40f), string.Empty,
                TextAnchor.MiddleRight, TextGoal);
            leftStatus.fontSize = Mathf.RoundToInt(17f * Scale); WrapInside(leftStatus, 1);

            RectTransform list = Place(Body, "Titles",
                new Vector4(Design.LeftX, Design.ListTop, Design.LeftW, Design.Height - Design.ListTop - 4f));
            Image ch = list.gameObject.AddComponent<Image>();
            ch.color = CardBack;
            list.gameObject.AddComponent<RectMask2D>();
            // Titles list: 4-pixel spacing and 4-pixel padding. The padding is why cards are LeftW
            // - 8 wide (TitleCardW).
            titleContent = MakeScrollContent(list, 4f, 4);

            centerStatus = TextAt(list, "Status", new Vector4(20f, 120f,
                Design.LeftW - 40f, 44f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            centerStatus.fontSize = Mathf.RoundToInt(19f * Scale);
            WrapInside(centerStatus, 3);
            // Last sibling of the list, so the centre notice draws over the scroll content instead
            // of under the cards.
            centerStatus.transform.SetAsLastSibling();

            RanHudButton retry = MakeButton(list, "Retry", new Vector4(186f, 270f, 200f, 64f),
                Tr.T("ลองใหม่"), WearFace, 21f);
            retry.Id = "ranktitle_retry";
            // Clears the timeout before asking again, so the redraw shows loading and hides this
            // button while the new request is out.
            retry.Released += delegate { timedOut = false; RequestMine(); Redraw(); };
            retryGo = retry.gameObject;
            retryGo.SetActive(false);

            // ----- right column: อันดับของฉัน ------------------------------------------------------

            RectTransform rightHead = Place(Body, "RightHead", new Vector4(Design.RightX, 4f, Design.RightW, Design.HeadH));
            Bar(rightHead, HeadBack);
            Text rt = TextAt(rightHead, "T", new Vector4(12f, 0f, 200f, 40f), Tr.T("อันดับของฉัน"),
                TextAnchor.MiddleLeft, Gold);
            rt.fontSize = Mathf.RoundToInt(21f * Scale); rt.fontStyle = FontStyle.Bold; WrapInside(rt, 1);
            Text note = TextAt(rightHead, "N", new Vector4(210f, 0f, Design.RightW - 222f, 40f),
                Tr.T("อัปเดตทุก 10 นาที"), TextAnchor.MiddleRight, TextDim);
            note.fontSize = Mathf.RoundToInt(16f * Scale); WrapInside(note, 1);

            RectTransform boardList = Place(Body, "Boards",
                new Vector4(Design.RightX, Design.ListTop, Design.RightW, Design.Height - Design.ListTop - 4f));
            Image boardBack = boardList.gameObject.AddComponent<Image>();
            boardBack.color = CardBack;
            boardList.gameObject.AddComponent<RectMask2D>();
            // Board list built the same way, but with 3-pixel spacing between board cards.
            boardContent = MakeScrollContent(boardList, 3f, 4);
        }

        /// <summary>A vertically self-sizing content holder inside a scrolling, masked list. Anchored
        /// TOP so it grows downward and ContentSizeFitter sets the real scroll extent.
        /// Vertical only; nothing here scrolls sideways.</summary>
        private RectTransform MakeScrollContent(RectTransform viewport, float spacing, int pad)
        {
            // The holder spans the viewport's width and keeps its top edge at the viewport's top,
            // so scrolling moves it up while extra cards extend it downward.
            GameObject go = new GameObject("Content", typeof(RectTransform));
            go.transform.SetParent(viewport, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            VerticalLayoutGroup layout = go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing * Scale;
            layout.padding = new RectOffset(pad, pad, pad, pad);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
            // Height follows the children's preferred heights, which NewItem sets through
            // LayoutElement, so the ScrollRect knows the real extent.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect sr = viewport.gameObject.AddComponent<ScrollRect>();
            // a drag surface behind the cards so a drag that lands on a card still scrolls
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            sr.content = rt;
            sr.viewport = viewport;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Elastic;
            sr.scrollSensitivity = 30f;
            return rt;
        }

        // ----- drawing --------------------------------------------------------------------------

        private void Redraw()
        {
            // Before BuildContent has run there is nothing to draw into, so early calls from
            // OnOpened or OnMine are ignored.
            if (titleContent == null) return;
            DrawTitles();
            DrawBoards();
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (leftStatus == null) return;
            // Counts as busy while waiting for a reply and while a request sits in the throttle
            // queue.
            bool pending = waitingSince >= 0f || pendingReq || pendingWear != null;
            string left = string.Empty;
            // A busy state is shown first, then the timeout; the timeout text only appears when
            // older data is still on screen, because with no data the centre notice reports it
            // instead.
            if (wearInFlight && pending) left = Tr.T("กำลังเปลี่ยนฉายา...");
            else if (pending) left = Tr.T("กำลังโหลด...");
            else if (timedOut && latest != null) left = Tr.T("เซิร์ฟเวอร์ไม่ตอบ");
            leftStatus.text = left;

            // The centre notice is only for the "nothing came back at all" case. An empty title
            // list with data present is normal -- the left column says so itself.
            string center = string.Empty;
            if (latest == null)
            {
                if (timedOut) center = Tr.T("โหลดข้อมูลฉายาไม่ได้ (เซิร์ฟเวอร์ยังไม่รองรับหรือไม่ตอบ)\nลองใหม่ภายหลัง");
                else center = Tr.T("กำลังโหลดฉายา...");
            }
            centerStatus.text = center;
            centerStatus.gameObject.SetActive(center.Length > 0);

            // Retry appears only when nothing has ever arrived and the wait has timed out; with
            // data present a timeout only changes the header text.
            if (retryGo != null) retryGo.SetActive(timedOut && latest == null);
            // Locks or unlocks every wear button from the latest redraw, including the
            // automatic-mode button.
            foreach (RanHudButton b in wearButtons)
                if (b != null) b.Interactable = !wearInFlight;
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so the list is cleared at once so that
        /// later code cannot see the old cards.
        /// </summary>
        private void ClearItems(List<GameObject> items)
        {
            foreach (GameObject go in items) if (go != null) Destroy(go);
            items.Clear();
        }

        /// <summary>
        /// Card widths leave out the 4-pixel padding on each side of the scroll content.
        /// </summary>
        private float TitleCardW { get { return Design.LeftW - 8f; } }
        private float BoardCardW { get { return Design.RightW - 8f; } }

        /// <summary>A fresh content card of h design px, added under this list's content holder.</summary>
        private RectTransform NewItem(RectTransform content, List<GameObject> items, string name, float h, Color back)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(content, false);
            LayoutElement le = go.AddComponent<LayoutElement>();
            // The layout group controls child height, so the card's height comes from this
            // preferred height, scaled from design pixels like every other size.
            le.preferredHeight = h * Scale;
            Image im = go.AddComponent<Image>();
            im.color = back;
            im.raycastTarget = false;
            items.Add(go);
            return (RectTransform)go.transform;
        }

        // ---- titles ----

        private void DrawTitles()
        {
            // The wear button list is rebuilt together with the cards, so UpdateStatus never
            // touches buttons from a previous draw.
            ClearItems(titleItems);
            wearButtons.Clear();
            MineData m = latest;
            if (m == null) return;

            // The bit tests follow MineData.Flags: bit 1 is system open, bit 2 is automatic mode.
            bool serverOpen = (m.Flags & 1) != 0;
            bool auto = (m.Flags & 2) != 0;
            bool suppressed = false;
            // One suppressed board is enough to show the suppression banner once for the whole
            // list.
            foreach (BoardRow b in m.Boards) if (b != null && (b.Flags & 4) != 0) suppressed = true;

            if (!serverOpen) Banner(Tr.T("ระบบฉายาปิดอยู่ตอนนี้"), TextWarn);
            if (suppressed) Banner(Tr.T("ฉายาถูกระงับโดย GM"), TextWarn);

            // With no titles, only the banners and a hint card are drawn; the automatic-mode row
            // is left out.
            if (m.Titles.Length == 0)
            {
                RectTransform empty = NewItem(titleContent, titleItems, "Empty", 150f, RowBack);
                Text t1 = TextAt(empty, "T", new Vector4(16f, 12f, TitleCardW - 32f, 42f),
                    Tr.T("ยังไม่มีฉายา"), TextAnchor.MiddleLeft, Gold);
                t1.fontSize = Mathf.RoundToInt(22f * Scale); t1.fontStyle = FontStyle.Bold; WrapInside(t1, 1);
                Text t2 = TextAt(empty, "H", new Vector4(16f, 56f, TitleCardW - 32f, 30f),
                    Tr.T("ติดท็อป 10 ของอันดับไหนก็ได้ (เลเวล ฆ่า รวย กิลด์ ฯลฯ) จะได้ฉายาเอง ระบบคำนวณอันดับใหม่ทุก 10 นาที"),
                    TextAnchor.MiddleLeft, TextOn);
                t2.fontSize = Mathf.RoundToInt(18f * Scale); WrapInside(t2, 3);
                return;
            }

            // row 0 = pseudo-entry: "อัตโนมัติ" (automatic mode)
            RectTransform arow = NewItem(titleContent, titleItems, "Auto", Design.AutoH,
                auto ? WornBack : RowAlt);
            Text at = TextAt(arow, "T", new Vector4(16f, 8f, TitleCardW - Design.BtnW - 40f, 38f),
                Tr.T("อัตโนมัติ (ดีที่สุด)"), TextAnchor.MiddleLeft, Gold);
            at.fontSize = Mathf.RoundToInt(23f * Scale); at.fontStyle = FontStyle.Bold; WrapInside(at, 1);
            Text ah = TextAt(arow, "H", new Vector4(16f, 48f, TitleCardW - Design.BtnW - 40f, 36f),
                Tr.T("ใส่ฉายาอันดับดีที่สุดให้เอง เปลี่ยนตามอันดับ"), TextAnchor.MiddleLeft, TextDim);
            ah.fontSize = Mathf.RoundToInt(17f * Scale); WrapInside(ah, 1);
            // The button sits 12 in from the right card edge: 564 - 136 - 12 = 416 on a 564-wide
            // card.
            Vector4 autoWin = new Vector4(TitleCardW - Design.BtnW - 12f, 14f, Design.BtnW, Design.BtnH);
            // In automatic mode the row shows the green worn marker instead of a button, so it
            // cannot be chosen again.
            if (auto) WornMarker(arow, autoWin, Tr.T("ใช้อยู่"));
            else
            {
                RanHudButton b = MakeButton(arow, "Wear", autoWin, Tr.T("เลือก"), WearFace, 22f);
                b.Id = "ranktitle_auto";
                // An empty key is how a wear request asks for automatic mode.
                b.Released += delegate { RequestWear(string.Empty); };
                wearButtons.Add(b);
            }

            for (int i = 0; i < m.Titles.Length; i++)
            {
                TitleRow t = m.Titles[i];
                if (t == null) continue;
                // Matches by key. In automatic mode the server's worn key still marks the title
                // actually worn, and that card's marker then carries the automatic wording.
                bool worn = !string.IsNullOrEmpty(m.WornKey) && t.Key == m.WornKey;
                DrawTitleCard(t, worn, auto, i);
            }
            // Scrolls back to the top after every rebuild.
            titleContent.anchoredPosition = Vector2.zero;
        }

        private void Banner(string text, Color colour)
        {
            // Banners are ordinary list cards with a dark red background, so they scroll with the
            // titles and sit above them in draw order.
            RectTransform b = NewItem(titleContent, titleItems, "Banner", 52f, new Color(0.30f, 0.08f, 0.08f, 1f));
            Text t = TextAt(b, "T", new Vector4(16f, 0f, TitleCardW - 32f, 52f), text,
                TextAnchor.MiddleCenter, colour);
            t.fontSize = Mathf.RoundToInt(21f * Scale); t.fontStyle = FontStyle.Bold; WrapInside(t, 1);
        }

        /// <summary>One owned title card. Text, color and aura are taken independently, with client
        /// fallbacks when the row carries no colour.</summary>
        private void DrawTitleCard(TitleRow r, bool worn, bool auto, int index)
        {
            // The second colour falls back to the first, so a title with only Color1 gets a flat
            // colour instead of a gradient to gold.
            Color c0 = ColorOf(r.Color1, Gold);
            Color c1 = ColorOf(r.Color2, c0);
            // Unworn cards alternate two row shades and are tinted toward the title colour: 14%
            // for tier 1 and 7% for any other tier.
            Color backC = worn ? WornBack : Color.Lerp(index % 2 == 0 ? RowBack : RowAlt, c0,
                r.Tier == 1 ? 0.14f : 0.07f);

            RectTransform card = NewItem(titleContent, titleItems, "Title" + index, Design.CardH, backC);
            Image band = Place(card, "Accent", new Vector4(0f, 0f, 6f, Design.CardH)).gameObject
                .AddComponent<Image>();
            band.color = c0;
            band.raycastTarget = false;

            // round disc holding the tinted title icon, or the rank number when there is no icon
            float iconX = 14f;
            RectTransform disc = Place(card, "Disc", new Vector4(iconX, 16f, 76f, 76f));
            Image dimg = disc.gameObject.AddComponent<Image>();
            dimg.sprite = RanHudSkin.CircleMask;
            dimg.color = Color.Lerp(new Color(0.04f, 0.04f, 0.07f, 1f), c0, 0.22f);
            dimg.raycastTarget = false;

            // Icon lookup errors are swallowed, so a bad icon id falls back to the rank number or
            // to an empty disc.
            Texture2D icon = null;
            try { icon = World.RanRankTitleIcons.Get(r.Icon, r.IconArg); }
            catch (Exception) { icon = null; }
            if (icon != null)
            {
                RawImage ri = Place(disc, "Icon", new Vector4(10f, 10f, 56f, 56f)).gameObject.AddComponent<RawImage>();
                ri.texture = icon;
                bool full = false;
                try { full = World.RanRankTitleIcons.IsFullColour(r.Icon, r.IconArg); }
                catch (Exception) { }
                // Full-colour icons keep their own pixels; any other icon is treated as a mask and
                // tinted with the title colour.
                ri.color = full ? Color.white : c0;
                ri.raycastTarget = false;
            }
            else if (r.Rank > 0)
            {
                Text num = TextAt(disc, "N", new Vector4(0f, 0f, 76f, 76f), r.Rank.ToString(),
                    TextAnchor.MiddleCenter, c0);
                num.fontSize = Mathf.RoundToInt(30f * Scale); num.fontStyle = FontStyle.Bold;
            }

            // Text starts after the disc: 14 + 76 + 12 = 102. Its width leaves room for the
            // button: 564 - 102 - 136 - 24 = 302.
            float textX = iconX + 76f + 12f;
            float textW = TitleCardW - textX - Design.BtnW - 24f;
            // Thai text is used in Thai mode or whenever the English text is missing, so an
            // English client never gets an empty name.
            string body = World.RanLanguage.IsThai || string.IsNullOrEmpty(r.TextEn) ? r.TextTh : r.TextEn;
            string quoted = "«" + (body ?? string.Empty) + "»";
            // Tiers 1 and 2 get per-glyph gradient tags over a white base colour, so the tag
            // colours show unchanged; other tiers are plain text in the first colour.
            Text name = TextAt(card, "Name", new Vector4(textX, 6f, textW, 42f),
                r.Tier <= 2 && r.Tier >= 1
                    ? Gradient(quoted, c0, c1) : quoted,
                TextAnchor.MiddleLeft, r.Tier >= 1 && r.Tier <= 2
                    ? Color.white : c0);
            name.fontSize = Mathf.RoundToInt((r.Tier == 1 ? 26f
                : r.Tier == 2 ? 24f : 23f) * Scale);
            name.fontStyle = r.Tier == 3 ? FontStyle.Normal : FontStyle.Bold;
            WrapInside(name, 1);
            // The outline uses the second colour at 45% alpha, offset one and a half pixels down
            // and right.
            if (r.Tier == 1)
            {
                // quick highlight for the best tier: a soft outline in the second colour
                Outline ol = name.gameObject.AddComponent<Outline>();
                ol.effectColor = new Color(c1.r, c1.g, c1.b, 0.45f);
                ol.effectDistance = new Vector2(1.6f, -1.6f);
            }

            string boardName = World.RanLanguage.IsThai || string.IsNullOrEmpty(r.BoardEn) ? r.BoardTh : r.BoardEn;
            StringBuilder meta = new StringBuilder();
            // The meta line joins tier, board name and rank with middle dots, and leaves out any
            // part that is empty or zero.
            string tier = TierName(r.Tier, r.Board);
            if (tier.Length > 0) meta.Append(tier);
            if (!string.IsNullOrEmpty(boardName)) { if (meta.Length > 0) meta.Append(" · "); meta.Append(boardName); }
            if (r.Rank > 0) { if (meta.Length > 0) meta.Append(" · "); meta.Append(Tr.F("อันดับ {0}", r.Rank)); }
            Text mt = TextAt(card, "Info", new Vector4(textX, 50f, textW, 28f),
                meta.ToString(), TextAnchor.MiddleLeft, TextOn);
            mt.fontSize = Mathf.RoundToInt(18f * Scale); WrapInside(mt, 1);

            // Titles with no positive expiry time leave the third line blank.
            if (r.Expires > 0)
            {
                Text ex = TextAt(card, "Exp", new Vector4(textX, 78f, textW, 26f),
                    ExpiryText(r.Expires), TextAnchor.MiddleLeft, TextGoal);
                ex.fontSize = Mathf.RoundToInt(17f * Scale); WrapInside(ex, 1);
            }

            // Centred vertically on the card: (108 - 64) / 2 = 22.
            Vector4 btnWin = new Vector4(TitleCardW - Design.BtnW - 12f,
                (Design.CardH - Design.BtnH) / 2f, Design.BtnW, Design.BtnH);
            if (worn)
            {
                WornMarker(card, btnWin, auto ? Tr.T("ใส่อยู่ (อัตโนมัติ)") : Tr.T("ใส่อยู่"));
            }
            else
            {
                RanHudButton b = MakeButton(card, "Wear", btnWin, Tr.T("สวมใส่"), WearFace, 22f);
                b.Id = "ranktitle_wear";
                // Copied into a local so each button's delegate keeps its own key, and a null key
                // is sent as empty.
                string key = r.Key ?? string.Empty;
                b.Released += delegate { RequestWear(key); };
                wearButtons.Add(b);
            }
        }

        /// <summary>The frame's own "wearing now" badge (green plate).</summary>
        private void WornMarker(RectTransform card, Vector4 win, string text)
        {
            // A plate shaped like the button and placed in the button's spot, so a worn card lines
            // up with cards that have a wear button.
            RectTransform plate = Place(card, "Worn", win);
            Image pimg = plate.gameObject.AddComponent<Image>();
            if (RanHudSkin.Plate != null) { pimg.sprite = RanHudSkin.Plate; pimg.type = Image.Type.Sliced; }
            pimg.color = WornMark;
            pimg.raycastTarget = false;
            Text lbl = FillTextIn(plate, "L", TextAnchor.MiddleCenter, Color.white, 20f);
            lbl.text = text;
            lbl.fontStyle = FontStyle.Bold;
            lbl.horizontalOverflow = HorizontalWrapMode.Wrap;
            lbl.verticalOverflow = VerticalWrapMode.Truncate;
            lbl.resizeTextForBestFit = true;
            // Best-fit text may shrink to 14 scaled pixels (never below 10) and grow to at most
            // the 20-pixel base size, so a long label fits inside the plate.
            lbl.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(14f * Scale));
            lbl.resizeTextMaxSize = lbl.fontSize;
        }

        // ---- leaderboards ----

        private void DrawBoards()
        {
            // Board cards are rebuilt from scratch on each draw, just like the title cards.
            ClearItems(boardItems);
            MineData m = latest;
            if (m == null) return;

            if (m.Boards.Length == 0)
            {
                RectTransform empty = NewItem(boardContent, boardItems, "Empty", 60f, RowBack);
                Text t = TextAt(empty, "T", new Vector4(12f, 0f, BoardCardW - 24f, 60f),
                    Tr.T("ยังไม่มีข้อมูลอันดับ"), TextAnchor.MiddleCenter, TextDim);
                t.fontSize = Mathf.RoundToInt(18f * Scale); WrapInside(t, 1);
                return;
            }

            for (int i = 0; i < m.Boards.Length; i++)
            {
                BoardRow b = m.Boards[i];
                if (b == null) continue;
                // The bit tests follow BoardRow.Flags: bit 1 is open, bit 2 is a guild board.
                bool open = (b.Flags & 1) != 0;
                bool gb = (b.Flags & 2) != 0;
                RectTransform card = NewItem(boardContent, boardItems, "Board" + i, Design.BoardH,
                    i % 2 == 0 ? RowBack : RowAlt);

                string bn = World.RanLanguage.IsThai || string.IsNullOrEmpty(b.BoardEn) ? b.BoardTh : b.BoardEn;
                // On guild boards the name gets a guild suffix, and the rank text below uses the
                // guild rank wording.
                if (gb) bn = Tr.F("{0} (กิลด์ของฉัน)", bn);
                Text name = TextAt(card, "Name", new Vector4(12f, 4f, BoardCardW * 0.58f - 12f, 34f),
                    bn, TextAnchor.MiddleLeft, open ? TextOn : TextDim);
                name.fontSize = Mathf.RoundToInt(19f * Scale); name.fontStyle = FontStyle.Bold; WrapInside(name, 1);

                string rankText; Color rankCol;
                if (!open)
                {
                    rankText = Tr.T("ปิดอยู่"); rankCol = TextDim;
                }
                else if (b.MyRank > 0)
                {
                    rankText = gb ? Tr.F("กิลด์อันดับ {0}", b.MyRank) : Tr.F("อันดับ {0}", b.MyRank);
                    // Ranks 1 to 3 take the matching medal colour, since MyRank - 1 indexes Medal
                    // from 0 to 2. Ranks 4 to 10 are gold, and anything lower is plain text.
                    rankCol = b.MyRank <= 3 ? Medal[b.MyRank - 1] : (b.MyRank <= 10 ? Gold : TextOn);
                }
                else
                {
                    rankText = Tr.T("ยังไม่ติดอันดับ"); rankCol = TextDim;
                }
                Text rk = TextAt(card, "Rank", new Vector4(BoardCardW * 0.58f, 4f,
                    BoardCardW * 0.42f - 12f, 34f), rankText, TextAnchor.MiddleRight, rankCol);
                rk.fontSize = Mathf.RoundToInt(19f * Scale); rk.fontStyle = FontStyle.Bold; WrapInside(rk, 1);

                // Closed boards show no goal line, and the card keeps its 76 height.
                string goal = open ? GoalText(b) : string.Empty;
                if (goal.Length > 0)
                {
                    Text g = TextAt(card, "Goal", new Vector4(12f, 40f, BoardCardW - 24f, 32f),
                        goal, TextAnchor.MiddleLeft, b.MyRank == 1 ? Gold : TextGoal);
                    g.fontSize = Mathf.RoundToInt(17f * Scale); WrapInside(g, 1);
                }

                if (!open)
                {
                    // Closed boards are dimmed to 55% and stop catching raycasts, so they do not
                    // react to pointer input.
                    CanvasGroup cg = card.gameObject.AddComponent<CanvasGroup>();
                    cg.alpha = 0.55f;
                    cg.blocksRaycasts = false;
                }
            }
            boardContent.anchoredPosition = Vector2.zero;
        }

        private static string GoalText(BoardRow b)
        {
            // Rank 1 returns early, before the NextRank check, so the leader always gets the
            // top-rank line even when no next rank is given.
            if (b.MyRank == 1) return Tr.T("อันดับ 1 แล้ว");
            if (b.NextRank <= 0) return string.Empty;   // server gave no goal
            // Negative scores skip the distance text and fall back to a plain target line.
            if (b.MyScore >= 0 && b.TargetScore >= 0)
            {
                // For example, MyScore 900 and TargetScore 1200 give 300, shown as "300" with the
                // unit word; NextRank 4 names rank 4, while a NextRank of 10 or more names the top
                // 10. A negative gap falls through to the plain target line.
                long need = b.TargetScore - b.MyScore;
                if (need == 0) return Tr.T("คะแนนเท่ากัน ต้องแซงอีกนิด");
                if (need > 0)
                {
                    string n = need.ToString("N0", CultureInfo.InvariantCulture);
                    string u = UnitName(b.Unit);
                    return b.NextRank < 10
                        ? Tr.F("อีก {0} {1} ถึงอันดับ {2}", n, u, b.NextRank)
                        : Tr.F("อีก {0} {1} ถึงท็อป 10", n, u);
                }
            }
            return b.NextRank < 10
                ? Tr.F("เป้าหมาย: อันดับ {0}", b.NextRank) : Tr.T("เป้าหมาย: ท็อป 10");
        }

        private static string UnitName(byte u)
        {
            // Unit codes 1 to 7 have their own word, and any other code falls back to a generic
            // points word.
            switch (u)
            {
                case 1: return Tr.Pick("เลเวล", "levels");
                case 2: return Tr.Pick("คิล", "kills");
                case 3: return Tr.Pick("เงิน", "money");
                case 4: return Tr.Pick("พลัง", "power");
                case 5: return Tr.Pick("แต้ม", "points");
                case 6: return Tr.Pick("บอส", "bosses");
                case 7: return Tr.Pick("ดาเมจ", "damage");
                default: return Tr.Pick("คะแนน", "points");
            }
        }

        private static string TierName(byte tier, byte board)
        {
            // Board 13 always takes the special title name, whatever its tier; other boards name
            // tiers 1 to 3 and leave the rest blank.
            if (board == 13) return Tr.T("ฉายาพิเศษ");
            switch (tier)
            {
                case 1: return Tr.T("ตำนาน");
                case 2: return Tr.T("ยอดฝีมือ");
                case 3: return Tr.T("ท็อป 10");
                default: return string.Empty;
            }
        }

        private static string ExpiryText(long unix)
        {
            // GMT+7; Thai clients see the Buddhist year
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Time left is measured against UTC now, so device clock errors shift both the
            // countdown and the expired state.
            long left = unix - now;
            if (left <= 0) return Tr.T("หมดอายุแล้ว");
            DateTime dt;
            try
            {
                // An out-of-range Unix time throws here, and the expiry line is then left empty.
                // The date is shifted by a fixed 7 hours.
                dt = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.AddHours(7.0);
            }
            catch (Exception) { return string.Empty; }
            // In Thai mode the year is moved by 543, so 2025 is shown as 2568; the month comes
            // from the matching abbreviation table.
            string date = World.RanLanguage.IsThai
                ? (dt.Day + " " + ThMonth[dt.Month - 1] + " " + (dt.Year + 543) + " " + dt.ToString("HH:mm"))
                : (dt.Day + " " + EnMonth[dt.Month - 1] + " " + dt.Year + " " + dt.ToString("HH:mm"));
            // Both counts round up. For example, 3700 s left gives (3700 + 3599) / 3600 = 2 hours,
            // and 90000 s gives (90000 + 86399) / 86400 = 2 days. Under a day, hours never show
            // less than 1.
            if (left < 86400) return Tr.F("หมดอายุ {0} (อีก {1} ชม.)", date, Math.Max(1L, (left + 3599) / 3600));
            return Tr.F("หมดอายุ {0} (อีก {1} วัน)", date, (left + 86399) / 86400);
        }

        private static readonly string[] ThMonth = { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };
        private static readonly string[] EnMonth = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        /// <summary>RGBA8 -> colour (R high byte). 0 => fallback; A=0 reads as opaque.</summary>
        private static Color ColorOf(uint c, Color fallback)
        {
            // Only a value of exactly 0 selects the fallback; a colour with zero RGB but non-zero
            // alpha stays black.
            if (c == 0) return fallback;
            // Alpha is the lowest byte. For example, 0xFF800000 gives red 1, green about 0.5, blue
            // 0, and alpha 0, which is then read as fully opaque.
            float a = ((c >> 0) & 0xff) / 255f;
            if (a <= 0.01f) a = 1f;
            return new Color(((c >> 24) & 0xff) / 255f, ((c >> 16) & 0xff) / 255f,
                ((c >> 8) & 0xff) / 255f, a);
        }

        // ----- helpers --------------------------------------------------------------------------

        private static readonly Color PanelBack = new Color(0.07f, 0.07f, 0.10f, 1f);
        private static readonly Color CardBack = new Color(0.05f, 0.055f, 0.075f, 1f);
        private static readonly Color RowBack = new Color(0.11f, 0.115f, 0.15f, 1f);
        private static readonly Color RowAlt = new Color(0.13f, 0.135f, 0.17f, 1f);
        private static readonly Color HeadBack = new Color(0.20f, 0.17f, 0.36f, 1f);
        private static readonly Color WornBack = new Color(0.14f, 0.30f, 0.20f, 1f);
        private static readonly Color WornMark = new Color(0.20f, 0.62f, 0.34f, 1f);
        private static readonly Color WearFace = new Color(0.42f, 0.33f, 0.80f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.98f);
        private static readonly Color TextDim = new Color(0.66f, 0.68f, 0.74f);
        private static readonly Color TextGoal = new Color(0.62f, 0.90f, 1f);
        private static readonly Color TextWarn = new Color(1f, 0.45f, 0.40f);
        private static readonly Color Gold = new Color(1f, 0.84f, 0.32f);
        /// <summary>
        /// Rank 1 to 3 colours in order, indexed by rank minus one in DrawBoards.
        /// </summary>
        private static readonly Color[] Medal =
        {
            new Color(1f, 0.84f, 0.32f), new Color(0.82f, 0.87f, 0.95f), new Color(0.90f, 0.58f, 0.34f)
        };

        private static void Bar(RectTransform rt, Color c)
        {
            Image im = rt.gameObject.AddComponent<Image>();
            im.color = c;
            im.raycastTarget = false;
        }

        private RanHudButton MakeButton(RectTransform parent, string name, Vector4 win, string label,
            Color face, float size)
        {
            // Buttons take raycasts through their face image, unlike the decorative images
            // elsewhere, which turn raycasts off.
            RectTransform btn = Place(parent, name, win);
            Image im = btn.gameObject.AddComponent<Image>();
            im.color = face;
            Text lab = FillTextIn(btn, "L", TextAnchor.MiddleCenter, Color.white, size);
            lab.text = label;
            lab.fontStyle = FontStyle.Bold;
            lab.resizeTextForBestFit = true;
            // Best fit may shrink the label to 70% of its size but never below 10 pixels, so long
            // translations still fit on the button.
            lab.resizeTextMinSize = Mathf.Max(10, Mathf.RoundToInt(size * 0.7f * Scale));
            lab.resizeTextMaxSize = lab.fontSize;
            RanHudButton b = btn.gameObject.AddComponent<RanHudButton>();
            b.Init(im, null, lab);
            return b;
        }

        private Text FillTextIn(RectTransform parent, string name, TextAnchor align, Color color, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // The text is inset 4 pixels left and right and then stretched to fill the parent,
            // whatever rectangle TextAt first gave it.
            rt.offsetMin = new Vector2(4f, 0f);
            rt.offsetMax = new Vector2(-4f, 0f);
            Text t = TextAt(rt, "T", new Vector4(0f, 0f, 1f, 1f), string.Empty, align, color);
            RectTransform tr = (RectTransform)t.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.pivot = new Vector2(0.5f, 0.5f);
            tr.offsetMin = Vector2.zero;
            tr.offsetMax = Vector2.zero;
            t.fontSize = Mathf.RoundToInt(size * Scale);
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Rich-text colour gradient from a to b, applied per visible glyph (Thai combining
        /// marks ride on their base glyph).</summary>
        private static string Gradient(string s, Color a, Color b)
        {
            // A null or empty input returns an empty string, and a string with at most one visible
            // glyph gets a single colour tag.
            if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
            int cells = 0;
            for (int i = 0; i < s.Length; i++) if (!IsMark(s[i])) cells++;
            // With fewer than two cells the gradient formula below would divide by zero.
            if (cells <= 1) return "<color=#" + ColorUtility.ToHtmlStringRGB(a) + ">" + s + "</color>";
            StringBuilder sb = new StringBuilder(s.Length * 24);
            int cell = -1;
            int i0 = 0;
            while (i0 < s.Length)
            {
                int end = i0 + 1;                   // end of this glyph run (base + trailing marks)
                while (end < s.Length && (IsMark(s[end]) || char.IsLowSurrogate(s[end]))) end++;
                cell++;
                // Each glyph gets an even step from a to b. For "«AB»", with 4 cells, the colours
                // sit at 0, 1/3, 2/3 and 1.
                Color c = Color.Lerp(a, b, cell / (float)(cells - 1));
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>');
                sb.Append(s, i0, end - i0);
                sb.Append("</color>");
                i0 = end;
            }
            return sb.ToString();
        }

        private static bool IsMark(char ch)
        {
            // Thai combining vowel and tone marks: U+0E31, U+0E34 to U+0E3A and U+0E47 to U+0E4E.
            // Gradient keeps them inside the colour tag of the glyph before them.
            return ch == '\u0e31'
                || (ch >= '\u0e34' && ch <= '\u0e3a')
                || (ch >= '\u0e47' && ch <= '\u0e4e');
        }
    }
}
