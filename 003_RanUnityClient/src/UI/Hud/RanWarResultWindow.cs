using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>"ผลศึกล่าสุด": a read-only window for the latest war result.
    ///
    /// The content is data in a scrolling list: the header, a strip of tabs, then each tab's rows as
    /// they come - plain lines, or tab-separated cells laid out by the tab's column fractions.
    /// </summary>
    public sealed class RanWarResultWindow : RanAtlasWindow
    {
        public const uint MsgReq = 9882;
        public const uint MsgResult = 9883;
        public const byte KindSchoolWar = 1, KindClubWar = 2;

        /// <summary>
        /// Row styles from the server: plain, bold gold header, dimmed, and column header.
        /// </summary>
        const byte RowNormal = 0, RowHead = 1, RowDim = 2, RowCols = 3;

        static RanWarResultWindow instance;

        static class Design
        {
            public const float Pad = 12f;
            public static float Width => Pc ? 640 : 780;
            public static float Height => Pc ? 500 : 580;
            public static float HeadH => Pc ? 50 : 64;
            public static float TabH => Pc ? 34 : 50;
            public static float ButtonH => Pc ? 36 : 54;
            public static int Font => Pc ? 14 : 19;
            public static float RowH => Pc ? 26 : 36;
        }

        static bool Pc => RanPcSkillBar.UsesPcLayout;

        RectTransform tabStrip, listContent;
        ScrollRect scroll;
        Text head;
        readonly List<RectTransform> tabButtons = new List<RectTransform>();
        readonly List<GameObject> rows = new List<GameObject>();
        readonly List<TabData> tabs = new List<TabData>();
        int tabIndex;
        byte shownKind;
        float nextY;
        bool awaiting;

        protected override string Title => Tr.T("ผลศึกล่าสุด");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => Pc ? 0.82f : 0.94f;
        protected override bool IsDraggable => Pc;

        /// <summary>Ask the server for the latest round and open the window at once. If the same kind
        /// is already shown with data, its tabs stay until the answer arrives; otherwise the window
        /// shows the loading state.</summary>
        public static void Request(byte kind)
        {
            // The request is sent before the window is looked up, so it goes out even if no canvas
            // is found.
            var nm = RanUnityClient.Network.NetworkManager.Instance;
            if (nm != null)
                nm.SendData(PacketHandler.CreatePacket(MsgReq, new[] { kind }));

            var w = Ensure();
            if (w == null) return;
            // The current tabs stay on screen only when the same kind is asked for again and data
            // is already there.
            bool keeping = w.shownKind == kind && w.tabs.Count > 0;
            // shownKind is set here, not only when the answer lands, so asking for the other league
            // and back before it answers does not keep the old kind's tab.
            w.shownKind = kind;
            w.awaiting = true;
            if (!keeping) w.FillLoading(kind);
            w.Show();
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            // Returns false only for other messages. A result that fails to parse is logged and
            // still counts as handled.
            if (msgType != MsgResult) return false;
            try
            {
                var w = Ensure();
                // Without a root canvas the result is dropped.
                if (w != null) w.Fill(p);
            }
            catch (Exception e) { Debug.LogWarning("[warresult] " + e.Message); }
            return true;
        }

        static RanWarResultWindow Ensure()
        {
            // Unity's null check also treats a destroyed window as missing, so it is built again.
            if (instance != null) return instance;
            var canvas = FindCanvas();
            if (canvas == null) return null;
            instance = Create<RanWarResultWindow>(canvas);
            return instance;
        }

        /// <summary>Walk the scene for the root canvas with the highest sorting order.</summary>
        static Transform FindCanvas()
        {
            Canvas best = null;
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                // Only root canvases count; nested canvases sort within their parent.
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best == null ? null : best.transform;
        }

        static string KindName(byte kind) => kind == KindClubWar ? Tr.T("Club War (กิลวอร์)") : Tr.T("School War (ไฟฟ้า)");

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            var img = back.gameObject.AddComponent<Image>();
            img.color = PanelBack;
            img.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            var inner = Design.Width - Design.Pad * 2;
            head = TextAt(Body, "Head", new Vector4(Design.Pad, 6, inner, Design.HeadH),
                          "", TextAnchor.MiddleLeft, TextOn);
            // Text size scales with Scale but never drops below 9.
            head.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * Scale));
            head.supportRichText = true;
            head.horizontalOverflow = HorizontalWrapMode.Wrap;
            head.verticalOverflow = VerticalWrapMode.Overflow;

            tabStrip = Place(Body, "Tabs", new Vector4(Design.Pad, 6 + Design.HeadH + 4, inner, Design.TabH));

            float listTop = 6 + Design.HeadH + 4 + Design.TabH + 6;
            // On PC: listTop = 6 + 50 + 4 + 34 + 6 = 100, so listH = 500 - 100 - 24 - 36 = 340,
            // leaving room for the close button at the bottom.
            float listH = Design.Height - listTop - Design.Pad * 2 - Design.ButtonH;
            var list = Place(Body, "List", new Vector4(Design.Pad, listTop, inner, listH));
            list.gameObject.AddComponent<RectMask2D>();
            var listBg = list.gameObject.AddComponent<Image>();
            listBg.color = new Color(0f, 0f, 0f, 0.18f);
            // The dimmed backdrop takes raycasts, so dragging or wheeling over empty space between
            // rows still scrolls the list.
            listBg.raycastTarget = true;

            // No ContentSizeFitter: the rows are placed by hand and the content height is set from
            // nextY as they are drawn.
            var cgo = new GameObject("Content", typeof(RectTransform));
            cgo.transform.SetParent(list, false);
            listContent = cgo.GetComponent<RectTransform>();
            listContent.anchorMin = new Vector2(0, 1);
            listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;

            scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            float btnW = Pc ? 140f : 200f;
            float x = (Design.Width - btnW) * 0.5f;
            var close = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                                        Body, "Close", new Vector4(x, Design.Height - Design.Pad - Design.ButtonH, btnW, Design.ButtonH),
                                        Tr.T("ปิด"), new Color(0.85f, 0.85f, 0.85f), Hide);
            var ct = close.Find("Label")?.GetComponent<Text>();
            if (ct != null) ct.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * 0.9f * Scale));
        }

        void BuildTabs()
        {
            // Destroy takes effect at the end of the frame. The list is cleared now, so only the
            // new buttons are indexed.
            foreach (var t in tabButtons) if (t != null) Destroy(t.gameObject);
            tabButtons.Clear();
            if (tabs.Count == 0) return;

            float w = Design.Width - Design.Pad * 2;
            float gap = 4f;
            // On PC with 3 tabs: (640 - 24 - 4*2) / 3 ≈ 202.7 units per tab.
            float each = (w - gap * (tabs.Count - 1)) / tabs.Count;
            for (int i = 0; i < tabs.Count; i++)
            {
                int captured = i;
                var b = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                                       tabStrip, "WarTab" + i,
                                       new Vector4(i * (each + gap), 0, each, Design.TabH), Tr.T(tabs[i].Name),
                                       TabTint, () => SelectTab(captured));
                var tl = b.Find("Label")?.GetComponent<Text>();
                if (tl != null)
                {
                    tl.fontSize = Mathf.Max(9, Mathf.RoundToInt((Pc ? 12 : 16) * Scale));
                    tl.horizontalOverflow = HorizontalWrapMode.Wrap;
                }
                tabButtons.Add(b);
            }
        }

        void SelectTab(int i)
        {
            // With no tabs the index is clamped to 0, and DrawRows then only clears the list.
            tabIndex = Mathf.Clamp(i, 0, Math.Max(0, tabs.Count - 1));
            for (int k = 0; k < tabButtons.Count; k++)
                RanPartyWindowParts.SetTabOn(tabButtons[k], k == tabIndex);
            DrawRows();
        }

        // -- data ---------------------------------------------------------------------------------

        static string ThaiDay(DateTimeOffset t)
        {
            switch (t.DayOfWeek)
            {
                case DayOfWeek.Sunday: return Tr.T("อาทิตย์");
                case DayOfWeek.Monday: return Tr.T("จันทร์");
                case DayOfWeek.Tuesday: return Tr.T("อังคาร");
                case DayOfWeek.Wednesday: return Tr.T("พุธ");
                case DayOfWeek.Thursday: return Tr.T("พฤหัสบดี");
                case DayOfWeek.Friday: return Tr.T("ศุกร์");
                default: return Tr.T("เสาร์");
            }
        }

        /// <summary>Shown while the answer to a request is on its way, so the window does not look
        /// empty in the meantime.</summary>
        void FillLoading(byte kind)
        {
            tabs.Clear();
            BuildTabs();
            head.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Gold) + "><b>" + KindName(kind) + "</b></color>\n" +
                        Tr.T("กำลังโหลดผลล่าสุด...");
            ClearRows();
        }

        /// <remarks>Wire format:
        ///   byte kind[1], byte present[1], str name, i64 begin, i64 end,
        ///   byte tabCount, per tab: str name, str cols("1,3,5"), u16 n, then per row: byte style, str.
        /// Strings are ushort length-prefixed UTF-8.</remarks>
        void Fill(byte[] p)
        {
            int o = 0;
            string Str()
            {
                // The read helper is declared before the null check but is only called after it. A
                // length prefix that runs past the end moves o to the end, so every later read
                // falls back to its default ("" or 0) instead of throwing.
                if (o + 2 > p.Length) return "";
                int len = BitConverter.ToUInt16(p, o);
                o += 2;
                if (o + len > p.Length)
                {
                    o = p.Length;
                    return "";
                }
                string s = Encoding.UTF8.GetString(p, o, len);
                o += len;
                return s;
            }
            if (p == null || p.Length < 2) return;

            byte kind = p[o++];
            bool present = p[o++] != 0;
            string name = Str();
            // o moves 8 bytes even when the value is cut short. It may then pass p.Length, and the
            // `o < p.Length` checks below end the loops.
            long begin = o + 8 <= p.Length ? BitConverter.ToInt64(p, o) : 0;  o += 8;
            long end = o + 8 <= p.Length ? BitConverter.ToInt64(p, o) : 0;    o += 8;
            int n = o < p.Length ? p[o++] : 0;

            var got = new List<TabData>();
            for (int i = 0; i < n && o < p.Length; i++)
            {
                var tab = new TabData { Name = Str() };
                string cs = Str();
                if (cs.Length > 0)
                {
                    var parts = cs.Split(',');
                    tab.Cols = new float[parts.Length];
                    for (int c = 0; c < parts.Length; c++)
                        float.TryParse(parts[c], NumberStyles.Float, CultureInfo.InvariantCulture, out tab.Cols[c]);
                }
                // A row count that is cut short reads as 0, and o still moves 2 bytes.
                int cnt = o + 2 <= p.Length ? BitConverter.ToUInt16(p, o) : 0; o += 2;
                // Row reading stops at the end of the buffer even if fewer rows than cnt were
                // read, so a short packet gives a short tab rather than an exception.
                for (int r = 0; r < cnt && o < p.Length; r++)
                {
                    byte style = p[o++];
                    tab.Rows.Add((style, Str()));
                }
                got.Add(tab);
            }
            // The open tab is kept only when the same kind arrives with the same tab layout. The
            // window is shown only if we asked for this answer or it is already open; an answer
            // that arrives while closed still settles `awaiting`.
            bool keep = shownKind == kind && tabs.Count == got.Count;
            // An unrequested answer for a closed window updates the data without opening it.
            bool show = awaiting || IsOpen;
            awaiting = false;
            shownKind = kind;
            tabs.Clear();
            tabs.AddRange(got);

            string gold = "#" + ColorUtility.ToHtmlStringRGB(Gold);
            string dim = "#" + ColorUtility.ToHtmlStringRGB(TextDim);
            // With no result, the tabs from the packet are still built, but the list stays empty.
            if (!present)
            {
                head.text = "<color=" + gold + "><b>" + KindName(kind) + "</b></color>\n<color=" + dim + ">" +
                            Tr.T("ยังไม่มีผลศึก - จะแสดงหลังศึกรอบถัดไปจบ") + "</color>";
                BuildTabs();
                ClearRows();
                if (show) Show();
                return;
            }

            // The server runs on +7, so its times are shown at that offset rather than the device's zone.
            var plus7 = TimeSpan.FromHours(7);
            // A begin or end missing from the packet is 0, which shows as 01/01 07:00 at +7.
            var b = DateTimeOffset.FromUnixTimeSeconds(begin).ToOffset(plus7);
            var e = DateTimeOffset.FromUnixTimeSeconds(end).ToOffset(plus7);
            head.text = "<color=" + gold + "><b>" + Esc(name) + "</b></color>\n" +
                        Tr.F("วัน{0}ที่ {1:dd/MM}/{2} · เวลา {3:HH:mm} - {4:HH:mm} น.", ThaiDay(b), b, b.Year + 543, b, e) +
                        "  <color=" + dim + ">" + Tr.T("(แสดงเฉพาะรอบล่าสุด)") + "</color>";

            BuildTabs();
            // After a fill that changes the kind or the number of tabs, the view returns to the
            // first tab.
            SelectTab(keep ? tabIndex : 0);
            if (show) Show();
        }

        /// <summary>
        /// The head has rich text turned on. Swapping the angle brackets keeps a server-sent name
        /// from opening or closing a tag.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

        void ClearRows()
        {
            // Stopping the pending batch comes first. Otherwise rows of the old tab would keep
            // being added under the new ones.
            restTab = null;
            if (restRoutine != null)
            {
                StopCoroutine(restRoutine);
                restRoutine = null;
            }
            foreach (var g in rows) if (g != null) Destroy(g);
            rows.Clear();
            // The top padding of 6 units is where the next row starts. DrawRows adds the same 6
            // again at the bottom.
            nextY = 6f * Scale;
            // The content height follows the rows drawn so far.
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, nextY);
            listContent.anchoredPosition = Vector2.zero;
        }

        /// <summary>A large tab means many canvas elements; building them all in one frame stalls.
        /// So only the first batch is built at once and the rest is spread over frames
        /// (<see cref="DrawRest"/>).</summary>
        void DrawRows()
        {
            ClearRows();
            if (tabIndex < 0 || tabIndex >= tabs.Count) return;
            var tab = tabs[tabIndex];

            int band = 0;
            int first = Mathf.Min(tab.Rows.Count, RowsFirstBatch);
            for (int i = 0; i < first; i++) DrawRow(tab, i, ref band);

            if (tab.Rows.Count == 0)
                AddLine(Tr.T("ไม่มีข้อมูล"), RowDim);

            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, nextY + 6f * Scale);
            listContent.anchoredPosition = Vector2.zero;
            // Everything fit in the first batch, so no coroutine is started.
            if (first >= tab.Rows.Count) return;

            restTab = tab;
            restFrom = first;
            restBand = band;
            ResumeRest();
        }

        void DrawRow(TabData tab, int i, ref int band)
        {
            byte style = tab.Rows[i].Style;
            string text = tab.Rows[i].Text;
            // A row becomes cells only when the tab has columns, the style is normal or
            // column-header, and the text holds a tab character. Any other row is drawn as one
            // wrapped line with tabs turned into spaces.
            if (tab.Cols.Length > 0 && (style == RowNormal || style == RowCols) && text.IndexOf('\t') >= 0)
            {
                // band counts cell rows since the last plain line and decides the stripe. With a
                // head line, then a column row (band 0), then normal rows at band 1, 2, 3, the
                // first and third normal rows are striped.
                AddCells(tab.Cols, text, style, band++);
            }
            else
            {
                AddLine(text, style);
                // A plain line restarts the striping, so every block under a header begins the
                // same way.
                band = 0;
            }
        }

        void ResumeRest()
        {
            // A coroutine cannot start on an inactive object. The batch waits in restTab/restFrom
            // until Show calls this again, then continues from restFrom.
            if (restTab == null || !isActiveAndEnabled) return;
            if (restRoutine != null) StopCoroutine(restRoutine);
            restRoutine = StartCoroutine(DrawRest());
        }

        IEnumerator DrawRest()
        {
            while (restTab != null && restFrom < restTab.Rows.Count)
            {
                // The wait comes before the work, so the frame that drew the first batch is not
                // made any longer.
                yield return null;           // one batch per frame
                var tab = restTab;
                // restTab may have been cleared during the wait.
                if (tab == null) break;
                int stop = Mathf.Min(tab.Rows.Count, restFrom + RowsPerFrame);
                while (restFrom < stop)
                {
                    DrawRow(tab, restFrom, ref restBand);
                    restFrom++;
                }
                // The content grows after each batch, so the scroll range follows the rows drawn
                // so far.
                listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, nextY + 6f * Scale);
            }
            // Clearing both marks the batch as done, so a later Show does not start it again.
            restTab = null;
            restRoutine = null;
        }

        // A batched draw cannot run while the window is inactive, so it is resumed on Show.
        public override void Show()
        {
            base.Show();
            ResumeRest();
        }

        Text NewText(RectTransform parent, string name, int size, Color ink, TextAnchor anchor)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var txt = go.GetComponent<Text>();
            // If the shared font is missing, a system Arial at size 14 is used instead.
            txt.font = RanUnityClient.UI.RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            txt.fontSize = Mathf.Max(9, Mathf.RoundToInt(size * Scale));
            txt.color = ink;
            txt.supportRichText = true;
            txt.alignment = anchor;
            txt.raycastTarget = false;
            return txt;
        }

        void AddLine(string text, byte style)
        {
            Color ink = style == RowHead ? Gold : (style == RowDim ? TextDim : TextOn);
            var t = NewText(listContent, "Line", style == RowHead ? Design.Font + 1 : Design.Font, ink, TextAnchor.UpperLeft);
            if (style == RowHead) t.fontStyle = FontStyle.Bold;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // The line wraps within the list's width, anchored across the top of the content.
            var trans = (RectTransform)t.transform;
            trans.anchorMin = new Vector2(0, 1);
            trans.anchorMax = new Vector2(1, 1);
            trans.pivot = new Vector2(0.5f, 1f);

            float sideInset = 8f * Scale;
            // A 10px floor covers a viewport that has not been measured yet.
            float wrapW = Mathf.Max(10f, listContent.rect.width - sideInset * 2f);
            string plain = text.Replace('\t', ' ');
            t.text = plain;

            // The height is measured with the text's own generation settings at the wrap width, in
            // the generator's pixelsPerUnit.
            var cloneSettings = t.GetGenerationSettings(new Vector2(wrapW, 0));
            float pp = Mathf.Max(0.01f, t.pixelsPerUnit);
            float prefH = t.cachedTextGeneratorForLayout.GetPreferredHeight(plain, cloneSettings) / pp;
            // Rounded up, plus 2 units of room: a measured height of 20.3 becomes 23.
            float bodyH = Mathf.Ceil(prefH) + 2f;

            // Rows are spaced by their own measured height; a header after other rows gets an extra
            // gap above it.
            float gap = style == RowHead && rows.Count > 0 ? 8f * Scale : 0f;
            trans.anchoredPosition = new Vector2(0, -(nextY + gap));
            trans.sizeDelta = new Vector2(-sideInset * 2, bodyH);
            // The next row starts below this one, its gap, and 5 units of spacing.
            nextY += gap + bodyH + 5f * Scale;
            rows.Add(t.gameObject);
        }

        void AddCells(float[] cols, string text, byte style, int band)
        {
            float rowH = Design.RowH * Scale;
            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            var r = (RectTransform)row.transform;
            r.anchorMin = new Vector2(0, 1);
            r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(0, -nextY);
            r.sizeDelta = new Vector2(0, rowH);

            // Only normal rows get the stripe. Column-header rows still use up a band number.
            if (style == RowNormal && (band & 1) == 1)
            {
                var bg = row.AddComponent<Image>();
                bg.color = RowAlt;
                bg.raycastTarget = false;
            }

            var parts = text.Split('\t');
            float w = Mathf.Max(10f, listContent.rect.width - 16f * Scale);
            float x = 8f * Scale;
            // Extra cells beyond the columns, or columns beyond the cells, are dropped.
            for (int i = 0; i < cols.Length && i < parts.Length; i++)
            {
                float cw = w * cols[i];
                // The last column is right-aligned, and it is gold together with the first.
                bool last = i == cols.Length - 1;
                Color ink = style == RowCols ? TextDim : ((i == 0 || last) ? Gold : TextOn);
                var t = NewText(r, "C" + i, style == RowCols ? Design.Font - 2 : Design.Font, ink,
                                last ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                if (style == RowCols) t.fontStyle = FontStyle.Bold;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                var tr = (RectTransform)t.transform;
                // Each cell sits at its column's left edge; text too wide for it is cut by Fit.
                tr.anchorMin = tr.anchorMax = new Vector2(0, 0.5f);
                tr.pivot = new Vector2(0, 0.5f);
                tr.anchoredPosition = new Vector2(x, 0);
                tr.sizeDelta = new Vector2(cw - 6 * Scale, rowH);
                t.text = Fit(t, parts[i], cw - 6 * Scale);
                x += cw;
            }

            nextY += rowH + 2f * Scale;
            rows.Add(row);
        }

        /// <summary>Returns <paramref name="s"/> unchanged when its painted width - measured through
        /// the text's own cachedTextGeneratorForLayout with its own GetGenerationSettings - fits,
        /// otherwise the longest prefix that with an ellipsis still fits.</summary>
        static string Fit(Text t, string s, float width)
        {
            // An empty or null cell is drawn as empty text.
            if (string.IsNullOrEmpty(s)) return "";
            // A zero extent measures the text on one line, without wrapping.
            var settings = t.GetGenerationSettings(new Vector2(0, 0));
            float ppu = Mathf.Max(0.01f, t.pixelsPerUnit);
            if (t.cachedTextGeneratorForLayout.GetPreferredWidth(s, settings) / ppu <= width) return s;

            // Each shorter prefix is measured in turn until one fits. Below two characters, the
            // first character with an ellipsis is returned without being measured.
            for (int len = s.Length - 1; len > 1; len--)
            {
                string cut = s.Substring(0, len) + "…";
                if (t.cachedTextGeneratorForLayout.GetPreferredWidth(cut, settings) / ppu <= width) return cut;
            }
            return s.Substring(0, 1) + "…";
        }

        // -- theme --------------------------------------------------------------------------------

        static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        static readonly Color Gold = new Color(1.00f, 0.85f, 0.42f);
        static readonly Color TextOn = new Color(0.95f, 0.95f, 0.96f);
        static readonly Color TextDim = new Color(0.66f, 0.68f, 0.73f);
        static readonly Color RowAlt = new Color(1f, 1f, 1f, 0.045f);
        static readonly Color TabTint = new Color(0.86f, 0.88f, 0.92f);

        /// <summary>
        /// One tab: its label, column width fractions (empty for line-only tabs), and rows of
        /// (style, text).
        /// </summary>
        sealed class TabData
        {
            public string Name = "";
            public float[] Cols = Array.Empty<float>();
            public readonly List<(byte Style, string Text)> Rows = new List<(byte, string)>();
        }

        // -- lines per frame ----------------------------------------------------------------------

        // The first batch is what is seen at once; the remainder arrives in steps.
        const int RowsFirstBatch = 40;
        const int RowsPerFrame = 20;

        TabData restTab;
        int restFrom, restBand;
        Coroutine restRoutine;
    }
}
