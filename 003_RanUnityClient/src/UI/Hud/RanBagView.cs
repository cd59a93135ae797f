using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The bag as a recycled grid: a window of Columns x VisibleRows cells over the bag's 300
    /// cells (five pages of 60), a page rail that jumps to a page, and an optional strip of item
    /// category tabs. The host fills the model (ClearModel, SetUsable, SetCell, SetTag, SetBound,
    /// SetDim) and calls Apply; the view draws the rows in sight. Every event names the bag's own
    /// cell number (0..299), whatever row is in sight.
    /// <para>Each page starts on a row of its own: page p's cell k sits at row
    /// p * ceil(60 / Columns) + k / Columns, column k % Columns; a page's last row may end short.</para>
    /// </summary>
    public sealed class RanBagView : MonoBehaviour
    {
        public const int PageCells = 60;
        public const int Pages = 5;
        public const int TotalCells = PageCells * Pages;
        /// <summary>Category tabs: 0 all, 1 weapons, 2 armour and accessories, 3 consumables,
        /// 4 upgrade materials, 5 everything else.</summary>
        public const int Categories = 6;

        /// <summary>How a view is laid out.</summary>
        public sealed class Options
        {
            public int Columns = 10;
            public int VisibleRows = 6;
            public RanBagGrid.Style Style;
            /// <summary>Names the rail and category buttons (e.g. "inv" gives "invpage0").</summary>
            public string IdPrefix = "bag";
            /// <summary>True stacks the page buttons downwards, false lays them out rightwards.</summary>
            public bool RailVertical;
            /// <summary>Top-left corner of the first page button, in the parent's window units.</summary>
            public Vector2 RailOrigin;
            public Vector2 RailButton = new Vector2(44f, 24f);
            public float RailPitch = 48f;
        }

        private static readonly Color PageOn = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color PageOff = new Color(0.155f, 0.16f, 0.175f, 1f);
        private static readonly Color LabelOn = new Color(1f, 0.86f, 0.36f);
        private static readonly Color LabelOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color LabelLocked = new Color(0.40f, 0.41f, 0.43f);

        private static readonly string[] CatGlyphs =
        {
            "cat_all", "cat_weapon", "cat_armor", "cat_use", "cat_material", "cat_etc",
        };

        /// <summary>A cell was tapped.</summary>
        public event Action<int> CellTapped;
        /// <summary>A cell was held.</summary>
        public event Action<int> CellHeld;
        /// <summary>A cell was right-clicked.</summary>
        public event Action<int> CellRightPressed;
        /// <summary>The mouse entered a cell.</summary>
        public event Action<int> HoverEntered;
        /// <summary>The mouse left a cell.</summary>
        public event Action HoverExited;
        /// <summary>A filled cell was dragged onto another cell: from, to.</summary>
        public event Action<int, int> MoveRequested;
        /// <summary>A filled cell was dragged and let go outside the view.</summary>
        public event Action<int, PointerEventData> DroppedOutside;

        private RanBagGrid grid;
        private Options options;
        private int columns;
        private int visibleRows;
        private int rowsPerPage;
        private int topRow;
        private float scale;

        // ---- the model: one entry per bag cell ----
        private readonly bool[] filled = new bool[TotalCells];
        private readonly Sprite[] icon = new Sprite[TotalCells];
        private readonly int[] count = new int[TotalCells];
        private readonly int[] grade = new int[TotalCells];
        private readonly int[] category = new int[TotalCells];
        private readonly string[] tag = new string[TotalCells];
        private readonly bool[] bound = new bool[TotalCells];
        private readonly bool[] dim = new bool[TotalCells];
        private readonly Color?[] back = new Color?[TotalCells];
        private int usable = TotalCells;

        private readonly RanHudButton[] railButtons = new RanHudButton[Pages];
        private readonly Text[] railLabels = new Text[Pages];
        private RectTransform catStrip;
        private readonly RanHudButton[] catButtons = new RanHudButton[Categories];
        private bool categoriesOn;
        private int shownCategory;

        // ---- a drag in progress ----
        private int dragFrom = -1;
        private bool dragScrolls;
        private float scrollCarry;
        private Image ghost;

        /// <summary>Builds a view under <paramref name="parent"/>, its first cell's top-left corner at (x, y) in window units.</summary>
        public static RanBagView Create(RectTransform parent, float x, float y, Options options, float scale, Font font)
        {
            options = options ?? new Options();
            string prefix = string.IsNullOrEmpty(options.IdPrefix) ? "bag" : options.IdPrefix;
            var go = new GameObject(prefix + "View", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            // The view spans its parent, so the grid, the rail and the strip use the parent's coordinates.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            var view = go.AddComponent<RanBagView>();
            view.Build(rect, x, y, options, prefix, scale, font);
            return view;
        }

        /// <summary>The bag category (1..5) an item falls in; unknown items are "everything else".</summary>
        public static int CategoryOf(RanItemTable.Item def)
        {
            if (def == null) return 5;
            if (def.IsWearable) return def.SuitSlot == 5 || def.AttackType != 0 ? 1 : 2;
            if (def.IsDrug || def.IsLunchBox || def.IsExpCapsule || def.IsPetFood) return 3;
            if (def.IsGrindingStone || def.TypeId == RanItemTable.TypeCharm) return 4;
            return 5;
        }

        /// <summary>The sticker a costume carries in the bag, or null.</summary>
        public static string FashionTag(RanItemTable.Item def)
        {
            return def != null && def.IsFashion ? "F" : null;
        }

        /// <summary>The HUD sprite name of a category tab's glyph (see RanHudSkin.Load).</summary>
        public static string CatGlyph(int category)
        {
            return CatGlyphs[Mathf.Clamp(category, 0, CatGlyphs.Length - 1)];
        }

        // ---- the model ----

        /// <summary>Empties the model (items, stickers, marks, shades).</summary>
        public void ClearModel()
        {
            Array.Clear(filled, 0, TotalCells);
            Array.Clear(icon, 0, TotalCells);
            Array.Clear(count, 0, TotalCells);
            Array.Clear(grade, 0, TotalCells);
            Array.Clear(category, 0, TotalCells);
            Array.Clear(tag, 0, TotalCells);
            Array.Clear(bound, 0, TotalCells);
            Array.Clear(dim, 0, TotalCells);
            Array.Clear(back, 0, TotalCells);
        }

        /// <summary>Cells at or past this count show locked.</summary>
        public void SetUsable(int cells)
        {
            usable = Mathf.Clamp(cells, 0, TotalCells);
        }

        /// <summary>Puts an item in a cell of the model.</summary>
        public void SetCell(int cell, Sprite sprite, int itemCount, int itemGrade, int itemCategory)
        {
            if (!InBag(cell)) return;
            filled[cell] = true;
            icon[cell] = sprite;
            count[cell] = itemCount;
            grade[cell] = itemGrade;
            category[cell] = itemCategory;
        }

        /// <summary>A sticker in the cell's corner (null for none).</summary>
        public void SetTag(int cell, string text)
        {
            if (InBag(cell)) tag[cell] = text;
        }

        public void SetBound(int cell, bool isBound)
        {
            if (InBag(cell)) bound[cell] = isBound;
        }

        public void SetDim(int cell, bool shaded)
        {
            if (InBag(cell)) dim[cell] = shaded;
        }

        /// <summary>Tints a cell's face; null keeps the slot colour.</summary>
        public void SetBack(int cell, Color? colour)
        {
            if (InBag(cell)) back[cell] = colour;
        }

        /// <summary>Draws the model into the cells in sight.</summary>
        public void Apply() => Render();

        /// <summary>Brings the row of <paramref name="cell"/> to the top (as far as the rows allow).</summary>
        public void ScrollTo(int cell)
        {
            if (grid == null) return;
            SetTopRow(RowOf(Mathf.Clamp(cell, 0, TotalCells - 1)));
        }

        /// <summary>Ends a press or drag in progress without firing anything.</summary>
        public void CancelGesture()
        {
            grid?.CancelGesture();
            EndDrag();
        }

        /// <summary>Shows or hides the category tabs; hidden tabs filter nothing.</summary>
        public void SetCategoriesEnabled(bool on)
        {
            categoriesOn = on;
            if (!on) shownCategory = 0;
            if (catStrip != null) catStrip.gameObject.SetActive(on);
            MarkCategories();
            Render();
        }

        /// <summary>Shows one category (0 all): other items are shaded and blank.</summary>
        public void SetCategory(int value)
        {
            shownCategory = Mathf.Clamp(value, 0, Categories - 1);
            MarkCategories();
            Render();
        }

        // ---- build ----

        private void Build(RectTransform rect, float x, float y, Options opts, string prefix, float viewScale, Font font)
        {
            options = opts;
            scale = viewScale > 0f ? viewScale : 1f;
            columns = Mathf.Max(1, opts.Columns);
            visibleRows = Mathf.Max(1, opts.VisibleRows);
            rowsPerPage = (PageCells + columns - 1) / columns;
            RanBagGrid.Style style = opts.Style ?? new RanBagGrid.Style();

            grid = new RanBagGrid(rect, x, y, columns * visibleRows, columns, scale, font, style);
            grid.CellPressed += p => Forward(p, CellTapped);
            grid.CellHeld += p => Forward(p, CellHeld);
            grid.CellRightPressed += p => Forward(p, CellRightPressed);
            grid.CellHoverEntered += p => Forward(p, HoverEntered);
            grid.CellHoverExited += () => HoverExited?.Invoke();
            grid.CellDragBegan += OnDragBegan;
            grid.CellDragged += OnDragged;
            grid.CellDragEnded += OnDragEnded;

            BuildRail(rect, opts, prefix, font);
            BuildCategories(rect, x, y, RanBagGrid.Width(columns, style), prefix);
            SetCategoriesEnabled(false);
            Render();
        }

        private void BuildRail(RectTransform rect, Options opts, string prefix, Font font)
        {
            for (int i = 0; i < Pages; i++)
            {
                int page = i;
                float along = i * opts.RailPitch;
                Vector2 at = opts.RailVertical
                    ? new Vector2(opts.RailOrigin.x, opts.RailOrigin.y + along)
                    : new Vector2(opts.RailOrigin.x + along, opts.RailOrigin.y);
                RectTransform button = Rect(prefix + "page" + i, rect, at.x, at.y, opts.RailButton.x, opts.RailButton.y);
                Image face = button.gameObject.AddComponent<Image>();
                face.sprite = RanHudSkin.RectButton;
                face.type = Image.Type.Sliced;
                face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                face.color = PageOff;
                face.raycastTarget = true;

                var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(button, false);
                var labelRect = labelGo.GetComponent<RectTransform>();
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = Vector2.zero;
                labelRect.offsetMax = Vector2.zero;
                Text label = labelGo.GetComponent<Text>();
                label.font = font;
                label.fontSize = Mathf.Max(9, Mathf.RoundToInt(Mathf.Min(13f, opts.RailButton.y * 0.6f) * scale));
                label.alignment = TextAnchor.MiddleCenter;
                label.color = LabelOff;
                label.text = (i + 1).ToString();
                label.raycastTarget = false;
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                label.verticalOverflow = VerticalWrapMode.Overflow;

                RanHudButton hud = button.gameObject.AddComponent<RanHudButton>();
                hud.Id = prefix + "page" + i;
                hud.Init(face, null, label);
                hud.Pressed += () => ShowPage(page);
                railButtons[i] = hud;
                railLabels[i] = label;
            }
        }

        private void BuildCategories(RectTransform rect, float x, float y, float width, string prefix)
        {
            // A 20-unit strip just above the grid, six equal tabs with 4-unit gaps.
            const float stripH = 20f, gap = 4f;
            catStrip = Rect(prefix + "Categories", rect, x, y - stripH - 4f, width, stripH);
            float tabW = (width - gap * (Categories - 1)) / Categories;
            for (int i = 0; i < Categories; i++)
            {
                int captured = i;
                var tabGo = new GameObject(prefix + "cat" + i, typeof(RectTransform), typeof(Image));
                tabGo.transform.SetParent(catStrip, false);
                var tab = tabGo.GetComponent<RectTransform>();
                tab.anchorMin = tab.anchorMax = new Vector2(0f, 1f);
                tab.pivot = new Vector2(0f, 1f);
                tab.anchoredPosition = new Vector2(i * (tabW + gap) * scale, 0f);
                tab.sizeDelta = new Vector2(tabW * scale, stripH * scale);
                Image face = tabGo.GetComponent<Image>();
                face.sprite = RanHudSkin.RectButton;
                face.type = Image.Type.Sliced;
                face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                face.color = PageOff;
                face.raycastTarget = true;

                var glyphGo = new GameObject("Glyph", typeof(RectTransform), typeof(Image));
                glyphGo.transform.SetParent(tab, false);
                var glyphRect = glyphGo.GetComponent<RectTransform>();
                glyphRect.anchorMin = Vector2.zero;
                glyphRect.anchorMax = Vector2.one;
                float inset = 2f * scale;
                glyphRect.offsetMin = new Vector2(inset, inset);
                glyphRect.offsetMax = new Vector2(-inset, -inset);
                Image glyph = glyphGo.GetComponent<Image>();
                glyph.sprite = RanHudSkin.Load(CatGlyph(i));
                glyph.preserveAspect = true;
                glyph.raycastTarget = false;
                glyph.enabled = glyph.sprite != null;

                RanHudButton hud = tabGo.AddComponent<RanHudButton>();
                hud.Id = prefix + "cat" + i;
                hud.Init(face, null, null);
                hud.Pressed += () => SetCategory(captured);
                catButtons[i] = hud;
            }
        }

        /// <summary>Top-left anchored rect at window units (x, y, w, h) times the scale.</summary>
        private RectTransform Rect(string name, RectTransform parent, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x * scale, -y * scale);
            rt.sizeDelta = new Vector2(w * scale, h * scale);
            return rt;
        }

        // ---- layout ----

        private static bool InBag(int cell) => cell >= 0 && cell < TotalCells;

        private int TotalRows => Pages * rowsPerPage;

        private int MaxTopRow => Mathf.Max(0, TotalRows - visibleRows);

        /// <summary>The view row of a bag cell.</summary>
        private int RowOf(int cell) => cell / PageCells * rowsPerPage + cell % PageCells / columns;

        /// <summary>The bag cell at a view row and column, or -1 past a page's end.</summary>
        private int CellAt(int row, int col)
        {
            if (row < 0 || row >= TotalRows || col < 0 || col >= columns) return -1;
            int k = row % rowsPerPage * columns + col;
            return k < PageCells ? row / rowsPerPage * PageCells + k : -1;
        }

        /// <summary>The bag cell shown in grid cell <paramref name="p"/>, or -1.</summary>
        private int CellOfSlot(int p) => p < 0 ? -1 : CellAt(topRow + p / columns, p % columns);

        private void SetTopRow(int row)
        {
            row = Mathf.Clamp(row, 0, MaxTopRow);
            if (row == topRow) return;
            topRow = row;
            Render();
        }

        private void ShowPage(int page)
        {
            SetTopRow(Mathf.Clamp(page, 0, Pages - 1) * rowsPerPage);
            // A page pressed while it is already on top still redraws its highlight.
            MarkRail();
        }

        private void Render()
        {
            if (grid == null) return;
            for (int p = 0; p < grid.Cells; p++)
            {
                int cell = CellOfSlot(p);
                if (cell < 0)
                {
                    grid.SetCellShown(p, false);
                    continue;
                }
                grid.SetCellShown(p, true);
                bool locked = cell >= usable;
                grid.ResetCell(p, locked);
                grid.SetBack(p, back[cell]);
                if (!filled[cell])
                {
                    grid.SetDim(p, dim[cell]);
                    continue;
                }
                if (categoriesOn && shownCategory != 0 && category[cell] != shownCategory)
                {
                    // Filtered out: the slot stays, shaded and blank.
                    grid.SetDim(p, true);
                    continue;
                }
                grid.SetItem(p, icon[cell], count[cell], grade[cell]);
                grid.SetTag(p, tag[cell]);
                grid.SetBound(p, bound[cell]);
                grid.SetDim(p, dim[cell]);
            }
            MarkRail();
        }

        private void MarkRail()
        {
            int page = rowsPerPage > 0 ? Mathf.Clamp(topRow / rowsPerPage, 0, Pages - 1) : 0;
            for (int i = 0; i < Pages; i++)
            {
                if (railButtons[i] == null) continue;
                bool on = i == page;
                railButtons[i].SetFaceColor(on ? PageOn : PageOff);
                if (railLabels[i] != null)
                {
                    // A page wholly past the usable cells reads greyed.
                    railLabels[i].color = on ? LabelOn : i * PageCells >= usable ? LabelLocked : LabelOff;
                    railLabels[i].fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
                }
            }
        }

        private void MarkCategories()
        {
            for (int i = 0; i < Categories; i++)
            {
                if (catButtons[i] != null) catButtons[i].SetFaceColor(i == shownCategory ? PageOn : PageOff);
            }
        }

        // ---- input ----

        private void Forward(int slot, Action<int> handler)
        {
            int cell = CellOfSlot(slot);
            if (cell >= 0) handler?.Invoke(cell);
        }

        private bool Draggable(int cell)
        {
            if (cell < 0 || !filled[cell]) return false;
            if (options.Style == null || options.Style.Input != RanBagGrid.InputMode.HudButton) return false;
            return !(categoriesOn && shownCategory != 0 && category[cell] != shownCategory);
        }

        private void OnDragBegan(int slot, PointerEventData e)
        {
            EndDrag();
            int cell = CellOfSlot(slot);
            if (Draggable(cell))
            {
                // The item follows the pointer as a ghost icon until it is let go.
                dragFrom = cell;
                dragScrolls = false;
                var go = new GameObject("DragGhost", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(transform, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                float size = grid.CellStyle.CellSize * scale;
                rt.sizeDelta = new Vector2(size, size);
                ghost = go.GetComponent<Image>();
                ghost.sprite = icon[cell];
                ghost.preserveAspect = true;
                ghost.raycastTarget = false;
                ghost.color = icon[cell] != null ? new Color(1f, 1f, 1f, 0.8f) : new Color(1f, 1f, 1f, 0.25f);
                rt.SetAsLastSibling();
                FollowPointer(e);
            }
            else
            {
                // Anywhere else a drag scrolls the rows.
                dragFrom = -1;
                dragScrolls = true;
                scrollCarry = 0f;
            }
        }

        private void OnDragged(int slot, PointerEventData e)
        {
            if (dragFrom >= 0)
            {
                FollowPointer(e);
                return;
            }
            if (!dragScrolls || e == null) return;
            var canvas = GetComponentInParent<Canvas>();
            float canvasScale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            float rowHeight = Mathf.Max(1f, grid.CellStyle.CellPitch * scale);
            // Dragging up brings later rows into sight.
            scrollCarry += e.delta.y / canvasScale;
            int rows = 0;
            while (scrollCarry >= rowHeight) { scrollCarry -= rowHeight; rows++; }
            while (scrollCarry <= -rowHeight) { scrollCarry += rowHeight; rows--; }
            if (rows != 0) SetTopRow(topRow + rows);
        }

        private void OnDragEnded(int slot, PointerEventData e)
        {
            int from = dragFrom;
            EndDrag();
            if (from < 0 || e == null) return;
            if (!filled[from]) return;

            // Find what lies under the pointer where the item was let go.
            var hits = new List<RaycastResult>();
            if (EventSystem.current != null) EventSystem.current.RaycastAll(e, hits);
            foreach (RaycastResult hit in hits)
            {
                if (hit.gameObject == null) continue;
                if (!hit.gameObject.transform.IsChildOf(transform)) continue;
                int to = CellOfSlot(grid.CellOf(hit.gameObject));
                if (to >= 0 && to != from) MoveRequested?.Invoke(from, to);
                // Let go over the view itself (the same cell, the rail, a gap): nothing moves.
                return;
            }
            DroppedOutside?.Invoke(from, e);
        }

        private void FollowPointer(PointerEventData e)
        {
            if (ghost == null || e == null) return;
            var parentRect = (RectTransform)transform;
            // The HUD canvases are screen-space overlays: no camera.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, e.position, null, out Vector2 local))
                ghost.rectTransform.anchoredPosition = local;
        }

        private void EndDrag()
        {
            dragFrom = -1;
            dragScrolls = false;
            scrollCarry = 0f;
            if (ghost != null) Destroy(ghost.gameObject);
            ghost = null;
        }

        private void OnDisable() => CancelGesture();
    }
}
