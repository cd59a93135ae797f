using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Sits on a scroll list's viewport (or any area inside a ScrollRect) and turns drags that
    /// start there, between or beside the rows' buttons, into scrolling of the nearest ScrollRect
    /// above, so the list moves wherever it is dragged. It also makes the area take pointer events.
    /// </summary>
    public sealed class RanScrollDragSurface : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private ScrollRect scroll;

        private void Awake()
        {
            // An area with no graphic never receives pointer events; a clear image fixes that.
            if (GetComponent<Graphic>() == null)
            {
                var image = gameObject.AddComponent<Image>();
                image.color = new Color(0f, 0f, 0f, 0f);
            }
            GetComponent<Graphic>().raycastTarget = true;
        }

        private ScrollRect Scroll
        {
            get
            {
                if (scroll == null) scroll = GetComponentInParent<ScrollRect>();
                return scroll;
            }
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (Scroll != null) Scroll.velocity = Vector2.zero;
        }

        public void OnDrag(PointerEventData e)
        {
            var s = Scroll;
            if (s == null || s.content == null) return;
            var canvas = GetComponentInParent<Canvas>();
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 delta = e.delta / scale;
            if (!s.horizontal) delta.x = 0f;
            if (!s.vertical) delta.y = 0f;
            s.content.anchoredPosition = Clamp(s, s.content.anchoredPosition + delta);
        }

        public void OnEndDrag(PointerEventData e) { }

        /// <summary>Keeps the content inside the viewport: it never scrolls past its first or last row.</summary>
        private static Vector2 Clamp(ScrollRect s, Vector2 position)
        {
            var view = s.viewport != null ? s.viewport : (RectTransform)s.transform;
            Vector2 room = s.content.rect.size - view.rect.size;
            room.x = Mathf.Max(0f, room.x);
            room.y = Mathf.Max(0f, room.y);
            // Content is laid out from the top-left: x runs 0 .. -room.x, y runs 0 .. room.y.
            position.x = Mathf.Clamp(position.x, -room.x, 0f);
            position.y = Mathf.Clamp(position.y, 0f, room.y);
            return position;
        }
    }
}
