/*
 * Lets the player choose a bus station from a RanTransportClient.BusList. A paged list of villages
 * sits on the left, the chosen village's stations on the right, and Go and Close buttons in a
 * footer. The selection lives in the village, stop and page fields. ShowList and RefreshIfShowing
 * take in new lists and either keep or reset that selection. Every change ends in Refresh, which
 * destroys and rebuilds both panes and the footer from those fields. Go is active only while a
 * valid station is selected. It sends RanTransportClient.BusReq with the NPC and station ids, then
 * hides the window.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// "Village Bus": pick a destination village, then one of its stations, and press Go to send the
    /// bus request for that station and close the window. A bus ticket is required.
    /// </summary>
    public sealed class RanBusWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color Selected = new Color(1f, 0.92f, 0.55f);

        /// <summary>
        /// The last list shown. Its NpcGaeaId tells ShowList and RefreshIfShowing whether an
        /// incoming list belongs to the same NPC.
        /// </summary>
        private RanTransportClient.BusList list;
        /// <summary>
        /// village indexes list.Villages. stop indexes that village's Stops, with -1 for none. Both
        /// page fields are page numbers passed to DrawPaged.
        /// </summary>
        private int village;
        private int stop = -1;
        private int villagePage;
        private int stopPage;

        // Pane elements rebuilt from the current selection.
        private RectTransform leftPane;
        private RectTransform rightPane;
        private RectTransform footer;

        protected override string Title => RanGameWord.Get("BUS_WINDOW_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.80f;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float leftW = Design.LeftW;
            float rightX = Design.Pad + leftW + Design.Gap;
            // The right pane takes the remaining width: 520-(8+200+8)-8 = 296.
            float rightW = Design.Width - rightX - Design.Pad;
            TextAt(Body, "HeadL", new Vector4(Design.Pad, Design.HeadY, leftW, Design.HeadH),
                   RanGameWord.Get("BUS_TITLE", 0), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            TextAt(Body, "HeadR", new Vector4(rightX, Design.HeadY, rightW, Design.HeadH),
                   RanGameWord.Get("BUS_TITLE", 1), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            // The panes fill the height between the list top and the note plus footer:
            // 360-30-22-44-16 = 248.
            float paneH = Design.Height - Design.ListY - Design.NoteH - Design.ButtonH - Design.Gap * 2;
            leftPane = Place(Body, "Left", new Vector4(Design.Pad, Design.ListY, leftW, paneH));
            Image leftImage = leftPane.gameObject.AddComponent<Image>();
            leftImage.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            leftImage.raycastTarget = false;
            RanPartyWindowParts.Outline(leftPane, PanelEdge);

            rightPane = Place(Body, "Right", new Vector4(rightX, Design.ListY, rightW, paneH));
            Image rightImage = rightPane.gameObject.AddComponent<Image>();
            rightImage.color = new Color(0.07f, 0.075f, 0.085f, 1f);
            rightImage.raycastTarget = false;
            RanPartyWindowParts.Outline(rightPane, PanelEdge);

            float noteY = Design.ListY + paneH + 2f;
            TextAt(Body, "Note", new Vector4(Design.Pad, noteY, Design.Width - Design.Pad * 2f, Design.NoteH),
                   Tr.T("ต้องมีตั๋วรถบัส 1 ใบ"), TextAnchor.MiddleLeft, TextOff).fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            footer = Place(Body, "Footer", new Vector4(0, Design.Height - Design.ButtonH - Design.Pad, Design.Width, Design.ButtonH));

            // First draw of whatever list is already stored, or of the empty message when there is
            // none.
            Refresh();
        }

        public void ShowList(RanTransportClient.BusList busList)
        {
            if (busList == null) return;
            // A new list (different NPC) resets the selection; the same NPC's list keeps it.
            bool sameNpc = list != null && busList.NpcGaeaId == list.NpcGaeaId;
            list = busList;
            if (!sameNpc)
            {
                village = 0;
                stop = -1;
                villagePage = stopPage = 0;
            }
            // Even for the same NPC, the kept village may not exist in the new list. For example,
            // village 3 with only 2 villages becomes 0 and loses its station choice.
            if (village >= list.Villages.Count)
            {
                village = 0;
                stop = -1;
            }
            Show();
            Refresh();
        }

        public void RefreshIfShowing(RanTransportClient.BusList busList)
        {
            // Updates apply only while the window is open and only to the NPC whose list is
            // showing. Any other list is dropped silently.
            if (!IsOpen || busList == null || list == null || busList.NpcGaeaId != list.NpcGaeaId) return;
            list = busList;
            if (village >= list.Villages.Count)
            {
                village = 0;
                stop = -1;
            }
            Refresh();
        }

        private void Refresh()
        {
            // There is nothing to redraw until BuildContent has made the panes.
            if (leftPane == null) return;
            // All rows are rebuilt from the fields on each call, so every handler is bound to the
            // current list and indices.
            Clear(leftPane);
            Clear(rightPane);
            Clear(footer);

            if (list == null || list.Villages.Count == 0)
            {
                Label(leftPane, "Empty", new Vector4(0f, 40f, Design.LeftW, 24f), Tr.T("ไม่มีเส้นทาง"), TextOff, TextAnchor.MiddleCenter);
            }
            else
            {
                // ─── Village list ───────────────────────────────────────────────
                DrawPaged(leftPane, Design.LeftW, list.Villages.Count, villagePage, p => { villagePage = p; Refresh(); },
                    i => (VillageCaption(list.Villages[i]), i == village,
                          new Action(() =>
                          {
                              // Choosing a village drops any chosen station and returns to the
                              // first station page.
                              village = i;
                              stop = -1;
                              stopPage = 0;
                              Refresh();
                          })));

                // ─── This village's stations ────────────────────────────────────
                RanTransportClient.BusVillage cur = list.Villages[village];
                // The right width exists only as a local in BuildContent, so here it is taken from
                // the pane's sizeDelta divided by Scale.
                float rightW = rightPane.sizeDelta.x / Scale;
                if (cur.Stops.Count == 0)
                {
                    Label(rightPane, "Empty", new Vector4(0f, 40f, rightW, 24f), Tr.T("ไม่มีสถานี"), TextOff, TextAnchor.MiddleCenter);
                }
                else
                {
                    DrawPaged(rightPane, rightW, cur.Stops.Count, stopPage, p => { stopPage = p; Refresh(); },
                        i =>
                        {
                            RanTransportClient.BusStop st = cur.Stops[i];
                            return (StopCaption(cur.MapId, st), i == stop,
                                    new Action(() =>
                                    {
                                        stop = i;
                                        Refresh();
                                    }));
                        });
                }
            }

            // stop is bounds-checked against the current village here because a same-NPC update
            // can shrink Stops while keeping stop.
            bool haveStop = list != null && list.Villages.Count > 0 && stop >= 0 && stop < list.Villages[village].Stops.Count;
            Button(footer, "Go",
                   new Vector4(Design.Width * 0.5f - Design.ButtonW - Design.Gap, 0, Design.ButtonW, Design.ButtonH),
                   Tr.T("ไป"), haveStop ? (Action)(() =>
                   {
                       // The handler reads list, village and stop when pressed. Every selection
                       // change rebuilds the footer, so these match the highlighted rows.
                       RanTransportClient.BusReq(list.NpcGaeaId, list.Villages[village].Stops[stop].StationId);
                       Hide();
                   }) : null);
            Button(footer, "Close",
                   new Vector4(Design.Width * 0.5f + Design.Gap, 0, Design.ButtonW, Design.ButtonH),
                   Tr.T("ปิด"), () => Hide());
        }

        /// <summary>Looks up a station's text under its STATION_INFO keys, trying format rows 10 down to 1;
        /// null when none is defined.</summary>
        private static string StationText(string kind, int mapId, int stationId)
        {
            // Higher f is tried first, so f = 10, or the nearest defined row below it, wins.
            for (int f = 10; f >= 1; f--)
            {
                string key = $"STATION_INFO_{kind}_{mapId}_0_{f}_{stationId}";
                string v = RanGameText.Get(key);
                // A lookup that returns empty text, or the key itself, counts as undefined.
                if (!string.IsNullOrEmpty(v) && v != key) return v;
            }
            return null;
        }

        /// <summary>A village is captioned with its map's name; the first station's text, then the list's
        /// own map name, are the fallbacks.</summary>
        private static string VillageCaption(RanTransportClient.BusVillage v)
        {
            // The order is: a known map name; then, when Tr.IsThai, the first station's MAP text;
            // then the list's MapName; then a caption built from the map id.
            if (RanMapNames.Knows(v.MapId)) return RanMapNames.Resolve(v.MapId);
            if (Tr.IsThai && v.Stops.Count > 0)
            {
                string bus = StationText("MAP", v.MapId, v.Stops[0].StationId);
                if (bus != null) return bus;
            }
            return string.IsNullOrEmpty(v.MapName) ? Tr.F("แมพ {0}", v.MapId) : v.MapName;
        }

        private static string StopCaption(int mapId, RanTransportClient.BusStop s)
        {
            // GATE text is looked up only when Tr.IsThai. Otherwise the station's Name is used, or
            // a caption with its id when Name is empty.
            string gate = Tr.IsThai ? StationText("GATE", mapId, s.StationId) : null;
            return gate
                   ?? (string.IsNullOrEmpty(s.Name) ? Tr.F("สถานี {0}", s.StationId) : s.Name);
        }

        // ─── Building blocks ─────────────────────────────────────────────────────

        /// <summary>Draws one page of up to five rows, with &lt; and &gt; page controls when there is more
        /// than one page.</summary>
        private void DrawPaged(RectTransform pane, float paneW, int count, int page, Action<int> setPage,
                               Func<int, (string Caption, bool Highlight, Action OnTap)> row)
        {
            const float navW = 44f, navH = 30f, navGap = 4f;
            // Ceiling division with a floor of one page. For example, 12 rows give (12+4)/5 = 3
            // pages, and 0 rows give 1.
            int pages = Mathf.Max(1, (count + Design.MaxRows - 1) / Design.MaxRows);
            // The clamp affects only this draw; the stored page field keeps its value. A list that
            // has shrunk therefore still shows its last page.
            page = Mathf.Clamp(page, 0, pages - 1);

            float rowW = paneW - Design.Pad * 2;
            int start = page * Design.MaxRows;
            for (int i = start; i < count && i < start + Design.MaxRows; i++)
            {
                var (caption, highlight, onTap) = row(i);
                // Rows stack from y 4 in steps of RowH+RowGap (39). Index 7 on page 1 is the third
                // row, at 4+2·39 = 82.
                float rowY = 4f + (i - start) * (Design.RowH + Design.RowGap);
                Button(pane, "Row" + i, new Vector4(Design.Pad, rowY, rowW, Design.RowH),
                       (highlight ? "> " : string.Empty) + caption, onTap, highlight);
            }

            if (pages > 1)
            {
                // The paging controls sit below a full page's slots, at 4+5·39 = 199, even when
                // the last page is short.
                float navY = 4f + Design.MaxRows * (Design.RowH + Design.RowGap);
                Button(pane, "Prev", new Vector4(Design.Pad, navY, navW, navH), "<",
                       page > 0 ? (Action)(() => setPage(page - 1)) : null);
                Label(pane, "Page", new Vector4(Design.Pad + navW + navGap, navY,
                                                 rowW - (navW + navGap) * 2, navH),
                      $"{page + 1}/{pages}", TextOff, TextAnchor.MiddleCenter);
                Button(pane, "Next", new Vector4(Design.Pad + rowW - navW, navY, navW, navH),
                       ">", page < pages - 1 ? (Action)(() => setPage(page + 1)) : null);
            }
        }

        private void Clear(RectTransform p)
        {
            // Destroys every child except any named Edge, walking from the last index down.
            for (int i = p.childCount - 1; i >= 0; i--)
                if (p.GetChild(i).name != "Edge") Destroy(p.GetChild(i).gameObject);
        }

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            t.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease, bool highlight = false)
        {
            return RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                parent, name, win, caption,
                onRelease == null ? new Color(0.5f, 0.5f, 0.5f) : (highlight ? Selected : Color.white),
                onRelease ?? (() => { }));
        }

        private static class Design
        {
            public const float Width = 520f;
            public const float Height = 360f;
            public const float Pad = 8f;
            public const float HeadY = 2f, HeadH = 24f;
            public const float ListY = 30f;
            public const float RowH = 36f, RowGap = 3f;
            public const float LeftW = 200f, Gap = 8f;
            public const float ButtonW = 130f, ButtonH = 44f;
            public const float NoteH = 22f;
            public const int MaxRows = 5;
        }
    }
}
