using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The event menu's entry to the odd/even game. The game itself is RanGambleWindow, which
    /// owns the odd/even messages (9813-9815); from the menu it opens without a dealer NPC.
    /// </summary>
    public static class RanOddEvenWindow
    {
        /// <summary>Opens the odd/even game over the HUD, or closes it when it is open.</summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = RanHudWindows.Instance != null ? RanHudWindows.Instance.transform.parent : null;
            if (canvas == null) return;
            RanGambleWindow open = Object.FindAnyObjectByType<RanGambleWindow>();
            if (open != null && open.IsOpen) { open.Hide(); return; }
            RanGambleWindow.OpenFor(canvas, 0);
        }

        /// <summary>The odd/even messages are RanGambleWindow's; none is taken here.</summary>
        public static bool Handle(uint msgType, byte[] payload) => false;
    }
}
