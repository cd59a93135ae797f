using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The character's bag beside another window (trade, storage, stall setup, post box, market
    /// consignment): a <see cref="RanBagView"/> with a horizontal page rail, drawn straight from
    /// GameSession.Bag. Each item sits at its own bag cell, so a tapped cell number indexes the rows
    /// that <see cref="CopyRows"/> hands out.
    /// </summary>
    public sealed class RanBagPanel
    {
        private readonly GameSession.OwnedItem?[] rows = new GameSession.OwnedItem?[RanBagView.TotalCells];

        /// <summary>The view: its CellTapped / CellHeld events name bag cells.</summary>
        public RanBagView View { get; private set; }

        private RanBagPanel()
        {
        }

        /// <summary>
        /// Builds the panel under <paramref name="parent"/>: <paramref name="columns"/> x
        /// <paramref name="rows"/> cells from (x, y), and five page buttons of
        /// <paramref name="railButton"/> size from <paramref name="railOrigin"/>, one every
        /// <paramref name="railPitch"/> to the right (all in window units).
        /// </summary>
        public static RanBagPanel Create(RectTransform parent, float x, float y, int columns, int rows,
            RanBagGrid.Style style, Vector2 railOrigin, Vector2 railButton, float railPitch,
            float scale, Font font, string idPrefix)
        {
            var panel = new RanBagPanel();
            panel.View = RanBagView.Create(parent, x, y, new RanBagView.Options
            {
                Columns = columns,
                VisibleRows = rows,
                Style = style,
                IdPrefix = idPrefix,
                RailVertical = false,
                RailOrigin = railOrigin,
                RailButton = railButton,
                RailPitch = railPitch,
            }, scale, font);
            return panel;
        }

        /// <summary>
        /// Redraws the bag from GameSession.Bag. <paramref name="mark"/>, when given, says per item
        /// whether it is shaded (already offered, listed or attached), its sticker (null for none)
        /// and its face tint (null for the slot colour).
        /// </summary>
        public void Draw(Func<GameSession.OwnedItem, (bool, string, Color?)> mark = null)
        {
            Array.Clear(rows, 0, rows.Length);
            RanBagView view = View;
            if (view == null) return;
            view.ClearModel();
            view.SetUsable(GameSession.UsableCells);
            foreach (GameSession.OwnedItem row in GameSession.Bag)
            {
                int cell = row.Cell;
                // Items outside the bag's cells (or empty records) have no place to show.
                if (cell < 0 || cell >= rows.Length || row.Count <= 0) continue;
                rows[cell] = row;
                RanItemTable.Item def = RanItemTable.Get(row.MainId, row.SubId);
                view.SetCell(cell, def?.Icon ?? RanItemTable.UnknownIcon, row.Count,
                    RanItemCustom.DisplayGrade(row), RanBagView.CategoryOf(def));
                view.SetBound(cell, row.IsBound);
                if (mark == null) continue;
                (bool shaded, string sticker, Color? tint) = mark(row);
                view.SetDim(cell, shaded);
                view.SetTag(cell, sticker);
                view.SetBack(cell, tint);
            }
            view.Apply();
        }

        /// <summary>Copies the items of the last Draw into <paramref name="into"/>, by bag cell (null for an empty cell).</summary>
        public void CopyRows(GameSession.OwnedItem?[] into)
        {
            if (into == null) return;
            int n = Math.Min(into.Length, rows.Length);
            Array.Copy(rows, into, n);
            for (int i = n; i < into.Length; i++) into[i] = null;
        }
    }
}
