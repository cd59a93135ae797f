/*
 * Keeps the client's copy of the player's own stall, the stall being browsed, the market search
 * page and the consignment list, and talks to the server about them. Send methods check their
 * arguments locally and write records through RanWire's writer; a failed check sends nothing and
 * shows nothing. Handle routes the server's answers to readers that update these static fields and
 * then raise events for the UI. Stall setup replies treat result 0 as success, while market
 * actions use 300 and the 3xx codes that CodeText turns into notices.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client side of the private market: the player's own stall (title, up to 24 sale slots,
    /// open and close, what sold), browsing another player's stall and buying from it, the
    /// market search over every open stall and consignment, and the consignment listings.
    ///
    /// Wire (little-endian, str = u16 length + UTF-8, item = the bag's item record):
    ///   PMARKET_TITLE        i64 license, str title;        _TITLE_FB i32 result, str title
    ///   PMARKET_REGITEM      i64 guid, i64 price, i32 count; _REGITEM_FB i32 result, u8 pos, item, i64 price, i32 count
    ///   PMARKET_DISITEM      u8 pos;                          _DISITEM_FB i32 result, u8 pos
    ///   PMARKET_OPEN         i64 license;                     _OPEN_FB i32 result, u8 offline
    ///   PMARKET_OPEN_BRD     i32 ChaNum, str title, u8 premium;  PMARKET_CLOSE (empty);  _CLOSE_BRD i32 ChaNum
    ///   PMARKET_ITEM_INFO_REQ i32 seller;  PMARKET_ITEMS i32 seller, str title, u8 n, n × (u8 pos, item, i64 price, i32 count, u8 sold)
    ///   PMARKET_BUY          i32 seller, u8 pos, i32 count;  _BUY_FB i32 code
    ///   PMARKET_ITEM_UPDATE_BRD i32 seller, u8 pos, i32 left, u8 sold, str buyer, i32 bought, i64 paid
    ///   PMARKET_SEARCH_OPEN  i64 card;  _SEARCH_OPEN_FB i32 result;  PMARKET_SEARCH_CLOSE (empty)
    ///   PMARKET_SEARCH       i32 item type, i32 suit, i32 sub type, i32 class, i32 grade, i64 price min, i64 price max, i32 page, str name
    ///   PMARKET_SEARCH_RESULT i32 code, i32 page, i32 pages, i32 total, u8 n,
    ///                        n × (u8 sell type, i64 guid, i64 row guid, i32 seller, str seller name, item, i32 count, i64 price)
    ///   PMARKET_REMOTE_BUY   i64 guid, i32 count, i64 price, i32 sell type;  PMARKET_COMMON_FB i32 code
    ///   PMARKET_SALELOG_REQ (empty);  PMARKET_SALELOG i32 n, n × (i32 mid, i32 sid, i32 count, i64 price, str buyer, i64 unix)
    ///   CONSIGN_LIST_REQ (empty);  CONSIGN_LIST i32 slots, i32 n, n × (i64 guid, item, i32 left, i32 total, i64 price, i64 expiry, u8 expired)
    ///   CONSIGN_ADD          i64 guid, i32 count, i32 currency, i64 price, i32 days;  _ADD_ACK i32 code
    ///   CONSIGN_SEND_BACK    i64 guid;  _SEND_BACK_ACK i32 code
    ///   CONSIGN_BUY          i64 row guid, i32 count, i64 total, i32 sell type;  _BUY_ACK i32 code
    /// Results: 0 ok; market codes: 300 ok and the 3xx codes of <see cref="CodeText"/>.
    /// </summary>
    public static class RanMarketClient
    {
        /// <summary>
        /// Number of slots in the player's own stall, which is also MySlots' length. Positions at
        /// or past it are never sent, and such positions from the server are ignored.
        /// </summary>
        public const int Slots = 24;
        /// <summary>The least time between two searches.</summary>
        public const int SearchDelayMs = 2000;

        /// <summary>
        /// Market result codes. CodeOk is the only success in this range. Codes without their own
        /// case in CodeText, CodeFail among them, fall to the general failure text.
        /// </summary>
        public const int CodeOk = 300;
        public const int CodeFail = 301;
        public const int CodeNoMoney = 302;
        public const int CodeSoldOut = 303;
        public const int CodeBagFull = 304;
        public const int CodeNotFound = 305;
        public const int CodeWait = 319;
        public const int CodeMine = 327;
        public const int CodeClosed = 330;
        public const int CodeNoItem = 331;
        public const int CodeFull = 332;

        public sealed class SaleSlot
        {
            /// <summary>
            /// Position of the slot within the stall, 0 to 23, and the byte sent in buy and
            /// withdraw requests.
            /// </summary>
            public byte SalePos;
            public GameSession.OwnedItem Item;
            public long Price;
            public int Number;
            /// <summary>
            /// Set when an update reports the slot as sold or reports no count left. A close
            /// broadcast for our own stall drops sold slots.
            /// </summary>
            public bool Sold;
        }

        public sealed class SaleRecord
        {
            public int MainId;
            public int SubId;
            public int Number;
            public long Price;
            public string Buyer = string.Empty;
            /// <summary>
            /// Local clock time. Records built from sale broadcasts use the time of receipt, while
            /// log rows convert the server's unix seconds.
            /// </summary>
            public DateTime WhenLocal;
        }

        public sealed class SearchRow
        {
            /// <summary>1: a stall's slot; otherwise a consignment.</summary>
            public int SellType;
            public long Guid;
            public long RowGuid;
            public int SellerChaNum;
            public string SellerName = string.Empty;
            public GameSession.OwnedItem Item;
            public int Number;
            public long Price;
        }

        /// <summary>
        /// One consignment listing from the list reply. Left and Total are counts, and ExpireUnix
        /// is kept as raw unix seconds.
        /// </summary>
        public sealed class ConsignRow
        {
            public long Guid;
            public GameSession.OwnedItem Item;
            public int Left;
            public int Total;
            public long Price;
            public long ExpireUnix;
            public bool Expired;
        }

        // ---- own stall ----------------------------------------------------------------------

        public static readonly SaleSlot[] MySlots = new SaleSlot[Slots];
        /// <summary>
        /// Changes only when the server confirms a title, so a rejected title leaves the old one in
        /// place.
        /// </summary>
        public static string MyTitle { get; private set; } = string.Empty;
        /// <summary>
        /// Becomes true on a successful open reply. It becomes false on our own close broadcast or
        /// on ForgetMyStall.
        /// </summary>
        public static bool MyStallOpen { get; private set; }
        /// <summary>The server has confirmed the open stall (not just a remembered one).</summary>
        public static bool MyStallServerConfirmed { get; private set; }
        /// <summary>The stall keeps selling after the player leaves (a timed license).</summary>
        public static bool MyStallOffline { get; private set; }

        /// <summary>
        /// StallSetupChanged follows any change to slots, title or open state. StallOpened and
        /// StallClosed fire only when the open state actually flips.
        /// </summary>
        public static event Action StallSetupChanged;
        public static event Action StallOpened;
        public static event Action StallClosed;
        /// <summary>A line about something of ours that sold.</summary>
        public static event Action<string> MySoldLine;

        /// <summary>
        /// Replaced as a whole by a sale log reply, and appended to as sale broadcasts for our
        /// stall arrive.
        /// </summary>
        public static readonly List<SaleRecord> SaleLog = new List<SaleRecord>();
        public static event Action SaleLogChanged;

        // ---- browsing another stall ---------------------------------------------------------

        public static int BrowseSellerChaNum { get; private set; }
        public static string BrowseTitle { get; private set; } = string.Empty;
        public static readonly List<SaleSlot> BrowseRows = new List<SaleSlot>();
        public static event Action BrowseReceived;

        /// <summary>
        /// Other players' open stalls, keyed by character number. Open broadcasts and browse
        /// replies fill it, close broadcasts empty entries, and StallTitleOf reads it.
        /// </summary>
        private static readonly Dictionary<int, (string Title, bool Premium)> remoteStalls = new Dictionary<int, (string, bool)>();

        // ---- search and consignment ---------------------------------------------------------

        private static readonly List<SearchRow> searchResults = new List<SearchRow>();
        /// <summary>
        /// The list is exposed read-only; only HandleSearchResult and HandleSearchOpenFb change it.
        /// </summary>
        public static IReadOnlyList<SearchRow> SearchResults => searchResults;
        public static int SearchPage { get; private set; }
        public static int SearchPages { get; private set; }
        public static int SearchTotal { get; private set; }
        public static event Action SearchOpened;
        /// <summary>
        /// Carries the reply code, so listeners also learn of rate-limit and failure codes. The
        /// rows and page numbers change only when the code is CodeOk.
        /// </summary>
        public static event Action<int> SearchResult;

        private static readonly List<ConsignRow> consignRows = new List<ConsignRow>();
        public static IReadOnlyList<ConsignRow> ConsignRows => consignRows;
        /// <summary>
        /// Slot count from the last consignment list reply.
        /// </summary>
        public static int ConsignSlots { get; private set; }
        public static event Action ConsignChanged;

        // ---- requests -----------------------------------------------------------------------

        public static void SendTitle(long licenseGuid, string title)
        {
            // A null or whitespace-only title is not sent. The stored title waits for the server's
            // confirmation.
            title = (title ?? string.Empty).Trim();
            if (title.Length == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_TITLE, new RanStorageClient.Writer().Long(licenseGuid).Str(title).ToArray());
        }

        public static void SendRegItem(long guid, long price, int count)
        {
            // A zero guid, or a price or count of zero or below, is dropped locally.
            if (guid == 0 || price <= 0 || count <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_REGITEM, new RanStorageClient.Writer().Long(guid).Long(price).Int(count).ToArray());
        }

        public static void SendDisItem(byte pos)
        {
            // Positions past the last slot never go out.
            if (pos >= Slots) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_DISITEM, new RanStorageClient.Writer().Byte(pos).ToArray());
        }

        public static void SendOpen(long licenseGuid)
        {
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_OPEN, new RanStorageClient.Writer().Long(licenseGuid).ToArray());
        }

        public static void SendClose()
        {
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_CLOSE, Array.Empty<byte>());
        }

        /// <summary>Asks for another player's stall; the answer raises BrowseReceived.</summary>
        public static void RequestStall(int sellerChaNum)
        {
            if (sellerChaNum <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_ITEM_INFO_REQ, new RanStorageClient.Writer().Int(sellerChaNum).ToArray());
        }

        public static void SendBuy(int sellerChaNum, byte pos, int count)
        {
            if (sellerChaNum <= 0 || count <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_BUY, new RanStorageClient.Writer().Int(sellerChaNum).Byte(pos).Int(count).ToArray());
        }

        public static void RequestSaleLog()
        {
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_SALELOG_REQ, Array.Empty<byte>());
        }

        public static void SendSearchOpen(long cardGuid)
        {
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_SEARCH_OPEN, new RanStorageClient.Writer().Long(cardGuid).ToArray());
        }

        public static void SendSearchClose()
        {
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_SEARCH_CLOSE, Array.Empty<byte>());
        }

        /// <summary>A search page; -1 (or 0 for prices) leaves a filter open.</summary>
        public static void SendSearch(int itemType, int suit, int subType, int classMask, int grade,
                                      long priceMin, long priceMax, int page, string name)
        {
            // Filters pass through unchanged. Only the page is clamped, so page -3 is sent as 0,
            // and a null name is sent as an empty string.
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_SEARCH, new RanStorageClient.Writer()
                .Int(itemType).Int(suit).Int(subType).Int(classMask).Int(grade)
                .Long(priceMin).Long(priceMax).Int(Math.Max(0, page)).Str(name ?? string.Empty).ToArray());
        }

        public static void SendRemoteBuy(long guid, int count, long price, int sellType)
        {
            // Only the guid and count are checked; price and sell type are sent as given.
            if (guid == 0 || count <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_PMARKET_REMOTE_BUY, new RanStorageClient.Writer().Long(guid).Int(count).Long(price).Int(sellType).ToArray());
        }

        public static void SendConsignList()
        {
            RanWire.Send(NetMsgType.NET_MSG_CONSIGN_LIST_REQ, Array.Empty<byte>());
        }

        public static void SendConsignAdd(long guid, int count, int currency, long price, int days)
        {
            // The guid, count and price are checked; currency and days are sent as given.
            if (guid == 0 || count <= 0 || price <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_CONSIGN_ADD, new RanStorageClient.Writer().Long(guid).Int(count).Int(currency).Long(price).Int(days).ToArray());
        }

        public static void SendConsignSendBack(long guid)
        {
            if (guid == 0) return;
            RanWire.Send(NetMsgType.NET_MSG_CONSIGN_SEND_BACK, new RanStorageClient.Writer().Long(guid).ToArray());
        }

        public static void SendConsignBuy(long rowGuid, int count, long total, int sellType)
        {
            if (rowGuid == 0 || count <= 0) return;
            RanWire.Send(NetMsgType.NET_MSG_CONSIGN_BUY, new RanStorageClient.Writer().Long(rowGuid).Int(count).Long(total).Int(sellType).ToArray());
        }

        // ---- local state --------------------------------------------------------------------

        /// <summary>Forgets the own stall as the client knew it (leaving the world, a reconnect).</summary>
        public static void ForgetMyStall()
        {
            // Records whether the stall was open before clearing, so StallClosed fires only if it
            // was. StallSetupChanged always fires.
            bool was = MyStallOpen;
            // Clears every slot, sold or not, unlike our own close broadcast, which keeps the
            // unsold ones.
            Array.Clear(MySlots, 0, MySlots.Length);
            MyTitle = string.Empty;
            MyStallOpen = false;
            MyStallServerConfirmed = false;
            MyStallOffline = false;
            StallSetupChanged?.Invoke();
            if (was) StallClosed?.Invoke();
        }

        public static void SetRemoteStall(int chaNum, string title, bool premium)
        {
            // An empty or null title removes the entry, so it also serves to forget a stall.
            if (string.IsNullOrEmpty(title)) remoteStalls.Remove(chaNum);
            else remoteStalls[chaNum] = (title, premium);
        }

        /// <summary>The title of an open stall, or null when the player has none.</summary>
        public static string StallTitleOf(int chaNum)
        {
            // The local player's title comes from MyTitle and counts only while the stall is open.
            // Everyone else's comes from remoteStalls.
            if (chaNum == GameSession.ChaNum) return MyStallOpen ? MyTitle : null;
            return remoteStalls.TryGetValue(chaNum, out var stall) ? stall.Title : null;
        }

        /// <summary>A bag row by guid, or the empty item.</summary>
        public static GameSession.OwnedItem FindBagItem(long guid)
        {
            // Scans the bag in order, and the first row with that guid wins. When nothing matches,
            // it returns the default value.
            IReadOnlyList<GameSession.OwnedItem> bag = GameSession.Bag;
            for (int i = 0; i < bag.Count; i++)
                if (bag[i].Guid == guid) return bag[i];
            return default(GameSession.OwnedItem);
        }

        /// <summary>A trace line for the market's steps.</summary>
        public static void Crumb(string text)
        {
            // Prefixes the text with "market " before passing it to RanPage.Mark.
            RanPage.Mark("market " + text);
        }

        public static string CodeText(int code)
        {
            // Any code not listed here, CodeFail among them, gives the general failure text.
            switch (code)
            {
                case CodeOk:       return Tr.T("ทำรายการสำเร็จ");
                case CodeNoMoney:  return Tr.T("เงินไม่พอ");
                case CodeSoldOut:  return Tr.T("สินค้าชิ้นนี้ขายหมดแล้วหรือเหลือไม่พอ");
                case CodeBagFull:  return Tr.T("กระเป๋าเต็ม");
                case CodeNotFound: return Tr.T("ไม่พบสินค้านี้แล้ว");
                case CodeWait:     return Tr.T("ค้นหาถี่เกินไป รอสักครู่แล้วค้นใหม่");
                case CodeMine:     return Tr.T("ซื้อสินค้าของตัวเองไม่ได้");
                case CodeClosed:   return Tr.T("ร้านนี้ปิดไปแล้ว");
                case CodeNoItem:   return Tr.T("ไม่มีไอเทมนี้ในกระเป๋า");
                case CodeFull:     return Tr.T("ช่องฝากขายเต็มแล้ว");
                default:           return Tr.T("ทำรายการไม่สำเร็จ");
            }
        }

        // ---- the server's answers -----------------------------------------------------------

        public static bool Handle(uint msgType, byte[] p)
        {
            // Returns true for every market and consignment reply so the caller stops there. Buy,
            // common and the three consignment acknowledgements carry only a code and share
            // HandleCodeNotice.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PMARKET_TITLE_FB:        HandleTitleFb(p); return true;
                case NetMsgType.NET_MSG_PMARKET_REGITEM_FB:      HandleRegFb(p); return true;
                case NetMsgType.NET_MSG_PMARKET_DISITEM_FB:      HandleDisFb(p); return true;
                case NetMsgType.NET_MSG_PMARKET_OPEN_FB:         HandleOpenFb(p); return true;
                case NetMsgType.NET_MSG_PMARKET_OPEN_BRD:        HandleOpenBrd(p); return true;
                case NetMsgType.NET_MSG_PMARKET_CLOSE_BRD:       HandleCloseBrd(p); return true;
                case NetMsgType.NET_MSG_PMARKET_ITEMS:           HandleItems(p); return true;
                case NetMsgType.NET_MSG_PMARKET_BUY_FB:          HandleCodeNotice(p); return true;
                case NetMsgType.NET_MSG_PMARKET_ITEM_UPDATE_BRD: HandleItemUpdate(p); return true;
                case NetMsgType.NET_MSG_PMARKET_SEARCH_OPEN_FB:  HandleSearchOpenFb(p); return true;
                case NetMsgType.NET_MSG_PMARKET_SEARCH_RESULT:   HandleSearchResult(p); return true;
                case NetMsgType.NET_MSG_PMARKET_COMMON_FB:       HandleCodeNotice(p); return true;
                case NetMsgType.NET_MSG_PMARKET_SALELOG:         HandleSaleLog(p); return true;
                case NetMsgType.NET_MSG_CONSIGN_LIST:            HandleConsignList(p); return true;
                case NetMsgType.NET_MSG_CONSIGN_ADD_ACK:
                case NetMsgType.NET_MSG_CONSIGN_SEND_BACK_ACK:
                case NetMsgType.NET_MSG_CONSIGN_BUY_ACK:         HandleCodeNotice(p); return true;
                default: return false;
            }
        }

        private static void HandleTitleFb(byte[] p)
        {
            int at = 0;
            // Result 0 means the title was accepted. The title echoed by the server, not the one
            // sent, becomes MyTitle.
            RanWire.ReadInt(p, ref at, out int result);
            RanWire.ReadStr(p, ref at, out string title);
            if (result != 0)
            {
                Notice(Tr.T("ตั้งชื่อร้านไม่สำเร็จ"));
                return;
            }
            MyTitle = title;
            StallSetupChanged?.Invoke();
        }

        private static void HandleRegFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            if (result != 0)
            {
                // Result 2 and every other nonzero result show different game text.
                Notice(RanGameText.Get(result == 2 ? "EMPMARKET_REGITEM_FB_REGITEM" : "EMPMARKET_REGITEM_FB_NOSALE"));
                return;
            }
            // The slot byte, item record, price and count follow only on success. A short packet
            // or an unreadable item record leaves the slots unchanged.
            if (at + 1 > p.Length) return;
            int pos = p[at++];
            if (!WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem item)) return;
            RanWire.ReadLong(p, ref at, out long price);
            RanWire.ReadInt(p, ref at, out int count);
            // The whole record is read before the position check, and a position of 24 or more is
            // dropped. Otherwise the slot gets a fresh unsold SaleSlot, replacing whatever was
            // there.
            if (pos >= Slots) return;
            MySlots[pos] = new SaleSlot { SalePos = (byte)pos, Item = item, Price = price, Number = count };
            StallSetupChanged?.Invoke();
        }

        private static void HandleDisFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            // A failed withdrawal changes nothing and shows no notice. A success empties the slot.
            if (result != 0 || at + 1 > p.Length) return;
            int pos = p[at];
            if (pos >= Slots) return;
            MySlots[pos] = null;
            StallSetupChanged?.Invoke();
        }

        private static void HandleOpenFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            if (result != 0)
            {
                Notice(RanGameText.Get(result == 2 ? "EMPMARKET_OPEN_FB_ALREADY" : "EMPMARKET_OPEN_FB_EMPTY"));
                return;
            }
            // A trailing nonzero byte marks an offline stall, and a missing byte reads as not
            // offline.
            MyStallOffline = at < p.Length && p[at] != 0;
            MyStallOpen = true;
            MyStallServerConfirmed = true;
            // The nameplate shows MyTitle as it stands now, so a title confirmed after this point
            // does not reach it here.
            PlayerNameplate.Local?.SetStallTitle(MyTitle);
            Crumb("opened");
            StallOpened?.Invoke();
            StallSetupChanged?.Invoke();
        }

        private static void HandleOpenBrd(byte[] p)
        {
            int at = 0;
            // Broadcasts about the local character are read but ignored, because the open reply
            // already set our own state.
            if (!RanWire.ReadInt(p, ref at, out int cha)) return;
            RanWire.ReadStr(p, ref at, out string title);
            bool premium = at < p.Length && p[at] != 0;
            if (cha == GameSession.ChaNum) return;
            SetRemoteStall(cha, title, premium);
            RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshStallTitle();
        }

        private static void HandleCloseBrd(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int cha)) return;
            // Our own close acts only if the stall is open, so a repeated broadcast raises no
            // second set of events.
            if (cha == GameSession.ChaNum)
            {
                if (!MyStallOpen) return;
                MyStallOpen = false;
                MyStallServerConfirmed = false;
                // Unsold slots stay listed for the next opening; sold ones are gone.
                for (int i = 0; i < Slots; i++)
                    if (MySlots[i] != null && MySlots[i].Sold) MySlots[i] = null;
                PlayerNameplate.Local?.SetStallTitle(string.Empty);
                Crumb("closed");
                StallClosed?.Invoke();
                StallSetupChanged?.Invoke();
                return;
            }
            // Another player's close forgets their stall and refreshes their nameplate. If that
            // stall is being browsed, its rows are emptied and listeners are told.
            remoteStalls.Remove(cha);
            RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshStallTitle();
            if (BrowseSellerChaNum == cha)
            {
                BrowseRows.Clear();
                BrowseReceived?.Invoke();
            }
        }

        private static void HandleItems(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int seller)) return;
            RanWire.ReadStr(p, ref at, out string title);
            // Every reply replaces the browse state, even for a different seller. The row count is
            // one byte, and a truncated row ends the list while keeping earlier rows.
            BrowseSellerChaNum = seller;
            BrowseTitle = title;
            BrowseRows.Clear();
            if (at < p.Length)
            {
                int n = p[at++];
                for (int i = 0; i < n; i++)
                {
                    if (at + 1 > p.Length) break;
                    byte pos = p[at++];
                    if (!WorldNet.TryReadItemRecord(p, ref at, -1, out GameSession.OwnedItem item)) break;
                    RanWire.ReadLong(p, ref at, out long price);
                    RanWire.ReadInt(p, ref at, out int count);
                    // A missing sold flag reads as not sold.
                    bool sold = at < p.Length && p[at++] != 0;
                    BrowseRows.Add(new SaleSlot { SalePos = pos, Item = item, Price = price, Number = count, Sold = sold });
                }
            }
            // A titled stall seen here is remembered with premium false, replacing any premium
            // flag set by an open broadcast.
            if (seller != GameSession.ChaNum && !string.IsNullOrEmpty(title)) SetRemoteStall(seller, title, false);
            BrowseReceived?.Invoke();
        }

        private static void HandleItemUpdate(byte[] p)
        {
            int at = 0;
            // The seller and slot byte are required; the fields after them can be missing.
            if (!RanWire.ReadInt(p, ref at, out int seller) || at + 1 > p.Length) return;
            int pos = p[at++];
            RanWire.ReadInt(p, ref at, out int left);
            bool sold = at < p.Length && p[at++] != 0;
            RanWire.ReadStr(p, ref at, out string buyer);
            RanWire.ReadInt(p, ref at, out int bought);
            RanWire.ReadLong(p, ref at, out long paid);

            // Browse rows at that position take the new count. A count of 0 marks them sold even
            // without the flag, so left 0 with sold 0 gives Sold true.
            if (BrowseSellerChaNum == seller)
            {
                foreach (SaleSlot row in BrowseRows)
                {
                    if (row.SalePos != pos) continue;
                    row.Number = left;
                    row.Sold = sold || left <= 0;
                }
                BrowseReceived?.Invoke();
            }

            // The rest applies only to our own stall, and only to a slot still held locally.
            if (seller != GameSession.ChaNum || pos >= Slots || MySlots[pos] == null) return;
            SaleSlot mine = MySlots[pos];
            mine.Number = left;
            mine.Sold = sold || left <= 0;
            // When the item table has no entry, the name falls back to main and sub ids, for
            // example "12/3".
            RanItemTable.Item def = RanItemTable.Get(mine.Item.MainId, mine.Item.SubId);
            string name = def != null ? def.Name : mine.Item.MainId + "/" + mine.Item.SubId;
            string line = Tr.F("{0} ซื้อ {1} x{2} ได้เงิน {3:N0}", buyer, name, bought, paid);
            // The record is stamped with the time it was received, unlike server log rows.
            SaleLog.Add(new SaleRecord
            {
                MainId = mine.Item.MainId, SubId = mine.Item.SubId, Number = bought, Price = paid,
                Buyer = buyer, WhenLocal = DateTime.Now,
            });
            MySoldLine?.Invoke(line);
            RanChatManager.PrintSystem(line);
            SaleLogChanged?.Invoke();
            StallSetupChanged?.Invoke();
        }

        private static void HandleSearchOpenFb(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int result);
            if (result != 0)
            {
                Notice(CodeText(result));
                return;
            }
            // A successful open clears the previous search, so the window starts empty on page 0.
            searchResults.Clear();
            SearchPage = 0;
            SearchPages = 0;
            SearchTotal = 0;
            SearchOpened?.Invoke();
        }

        private static void HandleSearchResult(byte[] p)
        {
            int at = 0;
            if (!RanWire.ReadInt(p, ref at, out int code)) return;
            // Any other code keeps the previous rows and page numbers and only passes the code on
            // through SearchResult.
            if (code == CodeOk)
            {
                RanWire.ReadInt(p, ref at, out int page);
                RanWire.ReadInt(p, ref at, out int pages);
                RanWire.ReadInt(p, ref at, out int total);
                SearchPage = page;
                SearchPages = pages;
                SearchTotal = total;
                searchResults.Clear();
                // The row count is one byte, and a missing count means no rows. A truncated row or
                // bad item record ends the list, keeping the rows already read.
                int n = at < p.Length ? p[at++] : 0;
                for (int i = 0; i < n; i++)
                {
                    if (at + 1 > p.Length) break;
                    var row = new SearchRow { SellType = p[at++] };
                    RanWire.ReadLong(p, ref at, out row.Guid);
                    RanWire.ReadLong(p, ref at, out row.RowGuid);
                    RanWire.ReadInt(p, ref at, out row.SellerChaNum);
                    RanWire.ReadStr(p, ref at, out row.SellerName);
                    if (!WorldNet.TryReadItemRecord(p, ref at, -1, out row.Item)) break;
                    RanWire.ReadInt(p, ref at, out row.Number);
                    RanWire.ReadLong(p, ref at, out row.Price);
                    searchResults.Add(row);
                }
            }
            SearchResult?.Invoke(code);
        }

        private static void HandleSaleLog(byte[] p)
        {
            int at = 0;
            // The count is an i32, and the log is cleared only if it reads. A row that fails at
            // its first field ends the list.
            if (!RanWire.ReadInt(p, ref at, out int n)) return;
            SaleLog.Clear();
            for (int i = 0; i < n; i++)
            {
                var rec = new SaleRecord();
                if (!RanWire.ReadInt(p, ref at, out rec.MainId)) break;
                RanWire.ReadInt(p, ref at, out rec.SubId);
                RanWire.ReadInt(p, ref at, out rec.Number);
                RanWire.ReadLong(p, ref at, out rec.Price);
                RanWire.ReadStr(p, ref at, out rec.Buyer);
                RanWire.ReadLong(p, ref at, out long unix);
                // The server's unix seconds are converted to the local clock for display.
                rec.WhenLocal = DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
                SaleLog.Add(rec);
            }
            SaleLogChanged?.Invoke();
        }

        private static void HandleConsignList(byte[] p)
        {
            int at = 0;
            // If the slot count cannot be read, the list and slots stay as they were.
            if (!RanWire.ReadInt(p, ref at, out int slots)) return;
            ConsignSlots = slots;
            RanWire.ReadInt(p, ref at, out int n);
            consignRows.Clear();
            for (int i = 0; i < n; i++)
            {
                var row = new ConsignRow();
                if (!RanWire.ReadLong(p, ref at, out row.Guid)) break;
                if (!WorldNet.TryReadItemRecord(p, ref at, -1, out row.Item)) break;
                RanWire.ReadInt(p, ref at, out row.Left);
                RanWire.ReadInt(p, ref at, out row.Total);
                RanWire.ReadLong(p, ref at, out row.Price);
                RanWire.ReadLong(p, ref at, out row.ExpireUnix);
                // A missing expired flag reads as not expired.
                row.Expired = at < p.Length && p[at++] != 0;
                consignRows.Add(row);
            }
            ConsignChanged?.Invoke();
        }

        /// <summary>A market answer that is only a code: a notice unless it is success.</summary>
        private static void HandleCodeNotice(byte[] p)
        {
            int at = 0;
            RanWire.ReadInt(p, ref at, out int code);
            // Both 0 and 300 count as success and show the success text. Every other code is
            // mapped through CodeText.
            if (code == 0 || code == CodeOk)
            {
                Notice(CodeText(CodeOk));
                return;
            }
            Notice(CodeText(code));
        }

        private static void Notice(string text)
        {
            // Empty text shows nothing, and nothing shows when no HUD instance exists.
            if (string.IsNullOrEmpty(text)) return;
            RanHudMobile.Instance?.ShowNotice(text);
        }
    }
}
