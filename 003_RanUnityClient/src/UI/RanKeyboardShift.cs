using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Keeps a panel clear of the on-screen keyboard: while the InputField beside this
    /// component has focus and the keyboard is up, the panel is lifted until its bottom edge
    /// sits above the keyboard, and it goes back when the field lets go.
    /// Several fields may share one panel; the focused one moves it.
    /// </summary>
    [RequireComponent(typeof(InputField))]
    public sealed class RanKeyboardShift : MonoBehaviour
    {
        /// <summary>The panel to lift.</summary>
        public RectTransform Panel;

        private const float Margin = 16f;
        private const float Speed = 14f;

        /// <summary>Per panel: the field moving it and the panel's resting position.</summary>
        private static readonly Dictionary<RectTransform, (RanKeyboardShift Owner, Vector2 Home)> moving =
            new Dictionary<RectTransform, (RanKeyboardShift Owner, Vector2 Home)>();

        private InputField field;

        private void Awake()
        {
            field = GetComponent<InputField>();
        }

        private void Update()
        {
            if (Panel == null || field == null) return;
            bool keyboardUp = field.isFocused && TouchScreenKeyboard.visible;
            bool owner = moving.TryGetValue(Panel, out var state) && state.Owner == this;

            if (keyboardUp)
            {
                if (!owner)
                {
                    // Another field of the same panel hands over without the panel dropping back.
                    Vector2 rest = moving.TryGetValue(Panel, out var other) ? other.Home : Panel.anchoredPosition;
                    state = (this, rest);
                    moving[Panel] = state;
                }
                float lift = LiftFor(state.Home);
                Vector2 target = state.Home + new Vector2(0f, lift);
                Panel.anchoredPosition = Vector2.Lerp(Panel.anchoredPosition, target, Mathf.Clamp01(Time.unscaledDeltaTime * Speed));
            }
            else if (owner)
            {
                Panel.anchoredPosition = state.Home;
                moving.Remove(Panel);
            }
        }

        private void OnDisable()
        {
            if (Panel != null && moving.TryGetValue(Panel, out var state) && state.Owner == this)
            {
                Panel.anchoredPosition = state.Home;
                moving.Remove(Panel);
            }
        }

        /// <summary>
        /// Canvas units the panel must rise so its bottom edge clears the keyboard. The panel's
        /// bottom is measured from the bottom of the canvas, with the panel anchored to one
        /// point of a parent that fills the canvas.
        /// </summary>
        private float LiftFor(Vector2 rest)
        {
            Canvas canvas = Panel.GetComponentInParent<Canvas>();
            if (canvas == null) return 0f;
            Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            float scale = root.scaleFactor > 0f ? root.scaleFactor : 1f;
            RectTransform rootRect = root.transform as RectTransform;
            float canvasHeight = rootRect != null ? rootRect.rect.height : Screen.height / scale;

            float keyboardTop = TouchScreenKeyboard.area.height / scale;
            float bottom = Panel.anchorMin.y * canvasHeight + rest.y - Panel.pivot.y * Panel.rect.height;
            return Mathf.Max(0f, keyboardTop + Margin - bottom);
        }
    }
}
