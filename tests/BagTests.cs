/*
 * Drives the client's bag window through a ClientHarness against an in-process server, checking
 * each action by polling the client's GameSession mirror and, at the end, the server's own
 * Character under its Gate lock. Each test enters the world with an optional seeding callback that
 * shapes the character before login, opens the bag from the mobile HUD, picks a mode on the bag's
 * button strip, then clicks cells. Until waits for the server's answer to reach GameSession,
 * because no click takes effect on the spot. Every test builds and disposes its own harness inside
 * a using block.
 */
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Job 13: the bag's strip (trash, split, move, extend), the item window's drop and the weapon-set swap, each answered by the server.</summary>
    public class BagTests
    {
        const string Hud = "World/WorldCanvas/";
        const string Bag = Hud + "RanInventoryWindow/Frame/Body/";
        /// <summary>
        /// Cell paths are built by appending the index shown on the current page. After page two is
        /// opened, Cells + "0" lands in bag cell 60, as the extend test shows.
        /// </summary>
        const string Cells = Bag + "Right/invView/cellGrid/cell";

        /// <summary>
        /// Reads the client's copy of the bag, so it only changes once the server's reply has been
        /// applied; FirstOrDefault gives null for a cell with no entry.
        /// </summary>
        static GameSession.OwnedItem At(int cell) => GameSession.Bag.FirstOrDefault(i => i.Cell == cell);

        static void OpenBag(ClientHarness client)
        {
            client.Click(Hud + "RanHudMobile/Button_bag");
            // The click alone does not build the window in the same frame, so the wait on cell 0
            // keeps later clicks from missing their targets.
            client.Until(() => ClientHarness.Shown(Cells + "0"), "the bag");
        }

        /// <summary>Split takes one potion off the stack, Move carries it to cell 10, Trash destroys it with the garbage card.</summary>
        [Fact]
        public void SplitMoveAndTrashChangeTheBag()
        {
            using (var client = new ClientHarness())
            {
                Character c = null;
                // The callback keeps the server-side Character in c for the final check, and bags
                // the extra item that the trash step consumes from cell 2.
                WorldTests.EnterWorld(client, "bag1", "Bagger", ch => EquipWindowTests.Bag(client, c = ch, new Item { Mid = 30, Sid = 11 }));
                OpenBag(client);
                // BagButton4 selects split mode, so the next cell click asks for a count instead
                // of picking the item up.
                client.Click(Bag + "Right/BagButton4");
                client.Click(Cells + "0");
                client.Until(() => ClientHarness.Shown(Bag + "Numpad/Box/OkButton"), "the split count");
                // Accepting the numpad's default splits one potion off the stack of 10: cell 0
                // keeps 9 and the new stack of 1 appears in cell 3.
                client.Click(Bag + "Numpad/Box/OkButton");
                client.Until(() => At(0).Count == 9 && At(3).Count == 1, "the split stack");

                // In move mode the first cell click picks the source and the second picks the
                // target.
                client.Click(Bag + "Right/BagButton5");
                client.Click(Cells + "3");
                client.Click(Cells + "10");
                // MainId 5 is how the potion is recognised in its new cell.
                client.Until(() => At(3).Count == 0 && At(10).MainId == 5, "the potion moved");

                client.Click(Bag + "Right/BagButton2");
                client.Click(Cells + "10");
                // Trash asks for confirmation before anything is sent, so the dialog must be
                // waited for.
                client.Until(() => ClientHarness.Shown("RanConfirmDialog/Panel/Buttons/ConfirmButton"), "the trash question");
                client.Click("RanConfirmDialog/Panel/Buttons/ConfirmButton");
                client.Until(() => At(10).Count == 0 && At(2).Count == 0, "the potion and the card gone");
                // The Gate lock keeps the server from changing c.Items during the enumeration.
                // After the trash, only cell 0 (9 potions) and cell 1 (10) are left on the server.
                lock (client.Server.Gate) Assert.Equal(new[] { (0, 9), (1, 10) }, c.Items.OrderBy(i => i.Cell).Select(i => (i.Cell, i.Count)));
                // Money is unchanged by split, move and trash.
                Assert.Equal(1000, GameSession.Money);
            }
        }

        /// <summary>The item window's drop lays the potions on the ground; the pickup button takes them back.</summary>
        [Fact]
        public void ADroppedItemLiesOnTheGroundAndIsPickedUpAgain()
        {
            using (var client = new ClientHarness())
            {
                // Without a seeding callback, cell 1 starts with the 10 potions that are dropped
                // here.
                WorldTests.EnterWorld(client, "bag2", "Dropper");
                EquipWindowTests.UseCell(client, 1, "Drop");
                client.Until(() => ClientHarness.Shown(Bag + "Numpad/Box/OkButton"), "the drop count");
                client.Click(Bag + "Numpad/Box/OkButton");
                // Both conditions are needed: the drop object on the ground and the emptied cell
                // come from separate server updates.
                client.Until(() => ClientHarness.Shown("World/GroundDrops/Drop1") && At(1).Count == 0, "the potions on the ground");
                // The ground label carries the item's name followed by its count, here x10.
                Assert.Equal("ยาฟื้นพลังเวท (เล็ก) x10", GameObject.Find("World/GroundDrops/Drop1/Name").GetComponent<TextMesh>().text);
                client.Click(Hud + "RanInventoryWindow/Frame/Close");
                client.Click(Hud + "RanHudMobile/Button_pickup");
                client.Until(() => !ClientHarness.Shown("World/GroundDrops/Drop1") && At(1).Count == 10, "the potions picked up");
            }
        }

        /// <summary>Extend leads to the mall's bag line card; used from the bag, it opens a row the bag can fill (cell 60, page two).</summary>
        [Fact]
        public void TheBagLineCardFromTheMallOpensARow()
        {
            using (var client = new ClientHarness())
            {
                Character c = null;
                WorldTests.EnterWorld(client, "bag3", "Extender", ch => EquipWindowTests.Bag(client, c = ch, new Item { Mid = 30, Sid = 3 }));
                OpenBag(client);
                client.Click(Bag + "Right/BagButton1");
                ItemWindowTests.BuyIntoThePostAndTake(client, "Card33", "บัตรขยายช่องเก็บของ");
                // The bought card arrives in cell 3, recognised by MainId 30 and SubId 10.
                client.Until(() => At(3).MainId == 30 && At(3).SubId == 10, "the card taken into the bag");
                client.Click(Hud + "RanPostBoxWindow/Frame/Close");
                OpenBag(client);
                client.Frames(30);
                EquipWindowTests.UseCell(client, 3, "Use");
                // Using the card empties cell 3 and raises the usable cell count to 66. Cell 60,
                // the first cell on page two, can then take items.
                client.Until(() => GameSession.UsableCells == 66 && At(3).Count == 0, "the bag's new row");
                client.Click(Bag + "Right/BagButton5");
                client.Click(Cells + "1");
                // The page is switched between the source click and the target click, so the move
                // crosses pages.
                client.Click(Bag + "Right/invView/invpage1");
                client.Click(Cells + "0");
                // Moving a whole stack here asks for a count, unlike the single-potion move in the
                // first test.
                client.Until(() => ClientHarness.Shown(Bag + "Numpad/Box/OkButton"), "the move count");
                client.Click(Bag + "Numpad/Box/OkButton");
                client.Until(() => At(60).MainId == 5 && At(60).Count == 10, "the potions in cell 60");
                // One used card shows on the server as one extra inventory line.
                lock (client.Server.Gate) Assert.Equal(1, c.InvenLines);
            }
        }

        /// <summary>An extreme character's swap button takes the second weapon set, and its damage is the second set's weapon's.</summary>
        [Fact]
        public void TheExtremeClassSwapsItsWeaponSet()
        {
            using (var client = new ClientHarness())
            {
                int pow = 0;
                WorldTests.EnterWorld(client, "bag4", "Swapper", ch =>
                {
                    // ClassIndex 4 is the class that gets the swap button.
                    ch.ClassIndex = 4;
                    // Slot 11 holds the second set's weapon. Its grade damage of 5 is added on top
                    // of the weapon's own 4.
                    ch.Items.Add(new GameServer.Item { Slot = 11, Mid = 1, Sid = 0, Guid = 9000, GradeDamage = 5 });
                    // The seeded Pow is kept so that the expected damage can be computed on the
                    // client side.
                    pow = ch.Pow;
                });
                OpenBag(client);
                // With the first set active and empty, the low damage equals Pow alone.
                client.Until(() => GameSession.DamageLow == pow, "the bare-handed damage");
                const string swap = Bag + "Left/ArmSwap/Caption";
                Assert.StartsWith("ชุด A", GameObject.Find(swap).GetComponent<Text>().text);
                client.Click(Bag + "Left/ArmSwap");
                // The server's acknowledgement flips UseArmSub, and the caption and damage follow
                // in later updates, so each is waited for separately.
                client.Until(() => GameSession.UseArmSub, "the second set");
                client.Until(() => GameObject.Find(swap).GetComponent<Text>().text.StartsWith("ชุด B"), "the swap button's caption");
                // For example, with Pow 10 the low damage becomes 10 + 4 + 5 = 19 once the second
                // set is in use.
                client.Until(() => GameSession.DamageLow == pow + 4 + 5, "the second set's wooden sword (damage 4, grade 5) in the damage");
            }
        }
    }
}
