/*
 * Puts a strip at the top centre of the screen that is visible only while RanVipRoom.InRoom and
 * shows today's remaining time. Ensure creates it once, as a full-canvas holder with the strip
 * inside. Redraw runs on RanVipRoom.Changed and once per second from Update, because the countdown
 * is read, not pushed. Clicking the strip opens the VIP room status. The Leave button goes through
 * a confirmation dialog before RanVipRoom.Leave runs.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The strip on top of the screen while you're standing in the VIP room — how much
    /// of today's allowance is left, and a way out of the room (VipRoom.Leave).</summary>
    public sealed class RanVipRoomBanner : MonoBehaviour
    {
        /// <summary>
        /// The label's 96-unit right inset leaves room for the 80-wide Leave button placed 8 units
        /// from the right edge.
        /// </summary>
        private const float Width = 470f, Height = 52f;

        /// <summary>
        /// Cleared in OnDestroy, so Ensure can build a new banner after the old one is destroyed.
        /// </summary>
        private static RanVipRoomBanner instance;
        private GameObject root;
        private Text label;
        private float nextTick;

        public static void Ensure(Transform canvas)
        {
            // Repeated calls do nothing once a banner exists, and a null canvas is ignored.
            if (instance != null || canvas == null) return;
            GameObject go = new GameObject("VipRoomBanner", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = (RectTransform)go.transform;
            // Stretching the holder over the whole canvas makes the strip's top-centre anchor mean
            // the top centre of the screen.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            instance = go.AddComponent<RanVipRoomBanner>();
            instance.Build();
        }

        private void Build()
        {
            root = new GameObject("Strip", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(transform, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = RanHudLayout.Pos("pveBanner");
            rt.sizeDelta = new Vector2(Width, Height);
            root.GetComponent<Image>().color = new Color(0.05f, 0.06f, 0.08f, 0.86f);
            // If RanHudWindows.Instance is null, the click does nothing.
            root.GetComponent<Button>().onClick.AddListener(
                () => RanHudWindows.Instance?.VipRoom.ShowStatus());

            // Falls back to the OS Arial font at size 16 when RanFont.Main is not set.
            Font font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);
            GameObject lbl = new GameObject("Text", typeof(RectTransform), typeof(Text));
            lbl.transform.SetParent(root.transform, false);
            var lrt = (RectTransform)lbl.transform;
            lrt.anchorMin = new Vector2(0, 0); lrt.anchorMax = new Vector2(1, 1);
            lrt.offsetMin = new Vector2(12, 4); lrt.offsetMax = new Vector2(-96, -4);
            label = lbl.GetComponent<Text>();
            label.font = font;
            label.fontSize = 22;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleLeft;
            label.color = new Color(1f, 0.86f, 0.40f);
            label.raycastTarget = false;
            // Best fit shrinks long text between sizes 16 and 22 instead of overflowing the strip.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 16;
            label.resizeTextMaxSize = 22;

            GameObject leave = new GameObject("Leave", typeof(RectTransform), typeof(Image), typeof(Button));
            leave.transform.SetParent(root.transform, false);
            var lvRt = (RectTransform)leave.transform;
            lvRt.anchorMin = lvRt.anchorMax = new Vector2(1f, 0.5f);
            lvRt.pivot = new Vector2(1f, 0.5f);
            lvRt.anchoredPosition = new Vector2(-8, 0);
            lvRt.sizeDelta = new Vector2(80, 42);
            leave.GetComponent<Image>().color = new Color(0.55f, 0.24f, 0.24f, 1f);
            leave.GetComponent<Button>().onClick.AddListener(AskLeave);
            GameObject lvl = new GameObject("L", typeof(RectTransform), typeof(Text));
            lvl.transform.SetParent(leave.transform, false);
            var llt = (RectTransform)lvl.transform;
            llt.anchorMin = Vector2.zero; llt.anchorMax = Vector2.one;
            llt.offsetMin = llt.offsetMax = Vector2.zero;
            var lt = lvl.GetComponent<Text>();
            lt.font = font; lt.fontSize = 20; lt.fontStyle = FontStyle.Bold;
            lt.alignment = TextAnchor.MiddleCenter; lt.color = Color.white;
            lt.text = Tr.T("ออก");

            // Subscribing happens only after the label exists, because Redraw writes to it. The
            // strip starts hidden and Redraw decides whether to show it.
            RanVipRoom.Changed += Redraw;
            root.SetActive(false);
            Redraw();
        }

        private static void AskLeave()
        {
            // RanVipRoom.Leave is passed as the dialog's confirm action, so the button itself
            // never leaves directly.
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ออกจากดัน VIP"),
                Headline = Tr.T("ดัน VIP (ป้อมเพลิง)"),
                ConfirmLabel = Tr.T("ออกจากดัน VIP"),
                Danger = true,
                OnConfirm = RanVipRoom.Leave,
            };
            req.Line(Tr.T("ออกแล้วเวลาหยุดนับ เข้าใหม่ได้จากบัตรถ้าเวลาวันนี้ยังเหลือ"));
            RanConfirmDialog.Show(req);
        }

        private void OnDestroy()
        {
            // Unsubscribing stops the static event from calling Redraw on a destroyed banner.
            RanVipRoom.Changed -= Redraw;
            if (instance == this) instance = null;
        }

        private void Update()
        {
            if (root == null) return;
            bool inRoom = RanVipRoom.InRoom;
            // Checking visibility every frame catches entering or leaving the room even without a
            // Changed event.
            if (root.activeSelf != inRoom) root.SetActive(inRoom);
            if (!inRoom) return;
            // The server doesn't push the clock, so read it once a second.
            if (Time.unscaledTime >= nextTick)
            {
                // Unscaled time keeps the one-second tick running when the time scale changes.
                // Because nextTick starts at 0, the first frame in the room redraws immediately.
                nextTick = Time.unscaledTime + 1f;
                Redraw();
            }
        }

        private void Redraw()
        {
            if (root == null) return;
            bool inRoom = RanVipRoom.InRoom;
            root.SetActive(inRoom);
            if (!inRoom) return;
            int secondsLeft = RanVipRoom.SecondsLeftToday;
            label.text = Tr.F("ดัน VIP เหลือ {0}", RanVipRoom.Clock(secondsLeft));
            // The threshold is 300 seconds: at 300 or fewer the text turns red, and at 301 it
            // stays gold.
            label.color = secondsLeft <= 5 * 60
                ? new Color(1f, 0.45f, 0.42f) : new Color(1f, 0.86f, 0.40f);
        }
    }
}
