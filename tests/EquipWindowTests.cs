/*
 * Drives the client's gear windows through its real UI. Each test seeds items into the hero's bag
 * through the outfit hook of WorldTests.EnterWorld. It then opens the bag, taps a cell and one of
 * the item's actions, and polls with client.Until until the window text and the server's copy of
 * the character agree. Bag and UseCell are internal so other test classes can reuse them;
 * GroupJobTests calls UseCell. Server objects are read under client.Server.Gate, and UI objects
 * are looked up by their full hierarchy path under the world canvas.
 */
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// The gear windows, each opened on screen as a user opens it: the wear side of a ring, the
    /// grinding stone's target list and the merchant's remodel machine.
    /// </summary>
    public class EquipWindowTests
    {
        /// <summary>
        /// Root of every window path below, so a renamed canvas or window breaks each lookup at
        /// once.
        /// </summary>
        const string Hud = "World/WorldCanvas/";
        /// <summary>
        /// The cell index is appended to this prefix: Cells + 2 names bag cell 2.
        /// </summary>
        const string Cells = Hud + "RanInventoryWindow/Frame/Body/Right/invView/cellGrid/cell";
        /// <summary>
        /// The action's button name is appended to this prefix, for example Equip, Grind, Fashion,
        /// Use or Unequip.
        /// </summary>
        const string Actions = Hud + "RanItemInfoWindow/Frame/Body/Actions/";

        /// <summary>
        /// Gives null rather than throwing when the object or its Text component is absent, so an
        /// Until predicate can poll it before the window exists.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path)?.GetComponent<Text>()?.text;

        /// <summary>Puts the pieces into the bag from cell 2 on (the start kit's potions hold cells 0 and 1).</summary>
        internal static void Bag(ClientHarness client, Character c, params Item[] items)
        {
            // Places the items in argument order from cell 2. Two rings passed together land in
            // cells 2 and 3. The same Item objects go into the server's list, so a test that keeps
            // a reference sees the server's later changes to that item.
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Cell = 2 + i;
                // Each piece takes its own Guid from the server store's generator.
                items[i].Guid = client.Server.Store.NewGuid();
                c.Items.Add(items[i]);
            }
        }

        /// <summary>Taps a bag cell and then one of the item's actions.</summary>
        internal static void UseCell(ClientHarness client, int cell, string action)
        {
            // Presses the bag button only when the cell is not already visible, so a bag left open
            // by an earlier step is used as it is.
            if (!ClientHarness.Shown(Cells + cell)) client.Click(Hud + "RanHudMobile/Button_bag");
            client.Until(() => ClientHarness.Shown(Cells + cell), "the bag");
            client.Click(Cells + cell);
            // The item info window appears after the tap and not in the same frame, so the action
            // button is awaited before it is clicked.
            client.Until(() => ClientHarness.Shown(Actions + action), "the item's " + action);
            client.Click(Actions + action);
        }

        [Fact]
        public void TwoRingsGoToTheLeftAndThenTheRightFingerAsPickedInTheSideWindow()
        {
            using (var client = new ClientHarness())
            {
                Character c = null;
                // c is filled in only when EnterWorld runs the outfit hook, so it stays null until
                // then and is read only after entry.
                WorldTests.EnterWorld(client, outfit: ch => Bag(client, c = ch, new Item { Mid = 3, Sid = 0 }, new Item { Mid = 3, Sid = 0 }));
                const string side = Hud + "RanEquipSideWindow/Frame/Body/";
                UseCell(client, 2, "Equip");
                client.Until(() => ClientHarness.Shown(side + "Ok"), "the side window");
                client.Click(side + "Ok");
                // WornAt reads the client's own view of the worn gear. Here slot 17 must hold
                // exactly the first ring.
                client.Until(() => GameSession.WornAt(17).Count == 1, "the first ring on the left");

                // The second ask shows the left one taken and offers the free right finger.
                UseCell(client, 3, "Equip");
                // The trailing space in "View " is part of the object's name, and the path fails
                // to resolve without it.
                client.Until(() => ClientHarness.Shown(side + "View /Content/Skill ขวา/Mark"), "the right finger offered");
                // The left-finger row's subtitle now carries the name of the ring worn there,
                // which shows that the window knows that finger is taken.
                Assert.Equal("แหวนเงิน", TextAt(side + "View /Content/Skill ซ้าย/Sub"));
                client.Click(side + "Ok");
                client.Until(() => GameSession.WornAt(18).Count == 1, "the second ring on the right");
                // Checked on the server side under the gate: the two rings' slots, sorted, must be
                // exactly 17 and 18, so neither ring replaced the other.
                lock (client.Server.Gate)
                    Assert.Equal(new[] { 17, 18 }, c.Items.Where(i => i.Mid == 3).Select(i => i.Slot).OrderBy(s => s).ToArray());
            }
        }

        [Fact]
        public void AGrindFromTheStonesListRaisesTheSwordAndTheListShowsTheNewGradeAndStoneCount()
        {
            using (var client = new ClientHarness())
            {
                Character c = null;
                // Cell 2 holds the sword and cell 3 holds three stones (Mid 16). The grind is
                // started from the stone's action, not from the sword's.
                WorldTests.EnterWorld(client, outfit: ch => Bag(client, c = ch, new Item { Mid = 1, Sid = 0 }, new Item { Mid = 16, Sid = 0, Count = 3 }));
                UseCell(client, 3, "Grind");
                const string grind = Hud + "RanGrindWindow/Frame/Body/";
                const string list = grind + "View เลือกอุปกรณ์ที่จะตีบวก/Content/";
                client.Until(() => ClientHarness.Shown(list + "Skill ดาบไม้"), "the grind list");
                // From +0 a grind always succeeds: the answer redraws the list on the bag it follows.
                client.Click(list + "Skill ดาบไม้");
                client.Until(() => ClientHarness.Shown(list + "Skill +1 ดาบไม้"), "the sword at +1");
                // Three stones less the one spent leaves the header ending in x2.
                Assert.EndsWith("x2", TextAt(grind + "Head"));
                // The grade lands on the server's item as GradeDamage 1, not only in the client's
                // list.
                lock (client.Server.Gate) Assert.Equal(1, c.Items.Single(i => i.Mid == 1).GradeDamage);
            }
        }

        [Fact]
        public void TheMerchantsRemodelRollIsKeptOnTheSwordAndItsRowShowsTheNewOptions()
        {
            using (var client = new ClientHarness())
            {
                Character c = null;
                // The sword is kept so the test can watch the very object that Bag hands to the
                // server. It starts with one option: type 1 at value 5.
                var sword = new Item { Mid = 1, Sid = 1 };
                sword.Options.Add(new ItemOptionRoll { Type = 1, Value = 5 });
                WorldTests.EnterWorld(client, outfit: ch => Bag(client, c = ch, sword));
                // Clicking this mob's body opens the merchant's talk window. The remodel entry is
                // expected as its fourth answer.
                client.Click("World/Mobs/Mob_902_crow12/Body");
                const string talk = Hud + "RanNpcTalkWindow/Frame/Body/View /Content/";
                client.Until(() => TextAt(talk + "Answer4/Label") == "ปรับเรทไอเทม", "the merchant's remodel answer");
                client.Click(talk + "Answer4");
                const string remodel = Hud + "RanRemodelWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(remodel + "View /Content/Skill ดาบเหล็ก"), "the remodel list");
                // The row's subtitle renders the starting option, type 1 at 5, as its name
                // followed by the percent.
                Assert.Equal("พลังโจมตี 5%", TextAt(remodel + "View /Content/Skill ดาบเหล็ก/Sub"));
                client.Click(remodel + "View /Content/Skill ดาบเหล็ก");
                // The roll's result text must carry the 500 fee before the keep button is pressed.
                client.Until(() => TextAt(remodel + "Result").Contains("ค่าปรับ 500"), "the roll");
                client.Click(remodel + "Button เก็บผลปรับเรท");

                // The kept roll replaces the server's options of the sword, and the row follows the bag that says so.
                var before = sword.Options;
                client.Until(() =>
                {
                    string kept;
                    lock (client.Server.Gate)
                    {
                        if (ReferenceEquals(sword.Options, before)) return false;
                        // Built under the gate so the list is not read while the server swaps it.
                        // The format mirrors the row: each option as name, space, value and %,
                        // joined by two spaces, so one option of type 1 at 5 reads as that name
                        // followed by " 5%".
                        kept = string.Join("  ", sword.Options.Select(o => RanAutoSellRules.OptionName(o.Type) + " " + o.Value + "%"));
                    }
                    // The UI read happens outside the lock; only the server's list needs the gate.
                    return TextAt(remodel + "View /Content/Skill ดาบเหล็ก/Sub") == kept;
                }, "the kept options in the row");
                // The client's money must read 500 once the roll's fee has been taken.
                Assert.Equal(500, GameSession.Money);
            }
        }

        [Fact]
        public void ARightClickInTheGearViewTakesOffTheGearAfterACostumesInfoWasShown()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, outfit: c =>
                {
                    // The sword is added straight into worn slot 5 without a cell, so it starts
                    // worn. Only the costume (Mid 900, Sid 500) goes through Bag into cell 2.
                    c.Items.Add(new Item { Slot = 5, Mid = 1, Sid = 0, Guid = client.Server.Store.NewGuid() });
                    Bag(client, c, new Item { Mid = 900, Sid = 500 });
                });
                // The client's hand slot for server slot 5 is taken once here and used below to
                // check that the sword is gone.
                int hand = GameSession.HandSlot(5);
                UseCell(client, 2, "Fashion");
                client.Until(() => GameSession.HasFashionAt(5), "the costume worn");

                // The costume view: the weapon slot's costume info, closed without acting.
                const string left = Hud + "RanInventoryWindow/Frame/Body/Left/";
                // The tab paths are not fixed, so the single inventory window is found and each
                // tab's path is built from the child with the given name.
                var window = Object.FindObjectsByType<RanUnityClient.UI.Hud.RanInventoryWindow>(FindObjectsSortMode.None).Single();
                string Tab(string name) => PlayTests.PathOf(window.GetComponentsInChildren<Transform>().First(t => t.name == name));
                client.Click(Tab("TabFashion"));
                // Two frames let the view rebuild after the tab switch before Wear8 is clicked;
                // without them the click can land on the previous view's slot.
                client.Frames(2);
                client.Click(left + "Wear8");
                client.Until(() => ClientHarness.Shown(Actions + "Unequip"), "the costume slot's info");
                client.Click(Hud + "RanItemInfoWindow/Frame/Close");
                client.Frames(2);

                // The gear view: a right-click on the worn sword takes the sword off, not the costume.
                client.Click(Tab("TabChar"));
                client.Frames(2);
                // A pointer event with the right button is sent straight to the slot's click
                // handlers. client.Click has no button choice.
                var right = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
                    { button = UnityEngine.EventSystems.PointerEventData.InputButton.Right };
                UnityEngine.EventSystems.ExecuteEvents.Execute(GameObject.Find(left + "Wear8"), right, UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
                client.Until(() => GameSession.WornAt(hand).Count == 0, "the sword taken off");
                // Only the sword leaves: the costume is still on slot 5 after the right-click.
                Assert.True(GameSession.HasFashionAt(5));
            }
        }
    }
}
