/*
 * Builds and runs a draggable party-finder window that lists parties from RanPartyClient and lets
 * the player ask to join one or warp to their own leader. Toggle keeps one shared window and opens
 * it. Opening asks the server for the list and shows a loading state. BuildContent lays out a
 * refresh button, a party-name row, status and footer texts, and a scrolling list, and it hooks
 * the window to RanPartyClient's list and party-change events. Each received list is passed to
 * RedrawRows, which throws away the old rows and builds one row per party. OnDestroy unhooks the
 * events and clears the shared instance.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // ================================================================
    //  ค้นหาปาร์ตี้ — ค้นหาตี้ และ เข้าตี้
    //
    //  ระบบในนี้
    //    `RanPartyClient.SendFinderListReq / FinderListReceived` ค้นหาปาร์ตี้ + รายชื่อ
    //    `RanPartyClient.SendJoinAsk / SendWarpToLeader` ขอเข้าตี้ + วาร์ปไปหาหัวตี้
    //
    //  ข้อความผ่าน `Tr.T` / `Tr.F`
    public sealed class RanPartyFinderWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one window that Toggle reuses; it is set back to null in OnDestroy so the next
        /// Toggle builds a fresh one.
        /// </summary>
        private static RanPartyFinderWindow instance;
        
        private Text statusText;
        private Text footText;
        private InputField nameField;
        private RectTransform nameRow;
        private RectTransform listContent;

        /// <summary>
        /// Every row object RedrawRows created, kept so the next redraw can destroy them all before
        /// building new ones.
        /// </summary>
        private readonly List<GameObject> rowGos = new List<GameObject>();

        private static readonly Color PanelBack = new Color(0.100f, 0.105f, 0.115f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f);
        private static readonly Color RowBack   = new Color(0.140f, 0.150f, 0.170f);
        private static readonly Color RowEdge   = new Color(0.320f, 0.340f, 0.380f);
        private static readonly Color TextOn    = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff   = new Color(0.72f, 0.75f, 0.80f);
        private static readonly Color Gold      = new Color(0.95f, 0.80f, 0.35f);
        private static readonly Color GoalCol   = new Color(0.60f, 0.86f, 1.00f);
        private static readonly Color ButtonTint = Color.white;
        private static readonly Color WarpTint   = new Color(0.72f, 1.00f, 0.78f);

        /// <summary>
        /// Layout sizes in design units, which are multiplied by Scale where pixel sizes are
        /// needed; the panel is 500 by 400 with an 8-unit margin.
        /// </summary>
        private static class Design
        {
            public const float Width  = 500f;
            public const float Height = 400f;

            public const float Pad   = 8f;
            public const float TopY  = 4f;
            public const float TopH  = 30f;
            public const float RowsY = 42f;
            public const float RowH = 36f;
        }

        //  เปิด/ปิดหน้าค้นหาปาร์ตี้
        public static void Toggle(Transform canvas)
        {
            // Builds the window lazily on first use, so BuildContent's fields exist before
            // RedrawRows is called below.
            if (instance == null) instance = Create<RanPartyFinderWindow>(canvas);
            if (instance.IsOpen) { instance.Hide(); return; }
            instance.Show();
            RanPartyClient.SendFinderListReq();
            // Shows the loading message until FinderListReceived delivers the reply; if the window
            // is already open, Toggle only hides it and sends no request.
            instance.RedrawRows(null);
        }

        protected override string Title        { get { return Tr.T("ค้นหาปาร์ตี้"); } }
        protected override Vector2 ClientSize  { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.62f; } }
        protected override bool IsDraggable    { get { return true; } }

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            var image = back.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            //  รีเฟรช + ตั้งชื่อตี้ (ตั้งเฉพาะหัวตี้)
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), 
                Body, "Refresh", new Vector4(Design.Pad, Design.TopY, 110f, Design.TopH), Tr.T("รีเฟรช"), ButtonTint,

                () => { RanPartyClient.SendFinderListReq(); RedrawRows(null); });

            // Starts 8 units after the 110-wide refresh button (8 + 118 = 126) and is 366 wide,
            // ending at 492, which is the panel width minus the margin.
            nameRow = Place(Body, "NameRow", new Vector4(Design.Pad + 118f, Design.TopY, 366f, Design.TopH));
            nameField = BuildField(nameRow, Tr.T("ชื่อตี้ (บอกคนอื่นว่าตี้นี้ทำอะไร)"));
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), 
                nameRow, "SetName", new Vector4(nameRow.sizeDelta.x / Scale - 96f, 0, 96f, Design.TopH),
                Tr.T("ตั้งชื่อตี้"), ButtonTint, () =>
                {
                    // Sends the trimmed name, or an empty string if the field was never built; the
                    // notice appears right after sending and does not wait for any reply.
                    RanPartyClient.SendSetPartyName(nameField != null ? nameField.text.Trim() : string.Empty);
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ตั้งชื่อตี้แล้ว"));
                });

            //  ข้อความสถานะ — ขึ้นตอนกำลังโหลด/ไม่มีปาร์ตี้
            statusText = TextAt(Body, "Status", new Vector4(Design.Pad, 168f, Design.Width - Design.Pad * 2, 60f), string.Empty,
                TextAnchor.MiddleCenter, TextOff);
            // Font sizes scale with the window but never drop below a floor, for example 14 × 0.5
            // = 7 becomes 10.
            statusText.fontSize = Mathf.Max(10, Mathf.RoundToInt(14f * Scale));
            statusText.horizontalOverflow = HorizontalWrapMode.Wrap;

            //  ข้อความใต้รายการ
            footText = TextAt(Body, "Foot", new Vector4(Design.Pad, 374f, Design.Width - Design.Pad * 2, 20f), 
                string.Empty, TextAnchor.MiddleCenter, TextOff);
            footText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            //  รายการ
            var listRt = Place(Body, "List", new Vector4(Design.Pad, Design.RowsY, Design.Width - Design.Pad * 2, 328f));
            var listImage = listRt.gameObject.AddComponent<Image>();
            // Nearly invisible but still a raycast target, so drags that land between rows (whose
            // images ignore raycasts) still reach the ScrollRect.
            listImage.color = new Color(0, 0, 0, 0.001f);
            listImage.raycastTarget = true;
            // Clips rows that scroll past the list bounds.
            listRt.gameObject.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(listRt, false);
            listContent = content.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched across the width, so the content grows
            // downward from the top as rows are added.
            listContent.anchorMin = new Vector2(0, 1); listContent.anchorMax = new Vector2(1, 1); listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero; listContent.offsetMax = Vector2.zero;
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f * Scale; layout.childControlWidth = true; layout.childForceExpandWidth = true;
            // The layout group sets each row's height from its LayoutElement, and the size fitter
            // then sizes the content to the sum of all rows so the ScrollRect knows how far it can
            // scroll.
            layout.childControlHeight = true; layout.childForceExpandHeight = false;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = listRt.gameObject.AddComponent<ScrollRect>();
            listRt.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent; scroll.viewport = listRt;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic; scroll.scrollSensitivity = 30f;

            // These are subscribed here and removed in OnDestroy; otherwise the events would keep
            // calling a destroyed window.
            RanPartyClient.FinderListReceived += RedrawRows;
            RanPartyClient.Changed += OnPartyChanged;
            // Runs once right away so the name row matches the current party role before any
            // change event arrives.
            OnPartyChanged();
        }

        private void OnDestroy()
        {
            RanPartyClient.FinderListReceived -= RedrawRows;
            RanPartyClient.Changed -= OnPartyChanged;
            // Clears the shared slot only if it still points to this window.
            if (instance == this) instance = null;
        }

        //  ช่องกรอกชื่อตี้
        private InputField BuildField(RectTransform parent, string placeholder)
        {
            // Dividing by Scale turns the row's size back into design units; 366 − 100 = 266
            // leaves room for the 96-wide SetName button placed at 270.
            var rt = Place(parent, "Field", new Vector4(0, 0, (parent.sizeDelta.x / Scale) - 100f, Design.TopH));

            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0.060f, 0.065f, 0.080f);
            RanPartyWindowParts.Outline(rt, RowEdge);

            //  ข้อความที่พิมพ์ + placeholder
            Text text = TextAt(rt, "Text", new Vector4(6, 2, (rt.sizeDelta.x / Scale) - 12f, Design.TopH - 4), string.Empty, 
                TextAnchor.MiddleLeft, TextOn);
            Text ph = TextAt(rt, "Ph", new Vector4(6, 2, (rt.sizeDelta.x / Scale) - 12f, Design.TopH - 4), placeholder, TextAnchor.MiddleLeft, 
                new Color(0.5f, 0.52f, 0.56f));

            var input = rt.gameObject.AddComponent<InputField>();
            input.textComponent = text; input.placeholder = ph;
            // Party names are capped at 24 characters while typing.
            input.characterLimit = 24;
            return input;
        }

        private void OnPartyChanged()
        {
            //หัวตี้เท่านั้นที่ตั้งชื่อตี้ได้
            if (nameRow != null) nameRow.gameObject.SetActive(RanPartyClient.IsMaster);
            //ใส่ชื่อตี้ปัจจุบันให้หัวตี้
            if (nameField != null && RanPartyClient.IsMaster) nameField.text = RanPartyClient.PartyName;
        }

        //  สร้างรายการใหม่ + null = ตอนรอคอยคำตอบ, ว่าง = ยังไม่มี, มีรายการ = ได้แล้ว
        private void RedrawRows(List<RanPartyClient.FinderRow> rows)
        {
            // Runs first in every case, so a null or empty list also clears the old rows before
            // the status text is set.
            foreach (var go in rowGos) Destroy(go);
            rowGos.Clear();

            if (rows == null) { statusText.text = Tr.T("กำลังโหลด..."); footText.text = string.Empty; return; }
            if (rows.Count == 0)
            {
                statusText.text = Tr.T("ยังไม่มีปาร์ตี้ในเซิร์ฟตอนนี้\nสร้างตี้เองได้เลย แล้วตั้งชื่อบอกว่าจะไปทำอะไร");
                footText.text = string.Empty; return;
            }
            statusText.text = string.Empty;
            footText.text = Tr.F("ทั้งหมด {0} ตี้", rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                RanPartyClient.FinderRow row = rows[i];
                GameObject goRow = new GameObject("R" + i, typeof(RectTransform));
                goRow.transform.SetParent(listContent, false);
                var rt = goRow.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(0, Design.RowH * Scale);
                goRow.AddComponent<LayoutElement>().preferredHeight = Design.RowH * Scale;
                var image = goRow.AddComponent<Image>();
                image.color = RowBack;
                image.raycastTarget = false;
                RanPartyWindowParts.Outline(rt, RowEdge);
                rowGos.Add(rt.gameObject);

                // Falls back to a title built from the leader's name when the party has no name of
                // its own.
                string title = string.IsNullOrEmpty(row.Name) ? Tr.F("ตี้ของ {0}", row.Master) : row.Name;
                // If the map catalog returns null, the raw map id is shown in a formatted label
                // instead.
                string mapName = RanMapCatalog.Resolve(row.MapId) ?? Tr.F("แมพ {0}", row.MapId);

                //  ชื่อตี้
                Text name = TextAt(rt, "T1", new Vector4(Design.Pad, 1, 246f, 18f), 
                    title, TextAnchor.MiddleLeft, Gold);
                name.fontSize = Mathf.Max(10, Mathf.RoundToInt(13f * Scale));
                RanAtlasWindow.WrapInside(name, 1);

                //  เป้า — ถ้าตั้งไว้ให้เห็นสีฟ้า
                bool hasGoal = row.Goal != 0;
                Text goal = TextAt(rt, "Goal", new Vector4(256f, 1, 124f, 18f), 
                    RanPartyClient.GoalWord(row.Goal), TextAnchor.MiddleRight, hasGoal ? GoalCol : new Color(0.55f, 0.57f, 0.62f));
                goal.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
                goal.fontStyle = hasGoal ? FontStyle.Bold : FontStyle.Normal;

                //  รายละเอียดตี้
                string meta = Tr.F("หัวตี้ {0} Lv.{1} · {2}/{3} คน · {4}", row.Master, row.Level, row.Members, row.Max, mapName);
                // The goal note is added only when it is present.
                if (!string.IsNullOrEmpty(row.GoalNote)) meta += " · " + row.GoalNote;
                Text info = TextAt(rt, "T2", new Vector4(Design.Pad, 18, 372f, 16f), meta, TextAnchor.MiddleLeft, TextOff);
                info.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
                info.horizontalOverflow = HorizontalWrapMode.Wrap;
                info.verticalOverflow = VerticalWrapMode.Truncate;

                //  ปุ่มวาร์ปถ้าเป็นตี้ของเรา ไม่งั้นปุ่มขอเข้า
                bool mine = RanPartyClient.InParty && row.PartyId == RanPartyClient.PartyId;
                bool canJoin = !RanPartyClient.InParty && row.Members < row.Max;
                // Copies the id so the join callback sends this row's party.
                int partyId = row.PartyId;
                var at = new Vector4(388f, 4, 90f, 28f);

                if (mine)
                {
                    // On the player's own party, the leader gets a grey label with no action, and
                    // other members get a warp button.
                    bool mayWarp = !RanPartyClient.IsMaster;
                    RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), 
                        rt, "Warp", at, mayWarp ? Tr.T("วาร์ป") : Tr.T("ตี้ของคุณ"), mayWarp ? WarpTint : new Color(0.6f,0.6f,0.6f),
                        mayWarp ? (Action)(() => RanPartyClient.SendWarpToLeader()) : null);
                }
                else
                {
                    // A disabled label says full when Members ≥ Max (for example 4/4). Otherwise
                    // it says the player already has a party, for example 2/4 while the player is
                    // in another party.
                    RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                        rt, "Join", at, canJoin ? Tr.T("ขอเข้า") : row.Members >= row.Max ? Tr.T("เต็ม") : Tr.T("มีตี้แล้ว"),
                        canJoin ? ButtonTint : new Color(0.6f, 0.6f, 0.6f),
                        canJoin ? (Action)(() =>
                        {
                            RanPartyClient.SendJoinAsk(partyId);
                            RanHudMobile.Instance?.ShowNotice(Tr.T("ส่งคำขอแล้ว - รอหัวตี้ตอบรับ"));
                        }) : null);
                }
            }
        }
    }
}
