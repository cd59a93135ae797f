/*
 * Drives the in-world HUD through a ClientHarness connected to a running game server. Each test
 * enters the world with WorldTests.EnterWorld, clicks buttons by their scene path under the world
 * canvas, and waits with Until for a window or text to appear before it asserts. Reads of the
 * server's store are taken under client.Server.Gate. TextAt and InChatLog read straight from the
 * scene's Text components, so every check depends on the exact object names and hierarchy the HUD
 * builds.
 */
using System.Linq;
using GameServer;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>HUD windows of jobs 12, 23, 24 and 31: the chat's emoji grid, the gesture window, the activity book, the boss board, the cross-server war card, and the bot's potions.</summary>
    public class HudWindowTests
    {
        /// <summary>
        /// Root of every window path in the class, so a renamed canvas breaks every lookup here.
        /// </summary>
        const string Hud = "World/WorldCanvas/";

        /// <summary>
        /// GameObject.Find yields null for a missing or inactive object, and the chained calls then
        /// throw. For that reason callers wait with Until for the object to be shown before they
        /// read it.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Only text whose parent is named Log counts as a chat line, so the same words in the
        /// input field or elsewhere on the HUD do not satisfy it. Inactive objects are skipped, so
        /// a hidden log never matches.
        /// </summary>
        static bool InChatLog(string words) =>
            Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t =>
                t.gameObject.activeInHierarchy && t.text != null && t.text.Contains(words) && t.transform.parent?.name == "Log");

        [Fact]
        public void EmojiPickedBesideTheChatFieldGoesOutInTheLine()
        {
            using (var client = new ClientHarness())
            {
                // The character's name, Smiler, is what the expected chat line starts with at the
                // end of the test.
                WorldTests.EnterWorld(client, "emo1", "Smiler");
                client.Click(Hud + "RanHudMobile/Button_chat");
                // Two frames after each click let the panel open before the next button inside it
                // is looked up.
                client.Frames(2);
                client.Click(Hud + "RanHudMobile/ChatPanel");
                client.Frames(2);
                client.Click(Hud + "RanHudMobile/ChatPanel/InputRow/Button_chatemoji");
                // The emoji buttons sit under this body, so the test waits for it before it clicks
                // one by path.
                client.Until(() => ClientHarness.Shown(Hud + "RanEmojiPickerWindow/Frame/Body"), "the emoji grid");
                // Each emoji button is named after the emoji it inserts, so the path carries the
                // character itself.
                client.Click(Hud + "RanEmojiPickerWindow/Frame/Body/Button \U0001F44D");
                client.Frames(3);
                // Picking an emoji closes the picker and leaves the emoji in the chat field for
                // the send button.
                Assert.False(ClientHarness.Shown(Hud + "RanEmojiPickerWindow/Frame"));
                client.Click(Hud + "RanHudMobile/ChatPanel/InputRow/Button_chatsend");
                // The line reads name, space, colon, space, message. The test waits rather than
                // asserting at once because the line can appear frames after the send.
                client.Until(() => InChatLog("Smiler : \U0001F44D"), "the emoji line in the chat log");
            }
        }

        [Fact]
        public void GestureFromTheMenuIsShownToThePlayersAround()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "wave1", "Waver");
                // A second character is seeded and set to map 1 under the server's lock before it
                // enters. It therefore enters on that map and is among the players who receive the
                // broadcast.
                Character watcher = GroupPlayer.Seed(client.Server, "Watcher");
                lock (client.Server.Gate) watcher.MapId = 1;
                // The second player keeps its own packet stream, and the using block disposes of
                // it at the end of the test.
                using (GroupPlayer other = GroupPlayer.Enter(client.Server, watcher))
                {
                    client.Click(Hud + "RanHudMobile/Button_quickslots");
                    client.Until(() => ClientHarness.Shown(Hud + "RanMenuWindow/Frame/Body"), "the menu");
                    // The menu entry that opens the gesture window is named by its Thai label.
                    client.Click(Hud + "RanMenuWindow/Frame/Body/Button ท่าทาง");
                    client.Until(() => ClientHarness.Shown(Hud + "RanEmoteWindow/Frame/Body"), "the gesture window");
                    // Gesture buttons carry a number after the label. Number 3 is what the last
                    // assert expects as the gesture id.
                    client.Click(Hud + "RanEmoteWindow/Frame/Body/Button ท่าทาง 3");
                    int chaNum;
                    // The gesturing character's number is read from the store under the lock. It
                    // is the first field the broadcast must carry.
                    lock (client.Server.Gate) chaNum = client.Server.Store.Accounts["wave1"].Characters[0].ChaNum;
                    // The fields are read in order: character number, then gesture number.
                    // Swapping their order would fail both asserts.
                    PacketReader seen = other.Next(Msg.GestureBrd);
                    Assert.Equal(chaNum, seen.I32());
                    Assert.Equal(3, seen.I32());
                }
            }
        }

        [Fact]
        public void ActivityBookListsTheServersProgressOnceItArrives()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "book1", "Reader");
                // The activity list is static, so it is cleared here. Otherwise entries left by an
                // earlier test in the same process could show rows before this session's data
                // arrives.
                RanActivityClient.All.Clear();
                WarTests.OpenEventCard(client, "Card_activity");
                // The view's name ends in a space, and its rows are named Activity 1, Activity 2
                // and so on.
                const string rows = Hud + "RanActivityWindow/Frame/Body/View /Content/";
                client.Until(() => ClientHarness.Shown(rows + "Activity 1"), "the activities");
                Assert.Equal("Reach level 10", TextAt(rows + "Activity 1/Title"));
                // Progress reads current/target. The reach-level-10 entry shows 1/10 for the new
                // character.
                Assert.Equal("1/10", TextAt(rows + "Activity 1/Progress"));
                // The summary line ends in the total number of activities, here 3.
                Assert.Equal("รายการทั้งหมด 3", TextAt(Hud + "RanActivityWindow/Frame/Body/Summary"));
            }
        }

        [Fact]
        public void BossBoardShowsTheMapsBossWithItsLastKillerAndRespawn()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "boss1", "Slayer");
                // Clicking the mob's body starts the fight. The wait then lasts up to 15 rather
                // than the default until the mob leaves the scene, which is taken as its death.
                string boss = WorldTests.MobPath(3);
                client.Click(boss + "/Body");
                client.Until(() => !ClientHarness.Shown(boss), "the boss's death", 15f);
                WarTests.OpenEventCard(client, "Card_boss");
                const string board = Hud + "RanBossInfoWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(board + "Info/Card/Killer"), "the boss board");
                // m0 and b0 are the first map and the first boss on the board. The boss caption
                // carries its level inside rich-text colour tags.
                Assert.Equal("โรงเรียนซองกุก", TextAt(board + "Maps/m0/Cap"));
                Assert.Equal("ราชาค้างคาว  <color=#b0a592>Lv.2</color>", TextAt(board + "Bosses/b0/Cap"));
                // The clock must read 00:01 through 00:15 just after the kill, which leaves room
                // for the countdown to tick during the waits.
                Assert.Matches("^00:(0[1-9]|1[0-5])$", TextAt(board + "Bosses/b0/Chip/Clock"));
                // StartsWith leaves room for whatever follows the killer's name, which is the
                // character from EnterWorld.
                Assert.StartsWith("ผู้ฆ่าล่าสุด: <color=#ffd25a>Slayer</color>", TextAt(board + "Info/Card/Killer"));
            }
        }

        [Fact]
        public void CrossServerWarJoinIsAnsweredWithTheServersReason()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "xwar1", "Crosser");
                WarTests.OpenEventCard(client, "Card_crosswar");
                // The exact refusal string must show on a text directly under RanHudMobile. The
                // parent check tells a HUD notice apart from the same words elsewhere.
                client.Until(() => Object.FindObjectsByType<Text>(FindObjectsSortMode.None).Any(t => t.gameObject.activeInHierarchy
                    && t.text == "เลเวลไม่ถึง ต้อง Lv.200 ขึ้นไป" && t.transform.parent.name == "RanHudMobile"), "the server's refusal as a notice");
            }
        }

        [Fact]
        public void PotionChosenForTheBotIsDrunkWhenHpIsLow()
        {
            using (var client = new ClientHarness())
            {
                // The setup callback lowers the character's HP to 40 before it enters, so HP is
                // already low when the bot starts.
                WorldTests.EnterWorld(client, "bot1", "Botter", c => c.Hp = 40);
                client.Click(Hud + "RanHudMobile/Button_auto");
                const string bot = Hud + "RanBotWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(bot + "Button START"), "the auto battle window");
                // Opens the potion settings entry in the bot window's settings list. The view's
                // Thai label is part of the path.
                client.Click(bot + "View ยา สกิล และพฤติกรรม/Content/Opens ตั้งค่าใช้ยา");
                const string potion = Hud + "RanBotPotionWindow/Frame/Body/View /Content/Skill ยาฟื้นพลังชีวิต (เล็ก)";
                client.Until(() => ClientHarness.Shown(potion), "the HP potion in the potion list");
                client.Click(potion);
                // A chosen row gains a Mark child, and that child is what the wait looks for.
                client.Until(() => ClientHarness.Shown(potion + "/Mark"), "the chosen potion");
                client.Click(Hud + "RanBotPotionWindow/Frame/Close");
                client.Until(() => ClientHarness.Shown(bot + "Button START"), "back to auto battle");
                client.Click(bot + "Button START");
                // One small HP potion (100) is spent and the HUD shows the healed HP.
                client.Until(() => int.Parse(TextAt(Hud + "RanHudMobile/Vitals/HPText").Split('/')[0]) >= 100, "the potion drunk");
                lock (client.Server.Gate)
                    Assert.Equal(9, client.Server.Store.Accounts["bot1"].Characters[0].Items.First(i => i.Mid == 5 && i.Sid == 0).Count);
                // Stopped again from its own button.
                if (!ClientHarness.Shown(bot + "Button START")) client.Click(Hud + "RanHudMobile/Button_auto");
                client.Until(() => ClientHarness.Shown(bot + "Button START"), "the auto battle window again");
                // A second press of the same START button stops the bot, which
                // RanBotSettings.Running then reports.
                client.Click(bot + "Button START");
                Assert.False(RanBotSettings.Running);
            }
        }
    }
}
