/*
 * Builds three pieces of the quick-chat interface: a picker window that lists the bound messages,
 * an editor window for the ten message slots, and a component that cycles a Text's colour. The
 * picker reads slots 0–9 through RanQuickChat.Get and skips blank ones. It makes one button per
 * message, and that button calls RanQuickChat.Send. Its edit button hides the picker and opens the
 * editor. The editor copies every slot into its fields on each Open, writes them back with Set and
 * one Save on Ok, and fills the fields from DefaultOf on reset. Both windows place themselves
 * under the parent of their live instance, or else under the top root canvas.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.UI.Bundles;
using RanUnityClient.UI.Party;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Quick-chat window. Shows one button per bound message; pressing a button sends that
    /// message and closes the window. Also offers buttons to edit the messages or to close.
    /// The window is rebuilt each time it is opened.
    /// </summary>
    public sealed class RanQuickChatWindow : RanAtlasWindow
    {
        /// <summary>
        /// The live picker. Open destroys and recreates it on every call, and FindCanvas reuses its
        /// parent as the canvas.
        /// </summary>
        private static RanQuickChatWindow instance;
        /// <summary>
        /// Set in BuildContent. Refresh places every row and button under it.
        /// </summary>
        private RectTransform list;
        /// <summary>
        /// Every object that Refresh creates is kept here so that the next Refresh can destroy it
        /// before building again.
        /// </summary>
        private readonly List<GameObject> rows = new List<GameObject>();

        /// <summary>
        /// Sizes are in unscaled units; callers multiply by Scale where needed. The properties
        /// re-read Pc on every access, so a layout uses whichever mode is active when it is built.
        /// </summary>
        private static class Design
        {
            public const float Pad = 12f;
            public static float Width => Pc ? 460f : 620f;
            public static float RowH => Pc ? 42f : 70f;
            public static float Gap => Pc ? 6f : 10f;
            public static float ButtonH => Pc ? 40f : 60f;
            public static int Font => Pc ? 15 : 24;
        }
        private static bool Pc => RanPcSkillBar.UsesPcLayout;

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color TextDim = new Color(0.70f, 0.72f, 0.76f);

        protected override string Title => Tr.T("แชทด่วน");
        /// <summary>
        /// The starting height comes from the filled-slot count. Refresh later replaces it through
        /// ResizeClient with the height it actually measures.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(Design.Width, SizeFor(FilledCount()));
        protected override float HeightFraction => Pc ? 0.70f : 0.90f;
        protected override bool IsDraggable => false;

        /// <summary>
        /// Counts the slots 0–9 whose message is not null, empty or whitespace. This is the same
        /// test Refresh uses to pick the slots it shows.
        /// </summary>
        private static int FilledCount()
        {
            int count = 0;
            for (int i = 0; i < 10; i++)
            {
                if (!string.IsNullOrWhiteSpace(RanQuickChat.Get(i))) count++;
            }
            return count;
        }

        /// <summary>
        /// A count of zero is sized as one row so the empty-state line fits. On PC with 3 rows this
        /// gives 12 + 3×48 + 12 + 40 + 12 = 220; with 0 rows it gives 124.
        /// </summary>
        private static float SizeFor(int rowCount)
        {
            return Design.Pad + Mathf.Max(1, rowCount) * (Design.RowH + Design.Gap) + Design.Pad + Design.ButtonH + Design.Pad;
        }

        /// <summary>
        /// When the window is not open, Open rebuilds it, so the picker always shows the current
        /// messages.
        /// </summary>
        public static void Toggle()
        {
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            Open();
        }

        /// <summary>
        /// The canvas is looked up while the old instance is still referenced, so the new window
        /// goes under the same parent. Only then is the old window destroyed and replaced.
        /// </summary>
        public static void Open()
        {
            var canvas = FindCanvas();
            if (canvas == null) return;
            if (instance != null)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
            instance = Create<RanQuickChatWindow>(canvas);
            // Create can return null, and in that case nothing is shown.
            if (instance == null) return;
            instance.Refresh();
            instance.Show();
        }

        /// <summary>
        /// If there is no live instance, this picks the root canvas with the highest sortingOrder.
        /// On a tie the first one found is kept, because the test is strict. It returns null when
        /// there is no root canvas, and the caller then gives up.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas best = null;
            var all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in all)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// The background is first placed at a fixed size and then stretched to Body, so it still
        /// fills the window after ResizeClient changes the height. The list keeps the fixed size it
        /// was given here.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, SizeFor(FilledCount())));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);
            // Anchors from 0,0 to 1,1 with zero offsets override the rect that Place set, so the
            // background follows Body's size.
            back.anchorMax = new Vector2(1f, 1f);
            back.anchorMin = new Vector2(0f, 0f);
            back.offsetMin = Vector2.zero;
            back.offsetMax = Vector2.zero;

            list = Place(Body, "List", new Vector4(0f, 0f, Design.Width, SizeFor(FilledCount())));
        }

        /// <summary>
        /// Clears the previous rows and collects the bound slots. It then lays out rows from the
        /// top with a y cursor in unscaled units, adds the two buttons and resizes the window to
        /// fit.
        /// </summary>
        private void Refresh()
        {
            // A destroyed Unity object compares equal to null, so entries that are already gone
            // are skipped.
            foreach (var go in rows) if (go != null) Destroy(go);
            rows.Clear();

            var bound = new List<int>();
            // Slots are kept in ascending order and blank ones are left out. For example, if only
            // slots 0 and 4 are bound, buttons Q0 and Q4 sit in two consecutive rows.
            for (int i = 0; i < 10; i++)
            {
                if (!string.IsNullOrWhiteSpace(RanQuickChat.Get(i))) bound.Add(i);
            }

            float y = Design.Pad;
            float w = Design.Width - Design.Pad * 2f;
            // With no bound messages, one dimmed hint line takes up a row. The buttons still land
            // below it, which matches the one-row minimum in SizeFor.
            if (bound.Count == 0)
            {
                var empty = TextAt(list, "Empty",
                    new Vector4(Design.Pad, y, w, Design.RowH), Tr.T("ยังไม่ได้ตั้งข้อความ - กด \"ตั้งข้อความ\" ข้างล่าง"), TextAnchor.MiddleCenter, TextDim);
                empty.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
                rows.Add(empty.gameObject);
                y += Design.RowH + Design.Gap;
            }

            foreach (var slot in bound)
            {
                // The click handler sends this row's slot. The window hides only when Send returns
                // true, so a failed send leaves the picker open.
                int captured = slot;
                string text = RanQuickChat.Get(slot);
                var row = RanPartyWindowParts.RectButton(Place, Scale,
                    (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), list, "Q" + slot,
                    new Vector4(Design.Pad, y, w, Design.RowH), text, Color.white, () =>
                    {
                        if (RanQuickChat.Send(captured)) Hide();
                    });
                // If the button has no child named Label, the caption keeps the default layout
                // that RectButton gave it.
                var label = row.Find("Label")?.GetComponent<Text>();
                if (label != null)
                {
                    // Long messages wrap and shrink to fit rather than extending beyond the row.
                    label.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * Scale));
                    label.alignment = TextAnchor.MiddleLeft;
                    RectTransform lr = label.transform as RectTransform;
                    lr.anchoredPosition = new Vector2(14f * Scale, 0f);
                    // The label starts 14 units in from the left. On PC it also leaves 96 units
                    // free on the right for the key text. Example on PC: w = 460 − 24 = 436, so
                    // the width is 436 − 14 − 96 = 326, times Scale.
                    lr.sizeDelta = new Vector2((w - 14f - (Pc ? 96f : 14f)) * Scale, Design.RowH * Scale);
                    label.horizontalOverflow = HorizontalWrapMode.Wrap;
                    label.resizeTextForBestFit = true;
                    // Best fit shrinks the text between 60% of the font and its full size. On PC
                    // at Scale 1 that range is 9 to 15.
                    label.resizeTextMinSize = Mathf.Max(8, Mathf.RoundToInt(Design.Font * 0.6f * Scale));
                    label.resizeTextMaxSize = label.fontSize;
                }
                // On PC the slot's key is shown on the button. Mobile has no keys.
                if (Pc)
                {
                    // This is placed in the row's own coordinates. x = w − 86 with width 80 puts
                    // its right edge at w − 6, inside the 96-unit space the label leaves free.
                    var key = TextAt(row, "Key",
                        new Vector4(w - 86f, 0f, 80f, Design.RowH), RanQuickChat.KeyLabel(slot), TextAnchor.MiddleRight, TextDim);
                    key.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
                }
                rows.Add(row.gameObject);
                y += Design.RowH + Design.Gap;
            }

            // The gap after the last row is swapped for a full pad before the button row.
            y += Design.Pad - Design.Gap;
            // The value is the width of each button. Edit ends 6 units left of centre and Close
            // starts 6 units right of it. On PC that puts Edit at x 74 and Close at x 236.
            float half = Pc ? 150f : 220f;
            var configure = RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), list, "Edit",
                new Vector4(Design.Width * 0.5f - half - 6f, y, half, Design.ButtonH), Tr.T("ตั้งข้อความ"), new Color(0.85f, 0.92f, 1f), () =>
                {
                    // The picker hides before the editor opens, because they are separate windows.
                    Hide();
                    RanQuickChatEditWindow.Open();
                });
            var close = RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), list, "Close",
                new Vector4(Design.Width * 0.5f + 6f, y, half, Design.ButtonH), Tr.T("ปิด"), new Color(0.85f, 0.85f, 0.85f), Hide);
            // The buttons go into rows too, so the next Refresh destroys them along with the
            // message rows.
            foreach (var button in new RectTransform[] { configure, close })
            {
                var label = button.Find("Label")?.GetComponent<Text>();
                if (label != null) label.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
                rows.Add(button.gameObject);
            }
            // The height comes from the cursor. On PC with 3 rows, y = 12 + 3×48 = 156, then 162
            // after the pad adjustment, so the height is 162 + 40 + 12 = 214.
            ResizeClient(new Vector2(Design.Width, y + Design.ButtonH + Design.Pad));
        }
    }

    /// <summary>
    /// Quick-chat setup window. One free-text field per slot, labelled with the slot's key on PC
    /// or its number on mobile. Ok saves the messages, the default button puts the stock messages
    /// back into the fields, and Cancel closes without saving.
    /// </summary>
    public sealed class RanQuickChatEditWindow : RanAtlasWindow
    {
        /// <summary>
        /// Unlike the picker, this window is kept and reused. Open only reloads the fields and
        /// never rebuilds them.
        /// </summary>
        private static RanQuickChatEditWindow instance;
        /// <summary>
        /// One input per slot 0–9, filled in BuildContent. Load, OnOk and OnReset skip any entry
        /// that is still null.
        /// </summary>
        private readonly InputField[] fields = new InputField[10];

        private static class Design
        {
            public const float Pad = 12f;
            public static float Width => Pc ? 560f : 760f;
            public static float RowH => Pc ? 38f : 62f;
            public static float Gap => Pc ? 6f : 8f;
            public static float LabelW => Pc ? 110f : 70f;
            public static float ButtonH => Pc ? 40f : 60f;
            public static int Font => Pc ? 15 : 24;
            /// <summary>
            /// The top 42 units hold the hint, followed by ten rows and the button row. On PC this
            /// is 42 + 10×44 + 12 + 40 + 12 = 546.
            /// </summary>
            public static float Height => 42f + 10f * (RowH + Gap) + Pad + ButtonH + Pad;
        }
        private static bool Pc => RanPcSkillBar.UsesPcLayout;

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextDim = new Color(0.70f, 0.72f, 0.76f);

        protected override string Title => Tr.T("ตั้งข้อความแชทด่วน");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => Pc ? 0.80f : 0.96f;
        protected override float MaxScreenFraction => Pc ? 0.86f : 0.98f;
        protected override bool IsDraggable => false;

        /// <summary>
        /// Load runs on every opening, so any field edits left unsaved from the last time are
        /// replaced by the stored messages.
        /// </summary>
        public static void Open()
        {
            var canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanQuickChatEditWindow>(canvas);
            if (instance == null) return;
            instance.Load();
            instance.Show();
        }

        private static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas best = null;
            var all = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (var c in all)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Builds the hint, ten rows that each pair a label with a field, and three centred
        /// buttons, all as direct children of Body.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float w = Design.Width - Design.Pad * 2f;
            var hint = TextAt(Body, "Hint",
                new Vector4(Design.Pad, Design.Pad, w, 26f), Pc ? Tr.T("ข้อความที่ใช้บ่อย - กด Alt + เลข หรือปุ่มแชทด่วน ส่งทันทีในช่องแชทที่เลือกอยู่") : Tr.T("ข้อความที่ใช้บ่อย - กดปุ่มแชทด่วน แล้วแตะข้อความ ส่งทันที"), TextAnchor.MiddleLeft, TextDim);
            hint.fontSize = Mathf.Max(9, Mathf.RoundToInt((Pc ? 12f : 18f) * Scale));
            WrapInside(hint, 1);

            // Rows start below the hint, which ends at 12 + 26 = 38.
            float y = 42f;
            for (int i = 0; i < 10; i++)
            {
                // On PC the label shows the slot's key. On mobile it shows 1–9 for slots 0–8 and 0
                // for slot 9.
                TextAt(Body, "L" + i, new Vector4(Design.Pad, y, Design.LabelW, Design.RowH),
                       Pc ? RanQuickChat.KeyLabel(i) : (i == 9 ? "0" : (i + 1).ToString()), TextAnchor.MiddleLeft, TextOn)
                    .fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * Scale));

                // Free-text message field filling the rest of the row.
                float fieldX = Design.Pad + Design.LabelW;
                // The field runs from the end of the label column to the right pad. On PC, fieldX
                // = 122 and the width is 560 − 12 − 122 = 426.
                RectTransform fieldRect = Place(Body, "F" + i, new Vector4(fieldX, y, Design.Width - Design.Pad - fieldX, Design.RowH));
                var fieldBg = fieldRect.gameObject.AddComponent<Image>();
                fieldBg.color = new Color(0.30f, 0.31f, 0.33f, 1f);
                // The background receives raycasts so that taps on the field reach the InputField
                // on the same object.
                fieldBg.raycastTarget = true;
                RanPartyWindowParts.Outline(fieldRect, RowEdge);
                var text = TextAt(fieldRect, "Text",
                    new Vector4(10f, 0f, Design.Width - Design.Pad - fieldX - 20f, Design.RowH), string.Empty, TextAnchor.MiddleLeft, TextOn);
                text.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * Scale));
                // Rich text is off, so any tags the user types are shown as plain characters.
                text.supportRichText = false;
                var placeholder = TextAt(fieldRect, "Placeholder",
                    new Vector4(10f, 0f, Design.Width - Design.Pad - fieldX - 20f, Design.RowH), Tr.T("(ว่าง)"), TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.35f));
                placeholder.fontSize = text.fontSize;
                placeholder.fontStyle = FontStyle.Italic;
                var input = fieldRect.gameObject.AddComponent<InputField>();
                input.textComponent = text;
                input.placeholder = placeholder;
                input.targetGraphic = fieldBg;
                // Each message is one line of at most 60 characters.
                input.characterLimit = 60;
                input.lineType = InputField.LineType.SingleLine;
                fields[i] = input;

                y += Design.RowH + Design.Gap;
            }

            y += Design.Pad - Design.Gap;
            float half = Pc ? 140f : 200f;
            // This centres three buttons with Pad gaps between them. On PC the total width is
            // 3×140 + 24 = 444, so bx = (560 − 444) / 2 = 58.
            float bx = (Design.Width - (half * 3f + Design.Pad * 2f)) * 0.5f;
            var ok = RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), Body, "Ok",
                new Vector4(bx, y, half, Design.ButtonH), Tr.T("ตกลง"), Color.white, OnOk);
            var reset = RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), Body, "Reset",
                new Vector4(bx + half + Design.Pad, y, half, Design.ButtonH), Tr.T("ค่าเริ่มต้น"), new Color(0.95f, 0.85f, 0.7f), OnReset);
            var cancel = RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null), Body, "Cancel",
                new Vector4(bx + (half + Design.Pad) * 2f, y, half, Design.ButtonH), Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), Hide);
            foreach (var button in new RectTransform[] { ok, reset, cancel })
            {
                var label = button.Find("Label")?.GetComponent<Text>();
                if (label != null) label.fontSize = Mathf.Max(9, Mathf.RoundToInt(Design.Font * 0.8f * Scale));
            }
        }

        /// <summary>Load the bound messages into the fields.</summary>
        private void Load()
        {
            for (int i = 0; i < 10; i++)
            {
                if (fields[i] != null) fields[i].text = RanQuickChat.Get(i);
            }
        }

        /// <summary>
        /// Every field is written back, blank ones included. The picker treats whitespace-only text
        /// as unbound. Save runs once after all ten Set calls. The notice appears only when a
        /// RanHudMobile instance exists.
        /// </summary>
        private void OnOk()
        {
            for (int i = 0; i < 10; i++)
            {
                if (fields[i] != null) RanQuickChat.Set(i, fields[i].text);
            }
            RanQuickChat.Save();
            RanHudMobile.Instance?.ShowNotice(Tr.T("บันทึกข้อความแชทด่วนแล้ว"));
            Hide();
        }

        private void OnReset()
        {
            // Put the stock defaults back into the fields so the user still confirms with Ok,
            // which is what persists them.
            for (int i = 0; i < 10; i++)
            {
                if (fields[i] != null) fields[i].text = RanQuickChat.DefaultOf(i);
            }
        }
    }

    /// <summary>
    /// Makes a Text's colour cycle through the rainbow each frame. Only animates while
    /// Apply(text, true) has enabled it on that object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RanRainbowText : MonoBehaviour
    {
        /// <summary>
        /// The Text whose colour is driven. Apply sets it, and Awake fills it from the same object
        /// if it is still missing.
        /// </summary>
        private Text target;

        /// <summary>Turn the rainbow colour cycle on a Text on or off.</summary>
        public static void Apply(Text text, bool on)
        {
            if (text == null) return;
            var cycle = text.GetComponent<RanRainbowText>();
            if (!on)
            {
                if (cycle != null) cycle.enabled = false;
                return;
            }
            if (cycle == null)
            {
                cycle = text.gameObject.AddComponent<RanRainbowText>();
                cycle.target = text;
            }
            cycle.enabled = true;
        }

        private void Awake()
        {
            if (target == null) target = GetComponent<Text>();
        }

        private void Update()
        {
            // If the Text has been destroyed, the component switches itself off instead of failing
            // every frame.
            if (target == null) { enabled = false; return; }
            // The colour is overwritten every frame, so any other colour set on the Text while
            // this runs is lost. Disabling leaves the last rainbow colour in place.
            target.color = RanUnityClient.World.CharEffects.RanPieceEffect.RainbowNow(0f);
        }
    }
}
