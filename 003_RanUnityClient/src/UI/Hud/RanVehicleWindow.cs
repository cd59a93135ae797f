/*
 * Shows the equipped vehicle from the static state in RanVehicleClient, in a window that exists at
 * most once and is created on the first Toggle. BuildContent lays out the fixed background and the
 * "no vehicle" text, then creates an empty pane. Refresh destroys everything in that pane and
 * rebuilds it from scratch. It runs after the build, whenever Toggle opens the window, and on
 * every RanVehicleClient.Changed while the component is enabled. Rows stack downward by adding
 * RowH to a running y. The Ride and Boost buttons call RanVehicleClient directly, and Close hides
 * the window.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
namespace RanUnityClient.UI.Hud
{
    /// <summary>The rider readout — vehicle name, type, fuel, boost and ride state, with buttons to
    /// ride, boost and close.</summary>
    public sealed class RanVehicleWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 480f, Height = 300f, Pad = 10f;
            public const float RowH = 30f, LabelW = 110f, ButtonW = 130f, ButtonH = 44f;
        }

        /// <summary>
        /// The single window, created lazily by Toggle and reused for every later open and close.
        /// </summary>
        private static RanVehicleWindow instance;

        public static void Toggle(Transform canvas)
        {
            if (instance == null) instance = Create<RanVehicleWindow>(canvas);
            instance.Toggle();
            // Rebuilding only when the window ends up open means a close costs nothing, and an
            // open always shows the current vehicle state.
            if (instance.IsOpen) instance.Refresh();
        }

        protected override string Title => RanGameWord.Get("VEHICLE_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.7f;

        private static readonly Color PanelBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        private static readonly Color PanelEdge = new Color(0.50f, 0.52f, 0.56f, 1f);
        private static readonly Color RowEdge = new Color(0.40f, 0.42f, 0.46f, 1f);
        private static readonly Color TextOn = new Color(0.96f, 0.96f, 0.97f);
        private static readonly Color TextOff = new Color(0.62f, 0.63f, 0.66f);
        private static readonly Color Gold = new Color(1f, 0.86f, 0.36f);
        private static readonly Color BarOk = new Color(0.30f, 0.72f, 0.95f, 0.95f);
        private static readonly Color BarLow = new Color(0.90f, 0.20f, 0.18f, 0.95f);

        /// <summary>
        /// Parent of every widget that Refresh creates, so one Clear removes a whole previous
        /// rebuild.
        /// </summary>
        private RectTransform pane;
        private Text emptyText;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            var bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // The y of 138 with a height of 24 centres the line at 150, which is half of the
            // 300-unit body.
            emptyText = TextAt(Body, "Empty", new Vector4(Design.Pad, 138, Design.Width - Design.Pad * 2, 24),
                Tr.T("ไม่ได้สวมใส่ยานพาหนะ"), TextAnchor.MiddleCenter, TextOff);
            // The font follows Scale but never goes below 9. For example, a Scale of 0.6 gives 13
            // × 0.6 = 7.8, which rounds to 8 and is then raised to 9.
            emptyText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * Scale));

            pane = Place(Body, "Pane", new Vector4(Design.Pad, Design.Pad,
                Design.Width - Design.Pad * 2, Design.Height - 20));
            // This must come after pane is assigned. Refresh returns at once while pane is null,
            // so a Changed event that fires before the build does nothing.
            Refresh();
        }

        /// <summary>
        /// Subscribing only while enabled keeps a disabled window from rebuilding on vehicle
        /// changes.
        /// </summary>
        private void OnEnable() { RanVehicleClient.Changed += Refresh; }
        private void OnDisable() { RanVehicleClient.Changed -= Refresh; }

        /// <summary>
        /// Types outside 0–3 fall back to the number itself, so type 7 shows as "7".
        /// </summary>
        public static string TypeName(int type)
        {
            switch (type)
            {
                case 0: return RanGameWord.Get("HOVERBOARD");
                case 1: return RanGameWord.Get("AUTOBIKE");
                case 2: return Tr.T("รถยนต์");
                case 3: return Tr.T("รถพ่วง");
                default: return type.ToString();
            }
        }

        private void Refresh()
        {
            if (pane == null) return;
            bool has = RanVehicleClient.HasVehicle;
            emptyText.gameObject.SetActive(!has);
            pane.gameObject.SetActive(has);
            // Clear runs before the no-vehicle return so stale rows vanish when the vehicle is
            // removed. Destroy is deferred to the end of the frame, so the old children briefly
            // exist alongside the new ones.
            Clear(pane);
            if (!has) return;

            // Usable pane width: 480 − 2 × 10 = 460.
            float w = Design.Width - Design.Pad * 2;
            float y = 0;

            // Vehicle name with its inventory icon, looked up in the item table.
            RanItemTable.Item def = RanItemTable.Get(RanVehicleClient.VehMid, RanVehicleClient.VehSid);
            // With no item entry or an empty name, the raw ids are shown instead, for example
            // "12/3".
            string name = def != null && !string.IsNullOrEmpty(def.Name)
                ? def.Name
                : RanVehicleClient.VehMid + "/" + RanVehicleClient.VehSid;
            Sprite icon = def != null ? def.Icon : null;
            if (icon != null)
            {
                // A 56-unit square at the pane's right edge (x = 460 − 56 = 404), with the art
                // inset by 4 to 48 × 48. Rows draw over the same band on the left side.
                RectTransform frame = Place(pane, "VehicleIcon",
                    new Vector4(w - 56, 0, 56, 56));
                var bgImage = frame.gameObject.AddComponent<Image>();
                bgImage.color = new Color(0.05f, 0.055f, 0.07f, 1f);
                bgImage.raycastTarget = false;
                RanPartyWindowParts.Outline(frame, RowEdge);
                RectTransform art = Place(frame, "Art", new Vector4(4, 4, 48, 48));
                var img = art.gameObject.AddComponent<Image>();
                img.sprite = icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
            }

            Row(y, RanGameWord.Get("VEHICLE_TEXT_STATIC", 0), name, Gold); y += Design.RowH;
            Row(y, RanGameWord.Get("VEHICLE_TEXT_STATIC", 1),
                TypeName(RanVehicleClient.Type), TextOn); y += Design.RowH;

            // Fuel bar.
            int full = RanVehicleClient.Full;
            // Flooring the maximum at 1 avoids dividing by zero. With MaxFull 0, the value reads
            // "full/1".
            int max = Mathf.Max(1, RanVehicleClient.MaxFull);
            Label(pane, "FullLabel", new Vector4(0, y, Design.LabelW, Design.RowH),
                RanGameWord.Get("VEHICLE_TEXT_STATIC", 2), TextOff, TextAnchor.MiddleLeft);
            RectTransform bar = Place(pane, "BarBack", new Vector4(
                Design.LabelW, y + 7, w - Design.LabelW, 16f));
            var barImage = bar.gameObject.AddComponent<Image>();
            barImage.color = new Color(0.05f, 0.05f, 0.07f, 1f);
            barImage.raycastTarget = false;
            RanPartyWindowParts.Outline(bar, RowEdge);
            // For example, full 50 and max 200 give 0.25, so the fill is (460 − 110 − 2) × 0.25 =
            // 87 wide. It is inset by 1 inside the 16-tall bar, which leaves it 14 tall.
            float frac = Mathf.Clamp01((float)full / max);
            RectTransform fill = Place(bar, "Fill", new Vector4(
                1, 1, Mathf.Max(0, (w - Design.LabelW - 2) * frac), 14f));
            var fillImage = fill.gameObject.AddComponent<Image>();
            // The colour comes from IsNotEnoughFull, not from the fraction, so a long bar can
            // still show red.
            fillImage.color = RanVehicleClient.IsNotEnoughFull ? BarLow : BarOk;
            fillImage.raycastTarget = false;
            Label(bar, "FullValue", new Vector4(0, 0, w - Design.LabelW, 16f),
                full + "/" + max, TextOn, TextAnchor.MiddleCenter);
            y += Design.RowH;

            // Boost state.
            string boostText;
            // Without a booster, the first word is shown. States 1 and 2 show a countdown rounded
            // up, so 2.1 seconds shows as 3. Any other state shows word index 1.
            if (!RanVehicleClient.HasBooster) boostText = RanGameWord.Get("ITEM_VEHICLE_BOOST_LEARN");
            else switch (RanVehicleClient.BoostState)
            {
                case 1: boostText = Tr.F("กำลังบูสต์ ({0} วิ)", Mathf.CeilToInt(RanVehicleClient.BoostRemain)); break;
                case 2: boostText = Tr.F("รอพร้อมใช้ ({0} วิ)", Mathf.CeilToInt(RanVehicleClient.BoostRemain)); break;
                default: boostText = RanGameWord.Get("ITEM_VEHICLE_BOOST_LEARN", 1); break;
            }
            Row(y, Tr.T("บูสต์"), boostText, TextOn); y += Design.RowH;
            Row(y, Tr.T("สถานะ"),
                RanVehicleClient.IsRiding ? Tr.T("กำลังขี่") : Tr.T("ไม่ได้ขี่"),
                RanVehicleClient.IsRiding ? Gold : TextOff); y += Design.RowH;

            // Buttons.
            float by = Design.Height - Design.Pad * 2 - Design.ButtonH;
            float gap = (w - Design.ButtonW * 3) * 0.5f;
            Button(pane, "Ride", new Vector4(0, by, Design.ButtonW, Design.ButtonH),
                RanVehicleClient.IsRiding ? Tr.T("ลง") : Tr.T("ขี่"),
                () => RanVehicleClient.ToggleRide());
            // Boost needs a booster, riding, state 0 and a vehicle that is not a board. Otherwise
            // it gets a null action, which Button turns into a grey no-op.
            bool canBoost = !RanVehicleClient.IsBoard && RanVehicleClient.HasBooster
                && RanVehicleClient.IsRiding && RanVehicleClient.BoostState == 0;
            Button(pane, "Boost", new Vector4(Design.ButtonW + gap, by,
                Design.ButtonW, Design.ButtonH), Tr.T("บูสต์"),
                canBoost ? (System.Action)(() => RanVehicleClient.UseBoost()) : (System.Action)null);
            Button(pane, "Close", new Vector4((Design.ButtonW + gap) * 2, by,
                Design.ButtonW, Design.ButtonH), Tr.T("ปิด"), Hide);
        }

        /// <summary>
        /// Child names include y ("L0", "V30"), so each row's labels get distinct names.
        /// </summary>
        private void Row(float y, string caption, string value, Color valueColour)
        {
            float w = Design.Width - Design.Pad * 2;
            Label(pane, "L" + y, new Vector4(0, y, Design.LabelW, Design.RowH),
                caption, TextOff, TextAnchor.MiddleLeft);
            Label(pane, "V" + y, new Vector4(Design.LabelW, y,
                w - Design.LabelW, Design.RowH), value, valueColour, TextAnchor.MiddleLeft);
        }

        private void Clear(RectTransform p)
        {
            for (int i = p.childCount - 1; i >= 0; i--) Destroy(p.GetChild(i).gameObject);
        }

        private Text Label(RectTransform parent, string name, Vector4 win,
            string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            t.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        /// <summary>
        /// A null onRelease marks the button as disabled. It is tinted grey and given an empty
        /// action, so callers need no separate flag.
        /// </summary>
        private RectTransform Button(RectTransform parent, string name, Vector4 win,
            string caption, System.Action onRelease)
        {
            return RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                parent, name, win, caption,
                onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f), onRelease ?? (() => { }));
        }
    }
}
