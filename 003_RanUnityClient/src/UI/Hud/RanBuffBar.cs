/*
 * Shows up to eighteen running buffs as a six-by-three grid of tappable icons, each with a
 * time-left label, and hands a tapped buff's slot to the buff-cancel window. Create builds every
 * cell once, subscribes to RanBuffClient.Changed and draws. After that, Update redraws whenever
 * that event has marked the bar dirty or half a second has passed, so the countdowns keep moving.
 * Redraw fills cells in the order of RanBuffClient.Facts and hides the rest, so a cell's slot and
 * name change as buffs come and go. OnDestroy undoes the subscription and the static Instance.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The character's running buffs under the vitals (layout "buffBar": three rows of icons),
    /// each with its time left; tapping one asks whether to cancel it (the buff-cancel window).
    /// </summary>
    public sealed class RanBuffBar : MonoBehaviour
    {
        public static RanBuffBar Instance { get; private set; }

        /// <summary>
        /// Eighteen cells in all; running buffs past the eighteenth get no cell and are not shown.
        /// </summary>
        private const int Columns = 6, Rows = 3;
        private const float RefreshSeconds = 0.5f;

        private sealed class Cell
        {
            public GameObject Root;
            public Image Icon;
            public Text Time;
            /// <summary>
            /// Slot of the fact the cell shows, or -1 while the cell is empty; AskCancel ignores a
            /// tap while it is -1.
            /// </summary>
            public int FactSlot;
            public string Name;
        }

        private readonly List<Cell> cells = new List<Cell>();
        private bool dirty = true;
        /// <summary>
        /// Unscaled time after which Update redraws even when nothing has changed, so pausing or
        /// slowing the game does not freeze the timers.
        /// </summary>
        private float nextRefresh;

        public static RanBuffBar Create(RectTransform parent, float scale)
        {
            var go = new GameObject("RanBuffBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            Vector2 anchor = RanHudLayout.AnchorOf("buffBar");
            Vector2 size = RanHudLayout.Size("buffBar");
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = RanHudLayout.Pos("buffBar") * scale;
            rt.sizeDelta = size * scale;

            var bar = go.AddComponent<RanBuffBar>();
            // Cells are square and sized by the tighter axis, so all six columns and three rows
            // fit. A 240x90 layout size gives min(40, 30) = 30 units per cell, which is then
            // multiplied by scale.
            float cell = Mathf.Min(size.x / Columns, size.y / Rows);
            for (int i = 0; i < Columns * Rows; i++)
                bar.cells.Add(bar.BuildCell(rt, i, cell * scale));
            // Subscribing before the first Redraw means any change from now on marks the bar
            // dirty; OnDestroy removes this handler again.
            RanBuffClient.Changed += bar.MarkDirty;
            Instance = bar;
            // Draws once now so the bar is correct before its first Update.
            bar.Redraw();
            return bar;
        }

        private Cell BuildCell(RectTransform parent, int index, float side)
        {
            var go = new GameObject("Buff" + index, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // Cells are laid out row by row from the top-left corner. Index 7 is column 7 % 6 = 1
            // and row 7 / 6 = 1, so it sits one cell right and one cell down.
            rt.anchoredPosition = new Vector2((index % Columns) * side, -(index / Columns) * side);
            // Each icon is two units smaller than the pitch, which leaves a gap between
            // neighbours.
            rt.sizeDelta = new Vector2(side - 2f, side - 2f);
            var icon = go.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = true;

            var label = new GameObject("Time", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(rt, false);
            var lrt = (RectTransform)label.transform;
            lrt.anchorMin = Vector2.zero;
            // The time label covers the bottom 45% of the icon.
            lrt.anchorMax = new Vector2(1f, 0.45f);
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;
            var text = label.GetComponent<Text>();
            text.font = RanFont.Main;
            // The font follows the cell size with a floor of 8: a 30-unit cell gives round(9.6) =
            // 10.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(side * 0.32f));
            text.alignment = TextAnchor.LowerCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            var shadow = label.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);

            var cell = new Cell { Root = go, Icon = icon, Time = text, FactSlot = -1 };
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // The listener captures the Cell object rather than its data, so a tap reads whichever
            // buff Redraw last put into that cell.
            button.onClick.AddListener(() => AskCancel(cell));
            go.SetActive(false);
            return cell;
        }

        private static void AskCancel(Cell cell)
        {
            if (cell.FactSlot < 0) return;
            RanHudWindows windows = RanHudWindows.Instance;
            if (windows != null) windows.BuffCancel.Ask(cell.FactSlot, cell.Name + "?");
        }

        private void MarkDirty() => dirty = true;

        private void Update()
        {
            // The times tick down on their own, so the bar redraws twice a second besides changes.
            if (!dirty && Time.unscaledTime < nextRefresh) return;
            Redraw();
        }

        private void Redraw()
        {
            // Resetting the flag and the deadline here makes every redraw, whether event-driven or
            // timed, restart the half-second wait.
            dirty = false;
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            int shown = 0;
            foreach (RanBuffClient.Fact fact in RanBuffClient.Facts)
            {
                // Once all eighteen cells are filled, the remaining facts are skipped.
                if (shown >= cells.Count) break;
                // Null or stopped facts take no cell, so the shown buffs stay packed from the
                // first cell.
                if (fact == null || !fact.Running) continue;
                RanSkillTable.Skill skill = RanSkillTable.Get(fact.MainId, fact.SubId);
                Cell cell = cells[shown++];
                cell.FactSlot = fact.Slot;
                // An unknown skill gives an empty name and no sprite; the cancel prompt then shows
                // just "?" and the icon falls back to the tinted tile.
                cell.Name = skill != null ? skill.Name : string.Empty;
                cell.Icon.sprite = skill?.Icon;
                // Without art the cell is a plain tile, so the buff still shows.
                cell.Icon.color = cell.Icon.sprite != null ? Color.white : new Color(0.35f, 0.55f, 0.85f, 0.9f);
                // Infinite buffs show no timer text.
                cell.Time.text = fact.Infinite ? string.Empty : TimeText(fact.AgeLeft);
                // SetActive is called only when the state actually changes.
                if (!cell.Root.activeSelf) cell.Root.SetActive(true);
            }
            for (int i = shown; i < cells.Count; i++)
            {
                // Freed cells drop their slot, so a tap on them does nothing.
                cells[i].FactSlot = -1;
                if (cells[i].Root.activeSelf) cells[i].Root.SetActive(false);
            }
        }

        /// <summary>Seconds under a minute, whole minutes under an hour, then hours.</summary>
        private static string TimeText(float seconds)
        {
            // Rounding up means a buff with 0.2 s left still reads 1s. Minutes and hours are
            // truncated, so 3599 s shows 59m and 7250 s shows 2h.
            int s = Mathf.CeilToInt(seconds);
            if (s < 60) return s + "s";
            if (s < 3600) return (s / 60) + "m";
            return (s / 3600) + "h";
        }

        private void OnDestroy()
        {
            // Without this, the static Changed event would keep a reference to this destroyed bar
            // and keep calling MarkDirty on it.
            RanBuffClient.Changed -= MarkDirty;
            // Instance is cleared only if a newer bar has not already replaced it.
            if (Instance == this) Instance = null;
        }
    }
}
