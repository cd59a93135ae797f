/*
 * Lets the player repaint the club logo cell by cell and sends it back as raw bytes. BuildContent
 * lays out one pressable cell per logo pixel, a two-column palette of swatches, and the Clear and
 * Save buttons. ShowEditor loads the club's current raw logo into the pixels array and tints the
 * cells to match. Paint keeps a pixel and its cell colour in step. Save packs the pixels array
 * into bytes, sends them and hides the window. The cell tints are only a view; Save reads nothing
 * but the pixels array.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The club emblem editor: the 16x11 logo as a grid of cells, painted with a small palette
    /// and sent whole (b;g;r;x per pixel, top row first) through RanClubClient.SendMarkChange.
    /// It opens on the club's current logo.
    /// </summary>
    public sealed class RanClubMarkWindow : RanAtlasWindow
    {
        private const float Width = 460f, Height = 330f, Pad = 10f, Cell = 22f;

        private static readonly Color32[] Palette =
        {
            new Color32(0, 0, 0, 255), new Color32(255, 255, 255, 255), new Color32(220, 40, 40, 255),
            new Color32(250, 200, 40, 255), new Color32(40, 170, 60, 255), new Color32(40, 110, 230, 255),
            new Color32(150, 60, 200, 255), new Color32(120, 120, 120, 255),
        };

        /// <summary>
        /// One entry per logo pixel, row by row from the top row, indexed the same way as cells.
        /// </summary>
        private readonly Color32[] pixels = new Color32[RanClubClient.MarkW * RanClubClient.MarkH];
        private readonly Image[] cells = new Image[RanClubClient.MarkW * RanClubClient.MarkH];
        /// <summary>
        /// Index into Palette; it starts on white.
        /// </summary>
        private int brush = 1;

        protected override string Title => Tr.T("วาด/แก้โลโก้");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.7f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            for (int y = 0; y < RanClubClient.MarkH; y++)
                for (int x = 0; x < RanClubClient.MarkW; x++)
                {
                    // Row-major index: with a 16-wide logo, x = 3 and y = 2 give 2 * 16 + 3 = 35.
                    int index = y * RanClubClient.MarkW + x;
                    Image cell = RanBotWidgets.Flat(Body, "Cell" + index, new Vector4(Pad + x * Cell, Pad + y * Cell, Cell - 1f, Cell - 1f),
                        Scale, Color.black, raycast: true);
                    cells[index] = cell;
                    var press = cell.gameObject.AddComponent<RanHudButton>();
                    press.Id = "markcell_" + index;
                    press.Init(cell, null, null);
                    // index is declared inside the loop body, so each cell's handler keeps its own
                    // value.
                    press.Pressed += () => Paint(index);
                }
            // The palette starts one pad to the right of the grid's right edge.
            float px = Pad * 2f + RanClubClient.MarkW * Cell;
            for (int i = 0; i < Palette.Length; i++)
            {
                // A for-loop variable is shared across iterations, so it is copied before the
                // lambda captures it; otherwise every swatch would select the same colour.
                int colour = i;
                // Two swatches per row on a 36-unit pitch: swatch 5 sits in column 1 of row 2, at
                // (px + 36, Pad + 72).
                Image swatch = RanBotWidgets.Flat(Body, "Colour" + i, new Vector4(px + (i % 2) * 36f, Pad + (i / 2) * 36f, 32f, 32f),
                    Scale, Palette[i], raycast: true);
                var press = swatch.gameObject.AddComponent<RanHudButton>();
                press.Id = "markcolour_" + i;
                press.Init(swatch, null, null);
                press.Pressed += () => brush = colour;
            }
            float by = Height - Pad - 40f;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, by, 140f, 40f), Scale, Tr.T("ล้าง"), RanBotWidgets.Row, Clear);
            RanBotWidgets.Button(Body, Font, new Vector4(Width - Pad - 140f, by, 140f, 40f), Scale, Tr.T("บันทึก"), RanBotWidgets.RowHot, Save);
        }

        /// <summary>Opens the editor on the club's current logo.</summary>
        public void ShowEditor()
        {
            byte[] raw = RanClubClient.MyMarkRaw();
            for (int i = 0; i < pixels.Length; i++)
            {
                int s = i * 4;
                // Source bytes are b, g, r, x per pixel, so they are reordered into Color32's r,
                // g, b. A missing or too-short buffer leaves the remaining pixels black.
                pixels[i] = raw != null && raw.Length >= s + 3
                    ? new Color32(raw[s + 2], raw[s + 1], raw[s], 255)
                    : new Color32(0, 0, 0, 255);
                cells[i].color = pixels[i];
            }
            Show();
        }

        private void Paint(int index)
        {
            pixels[index] = Palette[brush];
            cells[index].color = pixels[index];
        }

        private void Clear()
        {
            // Fills every cell with the current brush colour.
            for (int i = 0; i < pixels.Length; i++) Paint(i);
        }

        private void Save()
        {
            var raw = new byte[RanClubClient.MarkBytes];
            for (int i = 0; i < pixels.Length; i++)
            {
                raw[i * 4] = pixels[i].b;
                raw[i * 4 + 1] = pixels[i].g;
                raw[i * 4 + 2] = pixels[i].r;
                // The fourth byte of each pixel is always written as 0.
                raw[i * 4 + 3] = 0;
            }
            RanClubClient.SendMarkChange(raw);
            Hide();
        }
    }
}
