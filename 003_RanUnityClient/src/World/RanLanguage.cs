using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The client's language setting. The UI is authored in Thai ("th"), which is the default;
    /// any other language ("en") reads its texts from the locale overlays under
    /// Resources/Locale/&lt;lang&gt;/. The choice is kept in PlayerPrefs, so it survives a restart.
    /// </summary>
    public static class RanLanguage
    {
        /// <summary>PlayerPrefs key of the chosen language code.</summary>
        public const string PrefKey = "Ran_Language";

        public const string Thai = "th";
        public const string English = "en";

        static string current;

        /// <summary>Raised after the language changes, so tables built in the old language drop their cache.</summary>
        public static event Action Changed;

        /// <summary>The active language code, read from PlayerPrefs on first use; Thai when none is saved.</summary>
        public static string Current
        {
            get
            {
                if (current == null)
                    current = Normalize(PlayerPrefs.GetString(PrefKey, Thai));
                return current;
            }
        }

        /// <summary>True while the active language is Thai, the language the texts are written in.</summary>
        public static bool IsThai
        {
            get { return Current == Thai; }
        }

        /// <summary>
        /// Switches the language and saves it. A change raises <see cref="Changed"/>; setting the
        /// active language again does nothing. An unknown code falls back to Thai.
        /// </summary>
        public static void Set(string lang)
        {
            string next = Normalize(lang);
            if (next == Current) return;
            current = next;
            PlayerPrefs.SetString(PrefKey, next);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>
        /// The Resources path of a locale overlay table for the active language, e.g.
        /// "Locale/en/uitext". Thai is the source language and has no overlay, so it gives null.
        /// </summary>
        public static string OverlayPath(string table)
        {
            if (IsThai || string.IsNullOrEmpty(table)) return null;
            return "Locale/" + Current + "/" + table;
        }

        static string Normalize(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return Thai;
            lang = lang.Trim().ToLowerInvariant();
            return lang == English ? English : Thai;
        }
    }
}
