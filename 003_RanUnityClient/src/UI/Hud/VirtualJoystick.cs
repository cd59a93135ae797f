/*
 * Turns pointer presses and drags on a round base into a normalised direction. Create builds the
 * base and a centred knob child that ignores raycasts, so every pointer event lands on the base.
 * Track converts each press or drag point to base-local coordinates, clamps it to the radius,
 * moves the knob there and divides by the radius to get Value. Releasing or disabling the stick
 * zeroes Value, and ApplyStyle can later reskin the stick and resize the knob.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The on-screen movement stick: a round base with a knob that follows the finger within the
    /// base's radius. <see cref="Value"/> is the knob's offset over the radius, so each axis runs
    /// from -1 to 1, and zero once released.
    /// </summary>
    public sealed class VirtualJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        private RectTransform area;
        private RectTransform knob;
        private Image baseImage;
        private Image knobImage;
        private float radius = 100f;

        public Vector2 Value { get; private set; }

        /// <summary>A stick centred <paramref name="position"/> from the bottom-left corner.</summary>
        public static VirtualJoystick Create(Transform parent, Vector2 position, float radius)
        {
            var go = new GameObject("VirtualJoystick", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchored to the parent's bottom-left corner with a centre pivot, so position is
            // where the middle of the stick sits.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(radius * 2f, radius * 2f);

            var stick = go.AddComponent<VirtualJoystick>();
            stick.area = rt;
            // The stored radius is floored at 1, so Track never divides by zero.
            stick.radius = Mathf.Max(1f, radius);
            stick.baseImage = go.GetComponent<Image>();
            stick.baseImage.sprite = UiCircle.Disc();
            stick.baseImage.color = new Color(1f, 1f, 1f, 0.18f);

            var knobGo = new GameObject("Knob", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            knobGo.transform.SetParent(go.transform, false);
            stick.knob = (RectTransform)knobGo.transform;
            stick.knob.anchorMin = stick.knob.anchorMax = new Vector2(0.5f, 0.5f);
            // The knob starts one radius across, half the base's diameter.
            stick.knob.sizeDelta = new Vector2(radius, radius);
            stick.knobImage = knobGo.GetComponent<Image>();
            stick.knobImage.sprite = UiCircle.Disc();
            stick.knobImage.color = new Color(1f, 1f, 1f, 0.35f);
            // With raycasts off on the knob, a press on the knob still reaches the base's
            // handlers.
            stick.knobImage.raycastTarget = false;
            return stick;
        }

        /// <summary>Skins the stick; a null sprite keeps the plain disc. The knob spans <paramref name="knobFraction"/> of the base.</summary>
        public void ApplyStyle(Sprite baseSprite, Color baseColor, Sprite knobSprite, Color knobColor, float knobFraction)
        {
            if (baseImage != null)
            {
                if (baseSprite != null) baseImage.sprite = baseSprite;
                baseImage.color = baseColor;
            }
            if (knobImage != null)
            {
                if (knobSprite != null) knobImage.sprite = knobSprite;
                knobImage.color = knobColor;
            }
            if (knob != null)
            {
                // knobFraction is a share of the base's diameter and is clamped to 0..1. A radius
                // of 100 with a fraction of 0.4 gives an 80-unit knob.
                float d = radius * 2f * Mathf.Clamp01(knobFraction);
                knob.sizeDelta = new Vector2(d, d);
            }
        }

        public void OnPointerDown(PointerEventData e) => Track(e);

        public void OnDrag(PointerEventData e) => Track(e);

        public void OnPointerUp(PointerEventData e)
        {
            Value = Vector2.zero;
            if (knob != null) knob.anchoredPosition = Vector2.zero;
        }

        private void Track(PointerEventData e)
        {
            if (area == null) return;
            // No camera is passed, which suits a screen-space overlay canvas. If the conversion
            // fails, the event is ignored and Value keeps its last value.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, null, out Vector2 local))
                return;
            // With a radius of 100, a finger at local (150, 0) clamps to (100, 0), giving Value
            // (1, 0). At (30, -40) Value is (0.3, -0.4).
            Vector2 v = Vector2.ClampMagnitude(local, radius);
            if (knob != null) knob.anchoredPosition = v;
            Value = v / radius;
        }

        private void OnDisable()
        {
            // Zeroing on disable stops movement when the stick is hidden mid-drag, since the
            // pointer-up may then never reach it.
            Value = Vector2.zero;
        }
    }
}
