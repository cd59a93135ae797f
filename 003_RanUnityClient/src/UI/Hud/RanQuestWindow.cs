// Quest log: the running quests on the left, the one picked on the right
// with its description, steps, rewards and the Give Up / Back / Gift / Track / Go
// buttons - drawn on plain frames and lines.

using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The quest log window: running and ended quests with their details.</summary>
    public sealed class RanQuestWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout figures in design units. Rects are passed to the helpers as Vector4 (x, y, width,
        /// height). Pixel sizes set straight on components (layout spacing, row heights, fonts,
        /// button skin) multiply by Scale instead.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f, Height = 360f, Pad = 6f;

            /// <summary>
            /// The list column runs from 6 to 206. The tabs sit at 4..34 above it, and the list
            /// frame at 38..354 under them.
            /// </summary>
            public const float ListX = 6f, ListW = 200f;
            public const float TabY = 4f, TabH = 30f;
            public const float ListY = 38f, ListH = 316f;
            public const float RowH = 40f, RowGap = 3f;

            /// <summary>
            /// DetailX works out to 6 + 200 + 6 = 212, and with DetailW 302 the right edge is 514,
            /// six units inside the 520 width. Below the title the detail frames stack downward:
            /// description 30..126, condition 128..148, steps 150..250, items 252..276.
            /// </summary>
            public const float DetailX = Pad + ListW + 6f, DetailW = 302f;
            public const float TitleY = 4f, TitleH = 24f;
            public const float DescY = 30f, DescH = 96f;
            public const float CondY = 128f, CondH = 20f;
            public const float StepsY = 150f, StepsH = 100f;
            public const float ItemsY = 252f, ItemsH = 24f;
            /// <summary>
            /// The five buttons start at x = 212 and step by 55 + 5: Left 212, Mid 272, Gift 332,
            /// Track 392 (four units wider), then Go at 456, ending at 511. They run from y 318 to
            /// 352, inside the 360 height.
            /// </summary>
            public const float ButtonY = 318f, ButtonH = 34f, ButtonW = 55f, ButtonGap = 5f;

            public const float CheckSize = 16f;
        }

        /// <summary>
        /// Colours for the frames, rows and tab captions. Quest text colours come from
        /// RanQuestState instead.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowBack = new Color(0.14f, 0.145f, 0.160f, 1f);
        private static readonly Color RowSelected = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TabOff = new Color(0.55f, 0.55f, 0.58f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);

        /// <summary>
        /// Kept so Refresh can restyle the tab that is active.
        /// </summary>
        private Image tabProgFace, tabEndFace;
        /// <summary>
        /// Which tab is showing: false lists RanQuestState.Proc (running quests), true lists
        /// RanQuestState.End (ended ones).
        /// </summary>
        private bool showEnded;
        /// <summary>
        /// Whether the detail side shows the current step's requirements (true) or the whole-quest
        /// summary (false). Every new selection puts it back to false.
        /// </summary>
        private bool stepPage;
        private Text tabProgLabel, tabEndLabel;
        private RectTransform listContent, descContent, stepsContent;
        private ScrollRect listScroll, descScroll, stepsScroll;
        private Text titleText, descText, condText, itemsText, emptyText;
        private RectTransform btnLeft, btnMid, btnGift, btnTrack, btnGo;
        private Text btnLeftLabel, btnMidLabel, btnTrackLabel, btnGoLabel;
        /// <summary>
        /// The one modal panel open now (gift view or give-up confirm), or null. CloseOverlay
        /// clears it before another is opened.
        /// </summary>
        private RectTransform overlay;

        /// <summary>The quest picked in the list - -1 while none is.</summary>
        private int selectedId = -1;

        // ---------------------------------------------------------------- frame

        protected override string Title => RanGameWord.Get("QUEST_WINDOW_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.84f;

        /// <summary>
        /// Builds every widget once, in drawing order, and then calls Refresh. Refresh and the
        /// builders below rely on all these fields being set, and Refresh returns early while Body
        /// is null.
        /// </summary>
        protected override void BuildContent()
        {
            // Each tab takes half the list width less 3: 200 / 2 - 3 = 97. The second tab starts
            // at 6 + 97 + 6 = 109 and ends at 206, the right edge of the list.
            float tab = Design.ListW / 2f - 3f;
            // Each tab only sets showEnded and refreshes. Refresh then keeps the selection if it
            // belongs to that tab, or picks the tab's first quest.
            tabProgFace = RectButton(Body, "TabProg",
                new Vector4(Design.Pad, Design.TabY, tab, Design.TabH),
                RanGameWord.Get("QUEST_LIST_BUTTON", 0), out tabProgLabel,
                () => { showEnded = false; Refresh(); }).GetComponent<Image>();
            tabEndFace = RectButton(Body, "TabEnd",
                new Vector4(Design.Pad + tab + 6f, Design.TabY, tab, Design.TabH),
                RanGameWord.Get("QUEST_LIST_BUTTON", 1), out tabEndLabel,
                () => { showEnded = true; Refresh(); }).GetComponent<Image>();

            // The panel is created before the scroll view, so it draws underneath it as a frame.
            // The scroll is inset 3 units on every side.
            Panel(Body, "ListBack", Design.ListX, Design.ListY, Design.ListW, Design.ListH);
            listScroll = MakeScroll(Body, "List", Design.ListX + 3f, Design.ListY + 3f,
                Design.ListW - 6f, Design.ListH - 6f, out listContent);
            // Rows stack top to bottom at the heights their LayoutElements ask for. The fitter
            // grows the content to the rows' total height, which is what lets the ScrollRect
            // scroll. For example, 8 rows take 8 × 40 + 7 × 3 = 341 units against a 310 unit
            // viewport.
            var layout = listContent.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = Design.RowGap * Scale;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            listContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            titleText = TextAt(Body, "Title",
                new Vector4(Design.DetailX, Design.TitleY, Design.DetailW, Design.TitleH),
                string.Empty, TextAnchor.MiddleLeft, RanQuestState.ColorGold);
            // The title font scales with the window but never drops below 10.
            titleText.fontSize = Mathf.Max(10, Mathf.RoundToInt(14f * Scale));
            titleText.fontStyle = FontStyle.Bold;

            Panel(Body, "DescBack", Design.DetailX, Design.DescY, Design.DetailW, Design.DescH);
            descScroll = MakeScroll(Body, "Desc", Design.DetailX + 4f, Design.DescY + 4f,
                Design.DetailW - 8f, Design.DescH - 8f, out descContent);
            // The description is one wrapping Text inside its own scroll, so a long description
            // scrolls rather than spilling over the condition line.
            descText = WrapText(descContent, 12f, TextOn);

            condText = TextAt(Body, "Cond",
                new Vector4(Design.DetailX + 4f, Design.CondY, Design.DetailW - 8f, Design.CondH),
                string.Empty, TextAnchor.MiddleLeft, RanQuestState.ColorOrange);
            condText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            // The steps frame holds the check rows from CheckRow. They stack like the list rows,
            // with 2 units between them.
            Panel(Body, "StepsBack", Design.DetailX, Design.StepsY, Design.DetailW, Design.StepsH);
            stepsScroll = MakeScroll(Body, "Steps", Design.DetailX + 4f, Design.StepsY + 4f,
                Design.DetailW - 8f, Design.StepsH - 8f, out stepsContent);
            var stepsLayout = stepsContent.gameObject.AddComponent<VerticalLayoutGroup>();
            stepsLayout.spacing = 2f * Scale;
            stepsLayout.childForceExpandHeight = false;
            stepsLayout.childForceExpandWidth = true;
            stepsLayout.childControlHeight = true;
            stepsLayout.childControlWidth = true;
            stepsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            itemsText = TextAt(Body, "Items",
                new Vector4(Design.DetailX + 4f, Design.ItemsY, Design.DetailW - 8f, Design.ItemsH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            itemsText.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            // This text sits over the steps frame. It reads "-" only while no quest can be shown
            // and is empty otherwise.
            emptyText = TextAt(Body, "Empty",
                new Vector4(Design.DetailX, Design.StepsY, Design.DetailW, 40f),
                string.Empty, TextAnchor.MiddleCenter, TextOff);
            emptyText.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));

            // The buttons are laid out left to right, and x advances by one button width plus the
            // gap after each one.
            float x = Design.DetailX;
            btnLeft = RectButton(Body, "Left", new Vector4(x, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 0), out btnLeftLabel, OnLeftButton);
            x += Design.ButtonW + Design.ButtonGap;
            // Mid flips between the summary page and the step page. BuildMainPage and
            // BuildStepPage set its caption.
            btnMid = RectButton(Body, "Mid", new Vector4(x, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 1), out btnMidLabel,
                () => { stepPage = !stepPage; Refresh(); });
            x += Design.ButtonW + Design.ButtonGap;
            btnGift = RectButton(Body, "Gift", new Vector4(x, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 4), out _, ShowGiftView);
            x += Design.ButtonW + Design.ButtonGap;
            // Track passes the picked id with true. The refresh afterwards redraws the " *" marks
            // on the row and on this button's caption.
            btnTrack = RectButton(Body, "Track", new Vector4(x, Design.ButtonY, Design.ButtonW + 4f, Design.ButtonH),
                RanGameWord.Get("QUEST_STEP_BUTTON", 2), out btnTrackLabel, () =>
                {
                    if (selectedId >= 0) RanQuestState.Track(selectedId, true);
                    Refresh();
                });
            // The extra 4 matches the wider Track button, so Go starts right after it.
            x += Design.ButtonW + Design.ButtonGap + 4f;
            // Go needs a picked quest and a navigator instance. The id is copied, the window
            // hides, and then the navigator is toggled with that id. BuildDetail switches this
            // caption when the quest is the navigator's active one.
            btnGo = RectButton(Body, "Go", new Vector4(x, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                Tr.T("ไปเลย"), out btnGoLabel, () =>
                {
                    if (selectedId < 0 || RanQuestNavigator.Instance == null) return;
                    int questId = selectedId;
                    Hide();
                    RanQuestNavigator.Toggle(questId);
                });

            // Fills the list and the detail side for the first time.
            Refresh();
        }

        /// <summary>
        /// Removing before adding keeps a single subscription when Show runs twice in a row, since
        /// removing a handler that is not attached does nothing in C#.
        /// </summary>
        public override void Show()
        {
            base.Show();
            RanQuestState.Changed -= Refresh;
            RanQuestState.Changed += Refresh;
            Refresh();
        }

        /// <summary>
        /// Unsubscribing first stops a hidden window from rebuilding on every quest change. Any
        /// open gift or confirm panel is closed with it.
        /// </summary>
        public override void Hide()
        {
            RanQuestState.Changed -= Refresh;
            CloseOverlay();
            base.Hide();
        }

        /// <summary>Open the window on one quest - the running list before the ended one.</summary>
        public void ShowQuest(int questId)
        {
            // The ended tab is chosen only when the quest is not running but has an ended record.
            // A quest in neither falls to the running tab, where Refresh drops the id and picks
            // the first running quest.
            selectedId = questId;
            showEnded = !RanQuestState.Proc.ContainsKey(questId) && RanQuestState.End.ContainsKey(questId);
            stepPage = false;
            // A closed window is opened through Show, which refreshes on its own. An open one just
            // refreshes.
            if (!IsOpen)
            {
                Show();
                return;
            }
            Refresh();
        }

        // ---------------------------------------------------------------- list

        private void Refresh()
        {
            // Body is null until the content is built, and Refresh can be reached through Show or
            // the Changed event before that.
            if (Body == null)
                return;

            tabProgLabel.color = showEnded ? TabOff : RanQuestState.ColorGold;
            tabEndLabel.color = showEnded ? RanQuestState.ColorGold : TabOff;
            // The active tab gets the gold caption and the other the grey one. Bronze gets whether
            // the face is the active one and its pixel height.
            RanBotWidgets.Bronze(tabProgFace, !showEnded, Design.TabH * Scale);
            RanBotWidgets.Bronze(tabEndFace, showEnded, Design.TabH * Scale);

            // A selection that is not in the shown tab's dictionary is dropped. For example, when
            // quest 12 leaves Proc after a Changed event while the running tab is up, the
            // selection falls back to the first running quest.
            if (selectedId >= 0 && (showEnded
                    ? !RanQuestState.End.ContainsKey(selectedId)
                    : !RanQuestState.Proc.ContainsKey(selectedId)))
                selectedId = -1;
            if (selectedId < 0)
            {
                // Takes the first key the enumeration yields and stops. With an empty dictionary
                // selectedId stays at -1 and the detail shows "-".
                if (!showEnded)
                    foreach (int questId in RanQuestState.Proc.Keys)
                    {
                        selectedId = questId;
                        break;
                    }
                else
                    foreach (int questId in RanQuestState.End.Keys)
                    {
                        selectedId = questId;
                        break;
                    }
                // Only a repicked selection resets the page, so a refresh from a state change
                // keeps the step page open on the same quest.
                stepPage = false;
            }

            // The list goes first, then the detail; both read selectedId, which is settled by this
            // point.
            BuildList();
            BuildDetail();
        }

        private void BuildList()
        {
            // Removes the previous rows, walking backwards over the children. Unity destroys the
            // objects at the end of the frame.
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            if (!showEnded)
            {
                // Running rows read as the quest title plus " *" when tracked. The picked row gets
                // orange text on the selected background.
                foreach (RanQuestState.Prog prog in RanQuestState.Proc.Values)
                {
                    // The id is copied into a local so each row's tap handler captures its own
                    // quest.
                    int questId = prog.Id;
                    bool tracked = RanQuestState.IsTracked(questId);
                    string words = RanQuestTable.TitleOf(questId) + (tracked ? " *" : string.Empty);
                    ListRow(words, questId == selectedId ? RanQuestState.ColorOrange : Color.white,
                        questId == selectedId, () =>
                        {
                            selectedId = questId;
                            stepPage = false;
                            Refresh();
                        });
                }
                return;
            }

            // "[Completed/Attempted:3]"
            foreach (RanQuestState.EndRec rec in RanQuestState.End.Values)
            {
                int questId = rec.Id;
                string words = RanQuestTable.TitleOf(questId) + " ["
                    + RanGameWord.Get("QUEST_COMPLETE", rec.Complete ? 1 : 0) + "/" + string.Format("{0}:{1}]",
                        RanGameWord.Get("QUEST_TRYCOUNT", 0), rec.Count);
                // Green for a finished one, red for a missed one.
                Color colour = rec.Complete ? RanQuestState.ColorGreenYellow : RanQuestState.ColorNegative;
                // The picked row turns orange whatever its outcome.
                if (questId == selectedId)
                    colour = RanQuestState.ColorOrange;
                ListRow(words, colour, questId == selectedId, () =>
                {
                    selectedId = questId;
                    stepPage = false;
                    Refresh();
                });
            }
        }

        /// <summary>
        /// The row's Image is both its background and the hit area for the RanHudButton. The
        /// LayoutElement pins its height at RowH × Scale, so the layout group neither stretches nor
        /// squashes it.
        /// </summary>
        private void ListRow(string words, Color colour, bool selected, System.Action onTap)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(listContent, false);
            var rect = go.GetComponent<RectTransform>();
            var image = go.GetComponent<Image>();
            image.color = selected ? RowSelected : RowBack;
            image.raycastTarget = true;
            var element = go.GetComponent<LayoutElement>();
            element.preferredHeight = Design.RowH * Scale;
            element.minHeight = Design.RowH * Scale;
            Outline(rect, RowEdge);

            // The label starts 6 units in and spans the row's full 40 unit height.
            var label = TextAt(rect, "Label", new Vector4(6f, 0f, Design.ListW - 18f, Design.RowH), words,
                TextAnchor.MiddleLeft, colour);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long titles wrap onto more lines and are cut off at the bottom of the row rather
            // than growing it.
            label.verticalOverflow = VerticalWrapMode.Truncate;

            var hot = go.AddComponent<RanHudButton>();
            hot.Id = "quest_row";
            hot.Init(image, null, label);
            // Rows act on Pressed, whereas the buttons made by RectButton act on Released.
            hot.Pressed += () => onTap?.Invoke();
        }

        // ---------------------------------------------------------------- detail

        private void BuildDetail()
        {
            // Step rows are rebuilt on every refresh, and both pages add to the same container.
            for (int i = stepsContent.childCount - 1; i >= 0; i--)
                Destroy(stepsContent.GetChild(i).gameObject);

            // A quest is shown only when the table knows it and it has either a running record or
            // an ended one.
            RanQuestTable.Quest quest = selectedId >= 0 ? RanQuestTable.Get(selectedId) : null;
            RanQuestState.Prog prog = selectedId >= 0 ? RanQuestState.FindProc(selectedId) : null;
            RanQuestState.EndRec end = selectedId >= 0 ? RanQuestState.FindEnd(selectedId) : null;
            bool any = quest != null && (prog != null || end != null);

            // Every button starts hidden and the condition and items lines start empty. Each
            // branch below switches on only what it needs.
            btnLeft.gameObject.SetActive(false);
            btnMid.gameObject.SetActive(false);
            btnGift.gameObject.SetActive(false);
            btnTrack.gameObject.SetActive(false);
            btnGo.gameObject.SetActive(false);
            condText.text = string.Empty;
            itemsText.text = string.Empty;

            // With nothing to show, the title and description are blanked and "-" stands in the
            // steps frame.
            if (!any)
            {
                titleText.text = string.Empty;
                descText.text = string.Empty;
                emptyText.text = "-";
                return;
            }
            emptyText.text = string.Empty;

            // An ended quest - only its title, description and rewards.
            if (prog == null)
            {
                titleText.text = quest.title;
                descText.text = quest.desc;
                // An ended quest can only open its gift view, and only when it has a reward. Its
                // step frame stays empty and Track and Go stay hidden.
                btnGift.gameObject.SetActive(quest.HasReward);
                return;
            }

            // A running quest always offers Track. The Track caption gets " *" while the quest is
            // tracked.
            btnGift.gameObject.SetActive(quest.HasReward);
            btnTrack.gameObject.SetActive(true);
            btnTrackLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 2)
                + (RanQuestState.IsTracked(prog.Id) ? " *" : string.Empty);
            // Go appears only when a navigator instance exists. Its caption switches while this
            // quest is the navigator's active one.
            btnGo.gameObject.SetActive(RanQuestNavigator.Instance != null);
            btnGoLabel.text = RanQuestNavigator.ActiveQuestId == prog.Id
                ? Tr.T("หยุดเดิน") : Tr.T("ไปเลย");

            // The same running quest is drawn as a summary or as its current step, depending on
            // stepPage.
            if (!stepPage)
                BuildMainPage(quest, prog);
            else
                BuildStepPage(quest, prog);

            // Let the description and the steps start at the top of their frames.
            if (descScroll != null)
                descScroll.verticalNormalizedPosition = 1f;
            if (stepsScroll != null)
                stepsScroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>The page that sums the whole quest up - title, description, then
        /// the first line of every step with a tick against the ones it completed.</summary>
        private void BuildMainPage(RanQuestTable.Quest quest, RanQuestState.Prog prog)
        {
            // The summary page fills the title, the description, the time limit line, a row per
            // step, the items line and the Mid and Left buttons.
            titleText.text = quest.title;
            descText.text = quest.desc;

            // The time limit, on its own line.
            if (quest.IsLimitTime)
            {
                // A limit in seconds is split into minutes and seconds. For example, 125 gives
                // "2<unit 0> 5<unit 1>", and 45 gives "45<unit 1>" with no minutes part.
                int minutes = quest.limitTime / 60;
                int seconds = quest.limitTime % 60;
                string words = minutes > 0
                    ? string.Format("{0}{1} {2}{3}", minutes,
                        RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 0),
                        seconds, RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 1))
                    : string.Format("{0}{1}", seconds,
                        RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 1));
                condText.text = RanGameWord.Get("QUEST_CONDITION", 0) + " - "
                    + RanGameWord.Get("QUEST_MAIN_CONDITION", 0) + " : [" + words + "]";
            }

            // Steps before prog.Step are grey with the filled check, the step at prog.Step is
            // gold, and later ones are white. With prog.Step = 2 of 4 steps, rows 0 and 1 are
            // ticked, row 2 is gold and row 3 is white.
            for (int i = 0; i < quest.StepCount; i++)
            {
                RanQuestTable.Step step = quest.steps[i];
                Color colour = Color.white;
                bool done = false;
                if (i < prog.Step)
                {
                    colour = RanQuestState.ColorDarkGray;
                    done = true;
                }
                else if (i == prog.Step)
                {
                    colour = RanQuestState.ColorGold;
                }
                // An untitled step shows its 1-based number, so the first one reads "1".
                string words = !string.IsNullOrEmpty(step.title)
                    ? step.title : string.Format("{0}", i + 1);
                // Tapping any step row opens the step page. That page always shows the step at
                // prog.Step, not the row that was tapped.
                CheckRow(words, colour, done, () => { stepPage = true; Refresh(); });
            }

            itemsText.text = ItemsLine(prog);

            btnMid.gameObject.SetActive(true);
            btnMidLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 1);
            // Left reads Complete once the progress says the quest can be handed in. Otherwise it
            // reads Give Up when the quest allows giving up, and in any other case it stays
            // hidden.
            if (prog.IsCompletable)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 3); // Complete
            }
            else if (quest.IsGiveUp)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 0); // Give Up
            }
        }

        /// <summary>The page that lists the requirements of the step held now.</summary>
        private void BuildStepPage(RanQuestTable.Quest quest, RanQuestState.Prog prog)
        {
            // The current step is looked up by prog.Step. When it comes back null, the title falls
            // back to the quest's, the description is blank and no requirement rows appear.
            RanQuestTable.Step step = quest.GetStep(prog.Step);
            RanQuestState.StepProg sp = prog.StepProg;

            titleText.text = step != null && !string.IsNullOrEmpty(step.title) ? step.title : quest.title;
            descText.text = step != null ? step.desc : string.Empty;

            if (step != null)
            {
                // Each requirement the step has becomes one row. It is grey with the filled check
                // once the matching flag in the step progress is set, and none of these rows can
                // be tapped.
                if (step.NeedsTalk)
                    CheckRow(Obj(step.objNpcTalk, step.npcName),
                        sp.Talk ? RanQuestState.ColorDarkGray : Color.white, sp.Talk, null);
                // Item steps get a heading row first: the step's own objective text, or the items
                // line when that text is empty.
                if (step.NeedsQItem)
                {
                    // The wanted line, then each item handed in against the count.
                    CheckRow(string.IsNullOrEmpty(step.objMobGen) ? ItemsLine(prog) : step.objMobGen,
                        sp.QItem ? RanQuestState.ColorDarkGray : Color.white, sp.QItem, null);
                    foreach (RanQuestTable.GenItem want in step.mobGen)
                    {
                        // The name comes from the entry itself, then from the item table, then
                        // from the raw id. The table lookup splits the id into its low and high 16
                        // bits, so 0x00050012 looks up (18, 5).
                        string name = !string.IsNullOrEmpty(want.itemName)
                            ? want.itemName
                            : RanItemTable.Get((int)(want.itemId & 0xFFFF), (int)(want.itemId >> 16))?.Name
                              ?? want.itemId.ToString();
                        int have = prog.CountItem(want.itemId);
                        // A wanted count of zero or less is met by holding any of the item. For
                        // example, num 5 with 3 held shows "[3/5]" in gold, not ticked.
                        bool done = want.num <= 0 ? have > 0 : have >= want.num;
                        CheckRow(string.Format("  {0} [{1}/{2}]", name, have, want.num),
                            done ? RanQuestState.ColorDarkGray : RanQuestState.ColorGold, done, null);
                    }
                }
                // The kill row shows kills so far against the kills needed, and it ticks once the
                // progress reports all of them.
                if (step.NeedsMobKill)
                    CheckRow(string.Format("{0} [{1}/{2}]",
                            Obj(step.objMobKill, step.mobName), sp.NumMob, step.mobKillNum),
                        sp.MobAll ? RanQuestState.ColorDarkGray : RanQuestState.ColorGold, sp.MobAll, null);
                if (step.NeedsReach)
                    CheckRow(Obj(step.objReach, null),
                        sp.Reach ? RanQuestState.ColorDarkGray : Color.white, sp.Reach, null);
                // With no objective text, the level row falls back to "Lv." and the required
                // level.
                if (step.NeedsLevel)
                    CheckRow(Obj(step.objLevelUp, string.Format("Lv.{0}", step.level)),
                        sp.Level ? RanQuestState.ColorDarkGray : Color.white, sp.Level, null);
            }

            // The items line is shown under both pages.
            itemsText.text = ItemsLine(prog);

            btnMid.gameObject.SetActive(true);
            // On this page Mid reads Back. Pressing it flips stepPage and returns to the summary.
            btnMidLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 1); // Back
            if (prog.IsCompletable)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 3); // Complete
            }
            else if (quest.IsGiveUp)
            {
                btnLeft.gameObject.SetActive(true);
                // The give-up caption here comes from the step-page word list, while the summary
                // page takes it from the main list.
                btnLeftLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 0); // Give Up
            }
        }

        /// <summary>
        /// Returns the objective text when it has any, otherwise the fallback, and an empty string
        /// when both are missing.
        /// </summary>
        private static string Obj(string obj, string fallback)
            => string.IsNullOrEmpty(obj) ? fallback ?? string.Empty : obj;

        /// <summary>"Gain Items : Iron Sword, Leather Boots x2" - the quest's items,
        /// empty when it holds none.</summary>
        private static string ItemsLine(RanQuestState.Prog prog)
        {
            // Each held item is named from the item table and gets " x" plus the count when more
            // than one is held. For example, an unknown item (3, 7) held twice reads "(3,7) x2".
            if (prog.Items.Count == 0)
                return string.Empty;
            var names = new System.Collections.Generic.List<string>();
            foreach (RanQuestState.QuestItem item in prog.Items)
            {
                string name = RanItemTable.Get(item.Mid, item.Sid)?.Name
                    ?? string.Format("({0},{1})", item.Mid, item.Sid);
                names.Add(item.Count > 1 ? string.Format("{0} x{1}", name, item.Count) : name);
            }
            return RanGameWord.Get("QUEST_MAIN_ITEM_TITLE", 0) + " : " + string.Join(", ", names);
        }

        /// <summary>One row with a check mark - <c>QUEST_CHECK</c>, or <c>QUEST_CHECK_F</c> when done.</summary>
        private void CheckRow(string words, Color colour, bool done, System.Action onTap)
        {
            // A check row is laid out by the steps layout group at a fixed 22 × Scale height.
            var go = new GameObject("Check", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(stepsContent, false);
            var rect = go.GetComponent<RectTransform>();
            var element = go.GetComponent<LayoutElement>();
            element.preferredHeight = 22f * Scale;
            element.minHeight = 22f * Scale;

            // The filled sprite marks a done requirement and the empty one an open one. It sits 2
            // units in, at 16 units square.
            var check = ArtAt(rect, "Check", done ? "QUEST_CHECK_F" : "QUEST_CHECK",
                new Vector4(2f, 3f, Design.CheckSize, Design.CheckSize));
            check.preserveAspect = true;

            // The label starts at 24 units, clearing the 2 + 16 unit check mark.
            var label = TextAt(rect, "Label",
                new Vector4(24f, 0f, Design.DetailW - 36f, 22f), words, TextAnchor.MiddleLeft, colour);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;

            // Only rows given a tap action get an Image and a button. The fully transparent Image
            // exists only to catch the tap, so step-page rows stay inert.
            if (onTap != null)
            {
                var image = go.AddComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0f);
                image.raycastTarget = true;
                var hot = go.AddComponent<RanHudButton>();
                hot.Id = "quest_step_row";
                hot.Init(image, null, label);
                hot.Pressed += () => onTap();
            }
        }

        // -------------------------------------------------------------- buttons

        /// <summary>Complete when it reads finished, otherwise give up after a confirm.</summary>
        private void OnLeftButton()
        {
            // The progress is fetched again at press time rather than taken from what was drawn.
            // With no running record nothing happens.
            RanQuestState.Prog prog = selectedId >= 0 ? RanQuestState.FindProc(selectedId) : null;
            if (prog == null)
                return;
            if (prog.IsCompletable)
            {
                // Completing is sent at once, with no confirm.
                RanQuestState.SendComplete(prog.Id);
                return;
            }
            // The id is copied so the confirm's Yes acts on the quest that was picked when the
            // button was pressed.
            int questId = prog.Id;
            string words = RanGameText.Get("QUEST_GIVEUP_CONFIRM");
            Confirm(words, () => RanQuestState.SendGiveUp(questId));
        }

        private void ShowGiftView()
        {
            // Builds a heading line and then one line per reward that is non-zero or non-empty,
            // and shows them in a centred overlay.
            RanQuestTable.Quest quest = selectedId >= 0 ? RanQuestTable.Get(selectedId) : null;
            if (quest == null)
                return;
            var lines = new System.Collections.Generic.List<(string, Color)>
            {
                (RanGameWord.Get("QUEST_GIFT", 9), RanQuestState.ColorGreenYellow),
            };
            if (quest.giftExp != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 0) + " : " + quest.giftExp, Color.white));
            if (quest.giftMoney != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 1) + " : " + quest.giftMoney, Color.white));
            if (quest.giftElement != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 2) + " : " + quest.giftElement, Color.white));
            if (quest.giftLifePoint != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 3) + " : " + quest.giftLifePoint, Color.white));
            if (quest.giftDisPK != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 4) + " : " + quest.giftDisPK, Color.white));
            if (quest.giftSkillPoint != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 5) + " : " + quest.giftSkillPoint, Color.white));
            if (quest.giftStatsPoint != 0) lines.Add((RanGameWord.Get("QUEST_GIFT", 6) + " : " + quest.giftStatsPoint, Color.white));
            if (quest.giftItems != null && quest.giftItems.Length > 0)
            {
                var names = new System.Collections.Generic.List<string>();
                foreach (RanQuestTable.ItemRef item in quest.giftItems)
                {
                    // Items with no name from either source are left out. If every item lacks one,
                    // the items line still appears with nothing after " : ".
                    string name = !string.IsNullOrEmpty(item.name) ? item.name
                        : RanItemTable.Get(item.mid, item.sid)?.Name;
                    if (!string.IsNullOrEmpty(name))
                        names.Add(item.turnNum > 1 ? string.Format("{0} x{1}", name, item.turnNum) : name);
                }
                lines.Add((RanGameWord.Get("QUEST_GIFT", 7) + " : " + string.Join(", ", names), Color.white));
            }
            // Skills are joined as each element's own text.
            if (quest.giftSkills != null && quest.giftSkills.Length > 0)
                lines.Add((RanGameWord.Get("QUEST_GIFT", 8) + " : "
                    + string.Join(", ", quest.giftSkills), Color.white));

            CloseOverlay();
            // The overlay grows with the line count: 22 units per line plus 60. With a heading,
            // exp and money that is 3 × 22 + 60 = 126, centred at y = (360 - 126) / 2 = 117, with
            // Ok at 126 - 42 = 84.
            const float W = 300f, RowH = 22f;
            float h = lines.Count * RowH + 60f;
            overlay = Overlay("GiftView", (Design.Width - W) * 0.5f, (Design.Height - h) * 0.5f, W, h);
            RectTransform f = overlay;
            for (int i = 0; i < lines.Count; i++)
            {
                var text = TextAt(f, "L" + i, new Vector4(10f, 8f + i * RowH, W - 20f, RowH),
                    lines[i].Item1, TextAnchor.MiddleLeft, lines[i].Item2);
                text.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            }
            RectButton(f, "Ok", new Vector4(W * 0.5f - 40f, h - 42f, 80f, 32f),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _, CloseOverlay);
        }

        /// <summary>
        /// Opens a centred 320 × 130 panel with the message and Yes / No, replacing any other
        /// overlay. Yes closes the panel before running its action.
        /// </summary>
        private void Confirm(string text, System.Action yes)
        {
            CloseOverlay();
            const float W = 320f, H = 130f;
            overlay = Overlay("Confirm", (Design.Width - W) * 0.5f, (Design.Height - H) * 0.5f, W, H);
            RectTransform f = overlay;
            var words = TextAt(f, "Text", new Vector4(10f, 8f, W - 20f, 60f), text, TextAnchor.MiddleCenter, TextOn);
            words.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            words.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Both buttons are 100 wide with 12 units between them around the centre, at by = 130
            // - 34 - 10 = 86.
            float bw = 100f, bh = 34f, by = H - bh - 10f;
            RectButton(f, "Yes", new Vector4(W * 0.5f - bw - 6f, by, bw, bh),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), out _, () => { CloseOverlay(); yes?.Invoke(); });
            // No gets a light grey tint, and the tint keeps RectButton from applying the bronze
            // look to it.
            RectButton(f, "No", new Vector4(W * 0.5f + 6f, by, bw, bh),
                RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), out _, CloseOverlay, new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// Passes the field by reference so the shared helper can clear it along with the panel.
        /// </summary>
        private void CloseOverlay() => CloseModalOverlay(ref overlay);

        // ------------------------------------------------------------ primitives

        private Text WrapText(RectTransform content, float designSize, Color colour)
        {
            // Makes one wrapping Text whose fitter sizes its height to its lines. The layout group
            // and fitter added to the content make the content follow that height, which is what
            // the ScrollRect scrolls over. Because components are added to content, each content
            // object should get this only once.
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(content, false);
            var text = go.GetComponent<Text>();
            text.font = Font;
            text.color = colour;
            // The font scales from its design size but never goes below 9.
            text.fontSize = Mathf.Max(9, Mathf.RoundToInt(designSize * Scale));
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Rich text is on, so markup in a description is rendered rather than shown as text.
            text.supportRichText = true;
            text.raycastTarget = false;
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return text;
        }

        private ScrollRect MakeScroll(RectTransform parent, string name, float x, float y,
                                      float w, float h, out RectTransform content)
        {
            // The viewport clips its content with RectMask2D. Its transparent Image gives drags
            // and the scroll wheel a hit area even where there is no text.
            RectTransform viewport = Place(parent, name, new Vector4(x, y, w, h));
            viewport.gameObject.AddComponent<RectMask2D>();
            var image = viewport.gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;

            var go = new GameObject("Content", typeof(RectTransform));
            go.transform.SetParent(viewport, false);
            content = go.GetComponent<RectTransform>();
            // The content stretches across the top with a top pivot, so it grows downward and a
            // normalised position of 1 shows its top.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at its ends without a bounce. Sensitivity sets how far one
            // wheel notch moves it.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
            return scroll;
        }

        /// <summary>A recessed panel with a thin outline.</summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            // The panel does not take raycasts, so presses on its frame reach whatever lies under
            // it.
            RectTransform panel = Place(parent, name, new Vector4(x, y, w, h));
            var image = panel.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            Outline(panel, PanelEdge);
            return panel;
        }

        /// <summary>
        /// All overlays share the panel colours. ModalOverlay receives 0.45 as its last argument.
        /// </summary>
        private RectTransform Overlay(string name, float x, float y, float w, float h)
            => ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);

        private RectTransform RectButton(RectTransform parent, string name, Vector4 win, string caption,
                                         out Text label, System.Action onRelease)
            => RectButton(parent, name, win, caption, out label, onRelease, null);

        /// <summary>
        /// The button sprite is sliced. The multiplier 1 / Scale keeps its border at design
        /// thickness, with Scale floored at 0.01 to avoid dividing by zero; at Scale 2 it is 0.5.
        /// </summary>
        private RectTransform RectButton(RectTransform parent, string name, Vector4 win, string caption,
                                         out Text label, System.Action onRelease, Color? tint)
        {
            RectTransform rect = Place(parent, name, win);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = tint ?? Color.white;
            image.raycastTarget = true;
            // Untinted buttons get the bronze face at their pixel height, while a tinted button
            // keeps its tint.
            if (tint == null)
                RanBotWidgets.Bronze(image, false, win.w * Scale);

            label = TextAt(rect, "Label", new Vector4(3f, 0f, win.z - 6f, win.w), caption,
                TextAnchor.MiddleCenter);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));
            label.fontStyle = FontStyle.Bold;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit shrinks a long caption from the normal size down to the minimum, 7 × Scale
            // but never under 6.
            label.resizeTextForBestFit = true;
            label.resizeTextMaxSize = label.fontSize;
            label.resizeTextMinSize = Mathf.Max(6, Mathf.RoundToInt(7f * Scale));

            var hot = rect.gameObject.AddComponent<RanHudButton>();
            // The button id is "quest_" plus the lowercased object name, for example
            // "quest_tabprog".
            hot.Id = "quest_" + name.ToLowerInvariant();
            hot.Init(image, null, label);
            hot.Released += () => onRelease?.Invoke();
            return rect;
        }

        /// <summary>
        /// Draws a 1 unit line on each side of the target, as four child strips. Each entry gives
        /// anchor min, anchor max, offset min and offset max. The top strip stretches along y = 1
        /// and reaches 1 unit down; the bottom, left and right strips mirror it on their own edges.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            var edges = new[]
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f))
            };
            foreach ((Vector2 amin, Vector2 amax, Vector2 order, Vector2 osize) in edges)
            {
                var go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                var rect = go.GetComponent<RectTransform>();
                rect.anchorMin = amin;
                rect.anchorMax = amax;
                rect.offsetMin = order;
                rect.offsetMax = osize;
                var image = go.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }
    }
}
