/*
 * Keeps one shared menu window in a static field. The window is created over the given canvas on
 * the first Toggle and forgotten when it is destroyed, so the next Toggle builds a fresh one. The
 * grid holds one button per entry. Pressing a button hides the menu and then runs the entry's
 * action: most actions go through the RanHudWindows reference supplied on the latest Toggle, and
 * the rest call static entry points of other windows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD's menu of windows: one tile per window the HUD can open. A tile closes the menu
    /// and opens its window.
    /// </summary>
    public sealed class RanMenuWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 480f;
            public const float Height = 330f;
            public const float Pad = 10f;
            public const int Columns = 4;
            public const float TileH = 54f;
            public const float Gap = 8f;
        }

        /// <summary>
        /// Shared by every caller of Toggle.
        /// </summary>
        private static RanMenuWindow instance;
        private RanHudWindows windows;

        protected override string Title => Tr.T("เมนู");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.7f;

        /// <summary>Opens or closes the menu over the HUD's canvas.</summary>
        public static void Toggle(Transform canvas, RanHudWindows hudWindows)
        {
            if (canvas == null) return;
            if (instance == null) instance = Create<RanMenuWindow>(canvas);
            // Create may come back empty; nothing is toggled then.
            if (instance == null) return;
            // Refreshed on every toggle so that the tiles act on the HUD windows passed most
            // recently.
            instance.windows = hudWindows;
            instance.Toggle();
        }

        private void OnDestroy()
        {
            // Clears the static field only if it still points at this window, so destroying an
            // older menu cannot clear a newer one.
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height), Scale, RanBotWidgets.Ground);
            // List order sets grid order. The 18 entries fill four full rows of four and a fifth
            // row of two.
            var tiles = new List<(string caption, Action open)>
            {
                (Tr.T("กระเป๋า"), () => windows?.ToggleInventory()),
                (Tr.T("สถานะ"), () => windows?.ToggleStatus()),
                (Tr.T("สกิล"), () => windows?.ToggleSkills()),
                (Tr.T("เควส"), () => windows?.ToggleQuest()),
                (Tr.T("ปาร์ตี้"), () => windows?.ToggleParty()),
                (Tr.T("สโมสร"), () => windows?.ToggleClub()),
                (Tr.T("เพื่อน"), () => windows?.ToggleFriend()),
                (Tr.T("จดหมาย"), () => windows?.ToggleMail()),
                (Tr.T("สัตว์เลี้ยง"), () => windows?.TogglePet()),
                (Tr.T("พาหนะ"), () => windows?.ToggleVehicle()),
                (Tr.T("แผนที่ใหญ่"), () => windows?.ToggleLargeMap()),
                (Tr.T("ท่าทาง"), () => windows?.ToggleEmote()),
                (Tr.T("ออโต้"), () => windows?.ToggleBot()),
                (Tr.T("กิจกรรม"), RanEventWindow.ToggleFromMenu),
                (Tr.T("อันดับ"), RanRankingWindow.ToggleFromMenu),
                (Tr.T("ไอเทมมอลล์"), RanItemMallWindow.ToggleFromMenu),
                (Tr.T("ผลิตไอเทม"), RanProductWindow.ToggleFromMenu),
                (Tr.T("ระบบ"), RanHudWindows.ToggleSystemMenu),
            };
            // Tile width = (480 - 20 - 24) / 4 = 109 units.
            float w = (Design.Width - Design.Pad * 2f - Design.Gap * (Design.Columns - 1)) / Design.Columns;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Copied into a local so each button's lambda keeps its own action; a lambda
                // capturing the loop index would see its final value.
                Action open = tiles[i].open;
                float x = Design.Pad + (i % Design.Columns) * (w + Design.Gap);
                // For example, tile 5 sits at column 1, row 1: x = 10 + 117 = 127 and y = 10 + 62
                // = 72.
                float y = Design.Pad + (i / Design.Columns) * (Design.TileH + Design.Gap);
                RanBotWidgets.Button(Body, Font, new Vector4(x, y, w, Design.TileH), Scale, tiles[i].caption,
                    RanBotWidgets.Row, () =>
                    {
                        // The menu is hidden before the action runs, so it is not left on top of
                        // the window it opens.
                        Hide();
                        open?.Invoke();
                    });
            }
        }
    }
}
