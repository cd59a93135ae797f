using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-character wishlist — a LOCAL list of item definitions the player cares about, kept across sessions in PlayerPrefs.
    /// It stores (mid, sid) pairs only; item names/icons are read from the item table.
    /// </summary>
    public static class RanWishList
    {
        public const int Capacity = 60;

        public static event Action Changed;

        /// <summary>Definition rows for this character in insertion order, loaded once per character and cached. The oldest falls off past Capacity.</summary>
        public static IReadOnlyList<(int mid, int sid)> Rows { get { EnsureLoaded(); return rows; } }
        public static bool Contains(int mid, int sid) { EnsureLoaded(); return rows.Contains((mid, sid)); }

        public static bool Toggle(int mid, int sid)
        {
            EnsureLoaded();
            bool on;
            // An existing pair is removed, not moved. Toggling it on again appends it at the end.
            if (rows.Remove((mid, sid))) { on = false; }
            else
            {
                // At 60 rows, adding one drops index 0, which is the oldest entry.
                if (rows.Count >= Capacity) { rows.RemoveAt(0); }
                rows.Add((mid, sid));
                on = true;
            }
            Save();
            Changed?.Invoke();
            return on;
        }

        public static void Remove(int mid, int sid)
        {
            EnsureLoaded();
            if (rows.Remove((mid, sid))) { Save(); Changed?.Invoke(); }
        }

        private static string Key { get { return "Ran_Wish_" + GameSession.ChaNum; } }

        private static void EnsureLoaded()
        {
            // The cache is keyed by ChaNum, so a character switch reloads on the next access. The
            // initial -1 forces the first load.
            if (loadedFor == GameSession.ChaNum) { return; }
            loadedFor = GameSession.ChaNum;
            rows.Clear();
            // Stored as "mid:sid;" pairs. Malformed pairs are skipped silently.
            foreach (string pair in PlayerPrefs.GetString(Key, string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = pair.IndexOf(':');
                // colon > 0 requires a non-empty mid before the colon.
                if (colon > 0 && int.TryParse(pair.Substring(0, colon), out int mid) && int.TryParse(pair.Substring(colon + 1), out int sid))
                {
                    rows.Add((mid, sid));
                }
            }
        }

        private static void Save()
        {
            var list = new System.Text.StringBuilder();
            foreach ((int mid, int sid) in rows)
            {
                list.Append(mid).Append(':').Append(sid).Append(';');
            }
            PlayerPrefs.SetString(Key, list.ToString());
            PlayerPrefs.Save();
        }

        private static readonly List<(int mid, int sid)> rows = new List<(int mid, int sid)>();
        private static int loadedFor = -1;
    }
}
