using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The drawing pieces the kill feed and the war board share: labels, names cut to a width,
    /// the rounded pill behind a row, the round class portrait in its school colour and the
    /// crossed swords between killer and victim.
    /// </summary>
    public static class RanKillFeedArt
    {
        public static readonly Color Gold = new Color(1f, 0.8f, 0.3f, 1f);

        private const string Ellipsis = "…";

        public static Text Label(RectTransform parent, string name, Font font, int size, Color color, TextAnchor anchor)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.supportRichText = false;
            return text;
        }

        /// <summary>How wide the text would be drawn with this label's font and size.</summary>
        public static float Width(Text measure, string text)
        {
            if (measure == null || string.IsNullOrEmpty(text)) return 0f;
            string before = measure.text;
            measure.text = text;
            float w = measure.preferredWidth;
            measure.text = before;
            // A font that cannot measure gives a rough width from the size.
            if (w <= 0f) w = text.Length * measure.fontSize * 0.55f;
            return w;
        }

        /// <summary>The name as it fits in <paramref name="width"/>, cut with "…" when longer.</summary>
        public static string Fit(Text measure, string name, float width)
        {
            name = name ?? string.Empty;
            if (width <= 0f || Width(measure, name) <= width) return name;
            int keep = name.Length;
            while (keep > 1 && Width(measure, name.Substring(0, keep) + Ellipsis) > width) keep--;
            return name.Substring(0, keep) + Ellipsis;
        }

        /// <summary>A rounded bar of a colour, centred in its parent.</summary>
        public static Image Pill(RectTransform parent, string name, Vector2 size, Color color, Canvas canvas)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.sprite = UiCircle.Disc();
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// The round portrait: the school's colour ring with the class letters inside; a
        /// victim's is dimmed.
        /// </summary>
        public static RectTransform Portrait(RectTransform parent, string name, float size, int classIndex, int school,
            bool victim, Font font)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var ring = go.AddComponent<Image>();
            ring.sprite = UiCircle.Disc();
            Color sc = RanCtfWarClient.SchoolColorOf(school);
            ring.color = victim ? new Color(sc.r * 0.6f, sc.g * 0.6f, sc.b * 0.6f, 1f) : sc;
            ring.raycastTarget = false;

            var logo = RanSchoolLogo.Get(school);
            if (logo != null)
            {
                var lg = new GameObject("School", typeof(RectTransform));
                lg.transform.SetParent(rt, false);
                var lrt = (RectTransform)lg.transform;
                lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
                lrt.sizeDelta = new Vector2(size * 0.8f, size * 0.8f);
                var li = lg.AddComponent<Image>();
                li.sprite = logo;
                li.preserveAspect = true;
                li.raycastTarget = false;
                li.color = new Color(1f, 1f, 1f, 0.35f);
            }

            Text letters = Label(rt, "Class", font, Mathf.Max(8, Mathf.RoundToInt(size * 0.42f)),
                victim ? new Color(0.85f, 0.85f, 0.85f) : Color.white, TextAnchor.MiddleCenter);
            letters.rectTransform.sizeDelta = new Vector2(size, size);
            letters.fontStyle = FontStyle.Bold;
            letters.text = RanCharClassWord.Abbrev(classIndex);
            return rt;
        }

        /// <summary>The crossed swords between the names, drawn as two crossed bars.</summary>
        public static RectTransform Swords(RectTransform parent, float size, Color color)
        {
            var go = new GameObject("Swords", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            for (int i = 0; i < 2; i++)
            {
                var blade = new GameObject(i == 0 ? "BladeA" : "BladeB", typeof(RectTransform));
                blade.transform.SetParent(rt, false);
                var brt = (RectTransform)blade.transform;
                brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 0.5f);
                brt.sizeDelta = new Vector2(Mathf.Max(2f, size * 0.14f), size);
                brt.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 45f : -45f);
                var img = blade.AddComponent<Image>();
                img.color = color;
                img.raycastTarget = false;
            }
            return rt;
        }
    }
}
