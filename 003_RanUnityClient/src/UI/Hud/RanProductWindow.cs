/*
 * Lists every recipe in RanProductTable.Recipes as a filterable left-hand column and shows the
 * chosen one's result, materials, fee, success rate and level in a right-hand detail pane, from
 * which a craft request goes to the server. BuildContent builds filters, list and detail in that
 * order, then fills the list and selects the first visible row. Filter changes, bag and money
 * events all run through PopulateList and then RedrawDetail, which reads the shared fields
 * selected, count, waiting and the last feedback. OnCraft checks readiness, may ask the player to
 * confirm using bound materials, and SendCraft sets waiting until PrintFb delivers the answer or
 * Update gives up after ten seconds.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The production window - every product recipe the server holds, with the
    /// materials, fee, rate and needed level of the selected one driving the
    /// detail pane. It sends the recipe KEY out and shows made / materials /
    /// money / fail back. Authored 620x444.
    /// </summary>
    public sealed class RanProductWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single live window, created by Ensure and cleared in OnDestroy; the static PrintFb
        /// uses it to reach the open window and drops answers when it is null.
        /// </summary>
        private static RanProductWindow instance;

        /// <summary>
        /// PlayerPrefs keys for the three filter choices; LoadFilterPrefs reads them once at build
        /// time and OnFilterChanged writes all three on every change.
        /// </summary>
        private const string PrefCat = "RanProductCat";
        private const string PrefMine = "RanProductMine";
        private const string PrefCan = "RanProductCan";

        /// <summary>
        /// One reusable list row per recipe index: PopulateList reassigns Recipe each pass and
        /// hides rows that do not match rather than destroying them.
        /// </summary>
        private sealed class ListRow
        {
            public RectTransform Root;
            public Image Back;
            public Image Icon;
            public Text Name;
            /// <summary>
            /// Filled by FillMakeCount, which checks the level before counting what can be made.
            /// </summary>
            public Text Make;            /* "can make N" or the reason it cannot be made */
            public RanHudButton Button;
            public RanProductTable.Recipe Recipe;
        }

        /// <summary>
        /// One of the fixed material slots in the detail pane; RedrawDetail hides slots past the
        /// recipe's material count.
        /// </summary>
        private sealed class MatRow
        {
            public RectTransform Root;
            public Image Icon;
            public Text Name;
            public Text Have;
            public RanHudButton Button;   /* opens the material's own item info */
        }

        /// <summary>The server's answer to a product request.</summary>
        public struct Fb
        {
            public uint Key;
            /// <summary>
            /// A result code that OnFb maps to the message and colour shown; codes it does not list
            /// fall to the generic failure text.
            /// </summary>
            public byte State;
            /// <summary>
            /// Requested and Made appear only in the success text as "made/requested".
            /// </summary>
            public int Requested;
            public int Made;
        }

        /// <summary>
        /// Only grows: PopulateList adds rows until there is one per recipe, and row i always shows
        /// Recipes[i].
        /// </summary>
        private readonly List<ListRow> rows = new List<ListRow>();
        /// <summary>
        /// Compared by reference everywhere (IsShown, Matches, HighlightSelected, the feedback
        /// check), so a recipe is the same one only if it is the same object.
        /// </summary>
        private RanProductTable.Recipe selected;
        /// <summary>
        /// Quantity to craft; SetCount keeps it at least 1 and at most what can be made, and Select
        /// resets it to 1.
        /// </summary>
        private int count = 1;
        /// <summary>
        /// True from SendCraft until OnFb or the ten-second timeout in Update; while set the craft
        /// button stays grey and OnCraft refuses.
        /// </summary>
        private bool waiting;
        /// <summary>
        /// Exactly five slots, so the detail pane shows at most the first five materials of a
        /// recipe.
        /// </summary>
        private readonly MatRow[] matRows = new MatRow[5];
        private Image resultIcon;
        private Text resultName;
        private Text matHeader;
        private Text feeText;
        private Text rateText;
        private Text levelText;
        private Text makeMaxText;
        private Text countText;
        private Text hint;
        private RanHudButton craftButton;
        private Image craftFace;
        private Text craftLabel;

        /// <summary>
        /// 0 shows every category; 1 to 5 must equal RanBagView.CategoryOf for the result item.
        /// </summary>
        private int category;
        /// <summary>
        /// Defaults to true here and also in LoadFilterPrefs, which reads a missing key as 1.
        /// </summary>
        private bool onlyMine = true;
        private bool onlyCan;
        private readonly RanHudButton[] catButtons = new RanHudButton[6];
        private readonly Image[] catIcons = new Image[6];
        private RanHudButton mineButton;
        private RanHudButton canButton;
        private Text mineLabel;
        private Text canLabel;
        private Text emptyText;
        private InputField search;
        private RectTransform listContent;
        /// <summary>
        /// The last server answer; RedrawDetail only puts it in the hint while fbRecipe is the
        /// selected recipe, and SendCraft clears it.
        /// </summary>
        private string fbMsg;
        private Color fbColour;
        private RanProductTable.Recipe fbRecipe;

        /// <summary>
        /// Fixed palette for panels, rows, tab states, the craft button and good/bad text.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.09f, 0.095f, 0.11f, 1f);
        private static readonly Color ListBack = new Color(0.055f, 0.06f, 0.07f, 1f);
        private static readonly Color RowBack = new Color(0.12f, 0.125f, 0.145f, 1f);
        private static readonly Color RowSel = new Color(0.2f, 0.3f, 0.24f, 1f);
        private static readonly Color Edge = new Color(0.32f, 0.34f, 0.38f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextDim = new Color(0.58f, 0.6f, 0.64f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color Good = new Color(0.55f, 0.92f, 0.55f);
        private static readonly Color Bad = new Color(1f, 0.46f, 0.42f);
        private static readonly Color CraftGreen = new Color(0.22f, 0.55f, 0.3f, 1f);
        private static readonly Color CraftGrey = new Color(0.2f, 0.21f, 0.23f, 1f);
        private static readonly Color TabOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color TabOn = new Color(0.72f, 0.52f, 0.12f, 1f);
        private static readonly Color GlyphOff = new Color(0.72f, 0.74f, 0.8f, 1f);
        private static readonly Color ToggleOn = new Color(0.16f, 0.46f, 0.26f, 1f);

        /// <summary>Opens the info window for the recipe's result item.</summary>
        private void OpenResultInfo()
        {
            // With nothing selected there is no result item to show.
            if (selected == null) return;
            RanHudWindows.Instance?.ItemInfo?.Display(
                selected.Result.MainId, selected.Result.SubId, true);
        }

        /// <summary>Opens the item-info window for one of the recipe's materials.</summary>
        private void OpenMatInfo(int index)
        {
            // Guards taps on a slot whose index is beyond the current recipe's materials.
            if (selected == null || index < 0 || index >= selected.Materials.Count) return;
            RanProductTable.Ingredient m = selected.Materials[index];
            RanHudWindows.Instance?.ItemInfo?.Display(m.MainId, m.SubId, true);
        }

        /// <summary>
        /// Creates the window on first use; Refresh after opening matters because the bag and money
        /// events only repaint while open, so the list may be stale.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            RanProductWindow w = Ensure(canvas);
            if (w == null) return;
            w.Toggle();
            if (w.IsOpen) w.Refresh();
        }

        public static void ToggleFromMenu()
        {
            // Lets a menu open the window without holding a canvas reference.
            Transform canvas = FindCanvas();
            if (canvas != null) Toggle(canvas);
        }

        /// <summary>
        /// Reuses the existing window's parent; otherwise picks the root canvas with the highest
        /// sortingOrder, so the window lands on the topmost one, and returns null when no root
        /// canvas exists.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas[] all = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas c in all)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        private static RanProductWindow Ensure(Transform canvas)
        {
            // Builds the window only once; later calls return the same instance even if a
            // different canvas is passed.
            if (instance == null && canvas != null)
                instance = Create<RanProductWindow>(canvas);
            return instance;
        }

        /// <summary>
        /// Window chrome sizes come from the Design constants and the fractions below, which the
        /// base window applies.
        /// </summary>
        protected override string Title { get { return Tr.T("ผลิตไอเทม"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.888f; } }
        protected override float MaxScreenFraction { get { return 0.92f; } }
        protected override float BackdropAlpha { get { return 0.35f; } }

        /// <summary>
        /// Unsubscribes from the static GameSession events so a destroyed window is not called
        /// back, and frees the slot for a new instance.
        /// </summary>
        private void OnDestroy()
        {
            GameSession.ItemsChanged -= Refresh;
            GameSession.MoneyChanged -= Refresh;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Order matters: prefs must be loaded before BuildFilters paints the tabs, and every
        /// widget must exist before the first PopulateList and selection.
        /// </summary>
        protected override void BuildContent()
        {
            // Full-size panel backing that does not take raycasts, so taps pass to the widgets
            // above it.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height))
                .gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            // Loaded before BuildFilters so PaintFilters shows the remembered tab and toggles.
            LoadFilterPrefs();

            BuildFilters();
            BuildList();
            BuildDetail();
            // Subscribed once per built window; OnDestroy removes both handlers.
            GameSession.ItemsChanged += Refresh;
            GameSession.MoneyChanged += Refresh;

            /* done last: PopulateList reads the search field, which must already exist */
            PopulateList(false);
            SelectFirstVisible();
        }

        /// <summary>The filter choices the player left last time persist.</summary>
        private void LoadFilterPrefs()
        {
            // A stored category outside 0 to 5 is pulled back into range; e.g. a stored 9 becomes
            // 5.
            category = Mathf.Clamp(PlayerPrefs.GetInt(PrefCat, 0), 0, 5);
            onlyMine = PlayerPrefs.GetInt(PrefMine, 1) != 0;
            onlyCan = PlayerPrefs.GetInt(PrefCan, 0) != 0;
        }

        // ---- filters --------------------------------------------------------

        private void BuildFilters()
        {
            /* the glyph sits inside an inset frame */
            float tab = (600f - 20f) / 6f;
            // Each tab is (600 - 20) / 6 ≈ 96.67 wide; with 4-unit gaps from x=10 the sixth ends
            // at 10 + 5 × 100.67 + 96.67 ≈ 610, leaving a 10-unit margin on the 620 width.
            for (int i = 0; i < 6; i++)
            {
                // A per-iteration copy, so each tab's handler passes its own index instead of the
                // final loop value.
                int captured = i;
                RectTransform slot = Place(Body, "Cat" + i,
                    new Vector4(Design.Pad + i * (tab + Design.BarGap), Design.Pad, tab, Design.BarH));
                Image face = SlicedFace(slot, TabOff);
                GameObject glyphObj = new GameObject("Glyph",
                    typeof(RectTransform), typeof(Image));
                glyphObj.transform.SetParent(slot, false);
                RectTransform gr = glyphObj.GetComponent<RectTransform>();
                gr.anchorMin = Vector2.zero; gr.anchorMax = Vector2.one;
                // The glyph fills the tab minus about 5 scaled units on each side.
                float inset = 5.04f * Scale;
                gr.offsetMin = new Vector2(inset, inset);
                gr.offsetMax = new Vector2(-inset, -inset);
                Image glyph = glyphObj.GetComponent<Image>();
                glyph.sprite = RanHudSkin.Load(RanBagView.CatGlyph(i));
                glyph.preserveAspect = true;
                glyph.raycastTarget = false;
                // A missing glyph sprite leaves the tab as a plain coloured face instead of a
                // blank white image.
                glyph.enabled = glyph.sprite != null;
                catIcons[i] = glyph;
                RanHudButton b = slot.gameObject.AddComponent<RanHudButton>();
                b.Id = "product_cat" + i;
                b.Init(face);
                // SetCategory ignores a press on the tab already chosen.
                b.Pressed += () => SetCategory(captured);
                catButtons[i] = b;
            }

            // The filter row starts at BelowBar = 10 + 36 + 6 = 52, just under the tab bar.
            float row = Design.BelowBar;
            RectTransform searchRect = Place(Body, "Search",
                new Vector4(Design.Pad, row, Design.SearchW, Design.FilterH));
            Image searchFace = SlicedFace(searchRect, new Color(0.05f, 0.06f, 0.08f, 1f));
            /* two single-line texts inside a sliced frame: the typed text and the field's own placeholder */
            Text entry = TextAt(searchRect, "Text",
                new Vector4(8f, 0f, 102f, Design.FilterH), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            entry.supportRichText = false;
            // Scaled 12-point text that never drops below 10.
            entry.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            entry.horizontalOverflow = HorizontalWrapMode.Wrap;
            entry.verticalOverflow = VerticalWrapMode.Truncate;
            Text holder = TextAt(searchRect, "Hint",
                new Vector4(8f, 0f, 102f, Design.FilterH), Tr.T("ค้นหาชื่อไอเทม"),
                TextAnchor.MiddleLeft, TextDim);
            holder.fontSize = entry.fontSize;
            WrapInside(holder, 1);
            // The InputField is added only after its text and placeholder children exist, so both
            // can be wired to it at once.
            search = searchRect.gameObject.AddComponent<InputField>();
            search.targetGraphic = searchFace;
            search.textComponent = entry;
            search.placeholder = holder;
            // Input is capped at 24 characters on a single line.
            search.characterLimit = 24;
            search.lineType = InputField.LineType.SingleLine;
            // Each keystroke refilters, persists the filters and may change the selection.
            search.onValueChanged.AddListener(delegate { OnFilterChanged(); });

            // toggleX = 10 + 118 + 4 = 132, just right of the search box.
            float toggleX = Design.Pad + Design.SearchW + Design.FilterGap;
            mineButton = ToggleButton("mine", Tr.T("อาชีพฉัน"),
                new Vector4(toggleX, row, Design.MineW, Design.FilterH), out mineLabel);
            // Flips the state first, so OnFilterChanged saves and paints the new value.
            mineButton.Pressed += () => { onlyMine = !onlyMine; OnFilterChanged(); };

            // canX = 132 + 84 + 4 = 220, and its width 308 - 220 = 88 makes this toggle end at the
            // list's right edge (10 + 298 = 308).
            float canX = toggleX + Design.MineW + Design.FilterGap;
            canButton = ToggleButton("can", Tr.T("ทำได้ตอนนี้"),
                new Vector4(canX, row, 308f - canX, Design.FilterH),
                out canLabel);
            canButton.Pressed += () => { onlyCan = !onlyCan; OnFilterChanged(); };

            // Paints the loaded prefs onto the freshly built tabs and toggles.
            PaintFilters();
        }

        private Image SlicedFace(RectTransform rt, Color colour)
        {
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            // The slice scale is the inverse of Scale, with 0.01 as a floor against a zero scale;
            // at Scale 2 the multiplier is 0.5.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = colour;
            image.raycastTarget = true;
            return image;
        }

        private RanHudButton ToggleButton(string id, string caption, Vector4 win,
                                          out Text label)
        {
            RectTransform rt = Place(Body, "Filter_" + id, win);
            Image face = SlicedFace(rt, TabOff);
            // The label is inset 3 units on each side of the button.
            label = TextAt(rt, "Label", new Vector4(3f, 0f, win.z - 6f, win.w), caption,
                TextAnchor.MiddleCenter, TextOn);
            label.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            WrapInside(label, 1);
            RanHudButton b = rt.gameObject.AddComponent<RanHudButton>();
            b.Id = "product_" + id;
            b.Init(face);
            return b;
        }

        /// <summary>
        /// Repaints all six tabs and both toggles from category, onlyMine and onlyCan; the null
        /// checks allow calls before every widget exists.
        /// </summary>
        private void PaintFilters()
        {
            for (int i = 0; i < 6; i++)
            {
                bool on = i == category;
                if (catButtons[i] != null) catButtons[i].SetFaceColor(on ? TabOn : TabOff);
                if (catIcons[i] != null) catIcons[i].color = on ? Color.white : GlyphOff;
            }
            if (mineButton != null) mineButton.SetFaceColor(onlyMine ? ToggleOn : TabOff);
            if (mineLabel != null) mineLabel.color = onlyMine ? Color.white : TextDim;
            if (canButton != null) canButton.SetFaceColor(onlyCan ? ToggleOn : TabOff);
            if (canLabel != null) canLabel.color = onlyCan ? Color.white : TextDim;
        }

        private void SetCategory(int c)
        {
            // Out-of-range indexes are clamped, and pressing the current tab returns without
            // saving or refiltering.
            c = Mathf.Clamp(c, 0, 5);
            if (c == category) return;
            category = c;
            OnFilterChanged();
        }

        /// <summary>
        /// Every filter change persists the state, repaints, refills the list without pinning the
        /// selection, then picks what to show.
        /// </summary>
        private void OnFilterChanged()
        {
            PlayerPrefs.SetInt(PrefCat, category);
            PlayerPrefs.SetInt(PrefMine, onlyMine ? 1 : 0);
            PlayerPrefs.SetInt(PrefCan, onlyCan ? 1 : 0);
            PaintFilters();
            PopulateList(false);
            /* keep the recipe being worked on when it still shows under the filter */
            if (!IsShown(selected)) SelectFirstVisible();
            else HighlightSelected();
            // Scrolls the list back to the top after the set of visible rows changes.
            if (listContent != null) listContent.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// A recipe Level of ushort.MaxValue counts as no level requirement; otherwise the player's
        /// level must reach it and at least one craft must be affordable.
        /// </summary>
        private static bool CanMakeNow(RanProductTable.Recipe r)
        {
            return (r.Level == ushort.MaxValue || GameSession.Level >= r.Level) &&
                   RanProductTable.CanMake(r) > 0;
        }

        /// <summary>
        /// Tests run cheapest first: the pinned selection, category, class, makeability, then the
        /// name search.
        /// </summary>
        private bool Matches(RanProductTable.Recipe r, RanItemTable.Item def,
                             string needle, bool keepSelected)
        {
            /* never let a filter strand the detail pane on a row that is gone */
            if (keepSelected && ReferenceEquals(r, selected)) return true;
            // CategoryOf is compared against the result item's definition, not the materials.
            if (category != 0 &&
                RanBagView.CategoryOf(def) != category) return false;
            /* 0 means any class */
            if (onlyMine && def.ReqCharClass != 0 &&
                (def.ReqCharClass & GameSession.CharClassBit) == 0) return false;
            if (onlyCan && !CanMakeNow(r)) return false;
            // The search is a case-insensitive substring match on the result's name; an item with
            // no name fails any non-empty search.
            if (needle.Length > 0 &&
                (def.Name == null || def.Name.IndexOf(needle,
                    System.StringComparison.OrdinalIgnoreCase) < 0)) return false;
            return true;
        }

        /// <summary>Is this recipe one of the rows the current filters show.</summary>
        private bool IsShown(RanProductTable.Recipe r)
        {
            // Visibility is read back from the row's active state, so it reflects the last
            // PopulateList.
            if (r == null) return false;
            foreach (ListRow row in rows)
                if (ReferenceEquals(row.Recipe, r)) return row.Root.gameObject.activeSelf;
            return false;
        }

        private void SelectFirstVisible()
        {
            // Chooses the topmost active row with a recipe; with none, the selection and count are
            // reset.
            foreach (ListRow row in rows)
                if (row.Root.gameObject.activeSelf && row.Recipe != null) { Select(row.Recipe); return; }
            selected = null;
            count = 1;
            /* without this the PREVIOUS recipe's icon, costs and Craft press stay on
             * screen over an empty list - a filter nothing passes is a real state */
            RedrawDetail();
        }

        // ---- the recipe list (left) -----------------------------------------

        private void BuildList()
        {
            // The scrolling recipe list, 298 × 346 at (10, 88).
            RectTransform list = Place(Body, "List",
                new Vector4(Design.ListX, Design.ListY, Design.ListW, Design.ListH));
            Image listBack = list.gameObject.AddComponent<Image>();
            listBack.color = ListBack;
            listBack.raycastTarget = true;
            // Clips rows scrolled outside the list's rectangle.
            list.gameObject.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(list, false);
            listContent = content.GetComponent<RectTransform>();
            // Content is pinned to the top edge and stretches across the width, so rows grow
            // downward from the top.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            // The layout sets each row's width and reads height from its LayoutElement without
            // stretching rows to fill.
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f * Scale;
            layout.padding = new RectOffset(3, 3, 3, 3);
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            // Sizes the content to its rows so the ScrollRect knows how far it can scroll.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Parented to the list rather than to the scrolled content, so the empty message stays
            // in place; PopulateList shows it only when no row is visible.
            emptyText = TextAt(list, "Empty", new Vector4(10f, 24f, 278f, 60f),
                Tr.T("ไม่มีสูตรที่ตรงกับตัวกรอง\nลองเปลี่ยนประเภทหรือปิดปุ่มกรองด้านบน"),
                TextAnchor.UpperCenter, TextDim);
            emptyText.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            WrapInside(emptyText, 3);
            emptyText.gameObject.SetActive(false);

            // The ScrollRect drives the content built above, vertically only, with elastic bounds.
            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;
        }

        /// <summary>
        /// Rows are appended under listContent in creation order, so the layout order follows
        /// recipe order.
        /// </summary>
        private ListRow BuildListRow()
        {
            GameObject rowObj = new GameObject("Row", typeof(RectTransform));
            rowObj.transform.SetParent(listContent, false);
            RectTransform rt = rowObj.GetComponent<RectTransform>();
            LayoutElement le = rowObj.AddComponent<LayoutElement>();
            // The row height follows Scale, since the layout reads it in scaled units.
            le.preferredHeight = Design.RowH * Scale;
            ListRow row = new ListRow { Root = rt };
            row.Back = rowObj.AddComponent<Image>();
            row.Back.color = RowBack;
            row.Back.raycastTarget = true;

            RectTransform icon = Place(rt, "Icon",
                new Vector4(5f, 5f,
                    Design.RowIcon, Design.RowIcon));
            Image iconImage = icon.gameObject.AddComponent<Image>();
            // A frame sprite behind the item art; when the atlas lacks it a half-transparent black
            // square stands in its place.
            iconImage.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            iconImage.raycastTarget = false;
            if (iconImage.sprite == null) iconImage.color = new Color(0f, 0f, 0f, 0.5f);
            row.Icon = ArtChild(icon);

            float nameX = 48f;
            // Name width is 298 - 48 - 54 = 196, starting right of the 36-unit icon.
            row.Name = TextAt(rt, "Name", new Vector4(nameX, 4f, Design.ListW - nameX - 54f, 22f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            row.Name.fontSize = Mathf.Max(11, Mathf.RoundToInt(14f * Scale));
            row.Name.fontStyle = FontStyle.Bold;
            WrapInside(row.Name, 1);

            row.Make = TextAt(rt, "Make", new Vector4(nameX, 25f, Design.ListW - nameX - 54f, 18f), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            row.Make.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            row.Button = rowObj.AddComponent<RanHudButton>();
            // rows.Count is read before the caller adds this row, so the Id carries the row's own
            // index.
            row.Button.Id = "product_row" + rows.Count;
            row.Button.Init(row.Back);
            ListRow captured = row;
            // Reads captured.Recipe at release time, so a reused row selects whatever recipe it
            // holds then.
            row.Button.Released += () => Select(captured.Recipe);
            return row;
        }

        /// <summary>
        /// The item picture sits inside its frame with a 2-unit scaled margin, starts hidden and
        /// does not take raycasts, so taps reach the frame behind it.
        /// </summary>
        private Image ArtChild(RectTransform icon)
        {
            GameObject art = new GameObject("Art", typeof(RectTransform), typeof(Image));
            art.transform.SetParent(icon, false);
            RectTransform ar = art.GetComponent<RectTransform>();
            ar.anchorMin = Vector2.zero;
            ar.anchorMax = Vector2.one;
            ar.offsetMin = new Vector2(2f * Scale, 2f * Scale);
            ar.offsetMax = new Vector2(-2f * Scale, -2f * Scale);
            Image image = art.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        // ---- the detail pane (right) ----------------------------------------

        private void BuildDetail()
        {
            // Right-hand pane at x=318, sharing the filter row's top (52) and running 382 tall.
            RectTransform detail = Place(Body, "Detail",
                new Vector4(Design.DetX, Design.DetY, Design.DetW, Design.PanelH));
            Image detailBack = detail.gameObject.AddComponent<Image>();
            detailBack.color = ListBack;
            detailBack.raycastTarget = false;

            RectTransform resultRect = Place(detail, "ResultIcon",
                new Vector4(8f, 8f, Design.ResultIcon, Design.ResultIcon));
            Image resultBackImage = resultRect.gameObject.AddComponent<Image>();
            resultBackImage.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            resultBackImage.raycastTarget = false;
            if (resultBackImage.sprite == null) resultBackImage.color = new Color(0f, 0f, 0f, 0.5f);
            resultIcon = ArtChild(resultRect);
            // Re-enabled after building the art child so the frame can act as the result button's
            // hit area.
            resultBackImage.raycastTarget = true;
            RanHudButton resultButton = resultRect.gameObject.AddComponent<RanHudButton>();
            resultButton.Id = "product_result";
            resultButton.Init(resultBackImage);
            /* a tap opens the item's own info window */
            resultButton.Pressed += OpenResultInfo;
            // Text starts at 66 = 8 + 48 + 10, past the 48-unit result icon.
            float rtx = 66f;

            resultName = TextAt(detail, "ResultName", new Vector4(rtx, 10f, Design.DetW - rtx - 8f, 26f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            resultName.fontSize = Mathf.Max(13, Mathf.RoundToInt(17f * Scale));
            resultName.fontStyle = FontStyle.Bold;
            WrapInside(resultName, 1);

            // Shows the success rate and whether options are randomised, filled by RedrawDetail.
            rateText = TextAt(detail, "Rate", new Vector4(rtx, 36f, Design.DetW - rtx - 8f, 20f), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            rateText.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));

            matHeader = TextAt(detail, "MatHead", new Vector4(Design.Pad, 66f, 272f, 20f),
                Tr.T("วัตถุดิบ"), TextAnchor.MiddleLeft, TextDim);
            matHeader.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));

            // Material rows start at y=84 and step 28, so the fifth sits at 196 and ends at 222,
            // above the fee line at 234.
            float matTop = Design.MatY;

            for (int i = 0; i < matRows.Length; i++)
            {
                MatRow m = new MatRow();
                RectTransform mr = Place(detail, "Mat" + i, new Vector4(12f, matTop + i * 28f, 268f, Design.MatRowH));
                m.Root = mr;
                RectTransform mi = Place(mr, "Icon",
                    new Vector4(0f, 2f, Design.MatIcon, Design.MatIcon));
                Image mback = mi.gameObject.AddComponent<Image>();
                mback.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
                mback.raycastTarget = false;
                if (mback.sprite == null) mback.color = new Color(0f, 0f, 0f, 0.5f);
                m.Icon = ArtChild(mi);
                float mnx = Design.MatIcon + 8f;
                m.Name = TextAt(mr, "Name", new Vector4(mnx, 2f, 268f - mnx - 78f, 24f), string.Empty,
                    TextAnchor.MiddleLeft, TextOn);
                m.Name.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
                WrapInside(m.Name, 1);
                m.Have = TextAt(mr, "Have", new Vector4(192f, 2f, 76f, 24f), string.Empty,
                    TextAnchor.MiddleRight, TextDim);
                m.Have.fontSize = Mathf.Max(10, Mathf.RoundToInt(12f * Scale));
                Image mface = mr.gameObject.AddComponent<Image>();
                // A face with almost zero alpha still takes raycasts, making the whole material
                // row tappable while the row looks bare.
                mface.color = new Color(0f, 0f, 0f, 0.001f);
                mface.raycastTarget = true;
                m.Button = mr.gameObject.AddComponent<RanHudButton>();
                m.Button.Id = "product_mat" + i;
                m.Button.Init(mface);
                int matIndex = i;
                // matIndex is a per-iteration copy so each slot opens its own material.
                m.Button.Pressed += () => OpenMatInfo(matIndex);
                matRows[i] = m;
            }

            // The fee and level texts share one rectangle: the fee reads from the left, the level
            // requirement from the right.
            feeText = TextAt(detail, "Fee", new Vector4(12f, Design.FeeY, 268f, Design.FeeH), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            feeText.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
            levelText = TextAt(detail, "Level", new Vector4(12f, Design.FeeY, 268f, Design.FeeH), string.Empty,
                TextAnchor.MiddleRight, Bad);
            levelText.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));

            float stepY = Design.StepY;
            // Minus and plus both go through SetCount, which clamps to the makeable range.
            StepButton(detail, "minus", "−",
                new Vector4(12f, stepY, Design.StepBtn, Design.StepBtn))
                .Released += () => SetCount(count - 1);
            // The count sits between the buttons: 52 = 12 + 40 and it spans to 116, where the plus
            // starts.
            countText = TextAt(detail, "Count", new Vector4(52f, stepY, 64f, Design.StepH), "1",
                TextAnchor.MiddleCenter, TextOn);
            countText.fontSize = Mathf.Max(13, Mathf.RoundToInt(17f * Scale));
            countText.fontStyle = FontStyle.Bold;
            StepButton(detail, "plus", "+",
                new Vector4(116f, stepY, Design.StepBtn, Design.StepBtn))
                .Released += () => SetCount(count + 1);
            // Shows how many can be made at most, right-aligned in the remaining 116 units.
            makeMaxText = TextAt(detail, "MakeMax", new Vector4(164f, stepY, 116f, Design.StepH), string.Empty,
                TextAnchor.MiddleRight, TextDim);
            makeMaxText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            RectTransform craftRt = Place(detail, "Craft",
                new Vector4(12f, Design.CraftY,
                    Design.DetW - 24f, Design.CraftH));
            craftFace = craftRt.gameObject.AddComponent<Image>();
            craftFace.color = CraftGreen;
            craftFace.raycastTarget = true;
            craftLabel = TextAt(craftRt, "Label", new Vector4(0f, 0f, Design.DetW - 24f, Design.CraftH),
                Tr.T("คราฟต์"), TextAnchor.MiddleCenter, Color.white);
            craftLabel.fontSize = Mathf.Max(14, Mathf.RoundToInt(18f * Scale));
            craftLabel.fontStyle = FontStyle.Bold;
            craftButton = craftRt.gameObject.AddComponent<RanHudButton>();
            craftButton.Id = "product_craft";
            // The label is handed to the button along with the face.
            craftButton.Init(craftFace, null, craftLabel);
            craftButton.Pressed += OnCraft;

            // One line for blocked reasons, timeouts and server answers, under the craft button.
            hint = TextAt(detail, "Hint", new Vector4(12f, Design.HintY, Design.DetW - 24f, Design.HintH),
                string.Empty, TextAnchor.MiddleCenter, Gold);
            hint.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
        }

        /// <summary>
        /// A square solid-colour button with a large centred glyph, used for the quantity steppers.
        /// </summary>
        private RanHudButton StepButton(RectTransform parent, string id, string glyph, Vector4 win)
        {
            RectTransform rt = Place(parent, id, win);
            Image face = rt.gameObject.AddComponent<Image>();
            /* RowBack is the solid card colour the rest of the window already uses */
            face.color = RowBack;
            face.raycastTarget = true;
            Text label = TextAt(rt, "Label", new Vector4(0f, 0f, win.z, win.w), glyph,
                TextAnchor.MiddleCenter, TextOn);
            label.fontSize = Mathf.Max(16, Mathf.RoundToInt(22f * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton b = rt.gameObject.AddComponent<RanHudButton>();
            b.Id = "product_" + id;
            b.Init(face, null, label);
            return b;
        }

        // ---- behaviour ------------------------------------------------------

        private void PopulateList(bool keepSelected)
        {
            // Every recipe is considered each pass; filtering only toggles rows on and off.
            IReadOnlyList<RanProductTable.Recipe> all = RanProductTable.Recipes;
            while (rows.Count < all.Count) rows.Add(BuildListRow());
            // The search text is trimmed; before the search field exists the needle is empty, so
            // the name check passes.
            string needle = search != null && search.text != null ? search.text.Trim() : string.Empty;
            int shown = 0;
            // Walks every row, including surplus ones from a longer earlier recipe list.
            for (int i = 0; i < rows.Count; i++)
            {
                ListRow row = rows[i];
                // Rows beyond the current recipe count lose their recipe and are hidden.
                if (i >= all.Count)
                {
                    row.Recipe = null;
                    row.Root.gameObject.SetActive(false);
                    continue;
                }
                RanProductTable.Recipe recipe = all[i];
                // A recipe whose result item has no definition is always hidden.
                RanItemTable.Item def = RanItemTable.Get(recipe.Result.MainId, recipe.Result.SubId);
                // Assigned before filtering so hidden rows still remember their recipe for
                // IsShown.
                row.Recipe = recipe;
                if (def == null || !Matches(recipe, def, needle, keepSelected))
                {
                    row.Root.gameObject.SetActive(false);
                    continue;
                }
                shown++;
                row.Root.gameObject.SetActive(true);
                // The art is disabled when the item has no icon, so the frame alone shows.
                row.Icon.sprite = def.Icon;
                row.Icon.enabled = def.Icon != null;
                RanItemPeek.Set(row.Icon, recipe.Result.MainId, recipe.Result.SubId);
                // A result of more than one item is labelled with its count, e.g. a count of 3
                // shows the name followed by "x3".
                row.Name.text = recipe.Result.Count > 1
                    ? string.Format("{0} x{1}", def.Name, recipe.Result.Count)
                    : def.Name;
                /* a recipe that gives back the same item it takes re-rolls the
                 * item's options; that is marked next to the name */
                for (int ing = 0; ing < recipe.Materials.Count; ing++)
                    if (recipe.Materials[ing].MainId == recipe.Result.MainId &&
                        recipe.Materials[ing].SubId == recipe.Result.SubId)
                    { row.Name.text += " " + Tr.T("(สุ่มเรทใหม่)"); break; }
                /* rank reads on the name, not the icon */
                row.Name.color = RanItemColors.Rank(def.Level);
                // Make text is rebuilt every pass, so bag and money events update it too.
                FillMakeCount(row, recipe);
            }
            // The empty message appears only when no row passed the filters.
            if (emptyText != null) emptyText.gameObject.SetActive(shown == 0);
        }

        /// <summary>
        /// The level requirement outranks the makeable count: an under-levelled recipe shows the
        /// required level even when materials suffice.
        /// </summary>
        private void FillMakeCount(ListRow row, RanProductTable.Recipe recipe)
        {
            int can = RanProductTable.CanMake(recipe);
            if (recipe.Level != ushort.MaxValue && GameSession.Level < recipe.Level)
            {
                row.Make.text = Tr.F("ต้องเลเวล {0}", recipe.Level);
                row.Make.color = Bad;
                return;
            }
            // A positive count is shown in green, otherwise a dim shortage message.
            if (can > 0)
            {
                row.Make.text = Tr.F("ทำได้ {0}", can);
                row.Make.color = Good;
            }
            else
            {
                row.Make.text = Tr.T("วัตถุดิบ/เงินไม่พอ");
                row.Make.color = TextDim;
            }
        }

        /// <summary>
        /// Picking a recipe always resets the quantity to 1 and drops nothing else; old feedback
        /// stays but only shows while its recipe is selected.
        /// </summary>
        private void Select(RanProductTable.Recipe r)
        {
            selected = r;
            count = 1;
            HighlightSelected();
            RedrawDetail();
        }

        /// <summary>
        /// Only active rows are recoloured: the selected recipe gets RowSel, others RowBack.
        /// </summary>
        private void HighlightSelected()
        {
            foreach (ListRow row in rows)
            {
                if (!row.Root.gameObject.activeSelf) continue;
                row.Back.color = ReferenceEquals(row.Recipe, selected) ? RowSel : RowBack;
            }
        }

        /// <summary>
        /// The upper bound is the makeable count but never below 1; with 3 makeable, a request for
        /// 5 becomes 3, and with 0 makeable it stays 1.
        /// </summary>
        private void SetCount(int c)
        {
            int can = selected != null ? Mathf.Max(1, RanProductTable.CanMake(selected)) : 1;
            count = Mathf.Clamp(c, 1, Mathf.Max(1, can));
            countText.text = count.ToString();
        }

        /// <summary>
        /// Event handler for bag and money changes; runs only while open and keeps the current
        /// selection visible through keepSelected.
        /// </summary>
        private void Refresh()
        {
            if (!IsOpen) return;
            PopulateList(true);
            // With nothing selected there is nothing to pin, so the first visible row is chosen
            // instead.
            if (selected == null) { SelectFirstVisible(); return; }
            HighlightSelected();
            RedrawDetail();
        }

        /// <summary>
        /// Rebuilds the whole pane from selected; with no selection every field is blanked and the
        /// craft button turns grey.
        /// </summary>
        private void RedrawDetail()
        {
            if (selected == null)
            {
                resultIcon.enabled = false;
                resultName.text = string.Empty;
                rateText.text = string.Empty;
                matHeader.text = string.Empty;
                for (int i = 0; i < matRows.Length; i++) matRows[i].Root.gameObject.SetActive(false);
                feeText.text = string.Empty;
                levelText.text = string.Empty;
                makeMaxText.text = string.Empty;
                countText.text = "1";
                craftFace.color = CraftGrey;
                craftLabel.text = Tr.T("คราฟต์");
                hint.text = string.Empty;
                return;
            }
            RanProductTable.Recipe r = selected;
            // A result missing from the item table is shown by its raw ids in parentheses and in
            // dim text.
            RanItemTable.Item result = RanItemTable.Get(r.Result.MainId, r.Result.SubId);
            resultIcon.sprite = result != null ? result.Icon : null;
            resultIcon.enabled = result != null && result.Icon != null;
            RanItemPeek.Set(resultIcon, r.Result.MainId, r.Result.SubId);
            resultName.text = result != null
                ? (r.Result.Count > 1 ? string.Format("{0} x{1}", result.Name, r.Result.Count) : result.Name)
                : string.Format("({0},{1})", r.Result.MainId, r.Result.SubId);
            resultName.color = result != null ? RanItemColors.Rank(result.Level) : TextDim;
            matHeader.text = Tr.T("วัตถุดิบ");
            // The option note is appended only when the recipe randomises options.
            string rate = Tr.F("โอกาสสำเร็จ {0}%", r.Rate) +
                          (r.RandomOption ? Tr.T("  • สุ่มออปชัน") : "");
            rateText.text = rate;

            // Slots past the recipe's material count are hidden; the rest show owned against
            // needed.
            for (int i = 0; i < matRows.Length; i++)
            {
                MatRow m = matRows[i];
                if (i >= r.Materials.Count)
                {
                    m.Root.gameObject.SetActive(false);
                    continue;
                }
                RanProductTable.Ingredient ing = r.Materials[i];
                RanItemTable.Item mi = RanItemTable.Get(ing.MainId, ing.SubId);
                m.Root.gameObject.SetActive(true);
                m.Icon.sprite = mi != null ? mi.Icon : null;
                m.Icon.enabled = mi != null && mi.Icon != null;
                RanItemPeek.Set(m.Icon, ing.MainId, ing.SubId);
                m.Name.text = mi != null ? mi.Name : string.Format("({0},{1})", ing.MainId, ing.SubId);
                // Owned count is green when it covers one craft's need, red otherwise.
                int have = RanProductTable.Owned(ing.MainId, ing.SubId);
                m.Have.text = string.Format("{0} / {1}", have, ing.Count);
                m.Have.color = have >= ing.Count ? Good : Bad;
            }

            // A Price of 0 shows the no-fee text; otherwise the formatted fee.
            feeText.text = r.Price > 0L
                ? Tr.F("ค่าธรรมเนียม {0}", RanTextFormat.Plain(r.Price))
                : Tr.T("ไม่มีค่าธรรมเนียม");
            // Uses the same level rule as CanMakeNow: ushort.MaxValue means no requirement.
            bool needsLevel = r.Level != ushort.MaxValue && GameSession.Level < r.Level;
            levelText.text = needsLevel ? Tr.F("ต้องเลเวล {0}", r.Level) : string.Empty;

            // SetCount re-clamps the current quantity, so a shrinking inventory lowers it
            // automatically.
            int can = RanProductTable.CanMake(r);
            makeMaxText.text = Tr.F("สูงสุด {0}", can);
            SetCount(count);

            /* green only when the recipe can actually be made now */
            bool make = can > 0 && !waiting;
            // The face stays grey while waiting or when nothing can be made; the label switches to
            // the busy text only while waiting.
            craftFace.color = make ? CraftGreen : CraftGrey;
            craftLabel.text = waiting ? Tr.T("กำลังผลิต...") : Tr.T("คราฟต์");

            // Feedback from an earlier recipe is hidden once another is selected and reappears
            // when it is reselected.
            if (fbMsg != null && ReferenceEquals(fbRecipe, r))
            {
                hint.text = fbMsg;
                hint.color = fbColour;
            }
            else
            {
                hint.text = string.Empty;
            }
        }

        /// <summary>
        /// Real time at which the current request went out; Update compares against it.
        /// </summary>
        private float waitingSince;

        /// <summary>
        /// Uses realtimeSinceStartup so the ten-second limit is unaffected by time scale.
        /// </summary>
        private void Update()
        {
            /* a dropped reply would otherwise strand the button on "กำลังผลิต..." forever */
            if (waiting && Time.realtimeSinceStartup - waitingSince > 10f)
            {
                // The timeout clears waiting so the player can try again, shows the message in
                // both hint and notice, then repaints the button.
                waiting = false;
                if (hint != null)
                {
                    hint.text = Tr.T("เซิร์ฟเวอร์ไม่ตอบการผลิต กรุณาลองใหม่อีกครั้ง");
                    hint.color = Bad;
                }
                RanHudMobile.Instance?.ShowNotice(Tr.T("เซิร์ฟเวอร์ไม่ตอบการผลิต กรุณาลองใหม่อีกครั้ง"));
                RedrawDetail();
            }
        }

        /// <summary>
        /// Blocks with a reason when nothing is selected, a request is pending, or nothing can be
        /// made, showing it in the hint and as a notice.
        /// </summary>
        private void OnCraft()
        {
            string blocked = null;
            if (selected == null) blocked = Tr.T("เลือกสูตรที่จะผลิตก่อน");
            else if (waiting) blocked = Tr.T("กำลังผลิตอยู่ รอผลสักครู่");
            else if (RanProductTable.CanMake(selected) <= 0)
            {
                // For an unmakeable recipe the reason is chosen in order: level first, then fee
                // against current money, and otherwise materials.
                if (selected.Level != ushort.MaxValue && GameSession.Level < selected.Level)
                    blocked = Tr.F("เลเวลไม่ถึง ต้องเลเวล {0}", selected.Level);
                else if (selected.Price > 0L && GameSession.Money < selected.Price)
                    blocked = Tr.T("เงินไม่พอจ่ายค่าธรรมเนียม");
                else blocked = Tr.T("วัตถุดิบไม่พอ");
            }
            if (blocked != null)
            {
                if (hint != null)
                {
                    hint.text = blocked;
                    hint.color = Bad;
                }
                RanHudMobile.Instance?.ShowNotice(blocked);
                return;
            }
            // Without a network instance the press does nothing.
            if (WorldNet.Instance == null) return;
            // Never below 1, even if count were somehow 0.
            int want = Mathf.Max(1, count);

            /* materials are consumed unbound-first; when bound ones have to be
             * used, the player confirms before the request goes out */
            int freeOwned = int.MaxValue;
            // Names of materials whose free stock does not cover the whole request while bound
            // copies exist.
            List<string> boundUsed = new List<string>();
            foreach (RanProductTable.Ingredient ing in selected.Materials)
            {
                // Zero-count materials are skipped, which also keeps the division below safe.
                if (ing.Count <= 0) continue;
                int free = 0, bound = 0;
                foreach (GameSession.OwnedItem o in GameSession.Bag)
                {
                    if (o.MainId != ing.MainId || o.SubId != ing.SubId || o.Count <= 0) continue;
                    if (o.IsBound) bound += o.Count; else free += o.Count;
                }
                // The smallest number of crafts free stock covers across all materials; e.g.
                // needing 2 with 5 free gives 2.
                freeOwned = Mathf.Min(freeOwned, free / ing.Count);
                // With 5 free, 4 bound, needing 2 each and want 3: 5 < 6, so this material is
                // listed as bound-used.
                if (bound > 0 && free < ing.Count * want)
                    boundUsed.Add(RanItemTable.Get(ing.MainId, ing.SubId)?.Name
                                  ?? string.Format("{0}/{1}", ing.MainId, ing.SubId));
            }
            // A confirmation is needed only when free stock runs out before the requested count
            // and some shortfall comes from bound items; in the example, freeOwned 2 < 3.
            if (freeOwned < want && boundUsed.Count > 0)
            {
                string resultName = RanItemTable.Get(selected.Result.MainId,
                    selected.Result.SubId)?.Name ?? Tr.T("ของที่ผลิต");
                // Confirming calls SendCraft, which checks selection, waiting and network again
                // before sending.
                RanConfirmDialog.Request request = new RanConfirmDialog.Request
                {
                    Title = Tr.T("ยืนยันผลิต - ของจะผูกติดตัว"),
                    Change = Tr.F("ผลิต {0} x{1}", resultName, want),
                    ConfirmLabel = Tr.T("ผลิต"),
                    OnConfirm = SendCraft
                };
                // The first line differs when no craft is fully unbound (freeOwned 0) versus when
                // the first freeOwned crafts are unbound and the remaining want - freeOwned are
                // bound.
                request.Line(
                    "<color=#FF6B5E>" + (freeOwned <= 0
                        ? Tr.F("\"{0}\" ที่ได้จะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมาย ฝากคลังกิลด์ไม่ได้ ขาย NPC ได้)", resultName)
                        : Tr.F("{0} ชิ้นแรกไม่ผูก ที่เหลือ {1} ชิ้นจะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้)",
                               freeOwned, want - freeOwned))
                    + "</color>");
                request.Line(
                    "<color=#FFB35C>" + Tr.F("เพราะวัตถุดิบ {0} ที่ต้องใช้เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)",
                           string.Join(", ", boundUsed)) + "</color>");
                request.Line(
                    "<color=#9EA3AB>" + Tr.T("ระบบใช้วัตถุดิบที่ไม่ผูกก่อนเสมอ - ถ้ามีวัตถุดิบที่ไม่ผูกพอ ของที่ได้จะไม่ผูก") + "</color>");
                // The request waits for the dialog; returning here keeps it from being sent twice.
                RanConfirmDialog.Show(request);
                return;
            }
            SendCraft();
        }

        /// <summary>
        /// Marks the request pending, clears old feedback and greys the button before sending the
        /// recipe key and count.
        /// </summary>
        private void SendCraft()
        {
            if (selected == null || waiting || WorldNet.Instance == null) return;
            waiting = true;
            fbMsg = null;
            waitingSince = Time.realtimeSinceStartup;
            craftFace.color = CraftGrey;
            craftLabel.text = Tr.T("กำลังผลิต...");
            // The server reply arrives later through PrintFb, or the Update timeout takes over.
            WorldNet.Instance.SendProductCraft(selected.Key, count);
        }

        /// <summary>Shows the server's answer to a product request.</summary>
        public static void PrintFb(Fb fb)
        {
            // Answers arriving while no window exists are dropped.
            if (instance == null) return;
            instance.OnFb(fb);
        }

        /// <summary>
        /// Any answer ends the pending state, then its code picks the text and colour.
        /// </summary>
        private void OnFb(Fb fb)
        {
            waiting = false;
            string text;
            Color colour = Gold;
            switch (fb.State)
            {
                case 0:    /* no materials */
                    text = Tr.T("ไม่มีวัตถุดิบ"); colour = Bad; break;
                case 1:    /* materials short */
                    text = Tr.T("วัตถุดิบไม่ครบ"); colour = Bad; break;
                case 5:    /* money short */
                    text = Tr.T("เงินไม่พอ"); colour = Bad; break;
                case 6:    /* bag full */
                    text = Tr.T("กระเป๋าเต็ม"); colour = Bad; break;
                case 7:    /* failed */
                    // When the selected recipe's rate is below 100, the failure text includes the
                    // rate; otherwise a plain failure message.
                    text = selected != null && selected.Rate < 100u
                        ? Tr.F("ผลิตไม่สำเร็จ (โอกาสสำเร็จ {0}%) - วัตถุดิบและค่าธรรมเนียมถูกใช้ไปแล้ว", selected.Rate)
                        : Tr.T("ผลิตไม่สำเร็จสักชิ้น");
                    colour = Bad;
                    break;
                case 10:   /* level too low */
                    text = Tr.T("เลเวลไม่ถึง"); colour = Bad; break;
                case 12:   /* disguise material */
                    text = Tr.T("วัตถุดิบเป็นชุดปลอมตัว"); colour = Bad; break;
                // Both codes share one message built from Made and Requested, e.g. 2 of 3 made.
                case 17:   /* success */
                case 19:   /* partial */
                    text = Tr.F("ผลิตสำเร็จ {0}/{1} ชิ้น", fb.Made, fb.Requested);
                    colour = Good;
                    break;
                default:
                    text = Tr.T("ผลิตล้มเหลว"); colour = Bad; break;
            }
            // Stored against the recipe selected at answer time, so it reappears only for that
            // recipe.
            fbMsg = text;
            fbColour = colour;
            // RedrawDetail then shows it in the hint and restores the craft button now that
            // waiting is false.
            fbRecipe = selected;
            RedrawDetail();
            /* the same word also stays on the detail pane so it can be read back afterwards */
            RanHudMobile.Instance?.ShowNotice(text);
        }

        // ---- widgets --------------------------------------------------------

        /// <summary>Design constants.</summary>
        private static class Design
        {
            /// <summary>
            /// Layout values in unscaled units of the 620 × 444 client area.
            /// </summary>
            public const float Width = 620f;
            public const float Height = 444f;
            public const float Pad = 10f;
            public const float BarY = Pad;
            public const float BarH = 36f;
            public const float BarGap = 4f;
            /// <summary>
            /// BelowBar = 10 + 36 + 6 = 52, the top of the filter row.
            /// </summary>
            public const float BelowBar = BarY + BarH + 6f;
            public const float FilterH = 32f;
            public const float FilterGap = 4f;
            public const float SearchW = 118f;
            public const float MineW = 84f;
            public const float ListX = Pad;
            /// <summary>
            /// ListY = 10 + 36 + 42 = 88, leaving the 32-unit filter row plus spacing above the
            /// list.
            /// </summary>
            public const float ListY = BarY + BarH + 42f;
            public const float ListW = 298f;
            public const float ListH = 346f;
            public const float RowH = 46f;
            public const float RowIcon = 36f;
            /// <summary>
            /// DetX 318 = list x 10 + width 298 + a 10-unit gap; the pane ends at 318 + 292 = 610.
            /// </summary>
            public const float DetX = 318f;
            /// <summary>
            /// DetY = 52, so the detail pane starts level with the filter row.
            /// </summary>
            public const float DetY = BarY + BarH + 6f;
            public const float DetW = 292f;
            public const float ResultIcon = 48f;
            public const float MatIcon = 24f;
            public const float MatRowH = 26f;
            public const float StepH = 40f;
            public const float StepBtn = 40f;
            public const float CraftH = 46f;
            public const float HintH = 18f;
            public const float FeeH = 20f;
            /// <summary>
            /// From y=52 a height of 382 ends at 434, 10 units above the 444 bottom.
            /// </summary>
            public const float PanelH = 382f;   /* clears hint through Craft */

            /// <summary>
            /// The hint spans 358 to 376, inside the pane's 382 height.
            /// </summary>
            public const float HintY = 358f;
            /// <summary>
            /// Craft spans 306 to 352, leaving 6 units above the hint.
            /// </summary>
            public const float CraftY = 306f;
            /// <summary>
            /// The steppers span 258 to 298, 8 units above Craft.
            /// </summary>
            public const float StepY = 258f;
            /// <summary>
            /// Fee and level share one line at 234, just above the steppers.
            /// </summary>
            public const float FeeY = 234f;
            /// <summary>
            /// First material row top; rows step 28 from here.
            /// </summary>
            public const float MatY = 84f;
        }
    }
}
