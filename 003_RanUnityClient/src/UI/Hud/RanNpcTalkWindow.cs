using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The NPC dialog: the NPC's sentence of the current page and one button per answer. An
    /// answer goes to the server (NPC_TALK_SELECT), which answers with the next page or with the
    /// action it chose (shop, storage, ...), both routed here by RanHudWindows.
    /// </summary>
    public sealed class RanNpcTalkWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 460f;
            public const float Height = 400f;
            public const float Pad = 12f;
            public const float TextH = 150f;
            public const float AnswerH = 40f;
            public const float AnswerGap = 6f;
        }

        private static readonly Color PanelBack = new Color(0.09f, 0.095f, 0.11f, 1f);
        private static readonly Color PanelEdge = new Color(0.45f, 0.47f, 0.52f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);

        // The answer action that only closes the dialog.
        private const int CloseAction = 4;

        private Text sentence;
        private RectTransform answers;
        private ScrollRect answerScroll;
        private RanQuestState.TalkPage page;

        protected override string Title => Tr.T("คุย");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.72f;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.TextH + Design.Pad));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            sentence = TextAt(Body, "Sentence", new Vector4(Design.Pad, Design.Pad * 0.5f, Design.Width - Design.Pad * 2f, 20f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            sentence.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            WrapInside(sentence, Mathf.FloorToInt(Design.TextH / 20f));

            answers = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(0f, Design.TextH + Design.Pad * 2f, Design.Width, Design.Height - Design.TextH - Design.Pad * 2f),
                Scale, null, out answerScroll, out _);
        }

        /// <summary>Shows one page of the dialog; a new page replaces the previous one.</summary>
        public void ShowPage(RanQuestState.TalkPage talkPage)
        {
            if (talkPage == null) return;
            page = talkPage;
            sentence.text = page.Sentence;

            for (int i = answers.childCount - 1; i >= 0; i--)
                Destroy(answers.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Design.Width);
            float y = 0f;
            int count = page.Answers != null ? page.Answers.Count : 0;
            for (int i = 0; i < count; i++)
            {
                RanQuestState.TalkAnswer answer = page.Answers[i];
                RectTransform button = RanPartyWindowParts.RectButton(Place, Scale,
                    (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                    answers, "Answer" + i, new Vector4(0f, y, width, Design.AnswerH),
                    answer.Text, Color.white, () => Choose(answer));
                // The caption reads from the left, like a line of the dialog.
                Text label = button.GetComponentInChildren<Text>();
                if (label != null) label.alignment = TextAnchor.MiddleLeft;
                y += Design.AnswerH + Design.AnswerGap;
            }
            answers.sizeDelta = new Vector2(width * Scale, y * Scale);
            answers.anchoredPosition = Vector2.zero;
            Show();
        }

        private void Choose(RanQuestState.TalkAnswer answer)
        {
            if (page == null) return;
            // Close ends the talk here; every other answer waits for the server's next page or action.
            if (answer.Action == CloseAction) { Hide(); return; }
            RanQuestState.SendNpcTalkSelect(page, answer);
        }
    }
}
