using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Tells the player why an input was refused, as a HUD notice. The same line is not repeated
    /// within <see cref="RepeatGap"/> seconds, so a held button does not flood the screen; the
    /// detail goes to the log only.
    /// </summary>
    public static class RanInputBlockNotice
    {
        public const float RepeatGap = 2f;
        private static string lastLine;
        private static float lastAt = -99f;

        public static void Say(string line, string detail)
        {
            if (string.IsNullOrEmpty(line)) return;
            float now = Time.unscaledTime;
            if (line == lastLine && now - lastAt < RepeatGap) return;
            lastLine = line;
            lastAt = now;
            if (!string.IsNullOrEmpty(detail)) Debug.Log($"[Input] refused: {line} ({detail})");
            RanHudMobile.Instance?.ShowNotice(line);
        }
    }
}
