using System.Collections.Generic;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Looks up client text in the active locale, by table and key, and maps
    /// creature names to their form in the active language through the
    /// "crownames" locale overlay.
    /// </summary>
    public static partial class RanLocaleText
    {
        private static bool hooked;

        /// <summary>
        /// Cache of loaded tables, keyed by table name.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> cache =
            new Dictionary<string, Dictionary<string, string>>();

        [System.Serializable] class Entry { public string key; public string[] lines; }
        [System.Serializable] class File { public Entry[] entries; }

        /// <summary>The key's text in the active locale, or <paramref name="fallback"/>
        /// when the table or the line is missing.</summary>
        public static string Of(string table, string key, string fallback)
        {
            var t = Table(table);
            // TryGetValue throws on a null key, so a null key takes the fallback like a missing
            // table or line.
            return t != null && key != null && t.TryGetValue(key, out string text)
                ? text : fallback;
        }

        static Dictionary<string, string> crowNameMap;
        static bool crowNameLoaded;

        /// <summary>A creature name's form in the active language. A miss returns
        /// the input unchanged.</summary>
        public static string CrowName(string thaiName)
        {
            // Thai names are the source form, so they and null or empty input return without
            // loading the overlay.
            if (RanLanguage.IsThai || string.IsNullOrEmpty(thaiName)) return thaiName;
            if (!crowNameLoaded)
            {
                // Set before loading so a missing or unparsable overlay is not retried on every
                // call; the map then stays null and every name comes back unchanged until the
                // language changes.
                crowNameLoaded = true;
                // On a language switch the overlay changes and this map must load again.
                RanLanguage.Changed += delegate { crowNameLoaded = false; crowNameMap = null; };
                var ta = Resources.Load<TextAsset>(RanLanguage.OverlayPath("crownames"));
                if (ta != null)
                {
                    var all = RanJson.Obj(RanJson.Parse(ta.text));
                    if (all != null)
                    {
                        crowNameMap = new Dictionary<string, string>();
                        foreach (var kv in all)
                        {
                            var s = kv.Value as string;                  // only string values; anything else is not a name
                            // Empty translations are skipped, so those names come back in their
                            // input form.
                            if (!string.IsNullOrEmpty(s)) crowNameMap[kv.Key] = s;
                        }
                    }
                }
            }
            if (crowNameMap != null && crowNameMap.TryGetValue(thaiName, out var en)) return en;
            return thaiName;                                             // no entry -> unchanged
        }
    }
}
