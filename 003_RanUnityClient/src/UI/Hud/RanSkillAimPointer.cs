using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Sits on a skill button of the touch layout. While the skill bar has an aim gesture going
    /// from this button (<see cref="Feeding"/>), the finger's drags and its release are handed to
    /// <see cref="RanSkillAim"/>, which turns them into a direction and a landing spot.
    /// </summary>
    public sealed class RanSkillAimPointer : MonoBehaviour, IDragHandler, IPointerUpHandler
    {
        /// <summary>Set by the skill bar when the press on this button started an aim.</summary>
        public bool Feeding { get; set; }

        /// <summary>The button's centre in screen pixels: where the aim drag is measured from.</summary>
        public Vector2 ScreenCentre
        {
            get
            {
                var rect = transform as RectTransform;
                if (rect == null) return Vector2.zero;
                Vector3 world = rect.TransformPoint(rect.rect.center);
                Canvas canvas = GetComponentInParent<Canvas>();
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (cam == null) return new Vector2(world.x, world.y);
                Vector3 screen = cam.WorldToScreenPoint(world);
                return new Vector2(screen.x, screen.y);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!Feeding) return;
            RanSkillAim.Move(eventData.pointerId, eventData.position);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!Feeding) return;
            // The gesture ends with this release, whether it fires or cancels.
            Feeding = false;
            RanSkillAim.Release(eventData.pointerId, eventData.position);
        }

        private void OnDisable()
        {
            if (!Feeding) return;
            Feeding = false;
            RanSkillAim.Abort();
        }
    }
}
