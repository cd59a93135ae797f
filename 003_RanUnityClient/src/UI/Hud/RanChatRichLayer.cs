using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Sits on one segment of the chat log and makes parts of its text tappable: an item link
    /// shows the item, a speaker's name opens the player menu, the rest of another player's line
    /// opens the line's menu (report, block). A tap on nothing raises <see cref="MissedTap"/>.
    /// The model is the segment's text without tags, with spans in characters of that text.
    /// </summary>
    public sealed class RanChatRichLayer : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>A tappable stretch of the segment's plain text.</summary>
        public struct Span
        {
            public int Start;
            public int Len;
            /// <summary>The whole line of another player.</summary>
            public bool IsLine;
            /// <summary>An item link; otherwise (and not IsLine) a speaker's name.</summary>
            public bool IsItem;
            /// <summary>The text the span must still cover; empty to skip the check.</summary>
            public string Expect;
            public RanChatLineMeta Meta;
            public RanChatLineMeta.Chip Chip;
        }

        /// <summary>Called when a tap hits no span.</summary>
        public Action MissedTap;

        private readonly List<Span> spans = new List<Span>();
        private readonly List<(int Index, int Cp)> emoji = new List<(int Index, int Cp)>();
        private string plain = string.Empty;
        private Text text;

        public string Plain => plain;
        public IReadOnlyList<(int Index, int Cp)> Emoji => emoji;

        private void Awake()
        {
            text = GetComponent<Text>();
        }

        /// <summary>Takes a copy of the segment's spans, emoji places and plain text.</summary>
        public void SetModel(IReadOnlyList<Span> newSpans, IReadOnlyList<(int, int)> newEmoji, string newPlain)
        {
            spans.Clear();
            if (newSpans != null) for (int i = 0; i < newSpans.Count; i++) spans.Add(newSpans[i]);
            emoji.Clear();
            if (newEmoji != null) for (int i = 0; i < newEmoji.Count; i++) emoji.Add(newEmoji[i]);
            plain = newPlain ?? string.Empty;
        }

        /// <summary>The text without rich-text tags (&lt;color=..&gt;, &lt;b&gt; and the like).</summary>
        public static string Strip(string rich)
        {
            if (string.IsNullOrEmpty(rich) || rich.IndexOf('<') < 0) return rich ?? string.Empty;
            var sb = new StringBuilder(rich.Length);
            for (int i = 0; i < rich.Length; i++)
            {
                char c = rich[i];
                if (c == '<')
                {
                    int close = rich.IndexOf('>', i + 1);
                    if (close > i && IsTag(rich, i + 1, close))
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static readonly string[] TagNames = { "color", "b", "i", "size", "material", "quad" };

        private static bool IsTag(string s, int from, int close)
        {
            int at = from;
            if (at < close && s[at] == '/') at++;
            foreach (string name in TagNames)
            {
                if (close - at < name.Length) continue;
                if (string.CompareOrdinal(s, at, name, 0, name.Length) != 0) continue;
                int after = at + name.Length;
                if (after == close || s[after] == '=' || s[after] == ' ') return true;
            }
            return false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.dragging) return;
            int index = CharIndexAt(eventData.position);
            if (index >= 0 && TryTap(index)) return;
            MissedTap?.Invoke();
        }

        /// <summary>Item links first, then names, then whole lines: the narrowest span wins.</summary>
        private bool TryTap(int index)
        {
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < spans.Count; i++)
                {
                    Span s = spans[i];
                    bool kind = pass == 0 ? s.IsItem : pass == 1 ? !s.IsItem && !s.IsLine : s.IsLine;
                    if (!kind || index < s.Start || index >= s.Start + s.Len) continue;
                    if (!StillCovers(s)) continue;
                    Tap(s);
                    return true;
                }
            }
            return false;
        }

        private bool StillCovers(Span s)
        {
            if (string.IsNullOrEmpty(s.Expect)) return true;
            return s.Start >= 0 && s.Start + s.Len <= plain.Length
                && string.CompareOrdinal(plain, s.Start, s.Expect, 0, s.Len) == 0;
        }

        private static void Tap(Span s)
        {
            if (s.IsItem)
            {
                RanItemTable.Item item = RanItemTable.Get(s.Chip.MainId, s.Chip.SubId);
                string name = item != null && !string.IsNullOrEmpty(item.Name) ? item.Name : s.Expect;
                RanHudMobile.Instance?.ShowNotice(name);
                return;
            }
            if (s.IsLine)
            {
                RanPlayerReportClient.ShowChatLineMenu(s.Meta);
                return;
            }
            if (s.Meta == null || s.Meta.Mine || string.IsNullOrEmpty(s.Meta.Speaker)) return;
            RanHudWindows.Instance?.PlayerTap.ShowForName(s.Meta.Speaker);
        }

        /// <summary>
        /// The character of the plain text under a screen point, by laying the text out line by
        /// line with the Text's own measures (wrapping at the rect's width). -1 when none.
        /// </summary>
        private int CharIndexAt(Vector2 screen)
        {
            if (text == null) text = GetComponent<Text>();
            if (text == null || string.IsNullOrEmpty(plain)) return -1;
            RectTransform rt = text.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 local)) return -1;
            Rect r = rt.rect;
            float x = local.x - r.xMin;
            float yFromTop = r.yMax - local.y;
            if (x < 0f || yFromTop < 0f) return -1;

            TextGenerationSettings settings = text.GetGenerationSettings(Vector2.zero);
            float ppu = Mathf.Max(0.0001f, text.pixelsPerUnit);
            float lineHeight = Mathf.Max(1f, text.fontSize * 1.15f * (text.lineSpacing != 0f ? text.lineSpacing : 1f));
            int wantLine = Mathf.FloorToInt(yFromTop / lineHeight);
            float width = r.width;

            int line = 0;
            int lineStart = 0;
            float lineWidth = 0f;
            for (int i = 0; i < plain.Length; i++)
            {
                char c = plain[i];
                if (c == '\n')
                {
                    if (line == wantLine) return -1;
                    line++;
                    lineStart = i + 1;
                    lineWidth = 0f;
                    continue;
                }
                float w = text.cachedTextGeneratorForLayout.GetPreferredWidth(c.ToString(), settings) / ppu;
                if (width > 0f && lineWidth + w > width && i > lineStart)
                {
                    if (line == wantLine) return -1;
                    line++;
                    lineStart = i;
                    lineWidth = 0f;
                }
                if (line == wantLine && x >= lineWidth && x < lineWidth + w) return i;
                lineWidth += w;
            }
            return -1;
        }
    }
}
