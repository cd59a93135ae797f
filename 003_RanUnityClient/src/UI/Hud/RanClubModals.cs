/*
 * Four modal windows on RanAtlasWindow handle club dialogs. The first is a yes/no prompt for join,
 * leader-handover and alliance requests. The second is a club battle declaration form with hour
 * and minute inputs. The third is a yes/no prompt for an incoming battle challenge, a truce
 * request or any caller-supplied confirmation. The fourth is a club creation or rank-up form. Each
 * window lays out its controls in BuildContent, and a Show method stores the pending request
 * (kind, sender, target club or callback) and fills in the text. The button handlers read that
 * stored state, call static methods on RanClubClient or RanClubBattleClient, and then hide the
 * window.
 */
using System;
using RanUnityClient.Services;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // ───────────────────────── ตกลง/ยกเลิก กลาง: ร้องขอเข้าสโมสร / ขอมอบตำแหน่งหัวหน้า / ขอพันธมิตร ─────────────────────────
    public sealed class RanClubAskWindow : RanAtlasWindow
    {
        /// <summary>
        /// Width and Height feed both ClientSize and the full-size backing panel, so changing them
        /// resizes the window and its background together.
        /// </summary>
        private static class Design
        {
            public const float Width = 320f, Height = 180f, Pad = 10f;
            public const float TextY = 8f, TextH = 96f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        private readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        private Text text;
        private int kind;        // 0 = ขอเข้าสโมสร / 1 = มอบตำแหน่งหัวหน้า / 2 = พันธมิตร / -1 = ไม่มี
        private int fromChaNum;  // ผู้ขอ

        protected override string Title => RanGameWord.Get("CLUB_WINDOW_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // The text box starts at x 10 and is 300 wide, which leaves a 10-unit margin on each
            // side of the 320-wide panel.
            text = TextAt(Body, "Text", new Vector4(10f, 8f, 300f, 96f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The font scales with the window but never goes below 9. For example, Scale 0.6 gives
            // 7.8, which rounds to 8 and is raised to 9, while Scale 2 gives 26.
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanAtlasWindow.WrapInside(text, 1);

            // Both buttons sit at y 126 and are 44 tall, so they end at 170 inside the 180-high
            // body. Yes spans 32 to 152 and No spans 168 to 288, which leaves 32 units on each
            // outer side and a 16-unit gap between them.
            float buttonY = 126f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Yes", new Vector4(32f, buttonY, 120f, 44f), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1),
                Color.white,
                () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "No", new Vector4(168f, buttonY, 120f, 44f), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f),
                () => Answer(false));

            // Closing the window any other way counts as a refusal, so a pending request still
            // gets a "no" reply.
            Closed += () => Answer(false);
        }

        /// <summary>
        /// ShowAsk must run before either button is used, because Answer routes the reply by the
        /// kind and sender stored here.
        /// </summary>
        public void ShowAsk(int askKind, int from, string fromName, string clubName)
        {
            kind = askKind;
            fromChaNum = from;
            switch (askKind)
            {
                case 0:
                    // The nested calls substitute clubName into the template first, then
                    // substitute fromName into that result.
                    text.text = RanTextFormat.Boost(RanTextFormat.Boost(RanGameText.Get("CLUB_JOIN_ASK"), clubName), fromName);
                    break;
                case 1:
                    text.text = RanTextFormat.Boost(RanGameText.Get("WB_CLUB_BASIC_INFO_BTN", 1), fromName);
                    break;
                // The default branch covers kind 2 and any other value. A value outside 0 to 2
                // shows this text, but Answer then sends nothing for it.
                default:
                    text.text = RanTextFormat.Boost(RanGameWord.Get("MAP_INVITE_CLUB", 0), clubName);
                    break;
            }
            Show();
        }

        /// <summary>
        /// Each reply goes to the RanClubClient call that matches the stored kind. The handover
        /// reply carries no sender number.
        /// </summary>
        private void Answer(bool ok)
        {
            switch (kind)
            {
                case 0: RanClubClient.AnswerJoin(fromChaNum, ok); break;
                case 1: RanClubClient.AnswerHandOver(ok); break;
                case 2: RanClubClient.AnswerAlliance(fromChaNum, ok); break;
            }
            // Setting kind to -1 matches no case in the switch. Any later Answer call, such as one
            // from Closed, therefore sends nothing until ShowAsk stores a new request.
            kind = -1;
            Hide();
        }
    }

    // ───────────────────────── window "ท้าดวล Club Battle" ─────────────────────────
    // ชื่อสโมสร + ช่องชั่วโมง/นาที + ข้อความยืนยัน
    public sealed class RanClubBattleDeclareWindow : RanAtlasWindow
    {
        private static class Design
        {
            /// <summary>
            /// Width and Height size the panel and the client area. The rows and buttons below use
            /// literal positions inside these bounds.
            /// </summary>
            public const float Width = 380f, Height = 250f, Pad = 10f;
            public const float RowH = 40f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        private readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private readonly Color PanelEdge = new Color(0.62f, 0.42f, 0.28f, 1f);
        private readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);

        private Text clubNameText;
        private InputField hourField;
        private InputField minField;
        /// <summary>
        /// A value of 0 means no challenge is pending. OnOk only sends a declaration when this is
        /// non-zero.
        /// </summary>
        private int targetClub;

        protected override string Title => Tr.T("ขอท้าดวลแบบ Club Battle");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.52f;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // ── แถว "ชื่อสโมสร" (อ่านอย่างเดียว)
            TextAt(Body, "ClubLabel", new Vector4(10f, 12f, 110f, 40f),
                Tr.T("ชื่อสโมสร"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            clubNameText = TextAt(Body, "ClubName", new Vector4(130f, 12f, 240f, 40f),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            clubNameText.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));

            // ── แถว "ระยะเวลาท้าดวล" + ช่อง ชั่วโมง / นาที
            TextAt(Body, "TimeLabel", new Vector4(10f, 62f, 150f, 40f),
                Tr.T("ระยะเวลาท้าดวล"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            // The hour box spans 160 to 226 and the minute box spans 292 to 342. Each has its unit
            // label just to its right.
            hourField = NumberField("Hour", new Vector4(160f, 62f, 66f, 40f));
            TextAt(Body, "HourUnit", new Vector4(230f, 62f, 62f, 40f),
                Tr.T("ชั่วโมง"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            minField = NumberField("Min", new Vector4(292f, 62f, 50f, 40f));
            TextAt(Body, "MinUnit", new Vector4(346f, 62f, 34f, 40f),
                Tr.T("นาที"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));

            // ── ข้อความยืนยัน: "คุณต้องการจะขอท้าดวล... หรือไม่ ?"
            Text info = TextAt(Body, "Info", new Vector4(10f, 112f, 360f, 60f),
                Tr.T("คุณต้องการจะขอท้าดวลแบบ Club Battle หรือไม่ ?"),
                TextAnchor.MiddleCenter, TextOn);
            info.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            info.horizontalOverflow = HorizontalWrapMode.Wrap;

            // ── ปุ่ม Ok / Cancel
            float buttonY = 196f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Ok", new Vector4(62f, buttonY, 120f, 44f), RanGameWord.Get("MODAL_BUTTON", 0),
                Color.white, OnOk);
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Cancel", new Vector4(198f, buttonY, 120f, 44f), RanGameWord.Get("MODAL_BUTTON", 1),
                new Color(0.85f, 0.85f, 0.85f),
                Hide);
        }

        /// <summary>อินพุตตัวเลข (Hour/Min) — กล่องมืดขอบเทา.</summary>
        private InputField NumberField(string name, Vector4 rect)
        {
            // The background image takes raycasts, and the InputField is added to this same
            // object, so a tap anywhere on the box focuses the field.
            RectTransform rt = Place(Body, name, rect);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            bg.raycastTarget = true;
            RanPartyWindowParts.Outline(rt, RowEdge);

            // The text is inset 6 units on each side. For example, the 66-wide hour box gets a
            // 54-wide text area.
            Text textGraphic = TextAt(rt, "Text", new Vector4(6f, 0f, rect.z - 12f, rect.w), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            textGraphic.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            // With rich text off, anything typed that looks like markup is shown literally rather
            // than interpreted.
            textGraphic.supportRichText = false;

            var field = rt.gameObject.AddComponent<InputField>();
            field.textComponent = textGraphic;
            // An integer content type with a 4-character limit keeps each value short enough that
            // hours times 60 stays far inside int range.
            field.characterLimit = 4;
            field.contentType = InputField.ContentType.IntegerNumber;
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }

        /// <summary>แสดงชื่อสโมสรเป้าหมาย + เก็บ dbnum ไว้ส่งคำท้า.</summary>
        public void ShowDeclare(int targetClubDbNum, string targetClubName)
        {
            // The target club number is stored before the window shows, and OnOk sends it.
            targetClub = targetClubDbNum;
            Show();
            if (clubNameText != null)
                clubNameText.text = targetClubName;
            // Each reopening resets the inputs to 0 hours and 10 minutes. The null checks skip any
            // field that has not been created.
            if (hourField != null)
                hourField.text = 0.ToString();   // ค่าเริ่มต้น: 0 ชั่วโมง 10 นาที
            if (minField != null)
                minField.text = 10.ToString();
        }

        private void OnOk()
        {
            // With no target stored, Ok just closes the window and sends nothing.
            if (targetClub == 0)
            {
                Hide();
                return;
            }
            int hours = 0;
            int minutes = 0;
            // If a field is empty or unparsable, TryParse leaves that value at 0. For example, "1"
            // and "30" give 1*60 + 30 = 90 minutes, and an empty hour with "45" gives 45.
            if (hourField != null) int.TryParse(hourField.text, out hours);
            if (minField != null) int.TryParse(minField.text, out minutes);
            int totalMinutes = (hours * 60) + minutes;
            RanClubBattleClient.Declare(targetClub, totalMinutes);
            // Clearing the target means a second Ok without a new ShowDeclare sends no duplicate
            // declaration.
            targetClub = 0;
            Hide();
        }
    }

    // ───────────────────────── AskWindow ท้าดวลแบบ Club Battle + AskWindow พักรบ + ยืนยันทั่วไป ─────────────────────────
    public sealed class RanClubBattleAskWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 380f, Height = 210f, Pad = 10f;
            public const float TextY = 8f, TextH = 120f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        private readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private readonly Color PanelEdge = new Color(0.62f, 0.42f, 0.28f, 1f);
        private readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        private Text text;
        private int fromClub;
        /// <summary>
        /// This flag is only read when confirmAction is null and fromClub is non-zero. It chooses
        /// between the truce reply and the challenge reply.
        /// </summary>
        private bool truce; // false=ท้าดวล true=พักรบ
        /// <summary>
        /// A non-null callback takes precedence in Answer over any club reply.
        /// </summary>
        private Action confirmAction;

        protected override string Title => Tr.T("คำถาม");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.44f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            text = TextAt(Body, "Text", new Vector4(10f, 8f, 360f, 120f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanAtlasWindow.WrapInside(text, 1);

            float buttonY = 156f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Yes", new Vector4(62f, buttonY, 120f, 44f), RanGameWord.Get("MODAL_BUTTON", 2),
                Color.white,
                () => Answer(true));
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "No", new Vector4(198f, buttonY, 120f, 44f), RanGameWord.Get("MODAL_BUTTON", 3),
                new Color(0.85f, 0.85f, 0.85f),
                () => Answer(false));

            // Closing the window counts as "no". For a plain confirmation, that means the callback
            // is dropped without running.
            Closed += () => Answer(false);
        }

        /// <summary>
        /// The minutes are split for display. For example, 90 shows as 1 hour and 30 minutes, and
        /// 45 shows as 0 hours and 45 minutes.
        /// </summary>
        public void ShowChallenge(int fromClubDbNum, string fromClubName, int minutes)
        {
            Show();
            fromClub = fromClubDbNum;
            truce = false;
            // Clearing any earlier callback makes the Yes button answer this challenge instead of
            // running a stale confirmation.
            confirmAction = null;
            if (text != null)
            {
                text.text = Tr.F("สโมสร {0} ได้ส่งคำขอเล่นคลับแบทเทิล\nการสู้รบจะใช้เวลา {1} ชั่วโมงกับอีก {2} นาที\nจะเล่นด้วยไหม?",
                    fromClubName, minutes / 60, minutes % 60);
            }
        }

        public void ShowTruce(int fromClubDbNum, string fromClubName)
        {
            Show();
            fromClub = fromClubDbNum;
            truce = true;
            confirmAction = null;
            if (text != null)
                text.text = Tr.F("สโมสร {0} ได้ขอพักรบ\nคุณตกลงจะพักรบไหม?", fromClubName);
        }

        /// <summary>
        /// fromClub is set to 0, so only the callback can act on this prompt. No club reply can be
        /// sent from it.
        /// </summary>
        public void ShowConfirm(string question, Action onYes)
        {
            Show();
            fromClub = 0;
            confirmAction = onYes;
            if (text != null)
                text.text = question;
        }

        /// <summary>
        /// The callback is copied and cleared before Hide and before it runs. Any further Answer
        /// call therefore finds no callback and, with fromClub at 0, sends nothing. The callback
        /// can also safely open a new confirmation on this same window.
        /// </summary>
        private void Answer(bool yes)
        {
            if (confirmAction != null)
            {
                Action onYes = confirmAction;
                confirmAction = null;
                Hide();
                if (yes)
                    onYes();
                return;
            }
            // fromClub is 0 when nothing is pending, so a repeated answer sends no reply.
            if (fromClub != 0)
            {
                if (truce)
                    RanClubBattleClient.AnswerTruce(fromClub, yes);
                else
                    RanClubBattleClient.Answer(fromClub, yes);
            }
            fromClub = 0;
            Hide();
        }
    }

    // ───────────────────────── สร้าง Club + เลื่อนยศ ─────────────────────────
    public sealed class RanClubMakeWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 360f, Height = 190f, Pad = 12f;
            public const float ButtonW = 120f, ButtonH = 44f;
        }

        private readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);

        /// <summary>
        /// The number stored here is passed unchanged to CreateClub or RankUp, whichever mode is
        /// active.
        /// </summary>
        private int npcGaeaId;
        /// <summary>
        /// This flag chooses what Ok does: request a rank-up, or create a club from the typed name.
        /// </summary>
        private bool rankUpMode;
        private Text message;
        private RectTransform fieldRt;
        private InputField nameField;

        protected override string Title => RanGameWord.Get("SELECT_CLUB_WINDOW_MAKECLUB_BTN", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.44f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            message = TextAt(Body, "Msg", new Vector4(12f, 8f, 336f, 40f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            message.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            message.horizontalOverflow = HorizontalWrapMode.Wrap;

            // ช่องชื่อสโมสร: กล่องมืด+ขอบ+InputField
            fieldRt = Place(Body, "Field", new Vector4(12f, 54f, 336f, 40f));
            var fieldBg = fieldRt.gameObject.AddComponent<Image>();
            fieldBg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldBg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldRt, RowEdge);

            Text textGraphic = TextAt(fieldRt, "Text", new Vector4(8f, 0f, 320f, 40f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            textGraphic.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            textGraphic.supportRichText = false;

            nameField = fieldRt.gameObject.AddComponent<InputField>();
            nameField.textComponent = textGraphic;
            // The name is limited to 10 characters on a single line. The limit applies to the text
            // before it is trimmed.
            nameField.characterLimit = 10;
            nameField.lineType = InputField.LineType.SingleLine;

            float buttonY = 134f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Ok", new Vector4(52f, buttonY, 120f, 44f), RanGameWord.Get("PRIVATE_MARKET_MAKE_BUTTON", 0),
                Color.white, OnOk);
            RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Cancel", new Vector4(188f, buttonY, 120f, 44f), RanGameWord.Get("PRIVATE_MARKET_MAKE_BUTTON", 1),
                new Color(0.85f, 0.85f, 0.85f),
                Hide);
        }

        /// <summary>
        /// Create mode shows the name box, clears any name typed earlier, and focuses the field
        /// after the window is shown so typing can start at once.
        /// </summary>
        public void ShowMake(int gaeaId)
        {
            rankUpMode = false;
            npcGaeaId = gaeaId;
            message.text = RanGameText.Get("CLUB_MAKE_OPEN_MESSAGE");
            fieldRt.gameObject.SetActive(true);
            if (nameField != null)
                nameField.text = string.Empty;
            Show();
            nameField?.ActivateInputField();
        }

        public void ShowRankUp(int gaeaId)
        {
            rankUpMode = true;
            npcGaeaId = gaeaId;
            // The message shows the rank that would follow the current one. For example, a current
            // Rank of 2 displays 3.
            int next = RanClubClient.Rank + 1;
            message.text = RanTextFormat.Boost(RanGameWord.Get("CLUB_BUTTON", 2), next.ToString());
            // The name box is hidden in rank-up mode. Its old text is left as it was, but OnOk
            // ignores it in this mode.
            fieldRt.gameObject.SetActive(false);
            Show();
        }

        /// <summary>
        /// In rank-up mode the request is sent and the window closes without checking the name box.
        /// </summary>
        private void OnOk()
        {
            if (rankUpMode)
            {
                RanClubClient.RankUp(npcGaeaId);
                Hide();
                return;
            }
            // The name is trimmed before checking. For example, "  abc " becomes "abc", and input
            // made only of spaces counts as empty.
            string name = nameField != null ? nameField.text.Trim() : string.Empty;
            if (name.Length == 0)
            {
                // An empty name shows a notice and keeps the window open so the player can try
                // again.
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่ชื่อสโมสร"));
                return;
            }
            RanClubClient.CreateClub(npcGaeaId, name);
            Hide();
        }
    }
}
