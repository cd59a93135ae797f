/*
 * Lays out a fixed set of emoji as buttons in a six-column grid and reports the chosen one through
 * the Picked event. BuildContent draws a ground plate over the whole client area, then one button
 * per entry of Emoji. Each button's handler hides the window first and then raises Picked with its
 * own glyph.
 */
using System;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A grid of emoji. Built by RanHudWindows on first use; a tile hands its emoji to whoever
    /// listens to Picked and closes the grid.
    /// </summary>
    public sealed class RanEmojiPickerWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 400f;
            public const float Height = 250f;
            public const float Pad = 10f;
            public const int Columns = 6;
            public const float TileH = 48f;
            public const float Gap = 6f;
        }

        private static readonly string[] Emoji =
        {
            "\U0001F600", "\U0001F602", "\U0001F60D", "\U0001F60E", "\U0001F622", "\U0001F621",
            "\U0001F44D", "\U0001F44F", "\U0001F64F", "\u2764\uFE0F", "\U0001F525", "\U0001F389",
            "\U0001F914", "\U0001F634", "\U0001F631", "\U0001F4AA", "\U0001F44B", "\u2B50",
        };

        /// <summary>Raised with the emoji of the pressed tile.</summary>
        public event Action<string> Picked;

        protected override string Title => Tr.T("อิโมจิ");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.55f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height), Scale, RanBotWidgets.Ground);
            // Tile width is what remains of the client width after both pads and the five gaps,
            // split six ways: (400 - 20 - 30) / 6 ≈ 58.3.
            float w = (Design.Width - Design.Pad * 2f - Design.Gap * (Design.Columns - 1)) / Design.Columns;
            for (int i = 0; i < Emoji.Length; i++)
            {
                // The glyph is copied into a local so each button's handler captures its own
                // value; capturing the shared loop variable i would give every handler the final
                // count.
                string glyph = Emoji[i];
                // Position follows from the index: entry 7 falls in column 1 and row 1, so x = 10
                // + 64.3 ≈ 74.3 and y = 10 + 54 = 64; the 18 entries fill three rows, and the last
                // row ends at y = 166, inside the 250 height.
                float x = Design.Pad + (i % Design.Columns) * (w + Design.Gap);
                float y = Design.Pad + (i / Design.Columns) * (Design.TileH + Design.Gap);
                RanBotWidgets.Button(Body, Font, new Vector4(x, y, w, Design.TileH), Scale, glyph, RanBotWidgets.Row, () =>
                {
                    // Hiding comes before the event, so a listener already sees the grid closed.
                    Hide();
                    Picked?.Invoke(glyph);
                });
            }
        }
    }
}
