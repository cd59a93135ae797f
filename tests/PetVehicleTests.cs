/*
 * Drives the client against a live harness server to check three features end to end: pet care,
 * vehicle charging and boosting, and a hired summon. Each test seeds its character's items and
 * state in the EnterWorld callback, then acts only through clicks, bag uses and key holds on scene
 * paths. It waits for the change to show as text somewhere in a window's subtree. Only the pet
 * test reads server state back, under the server's Gate lock, once the client has shown its last
 * change.
 */
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Job 26: the pet window's care, the vehicle window's battery and boost, and an NPC's summon hire.</summary>
    public class PetVehicleTests
    {
        /// <summary>
        /// Scene path prefixes; Pet is built from Hud, so every pet path starts under the world
        /// canvas.
        /// </summary>
        const string Hud = "World/WorldCanvas/";
        const string Pet = Hud + "RanPetWindow/Frame/Body/";

        /// <summary>
        /// Looks up the client's copy of a bag item by main and sub id through ItemWindowTests, so
        /// Cell and Count reflect what the client has been told.
        /// </summary>
        static GameSession.OwnedItem BagItem(int mid, int sid) => ItemWindowTests.BagItem(mid, sid);

        /// <summary>
        /// Adds the items to the character before it enters the world, in consecutive bag cells
        /// from 10 with a fresh guid each from the server store; three items land in cells 10, 11
        /// and 12.
        /// </summary>
        static void Give(ClientHarness client, Character c, params (int Mid, int Sid)[] items)
        {
            int cell = 10;
            foreach (var (mid, sid) in items) c.Items.Add(new Item { Cell = cell++, Mid = mid, Sid = sid, Guid = client.Server.Store.NewGuid() });
        }

        /// <summary>
        /// A substring search over the rendered text of the pet pane's whole subtree, so a value
        /// shown in any child label matches.
        /// </summary>
        static bool PetShows(string text) => Engine.Tree(Pet + "Pane").Contains(text);

        /// <summary>A hungry pet is fed from the window, learns a skill from its book, opens slot B with the dual card and takes the skill there (its effect shows) and off again, wears and takes off a hat, takes a style and a skin.</summary>
        [Fact]
        public void ThePetWindowFeedsTeachesDressesAndRestylesThePet()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "pet2", "Tamer", c =>
                {
                    Give(client, c, (40, 0), (40, 2), (40, 3), (40, 6), (40, 8), (40, 5), (40, 7));
                    // The pet is tied to the (40, 0) card by that item's guid; Full 500 is what
                    // the window must first show as 500/1000.
                    c.Pets.Add(new GameServer.Pet { CardGuid = c.Items.First(i => i.Mid == 40 && i.Sid == 0).Guid, Name = "Rex", Full = 500 });
                });
                // Using the card from the bag calls the pet out, which the pet window needs before
                // it has anything to show.
                ItemWindowTests.UseFromBag(client, 40, 0);
                client.Until(() => RanPetClient.HasPet, "the pet out");
                // The inventory window is closed so the menu's button and the pet window can be
                // clicked.
                client.Click(Hud + "RanInventoryWindow/Frame/Close");
                PlayTests.OpenFromMenu(client, "สัตว์เลี้ยง");
                client.Until(() => ClientHarness.Shown(Pet + "Pane/Feed"), "the pet window");
                client.Until(() => PetShows("500/1000"), "the hungry pet");
                client.Click(Pet + "Pane/Feed");
                // Feeding raises Full from 500 to 800, the value the server's record must still
                // hold at the end.
                client.Until(() => PetShows("800/1000"), "the pet fed");

                ItemWindowTests.UseFromBag(client, 40, 3);
                client.Until(() => PetShows("เรียนแล้ว 1"), "the skill learned");
                // Item (40, 6) opens the second skill slot; the test waits for MaxSkillSlot to
                // reach 2 before clicking Slot1.
                ItemWindowTests.UseFromBag(client, 40, 6);
                client.Until(() => RanPetClient.MaxSkillSlot == 2, "slot B open");
                // Slot1 is the second slot, shown with the label B, so the skill picker opened
                // here fills slot B.
                client.Click(Pet + "Pane/Slot1");
                client.Until(() => ClientHarness.Shown(Pet + "SheetCatcher/Sheet/List/Content/Item0"), "the skill picker");
                client.Click(Pet + "SheetCatcher/Sheet/List/Content/Item0");
                // Both the slot label and the effect line FactV1 must update; the effect text
                // carries the skill's name and its bonus.
                client.Until(() => PetShows("B: ปกป้องเจ้าของ") && Engine.Tree(Pet + "Pane/FactV1").Contains("ปกป้องเจ้าของ  -  พลังป้องกัน +5%"), "the skill in slot B and its effect");
                client.Click(Pet + "Pane/Slot1");
                client.Until(() => ClientHarness.Shown(Pet + "SheetCatcher/Sheet/Remove"), "the skill picker again");
                client.Click(Pet + "SheetCatcher/Sheet/Remove");
                // After removal the slot label reads empty again and FactV1 shows a quoted dash in
                // place of the effect.
                client.Until(() => PetShows("B: ว่าง") && Engine.Tree(Pet + "Pane/FactV1").Contains("\"-\""), "the skill and its effect off slot B");

                // The hat is worn through the bag cell's Equip action; its bag count dropping to 0
                // confirms the server moved it onto the pet.
                EquipWindowTests.UseCell(client, BagItem(40, 8).Cell, "Equip");
                client.Until(() => Engine.Tree(Pet + "Pane/Acc0").Contains("หมวกสัตว์เลี้ยง") && BagItem(40, 8).Count == 0, "the hat on the pet");
                client.Click(Pet + "Pane/Acc0/Off");
                // Taking it off hides the Off button and puts the hat back in the bag with a count
                // of 1.
                client.Until(() => !ClientHarness.Shown(Pet + "Pane/Acc0/Off") && BagItem(40, 8).Count == 1, "the hat back in the bag");

                // The style item opens a picker instead of acting at once; picking Style2 sets
                // Style to 2 and uses up the item.
                ItemWindowTests.UseFromBag(client, 40, 5);
                client.Until(() => ClientHarness.Shown(Pet + "SheetCatcher/Sheet/Style2"), "the style picker");
                client.Click(Pet + "SheetCatcher/Sheet/Style2");
                client.Until(() => RanPetClient.Style == 2 && BagItem(40, 5).Count == 0, "the new style");
                ItemWindowTests.UseFromBag(client, 40, 7);
                client.Until(() => PetShows("โฉม"), "the skin");
                // The server's thread owns the store, so the record is read under Gate.
                lock (client.Server.Gate)
                {
                    GameServer.Pet pet = client.Server.Store.Accounts["pet2"].Characters[0].Pets[0];
                    // Full 800 from the feeding, Style 2 from the picker and SkillSlots 2 from the
                    // dual card, with the two Active entries checked at -1 after the skill came
                    // off.
                    Assert.Equal((800, 2, 2, -1, -1), (pet.Full, pet.Style, pet.SkillSlots, pet.Active[2], pet.Active[3]));
                }
            }
        }

        /// <summary>A bike worn from the bag is charged with a battery, gets a booster from its card, is ridden and boosted from the vehicle window.</summary>
        [Fact]
        public void TheVehicleWindowChargesAndBoostsTheBike()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "bike1", "Rider", c =>
                {
                    Give(client, c, (41, 1), (41, 2), (41, 3));
                    // The vehicle record is keyed by the bike item's guid; Full 400 is what the
                    // window first shows as 400/1000.
                    c.Vehicles.Add(new VehicleState { Guid = c.Items.First(i => i.Mid == 41 && i.Sid == 1).Guid, Full = 400 });
                });
                // The bike is worn through its bag cell's Equip action, which must happen before
                // the vehicle window has a vehicle to show.
                EquipWindowTests.UseCell(client, BagItem(41, 1).Cell, "Equip");
                client.Until(() => RanVehicleClient.HasVehicle, "the bike worn");
                PlayTests.OpenFromMenu(client, "พาหนะ");
                const string vehicle = Hud + "RanVehicleWindow/Frame/Body/Pane/";
                client.Until(() => Engine.Tree(vehicle).Contains("400/1000"), "the vehicle window");

                ItemWindowTests.UseFromBag(client, 41, 2);
                // The battery raises the charge from 400 to 900.
                client.Until(() => Engine.Tree(vehicle).Contains("900/1000"), "the battery charged");
                ItemWindowTests.UseFromBag(client, 41, 3);
                client.Until(() => Engine.Tree(vehicle).Contains("เรียนบูสเตอร์แล้ว"), "the booster learned");
                client.Click(vehicle + "Ride");
                client.Until(() => Engine.Tree(vehicle).Contains("กำลังขี่"), "riding");
                client.Click(vehicle + "Boost");
                client.Until(() => Engine.Tree(vehicle).Contains("กำลังบูสต์"), "boosting");
                // After the boost click the client's state must equal the boost-in-use value.
                Assert.Equal(RanVehicleClient.BoostUsing, RanVehicleClient.BoostState);
            }
        }

        /// <summary>The merchant's hire answer brings a summon beside the character, for a fee, and it follows the character's steps.</summary>
        [Fact]
        public void TheMerchantHiresOutASummonThatFollows()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "hire1", "Boss");
                // The merchant's scene name is built from the server's own gaea and crow ids, so
                // it follows any change to them.
                string merchant = $"World/Mobs/Mob_{Server.MerchantGaeaId}_crow{Server.MerchantCrowId}/Body";
                client.Until(() => ClientHarness.Shown(merchant), "the merchant in sight");
                client.Click(merchant);
                // The path keeps the space after View as the scene names it.
                const string answers = Hud + "RanNpcTalkWindow/Frame/Body/View /Content/";
                client.Until(() => Engine.Tree(answers).Contains("จ้างผู้ติดตาม"), "the merchant's talk");
                // Finds which of Answer0 to Answer8 carries the hire text and clicks that one;
                // First throws if none does.
                client.Click(answers + "Answer" + Enumerable.Range(0, 9).First(i => Engine.Tree(answers + "Answer" + i).Contains("จ้างผู้ติดตาม")));
                client.Until(() => UnityEngine.GameObject.Find("Summon 1") != null, "the summon beside the character");
                // The hire's fee of 100 must have come off the 1000 the character holds.
                Assert.Equal(1000 - 100, GameSession.Money);
                UnityEngine.Transform summon = UnityEngine.GameObject.Find("Summon 1").transform;
                // The summon's x is taken before the walk, so the later check measures its own
                // movement.
                float x = summon.position.x;
                // Modern mode is set only for the walk and put back to Classic in finally, since
                // the mode is process-wide and later tests expect Classic.
                RanControlMode.Current = RanControlMode.Mode.Modern;   // the D key walks east
                try { WorldTests.Hold(client, UnityEngine.KeyCode.D, 30); }
                finally { RanControlMode.Current = RanControlMode.Mode.Classic; }
                // A move of more than 5 units along x counts as following.
                client.Until(() => System.Math.Abs(summon.position.x - x) > 5f, "the summon following");
            }
        }
    }
}
