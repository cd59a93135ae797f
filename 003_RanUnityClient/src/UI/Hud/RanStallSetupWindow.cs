/*
 * Builds and runs the stall setup window. The left panel holds a title field, a 24-slot sale grid,
 * open/close, offline-vend and sale-log buttons, and recent sale lines. The right panel shows the
 * paged bag. BuildContent creates the widgets once. OnEnable hooks Redraw to market and session
 * events, so every visible value is rebuilt from RanMarketClient and GameSession state whenever
 * the server reports a change. Bag taps list items through price and count numpad prompts, and
 * sale taps remove them. Each change is only sent to the server; the window updates when the
 * matching event comes back.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanStallSetupWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout constants in unscaled client units. The left panel (0 to 520) and right panel
        /// (526 to 1030) sit side by side with a 6-unit gap, and together fill Width exactly.
        /// </summary>
        private static class Design
        {
            public const float Width = 1030f, Height = 486f;
            public const float LeftX = 0f, LeftW = 520f;
            public const float RightX = 526f, RightW = 504f;
            public const float TitleY = 6f, TitleH = 34f, TitleBtnW = 130f;
            /// <summary>
            /// A 56-unit cell on a 64-unit pitch leaves an 8-unit gap between sale slots.
            /// </summary>
            public const float SaleCell = 56f, SalePitch = 64f;          // v113 GLogicEx::dwSALEINVENSIZE_X/Y
            public const float SaleGridY = 52f;                          // v113 dialogUI_m.cpp:430 580-528
            public const float OpenY = 316f;
            public const float ButtonW = 130f, ButtonH = 40f, ButtonY = 342f;
            public const float LogY = 390f, LogH = 30f;
            public const float BagTitleY = 6f, BagTitleH = 22f;
            public const float BagCell = 50f, BagPitch = 54f;
            public const float BagGridY = 32f;
            /// <summary>
            /// Kept as a float with the other constants and cast to int wherever a column count is
            /// needed.
            /// </summary>
            public const float BagCols = 9f;
            public const float BagMoneyY = 412f;
            /// <summary>
            /// Page tabs step by the bag cell size, not by the bag pitch.
            /// </summary>
            public const float BagPageW = 46f, BagPageH = 30f, BagPagePitch = BagCell;
        }

        protected override string Title => RanGameWord.Get("MARKET_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.95f;
        protected override float MaxScreenFraction => 0.95f;
        protected override float VerticalLift => 0.05f;

        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        private RectTransform rightPanel;
        private InputField titleField;
        private RanBagGrid saleGrid;
        private RanBagPanel bagPanel;
        private Text openButtonLabel;
        private Text stateText;
        private Text bagMoneyText;
        /// <summary>
        /// The three visible sale lines, filled newest first from log in Redraw.
        /// </summary>
        private readonly Text[] logLines = new Text[3];
        /// <summary>
        /// Sale lines received from the market; OnSoldLine trims this to the last 8.
        /// </summary>
        private readonly List<string> log = new List<string>(8);
        /// <summary>
        /// Snapshot of the drawn bag rows, copied by bagPanel.CopyRows in Redraw. Tap handlers read
        /// the item by cell index from here; a null entry is an empty cell. It is only refreshed
        /// while the stall is closed.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];
        private RanNumpadModal numpad;
        /// <summary>
        /// Guid of the market licence to use; 0 means none. ShowFor sets it, and ResolveLicense
        /// checks it against the bag or replaces it.
        /// </summary>
        private long licenseGuid;
        private GameObject offlineButton;
        /// <summary>
        /// Set when opening had to send the title first. Redraw then opens the stall once MyTitle
        /// comes back non-empty.
        /// </summary>
        private bool openAfterTitle;
        private int bagPage;

        private static readonly Color PageTabActive = new Color(0.36f, 0.28f, 0.08f, 1f);  // the game's highlighted tab
        private static readonly Color PageTabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f), PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f), TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color SlotBack = new Color(0.055f, 0.060f, 0.070f, 1f), SlotEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);

        protected override void BuildContent()
        {
            // The start time is used only for the build-time crumb at the end.
            float t0 = Time.realtimeSinceStartup;
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0f, Design.LeftW, Design.Height);
            rightPanel = Panel(Body, "Right", Design.RightX, 0f, Design.RightW, Design.Height);

            RectTransform titleBox = Place(left, "TitleField", new Vector4(12f, Design.TitleY, 354f, Design.TitleH));
            Image titleBack = titleBox.gameObject.AddComponent<Image>();
            titleBack.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            titleBack.raycastTarget = true;
            RanBagGrid.Outline(titleBox, SlotEdge);
            Text titleText = TextAt(titleBox, "Text", new Vector4(8f, 0f, 338f, Design.TitleH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            // Scales 13 by the window scale but never goes below 9.
            titleText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13 * Scale));
            titleText.supportRichText = false;
            // The InputField is added to the same object as the Image background, so tapping the
            // box focuses the field.
            titleField = titleBox.gameObject.AddComponent<InputField>();
            titleField.textComponent = titleText;
            titleField.characterLimit = 32;
            titleField.lineType = InputField.LineType.SingleLine;

            RanPartyWindowParts.RectButton(Place, Scale, (parent, name, w, c) => TextAt(parent, name, w, c), left, "SetTitle",
                new Vector4(378f, Design.TitleY, Design.TitleBtnW, Design.TitleH), Tr.T("ตั้งชื่อร้าน"), ButtonTint, OnSetTitlePressed);

            RanBagGrid.Style saleStyle = new RanBagGrid.Style {
                CellSize = Design.SaleCell, CellPitch = Design.SalePitch, SlotBack = SlotBack, SlotEdge = SlotEdge,
                CountColor = Gold, Input = RanBagGrid.InputMode.TapHold, IdPrefix = "stallsale" };
            float saleW = RanBagGrid.Width(6, saleStyle);
            // Centres the grid: with saleW the width of 6 columns, x = (520 - saleW) / 2. 24 cells
            // in 6 columns gives 4 rows.
            saleGrid = new RanBagGrid(left, (Design.LeftW - saleW) * 0.5f, Design.SaleGridY, 24, 6, Scale, Font, saleStyle);
            saleGrid.CellPressed += OnSaleCellTapped;
            saleGrid.CellHeld += OnSaleCellHeld;

            RectTransform openBtn = RanPartyWindowParts.RectButton(Place, Scale, (parent, name, w, c) => TextAt(parent, name, w, c), left,
                "Open", new Vector4(378f, Design.ButtonY, Design.ButtonW, Design.ButtonH), Tr.T("เปิดร้าน"), ButtonTint, OnOpenPressed);
            // Kept so Redraw can switch the button text between open and close.
            openButtonLabel = openBtn.GetComponentInChildren<Text>();

            stateText = Line(left, "State", 16f, Design.OpenY, Design.LeftW - 32f, 40f,
                string.Empty, TextAnchor.MiddleLeft, TextOff, 12);

            RectTransform offlineBtn = RanPartyWindowParts.RectButton(Place, Scale, (parent, name, w, c) => TextAt(parent, name, w, c), left,
                "OfflineVend", new Vector4(236f, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                Tr.T("ออกเกม ร้านขายต่อ"), new Color(0.55f, 0.38f, 0.15f, 1f), OnOfflinePressed);
            offlineButton = offlineBtn.gameObject;
            // Hidden here; Redraw shows it only while the stall is open and confirmed by the
            // server.
            offlineButton.SetActive(false);

            RanPartyWindowParts.RectButton(Place, Scale, (parent, name, w, c) => TextAt(parent, name, w, c), left,
                "SaleLog", new Vector4(16f, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                Tr.T("ประวัติการขาย"), new Color(0.20f, 0.34f, 0.28f, 1f),
                () => RanHudWindows.Instance?.StallSaleLog.Show());

            for (int i = 0; i < logLines.Length; i++)
            {
                logLines[i] = Line(left, "Log" + i, 16f, Design.LogY + i * Design.LogH, Design.LeftW - 32f, Design.LogH,
                    string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
            }

            // Right side: wrapped inventory.
            Line(rightPanel, "BagTitle", 8f, Design.BagTitleY, Design.RightW - 16f, Design.BagTitleH,
                RanGameWord.Get("INVENTORY_NAME_STATIC"), TextAnchor.MiddleLeft, TextOn, 13);
            RanBagGrid.Style bagStyle = new RanBagGrid.Style {
                CellSize = Design.BagCell, CellPitch = Design.BagPitch, SlotBack = SlotBack, SlotEdge = SlotEdge,
                CountColor = Gold, Input = RanBagGrid.InputMode.TapHold, IdPrefix = "stallbag" };
            float bagW = RanBagGrid.Width((int)Design.BagCols, bagStyle);
            // Centred on the right panel the same way as the sale grid. The last argument matches
            // the bag grid's IdPrefix.
            bagPanel = RanBagPanel.Create(rightPanel, (Design.RightW - bagW) * 0.5f, Design.BagGridY, (int)Design.BagCols,
                7, bagStyle, new Vector2(192f, 2f), new Vector2(Design.BagPageW, Design.BagPageH),
                Design.BagPagePitch, Scale, Font, "stallbag");
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;
            bagMoneyText = Line(rightPanel, "BagMoney", 16f, Design.BagMoneyY, Design.RightW - 32f, 40f, string.Empty, TextAnchor.MiddleLeft, Gold, 15);

            // One numpad modal serves both the price prompt and the count prompt, so a second Open
            // reuses it.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            RanMarketClient.Crumb($"setup built {(int)((Time.realtimeSinceStartup - t0) * 1000f)}ms");
        }

        private void OnEnable()
        {
            // The events are static, so each one is removed again in OnDisable. Otherwise a
            // disabled window would stay subscribed and keep redrawing.
            RanMarketClient.StallSetupChanged += Redraw;
            RanMarketClient.StallOpened += Redraw;
            RanMarketClient.StallClosed += Redraw;
            RanMarketClient.MySoldLine += OnSoldLine;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanMarketClient.StallSetupChanged -= Redraw;
            RanMarketClient.StallOpened -= Redraw;
            RanMarketClient.StallClosed -= Redraw;
            RanMarketClient.MySoldLine -= OnSoldLine;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }

        public void ShowFor(GameSession.OwnedItem license)
        {
            // The licence can go stale, so Show re-checks it through ResolveLicense right after.
            licenseGuid = license.Guid;
            // Prefills the field with the current title only if it is empty, so text the user
            // typed is never overwritten.
            if (titleField != null && string.IsNullOrEmpty(titleField.text))
                titleField.text = RanMarketClient.MyTitle;
            Show();
        }

        public override void Show()
        {
            // Redraw does nothing unless IsOpen is true, so it runs after base.Show.
            base.Show();
            ResolveLicense();
            Redraw();
            RanMarketClient.Crumb($"setup opened open={(RanMarketClient.MyStallOpen ? 1 : 0)} "
                + $"srv={(RanMarketClient.MyStallServerConfirmed ? 1 : 0)} lic={(licenseGuid != 0 ? 1 : 0)}");
        }

        /// <summary>
        /// Keeps the current licence if its guid is still in the bag. Otherwise it searches in two
        /// passes: pass 0 takes only time-limited licences, and pass 1 takes any licence. Example:
        /// a permanent licence at index 2 and a timed one at index 5 gives index 5. If no licence
        /// is found, licenseGuid stays 0.
        /// </summary>
        private void ResolveLicense()
        {
            IReadOnlyList<GameSession.OwnedItem> bag = GameSession.Bag;
            if (licenseGuid != 0)
            {
                for (int i = 0; i < bag.Count; i++)
                    if (bag[i].Guid == licenseGuid) return;   // still held
            }
            licenseGuid = 0;

            // v113: CPrivateMarketDataDefine::IsPrivateMarketItem. Prefer a timed permit,
            // fall back to any other permit.
            for (int pass = 0; pass < 2 && licenseGuid == 0; pass++)
            {
                for (int i = 0; i < bag.Count; i++)
                {
                    RanItemTable.Item def = RanItemTable.Get(bag[i].MainId, bag[i].SubId);
                    if (def == null || !def.IsPrivateMarketLicense) continue;
                    if (pass == 0 && !def.IsTimeLimit) continue;
                    licenseGuid = bag[i].Guid;
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole window from market and session state. Every subscribed event calls
        /// this, so it must stay idempotent.
        /// </summary>
        private void Redraw()
        {
            if (!IsOpen) return;
            bool open = RanMarketClient.MyStallOpen;
            // The bag side is hidden while the stall is open, because nothing can be listed then.
            rightPanel.gameObject.SetActive(!open);
            if (openButtonLabel != null) openButtonLabel.text = open ? Tr.T("ปิดร้าน") : Tr.T("เปิดร้าน");
            if (offlineButton != null) offlineButton.SetActive(open && RanMarketClient.MyStallServerConfirmed);

            // Clears the flag before calling OpenStallNow, so the open request is sent only once
            // even if more events arrive.
            if (openAfterTitle && !open && !string.IsNullOrWhiteSpace(RanMarketClient.MyTitle))
            {
                openAfterTitle = false;
                OpenStallNow();
            }

            stateText.text = open
                ? (RanMarketClient.MyStallOffline
                    ? Tr.T("กำลังขาย - เดินไม่ได้ · ออกเกมแล้วร้านยังขายต่อ")
                    : Tr.T("กำลังขาย - เดินไม่ได้จนกว่าจะปิดร้าน"))
                : Tr.T("แตะช่องกระเป๋า = วางขาย · แตะช่องขาย = เอาออก");

            // Clears all cells, then refills the 24 sale slots from MySlots.
            saleGrid.Clear(int.MaxValue);
            for (int i = 0; i < 24; i++)
            {
                RanMarketClient.SaleSlot slot = RanMarketClient.MySlots[i];
                if (slot == null)
                {
                    // v113 RegCancelBack: an emptied sold slot swaps the paper back to the plain slot.
                    RanStallWindow.SetSoldBadge(saleGrid, i, false, Scale, Font);
                    continue;
                }
                RanItemTable.Item def = RanItemTable.Get(slot.Item.MainId, slot.Item.SubId);
                saleGrid.SetItem(i, def?.Icon ?? RanItemTable.UnknownIcon, slot.Number, RanItemCustom.DisplayGrade(slot.Item));
                // Sold slots are dimmed and badged but stay in the grid.
                if (slot.Sold) saleGrid.SetDim(i, true);
                RanStallWindow.SetSoldBadge(saleGrid, i, slot.Sold, Scale, Font);
            }

            // The bag side is hidden and left undrawn while the shop is open.
            if (!open)
            {
                // The callback's first tuple value marks bag rows whose guid already sits in a
                // sale slot.
                bagPanel.Draw(row => (IsRegistered(row.Guid), null, null));
                // Copied right after drawing, so cell indices in bagCells match what the user
                // sees.
                bagPanel.CopyRows(bagCells);
                bagMoneyText.text = $"{RanGameWord.Get("INVENTORY_NAME_STATIC")}: {GameSession.Money:N0}";
            }

            for (int i = 0; i < logLines.Length; i++)
                logLines[i].text = i < log.Count ? log[log.Count - 1 - i] : string.Empty;   // newest first
        }

        /// <summary>
        /// Linear scan of every sale slot for an item with this guid.
        /// </summary>
        private static bool IsRegistered(long guid)
        {
            for (int i = 0; i < RanMarketClient.MySlots.Length; i++)
            {
                RanMarketClient.SaleSlot slot = RanMarketClient.MySlots[i];
                if (slot != null && slot.Item.Guid == guid) return true;
            }
            return false;
        }

        private void OnSoldLine(string line)
        {
            log.Add(line);
            while (log.Count > 8) log.RemoveAt(0);
            Redraw();
        }

        /// <summary>
        /// A blank or whitespace-only title shows a notice and sends nothing.
        /// </summary>
        private void OnSetTitlePressed()
        {
            string title = titleField != null ? titleField.text.Trim() : string.Empty;
            if (title.Length == 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("PRIVATE_MARKET_SELL_WINDOW_TEXTBOX"));
                return;
            }
            RanMarketClient.SendTitle(licenseGuid, title);
        }

        /// <summary>
        /// Offline vending needs a server-confirmed stall whose licence allows offline sales
        /// (MyStallOffline). Only then does it ask for confirmation, which leads to
        /// LeaveForOfflineVend.
        /// </summary>
        private void OnOfflinePressed()
        {
            // v113 CInnerInterface::MarketOfflineButton: Offline() instantly tears the world down
            // for stalls (CGameState::MoveOffline drops the session) and the character keeps
            // vending. We reach that exact teardown through EscMenu.LeaveWorldKeepingSession.
            if (!RanMarketClient.MyStallServerConfirmed) { Redraw(); return; }   // offline pill was shown for a stale stall
            if (!RanMarketClient.MyStallOffline)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ใบอนุญาตนี้ขายต่อตอนออฟไลน์ไม่ได้ ต้องใช้ใบอนุญาตแบบมีอายุ (7/15/30 วัน)"));
                return;
            }
            RanConfirmDialog.Ask(Tr.T("ออกเกม ร้านขายต่อ"),
                Tr.T("ตัวละครจะออกจากเกมทันที และกลับไปหน้าเลือกเซิร์ฟเวอร์\n" +
                     "ร้านของคุณจะยังเปิดขายต่อแม้คุณออฟไลน์\n" +
                     "กด ยืนยัน เพื่อออกเกม หรือ ยกเลิก เพื่ออยู่ในเกมต่อ"),
                LeaveForOfflineVend, true);
        }

        private void LeaveForOfflineVend()
        {
            bool connected = NetworkManager.Instance != null && NetworkManager.Instance.IsConnected;
            // Checks all conditions again at confirm time, because the stall or the connection may
            // have changed while the dialog was open.
            if (!RanMarketClient.MyStallServerConfirmed || !RanMarketClient.MyStallOffline || !connected)
            {
                RanMarketClient.Crumb($"leave-world refused srv={(RanMarketClient.MyStallServerConfirmed ? 1 : 0)} " +
                    $"off={(RanMarketClient.MyStallOffline ? 1 : 0)} net={(connected ? 1 : 0)}");
                RanHudMobile.Instance?.ShowNotice(Tr.T("ร้านไม่ได้เปิดอยู่แล้ว - ยังไม่ออกจากเกม"));
                Redraw();   // hide the stale pill so the next press cannot repeat this
                return;
            }
            RanEscMenu menu = RanEscMenu.Instance;
            if (menu == null)
            {
                RanMarketClient.Crumb("leave-world refused nomenu");
                RanHudMobile.Instance?.ShowNotice(Tr.T("ออกเกมไม่สำเร็จ ลองใหม่อีกครั้ง"));
                return;
            }
            RanMarketClient.Crumb("leave-world offline-vend");
            // The window is hidden before the world is torn down.
            Hide();
            menu.LeaveWorldKeepingSession();
        }

        /// <summary>
        /// Works as a toggle: an open stall is closed. Otherwise, if RanStallConfirmWindow has
        /// items and its Open returns true, opening waits for its callback, which re-checks IsOpen
        /// in case this window was closed meanwhile. In every other case the stall opens at once.
        /// </summary>
        private void OnOpenPressed()
        {
            if (RanMarketClient.MyStallOpen)
            {
                RanMarketClient.SendClose();
                return;
            }
            if (RanStallConfirmWindow.HasItems() && RanStallConfirmWindow.Open(transform.parent, () =>
            {
                if (IsOpen) OpenStallNow();
            }))
            {
                return;
            }
            OpenStallNow();
        }

        /// <summary>
        /// A stall cannot open without a title. If no title has been confirmed yet, it sends the
        /// typed title and sets openAfterTitle; Redraw then finishes the open when MyTitle arrives.
        /// With a title set, it needs a licence guid before calling SendOpen.
        /// </summary>
        private void OpenStallNow()
        {
            if (RanMarketClient.MyStallOpen) return;
            if (string.IsNullOrWhiteSpace(RanMarketClient.MyTitle))
            {
                string title = titleField != null ? titleField.text.Trim() : string.Empty;
                if (title.Length == 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องตั้งชื่อร้านก่อนถึงจะเปิดร้านได้"));
                    return;
                }
                // Resolves the licence first so the title goes out with the current licence guid,
                // which may still be 0.
                ResolveLicense();
                RanMarketClient.SendTitle(licenseGuid, title);
                openAfterTitle = true;
                return;
            }
            ResolveLicense();
            if (licenseGuid == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องมีใบอนุญาตตั้งร้านในกระเป๋าก่อน"));
                return;
            }
            RanMarketClient.SendOpen(licenseGuid);
        }

        private void OnBagCellTapped(int cell)
        {
            // Ignores indices outside bagCells and empty cells.
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            // While the stall is open the info panel shows without a list action.
            Action primary = RanMarketClient.MyStallOpen ? (Action)null : () => ListForSale(owned);
            ShowInfo(owned, Tr.T("วางขาย"), primary);
        }

        /// <summary>
        /// Checks run in order: stall closed, not the licence itself, exchangeable by
        /// RanTradeRules, not bound. Then the numpad asks for a price from 1 up to 99999999999,
        /// starting at max(1, SellPrice).
        /// </summary>
        private void ListForSale(GameSession.OwnedItem owned)
        {
            if (RanMarketClient.MyStallOpen) return;
            if (owned.Guid == licenseGuid)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def != null && !RanTradeRules.CanExchange(def, owned))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            if (owned.IsBound)   // v113 ITEM_EX_TYPE_PERMANENT_BOUND (390)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ"));
                return;
            }
            long defaultPrice = Math.Max(1, def != null ? def.SellPrice : 1);
            numpad.Open(RanGameText.Get("PRIVATE_MARKET_SELL_ITEMCOST"), defaultPrice, 99999999999L, price =>
            {
                // A zero or negative price does nothing.
                if (price <= 0) return;   // v113 UINT64Control::MOUSEIN_LBDNUP - no callback at zero
                // OreSlotMax picks the case. 0 means nothing is left to list. Above 1 asks for a
                // count up to that cap. -1 with a stack asks for a count up to the stack size.
                // Everything else lists one item.
                int slotMax = OreSlotMax(owned, def);
                if (slotMax == 0)
                {
                    // v113 EMPMARKET_REGITEM_FB_REGITEM when an exhaustible stack is already listed.
                    RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_REGITEM_FB_REGITEM"));
                    return;
                }
                if (slotMax > 1)
                {
                    numpad.Open(RanGameText.Get("SPLIT_ITEM"), slotMax, slotMax, n => RanMarketClient.SendRegItem(owned.Guid, price, (int)n), 1L);
                    return;
                }
                // A stack asks how many of it to list.
                if (owned.Count > 1 && slotMax < 0)
                {
                    numpad.Open(RanGameText.Get("SPLIT_ITEM"), owned.Count, owned.Count, n => RanMarketClient.SendRegItem(owned.Guid, price, (int)n), 1L);
                    return;
                }
                RanMarketClient.SendRegItem(owned.Guid, price, 1);
            }, 1L);
        }

        // v113 CMarketWindow::RegItem + CMarketWindow::GetItemCountFromSlot. The cap is the
        // remaining inventory total minus what the shop already sells: SALE's slots stay in the
        // bag so the subtraction is what keeps the count honest.
        private static int OreSlotMax(GameSession.OwnedItem owned, RanItemTable.Item def)
        {
            if (def == null || def.TypeId != 6 || def.PileMax <= 1) return -1;
            if (owned.IsWrapped) return -1;   // v113 REGITEM_HELP_INVALIDITEM
            int total = 0;
            IReadOnlyList<GameSession.OwnedItem> bag = GameSession.Bag;
            for (int i = 0; i < bag.Count; i++)
                if (bag[i].MainId == owned.MainId && bag[i].SubId == owned.SubId
                    && !bag[i].IsBound && !bag[i].IsWrapped) total += bag[i].Count;
            int already = 0;
            for (int i = 0; i < 24; i++)
            {
                RanMarketClient.SaleSlot slot = RanMarketClient.MySlots[i];
                if (slot != null && slot.Item.MainId == owned.MainId && slot.Item.SubId == owned.SubId) already += Math.Max(0, slot.Number);
            }
            return Math.Max(0, Math.Min(def.PileMax, total - already));
        }

        private void OnSaleCellTapped(int cell)
        {
            // Ignores indices outside the 24 slots and empty slots.
            if (cell < 0 || cell >= 24 || RanMarketClient.MySlots[cell] == null) return;
            ShowInfo(RanMarketClient.MySlots[cell].Item, Tr.T("เอาออก"),
                () => RemoveFromSale(cell));
        }

        /// <summary>
        /// Items cannot be removed while the stall is open. The cell index, 0 to 23, fits in a
        /// byte.
        /// </summary>
        private void RemoveFromSale(int cell)
        {
            if (RanMarketClient.MyStallOpen)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_OPEN_FB_ALREADY"));
                return;
            }
            RanMarketClient.SendDisItem((byte)cell);
        }

        /// <summary>
        /// A held cell acts the same as a tapped one on both grids.
        /// </summary>
        private void OnBagCellHeld(int cell) => OnBagCellTapped(cell);
        private void OnSaleCellHeld(int cell) => OnSaleCellTapped(cell);

        /// <summary>
        /// Looks for RanHudWindows among the parents first, then anywhere in the scene. If none is
        /// found, nothing is shown.
        /// </summary>
        private void ShowInfo(GameSession.OwnedItem owned, string actionLabel = null, Action action = null)
        {
            RanHudWindows hudWindows = GetComponentInParent<RanHudWindows>() ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (hudWindows is null) return;
            hudWindows.ItemInfo.Display(owned, actionLabel: actionLabel, action: action);
        }

        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            // The background ignores raycasts, so it never takes input from the widgets inside it.
            back.raycastTarget = false;
            RanBagGrid.Outline(rt, PanelEdge);
            return rt;
        }

        /// <summary>
        /// Builds a scaled, non-interactive label. Overflow in both directions means long text
        /// spills past its rect instead of wrapping or being cut off. Unlike the title text, the
        /// font size has no lower limit.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            Text label = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            label.font = Font;
            label.fontSize = Mathf.RoundToInt(size * Scale);
            label.alignment = anchor;
            label.color = colour;
            label.text = text;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }
    }
}
