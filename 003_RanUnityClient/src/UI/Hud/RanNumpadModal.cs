/*
 * Shows a number pad whose keys serve two modes. Amount mode keeps a value between a minimum and a
 * maximum, and a fresh flag lets the first key replace the starting amount. PIN mode appends
 * digits up to a fixed length. Open and OpenPin always close any pad already showing, set the
 * mode's state, build the object tree under the parent, then refresh. Each key handler changes the
 * state and calls Refresh, which redraws the display and decides whether OK is live. Confirm and
 * Cancel copy their callback and close the pad before invoking it, so a callback may open a new
 * pad on the same modal.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A number pad over a panel: an amount between a minimum and a maximum (prices, counts,
    /// gold), or a PIN of a fixed number of digits. It lives on the panel it was made for and
    /// covers it with a dimmer while open; one entry is open at a time.
    /// </summary>
    /// <remarks>
    /// Layout is in design units from the top-left, multiplied by the scale; the pad is centred
    /// on clientSize / 2. Keys are named Key0..Key9, KeyClear, KeyBack and KeyMax; the answers
    /// are OkButton and CancelButton.
    /// </remarks>
    public sealed class RanNumpadModal
    {
        /// <summary>
        /// Design units, multiplied by scale in Place and AddText.
        /// </summary>
        private const float BoxWidth = 300f;
        private const float BoxHeight = 432f;
        private const float KeyWidth = 88f;
        private const float KeyHeight = 56f;
        private const float Gap = 8f;
        private const float Pad = 14f;

        private static readonly Color Dim = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color BoxBack = new Color(0.06f, 0.07f, 0.09f, 0.98f);
        private static readonly Color KeyBack = new Color(0.16f, 0.18f, 0.22f, 0.96f);
        private static readonly Color CancelBack = new Color(0.36f, 0.36f, 0.40f, 0.96f);
        private static readonly Color DefaultAccent = new Color(0.62f, 0.46f, 0.14f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.93f, 0.84f, 1f);

        private readonly RectTransform parent;
        private readonly Vector2 clientSize;
        private readonly float scale;
        private readonly Font font;
        private readonly Color accent;

        private GameObject root;
        private Text display;
        private Button okButton;

        // Amount entry.
        private long value;
        private long minimum;
        private long maximum;
        /// <summary>
        /// True right after Open, so the first digit replaces the starting amount rather than
        /// extending it.
        /// </summary>
        private bool fresh;
        private Action<long> onAmount;

        // PIN entry.
        private bool pinMode;
        private int pinDigits;
        private string pin = string.Empty;
        private Action<string> onPin;

        private Action onCancel;

        public RanNumpadModal(RectTransform parent, Vector2 clientSize, float scale, Font font, Color? accent = null)
        {
            this.parent = parent;
            this.clientSize = clientSize;
            // A scale of zero or below falls back to 1.
            this.scale = scale > 0f ? scale : 1f;
            this.font = font;
            this.accent = accent ?? DefaultAccent;
        }

        /// <summary>
        /// root exists only between a successful Build and Close.
        /// </summary>
        public bool IsOpen => root != null;

        /// <summary>
        /// Asks for an amount from <paramref name="min"/> to <paramref name="max"/>, starting at
        /// <paramref name="initial"/>. The first key typed replaces the starting amount; a typed
        /// amount above the maximum becomes the maximum. OK hands the amount, clamped into the
        /// range, to <paramref name="onOk"/>.
        /// </summary>
        public void Open(string title, long initial, long max, Action<long> onOk, long min = 0L, Action onCancel = null)
        {
            // Closing here drops a pad that is already open without calling its cancel callback.
            Close();
            pinMode = false;
            // A negative minimum becomes 0, and a maximum below the minimum is raised to it. For
            // example, min 5, max 3 and initial 0 give a range of 5..5 and a value of 5.
            minimum = Math.Max(0L, min);
            maximum = Math.Max(minimum, max);
            value = Math.Min(Math.Max(initial, minimum), maximum);
            fresh = true;
            onAmount = onOk;
            onPin = null;
            this.onCancel = onCancel;
            Build(title, true);
            Refresh();
        }

        /// <summary>
        /// Asks for a PIN of <paramref name="digits"/> digits, shown as dots. OK is live once all
        /// digits are typed and hands them to <paramref name="onConfirm"/>.
        /// </summary>
        public void OpenPin(string header, Action<string> onConfirm, Action onCancel, int digits)
        {
            Close();
            pinMode = true;
            // At least one digit is required.
            pinDigits = Mathf.Max(1, digits);
            pin = string.Empty;
            onPin = onConfirm;
            onAmount = null;
            this.onCancel = onCancel;
            Build(header, false);
            Refresh();
        }

        public void Close()
        {
            if (root == null) return;
            // Destroy only takes effect later in the frame; deactivating first hides the pad and
            // stops it taking clicks at once.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
            root = null;
            display = null;
            okButton = null;
        }

        private void Press(int digit)
        {
            if (pinMode)
            {
                // Digits beyond the PIN length are ignored.
                if (pin.Length < pinDigits) pin += (char)('0' + digit);
            }
            else
            {
                // With a starting value of 5, typing 7 gives 7 and then 3 gives 73. With a maximum
                // of 500, typing 9 next gives 739, which becomes 500.
                long typed = fresh ? digit : value * 10L + digit;
                fresh = false;
                // Guards the multiplication too: anything past the maximum is the maximum.
                value = typed > maximum || typed < 0L ? maximum : typed;
            }
            Refresh();
        }

        private void Back()
        {
            if (pinMode)
            {
                if (pin.Length > 0) pin = pin.Substring(0, pin.Length - 1);
            }
            else
            {
                // Integer division drops the last digit, so 739 becomes 73 and 7 becomes 0. The
                // value may fall below the minimum; Confirm clamps it.
                value /= 10L;
                fresh = false;
            }
            Refresh();
        }

        /// <summary>
        /// Resets both modes' state. A zero amount below the minimum is raised by Confirm.
        /// </summary>
        private void Clear()
        {
            pin = string.Empty;
            value = 0L;
            fresh = false;
            Refresh();
        }

        private void Max()
        {
            value = maximum;
            fresh = false;
            Refresh();
        }

        private void Confirm()
        {
            if (pinMode)
            {
                // Refresh already disables OK until every digit is typed; this check also covers
                // any other path into Confirm.
                if (pin.Length != pinDigits) return;
                string typed = pin;
                Action<string> done = onPin;
                Close();
                done?.Invoke(typed);
                return;
            }
            // Clamped again because Back and Clear can leave the value below the minimum; with min
            // 1 and a value of 0, the callback gets 1.
            long amount = Math.Min(Math.Max(value, minimum), maximum);
            Action<long> answer = onAmount;
            Close();
            answer?.Invoke(amount);
        }

        private void Cancel()
        {
            Action cancel = onCancel;
            Close();
            cancel?.Invoke();
        }

        /// <summary>
        /// display is null before Build, after Close, and always when there is no parent, so
        /// nothing is drawn then.
        /// </summary>
        private void Refresh()
        {
            if (display == null) return;
            if (pinMode)
            {
                // With 6 digits and 2 typed, the display shows two dots followed by four
                // underscores.
                display.text = new string('\u25CF', pin.Length) + new string('_', pinDigits - pin.Length);
                if (okButton != null) okButton.interactable = pin.Length == pinDigits;
            }
            else
            {
                display.text = value.ToString("N0");
                // OK is always live in amount mode because Confirm clamps whatever has been typed.
                if (okButton != null) okButton.interactable = true;
            }
        }

        // ------------------------------------------------------------------ building

        private void Build(string title, bool amount)
        {
            // With no parent, nothing is built: root stays null, IsOpen is false and no key can be
            // pressed.
            if (parent == null) return;
            root = new GameObject("Numpad", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
            // As the parent's last child, the pad draws over everything else in the panel.
            root.transform.SetAsLastSibling();

            // The dimmer swallows clicks meant for the panel below.
            Image dim = AddImage(root.transform, "Dim", Dim);
            RectTransform dimRect = dim.rectTransform;
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = dimRect.offsetMax = Vector2.zero;
            dim.raycastTarget = true;

            Image box = AddImage(root.transform, "Box", BoxBack);
            box.raycastTarget = true;
            // The box's top-left is the client centre minus half the box size, in the same
            // top-left design units that Place uses.
            Vector2 centre = clientSize * 0.5f;
            Place(box.rectTransform, centre.x - BoxWidth * 0.5f, centre.y - BoxHeight * 0.5f, BoxWidth, BoxHeight);
            RanUiSkin.ApplyFrame(box, RanUiSkin.PanelRadius);

            Text titleText = AddText(box.transform, "Title", title, 16, accent);
            titleText.fontStyle = FontStyle.Bold;
            Place(titleText.rectTransform, Pad, 8f, BoxWidth - Pad * 2f, 34f);

            Image field = AddImage(box.transform, "Field", new Color(0f, 0f, 0f, 0.45f));
            // In amount mode the field is 70 units narrower, leaving room for the 64-wide MAX key
            // and a 6-unit gap.
            float fieldWidth = amount ? BoxWidth - Pad * 2f - 70f : BoxWidth - Pad * 2f;
            Place(field.rectTransform, Pad, 46f, fieldWidth, 48f);
            display = AddText(field.transform, "Value", string.Empty, 22, Color.white);
            display.alignment = amount ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
            Place(display.rectTransform, 8f, 0f, fieldWidth - 16f, 48f);
            if (amount)
                AddButton(box.transform, "KeyMax", "MAX", BoxWidth - Pad - 64f, 46f, 64f, 48f, KeyBack, Max);

            // 1 2 3 / 4 5 6 / 7 8 9 / C 0 <-
            float top = 104f;
            // The nine digit keys fill three columns. For example, i = 4 is digit 5 at column 1,
            // row 1: x = 14 + 96 = 110 and y = 104 + 64 = 168.
            for (int i = 0; i < 9; i++)
            {
                // Copied so that each key's lambda captures its own digit.
                int digit = i + 1;
                KeyAt(i % 3, i / 3, "Key" + digit, digit.ToString(), () => Press(digit));
            }
            KeyAt(0, 3, "KeyClear", "C", Clear);
            KeyAt(1, 3, "Key0", "0", () => Press(0));
            KeyAt(2, 3, "KeyBack", "\u2190", Back);

            // Answers sit below the four key rows: 104 + 4 * 64 + 4 = 364, ending at 414 inside
            // the 432-unit box.
            float answersY = top + 4f * (KeyHeight + Gap) + 4f;
            // Each answer button is (300 - 28 - 8) / 2 = 132 units wide.
            float half = (BoxWidth - Pad * 2f - Gap) * 0.5f;
            AddButton(box.transform, "CancelButton", Tr.Pick("ยกเลิก", "Cancel"), Pad, answersY, half, 50f, CancelBack, Cancel);
            okButton = AddButton(box.transform, "OkButton", "OK", Pad + half + Gap, answersY, half, 50f, accent, Confirm);

            // The local function captures top and box from Build, so keys are placed by grid cell
            // alone.
            void KeyAt(int column, int row, string name, string caption, Action press)
            {
                float x = Pad + column * (KeyWidth + Gap);
                float y = top + row * (KeyHeight + Gap);
                AddButton(box.transform, name, caption, x, y, KeyWidth, KeyHeight, KeyBack, press);
            }
        }

        private Button AddButton(Transform into, string name, string caption, float x, float y, float w, float h, Color tint, Action press)
        {
            Image face = AddImage(into, name, tint);
            face.raycastTarget = true;
            Place(face.rectTransform, x, y, w, h);
            Button button = face.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            RanUiSkin.ApplyButton(button);
            button.onClick.AddListener(() => press());
            Text label = AddText(face.transform, "Text", caption, 20, TextOn);
            label.fontStyle = FontStyle.Bold;
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;
            return button;
        }

        /// <summary>
        /// Raycasting starts off; the dimmer, box and buttons switch it back on for themselves.
        /// </summary>
        private static Image AddImage(Transform into, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(into, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private Text AddText(Transform into, string name, string text, int size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(into, false);
            Text label = go.GetComponent<Text>();
            label.font = font;
            label.text = text ?? string.Empty;
            // Font size is scaled but kept at 8 or more: 16 at scale 0.4 rounds to 6, which is
            // raised to 8.
            label.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            label.color = color;
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Design units from the top-left corner of the parent rect, scaled.</summary>
        private void Place(RectTransform rect, float x, float y, float w, float h)
        {
            // The anchor and pivot sit at the top-left, and y is negated because Unity's UI y axis
            // points up.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x * scale, -y * scale);
            rect.sizeDelta = new Vector2(w * scale, h * scale);
        }

    }
}
