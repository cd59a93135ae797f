using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;
using RanUnityClient.Network;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The in-game HUD for phone / tablet (Windows keeps its keyboard <see cref="RanHud"/>): an English
    /// rendering of the game's <c>RanMobile/GameHud.xml</c> laid out for touch.
    ///
    /// Every action is a plain event. The HUD knows nothing about networking or the inventory; the scene
    /// wires it, which keeps this class reusable if the UI is ever driven from a touch layer instead.
    /// </summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        // ------------------------------------------------------------- Public --
        public static RanHudMobile Instance { get; private set; }

        /// <summary>
        /// Show or hide the gate doors (the little arch icons on the HUD) that lead to the event hall.
        /// Only the icons go — the rest of the HUD keeps its place.
        /// </summary>
        public void SetEventDoorsVisible(bool on)
        {
            foreach (GameObject door in eventDoors)
            {
                // Destroyed entries are skipped, and only doors whose state differs are touched.
                if (door != null && door.activeSelf != on) door.SetActive(on);
            }
        }

        public event Action AttackPressed;
        public event Action<int> SkillPressed;
        public event Action<int> ItemPressed;
        public event Action<int> CardPressed;
        public event Action<int> CardLongPressed;
        public event Action MenuPressed;
        public event Action BagPressed;
        public event Action PartyPressed;
        public event Action SkillsPressed;
        public event Action ClubPressed;
        public event Action FriendPressed;
        public event Action EmotePressed;
        public event Action VehiclePressed;
        public event Action PetPressed;
        public event Action MailPressed;
        public event Action VitalsPressed;
        public event Action QuestPressed;
        public event Action QuickSlotsPressed;
        public event Action MinimapPressed;
        public event Action PickupPressed;
        public event Action AutoPressed;
        public event Action TargetPressed;
        public event Action PagePressed;
        public event Action<int> PageSelected;
        public event Action ArmSwapPressed;
        public event Action SkillPageToggled;
        public event Action<bool> RunToggled;
        public event Action<string> ChatSubmitted;

        public VirtualJoystick Joystick { get; private set; }
        public RawImage MinimapImage { get; private set; }
        public RectTransform MinimapArea { get; private set; }
        public RectTransform MinimapPlayerDot { get; private set; }
        public RectTransform ClockArea { get; private set; }
        public RanHudButton AttackButton { get; private set; }
        public IReadOnlyList<RanHudButton> SkillButtons => skillButtons;
        public Text SkillPageText { get; private set; }
        public IReadOnlyList<RanHudButton> ItemButtons => itemButtons;
        public IReadOnlyList<RanHudButton> CardButtons => cardButtons;
        public IReadOnlyDictionary<string, RanHudButton> Buttons => buttons;
        public int Channel { get; set; }
        public bool IsRunning => running;

        // One bar per resource: HP, MP, SP, CP and the thin EXP strip.
        private RanHudButton armSwapButton;   // transient button above the weapon action buttons (Swap Arms)
        private Bar hpBar, mpBar, spBar, expBar, cpBar;
        private GameObject cpRow;            // CP shows only while the character is awakened
        private Text levelText, pingText, fpsText, clockText, coordText;
        private Text ammoText;                // "<current>/<reserve>", shown while the weapon takes ammo
        private Text bonusLabel;              // bonus-time label (rich text)
        private Image bonusFill;              // the X-EXP burst gauge
        private Sprite bonusFillCharge, bonusFillBuster; // gauge art for the charge / buster phases when present
        private GameObject bonusRoot;
        private GameObject chatPanel;                // the rich log + input panel (the Chat slot); chat_bg skinned
        private Text chatPeek;               // newest lines over the world while the panel is folded (textured only)
        private const int ChatPeekLines = 3; // ...and how many
        private GameObject chatTabRow;               // chat_channel_bt + the chat_tap_bt tabs
        private GameObject chatInputRow;             // chat_in + mail + block + deleteall + sub_chattype_1 + bt_enter
        private RectTransform chatScrollView;        // the log's Scroll View
        private RectTransform chatScrollbarRect;     // chat_bar2 thumb shown on top of the engine bar
        private float chatLogTop, chatLogBottom;     // log band top/bottom from the panel top edge
        private bool chatComposing;                  // chat_on: the panel holds the tapped input (keyboard focus pending)
        private bool chatComposeOffPending;          // the compose exit waits one frame so a submit's own defocus can't undo it
        private RectTransform chatPanelRect;         // the panel's own node (for XML panel_size / anchor overrides)
        private Text chatHeightLabel;                // live panel height / max while dragging
        private const int ChatSegmentChars = 1200;   // a long tab gets split into several log rows

        private InputField chatInput;
        private ScrollRect chatScroll;
        private RectTransform chatContent;
        private Scrollbar chatScrollbar;
        private RanHudButton pickupButton;   // appears by the stick only while there is a nearby drop
        private RanHudButton walkButton;
        private RanHudButton runButton;

        /// <summary>Last non-zero disable reason shown in the world, so notices don't spam on each heartbeat.</summary>
        private int lastPkReasonShown;
        private bool running;

        // FPS is measured here rather than handed in: the HUD is the consumer, and a caller computing it would
        // have to know that this readout wants a one-second average rather than an instantaneous rate.
        private float fpsAccum;
        private int fpsFrames;

        // ------------------------------------------------------------ A clock? --
        // The device clock, sampled on its own schedule.
        private float clockNextSample;
        private string clockMapName;

        private Font font;

        // Minimap: alpha of a painted map, and the zoom range.
        private const float MinimapTint = 0.3f;
        private const float MinMinimapZoom = 1f;
        private const float MaxMinimapZoom = 8f;
        private const float DefaultMinimapZoom = 3f;
        private const float MinimapZoomStep = 1.5f;

        private RectTransform hudRoot;

        // Target bar (name, red fill, percent).
        private RectTransform targetBar;
        private Text targetName;
        private Image targetFill;
        private RectTransform targetFillRect;
        private Text targetPct;

        private RanHudButton vehicleButton;
        private RanHudButton pkButton;
        private bool lastPkModeShown;
        private bool pkUsesArt;
        private bool minimapUvSet;

        // Chat history belongs to one character (account + character number).
        private static string chatOwner;
        /// <summary>
        /// Chat history keeps 50 lines.
        /// </summary>
        private const int ChatBacklog = 50;
        private int chatTab;
        private bool chatTabsExpanded;
        private RanHudButton chatTabExpandButton;
        private const float ChatTabGap = 4f;
        private const float ChatTabExpandW = 44f;
        public const string AnnounceHex = "FFD24A";
        private bool chatLogDirty;
        private GameObject whisperBadge;
        private Text whisperBadgeText;
        private int unreadWhispers;
        private Text chatButtonLabel;

        private Text noticeText;
        private float noticeLeft;
        private const float NoticeSeconds = 2.4f;
        private const float NoticeFade = 0.7f;

        private RectTransform minimapRect;
        private GameObject channelDropdown;
        private Text channelButtonText;
        private RanHudButton gridButton;
        /// <summary>
        /// A press held this long (0.45 s) counts as a long press, as for CardLongPressed.
        /// </summary>
        private const float LongPressSeconds = 0.45f;
        private Text mailBadge;
        private RanHudButton autoButton;
        private Text autoLabel;
        private Image autoFace;
        private Text chatTypeLabel;
        /// <summary>
        /// At most one chat send every 2 seconds; nextChatSendAt holds the earliest next time.
        /// </summary>
        private const float ChatSendCooldown = 2f;
        private float nextChatSendAt;
        private const int WorldCanvasOrder = 100;

        void Awake()
        {
            // The phone runs landscape ONLY (project owner: the portrait UI was removed — the app never used
            // it). Pin the policy at the earliest point.
            Screen.autorotateToPortrait = false;               // <c>portrait = OFF</c>
            Screen.autorotateToPortraitUpsideDown = false;     // <c>portraitUpsideDown = OFF</c>
            // Both landscape sides are allowed, but the autorotate flags only take effect while
            // orientation is AutoRotation; the fixed LandscapeLeft below holds the screen to that
            // side.
            Screen.autorotateToLandscapeLeft = true;           // landscape (left OR right hand) stay usable
            Screen.autorotateToLandscapeRight = true;
            Screen.orientation = ScreenOrientation.LandscapeLeft; // the forced default
        }

        public static RanHudMobile Create(Transform canvas)
        {
            // Chat history is kept only while the SAME character plays; another account/character starts empty.
            string who = RanUnityClient.Network.GameSession.Account + "#" + RanUnityClient.Network.GameSession.ChaNum;
            // chatOwner is static, so the history survives a HUD rebuild for the same
            // account#character and is wiped only when that key changes.
            if (chatOwner != who) { ResetChatHistory(); chatOwner = who; }
            // One layout on every device, scaled by RanUiScale from the 1920-wide design.
            var go = new GameObject("RanHudMobile", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var hud = go.AddComponent<RanHudMobile>();
            hud.Build(rt);
            // Instance is assigned only after Build returns.
            Instance = hud;
            // Send the inspect-privacy setting once the HUD is in the world.
            RanInspectPrivacy.SendToServer();
            return hud;
        }

        private void Build(RectTransform root)
        {
            // Falls back to the OS Arial at size 14 when no main font is loaded.
            font = RanFont.Main
                   ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // Sizing: this HUD is laid out on a 1920-wide design (the prototype's coordinates), and
            // RanUiScale is the ONE rule for putting that on a screen; the parent canvas width drives it.
            var parentRect = root.parent as RectTransform;
            // Without a RectTransform parent, the 1920 design width is assumed, which gives the
            // unscaled layout.
            float w =
                (parentRect != null ? parentRect.rect.width : RanUiScale.DesignWidth);
            scale = RanUiScale.HudScale(w);

            // Everything this HUD builds goes through RanUiTheme (the per-class font/colour/sprite defaults), so
            // ITS scope has to be "HUD", not whatever ran last. Restored after, so the previous scope resumes intact.
            string previousScope = RanUiTheme.Scope;
            RanUiTheme.Scope = "HUD";
            // The finally restores the previous theme scope even if a builder throws, so a failed
            // build cannot leave "HUD" as the scope for unrelated UI.
            try
            {
                BuildAll(root);
            }
            finally
            {
                RanUiTheme.Scope = previousScope;
            }

            hudRoot = root;
            ApplySafeArea();
        }

        /// <summary>
        /// Clamp the HUD to the phone's visible (safe) area, in design units, so the whole HUD moves inward
        /// together. Does nothing while the safe area is unchanged.
        /// </summary>
        private void ApplySafeArea()
        {
            // Before Build has stored the root there is nothing to inset.
            if (hudRoot == null) return;
            Rect safeArea = Screen.safeArea;
            // Comparing with the last applied rect makes repeated calls cheap and keeps the
            // offsets from being recomputed when nothing moved.
            if (safeArea == appliedSafeArea) return;
            appliedSafeArea = safeArea;

            var parent = hudRoot.parent as RectTransform;
            // Screen.width is floored at 1 so the division below can never be by zero.
            float canvasW = Mathf.Max(1f, Screen.width);
            float designW = parent != null ? parent.rect.width : canvasW;
            float uiPerPixel = designW / canvasW;
            // uiPerPixel turns screen pixels into design units. With a 2400 px screen under a
            // 1920-wide canvas it is 0.8, so a 100 px left notch becomes an 80-unit inset. Each
            // side is capped at 12% of the design width (230.4 units at 1920), so an extreme safe
            // area cannot squeeze the HUD to nothing.
            float safeLeft = Mathf.Max(0f, safeArea.xMin) * uiPerPixel;
            float safeRight = Mathf.Max(0f, canvasW - safeArea.xMax) * uiPerPixel;
            float cap = designW * 0.12f;
            safeLeft = Mathf.Min(safeLeft, cap);
            safeRight = Mathf.Min(safeRight, cap);
            // Only the horizontal offsets change; the vertical offsets are carried over as they
            // are.
            hudRoot.offsetMin = new Vector2(safeLeft, hudRoot.offsetMin.y);
            hudRoot.offsetMax = new Vector2(-safeRight, hudRoot.offsetMax.y);
        }

        private void BuildAll(RectTransform root)
        {
            // Children are added in build order, and later siblings draw over earlier ones and
            // take raycasts first. That is why the skill wheel comes before the bottom strip and
            // the stick comes after it.
            BuildVitals(root);         // bars above the action area
            BuildNetworkReadouts(root); // ping / fps / clock
            BuildTopRight(root);       // floating chat / menu / inventory buttons
            BuildQuickSlotOpener(root);
            BuildSystemButtons(root);  // the right-hand system menu
            BuildSkillWheel(root);     // behind the bottom strip so the thumb targets win
            BuildBottomStrip(root);
            BuildStick(root);          // the shared virtual stick
            BuildTargetBar(root);
            BuildChat(root);
            RanQuestionItemDisplay.Create(root);
            RanBuffBar.Create(root, scale);
            RanPartyHudBar.Create(root, scale);
            RanEventBadge.Create(root);
            RanWarLuckyBanner.Create(root, scale);
            RanWarScoreboard.Create(root);
            RanTyrannyHud.Create(root, scale);
            RanWarBoardHud.Create(root, scale);
            RanLastSurvivorHud.Create(root, scale);
            RanDominateHud.Create(root, scale);
            // Runtime editing overlay (HUD Editor).
            RanHudPanelDock.Create(root, scale);
            RanVehicleBar.Create(root, scale, Layout.EnergyIconPos, 44f, 44f);
            RanPetBar.Create(root, scale, Layout.PetIconPos);
            // Anything built AFTER this line registers itself late via RegisterLate at its own build site.
            RegisterLayoutElements(root);
        }

        /// <summary>
        /// Register every built HUD element (call LAST in BuildAll): each entry maps a live
        /// <see cref="RectTransform"/> to a layout id, so the HUD editor can move, roll back and reset it.
        /// </summary>
        private void RegisterLayoutElements(RectTransform root)
        {
            // Helpers over the buttons dict (created/owned by the builders above).
            RectTransform B(string id)
            {
                // A missing id or a destroyed button yields null rather than throwing.
                return buttons.TryGetValue(id, out RanHudButton b) && b != null
                    ? b.transform as RectTransform
                    : null;
            }
            RectTransform OwnedByRoot(RectTransform rt)
            {
                // Only nodes parented directly to root join the vitals cluster; anything parented
                // elsewhere gives null and is left out.
                return rt != null && rt.parent == root ? rt : null;
            }

            // ---- Single-element registrations ----------------------------------
            // Vitals, CP, level plate and the vehicle / pet bars move together as one cluster.
            RanHudLayoutElement.Wrap("vitals", "หลอดเลือด/เลเวล", scale,
                root.Find("Vitals") as RectTransform,
                OwnedByRoot(cpRow != null ? (RectTransform)cpRow.transform : null),
                root.Find("LevelPlate") as RectTransform,
                OwnedByRoot(RanVehicleBar.Instance != null ? (RectTransform)RanVehicleBar.Instance.transform : null),
                OwnedByRoot(RanPetBar.Instance != null ? (RectTransform)RanPetBar.Instance.transform : null));
            if (RanBuffBar.Instance != null)
                RanHudLayoutElement.Register((RectTransform)RanBuffBar.Instance.transform, "buffBar", "แถบบัฟ", scale);
            if (MinimapArea != null)
            {
                RanHudLayoutElement.Register(MinimapArea, "minimap", "มินิแมพ", scale);
            }
            RanHudLayoutElement.Wrap("menu", "เมนู", scale, B("menu"));
            RanHudLayoutElement.Wrap("quest", "เควส", scale, B("quest"));
            RanHudLayoutElement.Wrap("bag", "กระเป๋า", scale, B("bag"));
            RanHudLayoutElement.Wrap("doors", "เติม/ช็อป/กิจกรรม", scale,
                B("hud_topup"), B("hud_mall"), B("hud_event"));
            RanHudLayoutElement.Wrap("quickslots", "ช่องลัด", scale, B("quickslots"));
            RanHudLayoutElement.Wrap("pk", "PK", scale, B("pk"));
            if (bonusRoot != null)
                RanHudLayoutElement.Register((RectTransform)bonusRoot.transform, "bonus", "หลอดโบนัสไทม์", scale);

            // Each skill button and each skill page button is its own element.
            for (int i = 0; i < skillButtons.Count; i++)
                RanHudLayoutElement.Wrap("skill" + i, "ปุ่มสกิล " + (i + 1), scale, B("skill" + i));
            // Page layout ids and button ids are 1-based ("page1"), unlike skill ids, which start
            // at 0.
            for (int i = 0; i < PageButtons.Count; i++)
                RanHudLayoutElement.Wrap("skillPage" + (i + 1), "ปุ่มหน้าสกิล " + (i + 1), scale, B("page" + (i + 1)));
            RanHudLayoutElement.Wrap("attack", "ปุ่มโจมตี", scale, B("attack"));
            RanHudLayoutElement.Wrap("items", "ช่องยา", scale,
                B("item0"), B("item1"), B("item2"), B("item3"));
            RanHudLayoutElement.Wrap("cards", "ช่องบัตร", scale, B("card0"), B("card1"), B("card2"));

            // Mail: the macro button.
            RanHudLayoutElement.Wrap("mail", "เมล", scale, B("macro"));
            RanHudLayoutElement.Wrap("auto", "ออโต้", scale, B("auto"));
            RanHudLayoutElement.Wrap("chatBtn", "ปุ่มแชท", scale, B("chat"));
            RanHudLayoutElement.Wrap("quickChat", "ปุ่มแชทด่วน", scale, B("quickChat"));
            RanHudLayoutElement.Wrap("targetBtn", "เลือกเป้า", scale, B("target"));
            if (B("voice") != null)
                RanHudLayoutElement.Wrap("voice", "ปุ่มไมค์ (คุยเสียง)", scale, B("voice"));
            if (B("voiceSpk") != null)
                RanHudLayoutElement.Wrap("voiceSpk", "ปุ่มลำโพง (ฟังเสียงคุย)", scale, B("voiceSpk"));

            // Joystick: move the Hint children to ride the stick, then register the stick itself.
            if (Joystick != null)
            {
                // The Hint children are collected first and moved afterwards, because reparenting
                // while enumerating root would change the child list being walked. SetParent with
                // true keeps their world position, so they stay put on screen but follow the stick
                // from then on.
                var hints = new List<Transform>();
                foreach (Transform ch in root)
                    if (ch.name == "Hint") hints.Add(ch);
                foreach (var ch in hints) ch.SetParent(Joystick.transform, true);
                RanHudLayoutElement.Register((RectTransform)Joystick.transform, "stick", "จอยเดิน", scale);
            }
            RanHudLayoutElement.Wrap("moveButtons", "เดิน/วิ่ง/ขี่", scale, B("walk"), B("run"), B("vehicle"));
            RanHudLayoutElement.Wrap("pickup", "เก็บของ", scale, B("pickup"));
            // Targeting-dock chips.
            if (RanHudPanelDock.Instance != null)
            {
                var dock = RanHudPanelDock.Instance.transform;
                RanHudLayoutElement.Register(dock.Find("dockQuest") as RectTransform, "dockQuest", "ปุ่มเควส", scale);
                RanHudLayoutElement.Register(dock.Find("dockParty") as RectTransform, "dockParty", "ปุ่มปาร์ตี้", scale);
                RanHudLayoutElement.Register(dock.Find("dockTarget") as RectTransform, "dockTarget", "ปุ่มเลือกเป้า", scale);
            }
            // The target-list panel.
            if (RanTargetListPanel.Instance != null)
                RanHudLayoutElement.Register((RectTransform)RanTargetListPanel.Instance.transform, "targetList", "แผงเลือกเป้า", scale);
            if (chatPanel != null)
            {
                RanHudLayoutElement.Register((RectTransform)chatPanel.transform, "chat", "กรอบแชท", scale);
            }
            if (RanPartyHudBar.Instance != null)
            {
                // One draggable chip behind the stacked party bars.
                RanHudLayoutElement.Register((RectTransform)RanPartyHudBar.Instance.transform, "partyFrame", "กรอบปาร์ตี้", scale);
            }

            if (targetBar != null)
                RanHudLayoutElement.Register(targetBar, "targetBar", "แถบเป้าหมาย", scale);
        }

        /// <summary>
        /// Register a HUD element built OUTSIDE <see cref="RegisterLayoutElements"/> (late builds follow the
        /// sibling convention — a one-line call right after the element's own Create).
        /// </summary>
        public static void RegisterLate(RectTransform rt, string id, string caption)
        {
            // Does nothing before a HUD exists or for a null transform; the scale comes from the
            // live instance.
            if (rt == null || Instance == null) return;
            RanHudLayoutElement.Register(rt, id, caption, Instance.scale);
        }

        public void SetTarget(string name, int hp, int maxHp, bool showPercent = true)
        {
            if (targetBar == null) return;
            // Null or empty name hides the bar and skips all other updates.
            bool on = !string.IsNullOrEmpty(name);
            targetBar.gameObject.SetActive(on);
            if (!on) return;

            if (targetName != null) targetName.text = name;
            if (targetFillRect != null)
            {
                // maxHp ≤ 0 gives an empty bar rather than a division by zero; hp above max is
                // clamped to full.
                float frac = maxHp > 0 ? Mathf.Clamp01((float)hp / maxHp) : 0f;
                // Grow the fill via anchorMax (x from 0 → frac) so the red bar fills LEFT → RIGHT while the
                // left inset stays.
                Vector2 max = targetFillRect.anchorMax;
                // Only anchorMax.x moves. The 2-unit offsets set in BuildTargetBar stay, so the
                // inset is kept at every fraction.
                targetFillRect.anchorMax = new Vector2(frac, max.y);
                // At frac 0 the fill's offsets would give it a negative width, so it is disabled
                // instead.
                if (targetFill != null) targetFill.enabled = frac > 0f;
            }
            if (targetPct != null)
            {
                // showPercent = false → omit the "#.#%" line.
                int pctC = !showPercent || maxHp <= 0
                    ? -1
                    : (hp >= maxHp
                        ? 1000
                        : (hp <= 0
                            ? 0
                            : Mathf.Clamp((int)((long)hp * 1000 / maxHp), 1, 999)));
                // pctC is the percent in tenths, or -1 when hidden (showPercent off or maxHp ≤ 0).
                // The long cast keeps hp * 1000 from overflowing int for large pools. A living
                // target is clamped to 1–999, so it never reads 0.0% or 100% until it really is
                // empty or full. For hp 1 of 100000, 1000/100000 is 0, clamped up to 1, shown as
                // "0.1%". For hp 99999 of 100000 the value is 999, shown as "99.9%". For 456 the
                // text is 45 + "." + 6 = "45.6%". Text is rebuilt only when the tenth changes.
                if (pctC != targetPctShown)
                {
                    targetPctShown = pctC;
                    targetPct.enabled = pctC >= 0;
                    if (pctC >= 0)
                        targetPct.text = pctC == 1000
                            ? "100%"
                            : (pctC / 10) + "." + (pctC % 10) + "%";
                }
            }
        }

        /// <summary>Hide the target bar (no target or dead).</summary>
        public void ClearTarget()
        {
            // A null name is the hide path of SetTarget.
            SetTarget(null, 0, 0);
        }

        /// <summary>
        /// The non-modal target bar: nothing selected ⇒ hidden; <see cref="SetTarget"/> with a name shows it;
        /// an empty name hides it. Built once, hidden until a target exists.
        /// </summary>
        private void BuildTargetBar(RectTransform root)
        {
            targetBar = Node(root, "TargetBar",
                new Vector2(0.5f, 1f), Layout.TargetPos, Layout.TargetSize);
            targetName = Label(targetBar, string.Empty, 24, TextAnchor.LowerCenter,
                                Color.white, new Vector2(0f, 22f), new Vector2(Layout.TargetSize.x, 30f),
                                BottomCentre, new Vector2(0.5f, 0f));
            targetName.fontStyle = FontStyle.Bold;
            Shadowed(targetName);

            var track = Node(targetBar, "Track",
                BottomCentre, new Vector2(0f, 2f), new Vector2(Layout.TargetSize.x, 16f));
            var trackImg = track.gameObject.AddComponent<Image>();
            trackImg.color = new Color(0f, 0f, 0f, 0.62f);
            trackImg.raycastTarget = false;

            var fillRect = Node(track, "Fill",
                BottomLeft, Vector2.zero, new Vector2(Layout.TargetSize.x, 16f));
            // The fill stretches over the track with a 2-unit inset on every side; SetTarget later
            // shrinks it from the right.
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);
            targetFillRect = fillRect;
            targetFill = fillRect.gameObject.AddComponent<Image>();
            targetFill.color = new Color(0.82f, 0.16f, 0.16f, 0.95f);
            targetFill.type = Image.Type.Simple;
            targetFill.raycastTarget = false;

            targetPct = Label(track, string.Empty, 13, TextAnchor.MiddleCenter,
                                Color.white, Vector2.zero, new Vector2(Layout.TargetSize.x, 16f),
                                new Vector2(0.5f, 0.5f));
            targetPct.fontStyle = FontStyle.Bold;
            Shadowed(targetPct);
            targetPct.enabled = false; // the HP percent waits for measured health

            // Status row above the bar.
            RanTargetStatusRow.Create(targetBar, scale, font);
            // Hidden until SetTarget receives a name.
            targetBar.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // The client events are static, so a destroyed HUD must unsubscribe or it would keep
            // being called.
            RanVehicleClient.Changed -= RefreshVehicleButton;
            RanFriendClient.Changed -= OnFriendListChanged;
            // Cleared only when this is still the current instance, so destroying an old HUD
            // cannot unset a newer one.
            if (Instance == this) Instance = null;
        }

        /// <summary>Retint the vehicle chip: it shows only while the character owns a board, and reads
        /// "ขี่"/"ลง" by the riding state the server pushed back.</summary>
        private void RefreshVehicleButton()
        {
            if (vehicleButton == null) return;
            bool own = RanVehicleClient.HasVehicle;
            vehicleButton.gameObject.SetActive(own);
            if (vehicleButton.Label != null)
                vehicleButton.Label.text = RanVehicleClient.IsRiding ? Tr.T("ลง") : Tr.T("ขี่");
        }

        // ------------------------------------------------------- setters ------
        // Labels carry "current/max" itself rather than the caller building a string: only the HUD knows its own
        // format.
        static string OverMax(int current, int max) => $"{current}/{max}";

        public void SetHp(int current, int max) => hpBar?.Set(current, max, OverMax(current, max));
        public void SetCp(int current, int max)
        {
            // The CP bar appears on the first update and stays.
            if (cpRow == null) return;
            // No method shown here hides the row again; it stays on once CP has been set.
            if (!cpRow.activeSelf) cpRow.SetActive(true);
            cpBar?.Set(current, max, OverMax(current, max));
        }

        public void SetMp(int current, int max) => mpBar?.Set(current, max, OverMax(current, max));
        public void SetSp(int current, int max) => spBar?.Set(current, max, OverMax(current, max));

        /// <summary>EXP as a 0–1 fraction, labelled as a percentage.</summary>
        public void SetExp(float fraction) => expBar?.Set(fraction, 1f, $"{Mathf.Clamp01(fraction) * 100f:0.00}%");

        public void SetLevel(int level) { if (levelText != null) levelText.text = level.ToString(); }

        public void SetPing(int milliseconds)
        {
            if (pingText == null) return;
            pingText.text = $"{milliseconds}ms";
            // 150 ms and below uses the good colour; anything slower uses the bad one.
            pingText.color = milliseconds <= 150 ? Palette.PingGood : Palette.PingBad;
        }

        // FPS and Clock drive themselves by default: any call to either setter stops the automatic sampler.
        public void SetFps(int fps)
        {
            // No method shown here turns AutoFps back on, so one call hands the readout to the
            // caller for good.
            AutoFps = false; // a caller with real numbers takes over
            if (fpsText != null) fpsText.text = $"{fps}FPS";
        }

        public void SetClock(string text)
        {
            // Same as SetFps: after one call the clock no longer samples itself.
            AutoClock = false;
            if (clockText != null) clockText.text = text;
        }

        public void SetCoords(int x, int y)
        {
            if (coordText != null) coordText.text = $"{x} / {y}";
        }

        /// <summary>Loadout ammo: <c>"4/16"</c> current/reserve; an empty text hides the readout.</summary>
        public void SetAmmo(string text)
        {
            if (ammoText == null) return;
            ammoText.text = text ?? string.Empty;
            // Null and empty both clear the text and hide the readout.
            ammoText.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Ammo readout WITH a colour, for the tinted ammo states (full, not full, invalid, empty).
        /// </summary>
        public void SetAmmo(string text, Color color)
        {
            SetAmmo(text);
            // The colour is applied even when the text hides the readout.
            if (ammoText != null) ammoText.color = color;
        }

        /// <summary>The bonus-time gauge as a 0–1 fraction.</summary>
        public void SetBonusGauge(float fraction)
        {
            // Out-of-range fractions are clamped to 0–1.
            if (bonusFill != null) bonusFill.fillAmount = Mathf.Clamp01(fraction);
        }

        public void SetBonusLabel(string richText)
        {
            if (bonusLabel != null) bonusLabel.text = richText;
        }

        public void SetBonusVisible(bool on)
        {
            // Touches the object only when the state differs.
            if (bonusRoot != null && bonusRoot.activeSelf != on) bonusRoot.SetActive(on);
        }

        /// <summary>Skin the bonus gauge for the charge or buster phase; flat stand-in colours while the
        /// art is missing.</summary>
        public void SetBonusPhase(bool buster)
        {
            if (bonusFill == null) return;
            Sprite art = buster ? bonusFillBuster : bonusFillCharge;
            // The art path swaps only the sprite and leaves the colour alone; the fallback path
            // sets only the colour.
            if (art != null)
            {
                bonusFill.sprite = art;
                return;
            }
            // Stand-ins only: charge = muted green, buster = warm danger red. Not source colors.
            bonusFill.color = buster
                ? new Color(0.88f, 0.47f, 0.40f, 0.95f)
                : new Color(0.58f, 0.80f, 0.52f, 0.95f);
        }

        public void SetMinimap(Texture2D texture)
        {
            if (MinimapImage == null) return;
            MinimapImage.texture = texture;
            // A null clears to the flat placeholder rather than leaving the previous map painted.
            MinimapImage.color = texture != null
                ? new Color(1f, 1f, 1f, MinimapTint)
                : new Color(0.09f, 0.1f, 0.12f, 0.9f);
            // Re-crops around the stored player UV, so the player stays centred on the new
            // texture.
            ApplyMinimapView(); // a new map must KEEP the player at the center
        }

        /// <summary>The player's position on the map (UV); the view is re-cropped around it.</summary>
        public void SetMinimapUv(Vector2 uv)
        {
            // Suppressed ONLY after a first paint has established the crop.
            if (minimapUvSet && (uv - minimapUv).sqrMagnitude < 1e-12f)
                return;
            minimapUvSet = true;
            minimapUv = uv;
            ApplyMinimapView();
        }

        /// <summary>
        /// Turn the arrow to the facing (degrees, the engine's Y rotation). Only the arrow moves — the map
        /// under it stays put, which is what makes it an indicator rather than a rotated picture.
        /// </summary>
        public void SetMinimapFacing(float yawDegrees)
        {
            if (MinimapPlayerDot == null) return;
            // Turns under one degree are ignored. DeltaAngle handles the wrap, so 359° to 1°
            // counts as 2°.
            if (Mathf.Abs(Mathf.DeltaAngle(yawDegrees, minimapFacing)) < 1f) return;
            minimapFacing = yawDegrees;
            // The sign is flipped because a positive UI Z rotation turns counter-clockwise, while
            // a positive engine Y yaw turns clockwise seen from above.
            MinimapPlayerDot.localRotation = Quaternion.Euler(0f, 0f, -yawDegrees);
        }

        /// <summary>War flags → minimap dots (position as UV, colour per flag); null hides them.</summary>
        public void SetWarDots(List<(Vector2 uv, Color col)> dots)
        {
            int nLen = dots != null ? dots.Count : 0;
            // A null list counts as zero dots, so null with no dots shown returns without a
            // refresh.
            if (nLen == warUvs.Count)
            {
                // Unchanged flags: skip the minimap refresh.
                bool sameFlags = true;
                for (int zz = 0; zz < nLen; zz++)
                {
                    // A dot counts as changed if its colour differs or it moved more than 1e-6 in
                    // UV.
                    if (dots[zz].col != warUvs[zz].Item2 || (dots[zz].uv - warUvs[zz].Item1).sqrMagnitude > 1e-12f)
                    {
                        sameFlags = false;
                        break;
                    }
                }
                if (sameFlags) return;
            }

            warUvs.Clear();
            // The tuples are copied into warUvs, so later edits to the caller's list are not seen.
            if (dots != null) warUvs.AddRange(dots);
            ApplyMinimapView();
        }
    }
}
