// File: Assets/Scripts/UI/Hud/RanQuestTracker.cs
// Component: RanQuestTracker (MonoBehaviour)
//
// A compact tracker of the quests being followed. Each block names a quest and its current
// step; tapping a title either toggles auto-navigation or opens that quest through onTap.
//
// Rows, go buttons, dividers and badges are pooled: Redraw() reuses them and only changes their
// text, colour and position. While the panel is parked in its handle, Redraw() only refreshes
// the header and the count badge and marks the body dirty for the next reopen.

using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanQuestTracker : MonoBehaviour
    {
        private RectTransform root;
        private Font font;
        private Action<int> onTap;
        private const int MaxRows = 40;

        // Pool cursors, reset at the start of every Redraw(). Every row grows DOWNWARD from its
        // own top pivot.
        private int linesUsed, gosUsed, divsUsed;
        public const int DesignTitleFont = 19;
        public const int DesignBodyFont = 18;

        private readonly List<Line> linePool = new List<Line>();
        private readonly List<GoRow> goPool = new List<GoRow>();
        private readonly List<Image> divPool = new List<Image>();

        // The body's frame edge pieces, collected in BuildList and toggled with the backdrop.
        private readonly List<Image> bodyEdges = new List<Image>();

        private RectTransform panel;
        private RectTransform body;
        private RectTransform viewport;
        private RectTransform content;
        private ScrollRect scroll;
        private Image backdrop;
        /// <summary>The header's title, showing the tracked-quest count.</summary>
        private Text headerLabel;
        private RectTransform handle;
        private CanvasGroup handleFade;
        private Text handleCount;

        // Collapsed/expanded is remembered across sessions.
        private const string CollapsedKey = "Ran_Quest_Collapsed";

        // Slide progress, 0 = expanded, 1 = collapsed, animated toward slideTarget rather than
        // snapping. Starts at the persisted state so a restored tracker does not animate from 0.
        private float slide, slideTarget;

        // Set whenever a Redraw() had to be skipped because the tracker was parked. Checked on
        // reopen so the tracker catches up on changes it missed.
        private bool dirty;

        // How many tracked quests actually have content, fed to the handle's count badge and the
        // header by RefreshChrome so they update even while the body rows are skipped.
        private int trackedCount;

        public static RanQuestTracker Attach(Transform canvas, Action<int> onTap)
        {
            var go = new GameObject("QuestTracker", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            // AddComponent runs OnEnable straight away, before root, content and the chrome exist,
            // so that first Redraw returns at its guard. The explicit Redraw after BuildChrome is
            // the one that fills the list.
            var tracker = go.AddComponent<RanQuestTracker>();
            // Instance is set before the first Redraw and the dock's ApplyState, so anything they
            // reach already sees this tracker.
            Instance = tracker;
            tracker.root = go.GetComponent<RectTransform>();
            // Anchor and position come from the table, not these literals.
            tracker.root.anchorMin = tracker.root.anchorMax = RanHudLayout.AnchorOf("questTracker");
            // The pivot matches the anchor, so the layout position offsets from the same screen
            // corner the tracker is pinned to.
            tracker.root.pivot = tracker.root.anchorMin;
            tracker.root.anchoredPosition = RanHudLayout.Pos("questTracker");
            tracker.root.sizeDelta = new Vector2(Design.Width, 204f);
            tracker.onTap = onTap;
            tracker.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            tracker.Isolate();
            tracker.BuildChrome();
            tracker.Redraw();
            RanHudPanelDock.Instance?.ApplyState();
            RanHudMobile.RegisterLate(tracker.root, "questFrame", "กรอบเควส");
            return tracker;
        }

        /// <summary>The tracker panel, set by Attach.</summary>
        public static RanQuestTracker Instance { get; private set; }

        /// <summary>Whether the panel currently shows rather than collapsed to its handle. The item
        /// stack restores THIS - not <c>gameObject.activeSelf</c>, which is always true.</summary>
        public bool PanelShown => slideTarget < 0.5f;

        // The whole tracker collapses into its handle.
        public void ShowPanel(bool on) => SetCollapsed(!on);

        private void OnDestroy()
        {
            // Only clears the static if it still points here, so a tracker attached later keeps
            // its registration.
            if (Instance == this) Instance = null;
        }

        // Own canvas with sorting override at order 100, plus a GraphicRaycaster so its buttons
        // receive clicks.
        private void Isolate()
        {
            var canvas = gameObject.GetComponent<Canvas>();
            // Reuses an existing Canvas so calling this twice does not add a second one.
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            // A nested canvas with override sorting draws by its own order, here 100, above
            // lower-ordered canvases.
            canvas.overrideSorting = true;
            canvas.sortingOrder = Design.CanvasOrder;
            // A nested Canvas needs its own GraphicRaycaster for its buttons to get pointer
            // events.
            if (gameObject.GetComponent<GraphicRaycaster>() == null)
                gameObject.AddComponent<GraphicRaycaster>();
        }

        private void OnEnable()
        {
            // Paired with the unsubscribes in OnDisable, so the static events never keep a
            // disabled tracker. The Redraw here catches up on changes made while it was off.
            RanUnityClient.World.RanQuestState.Changed += Redraw;
            RanUnityClient.World.RanQuestNavigator.Changed += Redraw;
            Redraw();
        }

        private void OnDisable()
        {
            RanUnityClient.World.RanQuestState.Changed -= Redraw;
            RanUnityClient.World.RanQuestNavigator.Changed -= Redraw;
        }

        private static bool Collapsed
        {
            get => PlayerPrefs.GetInt(CollapsedKey, 0) != 0;
            // Saved on every write, so the state survives the process ending before a normal
            // PlayerPrefs flush.
            set { PlayerPrefs.SetInt(CollapsedKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // ---- Chrome ----------------------------------------------------------------
        // Built once, before the pools below are ever populated, so the scroll content exists
        // when the first row is made. Rows parent into `content`; this runs first.
        private void BuildChrome()
        {
            panel = Node(root, "Panel", Vector2.zero, new Vector2(Design.Width, 204f));

            BuildHeader();
            BuildList();
            BuildHandle();

            slideTarget = Collapsed ? 1f : 0f;
            slide = slideTarget;
            ApplySlide();
        }

        private const float BadgeW = 52f;
        private const float BadgeH = 16f;
        private int badgesUsed;

        // The header bar: quest title on the left and a collapse chevron on the right. Tapping
        // the bar collapses the tracker into its handle.
        private void BuildHeader()
        {
            var go = new GameObject("Header", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(Design.Width, Design.HeaderH);
            var bg = go.GetComponent<Image>();
            bg.color = Design.HeaderFill;
            bg.raycastTarget = true;
            // As with the body frame, the coded outline is drawn only when no skin art was
            // applied.
            if (!RanHudSkin.SkinButton(bg, false, 1f)) RanPartyWindowParts.Outline(rect, Design.FrameEdge);

            headerLabel = HeaderText(rect, "Title", TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.68f));
            var chevron = HeaderText(rect, "Hint", TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.68f, 0.75f));
            chevron.text = "◂";

            var btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => SetCollapsed(true));
        }

        private Text HeaderText(RectTransform parent, string name, TextAnchor align, Color ink)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f, 0f);
            rect.offsetMax = new Vector2(-6f, 0f);
            var text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = DesignTitleFont;
            text.fontStyle = FontStyle.Bold;
            text.alignment = align;
            text.color = ink;
            text.raycastTarget = false;
            return text;
        }

        // The scrolling list of quest rows (the "Body"), so a long quest list scrolls INSIDE the
        // panel rather than growing without bound.
        private void BuildList()
        {
            var go = new GameObject("Body", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            body = go.GetComponent<RectTransform>();
            body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
            body.pivot = new Vector2(0f, 1f);
            body.anchoredPosition = new Vector2(0f, -Design.HeaderH);
            body.sizeDelta = new Vector2(Design.Width, Design.ListH + 12f);
            backdrop = go.GetComponent<Image>();
            backdrop.color = Design.Backdrop;
            backdrop.raycastTarget = false;

            // With frame art the skinned backdrop carries the border; only the coded fallback
            // draws an Outline, so the two never stack into one heavier line.
            if (RanHudSkin.SkinFrame(backdrop, 1.5f))
            {
                backdrop.color = new Color(1f, 1f, 1f, 0.9f);
            }
            else
            {
                RanPartyWindowParts.Outline(body, Design.FrameEdge);
            }

            // Collect the frame EDGE pieces before the Viewport and Scrollbar are parented into
            // `body`, so Redraw can hide them together with the backdrop when the list is empty.
            bodyEdges.Clear();
            foreach (Transform child in body)
            {
                if (child.name == "Edge") bodyEdges.Add(child.GetComponent<Image>());
            }

            var viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewportGo.transform.SetParent(body, false);
            viewport = viewportGo.GetComponent<RectTransform>();
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(6f, 6f);
            // The right inset of 14 leaves room for the 6-wide scrollbar set 2 from the edge, plus
            // the 6 margin used on the other sides.
            viewport.offsetMax = new Vector2(-14f, -6f);
            var viewportImage = viewportGo.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            // A clear but raycast-on image lets drags in the gaps between rows reach the
            // ScrollRect.
            viewportImage.raycastTarget = true;

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewport, false);
            content = contentGo.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, Design.ListH);

            var barRect = BuildScrollbar(out var bar);
            scroll = viewportGo.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.elasticity = 0.08f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.12f;
            scroll.scrollSensitivity = 20f;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Keeps the scrollbar as the body's last child, so it draws above the viewport and its
            // rows.
            if (barRect != null) barRect.SetAsLastSibling();
        }

        // Thin scrollbar drawn at the body's right edge.
        private RectTransform BuildScrollbar(out Scrollbar bar)
        {
            var go = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            go.transform.SetParent(body, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-2f, 0f);
            rect.sizeDelta = new Vector2(6f, -12f);
            var track = go.GetComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.45f);

            var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(rect, false);
            var handleRect = handleGo.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = new Vector2(1f, 1f);
            handleRect.offsetMax = new Vector2(-1f, -1f);
            var handleImage = handleGo.GetComponent<Image>();
            handleImage.color = new Color(0.78f, 0.8f, 0.84f, 0.95f);

            bar = go.GetComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handleRect;
            bar.targetGraphic = handleImage;
            bar.transition = Selectable.Transition.None;
            return rect;
        }

        // Collapsed state: a single handle icon (quest icon + a count badge of tracked quests)
        // that reopens the tracker.
        private void BuildHandle()
        {
            var go = new GameObject("Handle", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(root, false);
            handle = go.GetComponent<RectTransform>();
            handle.anchorMin = handle.anchorMax = new Vector2(0f, 1f);
            handle.pivot = new Vector2(0f, 1f);
            // Supplied art draws at a 59.139782px box with a 7.569891px bleed offset so its
            // transparent margin sits inward; the fallback is a plain 44px handle.
            var parentRect = root.parent as RectTransform;
            // Before layout the parent can report no width. 1920 is then assumed so the scale
            // still has an input.
            var viewportWidth = parentRect != null && parentRect.rect.width > 1f ? parentRect.rect.width : RanUiScale.DesignWidth;
            // The HUD scale is floored at 0.5 so the handle never drops below half size.
            var scale = Mathf.Max(0.5f, RanUiScale.HudScale(viewportWidth));
            var haveArt = RanMenuIcons.IsSuppliedArt("quest");
            var size = (haveArt ? Design.HandleBox : Design.HandleSize) * scale;
            var artBleed = haveArt ? Design.HandleBleed * scale : 0f;
            handle.sizeDelta = new Vector2(size, size);
            // Shifts the handle up and left by the bleed, so the art's transparent margin hangs
            // outside the anchor corner. The fallback has no bleed.
            handle.anchoredPosition = new Vector2(-artBleed, artBleed);
            handleFade = go.GetComponent<CanvasGroup>();

            // The plate is the no-art fallback's body; with supplied art it is left out.
            if (!haveArt)
            {
                var plate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
                plate.transform.SetParent(handle, false);
                var prect = plate.GetComponent<RectTransform>();
                prect.anchorMin = Vector2.zero;
                prect.anchorMax = Vector2.one;
                prect.offsetMin = prect.offsetMax = Vector2.zero;
                var pimg = plate.GetComponent<Image>();
                pimg.sprite = RanHudSkin.Button;
                pimg.color = new Color(1f, 1f, 1f, 0.85f);
                pimg.raycastTarget = false;
            }

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(handle, false);
            var irect = iconGo.GetComponent<RectTransform>();
            irect.anchorMin = Vector2.zero;
            irect.anchorMax = Vector2.one;
            // Inset only over the fallback plate; supplied art fills the handle.
            var iconInset = haveArt ? 0f : 8f;
            irect.offsetMin = new Vector2(iconInset, iconInset);
            irect.offsetMax = new Vector2(-iconInset, -iconInset);
            var icon = iconGo.GetComponent<Image>();
            icon.sprite = RanMenuIcons.Get("quest");
            icon.preserveAspect = true;
            icon.raycastTarget = true;

            var badge = new GameObject("Count", typeof(RectTransform), typeof(Text));
            badge.transform.SetParent(handle, false);
            var brect = badge.GetComponent<RectTransform>();
            brect.anchorMin = brect.anchorMax = new Vector2(1f, 0f);
            brect.pivot = new Vector2(1f, 0f);
            // The count moves in by the same bleed, so it stays on the visible art rather than its
            // transparent margin.
            brect.anchoredPosition = new Vector2(2f - artBleed, -2f + artBleed);
            brect.sizeDelta = new Vector2(16f, 14f);
            handleCount = badge.GetComponent<Text>();
            handleCount.font = font;
            handleCount.fontSize = 13;
            handleCount.fontStyle = FontStyle.Bold;
            handleCount.alignment = TextAnchor.MiddleRight;
            handleCount.color = new Color(1f, 0.92f, 0.68f);
            handleCount.horizontalOverflow = HorizontalWrapMode.Overflow;
            handleCount.raycastTarget = false;
            Shadowed(badge);

            // The click target is the icon, not the handle root; the plate and the count have
            // raycasts off so they do not block it.
            var button = icon.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => SetCollapsed(false));
        }

        // Dark drop shadow under text for readability.
        private static void Shadowed(GameObject go)
        {
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
        }

        private static RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// The preference and the target are written before the catch-up Redraw. With slideTarget
        /// still at 1 the Parked check would pass again and the skipped redraw would be skipped a
        /// second time.
        /// </summary>
        private void SetCollapsed(bool value)
        {
            Collapsed = value;
            slideTarget = value ? 1f : 0f;
            // A redraw that was skipped while parked must run now that the tracker is open.
            if (!value && dirty) Redraw();
        }

        private void Update()
        {
            // MoveTowards lands exactly on the target, so the exact comparison stops the updates
            // once the slide finishes.
            if (slide == slideTarget) return;
            // Unscaled time keeps the slide moving while Time.timeScale is 0. A full 0..1 move
            // takes SlideSeconds, 0.18 s.
            slide = Mathf.MoveTowards(slide, slideTarget, Time.unscaledDeltaTime / Design.SlideSeconds);
            ApplySlide();
        }

        // Slides the panel left toward `HiddenX` and fades the handle in as it goes; the handle
        // stays hidden while a panel dock is present.
        private void ApplySlide()
        {
            var eased = Mathf.SmoothStep(0f, 1f, slide);
            if (panel != null)
            {
                panel.anchoredPosition = new Vector2(Mathf.Lerp(0f, Design.HiddenX, eased), 0f);
                // The panel is deactivated only once it is fully parked, so its raycasts and
                // rebuilds stop while it is off screen.
                var showPanel = eased < 0.999f;
                if (panel.gameObject.activeSelf != showPanel) panel.gameObject.SetActive(showPanel);
            }
            if (handle != null)
            {
                // While a panel dock exists the handle is never shown, even when collapsed.
                var showHandle = eased > 0.001f && RanHudPanelDock.Instance == null;
                if (handle.gameObject.activeSelf != showHandle) handle.gameObject.SetActive(showHandle);
                // The handle fades in along the same eased curve the panel slides on.
                if (handleFade != null) handleFade.alpha = eased;
            }
        }

        /// <summary>True once the panel is parked in its handle; Redraw then only refreshes the
        /// header and the count badge.</summary>
        private bool Parked => slide >= 1f && slideTarget >= 1f;

        private void RefreshChrome()
        {
            if (headerLabel != null)
                headerLabel.text = Tr.T("ภารกิจ")
                    + (trackedCount > 0 ? $" ({trackedCount})" : string.Empty);
            if (handleCount != null) handleCount.text = trackedCount > 0 ? trackedCount.ToString() : string.Empty;
        }

        /// <summary>Whether the tracked quest's CURRENT step is complete: every requirement the
        /// step has is met, and it has at least one. Reads the state only, so the badge shows
        /// pending-report without acting on it.</summary>
        private static bool StepSatisfied(RanQuestState.Prog prog, RanQuestTable.Step step)
        {
            // A missing progress record, missing step progress or missing step counts as not done,
            // so no done badge.
            if (prog?.StepProg == null || step == null) return false;
            var sp = prog.StepProg;
            var any = false;
            if (step.NeedsQItem) { if (!sp.QItem) return false; any = true; }
            if (step.NeedsMobKill) { if (!sp.MobAll) return false; any = true; }
            if (step.NeedsTalk) { if (!sp.Talk) return false; any = true; }
            if (step.NeedsReach) { if (!sp.Reach) return false; any = true; }
            if (step.NeedsLevel) { if (!sp.Level) return false; any = true; }
            // A step with no requirements reports false, so it never shows as done.
            return any;
        }

        // Status badge beside a quest title: done (current step complete) or in progress (the
        // quest being navigated), so a report-ready quest is told apart without opening the journal.
        private static readonly Color BadgeDone = new Color(0.20f, 0.58f, 0.30f, 0.95f);
        private static readonly Color BadgeDoing = new Color(1f, 0.75f, 0.45f, 0.95f);

        private void AddBadge(float y, bool done, bool active)
        {
            // A quest that is neither done nor being navigated takes no pool slot. When both
            // apply, the done colour and text win.
            if (!done && !active) return;
            var (img, txt) = badgesUsed < badgePool.Count ? badgePool[badgesUsed] : MakeBadge();
            badgesUsed++;
            img.gameObject.SetActive(true);
            // The badge spans x 176..228, ending at the row width, and y - 4 centres its 16-unit
            // height in the 24-unit title line.
            img.rectTransform.anchoredPosition = new Vector2(176f, y - 4f);
            img.color = done ? BadgeDone : BadgeDoing;
            txt.text = done ? Tr.T("เสร็จ") : Tr.T("กำลังทำ");
        }

        private (Image img, Text txt) MakeBadge()
        {
            var go = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(content, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(BadgeW, BadgeH);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            var tgo = new GameObject("T", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(rect, false);
            var trect = tgo.GetComponent<RectTransform>();
            trect.anchorMin = Vector2.zero;
            trect.anchorMax = Vector2.one;
            trect.offsetMin = trect.offsetMax = Vector2.zero;
            var txt = tgo.GetComponent<Text>();
            txt.font = font;
            txt.fontSize = 11;
            txt.fontStyle = FontStyle.Bold;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            txt.raycastTarget = false;
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            var entry = (img, txt);
            badgePool.Add(entry);
            return entry;
        }

        private int CountTracked()
        {
            var n = 0;
            foreach (var id in RanQuestState.Tracked)
            {
                var prog = RanQuestState.FindProc(id);
                if (prog?.Quest != null) n++;
            }
            return n;
        }

        private void Redraw()
        {
            // Guards against Redraw before Attach has built the chrome: OnEnable fires inside
            // AddComponent, and rows parent into `content`.
            if (root == null || content == null) return;

            if (Parked)
            {
                // Nothing reads a row while the panel is parked in its handle, so skip the
                // whole body rebuild - but keep the count badge and the header current.
                dirty = true;
                trackedCount = CountTracked();
                RefreshChrome();
                return;
            }
            dirty = false;
            linesUsed = 0;
            gosUsed = 0;
            divsUsed = 0;

            float y = 0f;
            int rows = 0, active = 0;
            badgesUsed = 0;
            foreach (var id in RanQuestState.Tracked)
            {
                // MaxRows caps lines, not quests. A title and its step lines all count, so the
                // list stops after 40 lines even in the middle of the tracked set.
                if (rows >= MaxRows) break;
                var prog = RanQuestState.FindProc(id);
                if (prog == null) continue;
                var quest = prog.Quest;
                if (quest == null) continue;
                var step = prog.CurrentStep;

                // One block per quest: a divider, then the quest title, then its current step.
                // Quests whose detail cannot be read are skipped.
                if (active > 0) { AddDivider(y - 5f); y -= 10f; }
                // Captured per quest so the closures keep THIS row's id.
                var questId = id;
                // rowY is taken before AddLine moves y down, so the go button and the badge line
                // up with the top of the title line. Between quests the divider sits at y - 5, the
                // middle of the 10-unit gap that follows.
                var rowY = y;
                var script = 0;
                // With auto-navigation on tap enabled and a navigator present, tapping the title
                // toggles travel. Otherwise it hands the id to onTap.
                AddLine(quest.title + " ", ref y, title: true, tap: () =>
                {
                    if (RanUnityClient.World.RanQuestNavigator.AutoNavOnTap
                        && RanUnityClient.World.RanQuestNavigator.Instance != null)
                        RanUnityClient.World.RanQuestNavigator.Toggle(questId);
                    else
                        onTap?.Invoke(questId);
                });
                AddGoButton(questId, rowY);
                AddBadge(rowY, StepSatisfied(prog, step), RanQuestNavigator.ActiveQuestId == questId);
                rows++; active++;
                script++;

                // At most two lines per quest, the title included.
                const int maxScript = 2;
                // The title already used one of the two script slots, so at most one step line
                // follows. Items take it before mob kills, and the plain step title only shows
                // when the step needs neither.
                if (step != null)
                {
                    if (step.NeedsQItem)
                    {
                        foreach (var g in step.mobGen)
                        {
                            if (rows >= MaxRows || script >= maxScript) break;
                            // With no stored name, the item is looked up by splitting the id: low
                            // 16 bits as the first argument, the bits above as the second. An id
                            // of 0x00020005 asks for (5, 2). If the table has no match, the raw id
                            // is shown as text.
                            var itemName = string.IsNullOrEmpty(g.itemName)
                                ? (RanItemTable.Get((int)(g.itemId & 0xFFFF), unchecked((int)(g.itemId >> 16)))?.Name ?? g.itemId.ToString())
                                : g.itemName;
                            AddLine(string.Format("{0}:{1} {2}/{3}",
                                RanGameWord.Get("QUEST_HELPER_TEXT", 1), itemName,
                                prog.CountItem(g.itemId), g.num), ref y, title: false, tap: null);
                            rows++; script++;
                        }
                    }

                    if (step.NeedsMobKill && rows < MaxRows && script < maxScript)
                    {
                        var mob = !string.IsNullOrEmpty(step.mobName) ? step.mobName : "?";
                        AddLine(string.Format("{0}:{1} {2}/{3}",
                            RanGameWord.Get("QUEST_HELPER_TEXT", 1), mob,
                            prog.StepProg.NumMob, step.mobKillNum),
                            ref y, title: false, tap: null);
                        rows++; script++;
                    }

                    if (!step.NeedsQItem && !step.NeedsMobKill && rows < MaxRows && script < maxScript
                        && !string.IsNullOrEmpty(step.title))
                    {
                        AddLine(RanGameWord.Get("QUEST_HELPER_TEXT", 1) + ":" + step.title,
                            ref y, title: false, tap: null);
                        rows++; script++;
                    }
                }
            }

            // Pooled objects past this redraw's cursors are hidden, not destroyed, so a shorter
            // list keeps them for later.
            for (int i = linesUsed; i < linePool.Count; i++) linePool[i].Go.SetActive(false);
            for (int i = gosUsed; i < goPool.Count; i++) goPool[i].Go.SetActive(false);
            for (int i = divsUsed; i < divPool.Count; i++) divPool[i].gameObject.SetActive(false);
            for (int i = badgesUsed; i < badgePool.Count; i++) badgePool[i].img.gameObject.SetActive(false);
            // Only quests that produced a block count. When the list is cut at MaxRows, quests
            // past the cap are not counted here.
            trackedCount = active;

            // Size the panel from the actual content, clamped to the scroll window.
            var contentH = -y;
            // Content height is how far y moved. Two quests, each with a title and one step, give
            // 24 + 24 + 10 + 24 + 24 = 106.
            if (content != null) content.sizeDelta = new Vector2(0f, contentH);
            // The window is clamped to 24..ListH. 106 gives a 118 body (6 inset top and bottom)
            // and a 28 + 106 + 12 = 146 panel. Four such quests give 222, so the window is clamped
            // to 164 and the rest scrolls. An empty list still keeps a 24-unit body.
            var listH = Mathf.Clamp(contentH, 24f, Design.ListH);
            if (body != null) body.sizeDelta = new Vector2(Design.Width, listH + 12f);
            if (panel != null) panel.sizeDelta = new Vector2(Design.Width, Design.HeaderH + listH + 12f);
            // No quests means no row to frame, so the backdrop and its edges are hidden too.
            if (backdrop != null) backdrop.enabled = active > 0;
            foreach (var edge in bodyEdges)
            {
                if (edge != null) edge.enabled = active > 0;
            }
            RefreshChrome();
        }

        private readonly List<(Image img, Text txt)> badgePool = new List<(Image img, Text txt)>();

        // ---- Label helpers --------------------------------------------------------------
        // Each row grows DOWNWARD from its own top pivot.
        private void AddDivider(float y)
        {
            // Reuses the next pooled divider or makes one. The cursor is reset at the start of
            // each Redraw.
            var d = divsUsed < divPool.Count ? divPool[divsUsed] : MakeDivider();
            divsUsed++;
            d.gameObject.SetActive(true);
            d.rectTransform.anchoredPosition = new Vector2(0f, y);
        }

        /// <summary>Thin rule between quest blocks.</summary>
        private Image MakeDivider()
        {
            var go = new GameObject("Divider", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(content, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            // A 0.5 vertical pivot centres the 1-unit rule on the given y.
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(Design.ContentW, 1f);
            var img = go.GetComponent<Image>();
            img.color = Design.DividerInk;
            img.raycastTarget = false;
            divPool.Add(img);
            return img;
        }

        /// <summary>Pooled start/stop button: tapping it toggles that quest's auto-navigation, so
        /// any quest - not just the single active one - can be travelled to directly.</summary>
        private void AddGoButton(int questId, float y)
        {
            var navigating = RanQuestNavigator.ActiveQuestId == questId;
            var row = gosUsed < goPool.Count ? goPool[gosUsed] : MakeGoRow();
            gosUsed++;
            row.Go.SetActive(true);
            // x 234 puts the 46-wide button at 234..280, the content width, just past the 228-wide
            // text row. y - 1 centres its 18-unit height in the line.
            row.Rect.anchoredPosition = new Vector2(234f, y - 1f);
            // Amber face with dark ink while navigating, plain face with light ink otherwise.
            row.Face.color = navigating ? new Color(1f, 0.75f, 0.45f) : Color.white;
            row.Label.color = navigating ? new Color(0.2f, 0.1f, 0f) : new Color(0.95f, 0.95f, 0.97f);
            row.Label.text = navigating ? Tr.T("■ หยุด") : Tr.T("▶ ไป");
            // Pooled buttons keep listeners from the previous redraw, so they are cleared before
            // this quest's toggle is added. Otherwise one tap would toggle several quests.
            row.Button.onClick.RemoveAllListeners();
            row.Button.onClick.AddListener(() =>
                RanUnityClient.World.RanQuestNavigator.Toggle(questId));
        }

        private GoRow MakeGoRow()
        {
            var row = new GoRow();
            row.Go = new GameObject("Go", typeof(RectTransform), typeof(Image));
            row.Go.transform.SetParent(content, false);
            row.Rect = row.Go.GetComponent<RectTransform>();
            row.Rect.anchorMin = row.Rect.anchorMax = new Vector2(0f, 1f);
            row.Rect.pivot = new Vector2(0f, 1f);
            row.Rect.sizeDelta = new Vector2(Design.GoW, Design.GoH);
            row.Face = row.Go.GetComponent<Image>();
            row.Face.sprite = RanHudSkin.RectButton;
            row.Face.type = Image.Type.Sliced;
            row.Face.raycastTarget = true;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(row.Rect, false);
            var lr = labelGo.GetComponent<RectTransform>();
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            lr.offsetMin = lr.offsetMax = Vector2.zero;
            row.Label = labelGo.GetComponent<Text>();
            row.Label.font = font;
            row.Label.fontSize = 12;
            row.Label.fontStyle = FontStyle.Bold;
            row.Label.alignment = TextAnchor.MiddleCenter;
            row.Label.raycastTarget = false;

            row.Button = row.Go.AddComponent<Button>();
            row.Button.transition = Selectable.Transition.None;
            goPool.Add(row);
            return row;
        }

        /// <summary>Cuts <paramref name="words"/> down with a trailing ellipsis until it fits
        /// <paramref name="maxWidth"/> in <paramref name="label"/>.</summary>
        private static string Fit(Text label, string words, float maxWidth)
        {
            // A null label, empty text or a width of 1 or less returns the words unchanged without
            // measuring.
            if (label == null || string.IsNullOrEmpty(words) || maxWidth <= 1f) return words;
            label.text = words;
            // Measuring sets label.text as a side effect; the caller assigns the returned string
            // right after.
            if (label.preferredWidth <= maxWidth) return words;
            int lo = 0, hi = words.Length;
            while (lo < hi)
            {
                // Binary search for the longest prefix that still fits with the ellipsis. `lo`
                // always holds a length known to fit, or 0. Rounding `mid` up makes each pass move
                // `lo` or `hi`, so the loop ends. For 10 characters the first probe is 5, then 8
                // or 2, and so on.
                int mid = (lo + hi + 1) / 2;
                label.text = words.Substring(0, mid) + "…";
                if (label.preferredWidth <= maxWidth) lo = mid;
                else hi = mid - 1;
            }
            // When not even one character fits beside the ellipsis, the line shows the ellipsis
            // alone.
            return lo > 0 ? words.Substring(0, lo) + "…" : "…";
        }

        private void AddLine(string words, ref float y, bool title, Action tap)
        {
            var line = linesUsed < linePool.Count ? linePool[linesUsed] : MakeLine();
            linesUsed++;
            line.Go.SetActive(true);
            line.Go.name = title ? "Title" : "Line";
            line.Rect.anchoredPosition = new Vector2(0f, y);
            line.Text.fontSize = title ? DesignTitleFont : DesignBodyFont;
            line.Text.fontStyle = title ? FontStyle.Bold : FontStyle.Normal;
            line.Text.color = title ? Design.TitleInk : Design.BodyInk;
            line.Text.text = Fit(line.Text, words, line.Rect.sizeDelta.x);
            // The text is the button's only graphic, so it only catches clicks on lines that have
            // a tap. Step lines let clicks through to the scroll view.
            line.Text.raycastTarget = tap != null;
            // Same reason as the go button: a reused line must not keep an earlier quest's tap.
            line.Button.onClick.RemoveAllListeners();
            line.Button.enabled = tap != null;
            if (tap != null) line.Button.onClick.AddListener(() => tap());
            // Every line, title or step, takes the same LineH of 24 regardless of its font size.
            y -= Design.LineH;
        }

        private Line MakeLine()
        {
            var line = new Line();
            line.Go = new GameObject("Line", typeof(RectTransform), typeof(Text));
            line.Go.transform.SetParent(content, false);
            line.Rect = line.Go.GetComponent<RectTransform>();
            line.Rect.anchorMin = line.Rect.anchorMax = new Vector2(0f, 1f);
            line.Rect.pivot = new Vector2(0f, 1f);
            line.Rect.sizeDelta = new Vector2(Design.RowW, Design.LineH);
            line.Text = line.Go.GetComponent<Text>();
            line.Text.font = font;
            line.Text.alignment = TextAnchor.MiddleLeft;
            line.Text.color = Design.BodyInk;
            line.Text.horizontalOverflow = HorizontalWrapMode.Overflow;
            line.Text.verticalOverflow = VerticalWrapMode.Overflow;
            Shadowed(line.Go);
            line.Button = line.Go.AddComponent<Button>();
            line.Button.transition = Selectable.Transition.None;
            linePool.Add(line);
            return line;
        }

        private sealed class Line
        {
            public GameObject Go;
            public RectTransform Rect;
            public Text Text;
            public Button Button;
        }

        private sealed class GoRow
        {
            public GameObject Go;
            public RectTransform Rect;
            public Image Face;
            public Text Label;
            public Button Button;
        }

        /// <summary>The tracker's layout and colour tokens, in one place so a skin pass can
        /// re-tint the whole widget from this block alone. Sizes are canvas units.</summary>
        private static class Design
        {
            public const float Width = 300f;

            public const int TitleFont = 19;
            public const int BodyFont = 18;

            // Content height follows the row count, clamped to the scroll window.
            public const float LineH = 24f;
            public const float Pad = 6f;
            public const float GoW = 46f;
            public const float GoH = 18f;
            public const float HeaderH = 28f;
            public const float QuestGap = 10f;
            public const int RowsPerQuest = 2; // title + current step
            /// <summary>
            /// 24 × 2 + 10 = 58.
            /// </summary>
            public const float BlockH = LineH * RowsPerQuest + QuestGap; // 58 per quest
            public const int VisibleQuests = 3;
            public const float ListH = 164f;
            public const float ScrollW = 8f;
            /// <summary>
            /// 300 - 2 × 6 - 8.
            /// </summary>
            public const float ContentW = Width - Pad * 2 - ScrollW; // 280
            public const float RowW = 228f;
            // Handle sizes.
            public const float HandleSize = 44f; // missing-art fallback only
            public const float HandleArtFill = 0.744f;
            public const float HandleBox = 59.139782f;
            public const float HandleBleed = 7.569891f;
            // The slide and the tracker's canvas order.
            public const float SlideSeconds = 0.18f;
            public const int CanvasOrder = 100;
            public static readonly Vector2 Pos = new Vector2(14f, -232f);
            // Clears the left edge with margin.
            public static readonly float HiddenX = -(Pos.x + Width + 12f);

            public static readonly Color Backdrop = new Color(0.05f, 0.055f, 0.07f, 0.88f);
            public static readonly Color HeaderFill = new Color(0.1f, 0.11f, 0.13f, 0.92f);
            public static readonly Color FrameEdge = new Color(0.55f, 0.57f, 0.62f, 1f);
            public static readonly Color TitleInk = new Color(1f, 0.84f, 0.42f);
            public static readonly Color BodyInk = new Color(0.88f, 0.92f, 0.97f);
            public static readonly Color DividerInk = new Color(1f, 1f, 1f, 0.17f);
        }
    }
}
