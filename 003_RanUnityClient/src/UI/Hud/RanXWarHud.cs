/*
 * Draws a top-centre strip for the cross-server war from RanXWarClient's static state. Ensure
 * makes the strip once under RanHudMobile's transform and keeps it in a static instance, which
 * OnDestroy clears. Update follows InWar to show or hide the panel. While the panel is shown,
 * Update rebuilds the whole text at most every half second: a headline picked by the war state,
 * then one line per side.
 */
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The cross-server war strip: the two worlds with their players and pillars, and the clock
    /// of the phase (ready, fighting) or the winner when it is over. Built on the HUD the first
    /// time the war's state arrives; shown only while the war runs.
    /// </summary>
    public sealed class RanXWarHud : MonoBehaviour
    {
        private static RanXWarHud instance;

        private RectTransform panel;
        private Text text;
        private float nextDraw;

        /// <summary>Builds the strip under the HUD once; later calls do nothing.</summary>
        public static void Ensure()
        {
            // Ensure returns without building while no HUD exists, so a later call can still build
            // the strip.
            if (instance != null) return;
            RanHudMobile hud = RanHudMobile.Instance;
            if (hud == null) return;
            var parent = hud.transform as RectTransform;
            var go = new GameObject("RanXWarHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            instance = go.AddComponent<RanXWarHud>();
            // Built at a fixed scale of 1 under the child name "Strip".
            instance.panel = RanHudPanelText.Panel(rt, "Strip", new Vector2(0.5f, 1f), new Vector2(0f, -70f),
                new Vector2(560f, 90f), 1f, out instance.text, 17);
            instance.panel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Update()
        {
            bool show = RanXWarClient.InWar;
            // Resetting nextDraw on every show or hide makes the first visible frame draw at once.
            if (panel.gameObject.activeSelf != show) { panel.gameObject.SetActive(show); nextDraw = 0f; }
            if (!show || Time.unscaledTime < nextDraw) return;
            nextDraw = Time.unscaledTime + 0.5f;
            var sb = new StringBuilder();
            switch (RanXWarClient.State)
            {
                // Ready counts down to StartUnix and Start counts down to EndUnix, both formatted
                // by Clock.
                case RanXWarClient.XState.Ready: sb.Append(Tr.F("สงครามข้ามเซิร์ฟ · เริ่มใน {0}", RanXWarClient.Clock(RanXWarClient.StartUnix))); break;
                case RanXWarClient.XState.Start: sb.Append(Tr.F("สงครามข้ามเซิร์ฟ · เหลือ {0}", RanXWarClient.Clock(RanXWarClient.EndUnix))); break;
                case RanXWarClient.XState.Done:
                    // WinnerWorld -1 is a draw and 0 or above names the winning world. Any other
                    // negative value gives the plain "ended" headline.
                    sb.Append(RanXWarClient.WinnerWorld == -1 ? Tr.T("สงครามจบ · เสมอ")
                        : RanXWarClient.WinnerWorld >= 0 ? Tr.F("สงครามจบ · {0} ชนะ", RanXWarClient.WorldName(RanXWarClient.WinnerWorld))
                        : Tr.T("สงครามจบ"));
                    break;
                default: sb.Append(Tr.T("สงครามข้ามเซิร์ฟ")); break;
            }
            for (int i = 0; i < RanXWarClient.Sides.Length; i++)
            {
                RanXWarClient.Side side = RanXWarClient.Sides[i];
                // Each side gets its own line. The side at MySide is drawn in light blue and every
                // other side in red, followed by its world name and its player and pillar counts.
                bool mine = i == RanXWarClient.MySide;
                sb.Append('\n').Append(mine ? "<color=#7FD1FF>" : "<color=#FF8A7A>")
                  .Append(RanXWarClient.WorldName(side.World)).Append("</color> ")
                  .Append(Tr.F("ผู้เล่น {0} · เสา {1}", side.Players, side.Pillars));
            }
            text.text = sb.ToString();
        }
    }
}
