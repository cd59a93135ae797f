using System.Text;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Job 24's PK menu: hits between players outside duels and wars follow the PK mode the client sets.</summary>
    public class PkTests
    {
        const string Hud = "World/WorldCanvas/RanHudMobile/";

        /// <summary>Turns PK mode on from the HUD's PK menu.</summary>
        internal static void PkModeOn(ClientHarness client)
        {
            client.Click(Hud + "Button_pk");
            client.Until(() => ClientHarness.Shown(Hud + "PkMenu/Panel/Opt"), "the PK menu");
            client.Click(Hud + "PkMenu/Panel/Opt");
            client.Until(() => RanPvpClient.PkMode, "PK mode on");
        }

        [Fact]
        public void PkModeFromTheMenuLetsAStrikeOnTheOwnSchoolLandAndTheStruckStrikeBack()
        {
            using (var client = new ClientHarness())
            {
                // Channel 1 is a PK channel here. Hero enters standing in the school's exit gate and
                // takes it to the field (map 2, a PK zone), where Bravo stands at the gate's arrival.
                lock (client.Server.Gate) client.Server.Store.ChannelByIndex(0).Pk = true;
                WorldTests.EnterWorld(client, outfit: c => { c.X = 0f; c.Z = 400f; });
                Character b = GroupPlayer.Seed(client.Server, "Bravo", 0);
                lock (client.Server.Gate)
                {
                    b.MapId = 2;
                    b.X = 20f;
                    b.Z = -340f;
                }
                using (GroupPlayer bravo = GroupPlayer.Enter(client.Server, b))
                {
                    client.Until(() => ClientHarness.Shown("World/WorldCanvas/GateButton"), "the gate's button");
                    client.Click("World/WorldCanvas/GateButton");
                    // The rebuilt world gets the field's mobs (its loading screen waits for them) and Bravo.
                    string body = "World/RemotePlayer_" + b.ChaNum + "_Bravo/Hit";
                    client.Until(() => GameSession.MapId == 2 && ClientHarness.Shown(body) && !ClientHarness.Shown("RanLoadingScreen/LoadingCanvas"), "Bravo in sight on the field");

                    // Without PK mode a strike on the own school lands nowhere.
                    var strike = new PacketWriter().I32(GameSession.ChaNum).I32(0).I32(0);
                    bravo.Send(Msg.Attack, strike);
                    Assert.True(bravo.Quiet(Msg.PvpDamage));

                    PkModeOn(client);
                    client.Click(body);
                    client.Until(() => RanPvpClient.RemoteHpOf(b.ChaNum) is (int hp, int max) && hp < max, "the hit on Bravo");
                    PacketReader marked = bravo.Next(Msg.PlayHostileAdd);
                    Assert.Equal(GameSession.ChaNum, marked.I32());
                    marked.I32();
                    Assert.Equal(1, marked.U8());
                    marked.U8();
                    marked.F32();
                    Assert.Equal("Hero", Encoding.UTF8.GetString(marked.Bytes(marked.I32())));

                    // The struck, marked hostile to the striker, strikes back without PK mode.
                    int before = GameSession.Hp;
                    bravo.Send(Msg.Attack, strike);
                    client.Until(() => GameSession.Hp < before, "Bravo's blow back");
                }
            }
        }

        [Fact]
        public void OddEvenFromTheEventMenuBetsWithinTheServersLimitsAndShowsTheRoll()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                WarTests.OpenEventCard(client, "Card_oddeven");
                const string game = "World/WorldCanvas/RanGambleWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(game + "BetRow/Field"), "the bet row");

                // 50 is under the game's least bet (100, from the server's limits): the pad raises it.
                client.Click(game + "BetRow/Field");
                foreach (string key in new[] { "KeyClear", "Key5", "Key0", "OkButton" }) client.Click(game + "Numpad/Box/" + key);
                Assert.Contains("\"100\"", UnityEngine.StandIn.Engine.Tree(game + "BetRow/Field/Text"));
                client.Click(game + "Ok");
                client.Until(() => ClientHarness.Shown(game + "Odd") && GameSession.Money == 900, "the bet taken");

                client.Click(game + "Odd");
                client.Until(() => UnityEngine.StandIn.Engine.Tree(game + "Info").Contains(RanGameText.Get("MINIGAME_ODDEVEN_PROCESS_RESULT_WIN"))
                    || UnityEngine.StandIn.Engine.Tree(game + "Info").Contains(RanGameText.Get("MINIGAME_ODDEVEN_PROCESS_RESULT_LOSE")), "the roll", 8f);
            }
        }
    }
}
