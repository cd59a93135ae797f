using GameServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Text rows that windows read: a feedback line by its result code, the bag's class name by its column.</summary>
    public class TextRowTests
    {
        const string Hud = "World/WorldCanvas/";

        /// <summary>The bag line card used from the bag shows its success line, not the row's key.</summary>
        [Fact]
        public void TheBagLineCardShowsItsLine()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, outfit: c => EquipWindowTests.Bag(client, c, new Item { Mid = 30, Sid = 10 }));
                EquipWindowTests.UseCell(client, 2, "Use");
                client.Until(() => PlayTests.HudSays("ขยายกระเป๋าเพิ่ม 1 แถวแล้ว"), "the card's line");
            }
        }

        /// <summary>A class-0 character's bag names its class, not all classes.</summary>
        [Fact]
        public void TheBagNamesTheCharactersClass()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                client.Click(Hud + "RanHudMobile/Button_bag");
                const string school = Hud + "RanInventoryWindow/Frame/Body/Left/School";
                client.Until(() => ClientHarness.Shown(school), "the bag");
                Assert.Equal("สถาบัน SM, นักสู้", GameObject.Find(school).GetComponent<Text>().text);
            }
        }
    }
}
