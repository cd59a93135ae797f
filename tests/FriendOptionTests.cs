/*
 * Tests the friend window, the game options, bot settings kept on the server and the skill detail
 * panel, all through the client's UI. WithFriend sets up the friend tests. It logs in Bravo as a
 * raw-socket player, enters Hero with each one on the other's list, opens the friend window from
 * the menu and taps Bravo's row. The action sheet is therefore open when a test begins. The
 * GroupPlayer it returns is disposed by the test's using block. Server-side values are read under
 * client.Server.Gate.
 */
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Blocking a friend and moving to one, the country pick, the settings kept on the server and the skill detail's texts.</summary>
    public class FriendOptionTests
    {
        const string Hud = "World/WorldCanvas/";
        const string Friends = Hud + "RanFriendWindow/Frame/Body/";

        /// <summary>Hero (the client) enters with Bravo, a second player already in the world (on the channel of that server index), on its friend list.</summary>
        static GroupPlayer WithFriend(ClientHarness client, System.Action<Character> outfit = null, int serverIndex = 0)
        {
            // Bravo is seeded and logged in before Hero enters, so Bravo is already in the world
            // on the chosen server index when Hero's list is sent.
            Character bravo = GroupPlayer.Seed(client.Server, "Bravo");
            GroupPlayer b = GroupPlayer.Enter(client.Server, bravo, serverIndex: serverIndex);
            WorldTests.EnterWorld(client, outfit: h =>
            {
                // Both entries are written in the outfit hook, before Hero's entry, so no friend
                // request round trip is needed.
                h.Friends.Add(new FriendEntry { ChaNum = bravo.ChaNum, Name = "Bravo" });
                bravo.Friends.Add(new FriendEntry { ChaNum = h.ChaNum, Name = "Hero" });
                // The caller's own outfit runs after the friend entries, so it can add items to
                // Hero as well.
                outfit?.Invoke(h);
            });
            PlayTests.OpenFromMenu(client, "เพื่อน");
            // With one friend on the list, the first row must be Bravo's.
            client.Until(() => Text(Friends + "FriendList/Content/FRow0/Name") == "Bravo", "Bravo in the friend window");
            client.Click(Friends + "FriendList/Content/FRow0/Tap");
            client.Until(() => ClientHarness.Shown(Friends + "SheetCatcher/Sheet"), "the row's actions");
            return b;
        }

        /// <summary>
        /// Same null-tolerant lookup as in the gear tests, so polling before the window exists
        /// gives null instead of an exception.
        /// </summary>
        static string Text(string path) => GameObject.Find(path)?.GetComponent<UnityEngine.UI.Text>()?.text;

        [Fact]
        public void AFriendBlockedFromTheSheetMovesToTheBlockTab()
        {
            using (var client = new ClientHarness())
            using (WithFriend(client))
            {
                // The sheet of an online friend: move, whisper, party, block, remove.
                client.Click(Friends + "SheetCatcher/Sheet/Item#4");
                // Comparing with true also covers Find returning null while the list is refreshed.
                client.Until(() => RanFriendClient.Find("Bravo")?.IsBlock == true, "Bravo blocked");
                // Tab1 is the block tab; a blocked Bravo becomes its first row.
                client.Click(Friends + "Tab1");
                client.Until(() => Text(Friends + "FriendList/Content/FRow0/Name") == "Bravo", "Bravo on the block tab");
            }
        }

        [Fact]
        public void AFriendCardMovesTheCharacterToTheFriendsChannelMapAndPlace()
        {
            // Hero carries the card (Mid 30, Sid 4) in cell 2. Bravo enters on server index 1, so
            // Bravo's channel differs from Hero's.
            using (var client = new ClientHarness())
            using (GroupPlayer b = WithFriend(client, h => h.Items.Add(new Item { Cell = 2, Mid = 30, Sid = 4, Count = 1, Guid = client.Server.Store.NewGuid() }), serverIndex: 1))
            {
                // Bravo's map and place are set directly on the server under the gate. The client
                // learns of them only through the move it asks for.
                lock (client.Server.Gate) { b.Character.MapId = 2; b.Character.X = 40f; b.Character.Z = -30f; }
                client.Click(Friends + "SheetCatcher/Sheet/Item#1");
                // Gives the zero vector while the player object is missing, so the wait keeps
                // polling instead of throwing. The exact float checks hold because the same values
                // are placed.
                Vector3 At() => GameObject.Find("World/Player")?.transform.position ?? Vector3.zero;
                // Bravo is on channel 2: Hero switches to it, then moves.
                client.Until(() => GameSession.ChannelNo == 2 && GameSession.MapId == 2 && At().x == 40f && At().z == -30f, "Hero where Bravo stands on Bravo's channel and map");
                // The card is used up.
                lock (client.Server.Gate) Assert.DoesNotContain(client.Server.Store.Accounts["hero1"].Characters[0].Items, i => i.Mid == 30 && i.Sid == 4);
            }
        }

        [Fact]
        public void TheCountryPickedInTheOptionsIsKeptAndSentOnEntering()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                const string game = Hud + "RanOptionWindow/ContentArea/GamePanel/Viewport/Body/";
                WorldTests.OpenOptions(client, "เกมBtn");
                // Engine.Tree(game) holds the panel's text. A character with no country shows the
                // not-chosen line first.
                client.Until(() => Engine.Tree(game).Contains("ยังไม่ได้เลือกประเทศ"), "no country yet");
                client.Click(game + "ไทยBtn");
                client.Until(() => Engine.Tree(game).Contains("ประเทศปัจจุบัน: ไทย"), "the country line");
                // Picking that button must store country 1 on the server's character, not only
                // change the panel text.
                lock (client.Server.Gate) Assert.Equal(1, client.Server.Store.Accounts["hero1"].Characters[0].Country);
            }
        }

        [Fact]
        public void BotSettingsKeptOnTheServerAreLoadedOnEnteringAndSavedBack()
        {
            using (var client = new ClientHarness())
            {
                // Enters as account bot2 with a character whose settings slot 1 already holds
                // stand set to i:1. This makes StandStill true once the settings are loaded at
                // entry.
                WorldTests.EnterWorld(client, "bot2", "Keeper", c => c.Settings[1] = "{\"stand\":\"i:1\"}");
                client.Click(Hud + "RanHudMobile/Button_auto");
                const string stand = Hud + "RanBotWindow/Frame/Body/View ยา สกิล และพฤติกรรม/Content/Check ยืนโจมตีกับที่";
                client.Until(() => ClientHarness.Shown(stand), "the auto battle window");
                Assert.True(RanBotSettings.StandStill);
                // Clicking the check flips stand-still off. The wait below passes only when the
                // server's stored text holds i:0, which proves the change was sent back.
                client.Click(stand);
                client.Until(() => { lock (client.Server.Gate) return client.Server.Store.Accounts["bot2"].Characters[0].Settings[1].Contains("\"stand\":\"i:0\""); },
                    "the settings saved back");
            }
        }

        [Fact]
        public void TheSkillDetailNamesTheMpCostAndHeadsTheLearningRequirements()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                PlayTests.OpenFromMenu(client, "สกิล");
                // Skill_0_0 is the first skill cell. Its Text child is clicked to open the detail
                // panel.
                client.Until(() => ClientHarness.Shown(Hud + "SkillWindow/Viewport/Content/Skill_0_0/Text"), "the skill window");
                client.Click(Hud + "SkillWindow/Viewport/Content/Skill_0_0/Text");
                client.Until(() => ClientHarness.Shown(Hud + "SkillDetail/Viewport/Content/Line"), "the skill's detail");
                Transform lines = GameObject.Find(Hud + "SkillDetail/Viewport/Content").transform;
                // Every child line of the detail panel's content, in order, so a heading's value
                // can be found as the line after it.
                var texts = Enumerable.Range(0, lines.childCount).Select(i => lines.GetChild(i).GetComponent<UnityEngine.UI.Text>().text).ToList();
                Assert.Contains("ค่าใช้ : MP 4", texts);
                // If the heading were missing, IndexOf would give -1, so the check would fall on
                // the first line and fail there.
                Assert.Equal("แต้มสกิล 1", texts[texts.IndexOf("เงื่อนไขการเรียน :") + 1]);
                Assert.Equal("ศัตรู 1 ตัวในระยะ 4m", texts[texts.IndexOf("พื้นที่") + 1]);
            }
        }
    }
}
