using RanUnityClient.Network;
using RanUnityClient.World;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Job 23's event dungeon: entered from the hub, its stages fought through to the result and left through the portal.</summary>
    public class DungeonTests
    {
        const string Hub = "World/WorldCanvas/RanDungeonHubWindow/Frame/Body/View /Content/";
        const string Portal = "World/WorldCanvas/GateButton";

        /// <summary>Waits for the stage's world, then strikes its three mobs down one after the other.</summary>
        static void ClearStage(ClientHarness client, int stage)
        {
            // The new world forgets the run and asks PVE_INFO, which tells it again; the stage's notice comes to the new world's HUD.
            client.Until(() => GameSession.MapId == 240 && RanPveClient.InRun && RanPveClient.Stage == stage && RanPveClient.MobsLeft == 3
                && WorldTests.MobPath(3) != null && !ClientHarness.Shown("RanLoadingScreen/LoadingCanvas") && PlayTests.HudSays($"ด่านที่ {stage}/2"),
                "stage " + stage + " of the run", 20f);
            client.Frames(60);      // the camera settles behind the character on the new map
            Assert.False(ClientHarness.Shown(Portal));
            for (int crow = 1; crow <= 3; crow++)
            {
                string mob = WorldTests.MobPath(crow);
                client.Click(mob + "/Body");
                client.Until(() => !ClientHarness.Shown(mob) && RanPveClient.MobsLeft == 3 - crow, "mob " + crow + " down on the stage's count", 15f);
            }
        }

        [Fact]
        public void AnEnteredDungeonsStagesAreFoughtThroughThePortalToTheResultAndLeft()
        {
            using (var client = new ClientHarness())
            {
                // A strong arm fells each mob in a blow.
                WorldTests.EnterWorld(client, outfit: c => c.Pow = 200);
                WarTests.OpenEventCard(client, "Card_dungeon");
                client.Until(() => ClientHarness.Shown(Hub + "Skill Forbidden Tower"), "the hub's list");
                client.Click(Hub + "Skill Forbidden Tower");

                ClearStage(client, 1);
                // The stage's result is shown before the portal's notice takes the HUD's one notice line.
                client.Until(() => PlayTests.HudSays("ผ่านด่านแล้ว") && !RanPveClient.PortalOpen, "the stage's result");
                client.Until(() => RanPveClient.PortalOpen && ClientHarness.Shown(Portal) && PlayTests.HudSays("ประตูสู่ด่านถัดไปเปิดแล้ว"), "the portal open");
                client.Click(Portal);

                ClearStage(client, 2);
                client.Until(() => !RanPveClient.InRun && PlayTests.HudSays("ผ่านดันเจี้ยนแล้ว!"), "the run's result");
                client.Until(() => ClientHarness.Shown(Portal), "the way out");
                client.Click(Portal);
                client.Until(() => GameSession.MapId == 1 && !ClientHarness.Shown("RanLoadingScreen/LoadingCanvas"), "back where the run began", 20f);
                Assert.False(RanPveClient.InRun);
            }
        }
    }
}
