/*
 * Shows a market stall, either another player's or the viewer's own, as a 24-cell, 6-column item
 * grid with a header, a detail line and a hint. BuildContent lays out the fixed widgets once.
 * ShowBrowse opens the window and calls Redraw, which rebuilds the grid from
 * RanMarketClient.BrowseRows; Redraw also runs whenever BrowseReceived fires while the component
 * is enabled. Tapping or holding a cell selects that row, fills the detail line and passes the row
 * to the HUD item window, with a buy action only for an unsold row in someone else's stall. The
 * shown list maps cell indexes to rows, so cell events are only valid against the last Redraw.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanStallWindow : RanAtlasWindow
    {
        /// <summary>
        /// Child name that SetSoldBadge looks up under a cell, so an existing badge is reused
        /// rather than built again.
        /// </summary>
        private const string SoldBadgeName = "SoldBadge";

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn    = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff   = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold      = new Color(1f, 0.86f, 0.36f);
        private static readonly Color SlotBack  = new Color(0.055f, 0.06f, 0.07f, 1f);
        private static readonly Color SlotEdge  = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color SoldShade = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color SoldBand  = new Color(0.55f, 0.08f, 0.08f, 0.88f);
        private static readonly Color SoldText  = new Color(1f, 0.92f, 0.86f, 1f);

        /// <summary>
        /// Layout in design units for the 520 by 400 client area; Pitch minus Cell leaves an 8-unit
        /// gap between slots.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f;
            public const float Height = 400f;
            public const float HeaderY = 4f;
            public const float HeaderH = 28f;
            public const float Cell = 56f;
            public const float Pitch = 64f;
            public const float GridY = 38f;
            public const float InfoY = 300f;
            public const float InfoH = 56f;
            public const float HintY = 360f;
            public const float HintH = 30f;
        }

        /// <summary>
        /// Rows drawn in the grid, in cell order: entry i is the row in cell i. Cell events index
        /// into this list.
        /// </summary>
        private readonly List<RanMarketClient.SaleSlot> shown = new List<RanMarketClient.SaleSlot>(24);
        private Text headerText;
        private Text infoText;
        private Text hintText;
        private Text emptyText;
        private RanBagGrid grid;
        private RanNumpadModal numpad;
        /// <summary>
        /// Row whose detail line is showing. Redraw drops it when a new browse no longer contains
        /// it.
        /// </summary>
        private RanMarketClient.SaleSlot infoRow;

        protected override string Title => RanGameWord.Get("MARKET_NAME_STATIC");

        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

        protected override float HeightFraction => 0.82f;

        /// <summary>
        /// A seller number of zero is treated as no seller, so an unset browse never counts as the
        /// viewer's own stall.
        /// </summary>
        private static bool ViewerIsOwner =>
            RanMarketClient.BrowseSellerChaNum != 0 &&
            RanMarketClient.BrowseSellerChaNum == GameSession.ChaNum;

        /// <summary>
        /// A row is sold out when it is flagged sold or its quantity is zero or below. A null row
        /// is not sold out, so callers still skip nulls themselves.
        /// </summary>
        public static bool IsSoldOut(RanMarketClient.SaleSlot row) =>
            row != null && (row.Sold || row.Number <= 0);

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            headerText = Line(Body, "Header", 12f, Design.HeaderY, Design.Width - 24f, Design.HeaderH,
                string.Empty, TextAnchor.MiddleLeft, Gold, 14);

            var style = new RanBagGrid.Style
            {
                CellSize = Design.Cell, CellPitch = Design.Pitch,
                SlotBack = SlotBack, SlotEdge = SlotEdge, CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold, IdPrefix = "stallbuy",
            };
            // The grid is centred horizontally at x = (520 - gridWidth) / 2.
            float gridWidth = RanBagGrid.Width(6, style);
            // Creates 24 cells in 6 columns, which gives 4 rows.
            grid = new RanBagGrid(Body, (Design.Width - gridWidth) * 0.5f, Design.GridY,
                24, 6, Scale, Font, style);
            grid.CellPressed += OnCellTapped;
            grid.CellHeld += OnCellHeld;

            // A stall that sold out leaves an empty grid with nothing
            // to say that. Centred on the grid, which is itself centred.
            float gridHeight = RanBagGrid.Height(24, 6, style);
            // y = GridY + half the grid height - 20 puts the middle of this 40-high label on the
            // grid's vertical midpoint.
            emptyText = Line(Body, "Empty", 12f,
                Design.GridY + gridHeight * 0.5f - 20f, Design.Width - 24f, 40f,
                string.Empty, TextAnchor.MiddleCenter, TextOff, 14);
            emptyText.gameObject.SetActive(false);

            infoText = Line(Body, "Info", 12f, Design.InfoY, Design.Width - 24f, Design.InfoH,
                string.Empty, TextAnchor.UpperLeft, TextOn, 12);

            hintText = Line(Body, "Hint", 12f, Design.HintY, Design.Width - 24f, Design.HintH,
                Tr.T("แตะสินค้า = ซื้อ · กดค้าง = ดูรายละเอียด"), TextAnchor.MiddleLeft, TextOff, 11);

            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
        }

        /// <summary>
        /// Subscribes only while the component is enabled, so a disabled window receives no browse
        /// updates.
        /// </summary>
        private void OnEnable() => RanMarketClient.BrowseReceived += Redraw;

        private void OnDisable() => RanMarketClient.BrowseReceived -= Redraw;

        public void ShowBrowse()
        {
            Show();
            Redraw();
        }

        private void Redraw()
        {
            // Browse data can arrive while the window is hidden. It is ignored until ShowBrowse
            // opens the window.
            if (!IsOpen) return;

            // The seller's name is appended only when that player is loaded as a remote player;
            // otherwise the header shows just the title.
            string name = RemotePlayerManager.Instance?.GetPlayer(RanMarketClient.BrowseSellerChaNum)?.DisplayName;
            headerText.text = string.IsNullOrEmpty(name)
                ? RanMarketClient.BrowseTitle
                : RanMarketClient.BrowseTitle + " - " + name;

            bool mine = ViewerIsOwner;
            hintText.text = mine
                ? Tr.T("ร้านของคุณ · แตะสินค้า = ดูรายละเอียด")
                : Tr.T("แตะสินค้า = ซื้อ · กดค้าง = ดูรายละเอียด");

            // Sold-out slots are shown only in the viewer's own stall.
            shown.Clear();
            grid.Clear();
            foreach (RanMarketClient.SaleSlot row in RanMarketClient.BrowseRows)
            {
                if (row == null) continue;
                bool soldOut = IsSoldOut(row);
                // For a buyer, sold-out rows are skipped and later rows move up a cell. With rows
                // A (sold) and B, a buyer sees B in cell 0, while the owner sees A in cell 0 and B
                // in cell 1.
                if (soldOut && !mine) continue;
                int cell = shown.Count;
                // Only the first 24 kept rows are drawn; any further rows are dropped.
                if (cell >= 24) break;
                shown.Add(row);
                RanItemTable.Item def = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
                // An unknown item definition passes a null icon.
                grid.SetItem(cell, def?.Icon, row.Number, RanItemCustom.DisplayGrade(row.Item));
                if (soldOut)
                {
                    // Dim, not hide — order and stay recognisable.
                    grid.SetDim(cell, true);
                }
            }

            // Badge last, because it has to sit over the dim panel.
            for (int i = 0; i < 24; i++)
            {
                // Runs over all 24 cells, not only the filled ones. A badge left from an earlier
                // redraw is therefore hidden once its cell is empty or unsold.
                SetSoldBadge(grid, i, i < shown.Count && IsSoldOut(shown[i]), Scale, Font);
            }

            // With nothing to show, the grid is hidden and the centred message is shown in its
            // place.
            bool empty = shown.Count == 0;
            grid.SetVisible(!empty);
            emptyText.gameObject.SetActive(empty);
            emptyText.text = empty ? Tr.T("ของในร้านนี้ขายหมดแล้ว") : string.Empty;

            // Keeps the detail line in step with the new data: it is cleared if its row is gone
            // and rewritten otherwise.
            if (infoRow != null && !shown.Contains(infoRow))
            {
                infoRow = null;
                infoText.text = string.Empty;
            }
            else if (infoRow != null)
            {
                InfoLine(infoRow);
            }
        }

        /// <summary>
        /// Public and static so any RanBagGrid can carry sold badges. Out-of-range indexes and
        /// missing cell rects are ignored, and a badge is built only the first time a cell is
        /// marked sold.
        /// </summary>
        public static void SetSoldBadge(RanBagGrid grid, int cell, bool sold, float scale, Font font)
        {
            if (grid == null || cell < 0 || cell >= grid.Cells || grid.CellRects[cell] == null) return;
            RectTransform parent = grid.CellRects[cell];
            Transform badge = parent.Find(SoldBadgeName);
            if (badge == null)
            {
                // Without a badge there is nothing to hide, so an unsold cell never gets one.
                if (!sold) return;
                badge = BuildSoldBadge(parent, scale, font);
            }
            if (sold)
            {
                // Moving the badge to the last sibling draws it over anything added to the cell
                // after it was built, such as the dim overlay.
                badge.SetAsLastSibling();
                Text text = badge.GetComponentInChildren<Text>(true);
                if (text != null) text.text = Tr.T("ขายแล้ว");
            }
            badge.gameObject.SetActive(sold);
        }

        /// <summary>
        /// Builds a dark shade over the whole cell, a red band 18 × scale high across its middle,
        /// and bold text on the band. None of these take raycasts, so taps still reach the cell.
        /// </summary>
        private static Transform BuildSoldBadge(RectTransform cellRect, float scale, Font font)
        {
            var rootObject = new GameObject(SoldBadgeName, typeof(RectTransform), typeof(Image));
            RectTransform root = rootObject.GetComponent<RectTransform>();
            root.SetParent(cellRect, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            Image rootImage = rootObject.GetComponent<Image>();
            rootImage.color = SoldShade;
            rootImage.raycastTarget = false;

            var bandObject = new GameObject("Band", typeof(RectTransform), typeof(Image));
            RectTransform band = bandObject.GetComponent<RectTransform>();
            band.SetParent(root, false);
            band.anchorMin = new Vector2(0f, 0.5f);
            band.anchorMax = new Vector2(1f, 0.5f);
            band.pivot = new Vector2(0.5f, 0.5f);
            // The band stretches across the full cell width, and only its height is fixed.
            band.sizeDelta = new Vector2(0f, 18f * scale);
            band.anchoredPosition = Vector2.zero;
            Image bandImage = bandObject.GetComponent<Image>();
            bandImage.color = SoldBand;
            bandImage.raycastTarget = false;

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            RectTransform textRect = textObject.GetComponent<RectTransform>();
            textRect.SetParent(band, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            Text text = textObject.GetComponent<Text>();
            text.font = font;
            // The font size is kept at 1 or more, so a very small scale never yields size 0.
            text.fontSize = Mathf.Max(1, Mathf.RoundToInt(12f * scale));
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = SoldText;
            text.text = Tr.T("ขายแล้ว");
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            return rootObject.transform;
        }

        private void OnCellTapped(int cell)
        {
            // Taps on cells beyond the last drawn row do nothing.
            if (cell < 0 || cell >= shown.Count) return;
            RanMarketClient.SaleSlot row = shown[cell];
            if (row == null) return;
            infoRow = row;
            InfoLine(row);

            // Looks for the HUD among the parents first, then in the whole scene. Without a HUD,
            // only the detail line updates.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            if (hud == null) return;

            // A tap that resolves to no item window leaves this window's own panel visible.
            bool soldOut = IsSoldOut(row);
            // No buy action is passed for a sold-out row or for the viewer's own stall.
            Action buy = soldOut || ViewerIsOwner ? (Action)null : () => BuyRow(row);
            // The button label formats the price with group separators, for example 12500 as
            // 12,500 under an English culture.
            hud.ItemInfo.Display(row.Item, false, -1, true, default(GameSession.OwnedItem),
                Tr.F("ซื้อ ({0:N0})", row.Price), buy);
        }

        private void InfoLine(RanMarketClient.SaleSlot row)
        {
            RanItemTable.Item def = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            // An unknown item clears the detail line instead of showing partial data.
            if (def == null) { infoText.text = string.Empty; return; }
            var sb = new System.Text.StringBuilder();
            sb.Append(RanItemCustom.GradedName(def, row.Item));
            sb.Append("\n");
            sb.Append(RanGameWord.Get("MARKET_SEARCH_BUY_ITEM_PRICE"));
            sb.AppendFormat(": {0:N0}   ", row.Price);
            sb.AppendFormat("{0}: {1}", RanGameWord.Get("MARKET_SEARCH_BUY_ITEM_COUNT"), row.Number);
            // Adds a rich-text colour tag, so the sold mark renders only where the Text has rich
            // text enabled.
            if (IsSoldOut(row)) { sb.Append("   <color=#ff8a80>"); sb.Append(Tr.T("ขายแล้ว")); sb.Append("</color>"); }
            infoText.text = sb.ToString();
        }

        private void BuyRow(RanMarketClient.SaleSlot row)
        {
            // Checked again because the buy action runs later than the tap that created it.
            if (IsSoldOut(row))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_BUY_FB_SOLD"));
                return;
            }
            RanItemTable.Item def = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            // Seller and slot are copied into locals, so the numpad callback buys from the stall
            // that was open when it was created.
            int seller = RanMarketClient.BrowseSellerChaNum;
            byte pos = row.SalePos;
            // A pile is bought by quantity, capped at what it holds.
            // Anything else buys one at a time.
            if (def != null && def.PileMax > 1 && row.Number > 1)
            {
                // Both numeric arguments are the row's quantity. The confirmed value is cast to
                // int before sending.
                numpad.Open(RanGameWord.Get("MARKET_SEARCH_BUY_ITEM_COUNT"), row.Number, row.Number,
                    n => RanMarketClient.SendBuy(seller, pos, (int)n));
            }
            else
            {
                RanMarketClient.SendBuy(seller, pos, 1);
            }
        }

        /// <summary>
        /// A hold does the same as a tap.
        /// </summary>
        private void OnCellHeld(int cell) => OnCellTapped(cell);

        /// <summary>
        /// Creates a non-interactive Text at design coordinates. Its size is size × Scale, rounded,
        /// and it overflows on both axes so it is never clipped or wrapped.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h,
            string text, TextAnchor anchor, Color colour, int size)
        {
            RectTransform r = Place(parent, name, new Vector4(x, y, w, h));
            var t = r.gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = Mathf.RoundToInt(size * Scale);
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }
}
