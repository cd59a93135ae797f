using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Sits on a scroll list's viewport (or any area inside a ScrollRect) and passes drags that
    /// start there, between or beside the rows' buttons, on to the nearest ScrollRect above, so
    /// the list scrolls wherever it is dragged. It also makes the area take pointer events.
    /// </summary>
    public sealed class RanScrollDragSurface : MonoBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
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

        public void OnInitializePotentialDrag(PointerEventData e) { if (Scroll != null && Scroll.gameObject != gameObject) Scroll.OnInitializePotentialDrag(e); }
        public void OnBeginDrag(PointerEventData e) { if (Scroll != null && Scroll.gameObject != gameObject) Scroll.OnBeginDrag(e); }
        public void OnDrag(PointerEventData e) { if (Scroll != null && Scroll.gameObject != gameObject) Scroll.OnDrag(e); }
        public void OnEndDrag(PointerEventData e) { if (Scroll != null && Scroll.gameObject != gameObject) Scroll.OnEndDrag(e); }
        public void OnScroll(PointerEventData e) { if (Scroll != null && Scroll.gameObject != gameObject) Scroll.OnScroll(e); }
    }
}
