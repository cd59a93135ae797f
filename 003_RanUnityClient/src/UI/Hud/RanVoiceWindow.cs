/*
 * Builds and runs the voice chat settings window, a single floating panel that reads and writes
 * the static settings of RanVoiceClient. Open finds a canvas, creates the window once, shows it
 * and forces a full redraw. While shown, the window subscribes Redraw to RanVoiceClient.Changed.
 * BuildContent lays out the status line, the on/off and room buttons, two volume steppers, a
 * scrolling list of people and a close button. Redraw then recolours the buttons and rewrites the
 * texts from the client state. RedrawPeople rebuilds the list rows only when the roster signature
 * changes; otherwise it just refreshes each row's state text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// "ตั้งค่าคุยด้วยเสียง" (Group Voice Chat) — a plain, no-artwork floating window built as its own self-contained
    /// panel, using <see cref="RanPartyWindowParts"/>'s widget helpers.
    /// </summary>
    public sealed class RanVoiceWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one shared window; Open reuses it rather than creating another, and FindCanvas
        /// returns its parent once it exists.
        /// </summary>
        static RanVoiceWindow instance;

        // Reference layout: full client area, with a little control padding beneath the titlebar.
        static bool Pc => RanPcSkillBar.UsesPcLayout;
        /// <summary>
        /// Every size depends on Pc, which mirrors RanPcSkillBar.UsesPcLayout, so the PC layout is
        /// both smaller and denser than the other layout.
        /// </summary>
        static class Design
        {
            public static float Width => Pc ? 760f : 1000f;
            public static float Height => Pc ? 600f : 700f;
            public const float Pad = 16f;
            public static int Font => Pc ? 16 : 23;
            public static int Small => Pc ? 14 : 20;
            public static float RowH => Pc ? 46f : 62f;
            public static float Gap => Pc ? 6f : 8f;
            public static float LabelW => Pc ? 200f : 250f;
            public static float PersonH => Pc ? 44f : 60f;
        }

        static readonly Color PanelBack = new Color(0.085f, 0.09f, 0.105f, 1f);
        static readonly Color PanelEdge = new Color(0.5f, 0.52f, 0.56f, 1f);
        static readonly Color Gold = new Color(1.00f, 0.86f, 0.36f);
        static readonly Color Warn = new Color(1.00f, 0.55f, 0.48f);
        static readonly Color Good = new Color(0.55f, 0.95f, 0.6f);
        static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);
        static readonly Color TextDim = new Color(0.66f, 0.68f, 0.72f);
        static readonly Color On = new Color(0.55f, 0.95f, 0.6f);
        static readonly Color Off = new Color(0.62f, 0.63f, 0.66f);

        /// <summary>
        /// Widget references filled in by BuildContent; Redraw returns early while status is still
        /// null, so it does nothing before the content has been built.
        /// </summary>
        Text status;
        RectTransform listContent;
        Text listEmpty;
        /// <summary>
        /// Width of the people list in design units, saved so BuildRow can size rows without
        /// recomputing the layout.
        /// </summary>
        float listW;
        /// <summary>
        /// Roster signature of the last rebuilt list; null forces the next RedrawPeople to rebuild.
        /// </summary>
        string listSig;
        /// <summary>
        /// Only non-neutral buttons are stored here, keyed by the short name passed to Btn, so Mark
        /// can recolour them and never touches the close button.
        /// </summary>
        readonly Dictionary<string, RectTransform> buttons = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, Text> values = new Dictionary<string, Text>();
        readonly List<GameObject> rows = new List<GameObject>();
        /// <summary>
        /// Per-row state text keyed by ChaNum, refilled every time the rows are rebuilt.
        /// </summary>
        readonly Dictionary<int, Text> rowState = new Dictionary<int, Text>();

        protected override string Title => Tr.T("ตั้งค่าคุยด้วยเสียง");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => Pc ? 0.85f : 0.95f;
        protected override bool IsDraggable => Pc;

        /// <summary>Shows the window — there is only ever one of these.</summary>
        public static void Open()
        {
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanVoiceWindow>(canvas);
            if (instance == null) return;
            instance.Show();
            // Clearing the signature makes Redraw rebuild the people rows even if the roster
            // matches the one from the previous time the window was open.
            instance.listSig = null;
            instance.Redraw();
        }

        /// <summary>The root canvas of <see cref="RanHudMobile"/>, or failing that the highest-sorting root canvas.</summary>
        static Transform FindCanvas()
        {
            // Once the window exists, its current parent is reused so every later Open targets the
            // same canvas.
            if (instance != null) return instance.transform.parent;
            if (RanHudMobile.Instance != null)
            {
                Canvas cv = RanHudMobile.Instance.GetComponentInParent<Canvas>();
                if (cv != null) return cv.rootCanvas.transform;
            }
            Canvas rootCanvas = null;
            foreach (Canvas candidate in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (candidate == null || !candidate.isRootCanvas) continue;
                // The strict comparison keeps the first root canvas found when several share the
                // highest sorting order; if no root canvas exists, null is returned and Open does
                // nothing.
                if (rootCanvas == null || candidate.sortingOrder > rootCanvas.sortingOrder) rootCanvas = candidate;
            }
            return rootCanvas == null ? null : rootCanvas.transform;
        }

        public override void Show()
        {
            base.Show();
            // Removing before adding keeps Redraw subscribed at most once, even if Show runs again
            // while the window is already shown.
            RanVoiceClient.Changed -= Redraw;
            RanVoiceClient.Changed += Redraw;
        }

        public override void Hide()
        {
            RanVoiceClient.Changed -= Redraw;
            base.Hide();
        }

        void OnDestroy()
        {
            // Changed is static, so without this the event would keep calling Redraw on a
            // destroyed window.
            RanVoiceClient.Changed -= Redraw;
        }

        protected override void BuildContent()
        {
            float w = Design.Width, h = Design.Height, pad = Design.Pad;
            float innerW = w - pad * 2f;

            // A plain panel back, no atlas tile.
            var back = Place(Body, "Back", new Vector4(0, 0, w, h));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float y = pad;
            float statusH = Design.Font * 1.6f;
            status = TextAt(Body, "Status", new Vector4(pad, y, innerW, statusH), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            status.fontSize = Mathf.RoundToInt(Design.Font * Scale);
            status.fontStyle = FontStyle.Bold;
            WrapInside(status, 2);
            y += statusH + Design.Gap;

            // Label/option rows — the label sits on the panel back itself, not inside its own button.
            float labelW = Design.LabelW;
            float bx = pad + labelW;
            float gap = Design.Gap;
            // Four equal button columns share the space right of the label, with a gap before each
            // one. On PC: innerW 728, labelW 200, gap 6 gives bw = (728 − 200 − 18) / 4 = 127.5
            // and Bx(0..3) = 216, 349.5, 483, 616.5. The last column ends at 744, the inner right
            // edge.
            float bw = (innerW - labelW - gap * 3f) / 4f;
            float Bx(int i) => bx + i * (bw + gap);
            float rowH = Design.RowH;

            Label("lOn", y, Tr.T("ระบบคุยด้วยเสียง"));
            Btn("on1", new Vector4(Bx(0), y, bw, rowH), Tr.T("เปิด"), () => RanVoiceClient.Enabled = true);
            Btn("on0", new Vector4(Bx(1), y, bw, rowH), Tr.T("ปิด"),   () => RanVoiceClient.Enabled = false);
            y += rowH + gap;

            Label("lP", y, Tr.T("ฟังเสียงตี้"));
            Btn("lp1", new Vector4(Bx(0), y, bw, rowH), Tr.T("เปิด"), () => RanVoiceClient.ListenParty = true);
            Btn("lp0", new Vector4(Bx(1), y, bw, rowH), Tr.T("ปิด"),   () => RanVoiceClient.ListenParty = false);
            // The stepper spans columns 2 and 3 together.
            Volume("vp", Bx(2), y, bw, rowH, () => RanVoiceClient.VolParty, v => RanVoiceClient.VolParty = v);
            y += rowH + gap;

            Label("lG", y, Tr.T("ฟังเสียงกิล"));
            Btn("lc1", new Vector4(Bx(0), y, bw, rowH), Tr.T("เปิด"), () => RanVoiceClient.ListenClub = true);
            Btn("lc0", new Vector4(Bx(1), y, bw, rowH), Tr.T("ปิด"),   () => RanVoiceClient.ListenClub = false);
            Volume("vc", Bx(2), y, bw, rowH, () => RanVoiceClient.VolClub, v => RanVoiceClient.VolClub = v);
            y += rowH + gap;

            Label("lT", y, Tr.T("พูดเข้าห้อง"));
            // TalkTo holds "p" or "g"; Redraw compares against the same strings to mark the
            // selected button.
            Btn("tp", new Vector4(Bx(0), y, bw, rowH), Tr.T("ตี้"), () => RanVoiceClient.TalkTo = "p");
            Btn("tg", new Vector4(Bx(1), y, bw, rowH), Tr.T("กิล"), () => RanVoiceClient.TalkTo = "g");
            y += rowH + gap;

            Text peopleLabel = TextAt(Body, "PeopleHead", new Vector4(pad, y, innerW, statusH),
                Tr.T("คนในห้องเสียง (แตะปุ่มขวาเพื่อปิดเสียงคนนั้น)"),
                TextAnchor.MiddleLeft, TextDim);
            peopleLabel.fontSize = Mathf.RoundToInt(Design.Small * Scale);
            WrapInside(peopleLabel, 1);
            y += statusH;

            float closeH = rowH;
            // The list fills whatever height remains above the close row. On PC, y reaches 281.2
            // here, so listH = 600 − 16 − 46 − 6 − 281.2 = 250.8. That leaves exactly one gap
            // above the close button at y = 538.
            float listH = h - pad - closeH - Design.Gap - y;
            listW = innerW;
            var listRoot = Place(Body, "List", new Vector4(pad, y, innerW, listH));
            // The mask clips rows that scroll outside the list area.
            listRoot.gameObject.AddComponent<RectMask2D>();
            var listBg = listRoot.gameObject.AddComponent<Image>();
            listBg.color = new Color(0f, 0f, 0f, 0.18f);
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(listRoot, false);
            listContent = contentGo.GetComponent<RectTransform>();
            // Content is anchored to the top edge and stretches horizontally, so rows grow
            // downwards from the top and only its height needs setting.
            listContent.anchorMin = new Vector2(0, 1);
            listContent.anchorMax = new Vector2(1, 1);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = listContent.offsetMax = Vector2.zero;
            var scroll = listRoot.gameObject.AddComponent<ScrollRect>();
            listRoot.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = listRoot;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 28f;
            // Parented to listRoot, not to the scrolling content, so the empty-list message stays
            // in place and is not removed with the rows.
            listEmpty = TextAt(listRoot, "Empty", new Vector4(8, 8, innerW - 16, statusH), string.Empty,
                TextAnchor.MiddleLeft, TextDim);
            listEmpty.fontSize = Mathf.RoundToInt(Design.Small * Scale);
            WrapInside(listEmpty, 2);

            Btn("close", new Vector4(w - pad - 220f, h - pad - closeH, 220f, closeH), Tr.T("ปิด"), Hide, neutral: true);
        }

        void Label(string name, float y, string text)
        {
            Text t = TextAt(Body, name, new Vector4(16f, y, Design.LabelW - 8f, Design.RowH), text, TextAnchor.MiddleLeft, TextOn);
            t.fontSize = Mathf.RoundToInt(Design.Font * Scale);
            WrapInside(t, 2);
        }

        RectTransform Btn(string name, Vector4 win, string caption, System.Action act, bool neutral = false)
        {
            RectTransform button = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body,
                $"voice_{name}", win, caption, neutral ? Color.white : Off, act ?? (() => { }));
            Text label = button.Find("Label")?.GetComponent<Text>();
            // Only applied when the created button has a child named Label.
            if (label != null) { label.fontSize = Mathf.RoundToInt(Design.Font * Scale); WrapInside(label, 1); }
            if (!neutral) buttons[name] = button;
            return button;
        }

        /// <summary>A −/+ volume stepper (steps of 10) with its current value as plain text between the two buttons.</summary>
        void Volume(string name, float x, float y, float w2, float h, Func<int> get, Action<int> set)
        {
            float btnW = h;
            // The stepper is as wide as two buttons plus one gap. Its − and + buttons are square,
            // with height h. On PC that is 2 × 127.5 + 6 = 261 wide, leaving 261 − 92 = 169 for
            // the value text.
            float rowW = w2 * 2f + Design.Gap;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, $"voice_{name}_dn",
                new Vector4(x, y, btnW, h), "−", Color.white, () => set(get() - 10));
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body, $"voice_{name}_up",
                new Vector4(x + rowW - btnW, y, btnW, h), "+", Color.white, () => set(get() + 10));
            Text ValueText = TextAt(Body, $"voice_{name}_val", new Vector4(x + btnW, y, rowW - btnW * 2f, h), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            ValueText.fontSize = Mathf.RoundToInt(Design.Font * Scale);
            values[name] = ValueText;
        }

        void Mark(string name, bool on)
        {
            // Unknown names, and buttons that have since been destroyed, are ignored.
            if (!buttons.TryGetValue(name, out RectTransform btn) || btn == null) return;
            Image img = btn.GetComponent<Image>();
            if (img != null) img.color = on ? On : Off;
            RanPartyWindowParts.SetTabOn(btn, on);
        }

        void Redraw()
        {
            if (!IsOpen || status == null) return;

            // The reason text is only shown when voice is available but talking is not currently
            // possible.
            bool canTalk = RanVoiceClient.CanTalkNow(out string why);
            // Availability is checked first, so an unavailable client always shows the warning
            // even if CanTalkNow succeeds.
            if (!RanVoiceClient.Available)
            {
                status.text = Tr.T("ตัวเกมนี้ยังไม่มีระบบคุยด้วยเสียง - อัปเดตตัวเกมเวอร์ชันใหม่");
                status.color = Warn;
            }
            else if (canTalk)
            {
                // EffectiveTalk decides the room named in the status, while the marked buttons
                // follow TalkTo, so the two can differ.
                string room = RanVoiceClient.EffectiveTalk == "p" ? Tr.T("ตี้") : Tr.T("กิล");
                status.text = RanVoiceClient.Talking ? Tr.F("กำลังพูดเข้าห้อง{0}", room) : Tr.F("พร้อมแล้ว - ไมค์พูดเข้าห้อง{0}", room);
                status.color = Good;
            }
            else
            {
                status.text = why;
                status.color = Warn;
            }

            Mark("on1", RanVoiceClient.Enabled);  Mark("on0", !RanVoiceClient.Enabled);
            Mark("lp1", RanVoiceClient.ListenParty); Mark("lp0", !RanVoiceClient.ListenParty);
            Mark("lc1", RanVoiceClient.ListenClub);  Mark("lc0", !RanVoiceClient.ListenClub);
            Mark("tp", RanVoiceClient.TalkTo == "p");
            Mark("tg", RanVoiceClient.TalkTo == "g");
            if (values.TryGetValue("vp", out Text vp)) vp.text = Tr.F("ดัง {0}%", RanVoiceClient.VolParty);
            if (values.TryGetValue("vc", out Text vc)) vc.text = Tr.F("ดัง {0}%", RanVoiceClient.VolClub);

            RedrawPeople();
        }

        void RedrawPeople()
        {
            IReadOnlyList<RanVoiceClient.Person> people = RanVoiceClient.People;
            var sig = new StringBuilder();
            // Each person contributes ChaNum and the muted, party and club flags, for example
            // "42mp-," for a muted party member outside the club. Speaking is left out on purpose,
            // so talk activity alone never rebuilds the rows.
            foreach (RanVoiceClient.Person p in people) sig.Append(p.ChaNum).Append(p.Muted ? 'm' : '-').Append(p.InParty ? 'p' : '-').Append(p.InClub ? 'g' : '-').Append(',');
            string newSig = sig.ToString();
            if (newSig != listSig)
            {
                listSig = newSig;
                // Rows are destroyed and rebuilt together, which also drops the old mute button
                // closures.
                foreach (GameObject child in rows) if (child != null) Destroy(child);
                rows.Clear();
                rowState.Clear();

                float yy = 4f;
                foreach (RanVoiceClient.Person p in people) { BuildRow(p, yy); yy += Design.PersonH + 4f; }
                // Each row takes PersonH plus 4 units, with 4 units of top margin; the total in
                // design units is multiplied by Scale for the content height.
                listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, yy * Scale);
            }

            // With no people, the message depends on HasRoom: one text when a room exists but is
            // empty, another when there is no party or club room at all.
            listEmpty.text = people.Count == 0
                ? RanVoiceClient.HasRoom ? Tr.T("ยังไม่มีใครอยู่ในห้องเสียง") : Tr.T("ต้องมีปาร์ตี้หรือกิลด์ก่อน จึงจะคุยด้วยเสียงได้")
                : string.Empty;

            // State text (muted / speaking) changes without the roster changing, so it's refreshed on its own.
            foreach (RanVoiceClient.Person p in people)
            {
                // People whose rows are not in rowState, or whose text has been destroyed, are
                // skipped.
                if (!rowState.TryGetValue(p.ChaNum, out Text t) || t == null) continue;
                // Muted takes precedence over speaking; a person who is neither gets an empty
                // state text.
                t.text = p.Muted ? Tr.T("ปิดเสียงอยู่") : p.Speaking ? Tr.T("กำลังพูด") : string.Empty;
                t.color = p.Muted ? Warn : Good;
            }
        }

        void BuildRow(RanVoiceClient.Person p, float yy)
        {
            float rowH = Design.PersonH;
            float w = listW;
            var root = Place(listContent, "P" + p.ChaNum, new Vector4(0, yy, w, rowH));
            var bg = root.gameObject.AddComponent<Image>();
            bg.color = new Color(0.14f, 0.145f, 0.16f, 1f);
            bg.raycastTarget = false;
            rows.Add(root.gameObject);

            // A person in neither party nor club is labelled with the club caption.
            string which = p.InParty && p.InClub ? Tr.T("ตี้ + กิล") : p.InParty ? Tr.T("ตี้") : Tr.T("กิล");
            Text nameText = TextAt(root, "Name", new Vector4(10, 0, w * 0.45f, rowH), $"{p.Name}  <color=#9aa0a8>{which}</color>", TextAnchor.MiddleLeft, TextOn);
            nameText.fontSize = Mathf.RoundToInt(Design.Font * Scale);
            nameText.supportRichText = true;
            WrapInside(nameText, 1);

            // Columns split the row width: name at 45 %, state at 25 %, and the mute button at 26
            // % against the right edge. On PC, with w = 728, the button is 189.28 wide and starts
            // at 528.72.
            Text stateText = TextAt(root, "State", new Vector4(w * 0.45f + 10, 0, w * 0.25f, rowH), string.Empty,
                TextAnchor.MiddleLeft, Good);
            stateText.fontSize = Mathf.RoundToInt(Design.Small * Scale);
            rowState[p.ChaNum] = stateText;

            int cha = p.ChaNum;
            // The muted flag is captured when the row is built. Because Muted is part of the
            // roster signature, each mute change rebuilds the row, so the caption and the toggled
            // value stay current.
            bool muted = p.Muted;
            float btnW = w * 0.26f;
            RectTransform button = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), root,
                "Mute", new Vector4(w - 10 - btnW, 4f, btnW, rowH - 8f),
                muted ? Tr.T("เปิดเสียง") : Tr.T("ปิดเสียง"), muted ? On : Color.white,
                () => RanVoiceClient.SetMuted(cha, !muted));
            Text buttonLabel = button.Find("Label")?.GetComponent<Text>();
            if (buttonLabel != null) { buttonLabel.fontSize = Mathf.RoundToInt(Design.Small * Scale); WrapInside(buttonLabel, 1); }
        }
    }
}
