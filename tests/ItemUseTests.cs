/*
 * Buys usable items from the merchant through the NPC shop, then uses them from the bag and checks
 * each effect on GameSession and on the bag's counts. Buy walks the shop list, the item info
 * window and, for stacking goods, the count numpad, then waits until the bag holds one piece. The
 * second test seeds its items straight onto the character and uses the travel pass's modes in
 * turn. A teleport comes first there so that a last-call point exists.
 */
using System;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Item kinds of the bag's use branch, bought from the merchant, and the travel pass's other modes.</summary>
    public class ItemUseTests
    {
        const string Hud = "World/WorldCanvas/";

        /// <summary>
        /// Delegates to ItemWindowTests.BagItem, which finds the item in the client's bag by its
        /// mid and sid pair.
        /// </summary>
        static GameSession.OwnedItem BagItem(int mid, int sid) => ItemWindowTests.BagItem(mid, sid);

        /// <summary>Buys one piece of the named item at the merchant's counter (the shop is open).</summary>
        static void Buy(ClientHarness client, string name, int mid, int sid)
        {
            const string shop = Hud + "RanNpcShopWindow/Frame/Body/";
            // Shop rows are named Skill plus the item's name, inside a view with a Thai label. The
            // row must be shown before it is clicked.
            client.Until(() => ClientHarness.Shown(shop + "View สินค้า/Content/Skill " + name), name + " in the shop");
            client.Click(shop + "View สินค้า/Content/Skill " + name);
            client.Frames(30);
            client.Until(() => ClientHarness.Shown(Hud + "RanItemInfoWindow/Frame/Body/Actions/Action"), name + "'s info");
            client.Click(Hud + "RanItemInfoWindow/Frame/Body/Actions/Action");
            // A piece that does not stack is bought at once; others ask the count first.
            client.Frames(30);
            // The numpad shows only for stacking goods. Clear comes first so the 1 is not appended
            // to any count already shown; OK then confirms a count of one.
            if (ClientHarness.Shown(shop + "Numpad/Box/OkButton"))
            {
                client.Click(shop + "Numpad/Box/KeyClear");
                client.Click(shop + "Numpad/Box/Key1");
                client.Click(shop + "Numpad/Box/OkButton");
            }
            // Waits for exactly one piece, so a second purchase of the same item in one test would
            // never satisfy this wait.
            client.Until(() => BagItem(mid, sid).Count == 1, name + " bought");
        }

        [Fact]
        public void CardsBookAndLockBoxBoughtFromTheMerchantAreUsedFromTheBag()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "use1", "User");
                // The merchant's object name is built from the server's merchant gaea and crow
                // ids.
                string merchant = $"World/Mobs/Mob_{Server.MerchantGaeaId}_crow{Server.MerchantCrowId}/Body";
                client.Until(() => ClientHarness.Shown(merchant), "the merchant in sight");
                client.Click(merchant);
                client.Until(() => ClientHarness.Shown(Hud + "RanNpcTalkWindow/Frame/Body/View /Content/Answer0"), "the merchant's talk");
                // The first answer in the merchant's talk opens the shop.
                client.Click(Hud + "RanNpcTalkWindow/Frame/Body/View /Content/Answer0");
                Buy(client, "กล่องล็อก", 32, 3);
                // Both the box and its key are bought so that the box can be unlocked from the bag
                // below.
                Buy(client, "กุญแจกล่อง", 32, 4);
                Buy(client, "คัมภีร์สกิล: ท่าที่สาม", 32, 2);
                Buy(client, "บัตรเคลื่อนย้าย", 32, 0);
                Buy(client, "ม้วนคัมภีร์กลับโรงเรียน", 32, 1);
                client.Click(Hud + "RanNpcShopWindow/Frame/Close");

                // The locked box asks to use the key, then opens into its potions.
                Assert.True(BagItem(32, 3).Locked);
                // Using a locked box opens a confirm inside the bag window rather than opening the
                // box.
                ItemWindowTests.UseFromBag(client, 32, 3);
                const string yes = Hud + "RanInventoryWindow/Frame/Body/ConfirmCatcher/Confirm/Yes";
                client.Until(() => ClientHarness.Shown(yes), "the unlock question");
                client.Click(yes);
                // Unlocking consumes the key and clears the box's locked flag.
                client.Until(() => !BagItem(32, 3).Locked && BagItem(32, 4).Count == 0, "the box unlocked with the key");
                ItemWindowTests.UseFromBag(client, 32, 3);
                // Opening the box uses it up and raises the potion stack (5, 0) to 13.
                client.Until(() => BagItem(5, 0).Count == 13 && BagItem(32, 3).Count == 0, "the box's potions");

                ItemWindowTests.UseFromBag(client, 32, 2);
                // The book teaches skill (0, 2) at level 1 and is consumed in the process.
                client.Until(() => GameSession.SkillLevel(0, 2) == 1 && BagItem(32, 2).Count == 0, "the book's skill");

                ItemWindowTests.UseFromBag(client, 32, 0);
                // The teleport card moves the player to map 2 and records map 1, the map it left,
                // as the last-call map.
                client.Until(() => GameSession.MapId == 2 && RanTransportClient.LastCallMap == 1, "the teleport to the field");
                // Sixty frames let the map change settle before the next item is used.
                client.Frames(60);
                ItemWindowTests.UseFromBag(client, 32, 1);
                // The recall scroll returns the player to map 1, and the last-call map becomes 2.
                client.Until(() => GameSession.MapId == 1 && RanTransportClient.LastCallMap == 2, "the recall to the school");
            }
        }

        [Fact]
        public void TheTravelPassGoesBackToTheLastCallPointCallsTheTaxiAndReachesTheLocker()
        {
            using (var client = new ClientHarness())
            {
                // Item 12/0 is the travel pass, stamped with the current Unix seconds as its
                // BornTime. Item 32/0 is the teleport card in the next cell.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                WorldTests.EnterWorld(client, "pass1", "Passer", c =>
                {
                    c.Items.Add(new Item { Cell = 2, Mid = 12, Sid = 0, Count = 1, Guid = 7101, BornTime = now });
                    c.Items.Add(new Item { Cell = 3, Mid = 32, Sid = 0, Count = 1, Guid = 7102 });
                });
                // The teleport records map 1 as the last-call point that the pass's LastCall mode
                // returns to.
                ItemWindowTests.UseFromBag(client, 32, 0);
                client.Until(() => GameSession.MapId == 2 && RanTransportClient.LastCallMap == 1, "the teleport to the field");
                client.Frames(60);

                const string pass = Hud + "RanTravelPassWindow/Frame/Body/TravelPass";
                // Each mode reopens the pass window from the bag and clicks the button named
                // TravelPass plus the mode.
                void UsePass(string mode)
                {
                    ItemWindowTests.UseFromBag(client, 12, 0);
                    client.Until(() => ClientHarness.Shown(pass + mode), "the travel pass window");
                    client.Click(pass + mode);
                }
                UsePass("LastCall");
                client.Until(() => GameSession.MapId == 1, "back at the last-call point");
                client.Frames(60);

                UsePass("Taxi");
                client.Until(() => ClientHarness.Shown(Hud + "RanTaxiWindow/Frame/Body/Left/Row0"), "the taxi's maps");
                // Closing the taxi's map list leaves the player where it was, ready for the next
                // mode.
                client.Click(Hud + "RanTaxiWindow/Frame/Close");

                UsePass("Locker");
                Character c = client.Server.Store.Accounts["pass1"].Characters[0];
                // The locker mode moves the character on the same map. The server's X going past
                // 100 shows that move.
                client.Until(() => c.X > 100f, "moved to the locker keeper");
                // The client's player must also be past x 100 and the map's mobs must be present
                // again. The 20 limit gives the rebuilt world time to fill.
                client.Until(() => (UnityEngine.GameObject.Find("World/Player")?.transform.position.x ?? 0f) > 100f
                    && WorldTests.MobPath(1) != null, "the map's mobs in the world rebuilt on the same map", 20f);
            }
        }
    }
}
