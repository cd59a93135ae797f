/*
 * Tracks one primary pointer each frame (the left mouse button, or else the primary touch) and
 * turns it into press, drag and tap state, and also detects taps by other fingers. Poll runs at
 * most once per frame, guarded by polledFrame. Every public getter calls it, and so does a hidden
 * EarlyPoller that is installed on first use with a very early execution order. A press becomes a
 * drag once it moves past a DPI-based threshold. A release without a drag is reported as a tap for
 * that frame only. LastUITime, set from outside, lets UI claim a press after it has started.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace RanUnityClient.World
{
    public static class RanPointerGesture
    {
        /// <summary>
        /// An execution order of -32000 makes this Update run before most scripts, so the pointer
        /// state is already fresh when they read it that frame.
        /// </summary>
        [DefaultExecutionOrder(-32000)]
        private sealed class EarlyPoller : MonoBehaviour
        {
            private void Update()
            {
                Poll();
            }
        }

        /// <summary>
        /// Set before the host object is created, so the poller is installed once; nothing here
        /// resets it.
        /// </summary>
        private static bool earlyInstalled;

        private static void InstallEarlyPoller()
        {
            earlyInstalled = true;
            GameObject host = new GameObject("RanPointerGestureEarly");
            // HideAndDontSave together with DontDestroyOnLoad keeps the poller out of the
            // hierarchy and alive across scene loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(host);
            host.AddComponent<EarlyPoller>();
        }

        /// <summary>
        /// Time of the latest UI interaction, written by other code and compared with pressTime to
        /// tell whether UI took the current press.
        /// </summary>
        public static float LastUITime = -1f;

        private const float DragThresholdInches = 0.12f;

        private static bool pressed;

        private static bool draggedThisPress;

        private static Vector2 pressPosition;

        private static Vector2 currentPosition;

        private static float pressTime = -1f;

        private static bool tapThisFrame;

        private static Vector2 tapPosition;

        private static bool tapStartedOverUI;

        private static bool pressStartedOverUI;

        private static int polledFrame = -1;

        private static int polledOtherFrame = -1;

        private static bool otherTapThisFrame;

        private static Vector2 otherTapPosition;

        /// <summary>
        /// Holds the start position and the over-UI flag for each non-primary touch id, from press
        /// until release.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, (Vector2 Pos, bool OverUI)> otherPresses =
            new System.Collections.Generic.Dictionary<int, (Vector2, bool)>();

        /// <summary>
        /// True when UI was used at or after the moment the press began. A pressTime of -1, before
        /// any press, keeps this false.
        /// </summary>
        private static bool UiTookThisPress
        {
            get { return LastUITime >= pressTime && pressTime >= 0f; }
        }

        public static bool IsDragging
        {
            get
            {
                Poll();
                return pressed && draggedThisPress;
            }
        }

        public static bool IsPressed
        {
            get
            {
                Poll();
                return pressed;
            }
        }

        public static Vector2 Position
        {
            get
            {
                Poll();
                return currentPosition;
            }
        }

        public static Vector2 PressPosition
        {
            get
            {
                Poll();
                return pressPosition;
            }
        }

        /// <summary>
        /// Returns false after release, even when the press began over UI.
        /// </summary>
        public static bool PressStartedOverUI
        {
            get
            {
                Poll();
                return pressed && (pressStartedOverUI || UiTookThisPress);
            }
        }

        /// <summary>
        /// The out values belong to the last tap and are stale whenever the method returns false.
        /// </summary>
        public static bool TapReleasedThisFrame(out Vector2 screenPosition, out bool startedOverUI)
        {
            Poll();
            screenPosition = tapPosition;
            startedOverUI = tapStartedOverUI;
            return tapThisFrame;
        }

        public static bool OtherFingerTapThisFrame(out Vector2 screenPosition)
        {
            PollOtherFingers();
            screenPosition = otherTapPosition;
            return otherTapThisFrame;
        }

        /// <summary>
        /// Runs once per frame. A finger counts as a tap when it is released within
        /// DragThresholdPixels of where it went down, did not start over UI, is not the primary
        /// touch, and no other tap was already found this frame. Touch id 0 is skipped.
        /// </summary>
        private static void PollOtherFingers()
        {
            if (polledOtherFrame == Time.frameCount)
            {
                return;
            }
            polledOtherFrame = Time.frameCount;
            otherTapThisFrame = false;
            Touchscreen ts = Touchscreen.current;
            if (ts == null)
            {
                otherPresses.Clear();
                return;
            }
            // main is the primary touch id while that touch is down or was released this frame,
            // and -1 otherwise, so that no finger is excluded.
            int main = ts.primaryTouch.press.isPressed || ts.primaryTouch.press.wasReleasedThisFrame ? ts.primaryTouch.touchId.ReadValue() : -1;
            for (int i = 0; i < ts.touches.Count; i++)
            {
                TouchControl t = ts.touches[i];
                int id = t.touchId.ReadValue();
                if (id == 0)
                {
                    continue;
                }
                Vector2 pos = t.position.ReadValue();
                if (t.press.wasPressedThisFrame)
                {
                    otherPresses[id] = (pos, IsOverUI(pos));
                }
                if (t.press.wasReleasedThisFrame)
                {
                    bool had = otherPresses.TryGetValue(id, out var start);
                    otherPresses.Remove(id);
                    if (had && id != main && !start.OverUI && !otherTapThisFrame
                        && Vector2.Distance(pos, start.Pos) <= DragThresholdPixels)
                    {
                        otherTapThisFrame = true;
                        otherTapPosition = pos;
                    }
                }
            }
            // Presses whose release is never seen would stay in the dictionary for good, so it is
            // cleared once it holds more than 20 entries.
            if (otherPresses.Count > 20)
            {
                otherPresses.Clear();
            }
        }

        /// <summary>
        /// Converts 0.12 inches to pixels, using 96 dpi when Screen.dpi is unknown, with a floor of
        /// 6 px. For example, 400 dpi gives 48 px and 96 dpi gives 11.52 px.
        /// </summary>
        private static float DragThresholdPixels
        {
            get
            {
                float dpi = Screen.dpi > 1f ? Screen.dpi : 96f;
                return Mathf.Max(6f, dpi * DragThresholdInches);
            }
        }

        private static void Poll()
        {
            // The install check comes before the per-frame guard, so the first call in play mode
            // always installs the poller.
            if (!earlyInstalled && Application.isPlaying)
            {
                InstallEarlyPoller();
            }
            if (polledFrame == Time.frameCount)
            {
                return;
            }
            polledFrame = Time.frameCount;
            tapThisFrame = false;
            // With no active pointer, the press is dropped and no tap is produced.
            if (!TryReadPointer(out Vector2 position, out bool down, out bool wasPressed, out bool wasReleased))
            {
                pressed = false;
                draggedThisPress = false;
                return;
            }
            currentPosition = position;
            if (wasPressed)
            {
                pressed = true;
                draggedThisPress = false;
                pressPosition = position;
                pressTime = Time.time;
                pressStartedOverUI = IsOverUI(position);
            }
            // Once a press turns into a drag, it stays a drag until release, even if the pointer
            // moves back to where it started.
            if (pressed && !draggedThisPress && Vector2.Distance(position, pressPosition) > DragThresholdPixels)
            {
                draggedThisPress = true;
            }
            // A tap needs a press that Poll recorded, so a release with no recorded press gives no
            // tap. The UI flag also counts UI that claimed the press after it began.
            if (wasReleased)
            {
                if (pressed && !draggedThisPress)
                {
                    tapThisFrame = true;
                    tapPosition = position;
                    tapStartedOverUI = pressStartedOverUI || UiTookThisPress;
                }
                pressed = false;
                draggedThisPress = false;
                return;
            }
            // Clears the press when the button is no longer down but no release event was seen.
            if (!down)
            {
                pressed = false;
                draggedThisPress = false;
            }
        }

        /// <summary>
        /// Raycasts through all raycasters of the current EventSystem, and any hit counts as over
        /// UI. Returns false when there is no EventSystem. It reuses one PointerEventData, made
        /// again when the EventSystem changes, and one result list.
        /// </summary>
        public static bool IsOverUI(Vector2 screenPosition)
        {
            EventSystem es = EventSystem.current;
            if (es == null)
            {
                return false;
            }
            if (probeData == null || probeOwner != es)
            {
                probeData = new UnityEngine.EventSystems.PointerEventData(es);
                probeOwner = es;
            }
            probeData.position = screenPosition;
            ProbeHits.Clear();
            es.RaycastAll(probeData, ProbeHits);
            return ProbeHits.Count > 0;
        }

        private static UnityEngine.EventSystems.PointerEventData probeData;

        private static UnityEngine.EventSystems.EventSystem probeOwner;

        private static readonly System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> ProbeHits =
            new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>(8);

        /// <summary>
        /// The mouse takes priority over touch when its left button is held or was released this
        /// frame. When neither is active, it returns false and keeps the last position.
        /// </summary>
        private static bool TryReadPointer(out Vector2 position, out bool down, out bool wasPressed, out bool wasReleased)
        {
            Mouse m = Mouse.current;
            if (m != null && (m.leftButton.isPressed || m.leftButton.wasReleasedThisFrame))
            {
                position = m.position.ReadValue();
                down = m.leftButton.isPressed;
                wasPressed = m.leftButton.wasPressedThisFrame;
                wasReleased = m.leftButton.wasReleasedThisFrame;
                return true;
            }
            Touchscreen t = Touchscreen.current;
            if (t != null && (t.primaryTouch.press.isPressed || t.primaryTouch.press.wasReleasedThisFrame))
            {
                position = t.primaryTouch.position.ReadValue();
                down = t.primaryTouch.press.isPressed;
                wasPressed = t.primaryTouch.press.wasPressedThisFrame;
                wasReleased = t.primaryTouch.press.wasReleasedThisFrame;
                return true;
            }
            position = currentPosition;
            down = false;
            wasPressed = false;
            wasReleased = false;
            return false;
        }
    }
}
