using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// The automatic-sale pass card (MId 900, SId 0..2).
    ///
    /// While it stays in the bag and has time left, RanAutoSell sells matching junk during
    /// the bot's hunt.
    /// </summary>
    public static class RanAutoSellPass
    {
        public const int MainId    = 900;
        public const int FirstSubId = 0;
        public const int LastSubId  = 2;

        /// <summary>
        /// Whether the item is one of the auto-sale pass cards.
        /// </summary>
        public static bool IsCard(int mainId, int subId)
        {
            // Both ends are inclusive: SubIds 0, 1 and 2.
            return mainId == MainId && subId >= FirstSubId && subId <= LastSubId;
        }

        /// <summary>
        /// Seconds left on the longest-lived pass this character carries, or 0 when there is none.
        ///
        /// BornTime is when the time limit began; PeriodEx adds what extending it added.
        /// </summary>
        public static long RemainingSeconds()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long best = 0;
            var bag = GameSession.Bag;
            if (bag != null)
                foreach (var owned in bag)
                {
                    if (!IsCard(owned.MainId, owned.SubId)) continue;
                    // A card whose time limit has not started is skipped.
                    if (owned.BornTime <= 0) continue;
                    var def = RanItemTable.Get(owned.MainId, owned.SubId);
                    if (def == null || !def.IsTimeLimit || def.TimeLimitSec <= 0)
                        continue;
                    // Example: BornTime 1000, limit 3600, PeriodEx 600 and now 4000 leave 1200
                    // seconds.
                    long left = owned.BornTime + def.TimeLimitSec + owned.PeriodEx - now;
                    if (left > best) best = left;
                }
            // Expired cards give a negative result and never beat 0, so none left reads as 0.
            return best;
        }

        /// <summary>
        /// Scans the bag every time it is read.
        /// </summary>
        public static bool Active => RemainingSeconds() > 0;

        /// <summary>How the remaining time reads in the bot window.</summary>
        public static string RemainingText(long seconds)
        {
            if (seconds <= 0) return Tr.T("หมดอายุแล้ว");
            long hours = seconds / 3600;
            long minutes = (seconds % 3600) / 60;
            // Example: 90061 seconds reads as 25 h 1 min; 180000 seconds is 50 h, so it reads as 2
            // days 2 h.
            if (hours < 48) return Tr.F("เหลือ {0} ชม. {1} นาที", hours, minutes);
            return Tr.F("เหลือ {0} วัน {1} ชม.", hours / 24, hours % 24);
        }
    }
}
