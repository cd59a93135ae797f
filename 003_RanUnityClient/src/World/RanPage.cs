/*
 * Exposes page-level settings as static members, most of them fixed. Platform flags are false,
 * memory probes return 0 or -1, and the mark, telemetry and reload hooks do nothing. Bundle
 * directory and build id come from RanPatchClient, and ManifestName is derived from that
 * directory. RanPartyOption stores three loot-option indices with their constants, a default,
 * field-by-field equality and localized option words from RanGameWord.
 */
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Page settings: bundle directory, content mode and page hooks, all with
    /// fixed defaults here.
    /// </summary>
    public static class RanPage
    {
        public const string DefaultBundleDir = "bundles/";

        public const string ModeFull = "full";
        public const string ModeLite = "lite";

        public static bool IsAppleMobile => false;

        public static bool IsIPad => false;
        public static bool IsTouchDevice => false;

        public static string BuildId => RanPatchClient.Build;

        /// <summary>Loader mark; no-op here.</summary>
        public static void Mark(string msg) { }

        public static int HeapMB { get { return 0; } }
        public static bool SplitLayout { get { return true; } }
        public static string GovCfgJson { get { return "null"; } }

        public static string SelfTestJson { get { return "null"; } }
        public static bool Recovery { get { return false; } }

        /// <summary>
        /// Each probe reports -1 here.
        /// </summary>
        public static int GpuMB() { return -1; }
        public static int UsedHeapMB() { return -1; }
        public static int PreGrow(int targetMB) { return -1; }

        /// <summary>Telemetry hook; no-op here.</summary>
        public static void Tele(string json) { }

        /// <summary>Page reload hook; no-op here.</summary>
        public static void Reload(string reason) { }

        public static string BundleDir
        {
            get { return RanPatchClient.BundleDir; }
        }

        // Always full; kept as a mode so callers can branch on it.
        public static string ContentMode { get { return ModeFull; } }

        /// <summary>
        /// Always false, since ContentMode is fixed at full.
        /// </summary>
        public static bool IsLite { get { return ContentMode == ModeLite; } }

        // Last folder name of the bundle directory, or "bundles" if there is none.
        public static string ManifestName
        {
            get
            {
                // e.g. "cdn/bundles/" becomes "cdn/bundles", the last slash gives "bundles"; a
                // directory of "/" trims to empty and falls back to "bundles".
                string dir = BundleDir.TrimEnd('/');
                int slash = dir.LastIndexOf('/');
                string name = slash >= 0 ? dir.Substring(slash + 1) : dir;
                return name.Length > 0 ? name : "bundles";
            }
        }

        private static string NormalizeDir(string dir)
        {
            // Backslashes become forward slashes, so "a\b" returns "a/b/"; null, blank or "/" fall
            // back to the default directory.
            dir = (dir ?? string.Empty).Trim().Replace('\\', '/');
            if (dir.Length == 0 || dir == "/")
            {
                return DefaultBundleDir;
            }

            return dir.EndsWith("/") ? dir : dir + "/";
        }

        private static string NormalizeMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim().ToLowerInvariant();
            // Lower-cased and trimmed, with an empty value mapping to full.
            return mode.Length != 0 ? mode : ModeFull;
        }
    }

    /// <summary>
    /// Party loot options: item distribution, money distribution and item filter.
    /// </summary>
    public struct RanPartyOption
    {
        public const int ItemDefault = 0;
        public const int ItemFree = 1;
        public const int ItemLeader = 2;
        public const int ItemRound = 3;
        public const int ItemLeaderShare = 4;
        public const int ItemDice = 5;
        /// <summary>
        /// Count of item options, one past the last value.
        /// </summary>
        public const int ItemNSize = 6;

        public const int MoneyDefault = 0;
        public const int MoneyFree = 1;
        public const int MoneyLeader = 2;
        public const int MoneyEqual = 3;
        /// <summary>
        /// Count of money options, one past the last value.
        /// </summary>
        public const int MoneyNSize = 4;

        public const int FilterAll = 0;
        public const int FilterMidToHigh = 1;
        public const int FilterHigh = 2;
        public const int FilterHighest = 3;
        /// <summary>
        /// Count of filter levels, one past the last value.
        /// </summary>
        public const int FilterNSize = 4;

        public int Item;
        public int Money;
        public int Filter;

        public RanPartyOption(int item, int money, int filter)
        {
            Item = item;
            Money = money;
            Filter = filter;
        }

        // Default: free item pickup, free money split, mid-to-high filter.
        public static RanPartyOption Default => new(ItemFree, MoneyFree, FilterMidToHigh);

        public bool Equals(RanPartyOption o)
        {
            // Options are equal only when all three fields match.
            return Item == o.Item && Money == o.Money && Filter == o.Filter;
        }

        /// <summary>
        /// Passes the key and the current Item value to RanGameWord to get the display text;
        /// MoneyWord does the same for Money.
        /// </summary>
        public string ItemWord => RanGameWord.Get("PARTY_MODAL_ITEM_OPTION", Item);
        public string MoneyWord => RanGameWord.Get("PARTY_MODAL_MONEY_OPTION", Money);
    }
}
