/*
 * Runs an NPC shop counter. OpenFor records the NPC, hooks the current WorldNet's stock and
 * refusal events, clears the previous stock, shows a loading line and sends the stock request. The
 * stock answer replaces the list and rebuilds the rows. Tapping a row shows the item panel with a
 * buy action. That action either buys one at once or opens the numpad for a count, and Buy checks
 * money before sending the purchase. While the component is enabled, the money label follows
 * GameSession.MoneyChanged.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// An NPC's shop counter. Opening asks the server for the dealer's stock (NPC_SHOP_REQ); the
    /// stock answer fills the list. Tapping a row shows the item with a Buy action; a stackable
    /// item asks how many first. Selling goes through the item panel while this window is open.
    /// </summary>
    public sealed class RanNpcShopWindow : RanAtlasWindow
    {
        private static class Design
        {
            public const float Width = 460f;
            public const float Height = 420f;
            public const float Pad = 10f;
            public const float RowH = 48f;
            public const float RowGap = 4f;
        }

        // The counter's first (and here only) page of stock.
        private const int Channel = 0;

        /// <summary>The gaea id of the NPC this shop was opened for; sales go to it.</summary>
        public int CurrentNpcGaeaId { get; private set; }

        /// <summary>
        /// Rows refer to entries here by index, so RowPressed checks bounds against the list as it
        /// stands when tapped.
        /// </summary>
        private readonly List<WorldNet.NpcShopItem> stock = new List<WorldNet.NpcShopItem>();
        private RectTransform listContent;
        private ScrollRect listScroll;
        private Text money;
        private Text status;
        /// <summary>
        /// The numpad is built on Body, so its dimmer covers only this window.
        /// </summary>
        private RanNumpadModal numpad;
        /// <summary>
        /// The WorldNet instance whose events are hooked, kept so the handlers can be removed from
        /// that same object even after WorldNet.Instance has changed.
        /// </summary>
        private WorldNet listeningTo;

        protected override string Title => Tr.T("ร้านค้า");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.8f;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height), Scale, RanBotWidgets.Ground);
            // The list panel ends 34 units short of the bottom, leaving room for the money and
            // status row.
            listContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2f, Design.Height - Design.Pad * 2f - 34f),
                Scale, Tr.T("สินค้า"), out listScroll, out _);
            money = RanBotWidgets.Label(Body, Font, "Money",
                new Vector4(Design.Pad, Design.Height - Design.Pad - 28f, Design.Width * 0.5f, 28f), Scale,
                string.Empty, 12, TextAnchor.MiddleLeft, RanItemColors.Money);
            status = RanBotWidgets.Label(Body, Font, "Status",
                new Vector4(Design.Width * 0.5f, Design.Height - Design.Pad - 28f, Design.Width * 0.5f - Design.Pad, 28f), Scale,
                string.Empty, 11, TextAnchor.MiddleRight, RanBotWidgets.InkSoft);
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
        }

        /// <summary>Opens the counter of an NPC and asks the server for its stock.</summary>
        public void OpenFor(int gaeaId)
        {
            CurrentNpcGaeaId = gaeaId;
            // Events are hooked before the request goes out, so the handler is in place before the
            // answer can arrive.
            Listen();
            // Clearing first keeps the previous NPC's rows from being shown or pressed while the
            // new stock loads.
            stock.Clear();
            SetTitle(Tr.T("ร้านค้า"));
            status.text = Tr.T("กำลังโหลด...");
            Redraw();
            Show();
            WorldNet.Instance?.SendNpcShopRequest(gaeaId, Channel);
        }

        public override void Show()
        {
            base.Show();
            ShowMoney();
        }

        private void Listen()
        {
            WorldNet net = WorldNet.Instance;
            // Already hooked to this instance: returning here avoids adding the handlers twice.
            if (net == listeningTo) return;
            Unlisten();
            listeningTo = net;
            // With no WorldNet, nothing is hooked and listeningTo stays null.
            if (net == null) return;
            net.NpcShopStockReceived += OnStock;
            net.NpcShopRefused += OnRefused;
        }

        private void Unlisten()
        {
            if (listeningTo == null) return;
            listeningTo.NpcShopStockReceived -= OnStock;
            listeningTo.NpcShopRefused -= OnRefused;
            listeningTo = null;
        }

        /// <summary>
        /// Removes the handlers so the network object stops calling into a destroyed window.
        /// </summary>
        private void OnDestroy() => Unlisten();

        // A buy or a sale changes the money after the stock came: the label follows it while open.
        private void OnEnable() => GameSession.MoneyChanged += ShowMoney;

        /// <summary>
        /// Pairs with OnEnable so the money handler is added and removed exactly once.
        /// </summary>
        private void OnDisable() => GameSession.MoneyChanged -= ShowMoney;

        private void ShowMoney()
        {
            if (money != null) money.text = Tr.F("เงิน {0:N0}", GameSession.Money);
        }

        /// <summary>
        /// Replaces the whole stock. A missing or empty name keeps the current title.
        /// </summary>
        private void OnStock(int npcMid, string name, List<WorldNet.NpcShopItem> items)
        {
            stock.Clear();
            if (items != null) stock.AddRange(items);
            if (!string.IsNullOrEmpty(name)) SetTitle(name);
            status.text = stock.Count == 0 ? Tr.T("ร้านนี้ไม่มีของขาย") : Tr.F("{0} รายการ", stock.Count);
            ShowMoney();
            Redraw();
        }

        /// <summary>
        /// A refusal leaves the stock as it is; only the money label is refreshed.
        /// </summary>
        private void OnRefused(int fb)
        {
            ShowMoney();
        }

        /// <summary>
        /// Destroys every row and rebuilds them, each 48 + 4 = 52 units below the previous one (the
        /// fourth row starts at y 156). The content height is rows times 52, so an empty stock
        /// gives zero height. The scroll is then reset to the top with no momentum.
        /// </summary>
        private void Redraw()
        {
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);
            float width = RanBotWidgets.PanelInner(Design.Width - Design.Pad * 2f);
            float y = 0f;
            for (int i = 0; i < stock.Count; i++)
            {
                // A per-row copy of the index for the press lambda.
                int row = i;
                WorldNet.NpcShopItem entry = stock[i];
                RanItemTable.Item def = RanItemTable.Get(entry.MainId, entry.SubId);
                // An item missing from the table shows as "main/sub".
                string name = def != null ? def.Name : string.Format("{0}/{1}", entry.MainId, entry.SubId);
                if (entry.GiveCount > 1) name += " x" + entry.GiveCount;
                RanBotWidgets.SkillRow(listContent, Font, new Vector4(0f, y, width, Design.RowH), Scale,
                    def?.Icon, name, PriceText(entry), null, false, true, () => RowPressed(row),
                    RanSkillTable.Skill.SkillKind.Attack);
                y += Design.RowH + Design.RowGap;
            }
            listContent.sizeDelta = new Vector2(width * Scale, y * Scale);
            listContent.anchoredPosition = Vector2.zero;
            if (listScroll != null) listScroll.velocity = Vector2.zero;
        }

        /// <summary>
        /// Exchange entries that carry needs list them as "name xCount" joined by commas; every
        /// other entry shows its money price.
        /// </summary>
        private static string PriceText(WorldNet.NpcShopItem entry)
        {
            if (!entry.IsExchange || entry.Needs == null || entry.Needs.Length == 0)
                return Tr.F("ราคา {0:N0}", entry.Price);
            var parts = new List<string>();
            foreach (WorldNet.ExchangeNeed need in entry.Needs)
            {
                RanItemTable.Item def = RanItemTable.Get(need.MainId, need.SubId);
                parts.Add((def != null ? def.Name : need.MainId + "/" + need.SubId) + " x" + need.Count);
            }
            return Tr.T("แลก") + ": " + string.Join(", ", parts);
        }

        private void RowPressed(int row)
        {
            if (row < 0 || row >= stock.Count) return;
            WorldNet.NpcShopItem entry = stock[row];
            RanItemTable.Item def = RanItemTable.Get(entry.MainId, entry.SubId);
            // The item panel gets a count of at least one, even when GiveCount is zero.
            var item = new GameSession.OwnedItem(-1, entry.MainId, entry.SubId, Mathf.Max(1, entry.GiveCount));
            RanHudWindows windows = RanHudWindows.Instance;
            string label = entry.IsExchange ? Tr.T("แลก") : Tr.F("ซื้อ ({0:N0})", entry.Price);
            System.Action buy = () => AskCount(entry, def);
            // Without the HUD windows there is no item panel, so the buy step runs at once.
            if (windows != null) windows.ItemInfo.Display(item, false, -1, true, default(GameSession.OwnedItem), label, buy);
            else buy();
        }

        /// <summary>A stackable item asks how many; anything else buys one.</summary>
        private void AskCount(WorldNet.NpcShopItem entry, RanItemTable.Item def)
        {
            int gaea = CurrentNpcGaeaId;
            // An item missing from the table is treated as non-stackable.
            int pile = def != null ? def.PileMax : 1;
            if (pile <= 1 || entry.IsExchange)
            {
                Buy(gaea, entry, 1);
                return;
            }
            // For example, money 1000, price 300 and pile 100 give affordable = 3, so the numpad
            // allows 1 to 3. A free item allows up to a full pile.
            long affordable = entry.Price > 0 ? GameSession.Money / entry.Price : pile;
            // Never below 1. With money 100 and price 300, affordable is 0 but max is still 1, and
            // Buy then refuses for lack of money.
            long max = Mathf.Clamp((int)Mathf.Min(pile, affordable), 1, pile);
            numpad.Open(Tr.T("ซื้อกี่ชิ้น"), 1L, max, v =>
            {
                // The numpad already clamps into 1..max; the range is checked again before buying.
                if (v >= 1 && v <= max) Buy(gaea, entry, (int)v);
            }, 1L, null);
        }

        private static void Buy(int gaea, WorldNet.NpcShopItem entry, int count)
        {
            // Exchanges skip the money check; for other entries, price times count must not exceed
            // the money held.
            if (entry.Price * count > GameSession.Money && !entry.IsExchange)
            {
                RanTradeClient.Refuse(Tr.T("เงินไม่พอ"));
                return;
            }
            WorldNet.Instance?.SendBuyFromNpc(gaea, Channel, entry.MainId, entry.SubId, count);
        }
    }
}
