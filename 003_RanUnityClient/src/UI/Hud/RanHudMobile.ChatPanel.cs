/*
 * Builds the mobile HUD's bottom controls and its docked chat panel: a strip of round and plate
 * buttons, the virtual joystick with direction hints, and a chat panel with tabs, a scrolling log,
 * an input row and a height selector. Most button presses raise the class's events or call its
 * other methods, such as ShowChat, SetChatCompose and SelectChatTab. BuildChat runs the panel
 * construction inside a theme scope and restores the old scope afterwards. While the panel is
 * closed, a peek label shows up to three recent filtered lines, rebuilt by RefreshChatPeek. The
 * log is a vertical ScrollRect over a stack of Text segments made by NewChatSegment, and a scroll
 * listener records whether the view sits at the bottom.
 */
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// For each button, an atlas sprite from RanMenuIcons is preferred; only when none is found
        /// does the button get a skin sprite or a letter caption instead.
        /// </summary>
        private void BuildBottomStrip(RectTransform root)
        {
            // Ammo readout anchored bottom-left; it starts empty and gets a shadow.
            ammoText = Label(root, string.Empty, 20, TextAnchor.MiddleCenter, Color.white,
                Layout.AmmoPos, Layout.AmmoSize, BottomLeft);
            Shadowed(ammoText);

            RanItemGainFeed.Attach(root, font, scale);

            var walkFace = RanMenuIcons.Get("hud_walk");
            var runFace = RanMenuIcons.Get("hud_run");
            var pickupFace = RanMenuIcons.Get("hud_pickup");
            // The skin sprite argument is non-null only when the atlas lookup returned null, so
            // each button gets one face source. The same pattern is used for run and pickup.
            walkButton = RoundButton(root, "walk", BottomLeft,
                new Vector2(Layout.Walk.x, Layout.Walk.y), Layout.Walk.z,
                walkFace != null ? null : RanHudSkin.Walk, null, walkFace);
            runButton = RoundButton(root, "run", BottomLeft,
                new Vector2(Layout.Run.x, Layout.Run.y), Layout.Run.z,
                runFace != null ? null : RanHudSkin.Run, null, runFace);
            // Unlike walk and run, the pickup button takes its anchor from RanHudLayout rather
            // than a fixed bottom-left anchor.
            pickupButton = RoundButton(root, "pickup", RanHudLayout.AnchorOf("pickup"), new Vector2(Layout.Pickup.x, Layout.Pickup.y), Layout.Pickup.z,
                pickupFace != null ? null : RanHudSkin.Star, null, pickupFace);
            pickupButton.Pressed += () => PickupPressed?.Invoke();
            // Walk and run first update the local running state, then raise RunToggled with the
            // same value: false for walk, true for run.
            walkButton.Pressed += () => { SetRunning(false); RunToggled?.Invoke(false); };
            runButton.Pressed += () => { SetRunning(true); RunToggled?.Invoke(true); };
            // Seeds the walk/run faces from the current move mode so they are correct before the
            // first press.
            SetRunning(RanMoveMode.Running);

            Sprite supportFace = RanMenuIcons.Get("mail");
            // The mail button is registered under the name "macro" in the Macro layout slot; it
            // shows the letter "M" only when there is no "mail" atlas sprite.
            RanHudButton supportButton = RoundButton(root, "macro",
                BottomRight, new Vector2(Layout.Macro.x, Layout.Macro.y), Layout.Macro.z,
                null, supportFace != null ? null : "M", supportFace);
            if (supportButton.Label != null)
            {
                supportButton.Label.fontStyle = FontStyle.BoldAndItalic;
            }
            supportButton.Pressed += () => MailPressed?.Invoke();

            // Bot automation toggle ("A").
            Sprite autoFace = RanMenuIcons.Get("hud_bot");
            // Bot toggle; it gets the letter "A" only when the "hud_bot" sprite is missing.
            autoButton = RoundButton(root, "auto",
                BottomRight, new Vector2(Layout.Auto.x, Layout.Auto.y), Layout.Auto.z,
                null, autoFace != null ? null : "A", autoFace);
            if (autoButton.Label != null)
            {
                autoButton.Label.fontStyle = FontStyle.Bold;
                autoLabel = autoButton.Label; // text tint reads only on the no-skin letter path
            }
            // autoFace holds the button Image only on the atlas path, and PaintAuto checks it
            // before autoLabel, so state is shown by tint or by letter, never both.
            this.autoFace = autoFace != null ? autoButton.GetComponent<Image>() : null;
            autoButton.Pressed += () => AutoPressed?.Invoke();
            // Paint once now so the button matches the bot state at build time.
            PaintAuto();

            // Uses the atlas icon when a "chat" sprite exists, otherwise a text plate captioned
            // "Show Chat".
            RanHudButton chatButton = RanMenuIcons.Get("chat") != null
                ? AtlasIconButton(root, "chat", null, BottomRight, Layout.ChatBtnPos, Layout.ChatBtnSize, "chat")
                : PlateButton(root, "chat", "Show Chat", BottomRight, Layout.ChatBtnPos, Layout.ChatBtnSize);
            chatButtonLabel = chatButton.Label;
            // Acts as a toggle. When the panel is open it closes. Otherwise, including when
            // chatPanel is still null, it opens in read mode with compose turned off.
            chatButton.Pressed += () =>
            {
                if (chatPanel != null && chatPanel.activeSelf)
                {
                    ShowChat(false);
                }
                else
                {
                    ShowChat(true);
                    SetChatCompose(false);
                }
            };
            // The whisper badge is attached to the chat button itself.
            BuildWhisperBadge(chatButton);

            // Checked once; the result picks the button type, whether SkinChatButton runs, and
            // whether the bubble art is layered on top.
            bool quickChatHasAtlasFace = RanMenuIcons.Get("quickchat") != null;
            RanHudButton quickChatButton = quickChatHasAtlasFace
                ? AtlasIconButton(root, "quickChat", null, BottomRight, Layout.QuickChatPos, Layout.QuickChatSize, "quickchat")
                : PlateButton(root, "quickChat", Tr.T("แชทด่วน"), BottomRight, Layout.QuickChatPos, Layout.QuickChatSize);
            if (!quickChatHasAtlasFace)
            {
                SkinChatButton(quickChatButton);
            }
            // A bubble sprite is used only for the plate variant and only when
            // RanHudSkin.QuickChat is non-null. It then replaces the plate's caption.
            Sprite quickChatFace = quickChatHasAtlasFace ? null : RanHudSkin.QuickChat;
            if (quickChatFace != null)
            {
                if (quickChatButton.Label != null)
                {
                    quickChatButton.Label.enabled = false; // replaced by the bubble art
                }
                var iconHolder = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconHolder.transform.SetParent(quickChatButton.transform, false);
                var iconRect = (RectTransform)iconHolder.transform;
                // The icon is inset 7% on each side so the art stays inside the plate edge. Its
                // raycast is off so taps reach the button underneath.
                iconRect.anchorMin = new Vector2(0.07f, 0.07f);
                iconRect.anchorMax = new Vector2(0.93f, 0.93f);
                iconRect.offsetMin = Vector2.zero;
                iconRect.offsetMax = Vector2.zero;
                var icon = iconHolder.GetComponent<Image>();
                icon.sprite = quickChatFace;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            else if (quickChatButton.Label != null)
            {
                // Without art, the caption is shrunk to fit. It can go from its current font size
                // down to 8 and wraps, so a long translation stays inside the button.
                quickChatButton.Label.resizeTextForBestFit = true;
                quickChatButton.Label.resizeTextMaxSize = quickChatButton.Label.fontSize;
                quickChatButton.Label.resizeTextMinSize = 8;
                quickChatButton.Label.horizontalOverflow = HorizontalWrapMode.Wrap;
            }
            // The press is wired straight to the static toggle of the quick chat window.
            quickChatButton.Pressed += RanQuickChatWindow.Toggle;

            // Voice chat mic and speaker buttons, only built when voice is available.
            if (RanVoiceClient.Available)
            {
                // Voice layout comes from RanHudLayout.Circle: x and y become the position and z
                // is passed in the same slot as the z of the Layout vectors above.
                Vector3 micSpec = RanHudLayout.Circle("voice");
                Vector3 spkSpec = RanHudLayout.Circle("voiceSpk");
                RanHudButton micButton = RoundButton(root, "voice", RanHudLayout.AnchorOf("voice"),
                    new Vector2(micSpec.x, micSpec.y), micSpec.z, RanVoiceIcons.MicOff);
                RanHudButton speakerButton = RoundButton(root, "voiceSpk", RanHudLayout.AnchorOf("voiceSpk"),
                    new Vector2(spkSpec.x, spkSpec.y), spkSpec.z, RanVoiceIcons.Speaker);
                // Both voice buttons are handed to RanVoiceHud, which attaches their behaviour.
                RanVoiceHud.Bind(micButton, speakerButton);
            }

            // The target button is always built and wired, then hidden when the PC layout is
            // active.
            RanHudButton targetButton = RoundButton(root, "target", BottomRight,
                new Vector2(Layout.TargetBtn.x, Layout.TargetBtn.y), Layout.TargetBtn.z,
                RanHudSkin.Target, null);
            targetButton.Pressed += () => TargetPressed?.Invoke();
            if (RanPcSkillBar.UsesPcLayout) targetButton.gameObject.SetActive(false);
        }

        /// <summary>Reflects the bot's ON/OFF state on the auto button face.</summary>
        public void PaintAuto()
        {
            // The bot state is read at call time and not tracked, so this must be called again
            // whenever the bot starts or stops.
            bool on = RanBotSettings.Running;
            if (autoFace != null)
            {
                // Atlas path: the whole image is tinted green while running and white otherwise.
                // The method then returns so the label is never touched.
                autoFace.color = on ? new Color(0.55f, 1f, 0.6f) : Color.white;
                return;
            }
            if (autoLabel == null)
            {
                return;
            }
            // Letter path: the caption reads "ON" while the bot runs and "A" when it is stopped.
            autoLabel.text = on ? "ON" : "A";
            autoLabel.color = on ? new Color(0.35f, 0.9f, 0.55f) : Color.white;
        }

        private void BuildStick(RectTransform root)
        {
            // The joystick is created in every case, so Joystick is non-null even on the PC
            // layout, where it is only deactivated and gets no hints.
            Joystick = VirtualJoystick.Create(root, Px(Layout.Stick), Px(Layout.StickRadius));
            if (RanPcSkillBar.UsesPcLayout)
            {
                Joystick.gameObject.SetActive(false); // PC にはアナログスティックは無い
                return;
            }
            Joystick.transform.SetAsFirstSibling(); // behind the buttons and chat panel
            // Base and knob are drawn almost transparent, with alpha 0.1 for the base and 0.14 for
            // the knob.
            Joystick.ApplyStyle(RanHudSkin.JoystickBase, new Color(1f, 1f, 1f, 0.1f),
                RanHudSkin.JoystickKnob, new Color(1f, 1f, 1f, 0.14f), 0.6f);

            // Direction hints (up/down/left/right) just outside the base rim,
            // arrows at 10% alpha, rotated to point outward.
            float hintDist = Layout.StickRadius + 18f;
            (Vector2, float)[] hints =
            {
                (new Vector2(0f, hintDist), 0f), (new Vector2(0f, -hintDist), 180f),
                (new Vector2(-hintDist, 0f), 90f), (new Vector2(hintDist, 0f), -90f)
            };
            // Each tuple gives an offset from the stick centre and a Z rotation. With StickRadius
            // 100, hintDist is 118, so the up arrow sits at (0, 118) with 0° and the right arrow
            // at (118, 0) with -90°.
            foreach ((Vector2 offset, float angle) in hints)
            {
                var hint = new GameObject("Hint", typeof(RectTransform), typeof(Image));
                hint.transform.SetParent(root, false);
                var rect = hint.GetComponent<RectTransform>();
                // The arrows share the stick's bottom-left anchor so that Layout.Stick + offset
                // lines up with it. The centre pivot makes each arrow rotate about its own middle.
                rect.anchorMin = rect.anchorMax = BottomLeft;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Px(Layout.Stick + offset);
                rect.sizeDelta = new Vector2(Px(24f), Px(24f));
                rect.localRotation = Quaternion.Euler(0f, 0f, angle);
                var image = hint.GetComponent<Image>();
                image.sprite = RanHudSkin.Arrow;
                image.color = new Color(1f, 1f, 1f, 0.1f);
                // The arrows ignore raycasts so they never take touches meant for the joystick.
                image.raycastTarget = false;
            }
        }

        // Docked chat panel across the bottom: a row of chat-type tabs at the top,
        // the wrapped message log below, and a single-line text-entry row.
        private void BuildChat(RectTransform root)
        {
            // The previous scope is saved so theme calls made during construction run under
            // "HUD.Chat". The finally block puts the old scope back even if building throws.
            string previousScope = RanUiTheme.Scope;
            RanUiTheme.Scope = "HUD.Chat";
            try
            {
                BuildChatInner(root);
            }
            finally
            {
                RanUiTheme.Scope = previousScope;
            }
        }

        /// <summary>
        /// Order matters here. The rows exist before their contents, the height button needs the
        /// tab row, and the peek is built before the panel is hidden so that RefreshChatPeek at the
        /// end can make it visible.
        /// </summary>
        private void BuildChatInner(RectTransform root)
        {
            var panelObject = new GameObject("ChatPanel", typeof(RectTransform));
            panelObject.transform.SetParent(root, false);
            var panelRect = panelObject.GetComponent<RectTransform>();
            // Anchored along the bottom edge across the full width. It is inset by ChatLeft and
            // ChatRight, and spans ChatBottom to ChatBottom + ChatHeight until ApplyChatHeight
            // moves the top edge.
            panelRect.anchorMin = new Vector2(0f, 0f);
            panelRect.anchorMax = new Vector2(1f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0f);
            panelRect.offsetMin = new Vector2(Px(Layout.ChatLeft), Px(Layout.ChatBottom));
            panelRect.offsetMax = new Vector2(-Px(Layout.ChatRight), Px(Layout.ChatBottom + Layout.ChatHeight));

            var background = panelObject.AddComponent<Image>();
            background.color = new Color(0.05f, 0.055f, 0.07f, 0.88f);
            // SkinFrame reports whether it applied a frame. If it did, the fill turns near-white
            // so the frame sprite keeps its colours; if not, the dark fill stays and an outline is
            // drawn. Scale is floored at 0.01 before dividing.
            if (RanHudSkin.SkinFrame(background, 1.2f / Mathf.Max(0.01f, scale)))
            {
                background.color = new Color(1f, 1f, 1f, 0.9f);
            }
            else
            {
                RanPartyWindowParts.Outline(panelRect, new Color(0.55f, 0.57f, 0.62f, 1f));
            }
            // The background takes raycasts so taps on empty panel space reach the ChatPanelTap
            // component added below.
            background.raycastTarget = true;

            chatPanel = panelObject;
            chatPanelRect = panelRect;
            panelObject.AddComponent<ChatPanelTap>().Owner = this;

            RectTransform tabRow = FullStretchChild(panelRect, "TabRow");
            RectTransform inputRow = FullStretchChild(panelRect, "InputRow");
            chatTabRow = tabRow.gameObject;
            chatInputRow = inputRow.gameObject;
            BuildChatTabs(tabRow);
            BuildChatLog(panelRect);
            BuildChatInput(inputRow);

            // The height button sits at the tab row's top right and is 56 units wide.
            // BuildChatTabs subtracts this 56 plus 8 from the width it gives the tabs.
            RanHudButton heightButton = PlateButton(tabRow, "chatheight", RanChatHeight.Caption, TopRight,
                new Vector2(-10f, -4f), new Vector2(56f, Layout.ChatTabHeight));
            chatHeightLabel = heightButton.Label;
            SkinChatButton(heightButton);
            // Each press moves RanChatHeight to its next setting and re-applies the panel height
            // and caption.
            heightButton.Pressed += () =>
            {
                RanChatHeight.Next();
                ApplyChatHeight();
            };
            ApplyChatHeight();

            BuildChatPeek(root);
            // The starting state is the first tab, read mode and a hidden panel; the peek is then
            // refreshed to match.
            SelectChatTab(0);
            SetChatCompose(false);
            chatPanel.SetActive(false);
            RefreshChatPeek();
        }

        /// <summary>A few recent lines shown above the chat area while the panel is closed.</summary>
        private void BuildChatPeek(RectTransform root)
        {
            // The peek sits 10 units inside the panel's left, right and bottom edges and is 96
            // units tall. Lower-left alignment with vertical overflow keeps the newest line at the
            // bottom, with extra lines growing upward.
            var peekObject = new GameObject("ChatPeek", typeof(RectTransform), typeof(Text));
            peekObject.transform.SetParent(root, false);
            var rect = peekObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(Px(Layout.ChatLeft + 10f), Px(Layout.ChatBottom + 10f));
            rect.offsetMax = new Vector2(-Px(Layout.ChatRight + 10f), Px(Layout.ChatBottom + 10f + 96f));

            chatPeek = peekObject.GetComponent<Text>();
            chatPeek.font = font;
            // 22 is scaled and floored at 8. For example, scale 0.5 gives 11, and scale 0.3 gives
            // 7, which is raised to 8.
            chatPeek.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(22f * scale)));
            chatPeek.lineSpacing = 1.25f;
            chatPeek.color = Color.white;
            chatPeek.alignment = TextAnchor.LowerLeft;
            chatPeek.horizontalOverflow = HorizontalWrapMode.Wrap;
            chatPeek.verticalOverflow = VerticalWrapMode.Overflow;
            chatPeek.supportRichText = true;
            // No raycast, so the peek text never blocks taps on the world or the HUD.
            chatPeek.raycastTarget = false;
            chatPeek.text = string.Empty;

            var outline = peekObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);
        }

        private static bool PeekShows(RanChatType type)
        {
            // Lines of the default type and System lines are kept out of the peek.
            return type != default(RanChatType) && type != RanChatType.System;
        }

        private void RefreshChatPeek()
        {
            if (chatPeek == null)
            {
                return;
            }
            // The peek is visible exactly when the panel is missing or inactive. Its active flag
            // is changed only when it differs.
            bool visible = chatPanel == null || !chatPanel.activeSelf;
            if (chatPeek.gameObject.activeSelf != visible)
            {
                chatPeek.gameObject.SetActive(visible);
            }
            if (!visible)
            {
                return;
            }

            int count = 0;
            // Scans from the newest line backwards and keeps up to three indexes. Announcements
            // always pass; other lines must pass the type, language and block filters. chatPeekIdx
            // needs room for three entries.
            for (int i = chatLines.Count - 1; i >= 0 && count < 3; i--)
            {
                if (chatLines[i].Announce
                    || (PeekShows(chatLines[i].Type) && LangPasses(chatLines[i].Lang) && !HiddenByBlock(chatLines[i])))
                {
                    chatPeekIdx[count++] = i;
                }
            }

            chatBuilder.Length = 0;
            for (int i = count - 1; i >= 0; i--)
            {
                if (chatBuilder.Length > 0)
                {
                    chatBuilder.Append('\n');
                }
                chatBuilder.Append(chatLines[chatPeekIdx[i]].Text);
            }
            string text = chatBuilder.ToString();
            // The text is assigned only when it changed, which avoids redundant Text updates on
            // repeated refreshes.
            if (text != chatPeek.text)
            {
                chatPeek.text = text;
            }
        }

        private void ApplyChatHeight()
        {
            if (chatPanelRect == null)
            {
                return;
            }
            // The height is capped at the reference height divided by scale, minus the bottom
            // offset. For example, RefHeight 720, scale 1 and ChatBottom 100 give a cap of 620.
            float maxHeight = Layout.RefHeight / Mathf.Max(0.01f, scale) - Layout.ChatBottom;
            float height = RanChatHeight.HeightFor(Layout.ChatHeight, maxHeight);
            // Only the top edge moves, to the bottom edge plus the chosen height; the left, right
            // and bottom insets stay as built.
            chatPanelRect.offsetMax = new Vector2(chatPanelRect.offsetMax.x, chatPanelRect.offsetMin.y + Px(height));
            if (chatHeightLabel != null)
            {
                chatHeightLabel.text = RanChatHeight.Caption;
            }
        }

        private void BuildChatTabs(RectTransform panel)
        {
            // Starts at 48 and adds each tab's width plus one gap, giving the width the row needs
            // before scaling.
            float totalWidth = 48f;
            foreach (ChatTabDef tab in ChatTabs)
            {
                totalWidth += tab.Width + ChatTabGap;
            }
            // The space left after the panel insets, a 20-unit margin, the 56-unit height button
            // and an 8-unit gap.
            float available = RanHudLayout.RefWidth - Layout.ChatLeft - Layout.ChatRight - 20f - 56f - 8f;
            // When the row does not fit, every tab width and the expand button width are scaled by
            // one factor. For example, 800 needed and 600 available gives 0.75, so a 120-wide tab
            // becomes 90. Gaps are not scaled. A non-positive available width leaves the sizes
            // unchanged.
            float shrink = totalWidth > available && available > 0f ? available / totalWidth : 1f;

            float x = 10f;
            for (int i = 0; i < ChatTabs.Length; i++)
            {
                ChatTabDef tab = ChatTabs[i];
                // The index is copied so each Pressed lambda captures its own tab number rather
                // than the shared loop variable.
                int index = i;
                float width = tab.Width * shrink;
                RanHudButton button = PlateButton(panel, "chattab_" + tab.Id, Tr.T(tab.Label), TopLeft,
                    new Vector2(x, -4f), new Vector2(width, Layout.ChatTabHeight));
                // Best-fit text is turned on only for shrunk tabs, so full-size tabs keep their
                // normal font size.
                if (button.Label != null && shrink < 1f)
                {
                    button.Label.resizeTextForBestFit = true;
                }
                StyleChatTab(button);
                button.Pressed += () => SelectChatTab(index);
                // chatTabButtons and chatTabWidths are indexed by tab, so both must hold at least
                // ChatTabs.Length entries.
                chatTabButtons[i] = button;
                chatTabWidths[i] = width;
                x += width + ChatTabGap;
            }

            // The ">" button is placed right after the last tab. Each press flips chatTabsExpanded
            // and runs LayoutChatTabs again.
            chatTabExpandButton = PlateButton(panel, "chattab_expand", ">", TopLeft,
                new Vector2(x, -4f), new Vector2(ChatTabExpandW * shrink, Layout.ChatTabHeight));
            StyleChatTab(chatTabExpandButton);
            chatTabExpandButton.Pressed += () =>
            {
                chatTabsExpanded = !chatTabsExpanded;
                LayoutChatTabs();
            };
            LayoutChatTabs();
        }

        private void StyleChatTab(RanHudButton button)
        {
            var image = button.GetComponent<Image>();
            // The skinned button sprite is tried first; the flat plate is the fallback only when
            // skinning fails.
            if (image != null && !RanHudSkin.SkinButton(image, false, 1f / Mathf.Max(0.01f, scale)))
            {
                image.sprite = RanHudSkin.PlateFlat;
            }
            if (button.Label != null)
            {
                button.Label.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(17.48f * scale)));
                var outline = button.Label.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
                // The outline offset grows with scale but never drops below 1.1 units.
                outline.effectDistance = new Vector2(1.1f, -1.1f) * Mathf.Max(1f, scale);
            }
        }

        private void BuildChatLog(RectTransform panel)
        {
            float logTop = 54f;
            float logBottom = 62f;

            var scrollObject = new GameObject("ChatScroll", typeof(RectTransform));
            scrollObject.transform.SetParent(panel, false);
            var scrollRect = scrollObject.GetComponent<RectTransform>();
            // The log is inset on the sides, and from the bottom and top by logBottom and logTop.
            // The same two values are stored and passed to the scrollbar so both share one
            // vertical span.
            Stretch(scrollRect, 10f, logBottom, 24f, logTop);
            chatScrollView = scrollRect;
            chatLogTop = logTop;
            chatLogBottom = logBottom;

            chatScroll = scrollObject.AddComponent<ScrollRect>();
            scrollObject.AddComponent<RanScrollDragSurface>();
            chatScroll.horizontal = false;
            chatScroll.vertical = true;
            // Vertical-only, clamped and without inertia, so the log stops exactly where the drag
            // ends.
            chatScroll.movementType = ScrollRect.MovementType.Clamped;
            chatScroll.scrollSensitivity = Px(24f);
            chatScroll.inertia = false;

            var viewportObject = new GameObject("Viewport", typeof(RectTransform));
            viewportObject.transform.SetParent(scrollRect, false);
            var viewport = viewportObject.GetComponent<RectTransform>();
            Stretch(viewport, 0f, 0f, 0f, 0f);
            // RectMask2D clips the segments to the viewport.
            viewportObject.AddComponent<RectMask2D>();
            chatScroll.viewport = viewport;

            var logObject = new GameObject("Log", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            logObject.transform.SetParent(viewport, false);
            chatContent = logObject.GetComponent<RectTransform>();
            // The content is anchored and pivoted at the top, so as the fitter grows its height
            // the log extends downward and its first line stays pinned to the top.
            chatContent.anchorMin = new Vector2(0f, 1f);
            chatContent.anchorMax = new Vector2(1f, 1f);
            chatContent.pivot = new Vector2(0.5f, 1f);
            chatContent.offsetMin = new Vector2(0f, 0f);
            chatContent.offsetMax = new Vector2(0f, 0f);

            var layout = logObject.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = 0f;
            layout.childAlignment = TextAnchor.UpperLeft;
            // Each segment is stretched to the full width and keeps its own preferred height.
            // Together with the fitter, this sizes the content to the sum of its segment heights,
            // which gives the ScrollRect its range.
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childScaleWidth = false;
            layout.childScaleHeight = false;

            var fitter = logObject.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            chatScroll.content = chatContent;

            // Both segment lists are cleared together, then one empty segment is created so the
            // log begins with a segment to write into.
            chatLogSegs.Clear();
            chatRichSegs.Clear();
            NewChatSegment();

            chatScrollbar = BuildChatScrollbar(panel, logBottom, logTop);
            chatScrollbarRect = chatScrollbar.transform as RectTransform;
            chatScroll.verticalScrollbar = chatScrollbar;
            chatScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // A vertical normalized position of 0 is the bottom. The flag is true while the view
            // is within 2% of the bottom.
            chatScroll.onValueChanged.AddListener(value => chatStickToBottom = value.y <= 0.02f);
        }

        private Text NewChatSegment()
        {
            // The name uses the count before adding, so segments are named Seg0, Seg1 and so on.
            var segmentObject = new GameObject("Seg" + chatLogSegs.Count.ToString(), typeof(RectTransform), typeof(Text));
            segmentObject.transform.SetParent(chatContent, false);

            var text = segmentObject.GetComponent<Text>();
            text.font = font;
            text.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(22f * scale)));
            text.lineSpacing = 1.25f;
            text.color = Color.white;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // The segment takes raycasts so its rich layer can receive taps. A tap the layer does
            // not handle is passed to ToggleChatComposeByTap.
            text.raycastTarget = true;
            text.supportRichText = true;
            text.text = string.Empty;

            var rich = segmentObject.AddComponent<RanChatRichLayer>();
            rich.MissedTap = ToggleChatComposeByTap;

            var outline = segmentObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1f, -1f);

            // The text and its rich layer are added at the same index in their lists, keeping the
            // two lists parallel.
            chatLogSegs.Add(text);
            chatRichSegs.Add(rich);
            return text;
        }

        private Scrollbar BuildChatScrollbar(RectTransform panel, float bottom, float top)
        {
            var barObject = new GameObject("ChatScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barObject.transform.SetParent(panel, false);
            var barRect = barObject.GetComponent<RectTransform>();
            // Anchored to the panel's right edge and stretched between the log's bottom and top
            // offsets. With the right-hand pivot, the later sizeDelta change sets the width from
            // ChatScrollWidth while the right edge stays at -Px(10).
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.offsetMin = new Vector2(-Px(20f), Px(bottom));
            barRect.offsetMax = new Vector2(-Px(10f), -Px(top));
            barRect.sizeDelta = new Vector2(Px(Layout.ChatScrollWidth), barRect.sizeDelta.y);
            barObject.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.1f);

            var areaObject = new GameObject("Sliding Area", typeof(RectTransform));
            areaObject.transform.SetParent(barRect, false);
            var area = areaObject.GetComponent<RectTransform>();
            Stretch(area, 0f, 0f, 0f, 0f);

            var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(area, false);
            var handleRect = handleObject.GetComponent<RectTransform>();
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            var handleImage = handleObject.GetComponent<Image>();
            handleImage.color = new Color(1f, 1f, 1f, 0.55f);

            var scrollbar = barObject.GetComponent<Scrollbar>();
            // Bottom-to-top matches the ScrollRect's vertical value, where 0 is the bottom.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            return scrollbar;
        }

        /// <summary>Opens the chat composer and appends text to the input, caret at the end.</summary>
        public void InsertChatText(string text)
        {
            // Null or empty text is ignored, and the chat stays as it is.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // The panel is opened in compose mode before chatInput is used. If chatInput is still
            // null, nothing is appended.
            ShowChat(true);
            SetChatCompose(true);
            if (chatInput == null)
            {
                return;
            }
            chatInput.text += text;
            StartCoroutine(FocusChatInputEnd());
        }

        private IEnumerator FocusChatInputEnd()
        {
            // Waits a frame before activating the input so the panel and composer just opened are
            // in place.
            yield return null;
            if (chatInput == null)
            {
                yield break;
            }
            chatInput.ActivateInputField();
            // Activation completes on a later frame, so the caret move waits one more frame; false
            // moves the caret to the end without selecting text. Each wait is followed by a null
            // check because the input may be destroyed in between.
            yield return null;
            if (chatInput == null)
            {
                yield break;
            }
            chatInput.MoveTextEnd(false);
        }
    }
}
