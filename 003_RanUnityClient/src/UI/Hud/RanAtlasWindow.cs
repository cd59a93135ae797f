// ============================================================================
// RanAtlasWindow — base for a modal window built from its hud_layout.json
// nodes: a framed panel over a dim backdrop, with a title bar, a close button
// and a body that each window fills in BuildContent. Until an atlas icon
// exists the window still works: the close button falls back to an "X" label.
// ============================================================================
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public abstract class RanAtlasWindow : MonoBehaviour
    {
        /// <summary>
        /// Read once during Build; later changes go through SetTitle.
        /// </summary>
        protected abstract string Title { get; }
        protected abstract Vector2 ClientSize { get; }
        /// <summary>
        /// Called once from Build, after Body, Scale and Font are set and while the theme scope is
        /// this type's name.
        /// </summary>
        protected abstract void BuildContent();

        public event Action Closed;

        protected RectTransform Body { get; private set; }
        protected float Scale { get; private set; }
        protected Font Font { get; private set; }

        private GameObject root;
        private RectTransform frame;
        private Text titleText;
        private Canvas rootCanvas;
        private Image dim;
        /// <summary>
        /// Mirrors whether this window is in All.
        /// </summary>
        private bool counted;

        // every atlas window claims a sortingOrder when it is raised, ratcheting
        // upward from the base. When the ratchet runs past the maximum, live
        // orders are compacted rank-preserving back toward the base instead of
        // clamping, which would make the top windows collide.
        private const int WindowOrderBase = 200;
        private const int WindowOrderMax = 900;
        /// <summary>
        /// These statics are shared by every window type.
        /// </summary>
        private static int nextWindowOrder = WindowOrderBase;
        private static readonly List<RanAtlasWindow> All = new List<RanAtlasWindow>();

        // Raise this window to the top of the window overlap. Used on every Show,
        // also when the window is already open.
        private void BringToFront()
        {
            // Before Build there is no canvas, and nothing is raised.
            if (rootCanvas == null) return;
            // sortingOrder has effect on a nested canvas only while overrideSorting is set.
            rootCanvas.overrideSorting = true;
            rootCanvas.sortingOrder = TakeWindowOrder();
        }

        private static int TakeWindowOrder()
        {
            // Compaction runs only once the next order would pass the maximum. For example, live
            // orders 450, 880 and 900 become 200, 201 and 202, and this call then returns 203.
            if (nextWindowOrder > WindowOrderMax) CompactWindowOrders();
            return nextWindowOrder++;
        }

        // Keep relative stacking, reset the band base. Visible order preserved
        // exactly (all overlapping siblings are renumbered together). Runs only
        // when the ratchet is about to run out.
        private static void CompactWindowOrders()
        {
            var live = new List<Canvas>();
            // Inactive canvases are skipped and keep their old orders; a hidden window is given a
            // fresh order by BringToFront when it is shown again.
            var found = UnityEngine.Object.FindObjectsByType<Canvas>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var c in found)
            {
                // Only override-sorting canvases inside the window band are renumbered, so
                // canvases sorted outside 200..900 keep their order.
                if (c != null && c.overrideSorting
                    && c.sortingOrder >= WindowOrderBase && c.sortingOrder <= WindowOrderMax)
                    live.Add(c);
            }
            live.Sort((a, b) => a.sortingOrder.CompareTo(b.sortingOrder));
            nextWindowOrder = WindowOrderBase;
            foreach (var c in live) c.sortingOrder = nextWindowOrder++;
        }

        // Give a window that is built as a modal OVER a host window its own
        // sorting layer, so it draws above the host and takes the clicks. Its
        // dim backdrop, when it has one, is claimed first so it sits just
        // beneath the window.
        public static void ClaimWindowLayer(GameObject windowRoot)
        {
            if (windowRoot == null) return;
            var dim = RanModalBackdrop.DimOf(windowRoot);
            // The dim is claimed first so it gets the lower order and draws just beneath its
            // window.
            if (dim != null) Claim(dim);
            Claim(windowRoot);

            void Claim(GameObject go)
            {
                // An existing Canvas is reused. A GraphicRaycaster is added because an
                // override-sorting canvas without one does not receive clicks.
                var c = go.GetComponent<Canvas>();
                if (c == null) c = go.AddComponent<Canvas>();
                if (go.GetComponent<GraphicRaycaster>() == null)
                    go.AddComponent<GraphicRaycaster>();
                c.overrideSorting = true;
                c.sortingOrder = TakeWindowOrder();
            }
        }

        // Replace the title bar's text after the window was built.
        protected void SetTitle(string text)
        {
            // Null is shown as an empty title.
            if (titleText != null) titleText.text = text ?? string.Empty;
        }

        public static bool AnyOpen
        {
            get
            {
                // Walking backwards lets RemoveAt drop dead entries without skipping the next one.
                for (int i = All.Count - 1; i >= 0; i--)
                {
                    var w = All[i];
                    // a null entry means a window was destroyed without being
                    // released — drop it instead of treating 'something is
                    // there' as 'something is open'
                    if (w == null || w.root == null) { All.RemoveAt(i); continue; }
                    // activeInHierarchy counts a window under an inactive parent as closed. IsOpen
                    // reads activeSelf instead, so the two can disagree.
                    if (w.root.activeInHierarchy) return true;
                }
                return false;
            }
        }

        // The names of the windows that are open right now, for logging.
        public static string OpenNames()
        {
            var names = new List<string>();
            foreach (var w in All)
            {
                if (w != null && w.root != null && w.root.activeInHierarchy)
                    names.Add(w.GetType().Name);
            }
            // Returned when no window is open.
            return names.Count == 0 ? "(ไม่มี)" : string.Join(", ", names);
        }

        protected RanAtlasWindow()
        {
        }
        // A fraction of the parent's height, rather than a fixed number of pixels.
        protected virtual float HeightFraction => 0.8f;

        // Shift the frame up from centre by this fraction of the parent's height.
        protected virtual float VerticalLift => 0f;

        // Never let an atlas window grow past this fraction of either dimension
        // of its parent.
        protected virtual float MaxScreenFraction => 0.86f;

        // How opaque the dim layer behind the window is.
        protected virtual float BackdropAlpha => 0.55f;

        // Draggable by its title bar by default.
        protected virtual bool IsDraggable => true;

        /// <summary>
        /// This is true as long as the root itself is active, even when one of its parents is not.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        // ---------- window lifecycle (factory, show/hide) ----------

        // Create + Build + Hide in one call: every window's factory used to be this
        // exact sequence inline.
        public static T Create<T>(Transform canvas) where T : RanAtlasWindow
        {
            // Build must run before Hide, because Hide needs the root that Build sets. Hide leaves
            // the new window hidden and out of All.
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var w = go.AddComponent<T>();
            w.Build(go.GetComponent<RectTransform>());
            w.Hide();
            return w;
        }

        public virtual void Show()
        {
            if (root == null) return;
            // An already open window is only raised above its siblings.
            if (root.activeSelf)
            {
                root.transform.SetAsLastSibling();
                BringToFront();
                return;
            }
            RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(200, 1f);
            HookFontRebuild();
            // Canvases that share a sortingOrder render in no defined order, so a
            // freshly opened window is put above any sibling overlay.
            root.SetActive(true);
            root.transform.SetAsLastSibling();
            BringToFront();
            // The counted flag and the Contains check together keep a window in All at most once.
            if (!counted) { counted = true; if (!All.Contains(this)) All.Add(this); }
        }

        public virtual void Hide()
        {
            if (root != null && root.activeSelf)
                RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(201, 1f);
            if (root != null) root.SetActive(false);
            // Re-show must count as a fresh open (and release from the list).
            counted = false;
            All.Remove(this);
        }

        // A destroyed window must release the count, else AnyOpen stays true.
        private void OnDestroy()
        {
            counted = false;
            All.Remove(this);
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Show();
        }

        private void Close()
        {
            Hide();
            // Closed fires after Hide, so its handlers already see IsOpen as false. Show never
            // raises an event.
            Closed?.Invoke();
        }

        // Unity rebuilds a dynamic font's glyph texture when a text asks for a
        // glyph that is not in it, which invalidates the glyphs every existing
        // mesh had mapped, so letters in windows already drawn went missing.
        private static bool fontHooked;

        // Listen once for font texture rebuilds and let every open window
        // refresh the texts that use the rebuilt font.
        private static void HookFontRebuild()
        {
            if (fontHooked) return;
            fontHooked = true;
            // This is a static event subscribed once for the whole process; the handler walks All
            // rather than any single window.
            Font.textureRebuilt += OnFontTextureRebuilt;
        }

        private static void OnFontTextureRebuilt(Font font)
        {
            foreach (var w in All)
                if (w != null && w.IsOpen) w.RefreshTexts(font);
        }

        protected void RefreshTexts(Font font = null)
        {
            if (root == null) return;
            try
            {
                // Inactive texts are not refreshed.
                foreach (var t in root.GetComponentsInChildren<Text>(false))
                {
                    if (t == null) continue;
                    // A null font refreshes every active text in the window.
                    if (font != null && t.font != font) continue;
                    t.FontTextureChanged();
                }
            }
            catch (System.Exception e)
            {
                // The failure is logged rather than rethrown, because this also runs from the font
                // rebuild event.
                Debug.LogWarning($"[UI] refresh texts: {e.Message}");
            }
        }

        // ---------- build ----------

        private void Build(RectTransform rect)
        {
            Font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // The root stretches over the whole parent so the dim backdrop covers all of it.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            root = rect.gameObject;

            // The window is a modal with its own Canvas, so its stacking does not
            // depend on the sorting its parent happens to give it. It is raised
            // to the top of the overlap by BringToFront when it is shown.
            rootCanvas = rect.gameObject.AddComponent<Canvas>();
            rect.gameObject.AddComponent<GraphicRaycaster>();

            // Fit to the parent, never to the screen: the parent can be either a
            // screen-sized canvas or a smaller layer depending on which window
            // opened it.
            var parentRect = rect.parent as RectTransform;
            float screenH = parentRect != null ? parentRect.rect.height : 0f;
            float screenW = parentRect != null ? parentRect.rect.width : 0f;
            // Fallbacks for a parent that has not been laid out yet. Height 0 becomes 1080, and
            // width 0 then becomes 1080 * 1920 / 845 ≈ 2454.
            if (screenH < 1f) screenH = 1080f;
            if (screenW < 1f) screenW = screenH * RanHudLayout.RefWidth / RanHudLayout.RefHeight;

            // Worked example: parent height 1080, HeightFraction 0.8, ClientSize (500, 400),
            // WindowScale 1 give 2.16. The height cap is 1080 * 0.86 / 456 ≈ 2.04 and the width
            // cap is 1920 * 0.86 / 516 ≈ 3.2, so Scale becomes ≈ 2.04.
            Scale = screenH * HeightFraction / ClientSize.y * RanUiScale.WindowScale;
            // cap the frame (title bar and border included) inside the parent
            Scale = Mathf.Min(Scale, screenH * MaxScreenFraction / (ClientSize.y + 40f + 16f),
                screenW * MaxScreenFraction / (ClientSize.x + 16f));

            // Dim the view behind the window. A click on the dim closes it.
            dim = rect.gameObject.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, BackdropAlpha);
            dim.raycastTarget = true;
            var catcher = rect.gameObject.AddComponent<Button>();
            catcher.transition = Selectable.Transition.None;
            catcher.onClick.AddListener(Close);

            var clientSize = ClientSize * Scale;
            var titleH = 40f * Scale;

            var frameGo = new GameObject("Frame", typeof(RectTransform), typeof(Image));
            frameGo.transform.SetParent(rect, false);
            frame = frameGo.GetComponent<RectTransform>();
            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            frame.sizeDelta = new Vector2(clientSize.x + 16f * Scale,
                clientSize.y + titleH + 16f * Scale);
            // With no lift the frame stays centred at anchoredPosition zero.
            if (VerticalLift != 0f) frame.anchoredPosition = new Vector2(0f, screenH * VerticalLift);

            var frameImage = frameGo.GetComponent<Image>();
            var plate = RanHudSkin.WindowFrame;
            if (plate != null)
            {
                frameImage.sprite = plate;
                frameImage.type = Image.Type.Sliced;
                // A multiplier of 1/Scale draws the sliced border at Scale times its native
                // thickness; Scale 2 gives 0.5. The 0.01 floor avoids dividing by zero.
                frameImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                frameImage.color = Color.white;
            }
            else
            {
                frameImage.color = new Color(0.05f, 0.055f, 0.07f, 0.88f);
                RanPartyWindowParts.Outline(frame, new Color(0.55f, 0.57f, 0.62f, 1f));
            }
            frameImage.raycastTarget = true;

            // ---- title bar ----
            var titlePlate = RanHudSkin.WindowTitle;
            if (titlePlate != null)
            {
                var barGo = new GameObject("TitleBar", typeof(RectTransform), typeof(Image));
                barGo.transform.SetParent(frame, false);
                var barRt = barGo.GetComponent<RectTransform>();
                barRt.anchorMin = new Vector2(0f, 1f);
                barRt.anchorMax = new Vector2(1f, 1f);
                barRt.pivot = new Vector2(0.5f, 1f);
                barRt.offsetMin = new Vector2(0f, -titleH);
                barRt.offsetMax = Vector2.zero;
                var barImage = barGo.GetComponent<Image>();
                barImage.sprite = titlePlate;
                barImage.type = Image.Type.Sliced;
                barImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
                // The plate ignores raycasts so that presses reach the drag handle above it.
                barImage.raycastTarget = false;
            }

            // This Button has no listener on purpose: it takes a click on the frame, so the click
            // never reaches the backdrop catcher on the root and the window stays open.
            var frameButton = frameGo.AddComponent<Button>();
            frameButton.transition = Selectable.Transition.None;

            var handleGo = new GameObject("TitleDragHandle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(frame, false);
            var handleRect = handleGo.GetComponent<RectTransform>();
            handleRect.anchorMin = new Vector2(0f, 1f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            handleRect.pivot = new Vector2(0.5f, 1f);
            handleRect.offsetMin = new Vector2(0f, -titleH);
            // The right 68 units are left free for the close button: its largest size of 64 plus
            // its 4-unit inset.
            handleRect.offsetMax = new Vector2(-68f, 0f);

            var handleImage = handleGo.GetComponent<Image>();
            // The handle is fully transparent but stays a raycast target, so it still catches the
            // drag.
            handleImage.color = new Color(0f, 0f, 0f, 0f);
            handleImage.raycastTarget = true;

            // the window's name, inset further when the title bar has a plate
            var title = MakeText(handleRect, Title, Mathf.RoundToInt(14f * Scale), TextAnchor.MiddleLeft, Color.white);
            titleText = title;
            var titleRt = title.rectTransform;
            titleRt.anchorMin = Vector2.zero;
            titleRt.anchorMax = Vector2.one;
            titleRt.pivot = new Vector2(0f, 0.5f);
            // The inset is 44 units when the title bar has a plate and 14 without one, both
            // scaled.
            titleRt.offsetMin = new Vector2((titlePlate != null ? 44f : 14f) * Scale, 0f);
            titleRt.offsetMax = Vector2.zero;
            title.fontStyle = FontStyle.Bold;

            if (IsDraggable)
                RanDraggableWindow.Attach(frame, handleRect, GetType().Name.ToLowerInvariant());

            var closeGo = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            closeGo.transform.SetParent(frame, false);
            var closeRt = closeGo.GetComponent<RectTransform>();
            closeRt.anchorMin = closeRt.anchorMax = new Vector2(1f, 1f);
            // pivot (1,1): anchoredPosition is measured to the button's top-right
            // corner.
            closeRt.pivot = new Vector2(1f, 1f);
            // sized from the parent's height, kept between 44 and 64 px
            var closeSize = Mathf.Clamp(screenH * 0.06f, 44f, 64f);
            closeRt.anchoredPosition = new Vector2(-4f, -4f);
            closeRt.sizeDelta = new Vector2(closeSize, closeSize);

            var closeImage = closeGo.GetComponent<Image>();
            var closeArt = RanHudSkin.CloseButton;
            closeImage.sprite = closeArt != null ? closeArt : RanHudSkin.Button;
            closeImage.preserveAspect = true;
            closeImage.raycastTarget = true;

            // The atlas close art carries its own glyph, so the "X" label is
            // drawn only on the plain button fallback.
            var label = MakeText(closeRt, closeArt != null ? string.Empty : "X",
                Mathf.RoundToInt(closeSize * 0.45f), TextAnchor.MiddleCenter, Color.white);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = Vector2.zero;
            label.rectTransform.offsetMax = Vector2.zero;
            label.fontStyle = FontStyle.Bold;

            // RanHudButton draws the pressed/held states the stock Button did not.
            var closeButton = closeGo.GetComponent<RanHudButton>();
            closeButton.Id = "close";
            closeButton.Init(closeImage, null, label);
            closeButton.Released += Close;

            // ---- body ----
            var bodyGo = new GameObject("Body", typeof(RectTransform));
            bodyGo.transform.SetParent(frame, false);
            Body = bodyGo.GetComponent<RectTransform>();
            // The frame is 16 * Scale wider and taller than body plus title. That leaves 8 * Scale
            // at each side and 16 * Scale beneath the body.
            Body.anchorMin = Body.anchorMax = new Vector2(0.5f, 1f);
            Body.pivot = new Vector2(0.5f, 1f);
            Body.anchoredPosition = new Vector2(0f, -titleH);
            Body.sizeDelta = clientSize;

            // the theme scope is the window's type name while its content is
            // built, and is restored afterwards
            var savedScope = RanUiTheme.Scope;
            RanUiTheme.Scope = GetType().Name;
            try { BuildContent(); }
            finally { RanUiTheme.Scope = savedScope; }

            // The close button stays topmost so a tall content panel can never
            // cover it.
            closeGo.transform.SetAsLastSibling();

            // The sweep is added only after the content is built.
            Body.gameObject.AddComponent<RanBronzeSweep>();
        }

        // ---------- helpers for subclasses ----------

        // Resize the window's client area in place (body + frame). Used when a
        // window gets taller after its build.
        protected void ResizeClient(Vector2 clientSize)
        {
            if (frame == null || Body == null) return;
            // Scale keeps the value computed in Build, so the new size is not fitted to the parent
            // again.
            Vector2 sized = clientSize * Scale;
            float titleH = 40f * Scale;
            frame.sizeDelta = new Vector2(sized.x + 16f * Scale, sized.y + titleH + 16f * Scale);
            Body.sizeDelta = sized;
        }

        // A dim overlay inside the window's client area that blocks every click
        // to the content beneath it; a click on the dim area dismisses it. Places
        // the panel (atlas size) in the body, clamped inside it or centred when
        // too large, and hands it back for its own content.
        protected RectTransform ModalOverlay(string name, float x, float y, float w, float h,
            Color panelBack, Color panelEdge, float dimAlpha = 0.45f)
        {
            if (Body == null) return null;
            // The body size converted back to unscaled window coordinates, the units Place
            // expects.
            var size = Body.sizeDelta / Mathf.Max(0.0001f, Scale);
            var catcher = Place(Body, name + "Catcher", new Vector4(0f, 0f, size.x, size.y));
            var dim = catcher.gameObject.AddComponent<Image>();
            dim.color = new Color(0f, 0f, 0f, dimAlpha);
            dim.raycastTarget = true;
            // A Button without transition: it draws nothing, but makes a click on
            // the dim area close the overlay.
            var catcherButton = catcher.gameObject.AddComponent<Button>();
            catcherButton.transition = Selectable.Transition.None;
            catcherButton.onClick.AddListener(() =>
            {
                // Guards against a catcher that was already destroyed, for example by
                // CloseModalOverlay.
                if (catcher != null) Destroy(catcher.gameObject);
            });

            // Worked example with a body 400 wide: w 500 gives px -50, centred and overflowing on
            // both sides. w 100 at x 380 is clamped to 300.
            float px = w >= size.x ? (size.x - w) * 0.5f
                : Mathf.Clamp(x, 0f, size.x - w);
            float py = h >= size.y ? (size.y - h) * 0.5f
                : Mathf.Clamp(y, 0f, size.y - h);
            var panel = Place(catcher, name, new Vector4(px, py, w, h));
            var panelImage = panel.gameObject.AddComponent<Image>();
            panelImage.color = panelBack;
            panelImage.raycastTarget = true;
            RanPartyWindowParts.Outline(panel, panelEdge);
            // Last sibling, so the overlay draws above the content and takes its clicks.
            catcher.SetAsLastSibling();
            return panel;
        }

        protected void CloseModalOverlay(ref RectTransform panel)
        {
            if (panel != null)
            {
                // the panel's parent is the click catcher; destroying the panel
                // alone would leave an invisible layer eating every later click.
                var catcher = panel.parent;
                // Falls back to the panel itself when it has no parent. The ref parameter also
                // clears the caller's field.
                Destroy(catcher != null ? catcher.gameObject : panel.gameObject);
            }
            panel = null;
        }

        // Create one atlas element at an absolute position (window coords, before
        // Scale). The atlas panels are top-left anchored, so y is from the top.
        protected RectTransform Place(RectTransform parent, string name, Vector4 win)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // y is negated because the pivot is top-left and Unity's y grows upward. Win (10, 20,
            // 100, 30) at Scale 2 gives position (20, -40) and size (200, 60).
            rt.anchoredPosition = new Vector2(win.x * Scale, -win.y * Scale);
            rt.sizeDelta = new Vector2(win.z * Scale, win.w * Scale);
            return rt;
        }

        // Create one atlas element at the rect of its hud_layout.json node. A
        // control missing from the layout is logged and gets a small placeholder
        // rect in the top-left corner.
        protected RectTransform Place(RectTransform parent, string controlId)
        {
            var c = RanUiAtlas.Get(controlId);
            var w = c?.Win;
            // At least four numbers are needed; any extra ones are ignored.
            if (w == null || w.Length < 4)
            {
                Debug.LogWarning($"[{GetType().Name}] control '{controlId}' is not in hud_layout.json.");
                return Place(parent, controlId, new Vector4(0f, 0f, 10f, 10f));
            }
            return Place(parent, controlId, new Vector4(w[0], w[1], w[2], w[3]));
        }

        // Atlas artwork at its node. An empty control draws nothing, so a missing
        // asset degrades to the label every window already shipped with rather
        // than to a broken image.
        protected Image Art(RectTransform parent, string controlId)
        {
            var img = Place(parent, controlId).gameObject.AddComponent<Image>();
            img.sprite = RanUiAtlas.SpriteFor(controlId);
            // Art must never eat a click aimed at the label it sits under.
            img.raycastTarget = false;
            // A transparent image instead of a disabled one keeps the rect in place.
            if (img.sprite == null) img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        // Atlas artwork of one control drawn at a rect of the caller's choosing.
        protected Image ArtAt(RectTransform parent, string name, string artControlId, Vector4 win)
        {
            var img = Place(parent, name, win).gameObject.AddComponent<Image>();
            img.sprite = RanUiAtlas.SpriteFor(artControlId);
            img.raycastTarget = false;  // same reason as Art()
            if (img.sprite == null) img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        // Body text at the rect of its atlas node.
        protected Text TextAt(RectTransform parent, string controlId, string content,
            TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
            => FillText(Place(parent, controlId), content, align, colour ?? Color.white);

        // A text area with no atlas node (titles, footers, rows that have no art)
        // keeps plain coordinates.
        protected Text TextAt(RectTransform parent, string name, Vector4 win, string content,
            TextAnchor align = TextAnchor.MiddleLeft, Color? colour = null)
            => FillText(Place(parent, name, win), content, align, colour ?? Color.white);

        // Wrap a text inside its node: the rect grows to hold the given number of
        // lines, and the text is clipped to it.
        protected static Text WrapInside(Text text, int lines = 2)
        {
            if (text == null) return text;
            var rt = text.transform as RectTransform;
            // The design size is read before best fit is switched on and becomes the upper bound.
            int designSize = text.fontSize;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            if (lines > 1 && rt != null)
            {
                var s = rt.sizeDelta;
                rt.sizeDelta = new Vector2(s.x, s.y * lines);
                // Middle and lower anchors become upper, so the first line stays at the top of the
                // grown rect.
                text.alignment = text.alignment switch
                {
                    TextAnchor.UpperLeft or TextAnchor.MiddleLeft or TextAnchor.LowerLeft
                        => TextAnchor.UpperLeft,
                    TextAnchor.UpperCenter or TextAnchor.MiddleCenter or TextAnchor.LowerCenter
                        => TextAnchor.UpperCenter,
                    TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight
                        => TextAnchor.UpperRight,
                    _ => text.alignment,
                };
            }
            // Best fit between the designed size and 70 percent of it (never
            // below 8).
            text.resizeTextForBestFit = true;
            // Design size 20 gives a range of 14..20; design size 10 gives 7, raised to 8.
            text.resizeTextMinSize = Mathf.Max(8, Mathf.RoundToInt(designSize * 0.7f));
            text.resizeTextMaxSize = designSize;
            return text;
        }

        private Text FillText(RectTransform rt, string content, TextAnchor align, Color colour)
        {
            var t = rt.gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = content;
            t.alignment = align;
            // Only exact white is replaced by the theme's text colour.
            t.color = colour == Color.white ? RanUiTheme.TextColor(colour) : colour;
            t.raycastTarget = false;
            t.supportRichText = true;
            // Text keeps its natural size and may draw past its node.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // The font size follows the node: about 78 percent of its height.
            t.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(rt.sizeDelta.y * 0.78f)));

            // Text must win over the plate behind it at every size.
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }

        // Free label outside any atlas node: chrome (title, close label).
        private Text MakeText(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = Font;
            t.text = content;
            t.fontSize = RanUiTheme.Font(Mathf.Max(8, size));
            t.alignment = align;
            // A white colour means 'use the theme's text colour'.
            t.color = colour == Color.white ? RanUiTheme.TextColor(colour) : colour;
            t.raycastTarget = false;
            return t;
        }
    }
}
