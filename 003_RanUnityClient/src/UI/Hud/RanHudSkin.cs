/*
 * Resolves HUD sprites by name from Resources/UI/Hud and caches each lookup in a static
 * dictionary, so repeated property reads do not reload them. The Skin helpers then apply a sprite
 * to a UI Image. Frames and buttons are drawn sliced with a pixels-per-unit multiplier, and the
 * close button is drawn simple with its aspect kept. QuickChat uses its own lookup with an
 * embedded fallback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Loads the HUD sprites baked by Tools/make_hud_sprites.py.</summary>
    public static class RanHudSkin
    {
        /// <summary>
        /// Keyed by resource name. Load also stores misses as null, so a missing sprite is warned
        /// about once and later reads return null without retrying.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Button => Load("btn_round");
        public static Sprite RectButton => Load("btn_rect");
        // Window assets.
        public static Sprite WindowButton => Load("ui_btn");
        public static Sprite WindowButtonOn => Load("ui_btn_on");
        public static Sprite WindowFrame => Load("ui_win_frame");
        public static Sprite WindowTitle => Load("ui_win_title");
        public static Sprite CloseButton => Load("ui_btn_close");

        /// <summary>
        /// Returns false and leaves the image unchanged when either argument is null; otherwise it
        /// switches the image to nine-slice drawing and resets the tint to white.
        /// </summary>
        public static bool Skin(Image image, Sprite sprite, float multiplier)
        {
            if (image == null || sprite == null) return false;
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            // The floor of 0.01 keeps a zero or negative multiplier from reaching the Image;
            // larger values draw the slice borders smaller.
            image.pixelsPerUnitMultiplier = Mathf.Max(0.01f, multiplier);
            image.color = Color.white;
            return true;
        }

        /// <summary>
        /// Frames default to 0.8 and buttons to 0.55. SkinTitle's multiplier is 40 over the bar
        /// height, so a 32-high bar gets 1.25; any height below 1 is treated as 1, which gives 40.
        /// </summary>
        public static bool SkinFrame(Image image, float multiplier = 0.8f) =>
            Skin(image, WindowFrame, multiplier);

        // The title sprite is a 40px-high strip; scale it to this window's bar.
        public static bool SkinTitle(Image image, float barHeight) =>
            Skin(image, WindowTitle, 40f / Mathf.Max(1f, barHeight));

        public static bool SkinButton(Image image, bool on = false, float multiplier = 0.55f) =>
            Skin(image, on ? WindowButtonOn : WindowButton, multiplier);

        /// <summary>
        /// Unlike Skin, this draws the close sprite whole with its aspect kept, not nine-sliced.
        /// </summary>
        public static bool SkinClose(Image image)
        {
            var sprite = CloseButton;
            if (image == null || sprite == null) return false;
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.color = Color.white;
            return true;
        }

        public static Sprite AttackButton => Load("btn_round_attack");
        public static Sprite JoystickBase => Load("joy_base");
        public static Sprite JoystickKnob => Load("joy_knob");
        public static Sprite Plate => Load("plate");
        public static Sprite PlateFlat => Load("plate_flat");
        public static Sprite CircleMask => Load("circle_mask");
        public static Sprite Swirl => Load("ico_swirl");
        public static Sprite Bolt => Load("ico_bolt");
        public static Sprite Star => Load("ico_star");
        public static Sprite Grid => Load("ico_grid");
        public static Sprite UpDown => Load("ico_updown");
        public static Sprite Walk => Load("ico_walk");
        public static Sprite Run => Load("ico_run");
        public static Sprite Target => Load("ico_target");
        public static Sprite Arrow => Load("ico_arrow");
        // The HUD's Quick slot face; the embedded fallback prevents a blank panel if a
        // build drops the resource.
        public static Sprite QuickChat
        {
            get
            {
                // A cached null is skipped here, so a missing sprite is looked up again on every
                // read, and this path logs no warning.
                if (Cache.TryGetValue("ico_quickchat", out Sprite cached) && cached != null) return cached;
                var sprite = Resources.Load<Sprite>("UI/Hud/ico_quickchat");
                if (sprite == null)
                {
                    sprite = RanUnityClient.World.RanEmbeddedIcons.Get("UI/Hud/ico_quickchat");
                }
                if (sprite != null) Cache["ico_quickchat"] = sprite;
                return sprite;
            }
        }

        public static Sprite Load(string name)
        {
            if (Cache.TryGetValue(name, out Sprite cached)) return cached;

            // Tools/make_hud_sprites.py bakes these into Assets/Resources/UI/Hud.
            var sprite = Resources.Load<Sprite>("UI/Hud/" + name);
            if (sprite == null)
            {
                Debug.LogWarning("[RanHudSkin] Resources/UI/Hud/" + name + ".png missing or not imported as a Sprite - run Tools/make_hud_sprites.py, then let Unity re-import Assets/Resources/UI/Hud.");
            }
            Cache[name] = sprite;
            return sprite;
        }
    }
}
