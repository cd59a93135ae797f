/*
 * Overlays the live HUD with a full-screen editor for moving and resizing every registered
 * RanHudLayoutElement. Open puts one instance on the HUD's canvas. Build adds a dimming shade, one
 * draggable Frame for each active element, and a top bar of buttons. A frame reports a press to
 * Pick and turns drags into design-pixel offsets through Element.Set, then realigns itself. Save,
 * Cancel and Reset act on every registered element, including inactive ones that have no frame;
 * Save and Cancel also close the editor.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD layout editor, opened from the options window: every registered
    /// <see cref="RanHudLayoutElement"/> gets a frame with its caption that can be dragged; the
    /// picked element grows and shrinks with the +/- buttons. Save keeps the placements, Cancel
    /// rolls back to the saved ones, Reset puts every element back where the HUD built it.
    /// </summary>
    public sealed class RanHudLayoutEditor : MonoBehaviour
    {
        public static RanHudLayoutEditor Instance { get; private set; }
        /// <summary>
        /// RanHotkeys reads this flag to keep hotkeys off while the editor is up.
        /// </summary>
        public static bool IsOpen => Instance != null;

        private RanHudLayoutElement picked;
        private Text pickedLabel;
        /// <summary>
        /// Resize and Reset use this list to realign frames after an element moves.
        /// </summary>
        private readonly List<Frame> frames = new List<Frame>();

        /// <summary>Opens the editor over the live HUD; does nothing without one or when already open.</summary>
        public static void Open()
        {
            // Only one editor exists at a time, and it needs the mobile HUD to exist.
            if (Instance != null || RanHudMobile.Instance == null) return;
            var canvas = RanHudMobile.Instance.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var go = new GameObject("RanHudLayoutEditor", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // As the last sibling the overlay draws above the HUD and receives pointer hits first.
            rt.SetAsLastSibling();
            Instance = go.AddComponent<RanHudLayoutEditor>();
            Instance.Build(rt);
        }

        public static void Close()
        {
            if (Instance == null) return;
            // Destroy takes effect at the end of the frame, so Instance is cleared at once to make
            // IsOpen false and let Open run again right away.
            Destroy(Instance.gameObject);
            Instance = null;
        }

        private void OnDestroy()
        {
            // This also covers the editor being destroyed some other way, such as with its canvas.
            if (Instance == this) Instance = null;
        }

        private void Build(RectTransform root)
        {
            var shade = NewRect("Shade", root, typeof(Image));
            shade.anchorMin = Vector2.zero;
            shade.anchorMax = Vector2.one;
            shade.offsetMin = shade.offsetMax = Vector2.zero;
            // An Image takes pointer hits by default, so the shade keeps presses and drags from
            // reaching the HUD beneath, while the frames added after it sit on top.
            shade.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

            foreach (RanHudLayoutElement el in RanHudLayoutElement.All)
            {
                var target = el.transform as RectTransform;
                // Elements without a RectTransform, and inactive ones, get no frame.
                if (target == null || !el.gameObject.activeInHierarchy) continue;
                var frameRt = NewRect("Frame_" + el.Id, root, typeof(Image));
                frameRt.GetComponent<Image>().color = new Color(0.3f, 0.7f, 1f, 0.25f);
                var frame = frameRt.gameObject.AddComponent<Frame>();
                frame.Element = el;
                frame.Editor = this;
                // Follow places the frame over its element straight away.
                frame.Follow();
                var cap = NewText("Caption", frameRt, el.Caption, 14);
                cap.rectTransform.anchorMin = Vector2.zero;
                cap.rectTransform.anchorMax = Vector2.one;
                // The caption fills the frame and ignores pointer hits, so presses land on the
                // frame's own image.
                cap.rectTransform.offsetMin = cap.rectTransform.offsetMax = Vector2.zero;
                frames.Add(frame);
            }

            var bar = NewRect("Bar", root, typeof(Image));
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            bar.sizeDelta = new Vector2(900f, 64f);
            bar.anchoredPosition = new Vector2(0f, -8f);
            bar.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 0.92f);

            // The hint is shown until an element is picked; Pick then replaces it.
            pickedLabel = NewText("Picked", bar, Tr.T("ลากกรอบเพื่อย้าย · เลือกแล้วกด − / + เพื่อย่อขยาย"), 14);
            pickedLabel.rectTransform.anchorMin = new Vector2(0f, 0f);
            pickedLabel.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            pickedLabel.rectTransform.offsetMin = new Vector2(10f, 0f);
            pickedLabel.rectTransform.offsetMax = Vector2.zero;

            // Each press changes the picked element's size by 0.1, for example from 1.0 to 1.1.
            BarButton(bar, "Smaller", "−", 0.48f, () => Resize(-0.1f));
            BarButton(bar, "Bigger", "+", 0.56f, () => Resize(0.1f));
            BarButton(bar, "Save", Tr.T("บันทึก"), 0.66f, () =>
            {
                foreach (RanHudLayoutElement el in RanHudLayoutElement.All) el.Save();
                // PlayerPrefs.Save writes pending preference changes to disk.
                PlayerPrefs.Save();
                Close();
            });
            BarButton(bar, "Cancel", Tr.T("ยกเลิก"), 0.78f, () =>
            {
                // Rollback puts every element back to its saved placement before the editor
                // closes.
                foreach (RanHudLayoutElement el in RanHudLayoutElement.All) el.Rollback();
                Close();
            });
            BarButton(bar, "Reset", Tr.T("ค่าเริ่มต้น"), 0.90f, () =>
            {
                // Reset keeps the editor open and realigns every frame to the restored placements.
                foreach (RanHudLayoutElement el in RanHudLayoutElement.All) el.ResetToDefault();
                PlayerPrefs.Save();
                foreach (Frame f in frames) if (f != null) f.Follow();
            });
        }

        private void Pick(RanHudLayoutElement el)
        {
            picked = el;
            // The label reads the caption and the size to one decimal, for example " ×1.2".
            if (pickedLabel != null && el != null) pickedLabel.text = el.Caption + string.Format(" ×{0:0.0}", el.Size);
        }

        private void Resize(float by)
        {
            if (picked == null) return;
            // The offset is kept and only the size moves by the step.
            picked.Set(picked.Offset, picked.Size + by);
            Pick(picked);
            // Only the frame of the picked element is realigned.
            foreach (Frame f in frames) if (f != null && f.Element == picked) f.Follow();
        }

        private void BarButton(RectTransform bar, string name, string caption, float x, UnityEngine.Events.UnityAction onClick)
        {
            var rt = NewRect(name, bar, typeof(Image));
            rt.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
            rt.GetComponent<Image>().color = new Color(0.25f, 0.28f, 0.36f, 1f);
            // The button is anchored at fraction x of the bar's width and centred vertically; at
            // 0.48 of the 900-wide bar that is 432 units from the left.
            rt.anchorMin = rt.anchorMax = new Vector2(x, 0.5f);
            // One-character captions (the − and + buttons) get 56-unit buttons, and longer
            // captions get 100.
            rt.sizeDelta = new Vector2(caption.Length <= 1 ? 56f : 100f, 44f);
            var t = NewText("Label", rt, caption, 16);
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
        }

        private static RectTransform NewRect(string name, Transform parent, System.Type graphic)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), graphic);
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static Text NewText(string name, Transform parent, string text, int size)
        {
            var rt = NewRect(name, parent, typeof(Text));
            var t = rt.GetComponent<Text>();
            t.font = RanFont.Main;
            t.text = text;
            t.fontSize = size;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>The draggable frame laid over one element.</summary>
        private sealed class Frame : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public RanHudLayoutElement Element;
            public RanHudLayoutEditor Editor;

            /// <summary>Matches the frame to the element's current place and size.</summary>
            public void Follow()
            {
                var target = Element != null ? Element.transform as RectTransform : null;
                var rt = transform as RectTransform;
                if (target == null || rt == null) return;
                rt.position = target.position;
                // The frame takes the element's rect size times its local scale; for example,
                // 200×100 at scale 1.2 becomes 240×120.
                rt.sizeDelta = Vector2.Scale(target.rect.size, new Vector2(target.localScale.x, target.localScale.y));
            }

            public void OnPointerDown(PointerEventData e)
            {
                // Pressing a frame makes its element the target of the − and + buttons.
                Editor?.Pick(Element);
            }

            public void OnDrag(PointerEventData e)
            {
                if (Element == null) return;
                var canvas = GetComponentInParent<Canvas>();
                // A missing canvas, or a scale factor of zero or less, counts as 1.
                float canvasScale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                // Screen pixels to design pixels: undo the canvas scaling, then the HUD's own scale.
                Vector2 design = e.delta / canvasScale / Mathf.Max(0.01f, Element.Scale);
                // Example: a 30-pixel drag on a canvas scaled 1.5 with an element scale of 2 moves
                // the offset by 10 design pixels; the 0.01 floor avoids dividing by zero.
                Element.Set(Element.Offset + design, Element.Size);
                Follow();
            }
        }
    }
}
