/*
 * Combines a self-running trip that walks the player to a potion-selling NPC with a HUD badge that
 * offers that trip when potions run out. Start probes the shop client and Begin sets up the trip
 * state. A hidden, persistent Runner then calls Tick every frame, and Tick re-plans at most every
 * 0.3 s: open the shop beside a visible seller, otherwise walk toward a seller position from the
 * location table, otherwise walk to an exit gate on the shortest gate route to a map with a
 * seller. RanPotionOutBadge reads bag items every 0.5 s and shows flashing red discs on the first
 * three item buttons. Tapping a disc opens a modal that either starts RanPotionTrip or buys
 * through RanPotionShopClient, and the badges stay hidden while RanPotionTrip.Active is true.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>ไปร้านยาอัตโนมัติ: เดินไปหา NPC ขายยา (ข้ามแมพผ่านประตูได้) + ยืนให้ใกล้ค่ะ
    /// พอถึงตัว NPC จริง → เปิดหน้าร้านให้เอง
    /// ยกเลิกได้: แตะจอ / เดินเอง / สถานะพัง / เกิน 5 นาที</summary>
    public static class RanPotionTrip
    {
        public static bool Active { get; private set; }

        /// <summary>
        /// Begin reads PotionNpcCrows right after the probe, so if that list is still empty, the
        /// trip ends at once with a notice.
        /// </summary>
        public static void Start()
        {
            RanPotionShopClient.Probe(null); // หาแมพ/ตำแหน่ง NPC ไว้ก่อน (ระหว่างเดิน + ตอนฟรี)
            Begin();
        }

        private static void Begin()
        {
            // With no known seller ids nothing is set up, and Active keeps whatever value it had.
            if (RanPotionShopClient.PotionNpcCrows.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่พบร้านขายยา"));
                return;
            }
            var nav = RanQuestNavigator.Instance;
            // The trip refuses to start while the quest navigator runs, because Tick would cancel
            // it on its first think anyway.
            if (nav != null && nav.IsRunning)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังเดินเควสอยู่ - หยุดเดินเควสก่อน แล้วกดไปร้านยาใหม่"));
                return;
            }
            RanBotSettings.Running = false; // ผู้เล่นสั่งเอง = บอทไม่แย่ง
            // The runner is created once and kept in a static field for all later trips;
            // DontDestroyOnLoad keeps Tick running across scene loads.
            if (runner == null)
            {
                var go = new GameObject("RanPotionTrip") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            Active = true;
            // Clears flags a previous trip may have left mid-walk or mid-gate, so the first think
            // starts planning from scratch.
            walking = waitingGate = false;
            startedAt = Time.time;
            lastMap = GameSession.MapId;
            // lastMap is set to the current map so Tick does not see a map change. Backdating
            // mapSince by AfterMapWait (2.5 s) means the post-map settle wait is already over.
            mapSince = Time.time - AfterMapWait; // กดใน map NPC อยู่แล้ว เริ่มคิดเลย
            arrivedSince = 0f;
            RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังเดินไปร้านยา... (แตะจอ/เดินเอง = ยกเลิก)"));
        }

        /// <summary>
        /// Returns early when no trip is active, so repeated calls are harmless. An empty or null
        /// reason cancels without a notice.
        /// </summary>
        public static void Cancel(string why)
        {
            if (!Active)
            {
                return;
            }
            Active = false;
            walking = waitingGate = false;
            // A value of -1 means no gate is armed, so the field is reset only when a gate was
            // armed.
            if (WorldGate.AutoEnterToMap >= 0)
            {
                WorldGate.AutoEnterToMap = -1;
            }
            RanQuestNavigator.Instance?.CancelErrand();
            if (!string.IsNullOrEmpty(why))
            {
                RanHudMobile.Instance?.ShowNotice(why);
            }
        }

        /// <summary>
        /// The timeout, knocked-down and map-change checks run every frame. Planning below them
        /// waits for the settle delay and the 0.3 s think interval.
        /// </summary>
        private static void Tick()
        {
            if (!Active)
            {
                return;
            }
            // The 300 s limit is measured from Begin, across every map crossed on the way.
            if (Time.time - startedAt > TripTimeout)
            {
                Cancel(Tr.T("ไปร้านยาไม่สำเร็จ (นานเกินไป)"));
                return;
            }
            if (GameSession.IsDown) // ล้ม = ยกเลิก
            {
                Cancel(Tr.T("ตัวละครล้ม - ยกเลิกการไปร้านยา"));
                return;
            }
            // A map change means a gate was crossed. The old errand and gate wait belonged to the
            // previous map, so both flags reset, and the gate is disarmed so it fires only once
            // per map.
            if (GameSession.MapId != lastMap)
            {
                lastMap = GameSession.MapId;
                mapSince = Time.time; // เพิ่งเปลี่ยนแมพ เกิดที่ประตูปลายทาง
                walking = waitingGate = false;
                WorldGate.AutoEnterToMap = -1; // กันค้าง ให้ผ่านแมพละ 1 เที่ยวเท่านั้น
            }
            // No planning for 2.5 s after arriving on a map, then at most one plan every 0.3 s.
            if (Time.time - mapSince < AfterMapWait || Time.time < nextThink)
            {
                return;
            }
            nextThink = Time.time + 0.3f;

            var nav = RanQuestNavigator.Instance;
            Transform mine = nav != null ? nav.PlayerTransform : null;
            // Without a navigator or player transform the trip just waits; it stays active until
            // the timeout.
            if (nav == null || mine == null)
            {
                return;
            }
            // เริ่มเดินเควส = ยกเลิกการไปร้านยา
            if (nav.IsRunning)
            {
                Cancel(Tr.T("เริ่มเดินเควส - ยกเลิกการไปร้านยา"));
                return;
            }
            if (waitingGate)
            {
                if (Time.time - gateSince > GateTimeout) // ไม่เข้าประตูสัก ~10 วิ: ค้าง แจ้งค่ะ
                {
                    Cancel(Tr.T("เข้าประตูไม่ได้ - ยกเลิกการไปร้านยา"));
                }
                return;
            }
            // The errand callbacks clear walking. When walking is false or the errand has stopped,
            // planning runs again and may issue a fresh Walk.
            bool navBusy = walking && nav.ErrandRunning;
            if (navBusy)
            {
                return; // กำลังเดินไปร้านยาอยู่
            }

            var sellers = RanPotionShopClient.PotionNpcCrows;
            Vector3 here = mine.position;

            // เห็น NPC ขายยาตัวจริง → ถึงระยะแล้วเปิดร้านให้เอง ไม่งั้นเดินเข้าไปหา
            int visibleSeller = RanCrowScan.Nearest(sellers, here, 100000f, false, Vector3.zero, 0f, out Vector3 sellerAt);
            if (visibleSeller != 0)
            {
                // Only horizontal distance counts. The arrival threshold is TalkRange + 15 = 85
                // while Walk stops at 70. For example, a seller 80 units away opens the shop, and
                // one 90 units away triggers another walk.
                Vector3 vd = sellerAt - here;
                vd.y = 0f;
                if (vd.magnitude <= TalkRange + 15f) // ถึงระยะแล้ว (เผื่อกระโดดระหว่างเดิน)
                {
                    // Active is cleared directly, not through Cancel, so no cancel notice appears
                    // and the navigator errand is not cancelled.
                    Active = false;
                    RanHudWindows.Instance?.NpcShop.OpenFor(visibleSeller);
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ถึงร้านยาแล้ว - ซื้อยาเสร็จกดเปิดบอทเองได้เลย"));
                    return;
                }
                Walk(nav, sellerAt, TalkRange);
                return;
            }

            // ---- ไม่มี NPC ที่เห็นเดินเองได้ → หา "ตำแหน่ง NPC ในเบส" ในแมพนี้ ----
            // map เดียวกัน → เดินไป พอเห็นตัวจริงรอบหน้าเปิดร้านให้
            bool npcHere = false;
            // Falls back to table positions on the current map and keeps the closest one by
            // squared horizontal distance, which avoids a square root per candidate.
            Vector3 target = Vector3.zero;
            float bestSqr = float.MaxValue;
            foreach (int id in sellers)
            {
                if (RanNpcLocationTable.TryNearest(GameSession.MapId, id, here, out Vector3 at))
                {
                    Vector3 td = at - here;
                    td.y = 0f;
                    if (td.sqrMagnitude < bestSqr)
                    {
                        bestSqr = td.sqrMagnitude;
                        target = at;
                        npcHere = true;
                    }
                }
            }

            if (npcHere)
            {
                // The table spot is within 85 units, but no seller was seen above. The first such
                // think records arrivedSince; if the seller is still unseen more than ArrivedGrace
                // (5 s) later, the trip cancels. Walk resets arrivedSince to 0.
                if (Mathf.Sqrt(bestSqr) <= TalkRange + 15f)
                {
                    if (arrivedSince <= 0f)
                    {
                        arrivedSince = Time.time;
                        return; // อยู่ระยะ: รอดูรอบหน้า
                    }
                    if (Time.time - arrivedSince > ArrivedGrace)
                    {
                        Cancel(Tr.T("ไม่พบพ่อค้ายาตรงจุดที่ควรอยู่"));
                    }
                    return;
                }
                Walk(nav, target, TalkRange);
                return;
            }

            // แมพนี้ไม่มี NPC ขายยา → ตามเส้น gate ไปแมพที่มี (แมพใกล้สุด)
            int bestMap = -1;
            // The route includes both end maps, so hops = Count - 1. Count >= 2 rules out null and
            // single-map routes. For example, [10, 12, 15] gives 2 hops, and the strict < keeps
            // the first route on a tie.
            int bestHops = int.MaxValue;
            foreach (int id in sellers)
            {
                foreach (RanNpcLocationTable.Entry e in RanNpcLocationTable.FindEverywhere(id))
                {
                    List<int> route = RanQuestNavigator.GateRoute(GameSession.MapId, e.MapId);
                    if (route != null && route.Count >= 2 && route.Count - 1 < bestHops)
                    {
                        bestHops = route.Count - 1;
                        bestMap = e.MapId;
                    }
                }
            }
            // No seller map is reachable by gates from here, so the notice points to the paid
            // instant shop instead.
            if (bestMap < 0)
            {
                Cancel(Tr.T("แมพนี้เดินไปร้านยาไม่ได้ - ลองเปิดร้านยาด่วนแทน"));
                return;
            }

            // Element [1] is the first map after the current one on the route to bestMap.
            int nextMapId = RanQuestNavigator.GateRoute(GameSession.MapId, bestMap)[1];
            RanGateTable.Gate exit = null;
            float exitDist = float.MaxValue;
            // Among exit gates whose Destinations contain nextMapId as a key, keeps the one whose
            // trigger centre is horizontally nearest.
            foreach (RanGateTable.Gate g in RanGateTable.ForMap(GameSession.MapId))
            {
                if (!g.IsExit)
                {
                    continue;
                }
                bool goesThere = false;
                foreach (KeyValuePair<int, int> d in g.Destinations)
                {
                    if (d.Key == nextMapId)
                    {
                        goesThere = true;
                    }
                }
                if (!goesThere)
                {
                    continue;
                }
                Vector3 d2 = g.Trigger.center - here;
                d2.y = 0f;
                if (d2.magnitude < exitDist)
                {
                    exitDist = d2.magnitude;
                    exit = g;
                }
            }
            // No exit gate on this map leads to nextMapId.
            if (exit == null)
            {
                Cancel(Tr.T("หาประตูไปร้านยาไม่เจอ"));
                return;
            }
            // Inside the trigger, it arms automatic entry and waits; otherwise it walks to the
            // trigger centre with stop distance 0 so the player ends up inside.
            if (InsideXZ(exit.Trigger, here))
            {
                WorldGate.AutoEnterToMap = nextMapId;
                waitingGate = true;
                gateSince = Time.time;
            }
            else
            {
                Walk(nav, exit.Trigger.center, 0f);
            }
        }

        /// <summary>
        /// BeginErrand's result decides walking. The success callback only clears walking so the
        /// next think re-plans, and the failure callback also cancels with the reason. Each walk
        /// restarts the arrival grace.
        /// </summary>
        private static void Walk(RanQuestNavigator nav, Vector3 target, float stop)
        {
            arrivedSince = 0f;
            walking = nav.BeginErrand(target, stop, () => walking = false, (why) =>
            {
                walking = false;
                Cancel(Tr.F("ยกเลิกการไปร้านยา ({0})", why));
            });
            if (!walking)
            {
                Cancel(Tr.T("เดินไปร้านยาไม่ได้ตอนนี้"));
            }
        }

        /// <summary>
        /// Checks only X and Z, with inclusive bounds, so the trigger's height never matters.
        /// </summary>
        private static bool InsideXZ(Bounds b, Vector3 p)
        {
            return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;
        }

        /// <summary>
        /// Its only job is to forward Unity's per-frame Update to the static Tick.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                Tick();
            }
        }
        private static Runner runner;
        /// <summary>
        /// All of these hold Time.time values in seconds.
        /// </summary>
        private static float startedAt, mapSince, nextThink, gateSince, arrivedSince;
        private static bool walking, waitingGate;
        private static int lastMap = -1;
        /// <summary>
        /// TalkRange is the stop distance for walks to a seller; arrival checks add 15 to it.
        /// </summary>
        private const float TalkRange = 70f;
        private const float TripTimeout = 300f;
        private const float AfterMapWait = 2.5f;
        private const float GateTimeout = 10f;
        private const float ArrivedGrace = 5f;
    }

    /// <summary>ตราบนปุ่มช่องไอเท็ม: ป้าย "หมด" บนช่องยาที่หมดแล้ว (จานแดงกระพริบ)
    /// แตะ = เลือก "เดินไปซื้อ (ฟรี)" หรือ "เปิดร้านยาทันที" (เสียเงิน 1M)</summary>
    public sealed class RanPotionOutBadge : MonoBehaviour
    {
        /// <summary>
        /// Adds the badge to the HUD's own GameObject and stores the HUD, because Update does
        /// nothing while hud is null.
        /// </summary>
        public static RanPotionOutBadge Attach(RanHudMobile hud)
        {
            var go = hud.gameObject.AddComponent<RanPotionOutBadge>();
            go.hud = hud;
            return go;
        }

        /// <summary>
        /// Built once and cached in a static field, so all badges share it. The texture is white
        /// with a soft circular alpha: alpha = clamp01(r - d + 0.5), where c = 63.5 and r = 63. A
        /// pixel at distance 62.5 gets full alpha, at 63 gets about 127, and at 63.5 gets 0.
        /// Image.color tints the white disc red.
        /// </summary>
        private static Sprite Disc()
        {
            if (disc != null)
            {
                return disc;
            }
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { name = "PotionOutDisc", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[sz * sz];
            float c = (sz - 1) * 0.5f, r = sz * 0.5f - 1f;
            for (int y = 0; y < sz; y++)
            {
                for (int x = 0; x < sz; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    byte a = (byte)(Mathf.Clamp01(r - d + 0.5f) * 255);
                    px[y * sz + x] = new Color32(255, 255, 255, a);
                }
            }
            tex.SetPixels32(px);
            // Apply(false, true) uploads without mipmaps and frees the CPU copy, leaving the
            // texture unreadable afterwards.
            tex.Apply(false, true);
            disc = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), 100f);
            return disc;
        }

        /// <summary>
        /// Every frame it builds lazily and pulses the discs; every 0.5 s of unscaled time it
        /// rescans the bag and updates badge visibility.
        /// </summary>
        private void Update()
        {
            if (hud == null)
            {
                return;
            }
            if (!built && !Build())
            {
                return; // ปุ่มยังมาไม่ครบ ลองรอบหน้า
            }
            // The 0.5 + 0.5·cos term runs from 0 to 1 once per second, so alpha swings between
            // 0.45 and 1.0. Unscaled time keeps the pulse going when timeScale is 0.
            float pulse = 0.45f + 0.55f * (0.5f + 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 2f));
            for (int i = 0; i < 3; i++) // จานแดงกระพริบ
            {
                if (discs[i] != null && discs[i].gameObject.activeInHierarchy)
                {
                    discs[i].color = new Color(0.86f, 0.1f, 0.1f, pulse);
                }
            }
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = Time.unscaledTime + 0.5f;

            // Index 0 is HP, 1 is MP and 2 is SP. An item counts only if it is a known drug, is
            // not pet food and has a positive count; one item may set several flags.
            bool[] hasHpMpSp = new bool[3];
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item row = RanItemTable.Get(it.MainId, it.SubId);
                if (row == null || !row.IsDrug || row.IsPetFood || it.Count <= 0)
                {
                    continue;
                }
                if (row.RestoresHp)
                {
                    hasHpMpSp[0] = true;
                }
                if (row.RestoresMp)
                {
                    hasHpMpSp[1] = true;
                }
                if (row.RestoresSp)
                {
                    hasHpMpSp[2] = true;
                }
            }
            // Bot thresholds, in the same HP, MP and SP order as hasHpMpSp. A non-zero threshold
            // while the bot runs forces that badge to show.
            int[] trig = { RanBotSettings.HpPercent, RanBotSettings.MpPercent, RanBotSettings.SpPercent };
            bool need = false;
            for (int i = 0; i < 3; i++)
            {
                if (hasHpMpSp[i])
                {
                    // hadBefore is static, so it is shared by all badges and this class never
                    // clears it.
                    hadBefore[i] = true; // จำไว้ตลอดรอบเปิด ถึงไม่มียาเลย ก็ยังโชว์ให้ซื้อค่ะ
                }
                // โชว์เฉพาะช่อง HP / ช่องที่เคยมียา / บอทเปิดตั้งค่าไม่ 0 — เมื่อตอนนี้ยาหมด (พอเก็บยาเข้ากระเป๋า หาย)
                bool show = (i == 0 || hadBefore[i] || (RanBotSettings.Running && trig[i] > 0)) && marks[i] != null && !hasHpMpSp[i]
                         && GameSession.ChaNum > 0 && !RanPotionTrip.Active;
                // SetActive is called only when visibility actually changes.
                if (marks[i] != null && marks[i].gameObject.activeSelf != show)
                {
                    marks[i].gameObject.SetActive(show);
                }
                if (show)
                {
                    need = true;
                }
            }
            if (need)
            {
                RanPotionShopClient.Probe(null); // อุ่น: หา NPC ขายยาไว้ก่อน แตะแล้วใช้ได้ทันทีค่ะ
            }
        }

        /// <summary>
        /// Returns false until the HUD has at least three item buttons, and Update retries next
        /// frame. A null button is skipped and its marks entry stays null, which keeps that badge
        /// hidden for good, since built is still set.
        /// </summary>
        private bool Build()
        {
            if (hud.ItemButtons.Count < 3)
            {
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                var primitiveIcon = hud.ItemButtons[i];
                if (primitiveIcon == null)
                {
                    continue;
                }
                var go = new GameObject("PotionOut", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(primitiveIcon.transform, false);
                var rt = (RectTransform)go.transform;
                // The 8%–92% anchors inset the disc inside the button.
                rt.anchorMin = new Vector2(0.08f, 0.08f);
                rt.anchorMax = new Vector2(0.92f, 0.92f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.SetAsLastSibling(); // ทับบนตัวช่อง แต่เป็น child ของปุ่ม กดโดน
                var img = go.GetComponent<Image>();
                img.sprite = Disc();
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                img.color = new Color(0.86f, 0.1f, 0.1f, 1f);
                img.raycastTarget = true;
                discs[i] = img;
                // ป้าย "หมด" สีขาว ตัวหนา กลางจาน
                var lblGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
                lblGo.transform.SetParent(rt, false);
                var lblRt = (RectTransform)lblGo.transform;
                lblRt.anchorMin = Vector2.zero;
                lblRt.anchorMax = Vector2.one;
                lblRt.offsetMin = new Vector2(2f, 2f);
                lblRt.offsetMax = new Vector2(-2f, -2f);
                var lbl = lblGo.GetComponent<Text>();
                lbl.font = RanFont.Main;
                lbl.text = Tr.T("หมด");
                lbl.fontStyle = FontStyle.Bold;
                lbl.alignment = TextAnchor.MiddleCenter;
                lbl.color = Color.white;
                lbl.resizeTextForBestFit = true;
                lbl.resizeTextMinSize = 12;
                lbl.resizeTextMaxSize = 48;
                lbl.raycastTarget = false;
                var sh = lblGo.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.8f);
                sh.effectDistance = new Vector2(2f, -2f);
                // Copies the loop index so each listener captures its own slot.
                int slot = i;
                go.GetComponent<Button>().onClick.AddListener(() => ToggleChooser(slot));
                // Badges start hidden; Update turns them on.
                go.SetActive(false);
                marks[i] = rt;
            }
            built = true;
            return true;
        }

        /// <summary>เลือกวิธีซื้อยา ระหว่าง เดินไปซื้อ (ฟรี) กับ เปิดร้านยาทันที (เสีย 1 ล้าน) —
        /// แบบหลัง: บอทหยุดก่อนเสมอ → ยิงซื้อ</summary>
        private void ToggleChooser(int slot)
        {
            // The modal is built on first use, and a tap while it is open closes it. On opening,
            // the instant button refreshes now and again when the probe calls back, and the modal
            // is moved to the front.
            if (chooser == null)
            {
                BuildChooser();
            }
            if (chooser.activeSelf)
            {
                chooser.SetActive(false);
                return;
            }
            RefreshInstant();
            RanPotionShopClient.Probe(RefreshInstant); // แตะปุ่ม = ถามข้อมูลร้านยา แล้วอัปเดตปุ่มเมื่อได้คำตอบ
            chooser.transform.SetAsLastSibling();
            chooser.SetActive(true);
        }

        /// <summary>
        /// Safe to call before the modal exists. With NpcListKnown it shows the gold button and the
        /// cost of 1,000,000; otherwise it shows grey with the "later" note.
        /// </summary>
        private void RefreshInstant()
        {
            if (instantButton == null)
            {
                return;
            }
            bool ready = RanPotionShopClient.NpcListKnown;
            instantButton.GetComponent<Image>().color = ready ? new Color(0.62f, 0.42f, 0.08f, 1f) : new Color(0.3f, 0.3f, 0.3f, 1f);
            instantText.text = ready
                ? Tr.F("เปิดร้านยาทันที\nเสียเงิน {0:N0}", 1000000L)
                : Tr.F("เปิดร้านยาทันที ({0:N0})\nใช้ได้หลังปิดปรับปรุงรอบหน้า", 1000000L);
        }

        /// <summary>
        /// The dim full-screen overlay sits under the root canvas of the first item button, or the
        /// HUD if none is found, and closes on tap. Its panel holds a title, a hint, the free
        /// button (closes the modal, then starts RanPotionTrip), the instant button and an X close
        /// button.
        /// </summary>
        private void BuildChooser()
        {
            // This is only reached from a badge tap, so Build has already seen at least three item
            // buttons.
            var canvas = hud.ItemButtons[0] != null ? hud.ItemButtons[0].GetComponentInParent<Canvas>() : null;
            Transform parent = canvas != null ? canvas.rootCanvas.transform : hud.transform;
            chooser = new GameObject("PotionChooserModal", typeof(RectTransform), typeof(Image), typeof(Button));
            chooser.transform.SetParent(parent, false);
            var overlayRt = (RectTransform)chooser.transform;
            overlayRt.anchorMin = Vector2.zero;
            overlayRt.anchorMax = Vector2.one;
            overlayRt.offsetMin = Vector2.zero;
            overlayRt.offsetMax = Vector2.zero;
            var overlay = chooser.GetComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0.55f);
            overlay.raycastTarget = true;
            var ovBtn = chooser.GetComponent<Button>();
            ovBtn.transition = Selectable.Transition.None;
            ovBtn.onClick.AddListener(() => chooser.SetActive(false)); // แตะนอกหน้าต่าง = ปิด

            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(overlayRt, false);
            var rt = (RectTransform)panelGo.transform;
            rt.anchorMin = new Vector2(0.24f, 0.24f);
            rt.anchorMax = new Vector2(0.76f, 0.76f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var panelImg = panelGo.GetComponent<Image>();
            panelImg.color = new Color(0.07f, 0.07f, 0.09f, 0.97f);
            panelImg.raycastTarget = true;
            var panelOutline = panelGo.AddComponent<Outline>();
            panelOutline.effectColor = new Color(0.78f, 0.62f, 0.3f, 1f);
            panelOutline.effectDistance = new Vector2(3f, -3f);
            Label(rt, Tr.T("ยาหมด"), new Vector2(0.05f, 0.78f), new Vector2(0.95f, 0.95f), 46, new Color(1f, 0.35f, 0.3f, 1f));
            Label(rt, Tr.T("เลือกวิธีซื้อยา (บอทหยุดก่อน ซื้อเสร็จกดเปิดบอทเอง)"), new Vector2(0.05f, 0.64f), new Vector2(0.95f, 0.78f), 28, new Color(0.9f, 0.88f, 0.8f, 1f));
            // ซ้าย: เดินไปซื้อ (ฟรี) ขวา: เปิดร้านยาทันที (เสียเงิน) มุมบน: ปิด
            ChoiceButton(rt, Tr.T("เดินไปซื้อออโต้\n(ฟรี)"), new Vector2(0.05f, 0.10f), new Vector2(0.48f, 0.58f),
                new Color(0.15f, 0.45f, 0.2f, 1f), () => { chooser.SetActive(false); RanPotionTrip.Start(); });
            // Created with empty text; RefreshInstant fills it in through instantText.
            instantButton = ChoiceButton(rt, "", new Vector2(0.52f, 0.10f), new Vector2(0.95f, 0.58f),
                new Color(0.62f, 0.42f, 0.08f, 1f), () =>
            {
                // Refused with a notice until the NPC list is known. Otherwise the bot is stopped
                // before BuyInstant is sent.
                if (!RanPotionShopClient.NpcListKnown)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ร้านยาด่วนใช้ได้หลังปิดปรับปรุงเซิร์ฟรอบหน้า - ตอนนี้เลือกเดินไปซื้อก่อนนะ"));
                    return;
                }
                chooser.SetActive(false);
                RanBotSettings.Running = false;
                RanPotionShopClient.BuyInstant();
            });
            // Picks up the label that ChoiceButton created under the instant button.
            instantText = instantButton.GetComponentInChildren<Text>();
            // ปุ่ม X มุมบน-ขวา ปิด
            ChoiceButton(rt, "X", new Vector2(0.86f, 0.80f), new Vector2(0.97f, 0.97f),
                new Color(0.35f, 0.12f, 0.12f, 1f), () => chooser.SetActive(false)).transform.GetComponent<RectTransform>().SetAsLastSibling();
            // The modal starts hidden; ToggleChooser shows it.
            chooser.SetActive(false);
        }

        /// <summary>
        /// Creates stretched, bold, centred text. size is the best-fit maximum, with a fixed
        /// minimum of 14, and the text ignores taps.
        /// </summary>
        private static void Label(RectTransform parent, string text, Vector2 min, Vector2 max, int size, Color color)
        {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.text = text;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = color;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 14;
            t.resizeTextMaxSize = size;
            t.raycastTarget = false;
        }

        /// <summary>
        /// Returns the Button so callers can keep it. The label is inset 6 by 4 pixels and ignores
        /// taps, leaving clicks to the button.
        /// </summary>
        private static Button ChoiceButton(RectTransform parent, string text, Vector2 min, Vector2 max, Color color, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject("Choice", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.GetComponent<Image>().color = color;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            var lbl = new GameObject("Text", typeof(RectTransform), typeof(Text));
            lbl.transform.SetParent(rt, false);
            var lr = (RectTransform)lbl.transform;
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            lr.offsetMin = new Vector2(6f, 4f);
            lr.offsetMax = new Vector2(-6f, -4f);
            var t = lbl.GetComponent<Text>();
            t.font = RanFont.Main;
            t.text = text;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 12;
            t.resizeTextMaxSize = 40;
            t.raycastTarget = false;
            return go.GetComponent<Button>();
        }

        private RanHudMobile hud;
        /// <summary>
        /// The shared disc sprite, created once by Disc.
        /// </summary>
        private static Sprite disc;
        private GameObject chooser;
        /// <summary>
        /// An unscaledTime mark that sets the 0.5 s spacing of bag rescans.
        /// </summary>
        private float nextCheck;
        private bool built;
        private Button instantButton;
        private Text instantText;
        /// <summary>
        /// One badge per slot, paired by index with hasHpMpSp; an entry is null until Build runs or
        /// when its button was missing.
        /// </summary>
        private readonly RectTransform[] marks = new RectTransform[3];
        private readonly Image[] discs = new Image[3];
        /// <summary>
        /// Static, so the "had this drug before" memory is shared by every badge instance.
        /// </summary>
        private static readonly bool[] hadBefore = new bool[3];
    }
}
