/*
 * Drives a friend and block list window that reads its rows from RanFriendClient and sends the
 * player's choices back through RanFriendClient, RanPartyClient and the chat manager. The static
 * Toggle and ShowIncoming entry points keep one shared window on the given canvas and create it on
 * demand. BuildContent lays out the tabs, the Add button and a clipped, vertically scrolled list
 * with a pool of reusable rows. Refresh fills the rows for the current tab and runs again on tab
 * clicks and whenever RanFriendClient raises Changed. A row tap, the Add button and incoming
 * requests each open a modal overlay, and each overlay replaces any earlier one of the same kind.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Baked-atlas Friend window: a friend/block tab switcher over one
    /// own-drawn scrolling row list. Tap a row for Whisper / Party invite / Block / Del;
    /// the friends tab has an Add button opening a name entry, and an incoming invite shows
    /// an accept/decline prompt.</summary>
    public sealed class RanFriendWindow : RanAtlasWindow
    {
        // Client-space design size. Screen geometry = this * Scale (RanAtlasWindow.Place).
        private static class Design { public const float Width = 460f, Height = 380f, Pad = 8f,
            TabY = 4f, TabH = 30f, TabW = 96f, AddW = 96f, RowsY = 42f, RowH = 36f, RowPitch = 40f;
            /// <summary>
            /// Size of the row pool built up front; Refresh adds more rows when a list is longer
            /// than this, so it is not a cap on the number of entries.
            /// </summary>
            public const int MaxRows = 8; }
        /// <summary>
        /// Fixed palette shared by the panel, the rows, the online/offline dots and the gold
        /// overlay captions.
        /// </summary>
        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowBack = new Color(0.14f, 0.145f, 0.160f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Online = new Color(0.36f, 0.86f, 0.30f);
        private static readonly Color Offline = new Color(0.45f, 0.45f, 0.48f);
        private static readonly Color Gold = new Color(1.00f, 0.86f, 0.36f);

        /// <summary>
        /// The single live window; EnsureOn replaces it when the window is asked for on a different
        /// canvas.
        /// </summary>
        private static RanFriendWindow instance;

        /// <summary>
        /// Selects which entries Refresh shows and which actions OnRowTapped offers; any value
        /// other than 1 filters like the friends tab.
        /// </summary>
        private int tab;                    // 0 = FriendTab, 1 = BlockTab
        private readonly RectTransform[] tabButtons = new RectTransform[2];
        private readonly List<Row> rows = new List<Row>();
        private RectTransform rowContent;
        private Text[] tabLabels = new Text[2];
        private RectTransform sheet;
        private RectTransform nameEntry;
        private RectTransform incoming;
        private InputField nameField;

        /// <summary>
        /// Opens or closes the window, and refreshes only when it ends up open, so a freshly shown
        /// list matches the current friend data.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (!EnsureOn(canvas)) return;
            instance.Toggle();
            if (instance.IsOpen) instance.Refresh();
        }

        /// <summary>
        /// Empty names are dropped before any window is created, so a blank request never opens the
        /// prompt.
        /// </summary>
        public static void ShowIncoming(Transform canvas, string reqName)
        {
            if (string.IsNullOrEmpty(reqName)) return;
            if (!EnsureOn(canvas)) return;
            instance.OnAddRequest(reqName);
        }

        /// <summary>
        /// Returns false when there is no canvas or creation fails. An instance parented under
        /// another canvas is destroyed first and then rebuilt under the new one, so at most one
        /// window exists.
        /// </summary>
        private static bool EnsureOn(Transform canvas)
        {
            if (canvas == null) return false;
            if (instance != null && instance.transform.parent != canvas) { Destroy(instance.gameObject); instance = null; }
            if (instance == null) instance = Create<RanFriendWindow>(canvas);
            return instance != null;
        }

        protected override string Title { get { return RanGameWord.Get("FRIEND_WINDOW_NAME_STATIC"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.80f; } }

        /// <summary>
        /// Builds the whole fixed layout once, in design units; Place turns them into screen
        /// geometry.
        /// </summary>
        protected override void BuildContent()
        {
            // backing panel
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image bimg = back.gameObject.AddComponent<Image>();
            bimg.color = PanelBack;
            // The backing image does not take raycasts, so taps reach the tab, list and row
            // elements laid over it.
            bimg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // tab row: Friends | Blocks | Add
            for (int i = 0; i < 2; i++)
            {
                // Copying the loop index gives each tab's click handler its own tab number instead
                // of the shared loop variable.
                int captured = i;
                tabButtons[i] = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                    Body, "Tab" + i, new Vector4(Design.Pad + i * (Design.TabW + 4f), Design.TabY, Design.TabW, Design.TabH),
                    RanGameWord.Get("RNFRIEND_WINDOW", i + 1), Color.white, () => { tab = captured; Refresh(); });
            }
            // Right-aligned in the tab row: x = 460 - 8 - 96 = 356.
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                Body, "Add", new Vector4(Design.Width - Design.Pad - Design.AddW, Design.TabY, Design.AddW, Design.TabH),
                RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN"), Color.white, ShowNameEntry);

            // friend list: a masked viewport with a content child, drag-scrolled vertically.
            float listH = 290f;
            // The viewport spans y 42 to 332 inside the 380-unit body, which leaves room for
            // nothing below the list.
            RectTransform viewport = Place(Body, "FriendList", new Vector4(0f, Design.RowsY, Design.Width, listH));
            viewport.gameObject.AddComponent<RectMask2D>();
            Image vimg = viewport.gameObject.AddComponent<Image>();
            vimg.color = new Color(0f, 0f, 0f, 0f);
            // A fully transparent image that still takes raycasts, so a drag that starts between
            // or below rows still scrolls the list.
            vimg.raycastTarget = true;  // empty space takes the drag
            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport, false);
            rowContent = content.GetComponent<RectTransform>();
            // Anchored to the top and stretched across the width with a top pivot, so a larger
            // sizeDelta.y makes the content grow downward from the top edge.
            rowContent.anchorMin = new Vector2(0, 1); rowContent.anchorMax = new Vector2(1, 1);
            rowContent.pivot = new Vector2(0.5f, 1f);
            rowContent.offsetMin = Vector2.zero; rowContent.offsetMax = Vector2.zero;
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = rowContent;
            scroll.viewport = viewport;
            scroll.horizontal = false; scroll.vertical = true;
            // Clamped movement stops the list at its ends with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            for (int i = 0; i < Design.MaxRows; i++) rows.Add(BuildRow(i));
            Refresh();
        }

        /// <summary>
        /// Row index sets its fixed vertical slot: index 2 sits at y = 80, and because rows are 36
        /// high on a 40 pitch, each row is followed by a 4-unit gap.
        /// </summary>
        private Row BuildRow(int index)
        {
            float y = index * Design.RowPitch;
            Row r = new Row();
            r.Root = Place(rowContent, "FRow" + index, new Vector4(Design.Pad, y, Design.Width - Design.Pad * 2f, Design.RowH));
            r.Back = r.Root.gameObject.AddComponent<Image>();
            r.Back.color = RowBack;
            // Background and dot ignore raycasts so that the transparent Tap layer laid over the
            // row gets every press.
            r.Back.raycastTarget = false;
            RanPartyWindowParts.Outline(r.Root, RowEdge);

            RectTransform dotR = Place(r.Root, "Dot", new Vector4(Design.Pad, (Design.RowH - 10f) * 0.5f, 10f, 10f));
            r.Dot = dotR.gameObject.AddComponent<Image>();
            r.Dot.color = Offline;
            r.Dot.raycastTarget = false;

            // x = 26 is the row padding (8) plus the 10-wide dot plus an 8-unit gap.
            r.Name = TextAt(r.Root, "Name", new Vector4(8f + 10f + 8f, 0f, 180f, Design.RowH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            // Font size follows the window scale but never drops below 9; at Scale 0.5, 13 * 0.5
            // rounds to 7 and is raised to 9.
            r.Name.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            r.Info = TextAt(r.Root, "Info", new Vector4(210f, 0f, 228f, Design.RowH), string.Empty, TextAnchor.MiddleLeft, TextOff);
            r.Info.fontSize = Mathf.Max(9, Mathf.RoundToInt(11f * Scale));

            RectTransform rowTapR = Place(r.Root, "Tap", new Vector4(0f, 0f, Design.Width - Design.Pad * 2f, Design.RowH));
            Image invImg = rowTapR.gameObject.AddComponent<Image>();
            invImg.color = new Color(1f, 1f, 1f, 0f);
            invImg.raycastTarget = true;
            r.Button = rowTapR.gameObject.AddComponent<RanHudButton>();
            r.Button.Id = "friend_row" + index;
            r.Button.Init(invImg, null, null);
            int captured = index;
            // The handler keeps the slot index, not a name; OnRowTapped reads the name the slot
            // holds at tap time, because Refresh reassigns slots.
            r.Button.Pressed += () => OnRowTapped(captured);
            return r;
        }

        /// <summary>
        /// Subscribes to the static client events while the window is active and unsubscribes in
        /// OnDisable, so the static events never keep calling a disabled or destroyed window.
        /// </summary>
        private void OnEnable()
        {
            RanFriendClient.Changed += Refresh;
            RanFriendClient.AddRequest += OnAddRequest;
        }

        private void OnDisable()
        {
            RanFriendClient.Changed -= Refresh;
            RanFriendClient.AddRequest -= OnAddRequest;
        }

        /// <summary>
        /// Rebuilds the visible list from RanFriendClient.Friends each time, with no incremental
        /// diffing.
        /// </summary>
        private void Refresh()
        {
            // Refresh can be reached through Changed or Toggle before BuildContent has created the
            // list; the rowContent check turns such calls into no-ops.
            if (rowContent == null) return;
            for (int i = 0; i < tabButtons.Length; i++) RanPartyWindowParts.SetTabOn(tabButtons[i], i == tab);

            // FriendTab = !IsBlock; BlockTab = IsBlock.
            List<RanFriendClient.Friend> shown = new List<RanFriendClient.Friend>();
            foreach (RanFriendClient.Friend f in RanFriendClient.Friends)
                if ((tab == 1) == f.IsBlock) shown.Add(f);
            // Online entries come first, then entries are ordered by name with case ignored;
            // online "bob", offline "Al" and online "Amy" come out as Amy, bob, Al.
            shown.Sort((a, b) => a.Online == b.Online ? string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase) : (a.Online ? -1 : 1));

            while (rows.Count < shown.Count) rows.Add(BuildRow(rows.Count));
            // Content height is one pitch per entry, scaled, with a minimum of one row: 3 entries
            // at Scale 1 give 120, and an empty list still gives 40.
            rowContent.sizeDelta = new Vector2(0, Mathf.Max(shown.Count, 1) * Design.RowPitch * Scale);
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                if (i >= shown.Count)
                {
                    r.Root.gameObject.SetActive(false);
                    // Clearing EntryName makes taps on hidden rows fall through the guard in
                    // OnRowTapped.
                    r.EntryName = null;
                    continue;
                }
                RanFriendClient.Friend f = shown[i];
                r.Root.gameObject.SetActive(true);
                r.EntryName = f.Name;
                r.Name.text = f.Name;
                r.Dot.color = f.Online ? Online : Offline;
                string cls = RanCharClassWord.Abbrev(f.ClassIndex);
                // The club tag, if any, follows the class text as a colored rich-text span; an
                // empty club name adds nothing.
                string club = string.IsNullOrEmpty(f.ClubName) ? string.Empty : "   <color=#E8C66A>[" + f.ClubName + "]</color>";
                // The block tab shows only the class abbreviation. The friends tab prefixes the
                // level, so level 42 gives "Lv.42  " followed by the abbreviation.
                r.Info.text = (tab == 1 ? cls : string.Format("Lv.{0}  {1}", f.Level, cls)) + club;
                r.Info.supportRichText = true;
            }
        }

        /// <summary>
        /// Builds the action list for the tapped entry and shows it as a sheet whose caption is the
        /// entry's name.
        /// </summary>
        private void OnRowTapped(int index)
        {
            Row r = rows[index];
            if (r == null || string.IsNullOrEmpty(r.EntryName)) return;
            string name = r.EntryName;
            List<(string label, System.Action act)> items = new List<(string, System.Action)>();
            if (tab == 0)
            {
                // The move action is listed only when the entry is found and online.
                RanFriendClient.Friend f = RanFriendClient.Find(name);
                if (f != null && f.Online)
                    items.Add((RanGameWord.Get("RNFRIEND_FRIENDTAB_POPUP", 4), () => { RanFriendClient.MoveTo(name); Hide(); }));
                items.Add((RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN", 3), () => { RanChatManager.Instance?.Submit("/w " + name); Hide(); }));
                // Party invite is offered when the player is not in a party or leads the current
                // one.
                if (!RanPartyClient.InParty || RanPartyClient.IsMaster)
                    items.Add((Tr.T("ชวนตี้"), () => { RanPartyClient.Invite(0, name); Hide(); }));
                // Block and delete, unlike the other actions, do not hide the window afterwards.
                items.Add((RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN", 4), () => RanFriendClient.Block(name)));
                items.Add((RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN", 5), () => RanFriendClient.Del(name)));
            }
            else
            {
                // On the block tab the only action is the delete-block entry, which calls Del.
                items.Add((RanGameWord.Get("RNFRIEND_FRIEND_DELBLOCK"), () => RanFriendClient.Del(name)));
            }
            ShowSheet(name, items);
        }

        /// <summary>
        /// Sheet height fits the items plus a trailing Cancel: for 5 items, 8 + 26 + 5 * 50 + 44 +
        /// 8 = 336, centered at y = (380 - 336) / 2 = 22.
        /// </summary>
        private void ShowSheet(string caption, List<(string label, System.Action act)> items)
        {
            CloseOverlay(ref sheet);
            const float S = 220f, h = 44f, gap = 6f, pad = 8f;
            float titleH = 26f;
            float sheetH = pad + titleH + items.Count * (h + gap) + h + pad;
            sheet = Overlay("Sheet", (Design.Width - S) * 0.5f, (Design.Height - sheetH) * 0.5f, S, sheetH);
            Text cap = TextAt(sheet, "Caption", new Vector4(0f, pad, S, titleH - 4f), caption, TextAnchor.MiddleCenter, Gold);
            cap.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            float y = pad + titleH;
            foreach ((string label, System.Action act) in items)
            {
                System.Action captured = act;
                RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                    sheet, "Item", new Vector4(pad, y, S - pad * 2f, h), label, Color.white,
                    () => { CloseOverlay(ref sheet); captured?.Invoke(); });
                y += h + gap;
            }
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                sheet, "Cancel", new Vector4(pad, y, S - pad * 2f, h), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f), () => CloseOverlay(ref sheet));
        }

        /// <summary>
        /// Always builds a fresh entry box, replacing any open one, and focuses the field at the
        /// end so typing can start at once.
        /// </summary>
        private void ShowNameEntry()
        {
            CloseOverlay(ref nameEntry);
            const float W = 340f, h = 40f;
            float boxH = 140f;
            nameEntry = Overlay("NameEntry", (Design.Width - W) * 0.5f, (Design.Height - boxH) * 0.5f, W, boxH);
            Text t = TextAt(nameEntry, "Title", new Vector4(0f, 6f, W, 22f), RanGameWord.Get("RNFRIEND_FRIENDTAB_BTN"), TextAnchor.MiddleCenter, Gold);
            t.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            RectTransform fieldR = Place(nameEntry, "Field", new Vector4(14f, 36f, W - 28f, h));
            Image fimg = fieldR.gameObject.AddComponent<Image>();
            fimg.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fimg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldR, RowEdge);
            Text fieldText = TextAt(fieldR, "Text", new Vector4(8f, 0f, W - 16f - 28f, h), string.Empty, TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            fieldText.supportRichText = false;
            nameField = fieldR.gameObject.AddComponent<InputField>();
            nameField.textComponent = fieldText;
            // Names are limited to 16 characters on a single line.
            nameField.characterLimit = 16;
            nameField.lineType = InputField.LineType.SingleLine;

            // Buttons sit 10 units above the box bottom (140 - 40 - 10 = 90) and mirror each other
            // about the center with a 16-unit gap: Ok at x 42, Cancel at x 178.
            float btnY = boxH - h - 10f;
            float btnW = 120f;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                nameEntry, "Ok", new Vector4(W * 0.5f - btnW - 8f, btnY, btnW, h), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () =>
                { string nm = nameField != null ? nameField.text.Trim() : string.Empty; CloseOverlay(ref nameEntry); if (nm.Length > 0) RanFriendClient.Add(nm); });
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                nameEntry, "Cancel", new Vector4(W * 0.5f + 8f, btnY, btnW, h), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f), () => CloseOverlay(ref nameEntry));
            nameField.ActivateInputField();
        }

        /// <summary>
        /// Called from ShowIncoming and from RanFriendClient.AddRequest. Opens the window if it is
        /// closed and replaces any pending prompt, so only the latest request remains answerable.
        /// </summary>
        internal void OnAddRequest(string reqName)
        {
            CloseOverlay(ref incoming);
            if (!IsOpen) Show();
            const float W = 340f, hRow = 150f, btnH = 40f;
            incoming = Overlay("Incoming", (Design.Width - W) * 0.5f, (Design.Height - hRow) * 0.5f, W, hRow);
            Text q = TextAt(incoming, "Text", new Vector4(10f, 10f, W - 20f, 70f),
                RanTextFormat.Boost(RanGameText.Get("FRIEND_ADD"), reqName), TextAnchor.MiddleCenter, TextOn);
            q.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));
            // Wrapping keeps a long requester name within the 320-wide text area.
            q.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Yes/No pair near the bottom.
            float btnW = 120f, btnY = hRow - btnH - 10f;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                incoming, "Yes", new Vector4(W * 0.5f - btnW - 8f, btnY, btnW, btnH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () =>
                { RanFriendClient.AnswerAdd(true, reqName); CloseOverlay(ref incoming); });
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                incoming, "No", new Vector4(W * 0.5f + 8f, btnY, btnW, btnH), RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2),
                new Color(0.85f, 0.85f, 0.85f), () => { RanFriendClient.AnswerAdd(false, reqName); CloseOverlay(ref incoming); });
        }

        /// <summary>
        /// Closing goes through CloseModalOverlay with the field passed by reference, so each
        /// overlay slot is cleared along with its overlay.
        /// </summary>
        private void CloseOverlay(ref RectTransform overlay) => CloseModalOverlay(ref overlay);

        /// <summary>
        /// Every overlay of this window uses the panel colors with the same fixed last argument.
        /// </summary>
        private RectTransform Overlay(string name, float x, float y, float w, float h)
            => ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);

        /// <summary>
        /// Pooled row: the UI parts built once in BuildRow and the entry name that Refresh binds to
        /// the row.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root;
            public Image Back, Dot;
            public Text Name, Info;
            public RanHudButton Button;
            public string EntryName;
        }
    }
}
