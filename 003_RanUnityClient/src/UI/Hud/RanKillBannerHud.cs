/*
 * Shows a large banner near the top centre when the local player kills someone or is killed, and
 * keeps the player's kill streak. Push is the entry point. It needs a character (ChaNum not 0) and
 * a parent, creates the single banner on first use, and routes a kill of another character to
 * OnKill and the player's own death to OnDeath. Other players' kills change nothing. Show restarts
 * the timer, and Update holds the banner fully visible and then fades it.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The big line across the top-centre when the player kills or is killed: "You slew X",
    /// with the running streak ("Double kill", ...) and who ended it. Counts the player's own
    /// streak from the kills it is told about.
    /// </summary>
    public sealed class RanKillBannerHud : MonoBehaviour
    {
        /// <summary>
        /// The banner is fully visible for 2.6 seconds and then fades over 0.4 seconds.
        /// </summary>
        private const float ShowSeconds = 2.6f;
        private const float FadeSeconds = 0.4f;
        /// <summary>Kills within this many seconds of each other chain into a multi-kill.</summary>
        private const float ChainSeconds = 10f;

        /// <summary>
        /// The one banner that every Push uses, whichever parent is passed later.
        /// </summary>
        private static RanKillBannerHud instance;

        /// <summary>The player's kills since the last death.</summary>
        public static int Streak { get; private set; }

        private Text line;
        private Text sub;
        private CanvasGroup group;
        /// <summary>
        /// The -100 starting values make the first kill start a new chain and keep the banner
        /// hidden until Show runs.
        /// </summary>
        private float shownAt = -100f;
        /// <summary>
        /// Multi-kill count within the ChainSeconds window, which sets the headline word.
        /// </summary>
        private int chain;
        private float lastKillAt = -100f;

        public static void Push(Transform parent, int killerChaNum, int victimChaNum, int classKiller, int classKilled,
            int schoolKiller, int schoolKilled, string killerName, string victimName)
        {
            int me = GameSession.ChaNum;
            if (me == 0 || parent == null) return;
            RanKillBannerHud h = Ensure(parent);
            // Killing yourself goes to OnDeath with no killer name, so the banner reads as a plain
            // death.
            if (killerChaNum == me && victimChaNum != me) h.OnKill(victimName);
            else if (victimChaNum == me) h.OnDeath(killerChaNum == me ? null : killerName);
        }

        private static RanKillBannerHud Ensure(Transform parent)
        {
            if (instance != null) return instance;
            var go = new GameObject("RanKillBannerHud", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent, false);
            instance = go.AddComponent<RanKillBannerHud>();
            instance.Build();
            return instance;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Build()
        {
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -150f);
            rt.sizeDelta = new Vector2(720f, 90f);
            group = GetComponent<CanvasGroup>();
            // The banner never blocks pointer input and starts fully transparent.
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 0f;
            Font font = RanFont.Main;
            line = RanKillFeedArt.Label(rt, "Line", font, 34, RanKillFeedArt.Gold, TextAnchor.MiddleCenter);
            line.rectTransform.sizeDelta = new Vector2(720f, 50f);
            line.rectTransform.anchoredPosition = new Vector2(0f, 16f);
            line.fontStyle = FontStyle.Bold;
            sub = RanKillFeedArt.Label(rt, "Sub", font, 20, Color.white, TextAnchor.MiddleCenter);
            sub.rectTransform.sizeDelta = new Vector2(720f, 30f);
            sub.rectTransform.anchoredPosition = new Vector2(0f, -24f);
        }

        private void OnKill(string victim)
        {
            float now = Time.unscaledTime;
            // Example: kills at 5 s, 12 s and 30 s give chains 1, 2 and 1, because 18 s passed
            // before the third kill.
            chain = now - lastKillAt <= ChainSeconds ? chain + 1 : 1;
            lastKillAt = now;
            Streak++;
            line.color = RanKillFeedArt.Gold;
            // A chain of 1 has no word, so the headline names the victim; from 2 up the multi-kill
            // word replaces it.
            line.text = ChainWord(chain) ?? Tr.F("คุณล้ม {0}", victim ?? "?");
            // From a streak of 3 the sub-line shows the streak count; otherwise a multi-kill shows
            // the victim there, and a single kill leaves it empty.
            sub.text = Streak >= 3 ? Tr.F("ฆ่าติดกัน {0} คน", Streak) : (chain > 1 ? Tr.F("คุณล้ม {0}", victim ?? "?") : string.Empty);
            Show();
        }

        private void OnDeath(string killer)
        {
            // The old streak is read before the reset so the sub-line can report what was lost.
            int ended = Streak;
            Streak = 0;
            chain = 0;
            line.color = new Color(1f, 0.45f, 0.4f);
            line.text = killer != null ? Tr.F("{0} ล้มคุณ", killer) : Tr.T("คุณตาย");
            sub.text = ended >= 3 ? Tr.F("สตรีคฆ่าติดกัน {0} คนจบลง", ended) : string.Empty;
            Show();
        }

        private static string ChainWord(int n)
        {
            switch (n)
            {
                case 2: return Tr.T("ดับเบิลคิล!");
                case 3: return Tr.T("ทริปเปิลคิล!");
                case 4: return Tr.T("ควอดราคิล!");
                // Five kills and more all share the last word; 1 or fewer give null.
                default: return n >= 5 ? Tr.T("เพนตาคิล!") : null;
            }
        }

        private void Show()
        {
            shownAt = Time.unscaledTime;
            // Moving the banner to the last sibling draws it above its siblings.
            transform.SetAsLastSibling();
            group.alpha = 1f;
        }

        private void Update()
        {
            float t = Time.unscaledTime - shownAt;
            // Once the fade is over, alpha is set to 0 and then left alone.
            if (t > ShowSeconds + FadeSeconds) { if (group.alpha != 0f) group.alpha = 0f; return; }
            // Example: 2.8 s after Show, alpha is 1 - 0.2 / 0.4 = 0.5.
            group.alpha = t <= ShowSeconds ? 1f : 1f - (t - ShowSeconds) / FadeSeconds;
        }
    }
}
