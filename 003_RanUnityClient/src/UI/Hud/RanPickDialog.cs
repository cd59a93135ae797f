/*
 * A base for small modal card dialogs that share one layout: a wrapped head line, an optional
 * single-line name field, an optional scrolling choice list, and OK and Cancel buttons.
 * BuildContent creates all of these once. Each subclass then calls Open to set the text, show only
 * the parts it uses and pick a starting row, and implements Confirm, which OK calls to decide
 * whether the dialog closes. The static Str, Join and Send helpers build a request body and send
 * it, with each name written as a two-byte length followed by UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The small card dialogs (rename, pet rename, select box, look and class change, equip side):
    /// a head line, an optional name field, an optional list of choices and OK / Cancel. Each
    /// dialog fills these and says what OK sends.
    /// </summary>
    public abstract class RanPickDialog : RanAtlasWindow
    {
        /// <summary>
        /// Sizes in design units; DrawChoices multiplies them by Scale when it sizes the list
        /// content.
        /// </summary>
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 380f;
            public const float Pad = 12f;
            public const float HeadH = 54f;
            public const float FieldH = 40f;
            public const float RowH = 44f;
            public const float RowGap = 4f;
            public const float ButtonW = 130f;
            public const float ButtonH = 42f;
        }

        private static readonly Color PanelBack = new Color(0.09f, 0.095f, 0.11f, 1f);
        private static readonly Color PanelEdge = new Color(0.45f, 0.47f, 0.52f, 1f);
        private static readonly Color FieldBack = new Color(0.05f, 0.055f, 0.065f, 1f);
        private static readonly Color TextOn = new Color(0.95f, 0.95f, 0.97f);

        /// <summary>One row of the choice list.</summary>
        protected struct Choice
        {
            public string Title;
            public string Sub;
            public Sprite Icon;
            public Choice(string title, string sub = null, Sprite icon = null) { Title = title; Sub = sub; Icon = icon; }
        }

        private Text head;
        private RectTransform fieldRt;
        private InputField nameField;
        private RectTransform listContent;
        private GameObject listRoot;
        private readonly List<Choice> choices = new List<Choice>();

        /// <summary>The picked row, -1 while none is picked.</summary>
        protected int Picked { get; private set; } = -1;

        /// <summary>The typed name, trimmed.</summary>
        protected string FieldText => nameField != null ? (nameField.text ?? string.Empty).Trim() : string.Empty;

        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.66f;
        protected override float BackdropAlpha => 0.45f;

        /// <summary>Called on OK; returns true when the dialog may close.</summary>
        protected abstract bool Confirm();

        protected override void BuildContent()
        {
            // An opaque plate that takes raycasts covers the whole card, so clicks inside the card
            // don't reach anything behind it.
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = true;
            RanPartyWindowParts.Outline(back, PanelEdge);

            head = TextAt(Body, "Head", new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2f, 18f),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            head.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            WrapInside(head, 3);

            // The field and the list both start below the head band, at the same top; Open decides
            // which of them is shown.
            float top = Design.Pad + Design.HeadH + 6f;
            fieldRt = Place(Body, "Field", new Vector4(Design.Pad, top, Design.Width - Design.Pad * 2f, Design.FieldH));
            Image fieldBg = fieldRt.gameObject.AddComponent<Image>();
            fieldBg.color = FieldBack;
            fieldBg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldRt, PanelEdge);
            Text fieldText = TextAt(fieldRt, "Text", new Vector4(8f, 0f, Design.Width - Design.Pad * 2f - 16f, Design.FieldH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * Scale));
            fieldText.supportRichText = false;
            nameField = fieldRt.gameObject.AddComponent<InputField>();
            nameField.textComponent = fieldText;
            nameField.lineType = InputField.LineType.SingleLine;
            // Typing is capped at 16 characters; FieldText then trims the result.
            nameField.characterLimit = 16;

            // The list gets the height left above the buttons: 380 - 72 - 42 - 24 = 242 units.
            float listH = Design.Height - top - Design.ButtonH - Design.Pad * 2f;
            listContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Design.Pad, top, Design.Width - Design.Pad * 2f, listH), Scale, null, out _, out _);
            // The scroll panel's root is the content's parent; Open toggles that root, so an empty
            // list shows no frame.
            listRoot = listContent.parent.gameObject;

            // Buttons sit one pad above the bottom edge, each 8 units from the centre line.
            float buttonY = Design.Height - Design.Pad - Design.ButtonH;
            // OK closes the dialog only when Confirm returns true, so a subclass can keep it open
            // on bad input.
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleCenter), Body, "Ok",
                new Vector4(Design.Width * 0.5f - Design.ButtonW - 8f, buttonY, Design.ButtonW, Design.ButtonH),
                RanUnityClient.World.RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 1), Color.white, () => { if (Confirm()) Hide(); });
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleCenter), Body, "Cancel",
                new Vector4(Design.Width * 0.5f + 8f, buttonY, Design.ButtonW, Design.ButtonH),
                RanUnityClient.World.RanGameWord.Get("PARTY_YES_NO_WINDOW_TEXT", 2), new Color(0.85f, 0.85f, 0.85f), Hide);
        }

        /// <summary>Opens the dialog with its head line, a name field or a choice list, and the picked row.</summary>
        protected void Open(string headLine, bool withField, IList<Choice> rows, int picked = -1)
        {
            // Every open resets the dialog: a null head becomes empty, the field is emptied, and
            // the choice list is replaced by rows (null gives none).
            head.text = headLine ?? string.Empty;
            fieldRt.gameObject.SetActive(withField);
            if (withField) nameField.text = string.Empty;
            choices.Clear();
            if (rows != null) choices.AddRange(rows);
            listRoot.SetActive(choices.Count > 0);
            // The plate drawn behind the list sits beside the view; it follows the list.
            Transform plate = Body.Find("Panel ");
            if (plate != null) plate.gameObject.SetActive(choices.Count > 0);
            // picked is not range-checked; a value outside the rows simply lights no row.
            Picked = picked;
            DrawChoices();
            Show();
            // Focus goes to the field after Show, once the field is active.
            if (withField) nameField.ActivateInputField();
        }

        private void DrawChoices()
        {
            // Rows are rebuilt from scratch on every draw; the loop destroys the children back to
            // front.
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Design.Width - Design.Pad * 2f);
            float y = 0f;
            for (int i = 0; i < choices.Count; i++)
            {
                int row = i;
                Choice c = choices[i];
                // Each click lambda captures its own copy of the index in row, records it as
                // Picked, and redraws so only that row is lit.
                RanBotWidgets.SkillRow(listContent, Font, new Vector4(0f, y, width, Design.RowH), Scale,
                    c.Icon, c.Title, c.Sub, null, i == Picked, true, () => { Picked = row; DrawChoices(); });
                y += Design.RowH + Design.RowGap;
            }
            // Content height is the row count × (44 + 4), scaled; three rows give 144 units at
            // scale 1.
            listContent.sizeDelta = new Vector2(width * Scale, y * Scale);
        }

        /// <summary>Sends one request of the dialog: the message type and its body.</summary>
        protected static void Send(RanUnityClient.Network.NetMsgType type, byte[] body)
        {
            RanUnityClient.World.RanWire.Send(type, body);
        }

        /// <summary>A ushort byte count and the UTF-8 bytes, as every name on the wire is written.</summary>
        protected static byte[] Str(string text)
        {
            byte[] utf = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
            // Two bytes hold the length and the text follows, so "Ab" gives a 4-byte array whose
            // length field is 2.
            var bytes = new byte[2 + utf.Length];
            BitConverter.TryWriteBytes(new Span<byte>(bytes, 0, 2), (ushort)utf.Length);
            Array.Copy(utf, 0, bytes, 2, utf.Length);
            return bytes;
        }

        /// <summary>Joins the parts of a request body.</summary>
        protected static byte[] Join(params byte[][] parts)
        {
            var all = new List<byte>();
            // Parts are copied in argument order into one array.
            foreach (byte[] p in parts) all.AddRange(p);
            return all.ToArray();
        }
    }
}
