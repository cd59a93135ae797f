/*
 * Runs a two-tab private-market window on one body. The search tab sends filtered, page-by-page
 * queries through RanMarketClient and redraws its fixed rows when SearchResult fires. The
 * consignment tab lists the player's own listings next to a bag grid, and tapping a bag cell opens
 * numpad prompts for price and quantity before a consign-add request is sent. Row callbacks read
 * RanMarketClient's static lists by index, and bag taps read bagCells, which is refilled on each
 * consignment redraw. BuildContent must run before the tabs are used, and event handlers are
 * hooked only while the component is enabled.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud {

    // Private-market window: a search/buy tab and a consignment tab for listing
    // items from the bag and collecting or returning them.
    public sealed class RanMarketSearchWindow : RanAtlasWindow {

        /// <summary>
        /// RGBA colours in the 0..1 range; SelectTab swaps TabOn/TabOff and TextOn/TextOff between
        /// the two tabs.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f, 1.0f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1.0f);
        private static readonly Color RowBack = new Color(0.135f, 0.140f, 0.155f, 1.0f);
        private static readonly Color TabOn = new Color(0.29f, 0.31f, 0.35f, 1.0f);
        private static readonly Color TabOff = new Color(0.155f, 0.160f, 0.175f, 1.0f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1.00f, 0.86f, 0.36f);
        private static readonly Color SlotBack = new Color(0.055f, 0.06f, 0.07f, 1.0f);
        private static readonly Color SlotEdge = new Color(0.40f, 0.42f, 0.46f, 1.0f);
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = new Color(0.36f, 0.28f, 0.08f, 1.0f);
        private static readonly Color PageTabOff = new Color(0.155f, 0.160f, 0.175f, 1.0f);

        // Item type filter, cycled by the type button.
        private static readonly (string Label, int MType, int SType)[] TypeFilters = new[] {
            ("ทั้งหมด", -1, -1),
            ("อาวุธ", 0, 5),
            ("สวมใส่", 0, -1),
            ("ยา/ของใช้", 2, -1),
        };

        /// <summary>
        /// Layout in design units for the 1030x460 client area; every rectangle is passed to Place
        /// as (x, y, width, height) relative to its parent, and the panes start at FilterY, so
        /// their children subtract FilterY from these window offsets.
        /// </summary>
        private static class Design {
            public const float Width = 1030f;
            public const float Height = 460f;
            public const float TabY = 4f, TabH = 32f, TabW = 150f;
            public const float FilterY = 42f, FilterH = 34f;
            /// <summary>
            /// RowsShown is cast to int for the array sizes, so both lists show 8 rows and any
            /// results past the eighth are not drawn.
            /// </summary>
            public const float RowY = 84f, RowH = 40f, RowsShown = 8f;
            public const float PageY = 412f, PageH = 36f, PageBtnW = 110f;
            public const float LeftW = 520f, RightX = 526f, RightW = 504f;
            public const float ConsignRowY = 76f, ConsignRowH = 40f;
            /// <summary>
            /// With BagCols 9 and the 7 rows passed to RanBagPanel.Create, the bag grid shows 63
            /// cells per page.
            /// </summary>
            public const float BagCell = 46f, BagPitch = 50f, BagGridY = 72f, BagCols = 9f;
            public const float BagPageY = 384f, BagPageW = 44f, BagPageH = 24f, BagPagePitch = 48f;
            public const float ButtonW = 90f, BuyW = 80f;
        }

        /// <summary>
        /// Widgets for one search result row; they are built once and refilled by RedrawSearch.
        /// </summary>
        private sealed class ResultRow {
            public RectTransform Root;
            public Image Icon;
            public Text Name, Seller, Price;
            public RectTransform BuyButton;
        }

        /// <summary>
        /// Widgets for one of the player's consignment rows; they are refilled by RedrawConsign.
        /// </summary>
        private sealed class ConsignRowUi {
            public RectTransform Root;
            public Image Icon;
            public Text Text;
            public RectTransform Button;
            public Text ButtonLabel;
        }

        /// <summary>
        /// A row's position in this array is the index the row's callbacks look up in
        /// RanMarketClient.SearchResults.
        /// </summary>
        private readonly ResultRow[] rows = new ResultRow[(int)Design.RowsShown];
        private readonly ConsignRowUi[] consignRows = new ConsignRowUi[(int)Design.RowsShown];
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Filled by bagPanel.CopyRows on each consignment redraw; a null entry is an empty cell,
        /// and the tap and hold handlers index it by cell number.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];

        private Image searchTabBack, consignTabBack;
        private Text searchTabLabel, consignTabLabel;
        private RectTransform searchPane, consignPane;
        private Text typeLabel, pageText;
        private InputField nameField;
        private Text noticeText;
        /// <summary>
        /// Index into TypeFilters; it starts at 0, the first entry.
        /// </summary>
        private int typeIndex;
        /// <summary>
        /// Time.realtimeSinceStartup value before which DoSearch refuses to send another query.
        /// </summary>
        private float nextSearchAt;

        private Text consignHeader;
        private RanBagPanel bagPanel;
        private int bagPage;
        private RanNumpadModal numpad;
        /// <summary>
        /// True while the consignment tab is shown; RedrawConsign does nothing when it is false.
        /// </summary>
        private bool consignTab;

        protected override string Title => RanGameWord.Get("MARKET_SEARCH_BUY_TITLE");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

        // Takes 88% of the screen height.
        protected override float HeightFraction => 0.88f;

        /// <summary>
        /// Builds the background, the two tabs, both panes and the shared numpad, then opens on the
        /// search tab.
        /// </summary>
        protected override void BuildContent() {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            (searchTabBack, searchTabLabel) = Tab(8f, RanGameWord.Get("MARKET_SEARCH_BUY_SEARCH_BUTTON"), () => SelectTab(false));
            (consignTabBack, consignTabLabel) = Tab(164f, RanGameWord.Get("MARKET_SEARCH_BUY_SELL"), () => SelectTab(true));

            BuildSearchPane();
            BuildConsignPane();

            // A single numpad serves the buy-count prompt, the sell-price prompt and the
            // sell-quantity prompt.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            // Each time the window closes, the server is told that searching has ended.
            Closed += () => RanMarketClient.SendSearchClose();
            SelectTab(false);
        }

        /// <summary>
        /// Builds one tab and returns its back image and label so SelectTab can recolour them. The
        /// Id embeds x, which gives "market_tab_8" and "market_tab_164" for the two tabs.
        /// </summary>
        private (Image Back, Text Label) Tab(float x, string caption, Action onPress) {
            RectTransform root = Place(Body, "Tab_" + caption, new Vector4(x, Design.TabY, Design.TabW, Design.TabH));
            Image back = root.gameObject.AddComponent<Image>();
            back.color = TabOff;
            back.raycastTarget = true;
            RanBagGrid.Outline(root, SlotEdge);
            Text label = Line(root, "Caption", 0f, 0f, Design.TabW, Design.TabH, caption, TextAnchor.MiddleCenter, TextOff, 13);

            RanHudButton button = root.gameObject.AddComponent<RanHudButton>();
            button.Id = "market_tab_" + x;
            button.Init(back, null, label);
            // The tab action runs when the press is released.
            button.Released += () => onPress();
            return (back, label);
        }

        // Filter bar (type, name, search), the result rows and the page controls.
        private void BuildSearchPane() {
            // The pane fills the area below the tabs, 460 - 42 = 418 units high.
            searchPane = Place(Body, "SearchPane", new Vector4(0, Design.FilterY, Design.Width, Design.Height - Design.FilterY));

            // The button starts with the first filter's label; typeLabel is kept so OnTypePressed
            // can rewrite it.
            RectTransform typeButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), searchPane, "TypeFilter", new Vector4(12f, 0f, 150f, Design.FilterH), Tr.T(TypeFilters[0].Label), ButtonTint, OnTypePressed);
            typeLabel = typeButton.GetComponentInChildren<Text>();

            // Item name input with a placeholder.
            RectTransform box = Place(searchPane, "NameField", new Vector4(172f, 0f, 320f, Design.FilterH));
            Image boxBack = box.gameObject.AddComponent<Image>();
            boxBack.color = new Color(0.050f, 0.055f, 0.065f, 1.0f);
            boxBack.raycastTarget = true;
            RanBagGrid.Outline(box, SlotEdge);
            // The text is inset 8 units and is 304 wide, so it ends at 312 of the box's 320.
            Text value = TextAt(box, "Text", new Vector4(8f, 0f, 304f, Design.FilterH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            // Keeps at least 9 px: at Scale 0.5, 13 * 0.5 = 6.5 rounds to 6 and Max raises it to
            // 9.
            value.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            // Rich text is off so typed tags show literally instead of styling the text.
            value.supportRichText = false;
            Text placeholder = TextAt(box, "Ph", new Vector4(8f, 0f, 304f, Design.FilterH), Tr.T("พิมพ์ชื่อไอเทม"), TextAnchor.MiddleLeft, new Color(0.50f, 0.52f, 0.56f));
            placeholder.fontSize = value.fontSize;
            nameField = box.gameObject.AddComponent<InputField>();
            nameField.textComponent = value;
            nameField.placeholder = placeholder;
            nameField.targetGraphic = boxBack;
            // Caps the search name at 24 characters.
            nameField.characterLimit = 24;
            nameField.lineType = InputField.LineType.SingleLine;

            // Clear button inside the input box.
            RectTransform clear = Place(box, "Clear", new Vector4(290f, 2f, 26f, 30f));
            Image clearBack = clear.gameObject.AddComponent<Image>();
            clearBack.color = new Color(0.22f, 0.23f, 0.26f, 1.0f);
            clearBack.raycastTarget = true;
            TextAt(clear, "X", new Vector4(0f, 0f, 26f, 30f), "×", TextAnchor.MiddleCenter, TextOn);
            RanHudButton clearButton = clear.gameObject.AddComponent<RanHudButton>();
            clearButton.Id = "market_search_clear";
            clearButton.Init(clearBack, null, null);
            // Empties the field, moves the caret to the end and focuses the field again so typing
            // can continue; it is guarded against a missing field.
            clearButton.Released += () => { if (nameField != null) { nameField.text = string.Empty; nameField.MoveTextEnd(false); nameField.ActivateInputField(); } };

            // A new search always asks for page 0.
            RectTransform searchButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), searchPane, "Search", new Vector4(502f, 0f, 110f, Design.FilterH), RanGameWord.Get("MARKET_SEARCH_BUY_SEARCH_BUTTON"), ButtonTint, () => DoSearch(0));

            // The notice line shows the throttle message, a server code text or the no-result
            // message.
            noticeText = Line(searchPane, "Notice", 622f, 0f, 396f, Design.FilterH, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
            WrapInside(noticeText, 1);

            // top = 84 - 42 = 42, so row i sits at 42 + 40i and is 36 high, leaving a 4-unit gap;
            // row 7 spans 322 to 358.
            float top = Design.RowY - Design.FilterY;
            for (int i = 0; i < rows.Length; i++) {
                ResultRow r = new ResultRow();
                r.Root = Place(searchPane, "Row" + i,
                    new Vector4(12f, top + i * Design.RowH, Design.Width - 24f, Design.RowH - 4f));
                Image rowBack = r.Root.gameObject.AddComponent<Image>();
                rowBack.color = RowBack;
                rowBack.raycastTarget = true;
                RanBagGrid.Outline(r.Root, SlotEdge);

                RectTransform icon = Place(r.Root, "Icon", new Vector4(4f, 2f, 32f, 32f));
                r.Icon = icon.gameObject.AddComponent<Image>();
                r.Icon.preserveAspect = true;
                r.Icon.raycastTarget = false;
                r.Icon.enabled = false;
                r.Name = Line(r.Root, "Name", 44f, 0f, 430f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOn);
                r.Seller = Line(r.Root, "Seller", 480f, 0f, 240f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
                WrapInside(r.Name, 1);
                WrapInside(r.Seller, 1);
                r.Price = Line(r.Root, "Price", 724f, 0f, 180f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleRight, Gold);

                // A per-iteration copy, so each lambda keeps its own row index and not the loop's
                // final value.
                int captured = i;
                // Pressing the row shows the item's details; the buy button sits on the right.
                Button asRow = r.Root.gameObject.AddComponent<Button>();
                // With no transition, the row background keeps its colour when pressed.
                asRow.transition = Selectable.Transition.None;
                asRow.onClick.AddListener(() => OnRowPressed(captured));
                // x = 1030 - 24 - 80 - 4 = 922, so the 80-wide button ends at 1002 inside the
                // 1006-wide row.
                r.BuyButton = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), r.Root, "Buy", new Vector4(Design.Width - 24f - Design.BuyW - 4f, 3f, Design.BuyW, Design.RowH - 10f), RanGameWord.Get("MARKET_SEARCH_BUY_BUY"), ButtonTint, () => OnBuyPressed(captured));
                rows[i] = r;
            }

            // pageY = 412 - 42 = 370 in pane coordinates.
            float pageY = Design.PageY - Design.FilterY;
            // Prev and Next ask for SearchPage minus or plus one; DoSearch drops pages that are
            // out of range.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), searchPane, "Prev", new Vector4(12f, pageY, Design.PageBtnW, Design.PageH), Tr.T("ก่อนหน้า"), ButtonTint, () => DoSearch(RanMarketClient.SearchPage - 1));
            pageText = Line(searchPane, "Page", 130f, pageY, 160f, Design.PageH, string.Empty, TextAnchor.MiddleCenter, TextOn);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), searchPane, "Next", new Vector4(298f, pageY, Design.PageBtnW, Design.PageH), Tr.T("หน้าถัดไป"), ButtonTint, () => DoSearch(RanMarketClient.SearchPage + 1));
        }

        // ------------------------------------------------------------------------ sell/return

        private void BuildConsignPane() {
            // Same rectangle as the search pane; SelectTab keeps exactly one of the two active.
            consignPane = Place(Body, "ConsignPane", new Vector4(0f, Design.FilterY, Design.Width, Design.Height - Design.FilterY));

            // Left half: the player's own listings.
            RectTransform left = Place(consignPane, "Left", new Vector4(0f, 0f, Design.LeftW, Design.Height - Design.FilterY - 4f));
            Image leftBack = left.gameObject.AddComponent<Image>();
            leftBack.color = PanelBack;
            leftBack.raycastTarget = false;
            RanBagGrid.Outline(left, PanelEdge);
            // Filled with the listed and slot counts by RedrawConsign.
            consignHeader = Line(left, "Header", 12f, 4f, Design.LeftW - 24f, 26f, string.Empty, TextAnchor.MiddleLeft, TextOn);

            // ctop = 76 - 42 = 34, so consignment row i sits at 34 + 40i.
            float ctop = Design.ConsignRowY - Design.FilterY;
            for (int i = 0; i < consignRows.Length; i++) {
                ConsignRowUi r = new ConsignRowUi();
                r.Root = Place(left, "CRow" + i, new Vector4(8f, ctop + i * Design.ConsignRowH, Design.LeftW - 16f, Design.ConsignRowH - 4f));
                Image rowBack = r.Root.gameObject.AddComponent<Image>();
                rowBack.color = RowBack;
                rowBack.raycastTarget = false;
                RanBagGrid.Outline(r.Root, SlotEdge);
                RectTransform icon = Place(r.Root, "Icon", new Vector4(4f, 2f, 32f, 32f));
                r.Icon = icon.gameObject.AddComponent<Image>();
                r.Icon.preserveAspect = true;
                r.Icon.raycastTarget = false;
                r.Icon.enabled = false;
                // The text runs from 44 to 406 (width 520 - 158 = 362), just left of the button at
                // 520 - 16 - 4 - 90 = 410.
                r.Text = Line(r.Root, "Text", 44f, 0f, Design.LeftW - 158f, Design.ConsignRowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOn, 11);
                WrapInside(r.Text, 1);
                int captured = i;
                // RedrawConsign changes only this button's label; its action is OnSendBackPressed
                // in every case.
                r.Button = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), r.Root, "Back",
                    new Vector4(Design.LeftW - 16f - 4f - Design.ButtonW, 3f, Design.ButtonW, Design.ConsignRowH - 10f), Tr.T("รับคืน"), ButtonTint,
                    () => OnSendBackPressed(captured));
                r.ButtonLabel = r.Button.GetComponentInChildren<Text>();
                consignRows[i] = r;
            }

            // Right half: the bag, tap a cell to list that item.
            RectTransform right = Place(consignPane, "Right", new Vector4(Design.RightX, 0f, Design.RightW, Design.Height - Design.FilterY - 4f));
            Image rightBack = right.gameObject.AddComponent<Image>();
            rightBack.color = PanelBack;
            rightBack.raycastTarget = false;
            RanBagGrid.Outline(right, PanelEdge);
            Line(right, "BagTitle", 8f, 4f, Design.RightW - 16f, 22f, RanGameWord.Get("INVENTORY_NAME_STATIC") + Tr.T(" - แตะเพื่อฝากขาย (ราคาขั้นต่ำ 10)"), TextAnchor.MiddleLeft, TextOn);

            // TapHold input raises CellTapped for a tap and CellHeld for a hold, and both are
            // wired below.
            RanBagGrid.Style grid = new RanBagGrid.Style {
                CellSize = Design.BagCell, CellPitch = Design.BagPitch,
                SlotBack = SlotBack, SlotEdge = SlotEdge, CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold, IdPrefix = "consignbag",
            };
            // The grid is centred in the right half by offsetting it by half of (504 - gridWidth).
            float gridWidth = RanBagGrid.Width((int)Design.BagCols, grid);
            bagPanel = RanBagPanel.Create(right, (Design.RightW - gridWidth) * 0.5f, 32f,
                (int)Design.BagCols, 7, grid,
                new Vector2(108f, Design.BagPageY), new Vector2(Design.BagPageW, Design.BagPageH), Design.BagPagePitch, Scale, Font, "consignbag");
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;
        }

        // -------------------------------------------------------------------------------- lifecycle

        private void OnEnable() {
            // Handlers are attached only while the component is enabled and are removed in
            // OnDisable. RedrawConsign follows both consignment and inventory changes, so the
            // listings and the bag stay current.
            RanMarketClient.SearchResult += OnSearchResult;
            RanMarketClient.ConsignChanged += RedrawConsign;
            GameSession.ItemsChanged += RedrawConsign;
        }

        private void OnDisable() {
            RanMarketClient.SearchResult -= OnSearchResult;
            RanMarketClient.ConsignChanged -= RedrawConsign;
            GameSession.ItemsChanged -= RedrawConsign;
        }

        /// <summary>
        /// Entry point for opening the market: shows the window, switches to the search tab and
        /// asks for page 0, subject to the search throttle.
        /// </summary>
        public void ShowOpened() {
            Show();
            SelectTab(false);
            DoSearch(0);
        }

        /// <summary>
        /// Shows the chosen pane, swaps the tab and label colours and, for the consignment tab,
        /// asks the server for the listing.
        /// </summary>
        private void SelectTab(bool consign) {
            consignTab = consign;
            if (searchPane != null) searchPane.gameObject.SetActive(!consign);
            if (consignPane != null) consignPane.gameObject.SetActive(consign);
            if (searchTabBack != null) searchTabBack.color = consign ? TabOff : TabOn;
            if (consignTabBack != null) consignTabBack.color = consign ? TabOn : TabOff;
            if (searchTabLabel != null) searchTabLabel.color = consign ? TextOff : TextOn;
            if (consignTabLabel != null) consignTabLabel.color = consign ? TextOn : TextOff;
            if (consign) {
                // consignTab is already set here, so RedrawConsign passes its guard and draws
                // cached data at once; the server's answer arrives later through ConsignChanged.
                RanMarketClient.SendConsignList();
                RedrawConsign();
            }
        }

        /// <summary>
        /// Cycles 0, 1, 2, 3 and back to 0. Only the label changes here; the new filter is applied
        /// on the next search.
        /// </summary>
        private void OnTypePressed() {
            typeIndex = (typeIndex + 1) % TypeFilters.Length;
            if (typeLabel != null) typeLabel.text = Tr.T(TypeFilters[typeIndex].Label);
        }

        /// <summary>
        /// Drops negative pages. Once the page count is known (above 0), it also drops pages at or
        /// past that count, except page 0. With SearchPages 3 on page 2, Next asks for 3 and is
        /// ignored, and Prev on page 0 asks for -1 and is ignored.
        /// </summary>
        private void DoSearch(int page) {
            if (page < 0) return;
            if (RanMarketClient.SearchPages > 0 && page >= RanMarketClient.SearchPages && page != 0) return;
            // A call before the throttle time only shows the code text in the notice, and no
            // request is sent.
            if (Time.realtimeSinceStartup < nextSearchAt) {
                if (noticeText != null) noticeText.text = RanMarketClient.CodeText(319);   // MARKET_SEARCH_BUYSELL_REMAIN_TIME_NOTICE
                return;
            }
            // The delay is converted from milliseconds to seconds (for example 1500 becomes 1.5
            // s). It is stamped before sending, so presses during a slow reply are still blocked.
            nextSearchAt = Time.realtimeSinceStartup + RanMarketClient.SearchDelayMs / 1000f;

            (string _, int mType, int sType) = TypeFilters[typeIndex];
            // The typed name is trimmed; it is an empty string when there is no field.
            string name = nameField != null ? nameField.text.Trim() : string.Empty;
            RanMarketClient.SendSearch(mType, -1, sType, -1, -1, 0, 0, page, name);
            // The notice is cleared after sending; an error reply fills it again through
            // OnSearchResult.
            if (noticeText != null) noticeText.text = string.Empty;
        }

        /// <summary>
        /// Only code 300 redraws the rows. Any other code puts its text in the notice and leaves
        /// the previous rows in place.
        /// </summary>
        private void OnSearchResult(int code) {
            // Ignore results that arrive while the window is closed.
            if (!IsOpen) return;
            if (code == 300) {   // MARKET_SEARCH_BUY_OK
                RedrawSearch();
                return;
            }
            if (noticeText != null) noticeText.text = RanMarketClient.CodeText(code);
        }

        /// <summary>
        /// Fills a row for each result up to 8 and hides the rest. When the item table entry is
        /// missing, the icon is hidden and the name falls back to "MainId/SubId xN".
        /// </summary>
        private void RedrawSearch() {
            IReadOnlyList<RanMarketClient.SearchRow> results = RanMarketClient.SearchResults;
            for (int i = 0; i < rows.Length; i++) {
                ResultRow row = rows[i];
                bool used = i < results.Count;
                row.Root.gameObject.SetActive(used);
                if (!used) continue;

                RanMarketClient.SearchRow result = results[i];
                RanItemTable.Item table = RanItemTable.Get(result.Item.MainId, result.Item.SubId);
                row.Icon.sprite = table?.Icon;
                row.Icon.enabled = table?.Icon != null;
                RanItemPeek.Set(row.Icon, result.Item);
                string sellType = result.SellType == 1
                    ? RanGameWord.Get("MARKET_NAME_STATIC")
                    : RanGameWord.Get("MARKET_SEARCH_BUY_SELL");
                row.Name.text = table != null
                    ? RanItemCustom.GradedName(table, result.Item) + " x" + result.Number
                    : result.Item.MainId + "/" + result.Item.SubId + " x" + result.Number;
                row.Seller.text = result.SellerName + " [" + sellType + "]";
                // N0 groups thousands with no decimals, so 1234567 becomes "1,234,567" with the
                // current culture's separator.
                row.Price.text = string.Format("{0:N0}", result.Price);
            }

            // Shows a one-based page; with SearchPage 0 and no page count known it reads "1 / 1".
            if (pageText != null) pageText.text = (RanMarketClient.SearchPage + 1) + " / " + Mathf.Max(1, RanMarketClient.SearchPages);
            // The no-result message appears only when the total is 0; otherwise the notice is left
            // unchanged.
            if (noticeText != null && RanMarketClient.SearchTotal == 0) noticeText.text = RanGameWord.Get("MARKET_SEARCH_BUY_NO_EXIST_RESULT");
        }

        /// <summary>
        /// Checks the index again against the current results, since the list may have changed
        /// since it was drawn. The player's own listing is refused by comparing ChaNum. A stackable
        /// item (PileMax above 1) with more than one unit opens the numpad with the listed number
        /// as the second and third arguments; anything else, including an item missing from the
        /// table, buys 1.
        /// </summary>
        private void OnBuyPressed(int index) {
            if (index < 0 || index >= RanMarketClient.SearchResults.Count) return;
            RanMarketClient.SearchRow result = RanMarketClient.SearchResults[index];
            if (result.SellerChaNum == GameSession.ChaNum) {
                RanHudMobile.Instance?.ShowNotice(RanMarketClient.CodeText(327));   // MARKET_SEARCH_BUY_MY_SELL
                return;
            }
            RanItemTable.Item table = RanItemTable.Get(result.Item.MainId, result.Item.SubId);
            if (table != null && table.PileMax > 1 && result.Number > 1) {
                numpad.Open(RanGameWord.Get("MARKET_SEARCH_BUY_ITEM_COUNT"), result.Number, result.Number,
                    n => SendSearchBuy(result, (int)n));
                return;
            }
            SendSearchBuy(result, 1);
        }

        // Sell type 1 goes through the remote-buy request; other listings are bought
        // by their row id with the total price.
        private static void SendSearchBuy(RanMarketClient.SearchRow result, int count) {
            // The remote-buy request receives the unit price, while the consign buy receives price
            // times count, for example 500 x 3 = 1500.
            if (result.SellType == 1) {
                RanMarketClient.SendRemoteBuy(result.Guid, count, result.Price, result.SellType);
                return;
            }
            RanMarketClient.SendConsignBuy(result.RowGuid, count, result.Price * count, result.SellType);
        }

        // ---------------------------------------------------------------------------- selling

        private void RedrawConsign() {
            // Does nothing while closed or on the search tab; SelectTab redraws when the
            // consignment tab is entered.
            if (!IsOpen || !consignTab) return;
            // Max(1) keeps the slot count at least 1 in the header, so zero slots reads "/1".
            consignHeader.text = Tr.F("รายการฝากขายของฉัน {0}/{1}", RanMarketClient.ConsignRows.Count, Mathf.Max(1, RanMarketClient.ConsignSlots));   // listed / listing limit

            IReadOnlyList<RanMarketClient.ConsignRow> rowsData = RanMarketClient.ConsignRows;
            for (int i = 0; i < consignRows.Length; i++) {
                ConsignRowUi row = consignRows[i];
                bool used = i < rowsData.Count;
                row.Root.gameObject.SetActive(used);
                if (!used) continue;

                RanMarketClient.ConsignRow record = rowsData[i];
                RanItemTable.Item table = RanItemTable.Get(record.Item.MainId, record.Item.SubId);
                row.Icon.sprite = table?.Icon;
                row.Icon.enabled = table?.Icon != null;
                RanItemPeek.Set(row.Icon, record.Item);
                // Expired listings show the expiry text; the rest show TimeLeft from their Unix
                // expiry.
                string status = record.Expired ? Tr.T("หมดเวลา") : TimeLeft(record.ExpireUnix);
                row.Text.text = table != null
                    ? RanItemCustom.GradedName(table, record.Item) + "  " + record.Left + "/" + record.Total + "  " + record.Price.ToString("N0") + "  " + status
                    : record.Item.MainId + "/" + record.Item.SubId + "  " + record.Left + "/" + record.Total + "  " + record.Price.ToString("N0") + "  " + status;
                // Left below Total means some units have sold, for example 2 of 5 left; the label
                // changes, but the press still calls OnSendBackPressed.
                row.ButtonLabel.text = record.Left < record.Total
                    ? Tr.T("เก็บเงิน")   // some sold: collect the money
                    : Tr.T("รับคืน");    // nothing sold: take the item back
            }

            // Draws the bag first and then copies its cells, so bagCells matches what is on screen
            // when a cell is tapped.
            bagPanel.Draw();
            bagPanel.CopyRows(bagCells);
        }

        /// <summary>
        /// Uses integer division: 7300 s shows 2 hours, 3599 s shows 59 minutes and 59 s shows 0
        /// minutes; 0 or less shows the expiry text.
        /// </summary>
        private static string TimeLeft(long expireUnix) {
            long seconds = expireUnix - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (seconds <= 0) return Tr.T("หมดเวลา");
            if (seconds >= 3600) return Tr.F("{0} ชม.", seconds / 3600);   // hours left
            return Tr.F("{0} นาที", seconds / 60);   // minutes left
        }

        /// <summary>
        /// Checks the index again and sends the listing's Guid back to the server.
        /// </summary>
        private void OnSendBackPressed(int index) {
            if (index < 0 || index >= RanMarketClient.ConsignRows.Count) return;
            RanMarketClient.SendConsignSendBack(RanMarketClient.ConsignRows[index].Guid);
        }

        // Tapping a bag item asks for a price (at least 10), then for a quantity when
        // the stack holds more than one.
        private void OnBagCellTapped(int cell) {
            // Refuses an empty or out-of-range cell, an item the exchange rules reject (checked
            // only when the table entry exists), and a bound item, in that order.
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            RanItemTable.Item table = RanItemTable.Get(owned.MainId, owned.SubId);
            if (table != null && !RanTradeRules.CanExchange(table, owned)) {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            if (owned.IsBound) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ"));
                return;
            }

            // The starting price is the larger of 10 and the table sell price, for example 250 for
            // a sell price of 250, and 10 when the table entry is missing (Max(10, 1)).
            long minimum = Math.Max(10, table != null ? table.SellPrice : 1);
            numpad.Open(RanGameText.Get("PRIVATE_MARKET_SELL_ITEMCOST"), minimum, 99999999999L, price => {
                // The callback rejects prices under 10 by itself, whatever limits the prompt
                // applies.
                if (price < 10) return;
                if (owned.Count > 1) {
                    // The quantity is capped at 9999 and is used as both the second and third
                    // arguments; a 12-unit stack gives 12.
                    int max = Math.Min(owned.Count, 9999);
                    numpad.Open(RanGameText.Get("SPLIT_ITEM"), max, max,
                        n => RanMarketClient.SendConsignAdd(owned.Guid, (int)n, 0, price, 3));
                    return;
                }
                RanMarketClient.SendConsignAdd(owned.Guid, 1, 0, price, 3);
            }, 10L);
        }

        /// <summary>
        /// Checks the index again and shows the row's item details. It looks for RanHudWindows
        /// among the parents first and then in the scene, and does nothing if none is found.
        /// </summary>
        private void OnRowPressed(int index) {
            if (index < 0 || index >= RanMarketClient.SearchResults.Count) return;
            RanMarketClient.SearchRow result = RanMarketClient.SearchResults[index];
            RanHudWindows windows = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            windows?.ItemInfo.Display(result.Item, false);
        }

        /// <summary>
        /// A hold shows the details of the bag item in that cell; empty or out-of-range cells are
        /// ignored.
        /// </summary>
        private void OnBagCellHeld(int cell) {
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            RanHudWindows windows = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            windows?.ItemInfo.Display(bagCells[cell].Value, false);
        }

        // Plain panel text: overflow in both directions, no raycast, font size scaled.
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size = 12) {
            RectTransform r = Place(parent, name, new Vector4(x, y, w, h));
            Text t = r.gameObject.AddComponent<Text>();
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
