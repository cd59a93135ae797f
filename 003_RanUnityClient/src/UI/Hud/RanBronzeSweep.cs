using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Client-wide follow-up to <see cref="RanBronzeFace"/>: twice a second, every active
    /// <see cref="Button"/> under this object whose target graphic is an <see cref="Image"/>
    /// is offered a bronze face. Disables itself when the window button skin is missing.
    /// </summary>
    public sealed class RanBronzeSweep : MonoBehaviour
    {
        private readonly List<Button> found = new List<Button>();
        float next;

        /// <summary>
        /// The first Update after enabling scans at once.
        /// </summary>
        void OnEnable() { next = 0f; }

        void Update()
        {
            if (Time.unscaledTime < next) return;
            // The scan runs at most twice a second on unscaled time, so it continues while the
            // game is paused.
            next = Time.unscaledTime + 0.5f;
            // Once the skin is missing, the sweep stays off until something enables it again.
            if (RanHudSkin.WindowButton == null) { enabled = false; return; }
            // Inactive buttons are skipped, and the list overload refills the one reused list.
            GetComponentsInChildren<Button>(false, found);
            foreach (var b in found)
                if (b != null && b.gameObject != gameObject && b.targetGraphic is Image img)
                    RanBronzeFace.Attach(img);
            found.Clear(); // don't keep button references between scans
        }
    }

    /// <summary>Reference chrome on a label-only button: skins the face once it is laid out and
    /// re-applies the tint whenever something else changes the face colour.</summary>
    [DisallowMultipleComponent]
    public sealed class RanBronzeFace : MonoBehaviour
    {
        Image image;
        Color written;
        bool decided;
        int seenFrames;

        /// <summary>A face with no sprite, or with the shared rect-button skin, may be reskinned;
        /// any other sprite is authored art and stays.</summary>
        static bool Replaceable(Sprite sprite) =>
            sprite == null || sprite == RanHudSkin.RectButton;

        /// <summary>Adds a bronze face to a button image unless it already has one or carries
        /// its own art.</summary>
        public static void Attach(Image face)
        {
            if (face == null || !Replaceable(face.sprite)) return;
            // At most one bronze face per object; repeat calls from the sweep are no-ops.
            if (face.GetComponent<RanBronzeFace>() != null) return;
            face.gameObject.AddComponent<RanBronzeFace>();
        }

        /// <summary>LateUpdate so colour changes made in Update (press/release tints) are
        /// caught in the same frame.</summary>
        void LateUpdate()
        {
            if (image == null)
            {
                if (!TryGetComponent(out image)) { enabled = false; return; }
            }

            // The decision is made once. The first LateUpdate always returns, and later ones wait
            // for a laid-out rect.
            if (!decided)
            {
                // Defer the first look by two frames and until the rect has been laid out:
                // before the canvas layout runs, every rect reads zero height.
                if (++seenFrames < 2) return;
                var rect = image.rectTransform.rect;
                if (rect.height < 1f) return; // not laid out yet; retry next frame
                // The face is skinned only if it is at least 16 tall, at least 1.3 × as wide as
                // tall (a 40-tall face needs 52 wide), at least 20% opaque, and has a Text child,
                // counting inactive ones. Labels darker than 0.35 grey are lifted to a light tone
                // with their alpha kept.
                decided = true;
                // Only wide, visible, labelled buttons on a replaceable sprite are skinned.
                if (!Replaceable(image.sprite) || RanHudSkin.WindowButton == null
                    || image.color.a < 0.2f || rect.height < 16f || rect.width < (rect.height * 1.3f)
                    || GetComponentInChildren<Text>(true) == null)
                {
                    enabled = false;
                    return;
                }
                // Dark labels are lifted so they read on the skin.
                foreach (var t in GetComponentsInChildren<Text>(true))
                    if (t.color.grayscale < 0.35f) t.color = new Color(0.88f, 0.86f, 0.82f, t.color.a);
                Apply(image.color);
                return;
            }

            // Apply stores what it writes, so only a colour set by another script sets off a
            // reskin. The colour it was given is read again as hue, value and alpha.
            if (image.color != written) Apply(image.color);
        }

        /// <summary>Skins the face from the given colour: the line width follows the button
        /// height, dark or disabled faces are dimmed, and vivid reds keep a red tint while
        /// everything else is tinted neutral.</summary>
        void Apply(Color c)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            bool vivid = s > 0.35f && v > 0.3f;
            float rh = image.rectTransform.rect.height;
            // Thinner lines on taller buttons. Example: height 40 gives 7.04 / 8.8 = 0.8. The
            // clamp keeps the range at 0.44 to 1.408.
            float lw = 7.04f / Mathf.Clamp(rh * 0.22f, 5f, 16f);
            if (!RanHudSkin.SkinButton(image, vivid, lw))
            {
                enabled = false;
                return;
            }
            var button = GetComponent<RanHudButton>();
            // Near-black or non-interactable faces drop to 60% tone.
            float tone = v < 0.12f || (button != null && !button.Interactable) ? 0.6f : 1f;
            // Reds are hues below 0.05 or above 0.93, and only when vivid.
            bool red = vivid && (h < 0.05f || h > 0.93f);
            written = red ? new Color(tone, tone * 0.58f, tone * 0.52f, c.a) : new Color(tone, tone, tone, c.a);
            image.color = written;
        }
    }
}
