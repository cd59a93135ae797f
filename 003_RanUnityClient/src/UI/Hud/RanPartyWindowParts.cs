/*
 * Builds shared pieces for the party windows: a one-unit outline around a rect, a skinned sliced
 * button that calls back on release, and a tab highlight switch. RectButton takes the caller's
 * placement and text factories as delegates, so the button and its label are laid out by the
 * calling window's own helpers, as the join-ask window does with Place and TextAt.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Services;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    internal static class RanPartyWindowParts
    {
        public static void Outline(RectTransform target, Color colour)
        {
            (Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)[] edges = new[]
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)),
            };
            foreach ((Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax) in edges)
            {
                GameObject edge = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                edge.transform.SetParent(target, false);
                RectTransform rt = edge.GetComponent<RectTransform>();
                rt.anchorMin = anchorMin;
                rt.anchorMax = anchorMax;
                rt.offsetMin = offsetMin;
                rt.offsetMax = offsetMax;
                Image image = edge.GetComponent<Image>();
                image.color = colour;
                // The border takes no raycasts, so clicks reach whatever lies under it.
                image.raycastTarget = false;
                // ignoreLayout stops a layout group on the target from moving or resizing the
                // strips.
                LayoutElement le = edge.AddComponent<LayoutElement>();
                le.ignoreLayout = true;
            }
        }

        public static RectTransform RectButton(
            Func<RectTransform, string, Vector4, RectTransform> place,
            float scale,
            Func<RectTransform, string, Vector4, string, Text> textAt,
            RectTransform parent,
            string name,
            Vector4 win,
            string caption,
            Color tint,
            Action onRelease)
        {
            RectTransform button = place(parent, name, win);
            Image image = button.gameObject.AddComponent<Image>();
            // Falls back to the plain rect button sprite when the window button sprite is null.
            image.sprite = RanHudSkin.WindowButton ?? RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            // At scale 2 the multiplier is 0.5, so the sliced borders draw twice as thick and keep
            // pace with the scaled window; the 0.01 floor keeps a zero scale from dividing by
            // zero.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            image.color = tint;
            image.raycastTarget = true;

            // The label starts at the button's origin and takes its width and height, so it covers
            // the whole button.
            Text label = textAt(button, "Label", new Vector4(0f, 0f, win.z, win.w), caption);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * scale));
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;

            RanHudButton hud = button.gameObject.AddComponent<RanHudButton>();
            // The name is lowercased for the id, so a button named "Yes" gets "party_yes".
            hud.Id = "party_" + name.ToLowerInvariant();
            hud.Init(image, null, label);
            // Wrapping the callback lets a null onRelease pass without throwing on release.
            hud.Released += () => onRelease?.Invoke();
            return button;
        }

        /// <summary>
        /// Does nothing when the button or its Image is missing, and keeps the current sprite when
        /// the skin has no sprite for the requested state.
        /// </summary>
        public static void SetTabOn(RectTransform tabButton, bool on)
        {
            if (tabButton == null)
            {
                return;
            }
            Image image = tabButton.GetComponent<Image>();
            if (image == null)
            {
                return;
            }
            Sprite sprite = on ? RanHudSkin.WindowButtonOn : RanHudSkin.WindowButton;
            if (sprite != null)
            {
                image.sprite = sprite;
            }
        }
    }
}
