using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>A kill quest counted and handed in, what a PK kill does to the killer, and party members kept up to date.</summary>
    public class QuestPkPartyTests
    {
        const string Canvas = "World/WorldCanvas/";
        const string Hud = Canvas + "RanHudMobile/";

        /// <summary>
        /// Slime Hunt under way on the field: the quest window lists it on entering, before any talk, and its Go walks
        /// through the field's gate to the slimes around the school's arrival; each slime killed counts in the tracker,
        /// and at 3/3 the quest window lists its gifts, an item among them, and hands it in, the item into the bag.
        /// </summary>
        [Fact]
        public void AKillQuestCountsTheSlimesKilledAndIsHandedIn()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, outfit: c =>
                {
                    c.Pow = 40;
                    (c.MapId, c.X, c.Z) = (2, 0f, -300f);
                    c.QuestsDone.Add(new QuestDone { Id = 1, Complete = true });
                    c.Quests.Add(new QuestProg { Id = 3 });
                });
                const string body = Canvas + "RanQuestWindow/Frame/Body/";
                client.Click(Hud + "Button_quest");
                client.Until(() => ClientHarness.Shown(body + "List/Content/Row"), "the quest under way in the list on entering");
                client.Click(body + "Track");
                client.Click(body + "Go");
                // The moves on the field sent as the walk took the gate don't place the character, nor the mobs, on the school's map.
                client.Until(() => GameSession.MapId == 1 && RanQuestNavigator.ActiveQuestId == 0 && WorldTests.MobPath(1) != null, "the walk to the slimes", 30f);
                UnityEngine.Vector3 slime = UnityEngine.GameObject.Find(WorldTests.MobPath(1)).transform.position;
                Assert.True(UnityEngine.Vector3.Distance(PlayerMovement.LocalPlayer.transform.position, slime) < 20f, "the walk ends beside a slime");

                for (int kill = 1; kill <= 3; kill++)
                {
                    client.Until(() => WorldTests.MobPath(1) != null, "a slime", 20f);
                    client.Click(WorldTests.MobPath(1) + "/Body");
                    client.Until(() => Engine.Tree(Canvas + "QuestTracker").Contains($"Slime {kill}/3"), $"slime {kill} counted", 15f);
                }

                client.Click(Hud + "Button_quest");
                client.Until(() => ClientHarness.Shown(body + "List/Content/Row"), "the quest in the list");
                client.Click(body + "List/Content/Row");
                client.Click(body + "Mid");
                client.Frames(2);
                Assert.Contains("Kill slimes [3/3]", Engine.Tree(body + "Steps"));
                client.Click(body + "Gift");
                client.Until(() => Engine.Tree(body + "GiftViewCatcher").Contains("ไอเทม : ดาบเหล็ก"), "the item gift listed");
                client.Click(body + "GiftViewCatcher/GiftView/Ok");
                long money = GameSession.Money;
                client.Click(body + "Left");
                client.Until(() => RanQuestState.FindEnd(3)?.Complete == true, "the quest handed in");
                client.Until(() => GameSession.Money == money + 150, "the quest's money");
                client.Until(() => ItemWindowTests.BagItem(1, 1).Count == 1, "the item gift in the bag");
            }
        }
        /// <summary>
        /// On the PK channel's field with PK mode on, Hero strikes Bravo of the own school down: the
        /// event window's bright card shows the first strike and the kill paid (1 + 9), the PK ticker
        /// shows the kill, and Bravo hears the kill history and Hero's streak.
        /// </summary>
        [Fact]
        public void APkKillCostsTheKillerBrightAndIsToldToBoth()
        {
            using (var client = new ClientHarness())
            {
                lock (client.Server.Gate) client.Server.Store.ChannelByIndex(0).Pk = true;
                WorldTests.EnterWorld(client, outfit: c => { c.MapId = 2; c.X = 0f; c.Z = -350f; c.Pow = 40; });
                Character b = GroupPlayer.Seed(client.Server, "Bravo", 0);
                lock (client.Server.Gate)
                {
                    b.MapId = 2;
                    b.X = 20f;
                    b.Z = -340f;
                    b.Hp = 1;
                }
                using (GroupPlayer bravo = GroupPlayer.Enter(client.Server, b))
                {
                    string body = "World/RemotePlayer_" + b.ChaNum + "_Bravo/Hit";
                    client.Until(() => ClientHarness.Shown(body), "Bravo in sight");
                    PkTests.PkModeOn(client);
                    client.Click(body);
                    client.Until(() => RanPvpClient.BrightPoint == -10, "the bright the kill cost");

                    client.Click(Hud + "Button_hud_event");
                    const string events = Canvas + "RanEventWindow/Frame/Body/";
                    client.Until(() => ClientHarness.Shown(events + "Tab2"), "the event window");
                    client.Click(events + "Tab2");
                    client.Until(() => Engine.Tree(events + "List").Contains("ค่าความสว่างของคุณ -10"), "the bright card");
                    client.Until(() => Engine.Tree("World/WorldCanvas").Contains("RanPkTickerHud") && Engine.Tree("World/WorldCanvas/RanPkTickerHud").Contains("Bravo"), "the kill on the PK ticker");

                    PacketReader history = bravo.Next(Msg.PkKillHistory);
                    Assert.Equal((GameSession.ChaNum, b.ChaNum), (history.I32(), history.I32()));
                    PacketReader streak = bravo.Next(Msg.PkComboBrd);
                    Assert.Equal((GameSession.ChaNum, 1), (streak.I32(), streak.I32()));
                }
            }
        }

        /// <summary>Bravo in Hero's party: his place shows in Hero's party window as he walks, and the field's name once he takes the gate there.</summary>
        [Fact]
        public void APartyMembersPlaceAndMapShowInThePartyWindow()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                Character b = GroupPlayer.Seed(client.Server, "Bravo", 0);
                lock (client.Server.Gate) b.MapId = 1;
                using GroupPlayer bravo = GroupPlayer.Enter(client.Server, b);
                RanPartyClient.Invite(bravo.Character.ChaNum);
                PacketReader tar = bravo.Next(Msg.PartyInviteTar);
                tar.I32();
                int token = tar.I32(), master = tar.I32();
                bravo.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(master).I32(0).I32(0).I32(0).I32(0));
                client.Until(() => RanPartyClient.Members.Count == 2, "the party roster");
                RanUnityClient.UI.Hud.RanHudWindows.Instance.ToggleParty();
                const string row = Canvas + "RanPartyWindow/Frame/Body/Slot1/";
                client.Until(() => ClientHarness.Shown(row + "Coord"), "Bravo's row");

                bravo.Send(Msg.MoveState, new PacketWriter().F32(-30f).F32(0f).F32(20f).F32(0f).U8(0));
                client.Until(() => Engine.Tree(row + "Coord").Contains(" / "), "Bravo's place in his row");

                bravo.Send(Msg.GateEnter, new PacketWriter().I32(3));
                client.Until(() => RanPartyClient.Members.Any(m => m.Name == "Bravo" && m.MapId == 2), "Bravo on the field");
                client.Until(() => UnityEngine.GameObject.Find(row + "Right").GetComponent<UnityEngine.UI.Text>().text.Length > 0, "the field's name in his row");
                Assert.Equal("", UnityEngine.GameObject.Find(row + "Coord").GetComponent<UnityEngine.UI.Text>().text);
            }
        }
    }
}
