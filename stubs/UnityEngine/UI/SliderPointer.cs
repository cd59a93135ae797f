// Stand-in for the Unity engine (not the engine): a Slider follows the pointer - a press or a drag on it sets its value from where the pointer is along it.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Slider : IBeginDragHandler, IDragHandler
    {
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (eventData.button == PointerEventData.InputButton.Left) Follow(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData) => Follow(eventData);

        public void OnDrag(PointerEventData eventData) => Follow(eventData);

        /// <summary>The value at the pointer's place along the slider's rect, in its direction.</summary>
        private void Follow(PointerEventData eventData)
        {
            var rt = transform as RectTransform;
            if (rt == null || !IsInteractable()) return;
            Canvas canvas = GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, eventData.position, cam, out Vector2 local)) return;
            Rect r = rt.rect;
            bool across = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            float t = across ? Mathf.InverseLerp(r.xMin, r.xMax, local.x) : Mathf.InverseLerp(r.yMin, r.yMax, local.y);
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) t = 1f - t;
            value = Mathf.Lerp(minValue, maxValue, t);
        }
    }
}
