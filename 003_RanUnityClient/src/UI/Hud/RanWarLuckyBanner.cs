using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The lucky-draw banner of the wars: when the server draws a war participant's prize it
    /// announces the winner and the prize to everyone, and this banner shows it for a few
    /// seconds across the top of the HUD (and in chat).
    /// </summary>
    public sealed class RanWarLuckyBanner : MonoBehaviour
    {
        /// <summary>S->C [winner name str][prize mid i32][sid i32][count i32][war kind u8].</summary>
        public const uint MsgLuckyBrd = 9928;

        private const float ShowSeconds = 6f;

        private static RanWarLuckyBanner instance;

        private RectTransform panel;
        private Text text;
        private float hideAt;

        public static RanWarLuckyBanner Create(RectTransform parent, float hudScale = 1f)
        {
            var go = new GameObject("RanWarLuckyBanner", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var banner = go.AddComponent<RanWarLuckyBanner>();
            banner.panel = RanHudPanelText.Panel(rt, "Banner", new Vector2(0.5f, 1f), new Vector2(0f, -260f),
                new Vector2(640f, 56f), Mathf.Max(0.8f, hudScale), out banner.text, 20);
            banner.panel.gameObject.SetActive(false);
            instance = banner;
            return banner;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != MsgLuckyBrd) return false;
            int o = 0;
            if (!RanWire.ReadStr(p, ref o, out string winner) || !RanWire.ReadInt(p, ref o, out int mid)
                || !RanWire.ReadInt(p, ref o, out int sid) || !RanWire.ReadInt(p, ref o, out int count)) return true;
            string prize = RanItemTable.Get(mid, sid)?.Name ?? $"({mid},{sid})";
            string line = count > 1
                ? Tr.F("🎉 {0} ได้รับรางวัลนำโชค {1} x{2}", winner, prize, count)
                : Tr.F("🎉 {0} ได้รับรางวัลนำโชค {1}", winner, prize);
            RanHudMobile.Instance?.AddChatLine(line);
            instance?.Show(line);
            return true;
        }

        private void Show(string line)
        {
            text.text = line;
            panel.gameObject.SetActive(true);
            transform.SetAsLastSibling();
            hideAt = Time.unscaledTime + ShowSeconds;
        }

        private void Update()
        {
            if (panel.gameObject.activeSelf && Time.unscaledTime >= hideAt) panel.gameObject.SetActive(false);
        }
    }
}
