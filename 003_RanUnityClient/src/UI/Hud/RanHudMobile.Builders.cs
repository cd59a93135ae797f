using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The mobile HUD's state and its node builders. Positions and sizes given to the builders are
    /// in the 1920-wide design space (as <see cref="RanHudLayout"/> stores them: an anchored
    /// position from the named corner, signed as the engine reads it); <see cref="Px(float)"/>
    /// turns them into canvas units with the HUD's scale.
    /// </summary>
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        // ------------------------------------------------------------ state --
        /// <summary>Design units to canvas units (canvas width / 1920).</summary>
        private float scale = 1f;
        private Rect appliedSafeArea;

        private readonly Dictionary<string, RanHudButton> buttons = new Dictionary<string, RanHudButton>();
        private readonly List<RanHudButton> skillButtons = new List<RanHudButton>();
        private readonly List<RanHudButton> itemButtons = new List<RanHudButton>();
        private readonly List<RanHudButton> cardButtons = new List<RanHudButton>();
        private readonly List<Text> itemCounts = new List<Text>();
        private readonly List<Text> cardCounts = new List<Text>();
        private readonly List<GameObject> eventDoors = new List<GameObject>();

        /// <summary>The four skill-page buttons, page 1 first.</summary>
        public List<RanHudButton> PageButtons { get; } = new List<RanHudButton>();

        // Minimap view: the player's UV, the arrow's facing, the zoom and the dots.
        private Vector2 minimapUv = new Vector2(0.5f, 0.5f);
        private float minimapFacing = float.NaN;
        private float minimapZoom = DefaultMinimapZoom;
        private readonly List<(Vector2 uv, Color color)> warUvs = new List<(Vector2 uv, Color color)>();
        private readonly List<(RectTransform rt, Image image)> warDots = new List<(RectTransform rt, Image image)>();
        private readonly List<(Vector2 uv, bool isMaster)> partyUvs = new List<(Vector2 uv, bool isMaster)>();
        private readonly List<(RectTransform rt, Image image)> partyDots = new List<(RectTransform rt, Image image)>();

        /// <summary>The percent shown on the target bar in tenths; -2 before the first update.</summary>
        private int targetPctShown = -2;

        // Self-driven readouts: on until a caller hands in its own numbers.
        private bool AutoFps = true;
        private bool AutoClock = true;
        private int clockStamp = -1;
        private int clockChannel = -1;

        /// <summary>The current map's name for the clock line.</summary>
        private string MapName => RanMapNames.Resolve(GameSession.MapId);

        // Chat log building buffers, reused on every refresh.
        private readonly StringBuilder chatBuilder = new StringBuilder(2048);
        private readonly StringBuilder chatPlainBuilder = new StringBuilder(2048);
        private readonly List<RanChatRichLayer.Span> chatSpans = new List<RanChatRichLayer.Span>();
        private readonly List<(int, int)> chatEmoji = new List<(int, int)>();
        private static readonly RanChatRichLayer.Span[] chatSpansEmpty = new RanChatRichLayer.Span[0];
        private static readonly (int, int)[] chatEmojiEmpty = new (int, int)[0];
        private readonly List<Text> chatLogSegs = new List<Text>();
        private readonly List<RanChatRichLayer> chatRichSegs = new List<RanChatRichLayer>();
        private readonly RanHudButton[] chatTabButtons = new RanHudButton[ChatTabs.Length];
        private readonly float[] chatTabWidths = new float[ChatTabs.Length];
        private readonly int[] chatPeekIdx = new int[ChatPeekLines];
        private bool chatStickToBottom = true;
        private int chatComposeFrame;

        // ------------------------------------------------------------ units --
        private float Px(float designUnits) => designUnits * scale;

        private Vector2 Px(Vector2 designUnits) => designUnits * scale;

        // --------------------------------------------------------- builders --
        /// <summary>An empty node with its anchor and pivot on <paramref name="anchor"/>.</summary>
        private RectTransform Node(RectTransform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = Px(pos);
            rt.sizeDelta = Px(size);
            return rt;
        }

        /// <summary>
        /// A node covering the window <paramref name="win"/> (x, y from the top, width, height) of a
        /// frame of <paramref name="frameSize"/>, as fractions of the parent, so it follows the
        /// parent's size.
        /// </summary>
        private static RectTransform FractionNode(RectTransform parent, string name, Vector2 frameSize, Vector4 win)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            float fw = Mathf.Max(1f, frameSize.x), fh = Mathf.Max(1f, frameSize.y);
            rt.anchorMin = new Vector2(win.x / fw, 1f - (win.y + win.w) / fh);
            rt.anchorMax = new Vector2((win.x + win.z) / fw, 1f - win.y / fh);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>Anchors the node to the parent's edges, inset by the given design units.</summary>
        private void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(Px(left), Px(bottom));
            rt.offsetMax = new Vector2(-Px(right), -Px(top));
        }

        private Text NewText(RectTransform parent, string text, int size, TextAnchor align, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<Text>();
            label.font = font;
            label.text = text ?? string.Empty;
            label.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(size * scale)));
            label.alignment = align;
            label.color = color;
            label.supportRichText = true;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        /// <summary>A text placed at <paramref name="pos"/> from <paramref name="anchor"/> (pivot defaults to the anchor).</summary>
        private Text Label(RectTransform parent, string text, int size, TextAnchor align, Color color,
            Vector2 pos, Vector2 boxSize, Vector2 anchor, Vector2? pivot = null)
        {
            Text label = NewText(parent, text, size, align, color);
            RectTransform rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot ?? anchor;
            rt.anchoredPosition = Px(pos);
            rt.sizeDelta = Px(boxSize);
            return label;
        }

        /// <summary>
        /// A text that fills the parent (<paramref name="stretch"/>), spans its height at a fixed
        /// width from the left or, with <paramref name="right"/>, the right edge
        /// (<paramref name="stretchY"/>), or sits at <paramref name="pos"/> from the anchor (the
        /// pivot when no anchor is given, top-left when neither is).
        /// </summary>
        private Text Label(RectTransform parent, string text, int size, TextAnchor align, Color color,
            Vector2 pos, Vector2 boxSize, bool stretch, bool stretchY, bool right,
            Vector2? anchor = null, Vector2? pivot = null)
        {
            Text label = NewText(parent, text, size, align, color);
            RectTransform rt = label.rectTransform;
            if (stretch)
            {
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                return label;
            }
            if (stretchY)
            {
                float x = right ? 1f : 0f;
                rt.anchorMin = new Vector2(x, 0f);
                rt.anchorMax = new Vector2(x, 1f);
                rt.pivot = new Vector2(x, 0.5f);
                rt.anchoredPosition = Px(pos);
                rt.sizeDelta = new Vector2(Px(boxSize.x), 0f);
                return label;
            }
            Vector2 a = anchor ?? pivot ?? TopLeft;
            rt.anchorMin = rt.anchorMax = a;
            rt.pivot = pivot ?? a;
            rt.anchoredPosition = Px(pos);
            rt.sizeDelta = Px(boxSize);
            return label;
        }

        /// <summary>A dark drop shadow so a readout stays legible over the world.</summary>
        private static void Shadowed(Text text)
        {
            if (text == null || text.GetComponent<Shadow>() != null) return;
            var shadow = text.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// Gives the node its own sorting order (and raycaster), so the far camera does not cull it
        /// as an unsorted overlay and its buttons still take taps.
        /// </summary>
        private static void Isolate(RectTransform rt, int order)
        {
            if (rt == null) return;
            var canvas = rt.TryGetComponent(out Canvas existingCanvas) ? existingCanvas : rt.gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = order;
            if (rt.GetComponent<GraphicRaycaster>() == null) rt.gameObject.AddComponent<GraphicRaycaster>();
        }

        private RanHudButton NewButton(RectTransform parent, string id, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size,
            out Image face)
        {
            var go = new GameObject("Button_" + id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = Px(pos);
            rt.sizeDelta = Px(size);
            face = go.GetComponent<Image>();
            face.raycastTarget = true;
            var button = go.GetComponent<RanHudButton>();
            button.Id = id;
            buttons[id] = button;
            return button;
        }

        /// <summary>
        /// A round button centred at <paramref name="centre"/>: the round face (or
        /// <paramref name="iconOverride"/> as the whole face), the <paramref name="art"/> glyph
        /// inside it and an optional caption.
        /// </summary>
        private RanHudButton RoundButton(RectTransform parent, string id, Vector2 anchor, Vector2 centre, float diameter,
            Sprite art = null, string label = null, Sprite iconOverride = null)
        {
            RanHudButton button = NewButton(parent, id, anchor, new Vector2(0.5f, 0.5f), centre,
                new Vector2(diameter, diameter), out Image face);
            RectTransform rt = (RectTransform)button.transform;
            face.sprite = iconOverride != null ? iconOverride : RanHudSkin.Button;
            face.preserveAspect = iconOverride != null;
            face.color = iconOverride != null ? Color.white : new Color(1f, 1f, 1f, 0.85f);

            Image icon = null;
            if (art != null && iconOverride == null)
            {
                var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(rt, false);
                var irt = (RectTransform)iconGo.transform;
                irt.anchorMin = new Vector2(0.22f, 0.22f);
                irt.anchorMax = new Vector2(0.78f, 0.78f);
                irt.offsetMin = Vector2.zero;
                irt.offsetMax = Vector2.zero;
                icon = iconGo.GetComponent<Image>();
                icon.sprite = art;
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }

            Text caption = null;
            if (!string.IsNullOrEmpty(label))
            {
                caption = Label(rt, label, Mathf.RoundToInt(diameter * 0.36f), TextAnchor.MiddleCenter, Color.white,
                    Vector2.zero, Vector2.zero, true, false, false);
                caption.fontStyle = FontStyle.Bold;
                Shadowed(caption);
            }
            button.Init(face, icon, caption);
            return button;
        }

        /// <summary>A rectangular plate button with a caption.</summary>
        private RanHudButton PlateButton(RectTransform parent, string id, string label, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            RanHudButton button = NewButton(parent, id, anchor, anchor, pos, size, out Image face);
            face.sprite = RanHudSkin.Plate;
            face.type = Image.Type.Sliced;
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            face.color = new Color(1f, 1f, 1f, 0.9f);
            Text caption = Label((RectTransform)button.transform, label, Mathf.RoundToInt(Mathf.Min(size.y * 0.42f, 24f)),
                TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.zero, true, false, false);
            caption.fontStyle = FontStyle.Bold;
            Shadowed(caption);
            button.Init(face, null, caption);
            return button;
        }

        /// <summary>
        /// A button whose face is the menu icon <paramref name="iconId"/>, else the atlas control
        /// <paramref name="atlasKey"/>'s art; with neither, a plate captioned with the control's text.
        /// </summary>
        private RanHudButton AtlasIconButton(RectTransform parent, string id, string atlasKey, Vector2 anchor, Vector2 pos,
            Vector2 size, string iconId)
        {
            Sprite art = RanMenuIcons.Get(iconId);
            if (art == null && !string.IsNullOrEmpty(atlasKey)) art = RanUiAtlas.SpriteFor(atlasKey);
            if (art == null)
                return PlateButton(parent, id, !string.IsNullOrEmpty(atlasKey) ? RanGameText.Get(atlasKey) : iconId,
                    anchor, pos, size);
            RanHudButton button = NewButton(parent, id, anchor, anchor, pos, size, out Image face);
            face.sprite = art;
            face.preserveAspect = true;
            face.color = Color.white;
            button.Init(face, null, null);
            return button;
        }

        /// <summary>The chat panel's small plate buttons: the skinned chat button face and a compact caption.</summary>
        private void SkinChatButton(RanHudButton button)
        {
            if (button == null) return;
            var image = button.GetComponent<Image>();
            if (image != null && !RanHudSkin.SkinButton(image, false, 1f / Mathf.Max(0.01f, scale)))
                image.sprite = RanHudSkin.PlateFlat;
            if (button.Label != null)
                button.Label.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(17.48f * scale)));
        }

        // ------------------------------------------------------- chat input --
        /// <summary>
        /// The compose row: the channel caption, the text field and the send button. Enter (end of
        /// edit) or the button sends the line through <see cref="ChatSubmitted"/>, at most one line
        /// per <see cref="ChatSendCooldown"/>.
        /// </summary>
        private void BuildChatInput(RectTransform row)
        {
            float h = Layout.ChatInputHeight;
            float bottom = (62f - h) * 0.5f;

            chatTypeLabel = Label(row, "[" + Tr.T("ทั่วไป") + "]", 18, TextAnchor.MiddleCenter, Color.white,
                new Vector2(Layout.ChatPad, bottom), new Vector2(Layout.ChatTypeWidth, h), BottomLeft);
            chatTypeLabel.fontStyle = FontStyle.Bold;
            Shadowed(chatTypeLabel);

            var fieldGo = new GameObject("ChatInput", typeof(RectTransform), typeof(Image), typeof(InputField));
            fieldGo.transform.SetParent(row, false);
            var frt = (RectTransform)fieldGo.transform;
            frt.anchorMin = new Vector2(0f, 0f);
            frt.anchorMax = new Vector2(1f, 0f);
            frt.pivot = new Vector2(0.5f, 0f);
            frt.offsetMin = new Vector2(Px(Layout.ChatPad * 2f + Layout.ChatTypeWidth), Px(bottom));
            frt.offsetMax = new Vector2(-Px(Layout.ChatPad * 3f + Layout.ChatSendWidth + ChatEmojiWidth), Px(bottom + h));
            var fieldImage = fieldGo.GetComponent<Image>();
            fieldImage.color = new Color(0f, 0f, 0f, 0.55f);

            Text text = NewText(frt, string.Empty, 20, TextAnchor.MiddleLeft, Color.white);
            text.supportRichText = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            Stretch(text.rectTransform, 10f, 0f, 10f, 0f);
            Text placeholder = NewText(frt, Tr.T("พิมพ์ข้อความ..."), 20, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.45f));
            placeholder.fontStyle = FontStyle.Italic;
            Stretch(placeholder.rectTransform, 10f, 0f, 10f, 0f);

            chatInput = fieldGo.GetComponent<InputField>();
            chatInput.textComponent = text;
            chatInput.placeholder = placeholder;
            chatInput.lineType = InputField.LineType.SingleLine;
            chatInput.characterLimit = 200;
            chatInput.onEndEdit.AddListener(_ => SubmitChat());

            RanHudButton send = PlateButton(row, "chatsend", Tr.T("ส่ง"), BottomRight,
                new Vector2(-Layout.ChatPad, bottom), new Vector2(Layout.ChatSendWidth, h));
            SkinChatButton(send);
            send.Pressed += SubmitChat;

            // The emoji grid: the picked emoji goes into the line being typed.
            RanHudButton emoji = PlateButton(row, "chatemoji", Tr.T("อิโมจิ"), BottomRight,
                new Vector2(-(Layout.ChatPad * 2f + Layout.ChatSendWidth), bottom), new Vector2(ChatEmojiWidth, h));
            SkinChatButton(emoji);
            emoji.Pressed += ToggleEmojiPicker;
        }

        private const float ChatEmojiWidth = 96f;

        private void ToggleEmojiPicker()
        {
            RanEmojiPickerWindow picker = RanHudWindows.Instance != null ? RanHudWindows.Instance.EmojiPicker : null;
            if (picker == null) return;
            picker.Picked -= InsertChatText;
            picker.Picked += InsertChatText;
            picker.Toggle();
        }

        private void SubmitChat()
        {
            if (chatInput == null) return;
            string line = chatInput.text != null ? chatInput.text.Trim() : string.Empty;
            if (line.Length == 0) return;
            if (Time.unscaledTime < nextChatSendAt)
            {
                ShowNotice(Tr.T("ส่งข้อความเร็วเกินไป"));
                return;
            }
            nextChatSendAt = Time.unscaledTime + ChatSendCooldown;
            chatInput.text = string.Empty;
            ChatSubmitted?.Invoke(line);
            // The compose row closes on the next frame, after the field's own defocus.
            chatComposeOffPending = true;
        }

        /// <summary>Puts the keyboard focus in the chat field.</summary>
        private void FocusChatInput()
        {
            if (chatInput == null) return;
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(chatInput.gameObject);
            chatInput.ActivateInputField();
        }
    }
}
