using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The one rule that sizes the UI: the HUD is laid out for a 1920-wide screen and scaled by
    /// the width it gets; windows take the player's window-size option on top.
    /// </summary>
    public static class RanUiScale
    {
        /// <summary>Width of the screen the HUD layout is drawn for.</summary>
        public const float DesignWidth = 1920f;

        /// <summary>PlayerPrefs key of the window-size option (a multiplier, 1 = normal).</summary>
        public const string PrefWindowScale = "Ran_Opt_WindowScale";

        /// <summary>The player's window-size option, kept between 0.6 and 1.6.</summary>
        public static float WindowScale
        {
            get { return Mathf.Clamp(PlayerPrefs.GetFloat(PrefWindowScale, 1f), 0.6f, 1.6f); }
        }

        /// <summary>The HUD scale for a canvas of this width: 1 at 1920, never below 0.25.</summary>
        public static float HudScale(float width)
        {
            if (width <= 0f) return 1f;
            return Mathf.Max(0.25f, width / DesignWidth);
        }
    }
}
