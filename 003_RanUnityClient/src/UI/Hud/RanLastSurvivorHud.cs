/*
 * Builds and runs the Last Survivor arena HUD under a given parent. It has a top status strip with
 * a leave button, a foldable and draggable scoreboard, and a centred round-result banner. Create
 * sets the scale and calls Build, which builds every panel hidden, attaches the zone HUD and
 * subscribes to the client's ResultArrived event. Each frame, Update ticks the client, fades out
 * the banner, and shows or hides the strip and board when arena membership changes. It then
 * redraws their texts from the client's static board state at most every 0.25 seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;
using LS = RanUnityClient.World.RanLastSurvivorClient;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ศึกผู้รอดคนสุดท้าย: แถบสถานะ + ปุ่มออก + แผงคะแนน + แผงผลรอบ
    ///
    /// ▶ แผงคะแนนย่อได้: กด − เหลือแค่ส่วนหัว · กด + แสดงเต็ม
    ///   จำไว้ใน PlayerPrefs — เปิดครั้งหน้าสถานะเดิม
    /// </summary>
    public sealed class RanLastSurvivorHud : MonoBehaviour
    {
        /// <summary>
        /// HUD scale, set once by Create. It multiplies positions directly and, times Big, the
        /// localScale of the strip and board.
        /// </summary>
        private float S = 1f;

        /// <summary>
        /// Sizes are in panel-local units. On screen they are multiplied by the panel's localScale,
        /// so the strip actually spans StripW * S * Big.
        /// </summary>
        private const float StripW = 600f, StripH = 44f, LeaveW = 104f;
        private const float BoardW = 380f, HeadH = 34f, LineH = 30f, RowH = 27f;
        private const float Pad = 8f;
        /// <summary>
        /// Used as both the width and the height of the fold button, which sits FoldSize + 4 in
        /// from the header's right edge.
        /// </summary>
        private const float FoldSize = 30f;                // ปุ่มพับแผง
        /// <summary>
        /// Fixes the length of topNames/topScores and the row count looped over in BuildBoard and
        /// Draw.
        /// </summary>
        private const int TopRows = 5;

        /// <summary>
        /// ResultSeconds is the default banner lifetime. OnResult uses 6 seconds instead for a Kind
        /// 3 result with rank 1.
        /// </summary>
        private const float ResultW = 720f, ResultH = 170f, ResultSeconds = 4f;

        private static readonly Color PlateBack = new Color(0.05f, 0.055f, 0.07f, 0.86f);
        private static readonly Color PlateEdge = new Color(0.55f, 0.57f, 0.62f, 1f);
        private static readonly Color HeaderInk = new Color(1.00f, 0.92f, 0.68f);
        private static readonly Color DimInk = new Color(0.72f, 0.75f, 0.8f);
        private static readonly Color MineInk = new Color(1.00f, 0.85f, 0.36f);
        private static readonly Color PassInk = new Color(0.45f, 0.95f, 0.45f);
        private static readonly Color FailInk = new Color(1.00f, 0.42f, 0.38f);
        private static readonly Color GoldInk = new Color(1.00f, 0.80f, 0.20f);

        /// <summary>
        /// host is the full-screen root, and body is the part of board that folding hides.
        /// </summary>
        private RectTransform host, strip, board, body, resultPanel;
        private Text stageText, roundText, rankLine, kdaLine, advanceLine, foldLabel;
        private readonly Text[] topNames = new Text[TopRows];
        private readonly Text[] topScores = new Text[TopRows];
        private Text resultText, resultSub;
        private CanvasGroup resultGroup;
        private Image resultBack;
        private Font font;
        /// <summary>
        /// Unscaled time at which the banner hides. The last 0.5 s before it is a fade.
        /// </summary>
        private float resultUntil;

        /// <summary>
        /// Unscaled time before which Update skips Draw, which limits redraws to four per second.
        /// </summary>
        private float nextDraw;
        /// <summary>
        /// shown holds the last InArena value, so panels are toggled only on a change. placed
        /// limits the default board placement to once per HUD instance.
        /// </summary>
        private bool shown, placed;

        /// <summary>
        /// Stretches the HUD over the whole parent. The scale is clamped to at least 0.8, so a
        /// hudScale of 0.5 becomes 0.8.
        /// </summary>
        public static RanLastSurvivorHud Create(RectTransform parent, float hudScale = 1f)
        {
            var go = new GameObject("RanLastSurvivorHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var hud = go.AddComponent<RanLastSurvivorHud>();
            hud.S = Mathf.Max(0.8f, hudScale);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            hud.Build(rt);
            return hud;
        }

        /// <summary>
        /// Order matters here. font must be set before any Build* call, because MakeText reads the
        /// field. The strip must exist before the zone HUD is created, because ZoneLineTop reads
        /// it.
        /// </summary>
        private void Build(RectTransform rt)
        {
            host = rt;
            // Falls back to a 14pt OS Arial when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            BuildStrip();
            BuildBoard();
            BuildResult();
            RanLastSurvivorZoneHud.Create(host, S, font, this);
            // Everything starts hidden. Update shows strip and board once LS.InArena turns true,
            // and OnResult shows the banner.
            strip.gameObject.SetActive(false); board.gameObject.SetActive(false);
            resultPanel.gameObject.SetActive(false);
            // Paired with the unsubscribe in OnDestroy so a destroyed HUD stops receiving results.
            RanLastSurvivorClient.ResultArrived += OnResult;
            // Replays a result that arrived in the last 20 seconds before this HUD existed, unless
            // a previous banner already ran to completion and set LastResultDone.
            if (!RanLastSurvivorClient.LastResultDone
                && Time.realtimeSinceStartup - RanLastSurvivorClient.LastResultAt < 20f)
                OnResult(RanLastSurvivorClient.LastResult);
        }

        private void OnDestroy() { LS.ResultArrived -= OnResult; }

        // -------- แถบสถานะ + ออก --------

        private void BuildStrip()
        {
            // Anchored top-centre. Panel sets the pivot's y to the top, so the strip hangs down
            // from its anchored position.
            strip = Panel(host, "LsStrip", new Vector2(0.5f, 1f), new Vector2(StripW, StripH));
            strip.anchoredPosition = StripPos();

            // Columns within the 600-wide strip: stage text 12–232, round text 236–482, leave
            // button 491–595.
            stageText = MakeText(strip, "Stage", new Vector2(12f, 0f), new Vector2(220f, StripH),
                                 26, Color.white, TextAnchor.MiddleLeft, bold: true);
            roundText = MakeText(strip, "Round", new Vector2(236f, 0f), new Vector2(246f, StripH),
                                 20, HeaderInk, TextAnchor.MiddleCenter, bold: true);
            // Round text plus group suffix can be wider than its box; overflow keeps it on one
            // line instead of wrapping.
            roundText.horizontalOverflow = HorizontalWrapMode.Overflow;

            // The click goes through a confirmation dialog instead of leaving directly.
            MakeButton(strip, "Leave", new Vector2(491f, 4f), new Vector2(LeaveW, 36f),
                Tr.T("ออก"), new Color(0.62f, 0.2f, 0.18f, 0.96f), AskLeave).fontSize = 22;
        }

        /// <summary>ตำแหน่ง y ใต้แถบสถานะ — ใช้วางแถบถัดไปต่อลงมา</summary>
        internal float ZoneLineTop => (strip != null ? strip.anchoredPosition.y : StripPos().y)
                                    - StripH * S * Big - 6f * S;

        /// <summary>
        /// Base y comes from the "pveBanner" layout slot. During a PvE run or VIP room, the strip
        /// moves below that banner by its height plus 4. Otherwise it moves up 2. For example, y =
        /// -10 with a banner height of 40 inside a run gives -54 * S.
        /// </summary>
        private Vector2 StripPos()
        {
            float yNative = RanHudLayout.Pos("pveBanner").y;
            if (RanPveClient.InRun || RanVipRoom.InRoom)
                yNative -= RanHudLayout.Size("pveBanner").y + 4f;
            else
                yNative += 2f;
            return new Vector2(0f, yNative * S);
        }

        // -------- แผงคะแนน --------

        private float BodyH => 247f;

        /// <summary>
        /// Anchored top-right, so anchoredPosition.x is the board's right edge measured from the
        /// screen's right. The unscaled height is 34 + 247 = 281.
        /// </summary>
        private void BuildBoard()
        {
            // ▶ แผงซ้อนชั้น: ส่วนหัว(ชื่อ + ปุ่มพับ) นิ่ง  ·  ส่วนเนื้อ (ตัวเลข + รายชื่อ) ย่อได้
            board = Panel(host, "LsBoard", new Vector2(1f, 1f), new Vector2(BoardW, HeadH + BodyH));

            // The header stays visible when folded. Its Image is a raycast target so it can serve
            // as the drag handle.
            var head = new GameObject("Header", typeof(RectTransform), typeof(Image));
            head.transform.SetParent(board, false);
            var hRt = (RectTransform)head.transform;
            hRt.pivot = hRt.anchorMin = hRt.anchorMax = new Vector2(0f, 1f);
            hRt.anchoredPosition = Vector2.zero;
            hRt.sizeDelta = new Vector2(BoardW, HeadH);
            var hImg = head.GetComponent<Image>();
            hImg.color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
            hImg.raycastTarget = true;                     // ลากหัวแผง
            MakeText(hRt, "Title", new Vector2(8f, 0f), new Vector2(BoardW - 46f, HeadH),
                     19, HeaderInk, TextAnchor.MiddleLeft, bold: true)
                .text = Tr.T("ศึกผู้รอดคนสุดท้าย");
            // Flips the persisted fold flag, then applies it, so the new state is both shown now
            // and remembered.
            foldLabel = MakeButton(hRt, "Fold", new Vector2(BoardW - FoldSize - 4f, 2f),
                new Vector2(FoldSize, FoldSize), "−", new Color(1f, 1f, 1f, 0.08f),
                () => { Folded = !Folded; ApplyFold(); });
            foldLabel.fontSize = 22;

            // The body sits HeadH below the board's top, and it is the only part ApplyFold hides.
            var bodyHolder = new GameObject("Body", typeof(RectTransform));
            bodyHolder.transform.SetParent(board, false);
            body = (RectTransform)bodyHolder.transform;
            body.pivot = body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
            body.anchoredPosition = new Vector2(0f, -HeadH);
            body.sizeDelta = new Vector2(BoardW, BodyH);

            // y grows downward, because MakeText negates pos.y. Lines sit at 8, 38 and 68, the
            // rule at 100, and rows start at 104. Five rows of 27 end at 239, which fits inside
            // BodyH 247.
            float y = Pad;
            float w = BoardW - Pad * 2;
            rankLine = MakeText(body, "Rank", new Vector2(Pad, y), new Vector2(w, LineH),
                                21, Color.white, TextAnchor.MiddleLeft, bold: true);
            y += LineH;
            kdaLine = MakeText(body, "Kda", new Vector2(Pad, y), new Vector2(w, LineH),
                               19, DimInk, TextAnchor.MiddleLeft);
            y += LineH;
            advanceLine = MakeText(body, "Advance", new Vector2(Pad, y), new Vector2(w, LineH),
                                   19, PassInk, TextAnchor.MiddleLeft, bold: true);
            y += LineH;

            // เส้นคั่น แล้วรายชื่ออันดับ
            var rule = new GameObject("Rule", typeof(RectTransform), typeof(Image));
            rule.transform.SetParent(body, false);
            var rRt = (RectTransform)rule.transform;
            rRt.pivot = rRt.anchorMin = rRt.anchorMax = new Vector2(0f, 1f);
            rRt.anchoredPosition = new Vector2(Pad, -(y + 2f));
            rRt.sizeDelta = new Vector2(BoardW - Pad * 2, 1.5f);
            rule.GetComponent<Image>().color = new Color(1, 1, 1, 0.18f);
            rule.GetComponent<Image>().raycastTarget = false;
            y += 6f;

            float qy = y;
            for (int i = 0; i < TopRows; i++)
            {
                // The name column is 364 - 96 = 268 wide. The score column runs from 280 to 372,
                // right-aligned.
                topNames[i] = MakeText(body, "N" + i, new Vector2(Pad, qy),
                    new Vector2(w - 96f, RowH), 18, Color.white, TextAnchor.MiddleLeft);
                topNames[i].horizontalOverflow = HorizontalWrapMode.Overflow;
                topScores[i] = MakeText(body, "S" + i, new Vector2(BoardW - Pad - 92f, qy),
                    new Vector2(92f, RowH), 18, Color.white, TextAnchor.MiddleRight, bold: true);
                qy += RowH;
            }

            // The header is the handle that moves the whole board. DragKey also forms the
            // PlayerPrefs key that Update checks for a saved position.
            RanDraggableWindow.Attach(board, hRt, DragKey);        // ลากหัวแผงเพื่อย้ายได้
            // Applies the stored fold state, so a board folded in an earlier session opens folded
            // at header height.
            ApplyFold();                                           // โชว์/ซ่อน + ความสูงจริง
        }

        /// <summary>ตำแหน่งเริ่ม — ชิดซ้ายมินิแมพ และหลบปุ่มมุมขวาบนที่ทับกัน</summary>
        private Vector2 BoardDefaultPos()
        {
            // Works in host units, using the board's real scale S * Big. Each layout Pos is
            // treated as a right/top corner, and Pos minus Size as the left/bottom corner. x and y
            // are the board's top-right corner.
            float scale = S * Big;
            float w = BoardW * scale;
            float h = (HeadH + BodyH) * scale;
            Vector2 mmP = RanHudLayout.Pos("minimap") * S,
                    mmS = RanHudLayout.Size("minimap") * S;
            // Places the board's right edge 8*S left of the minimap's left edge, level with the
            // minimap's top.
            float x = mmP.x - mmS.x - 8f * S;                   // ชิดซ้ายมินิแมพ 8px
            float y = mmP.y;                                    // ชิดบนมินิแมพ
            // ป้าย TR ที่ทับคอลัมน์แผง ⇒ ดันแผงลงใต้ป้าย
            foreach (var k in new[] { "topup", "mall", "eventBtn" })
            {
                // Only top-right-anchored items share the board's coordinate frame, so items
                // anchored elsewhere are ignored.
                if (RanHudLayout.Get(k).anchor != "TR") continue;
                Vector2 p = RanHudLayout.Pos(k) * S, s = RanHudLayout.Size(k) * S;
                // Skips a badge lying wholly right of the board (its left edge at or past x) or
                // wholly left of it (its right edge at or before x - w). Each remaining badge
                // lowers y to 6*S under its bottom, and the lowest one wins.
                if (p.x - s.x >= x || p.x <= x - w) continue;
                y = Mathf.Min(y, p.y - s.y - 6f * S);
            }
            // ▶ ปุ่ม TR อื่นที่ทับแผงทั้งแนวนอนและแนวตั้ง ⇒ ดันแผงไปทางซ้าย
            foreach (var k in new[] { "quick", "pk" })
            {
                if (RanHudLayout.Get(k).anchor != "TR") continue;
                Vector2 p = RanHudLayout.Pos(k) * S, s = RanHudLayout.Size(k) * S;
                // Runs after the vertical shift, so y here is the already-lowered top. Only a
                // button overlapping on both axes pushes the board left, to 8*S past its left
                // edge.
                bool overlapX = p.x > x - w && p.x - s.x < x;
                bool overlapY = p.y > y - h && p.y - s.y < y;
                if (overlapX && overlapY) x = Mathf.Min(x, p.x - s.x - 8f * S);
            }
            // กันแผงหลุดจอด้านซ้าย
            if (host != null) {
                // Keeps the board's left edge at least 8 units inside the host's left. This
                // applies only once the host has a real width. With width 1280 and w = 456, x
                // stays at or above -816.
                if (host.rect.width > 100) x = Mathf.Max(x, -host.rect.width + 8f + w);
            }
            return new Vector2(x, y);
        }

        /// <summary>
        /// Changing either key resets saved drag positions or fold state, because they are looked
        /// up by name.
        /// </summary>
        private const string DragKey = "lastsurvivor1106";
        private const string PrefFolded = "Ran_LsBoard1106_Folded";
        /// <summary>
        /// Applied to the strip and board scale and to ZoneLineTop and BoardDefaultPos math. It is
        /// not applied to the result banner.
        /// </summary>
        private const float Big = 1.2f;                            // แผง 1.2 เท่า (+20%)

        /// <summary>
        /// Static and read from PlayerPrefs on each access, so the flag is shared by every
        /// instance. Each set is saved to disk immediately.
        /// </summary>
        private static bool Folded
        {
            get => PlayerPrefs.GetInt(PrefFolded, 0) != 0;
            set { PlayerPrefs.SetInt(PrefFolded, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// With the pivot at the top, shrinking sizeDelta to HeadH keeps the header in place and
        /// pulls the bottom edge up.
        /// </summary>
        private void ApplyFold()
        {
            bool folded = Folded;
            body.gameObject.SetActive(!folded);                // แสดงหรือซ่อนเนื้อแผง
            foldLabel.text = folded ? "+" : "−";               // − = ย่อ · + = ขยาย
            board.sizeDelta = new Vector2(BoardW, folded ? HeadH : HeadH + BodyH);
        }

        // -------- แผงผลรอบ --------

        private void BuildResult()
        {
            // Panel gives a top pivot, so the pivot is reset to the centre. Together with the
            // centre anchor, this places the banner 60*S above the screen centre at scale S only.
            resultPanel = Panel(host, "LsResult", new Vector2(0.5f, 0.5f),
                                new Vector2(ResultW, ResultH));
            resultPanel.pivot = new Vector2(0.5f, 0.5f);
            resultPanel.anchoredPosition = new Vector2(0f, 60f * S);
            resultBack = resultPanel.GetComponent<Image>();
            // The Image ignores raycasts and the CanvasGroup blocks none, so the banner never
            // takes clicks meant for the UI beneath.
            resultBack.raycastTarget = false;
            resultGroup = resultPanel.gameObject.AddComponent<CanvasGroup>();
            resultGroup.blocksRaycasts = false; resultGroup.interactable = false;

            // A nested Canvas with overrideSorting draws with its own order, so 32600 puts it
            // above other canvases of lower order.
            var c = resultPanel.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true; c.sortingOrder = 32600;   // เหนือ UI อื่น

            resultText = MakeText(resultPanel, "Text", new Vector2(16f, 18f),
                                  new Vector2(ResultW - 32f, 84f), 36, Color.white,
                                  TextAnchor.MiddleCenter, bold: true);
            // ▶ ข้อความยาว ⇒ ย่อฟอนต์ให้พอดีกรอบ
            resultText.resizeTextForBestFit = true;
            // Best fit shrinks long results from 36 down to 22. Anything still too tall is cut off
            // rather than spilling out of the 84-high box.
            resultText.resizeTextMinSize = 22; resultText.resizeTextMaxSize = 36;
            resultText.verticalOverflow = VerticalWrapMode.Truncate;
            resultSub = MakeText(resultPanel, "Sub", new Vector2(16f, 106f),
                                 new Vector2(ResultW - 32f, StripH), 22, DimInk,
                                 TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Kind 1 gets the pass colour and message, Kind 2 the fail pair, and any other Kind gold
        /// with the finished message. The background is the ink at 16% brightness and 0.92 alpha.
        /// </summary>
        private void OnResult(LS.Result r)
        {
            // Ignores the result if the banner has not been built yet.
            if (resultPanel == null) return;
            var ink = r.Kind == 1 ? PassInk : r.Kind == 2 ? FailInk : GoldInk;
            resultText.text = LS.ResultText(r);
            resultText.color = ink;
            resultSub.text = r.Kind == 1 ? Tr.T("พักสักครู่ แล้วสุ่มกลุ่มรอบถัดไป")
                           : r.Kind == 2 ? Tr.T("ขอบคุณที่ร่วมแข่ง - รางวัลส่งทางจดหมาย")
                           :               Tr.T("จบการแข่งขัน - รางวัลส่งทางจดหมาย");
            resultBack.color = new Color(ink.r * 0.16f, ink.g * 0.16f, ink.b * 0.16f, 0.92f);
            // Moves the banner to the end of host's children so it draws after the strip and
            // board.
            resultPanel.SetAsLastSibling();
            resultPanel.gameObject.SetActive(true);
            resultGroup.alpha = 1f;
            // Uses unscaled time, so the countdown also runs when Time.timeScale is 0.
            resultUntil = Time.unscaledTime + (r.Kind == 3 && r.Rank == 1 ? 6f : ResultSeconds);
        }

        // -------- อัปเดต --------

        private void Update()
        {
            // The client is ticked from this Update, so its state advances only while this
            // component is active.
            LS.Tick();

            if (resultPanel.gameObject.activeSelf)
            {
                // Alpha is left / 0.5, clamped to 0–1. It stays at 1 until the last half second;
                // with 0.25 s left it is 0.5.
                float left = resultUntil - Time.unscaledTime;
                if (left <= 0f)
                {
                    resultPanel.gameObject.SetActive(false);
                    // Marks the result as seen, so a later HUD's Build will not replay it.
                    LS.LastResultDone = true;
                }
                else resultGroup.alpha = Mathf.Clamp01(left / 0.5f);
            }

            bool show = LS.InArena;
            if (show != shown)
            {
                shown = show;
                strip.gameObject.SetActive(show);
                board.gameObject.SetActive(show);
                if (show)
                {
                    // Recomputed on every show, because PvE or VIP state may have changed since
                    // the strip was last placed.
                    strip.anchoredPosition = StripPos();       // ของวีไอพีอาจขยับขึ้น
                    if (!placed)
                    {
                        placed = true;
                        // ตั้งตำแหน่งเริ่มเฉพาะเมื่อยังไม่เคยย้าย (PlayerPrefs)
                        // — ไม่ทับตำแหน่งที่ผู้เล่นลากไว้
                        if (!PlayerPrefs.HasKey($"Ran_Win_{DragKey}_{GameSession.ChaNum}_x"))
                            board.anchoredPosition = BoardDefaultPos();
                    }
                    // Resets the throttle so the panels are filled on the same frame they appear.
                    nextDraw = 0f;
                }
            }
            // Draws nothing while outside the arena. Inside, it draws at most every 0.25 s of
            // unscaled time.
            if (!show || Time.unscaledTime < nextDraw) return;
            nextDraw = Time.unscaledTime + 0.25f;
            Draw();
        }

        private void Draw()
        {
            int t = LS.BoardSecondsNow;
            // Minutes and zero-padded seconds, so 125 becomes "2:05".
            string clock = $"{t / 60}:{t % 60:00}";
            switch (LS.BoardStage)
            {
                case LS.LsStage.Countdown:
                    stageText.text = Tr.T("นับถอยหลัง") + "  " + clock; stageText.color = MineInk; break;
                case LS.LsStage.Fight:
                    stageText.text = Tr.T("สู้!")       + "  " + clock; stageText.color = FailInk; break;
                case LS.LsStage.Result:
                    stageText.text = Tr.T("ผลรอบ")     + "  " + clock; stageText.color = new Color(0.55f, 0.8f, 1f); break;
                case LS.LsStage.Break:
                    stageText.text = Tr.T("พัก")        + "  " + clock; stageText.color = PassInk; break;
                default: stageText.text = clock; stageText.color = Color.white; break;
            }

            string rd = LS.BoardFinal ? Tr.T("รอบชิง")
                      : Tr.F("รอบที่ {0}", LS.BoardRound);
            // The group suffix appears only when the round is split into more than one group.
            if (LS.GroupCount > 1) rd += Tr.F(" · กลุ่ม {0}/{1}", LS.GroupIndex, LS.GroupCount);
            roundText.text = rd;

            int rank = LS.MyRank, size = LS.GroupSize;
            rankLine.text = Tr.F("อันดับ {0}/{1} · {2} คะแนน", rank, size, LS.MyScore);
            string line = Tr.F("ฆ่า {0} · ตาย {1} · ช่วย {2}", LS.Kills, LS.Deaths, LS.Assists);
            // The orange rich-text tag works because MakeText enables supportRichText.
            if (LS.MyStreak >= 3)     // ฆ่าติดกัน 3 คนขึ้นไป = โชว์
                line += "  <color=#FF8A2A>" + Tr.F("ฆ่าติดกัน {0} คน", LS.MyStreak) + "</color>";
            kdaLine.text = line;

            int adv = LS.AdvanceCount;
            // In the final, or when no advance count is given, the line shows the champion rule in
            // gold instead of a pass/fail status.
            if (LS.BoardFinal || adv <= 0)
            {
                advanceLine.text = Tr.T("รอบชิง: คะแนนสูงสุด = แชมป์");
                advanceLine.color = GoldInk;
            }
            else
            {
                // A rank of 0 or less counts as unranked and so not passing. With adv 8, rank 5
                // passes and rank 9 does not.
                bool pass = rank > 0 && rank <= adv;
                advanceLine.text = Tr.F("ท็อป {0} ผ่าน", adv)
                                 + (pass ? Tr.T(" · ตอนนี้ผ่าน") : Tr.T(" · ตอนนี้ยังไม่ผ่าน"));
                advanceLine.color = pass ? PassInk : FailInk;
            }

            var rows = LS.Top;
            for (int i = 0; i < TopRows; i++)
            {
                // When fewer scores exist than rows, the first row shows the no-score placeholder
                // and the rest are cleared. This keeps stale names from an earlier draw off the
                // board.
                if (i >= rows.Count)
                {
                    topNames[i].text = i == 0 ? Tr.T("ยังไม่มีคะแนน") : string.Empty;
                    topNames[i].color = DimInk;
                    topScores[i].text = string.Empty;
                    continue;
                }
                var r = rows[i];
                bool mine = r.ChaNum == GameSession.ChaNum;
                // Rows inside the advance cutoff are white and the rest dimmed. The player's own
                // row is highlighted whatever its position.
                bool passRow = adv > 0 && i < adv;
                // ชื่อยาวกว่า 14 ตัว ⇒ ตัดแล้วต่อด้วย …
                string nm = r.Name ?? "?";
                // Names longer than 14 characters keep their first 14 and get an ellipsis, which
                // keeps them clear of the score column.
                if (nm.Length > 14) nm = nm.Substring(0, 14) + "…";
                topNames[i].text = $"{i + 1}. {nm}";
                topNames[i].color = mine ? MineInk : (passRow ? Color.white : DimInk);
                topScores[i].text = r.Score.ToString();
                topScores[i].color = mine ? MineInk : Color.white;
            }
        }

        /// <summary>
        /// Leave runs only from the dialog's confirm action. The dialog is marked as dangerous and
        /// states that leaving eliminates the player.
        /// </summary>
        private static void AskLeave()
        {
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ออกจากสนาม"), Headline = Tr.T("ศึกผู้รอดคนสุดท้าย"),
                Change = Tr.T("ในสนาม  →  ออก"), ConfirmLabel = Tr.T("ออก (ตกรอบ)"),
                Danger = true, OnConfirm = RanLastSurvivorClient.Leave
            };
            req.Line(Tr.T("ออก = ตกรอบ กลับเข้าแข่งต่อไม่ได้"));
            req.Risk = Tr.T("ออก = ตกรอบ");
            RanConfirmDialog.Show(req);
        }

        // -------- primitives --------

        private RectTransform Panel(RectTransform parent, string name,
                                    Vector2 anchor, Vector2 size)
        {
            // The pivot takes the anchor's x but a top y, so panels hang down from their anchor.
            // LsResult is matched by name to skip the Big factor.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(anchor.x, 1f);
            rt.sizeDelta = size;
            rt.localScale = Vector3.one * (S * (name == "LsResult" ? 1f : Big));
            var img = go.GetComponent<Image>();
            img.color = PlateBack;
            img.raycastTarget = true;
            RanPartyWindowParts.Outline(rt, PlateEdge);
            return rt;
        }

        /// <summary>
        /// Returns the label's Text rather than the Button, so callers can change its font size or
        /// caption afterwards. pos.y is measured downward from the parent's top-left.
        /// </summary>
        private Text MakeButton(RectTransform parent, string name, Vector2 pos, Vector2 size,
                                string caption, Color back, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = back;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            var t = MakeText(rt, "L", Vector2.zero, size, 20, Color.white,
                             TextAnchor.MiddleCenter, bold: true);
            t.text = caption;
            return t;
        }

        /// <summary>
        /// Reads the font field, so it must be called after Build sets it. Labels ignore raycasts
        /// so they never block clicks. The 1,-1 shadow offsets each glyph down-right for contrast
        /// on the dark plates.
        /// </summary>
        private Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size,
                              int fontSize, Color ink, TextAnchor align, bool bold = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;

            var t = go.GetComponent<Text>();
            t.font = font; t.fontSize = fontSize;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align; t.color = ink;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f); sh.effectDistance = new Vector2(1f, -1f);
            return t;
        }
    }
}
