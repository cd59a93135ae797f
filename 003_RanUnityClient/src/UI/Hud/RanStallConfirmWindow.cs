/*
 * Shows a last-check window listing each non-null, unsold slot in RanMarketClient.MySlots that has
 * a positive Number, with its unit price, piece count and line total, plus a total for the whole
 * stall if everything sells. Open creates one shared instance on first use, stores the caller's
 * confirm callback, shows the window and redraws the rows from the current slots. BuildContent
 * lays out the fixed parts: header, warning, a clipped scroll list, the total line and two
 * buttons. Confirm reads the stored callback, hides the window (which clears it) and then runs it;
 * Back only hides.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Last check before a stall opens: every slot on sale with its unit price,
    // and what the whole stall brings in if it sells out.
    public sealed class RanStallConfirmWindow : RanAtlasWindow
    {
        /// <summary>
        /// One window reused across Open calls; it is created by the first Open whose arguments are
        /// non-null.
        /// </summary>
        private static RanStallConfirmWindow instance;

        private UnityEngine.UI.Text totalText;
        private RectTransform listContent;
        private float listW;
        /// <summary>
        /// Set by Open and cleared by Hide, so a closed window never keeps a callback from an
        /// earlier Open.
        /// </summary>
        private Action onConfirm;
        /// <summary>
        /// Row objects from the last Redraw; they are destroyed and the list is cleared at the
        /// start of the next Redraw.
        /// </summary>
        private readonly List<GameObject> rows = new List<GameObject>();

        private static readonly Color PanelBack = new Color(0.085f, 0.09f, 0.105f, 1f);
        private static readonly Color PanelEdge = new Color(0.5f, 0.52f, 0.56f, 1f);
        private static readonly Color RowBack = new Color(0.14f, 0.145f, 0.16f, 1f);
        private static readonly Color RowEdge = new Color(0.4f, 0.42f, 0.46f, 1f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color Warn = new Color(1f, 0.55f, 0.48f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        private static readonly Color TextDim = new Color(0.66f, 0.68f, 0.72f);
        private static readonly Color BtnGreen = new Color(0.55f, 0.95f, 0.6f);
        private static readonly Color BtnGrey = new Color(0.85f, 0.85f, 0.85f);

        /// <summary>
        /// Read on every access, so each Design value follows the current layout flag rather than
        /// the flag at build time.
        /// </summary>
        private static bool Pc { get { return RanPcSkillBar.UsesPcLayout; } }
        private static class Design
        {
            public const float Pad = 16f;
            public static float Width { get { return Pc ? 820f : 1040f; } }
            public static float Height { get { return Pc ? 540f : 640f; } }
            public static int HeadFont { get { return Pc ? 18 : 25; } }
            public static int InfoFont { get { return Pc ? 16 : 21; } }
            public static int RowFont { get { return Pc ? 16 : 22; } }
            public static int PriceFont { get { return Pc ? 18 : 25; } }
            public static int BtnFont { get { return Pc ? 18 : 26; } }
            public static float RowH { get { return Pc ? 64f : 88f; } }
            public static float RowGap { get { return Pc ? 6f : 8f; } }
            public static float Icon { get { return Pc ? 44f : 62f; } }
            public static float BtnH { get { return Pc ? 50f : 72f; } }
        }

        protected override string Title { get { return Tr.T("ตรวจราคาก่อนเปิดร้าน"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return Pc ? 0.82f : 0.94f; } }
        protected override bool IsDraggable { get { return Pc; } }

        /// <summary>
        /// Uses the same filter as Redraw, so this is true exactly when the confirm list would show
        /// at least one row.
        /// </summary>
        public static bool HasItems()
        {
            foreach (RanMarketClient.SaleSlot slot in RanMarketClient.MySlots)
                if (slot != null && !slot.Sold && slot.Number > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns false and shows nothing if either argument is null or creation fails. A later
        /// Open replaces the stored callback, so only the latest caller's confirm runs.
        /// </summary>
        public static bool Open(Transform canvas, Action confirm)
        {
            if (canvas == null || confirm == null) return false;
            if (instance == null) instance = Create<RanStallConfirmWindow>(canvas);
            if (instance == null) return false;
            instance.onConfirm = confirm;
            instance.Show();
            // Redraw needs listContent from BuildContent and returns early if it has not been
            // built yet.
            instance.Redraw();
            return true;
        }

        public override void Hide()
        {
            // The callback is cleared before the base hide, so closing by any route drops it.
            onConfirm = null;
            base.Hide();
        }

        protected override void BuildContent()
        {
            float width = Design.Width, height = Design.Height, pad = Design.Pad;
            float inner = width - pad * 2f;

            RectTransform backing = Place(Body, "Back", new Vector4(0, 0, width, height));
            Image panel = backing.gameObject.AddComponent<Image>();
            panel.color = PanelBack;
            panel.raycastTarget = false;
            RanPartyWindowParts.Outline(backing, PanelEdge);

            // y grows downward from the top edge in design units; each block adds its own height
            // plus a small gap.
            float y = pad;
            float headH = Design.HeadFont * 1.6f;
            Text head = TextAt(Body, "Head", new Vector4(pad, y, inner, headH),
                Tr.T("ตรวจราคาทุกชิ้นให้ถูกต้องก่อนเปิดร้าน"), TextAnchor.MiddleLeft, Gold);
            head.fontSize = Mathf.RoundToInt(Design.HeadFont * Scale);
            head.fontStyle = FontStyle.Bold;
            WrapInside(head);
            y += headH + 2f;

            // Loud warning, readable price — both in one breath.
            float warnH = Design.InfoFont * 1.5f;
            Text warn = TextAt(Body, "Warn", new Vector4(pad, y, inner, warnH),
                Tr.T("ขายแล้วได้เงินตามราคาที่ตั้ง เรียกของคืนไม่ได้ · ราคาด้านล่างคือราคาต่อชิ้น"),
                TextAnchor.MiddleLeft, Warn);
            warn.fontSize = Mathf.RoundToInt(Design.InfoFont * Scale);
            WrapInside(warn);
            y += warnH + 6f;

            // The lower blocks are placed from the bottom up. The buttons sit pad above the
            // bottom, the total line sits warnH plus 8 above them, and the list fills the space
            // down to 6 above the total. On PC: footerTop = 540-16-50 = 474, warnH = 24, total =
            // 474-8-24 = 442, listTop = 76.8, listH = 442-6-76.8 = 359.2.
            float footerTop = height - pad - Design.BtnH;
            float total = footerTop - 8f - warnH;
            float listTop = y;
            float listH = total - 6f - listTop;
            // Kept for BuildRow, which makes each row 12 narrower than the list and indents it by
            // 6.
            listW = inner;

            RectTransform viewport = Place(Body, "List", new Vector4(pad, listTop, inner, listH));
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vp = viewport.gameObject.AddComponent<Image>();
            vp.color = new Color(0, 0, 0, 0.18f);
            // The faint backing is a raycast target, so drags over empty list space still reach
            // the ScrollRect.
            vp.raycastTarget = true;

            GameObject r = new GameObject("Content", typeof(RectTransform));
            r.transform.SetParent(viewport, false);
            listContent = r.GetComponent<RectTransform>();
            // Content stretches across the viewport width and hangs from its top edge; Redraw sets
            // only its height.
            listContent.anchorMin = new Vector2(0, 1);
            listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(0.5f, 1);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            // Totals sit under the list, right above the two decisions that
            // change them.
            totalText = TextAt(Body, "Total", new Vector4(pad, total, inner, warnH), string.Empty,
                TextAnchor.MiddleRight, TextOn);
            totalText.fontSize = Mathf.RoundToInt(Design.InfoFont * Scale);
            totalText.supportRichText = true;
            WrapInside(totalText);

            // Two equal-width buttons with a 12-unit gap between them.
            float half = (inner - 12f) * 0.5f;
            BigButton(Body, "Back", new Vector4(pad, footerTop, half, Design.BtnH),
                Tr.T("กลับไปแก้ราคา"), BtnGrey, Hide);
            BigButton(Body, "Confirm", new Vector4(pad + half + 12f, footerTop, half, Design.BtnH),
                Tr.T("ยืนยัน เปิดร้าน"), BtnGreen, delegate
                {
                    // The callback is copied first because Hide sets onConfirm to null. The copy
                    // runs only after the window is hidden.
                    Action go = onConfirm;
                    Hide();
                    if (go != null) go();
                });
        }

        private void BigButton(RectTransform parent, string name, Vector4 win,
            string caption, Color tint, Action act)
        {
            // A null action is replaced with an empty delegate.
            RectTransform obj = RanPartyWindowParts.RectButton(Place, Scale,
                delegate(RectTransform pp, string nn, Vector4 ww, string cc) { return TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft); },
                parent, "stallok_" + name, win, caption, tint, act ?? delegate { });
            // The button's Label child, if one exists, gets the larger button font.
            UnityEngine.UI.Text t = obj.transform.Find("Label")?.GetComponent<UnityEngine.UI.Text>();
            if (t != null)
            {
                t.fontSize = Mathf.RoundToInt(Design.BtnFont * Scale);
                WrapInside(t);
            }
        }

        /// <summary>
        /// Angle brackets become look-alike characters so an item name cannot open a rich-text tag;
        /// null becomes empty.
        /// </summary>
        private static string Esc(string s) { return (s ?? string.Empty).Replace("<", "‹").Replace(">", "›"); }

        // "≈ N ล้าน" alongside a million-plus price.
        public static string Words(long price)
        {
            // Prices under one million get no suffix. Above that, fewer decimals are shown as the
            // value grows: 1,234,567 gives 1.23, 12,345,678 gives 12.3, and 123,456,789 gives 123.
            if (price < 1000000) return string.Empty;
            double m = price / 1000000.0;
            string one = m >= 100 ? m.ToString("#,0") : m >= 10 ? m.ToString("#,0.#") : m.ToString("#,0.##");
            return Tr.F("≈ {0} ล้าน", one);
        }

        private void Redraw()
        {
            if (listContent == null) return;
            foreach (GameObject g in rows)
                if (g != null) Destroy(g);
            rows.Clear();

            // Rows are rebuilt from scratch on each call. The loop counts them and adds price
            // times count into the stall total; for example, price 1,500,000 with Number 3 adds
            // 4,500,000.
            long total = 0;
            int lines = 0;
            // Starts 6 down to leave a top margin; after the loop, y is the content height in
            // design units.
            float y = 6f;
            foreach (RanMarketClient.SaleSlot slot in RanMarketClient.MySlots)
            {
                if (slot == null || slot.Sold || slot.Number <= 0) continue;
                BuildRow(slot, y);
                y += Design.RowH + Design.RowGap;
                total += slot.Price * slot.Number;
                lines++;
            }
            // The height is multiplied by Scale so the content matches the scaled rows and the
            // scroll range covers them all.
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, y * Scale);

            // The total is bolded and the million suffix is tinted gold through markup, which is
            // why totalText has rich text enabled.
            string gold = ColorUtility.ToHtmlStringRGB(Gold);
            string tw = Words(total);
            totalText.text = Tr.F("{0} รายการ · ขายหมดได้ {1} เงิน", lines,
                string.Format("<b>{0:#,0}</b>", total))
                + (tw.Length > 0 ? "  <color=#" + gold + ">" + tw + "</color>" : string.Empty);
        }

        /// <summary>
        /// Lays out one row at offset y: icon on the left, name above count, then unit price above
        /// line total on the right.
        /// </summary>
        private void BuildRow(RanMarketClient.SaleSlot s, float y)
        {
            float rw = listW - 12f;
            float h = Design.RowH;
            RectTransform row = Place(listContent, "S" + s.SalePos, new Vector4(6f, y, rw, h));
            rows.Add(row.gameObject);
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = RowBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(row, RowEdge);

            // The item lookup may return null. The row then hides the icon, shows the raw
            // MainId/SubId pair and uses the default text colour.
            RanItemTable.Item proto = RanItemTable.Get(s.Item.MainId, s.Item.SubId);
            float icon = Design.Icon;
            RectTransform ir = Place(row, "Icon", new Vector4(10f, (h - icon) * 0.5f, icon, icon));
            Image iconImg = ir.gameObject.AddComponent<Image>();
            iconImg.sprite = proto != null ? proto.Icon : null;
            iconImg.enabled = iconImg.sprite != null;
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;

            // The row is split horizontally. Text starts after the icon plus a 12 gap, the price
            // column takes 46% of the row, and the name gets the remainder less 12. On PC: rw =
            // 776, textX = 66, priceW ≈ 357, nameW ≈ 341.
            float textX = 10f + icon + 12f;
            float priceW = rw * 0.46f;
            float nameW = rw - textX - priceW - 12f;

            // Two lines: the rank-coloured name on top, the piece count underneath.
            string name = proto != null ? RanItemCustom.GradedName(proto, s.Item)
                : string.Format("{0}/{1}", s.Item.MainId, s.Item.SubId);
            float nameH = h * 0.52f;
            Text nm = TextAt(row, "Name", new Vector4(textX, 4f, nameW, nameH), Esc(name),
                TextAnchor.MiddleLeft, proto != null ? RanItemColors.Rank(proto.Level) : TextOn);
            nm.fontSize = Mathf.RoundToInt(Design.RowFont * Scale);
            WrapInside(nm);

            Text cnt = TextAt(row, "Count", new Vector4(textX, 4f + nameH, nameW, h - nameH - 8f),
                Tr.F("จำนวน {0} ชิ้น", s.Number), TextAnchor.MiddleLeft, TextDim);
            cnt.fontSize = Mathf.RoundToInt(Design.RowFont * 0.9f * Scale);
            WrapInside(cnt);

            // Unit price on top, the line total under it whenever there is more
            // than one piece, so "what every piece sells for" and "what one
            // buyer takes" can't be mistaken for each other.
            float priceX = rw - priceW - 12f;
            string words = Words(s.Price);
            string gold = ColorUtility.ToHtmlStringRGB(Gold);
            Text pr = TextAt(row, "Price", new Vector4(priceX, 4f, priceW, nameH),
                Tr.F("ชิ้นละ {0}", string.Format("<b>{0:#,0}</b>", s.Price))
                + (words.Length > 0 ? "  <color=#" + gold + ">" + words + "</color>" : string.Empty),
                TextAnchor.MiddleRight, TextOn);
            pr.fontSize = Mathf.RoundToInt(Design.PriceFont * Scale);
            pr.supportRichText = true;
            WrapInside(pr);
            // A single piece gets no line total, since it would equal the unit price.
            if (s.Number > 1)
            {
                Text line = TextAt(row, "Line", new Vector4(priceX, 4f + nameH, priceW, h - nameH - 8f),
                    Tr.F("รวม {0}", (s.Price * s.Number).ToString("#,0")),
                    TextAnchor.MiddleRight, TextDim);
                line.fontSize = Mathf.RoundToInt(Design.RowFont * 0.9f * Scale);
                WrapInside(line);
            }
        }
    }
}
