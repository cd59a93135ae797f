/*
 * Asks the player to confirm cancelling the buff in a numbered slot, and on Yes sends
 * RanBuffClient.SendResetReq for that slot. Ask stores the slot and the question before showing
 * the window. Answering or closing puts the slot back to -1, so each answer acts only on the slot
 * from the latest Ask.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// "Cancel Activity Skill?" — CancelSkillFact parity (PARTY_YES_NO_WINDOW_TEXT[1..2],
    /// SKILLFACT_LIFETIME): a fixed (non-draggable) frame with the question and Yes/No.
    /// </summary>
    public sealed class RanBuffCancelWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);

        private int slot = -1;
        private Text text;

        protected override string Title => RanGameText.Get("SKILLFACT_LIFETIME");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.40f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.Pad - 2f, Design.Width - Design.Pad * 2f, 90f),
                          string.Empty, TextAnchor.MiddleCenter, Color.white);
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The buttons sit Pad above the bottom, at 170-44-10 = 116. Yes ends 8 left of centre
            // and No starts 8 right of it.
            float y = Design.Height - Design.ButtonH - Design.Pad;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), Body, "Yes",
                new Vector4(Design.Width * 0.5f - Design.ButtonW - 8f, y, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null), Body, "No",
                new Vector4(Design.Width * 0.5f + 8f, y, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), () => Answer(false));

            // Any close drops the pending slot, so no later Yes can reset an old one.
            Closed += () => slot = -1;
        }

        public void Ask(int factSlot, string question)
        {
            slot = factSlot;
            // BuildContent must already have created text before the first Ask.
            text.text = question;
            Show();
        }

        private void Answer(bool yes)
        {
            // The slot is copied and cleared before Hide, so the reset uses the asked slot
            // whatever closing does. A value of -1 means none, and nothing is sent.
            int s = slot;
            slot = -1;
            Hide();
            if (yes && s >= 0) RanBuffClient.SendResetReq(s);
        }

        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 170f;
            public const float Pad = 10f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }
    }
}
