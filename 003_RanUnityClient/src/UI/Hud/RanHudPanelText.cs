using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// A dark rounded panel holding one block of rich text, anchored on the HUD: the plain body
    /// the war and event strips (tyranny, cross-server war, domination, lucky draw) draw into.
    /// </summary>
    internal static class RanHudPanelText
    {
        public static RectTransform Panel(RectTransform parent, string name, Vector2 anchor, Vector2 position, Vector2 size,
            float scale, out Text text, int fontSize = 18)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = anchor;
            rt.anchoredPosition = position * scale;
            rt.sizeDelta = size * scale;
            var back = go.AddComponent<Image>();
            back.color = new Color(0.05f, 0.06f, 0.08f, 0.78f);
            back.raycastTarget = false;
            text = RanKillFeedArt.Label(rt, "Text", RanFont.Main, Mathf.RoundToInt(fontSize * scale), Color.white, TextAnchor.MiddleCenter);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(8f, 4f) * scale;
            text.rectTransform.offsetMax = new Vector2(-8f, -4f) * scale;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.supportRichText = true;
            return rt;
        }

        public static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
    }
}
