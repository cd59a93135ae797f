using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The chat panel's height setting: three steps that the height button cycles through, kept in
    /// PlayerPrefs. Each step multiplies the layout's own panel height.
    /// </summary>
    public static class RanChatHeight
    {
        public const string Pref = "Ran_ChatHeight";
        private static readonly float[] Factors = { 1f, 1.6f, 2.2f };
        private static readonly string[] Captions = { "S", "M", "L" };

        public static int Step => Mathf.Clamp(PlayerPrefs.GetInt(Pref, 0), 0, Factors.Length - 1);

        /// <summary>The label of the height button: the current step.</summary>
        public static string Caption => Captions[Step];

        /// <summary>Moves to the next step, wrapping to the first after the last.</summary>
        public static void Next()
        {
            PlayerPrefs.SetInt(Pref, (Step + 1) % Factors.Length);
            PlayerPrefs.Save();
        }

        /// <summary>The panel height for the current step, never above maxHeight.</summary>
        public static float HeightFor(float baseHeight, float maxHeight)
        {
            float height = baseHeight * Factors[Step];
            return maxHeight > 0f ? Mathf.Min(height, maxHeight) : height;
        }
    }
}
