using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The game's message texts (gameintext): window texts, notices and feedback lines, by key and
    /// line index.
    /// </summary>
    public static class RanGameText
    {
        static readonly RanStringTable Table = new RanStringTable(
            "Data/gameintext", "Data/gameintext_override");

        /// <summary>The line of the key; the key itself when it is missing, so callers can tell.</summary>
        public static string Get(string key, int index = 0) { return Table.Get(key, index) ?? key; }

        /// <summary>How many lines the key holds; 0 when it is missing.</summary>
        public static int LineCount(string key) { return Table.LineCount(key); }
    }
}
