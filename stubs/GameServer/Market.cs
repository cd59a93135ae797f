// Stand-in for the game server (not the real server): the social area's market - private stalls, the market search, consignments - and the storage charge card.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint StorageCardUse = 9210;
        public const uint StorageCardFb = 9211;
        public const uint StorageConnectClose = 9213;

        public const uint PmarketTitle = 9420;
        public const uint PmarketTitleFb = 9421;
        public const uint PmarketRegItem = 9422;
        public const uint PmarketRegItemFb = 9423;
        public const uint PmarketDisItem = 9424;
        public const uint PmarketDisItemFb = 9425;
        public const uint PmarketOpen = 9426;
        public const uint PmarketOpenFb = 9427;
        public const uint PmarketOpenBrd = 9428;
        public const uint PmarketClose = 9429;
        public const uint PmarketCloseBrd = 9430;
        public const uint PmarketItemInfoReq = 9431;
        public const uint PmarketItems = 9432;
        public const uint PmarketBuy = 9433;
        public const uint PmarketBuyFb = 9434;
        public const uint PmarketItemUpdateBrd = 9435;
        public const uint PmarketSearchOpen = 9436;
        public const uint PmarketSearchOpenFb = 9437;
        public const uint PmarketSearchClose = 9438;
        public const uint PmarketSearch = 9439;
        public const uint PmarketSearchResult = 9440;
        public const uint PmarketRemoteBuy = 9441;
        public const uint PmarketCommonFb = 9442;
        public const uint PmarketSaleLogReq = 9443;
        public const uint PmarketSaleLog = 9444;

        public const uint ConsignListReq = 9450;
        public const uint ConsignList = 9451;
        public const uint ConsignAdd = 9452;
        public const uint ConsignAddAck = 9453;
        public const uint ConsignSendBack = 9454;
        public const uint ConsignSendBackAck = 9455;
        public const uint ConsignBuy = 9456;
        public const uint ConsignBuyAck = 9457;
    }

    /// <summary>One slot of a stall: part of a bag row offered at a unit price.</summary>
    public sealed class StallSlot
    {
        /// <summary>The slot's own number, which the market search lists it under.</summary>
        public long Id;
        public long ItemGuid;
        public int Mid, Sid;
        public long Price;
        public int Count;
        public bool Sold;
    }

    /// <summary>One sale from a stall, as the seller's sale log shows it.</summary>
    public sealed class SaleRecord
    {
        public int Mid, Sid, Count;
        public long Paid;
        public string Buyer;
        public long Unix;
    }

    /// <summary>Items handed to the market to sell while the seller is away; the money waits in the row.</summary>
    public sealed class Consignment
    {
        public long Guid;
        public Item Item;
        public int Left, Total;
        public long Price;
        public long ExpiryUnix;
    }

    public sealed partial class Item
    {
        /// <summary>A copy of this row with another count and guid (a split stack).</summary>
        public Item Split(int count, long guid)
        {
            var copy = (Item)MemberwiseClone();
            copy.Count = count;
            copy.Guid = guid;
            copy.Slot = -1;
            copy.Cell = -1;
            return copy;
        }
    }

    public sealed partial class Character
    {
        /// <summary>When storage channels 1 to 3 close again (unix seconds; 0 never opened); index = channel.</summary>
        public long[] StorageExpiry = new long[Server.StorageChannels];

        /// <summary>The stall lives while its owner is connected.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public string StallTitle = string.Empty;
        [System.Text.Json.Serialization.JsonIgnore] public readonly StallSlot[] StallSlots = new StallSlot[Server.StallSlotCount];
        /// <summary>The connection the stall was opened on; it is open while that connection has this character in the world.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public Session StallSession;
        [System.Text.Json.Serialization.JsonIgnore] public ChannelInfo StallChannel;

        public List<SaleRecord> SaleLog = new List<SaleRecord>();
        public List<Consignment> Consignments = new List<Consignment>();
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8, item = the bag's item record) as the
    /// client's RanMarketClient and RanStorageClient write and read them. Codes of the market:
    /// 0 ok for the stall's own steps; 300 ok and the 3xx codes for buying and the search.
    /// </summary>
    public sealed partial class Server
    {
        public const int StallSlotCount = 24;
        public const int StallTitleMax = 32;
        public const int SearchPageRows = 8;
        public const int ConsignSlotCount = 8;
        public const long ConsignMinPrice = 10;
        public const int ConsignMaxDays = 30;
        public const int StorageCardDays = 30;
        /// <summary>The least time between two searches of one player (the client waits 2 s itself).</summary>
        public static readonly TimeSpan SearchInterval = TimeSpan.FromSeconds(1);

        private const int MarketOk = 0, MarketFail = 1, MarketAlready = 2;
        private const int CodeOk = 300, CodeFail = 301, CodeNoMoney = 302, CodeSoldOut = 303, CodeBagFull = 304,
                          CodeNotFound = 305, CodeWait = 319, CodeMine = 327, CodeClosed = 330, CodeNoItem = 331, CodeFull = 332;
        private const int SellStall = 1, SellConsign = 2;

        private readonly HashSet<Session> searching = new HashSet<Session>();
        private readonly Dictionary<Session, DateTime> lastSearch = new Dictionary<Session, DateTime>();

        /// <summary>Whether the character's stall is open: opened on a connection that still has it in the world.</summary>
        private bool StallOpen(Character c) =>
            c.StallSession != null && c.StallSession.InWorld == c && sessions.ContainsKey(c.StallSession.Id);

        /// <summary>A bag row of this guid that is the named kind of card, or null.</summary>
        private static Item BagCard(Character c, long guid, string type)
        {
            Item item = BagItem(c, guid);
            return IsCard(item, type) ? item : null;
        }

        /// <summary>The first bag row that is the named kind of card, or null.</summary>
        private static Item FirstBagCard(Character c, string type) => c.Items.FirstOrDefault(i => i.Slot < 0 && IsCard(i, type));

        /// <summary>How many pieces of a bag row the stall already offers (unsold slots).</summary>
        private static int Listed(Character c, long guid, int exceptPos = -1)
        {
            int n = 0;
            for (int i = 0; i < StallSlotCount; i++)
                if (i != exceptPos && c.StallSlots[i] != null && !c.StallSlots[i].Sold && c.StallSlots[i].ItemGuid == guid)
                    n += c.StallSlots[i].Count;
            return n;
        }

        /// <summary>Takes count pieces of a row out of a character: the row itself when all go, else a split.</summary>
        private Item TakePieces(Character from, Item row, int count)
        {
            if (count >= row.Count)
            {
                from.Items.Remove(row);
                row.Cell = -1;
                row.Slot = -1;
                return row;
            }
            row.Count -= count;
            return row.Split(count, Store.NewGuid());
        }

        /// <summary>Free bag cells of a character.</summary>
        private static int FreeCells(Character c) => UsableCells(c) - c.Items.Count(i => i.Slot < 0);

        private static void PutInBag(Character c, Item item)
        {
            item.Slot = -1;
            item.Cell = FreeCell(c);
            c.Items.Add(item);
        }

        // ------------------------------------------------------------------ storage card

        /// <summary>Whether a storage channel takes items now: 0 always, 1 to 3 while a card's time runs.</summary>
        private static bool StorageChannelOpen(Character c, int channel) =>
            channel == 0 || (channel > 0 && channel < 4 && c.StorageExpiry[channel] > UnixNow);

        /// <summary>
        /// STORAGE_CARD_USE: long card guid, int channel (1..3) -> STORAGE_CARD_FB: int result, int
        /// channel. One card is used up and the channel opens for <see cref="StorageCardDays"/> days
        /// more; then STORAGE_INFO and PLAYER_ITEMS tell the new state.
        /// </summary>
        [Packet(Msg.StorageCardUse)]
        private void OnStorageCardUse(Session s, PacketReader r)
        {
            long guid = r.I64();
            int channel = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Item card = BagCard(c, guid, "STORAGE_CARD");
            if (card == null || channel < 1 || channel > 3)
            {
                s.Send(Msg.StorageCardFb, new PacketWriter().I32(StorageFail).I32(channel));
                return;
            }
            UseOne(c, card);
            c.StorageExpiry[channel] = Math.Max(c.StorageExpiry[channel], UnixNow) + StorageCardDays * 86400L;
            Store.Save();
            s.Send(Msg.StorageCardFb, new PacketWriter().I32(StorageOk).I32(channel));
            SendStorage(s, true);
            SendItems(s);
        }

        /// <summary>STORAGE_CONNECT_CLOSE (empty): the storage opened without a keeper was closed; nothing is held for it.</summary>
        [Packet(Msg.StorageConnectClose)]
        private void OnStorageConnectClose(Session s, PacketReader r)
        {
        }

        // ------------------------------------------------------------------ own stall

        /// <summary>PMARKET_TITLE: long license, str title -> PMARKET_TITLE_FB: int result, str title.</summary>
        [Packet(Msg.PmarketTitle)]
        private void OnStallTitle(Session s, PacketReader r)
        {
            long license = r.I64();
            string title = (r.Str() ?? string.Empty).Trim();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            if (title.Length > StallTitleMax) title = title.Substring(0, StallTitleMax);
            bool ok = title.Length > 0 && !StallOpen(c) && BagCard(c, license, "PRIVATE_MARKET") != null;
            if (ok) c.StallTitle = title;
            s.Send(Msg.PmarketTitleFb, new PacketWriter().I32(ok ? MarketOk : MarketFail).Str(ok ? title : c.StallTitle));
        }

        /// <summary>
        /// PMARKET_REGITEM: long guid, long unit price, int count -> PMARKET_REGITEM_FB: int result
        /// (2: no more of that row to offer), byte pos, item, long price, int count. The pieces stay
        /// in the bag until sold.
        /// </summary>
        [Packet(Msg.PmarketRegItem)]
        private void OnStallRegItem(Session s, PacketReader r)
        {
            long guid = r.I64();
            long price = r.I64();
            int count = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Item item = BagItem(c, guid);
            int pos = Array.IndexOf(c.StallSlots, null);
            int result = MarketOk;
            if (StallOpen(c) || item == null || price <= 0 || count <= 0 || pos < 0 || IsCard(item, "PRIVATE_MARKET")) result = MarketFail;
            else if (Listed(c, guid) + count > item.Count) result = MarketAlready;
            if (result != MarketOk)
            {
                s.Send(Msg.PmarketRegItemFb, new PacketWriter().I32(result));
                return;
            }
            c.StallSlots[pos] = new StallSlot { Id = Store.NewGuid(), ItemGuid = guid, Mid = item.Mid, Sid = item.Sid, Price = price, Count = count };
            s.Send(Msg.PmarketRegItemFb, WriteItemRecord(new PacketWriter().I32(MarketOk).U8((byte)pos), item).I64(price).I32(count));
        }

        /// <summary>PMARKET_DISITEM: byte pos -> PMARKET_DISITEM_FB: int result, byte pos.</summary>
        [Packet(Msg.PmarketDisItem)]
        private void OnStallDisItem(Session s, PacketReader r)
        {
            int pos = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            bool ok = !StallOpen(c) && pos < StallSlotCount && c.StallSlots[pos] != null;
            if (ok) c.StallSlots[pos] = null;
            s.Send(Msg.PmarketDisItemFb, new PacketWriter().I32(ok ? MarketOk : MarketFail).U8((byte)pos));
        }

        /// <summary>
        /// PMARKET_OPEN: long license -> PMARKET_OPEN_FB: int result (2 already open), byte offline
        /// (0: the stall closes with the connection); PMARKET_OPEN_BRD: int chaNum, str title, byte
        /// premium to the others on the map. Slots whose pieces left the bag are dropped first
        /// (PMARKET_DISITEM_FB for each); a stall needs a title, a license and something to sell.
        /// </summary>
        [Packet(Msg.PmarketOpen)]
        private void OnStallOpen(Session s, PacketReader r)
        {
            long license = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            if (StallOpen(c))
            {
                s.Send(Msg.PmarketOpenFb, new PacketWriter().I32(MarketAlready).U8(0));
                return;
            }
            for (int pos = 0; pos < StallSlotCount; pos++)
            {
                StallSlot slot = c.StallSlots[pos];
                if (slot == null) continue;
                Item item = BagItem(c, slot.ItemGuid);
                if (!slot.Sold && item != null && Listed(c, slot.ItemGuid, pos) + slot.Count <= item.Count) continue;
                c.StallSlots[pos] = null;
                s.Send(Msg.PmarketDisItemFb, new PacketWriter().I32(MarketOk).U8((byte)pos));
            }
            if (c.StallTitle.Length == 0 || BagCard(c, license, "PRIVATE_MARKET") == null || c.StallSlots.All(x => x == null))
            {
                s.Send(Msg.PmarketOpenFb, new PacketWriter().I32(MarketFail).U8(0));
                return;
            }
            c.StallSession = s;
            c.StallChannel = s.Channel;
            s.Send(Msg.PmarketOpenFb, new PacketWriter().I32(MarketOk).U8(0));
            SendToMap(s, Msg.PmarketOpenBrd, new PacketWriter().I32(c.ChaNum).Str(c.StallTitle).U8(0), false);
            Log(s, $"{c.Name} opened stall '{c.StallTitle}'");
        }

        /// <summary>PMARKET_CLOSE (empty) -> PMARKET_CLOSE_BRD: int chaNum to the map, the owner included; sold slots go.</summary>
        [Packet(Msg.PmarketClose)]
        private void OnStallClose(Session s, PacketReader r)
        {
            if (s.InWorld == null || !StallOpen(s.InWorld)) return;
            CloseStall(s.InWorld);
        }

        private void CloseStall(Character c)
        {
            c.StallSession = null;
            for (int i = 0; i < StallSlotCount; i++)
                if (c.StallSlots[i] != null && c.StallSlots[i].Sold) c.StallSlots[i] = null;
            byte[] closed = new PacketWriter().I32(c.ChaNum).ToArray();
            foreach (Session x in InWorldSessions.Where(x => x.Channel == c.StallChannel && x.InWorld.MapId == c.MapId))
                x.Send(Msg.PmarketCloseBrd, closed);
        }

        /// <summary>PMARKET_SALELOG_REQ (empty) -> PMARKET_SALELOG: int n, n x (int mid, int sid, int count, long paid, str buyer, long unix).</summary>
        [Packet(Msg.PmarketSaleLogReq)]
        private void OnSaleLogRequest(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            List<SaleRecord> log = s.InWorld.SaleLog;
            var w = new PacketWriter().I32(log.Count);
            foreach (SaleRecord x in log) w.I32(x.Mid).I32(x.Sid).I32(x.Count).I64(x.Paid).Str(x.Buyer).I64(x.Unix);
            s.Send(Msg.PmarketSaleLog, w);
        }

        // ------------------------------------------------------------------ buying at a stall

        /// <summary>The session of an open stall's owner on this channel, or null.</summary>
        private Session StallOwner(Session asker, int chaNum)
        {
            Session owner = SessionOfChaNum(chaNum);
            return owner != null && owner.Channel == asker.Channel && StallOpen(owner.InWorld) ? owner : null;
        }

        /// <summary>
        /// PMARKET_ITEM_INFO_REQ: int seller -> PMARKET_ITEMS: int seller, str title, byte n, n x
        /// (byte pos, item, long price, int count, byte sold); a closed stall gets
        /// PMARKET_COMMON_FB 330.
        /// </summary>
        [Packet(Msg.PmarketItemInfoReq)]
        private void OnStallItemsRequest(Session s, PacketReader r)
        {
            int seller = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Session owner = StallOwner(s, seller);
            if (owner == null || owner.InWorld.MapId != s.InWorld.MapId)
            {
                s.Send(Msg.PmarketCommonFb, new PacketWriter().I32(CodeClosed));
                return;
            }
            Character c = owner.InWorld;
            var rows = new List<(int Pos, StallSlot Slot, Item Item)>();
            for (int pos = 0; pos < StallSlotCount; pos++)
            {
                StallSlot slot = c.StallSlots[pos];
                Item item = slot != null ? BagItem(c, slot.ItemGuid) : null;
                if (slot != null && (item != null || slot.Sold)) rows.Add((pos, slot, item ?? new Item { Mid = slot.Mid, Sid = slot.Sid, Count = 0, Guid = slot.ItemGuid }));
            }
            var w = new PacketWriter().I32(c.ChaNum).Str(c.StallTitle).U8((byte)rows.Count);
            foreach (var row in rows)
                WriteItemRecord(w.U8((byte)row.Pos), row.Item).I64(row.Slot.Price).I32(row.Slot.Count).Bool(row.Slot.Sold);
            s.Send(Msg.PmarketItems, w);
        }

        /// <summary>PMARKET_BUY: int seller, byte pos, int count -> PMARKET_BUY_FB: int code (see <see cref="StallSale"/>).</summary>
        [Packet(Msg.PmarketBuy)]
        private void OnStallBuy(Session s, PacketReader r)
        {
            int seller = r.I32();
            int pos = r.U8();
            int count = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Session owner = StallOwner(s, seller);
            int code = owner == null || owner.InWorld.MapId != s.InWorld.MapId ? CodeClosed : StallSale(s, owner, pos, count, -1);
            s.Send(Msg.PmarketBuyFb, new PacketWriter().I32(code));
        }

        /// <summary>
        /// Sells count pieces of a stall slot to the buyer at the slot's unit price (a price given
        /// by a search row must still match it). On success the pieces and the money change hands
        /// (PLAYER_ITEMS and PLAYER_MONEY to both), the seller's sale log grows, and
        /// PMARKET_ITEM_UPDATE_BRD (int seller, byte pos, int left, byte sold, str buyer, int
        /// bought, long paid) goes to the seller's map and the buyer.
        /// </summary>
        private int StallSale(Session buyer, Session owner, int pos, int count, long expectPrice)
        {
            Character b = buyer.InWorld, c = owner.InWorld;
            if (buyer == owner || b.ChaNum == c.ChaNum) return CodeMine;
            StallSlot slot = pos >= 0 && pos < StallSlotCount ? c.StallSlots[pos] : null;
            if (slot == null) return CodeNotFound;
            if (slot.Sold || count <= 0 || count > slot.Count) return CodeSoldOut;
            if (expectPrice >= 0 && expectPrice != slot.Price) return CodeFail;
            Item row = BagItem(c, slot.ItemGuid);
            if (row == null || row.Count < count) return CodeNotFound;
            long paid = slot.Price * count;
            if (b.Money < paid) return CodeNoMoney;
            if (FreeCells(b) < 1) return CodeBagFull;

            PutInBag(b, TakePieces(c, row, count));
            b.Money -= paid;
            c.Money += paid;
            slot.Count -= count;
            slot.Sold = slot.Count <= 0;
            c.SaleLog.Add(new SaleRecord { Mid = row.Mid, Sid = row.Sid, Count = count, Paid = paid, Buyer = b.Name, Unix = UnixNow });
            Store.Save();
            Log(buyer, $"{b.Name} bought {count} x {row.Mid}/{row.Sid} from {c.Name} for {paid}");

            byte[] update = new PacketWriter().I32(c.ChaNum).U8((byte)pos).I32(slot.Count).Bool(slot.Sold)
                .Str(b.Name).I32(count).I64(paid).ToArray();
            foreach (Session x in OnSameMap(owner)) x.Send(Msg.PmarketItemUpdateBrd, update);
            if (buyer.Channel != owner.Channel || b.MapId != c.MapId) buyer.Send(Msg.PmarketItemUpdateBrd, update);
            SendItems(buyer);
            SendMoney(buyer, -paid);
            SendItems(owner);
            SendMoney(owner, paid);
            return CodeOk;
        }

        // ------------------------------------------------------------------ market search

        /// <summary>PMARKET_SEARCH_OPEN: long card -> PMARKET_SEARCH_OPEN_FB: int result (0, or 331 without a search card).</summary>
        [Packet(Msg.PmarketSearchOpen)]
        private void OnSearchOpen(Session s, PacketReader r)
        {
            long card = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            bool ok = BagCard(s.InWorld, card, "PMARKET_SEARCH_CARD") != null;
            if (ok) searching.Add(s);
            s.Send(Msg.PmarketSearchOpenFb, new PacketWriter().I32(ok ? MarketOk : CodeNoItem));
        }

        /// <summary>PMARKET_SEARCH_CLOSE (empty): the search window closed.</summary>
        [Packet(Msg.PmarketSearchClose)]
        private void OnSearchClose(Session s, PacketReader r)
        {
            searching.Remove(s);
        }

        private sealed class Offer
        {
            public int SellType;
            public long Guid;
            public Character Seller;
            public Item Item;
            public int Count;
            public long Price;
        }

        /// <summary>Every offer the market lists now: unsold slots of open stalls on the channel and running consignments.</summary>
        private List<Offer> Offers(Session asker)
        {
            var offers = new List<Offer>();
            foreach (Session x in InWorldSessions.Where(x => x.Channel == asker.Channel && StallOpen(x.InWorld)))
            {
                Character c = x.InWorld;
                foreach (StallSlot slot in c.StallSlots)
                {
                    Item item = slot != null && !slot.Sold ? BagItem(c, slot.ItemGuid) : null;
                    if (item != null)
                        offers.Add(new Offer { SellType = SellStall, Guid = slot.Id, Seller = c, Item = item, Count = slot.Count, Price = slot.Price });
                }
            }
            long now = UnixNow;
            foreach (Character c in Store.AllCharacters)
                foreach (Consignment k in c.Consignments.Where(k => k.Left > 0 && k.ExpiryUnix > now))
                    offers.Add(new Offer { SellType = SellConsign, Guid = k.Guid, Seller = c, Item = k.Item, Count = k.Left, Price = k.Price });
            return offers;
        }

        /// <summary>
        /// PMARKET_SEARCH: int item type, int suit, int sub type, int class, int grade, long price
        /// min, long price max, int page, str name -> PMARKET_SEARCH_RESULT: int code, int page, int
        /// pages, int total, byte n, n x (byte sell type, long guid, long row guid, int seller, str
        /// seller name, item, int count, long price). -1 (0 for the prices) leaves a filter open;
        /// the item type is the table's type number, the sub type (or suit) its wear slot, the grade
        /// the least attack grade, the name a part of the item's name. The class filter is not
        /// applied: the item table read here has no class column. Cheapest first, 8 to a page.
        /// </summary>
        [Packet(Msg.PmarketSearch)]
        private void OnSearch(Session s, PacketReader r)
        {
            int itemType = r.I32(), suit = r.I32(), subType = r.I32();
            r.I32();
            int grade = r.I32();
            long priceMin = r.I64(), priceMax = r.I64();
            int page = r.I32();
            string name = (r.Str() ?? string.Empty).Trim();
            if (s.InWorld == null || !r.Ok) return;
            if (!searching.Contains(s))
            {
                s.Send(Msg.PmarketSearchResult, new PacketWriter().I32(CodeFail));
                return;
            }
            DateTime now = DateTime.UtcNow;
            if (lastSearch.TryGetValue(s, out DateTime last) && now - last < SearchInterval)
            {
                s.Send(Msg.PmarketSearchResult, new PacketWriter().I32(CodeWait));
                return;
            }
            lastSearch[s] = now;

            bool Matches(Offer o)
            {
                ItemDef def = DefOf(o.Item.Mid, o.Item.Sid);
                if (itemType >= 0 && (def == null || def.TypeId != itemType)) return false;
                if (suit >= 0 && (def == null || def.SuitSlot != suit)) return false;
                if (subType >= 0 && (def == null || def.SuitSlot != subType)) return false;
                if (grade >= 0 && o.Item.GradeDamage < grade) return false;
                if (priceMin > 0 && o.Price < priceMin) return false;
                if (priceMax > 0 && o.Price > priceMax) return false;
                if (name.Length > 0 && !NameHas(o.Item, def, name)) return false;
                return true;
            }

            List<Offer> found = Offers(s).Where(Matches).OrderBy(o => o.Price).ThenBy(o => o.Guid).ToList();
            int pages = (found.Count + SearchPageRows - 1) / SearchPageRows;
            page = Math.Max(0, Math.Min(page, Math.Max(0, pages - 1)));
            List<Offer> shown = found.Skip(page * SearchPageRows).Take(SearchPageRows).ToList();
            var w = new PacketWriter().I32(CodeOk).I32(page).I32(pages).I32(found.Count).U8((byte)shown.Count);
            foreach (Offer o in shown)
            {
                w.U8((byte)o.SellType).I64(o.Guid).I64(o.Guid).I32(o.Seller.ChaNum).Str(o.Seller.Name);
                WriteItemRecord(w, o.Item).I32(o.Count).I64(o.Price);
            }
            s.Send(Msg.PmarketSearchResult, w);
        }

        private static Dictionary<(int, int), string> englishNames;

        /// <summary>Whether the item's name in the table, or in its English overlay (Locale/en/itemtext.json), holds the text.</summary>
        private static bool NameHas(Item item, ItemDef def, string text)
        {
            if (def != null && def.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (englishNames == null)
            {
                var names = new Dictionary<(int, int), string>();
                string data = FindDataFile("items.json");
                string path = data != null ? Path.Combine(Path.GetDirectoryName(data), "..", "Locale", "en", "itemtext.json") : null;
                if (path != null && File.Exists(path))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (JsonElement e in doc.RootElement.GetProperty("entries").EnumerateArray())
                    {
                        string key = e.GetProperty("key").GetString() ?? string.Empty;
                        string[] parts = key.Split('_');
                        if (parts.Length != 3 || parts[0] != "IN" || !int.TryParse(parts[1], out int mid) || !int.TryParse(parts[2], out int sid)) continue;
                        JsonElement lines = e.GetProperty("lines");
                        if (lines.GetArrayLength() > 0) names[(mid, sid)] = lines[0].GetString() ?? string.Empty;
                    }
                }
                englishNames = names;
            }
            return englishNames.TryGetValue((item.Mid, item.Sid), out string english) && english.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// PMARKET_REMOTE_BUY: long guid, int count, long unit price, int sell type -> PMARKET_COMMON_FB:
        /// int code. Buys from a stall slot found by the search, wherever its seller stands.
        /// </summary>
        [Packet(Msg.PmarketRemoteBuy)]
        private void OnRemoteBuy(Session s, PacketReader r)
        {
            long guid = r.I64();
            int count = r.I32();
            long price = r.I64();
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            int code = CodeNotFound;
            if (!searching.Contains(s)) code = CodeFail;
            else
            {
                foreach (Session owner in InWorldSessions.Where(x => x.Channel == s.Channel && StallOpen(x.InWorld)).ToList())
                {
                    int pos = Array.FindIndex(owner.InWorld.StallSlots, x => x != null && x.Id == guid);
                    if (pos < 0) continue;
                    code = StallSale(s, owner, pos, count, price);
                    break;
                }
            }
            s.Send(Msg.PmarketCommonFb, new PacketWriter().I32(code));
        }

        // ------------------------------------------------------------------ consignment

        /// <summary>
        /// CONSIGN_LIST: int slots, int n, n x (long guid, item, int left, int total, long price,
        /// long expiry, byte expired).
        /// </summary>
        private void SendConsignList(Session s)
        {
            List<Consignment> rows = s.InWorld.Consignments;
            long now = UnixNow;
            var w = new PacketWriter().I32(ConsignSlotCount).I32(rows.Count);
            foreach (Consignment k in rows)
            {
                w.I64(k.Guid);
                WriteItemRecord(w, k.Item).I32(k.Left).I32(k.Total).I64(k.Price).I64(k.ExpiryUnix).Bool(k.ExpiryUnix <= now);
            }
            s.Send(Msg.ConsignList, w);
        }

        /// <summary>CONSIGN_LIST_REQ (empty) -> CONSIGN_LIST.</summary>
        [Packet(Msg.ConsignListReq)]
        private void OnConsignList(Session s, PacketReader r)
        {
            if (s.InWorld == null || !searching.Contains(s)) return;
            SendConsignList(s);
        }

        /// <summary>
        /// CONSIGN_ADD: long guid, int count, int currency (0 gold), long unit price, int days ->
        /// CONSIGN_ADD_ACK: int code; the pieces leave the bag for the market (CONSIGN_LIST,
        /// PLAYER_ITEMS).
        /// </summary>
        [Packet(Msg.ConsignAdd)]
        private void OnConsignAdd(Session s, PacketReader r)
        {
            long guid = r.I64();
            int count = r.I32();
            int currency = r.I32();
            long price = r.I64();
            int days = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Item item = BagItem(c, guid);
            int code = CodeOk;
            if (!searching.Contains(s) || currency != 0 || price < ConsignMinPrice || days < 1 || days > ConsignMaxDays) code = CodeFail;
            else if (item == null || count <= 0 || count > item.Count) code = CodeNoItem;
            else if (c.Consignments.Count >= ConsignSlotCount) code = CodeFull;
            else if (Listed(c, guid) > item.Count - count) code = CodeFail;
            s.Send(Msg.ConsignAddAck, new PacketWriter().I32(code));
            if (code != CodeOk) return;
            Item moved = TakePieces(c, item, count);
            c.Consignments.Add(new Consignment
            {
                Guid = Store.NewGuid(), Item = moved, Left = count, Total = count, Price = price,
                ExpiryUnix = UnixNow + days * 86400L,
            });
            Store.Save();
            SendConsignList(s);
            SendItems(s);
        }

        /// <summary>
        /// CONSIGN_SEND_BACK: long guid -> CONSIGN_SEND_BACK_ACK: int code; the seller collects the
        /// money of what sold (PLAYER_MONEY) and the unsold pieces (PLAYER_ITEMS), and the row goes.
        /// </summary>
        [Packet(Msg.ConsignSendBack)]
        private void OnConsignSendBack(Session s, PacketReader r)
        {
            long guid = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Consignment k = c.Consignments.FirstOrDefault(x => x.Guid == guid);
            int code = !searching.Contains(s) ? CodeFail : k == null ? CodeNotFound : k.Left > 0 && FreeCells(c) < 1 ? CodeBagFull : CodeOk;
            s.Send(Msg.ConsignSendBackAck, new PacketWriter().I32(code));
            if (code != CodeOk) return;
            c.Consignments.Remove(k);
            if (k.Left > 0)
            {
                k.Item.Count = k.Left;
                PutInBag(c, k.Item);
            }
            long earned = (k.Total - k.Left) * k.Price;
            c.Money += earned;
            Store.Save();
            SendConsignList(s);
            SendItems(s);
            if (earned > 0) SendMoney(s, earned);
        }

        /// <summary>
        /// CONSIGN_BUY: long row guid, int count, long total, int sell type -> CONSIGN_BUY_ACK: int
        /// code. The total must be the row's unit price times the count; the money waits in the row
        /// until its seller collects it (a connected seller is sent the new CONSIGN_LIST).
        /// </summary>
        [Packet(Msg.ConsignBuy)]
        private void OnConsignBuy(Session s, PacketReader r)
        {
            long rowGuid = r.I64();
            int count = r.I32();
            long total = r.I64();
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character b = s.InWorld;
            Character seller = Store.AllCharacters.FirstOrDefault(c => c.Consignments.Any(k => k.Guid == rowGuid));
            Consignment k = seller?.Consignments.First(x => x.Guid == rowGuid);
            int code;
            if (!searching.Contains(s)) code = CodeFail;
            else if (k == null || k.ExpiryUnix <= UnixNow) code = CodeNotFound;
            else if (seller.ChaNum == b.ChaNum) code = CodeMine;
            else if (count <= 0 || count > k.Left) code = CodeSoldOut;
            else if (total != k.Price * count) code = CodeFail;
            else if (b.Money < total) code = CodeNoMoney;
            else if (FreeCells(b) < 1) code = CodeBagFull;
            else code = CodeOk;
            s.Send(Msg.ConsignBuyAck, new PacketWriter().I32(code));
            if (code != CodeOk) return;

            Item bought;
            if (count >= k.Item.Count) { bought = k.Item; k.Item = k.Item.Split(0, k.Item.Guid); }
            else { k.Item.Count -= count; bought = k.Item.Split(count, Store.NewGuid()); }
            k.Left -= count;
            PutInBag(b, bought);
            b.Money -= total;
            Store.Save();
            Log(s, $"{b.Name} bought {count} x {bought.Mid}/{bought.Sid} consigned by {seller.Name} for {total}");
            SendItems(s);
            SendMoney(s, -total);
            Session sellerSession = SessionOfChaNum(seller.ChaNum);
            if (sellerSession != null && searching.Contains(sellerSession)) SendConsignList(sellerSession);
        }

        /// <summary>A player who comes into sight with an open stall is shown its title (PMARKET_OPEN_BRD).</summary>
        partial void OnSightShown(Session viewer, Session shown)
        {
            Character c = shown.InWorld;
            if (StallOpen(c)) viewer.Send(Msg.PmarketOpenBrd, new PacketWriter().I32(c.ChaNum).Str(c.StallTitle).U8(0));
        }

        /// <summary>A closed connection closes its stall and its search.</summary>
        private void OnMarketSessionClosed(Session s)
        {
            searching.Remove(s);
            lastSearch.Remove(s);
            foreach (Character c in Store.AllCharacters.Where(c => c.StallSession == s).ToList()) CloseStall(c);
        }
    }
}
