/*
 * Shows auto sell's sale history for this run, newest first. Each row gives the item name with its
 * count, its price, the reason it was sold and any options, and the footer shows the totals. The
 * window subscribes to the history's Changed event on its first Show and stays subscribed until it
 * is destroyed. It redraws on every Show and on every change.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>What auto sell sold this run: each row with its options, price and the reason it
    /// was sold, and the gold earned. Follows the history while open.</summary>
    public sealed class RanAutoSellHistoryWindow : RanAtlasWindow
    {
        private const float Width = 520f, Height = 340f, Pad = 10f, RowH = 44f, RowGap = 4f;

        private RectTransform content;
        private Text earned;
        /// <summary>
        /// Makes sure the Changed handler is added only once, however many times the window is
        /// shown.
        /// </summary>
        private bool hooked;

        protected override string Title => Tr.T("ประวัติการขาย");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.86f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 3f - 28f), Scale,
                null, out _, out _);
            earned = RanBotWidgets.Label(Body, Font, "Earned", new Vector4(Pad, Height - Pad - 28f, Width - Pad * 2f, 28f), Scale,
                string.Empty, 12, TextAnchor.MiddleLeft, RanItemColors.Money);
        }

        public override void Show()
        {
            if (!hooked)
            {
                hooked = true;
                RanAutoSellHistory.Changed += Redraw;
            }
            // Redraws before base.Show, so the window never appears with stale rows.
            Redraw();
            base.Show();
        }

        private void OnDestroy()
        {
            // Only removes the handler when it was actually added.
            if (hooked) RanAutoSellHistory.Changed -= Redraw;
        }

        private void Redraw()
        {
            // A Changed event that arrives before BuildContent does nothing.
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            var rows = RanAutoSellHistory.Rows;
            // Newest first.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                RanAutoSellHistory.Row row = rows[i];
                // Used only for the icon; an item not in the table is drawn without one.
                RanItemTable.Item def = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
                // The count suffix appears only when more than one was sold in this row.
                string title = row.Name + (row.SoldCount > 1 ? " x" + row.SoldCount : string.Empty);
                string sub = Tr.F("{0:N0} เงิน", row.Price) + "  " + RanAutoSellRules.ReasonWord(row.Why)
                    + (string.IsNullOrEmpty(row.Options) ? string.Empty : "  " + row.Options);
                RanBotWidgets.SkillRow(content, Font, new Vector4(0f, y, width, RowH), Scale, def?.Icon, title, sub,
                    null, false, true, null);
                y += RowH + RowGap;
            }
            // An empty history gets a placeholder line, and the content is given that line's
            // height instead of zero.
            if (rows.Count == 0)
            {
                RanBotWidgets.Label(content, Font, "None", new Vector4(2f, 0f, width - 4f, 24f), Scale,
                    Tr.T("ยังไม่มีการขาย"), 11, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y = 28f;
            }
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
            // The footer takes the totals from the history itself, not from a sum of the rows
            // drawn here.
            earned.text = Tr.F("ขายไป {0} ชิ้น  ได้ {1:N0} เงิน", RanAutoSellHistory.Count, RanAutoSellHistory.Earned);
        }
    }
}
