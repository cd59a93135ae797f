/*
 * Builds and drives a daily-login reward window that is laid out in dp units and painted from
 * static colours. The window polls the daily-login client for its state and rebuilds its reward
 * rows only when the milestone set changes. The window subscribes to the client's `Changed` and
 * `ClaimResult` events, and both end in `Redraw`. `Redraw` refreshes the fixed text lines and then
 * `UpdateRows` refreshes every claim button. A claim takes two taps: the first arms the row for a
 * few seconds and the second sends it and marks the row as waiting. The armed and waiting marks
 * expire on a timer in `Update`, and the waiting mark is also cleared when the server answers.
 */
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Daily Login calendar: up to 6 milestone rows. Flat painted panel built from RanPartyWindowParts.
    // All geometry lives in dp units scaled by RanAtlasWindow.Scale, so it turns out the same size on
    // every screen. Layout(rowCount) grows the panel and seats the footer (note + close button) just below the last row.
    // The panel is capped at HeightFraction 0.9 of the canvas.
    //
    // The panel background takes raycastTarget=true so taps on the gaps do not fall through; Text takes raycastTarget=false.
    public sealed class RanDailyLoginWindow : RanAtlasWindow
    {
        // Window metrics in UNSCALED dp.
        private static class Design
        {
            // the panel is 620 dp wide at Scale 1
            public const float Width = 620f; public const float Pad = 14f;
            /// <summary>
            /// Vertical heights of the header block; `RowsTop` adds these together, so changing any
            /// one of them moves the rows and the footer down.
            /// </summary>
            public const float HeadH = 46f; public const float LineH = 34f; public const float BarH = 14f; public const float SmallH = 30f; public const float WarnH = 34f;
            /// <summary>
            /// Row geometry: `DayW` is where the first reward icon starts, and each further icon
            /// moves right by `Icon + IconGap`, which is 60 dp.
            /// </summary>
            public const float RowH = 78f; public const float RowGap = 8f; public const float DayW = 118f; public const float Icon = 54f; public const float IconGap = 6f;
            /// <summary>
            /// `ClaimW` and `ClaimH` size the claim button at the right of each row; `NoteH`, `Gap`
            /// and `ButtonH` make up the footer that `Layout` places under the last row.
            /// </summary>
            public const float ClaimW = 150f; public const float ClaimH = 62f; public const float NoteH = 104f; public const float ButtonH = 72f; public const float Gap = 10f;

            /// <summary>
            /// Hard cap on rows; `BuildRows` ignores milestones beyond this count, and `Layout`
            /// clamps to it.
            /// </summary>
            public const int MaxRows = 6;
            public static float RowsTop { get { return Pad + HeadH + LineH + BarH + 6f + SmallH + WarnH + Gap; } }   // 14+46+34+14+6+30+34+10 = 188
            /// <summary>
            /// Full panel height for a given row count. For 3 rows: 188 + 3*78 + 2*8 + 10 + 104 +
            /// 10 + 72 + 14 = 648 dp. For 6 rows it is 906 dp. The gap term is clamped, so 0 rows
            /// adds no negative gap.
            /// </summary>
            public static float Height(int rows) { return RowsTop + rows * RowH + Mathf.Max(0, rows - 1) * RowGap + Gap + NoteH + Gap + ButtonH + Pad; }
        }

        /// <summary>
        /// Fixed palette: panel and row fills with their outlines, text tints by meaning (normal,
        /// gold, note, dim, bad, good), and claim-button faces by state.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.1f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.86f, 0.7f, 0.3f, 1f);
        private static readonly Color RowBack = new Color(0.16f, 0.165f, 0.18f, 1f);
        private static readonly Color RowEdge = new Color(0.36f, 0.33f, 0.24f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextGold = new Color(1f, 0.86f, 0.4f);
        private static readonly Color TextNote = new Color(0.8f, 0.86f, 0.8f);
        private static readonly Color TextDim = new Color(0.66f, 0.66f, 0.68f);
        private static readonly Color TextBad = new Color(1f, 0.5f, 0.46f);
        private static readonly Color TextGood = new Color(0.55f, 0.95f, 0.6f);
        private static readonly Color BtnGold = new Color(1f, 0.85f, 0.45f);
        private static readonly Color BtnGreen = new Color(0.55f, 0.92f, 0.6f);
        private static readonly Color BtnGrey = new Color(0.55f, 0.55f, 0.57f);
        private static readonly Color BtnDone = new Color(0.4f, 0.52f, 0.42f);

        /// <summary>
        /// The single window; `Toggle` creates it lazily, and `FindCanvas` uses its parent once it
        /// exists.
        /// </summary>
        private static RanDailyLoginWindow instance;

        /// <summary>
        /// View handles for one milestone row; `Day` is the key `UpdateRows` uses to look the
        /// milestone up again after a state change.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root;
            public Text DayLabel;
            public Text Name;
            public Text ButtonLabel;
            public Image ButtonFace;
            /// <summary>
            /// The milestone day this row was built from, also passed to `OnClaim` by the row's
            /// button.
            /// </summary>
            public int Day;
        }

        /// <summary>
        /// Rows currently on screen, in milestone order; destroyed and refilled only when
        /// `BuildRows` sees a new key.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Text signature of the milestones the current rows were built from; empty at first, so
        /// the first `BuildRows` call always builds.
        /// </summary>
        private string rowsKey = string.Empty;

        /// <summary>
        /// `back` is the painted panel, `barFill` the progress fill, `rowsRoot` the parent of the
        /// rows, and `tail` the footer holding the note and the close button.
        /// </summary>
        private RectTransform back, barFill, rowsRoot, tail;
        private Text headLine, cycleLine, todayLine, resetLine, warnLine, noteLine;
        /// <summary>
        /// Name of the character the window last opened for; a change resets the client state in
        /// `Open`.
        /// </summary>
        private string owner = string.Empty;
        /// <summary>
        /// Day numbers for the pending claim flow; -1 means none. `armedDay` is the row waiting for
        /// its confirm tap, and `waitingDay` is the row whose claim was sent.
        /// </summary>
        private int armedDay = -1, waitingDay = -1;
        /// <summary>
        /// Times on the unscaled clock: when the arming ends, when the send happened, and the next
        /// one-second tick and 30-second state poll in `Update`.
        /// </summary>
        private float armedUntil, waitingSince, nextTick, nextRefresh;

        // Open/close from the menu: find the UI canvas, create the window on it once, then toggle.
        public static void Toggle(Transform canvas)
        {
            // Creation happens only once; later calls just flip between open and hidden on the
            // existing instance.
            if (instance == null)
            {
                // A null canvas argument falls back to a search; if no usable canvas exists,
                // nothing is created and the toggle does nothing.
                if (canvas == null) canvas = FindCanvas();
                if (canvas == null) return;
                instance = RanAtlasWindow.Create<RanDailyLoginWindow>(canvas);
            }
            if (instance == null) return;
            // `Open` runs the full reset and refresh path, while `Hide` only hides the window.
            if (instance.IsOpen) instance.Hide(); else instance.Open();
        }

        // Called from the Menu tile: uses the window's own canvas when it already exists.
        public static void ToggleFromMenu()
        {
            // With no canvas given, `Toggle` searches for one only when the window does not yet
            // exist.
            Toggle(null);
        }

        private static Transform FindCanvas()
        {
            // Once created, the window stays on the canvas it was first placed on.
            if (instance != null) return instance.transform.parent;
            Canvas[] all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            for (int i = 0; i < all.Length; i++)
            {
                Canvas c = all[i];
                // Only active root canvases qualify; nested canvases inherit their parent's
                // ordering, so they are skipped.
                if (c == null || !c.isRootCanvas || !c.gameObject.activeInHierarchy) continue;
                // Picks the highest `sortingOrder`, so the window lands on the canvas drawn on
                // top. Ties keep the first one found, and `FindObjectsSortMode.None` makes that
                // order unspecified.
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        protected override string Title { get { return Tr.Pick("ล็อกอินรายวัน", "Daily Login"); } }
        // Height is driven by the row count (Design.Height): the window starts at 3 rows and the panel grows
        // with the rows the server sends, so a sixth row is never clipped by the fixed start size.
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height(3)); } }
        protected override float BackdropAlpha { get { return 0.45f; } }
        protected override float HeightFraction { get { return 0.9f; } }   // never taller than 90% of the canvas, so the bottom bar stays visible

        /// <summary>
        /// Passed to the `RanAtlasWindow` base; how it is applied is handled there.
        /// </summary>
        protected override float MaxScreenFraction { get { return 0.94f; } }

        protected override void BuildContent()
        {
            // The panel is first sized for the maximum row count; `Layout(3)` at the end of this
            // method shrinks it to the start size.
            back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height(Design.MaxRows)));
            var background = back.gameObject.AddComponent<Image>(); background.color = PanelBack; background.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Inner content width: 620 - 2*14 = 592 dp, shared by every line, the bar and the
            // rows.
            float width = Design.Width - Design.Pad * 2f;
            // `y` runs downward from the panel top in dp; each block advances it by its own
            // height, matching the sum in `RowsTop`.
            float y = Design.Pad;

            // The header row splits 68% / 32% between the round total on the left and the round
            // number on the right.
            headLine = Line(Body, "Head", new Vector4(Design.Pad, y, width * 0.68f, Design.HeadH), 27f, TextGold, TextAnchor.MiddleLeft); headLine.fontStyle = FontStyle.Bold;
            cycleLine = Line(Body, "Cycle", new Vector4(Design.Pad + width * 0.68f, y, width * 0.32f, Design.HeadH), 18f, TextDim, TextAnchor.MiddleRight);
            y += Design.HeadH;
            todayLine = Line(Body, "Today", new Vector4(Design.Pad, y, width, Design.LineH), 21f, TextOn, TextAnchor.MiddleLeft);
            y += Design.LineH;
            var barBack = Place(Body, "Bar", new Vector4(Design.Pad, y, width, Design.BarH));
            var barImage = barBack.gameObject.AddComponent<Image>(); barImage.color = new Color(0.22f, 0.22f, 0.24f, 1f); barImage.raycastTarget = false;
            var fill = new GameObject("Fill", typeof(RectTransform)); fill.transform.SetParent(barBack, false);
            // The fill is anchored to the bar's left edge with zero offsets, so `SetBar` only has
            // to move `anchorMax.x` to set the filled fraction.
            barFill = fill.GetComponent<RectTransform>(); barFill.anchorMin = new Vector2(0f, 0f); barFill.anchorMax = new Vector2(0f, 1f); barFill.offsetMin = Vector2.zero; barFill.offsetMax = Vector2.zero;
            var fillImage = fill.AddComponent<Image>(); fillImage.color = TextGold; fillImage.raycastTarget = false;
            // The extra 6 dp after the bar is the same 6 in `RowsTop`; the two must stay in step.
            y += Design.BarH + 6f;
            resetLine = Line(Body, "Reset", new Vector4(Design.Pad, y, width, Design.SmallH), 17f, TextDim, TextAnchor.MiddleLeft);
            y += Design.SmallH;
            warnLine = Line(Body, "Warn", new Vector4(Design.Pad, y, width, Design.WarnH), 19f, TextBad, TextAnchor.MiddleLeft);

            // rows region - the tail (note + close button) hangs under it and the panel grows to the computed size
            rowsRoot = Place(Body, "Rows", new Vector4(Design.Pad, Design.RowsTop, width, 10f));
            // The tail height of 186 is `NoteH` + `Gap` + `ButtonH` (104 + 10 + 72). Its start
            // position is only provisional; `Layout` moves it under the last row.
            tail = Place(Body, "Tail", new Vector4(Design.Pad, Design.RowsTop, width, 186f));
            noteLine = Line(tail, "Note", new Vector4(0f, 0f, width, Design.NoteH), 16f, TextNote, TextAnchor.UpperLeft);
            // The close button sits one `Gap` below the note and calls `Hide`, so it skips the
            // reset that `Open` does.
            var close = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t, TextAnchor.MiddleLeft, null), tail, "DailyLoginClose",
                new Vector4(0f, Design.NoteH + Design.Gap, width, Design.ButtonH), Tr.Pick("ปิด", "Close"),
                new Color(0.85f, 0.85f, 0.85f), Hide);
            StyleButton(close.GetComponentInChildren<Text>(), 22f);

            // Static events keep pointing at this instance; the handlers remove themselves once
            // they find the window destroyed.
            RanDailyLoginClient.Changed += OnChanged;
            RanDailyLoginClient.ClaimResult += OnClaimResult;
            // Gives the panel its 3-row start size before any milestones are known.
            Layout(3);
        }

        private Text Line(RectTransform parent, string name, Vector4 win, float size, Color colour, TextAnchor align)
        {
            // The "DL" prefix keeps these child object names apart from the other children of the
            // same parent.
            var label = TextAt(parent, "DL" + name, win, string.Empty, align, colour);
            // fontSize is in real pixels (the canvas is pixel-mapped ~Scale px per dp), so it scales with the panel;
            // best-fit handles a name that runs long, and vertical overflow is truncated so nothing covers the line underneath.
            label.fontSize = Mathf.Max(14, Mathf.RoundToInt(size * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = Mathf.Max(12, Mathf.RoundToInt((size - 5f) * Scale));
            // Best-fit may only shrink text from the set size, never grow it.
            label.resizeTextMaxSize = label.fontSize;
            label.raycastTarget = false;
            return label;
        }

        // Button labels get best-fit text so a long English string is not clipped.
        private void StyleButton(Text label, float size)
        {
            // Tolerates a button built without a `Text` child.
            if (label == null) return;
            label.fontSize = Mathf.Max(14, Mathf.RoundToInt(size * Scale));
            label.color = TextOn;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.resizeTextForBestFit = true;
            // Button labels may shrink 6 dp instead of 5: for a 20 dp label at `Scale` 1, that is
            // 20 down to 14.
            label.resizeTextMinSize = Mathf.Max(12, Mathf.RoundToInt((size - 6f) * Scale));
            label.resizeTextMaxSize = label.fontSize;
        }

        // The panel height is computed from the row count, so rows region + footer may need more height than the fixed start
        // size; the panel grows AND is re-capped to 90% of the visible canvas.
        private void Layout(int rowCount)
        {
            // Out-of-range counts are clamped, so zero milestones still lays out one row's worth
            // of space.
            rowCount = Mathf.Clamp(rowCount, 1, Design.MaxRows);
            float height = Design.Height(rowCount);
            // For 3 rows: 3*78 + 2*8 = 250 dp, so `footerTop` = 188 + 250 + 10 = 448, and the note
            // plus the button end exactly at the 648 dp height.
            float rowsHeight = rowCount * Design.RowH + Mathf.Max(0, rowCount - 1) * Design.RowGap;     // last row's real extent
            float footerTop = Design.RowsTop + rowsHeight + Design.Gap;                                // footer just below the last row
            // The position is in scaled pixels and negated, because the dp `y` grows downward
            // while `anchoredPosition.y` grows upward.
            tail.anchoredPosition = new Vector2(Design.Pad * Scale, -footerTop * Scale);
            // The painted back is resized directly, while the window frame goes through
            // `ResizeClient` in unscaled dp.
            back.sizeDelta = new Vector2(Design.Width * Scale, height * Scale);
            ResizeClient(new Vector2(Design.Width, height));                                         // clamped to <=90% of the canvas height in RanAtlasWindow
        }

        private void Open()
        {
            string self = GameSession.Name ?? string.Empty;
            // `RanDailyLoginClient.Reset` drops the cached state of the previous character, so a
            // new login never shows someone else's days.
            if (self != owner) { owner = self; RanDailyLoginClient.Reset(); }     // another account: nothing of the old one
            // A claim armed or sent in an earlier session is forgotten, so no row opens in the
            // Confirm or Sending state.
            armedDay = -1;
            waitingDay = -1;
            // Redraws from whatever state is cached before showing, and only then asks the server.
            // The answer arrives later through `Changed`.
            Redraw();
            Show();
            RanDailyLoginClient.RequestState();
            nextRefresh = Time.unscaledTime + 30f;
        }

        private void OnChanged()
        {
            // Unity's equality reports a destroyed component as null; the static event would
            // otherwise keep calling into a dead window.
            if (this == null) { RanDailyLoginClient.Changed -= OnChanged; return; }
            if (IsOpen) Redraw();
        }

        private void Update()
        {
            // Polling and ticking stop while the window is hidden.
            if (!IsOpen) return;
            // Unscaled time keeps the countdowns running even when `Time.timeScale` is 0.
            float now = Time.unscaledTime;
            // Asks the server for fresh state every 30 seconds while the window is open.
            if (now >= nextRefresh) { nextRefresh = now + 30f; RanDailyLoginClient.RequestState(); }
            if (now < nextTick) return;
            // Everything below runs at most once a second, which is enough for the countdown and
            // minute counters.
            nextTick = now + 1f;
            // An armed row falls back to Claim 6 seconds after its first tap, as set in `OnClaim`,
            // at the next one-second tick after that.
            if (armedDay >= 0 && now > armedUntil) armedDay = -1;                 // the confirm came to nothing
            // A send with no answer in 12 seconds unlocks the row, so the player can try again.
            if (waitingDay >= 0 && now - waitingSince > 12f) waitingDay = -1;     // the answer never came
            Redraw();
        }

        private static string F(string thai, string english, params object[] args)
        {
            // `args` fill both language variants, so the Thai and English templates must use the
            // same placeholder numbers.
            return string.Format(Tr.Pick(thai, english), args);
        }

        // The fixed text lines, redrawn on every state change and once a second while open.
        private void Redraw()
        {
            // `BuildContent` has not run yet, so there are no labels to fill.
            if (headLine == null) return;
            if (!RanDailyLoginClient.HasInfo)
            {
                headLine.text = Tr.Pick("ล็อกอินรายวัน", "Daily Login");
                cycleLine.text = string.Empty;
                // The loading text turns into a server-not-answering message once the client has
                // waited more than 6 seconds.
                bool slow = RanDailyLoginClient.WaitingSeconds > 6f;
                todayLine.text = slow ? Tr.Pick("เซิร์ฟเวอร์ยังไม่ตอบ - ระบบนี้เปิดใช้หลังปิดปรับปรุงเซิร์ฟเวอร์รอบถัดไป", "No answer from the server - this opens after the next server maintenance")
                                      : Tr.Pick("กำลังโหลดข้อมูล...", "Loading...");
                todayLine.color = slow ? TextBad : TextOn;
                resetLine.text = string.Empty; warnLine.text = string.Empty; SetBar(0f);
                // Rows are still built here, from whatever milestones the client holds;
                // `UpdateRows` is not called, so the buttons keep their last labels.
                BuildRows();
                noteLine.text = NoteText(270, 60);      // default note until the server answers
                return;
            }

            // Floored at 60 seconds, so `minutes` is never 0 and the bar never divides by 0. A
            // `NeedSec` of 600 gives 10 minutes.
            int need = Mathf.Max(60, RanDailyLoginClient.NeedSec);
            int minutes = need / 60;
            int minLevel = RanDailyLoginClient.MinLevel;
            noteLine.text = NoteText(minLevel, minutes);                          // never promise 7 minutes when the server says 10
            // `BuildRows` runs before every branch below, so each of them can call `UpdateRows` on
            // rows that match the current milestones.
            BuildRows();

            if (!RanDailyLoginClient.Enabled)
            {
                // The server closed the system: keep the window up, say so, and block every claim.
                headLine.text = Tr.Pick("ล็อกอินรายวัน", "Daily Login");
                cycleLine.text = string.Empty;
                todayLine.text = Tr.Pick("ระบบล็อกอินรายวันปิดอยู่ชั่วคราว", "Daily Login is closed for now");
                todayLine.color = TextBad;
                resetLine.text = string.Empty;
                warnLine.text = string.Empty;
                SetBar(0f);
                UpdateRows();
                return;
            }

            // This check comes after the enabled check, so a disabled system shows the closed
            // message even when no progress is loaded.
            if (!RanDailyLoginClient.Loaded)
            {
                // A snapshot can arrive without today's progress - never read that as "zero days, nothing online".
                headLine.text = Tr.Pick("ล็อกอินรายวัน", "Daily Login");
                cycleLine.text = string.Empty;
                todayLine.text = Tr.Pick("โหลดยอดสะสมไม่ได้ตอนนี้ (ยอดของคุณไม่หาย) - ปิดแล้วเปิดใหม่อีกครั้ง",
                                         "Could not load your progress right now (nothing is lost) - close and open again");
                todayLine.color = TextBad;
                resetLine.text = string.Empty; warnLine.text = string.Empty; SetBar(0f);
                UpdateRows();
                return;
            }

            int days = RanDailyLoginClient.Days;
            int maxDays = RanDailyLoginClient.MaxDays;
            headLine.text = F("สะสม {0} / {1} วัน", "{0} / {1} days", days, maxDays);
            cycleLine.text = F("รอบที่ {0}", "Round {0}", RanDailyLoginClient.Cycle);

            // Capped at `need`, so with `need` 600 and `TodaySec` 300 the bar shows 0.5. Once the
            // time passes 600, the bar stays full.
            int todaySec = Mathf.Min(RanDailyLoginClient.TodaySec, need);
            bool counted = RanDailyLoginClient.TodayCounted;
            // A counted day always shows the full requirement, even if the reported seconds are
            // lower.
            int todayMin = counted ? minutes : Mathf.Min(minutes, todaySec / 60);
            todayLine.text = counted
                ? F("วันนี้ออนไลน์ครบ {0} นาทีแล้ว - นับวันนี้แล้ว", "Today: {0} minutes done - today is counted", minutes)
                : F("วันนี้ออนไลน์แล้ว {0} / {1} นาที", "Online today: {0} / {1} min", todayMin, minutes);
            todayLine.color = counted ? TextGood : TextOn;
            SetBar(counted ? 1f : Mathf.Clamp01((float)todaySec / need));

            // Seconds until the day resets. For 5000 that is 5000/3600 = 1 hour and (5000 %
            // 3600)/60 = 23 minutes.
            int left = RanDailyLoginClient.ResetInNow;
            resetLine.text = F("เริ่มนับวันใหม่ 00:00 น. (อีก {0} ชม. {1} นาที)", "A new day starts at 00:00 (in {0}h {1}m)",
                               left / 3600, (left % 3600) / 60);

            // Warnings are picked by priority: level too low, then round full but unclaimed, then
            // a cross-server block, then a day not yet counted, else the day is done. Only the
            // first match is shown.
            if (!RanDailyLoginClient.LevelOk)
            {
                warnLine.text = F("ตัวละครนี้เลเวลไม่ถึง {0} - เวลาออนไลน์ของตัวนี้ไม่ถูกนับ", "This character is below Lv.{0} - its online time is not counted", minLevel);
                warnLine.color = TextBad;
            }
            else if (days >= maxDays && !AllClaimed())
            {
                warnLine.text = Tr.Pick("สะสมครบแล้ว - กดรับรางวัลให้ครบทุกขั้นเพื่อเริ่มรอบใหม่ (ระหว่างนี้ยอดวันไม่เพิ่ม)",
                                        "Complete - claim every reward to start a new round (days do not grow until then)");
                warnLine.color = TextGold;
            }
            else if (!RanDailyLoginClient.ClaimHere)
            {
                warnLine.text = Tr.Pick("ในสงครามข้ามเซิร์ฟกดรับรางวัลไม่ได้ - กลับเซิร์ฟของตัวเองก่อน", "Rewards cannot be claimed in the cross-server war - return to your own server first");
                warnLine.color = TextBad;
            }
            else if (!counted)
            {
                warnLine.text = F("ออนไลน์ให้ครบ {0} นาทีในวันนี้ เพื่อนับ 1 วัน (ร้านค้าออฟไลน์ไม่นับ)", "Stay online {0} minutes today to count 1 day (offline stalls do not count)", minutes);
                warnLine.color = TextNote;
            }
            else
            {
                warnLine.text = Tr.Pick("วันนี้นับแล้ว - พรุ่งนี้เข้ามาเล่นต่อได้เลย ไม่ต้องติดกันทุกวัน", "Today is counted - come back any day, days need not be consecutive");
                warnLine.color = TextGood;
            }
            UpdateRows();
        }

        // The note speaks with the server's own numbers; a default is shown before the answer arrives.
        private static string NoteText(int minLevel, int needMin)
        {
            // Placeholder {0} is the level and {1} the minutes, matching the parameter order
            // (`minLevel`, `needMin`).
            return F("• นับ 1 วัน เมื่อออนไลน์ครบ {1} นาทีในวันนั้น ด้วยตัวละครเลเวล {0} ขึ้นไป (ไม่ต้องติดกันทุกวัน)\n• ของรางวัลเข้าจดหมายของตัวละครที่กดรับ - ผูกติดตัว แลกเปลี่ยน/ขายตลาดไม่ได้ กล่องรางวัลใช้บัตรปลดผูกไม่ได้\n• ไอดีละ 1 ชุดต่อรอบ (รวมทุกเซิร์ฟ) รับตามลำดับ รับครบขั้นสุดท้ายแล้วเริ่มรอบใหม่ - กดรับของในจดหมายภายใน 30 วัน",
                     "• A day counts once you are online {1} minutes that day on a Lv.{0}+ character (days need not be consecutive)\n• Rewards go to the mail of the character that claims - bound, cannot be traded or sold; reward boxes cannot be unbound\n• One set per account per round (all servers), claim in order; the last reward starts a new round - take mail items within 30 days",
                     minLevel, needMin);
        }

        private void SetBar(float t)
        {
            if (barFill == null) return;
            // The fill's right anchor is the fraction of the bar width; values outside 0..1 are
            // clamped.
            barFill.anchorMax = new Vector2(Mathf.Clamp01(t), 1f);
            // Offsets are zeroed again so the fill's edges sit exactly on its anchors.
            barFill.offsetMin = Vector2.zero; barFill.offsetMax = Vector2.zero;
        }

        // True when every milestone of the current round is paid out, so the whole round can be restarted.
        private static bool AllClaimed()
        {
            RanDailyLoginClient.Milestone[] all = RanDailyLoginClient.Milestones;
            for (int i = 0; i < all.Length; i++) if (all[i].State != RanDailyLoginClient.StateClaimed) return false;
            // An empty milestone list counts as not all claimed, so the full-round warning cannot
            // fire with no milestones.
            return all.Length != 0;
        }

        // Rows are built from the milestones the server sent; nothing here hard-codes the milestone days.
        private void BuildRows()
        {
            // The key covers only the first `MaxRows` milestones: each one's day and each item's
            // ids and count. States are left out, so a claim changes button labels without a
            // rebuild.
            RanDailyLoginClient.Milestone[] milestones = RanDailyLoginClient.Milestones;
            var key = new StringBuilder();
            for (int i = 0; i < milestones.Length && i < Design.MaxRows; i++)
            {
                key.Append(milestones[i].Day).Append(':');
                for (int j = 0; j < milestones[i].Items.Length; j++)
                    key.Append(milestones[i].Items[j].Mid).Append('/').Append(milestones[i].Items[j].Sid).Append('x').Append(milestones[i].Items[j].Count).Append(',');
                key.Append(';');
            }
            string built = key.ToString();
            // An identical signature means the rows on screen already match, so nothing is
            // destroyed or rebuilt.
            if (built == rowsKey) return;                       // only when the set actually changed
            rowsKey = built;

            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Root != null) Destroy(rows[i].Root.gameObject);
            rows.Clear();

            float width = Design.Width - Design.Pad * 2f;
            int count = Mathf.Min(milestones.Length, Design.MaxRows);
            for (int r = 0; r < count; r++)
            {
                RanDailyLoginClient.Milestone milestone = milestones[r];
                var row = new Row();
                row.Day = milestone.Day;
                // Each row sits `RowH + RowGap` = 86 dp below the previous one inside `rowsRoot`.
                row.Root = Place(rowsRoot, "Row" + milestone.Day, new Vector4(0f, r * (Design.RowH + Design.RowGap), width, Design.RowH));
                var rowBack = row.Root.gameObject.AddComponent<Image>();
                rowBack.color = RowBack; rowBack.raycastTarget = false;
                RanPartyWindowParts.Outline(row.Root, RowEdge);

                row.DayLabel = Line(row.Root, "Day" + milestone.Day, new Vector4(10f, 0f, Design.DayW - 10f, Design.RowH), 22f, TextGold, TextAnchor.MiddleLeft);
                row.DayLabel.fontStyle = FontStyle.Bold;
                row.DayLabel.text = F("ครบ {0} วัน", "{0} days", milestone.Day);

                float x = Design.DayW;
                float iconTop = 12f;
                // Icons must end before this edge. With the 592 dp content width it is 592 - 150 -
                // 10 = 432 dp.
                float nameLeft = width - Design.ClaimW - 10f;
                int shown = 0;
                for (int i = 0; i < milestone.Items.Length; i++)
                {
                    // Icons start at 118 and step by 60. The sixth would start at 418 and end at
                    // 472, past 432, so at most five icons show and the rest are dropped.
                    if (x + Design.Icon > nameLeft) break;
                    RanDailyLoginClient.RewardItem reward = milestone.Items[i];
                    RanItemTable.Item item = RanItemTable.Get(reward.Mid, reward.Sid);
                    var cell = Place(row.Root, "Icon" + i, new Vector4(x, iconTop, Design.Icon, Design.Icon));
                    var cellImage = cell.gameObject.AddComponent<Image>();
                    cellImage.color = new Color(0.08f, 0.08f, 0.09f, 1f); cellImage.raycastTarget = true;   // the cell is the tap target: name + stats
                    var art = Place(cell, "Art", new Vector4(3f, 3f, Design.Icon - 6f, Design.Icon - 6f));
                    var artImage = art.gameObject.AddComponent<Image>(); artImage.preserveAspect = true;
                    // An item missing from the item table leaves an empty dark cell. The art image
                    // is disabled, and no tap-to-peek is attached.
                    artImage.sprite = item != null ? item.Icon : null;
                    artImage.enabled = artImage.sprite != null;
                    artImage.raycastTarget = false;
                    if (item != null) RanItemPeek.Set(cellImage, reward.Mid, reward.Sid);       // tap to read the item
                    // A count of 1 shows no badge.
                    if (reward.Count > 1)
                        Line(cell, "Cnt" + i, new Vector4(0f, Design.Icon - 20f, Design.Icon - 3f, 20f), 15f, TextOn, TextAnchor.LowerRight).text = "x" + reward.Count;
                    x += Design.Icon + Design.IconGap;
                    shown++;
                }

                // Space left for the name text. It is 250 dp after one icon, 190 after two and 130
                // after three; after four it is 70 and after five it is 10, so no name is shown
                // with more than three items.
                float nameWidth = nameLeft - x - 4f;
                // An empty milestone gets no name label, leaving `row.Name` null.
                if (nameWidth >= 90f && milestone.Items.Length != 0)
                {
                    int firstId = milestone.Items.Length != 0 ? milestone.Items[0].Mid : 0;
                    int firstSid = milestone.Items.Length != 0 ? milestone.Items[0].Sid : 0;
                    RanItemTable.Item first = milestone.Items.Length != 0 ? RanItemTable.Get(firstId, firstSid) : null;
                    // An item missing from the item table is shown by its ids in parentheses.
                    string firstName = first != null ? first.Name : "(" + firstId + "/" + firstSid + ")";
                    row.Name = Line(row.Root, "Name" + milestone.Day, new Vector4(x, 4f, nameWidth, Design.RowH - 8f), 17f, TextOn, TextAnchor.MiddleLeft);
                    var secondItem = milestone.Items.Length == 2 ? RanItemTable.Get(milestone.Items[1].Mid, milestone.Items[1].Sid) : null;
                    // One item shows its name and count, two items show both names on two lines,
                    // and three items show a full-set caption with the item count.
                    row.Name.text = milestone.Items.Length == 1
                        ? (milestone.Items[0].Count > 1 ? firstName + " x" + milestone.Items[0].Count : firstName)
                        : milestone.Items.Length == 2
                            ? firstName + "\n+ " + (secondItem != null ? secondItem.Name : "(" + milestone.Items[1].Mid + "/" + milestone.Items[1].Sid + ")")
                            : F("ครบชุด {0} ชิ้น\n(แตะรูปดูรายละเอียด)", "Full set, {0} pieces\n(tap an icon for details)", milestone.Items.Length);
                }

                // Copied into a local so the button's callback keeps this row's day.
                int day = milestone.Day;
                var button = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, t) => TextAt(p, n, w, t, TextAnchor.MiddleLeft, null), row.Root, "DailyLoginClaim" + milestone.Day,
                    new Vector4(width - Design.ClaimW - 8f, 8f, Design.ClaimW, Design.ClaimH), string.Empty,
                    BtnGrey, () => OnClaim(day));
                row.ButtonFace = button.GetComponent<Image>();
                row.ButtonLabel = button.GetComponentInChildren<Text>();
                StyleButton(row.ButtonLabel, 20f);
                rows.Add(row);
            }
            // Reached only when the rows were rebuilt, so the panel resizes just when the row
            // count can have changed.
            Layout(Mathf.Max(1, count));
        }

        private RanDailyLoginClient.Milestone Find(int day)
        {
            RanDailyLoginClient.Milestone[] all = RanDailyLoginClient.Milestones;
            // Linear search by day. Returns the first milestone with that day, or null when the
            // day is no longer in the list.
            for (int i = 0; i < all.Length; i++) if (all[i].Day == day) return all[i];
            return null;
        }

        private void UpdateRows()
        {
            int days = RanDailyLoginClient.Days;
            // Outside a loaded, enabled state every button shows "-" and grey, whatever its
            // milestone says.
            bool live = RanDailyLoginClient.HasInfo && RanDailyLoginClient.Enabled && RanDailyLoginClient.Loaded;

            for (int i = 0; i < rows.Count; i++)
            {
                Row view = rows[i];
                RanDailyLoginClient.Milestone m = Find(view.Day);
                // Rows whose milestone has disappeared are left as they were until the next
                // rebuild.
                if (m == null || view.ButtonLabel == null) continue;

                string text;
                Color face;
                if (!live) { text = "-"; face = BtnGrey; }
                else if (waitingDay == view.Day) { text = Tr.Pick("กำลังส่ง...", "Sending..."); face = BtnGrey; }
                else if (m.State == RanDailyLoginClient.StateClaimed) { text = Tr.Pick("รับแล้ว", "Claimed"); face = BtnDone; }
                else if (m.State == RanDailyLoginClient.StateClaimable)
                {
                    // A claimable reward can still be blocked on the cross-server field; the
                    // button shows why and stays grey.
                    if (!RanDailyLoginClient.ClaimHere) { text = Tr.Pick("รับไม่ได้ที่นี่", "Not here"); face = BtnGrey; }
                    else if (armedDay == view.Day) { text = Tr.Pick("ยืนยันรับ", "Confirm"); face = BtnGreen; }
                    else { text = Tr.Pick("รับรางวัล", "Claim"); face = BtnGold; }
                }
                else if (m.State == RanDailyLoginClient.StateOrder) { text = Tr.Pick("รับขั้นก่อนหน้าก่อน", "Claim earlier first"); face = BtnGrey; }
                else { text = F("อีก {0} วัน", "{0} days to go", Mathf.Max(1, view.Day - days)); face = BtnGrey; }

                view.ButtonLabel.text = text;
                if (view.ButtonFace != null) view.ButtonFace.color = face;
            }
        }

        // The reward goes to the mail of THIS character - one arming tap, then the send.
        // Every reason a claim cannot happen is read out in words, not a silent no-op.
        private void OnClaim(int day)
        {
            RanDailyLoginClient.Milestone m = Find(day);
            // Taps before any state has arrived are ignored without a notice.
            if (m == null || !RanDailyLoginClient.HasInfo) return;
            // Only one claim can be in flight at a time; a second tap on any row just tells the
            // player to wait.
            if (waitingDay >= 0) { Notice(Tr.Pick("กำลังรอเซิร์ฟเวอร์...", "Waiting for the server...")); return; }
            if (!RanDailyLoginClient.Enabled || !RanDailyLoginClient.Loaded)
            { Notice(Tr.Pick("ตอนนี้ยังรับรางวัลไม่ได้ - ปิดแล้วเปิดหน้าต่างใหม่อีกครั้ง", "Rewards cannot be claimed right now - close and reopen this window")); return; }
            if (m.State == RanDailyLoginClient.StateClaimed)
            { Notice(F("รางวัลครบ {0} วันของรอบนี้รับไปแล้ว - ดูที่ เมนู > จดหมาย", "The {0}-day reward of this round is already claimed - see Menu > Mail", day)); return; }
            if (m.State == RanDailyLoginClient.StateOrder)
            { Notice(Tr.Pick("ต้องรับรางวัลขั้นก่อนหน้าให้ครบก่อน", "Claim the earlier rewards first")); return; }
            if (m.State != RanDailyLoginClient.StateClaimable)
            { Notice(F("ยังสะสมไม่ครบ {0} วัน (ตอนนี้ {1} วัน)", "You need {0} days (you have {1})", day, RanDailyLoginClient.Days)); return; }
            if (!RanDailyLoginClient.ClaimHere)                               // cross-server war
            { Notice(Tr.Pick("ในสงครามข้ามเซิร์ฟกดรับรางวัลไม่ได้ - กลับเซิร์ฟของตัวเองก่อน", "Rewards cannot be claimed in the cross-server war - return to your own server first")); return; }
            // A tap on a different row moves the arming to that row, so Confirm needs two taps on
            // the same row within 6 seconds.
            if (armedDay != day)                                              // first tap only says where the items will go
            {
                armedDay = day;
                armedUntil = Time.unscaledTime + 6f;
                Notice(F("ของรางวัลจะเข้าจดหมายของ \"{0}\" และผูกกับตัวละครนี้ (ย้ายให้ตัวอื่นไม่ได้) - แตะ \"ยืนยันรับ\" อีกครั้ง",
                         "The reward goes to the mail of \"{0}\" and is bound to this character (it cannot be moved) - tap \"Confirm\" again", GameSession.Name ?? string.Empty));
                UpdateRows();
                return;
            }
            // Arming is cleared and the waiting mark is set before the send, so the row already
            // shows Sending when `Claim` returns.
            armedDay = -1;
            waitingDay = day;
            waitingSince = Time.unscaledTime;
            UpdateRows();
            RanDailyLoginClient.Claim(day);
        }

        private void OnClaimResult(int day, byte result)
        {
            // Unity reports a destroyed window as null here; it removes itself from the static
            // event.
            if (this == null) { RanDailyLoginClient.ClaimResult -= OnClaimResult; return; }
            // Any answer clears the pending send, whichever day it was for.
            waitingDay = -1;
            switch (result)
            {
                case RanDailyLoginClient.ResultOk: Notice(F("รับรางวัลครบ {0} วันแล้ว - ของอยู่ในจดหมาย เปิด เมนู > จดหมาย แล้วกดรับของ (ภายใน 30 วัน)", "{0}-day reward claimed - it is in your mail: open Menu > Mail and take the items (within 30 days)", day)); break;
                case RanDailyLoginClient.ResultNotReached: Notice(F("ยังสะสมไม่ครบ {0} วัน", "You have not reached {0} days yet", day)); break;
                case RanDailyLoginClient.ResultAlready: Notice(F("รางวัลครบ {0} วันของรอบนี้รับไปแล้ว (ไอดีละ 1 ชุดต่อรอบ รวมทุกเซิร์ฟ)", "The {0}-day reward of this round is already claimed (one set per account, all servers)", day)); break;
                case RanDailyLoginClient.ResultOrder: Notice(Tr.Pick("ต้องรับรางวัลขั้นก่อนหน้าให้ครบก่อน", "Claim the earlier rewards first")); break;
                case RanDailyLoginClient.ResultDisabled: Notice(Tr.Pick("ระบบล็อกอินรายวันปิดอยู่ชั่วคราว", "Daily Login is closed for now")); break;
                case RanDailyLoginClient.ResultNotHere: Notice(Tr.Pick("ในสงครามข้ามเซิร์ฟกดรับรางวัลไม่ได้ - กลับเซิร์ฟของตัวเองก่อน", "Rewards cannot be claimed in the cross-server war - return to your own server first")); break;
                case RanDailyLoginClient.ResultBusy: Notice(Tr.Pick("คำขอก่อนหน้ายังไม่เสร็จ - รอสักครู่แล้วกดใหม่", "The previous request is still running - try again in a moment")); break;
                // Any result code not listed above falls back to a generic retry message.
                default: Notice(Tr.Pick("รับรางวัลไม่สำเร็จ (สิทธิ์ของคุณยังอยู่) - ลองกดใหม่อีกครั้ง", "Could not claim (your reward is still there) - please try again")); break;
            }
            // Redraws from the client's current state; the row leaves Sending even if no new state
            // has arrived.
            if (IsOpen) Redraw();
        }

        private static void Notice(string text)
        {
            // Shows nothing when the mobile HUD does not exist; otherwise the notice stays up for
            // 6 seconds.
            if (RanHudMobile.Instance != null) RanHudMobile.Instance.ShowNotice(text, 6f);
        }
    }
}
