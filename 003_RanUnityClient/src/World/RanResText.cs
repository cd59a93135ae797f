/*
 * Returns the text of a Resources text asset, with any rows listed for that path in Extra appended
 * after it. Load is the only reader of Extra and builds a new string on every call; nothing is
 * cached.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Loads a Resources text asset and appends extra rows for entries the shipped data lacks,
    /// one table per index. A row already present in the asset is not appended again.
    /// </summary>
    public static class RanResText
    {
        // Extra rows per Resources path, in each index's own row format.
        private static readonly Dictionary<string, string[]> Extra = new Dictionary<string, string[]>
        {
            { "World/map-wld", new[] { "401|bersekwoe" } },
            { "World/map-axis", new[] { "401|w_bersekwoe|berserk1|3267|-1438|3267|-1633|1024|1024" } },
            { "World/map-sky", new[] { "bersekwoe|1|0|1|89,135,179|60,60,94|1720.0|3770.0|0" } },
            { "World/map-sun", new[] { "401|noon|-0.333333,-0.666667,0.666667|1,1,1|0.4,0.4,0.4",
                                       "401|night|-0.333333,-0.666667,0.666667|1,1,1|0.4,0.4,0.4" } },
            { "World/map-names", new[] { "401|ลานศึกผู้รอด" } },
            { "World/map-names-en", new[] { "401|Survivor Arena" } },
            { "World/map-gates", new[] {
                "401|0|1|195,165.18,0|175,145.18,-20|215,185.18,20|0:0",
                "201|2|3|91.1234,40.3,-561.758|67.1234,20.3,-585.758|107.123,60.3,-545.758|211:8",
                "201|3|3|-92.9775,40.3,-563.459|-116.978,20.3,-587.459|-76.9775,60.3,-547.459|211:9",
                "211|8|3|-638.566,0.3,-777.518|-662.566,-19.7,-801.518|-622.566,20.3,-761.518|201:6",
                "211|9|3|647.096,0.3,-778.161|623.096,-19.7,-802.161|663.096,20.3,-762.161|201:6",
                "202|2|3|91.1234,40.3,-561.758|67.1234,20.3,-585.758|107.123,60.3,-545.758|212:8",
                "202|3|3|-92.9775,40.3,-563.459|-116.978,20.3,-587.459|-76.9775,60.3,-547.459|212:9",
                "212|8|3|-638.566,0.3,-777.518|-662.566,-19.7,-801.518|-622.566,20.3,-761.518|202:6",
                "212|9|3|647.096,0.3,-778.161|623.096,-19.7,-802.161|663.096,20.3,-762.161|202:6",
                "203|2|3|91.1234,40.3,-561.758|67.1234,20.3,-585.758|107.123,60.3,-545.758|213:8",
                "203|3|3|-92.9775,40.3,-563.459|-116.978,20.3,-587.459|-76.9775,60.3,-547.459|213:9",
                "213|8|3|-638.566,0.3,-777.518|-662.566,-19.7,-801.518|-622.566,20.3,-761.518|203:6",
                "213|9|3|647.096,0.3,-778.161|623.096,-19.7,-802.161|663.096,20.3,-762.161|203:6",
            } },
        };

        /// <summary>
        /// Returns null only when the asset is missing and the path has no extras; with extras, a
        /// missing asset yields just the extra rows.
        /// </summary>
        public static string Load(string path)
        {
            TextAsset asset = Resources.Load<TextAsset>(path);
            string text = asset != null ? asset.text : null;
            if (!Extra.TryGetValue(path, out string[] extra))
            {
                return text;
            }
            var sb = new StringBuilder(text ?? string.Empty);
            foreach (string line in extra)
            {
                // Presence is a plain substring test against the whole asset text, so a row counts
                // as present wherever it appears.
                if (text != null && text.Contains(line))
                {
                    continue; // the asset already holds this row
                }
                // Keeps each appended row on its own line: text "a|b" plus row "x" becomes
                // "a|b\nx\n".
                if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
                {
                    sb.Append('\n');
                }
                sb.Append(line).Append('\n');
            }
            return sb.ToString();
        }
    }
}
