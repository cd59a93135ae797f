/*
 * Shows the VIP dungeon status held in the static RanVipRoom state and lets the player enter or
 * leave that dungeon. BuildContent creates five text lines and two buttons once and subscribes to
 * RanVipRoom.Changed. ShowFor and ShowStatus redraw, open the window and ask for fresh status.
 * Redraw then runs on every Changed event while the window is open, and once a second from Update
 * so the countdowns move between replies. The pass and hasPass fields remember the bag card the
 * window was opened for, and OnMain reuses it or picks another card before calling
 * RanVipRoom.Enter with its Guid.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Dungeon VIP Room window: today's dungeon time, the reset countdown, the
    /// card's time left, the rates and the boss, with an enter/leave button.
    /// </summary>
    public sealed class RanVipRoomWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f);
        private static readonly Color PanelEdge = new Color(0.86f, 0.70f, 0.30f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextGold = new Color(1f, 0.86f, 0.40f);
        private static readonly Color TextNote = new Color(0.80f, 0.86f, 0.80f);
        private static readonly Color TextDim = new Color(0.62f, 0.62f, 0.64f);

        private Text timeLine;
        private Text resetLine;
        private Text cardLine;
        private Text rateLine;
        private Text bossLine;
        private Text mainLabel;
        private Image mainFace;

        /// <summary>The card the pass was opened from, if opened from the bag.</summary>
        private GameSession.OwnedItem pass;
        private bool hasPass;
        private float nextTick;

        protected override string Title { get { return Tr.T("ดัน VIP ป้อมเพลิง"); } }

        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float BackdropAlpha { get { return 0.45f; } }
        protected override float HeightFraction { get { return 0.72f; } }
        protected override float MaxScreenFraction { get { return 0.9f; } }

        protected override void BuildContent()
        {
            // The background image is a raycast target, so clicks on empty panel space are taken
            // by the panel.
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float width = Design.Width - 2 * Design.Pad;
            // Rows are stacked from the top by adding each row's height to row. With the Design
            // values the button row starts at 14+44+4*36+12 = 214 and ends at 298, and the 14 pad
            // below it gives Design.Height's 312.
            float row = Design.Pad;

            timeLine = Line("Time", row, Design.BigLineH, 24, TextGold);
            timeLine.fontStyle = FontStyle.Bold;
            row += Design.BigLineH;
            resetLine = Line("Reset", row, Design.LineH, 19, TextOn);
            row += Design.LineH;
            cardLine = Line("Card", row, Design.LineH, 19, TextOn);
            row += Design.LineH;
            rateLine = Line("Rate", row, Design.LineH, 18, TextNote);
            row += Design.LineH;
            bossLine = Line("Boss", row, Design.LineH, 19, TextOn);
            row += Design.LineH + Design.Gap;

            // Main takes the larger share of the row, Close the rest.
            float mainWidth = (width - Design.Gap) * 0.62f;
            // With Width 480 and Pad 14 the row is 452 wide, so Main gets (452-12)*0.62 = 272.8
            // and Close gets the remaining 167.2 after the gap.
            float closeWidth = width - Design.Gap - mainWidth;
            RectTransform mainButton = Button(
                "Main",
                new Vector4(Design.Pad, row, mainWidth, Design.ButtonH),
                Tr.T("เข้าดัน VIP (ป้อมเพลิง)"),
                new Color(1f, 0.85f, 0.45f),
                OnMain,
                out mainLabel);
            // The button image and mainLabel are kept so Redraw can swap the caption and recolour
            // the face for the enter, leave or greyed-out states.
            mainFace = mainButton.GetComponent<Image>();

            Text closeLabel;
            Button(
                "Close",
                new Vector4(Design.Pad + mainWidth + Design.Gap, row, closeWidth, Design.ButtonH),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f),
                Hide,
                out closeLabel);

            // The handler is subscribed once per build, and OnChanged removes it again once the
            // window object has been destroyed.
            RanVipRoom.Changed += OnChanged;
        }

        /// <summary>
        /// Creates an empty left-aligned row across the body width, which Redraw fills. The font
        /// scales with Scale but stays at least 14, and best fit may shrink it to (size-4) scaled,
        /// but not below 12. For example, size 19 at Scale 1 runs from 19 down to 15, and at Scale
        /// 0.6 from 14 down to 12.
        /// </summary>
        private Text Line(string name, float y, float h, float size, Color colour)
        {
            // Shrink-to-fit keeps the line inside its row.
            var line = TextAt(
                Body,
                "Vip" + name,
                new Vector4(Design.Pad, y, Design.Width - 2 * Design.Pad, h),
                string.Empty,
                TextAnchor.MiddleLeft,
                colour);
            line.fontSize = Mathf.Max(14, Mathf.RoundToInt(size * Scale));
            line.horizontalOverflow = HorizontalWrapMode.Wrap;
            line.verticalOverflow = VerticalWrapMode.Truncate;
            line.resizeTextForBestFit = true;
            line.resizeTextMinSize = Mathf.Max(12, Mathf.RoundToInt((size - 4) * Scale));
            line.resizeTextMaxSize = line.fontSize;
            return line;
        }

        /// <summary>
        /// Builds a tinted button through RanPartyWindowParts.RectButton, then restyles the first
        /// Text under it and returns it through label. label is null if the button has no Text
        /// child.
        /// </summary>
        private RectTransform Button(
            string name,
            Vector4 win,
            string caption,
            Color tint,
            Action onRelease,
            out Text label)
        {
            RectTransform result = RanPartyWindowParts.RectButton(Place, Scale, (parent, n, rect, text) =>
                TextAt(parent, n, rect, text, TextAnchor.MiddleLeft, null), Body, "VipRoom" + name, win, caption, tint, onRelease);
            label = result.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontSize = Mathf.Max(14, Mathf.RoundToInt(20f * Scale));
                label.color = TextOn;
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = Mathf.Max(12, Mathf.RoundToInt(16f * Scale));
                label.resizeTextMaxSize = label.fontSize;
            }
            return result;
        }

        /// <summary>The bag card path: the entry lives there too (bag + minimap).</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            pass = owned;
            hasPass = true;
            Redraw();
            Show();
            RanVipRoom.RequestStatus();
        }

        /// <summary>The same window, reached from the minimap entry.</summary>
        public void ShowStatus()
        {
            Redraw();
            Show();
            RanVipRoom.RequestStatus();
        }

        private void OnChanged()
        {
            // Unity's overloaded equality makes a destroyed window compare equal to null. Without
            // this, the static event would keep calling into it, so the handler unhooks itself
            // here.
            if (this == null)
            {
                RanVipRoom.Changed -= OnChanged;
            }
            else if (IsOpen)
            {
                Redraw();
            }
        }

        private void Update()
        {
            // Redraws at most once per second of unscaled time, so the clocks keep ticking when
            // the game's time scale is changed.
            if (!IsOpen || Time.unscaledTime < nextTick)
            {
                return;
            }
            nextTick = Time.unscaledTime + 1f;
            Redraw();
        }

        /// <summary>Seconds left on the row we opened, by reference; 0 once it is gone.</summary>
        private long CardLeft()
        {
            if (!hasPass)
            {
                return 0L;
            }
            // Matches by Guid against the current bag instead of reading the stored copy, so a
            // card that is no longer in the bag reads as 0.
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                if (owned.Guid == pass.Guid)
                {
                    return RanVipRoom.RemainingSeconds(owned);
                }
            }
            return 0L;
        }

        private void Redraw()
        {
            if (timeLine == null)
            {
                return;
            }
            bool inRoom = RanVipRoom.InRoom;
            // The daily limit is shown in whole hours, but never less than 1. For example, 18000
            // seconds shows 5, while 1800 would round down to 0 and shows 1.
            int limitHours = Mathf.Max(1, RanVipRoom.LimitSec / 3600);

            // Today's dungeon time.
            if (RanVipRoom.HasInfo)
            {
                int secondsLeft = RanVipRoom.SecondsLeftToday;
                timeLine.text = Tr.F("เวลาบัตร VIP วันนี้เหลือ {0} จาก {1} ชม.", RanVipRoom.Clock(secondsLeft), limitHours);
                timeLine.color = secondsLeft > 0 ? TextGold : new Color(1f, 0.45f, 0.42f);

                int resetIn = RanVipRoom.ResetInNow;
                // Splits the seconds until reset into hours and leftover minutes: 5430 gives 1
                // hour and 30 minutes.
                resetLine.text = Tr.F("รีเซ็ตเวลา 00:00 น. (อีก {0} ชม. {1} นาที)", resetIn / 3600, resetIn % 3600 / 60);
            }
            else
            {
                timeLine.text = Tr.T("กำลังโหลดข้อมูล...");
                timeLine.color = TextGold;
                resetLine.text = Tr.F("เวลาในดันวันละ {0} ชม. ต่อบัตร 1 ใบ รีเซ็ต 00:00 น.", limitHours);
            }

            // Card: live from the bag wherever we can, else the server's reply.
            long cardLeft = hasPass ? CardLeft() : RanVipRoom.CardLeftSec;
            // A bag card at 0 falls back to the server's figure only once status has arrived.
            // Before that it stays 0 and the line turns red.
            if (cardLeft <= 0 && RanVipRoom.HasInfo)
            {
                cardLeft = RanVipRoom.CardLeftSec;
            }
            cardLine.text = Tr.T("บัตร VIP: ") + RanAutoSellPass.RemainingText(cardLeft);
            cardLine.color = cardLeft > 0 ? TextOn : new Color(1f, 0.45f, 0.42f);

            rateLine.text = Tr.T("EXP / เงิน / ดรอป x2 เฉพาะในป้อมเพลิง (ของหายากไม่คูณ) · เข้าคนเดียวหรือปาร์ตี้ได้ ทุกคนต้องมีบัตรของตัวเอง");

            bossLine.text = BossText();

            if (inRoom)
            {
                mainLabel.text = Tr.T("ออกจากดัน VIP");
                mainFace.color = new Color(0.95f, 0.55f, 0.55f);
            }
            else
            {
                mainLabel.text = Tr.T("เข้าดัน VIP (ป้อมเพลิง)");
                // Grey the enter face when the card or today's time has run out.
                bool enterable = cardLeft > 0 && (!RanVipRoom.HasInfo || RanVipRoom.SecondsLeftToday > 0);
                // Before any status arrives only the card is checked. OnMain repeats these checks
                // itself rather than relying on the colour.
                mainFace.color = enterable ? new Color(1f, 0.85f, 0.45f) : new Color(0.55f, 0.55f, 0.57f);
            }
        }

        /// <summary>
        /// States 1, 2 and 3 each have their own line, and any other value gives the default. In
        /// state 3 a cooldown over an hour shows the after-midnight text. Shorter cooldowns are
        /// rounded up to whole minutes, at least 1, so 90 seconds shows 2 and 10 seconds shows 1.
        /// </summary>
        private static string BossText()
        {
            switch (RanVipRoom.BossState)
            {
                case 1:
                    return Tr.T("บอส วิญญาณแห่งไฟ Lv300: อยู่ในดัน");
                case 2:
                    return Tr.T("บอส วิญญาณแห่งไฟ Lv300: ล้มแล้วรอบนี้");
                case 3:
                    if (RanVipRoom.BossCooldownNow > 3600f)
                    {
                        return Tr.T("บอส วิญญาณแห่งไฟ Lv300: วันนี้ล้มแล้ว เกิดใหม่หลัง 00:00 น.");
                    }
                    return Tr.F(
                        "บอส วิญญาณแห่งไฟ Lv300: คูลดาวน์อีก {0} นาที",
                        Mathf.Max(1, Mathf.CeilToInt(RanVipRoom.BossCooldownNow / 60f)));
                default:
                    return Tr.T("บอส วิญญาณแห่งไฟ Lv300: เกิดที่หลุมกลางเมื่อเปิดห้อง");
            }
        }

        private void OnMain()
        {
            // Enter / leave straight from the window.
            if (RanVipRoom.InRoom)
            {
                RanVipRoom.Leave();
                return;
            }
            // Runs when no card is remembered or the remembered one has no time left. The scan
            // keeps the bag card with the most seconds, and a card at 0 or below can never win
            // because best starts at 0.
            if (!hasPass || CardLeft() <= 0)
            {
                // The bag copy we saw went away; fall back to the card with the
                // most time left.
                bool found = false;
                long best = 0L;
                foreach (GameSession.OwnedItem owned in GameSession.Bag)
                {
                    long left = RanVipRoom.RemainingSeconds(owned);
                    if (left > best)
                    {
                        best = left;
                        pass = owned;
                        found = true;
                    }
                }
                // hasPass follows the scan, so a failed scan also stops later redraws from reading
                // the old card.
                hasPass = found;
                if (!found)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("บัตร VIP ดันส่วนตัวหมดอายุแล้ว - ซื้อใหม่ได้ที่ไอเทมมอลล์"));
                    Redraw();
                    return;
                }
            }
            // Without status the daily limit is not checked here, and entry goes ahead on the card
            // alone.
            if (RanVipRoom.HasInfo && RanVipRoom.SecondsLeftToday <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เวลาวันนี้ของบัตร VIP หมดแล้ว - รีเซ็ตเวลา 00:00 น."));
                return;
            }
            long guid = pass.Guid;
            Hide();
            RanVipRoom.Enter(guid);
        }

        /// <summary>
        /// Layout sizes in unscaled window units. Height equals the stacked rows plus padding, as
        /// traced in BuildContent.
        /// </summary>
        private static class Design
        {
            public const float Width = 480f;
            public const float Pad = 14f;
            public const float LineH = 36f;
            public const float BigLineH = 44f;
            public const float ButtonH = 84f;
            public const float Gap = 12f;
            public const int Lines = 4;
            public const float Height = 312f;
        }
    }
}
