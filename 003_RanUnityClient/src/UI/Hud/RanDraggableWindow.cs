using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Makes a window movable by its title bar, and keeps the small builders (panel, label,
    /// rect) that the hand-built windows share. A moved window's place is saved in PlayerPrefs
    /// under its key and restored the next time it is built.
    /// </summary>
    public static class RanDraggableWindow
    {
        public static readonly Color TitleBarColor = new Color(0.12f, 0.14f, 0.2f, 0.98f);
        public static readonly Color RowColor = new Color(0.16f, 0.17f, 0.2f, 0.95f);
        public static readonly Color GoldText = new Color(1f, 0.84f, 0.36f, 1f);

        /// <summary>The font of the window kit's labels.</summary>
        public static Font UiFont => RanFont.Main;

        const string PrefPrefix = "Ran_WinPos_";

        /// <summary>
        /// Lets the window be dragged by the handle. With a key, the last place is restored now
        /// and saved after each drag.
        /// </summary>
        public static void Attach(RectTransform window, RectTransform handle, string key)
        {
            if (window == null || handle == null) return;
            var drag = handle.TryGetComponent(out DragHandle existingDrag) ? existingDrag : handle.gameObject.AddComponent<DragHandle>();
            drag.Window = window;
            drag.Key = key;
            // The handle must take pointer events even when it has no graphic of its own.
            var graphic = handle.GetComponent<Graphic>();
            if (graphic == null)
            {
                graphic = handle.gameObject.AddComponent<Image>();
                graphic.color = new Color(0f, 0f, 0f, 0f);
            }
            graphic.raycastTarget = true;
            if (!string.IsNullOrEmpty(key) && PlayerPrefs.HasKey(PrefPrefix + key + "_x"))
                window.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefPrefix + key + "_x"), PlayerPrefs.GetFloat(PrefPrefix + key + "_y"));
        }

        /// <summary>Centre-anchored rect at a position with a size.</summary>
        public static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        /// <summary>A plain coloured panel under the parent.</summary>
        public static Image Panel(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>A label in the kit's font.</summary>
        public static Text Label(Transform parent, string name, string text, int size, TextAnchor anchor, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<Text>();
            label.font = UiFont;
            label.text = text;
            label.fontSize = RanUiTheme.Font(size);
            label.alignment = anchor;
            label.color = color;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        /// <summary>Fills the parent, less an inset on every side.</summary>
        public static void Stretch(RectTransform rect, float inset)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>Moves its window with the pointer and saves where it ends.</summary>
        sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public RectTransform Window;
            public string Key;

            public void OnBeginDrag(PointerEventData e) { }

            public void OnDrag(PointerEventData e)
            {
                if (Window == null) return;
                var canvas = Window.GetComponentInParent<Canvas>();
                float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
                Window.anchoredPosition += e.delta / scale;
            }

            public void OnEndDrag(PointerEventData e)
            {
                if (Window == null || string.IsNullOrEmpty(Key)) return;
                PlayerPrefs.SetFloat(PrefPrefix + Key + "_x", Window.anchoredPosition.x);
                PlayerPrefs.SetFloat(PrefPrefix + Key + "_y", Window.anchoredPosition.y);
                PlayerPrefs.Save();
            }
        }
    }
}
