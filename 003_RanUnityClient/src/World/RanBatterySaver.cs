/*
 * Checks for input every frame. After the configured idle time it caps the frame rate and lays a
 * dark full-screen canvas over everything, and the next input restores both. Ensure creates one
 * persistent instance. The static settings read and write PlayerPrefs on every access, so a change
 * takes effect on the next frame. The frame rate in force before dimming is remembered and
 * restored, unless the unfocused-window throttle is active.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Battery saver: after the set minutes without a touch, key or pointer movement the
    /// screen is dimmed and the frame rate capped; any input brings both back.
    /// The setting and the minutes are kept in PlayerPrefs.
    /// </summary>
    public sealed class RanBatterySaver : MonoBehaviour
    {
        private const string PrefEnabled = "ran.batterySaver";
        private const string PrefMinutes = "ran.batterySaverMinutes";
        private const int DefaultMinutes = 5;
        private const int MinMinutes = 1;
        private const int MaxMinutes = 30;
        /// <summary>Frame-rate cap while dimmed.</summary>
        public const int DimmedFps = 15;

        /// <summary>
        /// Lets the static SettingEnabled setter reach the running instance. OnDestroy clears it
        /// only if it still points at that instance.
        /// </summary>
        private static RanBatterySaver instance;

        /// <summary>True while the screen is dimmed; the saver then owns the frame-rate cap.</summary>
        public static bool IsDimmed { get; private set; }

        public static bool SettingEnabled
        {
            // Reads as on when the key was never set.
            get { return PlayerPrefs.GetInt(PrefEnabled, 1) == 1; }
            set
            {
                PlayerPrefs.SetInt(PrefEnabled, value ? 1 : 0);
                PlayerPrefs.Save();
                // Turning the setting off while dimmed brightens the screen at once.
                if (!value && instance != null) instance.Wake();
            }
        }

        public static int SettingMinutes
        {
            // Clamped on read as well as on write, so a stored 0 reads as 1 and 45 reads as 30.
            get { return Mathf.Clamp(PlayerPrefs.GetInt(PrefMinutes, DefaultMinutes), MinMinutes, MaxMinutes); }
            set
            {
                PlayerPrefs.SetInt(PrefMinutes, Mathf.Clamp(value, MinMinutes, MaxMinutes));
                PlayerPrefs.Save();
            }
        }

        public static void Ensure()
        {
            if (instance != null) return;
            GameObject go = new GameObject("RanBatterySaver");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RanBatterySaver>();
        }

        private float lastInputAt;
        private Vector3 lastPointer;
        /// <summary>
        /// Wake restores 60 if no positive frame rate cap was set when the screen dimmed.
        /// </summary>
        private int fpsBeforeDim = 60;
        private GameObject overlay;

        private void Awake()
        {
            instance = this;
            lastInputAt = Time.unscaledTime;
            lastPointer = Input.mousePosition;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                Wake();
                instance = null;
            }
        }

        private void Update()
        {
            Vector3 pointer = Input.mousePosition;
            // Moving the pointer counts as input, the same as holding any key or button.
            bool input = Input.anyKey || pointer != lastPointer;
            lastPointer = pointer;
            if (input)
            {
                lastInputAt = Time.unscaledTime;
                if (IsDimmed) Wake();
                return;
            }
            // Five minutes means 300 s of unscaled time, so setting timeScale to 0 doesn't stop
            // the countdown.
            if (!IsDimmed && SettingEnabled && Time.unscaledTime - lastInputAt >= SettingMinutes * 60f)
                Dim();
        }

        private void Dim()
        {
            IsDimmed = true;
            int current = Application.targetFrameRate;
            // Keeps the earlier remembered value when the current cap is already 15 or not
            // positive. This stops 15 from being recorded as the rate to restore.
            if (current > 0 && current != DimmedFps) fpsBeforeDim = current;
            Application.targetFrameRate = DimmedFps;

            overlay = new GameObject("BatterySaverDim", typeof(Canvas), typeof(GraphicRaycaster));
            overlay.transform.SetParent(transform, false);
            Canvas canvas = overlay.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Close to the 16-bit sorting maximum, so the shade draws above other overlay
            // canvases.
            canvas.sortingOrder = 32700;
            GameObject shade = new GameObject("Shade", typeof(RectTransform), typeof(Image));
            shade.transform.SetParent(overlay.transform, false);
            RectTransform rect = (RectTransform)shade.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image image = shade.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.75f);
            // The shade catches pointer events, so UI underneath isn't clicked while the screen is
            // dimmed.
            image.raycastTarget = true;
            Debug.Log("[BatterySaver] dimmed after " + SettingMinutes + " min idle");
        }

        private void Wake()
        {
            // The overlay is destroyed before the IsDimmed check, so it never outlives a wake.
            if (overlay != null)
            {
                Destroy(overlay);
                overlay = null;
            }
            if (!IsDimmed) return;
            IsDimmed = false;
            // While the window is unfocused, the throttle keeps its own cap.
            if (!RanUnfocusedThrottle.IsThrottled) Application.targetFrameRate = fpsBeforeDim;
        }
    }
}
