using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Assets;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Inventory — a dark tabbed panel with the current character's
    /// appearance on the left (Character / Vehicle / Fashion tabs, Name /
    /// Club / Badge, a figure preview, the wear boxes and a foot info
    /// block) and a five-page bag on the right (Item / Cash / Combat /
    /// Fashion header tabs, a help button, the recycled item grid with its
    /// page rail, Money / Point rows and a button strip).
    /// </summary>
    public sealed class RanInventoryWindow : RanAtlasWindow
    {
        /// <summary>
        /// Must match both the SlotGlyphs entry count and the wear layout table in
        /// BuildWearColumns.
        /// </summary>
        public const int EquipSlots = 17;
        public const int Columns = 6;
        public const int Rows = 10;
        /// <summary>
        /// This is also the default usable-cell count before SetUsableCells is called.
        /// </summary>
        public const int ItemSlots = 60;
        /// <summary>The bag's five pages.</summary>
        public const int Pages = 5;
        /// <summary>
        /// 6 × 10 × 5 = 300 cells. Columns × Rows (60) is also the page stride used by ShowPage and
        /// equals ItemSlots.
        /// </summary>
        public const int TotalCells = Columns * Rows * Pages;

        /// <summary>The recycled bag grid view.</summary>
        private RanBagView bagView;
        private bool modelDirty;
        private int currentPage;
        private RectTransform holdBar;
        private Text holdText;
        private RanInventoryPreview3D preview;
        private Text nameText;
        private Text clubText;
        private Text badgeText;
        private Text schoolText;
        private Text brightText;
        private Text fameText;
        private Text contribText;
        private Text moneyText;
        private Text pointText;
        private Image charTabFace;
        private Image fashionTabFace;
        private Text charTabLabel;
        private Text fashionTabLabel;
        private RectTransform charTabAccent;
        private RectTransform fashionTabAccent;
        private RanHudButton charTabButton;
        private RanHudButton fashionTabButton;
        private int equipMode;
        private RanNumpadModal numpad;
        private RectTransform confirmOverlay;
        private RectTransform armSwap;
        private Text armSwapLabel;
        private RanHudButton armSwapButton;

        public event Action<int> EquipSlotPressed;
        public event Action<int> ItemSlotPressed;
        public event Action<int> ItemSlotRightPressed;
        public event Action<int> ItemSlotHoverEntered;
        public event Action ItemSlotHoverExited;
        public event Action<int> EquipSlotRightPressed;
        public event Action<int> ItemSlotLongPressed;
        /// <summary>The held-item bar (HOLD_ITEM) — tapping the bar
        /// cancels the hold, like right-clicking it.</summary>
        public event Action HoldCancelled;
        /// <summary>The bottom-strip "Sort" button (strip index 3).</summary>
        public event Action SortPressed;
        /// <summary>The strip's "Trash" button (strip index 2) — arms trash
        /// mode: the cell pressed next opens the trash prompt for it.</summary>
        public event Action TrashPressed;
        /// <summary>The strip's "Split" button (strip index 4) — arms split
        /// mode: the cell pressed next opens a split amount prompt.</summary>
        public event Action SplitPressed;
        /// <summary>The strip's "Move" button — arms move mode: the cell
        /// pressed next opens the Map Move prompt.</summary>
        public event Action MovePressed;
        /// <summary>The strip's "Locker" button — opens the locker window.</summary>
        public event Action LockerPressed;
        /// <summary>The strip's "Extend" button (strip index 1) — adds the
        /// opened premium bag's rows (BAG_EXTENSION service window).</summary>
        public event Action ExtendPressed;
        /// <summary>The page changed — the host redraws the grid slice
        /// from its inventory snapshot for the new page.</summary>
        public event Action<int> PageChanged;
        /// <summary>The bag page currently shown.</summary>
        public int CurrentPage => currentPage;
        /// <summary>Legacy accessor — the grid is the view's recycled
        /// cells now, so there are no standing rects to publish. Empty.</summary>
        public IReadOnlyList<RectTransform> BagCellRects => Array.Empty<RectTransform>();
        /// <summary>The recycled grid view — the shell feeds it items.</summary>
        public RanBagView BagView => bagView;
        /// <summary>A drag-move resolved by the grid (the sort mode's
        /// SORT_ITEM_REQ target) — `from`, `to`.</summary>
        public event Action<int, int> ItemDragMoved;
        /// <summary>A held item released outside the grid (grounds throw).</summary>
        public event Action<int, UnityEngine.EventSystems.PointerEventData> ItemDroppedOutside;
        /// <summary>The cell currently held by the sticky grab
        /// (HOLD_ITEM), or -1.</summary>
        public int HeldCell => heldCell;
        /// <summary>Cells dimmed on the next model push.</summary>
        private readonly bool[] modelDim = new bool[TotalCells];
        /// <summary>
        /// -1 means no cell is held. The hold bar is visible only while this is 0 or above.
        /// </summary>
        private int heldCell = -1;
        private readonly RanHudButton[] pageButtons = new RanHudButton[Pages];
        private readonly Image[] pageFaces = new Image[Pages];
        private readonly Text[] pageLabels = new Text[Pages];
        /// <summary>The four bag header tabs (Item / Cash / Combat /
        /// Fashion).</summary>
        private readonly Image[] bagTabs = new Image[4];
        private readonly Text[] bagTabLabels = new Text[4];
        private readonly RectTransform[] bagTabAccents = new RectTransform[4];
        private readonly RanHudButton[] bagTabButtons = new RanHudButton[4];
        private readonly Image[] equipIcons = new Image[EquipSlots];
        private readonly Text[] equipGrades = new Text[EquipSlots];
        private readonly Image[] equipGlyphs = new Image[EquipSlots];
        private readonly Image[] stripFaces = new Image[6];

        protected override string Title => "INVENTORY";
        /// <summary>Design footprint of the expanded panel.</summary>
        protected override UnityEngine.Vector2 ClientSize => new UnityEngine.Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;

        /// <summary>A bag header tab was pressed (0 Item, 1 Cash, 2 Combat,
        /// 3 Fashion).</summary>
        public event Action<int> BagTabPressed;

        /// <summary>0 = Character Info, 1 = Fashion.</summary>
        public int EquipMode => equipMode;
        public event Action<int> EquipModeChanged;

        public enum WearPage
        {
            Fighter = 0,
            Arms = 1,
            Spirit = 2,
            Archer = 3,
        }

        private static class Design
        {
            public const float Width = 1100f;        // = EXPANDED_W
            public const float Height = 478f;        // = VIS_H

            // Left column — appearance block
            public const float LeftX = 0f;
            public const float LeftW = 474f;
            public const float TabY = 2f;
            public const float TabH = 26f;
            public const float NameY = 32f;
            public const float NameH = 20f;
            public const float ClubY = 54f;
            public const float ClubH = 16f;
            public const float BadgeY = 72f;
            public const float BadgeH = 16f;
            public const float FigureX = 132f;
            public const float FigureY = 92f;
            public const float FigureW = 210f;
            public const float FigureH = 252f;
            public const float InfoY = 352f;
            public const float InfoRowH = 24f;

            // Equip wear boxes — columns ride the preview's outer edges
            public const float SlotSize = 56f;
            public const float SlotPitch = 66f;
            public const float ColL1X = 8f;
            public const float ColL2X = 68f;
            public const float ColR1X = 352f;
            public const float ColR2X = 412f;
            public const float ColTopY = 30f;

            // Right column — the bag
            public const float RightX = 480f;
            public const float RightW = 620f;
            public const float BagTitleY = 2f;
            public const float BagTitleH = 20f;
            public const float BagTabY = 24f;
            public const float BagTabH = 34f;
            public const float PageY = 56f;
            public const float PageH = 20f;
            public const float PageColX = 544f;      // 480 + 620 - 76
            public const float PageBtnW = 74f;
            public const float PageBtnH = 56f;
            public const float PagePitch = 62f;
            public const float GridY = 80f;
            public const float GridCols = 10f;
            /// <summary>Stock cell size and pitch of the bag grid.</summary>
            public const float CellSize = 50f;
            public const float CellPitch = 54f;
            // Money/Point rows and the button strip sit under the grid.
            // Strip key order: Locker, Extend, Trash, Sort, Split, Move.
            public const float MoneyY = 404f;
            public const float MoneyH = 24f;    // two rows end at 428
            public const float ButtonsY = 430f; // six buttons end at 472
            public const float ButtonsH = 42f;
        }

        /// <summary>Dim or undim one bag cell on the next model push.</summary>
        public void SetCellDim(int cell, bool dim)
        {
            // Out-of-range cells are ignored. The change shows only after the next LateUpdate
            // push.
            if (cell < 0 || cell >= TotalCells) return;
            modelDim[cell] = dim;
            modelDirty = true;
        }

        public void ClearCellDims()
        {
            // Each call marks the model dirty, but LateUpdate still pushes only once.
            for (int i = 0; i < TotalCells; i++) SetCellDim(i, false);
        }

        /// <summary>Tints the armed strip buttons (Trash / Split / Move).</summary>
        public void SetStripArmed(bool trash, bool split, bool move = false)
        {
            Color armed = new Color(0.85f, 0.68f, 0.15f, 1f);
            // stripFaces indices follow the strip order Locker, Extend, Trash, Sort, Split, Move.
            // A disarmed button returns to TabOn, the tint it was built with.
            if (stripFaces[5] != null) stripFaces[5].color = move ? armed : TabOn;
            if (stripFaces[2] != null) stripFaces[2].color = trash ? armed : TabOn;
            if (stripFaces[4] != null) stripFaces[4].color = split ? armed : TabOn;
        }

        /// <summary>Highlights the active bag header tab.</summary>
        public void SetBagTab(int active)
        {
            for (int i = 0; i < bagTabs.Length; i++)
            {
                if (bagTabs[i] == null) continue;
                MarkTab(bagTabs[i], bagTabLabels[i], bagTabAccents[i], bagTabButtons[i], i == active);
            }
        }

        protected override void BuildContent()
        {
            // The left column spans 0–474 and the right 480–1100, leaving a 6px gap between them.
            RectTransform left = Panel(Body, "Left", Design.LeftX, 0f, Design.LeftW, Design.Height);
            RectTransform right = Panel(Body, "Right", Design.RightX, 0f, Design.RightW, Design.Height);
            BuildCharacterTabs(left);
            BuildIdentity(left);
            BuildFigure(left);
            BuildFootBlock(left);
            BuildWearColumns(left);
            BuildArmSwap(left);
            BuildBagHeader(right);
            BuildGrid(right);
            BuildMoneyRows(right);
            BuildButtonStrip(right);
            // The shared window title strip carries the pin and close
            // controls for every window, so this panel builds none of its own.

            // The numpad modal on this panel for the drop /
            // warehouse-withdraw amount entry.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font, TabOn);
        }

        public RanNumpadModal Numpad => numpad;

        /// <summary>A small in-panel confirmation — the "Are you sure?"
        /// box for the destructive actions (garbage, sell, store). Lives on
        /// the panel Body, so it folds with the panel.</summary>
        public void Confirm(string text, Action yes)
        {
            // Only one confirm box exists at a time. Opening a new one discards the previous box
            // and its pending yes action unrun.
            CloseConfirm();
            const float w = 360f;
            const float h = 150f;
            // Centred on the panel design size: ((1100 − 360) / 2, (478 − 150) / 2) = (370, 164).
            RectTransform overlay = ModalOverlay("Confirm", (Design.Width - w) * 0.5f, (Design.Height - h) * 0.5f, w, h, PanelBack, Gold, 0.5f);
            confirmOverlay = overlay;
            var body = Line(overlay, "Text", 10f, 8f, w - 20f, 80f, text, TextAnchor.MiddleCenter, TextOn, 12);
            body.horizontalOverflow = HorizontalWrapMode.Wrap; // confirm line can be long
            // 150 − 34 − 10 = 106, so the 34px buttons end 10px above the box bottom. Yes spans
            // 64–174 and No spans 186–296, 12px apart around the centre line at 180.
            float by = h - 34f - 10f;
            const float bw = 110f;
            // CloseConfirm runs before the callback so that a yes handler which opens another
            // Confirm keeps it; closing afterwards would destroy the new box. The box is only ever
            // closed once per press.
            ConfirmButton(overlay, "Yes", w * 0.5f - bw - 6f, by, bw, 34f, RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), TabOn, () => { CloseConfirm(); yes?.Invoke(); });
            ConfirmButton(overlay, "No", w * 0.5f + 6f, by, bw, 34f, RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), TabOff, () => CloseConfirm());
        }

        /// <summary>A Confirm-dialog button — an HUD-skin rectangle.</summary>
        private void ConfirmButton(RectTransform parent, string name, float x, float y, float w, float h, string caption, Color tint, Action onPress)
        {
            RectTransform button = Place(parent, name, new Vector4(x, y, w, h));
            Image face = button.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.RectButton;
            face.type = Image.Type.Sliced;
            // The slice multiplier is the inverse of Scale so the sliced borders grow with the
            // panel. The 0.01 floor stops a zero Scale from dividing by zero.
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            face.color = tint;
            face.raycastTarget = true;
            Text label = Line(button, "Label", 0f, 0f, w, h, caption, TextAnchor.MiddleCenter, TextOn, 12);
            label.fontStyle = FontStyle.Bold;
            var hb = button.gameObject.AddComponent<RanHudButton>();
            hb.Id = "bagconfirm_" + name.ToLowerInvariant();
            hb.Init(face, null, label);
            hb.Pressed += () => onPress?.Invoke();
        }

        private void CloseConfirm()
        {
            CloseModalOverlay(ref confirmOverlay);
        }

        private void BuildCharacterTabs(RectTransform parent)
        {
            // "Character Info" | "Vehicle Info" | "Fashion" — header tabs.
            RectTransform charTab = Tab(parent, "TabChar", 4f, Design.TabY, 118f, Design.TabH, Tr.T("ข้อมูลตัวละคร"), true);
            charTabFace = charTab.GetComponent<Image>();
            charTabFace.raycastTarget = true;
            charTabLabel = charTab.GetComponentInChildren<Text>();
            charTabAccent = charTab.Find("Accent") as RectTransform;
            charTabButton = charTab.gameObject.AddComponent<RanHudButton>();
            charTabButton.Id = "bagtab_char"; charTabButton.Init(charTabFace, null, charTabLabel);
            // Tabs act on release, not press, unlike the bag header tabs and strip buttons.
            charTabButton.Released += () => SetEquipMode(0);

            // "Vehicle Info" — toggles the separate vehicle window.
            Component vehicleTab = Tab(parent, "TabVehicle", 124f, Design.TabY, 118f, Design.TabH, Tr.T("ข้อมูลยานพาหนะ"), false);
            Image vehicleFace = vehicleTab.GetComponent<Image>();
            vehicleFace.raycastTarget = true;
            RanHudButton vehicleBtn = vehicleTab.gameObject.AddComponent<RanHudButton>();
            vehicleBtn.Id = "bagtab_vehicle"; vehicleBtn.Init(vehicleFace, null, null);
            // The Vehicle tab never changes equipMode or its own tint. It only toggles a window
            // under this window's parent.
            vehicleBtn.Released += () => RanVehicleWindow.Toggle(transform.parent);

            // "Fashion" (attire appearance)
            RectTransform fashionTab = Tab(parent, "TabFashion", 244f, Design.TabY, 118f, Design.TabH, Tr.T("ชุดแฟชั่น"), false);
            fashionTabFace = fashionTab.GetComponent<Image>();
            fashionTabFace.raycastTarget = true;
            fashionTabLabel = fashionTab.GetComponentInChildren<Text>();
            fashionTabAccent = fashionTab.Find("Accent") as RectTransform;
            fashionTabButton = fashionTab.gameObject.AddComponent<RanHudButton>();
            fashionTabButton.Id = "bagtab_fashion"; fashionTabButton.Init(fashionTabFace, null, fashionTabLabel);
            fashionTabButton.Released += () => SetEquipMode(1);
        }

        /// <summary>Switch the equip box view between "Character Info" (0)
        /// and "Fashion" (1). Fires EquipModeChanged; tab colours follow.
        /// </summary>
        public void SetEquipMode(int mode)
        {
            // Any mode above 1 becomes Fashion and any below 0 becomes Character. The event fires
            // even when the mode is unchanged.
            equipMode = Mathf.Clamp(mode, 0, 1);
            MarkTab(charTabFace, charTabLabel, charTabAccent, charTabButton, equipMode == 0);
            MarkTab(fashionTabFace, fashionTabLabel, fashionTabAccent, fashionTabButton, equipMode == 1);
            EquipModeChanged?.Invoke(equipMode);
        }

        /// <summary>Header-tab state — sliced art stays fixed; the
        /// active tab uses a tint plus a gold underline.</summary>
        private static void MarkTab(Image face, Text label, RectTransform accent, RanHudButton button, bool on)
        {
            Color colour = on ? TabActive : TabOff;
            // When a button exists, the colour is routed through it instead of the Image, so the
            // button's own colour handling stays in step.
            if (button != null) button.SetFaceColor(colour); else if (face != null) face.color = colour;
            if (label != null)
            {
                label.color = on ? Gold : TextOff;
                label.fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
            }
            if (accent != null) accent.gameObject.SetActive(on);
        }

        private void BuildIdentity(RectTransform parent)
        {
            // The identity lines share the figure's x and width (132, 210), so they centre over
            // the preview.
            nameText = Line(parent, "Name", 132f, Design.NameY, 210f, Design.NameH, string.Empty, TextAnchor.MiddleCenter, TextOn, 13);
            nameText.fontStyle = FontStyle.Bold;
            clubText = Line(parent, "Club", 132f, Design.ClubY, 210f, Design.ClubH, Tr.T("[ไม่มีสังกัดให้เข้าร่วม]"), TextAnchor.MiddleCenter, Gold, 11);
            badgeText = Line(parent, "Badge", 132f, Design.BadgeY, 210f, Design.BadgeH, Tr.T("ไม่มีตรา"), TextAnchor.MiddleCenter, TextOff, 11);
        }

        /// <summary>Wear slot boxes in four columns beside the preview.
        /// The index is the equip slot (see SlotGlyphs).</summary>
        private void BuildWearColumns(RectTransform parent)
        {
            // {WearIndex}, {x}, {y}
            (int WearIndex, float x, float y)[] layout = new (int, float, float)[]
            {
                (0, Design.ColL2X, Design.ColTopY),                       // head
                (2, Design.ColL2X, Design.ColTopY + Design.SlotPitch),    // upper
                (6, Design.ColL2X, Design.ColTopY + 132f),                // lower
                (5, Design.ColL2X, Design.ColTopY + 198f),                // hand
                (9, Design.ColL2X, Design.ColTopY + 264f),                // foot

                (12, Design.ColL1X, Design.ColTopY),                      // waist
                (8, Design.ColL1X, Design.ColTopY + Design.SlotPitch),    // right hand
                (3, Design.ColL1X, Design.ColTopY + 132f),                // left hand
                (11, Design.ColL1X, Design.ColTopY + 198f),               // vehicle

                (13, Design.ColR1X, Design.ColTopY),                      // earring
                (14, Design.ColR1X, Design.ColTopY + Design.SlotPitch),   // decoration
                (1, Design.ColR1X, Design.ColTopY + 132f),                // neck
                (4, Design.ColR1X, Design.ColTopY + 198f),                // wrist
                (10, Design.ColR1X, Design.ColTopY + 264f),               // finger

                (15, Design.ColR2X, Design.ColTopY + 132f),               // accessory
                (16, Design.ColR2X, Design.ColTopY + 198f),               // accessory
                (7, Design.ColR2X, Design.ColTopY + 264f),                // finger
            };
            // Pitch 66 gives rows at 30, 96, 162, 228 and 294. The table covers slots 0–16 exactly
            // once, which must stay in step with EquipSlots and SlotGlyphs. The outer-left column
            // stops at 228, leaving 294 free for the arm swap.
            foreach ((int WearIndex, float x, float y) in layout) BuildWearSlot(parent, WearIndex, x, y);
        }

        /// <summary>Arm-slot dual-set swap (ASlotDualPageWindow). Shown only
        /// when the arm set is dual; tapping sends SLOT_HOLD_OPEN_REQ.</summary>
        public event Action ArmSwapPressed;

        /// <summary>The swap button sits at the foot of the outer-left
        /// column, under the vehicle slot.</summary>
        private void BuildArmSwap(RectTransform parent)
        {
            const float size = 56f;
            float x = Design.ColL1X;
            // 30 + 264 = 294, the fifth row position of the outer-left column, which has no wear
            // slot.
            float y = Design.ColTopY + 264f;     // under the vehicle slot
            armSwap = Place(parent, "ArmSwap", new Vector4(x, y, size, size));
            Image face = armSwap.gameObject.AddComponent<Image>();
            face.color = TabActive;
            face.raycastTarget = true;
            Outline(armSwap, SlotEdge);
            armSwapLabel = Line(armSwap, "Caption", 0f, 0f, size, size, "A", TextAnchor.MiddleCenter, Gold, 12);
            armSwapLabel.fontStyle = FontStyle.Bold;
            armSwapButton = armSwap.gameObject.AddComponent<RanHudButton>();
            armSwapButton.Id = "wear_armswap";
            armSwapButton.Init(face, null, armSwapLabel);
            armSwapButton.Released += () => ArmSwapPressed?.Invoke();
            // The button stays hidden until a host calls SetArmSet with visible set.
            armSwap.gameObject.SetActive(false);
        }

        /// <summary>Show/refresh the arm-swap button for the active char:
        /// the host decides visibility for the character's class and passes
        /// the CURRENT use_sub_weapon bit; `pending` shows the button as
        /// waiting while the swap request is in flight.</summary>
        public void SetArmSet(bool visible, bool useSub, bool pending)
        {
            // Calls made before the panel is built are ignored.
            if (armSwap == null) return;
            armSwap.gameObject.SetActive(visible);
            // A hidden button keeps its last label; it is rewritten on the next visible call.
            if (!visible) return;
            armSwapLabel.text = (useSub ? Tr.T("ชุด B") : Tr.T("ชุด A")) + "\n" + (pending ? "..." : Tr.T("สลับ"));
        }

        private void BuildWearSlot(RectTransform parent, int index, float x, float y)
        {
            RectTransform slot = Place(parent, $"Wear{index}", new Vector4(x, y, Design.SlotSize, Design.SlotSize));
            Image back = slot.gameObject.AddComponent<Image>();
            back.color = SlotBack;
            back.raycastTarget = true;
            Outline(slot, SlotEdge);
            // The glyph is created before the icon and the grade, so sibling order draws it
            // beneath both.
            GameObject glyphGo = new GameObject("Glyph", typeof(RectTransform), typeof(Image));
            glyphGo.transform.SetParent(slot, false);
            RectTransform glyphRect = glyphGo.GetComponent<RectTransform>();
            glyphRect.anchorMin = Vector2.zero;
            glyphRect.anchorMax = Vector2.one;
            // The per-slot ghost glyph sits BEHIND the item icon (an
            // equipped piece occludes it) and is NOT hit-testable — a
            // raycast target here would swallow hovers/taps over the slot.
            float iconInset = 9f * Scale;
            glyphRect.offsetMin = new Vector2(iconInset, iconInset);
            glyphRect.offsetMax = new Vector2(-iconInset, -iconInset);
            equipGlyphs[index] = glyphGo.GetComponent<Image>();
            equipGlyphs[index].sprite = RanHudSkin.Load(SlotGlyphs[index]);
            equipGlyphs[index].color = GlyphTint;
            equipGlyphs[index].preserveAspect = true;
            equipGlyphs[index].raycastTarget = false;
            equipGlyphs[index].enabled = equipGlyphs[index].sprite != null;

            // The wear icon fills the slot with a small inset.
            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(slot, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            float inset = 2f * Scale;
            iconRect.offsetMin = new Vector2(inset, inset);
            iconRect.offsetMax = new Vector2(-inset, -inset);
            equipIcons[index] = iconGo.GetComponent<Image>();
            equipIcons[index].enabled = false;
            equipIcons[index].preserveAspect = true;
            equipIcons[index].raycastTarget = false;

            // The grade is the last child, so its badge draws over the icon.
            GameObject gradeGo = new GameObject("Grade", typeof(RectTransform), typeof(Text));
            gradeGo.transform.SetParent(slot, false);
            RectTransform gradeRect = gradeGo.GetComponent<RectTransform>();
            gradeRect.anchorMin = new Vector2(1f, 1f);
            gradeRect.anchorMax = new Vector2(1f, 1f);
            gradeRect.pivot = new Vector2(1f, 1f);
            gradeRect.anchoredPosition = new Vector2(-2f * Scale, -1f * Scale);
            gradeRect.sizeDelta = new Vector2(40f * Scale, 16f * Scale);
            equipGrades[index] = gradeGo.GetComponent<Text>();
            equipGrades[index].font = Font;
            // A bold cyan badge on a black shadow so the "+x"/"F" pops
            // wherever it lands.
            equipGrades[index].fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            equipGrades[index].fontStyle = FontStyle.Bold;
            equipGrades[index].alignment = TextAnchor.UpperRight;
            equipGrades[index].color = new Color(0.55f, 0.95f, 1f);
            equipGrades[index].horizontalOverflow = HorizontalWrapMode.Overflow;
            equipGrades[index].raycastTarget = false;
            Shadow gradeShadow = gradeGo.AddComponent<Shadow>();
            gradeShadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            gradeShadow.effectDistance = new Vector2(1f, -1f);

            RanHudButton button = slot.gameObject.AddComponent<RanHudButton>();
            button.Id = $"equip{index}";
            // Each box is also tagged with its equip index through Slot.
            button.Slot = index;
            button.Init(back, equipIcons[index], null);
            button.Pressed += () =>
            {
                RanAudioManager.Instance.PlayUISound(255, 1f);
                EquipSlotPressed?.Invoke(index);
            };
            button.RightPressed += () => EquipSlotRightPressed?.Invoke(index);
        }

        /// <summary>The character preview — a RawImage mount so it scales
        /// with the panel.
        /// </summary>
        private void BuildFigure(RectTransform parent)
        {
            RectTransform figure = Place(parent, "Figure", new Vector4(Design.FigureX, Design.FigureY, Design.FigureW, Design.FigureH));
            figure.SetAsFirstSibling(); // the panel's other children render AFTER → on top
            RawImage raw = figure.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            // Own 3D render of the CURRENT character into this RawImage.
            preview = RanInventoryPreview3D.Create(raw);
        }

        private void BuildFootBlock(RectTransform parent)
        {
            // The bottom info block in 24px rows.
            float y = Design.InfoY;

            // Four 24px rows from 352 end at 448, below the wear columns' last row (294 + 56 =
            // 350).
            schoolText = Line(parent, "School", 8f, y, 458f, Design.InfoRowH, string.Empty, TextAnchor.MiddleLeft, TextOn, 12);
            y += Design.InfoRowH;
            Line(parent, "BrightLabel", 8f, y, 80f, Design.InfoRowH, Tr.T("ค่าความดี"), TextAnchor.MiddleLeft, TextOff, 12);
            brightText = Line(parent, "Bright", 90f, y, 374f, Design.InfoRowH, "0", TextAnchor.MiddleRight, TextOn, 12);
            y += Design.InfoRowH;
            Line(parent, "FameLabel", 8f, y, 80f, Design.InfoRowH, Tr.T("ชื่อเสียง"), TextAnchor.MiddleLeft, TextOff, 12);
            fameText = Line(parent, "Fame", 90f, y, 374f, Design.InfoRowH, "0", TextAnchor.MiddleRight, TextOn, 12);
            y += Design.InfoRowH;
            Line(parent, "ContribLabel", 8f, y, 80f, Design.InfoRowH, Tr.T("ผลงาน"), TextAnchor.MiddleLeft, TextOff, 12);
            contribText = Line(parent, "Contrib", 90f, y, 374f, Design.InfoRowH, "0", TextAnchor.MiddleRight, TextOn, 12);
        }

        private void BuildBagHeader(RectTransform parent)
        {
            // Header tabs Item / Cash / Combat / Fashion directly above the
            // bag; each tab press is reported through BagTabPressed.
            // Bag title line (RanGameWord INVENTORY_NAME_STATIC index 0).
            Line(parent, "BagTitle", 6f, Design.BagTitleY, Design.RightW - 12f, Design.BagTitleH, RanGameWord.Get("INVENTORY_NAME_STATIC", 0), TextAnchor.MiddleLeft, TextOn, 12).fontStyle = FontStyle.Bold;
            // (620 − 12) / 4 = 152 per tab. Each is drawn 150 wide, leaving a 2px gap.
            float tabW = (Design.RightW - 12f) / 4f;
            // Item | Cash | Combat | Fashion
            string[] tabLabels = { Tr.T("เป้"), Tr.T("แบ็งค์"), Tr.T("อยากได้"), Tr.T("แฟชั่น") };
            for (int pageIndex = 0; pageIndex < 4; pageIndex++)
            {
                // C# for-loops share one loop variable across iterations, so the lambda needs its
                // own copy; capturing pageIndex directly would report 4 for every tab.
                int captured = pageIndex;
                RectTransform tab = Tab(parent, $"BagTab{pageIndex}", 6f + tabW * pageIndex, Design.BagTabY, tabW - 2f, Design.BagTabH, tabLabels[pageIndex], pageIndex == 0);
                bagTabs[pageIndex] = tab.GetComponent<Image>();
                bagTabLabels[pageIndex] = tab.GetComponentInChildren<Text>();
                bagTabAccents[pageIndex] = tab.Find("Accent") as RectTransform;
                bagTabs[pageIndex].raycastTarget = true;
                RanHudButton button = tab.gameObject.AddComponent<RanHudButton>();
                bagTabButtons[pageIndex] = button;
                button.Id = $"bagtab{pageIndex}";
                button.Init(bagTabs[pageIndex], null, bagTabLabels[pageIndex]);
                button.Pressed += () => BagTabPressed?.Invoke(captured);
            }
            // The small help button toggles the guide overlay.
            RectTransform helpBtn = Place(parent, "PageHelp", new Vector4(Design.RightW - 26f, Design.BagTabY + 31f, 22f, 22f));
            Image helpFace = helpBtn.gameObject.AddComponent<Image>();
            helpFace.sprite = RanHudSkin.RectButton;
            helpFace.type = Image.Type.Sliced;
            helpFace.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            helpFace.color = TabOff;
            helpFace.raycastTarget = true;
            Text helpLabel = Line(helpBtn, "Glyph", 0f, 0f, 22f, 22f, "?", TextAnchor.MiddleCenter, TextOn, 12);
            RanHudButton hb = helpBtn.gameObject.AddComponent<RanHudButton>();
            hb.Id = "baghelp"; hb.Init(helpFace, null, helpLabel);
            hb.Pressed += ShowHelp;

            // The held-item bar (HOLD_ITEM_RENDER_STATIC_TEXT) — hidden
            // until a cell is held; tapping it cancels the hold.
            holdBar = Place(parent, "HoldBar", new Vector4(6f, Design.BagTabY, Design.RightW - 12f, Design.BagTabH));
            Image barFace = holdBar.gameObject.AddComponent<Image>();
            barFace.color = new Color(0.55f, 0.42f, 0.12f, 0.97f);
            barFace.raycastTarget = true;
            Outline(holdBar, Gold);
            holdText = Line(holdBar, "Text", 6f, 0f, Design.RightW - 24f, Design.BagTabH, Tr.T("เลื่อนหาช่องปลายทางแล้วแตะ  (แตะแถบนี้ = ยกเลิก)"), TextAnchor.MiddleCenter, TextOn, 11);
            RanHudButton barButton = holdBar.gameObject.AddComponent<RanHudButton>();
            barButton.Id = "baghold";
            barButton.Init(barFace, null, holdText);
            barButton.Pressed += () => HoldCancelled?.Invoke();
            holdBar.gameObject.SetActive(false);
        }

        private RectTransform helpOverlay;

        /// <summary>The Help page text — an overlay over the bag column
        /// listing the bag's buttons & functions. Toggled by the help
        /// button; tapping the overlay closes it.</summary>
        private void ShowHelp()
        {
            // A second press of the help button closes the sheet instead of stacking another.
            if (helpOverlay != null) { Destroy(helpOverlay.gameObject); helpOverlay = null; return; }
            // A near-opaque sheet over the whole bag column.
            helpOverlay = Place(Body, "HelpOverlay", new Vector4(Design.RightX + 6f, 6f, Design.RightW - 12f, Design.Height - 12f));
            Image backdrop = helpOverlay.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0.06f, 0.065f, 0.08f, 0.97f);
            backdrop.raycastTarget = true;
            Outline(helpOverlay, Gold);
            StringBuilder help = new StringBuilder();
            int helpLines = RanGameText.LineCount("INVENTORY_HELP_INVEN");
            // One game-text line per row. Zero lines leaves an empty sheet that still closes on
            // tap.
            for (int i = 0; i < helpLines; i++) help.AppendLine(RanGameText.Get("INVENTORY_HELP_INVEN", i));
            Text body = Line(helpOverlay, "Text", 10f, 8f, Design.RightW - 32f,
                Design.Height - 28f, help.ToString(), TextAnchor.UpperLeft, TextOn, 10);
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanHudButton closeHelp = helpOverlay.gameObject.AddComponent<RanHudButton>();
            closeHelp.Id = "baghelpclose"; closeHelp.Init(backdrop, null, body);
            // The null check covers the sheet having already been removed by the help button or
            // Hide.
            closeHelp.Pressed += () => { if (helpOverlay != null) Destroy(helpOverlay.gameObject); helpOverlay = null; };
            // The sheet moves to the end of Body's children so it draws over the bag column and
            // any Body child existing when it opens.
            helpOverlay.SetAsLastSibling();
        }
        private readonly Image[] itemIcons = new Image[ItemSlots];
        private readonly Text[] itemCounts = new Text[ItemSlots];
        private readonly Text[] itemGrades = new Text[ItemSlots];
        private readonly Text[] itemLocked = new Text[ItemSlots];

        public void ShowPage(int page)
        {
            // Out-of-range pages snap to the nearest end. For example, -1 shows page 0 and 9 shows
            // page 4.
            page = Mathf.Clamp(page, 0, Pages - 1);
            // The comparison is taken before currentPage is overwritten, so PageChanged fires only
            // on a real page change.
            bool changed = page != currentPage;
            currentPage = page;
            // The view scrolls within grid coordinates (page N starts at
            // cell N*60), so a page turn is just a scroll-to.
            bagView?.ScrollTo(page * (Columns * Rows));
            if (changed) PageChanged?.Invoke(page);
        }

        // ---- bag view model (the host feeds what the view renders — no
        // icon walking inside the window).
        private readonly Sprite[] modelIcon = new Sprite[TotalCells];
        private readonly int[] modelCount = new int[TotalCells];
        private readonly int[] modelGrade = new int[TotalCells];
        private readonly int[] modelCat = new int[TotalCells];
        private readonly string[] modelTag = new string[TotalCells];
        private readonly bool[] modelBound = new bool[TotalCells];

        /// <summary>Push the model to the view — deduped to once per frame
        /// via the LateUpdate flush.</summary>
        private void PushModel()
        {
            // The flag is cleared before the null check, so a push made before the view exists is
            // dropped. It is not retried until the next model change marks the model dirty again.
            modelDirty = false;
            if (bagView == null) return;
            // Each push rebuilds the view from scratch, clearing it and re-setting all 300 cells.
            // The model arrays are therefore the only source of truth.
            bagView.ClearModel();
            bagView.SetUsable(usableCells);
            for (int i = 0; i < TotalCells; i++)
            {
                // An icon-less cell counts as empty. Its count, grade, tag and bound state are not
                // sent, even if SetItem stored them.
                if (modelIcon[i] != null)
                {
                    bagView.SetCell(i, modelIcon[i], modelCount[i], modelGrade[i], modelCat[i]);
                    // Optional tag badge and bound-state signal.
                    if (modelTag[i] != null) bagView.SetTag(i, modelTag[i]);
                    bagView.SetBound(i, modelBound[i]);
                }
                // Dimming is applied independently of content, so empty cells can dim too. The
                // held cell always dims, whatever modelDim holds.
                if (modelDim[i] || i == heldCell) bagView.SetDim(i, true);
            }
            bagView.Apply();
        }

        /// <summary>
        /// Any number of SetItem/SetHeld/SetCellDim calls in one frame cost a single push here,
        /// after Update has run.
        /// </summary>
        private void LateUpdate() { if (modelDirty) PushModel(); }

        private void BuildGrid(RectTransform parent)
        {
            // Outside the PC layout the grid uses larger 61px cells / pitch 65
            // in 8 columns x 5 visible rows; the PC layout keeps the stock
            // 10 columns x 6 visible rows at 50 / 54.
            bool large = !RanPcSkillBar.UsesPcLayout;
            int gridColumns = large ? 8 : (int)Design.GridCols;
            int visibleRows = large ? 5 : 6;
            float cellSize = large ? 61f : Design.CellSize;
            // PC fit: the last of 10 columns ends at 8 + 9×54 + 50 = 544, exactly the rail's x.
            // Six rows end at 80 + 5×54 + 50 = 400, above the Money rows at 404. Large: 8 + 7×65 +
            // 61 = 524 wide, and 80 + 4×65 + 61 = 401 tall.
            float cellPitch = large ? 65f : Design.CellPitch;
            RanBagGrid.Style gridStyle = new RanBagGrid.Style
            {
                CellSize = cellSize,
                CellPitch = cellPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                CountSize = large ? 14 : 12,
                GradeSize = large ? 13 : 11,
                Input = RanBagGrid.InputMode.HudButton,
                IdPrefix = "cell",
            };
            float gridX = 8f;
            RanBagView.Options options = new RanBagView.Options
            {
                Columns = gridColumns,
                VisibleRows = visibleRows,
                Style = gridStyle,
                IdPrefix = "inv",
                RailVertical = true,
                RailOrigin = new Vector2(Design.PageColX, Design.GridY),
                RailButton = new Vector2(Design.PageBtnW, 50f),
                RailPitch = 54f,
            };
            bagView = RanBagView.Create(parent, gridX, Design.GridY, options, Scale, Font);
            bagView.CellTapped += i => ItemSlotPressed?.Invoke(i);
            bagView.CellHeld += i => ItemSlotLongPressed?.Invoke(i);
            bagView.CellRightPressed += i => ItemSlotRightPressed?.Invoke(i);
            bagView.HoverEntered += i => ItemSlotHoverEntered?.Invoke(i);
            bagView.HoverExited += () => ItemSlotHoverExited?.Invoke();
            bagView.MoveRequested += (from, to) => ItemDragMoved?.Invoke(from, to);
            bagView.DroppedOutside += (from, e) => ItemDroppedOutside?.Invoke(from, e);
        }

        private void BuildMoneyRows(RectTransform parent)
        {
            // Money / Point two-column rows — tinted panels under the grid.
            float headerW = (Design.RightW - 24f) * 0.5f;
            moneyText = MoneyRow(parent, "Money", 8f, Design.MoneyY, headerW, Gold, out Text moneyLabel);
            moneyLabel.text = Tr.T("เงิน");
            moneyLabel.color = TextOff;
            pointText = MoneyRow(parent, "Point", 16f + headerW, Design.MoneyY, headerW, TextOff, out Text pointLabel);
            pointLabel.text = "Battle Point";
            pointLabel.color = TextOff;
        }

        private Text MoneyRow(RectTransform parent, string name, float x, float y, float w, Color colour, out Text label)
        {
            RectTransform row = Place(parent, name, new Vector4(x, y, w, Design.MoneyH));
            Image rowPanel = row.gameObject.AddComponent<Image>();
            rowPanel.color = new Color(0f, 0f, 0f, 0.45f);
            rowPanel.raycastTarget = false;
            label = Line(row, "Label", 6f, 0f, 110f, Design.MoneyH, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
            // The value spans nearly the whole row, right-aligned, so it shares the row with the
            // left-aligned label.
            return Line(row, "Value", 6f, 0f, w - 14f, Design.MoneyH, "0", TextAnchor.MiddleRight, colour, 13);
        }

        private void BuildButtonStrip(RectTransform parent)
        {
            // Six rectangular buttons (game text: INVENTORY_BUTTON_TEXT 0-4,
            // the last one "Move"): Locker, Extend, Trash, Sort, Split, Move.
            // Trash discards the slotted item, Sort sorts the bag, Split
            // divides a stack, Move opens the Map Move window.
            // Six equal buttons across the bag width — 6px side insets and
            // 3px gaps.
            float stripH = Design.ButtonsH;
            // (620 − 12) / 6 ≈ 101.3 per button. Each is 3px narrower than its stride, and all
            // span y 430–472.
            float stride = (Design.RightW - 12f) / 6f;
            for (int i = 0; i < 6; i++)
            {
                // The per-iteration copy keeps each button's lambda on its own index; the shared
                // loop variable would be 6 by the time any button is pressed.
                int index = i;
                // Only the sixth caption comes from Tr.T; game text supplies captions 0–4.
                string caption = i == 5 ? Tr.T("ย้าย") : RanGameWord.Get("INVENTORY_BUTTON_TEXT", i);
                RectTransform button = Place(parent, $"BagButton{i}", new Vector4(6f + i * stride, Design.ButtonsY, stride - 3f, stripH));
                Image face = button.gameObject.AddComponent<Image>();
                face.sprite = RanHudSkin.RectButton;
                face.type = Image.Type.Sliced;
                face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                face.color = TabOn;
                face.raycastTarget = true;
                stripFaces[i] = face;
                Text label = Line(button, "Glyph", 0f, 0f, stride - 3f, stripH, caption, TextAnchor.MiddleCenter, TextOn, 14);
                RanHudButton hb = button.gameObject.AddComponent<RanHudButton>();
                hb.Id = $"bagbutton{i}";
                hb.Init(face, null, label);
                hb.Pressed += () =>
                {
                    // This index-to-event map must match the stripFaces indices used by
                    // SetStripArmed (2 Trash, 4 Split, 5 Move). Reordering the strip means
                    // changing both.
                    switch (index)
                    {
                        case 0: LockerPressed?.Invoke(); break;
                        case 1: ExtendPressed?.Invoke(); break;
                        case 2: TrashPressed?.Invoke(); break;
                        case 3: SortPressed?.Invoke(); break;
                        case 4: SplitPressed?.Invoke(); break;
                        case 5: MovePressed?.Invoke(); break;
                    }
                };
            }
        }

        #region Builder primitives

        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform panel = Place(parent, name, new Vector4(x, y, w, h));
            Image back = panel.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;
            Outline(panel, PanelEdge);
            return panel;
        }

        /// <summary>Four tinted edge bars approximate a 1px border.</summary>
        private void Outline(RectTransform target, Color colour)
        {
            (Vector2 amin, Vector2 amax, Vector2 omin, Vector2 omax)[] edges =
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)), // top
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)), // bottom
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)), // left
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)), // right
            };
            // Each edge is a 1px bar inside the target's rectangle, anchored to one side with a
            // 1px offset. For example, the top bar spans the full width from y −1 to 0.
            foreach ((Vector2 amin, Vector2 amax, Vector2 omin, Vector2 omax) in edges)
            {
                GameObject edgeGo = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                edgeGo.transform.SetParent(target, false);
                RectTransform edge = edgeGo.GetComponent<RectTransform>();
                edge.anchorMin = amin;
                edge.anchorMax = amax;
                edge.offsetMin = omin;
                edge.offsetMax = omax;
                Image image = edgeGo.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }

        private RectTransform Tab(RectTransform parent, string name, float x, float y, float w, float h, string caption, bool active)
        {
            RectTransform tab = Place(parent, name, new Vector4(x, y, w, h));
            Image back = tab.gameObject.AddComponent<Image>();
            back.color = active ? TabOn : TabOff;
            // The tab face starts non-hit-testable. Callers that attach a RanHudButton switch
            // raycastTarget on themselves.
            back.raycastTarget = false;
            Outline(tab, SlotEdge);
            Text label = Line(tab, "Caption", 0f, 0f, w, h, caption, TextAnchor.MiddleCenter, active ? Gold : TextOff, 13);
            label.fontStyle = active ? FontStyle.Bold : FontStyle.Normal;
            // A 4px gold underline along the tab's bottom edge, shown only for the active tab.
            RectTransform accent = Place(tab, "Accent", new Vector4(0f, h - 4f, w, 4f));
            Image accentImage = accent.gameObject.AddComponent<Image>();
            accentImage.color = Gold;
            accentImage.raycastTarget = false;
            accent.gameObject.SetActive(active);
            // The final tint matches what MarkTab applies, so a tab looks the same before and
            // after its first toggle.
            back.color = active ? TabActive : TabOff;
            return tab;
        }

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            Text t = rect.gameObject.AddComponent<Text>();
            t.font = Font;
            // Sizes are design pixels scaled and rounded. For example, 12 at Scale 1.25 becomes
            // 15.
            t.fontSize = Mathf.RoundToInt(size * Scale);
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            t.raycastTarget = false;
            // Both overflows are on, so scaled text is never clipped or hidden when it exceeds its
            // box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
        #endregion

        #region Equip box ghosts
        /// <summary>Per equipment slot ghost glyph — the packaged slot_*
        /// sprite names, indexed by equip slot.</summary>
        private static readonly string[] SlotGlyphs =
        {
            "slot_head", "slot_neck", "slot_upper", "slot_lhand", "slot_wrist", "slot_hand", "slot_lower",
            "slot_finger", "slot_rhand", "slot_foot", "slot_finger", "slot_vehicle", "slot_waist",
            "slot_earring", "slot_decoration", "slot_accessory", "slot_accessory",
        };

        /// <summary>
        /// Low-contrast ghost tint: legible over the panel back without
        /// ever competing with an item icon.
        /// </summary>
        private static readonly Color GlyphTint = new Color(1f, 1f, 1f, 0.22f);

        private static readonly Color PanelBack = new Color(0.1f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.5f, 0.52f, 0.56f, 1f);
        private static readonly Color TabOn = new Color(0.29f, 0.31f, 0.35f, 1f);
        private static readonly Color TabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color TabActive = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color SlotBack = new Color(0.055f, 0.06f, 0.07f, 1f);
        private static readonly Color SlotEdge = new Color(0.4f, 0.42f, 0.46f, 1f);

        /// <summary>
        /// Show or clear one equip box: icon, grade text. `grade` is the
        /// upgrade grade (0 hides it); `ghost` draws the icon at 45% alpha
        /// and marks it "F".
        /// </summary>
        public void SetEquip(int slot, Sprite icon, int grade = 0, bool ghost = false)
        {
            // Calls before BuildContent, or with a slot outside 0–16, are ignored.
            if (slot < 0 || slot >= EquipSlots || equipIcons[slot] == null) return;
            equipIcons[slot].sprite = icon;
            equipIcons[slot].enabled = icon != null;
            // A ghost icon is drawn at 45% alpha. A normal icon is reset to opaque white so an
            // earlier ghost tint never sticks.
            equipIcons[slot].color = ghost ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
            // The ghost glyph is shown only for an empty slot whose slot_* sprite actually loaded.
            if (equipGlyphs[slot] != null) equipGlyphs[slot].enabled = icon == null && equipGlyphs[slot].sprite != null;
            if (equipGrades[slot] != null)
            {
                // Precedence: an empty slot shows nothing. A ghost shows "F" whatever its grade.
                // Otherwise grade 0 or below shows nothing and, for example, grade 7 shows "+7".
                equipGrades[slot].text = icon == null ? string.Empty : ghost ? "F" : grade > 0 ? $"+{grade}" : string.Empty;
            }
        }

        public void SetItem(int cell, Sprite icon, int count, int grade = 0, int category = 5, string tag = null, bool bound = false)
        {
            // Cells outside 0–299 are ignored silently.
            if (cell < 0 || cell >= TotalCells) return;
            // Optional tag and bound state (non-tradable items).
            modelTag[cell] = tag;
            modelBound[cell] = bound;
            // MODEL-FIRST: the view owns the per-slot treatment across all
            // 300 cells; the host feeds the model.
            modelIcon[cell] = icon;
            modelCount[cell] = count;
            modelGrade[cell] = grade;
            modelCat[cell] = category;
            modelDirty = true;
        }

        public void ClearItems()
        {
            // Dims and the held cell are not cleared here; ClearCellDims and ClearHeld reset
            // those.
            Array.Clear(modelIcon, 0, modelIcon.Length);
            Array.Clear(modelCount, 0, modelCount.Length);
            Array.Clear(modelGrade, 0, modelGrade.Length);
            Array.Clear(modelCat, 0, modelCat.Length);
            Array.Clear(modelTag, 0, modelTag.Length);
            Array.Clear(modelBound, 0, modelBound.Length);
            modelDirty = true;
        }

        private int usableCells = ItemSlots;

        /// <summary>Usable cells are the bag's LEADING globals across the
        /// whole 300-cell view: 60 base plus any extension rows.</summary>
        public void SetUsableCells(int cells)
        {
            // The value is clamped to 0–300. Cells at or above the count read as locked in
            // IsLocked.
            usableCells = Mathf.Clamp(cells, 0, TotalCells);
            modelDirty = true;
        }

        /// <summary>Global read (300-cell view): a cell is usable below the
        /// `usableCells` ceiling.</summary>
        public bool IsLocked(int cell) { return cell < 0 || cell >= usableCells; }


        /// <summary>Sticky grab (HOLD_ITEM_RENDER_STATIC_TEXT) — `cell` is
        /// the cell currently held; the second click drops it.
        /// MODEL-FIRST: the held cell is dimmed on the next model push.
        /// </summary>
        public void SetHeld(int cell)
        {
            // Any out-of-range cell, including -1, clears the hold the same way ClearHeld does.
            heldCell = cell >= 0 && cell < TotalCells ? cell : -1;
            if (holdBar != null) holdBar.gameObject.SetActive(heldCell >= 0);
            modelDirty = true;
        }

        public void ClearHeld() => SetHeld(-1);

        public override void Hide()
        {
            // Closing releases a sticky hold client-side, and the overlays
            // do not survive a reopen.
            if (heldCell >= 0)
            {
                // Hide clears the hold directly without raising HoldCancelled, so a host that
                // tracks the hold must reset its own state when the window hides.
                heldCell = -1;
                modelDirty = true;
                if (holdBar != null) holdBar.gameObject.SetActive(false);
            }
            // Stop an in-flight grid gesture — leaving the window hidden
            // never delivers the release that would end it.
            bagView?.CancelGesture();
            RanItemTooltip.Hide();
            if (helpOverlay != null) Destroy(helpOverlay.gameObject);
            helpOverlay = null;
            CloseConfirm();
            numpad?.Close();
            // Cleanup runs before the base hide, while the overlays and the view are still live.
            base.Hide();
        }
        #endregion

        #region Synchronous model

        /// <summary>Money + Point rows — the host calls this on inventory
        /// changes.</summary>
        public void SetMoney(long money)
        {
            // "N0" groups thousands under the current culture, with no decimals; for example
            // 1234567 becomes "1,234,567" in en-US.
            if (moneyText != null) moneyText.text = money.ToString("N0");
        }

        public void SetPoint(long point)
        {
            if (pointText != null) pointText.text = point.ToString("N0");
        }

        /// <summary>Header + footer identity from the active character:
        /// name/level, school/class, fame and contribution.</summary>
        public void SetIdentity(string name, int level, string school, string className, int bright, int fame, int contribution)
        {
            // Two spaces separate the level from the name. Brightness is not set here; SetBright
            // updates it separately.
            if (nameText != null) nameText.text = $"Lv. {level}  {name}";
            if (schoolText != null) schoolText.text = $"{school}, {className}";
            if (fameText != null) fameText.text = fame.ToString("N0");
            if (contribText != null) contribText.text = contribution.ToString("N0");
        }

        public void SetBright(int brightPoint)
        {
            if (brightText != null) brightText.text = brightPoint.ToString("N0");
        }

        /// <summary>The character's appearance for the preview render.</summary>
        public void SetPreviewAppearance(int sex, int classIndex, int face, int hair,
            int weaponMid, int upperMid, int lowerMid, int footMid, int hairColor,
            int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1,
            int headMid = 0, int headSid = -1,
            int handMid = 0, int handSid = -1)
        {
            // Calls before BuildFigure has created the preview are ignored.
            preview?.SetAppearance(sex, classIndex, face, hair, weaponMid, upperMid, lowerMid, footMid, hairColor,
                upperSid, lowerSid, footSid, weaponSid, headMid, headSid, handMid, handSid);
        }
        #endregion
    }
}
