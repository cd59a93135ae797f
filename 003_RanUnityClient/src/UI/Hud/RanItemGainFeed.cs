/*
 * Shows short lines naming items that have just arrived in the bag. Attach puts a text box under
 * root, anchored bottom-centre. OnEnable and OnDisable tie OnItemsChanged to
 * GameSession.ItemsChanged. Each change totals the bag per (MainId, SubId), compares the totals
 * with the previous ones and adds a line for every increase. Update drops lines whose time has
 * passed, and Redraw joins the remaining lines into the label.
 */
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A short feed above the bottom strip naming the items the bag has just gained ("+3 Potion").
    /// It compares the bag's counts per item before and after each bag update; the first bag of a
    /// session is only taken as the starting point. Each line stays a few seconds.
    /// </summary>
    public sealed class RanItemGainFeed : MonoBehaviour
    {
        /// <summary>
        /// At most four lines show at once, each for 3.5 seconds.
        /// </summary>
        private const int MaxLines = 4;
        private const float LineSeconds = 3.5f;

        private struct Line
        {
            public string Text;
            public float Until;
        }

        private readonly List<Line> lines = new List<Line>();
        /// <summary>
        /// Totals are keyed by the (MainId, SubId) pair, so several stacks of one item add up to a
        /// single count.
        /// </summary>
        private readonly Dictionary<(int, int), int> lastCounts = new Dictionary<(int, int), int>();
        private readonly StringBuilder builder = new StringBuilder();
        private bool haveBaseline;
        /// <summary>
        /// The character the baseline belongs to; a different ChaNum starts a new baseline instead
        /// of reporting a gain.
        /// </summary>
        private int baselineChaNum;
        private Text label;

        public static RanItemGainFeed Attach(RectTransform root, Font font, float scale)
        {
            if (root == null) return null;
            var go = new GameObject("ItemGainFeed", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // A scale of zero or less is treated as 1.
            float s = scale > 0f ? scale : 1f;
            // Example: at scale 0.5 the feed sits 130 units above the bottom edge and is 260×75.
            rt.anchoredPosition = new Vector2(0f, 260f * s);
            rt.sizeDelta = new Vector2(520f * s, 150f * s);
            var text = go.GetComponent<Text>();
            text.font = font;
            // The font never goes below 8; scale 0.3 gives 6.6, which rounds to 7 and is raised to
            // 8.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(22f * s));
            text.alignment = TextAnchor.LowerCenter;
            text.color = new Color(0.70f, 1f, 0.70f);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.supportRichText = true;
            text.raycastTarget = false;
            text.text = string.Empty;
            var feed = go.AddComponent<RanItemGainFeed>();
            feed.label = text;
            return feed;
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled feed from
            // counting bag updates.
            GameSession.ItemsChanged += OnItemsChanged;
        }

        private void OnDisable()
        {
            GameSession.ItemsChanged -= OnItemsChanged;
        }

        private void OnItemsChanged()
        {
            var counts = new Dictionary<(int, int), int>();
            IReadOnlyList<GameSession.OwnedItem> bag = GameSession.Bag;
            for (int i = 0; i < bag.Count; i++)
            {
                var key = (bag[i].MainId, bag[i].SubId);
                counts.TryGetValue(key, out int n);
                // Every entry counts as at least one item, so stacks of 5, 3 and 0 of one item
                // total 9.
                counts[key] = n + Mathf.Max(1, bag[i].Count);
            }
            // A new character's first bag is where counting starts, not a gain.
            if (!haveBaseline || baselineChaNum != GameSession.ChaNum)
            {
                haveBaseline = true;
                baselineChaNum = GameSession.ChaNum;
            }
            else
            {
                // Only increases are reported; for example, 8 before and 11 now gives "+3", an
                // item missing before counts from 0, and drops or removals add nothing.
                foreach (KeyValuePair<(int, int), int> kv in counts)
                {
                    lastCounts.TryGetValue(kv.Key, out int before);
                    if (kv.Value > before) Add(kv.Key.Item1, kv.Key.Item2, kv.Value - before);
                }
            }
            // lastCounts is replaced as a whole, so an item that left the bag counts from 0 again
            // if it returns.
            lastCounts.Clear();
            foreach (KeyValuePair<(int, int), int> kv in counts) lastCounts[kv.Key] = kv.Value;
        }

        private void Add(int mainId, int subId, int gained)
        {
            RanItemTable.Item item = RanItemTable.Get(mainId, subId);
            // Items missing from RanItemTable are named by their ids as "main/sub".
            string name = item != null && !string.IsNullOrEmpty(item.Name) ? item.Name : mainId + "/" + subId;
            // A single item reads "+ Name" and more read "+3 Name"; unscaled time keeps lines
            // expiring even when the time scale is changed.
            lines.Add(new Line { Text = gained > 1 ? "+" + gained + " " + name : "+ " + name, Until = Time.unscaledTime + LineSeconds });
            // A fifth line pushes out the oldest.
            if (lines.Count > MaxLines) lines.RemoveAt(0);
            Redraw();
        }

        private void Update()
        {
            if (lines.Count == 0) return;
            int before = lines.Count;
            lines.RemoveAll(l => l.Until <= Time.unscaledTime);
            // The label is rebuilt only when some line actually expired.
            if (lines.Count != before) Redraw();
        }

        private void Redraw()
        {
            if (label == null) return;
            // One StringBuilder is reused for every redraw.
            builder.Length = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (builder.Length > 0) builder.Append('\n');
                builder.Append(lines[i].Text);
            }
            label.text = builder.ToString();
        }
    }
}
