/*
 * Positions the minimap crop and the party and war-pillar dots, keeps the chat log, its tabs and
 * filters, and the whisper badge, and runs the per-frame ticks for FPS, clock and notice fade.
 * Chat lines are appended to one of two static buffers (system and channel), trimmed to a backlog
 * and only marked dirty. LateUpdate redraws the log at most once per frame, and only while the
 * panel is open, by splitting the filtered lines into text segments with matching span models. Dot
 * and zoom changes all go through ApplyMinimapView, which turns a zoom and a player UV into a
 * uvRect crop and places each dot against that same crop.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The mobile lobby/world HUD, ported from res/MENU/MainMenu. A portrait 720x1280
    /// canvas with a safe-area band, every control anchored to a corner.
    ///
    /// In the world the live view is in the frame: the HP/MP/SP vial rings, the run/walk and rest
    /// toggles, XP, the minimap and the clock. The 2D sample scenes do the combat themselves, so no
    /// skill hot-bar is offered here and the four item slots are consumable slots, not abilities.
    /// Every button still reports the original's behaviour through an event.
    /// </summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// A null list counts as an empty roster. The list's entries are copied, so the caller may
        /// reuse or clear it after the call.
        /// </summary>
        public void SetPartyDots(List<(Vector2 uv, bool isMaster)> dots)
        {
            // An unchanged roster is a compare-and-return; a changed one rebuilds below.
            int n = dots?.Count ?? 0;
            if (n == partyUvs.Count)
            {
                bool same = true;
                for (int i = 0; i < n; i++)
                {
                    // A squared-distance threshold of 1e-12 treats any shift under 1e-6 in UV as
                    // no change, so a roster that has not moved costs no relayout.
                    if (dots[i].isMaster != partyUvs[i].isMaster
                        || (dots[i].uv - partyUvs[i].uv).sqrMagnitude > 1e-12f)
                    {
                        same = false;
                        break;
                    }
                }
                if (same) return;
            }
            partyUvs.Clear();
            if (dots != null) partyUvs.AddRange(dots);
            ApplyMinimapView();
        }

        /// <summary>1 shows the whole map; larger values crop toward the local player.</summary>
        public float MinimapZoom
        {
            get => minimapZoom;
            set
            {
                // The setter re-applies the view even when the clamped value is unchanged.
                minimapZoom = Mathf.Clamp(value, MinMinimapZoom, MaxMinimapZoom);
                ApplyMinimapView();
            }
        }

        /// <summary>
        /// The crop width is 1/zoom of the texture, and its height is that width times the area's
        /// height/width ratio, so the crop keeps the area's shape. Example: zoom 2 on a 200x100
        /// area gives uvW 0.5 and uvH 0.25. A player at u 0.1 would want minU -0.15, which clamps
        /// to 0, so the player dot sits at (0.1/0.5 - 0.5) * 200 = -60 px, left of centre. Near the
        /// map edge the crop stops and the dot moves off centre.
        /// </summary>
        void ApplyMinimapView()
        {
            if (MinimapImage == null) return;
            // Keeps the divisor at no less than MinMinimapZoom even if the field was never passed
            // through the clamping setter.
            float zoom = Mathf.Max(MinMinimapZoom, minimapZoom);
            float uvW = Mathf.Clamp01(1f / zoom);
            float mapAspect = Layout.MinimapSize.x > 0f ? Layout.MinimapSize.y / Layout.MinimapSize.x : 1f;
            float uvH = Mathf.Clamp01(uvW * mapAspect);

            float u = Mathf.Clamp01(minimapUv.x);
            // The incoming y is flipped because uvRect's v grows upward, so an input y of 0 lands
            // at the top of the texture.
            float v = 1f - Mathf.Clamp01(minimapUv.y);
            // Clamping to 1 - uvW keeps the whole crop inside the texture. At zoom 1 the range
            // collapses and minU is always 0.
            float minU = Mathf.Clamp(u - uvW * 0.5f, 0f, 1f - uvW);
            float minV = Mathf.Clamp(v - uvH * 0.5f, 0f, 1f - uvH);
            MinimapImage.uvRect = new Rect(minU, minV, uvW, uvH);

            if (MinimapPlayerDot == null || MinimapArea == null) return;
            Vector2 size = MinimapArea.rect.size;
            // The player's position within the crop, as a 0..1 fraction, becomes an offset from
            // the area's centre: 0.5 maps to the centre and 0 or 1 to an edge.
            MinimapPlayerDot.anchoredPosition = new Vector2(
                ((u - minU) / uvW - 0.5f) * size.x,
                ((v - minV) / uvH - 0.5f) * size.y);

            // The dot pool only grows. Surplus dots are hidden below rather than destroyed, so a
            // shrinking party reuses them later.
            while (partyDots.Count < partyUvs.Count)
            {
                var go = new GameObject("PartyDot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(MinimapArea, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Px(8f), Px(8f));
                var img = go.GetComponent<Image>();
                img.sprite = RanHudSkin.CircleMask;
                img.raycastTarget = false;
                partyDots.Add((rt, img));
                // The player dot is moved to the last sibling so it draws above every dot created
                // after it.
                MinimapPlayerDot.SetAsLastSibling();
            }
            for (int i = 0; i < partyDots.Count; i++)
            {
                if (i >= partyUvs.Count) { partyDots[i].rt.gameObject.SetActive(false); continue; }
                float pu = Mathf.Clamp01(partyUvs[i].uv.x);
                float pv = 1f - Mathf.Clamp01(partyUvs[i].uv.y);
                float du = (pu - minU) / uvW;               // dot's x as a 0..1 fraction of the view
                float dv = (pv - minV) / uvH;               // dot's y as a 0..1 fraction of the view
                // Dots outside the view are simply hidden.
                bool inView = du >= 0f && du <= 1f && dv >= 0f && dv <= 1f;
                partyDots[i].rt.gameObject.SetActive(inView);
                if (inView)
                {
                    partyDots[i].rt.anchoredPosition = new Vector2(
                        (du - 0.5f) * size.x,
                        (dv - 0.5f) * size.y);
                    // The master's dot gets its own colour, and the colour is set each pass
                    // because a pooled dot may have belonged to someone else before.
                    partyDots[i].image.color = partyUvs[i].isMaster ? PartyMasterDotColor : PartyDotColor;
                }
            }

            // War-pillar dots, via the same crop as the party dots, pinned to the view's edge.
            while (warDots.Count < warUvs.Count)
            {
                var go = new GameObject("WarPillarDot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(MinimapArea, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Px(12f), Px(12f));
                var img = go.GetComponent<Image>();
                img.sprite = RanHudSkin.CircleMask;
                img.raycastTarget = false;
                warDots.Add((rt, img));
                MinimapPlayerDot.SetAsLastSibling();
            }
            for (int i = 0; i < warDots.Count; i++)
            {
                if (i >= warUvs.Count) { warDots[i].rt.gameObject.SetActive(false); continue; }
                float wu = Mathf.Clamp01(warUvs[i].uv.x);
                float wv = 1f - Mathf.Clamp01(warUvs[i].uv.y);
                // Unlike party dots these fractions are clamped, not tested, which is what holds
                // an off-view pillar on the border.
                float du = Mathf.Clamp01((wu - minU) / uvW);
                float dv = Mathf.Clamp01((wv - minV) / uvH);
                warDots[i].rt.gameObject.SetActive(true);
                warDots[i].rt.anchoredPosition = new Vector2((du - 0.5f) * size.x, (dv - 0.5f) * size.y);
                warDots[i].image.color = warUvs[i].color;
            }
        }

        // ---- chat panel -------------------------------------------------------

        /// <summary>
        /// Drop the cached chat history so the panel starts empty. The HUD is a long-lived
        /// singleton that outlives a login session, so without this a new character would open to
        /// the previous account's whispers, party chat and system notices.
        /// </summary>
        public static void ResetChatHistory()
        {
            // The buffers are static, so they are cleared even when no HUD instance exists yet.
            // Only the redraw needs an instance.
            chatLines.Clear();
            sysLines.Clear();
            chatOwner = null;
            if (Instance == null) return;
            Instance.RequestChatLogRefresh();
            Instance.RefreshChatPeek();
        }

        /// <summary>
        /// The System bit in the selected tab's mask decides which of the two buffers the tab reads
        /// from.
        /// </summary>
        bool OnSystemTab => (ChatTabs[chatTab].Mask & RanChatType.System) != 0;

        List<ChatLine> CurrentChatLines => OnSystemTab ? sysLines : chatLines;

        /// <summary>
        /// Drops the oldest lines from the front and reports whether anything went. Example: a
        /// backlog of N holding N+3 lines loses its first 3.
        /// </summary>
        static bool TrimChat(List<ChatLine> lines)
        {
            if (lines.Count <= ChatBacklog) return false;
            lines.RemoveRange(0, lines.Count - ChatBacklog);
            return true;
        }

        /// <summary>
        /// Wipe the on-screen log without leaving the game. Both buffers, because the tab merge
        /// falls back to the normal one and would otherwise redraw what was just cleared.
        /// </summary>
        public void ClearChat()
        {
            chatLines.Clear();
            sysLines.Clear();
            // This only sets the dirty flag. The open panel redraws in LateUpdate; a closed one
            // redraws when it is shown.
            RequestChatLogRefresh();
            RefreshChatPeek();
        }

        /// <summary>
        /// A server announcement, stamped gold because it has no in-line colour of its own and
        /// would otherwise land in the log indistinguishable from other system lines.
        /// </summary>
        public void AddChatAnnouncement(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // An announcement goes into both buffers so it appears on system tabs and channel tabs
            // alike. LinePasses gives Announce lines their own rule.
            var line = new ChatLine
            {
                Type = RanChatType.System,
                Lang = RanChatLang.Any,
                Announce = true,
                Text = "<color=#" + AnnounceHex + "><b>" + text + "</b></color>",
            };
            chatLines.Add(line);
            sysLines.Add(line);
            TrimChat(chatLines);
            TrimChat(sysLines);
            RequestChatLogRefresh();
            // The peek line only changes while the panel is hidden.
            if (chatPanel == null || !chatPanel.activeSelf) RefreshChatPeek();
        }

        public void AddChatLine(string line) => AddChatLine(line, RanChatType.No);

        public void AddChatLine(string line, RanChatType type) => AddChatLine(line, type, default(RanChatLang));

        public void AddChatLine(string line, RanChatType type, RanChatLang lang) => AddChatLine(line, type, lang, null);

        /// <summary>
        /// Wrap a bare line in its own channel's colour. Already-marked-up lines (system notices,
        /// the server's own colour prefix) stay as given. No/System lines share one log and every
        /// real channel the other, buffering whether the tab is showing or not.
        /// </summary>
        public void AddChatLine(string line, RanChatType type, RanChatLang lang, RanChatLineMeta meta)
        {
            if (string.IsNullOrEmpty(line)) return;
            // Only the first character is checked: any line starting with '<' is taken as already
            // marked up and is not wrapped in the channel colour.
            if (line[0] != '<') line = "<color=#" + RanChatColor.HexOf(type) + ">" + line + "</color>";
            bool system = type == RanChatType.No || type == RanChatType.System;
            var log = system ? sysLines : chatLines;
            log.Add(new ChatLine { Type = type, Text = line, Lang = lang, Meta = meta });
            // A redraw is requested if trimming changed the buffer the current tab reads from, or
            // if the new line would pass the tab and language filters. Otherwise the line is only
            // buffered until some later redraw.
            if ((TrimChat(log) && system == OnSystemTab) || (Passes(type) && LangPasses(lang)))
                RequestChatLogRefresh();
            if (PeekShows(type) && LangPasses(lang) && (chatPanel == null || !chatPanel.activeSelf))
                RefreshChatPeek();
        }

        bool ChatPanelOpen => chatPanel != null && chatPanel.activeSelf;

        /// <summary>
        /// Many lines arriving in one frame set the same flag, so they cost a single rebuild.
        /// </summary>
        void RequestChatLogRefresh() => chatLogDirty = true;

        void FlushChatLogIfDirty()
        {
            // While the panel is closed the flag stays set, so ShowChat can flush it when the
            // panel opens.
            if (!chatLogDirty || !ChatPanelOpen) return;
            chatLogDirty = false;
            RefreshChatLog();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the redraw includes all lines added during the
        /// frame.
        /// </summary>
        void LateUpdate() => FlushChatLogIfDirty();

        static bool LangPasses(RanChatLang lang) => RanChatLangFilter.Shows(lang, RanGameOptions.ChatLanguage);

        public void RefreshChatFilter()
        {
            RequestChatLogRefresh();
            RefreshChatPeek();
        }

        /// <summary>
        /// No and System lines only pass on tabs with the System bit. A tab whose mask equals No
        /// accepts every other channel; otherwise the line's type must share a bit with the mask.
        /// </summary>
        bool Passes(RanChatType type)
        {
            RanChatType mask = ChatTabs[chatTab].Mask;
            if (type == RanChatType.No || type == RanChatType.System)
                return (mask & RanChatType.System) != 0;
            return mask == RanChatType.No || (mask & type) != 0;
        }

        /// <summary>
        /// Announcements skip the block and language filters. They show on catch-all tabs and on
        /// tabs with the System bit.
        /// </summary>
        bool LinePasses(ChatLine line)
        {
            if (line.Announce)
            {
                RanChatType mask = ChatTabs[chatTab].Mask;
                return mask == RanChatType.No || (mask & RanChatType.System) != 0;
            }
            if (HiddenByBlock(line)) return false;
            return Passes(line.Type) && LangPasses(line.Lang);
        }

        /// <summary>
        /// Only other players' channel lines can be hidden. Your own lines and system lines stay,
        /// and the check is on the speaker name in the meta.
        /// </summary>
        static bool HiddenByBlock(ChatLine line)
        {
            return line.Meta != null
                && !line.Meta.Mine
                && line.Type != RanChatType.System
                && line.Type != RanChatType.No
                && RanFriendClient.IsBlockedName(line.Meta.Speaker);
        }

        /// <summary>
        /// A friend or block list change refilters the chat and refreshes stall titles, which may
        /// show blocked names too.
        /// </summary>
        void OnFriendListChanged()
        {
            RefreshChatFilter();
            RemotePlayerManager.Instance?.RefreshStallTitles();
        }

        /// <summary>
        /// Out-of-range indexes are ignored. Choosing a tab folds the tab row back to the single
        /// selected tab, sticks the log to the bottom and, when the open tab shows whispers, clears
        /// the unread count. The tab's send channel is reported only when it is not No.
        /// </summary>
        void SelectChatTab(int index)
        {
            if (index < 0 || index >= ChatTabs.Length) return;
            chatTab = index;
            for (int i = 0; i < chatTabButtons.Length; i++)
            {
                var face = chatTabButtons[i]?.Face;
                if (face == null) continue;
                // When SkinButton reports false, the face falls back to a plain tint: white for
                // the selected tab and a faded alpha for the rest.
                if (!RanHudSkin.SkinButton(face, i == index, 1f / Mathf.Max(0.01f, scale)))
                    face.color = i == index ? Color.white : new Color(1f, 1f, 1f, LongPressSeconds);
            }
            chatTabsExpanded = false;
            LayoutChatTabs();
            chatStickToBottom = true;
            RequestChatLogRefresh();
            if (chatPanel != null && chatPanel.activeSelf && Passes(RanChatType.Private)) ClearWhisperBadge();
            if (ChatTabs[index].Send != RanChatType.No) ChatTabPicked?.Invoke(ChatTabs[index].Send);
        }

        /// <summary>
        /// When folded, only the selected tab is shown, at the row start. When expanded, every tab
        /// is laid out left to right with a 4-unit gap and the expand button follows. Example:
        /// widths 60 and 80 put the tabs at x 10 and 74 and the button at 158, each passed through
        /// Px for scale.
        /// </summary>
        void LayoutChatTabs()
        {
            float y = -4f;
            float x = 10f;
            for (int i = 0; i < chatTabButtons.Length; i++)
            {
                var button = chatTabButtons[i];
                if (button == null) continue;
                bool shown = chatTabsExpanded || i == chatTab;
                if (button.gameObject.activeSelf != shown) button.gameObject.SetActive(shown);
                if (!shown) continue;
                ((RectTransform)button.transform).anchoredPosition = Px(new Vector2(x, y));
                x += chatTabWidths[i] + 4f;
            }
            if (chatTabExpandButton != null)
            {
                ((RectTransform)chatTabExpandButton.transform).anchoredPosition = Px(new Vector2(x, y));
                if (chatTabExpandButton.Label != null) chatTabExpandButton.Label.text = chatTabsExpanded ? "<" : ">";
            }
        }

        public event Action<RanChatType> ChatTabPicked;

        /// <summary>
        /// Visible lines are packed into segments of about ChatSegmentChars plain characters each.
        /// For every segment it keeps the rich text, the plain text, clickable spans and emoji
        /// positions, and span offsets count from the start of that segment's plain text.
        /// </summary>
        void RefreshChatLog()
        {
            if (chatContent == null) return;
            int seg = 0;
            chatBuilder.Length = 0;
            chatPlainBuilder.Length = 0;
            chatSpans.Clear();
            chatEmoji.Clear();
            var lines = CurrentChatLines;
            for (int i = 0; i < lines.Count; i++)
            {
                if (!LinePasses(lines[i])) continue;
                var meta = lines[i].Meta;
                string plain = meta != null ? meta.Plain : RanChatRichLayer.Strip(lines[i].Text);
                // A split happens before a line that would push the segment past the limit, but
                // never on an empty segment, so one overlong line still gets a segment to itself.
                if (chatBuilder.Length > 0 && chatPlainBuilder.Length + 1 + (plain?.Length ?? 0) > ChatSegmentChars)
                {
                    CommitChatSegment(seg++);
                    chatBuilder.Length = 0;
                    chatPlainBuilder.Length = 0;
                    chatSpans.Clear();
                    chatEmoji.Clear();
                }
                if (chatBuilder.Length > 0)
                {
                    chatBuilder.Append('\n');
                    chatPlainBuilder.Append('\n');
                }
                // Taken after the newline, so start is the line's first character in the segment's
                // plain text.
                int start = chatPlainBuilder.Length;
                chatBuilder.Append(lines[i].Text);
                chatPlainBuilder.Append(plain);
                if (meta == null) continue;

                // A whole-line span is added for other players' lines that carry a name.
                if (meta.NameStart >= 0 && !meta.Mine && !string.IsNullOrEmpty(plain))
                {
                    chatSpans.Add(new RanChatRichLayer.Span
                    {
                        Start = start, Len = plain.Length, IsLine = true, Expect = string.Empty, Meta = meta,
                    });
                }
                // The name span also stores the plain substring it should cover.
                if (meta.NameStart >= 0 && meta.NameLen > 0)
                {
                    chatSpans.Add(new RanChatRichLayer.Span
                    {
                        Start = start + meta.NameStart,
                        Len = meta.NameLen,
                        IsItem = false,
                        Expect = meta.Plain.Substring(meta.NameStart, meta.NameLen),
                        Meta = meta,
                    });
                }
                if (meta.Chips != null)
                {
                    for (int c = 0; c < meta.Chips.Count; c++)
                    {
                        var chip = meta.Chips[c];
                        // Chips whose range falls outside the plain text are skipped rather than
                        // clipped.
                        if (chip.Start < 0 || chip.Len <= 0 || chip.Start + chip.Len > meta.Plain.Length) continue;
                        chatSpans.Add(new RanChatRichLayer.Span
                        {
                            Start = start + chip.Start,
                            Len = chip.Len,
                            IsItem = true,
                            Expect = meta.Plain.Substring(chip.Start, chip.Len),
                            Meta = meta,
                            Chip = chip,
                        });
                    }
                }
                if (meta.Emoji != null)
                {
                    for (int e = 0; e < meta.Emoji.Count; e++)
                        chatEmoji.Add((start + meta.Emoji[e].Index, meta.Emoji[e].Cp));
                }
            }
            // The last segment is always committed, even with no visible lines, so segment 0 is
            // emptied as well.
            CommitChatSegment(seg++);
            // Segments left over from a longer earlier rebuild are blanked and hidden but kept for
            // reuse.
            for (int i = seg; i < chatLogSegs.Count; i++)
            {
                var text = chatLogSegs[i];
                if (text == null) continue;
                if (text.text.Length > 0) text.text = string.Empty;
                chatRichSegs[i]?.SetModel(chatSpansEmpty, chatEmojiEmpty, string.Empty);
                if (text.gameObject.activeSelf) text.gameObject.SetActive(false);
            }
            if (chatStickToBottom) ScrollChatToBottom();
        }

        /// <summary>
        /// Segments are created on demand until the index exists. The builders are copied out with
        /// ToString because the caller reuses them.
        /// </summary>
        void CommitChatSegment(int index)
        {
            while (chatLogSegs.Count <= index) NewChatSegment();
            var text = chatLogSegs[index];
            if (text == null) return;
            if (!text.gameObject.activeSelf) text.gameObject.SetActive(true);
            text.text = chatBuilder.ToString();
            chatRichSegs[index]?.SetModel(chatSpans, chatEmoji, chatPlainBuilder.ToString());
        }

        void ScrollChatToBottom()
        {
            if (chatScroll == null) return;
            // The layout is rebuilt at once so the content's height includes the new text before
            // the view is moved to 0, the bottom.
            if (chatContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(chatContent);
            chatScroll.verticalNormalizedPosition = 0f;
        }

        /// <summary>
        /// Opening sticks the log to the bottom. A pending redraw flushes and scrolls itself;
        /// otherwise the view only scrolls.
        /// </summary>
        public void ShowChat(bool visible)
        {
            if (chatPanel != null) chatPanel.SetActive(visible);
            if (visible)
            {
                chatStickToBottom = true;
                if (chatLogDirty) FlushChatLogIfDirty();
                else ScrollChatToBottom();
            }
            if (chatButtonLabel != null) chatButtonLabel.text = visible ? "Hide Chat" : "Show Chat";
            if (visible && Passes(RanChatType.Private)) ClearWhisperBadge();
            RefreshChatPeek();
        }

        /// <summary>
        /// The frame is stored so TickChatCompose ignores an Enter arriving within one frame of the
        /// change. Composing shows the tab and input rows and uses the wider log insets; reading
        /// uses 6-unit margins.
        /// </summary>
        void SetChatCompose(bool composing)
        {
            chatComposing = composing;
            chatComposeFrame = Time.frameCount;
            chatComposeOffPending = false;
            if (chatTabRow != null) chatTabRow.SetActive(composing);
            if (chatInputRow != null) chatInputRow.SetActive(composing);
            float top = composing ? chatLogTop : 6f;
            float bottom = composing ? chatLogBottom : 6f;
            if (chatScrollView != null) Stretch(chatScrollView, 10f, bottom, 24f, top);
            if (chatScrollbarRect != null)
            {
                chatScrollbarRect.offsetMin = new Vector2(chatScrollbarRect.offsetMin.x, Px(bottom));
                chatScrollbarRect.offsetMax = new Vector2(chatScrollbarRect.offsetMax.x, -Px(top));
            }
            if (composing)
            {
                if (RanPcSkillBar.UsesPcLayout) FocusChatInput();
            }
            else if (chatInput != null)
            {
                // Clearing the selection when it sits inside the input stops keyboard events from
                // still going to the closed field.
                var es = EventSystem.current;
                if (es != null && es.currentSelectedGameObject != null
                    && es.currentSelectedGameObject.transform.IsChildOf(chatInput.transform))
                {
                    es.SetSelectedGameObject(null);
                }
                chatInput.DeactivateInputField();
            }
            chatStickToBottom = true;
            ScrollChatToBottom();
        }

        /// <summary>
        /// A pending close runs first, in the next Update. Enter opens compose only on the PC
        /// layout, and not right after a compose change, while another UI field has the typing
        /// focus, or while the option window is open. It also shows the panel if it was hidden.
        /// </summary>
        void TickChatCompose()
        {
            if (chatComposeOffPending)
            {
                chatComposeOffPending = false;
                SetChatCompose(false);
            }
            var keyboard = Keyboard.current;
            if (!RanPcSkillBar.UsesPcLayout || keyboard == null) return;
            if (!keyboard.enterKey.wasPressedThisFrame && !keyboard.numpadEnterKey.wasPressedThisFrame) return;
            if (Time.frameCount - chatComposeFrame <= 1) return;
            if (RanHotkeys.TypingIntoUi() || RanOptionWindow.IsOpen) return;
            if (chatPanel != null && !chatPanel.activeSelf) ShowChat(true);
            SetChatCompose(true);
        }

        /// <summary>
        /// A tap always opens compose. On mobile a tap closes it only when the input is not
        /// focused; on the PC layout a tap never closes it.
        /// </summary>
        void ToggleChatComposeByTap()
        {
            if (!chatComposing)
            {
                SetChatCompose(true);
                return;
            }
            if (!RanPcSkillBar.UsesPcLayout && (chatInput == null || !chatInput.isFocused))
                SetChatCompose(false);
        }

        /// <summary>
        /// The new child fills its parent exactly: full anchors, zero offsets, centre pivot.
        /// </summary>
        static RectTransform FullStretchChild(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// A red circle pinned to the chat button's top-right corner, overhanging it by 6 units and
        /// ignoring raycasts, starts hidden until a whisper is counted.
        /// </summary>
        void BuildWhisperBadge(RanHudButton chat)
        {
            if (chat == null) return;
            var go = new GameObject("WhisperBadge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(chat.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(Px(6f), Px(6f));
            rt.sizeDelta = new Vector2(Px(26f), Px(26f));
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.CircleMask;
            img.color = new Color(0.88f, 0.14f, 0.14f, 1f);
            img.raycastTarget = false;

            var countGo = new GameObject("Count", typeof(RectTransform), typeof(Text));
            countGo.transform.SetParent(rt, false);
            var countRt = (RectTransform)countGo.transform;
            countRt.anchorMin = Vector2.zero;
            countRt.anchorMax = Vector2.one;
            countRt.offsetMin = Vector2.zero;
            countRt.offsetMax = Vector2.zero;
            whisperBadgeText = countGo.GetComponent<Text>();
            whisperBadgeText.font = font;
            // The count's font is 15 at scale 1, never below 8.
            whisperBadgeText.fontSize = Mathf.Max(8, Mathf.RoundToInt(15f * scale));
            whisperBadgeText.fontStyle = FontStyle.Bold;
            whisperBadgeText.alignment = TextAnchor.MiddleCenter;
            whisperBadgeText.color = Color.white;
            whisperBadgeText.raycastTarget = false;
            whisperBadgeText.horizontalOverflow = HorizontalWrapMode.Overflow;
            whisperBadgeText.verticalOverflow = VerticalWrapMode.Overflow;
            whisperBadge = go;
            go.SetActive(false);
        }

        public void NoteWhisperReceived()
        {
            // No unread count is added when the whisper is already on screen in an open
            // whisper-showing tab.
            if (chatPanel != null && chatPanel.activeSelf && Passes(RanChatType.Private)) return;
            unreadWhispers++;
            RefreshWhisperBadge();
        }

        void ClearWhisperBadge()
        {
            if (unreadWhispers == 0) return;
            unreadWhispers = 0;
            RefreshWhisperBadge();
        }

        void RefreshWhisperBadge()
        {
            if (whisperBadge == null) return;
            whisperBadge.SetActive(unreadWhispers > 0);
            if (whisperBadgeText != null)
                whisperBadgeText.text = unreadWhispers > 99 ? "99+" : unreadWhispers.ToString();
        }

        /// <summary>
        /// Normal and No use white. Other channels take their channel colour on both the caption
        /// and the typed text.
        /// </summary>
        public void SetChatTypeLabel(RanChatType type, string whisperName)
        {
            if (chatTypeLabel == null) return;
            string caption = type == RanChatType.Private
                ? RanChatText.WhisperCaption(whisperName)
                : RanChatText.Caption(type);
            chatTypeLabel.text = "[" + caption + "]";
            Color tint = type == RanChatType.Normal || type == RanChatType.No ? Color.white : RanChatColor.Of(type);
            chatTypeLabel.color = tint;
            if (chatInput?.textComponent != null) chatInput.textComponent.color = tint;
        }

        public void FireItemSlot(int slot) => ItemPressed?.Invoke(slot);

        public void FireMinimap() => MinimapPressed?.Invoke();

        /// <summary>
        /// The new state is applied to visuals and movement first, then reported through
        /// RunToggled.
        /// </summary>
        public void ToggleRunMode()
        {
            bool run = !running;
            SetRunning(run);
            RunToggled?.Invoke(run);
        }

        public void SetRunning(bool value)
        {
            running = value;
            RanMoveMode.Set(value);
            if (walkButton?.Icon != null)
                walkButton.Icon.color = new Color(1f, 1f, 1f, value ? LongPressSeconds : 1f);
            if (runButton?.Icon != null)
                runButton.Icon.color = new Color(1f, 1f, 1f, value ? 1f : LongPressSeconds);
        }

        /// <summary>
        /// Runs every frame: safe area, banner, compose keys and FPS advice first, then the text
        /// counters.
        /// </summary>
        void Update()
        {
            ApplySafeArea();
            RanVipRoomBanner.Ensure(transform);
            TickChatCompose();
            RanFpsAdvisor.Tick();

            if (AutoFps && fpsText != null)
            {
                // FPS is averaged over windows of at least 0.5 s of unscaled time. Example: 31
                // frames over 0.52 s shows 60FPS.
                fpsAccum += Time.unscaledDeltaTime;
                fpsFrames++;
                if (fpsAccum >= 0.5f)
                {
                    fpsText.text = string.Format("{0}FPS", Mathf.RoundToInt(fpsFrames / fpsAccum));
                    fpsAccum = 0f;
                    fpsFrames = 0;
                }
            }

            if (AutoClock && clockText != null && Time.unscaledTime >= clockNextSample)
            {
                clockNextSample = Time.unscaledTime + 1f;
                DateTime now = DateTime.Now;
                // The month, day, hour and minute are packed into one number so a minute change is
                // easy to spot. Example: March 7, 09:05 gives 3070905. The text is rebuilt only
                // when this number, the channel or the map changes.
                int stamp = ((now.Month * 100 + now.Day) * 100 + now.Hour) * 100 + now.Minute;
                if (stamp != clockStamp || Channel != clockChannel || MapName != clockMapName)
                {
                    clockStamp = stamp;
                    clockChannel = Channel;
                    clockMapName = MapName;
                    clockText.text = string.Format("{0:MM/dd HH:mm}[{1}] {2}", now, Channel, MapName);
                }
            }

            if (noticeLeft > 0f && noticeText != null)
            {
                // The notice counts down in scaled time, stays fully opaque until its last
                // NoticeFade seconds, then fades and is hidden at zero.
                noticeLeft -= Time.deltaTime;
                Color c = noticeText.color;
                c.a = Mathf.Clamp01(noticeLeft / NoticeFade);
                noticeText.color = c;
                if (noticeLeft <= 0f) noticeText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Uses the default notice duration.
        /// </summary>
        public void ShowNotice(string line) => ShowNotice(line, NoticeSeconds);
    }
}
