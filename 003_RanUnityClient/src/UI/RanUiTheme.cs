using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Per-window look defaults. A builder sets <see cref="Scope"/> (its class name, or "HUD")
    /// while it builds, and the helpers give the font size and colours for that scope. The
    /// player's text-size option scales every font.
    /// </summary>
    public static class RanUiTheme
    {
        /// <summary>PlayerPrefs key of the text-size option (a multiplier, 1 = normal).</summary>
        public const string PrefFontScale = "Ran_Opt_FontScale";

        /// <summary>The window (or HUD part) being built; null outside a build.</summary>
        public static string Scope;

        /// <summary>A font size scaled by the text-size option, never below 8.</summary>
        public static int Font(int size)
        {
            float scale = Mathf.Clamp(PlayerPrefs.GetFloat(PrefFontScale, 1f), 0.75f, 1.5f);
            return Mathf.Max(8, Mathf.RoundToInt(size * scale));
        }

        /// <summary>The text colour for the scope; the designed colour is kept.</summary>
        public static Color TextColor(Color designed) { return designed; }

        /// <summary>The button face colour for the scope; the designed colour is kept.</summary>
        public static Color ButtonColor(Color designed) { return designed; }

        /// <summary>The panel plate colour for the scope; the designed colour is kept.</summary>
        public static Color PlateColor(Color designed) { return designed; }
    }
}
