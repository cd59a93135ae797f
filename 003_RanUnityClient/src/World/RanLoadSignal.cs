using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Marks each world load's start and end and logs how long the load took. The loading cover's stages report within this span.
    /// </summary>
    public static class RanLoadSignal
    {
        private static bool loading;
        private static float startedAt;

        public static void Begin(int mapId)
        {
            loading = true;
            startedAt = Time.realtimeSinceStartup;
        }

        public static void Done(int mapId)
        {
            if (!loading) return;
            loading = false;
            Debug.Log($"[World] map {mapId} loaded in {Time.realtimeSinceStartup - startedAt:F1} s.");
            // The map is known now: the HUD's PK button follows its zone.
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.RefreshPkButtonForMap();
        }
    }
}
