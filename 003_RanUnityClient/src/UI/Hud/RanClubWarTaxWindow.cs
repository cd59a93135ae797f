/*
 * Lets the landmark owner pick a tax rate on a whole-percent slider and send it to the server.
 * Open finds the HUD canvas, creates the window once and reuses it after that, seeds rate from the
 * player's club room or else the land commission, and refreshes the label. The slider callback
 * rounds and stores rate and updates the label; the button sends rate and hides the window.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The landmark owner's tax: the rate (0 to MaxCommission percent) asked of the server through
    /// RanClubWarClient.RequestCommission. Opened from the club windows and the talk action.
    /// </summary>
    public sealed class RanClubWarTaxWindow : RanAtlasWindow
    {
        private const float Width = 400f, Height = 230f, Pad = 12f;

        /// <summary>
        /// Single shared window; OnDestroy clears it, so the next Open creates a new one.
        /// </summary>
        private static RanClubWarTaxWindow instance;
        private float rate;
        private Text now;

        protected override string Title => Tr.T("ตั้งภาษี");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.5f;

        /// <summary>Opens the tax window over the HUD.</summary>
        public static void Open()
        {
            // Without the HUD windows there is no canvas to attach to, so Open does nothing.
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            if (instance == null) instance = Create<RanClubWarTaxWindow>(canvas);
            if (instance == null) return;
            RanClubWarClient.Room room = RanClubWarClient.MyClubRoom;
            // The room's commission is used when the player's club has a room; otherwise the
            // land-wide commission.
            instance.rate = room != null ? room.Commission : RanClubWarClient.LandCommission;
            instance.Redraw();
            instance.Show();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            now = RanBotWidgets.Label(Body, Font, "Now", new Vector4(Pad, Pad, Width - Pad * 2f, 24f), Scale, string.Empty, 12,
                TextAnchor.MiddleLeft, RanBotWidgets.Accent);
            RanBotWidgets.Range(Body, Font, new Vector4(Pad, Pad + 32f, Width - Pad * 2f, 48f), Scale, Tr.T("ภาษี"),
                0f, RanClubWarClient.MaxCommission, rate, v => { rate = Mathf.Round(v); Redraw(); }, v => Mathf.Round(v) + "%");
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, Height - Pad - 42f, Width - Pad * 2f, 42f), Scale,
                Tr.T("ตั้งภาษี"), RanBotWidgets.RowHot, () =>
                {
                    RanClubWarClient.RequestCommission(rate);
                    Hide();
                });
        }

        private void Redraw()
        {
            // The null check skips the label until BuildContent has created it.
            if (now != null) now.text = Tr.F("ภาษีที่จะตั้ง {0}%", Mathf.RoundToInt(rate));
        }
    }
}
