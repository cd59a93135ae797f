using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// How this client treats the payment/top-up surface: Android and iOS hide
    /// it, desktop (editor/standalone) shows it.
    /// </summary>
    public static class RanPlatformRules
    {
        /// <summary>True on the platforms that do not present the
        /// real-money surface at all (Android and iOS).</summary>
        public static bool HideTopup
        {
            get
            {
                RuntimePlatform p = Application.platform;
                // Every other platform, including the editor and standalone players, returns false
                // and shows the surface.
                return p == RuntimePlatform.Android || p == RuntimePlatform.IPhonePlayer;
            }
        }

        /// <summary>
        /// Whether a web navigation to this URL is itself a payment or top-up
        /// page, judged from the URL alone.
        /// </summary>
        public static bool IsTopupUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // Lower-cased so "TopUp" matches. This is a plain substring test, so e.g. "/useragent"
            // also counts because it contains "agent".
            string u = url.ToLowerInvariant();
            return u.Contains("topup") || u.Contains("top-up")
                || u.Contains("/account") || u.Contains("payment")
                || u.Contains("promptpay") || u.Contains("stripe") || u.Contains("agent");
        }
    }
}
