/*
 * Drives the client through the event window into each server-run war and checks the client state
 * and on-screen text that result. Every test starts its own server and client, shortens the
 * server's phase timers through Options before entering the world, and then only clicks and waits
 * on paths and labels. OpenEvents and OpenEventCard are shared with other test classes so that all
 * of them reach a card the same way. A final test feeds the window an event-state packet by hand
 * to check that a card switched off by the server does nothing.
 */
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// The wars of the event window that open on the server's state: the school war, capture island,
    /// the club war's rooms (listed with their host channel) and club death match, each entered from its
    /// card as a user does.
    /// </summary>
    public class WarTests
    {
        /// <summary>
        /// Scene paths are built by joining strings, so each path constant ends with a slash and is
        /// used as a prefix.
        /// </summary>
        const string Hud = "World/WorldCanvas/";
        const string Cards = Hud + "RanEventWindow/Frame/Body/List/Content/";
        const string Confirm = "RanConfirmDialog/Panel/Buttons/ConfirmButton";

        /// <summary>
        /// Returns null instead of throwing when the object or its Text is missing, so a wait can
        /// poll a label before it exists; callers that test a string against it use `?? ""`.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path)?.GetComponent<Text>()?.text;

        /// <summary>Opens the event window from the HUD and waits for the card's button.</summary>
        internal static void OpenEvents(ClientHarness client, string card)
        {
            // The HUD button toggles the window, so this assumes the window is closed when it is
            // called.
            client.Click(Hud + "RanHudMobile/Button_hud_event");
            // The card's button is the readiness signal: the window has drawn its rows and the
            // card can be clicked.
            client.Until(() => ClientHarness.Shown(Cards + card + "/Btn"), "the event window");
        }

        /// <summary>Opens the event window and taps the card's button.</summary>
        internal static void OpenEventCard(ClientHarness client, string card)
        {
            // Waits for the button before clicking it, because a click on a path that is not shown
            // yet would miss.
            OpenEvents(client, card);
            client.Click(Cards + card + "/Btn");
        }

        [Fact]
        public void ASchoolWarJoinedFromItsCardIsFoughtOverThePillarsAndItsResultShown()
        {
            using (var client = new ClientHarness())
            {
                Options o = client.Server.Options;
                (o.SwSignupSeconds, o.SwFightSeconds, o.SwResultSeconds, o.SwMinLevel) = (15, 25, 60, 1);
                WorldTests.EnterWorld(client, "swar1", "Striker");
                // The test's frames run the clock faster than a player's taps come: the idle screen is not dimmed.
                RanBatterySaver.SettingEnabled = false;
                OpenEvents(client, "Card_tyranny");
                // The card shows one of two sign-up labels depending on the server's state, so
                // either one counts as open.
                client.Until(() => TextAt(Cards + "Card_tyranny/Btn/L") is "สมัครเข้าร่วม" or "สมัคร + เข้าสนาม", "the sign-up open on the card");
                client.Click(Cards + "Card_tyranny/Btn");
                client.Click(Hud + "RanEventWindow/Frame/Close");
                // The longer 30 s wait covers the rest of the sign-up phase plus the move to the
                // war map.
                client.Until(() => GameSession.MapId == RanCtfWarClient.WarMapId && RanCtfWarClient.InBattleField, "the battle on the war map", 30f);

                // Blows on the first pillar fill the own school's pool until it is taken.
                const string pillar = "World/Mobs/Mob_2000000_crow1900595/Body";
                client.Until(() => ClientHarness.Shown(pillar), "the pillars");
                client.Frames(60);      // the camera settles behind the character on the new map
                client.Click(pillar);
                // The board marks a pillar's owner with a colour tag, so the check matches the
                // whole tagged fragment for pillar 1.
                client.Until(() => (TextAt(Hud + "RanHudMobile/RanTyrannyHud/Board/Text") ?? "").Contains("เสา 1: <color=#FF7366>เซนต์การ์เดียน</color>"),
                    "the pillar taken on the war board");

                OpenEvents(client, "Card_tyranny");
                // Waiting 30 s lets the 25 s fight run out before the card shows the winner.
                client.Until(() => TextAt(Cards + "Card_tyranny/Status") == "จบรอบ · ผู้ชนะ สถาบันเซนต์การ์เดียน", "the winner on the card", 30f);
                // The character is the only fighter, so the statistics list must hold exactly one
                // row, and it belongs to that character.
                Assert.Equal("Striker", Assert.Single(RanCtfWarClient.Statistics).Name);
                // The card's Latest button opens the result window, whose first line repeats the
                // winner.
                client.Click(Cards + "Card_tyranny/Latest");
                client.Until(() => TextAt(Hud + "RanWarResultWindow/Frame/Body/List/Content/Line") == "ผู้ชนะ: สถาบันเซนต์การ์เดียน", "the latest result");
            }
        }

        [Fact]
        public void CaptureIslandOpensIsJoinedFromItsCardEndsWithAResultAndIsLeft()
        {
            using (var client = new ClientHarness())
            {
                Options o = client.Server.Options;
                (o.CtiWaitSeconds, o.CtiFightSeconds, o.CtiResultSeconds) = (0, 20, 60);
                WorldTests.EnterWorld(client, "cti1", "Islander");
                OpenEvents(client, "Card_cti");
                client.Until(() => TextAt(Cards + "Card_cti/Status") == "เปิดสนามแล้ว · เข้าร่วมได้เลย", "the island open");
                client.Click(Cards + "Card_cti/Btn");
                // Only the start of the status is checked, because the rest of the label changes
                // while the fight runs.
                client.Until(() => (TextAt(Cards + "Card_cti/Status") ?? "").StartsWith("กำลังแข่ง · ฝ่าย เซนต์การ์เดียน"), "the island joined");
                // The island has three sides, and the player's side is first; points above 0 show
                // that scoring reached the client.
                client.Until(() => RanCtiClient.Countries.Count == 3 && RanCtiClient.Countries[0].Points > 0, "the points of the side on the island");

                // The 25 s wait is longer than the 20 s fight, so the result phase must have begun
                // by then.
                client.Until(() => TextAt(Cards + "Card_cti/Status") == "ประกาศผลแล้ว", "the result", 25f);
                // Once the result is shown, the same card button asks whether to leave rather than
                // to join.
                client.Click(Cards + "Card_cti/Btn");
                client.Until(() => ClientHarness.Shown(Confirm), "the leave question");
                client.Click(Confirm);
                // Leaving is confirmed by both the client flag and the button no longer showing
                // the leave label.
                client.Until(() => !RanCtiClient.InBattle && TextAt(Cards + "Card_cti/Btn/L") != "ออกจากเกาะ", "the island left");
            }
        }

        [Fact]
        public void TheClubWarWindowListsTheServersRoomsAndItsHostChannelAndGoTakesThePlayerToTheRoomsMap()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, "cwar1", "Sieger");
                OpenEventCard(client, "Card_clubwar_eroom");
                const string rooms = Hud + "RanClubWarWindow/Frame/Body/";
                // The wait is on the second row, so both rooms the test reads have been built
                // before any assertion runs.
                client.Until(() => ClientHarness.Shown(rooms + "List/R2"), "the rooms");
                Assert.Equal("ห้องคอม โรงเรียนซองกุก", TextAt(rooms + "List/R1/Name"));
                Assert.Equal("ห้องคอม ทุ่งหน้าโรงเรียน", TextAt(rooms + "List/R2/Name"));
                Assert.Equal("ยังไม่มีคลับใดยึด   ·   ภาษี 0%", TextAt(rooms + "List/R1/Detail"));
                // The room can be between rounds or fighting, depending on when the server's
                // schedule puts the test, so either prefix passes.
                Assert.Matches("^(รอบถัดไป|กำลังศึก)", TextAt(rooms + "List/R1/State"));
                // The footer ends by naming this channel as the host, which is the host-channel
                // part of the window.
                Assert.EndsWith("ชาแนลนี้เป็นเจ้าภาพ", TextAt(rooms + "Footer"));

                const string go = rooms + "List/R2/Go";
                client.Until(() => ClientHarness.Shown(go), "the room's Go");
                client.Click(go);
                // Go for room 2 must land on map 2 and also set the client's room and club-map
                // state, not only change the map.
                client.Until(() => GameSession.MapId == 2 && RanClubWarClient.LandRoomId == 2 && RanClubWarClient.LandIsClubMap, "the room's map");
                // The room looked up by map 2 must be the same object as the landing room, so both
                // lookups share one list.
                Assert.Same(RanClubWarClient.RoomOfMap(2), RanClubWarClient.LandRoom);
            }
        }

        [Fact]
        public void AClubMemberGoesIntoTheDeathMatchArenaScoresAKillForTheClubAndLeaves()
        {
            using (var client = new ClientHarness())
            {
                Options o = client.Server.Options;
                (o.CdmOpenSeconds, o.CdmFightSeconds, o.CdmResultSeconds) = (1, 600, 5);
                WorldTests.EnterWorld(client, "cdm1", "Reaper");
                using (GroupPlayer bravo = PlayTests.Second(client.Server, "Bravo"))
                {
                    // The second player makes a rival club with a raw packet, and Next waits for
                    // the server's club reply before the test goes on.
                    bravo.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("Bears"));
                    bravo.Next(Msg.ClubInfo);
                    // The client's own club is made through the client API, so its ranking row can
                    // be checked later.
                    RanClubClient.CreateClub(0, "Wolves");
                    client.Until(() => RanClubClient.InClub, "the own club");
                    // The second player asks to enter the arena too, so there is an enemy in the
                    // arena to kill.
                    bravo.Send(Msg.CdmGoReq, new PacketWriter());

                    OpenEvents(client, "Card_cdm");
                    client.Until(() => (TextAt(Cards + "Card_cdm/Status") ?? "").StartsWith("กำลังแข่ง"), "the arena fighting");
                    client.Click(Cards + "Card_cdm/Btn");
                    client.Click(Hud + "RanEventWindow/Frame/Close");
                    client.Until(() => RanCdmClient.OnArena, "the arena");

                    // A blow that takes Bravo's last HP scores for the club; no field mob stands in the way.
                    lock (client.Server.Gate) bravo.Character.Hp = 1;
                    string body = "World/RemotePlayer_" + bravo.Character.ChaNum + "_Bravo/Hit";
                    client.Until(() => ClientHarness.Shown(body), "Bravo in the arena");
                    client.Frames(60);
                    // No mob on the map means the click on the body can only target the other
                    // player.
                    Assert.Equal(0, WorldNet.Instance.MobCount);
                    client.Click(body);
                    // One kill puts the club first with a score of 1.
                    client.Until(() => RanCdmClient.MyRank == 1 && RanCdmClient.MyScore == 1, "the kill for the club");
                    Assert.Equal("Wolves", RanCdmClient.Ranking[0].Name);

                    OpenEvents(client, "Card_cdm");
                    // The card's status ends with the club's current place, here first.
                    client.Until(() => (TextAt(Cards + "Card_cdm/Status") ?? "").EndsWith("คลับเรา อันดับ 1"), "the place on the card");
                    client.Click(Cards + "Card_cdm/Btn");
                    client.Until(() => ClientHarness.Shown(Confirm), "the leave question");
                    client.Click(Confirm);
                    // Leaving returns the player to map 1, the map the character entered on.
                    client.Until(() => GameSession.MapId == 1 && !RanCdmClient.OnArena, "back from the arena");
                }
            }
        }

        [Fact]
        public void ACardThatTheServerSwitchedOffDoesNothingWhenPressed()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                OpenEvents(client, "Card_attend");

                // EVENT_STATE as the window reads it: its head, no dungeons, one switch row ("attend" off,
                // every day, 00:00) and no data rows.
                var w = new PacketWriter().F32(1f).F32(1f).F32(1f).U8(0).U8(0).I32(0).U8(20).U8(2).U8(0).I32(0)
                    .U8(0).U8(1).Str("attend").U8(0).U8(0x7F).Str("00:00").U8(0);
                // Handle returning true means the window accepted the packet as its event state,
                // replacing whatever the server sent.
                Assert.True(RanUnityClient.UI.Hud.RanEventWindow.Handle(Msg.EventState, w.ToArray()));
                client.Click(Cards + "Card_attend/Btn");
                // Three frames give the click time to take effect; the daily-login window staying
                // hidden shows the switched-off card was ignored.
                client.Frames(3);
                Assert.False(ClientHarness.Shown(Hud + "RanDailyLoginWindow/Frame"));
            }
        }
    }
}
