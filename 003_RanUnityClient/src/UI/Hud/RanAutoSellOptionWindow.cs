using System;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The random options auto sell can keep gear for, in the option dialogue's order. A tap
    /// picks one for the rules window; Back returns to the rules.
    /// </summary>
    public sealed class RanAutoSellOptionWindow : RanAtlasWindow
    {
        private const float Width = 520f, Height = 340f, Pad = 10f, RowH = 38f, RowGap = 4f;

        /// <summary>Raised with the option type tapped.</summary>
        public event Action<int> Picked;

        /// <summary>Where Back and a pick lead: the rules window the list was opened from.</summary>
        public Action ReturnToRules;

        private RectTransform content;

        protected override string Title => Tr.T("เพิ่มออปชัน");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 3f - 40f), Scale,
                null, out _, out _);
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, Height - Pad - 40f, 140f, 40f), Scale, Tr.T("ย้อนกลับ"), RanBotWidgets.Row, Back);

            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float half = (width - RowGap) * 0.5f;
            float y = 0f;
            for (int i = 0; i < RanAutoSellRules.Catalogue.Length; i++)
            {
                int type = RanAutoSellRules.Catalogue[i];
                float x = (i % 2) * (half + RowGap);
                RanBotWidgets.Button(content, Font, new Vector4(x, y, half, RowH), Scale,
                    RanAutoSellRules.OptionName(type) + " #" + type, RanBotWidgets.Row, () => Pick(type));
                if (i % 2 == 1) y += RowH + RowGap;
            }
            if (RanAutoSellRules.Catalogue.Length % 2 == 1) y += RowH + RowGap;
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
        }

        private void Pick(int type)
        {
            Hide();
            Picked?.Invoke(type);
            ReturnToRules?.Invoke();
        }

        private void Back()
        {
            Hide();
            ReturnToRules?.Invoke();
        }
    }
}
