/*
 * Shows an incoming party invite as a fixed panel and sends the player's yes or no back through
 * RanPartyClient. ShowInvite stores the invite in shown, fills the text and opens the window. The
 * Yes, No and Closed paths all meet in Answer, which answers at most once per stored invite. While
 * the window is open, Update keeps ticking the client's invite, and InviteCleared drops the stored
 * invite and hides the window without answering.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // The party recruitment prompt: party name, the master's option
    // conditions, and Yes / No.
    public sealed class RanPartyInviteWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.500f, 0.520f, 0.560f, 1f);
        private static readonly Color TextOn = new Color(0.960f, 0.960f, 0.970f);

        /// <summary>
        /// Layout in unscaled panel units; the text box spans Width minus both pads, so it is 300
        /// wide.
        /// </summary>
        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 180f;
            public const float Pad = 10f;
            public const float TextY = 8f;
            public const float TextH = 96f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private Text text;
        /// <summary>
        /// Non-null only between ShowInvite and the first answer or clear; Answer uses it as its
        /// once-only guard.
        /// </summary>
        private RanPartyClient.InviteInfo shown;

        protected override string Title =>
            RanGameWord.Get("PARTY_NAME_STATIC", 0);
        protected override Vector2 ClientSize =>
            new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.34f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            var frame = Place(Body, "Back", new Vector4(
                0f, 0f, Design.Width, Design.Height));
            var image = frame.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            RanPartyWindowParts.Outline(frame, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(
                    Design.Pad, Design.TextY,
                    Design.Width - Design.Pad * 2f, Design.TextH),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            // For example, Scale 0.6 gives 7.8, which rounds to 8 and is raised to the floor of 9.
            text.fontSize = Mathf.Max(9,
                Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text, 1);

            // 8 + 96 + 22 puts both buttons at 126, so their 44-unit height ends at 170, inside
            // the 180 panel.
            float buttonTop = Design.TextY + Design.TextH + 22f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                Body, "Yes",
                new Vector4(32f, buttonTop, Design.ButtonW,
                    Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1),
                Color.white, () => Answer(true));
            // The x value 320 - 32 - 120 = 168 mirrors the Yes button's 32-unit left margin on the
            // right edge.
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                Body, "No",
                new Vector4(
                    Design.Width - 32f - Design.ButtonW,
                    buttonTop, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.850f, 0.850f, 0.850f), () => Answer(false));
            // Closing the window any other way counts as a refusal.
            Closed += () => Answer(false);
        }

        /// <summary>
        /// The event is static, so removing the handler in OnDisable keeps the client from calling
        /// a disabled window.
        /// </summary>
        private void OnEnable() =>
            RanPartyClient.InviteCleared += OnInviteCleared;

        private void OnDisable() =>
            RanPartyClient.InviteCleared -= OnInviteCleared;

        private void Update()
        {
            if (IsOpen) { RanPartyClient.TickInvite(); }
        }

        public void ShowInvite(RanPartyClient.InviteInfo invite)
        {
            if (invite == null) { return; }
            shown = invite;
            string tar = RanTextFormat.Boost(RanGameText.Get("PARTY_TAR"),
                invite.MasterName);
            text.text = tar + "\n[" + RanGameWord.Get("PARTY_MODAL_CONDITION", 0) +
                        ":" + invite.Option.ItemWord + "][" +
                        RanGameWord.Get("PARTY_MODAL_CONDITION", 1) + ":" +
                        invite.Option.MoneyWord + "]";
            Show();
        }

        private void Answer(bool accept)
        {
            if (shown == null) { return; }
            // Cleared before Hide, so if Closed fires during Hide, the second Answer call stops at
            // the guard above.
            shown = null;
            // The client may already have dropped the invite; then the window only hides.
            if (RanPartyClient.PendingInvite != null)
            {
                RanPartyClient.AnswerInvite(accept);
            }
            Hide();
        }

        private void OnInviteCleared()
        {
            // Clearing shown first makes the Closed handler's refusal a no-op, so an invite the
            // client cleared is never answered.
            shown = null;
            if (IsOpen) { Hide(); }
        }
    }
}
