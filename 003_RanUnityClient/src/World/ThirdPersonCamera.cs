using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// The world camera: follows the character from behind and above at a distance framed for its
    /// height. In the Flat view (<see cref="RanCameraPerspective"/>) the heading is fixed and the
    /// pitch is the saved one (PageUp / PageDown change it); in the Free view a drag on the world
    /// turns it.
    /// </summary>
    public sealed class ThirdPersonCamera : MonoBehaviour
    {
        private const float DragDegreesPerPixel = 0.25f;
        private const float FollowSharpness = 12f;

        private Transform target;
        private float distance = 140f;
        private float lookHeight = 14f;
        private Vector2 lastPointer;
        private bool wasDragging;
        private float yaw;
        private float freePitch = 35f;

        /// <summary>Distance and aim point for a body this tall.</summary>
        public void FrameFor(float height)
        {
            float h = height > 1f ? height : 20f;
            distance = h * 7f;
            lookHeight = h * 0.7f;
        }

        public void SetTarget(Transform t)
        {
            target = t;
            if (t != null) Place(1f);
        }

        private void LateUpdate()
        {
            if (target == null) return;
            ReadControls();
            Place(Mathf.Clamp01(Time.deltaTime * FollowSharpness));
        }

        private void ReadControls()
        {
            bool typing = RanHotkeys.TypingIntoUi() || RanOptionWindow.IsOpen;
            Keyboard kb = Keyboard.current;
            if (kb != null && !typing && RanCameraPerspective.Current == RanCameraPerspective.Mode.Flat)
            {
                if (kb[Key.PageUp].wasPressedThisFrame) { RanCameraPerspective.FlatPitch += 4f; RanCameraPerspective.SavePitch(); }
                if (kb[Key.PageDown].wasPressedThisFrame) { RanCameraPerspective.FlatPitch -= 4f; RanCameraPerspective.SavePitch(); }
            }

            bool dragging = RanCameraPerspective.Current == RanCameraPerspective.Mode.Free
                            && RanPointerGesture.IsDragging && !RanPointerGesture.PressStartedOverUI;
            Vector2 pointer = RanPointerGesture.Position;
            if (dragging && wasDragging)
            {
                Vector2 d = pointer - lastPointer;
                yaw += d.x * DragDegreesPerPixel;
                freePitch = Mathf.Clamp(freePitch - d.y * DragDegreesPerPixel, RanCameraPerspective.MinPitch, RanCameraPerspective.MaxPitch);
            }
            wasDragging = dragging;
            lastPointer = pointer;
        }

        private void Place(float blend)
        {
            bool flat = RanCameraPerspective.Current == RanCameraPerspective.Mode.Flat;
            float pitch = flat ? RanCameraPerspective.FlatPitch : freePitch;
            float heading = flat ? 0f : yaw;
            Quaternion rot = Quaternion.Euler(pitch, heading, 0f);
            Vector3 aim = target.position + Vector3.up * lookHeight;
            Vector3 want = aim - rot * Vector3.forward * distance;
            transform.position = Vector3.Lerp(transform.position, want, blend);
            transform.rotation = Quaternion.LookRotation(aim - transform.position, Vector3.up);
        }
    }
}
