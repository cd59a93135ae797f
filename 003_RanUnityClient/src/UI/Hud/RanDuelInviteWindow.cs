/*
 * Asks the player whether to accept an incoming duel. ShowAsk stores the requester's number and a
 * 30-second deadline, fills the text and opens the window. Yes, No, closing the window and the
 * Update timeout all go through Answer, which sends the reply through RanPvpClient and hides the
 * window. A zero askFrom means nothing is pending, so each request is answered at most once.
 */
using RanUnityClient.UI.Hud.Atlas;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Incoming-duel confirmation (DUEL_ENABLE_CONDITION / DUEL_ENABLE_CONDITION_X2): who is
    ///  asking and the rules, answered Yes/No. No answer inside 30 s counts as a refusal.</summary>
    public sealed class RanDuelInviteWindow : RanAtlasWindow
    {
        // PDA_WINDOW_* shell: same declared-size-then-scaled policy as the party window.
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f);
        private static readonly Color PanelEdge = new Color(0.62f, 0.32f, 0.30f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static class Design
        {
            /// <summary>
            /// Layout in design units; the rectangles below are given as x, y, width, height.
            /// </summary>
            public const float Width = 360f, Height = 200f, Pad = 10f;
            public const float TextY = 8f, TextH = 110f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        protected override string Title => RanUnityClient.World.RanGameWord.Get("CONFT_MODAL_TITLE");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;

        private Text text;
        /// <summary>
        /// Character number of the pending requester; zero means no open request.
        /// </summary>
        private int askFrom;
        private float refuseAt;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY,
                Design.Width - Design.Pad * 2f, Design.TextH), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            // The font scales with the window and is floored at 9: at Scale 0.5, RoundToInt(6.5)
            // gives 6, which is raised to 9.
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            // Wrap inside the panel instead of running off the right edge.
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(text);

            // 200 − 10 − 44 = 146; the buttons sit at x 52 and 188, leaving 16 units between them
            // around the centre line.
            float rowTop = Design.Height - Design.Pad - Design.ButtonH;
            RanPartyWindowParts.RectButton(Place, Scale, (parent, name, pos, t) =>
                    TextAt(parent, name, pos, t), Body, "Yes",
                new Vector4(Design.Width * 0.5f - Design.ButtonW - 8f, rowTop,
                    Design.ButtonW, Design.ButtonH),
                RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON", 2), Color.white,
                () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale, (parent, name, pos, t) =>
                    TextAt(parent, name, pos, t), Body, "No",
                new Vector4(Design.Width * 0.5f + 8f, rowTop,
                    Design.ButtonW, Design.ButtonH),
                RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON", 3),
                new Color(0.85f, 0.85f, 0.85f), () => Answer(false));

            // Closing with the X has to send a refusal too, or the asker waits the full 30 s.
            Closed += () => Answer(false);
        }

        private void Update()
        {
            // The deadline is checked only while a request is pending and the window is open.
            if (IsOpen && askFrom != 0 && Time.time >= refuseAt) Answer(false);
        }

        /// <summary>Show the RCC_CONFT_CONDITION text for an incoming duel.</summary>
        public void ShowAsk(int reqChaNum, string reqName)
        {
            askFrom = reqChaNum;
            refuseAt = Time.time + 30f;
            string ask = Tr.F("{0} ท้าดวลกับคุณ", reqName);
            // No loss ratio and no spare heal ⇒ just x1.
            text.text = string.Format("{0}\n[{1}: {2:0}]", ask,
                    RanUnityClient.World.RanGameWord.Get("CONFT_MODAL_CONDITION", 0), 140f)
                + "\n[" + RanUnityClient.World.RanGameWord.Get("CONFT_MODAL_CONDITION", 1) + ": -]\n["
                + RanUnityClient.World.RanGameWord.Get("CONFT_MODAL_CONDITION", 2) + ": x1.0]";
            Show();
        }

        private void Answer(bool accept)
        {
            // askFrom is cleared before sending, so a later path for the same request, such as the
            // timeout after a click, sends nothing.
            if (askFrom == 0) return;
            int t = askFrom;
            askFrom = 0;
            // The reply code is 1 for accept and 2 for refuse.
            RanPvpClient.SendDuelAnswer(t, accept ? 1 : 2);
            if (IsOpen) Hide();
        }

    }
}
