/*
 * Shows a stack of kill rows in the top-right corner of the UI for kills where the local character
 * is the killer or the victim, and forwards each such event to RanKillBannerHud. Push filters the
 * event, EnsureAttached creates or returns the single instance on a root canvas, and AddRow builds
 * a pill-shaped row with portraits, names and crossed swords. Rows are kept in a list ordered
 * oldest first; Update removes expired rows, eases the rest toward their slots, slides new ones in
 * from the right and fades them in and out, all on unscaled time so a zero time scale does not
 * stall the feed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Killfeed: <b>คนฆ่า · ดาบไขว้ · ผู้ตาย ในสายเดียว</b> พร้อมรูปตัวละครทั้งสองฝั่ง
    /// แสดงเฉพาะเหตุการณ์ที่เราเป็นคนฆ่าหรือผู้ตาย; แถวของเรามีขอบทอง ดาบเป็นสีแดงเมื่อเราตาย
    /// </summary>
    public sealed class RanPkTickerHud : MonoBehaviour
    {
        /// <summary>
        /// The single live ticker; EnsureAttached reuses it and OnDestroy clears it.
        /// </summary>
        static RanPkTickerHud instance;

        /// <summary>
        /// AddRow drops the oldest rows to make room, so no more than ten rows exist at once.
        /// </summary>
        const int MaxRows = 10;
        /// <summary>
        /// Each row lives 7 seconds, the last 0.6 of them fading out; new rows slide and fade in
        /// over 0.22 seconds.
        /// </summary>
        const float RowSeconds = 7f;
        const float FadeSeconds = 0.6f;
        const float SlideSeconds = 0.22f;

        // ห่างหัวจอนิดหน่อย (34px @ ref 845)
        const float TopOffset = 34f;
        /// <summary>
        /// Sizes are in pixels for an 845-tall canvas and are multiplied by scale in Build and
        /// AddRow.
        /// </summary>
        const float RightMargin = 8f;
        const float RowWidth = 340f;
        const float RowHeight = 26f;
        const float RowGap = 3f;
        const float NameMax = 110f;
        const float SwordSize = 17f;
        const int FontPx = 15;

        static readonly Color PillPlain = new Color(0.04f, 0.05f, 0.08f, 0.70f);
        static readonly Color PillMyKill = new Color(0.10f, 0.08f, 0.02f, 0.80f);
        static readonly Color PillMyDeath = new Color(0.13f, 0.03f, 0.03f, 0.80f);
        static readonly Color Blade = new Color(0.90f, 0.92f, 0.96f, 1f);

        /// <summary>
        /// Per-row state: DieAt is BornAt plus RowSeconds, Y is the eased vertical position, and
        /// Placed marks rows that Relayout has already given a starting Y.
        /// </summary>
        sealed class Row
        {
            public GameObject Root;
            public CanvasGroup Group;
            public float BornAt;
            public float DieAt;
            public float Y;       // แกน Y ปัจจุบัน (เลื่อนแบบลื่น)
            public bool Placed;   // วางตำแหน่งเป้าหมายแล้วหรือยัง
        }

        readonly List<Row> rows = new List<Row>();
        RectTransform body;
        Font font;
        float scale = 1f;

        /// <summary>แสดง killfeed แถวหนึ่ง (เฉพาะเมื่อเราเป็นคนฆ่าหรือผู้ตาย) และส่งต่อให้แบนเนอร์</summary>
        public static void Push(int killerChaNum, int victimChaNum, int classKiller, int classKilled,
            int schoolKiller, int schoolKilled, string killerName, string victimName)
        {
            var cur = RanUnityClient.Network.GameSession.ChaNum;
            // A ChaNum of zero is treated as no current character, so nothing is shown; kills
            // between two other players are ignored and never reach the banner either.
            if (cur == 0 || (killerChaNum != cur && victimChaNum != cur)) return; // ไม่ใช่เหตุการณ์ของเรา
            var h = EnsureAttached(null);
            if (h == null) return;
            h.AddRow(killerChaNum, victimChaNum, classKiller, classKilled, schoolKiller, schoolKilled, killerName, victimName);
            // The banner is parented to the ticker's parent, the canvas chosen by EnsureAttached.
            RanKillBannerHud.Push(h.transform.parent, killerChaNum, victimChaNum, classKiller, classKilled, schoolKiller, schoolKilled, killerName, victimName);
        }

        public static RanPkTickerHud EnsureAttached(Canvas canvas)
        {
            if (instance != null) return instance;
            // With no canvas given, the root canvas with the highest sortingOrder is used so the
            // feed draws above the other root canvases; with no canvas at all nothing is created
            // and null is returned.
            var parent = canvas != null ? canvas.transform : FindCanvas();
            if (parent == null) return null;
            var go = new GameObject("RanPkTickerHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            instance = go.AddComponent<RanPkTickerHud>();
            instance.Build();
            return instance;
        }

        static Transform FindCanvas()
        {
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var c in canvases)
                if (c != null && c.isRootCanvas && (best == null || c.sortingOrder > best.sortingOrder))
                    best = c;
            return best != null ? best.transform : null;
        }

        void OnDestroy() { if (instance == this) instance = null; }

        void Build()
        {
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", FontPx);
            var canvasRt = transform.parent as RectTransform;
            // scale compares the parent height with 845, so a 1690-tall canvas gives 2; when the
            // parent is not a RectTransform or its height is under 1, 845 is used and scale stays
            // 1.
            float refH = canvasRt != null ? canvasRt.rect.height : 845f;
            if (refH < 1f) refH = 845f;
            scale = refH / 845f;
            body = GetComponent<RectTransform>();
            body.anchorMin = body.anchorMax = new Vector2(1f, 1f);
            body.pivot = new Vector2(1f, 1f);
            body.anchoredPosition = new Vector2(-RightMargin * scale, -TopOffset * scale);
            // Anchored to the top-right corner and tall enough for MaxRows rows with gaps: 10 × 29
            // = 290 at scale 1.
            body.sizeDelta = new Vector2(RowWidth * scale, MaxRows * (RowHeight + RowGap) * scale);
        }

        /// <summary>
        /// Builds one row and appends it as the newest; before that, rows are removed from the
        /// front until fewer than MaxRows remain.
        /// </summary>
        void AddRow(int killerChaNum, int victimChaNum, int classKiller, int classKilled, int schoolKiller, int schoolKilled, string killerName, string victimName)
        {
            while (rows.Count >= MaxRows) DropRow(0);
            var s = scale;
            float rh = RowHeight * s;
            float lead = 5f * s;
            float gap = 4f * s;
            float sw = SwordSize * s;
            bool iKilled = killerChaNum == RanUnityClient.Network.GameSession.ChaNum;
            bool iDied = victimChaNum == RanUnityClient.Network.GameSession.ChaNum;

            var canvas = GetComponentInParent<Canvas>();
            var go = new GameObject("Kill", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(body, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            var group = go.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 0f;

            // สร้างชื่อก่อนวัดความกว้าง เพื่อที่รูปกลมจะได้ชิดแท่งจริง ไม่มีช่องว่างเหลือยาว
            var nk = RanKillFeedArt.Label(rt, "Killer", font, Mathf.RoundToInt(15f * s),
                RanUnityClient.World.RanCtfWarClient.SchoolColorOf(schoolKiller), TextAnchor.MiddleLeft);
            nk.fontStyle = FontStyle.Bold;
            nk.text = RanKillFeedArt.Fit(nk, killerName, NameMax * s);
            var nv = RanKillFeedArt.Label(rt, "Victim", font, Mathf.RoundToInt(15f * s),
                RanUnityClient.World.RanCtfWarClient.SchoolColorOf(schoolKilled), TextAnchor.MiddleRight);
            nv.text = RanKillFeedArt.Fit(nv, victimName, NameMax * s);

            // Widths are rounded up, and the row adds two rh portrait squares, two lead margins,
            // two gaps and the swords; at scale 1 with names 60 and 80 wide that is
            // 26+5+60+4+17+4+80+5+26 = 227, and anything over 340 is capped.
            float wk = Mathf.Ceil(RanKillFeedArt.Width(nk, nk.text));
            float wv = Mathf.Ceil(RanKillFeedArt.Width(nv, nv.text));
            float pw = rh + lead + wk + gap + sw + gap + wv + lead + rh;
            pw = Mathf.Min(pw, RowWidth * s);
            rt.sizeDelta = new Vector2(pw, rh);

            if (iKilled || iDied)
            {
                // The gold outline extends oh on each side, never less than 1.5 even on small
                // canvases, and is moved to the first sibling so it draws behind everything else.
                float oh = Mathf.Max(1.5f, 1.6f * s);
                RanKillFeedArt.Pill(rt, "Gold", new Vector2(pw + oh * 2f, rh + oh * 2f),
                    RanKillFeedArt.Gold, canvas).transform.SetAsFirstSibling();
            }
            var pillImg = RanKillFeedArt.Pill(rt, "Pill", new Vector2(pw, rh),
                iKilled ? PillMyKill : iDied ? PillMyDeath : PillPlain, canvas);
            // With an outline the pill goes to index 1, just above it; either way it sits below
            // the names created earlier, so the text draws on top.
            pillImg.transform.SetSiblingIndex(iKilled || iDied ? 1 : 0);

            float face = rh - 4f * s;
            // Positions are measured from the row's centre, so the left edge is -pw/2; each
            // portrait is centred in an rh-wide square at its end, and face is 4 × s smaller than
            // rh to leave a margin.
            float left = -pw * 0.5f;
            var kf = RanKillFeedArt.Portrait(rt, "KillerFace", face, classKiller, schoolKiller, false, font);
            kf.anchoredPosition = new Vector2(left + rh * 0.5f, 0f);
            var vf = RanKillFeedArt.Portrait(rt, "VictimFace", face, classKilled, schoolKilled, true, font);
            vf.anchoredPosition = new Vector2(pw * 0.5f - rh * 0.5f, 0f);

            // x is a running left edge: the killer name starts after the left portrait and lead,
            // then x advances past the name, the swords and the gaps; the swords turn reddish when
            // the local character died.
            float x = left + rh + lead;
            Place(nk.rectTransform, x, wk, rh); x += wk + gap;
            // Swords sit right after killer name with slight gap
            var sn = RanKillFeedArt.Swords(rt, sw, iDied ? new Color(1f, 0.55f, 0.50f) : Blade);
            sn.anchoredPosition = new Vector2(x + sw * 0.5f, 0f); x += sw + gap;
            Place(nv.rectTransform, x, wv, rh);

            // Unscaled time keeps lifetimes and animation running while Time.timeScale is 0.
            float born = Time.unscaledTime;
            rows.Add(new Row { Root = go, Group = group, BornAt = born, DieAt = born + RowSeconds });
            Relayout();
        }

        static void Place(RectTransform rt, float x, float width, float height)
        {
            // Adds 2 to the width so the measured text is not clipped, and centres the rect at x +
            // width/2, so x is its left edge.
            rt.sizeDelta = new Vector2(width + 2f, height);
            rt.anchoredPosition = new Vector2(x + width * 0.5f, 0f);
        }

        void DropRow(int index)
        {
            // Out-of-range indexes are ignored, and a root already destroyed elsewhere is not
            // destroyed again.
            if (index < 0 || index >= rows.Count) return;
            if (rows[index].Root != null) Destroy(rows[index].Root);
            rows.RemoveAt(index);
        }

        /// <summary>แถวเรียงจากบนลงล่าง (แถว 0 = เก่าสุด อยู่บน)</summary>
        float TargetY(int index) { return -index * (RowHeight + RowGap) * scale; }

        /// <summary>
        /// Only rows not yet placed jump to their slot, where TargetY(i) is -i × 29 × scale, so the
        /// third row sits at -58 at scale 1; rows already on screen keep their Y and Update eases
        /// them upward after an older row is dropped.
        /// </summary>
        void Relayout()
        {
            // แถวใหม่ (สร้างใน AddRow) ยังไม่มี Y → วางเป้าหมายทันที แถวเก่าจะค่อย ๆ เลื่อนเอง
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Placed) continue;
                rows[i].Y = TargetY(i);
                rows[i].Placed = true;
            }
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Walking backwards lets DropRow remove entries without skipping the next one; rows
            // whose GameObject was destroyed from outside are dropped as well.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (now >= rows[i].DieAt || rows[i].Root == null) DropRow(i);
            }
            // seek is the share of the remaining distance covered this frame: about 0.21 at 60 fps
            // and about 0.37 at 30 fps, so rows take about the same time to settle at any frame
            // rate.
            float seek = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);   // ความเร็วดึง ไม่ขึ้นกับ fps
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                row.Y = Mathf.Lerp(row.Y, TargetY(i), seek);
                float e = Mathf.Clamp01((now - row.BornAt) / SlideSeconds);
                // Ease-out curve: halfway through the slide e becomes 0.75; dx starts at 60 ×
                // scale to the right and reaches 0 once e is 1.
                e = 1f - (1f - e) * (1f - e);
                float dx = (1f - e) * 60f * scale;
                ((RectTransform)row.Root.transform).anchoredPosition = new Vector2(dx, row.Y);
                // Alpha is the smaller of fade-in and fade-out, so a row one second old with 0.3
                // seconds left shows at min(1, 0.5) = 0.5.
                row.Group.alpha = Mathf.Min(e, Mathf.Clamp01((row.DieAt - now) / FadeSeconds));
            }
        }
    }
}
