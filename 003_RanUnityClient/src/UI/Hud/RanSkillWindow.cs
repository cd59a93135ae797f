/*
 * Builds and runs the character sheet's skill window as one lazily created instance. Build lays
 * out a title strip, four page tabs, a scrolling skill list and a footer, then SelectTab draws the
 * first page. Refresh works out the points spent per tab and the points left, filters and sorts
 * the current page's skills from RanSkillTable.All, and rebuilds the rows through BuildRow only
 * when a signature of page, learned ranks and promised ranks has changed. The + and − buttons edit
 * the pending ledger of promised ranks, and PromisedPoints, PromisedMoney and PointsInvested read
 * that ledger against GameSession's learned levels. Confirm turns the ledger into a batch for
 * WorldNet, and the ledger is emptied only when GameSession raises SkillsChanged.
 */
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The character sheet's Skills window: the class's four skill pages behind a row of page
    /// tabs, one row per skill. Rank-ups are promised with + / −; ตั้งใหม่ drops them and
    /// ยืนยัน sends them to the server after a confirmation.
    /// </summary>
    public sealed class RanSkillWindow : MonoBehaviour
    {
        /// <summary>
        /// The one live window. Toggle builds it on first use, and because Unity's == treats a
        /// destroyed object as null, Toggle builds it again after destruction.
        /// </summary>
        static RanSkillWindow instance;

        static readonly Color PanelBrown = new Color(0.16f, 0.11f, 0.11f, 0.9f);
        static readonly Color TitleNavy = new Color(0.13f, 0.15f, 0.26f, 0.95f);
        static readonly Color TabIdle = new Color(0.62f, 0.63f, 0.66f, 0.95f);
        static readonly Color TabActive = new Color(0.30f, 0.31f, 0.34f, 0.98f);
        static readonly Color RowDark = new Color(0f, 0f, 0f, 0.30f);
        static readonly Color RowLight = new Color(1f, 1f, 1f, 0.05f);
        static readonly Color Rising = new Color(0.30f, 0.85f, 0.31f);
        static readonly Color Refused = new Color(0.85f, 0.29f, 0.27f);
        static readonly Color TextUnlearned = new Color(0.58f, 0.58f, 0.62f);
        static readonly Color IconUnlearned = new Color(0.45f, 0.45f, 0.45f, 0.85f);
        static readonly Color ActionRed = new Color(0.55f, 0.11f, 0.11f, 0.95f);
        static readonly Color KindBuffFace = new Color(0.22f, 0.62f, 0.30f, 0.98f);
        static readonly Color KindDebuffFace = new Color(0.62f, 0.28f, 0.62f, 0.98f);
        static readonly Color KindPassiveFace = new Color(0.34f, 0.36f, 0.42f, 0.98f);

        /// <summary>
        /// RowHeight leaves room for the 72-px text block plus the row's 6-px top and bottom
        /// padding: 72 + 12 = 84.
        /// </summary>
        const int TabCount = 4;
        /// <summary>
        /// IconSize also sets the title strip's height and the size passed to the skin's title in
        /// Build.
        /// </summary>
        const float IconSize = 56f;
        const float RowHeight = 84f;
        const float TextHeight = 72f;

        RectTransform panel, listContent;
        readonly Button[] tabButtons = new Button[TabCount];
        readonly Text[] tabLabels = new Text[TabCount];
        Text pointsValue;
        /// <summary>
        /// Tab index from 0 to 3. The listed page is BasePageFor(class) + currentTab.
        /// </summary>
        int currentTab;
        readonly System.Collections.Generic.Dictionary<int, int> pending =
            new System.Collections.Generic.Dictionary<int, int>();   // key = main << 16 | sub, value = ranks promised
        /// <summary>
        /// Signature of the rows last built. Setting it to null forces the next Refresh to rebuild
        /// every row.
        /// </summary>
        string lastRowSignature;

        // Each class's first skill page; its four tabs run on from it.
        static int BasePageFor(int classIndex)
        {
            // Paired indices share one set of pages. For example, class 1 starts at page 4, so its
            // tabs list pages 4, 5, 6 and 7. Any index not listed falls back to page 0.
            switch (classIndex)
            {
                case 0:  case 6:  return 0;    //  fighter / fighter W
                case 1:  case 7:  return 4;    //  arms    / arms W
                case 2:  case 8:  return 8;    //  archer  / archer W
                case 3:  case 9:  return 12;   //  spirit  / spirit W
                case 4:  case 5:  return 30;   // extreme M / W
                case 10: case 11: return 36;   // scientist M / W
                case 12: case 13: return 43;   // assassin M / W
                case 14: case 15: return 56;   // trickster M / W
                case 16: case 17: return 47;   // ETC M / W
                case 18: case 19: return 30;   // actor M / W
                default:          return 0;
            }
        }

        // Which entry of the client's word table names a class's four tabs.
        static string TabTitleKey(int classIndex)
        {
            // The key picks the class's entry, and TabTitle passes the tab index along with it. An
            // unknown class reuses the fighter entry.
            switch (classIndex)
            {
                case 0: case 6:  return "SKILL_TAB_TITLE_FIGHTER";
                case 1: case 7:  return "SKILL_TAB_TITLE_ARMS";
                case 2: case 8:  return "SKILL_TAB_TITLE_ARCHER";
                case 3: case 9:  return "SKILL_TAB_TITLE_SPIRIT";
                case 4:  return "SKILL_TAB_TITLE_EXTREME_M";
                case 5:  return "SKILL_TAB_TITLE_EXTREME_W";
                case 10: case 11: return "SKILL_TAB_TITLE_SCIENTIST";
                case 12: case 13: return "SKILL_TAB_TITLE_ASSASSIN";
                case 14: case 15: return "SKILL_TAB_TITLE_TRICKER";
                case 16: case 17: return "SKILL_TAB_TITLE_ETC";
                case 18: return "SKILL_TAB_TITLE_ACTOR_M";
                case 19: return "SKILL_TAB_TITLE_ACTOR_W";
                default: return "SKILL_TAB_TITLE_FIGHTER";
            }
        }

        /// <summary>
        /// page here is the tab index 0 to 3, not the absolute skill page.
        /// </summary>
        static string TabTitle(int classIndex, int page)
        {
            return RanGameWord.Get(TabTitleKey(classIndex), page);
        }

        /// <summary>
        /// False both before the first Build and while the window is hidden.
        /// </summary>
        public static bool IsOpen { get { return instance != null && instance.gameObject.activeSelf; } }

        /// <summary>
        /// The first call builds the window, which starts active, so there is nothing to flip.
        /// Later calls flip visibility. Showing it again claims the window layer and refreshes,
        /// because the rows may have gone stale while the window was hidden.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null)
            { Build(canvas); if (instance != null) RanAtlasWindow.ClaimWindowLayer(instance.gameObject); return; }
            instance.gameObject.SetActive(!instance.gameObject.activeSelf);
            if (instance.gameObject.activeSelf) { RanAtlasWindow.ClaimWindowLayer(instance.gameObject); instance.Refresh(); }
        }

        /// <summary>
        /// Works before any Build: in that case only the detail card is closed.
        /// </summary>
        public static void Close()
        {
            if (instance != null) instance.gameObject.SetActive(false);
            RanSkillDetailWindow.Close();   // the caption card closes with the sheet
        }

        static void Build(Transform canvas)
        {
            // The root Image is coloured PanelBrown and then passed to RanHudSkin.SkinFrame. That
            // call's result decides the title margin and the footer colour below.
            var rootGo = new GameObject("SkillWindow", typeof(RectTransform), typeof(Image));
            rootGo.transform.SetParent(canvas, false);
            // AddComponent on an active object runs Awake and OnEnable at once, so the event
            // handlers are subscribed before any field below is set. Refresh returns early while
            // listContent is still null.
            instance = rootGo.AddComponent<RanSkillWindow>();
            var root = (RectTransform)rootGo.transform;
            RanDraggableWindow.SetRect(root, new Vector2(0f, 0f), new Vector2(720f, 660f));
            var refCanvasS = canvas as RectTransform;
            // Shrinks the 720 by 660 panel to fit 86% of the canvas, then floors the scale at
            // 0.85. On a 1920 by 1080 canvas the fits are 1080×0.86/660 ≈ 1.41 and 1920×0.86/720 ≈
            // 2.29, so WindowScale wins if it is smaller. On a 600-high canvas the fit is 0.78,
            // and the floor lifts it to 0.85.
            float sS = RanUiScale.WindowScale;
            // A canvas rect of height 1 or less has not been laid out yet, so in that case only
            // WindowScale is used.
            if (refCanvasS != null && refCanvasS.rect.height > 1f)
                sS = Mathf.Min(sS, refCanvasS.rect.height * 0.86f / 660f,
                               refCanvasS.rect.width * 0.86f / 720f);
            root.localScale = Vector3.one * Mathf.Max(0.85f, sS);
            rootGo.GetComponent<Image>().color = PanelBrown;
            bool skillSkinOn = RanHudSkin.SkinFrame(rootGo.GetComponent<Image>(), 0.8f);

            instance.panel = root;
            // The title strip spans the panel's full width at the top and is IconSize high.
            var titleBar = RanDraggableWindow.Panel(root, "TitleBar", TitleNavy);
            var titleTransform = (RectTransform)titleBar.transform;
            titleTransform.anchorMin = new Vector2(0f, 1f);
            titleTransform.anchorMax = new Vector2(1f, 1f);
            titleTransform.pivot = new Vector2(0.5f, 1f);
            titleTransform.anchoredPosition = Vector2.zero;
            titleTransform.sizeDelta = new Vector2(0f, IconSize);
            RanHudSkin.SkinTitle(titleBar, IconSize);

            var title = RanDraggableWindow.Label(titleTransform, "Title", "Skills", 30, TextAnchor.MiddleLeft,
                                                 RanDraggableWindow.GoldText);
            RanDraggableWindow.Stretch(title.rectTransform, 0f);
            // Uses a wider left margin for the title text when the skin frame is on.
            title.rectTransform.offsetMin = new Vector2(skillSkinOn ? 60f : 20f, 0f);
            // After SmallButton places the button, its anchors move to the strip's right-middle.
            // The −34 x offset is then measured from the right edge at any width.
            var close = SmallButton(titleTransform, "Close", "X", new Vector2(-34f, 0f), new Vector2(44f, 40f));
            close.onClick.AddListener(Close);
            var closeRT = (RectTransform)close.transform;
            closeRT.anchorMin = new Vector2(1f, 0.5f);
            closeRT.anchorMax = new Vector2(1f, 0.5f);
            // When the skin supplies a close face, the X glyph is blanked and the button grows to
            // 52 px.
            if (RanHudSkin.SkinClose(close.GetComponent<Image>()))
            { close.GetComponentInChildren<Text>().text = string.Empty; closeRT.sizeDelta = new Vector2(52f, 52f); }

            // ---- the four page tabs, beneath the title strip ----
            for (int tab = 0; tab < TabCount; tab++)
            {
                // Takes a fresh copy per iteration for the lambda to capture. Capturing the shared
                // loop variable would leave every listener seeing its final value, 4, which
                // SelectTab would clamp to 3.
                int index = tab;
                // Tab centres step 170 px apart: −255, −85, 85 and 255. Each tab is 164 wide,
                // which leaves 6-px gaps. The label starts empty and Refresh fills it in.
                var tabButton = SmallButton(root, "Tab" + tab, string.Empty,
                                            new Vector2(-255f + tab * 170f, 250f), new Vector2(164f, 46f));
                instance.tabButtons[tab] = tabButton;
                instance.tabLabels[tab] = tabButton.GetComponentInChildren<Text>();
                tabButton.onClick.AddListener(() => instance.SelectTab(index));
            }

            // ---- skill list: a scrolling region inside the panel, its scroll bar at the right edge ----
            var viewport = new GameObject("Viewport",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            // RectMask2D clips rows that scroll past the viewport. The ScrollRect on the same
            // object moves Content inside it.
            viewport.transform.SetParent(root, false);
            var viewportT = (RectTransform)viewport.transform;
            RanDraggableWindow.SetRect(viewportT, new Vector2(0f, -28f), new Vector2(676f, 500f));
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);

            var content = new GameObject("Content", typeof(RectTransform),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewportT, false);
            var contentT = (RectTransform)content.transform;
            // Anchored and pivoted at the top, so that as the size fitter grows Content to its
            // rows, the list extends downward from the viewport's top edge.
            contentT.anchorMin = new Vector2(0f, 1f);
            contentT.anchorMax = new Vector2(1f, 1f);
            contentT.pivot = new Vector2(0.5f, 1f);
            contentT.anchoredPosition = Vector2.zero;
            contentT.sizeDelta = new Vector2(0f, 0f);
            var listLayout = content.GetComponent<VerticalLayoutGroup>();
            listLayout.spacing = 4f;
            listLayout.padding = new RectOffset(6, 22, 6, 16);   // right pad keeps rows clear of the bar
            // The group sizes each row from its own LayoutElement (84 px) instead of stretching
            // rows to fill the space.
            listLayout.childForceExpandHeight = false;
            listLayout.childControlHeight = true;
            listLayout.childControlWidth = true;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            instance.listContent = contentT;

            // track and draggable handle, the shape the other lists use
            var barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.transform.SetParent(viewportT, false);
            var barT = (RectTransform)barGo.transform;
            // A 14-px strip pinned to the viewport's right edge at full height. Its handle is
            // inset 2 px on every side.
            barT.anchorMin = new Vector2(1f, 0f);
            barT.anchorMax = new Vector2(1f, 1f);
            barT.pivot = new Vector2(1f, 0.5f);
            barT.anchoredPosition = Vector2.zero;
            barT.sizeDelta = new Vector2(14f, 0f);
            barGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(barT, false);
            handle.GetComponent<Image>().color = new Color(0.62f, 0.63f, 0.66f, 0.95f);
            var handleT = (RectTransform)handle.transform;
            handleT.anchorMin = Vector2.zero;
            handleT.anchorMax = Vector2.one;
            handleT.offsetMin = new Vector2(2f, 2f);
            handleT.offsetMax = new Vector2(-2f, -2f);
            var scrollbar = barGo.GetComponent<Scrollbar>();
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top of the
            // list.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleT;
            scrollbar.targetGraphic = handle.GetComponent<Image>();

            var scrollRect = viewport.GetComponent<ScrollRect>();
            scrollRect.content = contentT;
            scrollRect.viewport = viewportT;
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 30f;
            scrollRect.verticalScrollbar = scrollbar;
            // AutoHide hides the bar while every row fits in the 500-px viewport.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // ---- footer: reset / confirm pair on ActionRed plates, and the points left ----
            var footer = RanDraggableWindow.Panel(root, "Footer", RanDraggableWindow.TitleBarColor);
            var footerT = (RectTransform)footer.transform;
            footerT.anchorMin = new Vector2(0f, 0f);
            footerT.anchorMax = new Vector2(1f, 0f);
            footerT.pivot = new Vector2(0.5f, 0f);
            footerT.anchoredPosition = Vector2.zero;
            footerT.sizeDelta = new Vector2(0f, 48f);
            // with the skin on, the frame supplies the footer's look
            if (skillSkinOn) footer.GetComponent<Image>().color = Color.clear;

            // Reset sits on the left and confirm on the right, each 256 px from centre. Both act
            // on the pending ledger and return at once when it is empty.
            var reset = SmallButton(footerT, "SkillReset", Tr.T("ตั้งใหม่"),
                                    new Vector2(-256f, 0f), new Vector2(180f, 38f));
            reset.GetComponent<Image>().color = ActionRed;
            RanHudSkin.SkinButton(reset.GetComponent<Image>(), false, 0.55f);
            reset.onClick.AddListener(() => instance.ResetPending());
            var confirm = SmallButton(footerT, "SkillConfirm", Tr.T("ยืนยัน"),
                                      new Vector2(256f, 0f), new Vector2(180f, 38f));
            confirm.GetComponent<Image>().color = ActionRed;
            RanHudSkin.SkinButton(confirm.GetComponent<Image>(), true, 0.55f);
            confirm.onClick.AddListener(() => instance.Confirm());

            // Label and value both anchor on the footer's centre. The label's right-edge pivot at
            // x 10 grows leftward and the value's left-edge pivot at x 18 grows rightward, leaving
            // an 8-px gap between them.
            var pointsLabel = RanDraggableWindow.Label(footerT, "PointsLabel", Tr.T("แต้มสกิล"),
                                                       22, TextAnchor.MiddleRight, Color.white);
            var labelRT = pointsLabel.rectTransform;
            labelRT.anchorMin = new Vector2(0.5f, 0.5f); labelRT.anchorMax = new Vector2(0.5f, 0.5f);
            labelRT.pivot = new Vector2(1f, 0.5f);
            labelRT.anchoredPosition = new Vector2(10f, 0f);
            labelRT.sizeDelta = new Vector2(200f, 34f);
            // pointsValue is the only footer element that Refresh updates.
            instance.pointsValue = RanDraggableWindow.Label(footerT, "PointsValue", "0", 26,
                                                TextAnchor.MiddleLeft, RanDraggableWindow.GoldText);
            var valueRT = instance.pointsValue.rectTransform;
            valueRT.anchorMin = new Vector2(0.5f, 0.5f); valueRT.anchorMax = new Vector2(0.5f, 0.5f);
            valueRT.pivot = new Vector2(0f, 0.5f);
            valueRT.anchoredPosition = new Vector2(18f, 0f);
            valueRT.sizeDelta = new Vector2(90f, 34f);
            RanDraggableWindow.Attach(root, titleTransform, "skills");

            // Drawing the first tab also fills every tab label and the points value.
            instance.SelectTab(0);
        }

        // ---- one tab: highlight it, and draw that page of the table ----

        void SelectTab(int tab)
        {
            // Clamped to 0..3, so an out-of-range index still lands on a real tab.
            currentTab = Mathf.Clamp(tab, 0, TabCount - 1);
            for (int index = 0; index < TabCount; index++)
            {
                var plate = tabButtons[index] != null ? tabButtons[index].GetComponent<Image>() : null;
                // SkinButton's result decides the look. When it returns false, the plain TabActive
                // or TabIdle colour is set instead.
                if (plate != null && !RanHudSkin.SkinButton(plate, index == currentTab, 0.55f))
                    plate.color = index == currentTab ? TabActive : TabIdle;
            }
            // A tab change always rebuilds the rows, because the page number is part of the
            // signature.
            Refresh();
        }

        // ---- the listed page: one row per skill the class holds there ----

        void Refresh()
        {
            if (listContent == null) return;
            // An unknown class gives base 0, so the fighter pages are listed.
            int basePage = BasePageFor(GameSession.ClassIndex);

            // each tab's title carries the points spent (and promised) on its page
            int[] invested = new int[TabCount];
            // A skill's MainId minus the base page gives its tab. With base 4, a skill on page 6
            // adds to tab 2. Skills on other classes' pages fall outside 0..3 and are skipped.
            foreach (RanSkillTable.Skill skill in RanSkillTable.All)
            {
                int tab = skill.MainId - basePage;
                if (tab >= 0 && tab < TabCount) invested[tab] += PointsInvested(skill);
            }
            for (int tab = 0; tab < TabCount; tab++)
            {
                if (tabLabels[tab] == null) continue;
                // PointsInvested counts promised ranks as well as learned ones. Example: 12 points
                // spent and 3 promised on tab 0 show as the title followed by (15).
                tabLabels[tab].text = string.Format("{0}({1})", TabTitle(GameSession.ClassIndex, tab), invested[tab]);
                // Gold marks the current tab. Other tabs use light text when
                // RanHudSkin.WindowButton is set, and dark text over the plain TabIdle plate
                // otherwise.
                tabLabels[tab].color = tab == currentTab ? new Color(0.9137255f, 0.80784315f, 0f)
                                     : RanHudSkin.WindowButton != null ? new Color(0.86f, 0.84f, 0.8f)
                                     : new Color(0.1f, 0.1f, 0.12f);
            }

            // "แต้มสกิล" shows the points left to spend, which falls as the promise grows —
            // nothing is spent until the server accepts.
            if (pointsValue != null)
            {
                // Example: 10 session points, with promised ranks costing 2 and 3, shows 5. This
                // runs before the signature check, so the number stays current even when the rows
                // are kept.
                int left = GameSession.SkillPoint - PromisedPoints();
                pointsValue.text = left.ToString();
                // The value turns Rising green while anything is promised.
                pointsValue.color = PromisedPoints() > 0 ? Rising : RanDraggableWindow.GoldText;
            }

            int page = basePage + currentTab;
            // Lists the page's skills, showing a skill with LearnView set only once it is learned,
            // ordered by Grade and then SubId.
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Where(
                    RanSkillTable.All, s => s.MainId == page),
                    s => !s.LearnView || IsLearned(s)),
                s => s.Grade), s => s.SubId));

            // ---- row signature: page + each skill's learned and promised rank ----
            var signature = new StringBuilder();
            // Example: page 4, with SubId 1 learned at 2 and nothing promised, and SubId 3
            // unlearned with one rank promised, gives "4:1.2.0,3.0.1,".
            signature.Append(page).Append(':');
            foreach (RanSkillTable.Skill skill in list)
                signature.Append(skill.SubId).Append('.').Append(LearnedRank(skill))
                         .Append('.').Append(Promised(skill)).Append(',');
            string rowSignature = signature.ToString();

            // Unchanged rows are kept as long as some exist. An empty Content always rebuilds,
            // which covers the first call.
            if (listContent.childCount > 0 && rowSignature == lastRowSignature) return;
            // Rebuilding now would destroy the row of the icon being dragged. The signature is
            // stored only after this check, so a later Refresh still sees the change.
            if (SkillDragSource.Dragging) return;   // let the drag finish
            lastRowSignature = rowSignature;

            // Each child is detached before Destroy because Unity destroys objects only at the end
            // of the frame. Detaching drops childCount to 0 at once, which the row striping in
            // BuildRow counts on, and keeps the old rows out of the layout.
            for (int index = listContent.childCount - 1; index >= 0; --index)
            { var child = listContent.GetChild(index); child.SetParent(null, false); Destroy(child.gameObject); }
            // An empty page gets a single 60-px notice instead of rows.
            if (list.Count == 0)
            {
                var empty = RanDraggableWindow.Label(listContent, "Empty", "No skills on this page.",
                                                     22, TextAnchor.MiddleCenter, Color.white);
                empty.rectTransform.sizeDelta = new Vector2(0f, 60f);
                return;
            }
            foreach (RanSkillTable.Skill skill in list) BuildRow(skill);
        }

        // ---- the kind tag: buff / debuff / passive on the icon's foot ----
        static void AttachKindTag(RectTransform icon, RanSkillTable.Skill skill, bool learned)
        {
            // Attack skills get no tag. Any other kind that is not Debuff or Buff gets the passive
            // word and colour.
            if (icon == null || skill == null) return;
            if (skill.Kind == RanSkillTable.Skill.SkillKind.Attack) return;
            string word = skill.Kind == RanSkillTable.Skill.SkillKind.Debuff ? "ดีบัฟ"
                        : skill.Kind == RanSkillTable.Skill.SkillKind.Buff   ? "บัฟ" : "พาสซีฟ";
            Color face = skill.Kind == RanSkillTable.Skill.SkillKind.Debuff ? KindDebuffFace
                       : skill.Kind == RanSkillTable.Skill.SkillKind.Buff   ? KindBuffFace : KindPassiveFace;

            // The tag is a 22-px strip along the icon's bottom edge, spanning the icon's width.
            var host = new GameObject("Tag " + word, typeof(RectTransform), typeof(Image));
            host.transform.SetParent(icon, false);
            var hostT = (RectTransform)host.transform;
            hostT.anchorMin = new Vector2(0f, 0f);
            hostT.anchorMax = new Vector2(1f, 0f);
            hostT.pivot = new Vector2(0.5f, 0f);
            hostT.anchoredPosition = Vector2.zero;
            hostT.sizeDelta = new Vector2(0f, 22f);
            var plate = host.GetComponent<Image>();
            // For an unlearned skill, the plate uses the same face at 0.45 alpha and its text at
            // 0.6 alpha.
            plate.color = learned ? face : new Color(face.r, face.g, face.b, 0.45f);
            // Neither the plate nor its text takes raycasts, so presses on the tag reach the icon
            // beneath it, which carries the drag source.
            plate.raycastTarget = false;

            var labelGo = new GameObject("T", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(hostT, false);
            var labelT = (RectTransform)labelGo.transform;
            labelT.anchorMin = Vector2.zero; labelT.anchorMax = Vector2.one;
            labelT.offsetMin = Vector2.zero; labelT.offsetMax = Vector2.zero;
            var text = labelGo.GetComponent<Text>();
            text.font = RanFont.Main;
            text.text = Tr.T(word);
            text.fontSize = 14;
            // Best fit shrinks the word from 14 down to 9 so it fits the 22-px strip across the
            // icon's 56-px width.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 9;
            text.resizeTextMaxSize = 14;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = learned ? Color.white : new Color(1f, 1f, 1f, 0.6f);
            text.raycastTarget = false;
        }

        // ---- learned rank ----

        static int LearnedRank(RanSkillTable.Skill skill)
        {
            // A result of 0 means not learned, and IsLearned relies on that.
            return GameSession.SkillLevel(skill.MainId, skill.SubId);
        }

        static bool IsLearned(RanSkillTable.Skill skill)
        {
            return LearnedRank(skill) > 0;
        }

        // ---- one skill row: icon · "Name Lv.n", its numerals climbing while you
        //      raise it, and the shortfall it refuses with in red ----
        void BuildRow(RanSkillTable.Skill skill)
        {
            // Role is compared as the exact string "PASSIVE". The same test below keeps passive
            // skills off the drag source.
            string name = skill.Name + (skill.Role == "PASSIVE" ? " Passive" : string.Empty);

            var rowGo = new GameObject(string.Format("Skill_{0}_{1}", skill.MainId, skill.SubId),
                                       typeof(RectTransform), typeof(Image),
                                       typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            rowGo.transform.SetParent(listContent, false);
            // childCount is read after SetParent, so the first row sees 1 and gets RowLight, the
            // second gets RowDark, and so on.
            rowGo.GetComponent<Image>().color = (listContent.childCount % 2 == 0) ? RowDark : RowLight;
            var rowElement = rowGo.GetComponent<LayoutElement>();
            // Setting both the min and preferred height holds the row at 84 px under the list's
            // layout group.
            rowElement.preferredHeight = RowHeight; rowElement.minHeight = RowHeight;
            var rowLayout = rowGo.GetComponent<HorizontalLayoutGroup>();
            rowLayout.padding = new RectOffset(8, 8, 6, 6);
            rowLayout.spacing = 10f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true; rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false; rowLayout.childForceExpandHeight = false;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage), typeof(LayoutElement));
            iconGo.transform.SetParent(rowGo.transform, false);
            var iconLayout = iconGo.GetComponent<LayoutElement>();
            iconLayout.preferredWidth = IconSize; iconLayout.preferredHeight = IconSize;
            iconLayout.minWidth = IconSize; iconLayout.minHeight = IconSize;
            iconLayout.flexibleWidth = 0f; iconLayout.flexibleHeight = 0f;
            // shownRank is the rank the skill reaches if the pending promises are confirmed. For
            // example, learned 3 with 2 promised shows 5.
            int learnedRank = LearnedRank(skill);
            int promisedRank = Promised(skill);
            int shownRank = learnedRank + promisedRank;
            var raw = iconGo.GetComponent<RawImage>();
            // Matches the drag source below, which is attached only for learned, non-passive
            // skills.
            raw.raycastTarget = learnedRank > 0;   // only a learned skill's icon takes the pointer
            var sprite = skill.Icon;
            // A skill with no icon, or an icon with no texture, is drawn as a dark grey square.
            if (sprite != null && sprite.texture != null)
            {
                raw.texture = sprite.texture;
                raw.color = learnedRank > 0 ? Color.white : IconUnlearned;
                var region = sprite.textureRect;          // the crop inside the atlas
                // RawImage takes a normalised crop. A 64-px region at (64, 128) in a 512-px
                // texture gives uvRect (0.125, 0.25, 0.125, 0.125).
                raw.uvRect = new Rect(region.x / sprite.texture.width, region.y / sprite.texture.height,
                                      region.width / sprite.texture.width, region.height / sprite.texture.height);
            }
            else raw.color = new Color(0.18f, 0.2f, 0.24f, 0.9f);
            // The tag stays dimmed while the learned rank is 0, even when ranks are promised.
            AttachKindTag((RectTransform)iconGo.transform, skill, learnedRank > 0);
            if (learnedRank > 0 && skill.Role != "PASSIVE")   // a passive never joins the quickslot
                SkillDragSource.Attach(iconGo, skill);

            // ---- the text block; tapping it opens the skill's detail card ----
            var textGo = new GameObject("Text", typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup),
                                        typeof(Image), typeof(Button));
            textGo.transform.SetParent(rowGo.transform, false);
            // The clear Image is the Button's hit area, so a tap anywhere on the text block opens
            // the detail card.
            var hit = textGo.GetComponent<Image>();
            hit.color = Color.clear;
            hit.raycastTarget = true;
            {
                // Copies made inside the block, so the click handler keeps this row's skill and
                // shownRank. The card therefore shows the rank including promises.
                var tapped = skill;
                int tapRank = shownRank;
                textGo.GetComponent<Button>().onClick.AddListener(() =>
                    ShowDetail(tapped, tapRank));      // the caption card for this rank
            }
            var textLayout = textGo.GetComponent<LayoutElement>();
            // flexibleWidth 1 gives the text block all the width that the icon and the 96-px step
            // pair leave.
            textLayout.flexibleWidth = 1f; textLayout.preferredHeight = TextHeight;
            var textStack = textGo.GetComponent<VerticalLayoutGroup>();
            textStack.spacing = 2f; textStack.childAlignment = TextAnchor.MiddleLeft;
            textStack.childControlWidth = true; textStack.childControlHeight = true;
            textStack.childForceExpandWidth = true; textStack.childForceExpandHeight = false;

            var nameText = RanDraggableWindow.Label(textGo.transform, "Name", name, 21, TextAnchor.LowerLeft,
                                   learnedRank > 0 ? Color.white : TextUnlearned);
            nameText.gameObject.AddComponent<LayoutElement>().preferredHeight = 26f;

            // "ระดับ Lv. n", then what one more rank will take
            string stateLine = Tr.F("{0}ระดับ Lv. {1}", skill.Grade, learnedRank);
            // The arrow to the new rank appears only while something is promised. The
            // supportRichText setting below is what renders the colour tag.
            if (promisedRank > 0)
                stateLine += $"  <color=#4CD94F>-> {shownRank}</color>";
            var needText = RanDraggableWindow.Label(textGo.transform, "Need", stateLine, 19, TextAnchor.UpperLeft,
                                   new Color(0.7f, 0.74f, 0.8f));
            needText.supportRichText = true;
            needText.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;

            RanSkillTable.LearnStep nextStep;
            // CheckNext tests the step after shownRank against the points and money already
            // promised across all skills. Each new promise therefore tightens the check for every
            // row.
            var check = RanSkillLearn.CheckNext(skill, shownRank, PromisedPoints(), PromisedMoney(), out nextStep);
            // Max adds no extra line. Any result other than Ok or Max writes a red reason.
            if (check != RanSkillLearn.Check.Ok && check != RanSkillLearn.Check.Max)
            {   // why it refuses — in red — instead of a blank panel
                // The requirement text is used when it is not null. Otherwise the check code's
                // number picks a refusal text.
                string why = RanSkillLearn.RequirementText(skill, shownRank, PromisedPoints())
                             ?? RanSkillLearn.RefusalText((int)check);
                var whyText = RanDraggableWindow.Label(textGo.transform, "Why", why, 17, TextAnchor.UpperLeft, Refused);
                whyText.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                // Shrinking the state line from 24 to 20 keeps three lines inside the 72-px block:
                // 26 + 20 + 20 plus two 2-px gaps is 70, while 26 + 24 + 20 + 4 would be 74.
                needText.gameObject.GetComponent<LayoutElement>().preferredHeight = 20f;
            }
            else if (check == RanSkillLearn.Check.Ok)
            {
                // StepFor(shownRank) is the step the next press of + would add. Its Skp is listed
                // as points and the skill's flat Money as money, each only when above 0.
                var raise = skill.Learn?.StepFor(shownRank);
                var costs = new System.Collections.Generic.List<string>();
                if (raise != null && raise.Skp > 0) costs.Add(Tr.F("{0} แต้ม", raise.Skp));
                if (skill.Learn != null && skill.Learn.Money > 0)
                    costs.Add(Tr.F("{0:N0} เงิน", skill.Learn.Money));
                // No cost line is added when both values are 0.
                if (costs.Count > 0)
                {
                    var cost = RanDraggableWindow.Label(textGo.transform, "Cost", Tr.F("ขั้นต่อไป: {0}", string.Join(" + ", costs)),
                                       17, TextAnchor.UpperLeft, new Color(0.55f, 0.6f, 0.68f));
                    cost.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                    needText.gameObject.GetComponent<LayoutElement>().preferredHeight = 20f;
                }
            }

            // ---- the − / + pair: + promises one more rank; − drops the last promised one ----
            var stepsGo = new GameObject("Steps", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            stepsGo.transform.SetParent(rowGo.transform, false);
            var stepsLayout = stepsGo.GetComponent<LayoutElement>();
            // Fixed at 96 px: two 44-px faces plus 6-px spacing is 94.
            stepsLayout.preferredWidth = 96f; stepsLayout.minWidth = 96f; stepsLayout.flexibleWidth = 0f;
            var stepsStack = stepsGo.GetComponent<HorizontalLayoutGroup>();
            stepsStack.spacing = 6f; stepsStack.childAlignment = TextAnchor.MiddleCenter;
            stepsStack.childControlWidth = true; stepsStack.childControlHeight = true;
            stepsStack.childForceExpandWidth = true; stepsStack.childForceExpandHeight = false;
            // − is live only while this skill has a promise. + is live only when CheckNext
            // returned Ok for the next rank.
            StepButton(stepsGo.transform, "Down", "-", promisedRank > 0, () => Lower(skill));
            StepButton(stepsGo.transform, "Up", "+",
                       check == RanSkillLearn.Check.Ok, () => Raise(skill));
        }

        // ---- the − / + cell: one 44-px face ----

        static void StepButton(Transform parent, string name, string glyph, bool live, System.Action onClick)
        {
            // A cell that is not live gets no listener and is made non-interactable.
            var stepGo = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            stepGo.transform.SetParent(parent, false);
            var stepLayout = stepGo.GetComponent<LayoutElement>();
            stepLayout.preferredHeight = 44f; stepLayout.minHeight = 44f; stepLayout.minWidth = 44f;
            var face = stepGo.GetComponent<Image>();
            face.color = live ? new Color(0.42f, 0.45f, 0.5f, 0.95f) : new Color(0.22f, 0.23f, 0.26f, 0.75f);
            // When the skin replaces the face, a disabled cell is greyed so it still differs from
            // a live one.
            if (RanHudSkin.SkinButton(face, false, 0.8f) && !live)   // dim a skinned face that is disabled
                face.color = new Color(0.55f, 0.55f, 0.55f, 0.7f);
            RanDraggableWindow.Stretch(RanDraggableWindow.Label(stepGo.transform, "Text", glyph, 28,
                                  TextAnchor.MiddleCenter, live ? Color.white : new Color(0.45f, 0.45f, 0.48f)).rectTransform, 0f);
            var button = stepGo.GetComponent<Button>();
            button.interactable = live;
            if (live) button.onClick.AddListener(() => onClick());
        }

        // ---- the promise ledger ----

        static int KeyOf(RanSkillTable.Skill skill) { return (skill.MainId << 16) | (skill.SubId & 0xFFFF); }

        /// <summary>
        /// KeyOf packs MainId into the high 16 bits and the low 16 bits of SubId into the rest.
        /// Main 4, sub 3 gives 262147, and &gt;&gt; 16 and &amp; 0xFFFF recover 4 and 3. A skill
        /// with no entry has 0 promised.
        /// </summary>
        int Promised(RanSkillTable.Skill skill)
        {
            return pending.TryGetValue(KeyOf(skill), out int promised) ? promised : 0;
        }

        /// <summary>
        /// Sums the Skp of each promised step, starting at the learned rank. Example: learned 2
        /// with 2 promised adds StepFor(2) and StepFor(3); with Skp 3 and 4, that is 7.
        /// </summary>
        int PromisedPoints()
        {
            int points = 0;
            foreach (var entry in pending)
            {
                // Keys are split back into main and sub. A skill missing from the table, or with
                // no Learn data, adds nothing.
                var skill = RanSkillTable.Get(entry.Key >> 16, entry.Key & 0xFFFF);
                if (skill?.Learn == null) continue;
                int rank = GameSession.SkillLevel(skill.MainId, skill.SubId);
                for (int i = 0; i < entry.Value; i++)
                {
                    // A missing step adds 0 to the sum.
                    var step = skill.Learn.StepFor(rank + i);
                    if (step != null) points += step.Skp;
                }
            }
            return points;
        }

        /// <summary>
        /// Money is a flat price per rank, multiplied by the ranks promised. The long cast keeps a
        /// large price times count within range. Example: 5000 with 3 promised gives 15000.
        /// </summary>
        long PromisedMoney()
        {
            long money = 0;
            foreach (var entry in pending)
            {
                var skill = RanSkillTable.Get(entry.Key >> 16, entry.Key & 0xFFFF);
                if (skill?.Learn != null) money += (long)skill.Learn.Money * entry.Value;
            }
            return money;
        }

        /// <summary>
        /// Everything spent and promised on one skill: the Skp of steps 0 up to learned + promised
        /// − 1. With learned 2, promised 1 and Skp 1, 2 and 3, that is 6. Refresh sums these per
        /// tab.
        /// </summary>
        int PointsInvested(RanSkillTable.Skill skill)
        {
            if (skill?.Learn == null) return 0;
            int rank = GameSession.SkillLevel(skill.MainId, skill.SubId) + Promised(skill);
            int points = 0;
            for (int i = 0; i < rank; i++)
            {
                var step = skill.Learn.StepFor(i);
                if (step != null) points += step.Skp;
            }
            return points;
        }

        /// <summary>
        /// Adds one promised rank and redraws. The + button is the only caller, and it is live only
        /// when CheckNext allowed the next rank.
        /// </summary>
        void Raise(RanSkillTable.Skill skill)
        {
            int key = KeyOf(skill);
            pending[key] = Promised(skill) + 1;
            Refresh();
        }

        void Lower(RanSkillTable.Skill skill)
        {
            int key = KeyOf(skill);
            int promised = Promised(skill);
            // At 1 the entry is removed rather than stored as 0, so pending.Count counts only
            // skills with promises, which ResetPending and Confirm test.
            if (promised <= 1) pending.Remove(key); else pending[key] = promised - 1;
            Refresh();
        }

        void ResetPending()
        {
            // Nothing to redraw when nothing is promised.
            if (pending.Count == 0) return;
            pending.Clear();
            Refresh();
        }

        /// <summary>
        /// The ledger is not cleared here. It empties when GameSession raises SkillsChanged, so
        /// cancelling the prompt leaves every promise in place.
        /// </summary>
        void Confirm()
        {
            if (pending.Count == 0) return;
            // every promised rank-up goes out as one entry of the batch, in the order raised
            var batch = new System.Collections.Generic.List<(int main, int sub)>();
            var lines = new StringBuilder();
            foreach (var entry in pending)
            {
                int main = entry.Key >> 16, sub = entry.Key & 0xFFFF;
                // Adds one entry per rank. Two ranks promised on main 4, sub 3 add (4, 3) twice,
                // so batch.Count is the total number of rank-ups given to the prompt text.
                for (int i = 0; i < entry.Value; i++) batch.Add((main, sub));
                var skill = RanSkillTable.Get(main, sub);
                if (lines.Length > 0) lines.Append('\n');
                // A skill missing from the table is named as main/sub, for example 4/3 +2.
                lines.Append(skill != null ? skill.Name : $"{main}/{sub}").Append(" +").Append(entry.Value);
            }
            // ask before spending; without the HUD the batch goes out directly
            string text = Tr.F("อัพสกิล {0} แต้ม\n{1}\nเมื่อยืนยันแล้วถอนคืนไม่ได้ ต้องการยืนยันไหม?", batch.Count, lines.ToString());
            var hud = RanHudWindows.Instance;
            // Without RanHudWindows the batch is sent at once with no prompt. With no WorldNet
            // instance, nothing is sent.
            if (hud == null) { WorldNet.Instance?.SendSkillUpRequest(batch); return; }
            // The batch and text are built before the prompt opens, so the send uses the ledger as
            // it stood when confirm was pressed.
            hud.ClubBattleAsk.ShowConfirm(text, () => WorldNet.Instance?.SendSkillUpRequest(batch));
        }

        // ---- session: the promise is spent once the skills change, and the page reads again ----

        void OnSkillsChanged() { pending.Clear(); if (gameObject.activeSelf) Refresh(); }

        // skill points may arrive later than the skills themselves; repaint so the sums stay current
        void OnProgressChanged()
        { lastRowSignature = null; if (gameObject.activeSelf) Refresh(); }

        /// <summary>
        /// The skills handler stays attached for the window's lifetime so the ledger is cleared
        /// even while hidden. The other handlers are attached only while the window is enabled;
        /// changes made while it is hidden are caught by the Refresh in Toggle instead.
        /// </summary>
        void Awake() { GameSession.SkillsChanged += OnSkillsChanged; }
        /// <summary>
        /// Unsubscribes the static event, so GameSession no longer calls into the destroyed window.
        /// </summary>
        void OnDestroy() { GameSession.SkillsChanged -= OnSkillsChanged; }
        /// <summary>
        /// Clearing the signature makes the first Refresh after showing rebuild every row. Progress
        /// or stats may have changed while hidden, when these handlers were detached.
        /// </summary>
        void OnEnable()
        {
            lastRowSignature = null;
            // All three events go to OnProgressChanged. It clears the signature before refreshing,
            // so + buttons and refusal lines are recomputed even when no rank changed.
            GameSession.ProgressChanged += OnProgressChanged;
            GameSession.StatsChanged += OnProgressChanged;
            GameSession.CombatStatsChanged += OnProgressChanged;
        }
        /// <summary>
        /// Mirrors OnEnable, so a hidden window receives no progress or stats events.
        /// </summary>
        void OnDisable()
        {
            GameSession.ProgressChanged -= OnProgressChanged;
            GameSession.StatsChanged -= OnProgressChanged;
            GameSession.CombatStatsChanged -= OnProgressChanged;
        }

        // ---- the caption card: the skill's detail window, beside this one ----
        void ShowDetail(RanSkillTable.Skill skill, int rank)
        {
            // Before Build sets panel, there is no parent to place the card in.
            if (panel == null) return;
            // The card goes under the same parent as this window and receives the rank including
            // pending promises.
            RanSkillDetailWindow.Show(panel.parent, skill, rank);
        }

        /// <summary>
        /// Shared by the close button, the tabs and the footer buttons: a RowColor plate with a
        /// 22-pt centred label stretched over it.
        /// </summary>
        static Button SmallButton(Transform parent, string name, string label, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = RanDraggableWindow.RowColor;
            RanDraggableWindow.SetRect((RectTransform)go.transform, position, size);
            RanDraggableWindow.Stretch(RanDraggableWindow.Label(go.transform, "Text", label, 22,
                                  TextAnchor.MiddleCenter, Color.white).rectTransform, 0f);
            return go.GetComponent<Button>();
        }
    }
}
