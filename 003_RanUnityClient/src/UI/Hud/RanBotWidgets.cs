/*
 * Builds the uGUI pieces of a bot settings screen as a static set of factories: each helper makes
 * GameObjects under a given parent, pins them to its top-left corner and turns a design rectangle
 * (x, y, width, height in a Vector4) into pixels by multiplying by scale, with y measured
 * downward. Plate, Flat and Label are the primitives; Section, Check, Opens, Range, ScrollPanel,
 * SkillRow and Button stack them and attach RanHudButton or Slider for input. Plate picks its look
 * by testing the requested colour for equality against palette fields, so callers choose a style
 * by passing one of those exact colours. Interactive rows keep no state here, only closures over
 * the caller's delegates.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Builds the interface a bot prototype is made of.</summary>
    public static class RanBotWidgets
    {
        /// <summary>
        /// Plate tests colours for equality against Row, RowHot, Ground and Panel, so passing these
        /// exact fields selects a skinned treatment, while any other colour, even one differing
        /// slightly, takes the default tinted path.
        /// </summary>
        public static readonly Color Ground = new Color(0.05f, 0.045f, 0.04f, 0.98f);
        public static readonly Color Row = new Color(0.10f, 0.09f, 0.08f, 0.95f);
        public static readonly Color RowHot = new Color(0.30f, 0.22f, 0.12f, 1f);
        public static readonly Color Accent = new Color(0.96f, 0.78f, 0.44f);
        public static readonly Color Live = new Color(0.20f, 0.75f, 0.45f);
        public static readonly Color Ink = new Color(0.95f, 0.92f, 0.86f);
        public static readonly Color InkSoft = new Color(0.68f, 0.62f, 0.54f);
        public static readonly Color Rule = new Color(0.78f, 0.58f, 0.32f, 0.30f);

        static readonly Color BronzeEdge = new Color(0.62f, 0.46f, 0.27f, 0.85f);
        static readonly Color ToggleOnBg = new Color(0.80f, 0.56f, 0.24f, 1f);
        static readonly Color ToggleOffBg = new Color(0.14f, 0.12f, 0.10f, 1f);
        static readonly Color ToggleDisabledBg = new Color(0.12f, 0.11f, 0.10f, 0.6f);
        static readonly Color KnobFace = new Color(0.97f, 0.92f, 0.82f, 1f);
        static readonly Color KnobTick = new Color(0.36f, 0.22f, 0.08f, 1f);
        public static readonly Color Panel = new Color(0.08f, 0.07f, 0.06f, 1f);
        public static readonly Color InkDead = new Color(0.46f, 0.43f, 0.39f);
        public static readonly Color InkRefuse = new Color(0.86f, 0.34f, 0.34f);
        static readonly Color TagBuff = new Color(0.22f, 0.62f, 0.30f, 0.98f);
        static readonly Color TagDebuff = new Color(0.62f, 0.28f, 0.62f, 0.98f);
        static readonly Color TagPassive = new Color(0.34f, 0.36f, 0.42f, 0.98f);

        /// <summary>An opaque window or row on the same surface the start screen's panels use.</summary>
        public static Image Plate(RectTransform parent, string name, Vector4 win, float scale, Color colour, bool raycast = false)
        {
            // Every widget here is placed the same way: anchors and pivot at the parent's
            // top-left, so win.x moves right and win.y moves down (hence the negated y); e.g. win
            // (10, 20, 100, 30) at scale 2 gives position (20, -40) and size (200, 60).
            GameObject plate = new GameObject(name, typeof(RectTransform), typeof(Image));
            plate.transform.SetParent(parent, false);
            RectTransform rect = plate.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rect.sizeDelta = new Vector2(win.z * scale, win.w * scale);
            Image image = plate.GetComponent<Image>();
            image.raycastTarget = raycast;
            // Row and RowHot try the bronze skin with RowHot as the "on" state; when Bronze
            // returns false the code falls through to the default sliced plate at the end instead
            // of returning.
            if (colour == Row || colour == RowHot)
            {
                if (Bronze(image, colour == RowHot, win.w * scale)) return image;
            }
            else if (colour == Ground && RanHudSkin.WindowFrame != null)
            {
                // With a window frame skin loaded, Ground makes the plate fully transparent, so it
                // acts as an invisible container that still catches rays when raycast is set.
                image.color = new Color(0f, 0f, 0f, 0f);
                return image;
            }
            else if (colour == Panel && RanHudSkin.WindowFrame != null)
            {
                // Panel with a frame skin becomes the sliced button sprite at 38% black, with a
                // bronze outline offset one unit down and to the right.
                image.sprite = RanHudSkin.RectButton;
                image.type = Image.Type.Sliced;
                // Dividing by scale makes the sliced border grow and shrink with the widget; the
                // 0.01 floor keeps a zero or negative scale from dividing by zero.
                image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
                image.color = new Color(0f, 0f, 0f, 0.38f);
                Outline darken = plate.AddComponent<Outline>();
                darken.effectColor = BronzeEdge;
                darken.effectDistance = new Vector2(1f, -1f);
                return image;
            }
            // Default path for any other colour, and for Row or RowHot when the skin declined: the
            // sliced sprite, coloured through RanUiTheme.PlateColor.
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            image.color = RanUiTheme.PlateColor(colour);
            return image;
        }

        /// <summary>Bronze plate treatment; returns false when the skin does not apply it.</summary>
        public static bool Bronze(Image image, bool on, float heightPx)
        {
            // heightPx × 0.22 is clamped to 5..16 before dividing 7.04 by it; a 30 px row gives
            // 6.6 and a tile of about 1.07, rows under about 23 px clamp to 5 (1.408) and rows
            // over about 73 px clamp to 16 (0.44).
            float tile = 7.04f / Mathf.Clamp(heightPx * 0.22f, 5f, 16f);
            return RanHudSkin.SkinButton(image, on, tile);
        }

        /// <summary>An untouchable flat rectangle -- dividers, rules, badges.</summary>
        public static Image Flat(RectTransform parent, string name, Vector4 win, float scale, Color colour, bool raycast = false)
        {
            // Same placement as Plate, but with no sprite and the colour used as given, so it
            // draws a solid rectangle.
            GameObject plate = new GameObject(name, typeof(RectTransform), typeof(Image));
            plate.transform.SetParent(parent, false);
            RectTransform rect = plate.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rect.sizeDelta = new Vector2(win.z * scale, win.w * scale);
            Image image = plate.GetComponent<Image>();
            image.color = colour;
            image.raycastTarget = raycast;
            return image;
        }

        /// <summary>Body text in the panel's cell.</summary>
        public static Text Label(
            RectTransform parent, Font font, string name, Vector4 win, float scale, string content,
            int pixels, TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rect.sizeDelta = new Vector2(win.z * scale, win.w * scale);
            // Overflow is enabled both ways below, so text longer than win spills past the box
            // instead of wrapping or being cut.
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.text = content;
            text.alignment = align;
            // Only the default Ink colour goes through RanUiTheme.TextColor; an explicit colour is
            // used unchanged.
            text.color = colour ?? RanUiTheme.TextColor(Ink);
            text.raycastTarget = false;
            // Size is pixels × scale rounded, with a floor of 8 before the theme adjusts it; e.g.
            // 11 at scale 0.6 gives 6.6, which rounds to 7 and is raised to 8.
            text.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(pixels * scale)));
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>Section caption with its rule.</summary>
        public static void Section(RectTransform parent, Font font, Vector4 win, float scale, string title)
        {
            // The 3 × 11 accent tag is centred vertically in the row (2.5 down for a 16-high row),
            // the caption is indented 8, and the 1-high rule sits one unit below the row's bottom
            // edge.
            Flat(parent, "Tag " + title,
                new Vector4(win.x, win.y + (win.w - 11f) * 0.5f, 3f, 11f), scale, Accent);
            Label(parent, font, "Section " + title,
                new Vector4(win.x + 8f, win.y, win.z - 8f, win.w), scale, title, 11,
                TextAnchor.MiddleLeft, Accent).fontStyle = FontStyle.Bold;
            Flat(parent, "Rule " + title,
                new Vector4(win.x, win.y + win.w + 1f, win.z, 1f), scale, Rule);
        }

        /// <summary>One checkbox row. <paramref name="get"/>/<paramref name="set"/> go straight through to the controller's real switch, never a copy.</summary>
        public static void Check(
            RectTransform parent, Font font, Vector4 win, float scale, string title,
            Func<bool> get, Action<bool> set, string hint = null, bool enabled = true)
        {
            // The whole row plate is the raycast target that later receives the button, so a press
            // anywhere on the row toggles it, not just on the switch.
            Image box = Plate(parent, "Check " + title, win, scale, Row, raycast: true);
            float toggleWidth = 34f;
            float toggleHeight = 18f;
            // The switch is right-aligned with an 8 margin and centred vertically; e.g. a 300 × 32
            // row puts it at x 258, y 7.
            float toggleX = win.z - toggleWidth - 8f;
            float toggleY = (win.w - toggleHeight) * 0.5f;

            // get() is read at build time for the first colour; a disabled row always shows the
            // disabled background, whatever its value.
            Image toggleBg = Plate(box.rectTransform, "ToggleBg", new Vector4(toggleX, toggleY, toggleWidth, toggleHeight), scale,
                enabled ? (get() ? ToggleOnBg : ToggleOffBg) : ToggleDisabledBg);
            float knobSize = 14f;
            float knobY = (toggleHeight - knobSize) * 0.5f;
            // The knob rests 2 from the left when off and 18 from the left (34 − 14 − 2) when on,
            // 2 from the top in both cases.
            float knobXOn = toggleWidth - knobSize - 2f;
            float knobXOff = 2f;
            Image knob = Plate(toggleBg.rectTransform, "Knob",
                new Vector4(get() ? knobXOn : knobXOff, knobY, knobSize, knobSize), scale,
                KnobFace);
            Outline toggleRim = toggleBg.gameObject.AddComponent<Outline>();
            toggleRim.effectColor = BronzeEdge;
            toggleRim.effectDistance = new Vector2(1f, -1f);
            // The tick is a child of the knob, so it moves with it; when off it is both empty and
            // transparent.
            Text knobCheck = Label(knob.rectTransform, font, "Check",
                new Vector4(0f, 0f, knobSize, knobSize), scale, get() ? "✓" : "", 9,
                TextAnchor.MiddleCenter, get() ? KnobTick : Color.clear);
            knobCheck.fontStyle = FontStyle.Bold;

            // Draw reads get() again instead of trusting the last press, so the switch shows the
            // controller's actual value even if set() changed or refused the request.
            void Draw()
            {
                bool on = get();
                toggleBg.color = enabled ? (on ? ToggleOnBg : ToggleOffBg) : ToggleDisabledBg;
                // Position is written in pixels directly, using the same scale multiply and
                // negated y that Plate applies.
                knob.rectTransform.anchoredPosition = new Vector2((on ? knobXOn : knobXOff) * scale, -knobY * scale);
                knobCheck.text = on ? "✓" : "";
                knobCheck.color = on ? KnobTick : Color.clear;
            }

            // Text width leaves room for the switch plus 20: the 10 left inset and a 10 gap before
            // the switch.
            float textWidth = win.z - toggleWidth - 20f;
            bool hasHint = !string.IsNullOrEmpty(hint);
            // With a hint, the title and hint stack at y 3 and 17; without one, the title is
            // centred over the full row height.
            if (hasHint)
            {
                Label(box.rectTransform, font, "Title",
                    new Vector4(10f, 3f, textWidth, 14f), scale, title, 11,
                    TextAnchor.MiddleLeft, enabled ? Ink : InkSoft).fontStyle = FontStyle.Bold;
                Label(box.rectTransform, font, "Hint",
                    new Vector4(10f, 17f, textWidth, 11f), scale, hint, 9,
                    TextAnchor.MiddleLeft, InkSoft);
            }
            else
            {
                Label(box.rectTransform, font, "Title",
                    new Vector4(10f, 0f, textWidth, win.w), scale, title, 11,
                    TextAnchor.MiddleLeft, enabled ? Ink : InkSoft).fontStyle = FontStyle.Bold;
            }

            Draw();
            // Draw has already run, so a disabled row shows its current value but gets no button
            // and cannot be pressed.
            if (!enabled) return;
            RanHudButton toggle = box.gameObject.AddComponent<RanHudButton>();
            // Ids come from the lower-cased title, so titles that differ only in case produce the
            // same Id.
            toggle.Id = "check_" + title.ToLowerInvariant();
            toggle.Init(box, null, null);
            // Each press flips the value through the delegates and then redraws from get();
            // nothing is cached in between.
            toggle.Pressed += () =>
            {
                set(!get());
                Draw();
            };
        }

        /// <summary>A row that opens a sub-panel, showing the current value on the right.</summary>
        public static void Opens(RectTransform parent, Font font, Vector4 win, float scale, string title, string value, Action onPress)
        {
            // The title takes the left 45% of the width and the value the remaining 55% minus 24,
            // which leaves room for the chevron at width − 18; a null value shows blank.
            Image row = Plate(parent, "Opens " + title, win, scale, Row, raycast: true);
            Label(row.rectTransform, font, "Title",
                new Vector4(10f, 0f, win.z * 0.45f, win.w), scale, title, 11,
                TextAnchor.MiddleLeft, Ink).fontStyle = FontStyle.Bold;
            Label(row.rectTransform, font, "Value",
                new Vector4(win.z * 0.45f, 0f, win.z * 0.55f - 24f, win.w), scale,
                value ?? string.Empty, 10, TextAnchor.MiddleRight, Accent).fontStyle = FontStyle.Bold;
            Label(row.rectTransform, font, "Chevron",
                new Vector4(win.z - 18f, 0f, 14f, win.w), scale, "›", 14,
                TextAnchor.MiddleCenter, Accent).fontStyle = FontStyle.Bold;
            RanHudButton press = row.gameObject.AddComponent<RanHudButton>();
            press.Id = "opens_" + title.ToLowerInvariant();
            press.Init(row, null, null);
            // A null onPress still leaves the row pressable; the press just does nothing.
            press.Pressed += () => onPress?.Invoke();
        }

        /// <summary>A slider that names its own reading, so nobody has to ask what the drag did.</summary>
        public static Slider Range(
            RectTransform parent, Font font, Vector4 win, float scale, string title,
            float min, float max, float value, Action<float> onChange, Func<float, string> format)
        {
            // This plate is not a raycast target; the track below is, and it hosts the Slider that
            // receives drags.
            Image box = Plate(parent, "Range " + title, win, scale, Row);
            Label(box.rectTransform, font, "Title",
                new Vector4(10f, 3f, win.z * 0.5f, 14f), scale, title, 11,
                TextAnchor.MiddleLeft, Ink).fontStyle = FontStyle.Bold;
            // format is called with no null check, both here and on every change, so the caller
            // must supply one.
            Text readout = Label(box.rectTransform, font, "Value",
                new Vector4(win.z * 0.5f, 3f, win.z * 0.5f - 10f, 14f), scale, format(value), 11,
                TextAnchor.MiddleRight, Accent);
            readout.fontStyle = FontStyle.Bold;

            float trackY = 22f;
            float trackHeight = 5f;
            Image track = Plate(box.rectTransform, "Track",
                new Vector4(10f, trackY, win.z - 20f, trackHeight), scale, new Color(0.05f, 0.04f, 0.03f, 1f), raycast: true);
            // Fill is placed like any plate, then re-anchored to stretch over the whole track with
            // zero offsets; the Slider then moves its right anchor to the normalised value to show
            // the filled part.
            Image fill = Plate(track.rectTransform, "Fill",
                new Vector4(0f, 0f, win.z - 20f, trackHeight), scale, Accent);
            fill.rectTransform.anchorMin = new Vector2(0f, 0f);
            fill.rectTransform.anchorMax = new Vector2(1f, 1f);
            fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero;
            // The 15-square handle starts 5 above a 5-high track, so it spans −5 to 10 and is
            // centred on the track line; the Slider repositions it horizontally by value.
            Image handle = Plate(track.rectTransform, "Handle",
                new Vector4(0f, -5f, 15f, 15f), scale, KnobFace);
            Slider slider = track.gameObject.AddComponent<Slider>();
            // With no transition, pointer states do not recolour the handle, which is the
            // targetGraphic.
            slider.transition = Selectable.Transition.None;
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // The value is set after min and max so it is clamped to the right range, and before
            // the listener is added, so building the slider does not fire onChange.
            slider.value = value;
            slider.onValueChanged.AddListener(v =>
            {
                readout.text = format(v);
                onChange?.Invoke(v);
            });
            return slider;
        }

        /// <summary>A panel whose content scrolls vertically inside a clipped view.</summary>
        public static RectTransform ScrollPanel(RectTransform parent, Font font, Vector4 win, float scale, string caption, out ScrollRect scroll, out RanScrollHeld held)
        {
            // The panel plate catches pointer events over the whole window; the viewport created
            // below is its sibling under the same parent, not its child.
            RanBotWidgets.Plate(parent, "Panel " + caption, win, scale, RanBotWidgets.Panel, raycast: true);
            float top = 6f;
            // The top inset starts at 6; a caption adds 22 (a 16-high section row plus spacing),
            // making 28.
            if (!string.IsNullOrEmpty(caption))
            {
                RanBotWidgets.Section(parent, font, new Vector4(win.x + 6f, win.y + 6f, win.z - 12f, 16f), scale, caption);
                top += 22f;
            }

            GameObject viewGo = new GameObject("View " + caption, typeof(RectTransform));
            viewGo.transform.SetParent(parent, false);
            RectTransform view = viewGo.GetComponent<RectTransform>();
            view.anchorMax = view.anchorMin = new Vector2(0f, 1f);
            view.pivot = new Vector2(0f, 1f);
            view.anchoredPosition = new Vector2((win.x + 6f) * scale, -(win.y + top) * scale);
            float innerWidth = win.z - 12f;
            // e.g. a 200 × 300 panel with a caption gives an inner area of 188 × 266 (300 − 28 −
            // 6).
            float innerHeight = win.w - top - 6f;
            view.sizeDelta = new Vector2(innerWidth * scale, innerHeight * scale);
            // RectMask2D clips the content to the viewport, so rows scrolled out of view are
            // hidden.
            viewGo.AddComponent<RectMask2D>();

            GameObject contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(view, false);
            RectTransform content = contentGo.GetComponent<RectTransform>();
            content.anchorMax = content.anchorMin = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Content starts at zero height; the ScrollRect has nothing to scroll until the caller
            // makes it taller than the view.
            content.sizeDelta = new Vector2(innerWidth * scale, 0f);

            scroll = viewGo.AddComponent<ScrollRect>();
            viewGo.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            scroll.elasticity = 0.08f;
            // The ScrollRect and this RanScrollHeld are handed back through the out parameters,
            // along with the content rect that callers fill.
            held = viewGo.AddComponent<RanScrollHeld>();
            return content;
        }

        /// <summary>The width a scroll panel's content is granted inside its insets.</summary>
        public static float PanelInner(float panelWidth) => panelWidth - 12f;

        /// <summary>A skill tile.</summary>
        public static RawImage Icon(RectTransform parent, Vector4 win, float scale, Sprite art, Color tint)
        {
            // A RawImage draws the sprite's whole texture, so uvRect is set to the sprite's
            // textureRect in normalised units; e.g. a 64 × 64 sprite at (128, 0) in a 512 × 256
            // atlas gives (0.25, 0, 0.125, 0.25).
            GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(parent, false);
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMax = rect.anchorMin = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(win.x * scale, -win.y * scale);
            rect.sizeDelta = new Vector2(win.z * scale, win.w * scale);
            RawImage image = go.GetComponent<RawImage>();
            image.raycastTarget = false;
            if (art != null && art.texture != null)
            {
                image.texture = art.texture;
                image.color = tint;
                Rect r = art.textureRect;
                image.uvRect = new Rect(
                    r.x / art.texture.width, r.y / art.texture.height,
                    r.width / art.texture.width, r.height / art.texture.height);
            }
            else
            {
                // With no sprite or texture, a dark blue-grey placeholder is shown and the tint is
                // ignored.
                image.color = new Color(0.18f, 0.20f, 0.24f, 0.9f);
            }
            return image;
        }

        /// <summary>The small buff/debuff/passive marker laid across a skill's bottom edge.</summary>
        static void KindTag(RectTransform icon, Font font, float scale, RanSkillTable.Skill.SkillKind kind, bool usable)
        {
            // Attack skills get no tag; any kind that is not Attack, Buff or Debuff gets the
            // passive caption and colour.
            if (kind == RanSkillTable.Skill.SkillKind.Attack) return;
            string caption = kind == RanSkillTable.Skill.SkillKind.Buff ? Tr.T("บัฟ")
                : (kind == RanSkillTable.Skill.SkillKind.Debuff ? Tr.T("ดีบัฟ") : Tr.T("พาสซีฟ"));
            Color tintColour = kind == RanSkillTable.Skill.SkillKind.Buff ? TagBuff
                : (kind == RanSkillTable.Skill.SkillKind.Debuff ? TagDebuff : TagPassive);
            GameObject tag = new GameObject("Tag " + caption, typeof(RectTransform), typeof(Image));
            tag.transform.SetParent(icon, false);
            RectTransform tagRect = (RectTransform)tag.transform;
            // The tag stretches across the icon's full width along its bottom edge and is 22 ×
            // scale tall.
            tagRect.anchorMin = new Vector2(0f, 0f);
            tagRect.anchorMax = new Vector2(1f, 0f);
            tagRect.pivot = new Vector2(0.5f, 0f);
            tagRect.anchoredPosition = Vector2.zero;
            tagRect.sizeDelta = new Vector2(0f, 22f * scale);
            Image image = tag.GetComponent<Image>();
            // Unusable skills keep the tag's hue but drop its alpha to 0.45.
            image.color = usable ? tintColour : new Color(tintColour.r, tintColour.g, tintColour.b, 0.45f);
            image.raycastTarget = false;

            GameObject labelGo = new GameObject("T", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(tagRect, false);
            RectTransform labelRect = (RectTransform)labelGo.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            Text text = labelGo.GetComponent<Text>();
            text.font = font;
            text.text = caption;
            text.fontSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
            // Best fit may shrink the caption to as small as 9 to fit the width, but never above
            // max(11, 13 × scale).
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 9;
            text.resizeTextMaxSize = Mathf.Max(11, Mathf.RoundToInt(13f * scale));
            text.alignment = TextAnchor.MiddleCenter;
            text.color = usable ? Color.white : new Color(1f, 1f, 1f, 0.6f);
            text.raycastTarget = false;
        }

        /// <summary>One picker row: a real icon, a warm title, and an optional sub-line.</summary>
        public static void SkillRow(
            RectTransform parent, Font font, Vector4 win, float scale,
            Sprite art, string title, string sub, Color? subTint, bool selected, bool usable,
            Action onPress, RanSkillTable.Skill.SkillKind kind = RanSkillTable.Skill.SkillKind.Attack)
        {
            // Unusable overrides selected and gets its own dim fill, which is neither Row nor
            // RowHot, so Plate draws it without the bronze skin.
            Color fill = !usable ? new Color(0.08f, 0.07f, 0.06f, 0.9f) : (selected ? RowHot : Row);
            Image row = Plate(parent, "Skill " + title, win, scale, fill, raycast: true);
            // The icon is a square of row height minus 8, inset 4 from the top-left.
            float icon = win.w - 8f;
            RawImage picture = Icon(row.rectTransform, new Vector4(4f, 4f, icon, icon), scale, art,
                usable ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.85f));
            if (picture != null) KindTag(picture.rectTransform, font, scale, kind, usable);
            float textLeft = icon + 10f;
            // Text starts 10 past the icon and leaves 26 on the right for the selection tick.
            float textWidth = win.z - textLeft - 26f;
            Label(row.rectTransform, font, "Title",
                new Vector4(textLeft, 4f, textWidth, 16f), scale, title, 12,
                TextAnchor.MiddleLeft, usable ? (selected ? Accent : Ink) : InkDead).fontStyle = FontStyle.Bold;
            if (!string.IsNullOrEmpty(sub))
            {
                Label(row.rectTransform, font, "Sub",
                    new Vector4(textLeft, win.w - 18f, textWidth, 14f), scale, sub, 10,
                    TextAnchor.MiddleLeft, subTint ?? (usable ? InkSoft : InkRefuse));
            }
            if (selected)
            {
                Label(row.rectTransform, font, "Mark",
                    new Vector4(win.z - 24f, 0f, 20f, win.w), scale, "✓", 15,
                    TextAnchor.MiddleCenter, Accent).fontStyle = FontStyle.Bold;
            }
            // Unusable rows and rows with no callback are display-only and get no button.
            if (!usable || onPress == null) return;
            RanHudButton press = row.gameObject.AddComponent<RanHudButton>();
            // A null title becomes an empty Id suffix instead of throwing.
            press.Id = "skillrow_" + (title ?? string.Empty).ToLowerInvariant();
            press.Init(row, null, null);
            press.Pressed += () => onPress();
        }

        /// <summary>
        /// Converts a face colour to a bronze-skin tint through HSV: saturated reds (hue below 0.05
        /// or above 0.93, saturation above 0.35) become pink, dull or dark colours become grey, and
        /// anything else is white; e.g. (1, 0, 0) is pink, (0.5, 0.5, 0.5) is grey, and (0, 0, 1)
        /// is white.
        /// </summary>
        public static Color BronzeTint(Color face)
        {
            Color.RGBToHSV(face, out float h, out float s, out float value);
            if (s > 0.35f && (h < 0.05f || h > 0.93f)) return new Color(1.00f, 0.58f, 0.52f, 1f);
            if (s < 0.25f || value < 0.3f) return new Color(0.72f, 0.72f, 0.72f, 1f);
            return Color.white;
        }

        /// <summary>A button in the same family the menu's own run of buttons shares.</summary>
        public static RanHudButton Button(
            RectTransform parent, Font font, Vector4 win, float scale, string caption, Color face, Action onPress)
        {
            Image plate = Plate(parent, "Button " + caption, win, scale, RanUiTheme.ButtonColor(face), raycast: true);
            // If the bronze skin applies, the themed colour Plate set is replaced by
            // BronzeTint(face); otherwise the themed colour stays.
            if (Bronze(plate, true, win.w * scale))
                plate.color = BronzeTint(face);
            Text text = Label(plate.rectTransform, font, "Label",
                new Vector4(0f, 0f, win.z, win.w), scale, caption, 12, TextAnchor.MiddleCenter, Color.white);
            text.fontStyle = FontStyle.Bold;
            RanHudButton button = plate.gameObject.AddComponent<RanHudButton>();
            button.Id = "btn_" + caption.ToLowerInvariant();
            // Unlike the row widgets, this button hands its label to Init along with the plate.
            button.Init(plate, null, text);
            button.Pressed += () => onPress?.Invoke();
            return button;
        }
    }
}
