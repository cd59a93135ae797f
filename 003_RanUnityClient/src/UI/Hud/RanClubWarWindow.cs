/*
 * Shows the Club War window: one row per war room with its name, owner club and mark, tax rate,
 * and either a live battle countdown or the next round's start time, plus buttons to go to the
 * waiting room or set tax. The static Toggle creates one shared instance, and opening it asks
 * RanClubWarClient for fresh state. Every change redraws the whole list through Rebuild: room
 * state changes, a club mark arriving, or a once-per-second tick while any battle runs. Rebuild
 * reads RanClubWarClient and RanClubClient directly, so it only needs BuildContent to have created
 * the list and footer first.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// หน้าต่าง Club War — ดูห้อง/คลับเจ้าของ/เวลารอบถัดไป, ตั้งภาษี, ไปห้องรอ
    /// </summary>
    public sealed class RanClubWarWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design units. Rows stack at Pad + row * (RowH + RowGap), so the third row (row
        /// 2) starts at 12 + 2 * 76 = 164.
        /// </summary>
        private static class Design
        {
            public const float Width = 600f, Height = 400f;
            public const float Pad = 12f, RowH = 70f, RowGap = 6f;
        }

        private static readonly Color RowBack = new Color(0.13f, 0.135f, 0.15f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.64f, 0.68f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color LiveRed = new Color(0.98f, 0.40f, 0.36f);

        /// <summary>
        /// Single shared window, created on first Toggle and cleared in OnDestroy only if it still
        /// points at this object.
        /// </summary>
        private static RanClubWarWindow instance;

        private RectTransform list;
        private Text footer;
        /// <summary>
        /// Unscaled-time deadline that limits the Update-driven redraw to at most once per second,
        /// even when the game's time scale is changed.
        /// </summary>
        private float nextTick;

        protected override string Title { get { return "Club War"; } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.86f; } }

        /// <summary>
        /// A null canvas, or a failed Create, leaves the window untouched. When the toggle opens
        /// the window, state is requested and the window rebuilt at once, so it shows either the
        /// last known rooms or the loading text.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (canvas == null) return;
            if (instance == null) instance = Create<RanClubWarWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            if (instance.IsOpen)
            {
                RanClubWarClient.RequestState();
                instance.Rebuild();
            }
        }

        protected override void BuildContent()
        {
            // The list fills the width and the height minus 44, leaving a strip for the footer
            // placed at Height - 40 with height 36.
            list = Place(Body, "List", new Vector4(0f, 0f, Design.Width, Design.Height - 44f));
            footer = TextAt(Body, "Footer",
                new Vector4(Design.Pad, Design.Height - 40f, Design.Width - Design.Pad * 2f, 36f),
                string.Empty, TextAnchor.MiddleLeft, TextOff);
            footer.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * Scale));
            footer.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(footer, 1);

            // These subscriptions are paired with the unsubscribes in OnDestroy, so a destroyed
            // window no longer receives callbacks.
            RanClubWarClient.Changed += OnChanged;
            RanClubClient.MarkChanged += OnMarkChanged;
            Rebuild();
        }

        private void OnDestroy()
        {
            RanClubWarClient.Changed -= OnChanged;
            RanClubClient.MarkChanged -= OnMarkChanged;
            if (instance == this) instance = null;
        }

        // If an owner club's mark arrives after the rows are built, redraw.
        private void OnMarkChanged(int clubId)
        {
            // Club id 0 means no owner, so it can never match a room. A redraw happens only when a
            // listed room is owned by the club whose mark changed.
            if (!IsOpen || clubId == 0) return;
            foreach (RanClubWarClient.Room room in RanClubWarClient.Rooms)
                if (room.OwnerClub == clubId) { Rebuild(); return; }
        }

        private void OnChanged()
        {
            if (IsOpen) Rebuild();
        }

        private void Update()
        {
            // Repaint the countdown while open.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            // The redraw runs only while some room is in battle, because only that countdown
            // changes every second. The hours and minutes until the next round refresh only on
            // other rebuilds.
            nextTick = Time.unscaledTime + 1f;
            foreach (RanClubWarClient.Room r in RanClubWarClient.Rooms)
                if (r.Battle) { Rebuild(); return; }
        }

        private void Rebuild()
        {
            // The list is null until BuildContent has run, so early events do nothing.
            if (list == null) return;
            // Children are removed from last to first, so the child indices still to visit stay
            // valid as earlier ones are destroyed.
            for (int i = list.childCount - 1; i >= 0; i--)
                Destroy(list.GetChild(i).gameObject);

            float w = Design.Width - Design.Pad * 2f;
            // Shows a loading line and clears the footer when no state has arrived yet or the room
            // list is empty.
            if (!RanClubWarClient.HaveState || RanClubWarClient.Rooms.Count == 0)
            {
                TextAt(list, "Empty", new Vector4(Design.Pad, 20f, w, 40f),
                    Tr.T("กำลังโหลดข้อมูล Club War..."), TextAnchor.MiddleCenter, TextOff);
                footer.text = string.Empty;
                return;
            }

            // Current Unix seconds in UTC, compared with NextStartUnix below.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int row = 0;
            foreach (RanClubWarClient.Room room in RanClubWarClient.Rooms)
            {
                float y = Design.Pad + row * (Design.RowH + Design.RowGap);
                RectTransform r = Place(list, "R" + room.Id,
                    new Vector4(Design.Pad, y, w, Design.RowH));
                Image bg = r.gameObject.AddComponent<Image>();
                bg.color = RowBack;
                bg.raycastTarget = false;
                RanPartyWindowParts.Outline(r, RowEdge);

                Text name = TextAt(r, "Name",
                    new Vector4(10f, 4f, w - 250f, 24f), room.Name, TextAnchor.MiddleLeft, Gold);
                name.fontSize = Mathf.Max(9, Mathf.RoundToInt(15f * Scale));
                name.fontStyle = FontStyle.Bold;

                // OwnerClub 0 marks an unowned room, which gets the no-owner text instead of a
                // name.
                string owner = room.OwnerClub != 0
                    ? Tr.F("เจ้าของ: {0}", room.OwnerName)
                    : Tr.T("ยังไม่มีคลับใดยึด");
                // The rate prints with up to two decimals, so 7.5 shows as "7.5" and 5 as "5". The
                // pending rate is appended only while a change is pending.
                string rate = Tr.F("ภาษี {0:0.##}%", room.Commission) +
                    (room.Pending ? Tr.F(" (จะเป็น {0:0.##}% ใน 10 นาที)", room.PendingRate) : string.Empty);
                Texture2D mark = room.OwnerClub != 0 ? RanClubClient.MarkOf(room.OwnerClub) : null;
                float markW = 0f;
                if (mark != null)
                {
                    // The mark is 13 tall and 13 * 16 / 11 ≈ 18.9 wide. markW ≈ 22.9 then shifts
                    // the detail text right and narrows it by the same amount.
                    float mh = 13f, mw = mh * 16f / 11f;
                    RawImage mk = Place(r, "Mark",
                        new Vector4(10f, 30f, mw, mh)).gameObject.AddComponent<RawImage>();
                    mk.texture = mark;
                    mk.raycastTarget = false;
                    markW = mw + 4f;
                }
                Text detail = TextAt(r, "Detail",
                    new Vector4(10f + markW, 28f, w - 250f - markW, 20f),
                    owner + "   ·   " + rate, TextAnchor.MiddleLeft, TextOn);
                detail.fontSize = Mathf.Max(8, Mathf.RoundToInt(12f * Scale));
                WrapInside(detail, 1);

                string state; Color stateColor;
                if (room.Battle)
                {
                    // Rounding up keeps the timer from showing 0:00 early. For example, 125.2
                    // seconds becomes 126, which shows as 2:06.
                    int secs = Mathf.CeilToInt(room.RemainNow);
                    state = Tr.F("กำลังศึก · เหลือ {0}:{1:00}", secs / 60, secs % 60);
                    stateColor = LiveRed;
                }
                else if (room.NextStartUnix > 0)
                {
                    DateTime next = DateTimeOffset.FromUnixTimeSeconds(room.NextStartUnix).ToLocalTime().DateTime;
                    // The countdown suffix appears only if the start is ahead and within a day.
                    // For example, left = 5400 gives 1 hour 30 minutes.
                    long left = room.NextStartUnix - now;
                    state = Tr.F("รอบถัดไป {0} {1:HH:mm}", ThaiDay(next.DayOfWeek), next)
                        + (left > 0 && left < 86400
                            ? Tr.F(" (อีก {0} ชม. {1} นาที)", left / 3600, (left % 3600) / 60)
                            : string.Empty);
                    stateColor = TextOff;
                }
                else
                {
                    // Fixed schedule text used when neither a battle nor a known next start
                    // exists.
                    state = Tr.T("พุธ / เสาร์ 18:00");
                    stateColor = TextOff;
                }
                TextAt(r, "State", new Vector4(10f, 48f, w - 250f, 18f), state,
                    TextAnchor.MiddleLeft, stateColor).fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * Scale));

                // Copying Id to a local gives each row's click handler its own room id.
                int roomId = room.Id;
                RanPartyWindowParts.RectButton(Place, Scale,
                    (p, n, v, c) => TextAt(p, n, v, c, TextAnchor.MiddleLeft, null), r, "Go",
                    new Vector4(w - 232f, 18f, 110f, 36f), Tr.T("ไปห้องรอ"), Color.white,
                    () => RanClubWarClient.RequestGo(roomId));
                // The tax button appears only for the master of the club owning this room. The
                // OwnerClub != 0 check stops a ClubId of 0 from matching unowned rooms.
                if (RanClubClient.IsMaster && room.OwnerClub != 0 && room.OwnerClub == RanClubClient.ClubId)
                    RanPartyWindowParts.RectButton(Place, Scale,
                        (p, n, v, c) => TextAt(p, n, v, c, TextAnchor.MiddleLeft, null), r, "Tax",
                        new Vector4(w - 116f, 18f, 106f, 36f), Tr.T("ตั้งภาษี"), Color.white,
                        () => RanClubWarTaxWindow.Open());

                row++;
            }
            // Whether THIS channel is the host channel for club war events.
            string host = RanClubWarClient.Host ? Tr.T("ชาแนลนี้เป็นเจ้าภาพ") : Tr.T("ศึกจัดบนชาแนลเจ้าภาพ - ปุ่มไปห้องรอจะย้ายชาแนลให้");
            // The footer gives the capture rule and a fixed tax range of 0 to 20 percent, followed
            // by the host-channel note chosen above.
            footer.text = Tr.T("ยึดห้อง: ช่วงศึก พูดกับเครื่อง Mainframe Computer ในห้องพร้อมแผ่น CD โปรแกรมข้อมูล แล้วยืนนิ่ง 60 วินาที · ")
                + Tr.F("เจ้าของเก็บภาษีร้านค้าในเขต 0-{0:0}% · {1}", 20f, host);
        }

        // DayOfWeek.Sunday == 0 ... Saturday == 6.
        private static string ThaiDay(DayOfWeek d)
        {
            // The default branch returns the Saturday label, and also covers any value outside
            // Sunday to Friday.
            switch (d)
            {
                case DayOfWeek.Sunday: return Tr.T("อา.");
                case DayOfWeek.Monday: return Tr.T("จ.");
                case DayOfWeek.Tuesday: return Tr.T("อ.");
                case DayOfWeek.Wednesday: return Tr.T("พ.");
                case DayOfWeek.Thursday: return Tr.T("พฤ.");
                case DayOfWeek.Friday: return Tr.T("ศ.");
                default: return Tr.T("ส.");
            }
        }
    }
}
