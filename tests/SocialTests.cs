/*
 * Drives a game server in process and, in the jobs, a Unity client through ClientHarness, so that
 * chat, chat rooms, storage, trade, private stalls and the market search are checked end to end.
 * In each job the client plays Alice by tapping UI paths, and a GroupPlayer peer plays the other
 * side with raw packets. The rule tests use only GroupPlayer peers against the fixture's own
 * server. Seed must put a character into the store before that character enters, and every read of
 * server-side state takes server.Gate. Peers are kept in `peers` so that Dispose can release them
 * before the server stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GameServer;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// Jobs 12, 14, 15 and 16 (chat and chat rooms, storage, trade, private stall and market) and
    /// the server's rules they rest on.
    /// </summary>
    public class SocialTests : IDisposable
    {
        // Item ids of Resources/Data/items.json.
        const int PotionMid = 5, SwordMid = 1, CardMid = 30;
        /// <summary>
        /// Sub ids of the CardMid item. The tests use them as the storage card, the stall license
        /// and the search card.
        /// </summary>
        const int StorageCardSid = 0, LicenseSid = 1, SearchCardSid = 2;

        /// <summary>A character of a new account, standing on the start map at x, with money and bag items.</summary>
        static Character Seed(Server server, string name, float x, long money, params Item[] items)
        {
            // Seeding changes the store and the new account under the same Gate lock that the
            // tests take for every other read of server state.
            lock (server.Gate)
            {
                // Each account is "acc" plus the character name, with the fixed password that
                // Player and the jobs log in with.
                Account account = server.Store.AddAccount("acc" + name, "pass1234");
                // Every seeded character is level 10 with 100 of 100 HP on map 1. Only x differs,
                // so the tests can put peers near each other (20 or 30 apart) or far apart (900).
                var c = new Character
                {
                    ChaNum = server.Store.NewChaNum(), Name = name, Level = 10, Hp = 100, MaxHp = 100, Money = money,
                    MapId = 1, X = x, Owner = account,
                };
                // Each item gets a fresh store guid and cell i, so the order of the params is the
                // bag order. In the stall job, Items[1] is the second item passed.
                for (int i = 0; i < items.Length; i++)
                {
                    items[i].Guid = server.Store.NewGuid();
                    items[i].Cell = i;
                    c.Items.Add(items[i]);
                }
                // The character joins its account only after its bag is filled, so it is complete
                // when it enters.
                account.Characters.Add(c);
                return c;
            }
        }

        /// <summary>
        /// The fixture server used by the rule tests. The client jobs seed into client.Server
        /// instead.
        /// </summary>
        readonly Server server;
        /// <summary>
        /// Every GroupPlayer opened by this class, including those made in the jobs, so that
        /// Dispose closes them all.
        /// </summary>
        readonly List<GroupPlayer> peers = new List<GroupPlayer>();

        public SocialTests()
        {
            // Both ports come from ClientHarness.FreePort, so the game port and the HTTP port are
            // picked at run time for each test instance.
            server = new Server(new Options { Port = ClientHarness.FreePort(), HttpPort = ClientHarness.FreePort(), DataPath = null });
            server.Start();
        }

        public void Dispose()
        {
            // The peers are disposed while the server is still running, and only then is the
            // server stopped.
            foreach (GroupPlayer p in peers) p.Dispose();
            server.Stop();
        }

        /// <summary>
        /// Seeds on the fixture server and enters in one step, with 1000 gold at x 0 by default.
        /// Callers use named arguments to change only x.
        /// </summary>
        GroupPlayer Player(string name, long money = 1000, float x = 0f, params Item[] items)
        {
            GroupPlayer p = GroupPlayer.Enter(server, Seed(server, name, x, money, items), "pass1234");
            peers.Add(p);
            return p;
        }

        /// <summary>
        /// An item with no owner yet: Seed fills in its Guid and Cell.
        /// </summary>
        static Item Bag(int mid, int sid, int count = 1) => new Item { Mid = mid, Sid = sid, Count = count };

        /// <summary>
        /// Takes the first item with this Mid and Sid whose Slot is below 0. It returns null when
        /// there is none, which the tests use to prove that an item has left the character.
        /// </summary>
        Item Held(GroupPlayer p, int mid, int sid)
        {
            lock (server.Gate) return p.Character.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid);
        }

        /// <summary>
        /// Sums Count over every matching item with Slot below 0. A stack that has been split still
        /// counts as one total, for example 6 plus 4 gives 10, and no match gives 0.
        /// </summary>
        int CountOf(GroupPlayer p, int mid, int sid)
        {
            lock (server.Gate) return p.Character.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).Sum(i => i.Count);
        }

        // ------------------------------------------------------------------ the jobs, from the client's start

        /// <summary>Logs the client in as the seeded character and waits for the world's HUD.</summary>
        static void EnterWorld(ClientHarness client, Character c)
        {
            // The login button is tapped only once the network manager exists and is connected.
            // The 30 frames that follow let the screen settle.
            client.Until(() => RanUnityClient.Network.NetworkManager.Instance != null && RanUnityClient.Network.NetworkManager.Instance.IsConnected
                && ClientHarness.Shown("LoginCanvas/LoginPanel/LoginButton"), "the login screen");
            client.Frames(30);
            // The login uses the account name that Seed built, "acc" plus the character name.
            WorldTests.LogInToChannel1(client, c.Owner.Name);
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/NamePlates/Plate0"), "the character list");
            // Plate0 is the first character on the list. Each seeded account has exactly one.
            client.Click("LoginCanvas/CharacterListPanel/NamePlates/Plate0");
            client.Click("LoginCanvas/CharacterListPanel/StartButton");
            client.Until(() => ClientHarness.Shown("WorldCanvas/RanHudMobile/Button_chat"), "the world's HUD", 20f);
        }

        /// <summary>An active Text anywhere whose text holds the words (under the named parent when given).</summary>
        static bool Showing(string words, string under = null) =>
            UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(UnityEngine.FindObjectsSortMode.None).Any(t =>
                t.gameObject.activeInHierarchy && t.text != null && t.text.Contains(words)
                && (under == null || Within(t.transform, under)));

        /// <summary>
        /// Walks up the parent chain, so any ancestor with the name counts, for example a Text
        /// nested deep under ChatScroll.
        /// </summary>
        static bool Within(UnityEngine.Transform t, string name)
        {
            for (; t != null; t = t.parent)
                if (t.name == name) return true;
            return false;
        }

        /// <summary>Opens the chat's typing row and types a line (the field's end of edit sends it).</summary>
        static void Say(ClientHarness client, string line)
        {
            client.Frames(130);   // the HUD lets one line through every 2 s
            // The chat panel is clicked only while the input field is hidden, so a field that is
            // already open is typed into directly.
            if (!ClientHarness.Shown("WorldCanvas/RanHudMobile/ChatPanel/InputRow/ChatInput")) client.Click("WorldCanvas/RanHudMobile/ChatPanel");
            client.Frames(2);
            client.Type("WorldCanvas/RanHudMobile/ChatPanel/InputRow/ChatInput", line);
        }

        /// <summary>Opens the bag, taps the cell and presses the item's use button.</summary>
        static void UseFromBag(ClientHarness client, int cell)
        {
            // The bag button is pressed only when the inventory window is not shown already.
            if (!ClientHarness.Shown("RanInventoryWindow")) client.Click("WorldCanvas/RanHudMobile/Button_bag");
            client.Until(() => ClientHarness.Shown("RanInventoryWindow/Frame/Body/Right/invView"), "the bag");
            // The cell path is built from the item's Cell, which is the Seed order on the server
            // side or the Cell reported in the client's bag.
            client.Click("RanInventoryWindow/Frame/Body/Right/invView/cellGrid/cell" + cell);
            client.Until(() => ClientHarness.Shown("RanItemInfoWindow/Frame/Body/Actions/Use"), "the use button");
            client.Click("RanItemInfoWindow/Frame/Body/Actions/Use");
        }

        /// <summary>
        /// Alice plays in the client while Bob, at x 20 on the same map, reads raw packets. Each
        /// line must show in Alice's log and Bob must receive it. A whisper from Bob must appear in
        /// Alice's log, and a whisper to an absent name must be refused on screen.
        /// </summary>
        [Fact]
        public void Job12_ChatLinesShowInTheLogOverTheHeadAndAtTheOtherPlayer()
        {
            using (var client = new ClientHarness())
            {
                Character alice = Seed(client.Server, "Alice", 0f, 1000);
                GroupPlayer bob = GroupPlayer.Enter(client.Server, Seed(client.Server, "Bob", 20f, 1000), "pass1234");
                peers.Add(bob);
                EnterWorld(client, alice);
                client.Click("WorldCanvas/RanHudMobile/Button_chat");

                Say(client, "hello everyone");
                client.Until(() => Showing("Alice : hello everyone", "ChatScroll"), "the line in the chat log");
                client.Until(() => Showing("hello everyone", "HeadChatBubble"), "the line over the head");
                // Bob's ChatLinkFb carries a type (2 for a plain line), an int that is skipped
                // here (the sender's ChaNum in the rule test), the sender's name and the text.
                PacketReader heard = bob.Next(Msg.ChatLinkFb);
                Assert.Equal(2, heard.I32());
                heard.I32();
                Assert.Equal("Alice", heard.Str());
                Assert.Equal("hello everyone", heard.Str());

                // With the "/s" prefix, the line reaches Bob with type 8 instead of 2, and Alice's
                // log shows it without the prefix.
                Say(client, "/s area hello");
                client.Until(() => Showing("Alice : area hello", "ChatScroll"), "the area line");
                Assert.Equal(8, bob.Code(Msg.ChatLinkFb));
                // Bob whispers with type 3, naming Alice as the target and sending "psst".
                bob.Send(Msg.ChatLink, new PacketWriter().I32(3).Str("Alice").Str("psst"));
                client.Until(() => Showing("Bob : psst", "ChatScroll"), "the whisper");

                client.Click("WorldCanvas/RanHudMobile/Button_quickChat");
                client.Until(() => ClientHarness.Shown("RanQuickChatWindow/Frame/Body/List/Q0"), "the quick chat window");
                // The expected text is taken from RanQuickChat.Get(0). The 130 frames then clear
                // the HUD's gap between lines before Q0 is tapped.
                string quick = RanUnityClient.World.RanQuickChat.Get(0);
                client.Frames(130);
                client.Click("RanQuickChatWindow/Frame/Body/List/Q0");
                client.Until(() => Showing("Alice : " + quick, "ChatScroll"), "the quick chat line");

                // The test only checks that "Nobody" shows somewhere, because the refusal can
                // appear outside ChatScroll.
                Say(client, "/w Nobody are you there");
                client.Until(() => Showing("Nobody"), "the refusal of a whisper to an absent name");
            }
        }

        /// <summary>
        /// Alice offers her sword from the client and Bob offers 5 potions and 250 gold by packets.
        /// Once both sides lock and agree, Alice ends with the potions and 1000 + 250 = 1250 gold,
        /// and Bob with the sword.
        /// </summary>
        [Fact]
        public void Job15_TradeFromThePlayerMenuSwapsItemsAndGoldOnBothSides()
        {
            using (var client = new ClientHarness())
            {
                Character alice = Seed(client.Server, "Alice", 0f, 1000, Bag(SwordMid, 1));
                GroupPlayer bob = GroupPlayer.Enter(client.Server, Seed(client.Server, "Bob", 30f, 1000, Bag(PotionMid, 1, 5)), "pass1234");
                peers.Add(bob);
                EnterWorld(client, alice);
                client.Until(() => RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(bob.Character.ChaNum) != null, "Bob in sight");

                RanUnityClient.World.WorldNet.Instance.RaisePlayerTapped(bob.Character.ChaNum);   // as a tap on Bob's body
                client.Until(() => ClientHarness.Shown("RanPlayerTapWindow/Frame/Body/Trade"), "the player menu");
                client.Click("RanPlayerTapWindow/Frame/Body/Trade");
                // Code reads the first int of Bob's TradeTar, which names Alice's ChaNum as the
                // one asking.
                Assert.Equal(alice.ChaNum, bob.Code(Msg.TradeTar));
                // Bob answers with 0, and that answer opens the trade window on Alice's side.
                bob.Send(Msg.TradeTarAns, new PacketWriter().I32(alice.ChaNum).I32(0));
                client.Until(() => ClientHarness.Shown("RanTradeWindow"), "the trade window");

                client.Until(() => ClientHarness.Shown("tradebag0"), "the bag in the trade window");
                // Tapping the first bag cell in the trade window registers Alice's sword. Bob sees
                // this as TradeItemRegistTar.
                client.Click("tradebag0");
                bob.Next(Msg.TradeItemRegistTar);
                long potion;
                // Bob's potion guid is read from the server copy under client.Server.Gate, because
                // Bob registers by guid.
                lock (client.Server.Gate) potion = bob.Character.Items.First(i => i.Mid == PotionMid).Guid;
                bob.Send(Msg.TradeItemRegist, new PacketWriter().I64(potion));
                bob.Send(Msg.TradeMoney, new PacketWriter().I64(250));
                client.Until(() => RanUnityClient.World.RanTradeClient.Theirs.Money == 250, "Bob's gold on the table");
                bob.Send(Msg.TradeLock, new PacketWriter());
                client.Until(() => RanUnityClient.World.RanTradeClient.Theirs.Lock, "Bob's lock");
                // Alice locks only after the client shows Bob's lock.
                client.Click("RanTradeWindow/Frame/Body/Lock");
                // Bob reads TradeLockTar twice, once for each side's lock, just as Ann does in the
                // rule test.
                bob.Next(Msg.TradeLockTar);
                bob.Next(Msg.TradeLockTar);
                bob.Send(Msg.TradeAgree, new PacketWriter());
                client.Until(() => RanUnityClient.World.RanTradeClient.Theirs.Agree, "Bob's agreement");
                // Ok is pressed only after Bob's agreement has arrived, so Alice's agreement
                // completes the trade.
                client.Click("RanTradeWindow/Frame/Body/Ok");

                client.Until(() => RanUnityClient.Network.GameSession.Bag.Any(i => i.MainId == PotionMid && i.SubId == 1), "Bob's potions in Alice's bag");
                Assert.DoesNotContain(RanUnityClient.Network.GameSession.Bag, i => i.MainId == SwordMid);
                client.Until(() => RanUnityClient.Network.GameSession.Money == 1250, "Bob's gold with Alice");
                bob.Next(Msg.TradeCompleteTar);
                // Bob's side is checked on the server, because Bob has no client view.
                lock (client.Server.Gate) Assert.Contains(bob.Character.Items, i => i.Mid == SwordMid && i.Sid == 1);
            }
        }

        /// <summary>
        /// Alice invites Bob from the player menu. Bob's answer of 1 puts him in the room, and a
        /// "/room" line then shows in Alice's log and reaches Bob as a GchatMessage.
        /// </summary>
        [Fact]
        public void Job12_RoomInviteFromThePlayerMenuJoinsTheOneWhoAcceptsAndRoomLinesReachBoth()
        {
            using (var client = new ClientHarness())
            {
                Character alice = Seed(client.Server, "Alice", 0f, 1000);
                GroupPlayer bob = GroupPlayer.Enter(client.Server, Seed(client.Server, "Bob", 30f, 1000), "pass1234");
                peers.Add(bob);
                EnterWorld(client, alice);
                client.Until(() => RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(bob.Character.ChaNum) != null, "Bob in sight");

                RanUnityClient.World.WorldNet.Instance.RaisePlayerTapped(bob.Character.ChaNum);   // as a tap on Bob's body
                client.Until(() => ClientHarness.Shown("RanPlayerTapWindow/Frame/Body/GChat"), "the player menu");
                client.Click("RanPlayerTapWindow/Frame/Body/GChat");
                // The invitation holds the room id, then the inviter's ChaNum and name. Bob's
                // answer must echo that room id.
                PacketReader ask = bob.Next(Msg.GchatInviteAsk);
                int room = ask.I32();
                Assert.Equal((alice.ChaNum, "Alice"), (ask.I32(), ask.Str()));
                bob.Send(Msg.GchatInviteAns, new PacketWriter().I32(room).U8(1));
                // Joining sends Bob a member sync for the same room.
                Assert.Equal(room, bob.Next(Msg.GchatMemberSync).I32());
                client.Until(() => RanUnityClient.World.RanGroupChatClient.Members.Any(m => m.Name == "Bob"), "Bob in Alice's room");

                client.Click("WorldCanvas/RanHudMobile/Button_chat");
                Say(client, "/room meet here");
                client.Until(() => Showing("[ห้อง] Alice : meet here", "ChatScroll"), "the room line in Alice's log");
                PacketReader line = bob.Next(Msg.GchatMessage);
                // The room line carries the sender's ChaNum, the sender's name and the text, with
                // no "/room" prefix.
                Assert.Equal((alice.ChaNum, "Alice", "meet here"), (line.I32(), line.Str(), line.Str()));
            }
        }

        /// <summary>
        /// Alice deposits her 10 potions at the merchant's storage and draws them back. She then
        /// uses her storage card on channel 2, which makes that channel usable and uses up the
        /// card.
        /// </summary>
        [Fact]
        public void Job14_StorageAtTheMerchantTakesAndGivesBackItemsAndACardOpensAChannel()
        {
            using (var client = new ClientHarness())
            {
                Character alice = Seed(client.Server, "Alice", 0f, 1000, Bag(PotionMid, 0, 10), Bag(CardMid, StorageCardSid));
                EnterWorld(client, alice);
                Func<IReadOnlyList<RanUnityClient.Network.GameSession.OwnedItem>> bag = () => RanUnityClient.Network.GameSession.Bag;

                // The merchant's object path is built from Server.MerchantGaeaId and
                // Server.MerchantCrowId.
                string merchant = $"World/Mobs/Mob_{Server.MerchantGaeaId}_crow{Server.MerchantCrowId}/Body";
                client.Until(() => ClientHarness.Shown(merchant), "the merchant in sight");
                client.Click(merchant);   // a tap on the merchant by the school gates
                client.Until(() => ClientHarness.Shown("RanNpcTalkWindow"), "the merchant's talk");
                client.Click("Answer1");
                // The test also waits for InfoReceived, so that Items and Usable hold the server's
                // data before they are read.
                client.Until(() => ClientHarness.Shown("RanStorageWindow") && RanUnityClient.World.RanStorageClient.InfoReceived, "the storage window");

                client.Until(() => ClientHarness.Shown("storebag0"), "the bag beside the storage");
                client.Click("storebag0");
                client.Click("SaveItems");
                // The whole stack of 10 goes: Items[0] holds one entry and no potion is left in
                // the bag.
                client.Until(() => RanUnityClient.World.RanStorageClient.Items[0].Count == 1 && !bag().Any(i => i.MainId == PotionMid), "the potions in storage");
                client.Click("store0");
                client.Click("DrawItems");
                // Drawing gives back all 10 potions, with Items[0] empty again.
                client.Until(() => RanUnityClient.World.RanStorageClient.Items[0].Count == 0 && bag().Any(i => i.MainId == PotionMid && i.Count == 10), "the potions back in the bag");

                // The card's cell comes from the client's bag, not from the seed order.
                UseFromBag(client, bag().First(i => i.MainId == CardMid).Cell);
                client.Until(() => ClientHarness.Shown("RanStorageCardWindow/Frame/Body/Card2"), "the storage card's channels");
                client.Click("RanStorageCardWindow/Frame/Body/Card2");
                client.Until(() => RanUnityClient.World.RanStorageClient.Usable[2] && !bag().Any(i => i.MainId == CardMid), "channel 2 opened by the card");
            }
        }

        /// <summary>
        /// Bob opens a stall with his sword at 400 and 10 potions at 7 each. Alice buys the sword,
        /// dropping from 1000 to 600 while Bob rises from 0 to 400. Her search card then lists only
        /// Bob's potions.
        /// </summary>
        [Fact]
        public void Job16_BuyingAtAnotherPlayersStallMovesItemAndGoldAndTheSearchListsIt()
        {
            using (var client = new ClientHarness())
            {
                Character alice = Seed(client.Server, "Alice", 0f, 1000, Bag(CardMid, SearchCardSid));
                GroupPlayer bob = GroupPlayer.Enter(client.Server, Seed(client.Server, "Bob", 30f, 0, Bag(CardMid, LicenseSid), Bag(SwordMid, 1), Bag(PotionMid, 0, 10)), "pass1234");
                peers.Add(bob);
                Item sword, potions;
                // Items[1] and Items[2] follow the Seed order, because the license card is
                // Items[0].
                lock (client.Server.Gate) { sword = bob.Character.Items[1]; potions = bob.Character.Items[2]; }
                // OpenStall must answer 0 before Alice enters, so the stall already exists when
                // Bob comes into sight.
                Assert.Equal(0, OpenStall(bob, "Bob's blades", (sword.Guid, 400, 1), (potions.Guid, 7, 10)));
                EnterWorld(client, alice);
                client.Until(() => RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(bob.Character.ChaNum) != null, "Bob in sight");

                RanUnityClient.World.WorldNet.Instance.RaisePlayerTapped(bob.Character.ChaNum);   // as a tap on Bob's body
                client.Until(() => ClientHarness.Shown("RanPlayerTapWindow/Frame/Body/Stall"), "the player menu");
                client.Click("RanPlayerTapWindow/Frame/Body/Stall");
                client.Until(() => ClientHarness.Shown("RanStallWindow") && Showing("Bob's blades"), "Bob's stall");
                // stallbuy0 is the first row, the sword. The buy itself is sent by the item
                // window's action button.
                client.Click("stallbuy0");
                client.Until(() => ClientHarness.Shown("RanItemInfoWindow/Frame/Body/Actions/Action"), "the buy button");
                client.Click("RanItemInfoWindow/Frame/Body/Actions/Action");

                client.Until(() => RanUnityClient.Network.GameSession.Bag.Any(i => i.MainId == SwordMid && i.SubId == 1), "the sword in Alice's bag");
                client.Until(() => RanUnityClient.Network.GameSession.Money == 600, "Alice's gold");
                PacketReader sold = bob.Next(Msg.PmarketItemUpdateBrd);
                // Four fields come before the buyer's name. Their order is traced in the stall
                // rule test as ChaNum, row, remaining count and a byte.
                sold.I32(); sold.U8(); sold.I32(); sold.U8();
                Assert.Equal("Alice", sold.Str());
                bob.Send(Msg.PmarketSaleLogReq, new PacketWriter());
                // The first int of the sale log is the number of sales, here 1.
                Assert.Equal(1, bob.Code(Msg.PmarketSaleLog));
                lock (client.Server.Gate) Assert.Equal(400, bob.Character.Money);

                UseFromBag(client, RanUnityClient.Network.GameSession.Bag.First(i => i.MainId == CardMid).Cell);
                // After the sword is sold, only the potion row is left, so the search shows
                // exactly one result.
                client.Until(() => ClientHarness.Shown("RanMarketSearchWindow") && RanUnityClient.World.RanMarketClient.SearchResults.Count == 1, "the search page");
                client.Until(() => Showing("Bob [", "Row0"), "Bob's potions listed");
            }
        }

        // ------------------------------------------------------------------ chat rules

        [Fact]
        public void ChatGoesToItsListenersAndAWhisperToNobodyFails()
        {
            // Ben stands 20 from Ann. Far is moved to map 2 under Gate after entering.
            GroupPlayer ann = Player("Ann"), ben = Player("Ben", x: 20f), far = Player("Far");
            lock (server.Gate) far.Character.MapId = 2;

            // Type 2, with an empty target and padded text, reaches Ben trimmed to "hello map".
            // Ann gets her own copy, and Far on the other map gets nothing.
            ann.Send(Msg.ChatLink, new PacketWriter().I32(2).Str(string.Empty).Str("  hello map  "));
            PacketReader line = ben.Next(Msg.ChatLinkFb);
            Assert.Equal(2, line.I32());
            Assert.Equal(ann.Character.ChaNum, line.I32());
            Assert.Equal("Ann", line.Str());
            Assert.Equal("hello map", line.Str());
            ann.Next(Msg.ChatLinkFb);
            Assert.True(far.Quiet(Msg.ChatLinkFb));

            // Type 10 reaches Far on map 2 as well as Ben and Ann, who each read their copy to
            // keep their queues in step.
            ann.Send(Msg.ChatLink, new PacketWriter().I32(10).Str(string.Empty).Str("shout"));
            Assert.Equal(10, far.Code(Msg.ChatLinkFb));
            ben.Next(Msg.ChatLinkFb);
            ann.Next(Msg.ChatLinkFb);

            // The whisper names "ben" in lowercase yet reaches Ben. Its fifth field is the
            // target's name as stored, "Ben". Ann gets a copy and Far gets nothing.
            ann.Send(Msg.ChatLink, new PacketWriter().I32(3).Str("ben").Str("psst"));
            PacketReader whisper = ben.Next(Msg.ChatLinkFb);
            Assert.Equal(3, whisper.I32());
            whisper.I32();
            whisper.Str();
            Assert.Equal("psst", whisper.Str());
            Assert.Equal("Ben", whisper.Str());
            ann.Next(Msg.ChatLinkFb);
            Assert.True(far.Quiet(Msg.ChatLinkFb));

            ann.Send(Msg.ChatLink, new PacketWriter().I32(3).Str("Nobody").Str("hello?"));
            // A whisper to a name that no one has is answered by ChatPrivateFail, which carries
            // that name.
            Assert.Equal("Nobody", ann.Next(Msg.ChatPrivateFail).Str());
        }

        // ------------------------------------------------------------------ storage rules

        [Fact]
        public void StorageMovesItemsAndMoneyAndACardOpensALockedChannel()
        {
            // Ann starts with 500 gold, 10 potions and a storage card.
            GroupPlayer ann = Player("Ann", 500, 0f, Bag(PotionMid, 0, 10), Bag(CardMid, StorageCardSid));
            long potion = Held(ann, PotionMid, 0).Guid, card = Held(ann, CardMid, StorageCardSid).Guid;

            // The request holds the channel, the guid and the count: 4 of the 10 go into channel
            // 0, leaving 6.
            ann.Send(Msg.StorageDeposit, new PacketWriter().I32(0).I64(potion).I32(4));
            Assert.Equal(0, ann.Code(Msg.StorageFb));
            Assert.Equal(6, CountOf(ann, PotionMid, 0));
            long stored;
            // Single() proves that the deposit made exactly one stored entry.
            lock (server.Gate) stored = ann.Character.Storage.Single().Item.Guid;
            // A count of 0 withdraws the whole stored entry, so the bag is back to 4 + 6 = 10.
            ann.Send(Msg.StorageWithdraw, new PacketWriter().I32(0).I64(stored).I32(0));
            Assert.Equal(0, ann.Code(Msg.StorageFb));
            Assert.Equal(10, CountOf(ann, PotionMid, 0));

            // Saving 600 gold while holding 500 is refused with 3. Saving 200 leaves 200 in
            // storage and 300 in hand.
            ann.Send(Msg.StorageSaveMoney, new PacketWriter().I64(600));
            Assert.Equal(3, ann.Code(Msg.StorageFb));
            ann.Send(Msg.StorageSaveMoney, new PacketWriter().I64(200));
            Assert.Equal(200, ann.Next(Msg.StorageMoney).I64());
            Assert.Equal(300, ann.Next(Msg.PlayerMoney).I64());

            // A deposit into channel 2 is answered with 4 while that channel is still closed, as
            // the usable list below shows.
            ann.Send(Msg.StorageDeposit, new PacketWriter().I32(2).I64(potion).I32(0));
            Assert.Equal(4, ann.Code(Msg.StorageFb));
            // Using the potion's guid as a card is answered with 1. The real card answers 0 and
            // names channel 2, and the card then leaves the bag.
            ann.Send(Msg.StorageCardUse, new PacketWriter().I64(potion).I32(2));
            Assert.Equal(1, ann.Code(Msg.StorageCardFb));
            ann.Send(Msg.StorageCardUse, new PacketWriter().I64(card).I32(2));
            PacketReader fb = ann.Next(Msg.StorageCardFb);
            Assert.Equal(0, fb.I32());
            Assert.Equal(2, fb.I32());
            Assert.Null(Held(ann, CardMid, StorageCardSid));
            // StorageInfo begins with an I64, then holds five channels, each a usable byte
            // followed by an I64. Only channels 0 and 2 are usable.
            PacketReader info = ann.Next(Msg.StorageInfo);
            info.I64();
            var usable = new List<int>();
            for (int ch = 0; ch < 5; ch++) { usable.Add(info.U8()); info.I64(); }
            Assert.Equal(new[] { 1, 0, 1, 0, 0 }, usable);
            // With a count of 0, the 6 still in the potion guid's stack go into channel 2. The 4
            // that were drawn back stay in the bag, so the withdrawal did not merge them into that
            // stack.
            ann.Send(Msg.StorageDeposit, new PacketWriter().I32(2).I64(potion).I32(0));
            Assert.Equal(0, ann.Code(Msg.StorageFb));
            Assert.Equal(4, CountOf(ann, PotionMid, 0));
        }

        // ------------------------------------------------------------------ trade rules

        [Fact]
        public void TradeSwapsBoxesAndMoneyOnlyWhenBothLockAndAgree()
        {
            // Ann and Ben stand 30 apart, and Far stands at 900.
            GroupPlayer ann = Player("Ann", 1000, 0f, Bag(SwordMid, 1)), ben = Player("Ben", 1000, 30f, Bag(PotionMid, 1, 5));
            GroupPlayer far = Player("Far", 1000, 900f);
            // A trade request to Far is answered with 2 in the second int of TradeFb.
            ann.Send(Msg.TradeReq, new PacketWriter().I32(far.Character.ChaNum));
            PacketReader refused = ann.Next(Msg.TradeFb);
            refused.I32();
            Assert.Equal(2, refused.I32());

            ann.Send(Msg.TradeReq, new PacketWriter().I32(ben.Character.ChaNum));
            Assert.Equal(ann.Character.ChaNum, ben.Code(Msg.TradeTar));
            // Ben accepts with 0, and both sides then read a TradeFb.
            ben.Send(Msg.TradeTarAns, new PacketWriter().I32(ann.Character.ChaNum).I32(0));
            ann.Next(Msg.TradeFb);
            ben.Next(Msg.TradeFb);
            ann.Send(Msg.TradeItemRegist, new PacketWriter().I64(Held(ann, SwordMid, 1).Guid));
            ben.Next(Msg.TradeItemRegistTar);
            ben.Send(Msg.TradeItemRegist, new PacketWriter().I64(Held(ben, PotionMid, 1).Guid));
            ben.Send(Msg.TradeMoney, new PacketWriter().I64(300));
            ann.Next(Msg.TradeMoneyTar);

            // Agreeing before anyone has locked gets no TradeAgreeTar.
            ann.Send(Msg.TradeAgree, new PacketWriter());
            Assert.True(ann.Quiet(Msg.TradeAgreeTar));
            ann.Send(Msg.TradeLock, new PacketWriter());
            ben.Send(Msg.TradeLock, new PacketWriter());
            ann.Next(Msg.TradeLockTar);
            ann.Next(Msg.TradeLockTar);
            ann.Send(Msg.TradeAgree, new PacketWriter());
            ben.Send(Msg.TradeAgree, new PacketWriter());
            // The swap is done only after both locks and both agreements, and each side gets
            // TradeCompleteTar.
            ann.Next(Msg.TradeCompleteTar);
            ben.Next(Msg.TradeCompleteTar);

            Assert.Equal(5, CountOf(ann, PotionMid, 1));
            Assert.NotNull(Held(ben, SwordMid, 1));
            Assert.Null(Held(ann, SwordMid, 1));
            lock (server.Gate)
            {
                // Ann gains Ben's 300 (1000 + 300) and Ben keeps 700 (1000 − 300).
                Assert.Equal(1300, ann.Character.Money);
                Assert.Equal(700, ben.Character.Money);
            }
        }

        // ------------------------------------------------------------------ stall and market rules

        /// <summary>Names the stall, lists the bag rows at unit prices and opens it; returns the seller's open answer.</summary>
        int OpenStall(GroupPlayer seller, string title, params (long Guid, long Price, int Count)[] wares)
        {
            // The seller's license guid, or 0 when no license is held.
            long license = Held(seller, CardMid, LicenseSid)?.Guid ?? 0;
            // The title goes first, sent with the license guid. Each listed row must then be
            // answered 0 before the open request is sent.
            seller.Send(Msg.PmarketTitle, new PacketWriter().I64(license).Str(title));
            seller.Next(Msg.PmarketTitleFb);
            foreach (var w in wares)
            {
                seller.Send(Msg.PmarketRegItem, new PacketWriter().I64(w.Guid).I64(w.Price).I32(w.Count));
                Assert.Equal(0, seller.Code(Msg.PmarketRegItemFb));
            }
            seller.Send(Msg.PmarketOpen, new PacketWriter().I64(license));
            return seller.Code(Msg.PmarketOpenFb);
        }

        /// <summary>
        /// Ann sells with no money. Ben, 20 away, has 200 gold to spend.
        /// </summary>
        [Fact]
        public void AStallNeedsALicenseATitleAndWaresAndSellsWhatItLists()
        {
            GroupPlayer ann = Player("Ann", 0, 0f, Bag(CardMid, LicenseSid), Bag(PotionMid, 0, 10), Bag(SwordMid, 1));
            GroupPlayer ben = Player("Ben", 200, 20f);
            long potions = Held(ann, PotionMid, 0).Guid;

            // Opening with a license but no title and no wares is answered with 1.
            ann.Send(Msg.PmarketOpen, new PacketWriter().I64(Held(ann, CardMid, LicenseSid).Guid));
            Assert.Equal(1, ann.Code(Msg.PmarketOpenFb));
            // Listing 8 of the 10 potions at 50 each is accepted. Listing the same stack again for
            // 3 is answered with 2.
            ann.Send(Msg.PmarketRegItem, new PacketWriter().I64(potions).I64(50).I32(8));
            Assert.Equal(0, ann.Code(Msg.PmarketRegItemFb));
            ann.Send(Msg.PmarketRegItem, new PacketWriter().I64(potions).I64(50).I32(3));
            Assert.Equal(2, ann.Code(Msg.PmarketRegItemFb));
            // No wares are passed, because the 8 potions listed earlier remain. Ben gets the open
            // broadcast with Ann's ChaNum.
            Assert.Equal(0, OpenStall(ann, "Ann's potions"));
            Assert.Equal(ann.Character.ChaNum, ben.Code(Msg.PmarketOpenBrd));

            // The stall info holds the seller's ChaNum, the title and a row count of 1.
            ben.Send(Msg.PmarketItemInfoReq, new PacketWriter().I32(ann.Character.ChaNum));
            PacketReader items = ben.Next(Msg.PmarketItems);
            items.I32();
            Assert.Equal("Ann's potions", items.Str());
            Assert.Equal(1, items.U8());

            // Asking for 9 of the 8 listed is answered with 303. Buying 3 is answered with 300 and
            // costs 3 × 50 = 150.
            ben.Send(Msg.PmarketBuy, new PacketWriter().I32(ann.Character.ChaNum).U8(0).I32(9));
            Assert.Equal(303, ben.Code(Msg.PmarketBuyFb));
            ben.Send(Msg.PmarketBuy, new PacketWriter().I32(ann.Character.ChaNum).U8(0).I32(3));
            Assert.Equal(300, ben.Code(Msg.PmarketBuyFb));
            // The broadcast holds the seller, row 0, 5 left, a zero byte, the buyer, the 3 bought
            // and 150 paid.
            PacketReader update = ann.Next(Msg.PmarketItemUpdateBrd);
            Assert.Equal(ann.Character.ChaNum, update.I32());
            Assert.Equal(0, update.U8());
            Assert.Equal(5, update.I32());
            Assert.Equal(0, update.U8());
            Assert.Equal("Ben", update.Str());
            Assert.Equal(3, update.I32());
            Assert.Equal(150, update.I64());
            // Ben holds 3. Ann keeps the 2 that were never listed plus the 5 still listed, making
            // 7.
            Assert.Equal(3, CountOf(ben, PotionMid, 0));
            Assert.Equal(7, CountOf(ann, PotionMid, 0));

            // Ben, who has 50 left, asking for 5 at 50 each is answered with 302. Ann buying at
            // her own stall is answered with 327.
            ben.Send(Msg.PmarketBuy, new PacketWriter().I32(ann.Character.ChaNum).U8(0).I32(5));
            Assert.Equal(302, ben.Code(Msg.PmarketBuyFb));
            ann.Send(Msg.PmarketBuy, new PacketWriter().I32(ann.Character.ChaNum).U8(0).I32(1));
            Assert.Equal(327, ann.Code(Msg.PmarketBuyFb));

            ann.Send(Msg.PmarketSaleLogReq, new PacketWriter());
            PacketReader log = ann.Next(Msg.PmarketSaleLog);
            // The sale log holds 1 sale, the potion's Mid, a skipped int, the count of 3, the 150
            // paid and the buyer.
            Assert.Equal(1, log.I32());
            Assert.Equal(PotionMid, log.I32());
            log.I32();
            Assert.Equal(3, log.I32());
            Assert.Equal(150, log.I64());
            Assert.Equal("Ben", log.Str());
            lock (server.Gate)
            {
                // Ann goes from 0 to 150 and Ben from 200 to 50.
                Assert.Equal(150, ann.Character.Money);
                Assert.Equal(50, ben.Character.Money);
            }

            // Closing the stall broadcasts the seller's ChaNum, and any later buy is answered with
            // 330.
            ann.Send(Msg.PmarketClose, new PacketWriter());
            Assert.Equal(ann.Character.ChaNum, ben.Code(Msg.PmarketCloseBrd));
            ben.Send(Msg.PmarketBuy, new PacketWriter().I32(ann.Character.ChaNum).U8(0).I32(1));
            Assert.Equal(330, ben.Code(Msg.PmarketBuyFb));
        }

        /// <summary>Opens the market search with the peer's search card and asks one page.</summary>
        static PacketReader Search(GroupPlayer p, int itemType, int subType, string name, int page = 0)
        {
            // Each search first waits Server.SearchInterval, so a series of searches from one peer
            // is spaced by the server's interval.
            Thread.Sleep(Server.SearchInterval);
            // The fields are item type, −1, sub type, −1, −1, two I64 zeros, the page and a name
            // filter. The rows are read back by the caller from the PmarketSearchResult.
            p.Send(Msg.PmarketSearch, new PacketWriter().I32(itemType).I32(-1).I32(subType).I32(-1).I32(-1)
                .I64(0).I64(0).I32(page).Str(name));
            return p.Next(Msg.PmarketSearchResult);
        }

        [Fact]
        public void TheMarketSearchListsStallsAndConsignmentsByFilterAndBuysFromAfar()
        {
            // Ann lists two swords (sub id 1 at 400 and sub id 0 at 90) and consigns potions. Ben,
            // on map 2 with 1000 gold, finds and buys both from afar.
            GroupPlayer ann = Player("Ann", 0, 0f, Bag(CardMid, LicenseSid), Bag(SwordMid, 1), Bag(SwordMid, 0), Bag(PotionMid, 0, 20), Bag(CardMid, SearchCardSid));
            GroupPlayer ben = Player("Ben", 1000, 0f, Bag(CardMid, SearchCardSid));
            lock (server.Gate) ben.Character.MapId = 2;
            Assert.Equal(0, OpenStall(ann, "Blades", (Held(ann, SwordMid, 1).Guid, 400, 1), (Held(ann, SwordMid, 0).Guid, 90, 1)));

            // A search before a search card has been used is answered with 301.
            ben.Send(Msg.PmarketSearch, new PacketWriter().I32(-1).I32(-1).I32(-1).I32(-1).I32(-1).I64(0).I64(0).I32(0).Str(string.Empty));
            Assert.Equal(301, ben.Code(Msg.PmarketSearchResult));
            // A guid that Ben does not hold is answered with 331. His own card is answered with 0.
            ben.Send(Msg.PmarketSearchOpen, new PacketWriter().I64(Held(ben, CardMid, SearchCardSid).Guid + 1000));
            Assert.Equal(331, ben.Code(Msg.PmarketSearchOpenFb));
            ben.Send(Msg.PmarketSearchOpen, new PacketWriter().I64(Held(ben, CardMid, SearchCardSid).Guid));
            Assert.Equal(0, ben.Code(Msg.PmarketSearchOpenFb));
            ann.Send(Msg.PmarketSearchOpen, new PacketWriter().I64(Held(ann, CardMid, SearchCardSid).Guid));
            Assert.Equal(0, ann.Code(Msg.PmarketSearchOpenFb));
            // Consigning 12 of the 20 potions is answered with 301 at a price of 5 and with 300 at
            // 10. Ann keeps 20 − 12 = 8.
            ann.Send(Msg.ConsignAdd, new PacketWriter().I64(Held(ann, PotionMid, 0).Guid).I32(12).I32(0).I64(5).I32(3));
            Assert.Equal(301, ann.Code(Msg.ConsignAddAck));
            ann.Send(Msg.ConsignAdd, new PacketWriter().I64(Held(ann, PotionMid, 0).Guid).I32(12).I32(0).I64(10).I32(3));
            Assert.Equal(300, ann.Code(Msg.ConsignAddAck));
            Assert.Equal(8, CountOf(ann, PotionMid, 0));

            PacketReader all = Search(ben, -1, -1, string.Empty);
            // The unfiltered search returns 300, two skipped ints and 3 entries: the two swords
            // and the consignment.
            Assert.Equal(300, all.I32());
            all.I32();
            all.I32();
            Assert.Equal(3, all.I32());
            PacketReader weapons = Search(ben, 0, 5, string.Empty);
            weapons.I32(); weapons.I32(); weapons.I32();
            // Type 0 with sub type 5 lists the 2 swords. The first row's I64 is used below as the
            // sword bought at 90.
            Assert.Equal(2, weapons.I32());
            Assert.Equal(2, weapons.U8());
            Assert.Equal(1, weapons.U8());
            long cheapSword = weapons.I64();
            PacketReader iron = Search(ben, -1, -1, "iron");
            iron.I32(); iron.I32(); iron.I32();
            // The name filter "iron" matches one entry.
            Assert.Equal(1, iron.I32());
            PacketReader potions = Search(ben, 2, -1, string.Empty);
            potions.I32(); potions.I32(); potions.I32(); potions.I32(); potions.U8();
            // The potion search is read past its counts to the second I64, the consignment's id.
            Assert.Equal(2, potions.U8());
            potions.I64();
            long consigned = potions.I64();

            // The remote buy names the id, 1, the price of 90 and 1, and it succeeds although Ben
            // is on another map.
            ben.Send(Msg.PmarketRemoteBuy, new PacketWriter().I64(cheapSword).I32(1).I64(90).I32(1));
            Assert.Equal(300, ben.Code(Msg.PmarketCommonFb));
            Assert.NotNull(Held(ben, SwordMid, 0));
            // Offering 40 is answered with 301. At 50, 5 potions arrive at 10 each, leaving 1000 −
            // 90 − 50 = 860.
            ben.Send(Msg.ConsignBuy, new PacketWriter().I64(consigned).I32(5).I64(40).I32(2));
            Assert.Equal(301, ben.Code(Msg.ConsignBuyAck));
            ben.Send(Msg.ConsignBuy, new PacketWriter().I64(consigned).I32(5).I64(50).I32(2));
            Assert.Equal(300, ben.Code(Msg.ConsignBuyAck));
            Assert.Equal(5, CountOf(ben, PotionMid, 0));
            lock (server.Gate) Assert.Equal(1000 - 90 - 50, ben.Character.Money);

            // Sending back returns the 12 − 5 = 7 unsold potions, giving 8 + 7 = 15. Ann has
            // earned 90 + 50 = 140.
            ann.Send(Msg.ConsignSendBack, new PacketWriter().I64(consigned));
            Assert.Equal(300, ann.Code(Msg.ConsignSendBackAck));
            Assert.Equal(15, CountOf(ann, PotionMid, 0));
            lock (server.Gate) Assert.Equal(90 + 50, ann.Character.Money);
        }
    }
}
