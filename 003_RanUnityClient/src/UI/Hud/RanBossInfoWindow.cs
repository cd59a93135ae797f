/*
 * Sends a request packet with an empty body, parses the reply into a static list of boss rows, and
 * draws a three-pane window from that list: the maps, the bosses on the selected map, and a
 * details card with portrait, last killer and drops. Refresh destroys every child of the three
 * panes and rebuilds them from rows, shownMap, shownBoss and the page indices, so each click
 * handler only sets that state and calls Refresh. Countdown labels made during a rebuild are kept
 * in parallel lists, and Update rewrites them every frame from the local clock. While the window
 * is open, Update also asks for a new list every 30 seconds. BuildContent must run before Refresh,
 * because Refresh walks the pane transforms that BuildContent creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Boss Info window: the maps that have bosses, the bosses on each map with
    /// their respawn countdowns, and the picked boss's portrait, last killer and drops.</summary>
    public sealed class RanBossInfoWindow : RanAtlasWindow
    {
        /// <summary>
        /// Created lazily by ToggleFromMenu. Handle uses it to redraw when a reply arrives, and
        /// OnDestroy clears it.
        /// </summary>
        private static RanBossInfoWindow instance;

        /// <summary>One boss on the current map, times already absolute Time.time.</summary>
        private sealed class BossRow
        {
            public int MapId, CrowMain, CrowSub, Level;
            /// <summary>
            /// Raw state byte from the server. 1 counts as alive, 0 and 5 count as alive once their
            /// countdown has run out, and 2, 3 and 4 show fixed texts instead of a countdown.
            /// </summary>
            public byte State;
            /// <summary>
            /// Set in Handle as Time.time on arrival plus the seconds the server sent.
            /// </summary>
            public float RespawnAtTime;
            public string Name;

            /// <summary>Main id in the low word, sub id in the high word.</summary>
            public int CrowId { get { return (CrowSub << 16) | (CrowMain & 0xFFFF); } }
            /// <summary>
            /// Checks only the raw byte; the window's own display uses IsAlive instead, which also
            /// treats an elapsed countdown as alive.
            /// </summary>
            public bool Alive { get { return State == 1; } }
            // Unix seconds; 0 when unknown.
            public long KilledAtUnix;
            /// <summary>Empty when nobody has killed it yet.</summary>
            public string Killer = string.Empty;
        }
        /// <summary>
        /// Static so Handle can fill it even before a window exists. Every reply clears and refills
        /// it, and shownBoss is an index into it.
        /// </summary>
        private static readonly List<BossRow> rows = new List<BossRow>();

        private static readonly Color Ink = new Color(0.95f, 0.92f, 0.86f);
        private static readonly Color InkDim = new Color(0.70f, 0.64f, 0.56f);
        private static readonly Color Gold = new Color(0.96f, 0.78f, 0.44f);
        /// <summary>
        /// Status texts use Alive when IsAlive holds and Wait otherwise. Drop odds reuse them for
        /// 50% and up, and for 5% and up.
        /// </summary>
        private static readonly Color Alive = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Wait = new Color(0.98f, 0.80f, 0.36f);
        /// <summary>
        /// Background tints RowButton gives to unselected and selected rows.
        /// </summary>
        private static readonly Color RowOff = new Color(0.12f, 0.11f, 0.10f);
        private static readonly Color RowOn = new Color(0.30f, 0.22f, 0.12f);
        private static readonly Color Card = new Color(0f, 0f, 0f, 0.38f);
        private static readonly Color BronzeEdge = new Color(0.62f, 0.46f, 0.27f, 0.85f);

        // ---- layout (design px) ----------------------------------------------
        private static class Design
        {
            /// <summary>
            /// Pre-scale units: BuildInfo divides the info pane's real size by Scale to get back to
            /// these numbers.
            /// </summary>
            public const float Width = 880f, Height = 520f;
            public const float Pad = 10f, HeadH = 30f, MapW = 200f, BossW = 310f;
            public const float RowH = 36f, RowGap = 3f;
            /// <summary>
            /// Rows per page for each list. Pager puts its buttons just below the last row, at 11 ×
            /// (36 + 3) + 2 = 431.
            /// </summary>
            public const int MapRows = 11, BossRows = 11;
            public const int DropRows = 5;
            /// <summary>
            /// The card is PortraitH tall. The drop header sits 8 below it, and the drop rows start
            /// 30 below the header.
            /// </summary>
            public const float PortraitH = 232f, DropRowH = 34f;
        }

        /// <summary>
        /// Distinct map ids in order of first appearance in rows, rebuilt by Refresh. The map list
        /// pages through it.
        /// </summary>
        private readonly List<int> mapIds = new List<int>();
        /// <summary>Boss count per map id, for the map list's count column.</summary>
        private readonly Dictionary<int, int> bossCountByMap = new Dictionary<int, int>();
        /// <summary>
        /// Selected map id. -1 means nothing is picked yet, so Refresh falls back to the first map.
        /// </summary>
        private int shownMap = -1;
        /// <summary>
        /// Index into rows, not into the visible page. -1 means no boss is picked.
        /// </summary>
        private int shownBoss = -1;
        private RectTransform mapPane, bossPane, infoPane;
        /// <summary>
        /// Each builder clamps its page to the current page count, so after a shorter reply a stale
        /// page lands on the last page.
        /// </summary>
        private int mapPage, bossPage, dropPage;

        protected override string Title { get { return Tr.T("ข้อมูลบอส"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.86f; } }

        /// <summary>
        /// Creates the window on first use, toggles it, and requests fresh data whenever the toggle
        /// leaves it open.
        /// </summary>
        public static void ToggleFromMenu()
        {
            var canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanBossInfoWindow>(canvas);
            // Create can still yield nothing, and then there is no window to toggle.
            if (instance == null) return;
            instance.Toggle();
            if (instance.IsOpen) Request();
        }

        /// <summary>
        /// An existing window reuses its parent. Otherwise it picks the root canvas with the
        /// highest sortingOrder, or returns null when there is none, which makes ToggleFromMenu do
        /// nothing.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas root = null;
            foreach (var c in canvases)
                if (c != null && c.isRootCanvas && (root == null || c.sortingOrder > root.sortingOrder)) root = c;
            return root != null ? root.transform : null;
        }

        /// <summary>
        /// Entry i of countdownTexts shows countdownRows[i]. Both lists must be cleared and filled
        /// together, or Update pairs a label with the wrong boss.
        /// </summary>
        private readonly List<Text> countdownTexts = new List<Text>();
        private readonly List<BossRow> countdownRows = new List<BossRow>();
        /// <summary>
        /// Status label on the details card and the row it shows. BuildInfo sets them and Refresh
        /// clears them, so Update ticks them only while a card is drawn.
        /// </summary>
        private Text portraitClock;
        private BossRow portraitRow;

        private void OnDestroy()
        {
            // Unhooks the static event so it stops calling into this destroyed window.
            RanMobPortrait.PortraitsChanged -= OnPortraitsChanged;
            if (instance == this) instance = null;
        }

        private void OnPortraitsChanged()
        {
            // A portrait can finish loading after the card was drawn with its placeholder;
            // redrawing lets the card pick it up. The infoPane check skips events that come before
            // BuildContent.
            if (IsOpen && infoPane != null) Refresh();
        }

        // ---- network ----------------------------------------------------------
        public static void Request()
        {
            // With no network manager nothing is sent, and the 30-second timer in Update asks
            // again later.
            if (NetworkManager.Instance == null) return;
            // The reply comes back as message 9831 and is parsed by Handle.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9830u, Array.Empty<byte>()));
        }

        /// <summary>Server payload: i32 count, then per boss:
        /// 
        /// i32 map_id, main, sub, level, u8 state, i32 respawn_in, u16 strlen + bytes name
        /// killer:   u16 strlen + UTF-8 nickname (optional, empty when nobody has yet)
        /// killed_at: i64 Unix seconds (optional, 0 when unknown)</summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Other message types are left alone and report false; true means this reply was
            // consumed.
            if (msgType != 9831u) return false;
            // Replaces the whole list. Bosses missing from this reply disappear, and shownBoss may
            // now point at another boss or past the end, which Refresh checks.
            rows.Clear();
            int at = 0;
            int count = ReadInt(p, ref at);
            // Also stops when the data runs out. ReadInt gives 0 on a short buffer, so a truncated
            // reply yields fewer rows.
            for (int i = 0; i < count && at < p.Length; i++)
            {
                var r = new BossRow();
                r.MapId = ReadInt(p, ref at);
                r.CrowMain = ReadInt(p, ref at);
                r.CrowSub = ReadInt(p, ref at);
                r.Level = ReadInt(p, ref at);
                r.State = p[at++];
                int respawnSeconds = ReadInt(p, ref at);
                // Local clock, so the countdown keeps ticking without asking the server again.
                r.RespawnAtTime = Time.time + respawnSeconds;
                r.Name = Tr.Server(ReadStr(p, ref at));
                // Optional tail. The killer is read only if its two-byte length fits, and the kill
                // time only if 8 more bytes remain. A shorter record keeps an empty killer and
                // time 0.
                if (at + 2 <= p.Length)
                {
                    r.Killer = ReadStr(p, ref at);
                    if (at + 8 <= p.Length) { r.KilledAtUnix = BitConverter.ToInt64(p, at); at += 8; }
                    // An out-of-range time also drops the killer, so the card shows its nobody-yet
                    // text instead of a name with a bad time.
                    if (r.KilledAtUnix < 0 || r.KilledAtUnix > 4102444800L) { r.KilledAtUnix = 0; r.Killer = string.Empty; }
                }
                rows.Add(r);
            }
            // A closed window is not redrawn. ToggleFromMenu requests again when it opens, and
            // that reply redraws it.
            if (instance != null && instance.IsOpen) instance.Refresh();
            return true;
        }

        /// <summary>
        /// Reads in BitConverter's machine byte order. With fewer than 4 bytes left it returns 0
        /// and does not move the cursor.
        /// </summary>
        private static int ReadInt(byte[] p, ref int at)
        {
            if (at + 4 > p.Length) return 0;
            int v = BitConverter.ToInt32(p, at);
            at += 4;
            return v;
        }

        /// <summary>
        /// Reads a u16 length followed by that many UTF-8 bytes. A length of 0 or one that overruns
        /// the buffer gives an empty string after the two length bytes are consumed.
        /// </summary>
        private static string ReadStr(byte[] p, ref int at)
        {
            if (at + 2 > p.Length) return "";
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            if (len <= 0 || at + len > p.Length) return "";
            string s = System.Text.Encoding.UTF8.GetString(p, at, len);
            at += len;
            return s;
        }

        // ---- layout -----------------------------------------------------------
        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, true);

            float x = Design.Pad;
            // Pane height: 520 − 2 × 10 − 30 = 470.
            float h = Design.Height - Design.Pad * 2f - Design.HeadH;
            Header(x, Tr.T("แมพ"), Design.MapW);
            mapPane = Place(Body, "Maps", new Vector4(x, Design.Pad + Design.HeadH, Design.MapW, h));
            // Panes start at x 10 and 220. The info pane then starts at 540 and is 880 − 540 − 10
            // = 330 wide.
            x += Design.MapW + Design.Pad;
            Header(x, Tr.T("บอส / เวลาเกิด"), Design.BossW);
            bossPane = Place(Body, "Bosses", new Vector4(x, Design.Pad + Design.HeadH, Design.BossW, h));
            x += Design.BossW + Design.Pad;
            float infoW = Design.Width - x - Design.Pad;
            Header(x, Tr.T("รายละเอียด"), infoW);
            infoPane = Place(Body, "Info", new Vector4(x, Design.Pad + Design.HeadH, infoW, h));

            // Removing before adding keeps a rebuilt window from subscribing twice.
            RanMobPortrait.PortraitsChanged -= OnPortraitsChanged;
            RanMobPortrait.PortraitsChanged += OnPortraitsChanged;
            Refresh();
        }

        private void Header(float x, string caption, float w)
        {
            // Named after its caption, in gold, and placed in the header strip above the pane.
            var t = TextAt(Body, "H_" + caption, new Vector4(x + 4f, Design.Pad, w - 8f, Design.HeadH), caption, TextAnchor.MiddleLeft, Gold);
            // Scaled from 18, never below 13; the pane builders follow the same pattern.
            t.fontSize = Mathf.Max(13, Mathf.RoundToInt(18 * Scale));
            t.fontStyle = FontStyle.Bold;
        }

        private void Update()
        {
            // Nothing ticks while closed, including the auto-refresh. nextAutoRefresh starts at 0,
            // so the first open frame also sends a request.
            if (!IsOpen) return;
            for (int i = 0; i < countdownTexts.Count; i++)
            {
                // Skips labels Unity has already destroyed.
                if (countdownTexts[i] == null) continue;
                countdownTexts[i].text = StatusText(countdownRows[i]);
                countdownTexts[i].color = IsAlive(countdownRows[i]) ? Alive : Wait;
            }
            if (portraitClock != null && portraitRow != null)
            {
                portraitClock.text = PortraitStatus(portraitRow);
                portraitClock.color = IsAlive(portraitRow) ? Alive : Wait;
            }
            if (Time.time >= nextAutoRefresh)
            {
                nextAutoRefresh = Time.time + 30f;
                Request();
            }
        }

        /// <summary>Next time the list is requested again while the window is open, so a
        /// boss that dies or respawns meanwhile gets picked up without a reopen.</summary>
        private float nextAutoRefresh;

        /// <summary>
        /// State 1 is alive outright. States 0 and 5 turn alive once the local countdown reaches
        /// zero, without a new reply. Example: state 0, RespawnAtTime 1090, Time.time 1091 gives
        /// alive. Every other state is never alive here.
        /// </summary>
        private static bool IsAlive(BossRow r)
        {
            return r.State == 1 || ((r.State == 0 || r.State == 5) && r.RespawnAtTime - Time.time <= 0f);
        }

        /// <summary>Localised "x ago" for a kill time in Unix seconds, in this machine's
        /// local time.</summary>
        private static string Ago(long unix)
        {
            if (unix <= 0 || unix > 4102444800L) return string.Empty;   // >2100 = unset/garbage
            var dt = DateTimeOffset.FromUnixTimeSeconds(unix);
            dt = dt.ToLocalTime();   // server time to this machine, DST corrected per date
            var t = dt.DateTime;
            // Ladder: under a minute gives the just-now text, under an hour gives minutes, and
            // under a day gives hours plus the clock time. Anything older shows day/month and
            // time. Example: a kill 150 minutes ago gives 2 hours.
            var span = DateTime.Now - t;
            if (span.TotalMinutes < 1) return Tr.T("เมื่อสักครู่");
            if (span.TotalHours < 1) return Tr.F("{0} นาทีที่แล้ว", (int)span.TotalMinutes);
            if (span.TotalDays < 1) return Tr.F("{0} ชม.ที่แล้ว ({1:HH:mm})", (int)span.TotalHours, t);
            return t.ToString("dd/MM HH:mm");
        }

        /// <summary>
        /// States 2, 3 and 4 get fixed short texts. Everything else shows the alive text or a
        /// countdown.
        /// </summary>
        private static string StatusText(BossRow r)
        {
            switch (r.State)
            {
                case 2: return Tr.T("รอตี้เข้า");
                case 3: return Tr.T("ไม่มีในแมพ");
                case 4: return Tr.T("ล้มแล้ว");
            }
            if (IsAlive(r)) return Tr.T("เกิดแล้ว");
            // CeilToInt makes 0.2 s left show 00:01 rather than 00:00.
            int left = Mathf.CeilToInt(r.RespawnAtTime - Time.time);
            // Example: 125 s gives 02:05 and 3725 s gives 1:02:05.
            if (left < 3600) return string.Format("{0:00}:{1:00}", left / 60, left % 60);
            return string.Format("{0}:{1:00}:{2:00}", left / 3600, (left / 60) % 60, left % 60);
        }

        /// <summary>
        /// Longer sentence for the details card, with the same state split as StatusText.
        /// </summary>
        private static string PortraitStatus(BossRow r)
        {
            switch (r.State)
            {
                case 2:
                    // Map ids 245 and 247 get one state-2 text and every other map gets the other.
                    if (r.MapId != 245 && r.MapId != 247)
                        return Tr.T("แมพส่วนตัวของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้เข้าแมพ (ครั้งเดียวต่อรอบ)");
                    return Tr.T("อยู่ในดันเจี้ยนของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้ผ่านถึงด่านของบอส");
                case 3: return Tr.T("ไม่พบบอสตัวนี้ในแมพ - แจ้งทีมงาน");
                case 4: return Tr.T("ปาร์ตี้ล้มไปแล้วในรอบนี้ · ออกจากแมพแล้วเข้าใหม่จึงจะเกิดอีก");
                case 5:
                    // While the cooldown is running, the short countdown is embedded in the
                    // sentence.
                    if (!IsAlive(r)) return Tr.F("คุณติดคูลดาวน์ (เพิ่งล้มไป) · เจออีกครั้งใน {0}", StatusText(r));
                    return Tr.T("คูลดาวน์ของคุณครบแล้ว · เข้าแมพใหม่จะเจอ");
            }
            return IsAlive(r) ? Tr.T("เกิดแล้ว · อยู่ในแมพตอนนี้") : Tr.F("เกิดใหม่ใน {0}", StatusText(r));
        }

        private void Refresh()
        {
            // Everything is rebuilt from scratch, so the countdown lists and card references below
            // must be reset with the objects they point to.
            foreach (Transform c in mapPane) Destroy(c.gameObject);
            foreach (Transform c in bossPane) Destroy(c.gameObject);
            foreach (Transform c in infoPane) Destroy(c.gameObject);
            countdownTexts.Clear();
            countdownRows.Clear();
            portraitClock = null;
            portraitRow = null;

            // Map order and per-map counts come from rows in their received order.
            mapIds.Clear();
            bossCountByMap.Clear();
            foreach (var r in rows)
            {
                if (!mapIds.Contains(r.MapId)) mapIds.Add(r.MapId);
                int n;
                bossCountByMap[r.MapId] = bossCountByMap.TryGetValue(r.MapId, out n) ? n + 1 : 1;
            }

            // With no rows there is only a loading text in the boss pane; the map list and card
            // stay empty.
            if (mapIds.Count == 0)
            {
                Label(bossPane, "Empty", new Vector4(0, 10, 300, 24), Tr.T("กำลังโหลด..."), InkDim);
                return;
            }
            // Keeps the selected map if the new data still has it; otherwise picks the first map.
            if (shownMap < 0 || !mapIds.Contains(shownMap)) shownMap = mapIds[0];
            BuildMapList();
            var bossesOnMap = BuildBossList();
            // Resets the boss when none is picked, when the index runs past a shorter list, or
            // when it belongs to another map.
            if (shownBoss < 0 || shownBoss >= rows.Count || rows[shownBoss].MapId != shownMap)
            {
                // BossRow has no Equals override, so IndexOf finds this exact object's position in
                // rows.
                shownBoss = bossesOnMap.Count > 0 ? rows.IndexOf(bossesOnMap[0]) : -1;
                dropPage = 0;
                // The first boss only gets picked after BuildBossList already ran above,
                // so rebuild the list once the choice exists to draw its row highlighted.
                if (shownBoss >= 0)
                {
                    foreach (Transform c in bossPane) Destroy(c.gameObject);
                    countdownTexts.Clear();
                    countdownRows.Clear();
                    BuildBossList();
                }
            }
            BuildInfo();
        }

        private void BuildMapList()
        {
            const int rowsPerPage = Design.MapRows;
            // Example: 25 maps at 11 per page give 3 pages, and page 2 shows indices 22 to 24.
            int pages = Mathf.Max(1, Mathf.CeilToInt(mapIds.Count / (float)rowsPerPage));
            mapPage = Mathf.Clamp(mapPage, 0, pages - 1);
            for (int i = 0; i < rowsPerPage; i++)
            {
                int idx = mapPage * rowsPerPage + i;
                if (idx >= mapIds.Count) break;
                int mapId = mapIds[idx];
                bool sel = mapId == shownMap;
                var row = RowButton(mapPane, "m" + i, new Vector4(0, i * (Design.RowH + Design.RowGap), Design.MapW, Design.RowH),
                    RanMapNames.Resolve(mapId), sel, delegate { shownMap = mapId; shownBoss = -1; bossPage = 0; dropPage = 0; Refresh(); });
                int n;
                var count = TextAt(row, "N", new Vector4(Design.MapW - 50, 0, 44, Design.RowH),
                    bossCountByMap.TryGetValue(mapId, out n) ? n.ToString() : "", TextAnchor.MiddleRight, InkDim);
                count.fontSize = Mathf.Max(10, Mathf.RoundToInt(13 * Scale));
            }
            // The pager is drawn only when the list spans more than one page.
            if (pages > 1) Pager(mapPane, Design.MapW, rowsPerPage, mapPage, pages, delegate (int p) { mapPage = p; Refresh(); });
        }

        /// <summary>
        /// Returns every boss on the map, not just the visible page, so Refresh can pick the first
        /// one.
        /// </summary>
        private List<BossRow> BuildBossList()
        {
            const int rowsPerPage = Design.BossRows;
            var bosses = new List<BossRow>();
            foreach (var r in rows)
                if (r.MapId == shownMap) bosses.Add(r);
            int pages = Mathf.Max(1, Mathf.CeilToInt(bosses.Count / (float)rowsPerPage));
            bossPage = Mathf.Clamp(bossPage, 0, pages - 1);

            for (int i = 0; i < rowsPerPage; i++)
            {
                int idx = bossPage * rowsPerPage + i;
                if (idx >= bosses.Count) break;
                var r = bosses[idx];
                // Captured per row, so a click selects by position in rows.
                int rowsIndex = rows.IndexOf(r);
                bool sel = rowsIndex == shownBoss;
                var row = RowButton(bossPane, "b" + i, new Vector4(0, i * (Design.RowH + Design.RowGap), Design.BossW, Design.RowH),
                    // The Lv. tag sits beside the name on the same row.
                    $"{r.Name}  <color=#b0a592>Lv.{r.Level}</color>", sel, delegate { shownBoss = rowsIndex; dropPage = 0; Refresh(); });
                // Status as a dim chip at the row's right edge.
                var chip = Place(row, "Chip", new Vector4(Design.BossW - 98, 5, 92, 26));
                // The chip is a dim box in the row's right 98 px.
                var chipBg = chip.gameObject.AddComponent<Image>();
                chipBg.color = new Color(0, 0, 0, 0.35f);
                // Lets clicks pass through to the row button underneath.
                chipBg.raycastTarget = false;
                var clock = TextAt(chip, "Clock", new Vector4(0, 0, 92, 26), StatusText(r), TextAnchor.MiddleCenter, IsAlive(r) ? Alive : Wait);
                clock.fontSize = Mathf.Max(10, Mathf.RoundToInt(13 * Scale));
                clock.fontStyle = FontStyle.Bold;
                // Registered so Update keeps the chip counting down.
                countdownTexts.Add(clock);
                countdownRows.Add(r);
            }
            if (pages > 1) Pager(bossPane, Design.BossW, rowsPerPage, bossPage, pages, delegate (int p) { bossPage = p; Refresh(); });
            return bosses;
        }

        private void BuildInfo()
        {
            // Converts the pane width back to design units. The Max keeps a zero Scale from
            // dividing by zero.
            float infoWWin = infoPane.sizeDelta.x / Mathf.Max(0.01f, Scale);
            // With no valid selection, only a prompt to tap a boss is shown.
            if (shownBoss < 0 || shownBoss >= rows.Count)
            {
                Label(infoPane, "Pick", new Vector4(0, 10, infoWWin, 24), Tr.T("แตะชื่อบอสเพื่อดูรายละเอียด"), InkDim);
                return;
            }
            var r = rows[shownBoss];
            // Update ticks portraitClock from this row.
            portraitRow = r;

            // Portrait card with name, level, status and last killer.
            var frame = Place(infoPane, "Card", new Vector4(0, 0, infoWWin, Design.PortraitH));
            var frameImg = frame.gameObject.AddComponent<Image>();
            frameImg.color = Card;
            frameImg.raycastTarget = false;
            var frameBorder = frame.gameObject.AddComponent<Outline>();
            frameBorder.effectColor = BronzeEdge;
            frameBorder.effectDistance = new Vector2(1f, -1f);
            // Null while the sprite loads or when none exists; OnPortraitsChanged redraws once it
            // arrives.
            var face = RanMobPortrait.ForCrow(r.CrowId);
            float faceH = 150f;
            var portrait = Place(frame, "Img", new Vector4(6, 6, infoWWin - 12, faceH));
            var faceImage = portrait.gameObject.AddComponent<Image>();
            if (face != null)
            {
                faceImage.sprite = face;
                faceImage.preserveAspect = true;
                faceImage.color = Color.white;
            }
            else
            {
                // No portrait for this mob — a faint placeholder keeps the card's shape.
                faceImage.color = new Color(1f, 1f, 1f, 0.04f);
            }
            faceImage.raycastTarget = false;
            // IsLoading chooses between the loading text and the no-model text.
            if (face == null)
                Label(frame, "NoFace", new Vector4(6, 6, infoWWin - 12, faceH), RanMobPortrait.IsLoading(r.CrowId) ? Tr.T("กำลังโหลด...") : Tr.T("ไม่มีโมเดลสำหรับบอสตัวนี้"), InkDim, TextAnchor.MiddleCenter);

            var name = TextAt(frame, "Name", new Vector4(8, faceH + 4, infoWWin - 16, 26),
                $"{r.Name}  <color=#b0a592>Lv.{r.Level}</color>", TextAnchor.MiddleLeft, Ink);
            name.fontSize = Mathf.Max(13, Mathf.RoundToInt(18 * Scale));
            name.fontStyle = FontStyle.Bold;
            name.verticalOverflow = VerticalWrapMode.Overflow;

            // Starts empty; Update fills it with PortraitStatus on the next frame.
            portraitClock = TextAt(frame, "Clock", new Vector4(8, faceH + 32, infoWWin - 16, 22), string.Empty, TextAnchor.MiddleLeft, Wait);
            portraitClock.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * Scale));
            portraitClock.verticalOverflow = VerticalWrapMode.Overflow;

            var last = TextAt(frame, "Killer", new Vector4(8, faceH + 56, infoWWin - 16, 22),
                string.IsNullOrEmpty(r.Killer) ? Tr.T("ผู้ฆ่าล่าสุด: <color=#b0a592>ยังไม่มีใครฆ่า</color>") : Tr.F("ผู้ฆ่าล่าสุด: <color=#ffd25a>{0}</color> <color=#b0a592>· {1}</color>", r.Killer, Ago(r.KilledAtUnix)),
                TextAnchor.MiddleLeft, Ink);
            last.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * Scale));
            last.verticalOverflow = VerticalWrapMode.Overflow;

            // May be null or empty; both show the no-data line below.
            var drops = RanMobDrops.ForCrow(r.CrowId);
            // Directly under the portrait card.
            float by = Design.PortraitH + 8;
            var dropHead = TextAt(infoPane, "DropHead", new Vector4(2, by, infoWWin - 4, 26), (drops == null || drops.Count == 0) ? Tr.T("ไอเท็มดรอป") : Tr.F("ไอเท็มดรอป  <color=#b0a592>({0} รายการ)</color>", drops.Count), TextAnchor.MiddleLeft, Gold);
            dropHead.fontSize = Mathf.Max(12, Mathf.RoundToInt(16 * Scale));
            dropHead.fontStyle = FontStyle.Bold;
            by += 30;
            if (drops == null || drops.Count == 0)
            {
                Label(infoPane, "None", new Vector4(2, by, infoWWin - 4, 26), Tr.T("ไม่มีข้อมูลดรอป"), InkDim);
                return;
            }
            // Biggest odds first — the 100% ones are what people look for, not buried
            // wherever they happen to sit in the data.
            var sorted = new List<RanMobDrops.Drop>(drops);
            // Descending by ChancePerMillion, on a copy so the shared drop list keeps its order.
            sorted.Sort(delegate (RanMobDrops.Drop a, RanMobDrops.Drop b) { return b.ChancePerMillion.CompareTo(a.ChancePerMillion); });
            // Example: 12 drops at 5 per page give 3 pages.
            int dropPages = Mathf.Max(1, Mathf.CeilToInt(sorted.Count / (float)Design.DropRows));
            dropPage = Mathf.Clamp(dropPage, 0, dropPages - 1);
            for (int i = 0; i < Design.DropRows; i++)
            {
                int idx = dropPage * Design.DropRows + i;
                if (idx >= sorted.Count) break;
                var d = sorted[idx];
                var item = RanItemTable.Get(d.MainId, d.SubId);
                float ry = by + i * Design.DropRowH;
                var dropRow = Place(infoPane, "d" + i, new Vector4(0, ry, infoWWin, Design.DropRowH - 2));
                var rowBg = dropRow.gameObject.AddComponent<Image>();
                // Even rows get a faint stripe and odd rows stay clear.
                rowBg.color = (i & 1) == 0 ? new Color(1f, 1f, 1f, 0.03f) : new Color(0f, 0f, 0f, 0f);
                rowBg.raycastTarget = false;

                var dicon = Place(dropRow, "Icon", new Vector4(4, 2, Design.DropRowH - 6, Design.DropRowH - 6)).gameObject.AddComponent<Image>();
                var icon = item != null ? item.Icon : null;
                if (icon != null) { dicon.sprite = icon; dicon.preserveAspect = true; }
                else dicon.color = new Color(1f, 1f, 1f, 0.08f);
                dicon.raycastTarget = false;
                // Item peek is attached only when the item table knows the item.
                if (item != null) RanItemPeek.Set(dicon, d.MainId, d.SubId);

                string iname = item != null && !string.IsNullOrEmpty(item.Name)
                    ? item.Name : Tr.F("ไอเทม {0}/{1}", d.MainId, d.SubId);
                var dn = TextAt(dropRow, "N", new Vector4(38, 0, infoWWin - 34 - 86, Design.DropRowH - 2), iname, TextAnchor.MiddleLeft, Ink);
                dn.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * Scale));
                dn.horizontalOverflow = HorizontalWrapMode.Wrap;
                dn.verticalOverflow = VerticalWrapMode.Overflow;
                // Capped at 100. Colour bands: 50 and up is Alive, 5 and up is Wait, and below
                // that is dim; for example 37.5 shows in Wait.
                float dp = Mathf.Min(100f, d.Percent);
                var dpText = TextAt(dropRow, "P", new Vector4(infoWWin - 82, 0, 78, Design.DropRowH - 2),
                    dp >= 100f ? "100%" : RanMobDrops.Format(d), TextAnchor.MiddleRight, dp >= 50f ? Alive : dp >= 5f ? Wait : InkDim);
                dpText.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * Scale));
                dpText.fontStyle = FontStyle.Bold;
            }
            if (dropPages > 1)
            {
                // Under the fifth row: by is 232 + 8 + 30 = 270, so py = 270 + 5 × 34 + 2 = 442.
                float py = by + Design.DropRows * Design.DropRowH + 2;
                PagerAt(infoPane, infoWWin, py, dropPage, dropPages, delegate (int p) { dropPage = p; Refresh(); });
            }
        }

        /// <summary>
        /// Shared plain-text helper: size 14 scaled, never below 11, and it may spill vertically.
        /// </summary>
        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color colour, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var t = TextAt(parent, name, win, text, anchor, colour);
            t.fontSize = Mathf.Max(11, Mathf.RoundToInt(14 * Scale));
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Builds a clickable bronze-framed row, used for list entries and pager arrows alike.
        /// </summary>
        private RectTransform RowButton(RectTransform parent, string name, Vector4 win, string caption, bool selected, Action onPress)
        {
            var root = Place(parent, name, win);
            var img = root.gameObject.AddComponent<Image>();
            // Sliced, with pixels per unit scaled against Scale so the bevel keeps its
            // thickness instead of stretching with the row.
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            // Example: at Scale 2 the multiplier is 0.5.
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            img.color = selected ? RowOn : RowOff;
            RanBotWidgets.Bronze(img, selected, win.w * Scale);
            var capText = TextAt(root, "Cap", new Vector4(8, 0, win.z - 16, win.w), caption, TextAnchor.MiddleLeft, Ink);
            capText.fontSize = Mathf.Max(12, Mathf.RoundToInt(16 * Scale));
            capText.horizontalOverflow = HorizontalWrapMode.Overflow;
            capText.verticalOverflow = VerticalWrapMode.Overflow;
            var btn = root.gameObject.AddComponent<RanHudButton>();
            btn.Id = "boss_" + name;
            btn.Init(img, null, capText);
            // onPress usually calls Refresh, which destroys this button along with the rest of the
            // pane.
            btn.Released += delegate { onPress(); };
            return root;
        }

        private void Pager(RectTransform pane, float paneW, int rowsPerPage, int page, int pages, Action<int> setPage)
        {
            // Sits just below a full page of rows whether or not the page is full.
            float y = rowsPerPage * (Design.RowH + Design.RowGap) + 2f;
            PagerAt(pane, paneW, y, page, pages, setPage);
        }

        private void PagerAt(RectTransform pane, float paneW, float y, int page, int pages, Action<int> setPage)
        {
            // Wraps around: previous from page 0 of 3 gives (0 + 3 − 1) % 3 = 2, and next from
            // page 2 gives 0.
            RowButton(pane, "prev", new Vector4(0, y, 40, 24), "<", false, delegate { setPage((page + pages - 1) % pages); });
            var pg = TextAt(pane, "pg", new Vector4(44, y, paneW - 92, 24), $"{page + 1}/{pages}", TextAnchor.MiddleCenter, InkDim);
            pg.fontSize = Mathf.Max(11, Mathf.RoundToInt(13 * Scale));
            RowButton(pane, "next", new Vector4(paneW - 40, y, 40, 24), ">", false, delegate { setPage((page + 1) % pages); });
        }
    }
}
