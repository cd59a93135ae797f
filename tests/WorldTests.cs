using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Jobs 8, 9, 10, 28 and 33: entering the world, moving, fighting, options, the look of characters.</summary>
    public class WorldTests
    {
        const string CharPanel = "LoginCanvas/CharacterPanel/";

        /// <summary>From the login screen to the world, as a user does: register, log in, pick channel 1,
        /// create a character of school 0, sex 0, class 0, select it and start. Returns once the HUD shows.</summary>
        internal static void EnterWorld(ClientHarness client, string user = "hero1", string name = "Hero")
        {
            client.Until(() => ClientHarness.Shown("LoginCanvas/LoginPanel/RegisterNavButton"), "the login screen");
            client.Click("LoginCanvas/LoginPanel/RegisterNavButton");
            client.Frames(2);
            client.Type("LoginCanvas/RegisterPanel/RegUsernameField", user);
            client.Type("LoginCanvas/RegisterPanel/RegPasswordField", "pass1234");
            client.Type("LoginCanvas/RegisterPanel/RegConfirmField", "pass1234");
            client.Click("LoginCanvas/RegisterPanel/SubmitRegButton");
            client.Until(() => ClientHarness.Shown("LoginCanvas/LoginPanel/LoginButton"), "the login panel after registering");
            client.Type("LoginCanvas/LoginPanel/UsernameField", user);
            client.Type("LoginCanvas/LoginPanel/PasswordField", "pass1234");
            client.Click("LoginCanvas/LoginPanel/LoginButton");
            const string channel = "LoginCanvas/ServerPanel/ChannelPanel/ChannelRows/ChannelButton1";
            client.Until(() => ClientHarness.Shown(channel), "the server list");
            client.Click(channel);
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/CreateButton"), "the character list");
            client.Click("LoginCanvas/CharacterListPanel/CreateButton");
            client.Until(() => ClientHarness.Shown(CharPanel + "SelectSchoolClassStep/ChoicePanel/Class0"), "the creation screen");
            foreach (string choice in new[] { "School0", "Gender0", "Class0" })
                client.Click(CharPanel + "SelectSchoolClassStep/ChoicePanel/" + choice);
            client.Click(CharPanel + "PrimaryButton");
            client.Until(() => ClientHarness.Shown(CharPanel + "SelectStyleStep/StylePanel/CharacterNameField"), "the style step");
            client.Type(CharPanel + "SelectStyleStep/StylePanel/CharacterNameField", name);
            client.Click(CharPanel + "PrimaryButton");
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/NamePlates/Plate0"), "the new character in the list");
            client.Click("LoginCanvas/CharacterListPanel/NamePlates/Plate0");
            client.Click("LoginCanvas/CharacterListPanel/StartButton");
            client.Until(() => ClientHarness.Shown("World/WorldCanvas/RanHudMobile/Vitals/HPText"), "the world HUD");
        }

        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        [Fact]
        public void StartingACharacterShowsTheWorldAndItsHud()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                client.Frames(3);
                Assert.Equal("142/142", TextAt("World/WorldCanvas/RanHudMobile/Vitals/HPText"));
                Assert.Equal("1", TextAt("World/WorldCanvas/RanHudMobile/LevelPlate/Text"));
                Assert.Equal("Hero", GameObject.Find("World/Player/Overhead/Name").GetComponent<TextMesh>().text);
                Assert.NotNull(PlayerMovement.LocalPlayer);
                Assert.Null(GameObject.Find("LoginCanvas"));
            }
        }
    }
}
