/*
 * Shows a fixed-size report form for flagging a player, or one chat message from them, and sends
 * it through RanPlayerReportClient. BuildContent creates all widgets once, and Open must run after
 * it because Open writes into those widgets without null checks. Open stores the target, kind,
 * chat type and quote, clears the reason and detail, repositions the rows and shows the window.
 * Reason buttons call Pick, which records a 1-based reason and repaints. Send reads that shared
 * state and hands it to RanPlayerReportClient.Send, or refuses while no reason is chosen.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // 600x470 design-px, 70% of the canvas height. Send hands off to RanPlayerReportClient.
    public sealed class RanPlayerReportWindow : RanAtlasWindow
    {
        /// <summary>
        /// Sizes are in unscaled design pixels measured from the top-left; Move and the layout
        /// helpers multiply them by Scale when placing widgets.
        /// </summary>
        private static class Design
        {
            public const float Width = 600f;
            public const float Height = 470f;
            public const float Pad = 14f;
            public const float NameH = 34f;
            public const float QuoteH = 64f;
            public const float ReasonW = 184f;
            public const float ReasonH = 52f;
            public const float Gap = 10f;
            public const float FieldH = 50f;
            public const float ButtonW = 200f;
            public const float ButtonH = 56f;
        }

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextDim = new Color(0.66f, 0.68f, 0.72f);
        private static readonly Color Gold = new Color(1.00f, 0.86f, 0.36f);
        private static readonly Color BtnSend = new Color(0.86f, 0.36f, 0.30f, 1f);
        private static readonly Color BtnCancel = new Color(0.80f, 0.80f, 0.82f, 1f);

        /// <summary>
        /// Holds one button per entry in RanPlayerReportClient.Reasons; slot i stands for reason
        /// value i + 1.
        /// </summary>
        private readonly RectTransform[] reasonButtons = new RectTransform[RanPlayerReportClient.Reasons.Length];

        private Text nameText;
        private Text quoteText;
        private Text hintText;
        private RectTransform quoteBox;
        private InputField field;
        private RectTransform sendButton;
        private string target = string.Empty;
        private string quote = string.Empty;
        /// <summary>
        /// Only the value 2 is treated as a chat-message report, which shows the quote box and
        /// keeps the quote; any other value is a plain player report.
        /// </summary>
        private byte kind;
        private int chatType;
        /// <summary>
        /// Holds 0 while nothing is picked, otherwise the 1-based position of the chosen entry in
        /// Reasons.
        /// </summary>
        private int reason;

        protected override string Title { get { return Tr.T("รายงานผู้เล่น"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.70f; } }
        protected override bool IsDraggable { get { return false; } }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Leaves a 14 px margin on each side: 600 - 28 = 572 wide.
            float w = Design.Width - 28f;
            float y = 14f;

            nameText = TextAt(Body, "Name", new Vector4(14f, y, w, Design.NameH), string.Empty, TextAnchor.MiddleLeft, Gold);
            nameText.fontSize = Mathf.Max(12, Mathf.RoundToInt(18.0f * Scale));
            nameText.fontStyle = FontStyle.Bold;
            WrapInside(nameText, 2);
            y += Design.NameH + 4f;

            quoteBox = Place(Body, "Quote", new Vector4(14f, y, w, Design.QuoteH));
            Image quoteBg = quoteBox.gameObject.AddComponent<Image>();
            quoteBg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            quoteBg.raycastTarget = false;
            RanPartyWindowParts.Outline(quoteBox, RowEdge);
            quoteText = TextAt(quoteBox, "Text", new Vector4(8f, 4f, w - 16f, Design.QuoteH - 8f), string.Empty, TextAnchor.UpperLeft, TextOn);
            quoteText.fontSize = Mathf.Max(11, Mathf.RoundToInt(15.0f * Scale));
            quoteText.supportRichText = false;
            WrapInside(quoteText, 2);

            // The hint, the reason buttons and the field are created at y 0 because Layout sets
            // their real rows once Open knows whether the quote box is shown.
            hintText = TextAt(Body, "Hint", new Vector4(14f, 0f, w, 28f), Tr.T("เลือกเหตุผล"), TextAnchor.MiddleLeft, TextDim);
            hintText.fontSize = Mathf.Max(11, Mathf.RoundToInt(15.0f * Scale));

            for (int i = 0; i < reasonButtons.Length; i++)
            {
                // Copies the 1-based value per iteration so that each click lambda captures its
                // own number instead of the shared loop variable.
                int pick = i + 1;
                reasonButtons[i] = RanPartyWindowParts.RectButton(
                    Place,
                    Scale,
                    (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                    Body,
                    "Reason" + pick,
                    new Vector4(0f, 0f, Design.ReasonW, Design.ReasonH),
                    Tr.T(RanPlayerReportClient.Reasons[i]),
                    Color.white,
                    () => Pick(pick));
                Text rLabel = reasonButtons[i].GetComponentInChildren<Text>();
                if (rLabel != null)
                {
                    rLabel.fontSize = Mathf.Max(11, Mathf.RoundToInt(15.0f * Scale));
                }
            }

            RectTransform fieldRt = Place(Body, "Field", new Vector4(14f, 0f, w, Design.FieldH));
            Image fieldBg = fieldRt.gameObject.AddComponent<Image>();
            fieldBg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldBg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldRt, RowEdge);
            Text text = TextAt(fieldRt, "Text", new Vector4(10f, 0f, w - 20f, Design.FieldH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            text.fontSize = Mathf.Max(11, Mathf.RoundToInt(15.0f * Scale));
            text.supportRichText = false;
            Text placeholder = TextAt(fieldRt, "Placeholder", new Vector4(10f, 0f, w - 20f, Design.FieldH), Tr.T("รายละเอียดเพิ่มเติม (ไม่บังคับ ไม่เกิน 200 ตัวอักษร)"), TextAnchor.MiddleLeft, TextDim);
            placeholder.fontSize = text.fontSize;
            placeholder.fontStyle = FontStyle.Italic;
            field = fieldRt.gameObject.AddComponent<InputField>();
            field.textComponent = text;
            field.placeholder = placeholder;
            // Caps typed detail at 200 characters, and single-line mode keeps line breaks out of
            // the text that Send trims and sends.
            field.characterLimit = 200;
            field.lineType = InputField.LineType.SingleLine;

            // Puts the buttons 14 px above the bottom edge: 470 - 56 - 14 = 400. Send spans x 92
            // to 292 and Cancel starts at 308, leaving a 16 px gap centred on x 300.
            float by = Design.Height - Design.ButtonH - Design.Pad;
            sendButton = RanPartyWindowParts.RectButton(
                Place,
                Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                Body,
                "Send",
                new Vector4(Design.Width * 0.5f - Design.ButtonW - 8f, by, Design.ButtonW, Design.ButtonH),
                Tr.T("ส่งรายงาน"),
                BtnSend,
                Send);
            RectTransform cancel = RanPartyWindowParts.RectButton(
                Place,
                Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                Body,
                "Cancel",
                new Vector4(Design.Width * 0.5f + 8f, by, Design.ButtonW, Design.ButtonH),
                Tr.T("ยกเลิก"),
                BtnCancel,
                () => Hide());
            foreach (RectTransform b in new[] { sendButton, cancel })
            {
                Text label = b.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.fontSize = Mathf.Max(12, Mathf.RoundToInt(17.0f * Scale));
                }
            }
        }

        /// <summary>
        /// quoteToServer is the text that is sent, and quoteShown is only the text displayed. A
        /// null or empty name returns at once, so the window stays as it was.
        /// </summary>
        public void Open(byte reportKind, string name, int netChatType, string quoteToServer, string quoteShown)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            this.kind = reportKind;
            this.target = name;
            this.chatType = netChatType;
            // The quote is discarded for non-chat kinds, so Send passes an empty quote for player
            // reports.
            this.quote = kind == 2 ? (quoteToServer ?? string.Empty) : string.Empty;
            // Resets the choice on every open so that an earlier pick can't carry over to a new
            // target.
            this.reason = 0;
            SetTitle(kind == 2 ? Tr.T("รายงานข้อความ") : Tr.T("รายงานผู้เล่น"));
            // The name is run through RanPlayerReportClient.Neutral before it is inserted into the
            // label.
            nameText.text = Tr.F("ผู้เล่น: {0}", RanPlayerReportClient.Neutral(name));
            bool chat = kind == 2;
            quoteBox.gameObject.SetActive(chat);
            quoteText.text = chat ? "“" + (quoteShown ?? string.Empty) + "”" : string.Empty;
            if (field != null)
            {
                field.text = string.Empty;
            }
            // Must follow the quote box being shown or hidden, because the rows below it shift
            // depending on whether it is visible.
            Layout(chat);
            Paint();
            Show();
        }

        private void Layout(bool chat)
        {
            // Worked rows: without the quote the hint sits at 14 + 34 + 4 = 52, and with it at 52
            // + 64 + 8 = 124.
            float y = 14f + Design.NameH + 4f + (chat ? Design.QuoteH + 8f : 0f);
            Move(hintText.rectTransform, Design.Pad, y);
            y += 30f;
            // Three columns: 184 * 3 + 10 * 2 = 572, so startX = (600 - 572) / 2 = 14 and the
            // columns sit at x 14, 208 and 402.
            float total = Design.ReasonW * 3f + Design.Gap * 2f;
            float startX = (Design.Width - total) * 0.5f;
            for (int i = 0; i < reasonButtons.Length; i++)
            {
                int col = i % 3;
                int row = i / 3;
                Move(reasonButtons[i], startX + col * (Design.ReasonW + Design.Gap), y + row * (Design.ReasonH + Design.Gap));
            }
            // Reserves two rows of reason buttons, room for six. The field then lands at 82 + 128
            // = 210 without the quote, or 154 + 128 = 282 with it.
            y += 2 * (Design.ReasonH + Design.Gap) + 4f;
            Move(field.transform as RectTransform, Design.Pad, y);
        }

        private void Move(RectTransform rt, float x, float y)
        {
            if (rt != null)
            {
                // Design y grows downward, so it is negated for anchoredPosition, and both axes
                // are scaled to the canvas.
                rt.anchoredPosition = new Vector2(x * Scale, -y * Scale);
            }
        }

        private void Pick(int r)
        {
            reason = r;
            Paint();
        }

        private void Paint()
        {
            for (int i = 0; i < reasonButtons.Length; i++)
            {
                // Lights up only the button whose 1-based value equals the current reason; every
                // other button is switched off.
                RanPartyWindowParts.SetTabOn(reasonButtons[i], reason == i + 1);
            }
            if (hintText != null)
            {
                hintText.text = reason == 0
                    ? Tr.T("เลือกเหตุผล (กด 1 ข้อ)")
                    : Tr.F("เหตุผล: {0}", Tr.T(RanPlayerReportClient.Reasons[reason - 1]));
            }
        }

        private void Send()
        {
            // With no reason chosen the window stays open and shows a notice, or shows nothing
            // when RanHudMobile.Instance is null.
            if (reason == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาเลือกเหตุผลก่อนส่งรายงาน"));
                return;
            }
            // Surrounding whitespace is trimmed, and the reason fits in a byte because it is at
            // most Reasons.Length.
            string detail = field != null ? field.text.Trim() : string.Empty;
            RanPlayerReportClient.Send(kind, (byte)reason, chatType, target, detail, quote);
            Hide();
        }
    }
}
