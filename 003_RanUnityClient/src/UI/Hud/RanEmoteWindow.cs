/*
 * Shows twelve numbered gesture tiles in a grid. Pressing a tile plays the gesture on the local
 * character, sends GESTURE_REQ and hides the window. One instance is kept in a static field: the
 * first Toggle creates it, later toggles reuse it, and OnDestroy clears it.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Gestures: one tile per gesture. A tile plays it on the own character at once and tells the
    /// server (GESTURE_REQ: int gesture), which shows it to the players around.
    /// </summary>
    public sealed class RanEmoteWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 250f;
            public const float Pad = 10f;
            public const int Columns = 4;
            public const float TileH = 48f;
            public const float Gap = 8f;
        }

        // Gestures are numbered from 1; 0 is "none".
        private const int GestureCount = 12;

        private static RanEmoteWindow instance;

        protected override string Title => Tr.T("ท่าทาง");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.55f;

        /// <summary>Opens or closes the gesture list over the HUD's canvas.</summary>
        public static void Toggle(Transform canvas)
        {
            if (canvas == null) return;
            if (instance == null) instance = Create<RanEmoteWindow>(canvas);
            // Create can still return null, so check again before toggling.
            if (instance == null) return;
            instance.Toggle();
        }

        private void OnDestroy()
        {
            // Clear the field only if it points to this window, so destroying an old copy never
            // drops a newer one.
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height), Scale, RanBotWidgets.Ground);
            // Tile width is (420 - 2*10 - 3*8) / 4 = 94.
            float w = (Design.Width - Design.Pad * 2f - Design.Gap * (Design.Columns - 1)) / Design.Columns;
            for (int i = 0; i < GestureCount; i++)
            {
                // Copy into a local so each button's lambda captures its own number rather than
                // the shared loop variable.
                int gesture = i + 1;
                // For example, i = 5 gives column 1, row 1: x = 10 + 102 = 112, y = 10 + 56 = 66.
                // Twelve tiles fill three rows ending at y 170, inside the 250 height.
                float x = Design.Pad + (i % Design.Columns) * (w + Design.Gap);
                float y = Design.Pad + (i / Design.Columns) * (Design.TileH + Design.Gap);
                RanBotWidgets.Button(Body, Font, new Vector4(x, y, w, Design.TileH), Scale,
                    Tr.F("ท่าทาง {0}", gesture), RanBotWidgets.Row, () => Play(gesture));
            }
        }

        private void Play(int gesture)
        {
            GameObject player = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter");
            if (player != null) RanGestureAnimation.Play(player, GameSession.Sex, gesture);
            // The request is sent even when no player object was found. The payload is the four
            // bytes of the int.
            RanWire.Send(NetMsgType.NET_MSG_GESTURE_REQ, System.BitConverter.GetBytes(gesture));
            Hide();
        }
    }
}
