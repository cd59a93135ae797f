using System;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The chrome of the small overlay panels that sit on the HUD (boss damage meter, war boards):
    /// the framed plate, the title strip, the drag handle, the fold button and the fold state kept
    /// per panel in PlayerPrefs. Sizes are HUD pixels; every part falls back to a flat plate when
    /// the window art is absent.
    /// </summary>
    public static class RanOverlayChrome
    {
        private const string FoldPrefPrefix = "Ran_Fold_";

        private static readonly Color PlateEdge = new Color(0.55f, 0.57f, 0.62f, 1f);
        private static readonly Color BarBack = new Color(0.10f, 0.11f, 0.13f, 0.92f);
        private static readonly Color FoldInk = new Color(1.00f, 0.92f, 0.68f);

        /// <summary>
        /// Skins a panel's plate with the window frame art, its border drawn at
        /// <paramref name="scale"/> times the art's thickness, at <paramref name="alpha"/>
        /// opacity; without the art, a dark plate of that opacity with a thin edge.
        /// </summary>
        public static void SkinFrame(Image image, float scale, float alpha)
        {
            if (image == null) return;
            alpha = Mathf.Clamp01(alpha);
            if (RanHudSkin.Skin(image, RanHudSkin.WindowFrame, 1f / Mathf.Max(0.01f, scale)))
            {
                image.color = new Color(1f, 1f, 1f, alpha);
                return;
            }
            image.color = new Color(0.05f, 0.055f, 0.07f, alpha);
            RanPartyWindowParts.Outline(image.rectTransform, PlateEdge);
        }

        /// <summary>The title strip across the top <paramref name="barHeight"/> of the panel; it takes no pointer events.</summary>
        public static RectTransform TitleBar(RectTransform panel, float barHeight)
        {
            if (panel == null) return null;
            var go = new GameObject("TitleBar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, -barHeight);
            rt.offsetMax = Vector2.zero;
            var image = go.GetComponent<Image>();
            if (!RanHudSkin.SkinTitle(image, barHeight))
            {
                image.color = BarBack;
                RanPartyWindowParts.Outline(rt, PlateEdge);
            }
            image.raycastTarget = false;
            return rt;
        }

        /// <summary>
        /// Where a title starts in a bar of <paramref name="barHeight"/>, clear of the frame's
        /// corner ornament (the window title's 44 of 40 with the art, 14 of 40 without).
        /// </summary>
        public static float TitleIndent(float barHeight)
        {
            float unit = Mathf.Max(0f, barHeight) / 40f;
            return (RanHudSkin.WindowTitle != null ? 44f : 14f) * unit;
        }

        /// <summary>
        /// A clear handle over the title bar, short of the right <paramref name="rightReserve"/>
        /// (the fold button's room), that drags the panel; its place is saved under
        /// <paramref name="key"/>.
        /// </summary>
        public static RectTransform Handle(RectTransform panel, float barHeight, float rightReserve, string key)
        {
            if (panel == null) return null;
            var go = new GameObject("DragHandle", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, -barHeight);
            rt.offsetMax = new Vector2(-Mathf.Max(0f, rightReserve), 0f);
            var image = go.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;
            RanDraggableWindow.Attach(panel, rt, key);
            return rt;
        }

        /// <summary>
        /// The fold button at the right end of the title bar, <paramref name="size"/> square;
        /// a press calls <paramref name="onFold"/>. Returns its label, which the caller sets
        /// ("+" folded, "−" open).
        /// </summary>
        public static Text FoldButton(RectTransform panel, float barHeight, float size, Font font, Action onFold)
        {
            if (panel == null) return null;
            var go = new GameObject("Fold", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(panel, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-4f, -barHeight * 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var image = go.GetComponent<Image>();
            if (!RanHudSkin.SkinButton(image, false, 0.55f))
                image.color = new Color(1f, 1f, 1f, 0.06f);
            image.raycastTarget = true;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGo.transform.SetParent(rt, false);
            var labelRect = (RectTransform)labelGo.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.GetComponent<Text>();
            label.font = font;
            label.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * 0.62f));
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = FoldInk;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            var button = go.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onFold?.Invoke());
            return label;
        }

        /// <summary>Whether the panel saved under <paramref name="key"/> was left folded.</summary>
        public static bool GetFolded(string key)
        {
            return !string.IsNullOrEmpty(key) && PlayerPrefs.GetInt(FoldPrefPrefix + key, 0) != 0;
        }

        /// <summary>Saves the fold state of the panel under <paramref name="key"/>.</summary>
        public static void SetFolded(string key, bool folded)
        {
            if (string.IsNullOrEmpty(key)) return;
            PlayerPrefs.SetInt(FoldPrefPrefix + key, folded ? 1 : 0);
            PlayerPrefs.Save();
        }
    }
}
