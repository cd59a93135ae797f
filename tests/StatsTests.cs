/*
 * Drives the running client through three stat and item scenarios and checks both the shown UI
 * text and the session state. Each test starts a ClientHarness, enters the world with a character
 * seeded by a setup delegate, clicks UI objects by scene path, and polls with Until for the
 * expected state. Disposing the harness at the end of each using block ends that test's client.
 */
using System.Linq;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>The status window's stat points and the stat reset card, a buff cancelled from the buff bar after a lunch box, and a costume weapon drawn on the own character.</summary>
    public class StatsTests
    {
        /// <summary>
        /// Scene path prefix for every window under the world canvas, so each path below is Canvas
        /// plus the window's path.
        /// </summary>
        const string Canvas = "World/WorldCanvas/";

        /// <summary>
        /// Reads a Text component's string by full scene path; it throws if the object or component
        /// is missing, which makes a test fail.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Looks up the bag entry with the given Mid and Sid by delegating to the item window
        /// tests' helper.
        /// </summary>
        static GameSession.OwnedItem BagItem(int mid, int sid) => ItemWindowTests.BagItem(mid, sid);

        [Fact]
        public void AStatPointIsPreviewedAndSpentFromTheStatusWindowAndTheResetCardGivesItBack()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "stat1", "Statman", c =>
                {
                    // Two unspent points, so one can be spent and the total checked again after
                    // the reset.
                    c.StatPoint = 2;
                    c.Items.Add(new GameServer.Item { Cell = 2, Mid = 70, Sid = 0, Guid = 7000 });
                });
                const string left = Canvas + "RanStatusWindow/Frame/Body/Left/", mid = Canvas + "RanStatusWindow/Frame/Body/Mid/";
                client.Click(Canvas + "RanHudMobile/Vitals");
                // Waiting on DerivedValue0 as well makes sure the combat values are filled in, not
                // just the window shown.
                client.Until(() => ClientHarness.Shown(left + "PointValue") && TextAt(mid + "DerivedValue0") != "0", "the status window with the combat values");
                Assert.Equal("2", TextAt(left + "PointValue"));
                Assert.Equal("6", TextAt(left + "StatBase0"));

                client.Click(left + "StatPlus0");
                // The staged point only shows a preview with an arrow and a +1 item value; nothing
                // is spent until StatApply and the confirmation.
                client.Until(() => TextAt(mid + "DerivedArrow0") == "▲" && TextAt(mid + "DerivedItem0") == "1", "the preview of the staged Pow point");
                client.Click(left + "StatApply");
                client.Until(() => ClientHarness.Shown(Canvas + "RanClubBattleAskWindow/Frame/Body/Yes"), "the confirmation");
                client.Click(Canvas + "RanClubBattleAskWindow/Frame/Body/Yes");
                // Pow base goes from 6 to 7 and the points from 2 to 1.
                client.Until(() => TextAt(left + "StatBase0") == "7" && TextAt(left + "PointValue") == "1", "the raised Pow");

                client.Click(Canvas + "RanStatusWindow/Frame/Close");
                EquipWindowTests.UseCell(client, BagItem(70, 0).Cell, "Use");
                client.Until(() => ClientHarness.Shown(Canvas + "RanStatsResetWindow/Frame/Body/Ok"), "the reset card's window");
                client.Click(Canvas + "RanStatsResetWindow/Frame/Body/Ok");
                // The checks use session values, so they hold with the status window closed; a
                // count of 0 means the card was used up.
                client.Until(() => GameSession.StatPoint == 2 && GameSession.Power == 6 && BagItem(70, 0).Count == 0, "the point given back");
            }
        }

        [Fact]
        public void ALunchBoxsBuffIsCancelledFromTheBuffBar()
        {
            using (var client = new ClientHarness())
            {
                // A count of 2 lets the wait below prove exactly one lunch box was used (2 to 1).
                WorldTests.EnterWorld(client, "lunch1", "Eater", c => c.Items.Add(new GameServer.Item { Cell = 2, Mid = 71, Sid = 0, Count = 2, Guid = 7100 }));
                EquipWindowTests.UseCell(client, BagItem(71, 0).Cell, "Use");
                const string buff = Canvas + "RanHudMobile/RanBuffBar/Buff0";
                client.Until(() => ClientHarness.Shown(buff) && BagItem(71, 0).Count == 1, "the lunch box's buff on the bar");
                client.Click(Canvas + "RanInventoryWindow/Frame/Close");
                client.Click(buff);
                client.Until(() => ClientHarness.Shown(Canvas + "RanBuffCancelWindow/Frame/Body/Yes"), "the cancel question");
                client.Click(Canvas + "RanBuffCancelWindow/Frame/Body/Yes");
                // Both the bar icon and every buff fact must be gone, so the buff is ended in the
                // client's state, not only in the UI.
                client.Until(() => !ClientHarness.Shown(buff) && RanBuffClient.Facts.All(f => f == null), "the buff ended");
            }
        }

        [Fact]
        public void ACostumeSwordWornFromTheBagIsDrawnInTheOwnCharactersHand()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "look1", "Looker", c =>
                {
                    // A weapon already worn in slot 5 beside the costume sword in the bag.
                    c.Items.Add(new GameServer.Item { Slot = 5, Mid = 1, Sid = 0, Guid = 9000 });
                    c.Items.Add(new GameServer.Item { Cell = 2, Mid = 900, Sid = 500, Guid = 9001 });
                });
                GameObject me = GameObject.Find("World/Player");
                EquipWindowTests.UseCell(client, BagItem(900, 500).Cell, "Fashion");
                // Polls the player's child parts for a piece whose Stem marks the costume sword.
                client.Until(() => me.GetComponentsInChildren<RanUnityClient.CharacterCreation.RanPieceTag>().Any(t => t.Stem == "Sword_fashion"),
                    "the costume sword in the own character's hand");
            }
        }
    }
}
