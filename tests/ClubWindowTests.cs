/*
 * Opens each club and event window the way a player does, by tapping the guide mob, the HUD menu
 * or an event card, and checks the server's answer through client state or a window's text. The
 * tests share only the path constants and TextAt, and each one runs its own harness. GroupPlayer
 * provides the second player for the flag queue and the flag round. The flag test changes the
 * static control mode and puts it back in a finally block.
 */
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// The club logo editor, the club war tax, the battle lobby, the flag round and the event dungeon
    /// hub, each opened on screen as a user opens it, and the server's answers to their main buttons.
    /// </summary>
    public class ClubWindowTests
    {
        const string Hud = "World/WorldCanvas/";
        const string Cards = Hud + "RanEventWindow/Frame/Body/List/Content/";

        static string TextAt(string path) => GameObject.Find(path)?.GetComponent<Text>()?.text;

        [Fact]
        public void TheLogoPaintedInTheEditorIsKeptByTheServerAndShownInTheClubWindow()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                // The guide's club answer opens the club making window.
                client.Click("World/Mobs/Mob_901_crow11/Body");
                const string talk = Hud + "RanNpcTalkWindow/Frame/Body/View /Content/";
                client.Until(() => TextAt(talk + "Answer1/Label") == "Make a club", "the guide's club answer");
                client.Click(talk + "Answer1");
                const string make = Hud + "RanClubMakeWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(make + "Field"), "the club making window");
                client.Type(make + "Field", "Wolves");
                client.Click(make + "Ok");
                // InClub is enough here because making the club needs no further answer from the
                // window.
                client.Until(() => RanClubClient.InClub, "the new club");

                client.Click(Hud + "RanHudMobile/Button_quickslots");
                client.Until(() => ClientHarness.Shown(Hud + "RanMenuWindow/Frame/Body/Button สโมสร"), "the menu");
                client.Click(Hud + "RanMenuWindow/Frame/Body/Button สโมสร");
                const string club = Hud + "RanClubWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(club + "Tab1"), "the club window");
                client.Click(club + "Tab1");
                // MarkNone is shown only while the club has no logo, so its disappearing marks the
                // saved one.
                client.Until(() => ClientHarness.Shown(club + "MgmtPane/MarkNone"), "no logo yet");
                client.Click(club + "MgmtPane/MarkEdit");
                const string editor = Hud + "RanClubMarkWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(editor + "Cell0"), "the logo editor");
                // A colour is picked first and then the cell is painted with it.
                client.Click(editor + "Colour2");
                client.Click(editor + "Cell0");
                client.Click(editor + "Button บันทึก");

                client.Until(() => !ClientHarness.Shown(club + "MgmtPane/MarkNone") && RanClubClient.MyMarkRaw() != null, "the new logo");
                byte[] raw = RanClubClient.MyMarkRaw();
                // The logo bytes take 4 per cell, and the first three are blue, green, red. So
                // cell 0 reads 40, 40, 220 and Skip(4) starts cell 1, which is left unpainted. The
                // fourth byte of each cell is not checked.
                Assert.Equal(new byte[] { 40, 40, 220 }, raw.Take(3).ToArray());     // the red cell, b;g;r
                Assert.Equal(new byte[] { 0, 0, 0 }, raw.Skip(4).Take(3).ToArray());         // an unpainted one
            }
        }

        [Fact]
        public void TheTaxChosenOnTheSliderIsRefusedToAPlayerWhoseClubHoldsNoRoom()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                client.Click("World/Mobs/Mob_901_crow11/Body");
                const string talk = Hud + "RanNpcTalkWindow/Frame/Body/View /Content/";
                client.Until(() => TextAt(talk + "Answer2/Label") == "Club war tax", "the guide's tax answer");
                client.Click(talk + "Answer2");
                const string tax = Hud + "RanClubWarTaxWindow/Frame/Body/";
                client.Until(() => TextAt(tax + "Now") == "ภาษีที่จะตั้ง 0%", "the tax window");
                // A click on the middle of the track sets 10 on the 0 to 20 range.
                client.Click(tax + "Range ภาษี/Track");           // the middle of 0..20
                Assert.Equal("ภาษีที่จะตั้ง 10%", TextAt(tax + "Now"));
                client.Click(tax + "Button ตั้งภาษี");

                PlayTests.OpenSystemTab(client);
                // The refusal reaches the player only as a line in the system chat tab.
                client.Until(() => PlayTests.SystemLog().Contains("เฉพาะหัวหน้าชมรมที่ครองพื้นที่นี้จึงตั้งภาษีได้"), "the server's refusal");
            }
        }

        [Fact]
        public void LeavingTheLobbyTakesThePlayerOutOfTheServersFlagQueue()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                WarTests.OpenEvents(client, "Card_ctf");
                // The server says the flag battle is hosted on channel 1, where the player is already:
                // the queue is joined with no question of moving.
                client.Click(Cards + "Card_ctf/Btn");
                const string lobby = Hud + "RanBattleLobbyWindow/Frame/Body/";
                // The status counts one player in the queue and needs two before the countdown
                // starts.
                client.Until(() => TextAt(lobby + "Status") == "คิวชิงธง 1 คน (รอครบ 2 คนจึงนับถอยหลัง)", "the lobby");

                client.Click(lobby + "Button ออกจากคิว");
                client.Until(() => !ClientHarness.Shown(lobby + "Status"), "the lobby closed");
                // Gives the leave request time to reach the server before Bravo queues, so his
                // count is not racing it.
                client.Frames(10);
                using (GroupPlayer other = GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, "Bravo")))
                {
                    other.Send(Msg.CtfQueueReq, new PacketWriter().U8(1));
                    PacketReader fb = other.Next(Msg.CtfQueueFb);
                    Assert.Equal(1, fb.U8());
                    // A count of 1 means Bravo is queued alone, so the client really left the
                    // server's queue.
                    Assert.Equal(1, fb.I32());      // Bravo alone
                }
            }
        }

        [Fact]
        public void AFlagRoundJoinedFromTheEventCardIsPlayedOutUntilAFlagIsCarriedHome()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                WarTests.OpenEventCard(client, "Card_ctf");
                client.Until(() => RanCtfClient.InQueue, "the queue");
                client.Click(Hud + "RanEventWindow/Frame/Close");
                Character bravo = GroupPlayer.Seed(client.Server, "Bravo");
                // The X is set under the Gate lock before Bravo logs in.
                lock (client.Server.Gate) bravo.X = -60f;     // on the client's spot, as two new characters of one school stand
                using (GroupPlayer other = GroupPlayer.Enter(client.Server, bravo))
                {
                    other.Send(Msg.CtfQueueReq, new PacketWriter().U8(1));
                    // Bravo's entry fills the queue to two, and the countdown up to Phase 1 can
                    // take up to 30 seconds.
                    client.Until(() => RanCtfClient.Phase == 1, "the battle", 30f);
                    // 60 frames pass with both teams standing at their bases, and no point is
                    // scored.
                    client.Frames(60);
                    // The bases stand apart, so nothing is scored until a flag is carried across.
                    Assert.Equal((0, 0), (RanCtfClient.RedScore, RanCtfClient.BlueScore));

                    // The client, red as the first in the queue, runs east to the blue flag and carries it
                    // west to its own base (the modern controls' D and A keys), stopping at each.
                    RanControlMode.Current = RanControlMode.Mode.Modern;
                    try
                    {
                        float X() => PlayerMovement.LocalPlayer.transform.position.x;
                        client.Until(() =>
                        {
                            // The predicate runs on every poll, so D is pressed each frame until
                            // the player is within 10 units of the blue flag. Stopping there keeps
                            // the player from running past the flag.
                            if (X() < RanCtfClient.BlueFlag.X - 10f) Engine.PressKey(KeyCode.D);
                            return RanCtfClient.BlueFlag.State == RanCtfClient.FlagState.Carried;
                        }, "the blue flag taken");
                        client.Until(() =>
                        {
                            // The same pattern heads west, stopping within 10 units of the red
                            // flag, where the carried flag scores.
                            if (X() > RanCtfClient.RedFlag.X + 10f) Engine.PressKey(KeyCode.A);
                            return RanCtfClient.RedScore == 1;
                        }, "the flag carried home");
                    }
                    finally { RanControlMode.Current = RanControlMode.Mode.Classic; }
                    client.Click(Hud + "RanHudMobile/Button_hud_event");
                    client.Until(() => (TextAt(Cards + "Card_ctf/Status") ?? "").StartsWith("กำลังแข่ง · แดง 1 : น้ำเงิน 0"), "the point on the card");
                }
            }
        }

        [Fact]
        public void AnEntryTakenInTheDungeonHubCountsOnTheEventCard()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                client.Click(Hud + "RanHudMobile/Button_hud_event");
                // The card counts all dungeon entries for the day, starting at 6 of 6.
                client.Until(() => TextAt(Cards + "Card_dungeon/Status") == "สิทธิ์วันนี้เหลือ 6/6", "the dungeon card");
                client.Click(Cards + "Card_dungeon/Btn");
                const string hub = Hud + "RanDungeonHubWindow/Frame/Body/View /Content/";
                // Each dungeon in the hub has its own daily count, 3 of 3 for this one.
                client.Until(() => TextAt(hub + "Skill Forbidden Tower/Sub") == "สิทธิ์วันนี้เหลือ 3/3", "the hub's list");
                client.Click(hub + "Skill Forbidden Tower");
                client.Until(() => !ClientHarness.Shown(hub + "Skill Forbidden Tower"), "the hub closed on entering");
                // The dungeon map id and the end of the loading screen are both waited for, with
                // up to 20 seconds allowed.
                client.Until(() => GameSession.MapId == 240 && !ClientHarness.Shown("RanLoadingScreen/LoadingCanvas"), "the dungeon's world", 20f);

                client.Click(Hud + "RanHudMobile/Button_hud_event");
                // One entry lowers the card's total from 6 to 5.
                client.Until(() => TextAt(Cards + "Card_dungeon/Status") == "สิทธิ์วันนี้เหลือ 5/6", "the entry counted on the card");
            }
        }
    }
}
