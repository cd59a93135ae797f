/*
 * Shows and hides a revive countdown overlay through one lazily built instance that lives across
 * scene loads. Show builds the overlay on first use, resets the countdown, activates the canvas
 * and draws once. Update then lowers the remaining time each frame while the canvas is active, and
 * Refresh rewrites the texts only when the rounded second changes but resizes the gauge every
 * frame. Hide only deactivates the canvas, so the same objects are reused by the next Show.
 */
using RanUnityClient.Assets;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;
using RanFont = RanUnityClient.UI.RanFont;

namespace RanUnityClient.World
{
    // The revive countdown shown while the local character is dead: a red tint,
    // the seconds left, the revive message and a shrinking gauge.
    public sealed class RanDeathOverlay : MonoBehaviour
    {
        // Lives on its own DontDestroyOnLoad object so rebuilding the world scene
        // does not destroy it.
        private static RanDeathOverlay instance;

        private const string ReviveMessage = "จะคืนชีพในอีก {0} วินาที";

        public static void Show(int reviveSeconds)
        {
            EnsureInstance();
            // The death sting.
            if (!RanClipSound.Available)
            {
                // The death sound plays here only when RanClipSound.Available is false.
                RanAudioManager.Instance.PlaySFX(Sfx.Death, 1f);
            }
            // Show takes the wait in seconds.
            instance.total = reviveSeconds > 0 ? reviveSeconds : 1f;
            instance.remaining = instance.total;
            // Forces Refresh to rewrite both texts even when the new wait rounds to the same
            // second the previous death ended on.
            instance.lastShownSecond = int.MinValue;
            instance.canvas.gameObject.SetActive(true);
            instance.Refresh();
        }

        /// <summary>
        /// Does nothing before the first Show; remaining keeps its value, but Update stops counting
        /// once the canvas is inactive.
        /// </summary>
        public static void Hide()
        {
            if (instance != null)
            {
                instance.canvas.gameObject.SetActive(false);
            }
        }

        private static void EnsureInstance()
        {
            if (instance != null)
            {
                return;
            }
            GameObject go = new GameObject("RanDeathOverlay");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RanDeathOverlay>();
            // Build must run before any Refresh, because Refresh writes to the seconds, message
            // and gauge objects it creates.
            instance.Build();
        }

        private Canvas canvas;
        private Text seconds;
        private Text message;
        private RectTransform gauge;
        /// <summary>
        /// Must match the track width set below, so a full gauge exactly covers its track.
        /// </summary>
        private float gaugeFullWidth;
        private float remaining;
        private float total;
        private int lastShownSecond = int.MinValue;

        private void Build()
        {
            GameObject canvasGo = new GameObject("DeathCanvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts this overlay above screen-space canvases with a lower sorting order.
            canvas.sortingOrder = 4000;

            CanvasScaler scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Weights width and height equally when scaling from the 1920x1080 reference to other
            // aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;

            // A non-blocking full-screen red tint, click-through.
            GameObject tintGo = new GameObject("Tint", typeof(RectTransform), typeof(Image));
            tintGo.transform.SetParent(canvasGo.transform, false);
            RectTransform tint = (RectTransform)tintGo.transform;
            tint.anchorMin = Vector2.zero;
            tint.anchorMax = Vector2.one;
            tint.offsetMin = Vector2.zero;
            tint.offsetMax = Vector2.zero;
            Image tintImage = tintGo.GetComponent<Image>();
            tintImage.color = new Color(0.25f, 0f, 0f, 0.28f);
            tintImage.raycastTarget = false;

            // The message panel: a dark field framing the countdown + gauge.
            GameObject panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGo.transform.SetParent(canvasGo.transform, false);
            RectTransform panel = (RectTransform)panelGo.transform;
            panel.anchorMin = new Vector2(0.5f, 0.5f);
            panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.pivot = new Vector2(0.5f, 0.5f);
            panel.anchoredPosition = new Vector2(0f, 120f);
            panel.sizeDelta = new Vector2(720f, 210f);
            Image panelImage = panelGo.GetComponent<Image>();
            panelImage.color = new Color(0.04f, 0.05f, 0.08f, 0.88f);
            panelImage.raycastTarget = false;

            seconds = CreateText(panel, "Seconds", 88, TextAnchor.MiddleCenter);
            seconds.color = new Color(0.90f, 0.16f, 0.16f);
            seconds.fontStyle = FontStyle.Bold;
            SetRect(seconds.rectTransform, new Vector2(0f, 46f), new Vector2(660f, 96f));

            message = CreateText(panel, "Message", 32, TextAnchor.MiddleCenter);
            message.color = Color.white;
            SetRect(message.rectTransform, new Vector2(0f, -24f), new Vector2(660f, 44f));

            // Countdown gauge: a track and a fill that shrinks as the wait elapses.
            GameObject trackGo = new GameObject("GaugeTrack", typeof(RectTransform), typeof(Image));
            trackGo.transform.SetParent(panel, false);
            RectTransform track = (RectTransform)trackGo.transform;
            SetRect(track, new Vector2(0f, -72f), new Vector2(660f, 14f));
            Image trackImage = trackGo.GetComponent<Image>();
            trackImage.color = new Color(0.16f, 0.17f, 0.20f, 0.95f);
            trackImage.raycastTarget = false;

            GameObject gaugeGo = new GameObject("Gauge", typeof(RectTransform), typeof(Image));
            gaugeGo.transform.SetParent(track, false);
            // Anchored to the track's left edge with pivot x 0, so reducing sizeDelta.x shrinks
            // the fill from the right; the zero height delta with anchors 0..1 makes it fill the
            // track's height.
            gauge = (RectTransform)gaugeGo.transform;
            gauge.anchorMin = new Vector2(0f, 0f);
            gauge.anchorMax = new Vector2(0f, 1f);
            gauge.pivot = new Vector2(0f, 0.5f);
            gauge.anchoredPosition = Vector2.zero;
            gaugeFullWidth = 660f;
            gauge.sizeDelta = new Vector2(gaugeFullWidth, 0f);
            Image gaugeImage = gaugeGo.GetComponent<Image>();
            gaugeImage.color = new Color(0.85f, 0.68f, 0.15f, 0.95f);
            gaugeImage.raycastTarget = false;

            // The overlay starts hidden; only Show activates it.
            canvasGo.SetActive(false);
        }

        void Update()
        {
            // The test uses the canvas object rather than this component, because this component's
            // own object stays active after Hide.
            if (canvas == null || !canvas.gameObject.activeSelf)
            {
                return;
            }
            remaining = Mathf.Max(0f, remaining - Time.deltaTime);
            Refresh();
        }

        private void Refresh()
        {
            // Round to the nearest second, so the number does not lag a second
            // behind at whole-second boundaries.
            int shown = Mathf.FloorToInt(remaining + 0.49f);
            if (shown != lastShownSecond)
            {
                lastShownSecond = shown;
                seconds.text = shown.ToString();
                message.text = Tr.F(ReviveMessage, shown);
            }

            // For a total of 10 and 2.5 seconds left the fraction is 0.25, so the gauge is 165 of
            // 660 units wide.
            float fraction = total > 0f ? Mathf.Clamp01(remaining / total) : 0f;
            gauge.sizeDelta = new Vector2(gaugeFullWidth * fraction, 0f);
        }

        private static Text CreateText(Transform parent, string name, int size, TextAnchor anchor)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            // Uses the OS Arial font at size 14 when RanFont.Main is null; fontSize is then
            // overridden on the next line.
            text.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            text.fontSize = size;
            text.alignment = anchor;
            text.raycastTarget = false;
            // Overflow in both directions keeps large or long text from wrapping or being clipped
            // by its rect.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Centres anchors and pivot on the parent, so position is an offset from the parent's
        /// centre.
        /// </summary>
        private static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
