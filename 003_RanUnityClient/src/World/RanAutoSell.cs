using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// Sells junk in your bag while the auto-battle bot runs.
    /// 
    /// The client decides WHAT to sell by the player's rules, because the player chooses them in
    /// the bot settings window. The server answers with what it sold and what it refused.
    /// </summary>
    public sealed class RanAutoSell : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older component never unsets a newer one.
        /// </summary>
        public static RanAutoSell Instance { get; private set; }

        /// <summary>True while a batch waits for the server's answer.</summary>
        public bool Running => awaitingAnswer;

        Transform player;
        WorldNet net;
        RanAutoBot bot;

        /// Items actually sent in the batch whose answer hasn't arrived yet.
        readonly List<GameSession.OwnedItem> pending = new List<GameSession.OwnedItem>();

        /// <summary>
        /// Seconds between automatic sweeps, counted from the last send or from a sweep that found
        /// nothing to sell.
        /// </summary>
        const float SweepCooldown = 8f;
        /// <summary>
        /// A batch with no answer after this many seconds is dropped, so sweeping can resume.
        /// </summary>
        const float BatchTimeout = 15f;
        /// <summary>
        /// Minimum seconds between two sends, the same wait the server answers with FbTooSoon.
        /// </summary>
        const float ServerGap = 3.5f;

        // The server's answers to a sale batch.
        const int FbNoPass = 1;
        const int FbTooSoon = 2;
        const int FbNoBot = 3;
        const int FbNotFromBot = 4;
        const int FbNotInBag = 5;
        const int FbNotSellable = 6;
        const int FbWorthless = 7;

        // The server's answer when a sold item has been bought back.
        const int RebuyDone = 5;

        float nextSweep;
        /// <summary>
        /// Static, so the gap since the last send is shared by every instance, not kept per
        /// component.
        /// </summary>
        static float sentAt;
        bool awaitingAnswer;

        public static RanAutoSell Attach(Transform worldRoot, Transform player, RanAutoBot bot, WorldNet net)
        {
            var go = new GameObject("AutoSell");
            go.transform.SetParent(worldRoot, false);
            var c = go.AddComponent<RanAutoSell>();
            c.player = player;
            c.bot = bot;
            c.net = net;
            Instance = c;
            return c;
        }

        // MARK: - Events

        WorldNet listeningTo;

        /// <summary>
        /// Runs every frame and follows WorldNet.Instance: when it is replaced, the handlers move
        /// from the old one to the new one and are never attached twice.
        /// </summary>
        void Listen()
        {
            var now = WorldNet.Instance;
            if (now == listeningTo) return;

            if (listeningTo != null)
            {
                listeningTo.AutoSellFbReceived  -= OnAutoSellFb;
                listeningTo.RebuyListReceived   -= OnRebuyList;
                listeningTo.RebuyFbReceived     -= OnRebuyFb;
            }
            listeningTo = now;
            if (listeningTo != null)
            {
                listeningTo.AutoSellFbReceived += OnAutoSellFb;
                listeningTo.RebuyListReceived  += OnRebuyList;
                listeningTo.RebuyFbReceived    += OnRebuyFb;
            }
        }

        /// <summary>
        /// When the component is enabled again, the next Update reattaches the handlers because
        /// listeningTo is null.
        /// </summary>
        void OnDisable()
        {
            if (listeningTo == null) return;
            listeningTo.AutoSellFbReceived -= OnAutoSellFb;
            listeningTo.RebuyListReceived  -= OnRebuyList;
            listeningTo.RebuyFbReceived    -= OnRebuyFb;
            listeningTo = null;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // MARK: - Bot lifecycle

        /// <summary>
        /// Tells the server the bot started or stopped. A new run starts a fresh sale history
        /// and forgets earlier refusals; stopping drops a batch still waiting for its answer.
        /// </summary>
        public static void SetBotRunning(bool running)
        {
            // With no WorldNet the server is not told, but the local reset below still runs.
            WorldNet.Instance?.SendAutoSellBotState(running);
            if (running)
            {
                RanAutoSellHistory.BeginRun();
                // A new run asks the server again about everything it refused before.
                refusedAt.Clear();
            }
            else
            {
                Instance?.CancelPending();
            }
        }

        /// <summary>
        /// An answer that still arrives for the dropped batch finds pending empty and records
        /// nothing.
        /// </summary>
        void CancelPending()
        {
            pending.Clear();
            awaitingAnswer = false;
        }

        /// <summary>
        /// The bag rows the rules call junk and the server has not already refused - so the bot
        /// and manual selling act on exactly the same set.
        /// </summary>
        public static List<GameSession.OwnedItem> Candidates()
        {
            var list = new List<GameSession.OwnedItem>();
            var bag = GameSession.Bag;
            if (bag == null) return list;

            // Runs before the rules, so refusals made for another character never hide this
            // character's items.
            ForgetOtherCharacter();

            var s = RanBotSettings.AutoSellSettings();
            for (int i = 0; i < bag.Count; i++)
            {
                var def = RanItemTable.Get(bag[i].MainId, bag[i].SubId);
                if (!RanAutoSellRules.ShouldSell(bag[i], def, s, out _)) continue;
                if (StillRefused(bag[i], def)) continue;
                list.Add(bag[i]);
            }
            return list;
        }

        /// <summary>
        /// Whether the server refused this item before. Stackable items come back once their
        /// stack count changes, because only then is it a different thing to ask about.
        /// </summary>
        static bool StillRefused(GameSession.OwnedItem it, RanItemTable.Item def)
        {
            if (!refusedAt.TryGetValue(it.Guid, out int seenCount)) return false;
            // A stack whose count changed since the refusal is asked about again. Example: refused
            // at 20, now 35, so it comes back; a non-stackable stays out for the whole run.
            if (def != null && def.PileMax > 1 && it.Count != seenCount) return false;
            return true;
        }

        /// <summary>
        /// The refusals belong to one character; they are cleared when another character is
        /// logged in.
        /// </summary>
        static void ForgetOtherCharacter()
        {
            int chaNum = GameSession.ChaNum;
            if (chaNum == refusedForCharacter) return;
            refusedAt.Clear();
            refusedForCharacter = chaNum;
        }

        /// <summary>
        /// Remembers what the server said no to, so it is asked about once. Without the refused
        /// list, a refusal of the whole batch for its items marks every pending row.
        /// </summary>
        void RememberRefused(int fb, List<long> refused)
        {
            ForgetOtherCharacter();
            if (refused != null)
            {
                for (int i = 0; i < refused.Count; i++)
                {
                    // Stays 0 when the refused guid is not among the pending rows.
                    int count = 0;
                    for (int j = 0; j < pending.Count; j++)
                        if (pending[j].Guid == refused[i]) { count = pending[j].Count; break; }
                    refusedAt[refused[i]] = count;
                }
            }
            else if (fb >= FbNotFromBot
                  && fb <= FbWorthless)
            {
                // Only item refusals (4 to 7) mark the whole batch; no pass, too soon and no bot
                // say nothing about the items, so those are asked about again.
                for (int i = 0; i < pending.Count; i++) refusedAt[pending[i].Guid] = pending[i].Count;
            }
        }

        /// <summary>Whether the guid is in the list.</summary>
        static bool Has(List<long> list, long guid)
        {
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++) if (list[i] == guid) return true;
            return false;
        }

        /// <summary>
        /// Free bag cells: every unworn item with a count takes one.
        /// </summary>
        public static int FreeCells()
        {
            // Example: 60 usable cells and 58 busy rows give 2; more busy rows than cells give 0,
            // never a negative count.
            var bag = GameSession.Bag;
            int busy = 0;
            if (bag != null)
                for (int i = 0; i < bag.Count; i++)
                    if (bag[i].Slot < 0 && bag[i].Count > 0) busy++;
            return Mathf.Max(0, GameSession.UsableCells - busy);
        }

        void Update()
        {
            // Nothing runs until Attach has set the player and the network.
            if (player == null || net == null) return;
            Listen();

            // Only one batch at a time: while one waits, no new sweep starts, whatever the
            // cooldown says.
            if (awaitingAnswer)
            {
                // Example: a batch sent at 100.0 is dropped on the first frame after 115.0.
                if (Time.time - sentAt > BatchTimeout)
                {
                    CancelPending();
                    Notice(Tr.T("ขายอัตโนมัติ: ไม่ได้รับคำตอบจากเซิร์ฟเวอร์"));
                }
                return;
            }

            if (ShouldSweep()) Sweep(manual: false);
        }

        bool ShouldSweep()
        {
            // Cheap checks come first; Candidates scans the whole bag, so it runs last.
            if (!RanBotSettings.Running || !RanBotSettings.AutoSell) return false;
            if (!RanAutoSellPass.Active) return false;
            if (GameSession.IsDown) return false;
            // Nothing is sold while a window is open over the game.
            if (RanAtlasWindow.AnyOpen) return false;
            if (Time.time < nextSweep) return false;
            // Sweeps only when free cells are at or below the threshold. Example: threshold 5 with
            // 6 free cells gives no sweep.
            if (FreeCells() > RanBotSettings.AutoSellFreeCells) return false;
            return Candidates().Count > 0;
        }

        /// <summary>Manual button: ignores the free-cell threshold and the cooldown.</summary>
        public void Sweep(bool manual)
        {
            if (awaitingAnswer) return;
            // Requiring sentAt above 0 lets the very first send through.
            if (sentAt > 0f && Time.time - sentAt < ServerGap)
            {
                // The server refuses a batch sent too soon after the last one, so the button
                // waits the same way.
                if (manual) Notice(RefusalWord(FbTooSoon));
                return;
            }
            var rows = Candidates();
            if (rows.Count == 0)
            {
                if (manual) Notice(Tr.T("ขายอัตโนมัติ: ไม่มีของที่เข้าเงื่อนไขให้ขาย"));
                // Without this cooldown, a bag with nothing to sell would be scanned again every
                // frame.
                nextSweep = Time.time + SweepCooldown;
                return;
            }
            SendBatch(rows);
        }

        /// <summary>
        /// Sends the rows as one sale batch and waits for the server's answer.
        /// </summary>
        public void SendBatch(List<GameSession.OwnedItem> rows)
        {
            if (rows == null || rows.Count == 0 || net == null) return;

            // pending holds exactly what was sent, so the answer is matched against those guids
            // and counts, not against the bag as it is now.
            pending.Clear();
            pending.AddRange(rows);
            net.SendAutoSellRemote(rows);

            awaitingAnswer = true;
            sentAt = Time.time;
            nextSweep = Time.time + SweepCooldown;
        }

        void OnAutoSellFb(int fb, int sold, long earned)
        {
            // Cleared first so the batch ends on a refusal as well as on a sale.
            awaitingAnswer = false;

            var refused = listeningTo != null ? listeningTo.LastAutoSellRefused : null;
            // Has to run before pending is cleared, because it reads the counts of the pending
            // rows.
            RememberRefused(fb, refused);

            // A refusal ends the batch.
            if (fb != 0)
            {
                pending.Clear();
                Notice(RefusalWord(fb));
                return;
            }

            var settings = RanBotSettings.AutoSellSettings();
            var accepted = listeningTo != null ? listeningTo.LastAutoSellAccepted : null;

            if (accepted != null)
            {
                foreach (var a in accepted)
                {
                    long guid = a.Item1; int got = a.Item2; long sum = a.Item3;
                    // Accepted guids that are not in this batch are skipped.
                    int i = pending.FindIndex(p => p.Guid == guid);
                    if (i < 0) continue;
                    var owned = pending[i];
                    var def = RanItemTable.Get(owned.MainId, owned.SubId);
                    if (def == null) continue;
                    // Called again only for the reason stored in the history row; the return value
                    // is not used.
                    RanAutoSellRules.ShouldSell(owned, def, settings, out var why);
                    // got is how many actually left the bag: a row stayed for what it did not sell.
                    RanAutoSellHistory.Add(owned, RanItemCustom.GradedName(def, owned), sum, why, got);
                }
            }
            else
            {
                // Server too old for the detail list: judge by the refused list alone - whatever
                // it did not refuse, it sold.
                for (int i = 0; i < pending.Count; i++)
                {
                    var owned = pending[i];
                    if (Has(refused, owned.Guid)) continue;
                    var def = RanItemTable.Get(owned.MainId, owned.SubId);
                    if (def == null) continue;
                    // Example: sell price 15 and a stack of 8 record 120.
                    long sum = def.SellPrice * owned.Count;
                    RanAutoSellRules.ShouldSell(owned, def, settings, out var why);
                    RanAutoSellHistory.Add(owned, RanItemCustom.GradedName(def, owned), sum, why);
                }
            }
            pending.Clear();

            // sold and earned come with the answer itself, not from the rows recorded above.
            string line = Tr.F("ขายอัตโนมัติ: ขาย {0} ชิ้น ได้ {1:N0} (ดูรายการ/ซื้อคืนได้ที่ประวัติการขาย)",
                               sold, earned);
            Notice(line);
            var hud = RanHudMobile.Instance;
            if (hud != null)
                hud.AddChatLine("<color=#" + RanChatColor.HexOf(RanChatType.No) + ">" + line + "</color>",
                                RanChatType.No);
        }

        /// <summary>One word per refusal, because the words have to be told apart.</summary>
        static string RefusalWord(int fb)
        {
            switch (fb)
            {
                case FbNoPass:
                    return Tr.T("ขายอัตโนมัติ: ต้องมีบัตรบอทขายออโต้ในกระเป๋า (ไม่มีบัตรหรือบัตรหมดอายุ)");
                case FbTooSoon:
                    return Tr.T("ขายอัตโนมัติ: เร็วเกินไป รออีกครู่");
                case FbNoBot:
                    return Tr.T("ขายอัตโนมัติ: ต้องเปิดบอทก่อน");
                case FbNotFromBot:
                    return Tr.T("ขายอัตโนมัติ: ขายได้เฉพาะของที่ได้จากการล่าในรอบบอทนี้");
                case FbNotInBag:
                    return Tr.T("ขายอัตโนมัติ: ของไม่อยู่ในกระเป๋าแล้ว");
                case FbNotSellable:
                    return Tr.T("ขายอัตโนมัติ: มีของที่ขายไม่ได้อยู่ในรายการ");
                case FbWorthless:
                    return Tr.T("ขายอัตโนมัติ: มีของราคา 0 อยู่ในรายการ");
                default:
                    return Tr.T("ขายอัตโนมัติ: เซิร์ฟเวอร์ปฏิเสธรายการนี้");
            }
        }

        void OnRebuyList(bool supplies, List<WorldNet.RebuyItem> items)
        {
            RanAutoSellHistory.ReconcileWithRebuyList(items);
        }

        /// <summary>
        /// Any other answer leaves the history unchanged.
        /// </summary>
        void OnRebuyFb(int fb, long guid)
        {
            if (fb == RebuyDone)
                RanAutoSellHistory.MarkBoughtBack(guid);
        }

        public void Cancel() => CancelPending();

        /// <summary>
        /// With no HUD the line goes to the Unity log instead.
        /// </summary>
        static void Notice(string line)
        {
            var hud = RanHudMobile.Instance;
            if (hud != null) hud.ShowNotice(line);
            else Debug.Log("[auto-sell] " + line);
        }

        /// <summary>
        /// What the server refused, by guid, to the count it was refused at - so a refusal is
        /// asked about once. A refused item stays in the bag, so without this the next pass
        /// would send it again every sweep.
        ///
        /// Stackable items are the exception: they are allowed back when the stack changes,
        /// which is when the answer may change too.
        /// </summary>
        static readonly Dictionary<long, int> refusedAt = new Dictionary<long, int>();

        /// <summary>
        /// The character the refusals above belong to.
        /// </summary>
        static int refusedForCharacter = -1;
    }

    /// <summary>
    /// Everything the bot has sold this run, with what each one was worth and why, so the
    /// sale can be checked and the item bought back.
    /// </summary>
    public static class RanAutoSellHistory
    {
        public sealed class Row
        {
            public GameSession.OwnedItem Item;
            /// <summary>The name with «+N», because that is what was sold.</summary>
            public string Name;
            /// <summary>The random options, already scaled for display.</summary>
            public string Options;
            /// <summary>How many came out of one sale order: stackables stay in the bag for what
            /// they did not sell.</summary>
            public int SoldCount;
            public long Price;
            public RanAutoSellRules.Reason Why;
            /// <summary>What the server will charge to buy it back (SELLITEMCOST).</summary>
            public long RebuyPrice;
            /// <summary>The server still lists it in the short-time sale shop.</summary>
            public bool Rebuyable = true;
        }

        // SELLITEMCOST: max(price, 100) × 2.
        const long MinRebuyPrice = 100;
        /// <summary>
        /// Example: price 40 gives max(40, 100) × 2 = 200; price 350 gives 700.
        /// </summary>
        const float RebuyMultiple = 2f;

        /// <summary>Only the latest sales can still be bought back; older rows are marked as
        /// no longer buyable.</summary>
        const int MaxRebuyList = 100;

        /// <summary>
        /// Oldest first. With 103 rows, Add marks rows 0 to 2 as no longer buyable.
        /// </summary>
        static readonly List<Row> rows = new List<Row>();

        public static IReadOnlyList<Row> Rows => rows;
        public static long Earned { get; private set; }
        public static int Count => rows.Count;

        /// <summary>Fired when the list changes, so an open panel can draw it.</summary>
        public static event Action Changed;

        // MARK: - Runs

        public static void BeginRun()
        {
            // Earned is reset together with the rows, so it always covers the current run only.
            rows.Clear();
            Earned = 0;
            Changed?.Invoke();
        }

        // MARK: - What was sold

        public static void Add(GameSession.OwnedItem owned, string name, long price,
                               RanAutoSellRules.Reason why, int soldCount = 0)
        {
            // SoldCount stays 0 when the caller passes none, as the path without the detail list
            // does.
            rows.Add(new Row
            {
                Item = owned,
                SoldCount = soldCount,
                Name = name ?? string.Empty,
                Options = RanAutoSellRules.DescribeOptions(owned),
                Price = price,
                Why = why,
                RebuyPrice = RebuyPriceOf(price),
                Rebuyable = true,
            });
            // Earned counts every sale of the run, including rows that can no longer be bought
            // back.
            Earned += price;

            // Rows older than the last MaxRebuyList sales can no longer be bought back.
            for (int i = 0; i < rows.Count - MaxRebuyList; i++) rows[i].Rebuyable = false;

            Changed?.Invoke();
        }

        /// <summary>SELLITEMCOST: max(price,100) × 2.</summary>
        static long RebuyPriceOf(long price) => (long)(Math.Max(price, MinRebuyPrice) * RebuyMultiple);

        /// <summary>
        /// The server's own short-time sale list is the source of truth for whether an item can
        /// still be bought back.
        /// </summary>
        public static void ReconcileWithRebuyList(IReadOnlyList<WorldNet.RebuyItem> list)
        {
            // A null list leaves every row as it was.
            if (list == null) return;
            var onSale = new HashSet<long>();
            // A set, so each history row is checked in constant time.
            for (int i = 0; i < list.Count; i++) onSale.Add(list[i].Item.Guid);

            bool changed = false;
            for (int i = 0; i < rows.Count; i++)
            {
                bool same = onSale.Contains(rows[i].Item.Guid);
                // A row can turn buyable again as well as stop being buyable; Changed fires only
                // when at least one row flipped.
                if (rows[i].Rebuyable == same) continue;
                rows[i].Rebuyable = same;
                changed = true;
            }
            if (changed) Changed?.Invoke();
        }

        /// <summary>No longer listed for sale once it has been bought back.</summary>
        public static void MarkBoughtBack(long guid)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // Only the first row with this guid is marked.
                if (rows[i].Item.Guid != guid) continue;
                rows[i].Rebuyable = false;
                Changed?.Invoke();
                return;
            }
        }

    }
}
