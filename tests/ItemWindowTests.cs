using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Job 13 and 26: the card and box windows that items of the bag open (select box, pet rename).</summary>
    public class ItemWindowTests
    {
        const string Hud = "World/WorldCanvas/";
        const string Cells = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/cell";

        internal static GameSession.OwnedItem BagItem(int mid, int sid) => GameSession.Bag.FirstOrDefault(i => i.MainId == mid && i.SubId == sid);

        /// <summary>Opens the bag when it is shut and presses Use on the item of that kind.</summary>
        internal static void UseFromBag(ClientHarness client, int mid, int sid)
        {
            string cell = Cells + BagItem(mid, sid).Cell;
            if (!ClientHarness.Shown(cell)) client.Click(Hud + "RanHudMobile/Button_bag");
            client.Until(() => ClientHarness.Shown(cell), "the bag");
            client.Frames(30);
            client.Click(cell);
            client.Until(() => ClientHarness.Shown(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use"), "the item's info");
            client.Click(Hud + "RanItemInfoWindow/Frame/Body/Actions/Use");
        }

        /// <summary>
        /// Buys the card of the open mall and closes it, opens the post box with the post box card of the
        /// bag, waits for the mall's post whose row names the item and takes all (the box stays open).
        /// </summary>
        internal static void BuyIntoThePostAndTake(ClientHarness client, string card, string row)
        {
            const string mall = Hud + "RanItemMallWindow/Frame/Body/";
            client.Until(() => ClientHarness.Shown(mall + "Shop/Content/" + card), card + " in the mall");
            client.Click(mall + "Shop/Content/" + card);
            client.Click(mall + "Detail/BuyBtn");
            client.Click(mall + "Detail/BuyBtn");
            client.Until(() => Engine.Tree(mall + "Detail/Result").Contains("ซื้อสำเร็จ"), card + " bought");
            client.Click(Hud + "RanItemMallWindow/Frame/Close");

            UseFromBag(client, 30, 3);
            const string post = Hud + "RanPostBoxWindow/Frame/Body/Inbox/";
            client.Until(() => ClientHarness.Shown(post + "Rows/Content/Row0")
                && Engine.Tree(post + "Rows/Content/Row0").Contains(row), "the mall's post in the box");
            client.Click(post + "TakeAll");
        }

        /// <summary>
        /// A new character reaches a select box as a user does: the merchant sells the post box card,
        /// the mall posts the box, the card opens the post box to take it; the box gives the picked row.
        /// </summary>
        [Fact]
        public void TheMallsSelectBoxIsTakenWithThePostBoxCardAndGivesThePickedRow()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "box1", "Boxer");
                string merchant = $"World/Mobs/Mob_{Server.MerchantGaeaId}_crow{Server.MerchantCrowId}/Body";
                client.Until(() => ClientHarness.Shown(merchant), "the merchant in sight");
                client.Click(merchant);
                client.Until(() => ClientHarness.Shown(Hud + "RanNpcTalkWindow/Frame/Body/View /Content/Answer0"), "the merchant's talk");
                client.Click(Hud + "RanNpcTalkWindow/Frame/Body/View /Content/Answer0");
                const string shop = Hud + "RanNpcShopWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(shop + "View สินค้า/Content/Skill บัตรกล่องจดหมาย"), "the card in the shop");
                client.Click(shop + "View สินค้า/Content/Skill บัตรกล่องจดหมาย");
                client.Until(() => ClientHarness.Shown(Hud + "RanItemInfoWindow/Frame/Body/Actions/Action"), "the card's info");
                client.Click(Hud + "RanItemInfoWindow/Frame/Body/Actions/Action");
                client.Until(() => ClientHarness.Shown(shop + "Numpad/Box/OkButton"), "the count pad");
                client.Click(shop + "Numpad/Box/KeyClear");
                client.Click(shop + "Numpad/Box/Key1");
                client.Click(shop + "Numpad/Box/OkButton");
                client.Until(() => BagItem(30, 3).Count == 1, "the bought post box card");
                client.Click(Hud + "RanNpcShopWindow/Frame/Close");

                client.Click(Hud + "RanHudMobile/Button_hud_mall");
                BuyIntoThePostAndTake(client, "Card20", "กล่องเลือกไอเทม");
                client.Until(() => BagItem(10, 1).Count == 1, "the box taken into the bag");
                client.Click(Hud + "RanPostBoxWindow/Frame/Close");

                UseFromBag(client, 10, 1);
                const string pick = Hud + "RanSelectBoxWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(pick + "View /Content/Skill ดาบเหล็ก"), "the box's rows");
                client.Click(pick + "View /Content/Skill ดาบเหล็ก");
                client.Click(pick + "Ok");
                client.Until(() => BagItem(1, 1).Count == 1 && BagItem(10, 1).Count == 0, "the picked sword");
                Character c = client.Server.Store.Accounts["box1"].Characters[0];
                lock (client.Server.Gate)
                {
                    Assert.Contains(c.Items, i => i.Mid == 1 && i.Sid == 1);
                    Assert.DoesNotContain(c.Items, i => i.Mid == 10 && i.Sid == 1);
                }
                Assert.Equal(1000 - 200 - 100, c.Money);
            }
        }

        /// <summary>The pet rename window's name is kept by the server: the pet called again still bears it.</summary>
        [Fact]
        public void ThePetKeepsTheNameItsRenameCardGaveItWhenCalledAgain()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "pet1", "Keeper", c =>
                {
                    c.Items.Add(new Item { Cell = 2, Mid = 40, Sid = 0, Guid = client.Server.Store.NewGuid() });
                    c.Items.Add(new Item { Cell = 3, Mid = 40, Sid = 1, Guid = client.Server.Store.NewGuid() });
                });
                UseFromBag(client, 40, 0);
                client.Until(() => RanPetClient.HasPet, "the pet out");
                long card = RanPetClient.CardGuid;

                UseFromBag(client, 40, 1);
                const string rename = Hud + "RanPetRenameWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(rename + "Field"), "the pet rename window");
                client.Type(rename + "Field", "Fluffy");
                client.Click(rename + "Ok");
                client.Until(() => RanPetClient.Name == "Fluffy" && BagItem(40, 1).Count == 0, "the renamed pet");

                RanPetClient.Unuse();
                client.Until(() => !RanPetClient.HasPet, "the pet recalled");
                RanPetClient.UseCard(card);
                client.Until(() => RanPetClient.HasPet, "the pet out again");
                Assert.Equal("Fluffy", RanPetClient.Name);
            }
        }
    }
}
