using RanUnityClient.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The domination strip: while the player controls another body it says so with the time
    /// left, and a click on the ground orders the target there; while the player is the one
    /// controlled it says that instead.
    /// </summary>
    public sealed class RanDominateHud : MonoBehaviour
    {
        private RectTransform panel;
        private Text text;
        private int lastSecond = -1;

        public static RanDominateHud Create(RectTransform parent, float hudScale = 1f)
        {
            RanDominateClient.EnsureListening();
            var go = new GameObject("RanDominateHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var hud = go.AddComponent<RanDominateHud>();
            hud.panel = RanHudPanelText.Panel(rt, "Strip", new Vector2(0.5f, 1f), new Vector2(0f, -200f),
                new Vector2(460f, 44f), Mathf.Max(0.8f, hudScale), out hud.text);
            hud.panel.gameObject.SetActive(false);
            return hud;
        }

        private void Update()
        {
            RanDominateClient.EnsureListening();
            bool show = RanDominateClient.Active;
            if (panel.gameObject.activeSelf != show) { panel.gameObject.SetActive(show); lastSecond = -1; }
            if (!show) return;
            int secs = Mathf.CeilToInt(RanDominateClient.SecondsLeft);
            if (secs != lastSecond)
            {
                lastSecond = secs;
                text.text = RanDominateClient.Role == RanDominateClient.RoleController
                    ? Tr.F("กำลังควบคุมเป้าหมาย · เหลือ {0} วินาที", secs)
                    : Tr.F("<color=#FF6A5A>ถูกควบคุม</color> · เหลือ {0} วินาที", secs);
            }
            // The controller orders by clicking the ground.
            if (RanDominateClient.Role == RanDominateClient.RoleController && Mouse.current != null
                && Mouse.current.leftButton.wasPressedThisFrame && RanLandAim.TryPointUnderCursor(out Vector3 at))
                RanDominateClient.SendMove(at);
        }
    }
}
