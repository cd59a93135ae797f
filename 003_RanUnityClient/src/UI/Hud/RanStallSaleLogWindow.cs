/*
 * Shows the stall's sale history from RanMarketClient.SaleLog as a scrollable list: a summary line
 * with the record count and summed price, then one card per sale, newest first. Show asks for a
 * fresh log and repaints at once from the cached list. While the component is enabled, each
 * SaleLogChanged event repaints it again. Rebuild clears every child of the content and redraws
 * from scratch, so the window keeps no row state between repaints.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // What this stall has sold — what left, to whom, when, and for how much.
    // Source of truth is the server list; we only repaint it.
    public sealed class RanStallSaleLogWindow : RanAtlasWindow
    {
        private RectTransform content;

        /// <summary>
        /// Design units passed with Scale to the widget helpers; successive cards start RowH + Gap
        /// = 51 apart.
        /// </summary>
        private const float Pad = 8f;
        private const float RowH = 46f;
        private const float Gap = 5f;

        protected override string Title { get { return Tr.T("ประวัติการขายของร้าน"); } }
        protected override Vector2 ClientSize { get { return new Vector2(560, 320); } }
        protected override float HeightFraction { get { return 0.86f; } }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, true);

            RectTransform view = Place(Body, "Scroll", new Vector4(Pad, Pad, ClientSize.x - Pad * 2, ClientSize.y - Pad * 2));
            view.gameObject.AddComponent<RectMask2D>();

            GameObject holder = new GameObject("Content", typeof(RectTransform));
            holder.transform.SetParent(view, false);
            content = holder.GetComponent<RectTransform>();
            // Content is pinned top-left without stretching, so Rebuild must set its width and
            // height itself.
            content.anchorMin = content.anchorMax = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            view.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f;

            Rebuild();
        }

        public override void Show()
        {
            base.Show();
            // The cached log is painted right away; any update to it then arrives through
            // SaleLogChanged.
            RanMarketClient.RequestSaleLog();
            Rebuild();
        }

        /// <summary>
        /// Subscribing only while enabled stops the static event from repainting a disabled window.
        /// </summary>
        private void OnEnable() { RanMarketClient.SaleLogChanged += Rebuild; }
        private void OnDisable() { RanMarketClient.SaleLogChanged -= Rebuild; }

        private void Rebuild()
        {
            // Returns early until BuildContent has created the content holder.
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
                Destroy(content.GetChild(i).gameObject);

            float width = ClientSize.x - Pad * 2;
            float y = 0f;
            List<RanMarketClient.SaleRecord> rows = RanMarketClient.SaleLog;

            long total = 0;
            // Sums each record's Price as stored for the summary line.
            for (int i = 0; i < rows.Count; i++) total += rows[i].Price;
            RanBotWidgets.Label(content, Font, "Sum", new Vector4(6f, y, width - 6, 22f), Scale,
                rows.Count == 0 ? Tr.T("ยังไม่มีรายการขาย") : Tr.F("ขายไปแล้ว {0} รายการ  •  รวม {1:N0}", rows.Count, total),
                11, TextAnchor.MiddleLeft, RanBotWidgets.Live).fontStyle = FontStyle.Bold;
            // The summary takes 22 units plus a 9-unit gap before the first card.
            y += 31f;

            // Newest first — that is what a returning seller is looking for.
            for (int i = rows.Count - 1; i >= 0; i--) y = Row(width, y, rows[i], i);
            content.sizeDelta = new Vector2(width * Scale, (y + 8f) * Scale);
            // Each rebuild scrolls back to the top.
            content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Places one card at y and returns the y where the next card starts.
        /// </summary>
        private float Row(float width, float y, RanMarketClient.SaleRecord row, int index)
        {
            Image card = RanBotWidgets.Plate(content, string.Format("Row{0}", index), new Vector4(0, y, width, RowH), Scale, RanBotWidgets.Row);

            RanItemTable.Item proto = RanItemTable.Get(row.MainId, row.SubId);
            string name = proto != null ? proto.Name : string.Format("{0}/{1}", row.MainId, row.SubId);
            RanBotWidgets.Label(card.rectTransform, Font, "Name", new Vector4(10, 4, width - 130, 16), Scale,
                row.Number > 1 ? string.Format("{0} x{1}", name, row.Number) : name, 10, TextAnchor.MiddleLeft, RanBotWidgets.Ink)
                .fontStyle = FontStyle.Bold;
            // A missing buyer name shows as a dash, followed by the local sale time as day/month
            // hour:minute.
            RanBotWidgets.Label(card.rectTransform, Font, "Who", new Vector4(10, 23, width - 130, 15), Scale,
                Tr.F("ผู้ซื้อ: {0}  •  ", string.IsNullOrEmpty(row.Buyer) ? "-" : row.Buyer)
                + row.WhenLocal.ToString("dd/MM HH:mm"), 8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);

            RectTransform priceRow = card.rectTransform;
            RanBotWidgets.Label(priceRow, Font, "Price", new Vector4(width - 122, 4, 112, 38), Scale,
                string.Format("{0:N0}", row.Price), 12, TextAnchor.MiddleRight, RanBotWidgets.Live).fontStyle = FontStyle.Bold;
            return y + RowH + Gap;
        }
    }
}
