using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Drives the HUD's bonus-time gauge from <see cref="RanEventClient"/>: shown only while a bonus
    /// time runs for the character's level; in the charge phase the bar fills towards the buster,
    /// in the buster phase it drains, and the label counts the phase's time down. Refreshed on
    /// every bonus change and once a second.
    /// </summary>
    public static class RanBonusTimeGauge
    {
        private static Runner runner;
        private static bool hooked;
        private static bool phaseBuster;
        private static bool phaseKnown;
        /// <summary>The longest time left seen in the current phase, the bar's full length.</summary>
        private static int phaseSpan;

        public static void Refresh()
        {
            EnsureRunner();
            RanHudMobile hud = RanHudMobile.Instance;
            if (hud == null) return;
            bool on = RanEventClient.BonusActive;
            hud.SetBonusVisible(on);
            if (!on)
            {
                phaseKnown = false;
                return;
            }
            bool buster = RanEventClient.BusterRunning;
            int left = SecondsLeft();
            if (!phaseKnown || buster != phaseBuster)
            {
                phaseKnown = true;
                phaseBuster = buster;
                phaseSpan = left;
            }
            else if (left > phaseSpan) phaseSpan = left;
            float share = phaseSpan > 0 ? (float)left / phaseSpan : 0f;
            hud.SetBonusPhase(buster);
            hud.SetBonusGauge(buster ? share : 1f - share);
            string clock = string.Format("{0:00}:{1:00}", left / 60, left % 60);
            hud.SetBonusLabel(buster ? "<color=#FF8A6A>" + clock + "</color>" : clock);
        }

        /// <summary>Seconds left in the phase: the server's figure less the time since it came.</summary>
        private static int SecondsLeft()
        {
            float elapsed = Time.realtimeSinceStartup - RanEventClient.BonusStampedAt;
            return Mathf.Max(0, RanEventClient.BonusRemainSeconds - Mathf.FloorToInt(elapsed));
        }

        private static void EnsureRunner()
        {
            if (!hooked)
            {
                hooked = true;
                RanEventClient.Changed += Refresh;
            }
            if (runner != null) return;
            var go = new GameObject("RanBonusTimeGauge") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private float next;

            private void Update()
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 1f;
                Refresh();
            }
        }
    }
}
