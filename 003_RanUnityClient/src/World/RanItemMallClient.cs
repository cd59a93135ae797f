/*
 * Client-side end of the item mall protocol. It builds request packets and sends them through
 * NetworkManager, and it parses replies that arrive through PacketHandler into static state and
 * events. EnsureListening must run before any reply can be seen; it subscribes OnPacket, which
 * routes each reply id to its parser. Each parser reads the payload with the bounds-checked Try*
 * helpers and ReadStr, updates the shared catalogue, balance or tier state, then raises the
 * matching event for UI code. Clear resets the cached account state when the character changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Thin client for the shop's own wire protocol, with its own Msg.* constants.
    /// </summary>
    public static class RanItemMallClient
    {
        public const byte WalletAuto = 0;
        public const byte WalletReal = 1;
        public const byte WalletLocked = 3;
        public const byte CurrencyGameMoney = 4;
        public const byte CapGoldMoney = 1;
        public const int FbBuyNotEnoughMoney = 7;
        public const string GoldMallMarker = "GoldMall1022";

        /// <summary>
        /// RefundOp* goes in byte 0 of a refund request and RefundFrom* in byte 1; OnRefundFb reads
        /// the same two bytes back first from the reply.
        /// </summary>
        public const byte RefundOpAsk = 1;
        public const byte RefundOpConfirm = 2;
        public const byte RefundFromBag = 1;
        public const byte RefundFromMail = 2;

        public static class Msg
        {
            /// <summary>
            /// Each reply id is its request id plus one. OnPacket dispatches replies only; it
            /// ignores request ids. The block starts at 0x2724 (10020), clear of the Last Survivor
            /// codes (9920-9927) that travel on the same connection.
            /// </summary>
            public const uint CatalogReq = 0x2724, CatalogState = 0x2725;
            public const uint BalanceReq = 0x2726, BalanceState = 0x2727;
            public const uint BuyReq = 0x2728, BuyFb = 0x2729;
            public const uint CardRedeemReq = 0x272A, CardFb = 0x272B;
            public const uint PromptPayReq = 0x272C, PromptPayFb = 0x272D;
            public const uint IntentStatusReq = 0x272E, IntentStatusFb = 0x272F;
            public const uint TierInfoReq = 0x2730, TierInfo = 0x2731;
            public const uint TopupWebReq = 0x2732, TopupWebFb = 0x2733;
            public const uint RefundReq = 0x2736, RefundFb = 0x2737;
        }

        public sealed class ProductItem
        {
            public int Mid;
            public int Sid;
            public int Count;
        }

        /// <summary>
        /// Built only by OnCatalog, one per product record in the catalog reply; the catalog list
        /// replaces all products on every reply.
        /// </summary>
        public sealed class Product
        {
            public int Id;
            public string Name = "";
            public string Category = "";
            /// <summary>
            /// Starts at 1 but is overwritten from the packet's currency byte; the value 4 (the
            /// same as CurrencyGameMoney) is what IsGameMoney tests.
            /// </summary>
            public byte Currency = 1;
            public long PricePoints;       // price in the product's own unit (see IsGameMoney)
            public bool Hot;
            public bool New;
            public bool Refundable;
            /// <summary>
            /// Filled from the product's item records; when exactly one item is present outside a
            /// Thai locale, OnCatalog uses it to look up a display name.
            /// </summary>
            public readonly List<ProductItem> Items = new List<ProductItem>();
            /// <summary>True when this product is priced in game money.</summary>
            public bool IsGameMoney { get { return Currency == 4; } }
        }

        private static readonly List<Product> catalog = new List<Product>();
        /// <summary>
        /// Category names in the order first seen in the catalog reply, deduplicated by the name
        /// after Tr.Server, so two ids with the same resulting name share one entry.
        /// </summary>
        private static readonly List<string> categoryOrder = new List<string>();
        public static IReadOnlyList<Product> Catalog { get { return catalog; } }
        public static bool CatalogLoaded { get; private set; }
        /// <summary>
        /// Set by balance replies, successful non-game-money buys, successful card redeems and
        /// intent replies with state 1; BalanceKnown flips to true with the first of these.
        /// </summary>
        public static long Balance { get; private set; }
        public static bool BalanceKnown { get; private set; }
        // Split balance: filled only when the server sends the extended balance reply.
        public static long RealBalance { get; private set; }
        public static long LockedBalance { get; private set; }
        public static bool SplitKnown { get; private set; }
        public static IReadOnlyList<string> CategoryOrder { get { return categoryOrder; } }
        public static event Action CatalogChanged;
        public static event Action BalanceChanged;

        /// <summary>
        /// Arguments are success (code 0), two ints that OnBuyFb always passes as 0, and the reason
        /// text (empty on success).
        /// </summary>
        public static event Action<bool, int, int, string> BuyResult;
        public static event Action<bool /*ok*/, long /*credited*/, string /*reason*/> CardResult;
        public static event Action<string /*paymentUrl or reason*/, string /*returnUrl*/, int /*ttlSeconds*/> PromptPayCreated;
        public static event Action<string /*reference*/, int /*state: 0 pending 1 credited 2 other*/, long /*amount*/> IntentStatus;

        // ---- Customer tier -------------------------------------------------
        public static bool TierLoaded { get; private set; }
        public static string TierName { get; private set; } = "";
        public static string TierColorHex { get; private set; } = "";
        public static int TierPercentX100 { get; private set; }
        public static long CumulativeTHB { get; private set; }
        public static long NextThresholdTHB { get; private set; }
        public static string NextTierName { get; private set; } = "";
        public static event Action TierChanged;

        public sealed class TierRow
        {
            public string Name = "";
            public long ThresholdTHB;
            public int PercentX100;
            public string ColorHex = "";
        }

        /// <summary>
        /// Rebuilt on every successful tier reply and emptied on a failed one or by Clear.
        /// </summary>
        private static readonly List<TierRow> tierTable = new List<TierRow>();
        public static IReadOnlyList<TierRow> Tiers { get { return tierTable; } }
        /// <summary>
        /// Top-up package prices (THB); replaced by the server's list once a
        /// top-up reply carries one.
        /// </summary>
        public static long[] TopupPackages { get; private set; } = { 99, 199, 299, 599, 1000, 1999, 2999, 4999, 10000 };
        /// <summary>True once the server has sent its package list.</summary>
        public static bool TopupPackagesKnown { get; private set; }
        public static event Action<long /*credited THB, 0 if unknown*/, string /*url or empty*/, string /*reason text*/> TopupWeb;

        /// <summary>
        /// One shared generator; NewRequestId locks on it because System.Random is not safe for
        /// concurrent use.
        /// </summary>
        private static readonly Random reqRng = new Random();

        /// <summary>
        /// Resets catalogue, balance, split balance and tier state; TopupPackages,
        /// TopupPackagesKnown and all event subscribers are left as they are.
        /// </summary>
        public static void Clear()
        {
            catalog.Clear();
            categoryOrder.Clear();
            CatalogLoaded = false;
            Balance = 0;
            BalanceKnown = false;
            RealBalance = LockedBalance = 0;
            SplitKnown = false;
            // Drop the previous character's tier so the next account never shows it
            // until its own tier reply lands.
            tierTable.Clear();
            TierLoaded = false;
            TierName = NextTierName = TierColorHex = "";
            TierPercentX100 = 0;
            NextThresholdTHB = CumulativeTHB = 0;
        }

        /// <summary>
        /// Idempotent: returns early when there is no handler or it is already hooked. When
        /// PacketHandler.Instance has changed, the old handler is unsubscribed first so only the
        /// current one feeds OnPacket, and OnPacket is never subscribed twice to the same handler.
        /// </summary>
        public static void EnsureListening()
        {
            PacketHandler handler = PacketHandler.Instance;
            if (handler == null || handler == hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = handler;
            handler.OnPacketReceived += OnPacket;
        }
        private static PacketHandler hooked;

        /// <summary>
        /// Only reply ids are handled; any other message type on the connection, including request
        /// ids and unrelated codes, falls through the switch and is ignored.
        /// </summary>
        private static void OnPacket(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case Msg.CatalogState: OnCatalog(p); break;
                case Msg.BalanceState: OnBalance(p); break;
                case Msg.BuyFb: OnBuyFb(p); break;
                case Msg.CardFb: OnCardFb(p); break;
                case Msg.PromptPayFb: OnPromptPayFb(p); break;
                case Msg.IntentStatusFb: OnIntentStatusFb(p); break;
                case Msg.TierInfo: OnTierInfo(p); break;
                case Msg.TopupWebFb: OnTopupWebFb(p); break;
                case Msg.RefundFb: OnRefundFb(p); break;
            }
        }

        /// <summary>
        /// Drops the request when NetworkManager.Instance is null; no error or event is raised, so
        /// the UI simply never sees a reply.
        /// </summary>
        private static void Send(uint type, byte[] body)
        {
            NetworkManager nm = NetworkManager.Instance;
            if (nm == null) return;
            nm.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>
        /// The catalogue request carries a single byte 1, while the plain balance request below
        /// carries an empty body.
        /// </summary>
        public static void SendCatalogReq() { Send(Msg.CatalogReq, new byte[] { 1 }); }
        public static void SendBalanceReq() { Send(Msg.BalanceReq, Array.Empty<byte>()); }

        // A balance request with flag 1 doubles as a tier-info request.
        public static void SendTierInfoReq() { Send(Msg.BalanceReq, new byte[] { 1 }); }
        /// <summary>wallet: which balance to pay from; <see cref="WalletAuto"/> lets
        /// the server choose. reqId: pass one <see cref="NewRequestId"/> per action
        /// and reuse it for a resend of that action.</summary>
        public static void SendBuy(int productId, int count, byte wallet = WalletAuto,
                                   uint reqId = 0)
        {
            // Layout (14 bytes, host byte order via BitConverter): productId at 0-3, count at 4-7,
            // wallet at 8, reqId at 12 bytes' worth at 9-12, and a constant 1 at 13.
            byte[] b = new byte[14];
            Array.Copy(BitConverter.GetBytes(productId), 0, b, 0, 4);
            Array.Copy(BitConverter.GetBytes(count), 0, b, 4, 4);
            b[8] = wallet;
            Array.Copy(BitConverter.GetBytes(reqId), 0, b, 9, 4);
            b[13] = 1;
            Send(Msg.BuyReq, b);
        }
        /// <summary>Random nonzero 32-bit id for one action.</summary>
        public static uint NewRequestId()
        {
            // Next(1, int.MaxValue) gives 1..2147483646, so the low 31 bits are never all zero;
            // XOR with 0 or 1<<31 then sets the top bit half the time. Example: 5 with a top-bit
            // draw of 1 becomes 0x80000005, still nonzero.
            lock (reqRng) return (uint)reqRng.Next(1, int.MaxValue) ^ ((uint)reqRng.Next(0, 2) << 31);
        }
        /// <summary>
        /// Card code and payment reference are sent as a ushort length followed by UTF-8 bytes; the
        /// two top-up amounts are sent as a bare 8-byte long.
        /// </summary>
        public static void SendCardRedeem(string code) { Send(Msg.CardRedeemReq, WriteStr(code)); }
        public static void SendPromptPay(long amountThb) { Send(Msg.PromptPayReq, BitConverter.GetBytes(amountThb)); }
        public static void SendIntentStatus(string reference) { Send(Msg.IntentStatusReq, WriteStr(reference)); }
        public static void SendTopupWeb(long amountThb) { Send(Msg.TopupWebReq, BitConverter.GetBytes(amountThb)); }

        /// <summary>
        /// Maps a server result code to a display string. Code 0 gives an empty string; codes 1, 90
        /// and 91 read the same for every flow. For codes 2-7, kind picks the message: 'b' for buy,
        /// 'c' for card and 'p' for payment and top-up. Any code or kind without a match gets the
        /// generic fallback.
        /// </summary>
        private static string ReasonText(int code, char kind)
        {
            switch (code)
            {
                case 0: return "";
                case 1: return Tr.T("ร้านค้าปิดชั่วคราว");
                case 90: return Tr.T("ปิดปรับปรุงชั่วคราว");
                case 91: return Tr.T("คำขอไม่ถูกต้อง");
                case 2: return kind == 'b' ? Tr.T("ไม่พบสินค้า") : (kind == 'c' ? Tr.T("โค้ดไม่ถูกต้อง") : (kind == 'p' ? Tr.T("ยอดเงินไม่ถูกต้อง (20 - 100,000 บาท)") : Tr.T("เกิดข้อผิดพลาด")));
                case 3: return kind == 'b' ? Tr.T("สินค้ายังไม่เปิดขาย") : (kind == 'c' ? Tr.T("โค้ดนี้ถูกใช้แล้ว") : (kind == 'p' ? Tr.T("มีรายการรอชำระค้างอยู่หลายรายการ") : Tr.T("เกิดข้อผิดพลาด")));
                case 4: return kind == 'b' ? Tr.T("สินค้าหมด") : (kind == 'c' ? Tr.T("โค้ดหมดอายุหรือถูกยกเลิก") : Tr.T("เกิดข้อผิดพลาด"));
                case 5: return kind == 'b' ? Tr.T("ซื้อครบจำนวนที่กำหนดต่อบัญชีแล้ว") : Tr.T("เกิดข้อผิดพลาด");
                case 6: return kind == 'b' ? Tr.T("พอยต์ไม่พอ") : Tr.T("เกิดข้อผิดพลาด");
                case 7: return kind == 'b' ? Tr.T("เงินเกมไม่พอ") : Tr.T("เกิดข้อผิดพลาด");
                default: return Tr.T("เกิดข้อผิดพลาด");
            }
        }

        private static void OnCatalog(byte[] p)
        {
            // State is cleared and CatalogLoaded set before parsing, so even a failed or empty
            // reply leaves an empty, loaded catalogue and still raises CatalogChanged.
            catalog.Clear();
            categoryOrder.Clear();
            CatalogLoaded = true;
            int at = 0;
            byte ok;
            if (!TryByte(p, ref at, out ok) || ok == 0)
            {
                if (CatalogChanged != null) CatalogChanged();
                return;
            }
            Dictionary<int, string> cat = new Dictionary<int, string>();
            int catCount;
            if (TryInt(p, ref at, out catCount))
            for (int i = 0; i < catCount; i++)
            {
                int id;
                if (!TryInt(p, ref at, out id)) break;
                // Each category record is an int id, a name string and a second string that is
                // skipped; the name passes through Tr.Server and is keyed by id for the product
                // loop.
                string raw = ReadStr(p, ref at);
                ReadStr(p, ref at);
                string name = Tr.Server(raw);
                cat[id] = name;
                if (!categoryOrder.Contains(name)) categoryOrder.Add(name);
            }
            int prodCount;
            if (TryInt(p, ref at, out prodCount))
            for (int i = 0; i < prodCount; i++)
            {
                Product pr = new Product();
                int catId;
                // A product whose header, price or per-product fields run short is dropped and
                // parsing stops; products already added are kept.
                if (!TryInt(p, ref at, out pr.Id) || !TryInt(p, ref at, out catId)) break;
                string cname;
                // A category id that was not listed in the category section falls back to the
                // generic Tr.T label.
                pr.Category = cat.TryGetValue(catId, out cname) ? cname : Tr.T("อื่นๆ");
                pr.Name = ReadStr(p, ref at);
                ReadStr(p, ref at);
                ReadStr(p, ref at);
                long price;
                // After the name come two skipped strings, then the currency byte and the price as
                // an 8-byte long.
                if (!TryByte(p, ref at, out pr.Currency) || !TryLong(p, ref at, out price)) break;
                pr.PricePoints = price;
                byte flags;
                long pinSale;
                int pinPerUser;
                if (!TryLong(p, ref at, out pinSale) || !TryInt(p, ref at, out pinPerUser)) break;
                int perPerson;
                if (!TryInt(p, ref at, out perPerson)) break;
                if (!TryByte(p, ref at, out flags)) break;
                // Flag bits: 1 is Hot, 2 is New, 8 is Refundable; other bits are not used here.
                pr.Hot = (flags & 1) != 0;
                pr.New = (flags & 2) != 0;
                pr.Refundable = (flags & 8) != 0;
                int nItems;
                if (!TryInt(p, ref at, out nItems)) break;
                bool truncated = false;
                for (int j = 0; j < nItems; j++)
                {
                    int mid, sid, cnt;
                    byte ctype, isRand;
                    // Each item record is mid, sid, count (ints), two bytes and a trailing int;
                    // only mid, sid and count are kept.
                    if (!TryInt(p, ref at, out mid) || !TryInt(p, ref at, out sid)
                        || !TryInt(p, ref at, out cnt) || !TryByte(p, ref at, out ctype)
                        || !TryByte(p, ref at, out isRand) || !TryInt(p, ref at, out perPerson))
                    {
                        // Unlike a short product header, a short item list still keeps the product
                        // with the items read so far, then stops the product loop once it has been
                        // added.
                        truncated = true;
                        break;
                    }
                    pr.Items.Add(new ProductItem { Mid = mid, Sid = sid, Count = cnt });
                }
                // Under a Thai locale the server's own name is used. Elsewhere a
                // single-item product takes the item table's name when it has one,
                // and the server's name is the fallback.
                if (!Tr.IsThai && pr.Items.Count == 1)
                {
                    RanItemTable.Item entry = RanItemTable.Get(pr.Items[0].Mid, pr.Items[0].Sid);
                    if (entry != null && !string.IsNullOrEmpty(entry.Name)) pr.Name = entry.Name;
                    else pr.Name = Tr.Server(pr.Name);
                }
                else
                {
                    pr.Name = Tr.Server(pr.Name);
                }
                catalog.Add(pr);
                if (truncated) break;
            }
            if (CatalogChanged != null) CatalogChanged();
        }

        private static void OnBalance(byte[] p)
        {
            int at = 0;
            byte ok;
            // Missing or zero status byte ignores the reply entirely: no state changes and no
            // BalanceChanged.
            if (!TryByte(p, ref at, out ok) || ok == 0) return;
            long bal;
            if (!TryLong(p, ref at, out bal)) return;
            Balance = bal;
            BalanceKnown = true;
            // Split fields ride the same packet - an older payload simply fails
            // these reads and leaves SplitKnown false.
            long realBal, lockedBal, pendingRefunds;
            // All three extra longs must be present for the split to be taken; the first of them
            // is read past, and a partial tail keeps the previous split values and SplitKnown
            // unchanged.
            if (TryLong(p, ref at, out pendingRefunds)
                && TryLong(p, ref at, out realBal) && TryLong(p, ref at, out lockedBal))
            {
                RealBalance = realBal;
                LockedBalance = lockedBal;
                SplitKnown = true;
            }
            if (BalanceChanged != null) BalanceChanged();
        }

        private static void OnBuyFb(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            // Reply layout: int code, a skipped string, currency byte, then an optional balance
            // long. A missing currency byte reads as 0, so it is treated as the non-game-money
            // path.
            ReadStr(p, ref at);
            byte currency;
            TryByte(p, ref at, out currency);
            long balance;
            bool hasBalance = TryLong(p, ref at, out balance);
            // Game-money purchases never touch Balance. On code 7 with a balance present, the
            // reason is the formatted message built from that long instead of the plain code text.
            if (currency == CurrencyGameMoney)
            {
                string reason = code == FbBuyNotEnoughMoney && hasBalance
                    ? Tr.F("เงินเกมไม่พอ ต้องใช้ {0:N0}", new object[]{balance})
                    : ReasonText(code, 'b');
                if (BuyResult != null) BuyResult(code == 0, 0, 0, reason);
                return;
            }
            if (hasBalance && code == 0)
            {
                Balance = balance;
                BalanceKnown = true;
                if (BalanceChanged != null) BalanceChanged();
                // After a successful point purchase the total is known but the real/locked split
                // may be stale, so a fresh balance request is sent whenever a split has been seen.
                if (SplitKnown) SendBalanceReq();
            }
            if (BuyResult != null) BuyResult(code == 0, 0, 0, ReasonText(code, 'b'));
        }

        private static void OnCardFb(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            long amt;
            // The credited amount defaults to 0 when absent and is reported through CardResult
            // either way; the balance is applied only on success with the long present.
            TryLong(p, ref at, out amt);
            long balance;
            if (TryLong(p, ref at, out balance) && code == 0)
            {
                if (SplitKnown) SendBalanceReq();
                Balance = balance;
                BalanceKnown = true;
                if (BalanceChanged != null) BalanceChanged();
            }
            if (CardResult != null) CardResult(code == 0, amt, ReasonText(code, 'c'));
        }

        private static void OnPromptPayFb(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            string url = ReadStr(p, ref at);
            string ret = ReadStr(p, ref at);
            long reserved, resolved, expiresAt;
            TryLong(p, ref at, out reserved);
            TryLong(p, ref at, out resolved);
            TryLong(p, ref at, out expiresAt);
            // Seconds from now until the server's expiry, clamped at 0. With expiresAt missing
            // (0), the difference is negative, so ttl becomes 0.
            int ttl = (int)Math.Max(0, expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (code != 0)
            {
                // On failure the first event argument carries the reason text rather than a URL,
                // with an empty return URL and ttl 0.
                if (PromptPayCreated != null) PromptPayCreated(ReasonText(code, 'p'), "", 0);
                return;
            }
            if (PromptPayCreated != null) PromptPayCreated(url, ret, ttl);
        }

        private static void OnIntentStatusFb(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            string referenceId = ReadStr(p, ref at);
            byte state;
            // Without the state byte the reply is dropped; the amount defaults to 0 if absent.
            if (!TryByte(p, ref at, out state)) return;
            long amtTHB;
            TryLong(p, ref at, out amtTHB);
            long balance;
            if (TryLong(p, ref at, out balance) && state == 1)
            {
                Balance = balance;
                BalanceKnown = true;
                if (BalanceChanged != null) BalanceChanged();
            }
            // State 1 maps to 1, state 0 to 0, anything else to 2; then a nonzero code without
            // state 1 forces 0. Example: code 5, state 2 gives 2 and then 0; code 5, state 1 stays
            // 1.
            int mapped = state == 1 ? 1 : (state == 0 ? 0 : 2);
            if (code != 0 && state != 1) mapped = 0;
            if (IntentStatus != null) IntentStatus(referenceId, mapped, amtTHB);
        }

        // ---- Refund (Msg.RefundReq / Msg.RefundFb) ------------------------
        public sealed class RefundAnswer
        {
            public byte Op;        // 1 = ask, 2 = confirm
            public byte Source;    // 1 = bag slot, 2 = mailbox
            public byte Code;      // 0 = ok
            public long Key;       // the Key the client asked about
            public int Mid, Sid, Count;
            public int MinutesLeft;
            public byte Currency;
            public long Points;
            public bool Credited;  // Confirm only
            public long Arg1, Arg2;
            public string ProductName = "";
            public string ServerText = "";
            public bool Ok { get { return Code == 0; } }
        }

        public static event Action<RefundAnswer> RefundAnswered;

        /// <summary>Ask what a refund of <c>key</c> is worth.</summary>
        public static void SendRefundAsk(byte source, long key)
        {
            // Ask layout (10 bytes): op at 0, source at 1, key as 8 bytes at 2-9.
            byte[] b = new byte[1 + 1 + 8];
            b[0] = RefundOpAsk;
            b[1] = source;
            Array.Copy(BitConverter.GetBytes(key), 0, b, 2, 8);
            Send(Msg.RefundReq, b);
        }

        public static void SendRefundConfirm(byte source, long key, byte currency,
            long points)
        {
            // Confirm layout (19 bytes): op, source, key at 2-9, currency at 10, points at 11-18.
            byte[] b = new byte[1 + 1 + 8 + 1 + 8];
            b[0] = RefundOpConfirm;
            b[1] = source;
            Array.Copy(BitConverter.GetBytes(key), 0, b, 2, 8);
            b[10] = currency;
            Array.Copy(BitConverter.GetBytes(points), 0, b, 11, 8);
            Send(Msg.RefundReq, b);
        }

        private static void OnRefundFb(byte[] p)
        {
            int at = 0;
            RefundAnswer r = new RefundAnswer();
            // The four-field header (op, source, key, code) must be complete or nothing is raised.
            if (!TryByte(p, ref at, out r.Op) || !TryByte(p, ref at, out r.Source)
                || !TryLong(p, ref at, out r.Key) || !TryByte(p, ref at, out r.Code)) return;
            // On an error code the extra longs and server text are optional, so a short error
            // reply is still raised with defaults.
            if (r.Code != 0)
            {
                TryLong(p, ref at, out r.Arg1);
                TryLong(p, ref at, out r.Arg2);
                r.ServerText = ReadStr(p, ref at);
            }
            else if (r.Op == 1)
            {
                // A successful ask must carry every quote field; if any is missing the answer is
                // dropped without raising RefundAnswered.
                if (!TryInt(p, ref at, out r.Mid) || !TryInt(p, ref at, out r.Sid)
                    || !TryInt(p, ref at, out r.Count) || !TryByte(p, ref at, out r.Currency)
                    || !TryLong(p, ref at, out r.Points) || !TryInt(p, ref at, out r.MinutesLeft)) return;
                r.ProductName = ReadStr(p, ref at);
            }
            else if (r.Op == 2)
            {
                // Confirm fields are optional; Credited stays false when its byte is absent.
                TryByte(p, ref at, out r.Currency);
                TryLong(p, ref at, out r.Points);
                byte c;
                if (TryByte(p, ref at, out c)) r.Credited = c != 0;
            }
            else return;
            if (RefundAnswered != null) RefundAnswered(r);
        }

        // ---- Wire helpers: bounds-checked reads so a short/odd packet can't throw -------

        private static bool TryByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            // Every Try* reader sets its out value to 0 and leaves the cursor unmoved when the
            // bytes are short, so a failed read never advances past the packet end.
            if (p == null || at + 1 > p.Length) return false;
            v = p[at]; at += 1; return true;
        }
        private static bool TryUShort(byte[] p, ref int at, out ushort v)
        {
            v = 0;
            if (p == null || at + 2 > p.Length) return false;
            v = BitConverter.ToUInt16(p, at); at += 2; return true;
        }
        private static bool TryInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }
        private static bool TryLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8; return true;
        }

        private static string ReadStr(byte[] p, ref int at)
        {
            // Strings are a ushort length in host byte order, then UTF-8 bytes. A zero length, or
            // one that overruns the packet, yields an empty string and leaves the cursor just past
            // the 2-byte prefix.
            if (p == null || at + 2 > p.Length) return "";
            int len = BitConverter.ToUInt16(p, at); at += 2;
            if (len <= 0 || at + len > p.Length) return "";
            string s = System.Text.Encoding.UTF8.GetString(p, at, len);
            at += len;
            return s;
        }

        private static byte[] WriteStr(string s)
        {
            // Null is written as a zero-length string. The length is cast to ushort, so it counts
            // UTF-8 bytes rather than characters.
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
            byte[] o = new byte[2 + b.Length];
            Array.Copy(BitConverter.GetBytes((ushort)b.Length), 0, o, 0, 2);
            Array.Copy(b, 0, o, 2, b.Length);
            return o;
        }

        private static void OnTierInfo(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            // A failed tier reply empties the table and clears TierLoaded but keeps the name,
            // percent and threshold fields from earlier, then still raises TierChanged.
            if (code != 0)
            {
                TierLoaded = false;
                tierTable.Clear();
                if (TierChanged != null) TierChanged();
                return;
            }
            TierName = ReadStr(p, ref at);
            TierColorHex = ReadStr(p, ref at);
            int percent;
            long cumulative, threshold;
            // A short summary section returns early without raising TierChanged, keeping whichever
            // fields were already assigned above.
            if (!TryInt(p, ref at, out percent)) return;
            TierPercentX100 = percent;
            if (!TryLong(p, ref at, out cumulative)) return;
            CumulativeTHB = cumulative;
            if (!TryLong(p, ref at, out threshold)) return;
            NextThresholdTHB = threshold;
            NextTierName = ReadStr(p, ref at);
            tierTable.Clear();
            int count;
            if (TryInt(p, ref at, out count))
                for (int i = 0; i < count; i++)
                {
                    // Row layout: name string, threshold long, int, color string; a row missing
                    // its threshold or int ends the table with earlier rows kept.
                    TierRow row = new TierRow { Name = ReadStr(p, ref at) };
                    long thr;
                    if (!TryLong(p, ref at, out thr) || !TryInt(p, ref at, out row.PercentX100)) break;
                    row.ThresholdTHB = thr;
                    row.ColorHex = ReadStr(p, ref at);
                    tierTable.Add(row);
                }
            // TierLoaded requires at least one table row, so a successful reply with an empty
            // table still reads as not loaded.
            TierLoaded = tierTable.Count > 0;
            if (TierChanged != null) TierChanged();
        }

        private static void OnTopupWebFb(byte[] p)
        {
            int at = 0;
            int code;
            if (!TryInt(p, ref at, out code)) return;
            string url = ReadStr(p, ref at);
            string packagesCsv = ReadStr(p, ref at);
            long credited;
            TryLong(p, ref at, out credited);
            if (!string.IsNullOrEmpty(packagesCsv))
            {
                // Comma-separated THB values; non-numeric and non-positive entries are skipped.
                // Example: "99, 199,abc,-5" becomes {99, 199}. If none survive, the previous
                // package list stays.
                string[] parts = packagesCsv.Split(',');
                List<long> pkgs = new List<long>();
                for (int i = 0; i < parts.Length; i++)
                {
                    long v;
                    if (long.TryParse(parts[i].Trim(), out v) && v > 0) pkgs.Add(v);
                }
                if (pkgs.Count > 0) { TopupPackages = pkgs.ToArray(); TopupPackagesKnown = true; }
            }
            string reason = ReasonText(code, 'p');
            // The URL is passed only on success; credited defaults to 0 when the long is absent,
            // and the reason uses the 'p' message set.
            if (TopupWeb != null) TopupWeb(credited, code == 0 ? url : "", reason);
        }
    }
}
