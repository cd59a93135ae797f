using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A fixed grid of item cells (the trade box, the storage shelf, a stall's sale slots, and the
    /// recycled cells of <see cref="RanBagView"/>). Each cell shows an icon, a pile count, an
    /// upgrade grade, a small sticker, a bound mark, a dim shade and a lock, and reports taps,
    /// holds, right clicks and mouse hover by its index. Positions and sizes are window units
    /// (top-left origin, y down) times the window's scale, as RanAtlasWindow.Place lays them.
    /// </summary>
    public sealed class RanBagGrid
    {
        /// <summary>How the cells take input.</summary>
        public enum InputMode
        {
            /// <summary>Touch cells: a tap fires on release, a hold fires once it has lasted.</summary>
            TapHold,
            /// <summary>HUD-button cells: the tap and hold of TapHold plus the press feedback and
            /// click sound of a HUD button, and a filled cell can be dragged onto another.</summary>
            HudButton,
        }

        /// <summary>Looks and input of a grid's cells.</summary>
        public sealed class Style
        {
            public float CellSize = 50f;
            public float CellPitch = 54f;
            public Color SlotBack = new Color(0.055f, 0.06f, 0.07f, 1f);
            public Color SlotEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
            public Color CountColor = Color.white;
            public int CountSize = 12;
            public int GradeSize = 11;
            public InputMode Input = InputMode.TapHold;
            /// <summary>Each cell is named this prefix plus its index (e.g. "tradebag12").</summary>
            public string IdPrefix = "cell";
        }

        /// <summary>Seconds a press must last to count as a hold.</summary>
        public const float HoldSeconds = 0.45f;

        private static readonly Color GradeColor = new Color(1f, 0.66f, 0.28f, 1f);
        private static readonly Color TagColor = new Color(1f, 0.42f, 0.38f, 1f);
        private static readonly Color BoundColor = new Color(0.85f, 0.30f, 0.25f, 0.95f);
        private static readonly Color DimShade = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color LockShade = new Color(0f, 0f, 0f, 0.72f);

        /// <summary>A cell was tapped (released without a hold or a drag).</summary>
        public event Action<int> CellPressed;
        /// <summary>A cell was held for <see cref="HoldSeconds"/>.</summary>
        public event Action<int> CellHeld;
        /// <summary>The mouse pointer entered a cell.</summary>
        public event Action<int> CellHoverEntered;
        /// <summary>The mouse pointer left a cell.</summary>
        public event Action CellHoverExited;

        /// <summary>A right click on a cell (the bag view's context action).</summary>
        internal event Action<int> CellRightPressed;
        /// <summary>A drag started, moved or ended on a cell (the bag view moves items or scrolls).</summary>
        internal event Action<int, PointerEventData> CellDragBegan;
        internal event Action<int, PointerEventData> CellDragged;
        internal event Action<int, PointerEventData> CellDragEnded;

        private readonly Style style;
        private readonly float scale;
        private readonly RectTransform root;
        private readonly RectTransform[] cellRects;
        private readonly Image[] backs;
        private readonly Image[] icons;
        private readonly Text[] counts;
        private readonly Text[] grades;
        private readonly Text[] tags;
        private readonly Image[] bounds;
        private readonly Image[] shades;
        private readonly bool[] locks;
        private readonly CellInput[] inputs;

        /// <summary>Number of cells.</summary>
        public int Cells => cellRects.Length;

        /// <summary>Each cell's rect, for callers that add their own badges to a cell.</summary>
        public IReadOnlyList<RectTransform> CellRects => cellRects;

        internal Style CellStyle => style;

        /// <summary>Width of a grid of <paramref name="columns"/> columns, in window units.</summary>
        public static float Width(int columns, Style style)
        {
            if (columns <= 0) return 0f;
            Style s = style ?? new Style();
            return (columns - 1) * s.CellPitch + s.CellSize;
        }

        /// <summary>Height of a grid of <paramref name="cells"/> cells in <paramref name="columns"/> columns, in window units.</summary>
        public static float Height(int cells, int columns, Style style)
        {
            if (cells <= 0 || columns <= 0) return 0f;
            Style s = style ?? new Style();
            int rows = (cells + columns - 1) / columns;
            return (rows - 1) * s.CellPitch + s.CellSize;
        }

        /// <summary>A one-pixel border of <paramref name="colour"/> around the rect.</summary>
        public static void Outline(RectTransform target, Color colour)
        {
            if (target == null) return;
            RanPartyWindowParts.Outline(target, colour);
        }

        /// <summary>
        /// Builds <paramref name="cells"/> cells in <paramref name="columns"/> columns under
        /// <paramref name="parent"/>, the first cell's top-left corner at (x, y) in window units.
        /// </summary>
        public RanBagGrid(RectTransform parent, float x, float y, int cells, int columns, float scale, Font font, Style style)
        {
            this.style = style ?? new Style();
            this.scale = scale > 0f ? scale : 1f;
            cells = Mathf.Max(0, cells);
            columns = Mathf.Max(1, columns);

            root = NewRect((this.style.IdPrefix ?? "cell") + "Grid", parent);
            TopLeft(root, x * this.scale, y * this.scale,
                Width(columns, this.style) * this.scale, Height(cells, columns, this.style) * this.scale);

            cellRects = new RectTransform[cells];
            backs = new Image[cells];
            icons = new Image[cells];
            counts = new Text[cells];
            grades = new Text[cells];
            tags = new Text[cells];
            bounds = new Image[cells];
            shades = new Image[cells];
            locks = new bool[cells];
            inputs = new CellInput[cells];

            float size = this.style.CellSize * this.scale;
            float pitch = this.style.CellPitch * this.scale;
            for (int i = 0; i < cells; i++)
            {
                int col = i % columns;
                int row = i / columns;
                RectTransform cell = NewRect((this.style.IdPrefix ?? "cell") + i, root);
                TopLeft(cell, col * pitch, row * pitch, size, size);
                cellRects[i] = cell;

                Image back = cell.gameObject.AddComponent<Image>();
                back.color = this.style.SlotBack;
                // The face takes the pointer, so the cell gets its presses.
                back.raycastTarget = true;
                backs[i] = back;
                Outline(cell, this.style.SlotEdge);

                float inset = Mathf.Max(1f, 3f * this.scale);
                Image icon = NewRect("Icon", cell).gameObject.AddComponent<Image>();
                RanDraggableWindow.Stretch(icon.rectTransform, inset);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icon.enabled = false;
                icons[i] = icon;

                Image bound = NewRect("Bound", cell).gameObject.AddComponent<Image>();
                float mark = Mathf.Max(2f, size * 0.16f);
                RectTransform boundRect = bound.rectTransform;
                boundRect.anchorMin = boundRect.anchorMax = Vector2.zero;
                boundRect.pivot = Vector2.zero;
                boundRect.anchoredPosition = new Vector2(inset, inset);
                boundRect.sizeDelta = new Vector2(mark, mark);
                bound.color = BoundColor;
                bound.raycastTarget = false;
                bound.enabled = false;
                bounds[i] = bound;

                grades[i] = CornerText(cell, "Grade", font, this.style.GradeSize, GradeColor, TextAnchor.UpperLeft, inset);
                tags[i] = CornerText(cell, "Tag", font, this.style.GradeSize, TagColor, TextAnchor.UpperRight, inset);
                counts[i] = CornerText(cell, "Count", font, this.style.CountSize, this.style.CountColor, TextAnchor.LowerRight, inset);

                Image shade = NewRect("Shade", cell).gameObject.AddComponent<Image>();
                RanDraggableWindow.Stretch(shade.rectTransform, 0f);
                shade.color = DimShade;
                shade.raycastTarget = false;
                shade.enabled = false;
                shades[i] = shade;

                CellInput input = cell.gameObject.AddComponent<CellInput>();
                input.Owner = this;
                input.Index = i;
                input.Feedback = this.style.Input == InputMode.HudButton;
                inputs[i] = input;
            }
        }

        /// <summary>Empties every cell; cells at or past <paramref name="usable"/> show locked.</summary>
        public void Clear(int usable = int.MaxValue)
        {
            for (int i = 0; i < cellRects.Length; i++) ResetCell(i, i >= usable);
        }

        /// <summary>Shows an item in a cell: its icon (none when null), its count (when above one) and its grade (when above zero).</summary>
        public void SetItem(int cell, Sprite icon, int count, int grade = 0)
        {
            if (!Valid(cell)) return;
            icons[cell].sprite = icon;
            icons[cell].enabled = icon != null;
            icons[cell].color = Color.white;
            counts[cell].text = count > 1 ? count.ToString() : string.Empty;
            grades[cell].text = grade > 0 ? "+" + grade : string.Empty;
        }

        /// <summary>Shades a cell (an item that is in use elsewhere, sold, or filtered out).</summary>
        public void SetDim(int cell, bool dim)
        {
            if (!Valid(cell)) return;
            // A locked cell keeps its darker lock shade.
            if (locks[cell]) return;
            shades[cell].enabled = dim;
        }

        /// <summary>Tints a cell's face; null puts the style's slot colour back.</summary>
        public void SetBack(int cell, Color? back)
        {
            if (!Valid(cell)) return;
            backs[cell].color = back ?? style.SlotBack;
        }

        /// <summary>Marks a cell's item as bound to its owner (it cannot be traded).</summary>
        public void SetBound(int cell, bool bound)
        {
            if (!Valid(cell)) return;
            bounds[cell].enabled = bound;
        }

        /// <summary>Shows or hides the whole grid.</summary>
        public void SetVisible(bool visible)
        {
            if (root != null) root.gameObject.SetActive(visible);
        }

        /// <summary>A short sticker in the cell's top-right corner (e.g. "X"); null or empty hides it.</summary>
        internal void SetTag(int cell, string tag)
        {
            if (!Valid(cell)) return;
            tags[cell].text = tag ?? string.Empty;
        }

        /// <summary>Empties one cell and shows it locked or not.</summary>
        internal void ResetCell(int cell, bool locked)
        {
            if (!Valid(cell)) return;
            icons[cell].sprite = null;
            icons[cell].enabled = false;
            counts[cell].text = string.Empty;
            grades[cell].text = string.Empty;
            tags[cell].text = string.Empty;
            bounds[cell].enabled = false;
            backs[cell].color = style.SlotBack;
            locks[cell] = locked;
            shades[cell].color = locked ? LockShade : DimShade;
            shades[cell].enabled = locked;
        }

        /// <summary>Shows or hides one cell (a bag view hides the cells past a page's end).</summary>
        internal void SetCellShown(int cell, bool shown)
        {
            if (!Valid(cell)) return;
            if (cellRects[cell].gameObject.activeSelf != shown) cellRects[cell].gameObject.SetActive(shown);
        }

        /// <summary>Drops any press or drag in progress, firing nothing.</summary>
        internal void CancelGesture()
        {
            foreach (CellInput input in inputs)
            {
                if (input != null) input.Cancel();
            }
        }

        /// <summary>The index of the cell that <paramref name="go"/> is (or lies in), or -1.</summary>
        internal int CellOf(GameObject go)
        {
            if (go == null) return -1;
            CellInput input = go.GetComponentInParent<CellInput>();
            return input != null && input.Owner == this ? input.Index : -1;
        }

        private bool Valid(int cell) => cell >= 0 && cell < cellRects.Length && cellRects[cell] != null;

        // ---- input, raised by the cells ----

        private void RaisePressed(int cell) => CellPressed?.Invoke(cell);
        private void RaiseHeld(int cell) => CellHeld?.Invoke(cell);
        private void RaiseRight(int cell) => CellRightPressed?.Invoke(cell);
        private void RaiseEnter(int cell) => CellHoverEntered?.Invoke(cell);
        private void RaiseExit() => CellHoverExited?.Invoke();
        private void RaiseDragBegan(int cell, PointerEventData e) => CellDragBegan?.Invoke(cell, e);
        private void RaiseDragged(int cell, PointerEventData e) => CellDragged?.Invoke(cell, e);
        private void RaiseDragEnded(int cell, PointerEventData e) => CellDragEnded?.Invoke(cell, e);

        // ---- builders ----

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>Top-left anchored rect: (x, y) from the parent's top-left corner, y down.</summary>
        private static void TopLeft(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
        }

        private Text CornerText(RectTransform cell, string name, Font font, int size, Color colour, TextAnchor anchor, float inset)
        {
            Text text = NewRect(name, cell).gameObject.AddComponent<Text>();
            RanDraggableWindow.Stretch(text.rectTransform, inset);
            text.font = font;
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            text.fontStyle = FontStyle.Bold;
            text.alignment = anchor;
            text.color = colour;
            text.text = string.Empty;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // The numbers must read over any icon.
            Shadow shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>
        /// One cell's pointer handling: a press that is released before <see cref="HoldSeconds"/>
        /// without dragging is a tap; a press that lasts is a hold (and then fires no tap).
        /// </summary>
        private sealed class CellInput : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
            IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public RanBagGrid Owner;
            public int Index;
            /// <summary>HUD-button feel: the cell shrinks while pressed and clicks on a tap.</summary>
            public bool Feedback;

            private bool pressing;
            private bool dragging;
            private float downAt;
            private Vector2 downPosition;

            private static float Slop => EventSystem.current != null ? EventSystem.current.pixelDragThreshold : 10f;

            public void Cancel()
            {
                pressing = false;
                dragging = false;
                transform.localScale = Vector3.one;
            }

            private void OnDisable() => Cancel();

            private void Update()
            {
                if (!pressing || dragging || Time.unscaledTime - downAt < HoldSeconds) return;
                pressing = false;
                transform.localScale = Vector3.one;
                if (Feedback) RanAudioManager.Instance?.PlayButtonClick();
                Owner?.RaiseHeld(Index);
            }

            public void OnPointerDown(PointerEventData e)
            {
                RanUnityClient.World.RanPointerGesture.LastUITime = Time.time;
                if (e.button != PointerEventData.InputButton.Left) return;
                pressing = true;
                dragging = false;
                downAt = Time.unscaledTime;
                downPosition = e.position;
                if (Feedback) transform.localScale = Vector3.one * 0.93f;
            }

            public void OnPointerUp(PointerEventData e)
            {
                if (e.button != PointerEventData.InputButton.Left) return;
                RanUnityClient.World.RanPointerGesture.LastUITime = Time.time;
                transform.localScale = Vector3.one;
                if (!pressing) return;
                pressing = false;
                bool moved = dragging || e.dragging || (e.position - downPosition).magnitude > Slop;
                if (moved) return;
                if (Feedback) RanAudioManager.Instance?.PlayButtonClick();
                Owner?.RaisePressed(Index);
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Right) Owner?.RaiseRight(Index);
            }

            public void OnPointerEnter(PointerEventData e)
            {
                if (RanHudButton.IsMousePointer(e)) Owner?.RaiseEnter(Index);
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (RanHudButton.IsMousePointer(e)) Owner?.RaiseExit();
            }

            public void OnBeginDrag(PointerEventData e)
            {
                // A drag is never a tap nor a hold.
                dragging = true;
                pressing = false;
                transform.localScale = Vector3.one;
                Owner?.RaiseDragBegan(Index, e);
            }

            public void OnDrag(PointerEventData e)
            {
                if (dragging) Owner?.RaiseDragged(Index, e);
            }

            public void OnEndDrag(PointerEventData e)
            {
                if (!dragging) return;
                dragging = false;
                Owner?.RaiseDragEnded(Index, e);
            }
        }
    }
}
