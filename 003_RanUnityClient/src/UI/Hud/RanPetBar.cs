/*
 * Shows the pet's satiety as a round gauge with a percent readout inside a tappable plate, and
 * hides the whole bar whenever no pet is out. Create builds the plate, the gauge and the readout
 * and subscribes Refresh to the pet client's Changed event. The display therefore updates only
 * when that event fires, plus once at creation. Gauge and Readout are internal static builders
 * that need only a parent and a side length.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The pet's satiety icon beside the level plate (layout "petIcon"): a round gauge of the
    /// pet's fullness with its percent, red while the pet is hungry, shown only while a pet is out.
    /// A tap opens the pet window.
    /// </summary>
    public sealed class RanPetBar : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy only while it still refers to this bar.
        /// </summary>
        public static RanPetBar Instance { get; private set; }

        private static readonly Color FillOk = new Color(0.55f, 0.85f, 0.45f, 0.95f);
        private static readonly Color FillHungry = new Color(0.95f, 0.32f, 0.28f, 0.95f);

        private Image fill;
        private Text percent;

        /// <summary>
        /// pos is in layout units and is scaled here; the square side is the layout diameter for
        /// the icon times the scale.
        /// </summary>
        public static RanPetBar Create(RectTransform parent, float scale, Vector2 pos)
        {
            float side = RanHudLayout.Diameter("petIcon") * scale;
            var go = new GameObject("RanPetBar", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("petIcon");
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = new Vector2(side, side);
            var plate = go.GetComponent<Image>();
            plate.sprite = RanHudSkin.Button;
            plate.color = new Color(0.12f, 0.13f, 0.16f, 0.9f);
            plate.raycastTarget = true;

            var bar = go.AddComponent<RanPetBar>();
            bar.fill = Gauge(rt, side);
            bar.percent = Readout(rt, side);
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            // Because of the null-conditional, a tap does nothing when there is no windows
            // manager.
            button.onClick.AddListener(() => RanHudWindows.Instance?.TogglePet());
            // Refresh switches the bar's own active state, so the subscription has to survive
            // deactivation; OnDestroy removes it rather than OnDisable.
            RanPetClient.Changed += bar.Refresh;
            Instance = bar;
            bar.Refresh();
            return bar;
        }

        /// <summary>A round fill inside the plate, filled clockwise from the top.</summary>
        internal static Image Gauge(RectTransform parent, float side)
        {
            var go = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // A tenth of the side is taken off every edge so a ring of the plate shows; side 60
            // leaves a 48-unit gauge.
            float inset = side * 0.1f;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
            var image = go.GetComponent<Image>();
            image.sprite = RanHudSkin.Button;
            image.type = Image.Type.Filled;
            // Radial360 fills around the centre as fillAmount goes from 0 to 1; the gauge stays
            // empty until Refresh sets it.
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillAmount = 0f;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>The percent over the gauge.</summary>
        internal static Text Readout(RectTransform parent, float side)
        {
            var go = new GameObject("Percent", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var text = go.GetComponent<Text>();
            text.font = RanFont.Main;
            // Text size is 30% of the side, at least 8, so side 60 gives 18.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(side * 0.3f));
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            return text;
        }

        private void Refresh()
        {
            bool on = RanPetClient.HasPet;
            // Shows or hides the whole bar by pet presence, calling SetActive only when the state
            // changes.
            if (gameObject.activeSelf != on) gameObject.SetActive(on);
            if (!on) return;
            // Max(1, …) avoids division by zero when MaxFull is 0, and the clamp keeps the share
            // within 0..1. For example, Full 45 of MaxFull 60 gives 0.75: a three-quarter ring and
            // "75%".
            float share = Mathf.Clamp01((float)RanPetClient.Full / Mathf.Max(1, RanPetClient.MaxFull));
            fill.fillAmount = share;
            // The colour comes from the client's hunger flag, not from the share.
            fill.color = RanPetClient.IsHungry ? FillHungry : FillOk;
            percent.text = Mathf.RoundToInt(share * 100f) + "%";
        }

        private void OnDestroy()
        {
            RanPetClient.Changed -= Refresh;
            if (Instance == this) Instance = null;
        }
    }
}
