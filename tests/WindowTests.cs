/*
 * Covers the HUD windows, such as the bag, item info, mall, post box, NPC talk and shop,
 * transport, attendance, crafting and the player menu, by clicking them as a user would and
 * checking both the client's GameSession and the server's own Character. Seed writes a character
 * straight into the server's store under its Gate lock, and EnterAs wraps it: register through the
 * login screen first, seed the character, then log in and start it. Mall items always arrive by
 * post, so BuyFromMall and TakeMallPost open the box, take the item, delete the mail and close the
 * box, leaving the unread count at 0 for the next purchase. Static client events are subscribed
 * only for one test and removed in finally. The last tests check the item table and the in-app
 * purchase endpoint on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Jobs 13, 17, 23 and 30: the bag's items, NPCs and travel, shops and events, inspecting and reporting a player.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Scene path prefix of the world HUD canvas; it ends with a slash because window paths are
        /// appended to it.
        /// </summary>
        const string Hud = "World/WorldCanvas/";

        /// <summary>A character kept by the server for the account (made now unless the client registered it): hurt, with 1000 gold and the given bag.</summary>
        static Character Seed(Server server, string user, string name, params (int Mid, int Sid, int Count)[] bag)
        {
            lock (server.Gate)
            {
                // An account that already exists, because EnterAs registered it through the login
                // screen, is reused; otherwise one is made with the password that
                // GroupPlayer.Enter later logs in with.
                if (!server.Store.Accounts.TryGetValue(user, out Account account)) account = server.Store.AddAccount(user, "pass1234");
                var c = new Character
                {
                    ChaNum = server.Store.NewChaNum(), Name = name, Level = 1, MapId = 1, X = -60f, Owner = account,
                    Hp = 40, MaxHp = 142, Mp = 32, MaxMp = 32, Sp = 46, MaxSp = 46, Str = 5, Sta = 5, Money = 1000,
                };
                // Bag entries go into cells 0, 1, 2 and so on in argument order, so a test knows
                // each item's cell from its seed list.
                for (int i = 0; i < bag.Length; i++)
                    c.Items.Add(new Item { Cell = i, Mid = bag[i].Mid, Sid = bag[i].Sid, Count = bag[i].Count, Guid = server.Store.NewGuid() });
                // The character is added to the account last, under the lock, so the server never
                // sees it half-built.
                account.Characters.Add(c);
                return c;
            }
        }

        /// <summary>
        /// Registers the user through the login screen, lets the server keep a character of the given
        /// bag for it, then logs in and starts that character.
        /// </summary>
        static Character EnterAs(ClientHarness client, string user, string name, params (int Mid, int Sid, int Count)[] bag)
        {
            // Seeding must come between registering and logging in: the account has to exist
            // first, and the character list is sent at login.
            WorldTests.Register(client, user);
            Character c = Seed(client.Server, user, name, bag);
            WorldTests.LogInToChannel1(client, user);
            // Plate0 is the only character on a new account, so selecting it starts the seeded
            // character.
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/NamePlates/Plate0"), "the character list");
            client.Click("LoginCanvas/CharacterListPanel/NamePlates/Plate0");
            client.Click("LoginCanvas/CharacterListPanel/StartButton");
            client.Until(() => ClientHarness.Shown(Hud + "RanHudMobile/Vitals/HPText"), "the world HUD");
            // Ten extra frames let the world finish loading after the HUD appears, before tests
            // click world objects.
            client.Frames(10);
            return c;
        }

        /// <summary>Takes the one item the mall posted into the bag, and leaves the post box empty and closed.</summary>
        internal static void TakeMallPost(ClientHarness client)
        {
            RanPostClient.Inbox.Clear();   // the inbox is the process's: an earlier test's rows go, this server's list comes
            // Each mall purchase is expected to leave exactly one mail, so the wait only accepts a
            // box holding one row.
            RanPostClient.SendBoxOpen(0, 0);
            client.Until(() => RanPostClient.BoxOpened && RanPostClient.Inbox.Count == 1, "the mall's post");
            // The post id is read before taking, because later steps delete the row that holds it.
            long id = RanPostClient.Inbox[0].PostId;
            RanPostClient.SendTake(id, false, true);
            client.Until(() => RanPostClient.Inbox[0].ItemTaken, "the posted item taken");
            // Deleting only after the item is taken keeps the item from being lost with the mail;
            // the empty box lets the next purchase be counted from zero.
            RanPostClient.SendDelete(id);
            client.Until(() => RanPostClient.Inbox.Count == 0, "the emptied post box");
            RanPostClient.SendBoxClose();
        }

        /// <summary>Opens the mall, buys each card with two taps and takes it from the post, then closes the mall.</summary>
        internal static void BuyFromMall(ClientHarness client, params int[] cards)
        {
            client.Click(Hud + "RanHudMobile/Button_hud_mall");
            client.Until(() => RanItemMallClient.CatalogLoaded && RanItemMallClient.Catalog.Count > 0, "the catalogue");
            const string mall = Hud + "RanItemMallWindow/Frame/Body/";
            // Cards are bought one at a time so each one's mail is the single unread letter the
            // wait expects.
            foreach (int card in cards)
            {
                client.Click(mall + "Shop/Content/Card" + card);
                client.Click(mall + "Detail/BuyBtn");
                client.Click(mall + "Detail/BuyBtn");
                // An unread count of exactly 1 works only because TakeMallPost empties the box
                // after every card.
                client.Until(() => RanPostClient.UnreadCount == 1, "the bought item's mail");
                TakeMallPost(client);
            }
            client.Click(Hud + "RanItemMallWindow/Frame/Close");
        }

        static GameSession.OwnedItem BagItem(int mid, int sid) => GameSession.Bag.FirstOrDefault(i => i.MainId == mid && i.SubId == sid);

        /// <summary>
        /// Unlike the lookup in WarTests, this one throws when the object or its Text is missing,
        /// so it is used only after a wait shows the object.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        [Fact]
        public void BagShowsItemsFromTheTableAndUsesEquipsAndWrapsThemAsTheServerAnswers()
        {
            using (var client = new ClientHarness())
            {
                // Seed order fixes the cells: potion in cell 0, sword in 1, two wrappers in 2 and
                // the shirt in 3.
                Character c = EnterAs(client, "bag1", "Bagger", (5, 0, 3), (1, 0, 1), (11, 0, 2), (2, 0, 1));
                client.Click(Hud + "RanHudMobile/Button_bag");
                const string cells = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/";
                client.Until(() => ClientHarness.Shown(cells + "cell0"), "the bag");

                // The potion's name and stats come from the item table; using it heals and spends one.
                client.Click(cells + "cell0");
                const string info = Hud + "RanItemInfoWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(info + "Actions/Use"), "the item info");
                Assert.StartsWith(RanItemTable.Get(5, 0).Name, TextAt(info + "Name"));
                Assert.Contains("HP 100", TextAt(info + "Details"));
                client.Click(info + "Actions/Use");
                // Healing 100 from 40 gives 140, still under the 142 maximum, and one of the three
                // potions is spent.
                client.Until(() => GameSession.Hp == 140 && BagItem(5, 0).Count == 2, "the potion's heal");
                // The server's character is checked as well, so the heal was applied on the server
                // and not only shown by the client.
                Assert.Equal(140, c.Hp);

                // The sword goes to the weapon slot.
                client.Click(cells + "cell1");
                client.Until(() => ClientHarness.Shown(info + "Actions/Equip"), "the sword's info");
                client.Click(info + "Actions/Equip");
                // The sword must be worn in slot 5, the weapon slot, after which no sword is left
                // in the bag.
                client.Until(() => GameSession.Worn.Any(w => w.MainId == 1 && w.Slot == 5), "the sword worn");
                Assert.Equal(0, BagItem(1, 0).Count);

                // Using a wrapper opens the pick of what to wrap; wrapping spends a wrapper and marks the shirt wrapped.
                client.Click(cells + "cell2");
                client.Until(() => ClientHarness.Shown(info + "Actions/Use"), "the wrapper's info");
                client.Click(info + "Actions/Use");
                const string wrap = Hud + "RanWrapWindow/Frame/Body/List/Content/Row0";
                // Row0 of the wrap pick is the shirt, the only wrappable item in this bag.
                client.Until(() => ClientHarness.Shown(wrap), "the wrap pick");
                client.Click(wrap);
                client.Until(() => ClientHarness.Shown("RanConfirmDialog/Panel/Buttons/ConfirmButton"), "the wrap's confirm");
                client.Click("RanConfirmDialog/Panel/Buttons/ConfirmButton");
                // Wrapping spends one of the two wrappers, leaving one.
                client.Until(() => BagItem(2, 0).IsWrapped && BagItem(11, 0).Count == 1, "the wrapped shirt");

                // Using the wrapped shirt unwraps it, once confirmed.
                client.Click(cells + "cell3");
                client.Until(() => ClientHarness.Shown(info + "Actions/Use"), "the wrapped shirt's info");
                client.Click(info + "Actions/Use");
                client.Until(() => ClientHarness.Shown("RanConfirmDialog/Panel/Buttons/ConfirmButton"), "the unwrap's confirm");
                client.Click("RanConfirmDialog/Panel/Buttons/ConfirmButton");
                client.Until(() => !BagItem(2, 0).IsWrapped, "the unwrapped shirt");
            }
        }

        [Fact]
        public void TheBagsSortButtonPutsTheItemsInOrderFromTheFirstCell()
        {
            using (var client = new ClientHarness())
            {
                // The bag is seeded out of order (11, 5, 2, 1) so that sorting has to move every
                // item.
                EnterAs(client, "sort1", "Sorter", (11, 0, 2), (5, 0, 3), (2, 0, 1), (1, 0, 1));
                client.Click(Hud + "RanHudMobile/Button_bag");
                const string sort = Hud + "RanInventoryWindow/Frame/Body/Right/BagButton3";
                client.Until(() => ClientHarness.Shown(sort), "the bag");
                client.Click(sort);
                // The sword reaching cell 0 shows the sort has arrived; the next line checks all
                // four cells in ascending main id.
                client.Until(() => BagItem(1, 0).Cell == 0, "the sorted bag");
                Assert.Equal(new[] { 1, 2, 5, 11 }, Enumerable.Range(0, 4).Select(cell => GameSession.BagAt(cell).MainId));
            }
        }

        [Fact]
        public void TheCostumeBoxBoughtForGameMoneyGivesThePickedLineWhichIsWornAsACostumeAndTakenOff()
        {
            using (var client = new ClientHarness())
            {
                Character c = EnterAs(client, "dress1", "Dresser");

                // The mall offers the costume weapon box for game money too; the server's contents mark it random.
                const string mall = Hud + "RanItemMallWindow/Frame/Body/";
                client.Click(Hud + "RanHudMobile/Button_hud_mall");
                // The Random badge on card 380 shows the server's contents mark the box as random.
                client.Until(() => ClientHarness.Shown(mall + "Shop/Content/Card380/Random"), "the random box in the mall");
                client.Click(mall + "Shop/Content/Card380");
                client.Until(() => TextAt(mall + "Detail/Name") == "[สุ่ม] กล่องแฟชั่นอาวุธ", "the box's details");
                client.Click(mall + "Detail/BuyBtn");
                // The second tap on the buy button confirms the purchase the first tap started.
                client.Click(mall + "Detail/BuyBtn");
                client.Until(() => RanPostClient.UnreadCount == 1, "the bought box's mail");
                // The box costs 300 game money: 1000 becomes 700.
                Assert.Equal(700, GameSession.Money);
                client.Click(Hud + "RanItemMallWindow/Frame/Close");
                TakeMallPost(client);

                client.Click(Hud + "RanHudMobile/Button_bag");
                const string cells = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/";
                const string info = Hud + "RanItemInfoWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(cells + "cell0"), "the bag");

                // Using the costume weapon box asks for the weapon line; the server gives the bow's costume.
                client.Click(cells + "cell" + BagItem(2000, 380).Cell);
                client.Until(() => ClientHarness.Shown(info + "Actions/Use"), "the box's info");
                client.Click(info + "Actions/Use");
                const string bow = Hud + "RanFashionLineWindow/Frame/Body/Buttons/Type7";
                client.Until(() => ClientHarness.Shown(bow), "the weapon line pick");
                client.Click(bow);
                // Choosing the bow line turns the box into the bow's costume item, using up the
                // box.
                client.Until(() => BagItem(900, 503).Count == 1 && BagItem(2000, 380).Count == 0, "the bow's costume in the bag");

                // Worn as a costume from its info, it shows on the weapon slot's costume look.
                client.Click(cells + "cell" + BagItem(900, 503).Cell);
                client.Until(() => ClientHarness.Shown(info + "Actions/Fashion"), "the costume's info");
                client.Click(info + "Actions/Fashion");
                // The costume sits on slot 5, the same weapon slot the sword used.
                client.Until(() => GameSession.HasFashionAt(5) && BagItem(900, 503).Count == 0, "the worn costume");

                // Tapping that slot in the bag's costume view takes it off again.
                client.Click(Hud + "RanInventoryWindow/Frame/Body/Left/Wear8");
                client.Until(() => ClientHarness.Shown(info + "Actions/Unequip"), "the costume slot's info");
                client.Click(info + "Actions/Unequip");
                client.Until(() => !GameSession.HasFashionAt(5) && BagItem(900, 503).Count == 1, "the costume back in the bag");
            }
        }

        [Fact]
        public void NpcTalkOpensTheShopWhoseBuyFillsTheBagAndTheBusChangesTheMap()
        {
            using (var client = new ClientHarness())
            {
                EnterAs(client, "npc1", "Walker");
                RanQuestState.TalkPage page = null;
                Action<RanQuestState.TalkPage> onPage = p => page = p;
                // PageReceived is static, so the handler is removed in finally to keep it from
                // firing in later tests.
                RanQuestState.PageReceived += onPage;
                try
                {
                    // A tap on the merchant standing by the school gates opens its talk.
                    string merchant = $"World/Mobs/Mob_{Server.MerchantGaeaId}_crow{Server.MerchantCrowId}/Body";
                    client.Until(() => ClientHarness.Shown(merchant), "the merchant in sight");
                    client.Click(merchant);
                    client.Until(() => page != null, "the merchant's page");
                    // The page's words come from the client's talk table (npctalk_text), not the server's.
                    Assert.Equal("ของดีมีขาย เชิญเลือกชมได้เลย", page.Sentence);

                    // Choosing an answer by its shown text sends the selection the server's talk
                    // page expects.
                    RanQuestState.SendNpcTalkSelect(page, page.Answers.First(a => a.Text == "ซื้อขาย"));
                    client.Until(() => ClientHarness.Shown(Hud + "RanNpcShopWindow/Frame/Body/View สินค้า/Content/Skill ดาบไม้"), "the shop");
                    Assert.Contains("\"พ่อค้า\"", UnityEngine.StandIn.Engine.Tree(Hud + "RanNpcShopWindow/Frame/TitleDragHandle"));
                    WorldNet.Instance.SendBuyFromNpc(2, 0, 5, 0, 2);
                    // Two potions and a drop from 1000 to 980 show the purchase reached both bag
                    // and purse, at 20 for the pair.
                    client.Until(() => BagItem(5, 0).Count == 2 && GameSession.Money == 980, "the bought potions");
                    Assert.Contains("เงิน 980", UnityEngine.StandIn.Engine.Tree(Hud + "RanNpcShopWindow/Frame/Body/Money"));
                    WorldNet.Instance.SendBuyFromNpc(2, 0, 1, 1, 1);
                    // This purchase is expected to bring no item, so there is no state to wait on;
                    // 20 frames give an answer time to arrive before the check.
                    client.Frames(20);
                    Assert.Equal(0, BagItem(1, 1).Count);

                    // The old page is cleared so the wait below needs a new page from the second
                    // talk.
                    page = null;
                    client.Click(Hud + "RanNpcShopWindow/Frame/Close");
                    client.Click(merchant);
                    client.Until(() => page != null, "the merchant's page again");
                    RanQuestState.SendNpcTalkSelect(page, page.Answers.First(a => a.Text == "รถบัส"));
                    client.Until(() => RanTransportClient.LastBus != null, "the bus routes");
                    // Map 2 must be among the bus's villages before the ride there is requested.
                    Assert.Contains(RanTransportClient.LastBus.Villages, v => v.MapId == 2);
                    RanTransportClient.BusReq(2, 200);
                    client.Until(() => GameSession.MapId == 2, "the ride to map 2");
                }
                finally
                {
                    RanQuestState.PageReceived -= onPage;
                }
            }
        }

        [Fact]
        public void MallSellsForGameMoneyRefusesUnpaidPointsAndRefundsAndTheDailyLoginPays()
        {
            using (var client = new ClientHarness())
            {
                EnterAs(client, "mall1", "Shopper");
                // The buy handler keeps only success and reason, in arrival order, so each
                // purchase is checked at its own index.
                var results = new List<(bool Ok, string Reason)>();
                Action<bool, int, int, string> onBuy = (ok, a, b, reason) => results.Add((ok, reason));
                RanItemMallClient.RefundAnswer refund = null;
                Action<RanItemMallClient.RefundAnswer> onRefund = r => refund = r;
                RanItemMallClient.BuyResult += onBuy;
                RanItemMallClient.RefundAnswered += onRefund;
                try
                {
                    RanItemMallWindow.ToggleFromMenu();
                    client.Until(() => RanItemMallClient.CatalogLoaded && RanItemMallClient.Catalog.Count > 0, "the catalogue");
                    // The wrapper product is picked by its first item's main id (11), and the
                    // points product is the first one not sold for game money.
                    var wrapper = RanItemMallClient.Catalog.First(p => p.Items[0].Mid == 11);
                    var points = RanItemMallClient.Catalog.First(p => !p.IsGameMoney);

                    // The bought wrapper waits in the post box, as the mall's receipt says, until taken.
                    RanItemMallClient.SendBuy(wrapper.Id, 1, 0, RanItemMallClient.NewRequestId());
                    client.Until(() => results.Count == 1 && RanPostClient.UnreadCount == 1, "the bought wrapper's mail");
                    Assert.True(results[0].Ok);
                    // For a game-money product the money spent equals its PricePoints field, taken
                    // from the 1000 the character was seeded with.
                    Assert.Equal(1000 - wrapper.PricePoints, GameSession.Money);
                    // The bag has no wrapper until the mail is taken, which shows delivery goes
                    // through the post box.
                    Assert.Equal(0, BagItem(11, 0).Count);
                    TakeMallPost(client);
                    Assert.Equal(1, BagItem(11, 0).Count);

                    // No points were ever paid for, so a points product is refused.
                    RanItemMallClient.SendBuy(points.Id, 1, 0, RanItemMallClient.NewRequestId());
                    client.Until(() => results.Count == 2, "the refusal");
                    Assert.False(results[1].Ok);
                    // The refusal reason is compared through Tr.T, so the check follows the
                    // client's translated text.
                    Assert.Equal(Tr.T("พอยต์ไม่พอ"), results[1].Reason);

                    // The refund names the bag item by its Guid, which Seed and the server give
                    // each item.
                    long key = BagItem(11, 0).Guid;
                    RanItemMallClient.SendRefundAsk(RanItemMallClient.RefundFromBag, key);
                    client.Until(() => refund != null, "the refund offer");
                    Assert.True(refund.Ok);
                    // The confirmation repeats the currency and points from the offer, and the
                    // refund then brings money back to 1000 and removes the wrapper.
                    RanItemMallClient.SendRefundConfirm(RanItemMallClient.RefundFromBag, key, refund.Currency, refund.Points);
                    client.Until(() => GameSession.Money == 1000 && BagItem(11, 0).Count == 0, "the refund");

                    int claimed = -1;
                    Action<int, byte> onClaim = (day, code) => claimed = code;
                    RanDailyLoginClient.ClaimResult += onClaim;
                    RanDailyLoginClient.RequestState();
                    // On a new character the book is at day 1, the only day that can be claimed.
                    client.Until(() => RanDailyLoginClient.HasInfo && RanDailyLoginClient.Days == 1, "the daily login state");
                    RanDailyLoginClient.Claim(1);
                    // The reward goes to the mail, as the daily login window says, and is taken from there.
                    client.Until(() => claimed == 0 && RanPostClient.UnreadCount == 1, "the day 1 reward's mail");
                    Assert.Equal(0, BagItem(5, 0).Count);
                    TakeMallPost(client);
                    // The day-1 reward is five potions.
                    Assert.Equal(5, BagItem(5, 0).Count);
                    RanDailyLoginClient.ClaimResult -= onClaim;
                }
                finally
                {
                    RanItemMallClient.BuyResult -= onBuy;
                    RanItemMallClient.RefundAnswered -= onRefund;
                }
            }
        }

        [Fact]
        public void TappingAnotherPlayerInspectsItAndAReportReachesTheServerOnce()
        {
            using (var client = new ClientHarness())
            {
                // The other player is seeded under its own account before this client enters, so
                // GroupPlayer.Enter can log it in with the seeded password.
                Character other = Seed(client.Server, "other1", "Suspect", (1, 0, 1));
                EnterAs(client, "eye1", "Watcher");
                using (GroupPlayer.Enter(client.Server, other, "pass1234"))
                {
                    // The remote player has to exist in the client's manager before its body can
                    // be looked up by name.
                    client.Until(() => RemotePlayerManager.Instance?.GetPlayer(other.ChaNum) != null, "the other player in sight");
                    // A tap on the other player's body opens the player menu; from it, the inspect view and the report.
                    const string menu = Hud + "RanPlayerTapWindow/Frame/Body/";
                    void TapMenu(string button)
                    {
                        // The body path comes from the remote object's name, which the manager
                        // sets, so it is read fresh on every tap.
                        string body = "World/" + RemotePlayerManager.Instance.GetPlayer(other.ChaNum).name + "/Hit";
                        client.Until(() => GameObject.Find(body) != null, "the other player's body");
                        client.Click(body);
                        client.Until(() => ClientHarness.Shown(menu + button), "the player menu");
                        // The menu must belong to the tapped player before any of its buttons is
                        // used.
                        Assert.Equal("Suspect", TextAt(menu + "Name"));
                        client.Click(menu + button);
                    }
                    TapMenu("Refer");
                    client.Until(() => GameObject.Find(Hud + "RanReferCharWindow") != null, "the inspect view");
                    client.Click(Hud + "RanReferCharWindow/Frame/Close");

                    const string report = Hud + "RanPlayerReportWindow/Frame/Body/";
                    void Report(string note)
                    {
                        TapMenu("Report");
                        client.Until(() => ClientHarness.Shown(report + "Send"), "the report window");
                        client.Click(report + "Reason3");
                        client.Type(report + "Field", note);
                        client.Click(report + "Send");
                    }
                    Report("botting");
                    client.Until(() => client.Server.PlayerReports.Count == 1, "the report on the server");
                    // The server's report records who reported whom, matching the two seeded
                    // names.
                    Assert.Equal(("Watcher", "Suspect"), (client.Server.PlayerReports[0].Reporter, client.Server.PlayerReports[0].Target));
                    // The server's answer offers to block the player too: not now.
                    client.Until(() => ClientHarness.Shown("RanConfirmDialog/Panel/Buttons/CancelButton"), "the offer to block");
                    client.Click("RanConfirmDialog/Panel/Buttons/CancelButton");
                    client.Until(() => GameObject.Find("RanConfirmDialog") == null, "the offer closed");
                    // The same player again within ten minutes is refused.
                    Report("again");
                    // A refused report changes nothing the test can wait on, so 30 frames are
                    // given before the count is checked again.
                    client.Frames(30);
                    Assert.Single(client.Server.PlayerReports);
                }
            }
        }

        [Fact]
        public void TheBookComesOnEntryTheBuffBoxPutsItsBuffOnAndTheTaxiCardFromTheMallRidesToAStation()
        {
            using (var client = new ClientHarness())
            {
                // The attendance handler is attached before entering, because the book arrives
                // with the entry and the first change would otherwise be missed.
                bool book = false;
                Action onBook = () => book = true;
                RanAttendanceClient.Changed += onBook;
                EnterAs(client, "taxi1", "Rider", (12, 2, 1));
                // The attendance book comes with the entry, its online minute counted from the entry.
                client.Until(() => book, "the attendance book");
                RanAttendanceClient.Changed -= onBook;
                // The first task is the connection task, with 0 counted out of a base of 1.
                Assert.Equal((RanAttendanceClient.TypeConnection, 0, 1), (RanAttendanceClient.Tasks[0].Type, RanAttendanceClient.Tasks[0].Value, RanAttendanceClient.Tasks[0].ValueBase));

                // The taxi card is bought in the mall for game money and taken from the post.
                BuyFromMall(client, 28);

                void UseFromBag(int cell)
                {
                    const string cells = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/cell";
                    // The bag button toggles the window, so it is clicked only when the wanted
                    // cell is not already on screen.
                    if (!ClientHarness.Shown(cells + cell)) client.Click(Hud + "RanHudMobile/Button_bag");
                    client.Until(() => ClientHarness.Shown(cells + cell), "the bag");
                    client.Click(cells + cell);
                    client.Until(() => ClientHarness.Shown(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use"), "the item's info");
                    client.Click(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use");
                }

                // Cell 0 holds the seeded buff box (12, 2); the taxi card from the mall came later
                // and went into another cell.
                UseFromBag(0);
                const string buffBox = Hud + "RanBuffBoxWindow/Frame/Body/BuffBoxPick0";
                client.Until(() => ClientHarness.Shown(buffBox), "the buff box's choices");
                client.Click(buffBox);
                // Facts can hold null entries, so they are skipped before the buff's ids and
                // running flag are read.
                client.Until(() => RanBuffClient.Facts.Any(f => f != null && f.MainId == 14 && f.SubId == 3 && f.Running), "the box's buff");
                Assert.Equal(0, BagItem(12, 2).Count);

                UseFromBag(BagItem(12, 3).Cell);
                const string taxi = Hud + "RanTaxiWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(taxi + "Left/Row0"), "the taxi's maps");
                // The row index is the position of map 2 in the taxi's map list, so the test does
                // not rely on the list's order.
                client.Click(taxi + "Left/Row" + RanTransportClient.LastTaxi.Maps.FindIndex(m => m.MapId == 2));
                // Two frames let the station list for the chosen map fill in before its first row
                // is clicked.
                client.Frames(2);
                client.Click(taxi + "Right/Row0");
                client.Frames(2);
                client.Click(taxi + "Footer/Go");
                client.Until(() => GameSession.MapId == 2, "the taxi ride to map 2");
                // The seeded 1000 less 200 and 50 must remain after the card was bought and the
                // ride taken.
                Assert.Equal(1000 - 200 - 50, GameSession.Money);
            }
        }

        [Fact]
        public void PassesBoughtInTheMallAreUsedFromTheBagAndTheOreIsCraftedFromTheMenu()
        {
            using (var client = new ClientHarness())
            {
                Character c = EnterAs(client, "pass1", "Traveller");
                // The travel pass, the VIP pass and five iron ores, each bought with two taps and taken from the post.
                BuyFromMall(client, 2, 3, 5);

                // Cells are found from the item ids, because mall items land in whatever cells are
                // free.
                void UseFromBag(int mid, int sid)
                {
                    string cell = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/cell" + BagItem(mid, sid).Cell;
                    if (!ClientHarness.Shown(cell)) client.Click(Hud + "RanHudMobile/Button_bag");
                    client.Until(() => ClientHarness.Shown(cell), "the bag");
                    client.Click(cell);
                    client.Until(() => ClientHarness.Shown(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use"), "the item's info");
                    client.Click(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use");
                }

                // The VIP pass's window enters the room, as the server answers; the room's banner shows today's time left.
                UseFromBag(12, 1);
                const string vip = Hud + "RanVipRoomWindow/Frame/Body/VipRoomMain";
                client.Until(() => ClientHarness.Shown(vip), "the VIP room window");
                client.Click(vip);
                const string banner = Hud + "RanHudMobile/VipRoomBanner/Strip/Text";
                // The banner is found by the start of its text, since the time left after it
                // changes.
                client.Until(() => ClientHarness.Shown(banner) && TextAt(banner).StartsWith("ดัน VIP เหลือ "), "the VIP room's banner");

                // The menu's crafting tile: the first recipe makes a sword of the five ores.
                client.Click(Hud + "RanHudMobile/Button_quickslots");
                client.Until(() => ClientHarness.Shown(Hud + "RanMenuWindow/Frame/Body/Button ผลิตไอเทม"), "the menu");
                client.Click(Hud + "RanMenuWindow/Frame/Body/Button ผลิตไอเทม");
                const string product = Hud + "RanProductWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(product + "List/Content/Row"), "the recipes");
                client.Click(product + "List/Content/Row");
                client.Click(product + "Detail/Craft");
                // The first recipe uses up all the ores (14, 0) and gives one sword (1, 1).
                client.Until(() => BagItem(1, 1).Count == 1 && BagItem(14, 0).Count == 0, "the crafted sword");
                // Three mall items and the craft take 400, 300, 50 and 100 from 1000, leaving 150
                // on the server's character.
                Assert.Equal(1000 - 400 - 300 - 50 - 100, c.Money);

                // The travel pass takes the player to the school's start gate (the map is loaded anew).
                int moved = -1;
                Action<int, int> onMove = (type, fb) => moved = fb;
                RanTransportClient.MoveResult += onMove;
                try
                {
                    UseFromBag(12, 0);
                    const string start = Hud + "RanTravelPassWindow/Frame/Body/TravelPassStart";
                    client.Until(() => ClientHarness.Shown(start), "the travel pass window");
                    client.Click(start);
                    client.Until(() => moved == 0, "the pass's move");
                }
                finally
                {
                    RanTransportClient.MoveResult -= onMove;
                }
            }
        }

        // ---- the rules the jobs rest on

        [Fact]
        public void ItemTableFindsRowsByIdAndNoneForAMissingId()
        {
            RanItemTable.Item potion = RanItemTable.Get(5, 0);
            // The potion row must be marked both as a drug and as restoring HP, the flags the
            // bag's Use and heal depend on.
            Assert.True(potion.IsDrug && potion.RestoresHp);
            Assert.True(RanItemTable.Get(11, 0).IsWrapper);
            Assert.True(RanItemTable.IsTravelPassId(12, 0));
            // An id not in the table gives null instead of throwing.
            Assert.Null(RanItemTable.Get(999, 999));
        }

        [Fact]
        public void TheInAppPurchaseCheckAlwaysAnswersUnpaid()
        {
            using (var client = new ClientHarness(true))
            using (var http = new HttpClient())
            {
                // RAN_WEB_HOST holds host:port, and only the port is taken; the request goes to
                // the loopback address.
                string port = Environment.GetEnvironmentVariable("RAN_WEB_HOST").Split(':')[1];
                var body = new StringContent("{\"account\":\"a\",\"jws\":\"x.y.z\"}");
                // The calls block on Result, so the reply is fully read before the checks.
                string reply = http.PostAsync("http://127.0.0.1:" + port + "/api/iap/apple/verify", body).Result.Content.ReadAsStringAsync().Result;
                // An unpaid reply says both not ok and not finish, whatever token is sent.
                Assert.Contains("\"ok\":false", reply);
                Assert.Contains("\"finish\":false", reply);
            }
        }
    }
}
