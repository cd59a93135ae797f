/*
 * Starts the client without a game server and checks the login canvas. Its fields and the network
 * components exist at start, and the language button swaps the screen between Thai and English
 * without leaving a second canvas behind.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Jobs 1 and 4: the start shows the login screen; the language switch rebuilds it.</summary>
    public class LoginScreenTests
    {
        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        [Fact]
        public void StartShowsTheLoginScreen()
        {
            using (var client = new ClientHarness(withServer: false))
            {
                client.Frames(2);
                foreach (string part in new[] { "UsernameField", "PasswordField", "RememberToggle", "LoginButton" })
                    Assert.True(ClientHarness.Shown("LoginCanvas/LoginPanel/" + part), part);
                Assert.NotNull(Object.FindAnyObjectByType<RanUnityClient.Network.NetworkManager>());
                Assert.NotNull(Object.FindAnyObjectByType<RanUnityClient.Network.PacketHandler>());
                Assert.NotNull(Object.FindAnyObjectByType<RanUnityClient.Network.HeartbeatHandler>());
            }
        }

        [Fact]
        public void LanguageButtonRebuildsTheScreenInTheChosenLanguage()
        {
            using (var client = new ClientHarness(withServer: false))
            {
                client.Frames(2);
                // The button's text shows the current language, Thai at start.
                Assert.Equal("TH", TextAt("LoginCanvas/LanguageButton/Text"));
                client.Click("LoginCanvas/LanguageButton");
                client.Frames(1);
                client.Click("LoginCanvas/LanguagePanel/EnglishButton");
                client.Frames(2);
                Assert.Equal("EN", TextAt("LoginCanvas/LanguageButton/Text"));
                // Rebuilding must replace the canvas rather than add one, so exactly one
                // LoginCanvas may exist.
                Assert.Single(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None), c => c.name == "LoginCanvas");

                client.Click("LoginCanvas/LanguageButton");
                client.Frames(1);
                client.Click("LoginCanvas/LanguagePanel/ThaiButton");
                client.Frames(2);
                Assert.Equal("TH", TextAt("LoginCanvas/LanguageButton/Text"));
            }
        }
    }
}
