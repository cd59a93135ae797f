/*
 * Two HUD windows for player-to-player trade. RanTradeWindow builds three side-by-side panels (my
 * offer, the partner's offer, a paged bag). It redraws them from RanTradeClient's Mine and Theirs
 * sides and from GameSession whenever those raise change events while it is open. Bag taps run
 * local checks and then offer the item through RanTradeClient.RegistItem, and taps in my own box
 * withdraw it. The dock buttons map to Lock, Agree and Cancel, with Agree gated on both locks and
 * on a room check. Closing the window cancels the trade. RanTradeInviteWindow shows an incoming
 * request, ticks it each frame while open, answers yes or no, and declines if closed unanswered.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The trade deal (ref: RanClientUI/DxTradeWindow + DxTradeInventory)
    /// as a LIVE window: two 12-cell offer boxes, each player's money and
    /// offer marks, the pocket to drag from, and the dock's buttons --
    /// REQUEST (Lock), OK (Agree), CANCEL.
    /// </summary>
    public sealed class RanTradeWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design units, scaled by the base window's Scale. The three panels tile the
        /// width exactly: Col0X 0 plus ColW 330, a 6-unit gap to Col1X 336, then BagX 672 plus BagW
        /// 358 ends at 1030, which is Width.
        /// </summary>
        private static class Design
        {
            public const float Width = 1030f;
            public const float Height = 460f;
            public const float ColW = 330f;
            public const float Col0X = 0f;
            public const float Col1X = 336f;
            public const float BagX = 672f;
            public const float BagW = 358f;

            public const float NameY = 6f;
            public const float NameH = 26f;

            public const float BoxCell = 48f;
            public const float BoxPitch = 54f;
            public const float BoxY = 36f;

            /// <summary>
            /// Six columns times two rows gives the 12 offer slots. BoxCols * 2 is also the slot
            /// count for drawing and bounds checks, even when the desktop board lays those 12 slots
            /// out in 4 columns.
            /// </summary>
            public const float BoxCols = 6f;

            public const float MoneyY = 150f;
            public const float MoneyH = 30f;
            public const float MoneyBtnY = 186f;
            public const float BtnH = 40f;
            public const float BtnW = 140f;
            public const float MarkY = 236f;
            public const float MarkH = 30f;

            public const float ActionY = 404f;
            public const float ActionH = 44f;

            public const float BagCell = 44f;
            public const float BagPitch = 47f;
            public const float BagY = 8f;
            public const float BagCols = 7f;
            public const float BagPageY = 432f;
            public const float BagPageW = 44f;
            public const float BagPageH = 24f;
            public const float BagPagePitch = 48f;
        }

        /// <summary>
        /// Widgets for one side of the deal, filled by BuildColumn and rewritten on every
        /// DrawColumn.
        /// </summary>
        private sealed class Column
        {
            public Text Name;
            public Text Money;
            public Text Mark;
            public RanBagGrid Box;
        }

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color SlotBack = new Color(0.055f, 0.060f, 0.070f, 1f);
        private static readonly Color SlotEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color LockedBack = new Color(0.16f, 0.10f, 0.05f, 1f);
        private static readonly Color LockOn = new Color(1f, 0.55f, 0.25f);
        private static readonly Color AgreeOn = new Color(0.45f, 0.95f, 0.50f);
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color PageTabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color OkTint = new Color(0.55f, 0.95f, 0.60f);
        private static readonly Color CancelTint = new Color(0.95f, 0.60f, 0.55f);

        private readonly Column mine = new Column();
        private readonly Column theirs = new Column();
        private RanBagPanel bagPanel;
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Snapshot of the bag rows as last drawn, copied in by Redraw. Tap and hold handlers index
        /// it by cell, so the item they act on is the one the player saw.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];
        private RanNumpadModal numpad;
        private RanHudButton lockButton;
        private RanHudButton okButton;
        private Text okLabel;
        private int bagPage;

        protected override string Title => RanGameWord.Get("TRADE_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;

        /// <summary>
        /// Builds both offer columns, then the bag, then the three dock buttons and the money
        /// numpad. The last steps hook Closed so that any way of closing the window cancels the
        /// trade and drops a lingering tooltip.
        /// </summary>
        protected override void BuildContent()
        {
            BuildColumn(mine, Design.Col0X, true);
            BuildColumn(theirs, Design.Col1X, false);

            RectTransform bag = Panel(Body, "Bag", Design.BagX, 0f, Design.BagW, Design.Height);
            RanBagGrid.Style bagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "tradebag",
            };
            // The bag grid is 7 columns by 9 rows and is centred horizontally in its panel by
            // splitting the spare width, (BagW - bagWidth) / 2, to each side.
            float bagWidth = RanBagGrid.Width((int)Design.BagCols, bagStyle);
            bagPanel = RanBagPanel.Create(bag, (Design.BagW - bagWidth) * 0.5f, Design.BagY,
                (int)Design.BagCols, 9, bagStyle, new Vector2(35f, Design.BagPageY),
                new Vector2(Design.BagPageW, Design.BagPageH), Design.BagPagePitch,
                Scale, Font, "tradebag");
            bagPanel.View.CellTapped += OnBagTapped;
            bagPanel.View.CellHeld += OnBagHeld;

            // Three 214-wide buttons with 4-unit gaps start at x 8, 226 and 444. The last ends at
            // 658, inside the 666 units covered by the two offer columns, so the dock never runs
            // under the bag.
            float actionW = 214f;
            Text label;
            lockButton = Button(Body, "Lock", 8f, Design.ActionY,
                actionW, Design.ActionH, RanGameWord.Get("TRADE_LOCK_BUTTON"),
                ButtonTint, OnLockPressed, out label);
            okButton = Button(Body, "Ok", 8f + actionW + 4f, Design.ActionY,
                actionW, Design.ActionH, RanGameWord.Get("TRADE_OKCANCEL_BUTTON"),
                OkTint, OnOkPressed, out okLabel);
            Button(Body, "Cancel", 8f + 2f * (actionW + 4f), Design.ActionY,
                actionW, Design.ActionH, RanGameWord.Get("TRADE_OKCANCEL_BUTTON", 1),
                CancelTint, OnCancelPressed, out label);

            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font, null);
            Closed += OnCancelPressed;
            Closed += RanItemTooltip.Hide;
        }

        /// <summary>
        /// Builds one side: name line, 12-slot board, money line, optional money button and mark
        /// line. Only my side gets a money button and tap-to-remove. Both sides get hold-for-info
        /// and hover tooltips.
        /// </summary>
        private void BuildColumn(Column col, float x, bool isMine)
        {
            RectTransform column = Panel(Body, isMine ? "Mine" : "Theirs",
                x, 0f, Design.ColW, Design.Height);
            col.Name = Line(column, "Name", 8f, Design.NameY, Design.ColW - 16f, Design.NameH,
                string.Empty, TextAnchor.MiddleCenter, TextOn, 14);

            // Desktop gives the window room: take the skill bar's own
            // bigger cells rather than letting the 12 slots render small
            // in a panel that is largely empty.
            bool desktop = !RanPcSkillBar.UsesPcLayout;
            // When RanPcSkillBar.UsesPcLayout is false, the board uses 62/68 cells in 4 columns.
            // Otherwise it uses the Design sizes in 6 columns.
            float cell = desktop ? 62f : Design.BoxCell;
            float pitch = desktop ? 68f : Design.BoxPitch;
            int boardCols = desktop ? 4 : (int)Design.BoxCols;
            RanBagGrid.Style style = new RanBagGrid.Style
            {
                CellSize = cell,
                CellPitch = pitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                CountSize = desktop ? 14 : 12,
                GradeSize = desktop ? 13 : 11,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = isMine ? "tbmine" : "tbtheirs",
            };
            float boardWidth = RanBagGrid.Width(boardCols, style);

            // Stretching the cells grows the board past its frame; the
            // offset / money / mark rows sit under the tallest branch, so
            // the overhang pushes those down rather than crossing into
            // another text line.
            float boardOverhang = RanBagGrid.Height(12, boardCols, style)
                - RanBagGrid.Height(12, (int)Design.BoxCols,
                    new RanBagGrid.Style { CellSize = Design.BoxCell, CellPitch = Design.BoxPitch });

            // The board is centred in the 330-wide column the same way the bag is centred in its
            // panel.
            col.Box = new RanBagGrid(column, (Design.ColW - boardWidth) * 0.5f, Design.BoxY,
                12, boardCols, Scale, Font, style);
            if (isMine)
            {
                col.Box.CellPressed += OnMyBoxTapped;
                col.Box.CellHeld += cellIndex => HoldInfo(RanTradeClient.Mine, cellIndex);
            }
            else
            {
                // The partner's box is theirs to read, not to touch --
                // holding (or tapping) shows what is on offer, tooltip
                // follows the cell.
                col.Box.CellHeld += cellIndex => HoldInfo(RanTradeClient.Theirs, cellIndex);
                col.Box.CellPressed += cellIndex => HoldInfo(RanTradeClient.Theirs, cellIndex);
            }
            RanTradeClient.Side side = isMine ? RanTradeClient.Mine : RanTradeClient.Theirs;
            // Reads the side's box at hover time, so the tooltip always matches the current offer.
            // The bounds check uses the box's own length, and a hover over an empty or
            // out-of-range cell hides any tooltip.
            col.Box.CellHoverEntered += cellIndex =>
            {
                GameSession.OwnedItem? offered = cellIndex >= 0 && cellIndex < side.Box.Length
                    ? side.Box[cellIndex] : null;
                if (offered != null) RanItemTooltip.Show(offered.Value);
                else RanItemTooltip.Hide();
            };
            col.Box.CellHoverExited += RanItemTooltip.Hide;

            // Money, money button and mark rows are all pushed down by boardOverhang so they stay
            // below a taller board.
            col.Money = Line(column, "Money", 12f, Design.MoneyY + boardOverhang,
                Design.ColW - 24f, Design.MoneyH, string.Empty, TextAnchor.MiddleLeft, Gold, 14);
            if (isMine)
            {
                Button(column, "MoneyInput",
                    (Design.ColW - Design.BtnW) * 0.5f, Design.MoneyBtnY + boardOverhang,
                    Design.BtnW, Design.BtnH,
                    RanGameWord.Get("TRADE_BTN_NAME_MONEYINPUT"), ButtonTint,
                    OnMoneyPressed, out _);
            }

            col.Mark = Line(column, "Mark", 12f, Design.MarkY + boardOverhang,
                Design.ColW - 24f, Design.MarkH, string.Empty, TextAnchor.MiddleLeft, TextOff, 13);
        }

        /// <summary>
        /// Subscriptions live with the component's enabled state. Redraw itself ignores events
        /// while the window is not open.
        /// </summary>
        private void OnEnable()
        {
            RanTradeClient.Changed += Redraw;
            RanTradeClient.Ended += OnEnded;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanTradeClient.Changed -= Redraw;
            RanTradeClient.Ended -= OnEnded;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }

        /// <summary>
        /// Redraw returns at once unless IsOpen, so it has to run after base.Show.
        /// </summary>
        public override void Show()
        {
            base.Show();
            Redraw();
        }

        /// <summary>
        /// The trade ended from the client side, so an open money pad is closed and the window is
        /// hidden.
        /// </summary>
        private void OnEnded()
        {
            numpad?.Close();
            if (IsOpen) Hide();
        }

        private void Redraw()
        {
            if (!IsOpen) return;
            DrawColumn(mine, RanTradeClient.Mine);
            DrawColumn(theirs, RanTradeClient.Theirs);

            // For each bag row the callback returns whether the item is already in my box, an "X"
            // mark when it cannot be offered (the exchange rules forbid it, or it is bound), and
            // no colour override. Items already offered never get the X. A row whose table entry
            // is missing is only marked when bound, though tapping it is refused.
            bagPanel.Draw(row =>
            {
                bool offered = RanTradeClient.Mine.Holds(row.Guid);
                RanItemTable.Item t = RanItemTable.Get(row.MainId, row.SubId);
                bool bad = !offered && ((t != null && !RanTradeRules.CanExchange(t, row)) || row.IsBound);
                return (offered, bad ? "X" : null, (Color?)null);
            });
            // Copied after Draw so bagCells matches the rows just painted.
            bagPanel.CopyRows(bagCells);

            bool holding = !RanTradeClient.Mine.Agree;
            if (okButton != null) okButton.Interactable = holding;
            if (lockButton != null) lockButton.Interactable = !RanTradeClient.Mine.Lock;
        }

        /// <summary>
        /// Clears the board and redraws all 12 slots. Empty slots still get the locked tint, so a
        /// locked offer reads as locked across the whole board. Requires side.Box to hold at least
        /// 12 entries.
        /// </summary>
        private void DrawColumn(Column col, RanTradeClient.Side side)
        {
            col.Name.text = side.Name;
            col.Box.Clear();
            for (int i = 0; i < Design.BoxCols * 2; i++)
            {
                GameSession.OwnedItem? offered = side.Box[i];
                if (offered == null)
                {
                    col.Box.SetBack(i, side.Lock ? LockedBack : (Color?)null);
                    continue;
                }
                RanItemTable.Item t = RanItemTable.Get(offered.Value.MainId, offered.Value.SubId);
                // Items missing from RanItemTable fall back to the unknown icon rather than being
                // skipped.
                col.Box.SetItem(i, t?.Icon ?? RanItemTable.UnknownIcon, offered.Value.Count,
                    RanItemCustom.DisplayGrade(offered.Value));
                col.Box.SetBack(i, side.Lock ? LockedBack : (Color?)null);
            }

            col.Money.text = Tr.F("เงิน: {0:N0}", side.Money);
            string lockWord = side.Lock ? RanGameWord.Get("TRADE_LOCK_BUTTON") : string.Empty;
            string agreeWord = side.Agree ? RanGameWord.Get("TRADE_OKCANCEL_BUTTON") : string.Empty;
            // Rich-text marks: "[lock word]" in orange and "[agree word]" in green, each shown
            // only when that flag is set. With both set they are separated by a space; with
            // neither the line is empty.
            col.Mark.text = (side.Lock ? $"<color=#{ColorUtility.ToHtmlStringRGB(LockOn)}>[{lockWord}]</color> " : string.Empty)
                + (side.Agree ? $"<color=#{ColorUtility.ToHtmlStringRGB(AgreeOn)}>[{agreeWord}]</color>" : string.Empty);
        }

        // ------------------------------------------------------------------
        // Offering
        // ------------------------------------------------------------------

        private void OnBagTapped(int cell)
        {
            // Checks run in a fixed order: trade active and valid cell, then lock, then already
            // offered (silently ignored), then exchange rules, then bound, then box full. Because
            // the lock test comes first, a locked player gets the lock message even for an
            // untradeable item.
            if (!RanTradeClient.Active || cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            // Locked: the deal is FINAL and further offers are refused.
            if (RanTradeClient.Mine.Lock)
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE"));
                return;
            }
            if (RanTradeClient.Mine.Holds(owned.Guid)) return; // already in the box
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            if (item == null || !RanTradeRules.CanExchange(item, owned))
            {
                RanTradeClient.Refuse(RanGameText.Get("CAN_NOT_TRADE_ITEM"));
                return;
            }
            if (owned.IsBound)
            {
                RanTradeClient.Refuse(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) แลกเปลี่ยนไม่ได้"));
                return;
            }
            // Twelve is the box capacity, the same BoxCols * 2 used for drawing.
            if (RanTradeClient.Mine.Count >= Design.BoxCols * 2)
            {
                RanTradeClient.Refuse(Tr.T("ช่องแลกเปลี่ยนเต็มแล้ว"));
                return;
            }
            RanTradeClient.RegistItem(owned.Guid);
        }

        private void OnMyBoxTapped(int cell)
        {
            // Withdraws a tapped offer by Guid. An empty slot is ignored, and a locked side is
            // refused with the lock message.
            if (!RanTradeClient.Active || cell < 0 || cell >= Design.BoxCols * 2) return;
            // No mutation while locked: locked items are refused back out
            // of the offered box.
            GameSession.OwnedItem? offered = RanTradeClient.Mine.Box[cell];
            if (offered == null) return;
            if (RanTradeClient.Mine.Lock)
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE"));
                return;
            }
            RanTradeClient.RemoveItem(offered.Value.Guid);
        }

        /// <summary>Holding a cell opens its item info, same as the bag.</summary>
        private void OnBagHeld(int cell)
        {
            // No Active check here, so holding a bag cell shows item info whether or not a trade
            // is running.
            if (cell < 0 || cell >= bagCells.Length || bagCells[cell] == null) return;
            ShowInfo(bagCells[cell].Value);
        }

        /// <summary>
        /// Holding a cell that holds an offered item opens its info
        /// (ref: DxItemInfoWindow) -- the window is how a trade is read.
        /// </summary>
        private void HoldInfo(RanTradeClient.Side side, int cell)
        {
            // Shared by both boards. Only the first 12 slots are read, and an empty slot does
            // nothing.
            if (cell < 0 || cell >= Design.BoxCols * 2) return;
            GameSession.OwnedItem? offered = side.Box[cell];
            if (offered != null) ShowInfo(offered.Value);
        }

        /// <summary>The HUD's item-info window (ref RanClientUI/DxItemInfoWindow).</summary>
        private void ShowInfo(GameSession.OwnedItem owned)
        {
            // Looks for the HUD among this window's parents first, then anywhere in the scene. If
            // neither finds one, the info request is dropped.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            if (hud == null) return;
            hud.ItemInfo.Display(owned);
        }

        // ------------------------------------------------------------------
        // Commands
        // ------------------------------------------------------------------

        private void OnMoneyPressed()
        {
            if (!RanTradeClient.Active) return;
            // SetMoney is refused while locked, so the pad would take a
            // number the server throws away; say why instead.
            if (RanTradeClient.Mine.Lock)
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE"));
                return;
            }
            // Opens the pad with my current offered money and the session's money, and sends the
            // confirmed number through SetMoney.
            numpad.Open(RanGameText.Get("TRADE_MONEY"), RanTradeClient.Mine.Money,
                GameSession.Money, money => RanTradeClient.SetMoney(money));
        }

        private void OnLockPressed()
        {
            // Lock is one-way from this window: once my side is locked the button is disabled by
            // Redraw and further presses return here.
            if (!RanTradeClient.Active || RanTradeClient.Mine.Lock) return;
            RanTradeClient.Lock();
        }

        private void OnOkPressed()
        {
            if (!RanTradeClient.Active) return;
            // Both offers have to be LOCKED before agreeing.
            if (!RanTradeClient.Mine.Lock || !RanTradeClient.Theirs.Lock)
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_NEED_LOCK"));
                return;
            }
            // Runs only after both sides are locked, so the two box counts it compares are final.
            if (!HasRoomForTheirBox())
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_AGREE_FAIL_MYINVEN"));
                return;
            }
            // Agree is irreversible (the client sends no un-agree), so a
            // re-click after agreeing is ignored.
            if (RanTradeClient.Mine.Agree) return;
            RanTradeClient.Agree();
        }

        /// <summary>
        /// Will the partner's box fit the bag once our own goes first?
        /// The client asks before it lets the agree through.
        /// </summary>
        private static bool HasRoomForTheirBox()
        {
            // Clamped to the 300-entry occupancy array so the loop below cannot index past it.
            int cells = Mathf.Clamp(GameSession.UsableCells, 0, 300);
            bool[] occupied = new bool[300];
            // An item outside the line has no Cell and nothing to mark
            // here: it still takes a place, so it counts against the free
            // cells.
            int strays = 0;
            foreach (GameSession.OwnedItem tracked in GameSession.Bag)
                if (tracked.Cell >= 0 && tracked.Cell < occupied.Length) occupied[tracked.Cell] = true;
                else strays++;
            int free = 0;
            for (int cell = 0; cell < cells; cell++) if (!occupied[cell]) free++;
            free = Mathf.Max(0, free - strays);
            // Our own offered items leave the bag and free their cells.
            return RanTradeClient.Theirs.Count <= free + RanTradeClient.Mine.Count;
        }

        /// <summary>
        /// Also wired to Closed. The IsOpen guard keeps a call arriving during closing from hiding
        /// twice, and Cancel is sent only while a trade is active.
        /// </summary>
        private void OnCancelPressed()
        {
            numpad?.Close();
            if (RanTradeClient.Active) RanTradeClient.Cancel();
            if (IsOpen) Hide();
        }

        // ------------------------------------------------------------------
        // Window parts
        // ------------------------------------------------------------------

        private RanHudButton Button(RectTransform parent, string name, float x, float y, float w, float h,
            string caption, Color tint, UnityAction onRelease, out Text label)
        {
            // The sliced border multiplier is 1/Scale, so borders grow with the window: at Scale 2
            // the multiplier is 0.5 and borders draw twice as thick. The 0.01 floor prevents
            // division by zero.
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = tint;
            image.raycastTarget = true;
            label = TextAt(rect, "Label", new Vector4(0f, 0f, w, h), caption, TextAnchor.MiddleCenter, Color.white);
            // Label size scales from 12 with a floor of 9 so small scales stay readable.
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton button = rect.gameObject.AddComponent<RanHudButton>();
            // Ids take the form "trade_" plus the lower-cased name, for example "trade_lock".
            button.Id = "trade_" + name.ToLowerInvariant();
            button.Init(image, null, label);
            button.Released += () => onRelease?.Invoke();
            return button;
        }

        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            // Background images do not take raycasts, so they never swallow taps meant for cells
            // and buttons.
            image.raycastTarget = false;
            RanBagGrid.Outline(rect, PanelEdge);
            return rect;
        }

        /// <summary>
        /// Text line sized by Scale. Rich text is enabled for the coloured lock and agree marks,
        /// and both overflows are set so long names or amounts spill over rather than being cut
        /// off.
        /// </summary>
        private Text Line(RectTransform parent, string name, float x, float y, float w, float h,
            string text, TextAnchor anchor, Color colour, int size)
        {
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = Font;
            label.fontSize = Mathf.RoundToInt(size * Scale);
            label.alignment = anchor;
            label.color = colour;
            label.text = text;
            label.raycastTarget = false;
            label.supportRichText = true;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }
    }

    /// <summary>
    /// The trade request prompt (ref: DxTradeInviteWindow).
    /// </summary>
    public sealed class RanTradeInviteWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 160f;
            public const float Pad = 10f;
            public const float TextY = 8f;
            public const float TextH = 80f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        private Text text;
        /// <summary>
        /// The invite currently on screen. Null means it was answered or cleared, so Answer sends
        /// at most one reply per invite.
        /// </summary>
        private RanTradeClient.InviteInfo shown;

        protected override string Title => RanGameWord.Get("TRADE_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.38f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            text = TextAt(Body, "Text",
                new Vector4(Design.Pad, Design.TextY, Design.Width - 2f * Design.Pad, Design.TextH),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);

            // Two 120-wide buttons at x 32 and 168 leave 32 units of margin on each side and a
            // 16-unit gap in the 320-wide panel.
            float buttonY = 106f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, area, label) => TextAt(parent, name, area, label, TextAnchor.MiddleLeft),
                Body, "Yes", new Vector4(32f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, area, label) => TextAt(parent, name, area, label, TextAnchor.MiddleLeft),
                Body, "No", new Vector4(168f, buttonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f),
                () => Answer(false));

            // Closing unanswered declines, rather than leaving the
            // requester waiting behind an open trade request.
            Closed += () => Answer(false);
        }

        private void OnEnable() => RanTradeClient.InviteCleared += OnInviteCleared;
        private void OnDisable() => RanTradeClient.InviteCleared -= OnInviteCleared;

        private void Update()
        {
            // Ticks the pending invite once per frame only while the prompt is visible.
            if (IsOpen) RanTradeClient.TickInvite();
        }

        /// <summary>Pops the prompt for <paramref name="invite"/>.</summary>
        public void ShowInvite(RanTradeClient.InviteInfo invite)
        {
            // A null invite is ignored. Otherwise the invite is remembered for Answer, and the
            // requester's name is formatted into the TRADE_TAR text.
            if (invite == null) return;
            shown = invite;
            text.text = RanTextFormat.Boost(RanGameText.Get("TRADE_TAR"), invite.MasterName);
            Show();
        }

        private void Answer(bool accept)
        {
            if (shown == null) return;
            shown = null;
            // The reply is sent only if the client still has a pending invite; the prompt hides
            // either way.
            if (RanTradeClient.PendingInvite != null) RanTradeClient.AnswerInvite(accept);
            Hide();
        }

        /// <summary>
        /// The invite was withdrawn elsewhere. Clearing shown first means the close that follows
        /// does not send a decline.
        /// </summary>
        private void OnInviteCleared()
        {
            shown = null;
            if (IsOpen) Hide();
        }
    }
}
