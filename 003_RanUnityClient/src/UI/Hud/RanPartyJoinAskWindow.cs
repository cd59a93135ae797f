/*
 * Shows a fixed-size, non-draggable popup when another character asks to join our party, with
 * accept and decline buttons. ShowAsk records the asker and clears the answered flag, and Answer
 * sends one reply through RanPartyClient, forgets the asker and hides the window. Closing the
 * window counts as a decline. A new request from a different character first declines any earlier
 * one still unanswered, so each request gets a reply.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Services;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>ป้อป "ขอเข้าปาร์ตี้" เมื่อเราเป็นหัว — ตอบ/ไม่ตอบ (Answer).</summary>
    public sealed class RanPartyJoinAskWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        private static class Design
        {
            public const float Width = 320f;
            public const float Height = 170f;
            public const float Pad = 10f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        private Text text;
        /// <summary>
        /// Zero means no request is pending, and Answer ignores every call while it is zero.
        /// </summary>
        private int askerChaNum;
        /// <summary>
        /// The buttons and the Closed handler can all reach Answer, so this flag lets only the
        /// first of them send a reply.
        /// </summary>
        private bool answered;

        protected override string Title => Tr.T("ขอเข้าปาร์ตี้");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(Design.Pad, 8, Design.Width - Design.Pad * 2f, 88),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The font grows with the window scale but never drops below 10; at scale 1.5 it is
            // round(21) = 21.
            text.fontSize = Mathf.Max(10, Mathf.RoundToInt(14f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            float y = 116f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Yes", new Vector4(32f, y, Design.ButtonW, Design.ButtonH),
                Tr.T("รับเข้าตี้"), Color.white, () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "No", new Vector4(168f, y, Design.ButtonW, Design.ButtonH),
                Tr.T("ปฏิเสธ"), new Color(0.85f, 0.85f, 0.85f), () => Answer(false));

            // If this runs after a button has already answered, answered is true and askerChaNum
            // is zero, so no second reply is sent.
            Closed += () => Answer(false);
        }

        public void ShowAsk(int chaNum, string name, int level, int classIndex)
        {
            // คำขอค้างจากคนอื่นก่อนหน้า (เราไม่ได้ตอบ) ให้ตอบปฏิเสธแทนการทิ้งค้าง
            if (askerChaNum != 0 && !answered && askerChaNum != chaNum)
            {
                RanPartyClient.SendJoinAskAnswer(askerChaNum, false);
            }
            // When the same character asks again, the check above skips the decline and the
            // pending request is just refreshed with new text.
            askerChaNum = chaNum;
            answered = false;
            string classLabel = RanCharClassWord.Abbrev(classIndex);
            text.text = Tr.F("{0}  Lv.{1} ({2})\nขอเข้าปาร์ตี้ของคุณ", name, level, classLabel);
            Show();
        }

        private void Answer(bool ok)
        {
            if (answered || askerChaNum == 0)
            {
                return;
            }
            answered = true;
            RanPartyClient.SendJoinAskAnswer(askerChaNum, ok);
            // Clearing the asker makes later Answer calls return early until ShowAsk sets a new
            // one.
            askerChaNum = 0;
            if (IsOpen)
            {
                Hide();
            }
        }
    }
}
