/*
 * Shows the list of items a sale would sell, before it happens. Open copies the candidate rows,
 * prices each from the item table and shows the total. Sell hides the window, marks auto sell as
 * confirmed and hands a copy of the rows to the auto-sell component. Cancel only hides the window.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The list of items a sale would sell, with what each is worth; Sell confirms the rules and
    /// sends the batch, Cancel keeps everything.
    /// </summary>
    public sealed class RanAutoSellConfirmWindow : RanAtlasWindow
    {
        private const float Width = 480f, Height = 380f, Pad = 10f, RowH = 44f, RowGap = 4f;

        /// <summary>
        /// Holds the window's own copy of the rows passed to Open; Sell sends a further copy.
        /// </summary>
        private readonly List<GameSession.OwnedItem> rows = new List<GameSession.OwnedItem>();
        private RectTransform content;
        private Text total;

        protected override string Title => Tr.T("ยืนยันการขาย");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.8f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Width, Height), Scale, RanBotWidgets.Ground);
            content = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, Width - Pad * 2f, Height - Pad * 4f - 64f), Scale,
                null, out _, out _);
            total = RanBotWidgets.Label(Body, Font, "Total", new Vector4(Pad, Height - Pad * 2f - 64f, Width - Pad * 2f, 24f), Scale,
                string.Empty, 12, TextAnchor.MiddleLeft, RanItemColors.Money);
            float w = (Width - Pad * 3f) * 0.5f;
            RanBotWidgets.Button(Body, Font, new Vector4(Pad, Height - Pad - 40f, w, 40f), Scale, Tr.T("ขาย"), RanBotWidgets.RowHot, Sell);
            RanBotWidgets.Button(Body, Font, new Vector4(Pad * 2f + w, Height - Pad - 40f, w, 40f), Scale, Tr.T("ยกเลิก"),
                RanBotWidgets.Row, Hide);
        }

        /// <summary>Shows the rows a sale would sell.</summary>
        public void Open(List<GameSession.OwnedItem> sold)
        {
            rows.Clear();
            // Null is treated as an empty list: the window opens with no rows and a zero total,
            // and Sell then does nothing.
            if (sold != null) rows.AddRange(sold);
            // Clears the rows from any earlier Open before drawing the new ones.
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Width - Pad * 2f);
            float y = 0f;
            long sum = 0;
            foreach (GameSession.OwnedItem owned in rows)
            {
                RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
                // Sell price times stack size, where a count of 0 or less counts as 1. For
                // example, a price of 50 with a count of 3 gives 150. An item not in the table is
                // priced at 0 and shown by its raw main/sub ids.
                long price = def != null ? def.SellPrice * Mathf.Max(1, owned.Count) : 0;
                sum += price;
                string name = (def != null ? RanItemCustom.GradedName(def, owned) : owned.MainId + "/" + owned.SubId)
                    + (owned.Count > 1 ? " x" + owned.Count : string.Empty);
                RanBotWidgets.SkillRow(content, Font, new Vector4(0f, y, width, RowH), Scale, def?.Icon, name,
                    Tr.F("{0:N0} เงิน", price), null, false, true, null);
                y += RowH + RowGap;
            }
            content.sizeDelta = new Vector2(width * Scale, y * Scale);
            // The total is the item count plus the summed prices, shown as an estimate.
            total.text = Tr.F("{0} ชิ้น  ประมาณ {1:N0} เงิน", rows.Count, sum);
            Show();
        }

        private void Sell()
        {
            // Hidden first, so an empty list still closes the window without changing the
            // confirmation flag.
            Hide();
            if (rows.Count == 0) return;
            RanBotSettings.AutoSellConfirmed = true;
            // Sends a fresh list, so a later Open that clears rows does not change the batch in
            // flight.
            RanAutoSell.Instance?.SendBatch(new List<GameSession.OwnedItem>(rows));
        }
    }
}
