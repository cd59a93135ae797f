/*
 * Builds the storage window: five channel tabs and a 24-slot grid on the left, the player's paged
 * bag on the right, and money buttons for each side. Redraw is the single repaint path. It reads
 * RanStorageClient's per-channel Usable flags, Items lists and Money, plus GameSession's Bag and
 * Money. It runs when the window is shown, after each user action, and when those sources raise
 * change events while the component is enabled. Selections are held as item Guid sets, not cell
 * indices, and Redraw prunes Guids that no longer exist. Deposit and withdraw send one request per
 * selected Guid for the shown channel, and money transfers go through a numpad bounded by the
 * available amount.
 */
namespace RanUnityClient.UI.Hud
{
    using System.Collections.Generic;
    using RanUnityClient.Network;
    using RanUnityClient.World;
    using UnityEngine;
    using UnityEngine.UI;
    using Text = UnityEngine.UI.Text;
    using OwnedItem = RanUnityClient.Network.GameSession.OwnedItem;

    /// <summary>보관함 창 — 채널 5개 탭, 채널당 4행×6열.</summary>
    public sealed class RanStorageWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in unscaled client units. The left panel spans 0 to 520 and the right panel 526
        /// to 1030, leaving a 6-unit gap.
        /// </summary>
        private static class Design
        {
            public const float Width = 1030f;
            public const float Height = 460f;

            public const float LeftX = 0f;
            public const float LeftW = 520f;
            public const float RightX = 526f;
            public const float RightW = 504f;

            public const float TabY = 6f;
            public const float TabH = 40f;
            public const float TabW = 96f;
            public const float TabGap = 6f;
            public const float TabX = 8f;

            public const float StoreCell = 56f;
            public const float StorePitch = 64f;
            public const float StoreGridY = 56f; // TabY + TabH + 10
            public const float StoreMoneyY = 320f;

            public const float MoneyH = 40f;

            public const float StateY = 368f; // StoreMoneyY + MoneyH + 8
            public const float StateH = 40f;
            public const float HintY = 412f;
            public const float HintH = 40f;

            public const float BagTitleY = 6f;
            public const float BagTitleH = 22f;
            public const float BagCell = 50f;
            public const float BagPitch = 54f;
            public const float BagGridY = 32f;
            /// <summary>
            /// Stored as a float and cast to int wherever a column count is needed.
            /// </summary>
            public const float BagCols = 9f;
            public const float BagMoneyY = 412f;

            public const float ButtonW = 110f;
            public const float ButtonH = 40f;

            public const float BagPageW = 44f;
            public const float BagPageH = 22f;
            public const float BagPagePitch = 48f;
        }

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);

        private static readonly Color TabOn = new Color(0.29f, 0.31f, 0.35f, 1f);
        private static readonly Color TabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color TextLocked = new Color(0.45f, 0.46f, 0.48f);
        private static readonly Color Gold = new Color(1.0f, 0.86f, 0.36f);

        private static readonly Color SlotBack = new Color(0.055f, 0.06f, 0.07f, 1f);
        private static readonly Color SlotEdge = new Color(0.40f, 0.42f, 0.46f, 1f);

        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color PageTabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color SelectedBack = new Color(0.85f, 0.68f, 0.15f, 0.55f);

        /// <summary>
        /// Indexed by channel 0 to 4, the same indices Redraw uses for RanStorageClient.Usable and
        /// Items.
        /// </summary>
        private readonly Image[] tabBacks = new Image[5];
        private readonly Text[] tabLabels = new Text[5];

        // 다중 선택 셋 — id(Guid)로 들고 있어 채널 전환/페이지 이동 후에도 유지된다(죽은 슬롯 = 셋에서 정리).
        private readonly HashSet<long> selBag = new HashSet<long>();
        private readonly HashSet<long> selStore = new HashSet<long>();

        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Refilled from bagPanel.CopyRows on every Redraw. A bag tap's cell index maps directly
        /// into this array, null entries are empty cells, and the tap and hold handlers
        /// bounds-check against its Length.
        /// </summary>
        private readonly OwnedItem?[] bagCells = new OwnedItem?[300]; // 현재 페이지 셀 → (가방 항목 id)
        private RanBagGrid storeGrid;
        private RanBagPanel bagPanel;
        private Text depositItemsLabel;
        private Text withdrawItemsLabel;
        private Text storeMoneyText;
        private Text bagMoneyText;
        private Text stateText;
        private Text hintText;
        private RanNumpadModal numpad;

        /// <summary>
        /// The channel (0 to 4) whose items, state and deposit/withdraw target are shown. Both open
        /// paths reset it to 0.
        /// </summary>
        private int shownChannel;
        private int bagPage;

        protected override string Title => RanGameWord.Get("STORAGE_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;

        protected override void BuildContent()
        {
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0f, Design.LeftW, Design.Height);
            RectTransform right = Panel(Body, "Right", Design.RightX, 0f, Design.RightW, Design.Height);

            // 좌측 상단: 보관함 종류 탭 5개.
            for (int i = 0; i < 5; i++)
            {
                // A per-iteration copy is needed because a lambda capturing the for-loop variable
                // i would see its final value, 5, and OnTabPressed would then reject every tap.
                int captured = i;
                // Tabs sit at x = 8, 110, 212, 314 and 416. The last ends at 512, inside the
                // 520-wide left panel.
                float x = Design.TabX + (i * (Design.TabW + Design.TabGap));
                RectTransform tab = Place(left, $"Tab{i}", new Vector4(x, Design.TabY, Design.TabW, Design.TabH));
                Image back = tab.gameObject.AddComponent<Image>();
                back.color = TabOff;
                back.raycastTarget = true;
                RanBagGrid.Outline(tab, SlotEdge);
                tabBacks[i] = back;
                // Captions start in TextOff; Redraw recolours them for selection and lock state.
                tabLabels[i] = Line(tab, "Caption", 0f, 0f, Design.TabW, Design.TabH, TabCaption(i), TextAnchor.MiddleCenter, TextOff, 13);

                RanHudButton hud = tab.gameObject.AddComponent<RanHudButton>();
                hud.Id = $"storage_tab{i}";
                hud.Init(back, null, tabLabels[i]);
                hud.Released += () => OnTabPressed(captured);
            }

            // 좌측: 보관함 6×4 그리드.
            RanBagGrid.Style storeStyle = new RanBagGrid.Style
            {
                CellSize = Design.StoreCell,
                CellPitch = Design.StorePitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "store",
            };
            // The grid is centred horizontally in the left panel using the width RanBagGrid
            // computes for 6 columns.
            float storeWidth = RanBagGrid.Width(6, storeStyle);
            // 24 cells in 6 columns, matching the 24-item cap Redraw applies when filling it.
            storeGrid = new RanBagGrid(
                left, (Design.LeftW - storeWidth) * 0.5f, Design.StoreGridY, 24, 6,
                this.Scale, this.Font, storeStyle);
            // A tap toggles the item's selection, and a hold opens the item info panel.
            storeGrid.CellPressed += this.OnStoreCellTapped;
            storeGrid.CellHeld += this.OnStoreCellHeld;

            storeMoneyText = Line(left, "StoreMoney", 16f, Design.StoreMoneyY, 370f, Design.MoneyH, string.Empty, TextAnchor.MiddleLeft, Gold, 15);
            RanPartyWindowParts.RectButton(
                Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), left, "DrawMoney",
                new Vector4(398f, Design.StoreMoneyY, Design.ButtonW, Design.MoneyH),
                Tr.T("ถอนเงิน"), ButtonTint, this.OnDrawMoneyPressed);
            RectTransform drawItemsButton = RanPartyWindowParts.RectButton(
                Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), left, "DrawItems",
                new Vector4(280f, Design.StoreMoneyY, Design.ButtonW, Design.MoneyH),
                Tr.T("ถอนของ"), ButtonTint, this.OnWithdrawSelected);
            // The button's Text is kept so Redraw can append the selected count to the withdraw
            // caption.
            withdrawItemsLabel = drawItemsButton.GetComponentInChildren<Text>();

            stateText = Line(left, "State", 16f, Design.StateY, Design.LeftW - 32f, Design.StateH, string.Empty, TextAnchor.MiddleLeft, TextOff, 12);
            hintText = Line(
                left, "Hint", 16f, Design.HintY, Design.LeftW - 32f, Design.HintH,
                Tr.T("แตะของเพื่อเลือก (แตะซ้ำ = เอาออก) แล้วกด ฝากของ/ถอนของ ทีเดียวทั้งชุด · กดค้าง = รายละเอียด"),
                TextAnchor.MiddleLeft, TextOff, 11);

            // 우측: 가방 제목 + 가방 그리드(탭 = 선택, 롱프레스 = 정보).
            const float tabStripW = 204f;
            // The title's width stops short of tabStripW, where the bag page tabs begin (that x is
            // passed to RanBagPanel.Create below).
            Line(right, "BagTitle", 8f, Design.BagTitleY, tabStripW - 16f, Design.BagTitleH, RanGameWord.Get("INVENTORY_NAME_STATIC", 0), TextAnchor.MiddleLeft, TextOn, 13);

            RanBagGrid.Style bagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "storebag",
            };
            float bagWidth = RanBagGrid.Width((int)Design.BagCols, bagStyle);
            // The bag grid is centred in the right panel. Page tabs start at (204, 6), each 44×22,
            // one every 48 units.
            bagPanel = RanBagPanel.Create(
                right, (Design.RightW - bagWidth) * 0.5f, Design.BagGridY, (int)Design.BagCols, 7, bagStyle,
                new Vector2(tabStripW, Design.BagTitleY), new Vector2(Design.BagPageW, Design.BagPageH), Design.BagPagePitch,
                Scale, Font, "storebag");
            bagPanel.View.CellTapped += this.OnBagCellTapped;
            bagPanel.View.CellHeld += this.OnBagCellHeld;

            bagMoneyText = Line(right, "BagMoney", 16f, Design.BagMoneyY, 354f, Design.MoneyH, string.Empty, TextAnchor.MiddleLeft, Gold, 15);
            RanPartyWindowParts.RectButton(
                Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), right, "SaveMoney",
                new Vector4(382f, Design.BagMoneyY, Design.ButtonW, Design.MoneyH),
                Tr.T("ฝากเงิน"), ButtonTint, this.OnSaveMoneyPressed);
            RectTransform saveItemsButton = RanPartyWindowParts.RectButton(
                Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), right, "SaveItems",
                new Vector4(264f, Design.BagMoneyY, Design.ButtonW, Design.MoneyH),
                Tr.T("ฝากของ"), ButtonTint, this.OnDepositSelected);
            // Kept so Redraw can append the selected bag count to the deposit caption.
            depositItemsLabel = saveItemsButton.GetComponentInChildren<Text>();

            // One numpad instance serves both money buttons, sized to the whole client area.
            numpad = new RanNumpadModal(Body, ClientSize, this.Scale, this.Font);
            // On close, the storage client is notified and then reset. OpenFor also resets before
            // opening, so a new NPC session starts without the previous data.
            Closed += () =>
            {
                RanStorageClient.NoteClosed();
                RanStorageClient.Reset();
            };
        }

        /// <summary>
        /// Channel 0 uses the storage name, and channels 1 to 3 use STORAGE_CARD_NUMBER indices 0
        /// to 2 (channel 2 → index 1). The card window labels storage number n with index n−1, so
        /// tab channel n matches card number n. Channel 4 is hard-coded.
        /// </summary>
        private static string TabCaption(int channel)
        {
            if (channel == 0) return RanGameWord.Get("STORAGE_NAME_STATIC", 0);
            if (channel >= 4) return "Premium";
            return RanGameWord.Get("STORAGE_CARD_NUMBER", channel - 1);
        }

        /// <summary>
        /// Event subscriptions follow the component's enabled state. Redraw itself still returns
        /// early whenever the window is not open.
        /// </summary>
        private void OnEnable()
        {
            RanStorageClient.Changed += Redraw;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanStorageClient.Changed -= Redraw;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }

        /// <summary>보관함 NPC(게아 id)에게서 연 경우.</summary>
        public void OpenFor(int npcGaeaId)
        {
            // Clears the previous session's state before requesting data from this NPC.
            RanStorageClient.Reset();
            RanStorageClient.Open(npcGaeaId);
            shownChannel = 0;
            Show();
            Redraw();
        }

        /// <summary>보관함 판매권 사용 후 창을 바로 연다.</summary>
        public void ShowFromCard()
        {
            // Neither Reset nor Open is called here, so the window shows whatever state
            // RanStorageClient already holds.
            shownChannel = 0;
            Show();
            Redraw();
        }

        public override void Show()
        {
            base.Show();
            // Repaints on every show, so each opening path displays current data.
            Redraw();
        }

        private void Redraw()
        {
            // Change events can arrive while the component is enabled but the window is closed;
            // those are ignored.
            if (!IsOpen) return;

            // 좌측: 탭 5개 + 보관함 그리드.
            for (int i = 0; i < 5; i++)
            {
                bool usable = RanStorageClient.Usable[i];
                bool selected = i == shownChannel;
                if (tabBacks[i] != null) tabBacks[i].color = selected ? TabOn : TabOff;
                // The locked colour wins over selection, so a selected but unusable tab gets a
                // TabOn background with TextLocked text.
                if (tabLabels[i] != null) tabLabels[i].color = !usable ? TextLocked : selected ? TextOn : TextOff;
            }

            storeGrid.Clear(RanStorageClient.Usable[shownChannel] ? int.MaxValue : 0);
            List<OwnedItem> items = RanStorageClient.Items[shownChannel];
            HashSet<long> liveStore = new HashSet<long>();
            // Only the first 24 items are drawn, so any beyond that cannot be tapped and do not
            // count as live when pruning selStore below.
            for (int i = 0; i < items.Count && i < 24; i++)
            {
                RanItemTable.Item meta = RanItemTable.Get(items[i].MainId, items[i].SubId);
                // Items without a table entry are shown with RanItemTable.UnknownIcon.
                storeGrid.SetItem(i, meta?.Icon ?? RanItemTable.UnknownIcon, items[i].Count,
                    RanItemCustom.DisplayGrade(items[i]));
                storeGrid.SetBound(i, items[i].IsBound);
                liveStore.Add(items[i].Guid);
                if (selStore.Contains(items[i].Guid))
                    storeGrid.SetBack(i, SelectedBack);
            }
            // Drops selected Guids missing from the drawn items, for example after a withdraw
            // removes them from the channel.
            selStore.RemoveWhere(g => !liveStore.Contains(g));

            // Returns (locked, sticker, highlight) for each visible bag row. locked is always
            // false, LimitLocker items get an "X" sticker, and selected rows get SelectedBack.
            bagPanel.Draw(row =>
            {
                RanItemTable.Item meta = RanItemTable.Get(row.MainId, row.SubId);
                bool locked = false;
                string sticker = meta != null && meta.LimitLocker ? "X" : null;
                return (locked, sticker, selBag.Contains(row.Guid) ? (Color?)SelectedBack : null);
            });
            // Maps the visible page's cells back to items for the tap and hold handlers.
            bagPanel.CopyRows(bagCells);

            HashSet<long> liveBag = new HashSet<long>();
            // Pruning checks the whole bag, not just the visible page, so selections on other bag
            // pages survive page changes.
            foreach (OwnedItem b in GameSession.Bag) liveBag.Add(b.Guid);
            selBag.RemoveWhere(g => !liveBag.Contains(g));

            // 일괄 작업 버튼 라벨 — 선택 개수 표시(없으면 순정).
            if (depositItemsLabel != null)
                depositItemsLabel.text = selBag.Count > 0 ? Tr.F("ฝากของ ({0})", selBag.Count) : Tr.T("ฝากของ");
            if (withdrawItemsLabel != null)
                withdrawItemsLabel.text = selStore.Count > 0 ? Tr.F("ถอนของ ({0})", selStore.Count) : Tr.T("ถอนของ");

            storeMoneyText.text = $"{RanGameWord.Get("STORAGE_NAME_STATIC", 0)}: {RanStorageClient.Money:N0}";
            bagMoneyText.text = $"{RanGameWord.Get("INVENTORY_NAME_STATIC", 0)}: {GameSession.Money:N0}";

            // Empty until storage info has arrived. After that, a locked channel shows the
            // unusable word, channels 1 to 3 show their remaining time, and channels 0 and 4 show
            // the usable word.
            stateText.text =
                !RanStorageClient.InfoReceived ? string.Empty
                : !RanStorageClient.Usable[shownChannel] ? RanGameWord.Get("STORAGE_USABLE", 1)
                : shownChannel >= 1 && shownChannel < 4 ? RanStorageClient.FormatTimeLeft(shownChannel)
                : RanGameWord.Get("STORAGE_USABLE", 0);
        }

        private void OnTabPressed(int channel)
        {
            // Out-of-range channels are ignored.
            if (channel < 0 || channel >= 5) return;
            if (!RanStorageClient.Usable[channel])
            {
                // A locked tab still becomes the shown channel after this notice. Channel 4 gets
                // the span-end text; the others get the locker-open requirement text.
                RanHudMobile.Instance?.ShowNotice(RanGameWord.Get("STORAGE_USABLE", 1) + " - " + RanGameText.Get(channel == 4 ? "STORAGE_SPAN_END" : "INVEN_LOCKER_OPEN_ITEM_REQ"));
            }

            if (channel != shownChannel) selStore.Clear(); // 채널이 바뀌면 인덱스 의미가 달라지니 보관함 선택은 비운다
            shownChannel = channel;
            Redraw();
        }

        private void OnBagCellTapped(int cell)
        {
            /*
             * 가방 셀 = 다중 선택 토글. 잠금 항목이나 사용 불가 채널에서는 선택을 막는다.
             */
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            // The row comes from the page snapshot Redraw copied, not from a fresh bag lookup.
            OwnedItem row = bagCells[cell].Value;
            RanItemTable.Item meta = RanItemTable.Get(row.MainId, row.SubId);
            // The same LimitLocker flag that draws the "X" sticker also blocks selection.
            if (meta != null && meta.LimitLocker)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("INVEN_LOCKER_OPEN_FAIL"));
                return;
            }

            // Tied to the shown channel: bag items cannot be selected while a locked channel is
            // displayed.
            if (!RanStorageClient.Usable[shownChannel])
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("STORAGE_SPAN_END"));
                return;
            }

            // Remove returns false when the Guid is absent, so this toggles: tap once to select,
            // tap again to clear.
            if (!selBag.Remove(row.Guid)) selBag.Add(row.Guid);
            Redraw();
        }

        private void OnStoreCellTapped(int cell)
        {
            // Grid cell i is Items[i], because Redraw fills slots in list order starting at 0.
            List<OwnedItem> list = RanStorageClient.Items[shownChannel];
            if (cell < 0 || cell >= list.Count) return;
            if (!selStore.Remove(list[cell].Guid)) selStore.Add(list[cell].Guid);
            Redraw();
        }

        private void OnDepositSelected()
        {
            if (selBag.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("แตะเลือกของในกระเป๋าก่อน แล้วกด ฝากของ"));
                return;
            }

            // The target is the channel shown at the moment of pressing.
            int channel = shownChannel;
            // Iterates a copy, so selBag can be modified during the loop (for instance by Redraw's
            // pruning) without breaking enumeration.
            foreach (long guid in new List<long>(selBag))
                RanStorageClient.Deposit(channel, guid, 0);
            // The selection is cleared at once, without waiting for a reply.
            selBag.Clear();
            Redraw();
        }

        private void OnWithdrawSelected()
        {
            if (selStore.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("แตะเลือกของในตู้ก่อน แล้วกด ถอนของ"));
                return;
            }

            int channel = shownChannel;
            // Iterates a copy of selStore for the same reason as in deposit.
            foreach (long guid in new List<long>(selStore))
                RanStorageClient.Withdraw(channel, guid, 0);
            // The selection is cleared at once, without waiting for a reply.
            selStore.Clear();
            Redraw();
        }

        private void OnBagCellHeld(int cell)
        {
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            ShowInfo(bagCells[cell].Value);
        }

        private void OnStoreCellHeld(int cell)
        {
            // Bounds-checked against the shown channel's list, since the grid cell index maps
            // straight into it.
            List<OwnedItem> list = RanStorageClient.Items[shownChannel];
            if (cell < 0 || cell >= list.Count) return;
            ShowInfo(list[cell]);
        }

        private void ShowInfo(OwnedItem owned)
        {
            // Looks in parents first, then anywhere in the scene. If neither finds a
            // RanHudWindows, nothing is shown.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            if (hud == null) return;
            hud.ItemInfo.Display(owned, false);
        }

        private void OnSaveMoneyPressed()
        {
            // The numpad is bounded to 0 up to the bag's current money, and the button refuses to
            // open it when that is 0 or less.
            long maxMoney = GameSession.Money;
            if (maxMoney <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("BUY_REBUYITEM_NOT_ENOUGH_MONEY"));
                return;
            }

            numpad.Open(RanGameText.Get("PLAYINTERFACE_31"), 0, maxMoney, amount =>
            {
                // A confirmed amount of 0 sends nothing.
                if (amount > 0) RanStorageClient.SaveMoney(amount);
            });
        }

        private void OnDrawMoneyPressed()
        {
            // The numpad is bounded to 0 up to the stored money, and the button refuses to open it
            // when that is 0 or less.
            long maxMoney = RanStorageClient.Money;
            if (maxMoney <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("BUY_REBUYITEM_NOT_ENOUGH_MONEY"));
                return;
            }

            numpad.Open(RanGameText.Get("PLAYINTERFACE_32"), 0, maxMoney, amount =>
            {
                // A confirmed amount of 0 sends nothing.
                if (amount > 0) RanStorageClient.DrawMoney(amount);
            });
        }

        /// <summary>
        /// Creates a non-interactive dark background with an outline, used for both halves of the
        /// window.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            RanBagGrid.Outline(rt, PanelEdge);
            return rt;
        }

        /// <summary>
        /// Scales the font size with no minimum, and overflows in both directions, so long text is
        /// neither wrapped nor clipped by its rect.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Text label = rt.gameObject.AddComponent<Text>();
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
