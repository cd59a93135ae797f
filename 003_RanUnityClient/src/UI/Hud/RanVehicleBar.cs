/*
 * Keeps a tappable round gauge in step with RanVehicleClient by hooking Refresh to its Changed
 * event. Each refresh hides the whole object when no vehicle is held; otherwise it sets the fill,
 * colour and percent from Full over MaxFull. Create publishes the instance and runs a first
 * refresh, and OnDestroy unhooks the event and clears the instance.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The vehicle's battery icon beside the level plate (layout "energyIcon"): a round gauge of
    /// the vehicle's charge with its percent, red below the least charge a ride needs, shown only
    /// while the character has a vehicle. A tap opens the vehicle window.
    /// </summary>
    public sealed class RanVehicleBar : MonoBehaviour
    {
        public static RanVehicleBar Instance { get; private set; }

        private static readonly Color FillOk = new Color(0.45f, 0.75f, 0.95f, 0.95f);
        private static readonly Color FillLow = new Color(0.95f, 0.32f, 0.28f, 0.95f);

        private Image fill;
        private Text percent;

        public static RanVehicleBar Create(RectTransform parent, float scale, Vector2 pos, float width, float height)
        {
            var go = new GameObject("RanVehicleBar", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchored at the layout point named "energyIcon". The offset and size are both
            // multiplied by scale, so the icon grows with the HUD.
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("energyIcon");
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = new Vector2(width, height) * scale;
            var plate = go.GetComponent<Image>();
            plate.sprite = RanHudSkin.Button;
            plate.color = new Color(0.12f, 0.13f, 0.16f, 0.9f);
            plate.raycastTarget = true;

            var bar = go.AddComponent<RanVehicleBar>();
            // The gauge and readout are sized from the shorter side, so they stay round inside a
            // plate that isn't square.
            float side = Mathf.Min(width, height) * scale;
            bar.fill = RanPetBar.Gauge(rt, side);
            bar.percent = RanPetBar.Readout(rt, side);
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => RanHudWindows.Instance?.ToggleVehicle());
            // Hooked before the first Refresh, so no later change is missed; OnDestroy removes the
            // handler.
            RanVehicleClient.Changed += bar.Refresh;
            Instance = bar;
            bar.Refresh();
            return bar;
        }

        private void Refresh()
        {
            bool on = RanVehicleClient.HasVehicle;
            // The handler is driven by the event rather than Update, so it still runs while the
            // object is inactive. This is how the icon shows itself again when a vehicle appears.
            if (gameObject.activeSelf != on) gameObject.SetActive(on);
            if (!on) return;
            // Max(1, MaxFull) keeps the division off zero. For example, Full 30 of MaxFull 120
            // gives 0.25, drawn as a quarter ring and "25%". Clamp01 keeps the ring between empty
            // and full.
            float share = Mathf.Clamp01((float)RanVehicleClient.Full / Mathf.Max(1, RanVehicleClient.MaxFull));
            fill.fillAmount = share;
            // Red is chosen from the raw Full against MinFull, not from the percent.
            fill.color = RanVehicleClient.Full < RanVehicleClient.MinFull ? FillLow : FillOk;
            percent.text = Mathf.RoundToInt(share * 100f) + "%";
        }

        private void OnDestroy()
        {
            RanVehicleClient.Changed -= Refresh;
            if (Instance == this) Instance = null;
        }
    }
}
