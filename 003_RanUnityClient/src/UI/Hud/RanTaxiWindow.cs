/*
 * Taxi destination window: ShowList stores the route list sent by the transport client, and
 * Refresh redraws the whole window from it. The map list on the left and the station list on the
 * right are each paged MaxRows at a time. Every click only changes a selection or page field and
 * then calls Refresh again, which destroys the panes' children and recreates them. BuildContent
 * must create the panes before Refresh draws anything. The Go button sends a taxi request for the
 * selected map and station, then hides the window.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // หน้าต่างแท็กซี่: ซ้าย = แผนที่ปลายทาง, ขวา = ป้ายในแผนที่นั้นพร้อมค่าโดยสาร
    public sealed class RanTaxiWindow : RanAtlasWindow
    {
        /// <summary>
        /// Null until ShowList is first called with a list.
        /// </summary>
        RanTransportClient.TaxiList list;
        int map;                        // ดัชนี แผนที่
        /// <summary>
        /// Page numbers are stored as clicked and clamped only at draw time in DrawPaged.
        /// </summary>
        int mapPage;
        /// <summary>
        /// -1 means no station is selected, which keeps the Go button disabled.
        /// </summary>
        int station = -1;               // ดัชนี ป้าย
        int stationPage;

        static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        static readonly Color Selected = new Color(1f, 0.92f, 0.55f);

        protected override string Title { get { return RanGameWord.Get("TAXI_WINDOW_NAME_STATIC", 0); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.80f; } }

        RectTransform leftPane, rightPane, footer;
        Text note;

        /// <summary>
        /// Layout in unscaled design units, given as x, y, width and height. y grows downward,
        /// which is why the footer sits at Height minus the button height and padding.
        /// </summary>
        static class Design
        {
            public const float Width = 560f;
            public const float Height = 360f;
            public const float Pad = 8f;
            public const float HeadY = 2f;
            public const float HeadH = 24f;
            public const float ListY = 30f;
            public const float RowH = 36f;
            public const float RowGap = 3f;
            public const float LeftW = 200f;
            public const float Gap = 8f;
            public const float ButtonW = 130f;
            public const float ButtonH = 44f;
            public const float NoteH = 22f;
            public const int MaxRows = 5;
        }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // With these values the right pane starts at x 216 (8 + 200 + 8) and is 336 wide (560
            // - 216 - 8).
            float rightX = Design.Pad + Design.LeftW + Design.Gap;
            float rightW = Design.Width - rightX - Design.Pad;

            TextAt(Body, "HeadL", new Vector4(Design.Pad, Design.HeadY, Design.LeftW, Design.HeadH),
                RanGameWord.Get("TAXI_TITLE", 0), TextAnchor.MiddleCenter, Gold).fontSize =
                Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            TextAt(Body, "HeadR", new Vector4(rightX, Design.HeadY, rightW, Design.HeadH),
                RanGameWord.Get("TAXI_TITLE", 1), TextAnchor.MiddleCenter, Gold).fontSize =
                Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            // This fits a full page: 5 rows end at y 199 (4 + 5 × 39), and the 30-high navigation
            // row ends at 229, inside 248.
            const float paneH = 248f;

            leftPane = Place(Body, "Left", new Vector4(Design.Pad, Design.ListY, Design.LeftW, paneH));
            Image li = leftPane.gameObject.AddComponent<Image>();
            li.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            li.raycastTarget = false;
            RanPartyWindowParts.Outline(leftPane, PanelEdge);

            rightPane = Place(Body, "Right", new Vector4(rightX, Design.ListY, rightW, paneH));
            Image ri = rightPane.gameObject.AddComponent<Image>();
            ri.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            ri.raycastTarget = false;
            RanPartyWindowParts.Outline(rightPane, PanelEdge);

            // The note sits at y 280 (30 + 248 + 2), just above the footer, which starts at y 308
            // (360 - 44 - 8).
            float noteY = Design.ListY + paneH + 2f;
            note = TextAt(Body, "Note", new Vector4(Design.Pad, noteY, Design.Width - Design.Pad * 2f, Design.NoteH),
                string.Empty, TextAnchor.MiddleLeft, TextOff);
            note.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            footer = Place(Body, "Footer",
                new Vector4(0f, Design.Height - Design.ButtonH - Design.Pad, Design.Width, Design.ButtonH));

            Refresh();
        }

        /// <summary>
        /// A null list is ignored. A list for the same card keeps the current selection and pages;
        /// a different card resets them. A map index past the new list's end falls back to the
        /// first map and clears the station. The station index is range-checked only when Go is
        /// enabled.
        /// </summary>
        public void ShowList(RanTransportClient.TaxiList taxiList)
        {
            if (taxiList == null) return;

            bool sameCard = list != null && taxiList.CardGuid == list.CardGuid;
            list = taxiList;
            if (!sameCard) { map = 0; station = -1; mapPage = stationPage = 0; }
            if (map >= list.Maps.Count) { map = 0; station = -1; }

            Show();
            Refresh();
        }

        // ค่าโดยสาร = ค่าพื้นฐาน + ค่าข้ามแมพ (ไม่คิดค่าข้ามแมพเมื่อปลายทางอยู่แมพเดียวกับเรา)
        int ChargeOf(RanTransportClient.TaxiMap m, RanTransportClient.TaxiStation s)
        {
            // Example: a basic charge of 1000 and a station MapCharge of 500 cost 1500 on another
            // map, and only 1000 on the map the player is on.
            return list.BasicCharge + (m.MapId != GameSession.MapId ? s.MapCharge : 0);
        }

        void Refresh()
        {
            // Refresh does nothing until BuildContent has created the panes.
            if (leftPane == null) return;
            Clear(leftPane);
            Clear(rightPane);
            Clear(footer);

            note.text = list != null
                ? Tr.F("ค่าโดยสารพื้นฐาน {0:n0} + ค่าข้ามแมพ   (เงินของคุณ {1:n0})", list.BasicCharge, GameSession.Money)
                : string.Empty;

            // ── แผนที่ปลายทาง ──
            if (list == null || list.Maps.Count == 0)
            {
                Label(leftPane, "Empty", new Vector4(0f, 40f, Design.LeftW, 24f),
                    Tr.T("ไม่มีเส้นทาง"), TextOff, TextAnchor.MiddleCenter);
            }
            else
            {
                // A map name is taken from RanMapNames when it knows the id, otherwise from the
                // name sent with the list, otherwise from a generic label with the id. The current
                // map is suffixed. Picking a map clears the station and returns the station list
                // to page 1.
                DrawPaged(leftPane, Design.LeftW, list.Maps.Count, mapPage,
                    p => { mapPage = p; Refresh(); },
                    i =>
                    {
                        RanTransportClient.TaxiMap m = list.Maps[i];
                        string name = RanMapNames.Knows(m.MapId)
                            ? RanMapNames.Resolve(m.MapId)
                            : string.IsNullOrEmpty(m.MapName) ? Tr.F("แมพ {0}", m.MapId) : m.MapName;
                        if (m.MapId == GameSession.MapId) name += Tr.T(" (ที่นี่)");
                        return (name, i == map, () => { map = i; station = -1; stationPage = 0; Refresh(); });
                    });

                // ── ป้ายของแผนที่ที่เลือก ──
                RanTransportClient.TaxiMap cur = list.Maps[map];
                // The right pane's width is converted back to design units by dividing out Scale,
                // matching the unscaled LeftW passed for the left pane.
                float paneW = rightPane.sizeDelta.x / Scale;
                if (cur.Stations.Count == 0)
                {
                    Label(rightPane, "Empty", new Vector4(0f, 40f, paneW, 24f),
                        Tr.T("ไม่มีป้าย"), TextOff, TextAnchor.MiddleCenter);
                }
                else
                {
                    DrawPaged(rightPane, paneW, cur.Stations.Count, stationPage,
                        p => { stationPage = p; Refresh(); },
                        i =>
                        {
                            RanTransportClient.TaxiStation s = cur.Stations[i];
                            string name = string.IsNullOrEmpty(s.Name)
                                ? Tr.F("ป้าย {0}", s.StationIdx)
                                : RanLocaleText.CrowName(s.Name);
                            return (string.Format("{0}   {1:n0}", name, ChargeOf(cur, s)), i == station,
                                () => { station = i; Refresh(); });
                        });
                }
            }

            // ── ปุ่มท้าย ──
            bool canGo = list != null && list.Maps.Count > 0
                         && station >= 0 && station < list.Maps[map].Stations.Count;
            // Passing a null action draws the button grey and disabled. The two 130-wide buttons
            // at x 142 and 288 leave 142 units on each side of 560, so the pair is centred.
            Button(footer, "Go", new Vector4(142f, 0f, Design.ButtonW, Design.ButtonH), Tr.T("ไป"), canGo ? (Action)(() =>
            {
                RanTransportClient.TaxiMap m = list.Maps[map];
                RanTransportClient.TaxiReq(list.CardGuid, m.MapIdx, m.Stations[station].StationIdx);
                Hide();
            }) : null);
            Button(footer, "Close", new Vector4(288f, 0f, Design.ButtonW, Design.ButtonH), Tr.T("ปิด"), Hide);
        }

        // รายการแบบแบ่งหน้า หน้าละ MaxRows แถว พร้อมปุ่ม < >
        void DrawPaged(RectTransform pane, float paneW, int count, int page,
            Action<int> setPage, Func<int, (string, bool, Action)> row)
        {
            // Rounds the page count up and never goes below 1. Example: 12 rows gives (12 + 4) / 5
            // = 3 pages, and page index 2 shows rows 10 and 11. The clamped page is used for
            // drawing only and is not written back to the caller's field.
            int pages = Mathf.Max(1, (count + Design.MaxRows - 1) / Design.MaxRows);
            page = Mathf.Clamp(page, 0, pages - 1);

            float rowW = paneW - Design.Pad * 2f;
            int first = page * Design.MaxRows;
            for (int k = 0; k < Design.MaxRows && first + k < count; k++)
            {
                (string text, bool selected, Action pick) = row(first + k);
                float y = 4f + k * (Design.RowH + Design.RowGap);
                Button(pane, "Row" + (first + k), new Vector4(Design.Pad, y, rowW, Design.RowH),
                    (selected ? "> " : string.Empty) + text, pick, selected);
            }

            // The page navigation row is drawn only when there is more than one page.
            if (pages <= 1) return;
            float navY = 4f + Design.MaxRows * (Design.RowH + Design.RowGap);
            // Prev is disabled on the first page and Next on the last, through the same
            // null-action rule as the other buttons.
            Button(pane, "Prev", new Vector4(Design.Pad, navY, 44f, 30f), "<",
                page > 0 ? (Action)(() => setPage(page - 1)) : null);
            Label(pane, "Page", new Vector4(Design.Pad + 48f, navY, rowW - 96f, 30f),
                string.Format("{0}/{1}", page + 1, pages), TextOff, TextAnchor.MiddleCenter);
            Button(pane, "Next", new Vector4(Design.Pad + rowW - 44f, navY, 44f, 30f), ">",
                page < pages - 1 ? (Action)(() => setPage(page + 1)) : null);
        }

        /// <summary>
        /// Children are visited from last to first and destroyed, except those named Edge, which
        /// stay in place across redraws.
        /// </summary>
        void Clear(RectTransform p)
        {
            for (int i = p.childCount - 1; i >= 0; i--)
            {
                if (p.GetChild(i).name == "Edge") continue;
                Destroy(p.GetChild(i).gameObject);
            }
        }

        Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            // Labels use a 12-point font scaled by Scale and never smaller than 9.
            t.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        // ปุ่มไม่มี action = ปุ่มเทา กดไม่ได้
        RectTransform Button(RectTransform parent, string name, Vector4 win, string caption,
            Action onRelease, bool highlight = false) => RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) =>
            TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), parent, name, win, caption,
            onRelease == null ? new Color(0.5f, 0.5f, 0.5f) : highlight ? Selected : Color.white,
            onRelease ?? (() => { }));
    }
}
