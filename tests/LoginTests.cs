/*
 * Walks the login flow as a player would: register, log in, pick channel 1, create and delete
 * characters, enter the world, leave through the escape menu, and recover from a server stop. The
 * helpers chain in that order, and each ends by waiting for the screen the next step needs.
 * Restarted and Restart rebuild the server and the client on the same ports and PlayerPrefs file,
 * so that kept state can be checked. The rule tests check the name validator on its own and the
 * messages for the server's refusals.
 */
using System;
using System.Linq;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// Jobs 2, 3, 5, 6, 7, 29 and 32: register, log in, choose a server, create and delete a
    /// character, the escape menu and the reconnect, each from the Player's start; then the
    /// rules they rest on.
    /// </summary>
    public class LoginTests
    {
        /// <summary>
        /// Scene paths under the login canvas. Every test depends on these exact object names.
        /// </summary>
        const string Canvas = "LoginCanvas/";
        const string Login = Canvas + "LoginPanel/";
        const string Register = Canvas + "RegisterPanel/";
        const string Status = Canvas + "StatusText";
        const string List = Canvas + "CharacterListPanel/";
        const string StepOne = Canvas + "CharacterPanel/SelectSchoolClassStep/ChoicePanel/";
        const string NameField = Canvas + "CharacterPanel/SelectStyleStep/StylePanel/CharacterNameField";
        const string Primary = Canvas + "CharacterPanel/PrimaryButton";
        const string Dialog = Canvas + "ConfirmDialog/Box/";
        const string Pin = Canvas + "PinPanel/Numpad/Box/";
        /// <summary>
        /// The first channel button is the one every flow enters.
        /// </summary>
        const string Channel1 = Canvas + "ServerPanel/ChannelPanel/ChannelRows/ChannelButton1";

        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Gives an empty string when the status line is hidden, so an assert on a message also
        /// fails when no message is shown at all.
        /// </summary>
        static string StatusShown() => ClientHarness.Shown(Status) ? TextAt(Status) : string.Empty;

        /// <summary>
        /// Up to six plates are checked, and only the shown ones count. Of each plate's text only
        /// the first line, the character's name, is kept.
        /// </summary>
        static string[] Plates() =>
            Enumerable.Range(0, 6).Select(i => List + "NamePlates/Plate" + i).Where(ClientHarness.Shown)
                .Select(p => TextAt(p + "/Text").Split('\n')[0]).ToArray();

        /// <summary>The handshake is done once the server list has opened registration.</summary>
        static void Connected(ClientHarness client) =>
            client.Until(() => ClientHarness.Shown(Login + "RegisterNavButton"), "the version handshake");

        /// <summary>
        /// Fills and submits the register form. With an empty or mismatched confirm the client
        /// answers at once, so Job2 asserts straight after.
        /// </summary>
        static void RegisterAccount(ClientHarness client, string user, string pass, string confirm)
        {
            client.Click(Login + "RegisterNavButton");
            client.Type(Register + "RegUsernameField", user);
            client.Type(Register + "RegPasswordField", pass);
            client.Type(Register + "RegConfirmField", confirm);
            client.Click(Register + "SubmitRegButton");
        }

        static void LogIn(ClientHarness client, string user, string pass)
        {
            client.Type(Login + "UsernameField", user);
            client.Type(Login + "PasswordField", pass);
            client.Click(Login + "LoginButton");
        }

        /// <summary>From the start to the character list of channel 1, with a new account.</summary>
        static void ToCharacterList(ClientHarness client, string user)
        {
            Connected(client);
            // The account is put straight into the server's store with password pass1, so
            // registration is skipped.
            client.Server.Store.AddAccount(user, "pass1");
            LogIn(client, user, "pass1");
            client.Until(() => ClientHarness.Shown(Channel1), "the server list");
            client.Click(Channel1);
            // CountText shows only once the character list is up.
            client.Until(() => ClientHarness.Shown(List + "CountText"), "the character list");
        }

        /// <summary>
        /// classIcon picks the Class button on the first step. The first Primary moves to the style
        /// step, and the second submits the name.
        /// </summary>
        static void CreateCharacter(ClientHarness client, string name, int classIcon = 0)
        {
            client.Click(List + "CreateButton");
            // One frame lets the style step appear before the name field is typed into.
            client.Frames(1);
            client.Click(StepOne + "Class" + classIcon);
            client.Click(Primary);
            client.Frames(1);
            client.Type(NameField, name);
            client.Click(Primary);
        }

        static void CreateAndWaitForPlate(ClientHarness client, string name)
        {
            CreateCharacter(client, name);
            client.Until(() => Plates().Contains(name), name + " in the list");
        }

        /// <summary>
        /// Selects the first plate, confirms the delete, then presses one numpad key per character
        /// of pin. pin must therefore hold digits only, since each becomes a Key button name.
        /// </summary>
        static void DeleteFirst(ClientHarness client, string pin)
        {
            client.Click(List + "NamePlates/Plate0");
            client.Click(List + "DeleteButton");
            client.Click(Dialog + "OK");
            client.Frames(1);
            foreach (char digit in pin) client.Click(Pin + "Key" + digit);
            client.Click(Pin + "OkButton");
        }

        // ------------------------------------------------------------------ one per job

        [Fact]
        public void Job2_RegisterKeepsTheAccount_MismatchAndEmptyFieldsGiveTheClientsMessage()
        {
            using (var client = new ClientHarness())
            {
                Connected(client);
                // An empty confirm gives the client's fill-every-field message at once, which is
                // why the status is read without waiting.
                RegisterAccount(client, "alice", "pass1", "");
                Assert.Equal("กรุณากรอกข้อมูลให้ครบทุกช่อง", StatusShown());
                // Cancel returns to the login panel, and the next RegisterAccount opens the form
                // again.
                client.Click(Register + "CancelRegButton");
                RegisterAccount(client, "alice", "pass1", "pass2");
                Assert.Equal("รหัสผ่านและการยืนยันไม่ตรงกัน", StatusShown());
                // Neither failed attempt added an account to the store.
                Assert.Empty(client.Server.Store.Accounts);

                // Only the confirm is retyped, because the form keeps the name and password from
                // the attempt before.
                client.Type(Register + "RegConfirmField", "pass1");
                client.Click(Register + "SubmitRegButton");
                client.Until(() => ClientHarness.Shown(Login + "UsernameField"), "the login panel");
                Assert.Equal("สมัครสมาชิกสำเร็จ เข้าสู่ระบบได้เลย", StatusShown());
                Assert.Equal("pass1", client.Server.Store.Accounts["alice"].Password);
                // After success the login panel is prefilled with the new user name.
                Assert.Equal("alice", GameObject.Find(Login + "UsernameField").GetComponent<InputField>().text);
            }
        }

        [Fact]
        public void Job3_LogInShowsTheServerList_WrongPasswordAndEmptyFieldGiveTheClientsMessage_RememberIdKeepsTheName()
        {
            using (var client = new ClientHarness())
            {
                Connected(client);
                client.Server.Store.AddAccount("alice", "pass1");
                // An empty password is refused by the client itself, so the message is there at
                // once.
                LogIn(client, "alice", "");
                Assert.Equal("กรุณาใส่ไอดีและรหัสผ่าน", StatusShown());
                LogIn(client, "alice", "wrong");
                // The wrong-password message comes back from the server, so the test waits for it.
                client.Until(() => StatusShown() == "รหัสผ่านไม่ถูกต้อง", "the wrong-password message");

                // Turning Remember ID on before the good login is what lets the next start prefill
                // the name.
                client.Click(Login + "RememberToggle");
                LogIn(client, "alice", "pass1");
                client.Until(() => ClientHarness.Shown(Canvas + "ServerPanel"), "the server list");
                Assert.Equal("Gardevan", TextAt(Canvas + "ServerPanel/ServerList/ServerButton1/Text"));

                // The next start: the same PlayerPrefs file.
                Restart(client);
                client.Frames(2);
                Assert.Equal("alice", GameObject.Find(Login + "UsernameField").GetComponent<InputField>().text);
                Assert.True(GameObject.Find(Login + "RememberToggle").GetComponent<Toggle>().isOn);
            }
        }

        [Fact]
        public void Job5_ChoosingAServerShowsTheCharacterList()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                Assert.Empty(Plates());
                Assert.True(ClientHarness.Shown(List + "CreateButton"));
                // START stays disabled while the account has no character to pick.
                Assert.False(GameObject.Find(List + "StartButton").GetComponent<Button>().interactable);
                // The server records the channel that the session chose.
                Assert.NotNull(client.Server.Store.Accounts["alice"].Online.Channel);
            }
        }

        [Fact]
        public void Job6_CreateCharacterShowsItInTheList_ABadNameGivesTheClientsMessage()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                // A two-letter name is refused by the client with the 4-16 length message in the
                // dialog.
                CreateCharacter(client, "ab");
                client.Until(() => ClientHarness.Shown(Dialog + "Message"), "the bad-name message");
                Assert.Equal("ชื่อต้องยาว 4-16 ตัวอักษร", TextAt(Dialog + "Message"));
                client.Click(Dialog + "OK");

                // Back returns to the first step. There the second school, the third class and the
                // second gender are picked, which show on the stored character as School 2 and Sex
                // 1.
                client.Click(Canvas + "CharacterPanel/BackButton");
                client.Click(StepOne + "School2");
                client.Click(StepOne + "Class2");
                client.Click(StepOne + "Gender1");
                client.Click(Primary);
                client.Click(Canvas + "CharacterPanel/SelectStyleStep/StylePanel/FaceNext");
                client.Click(Canvas + "CharacterPanel/SelectStyleStep/StylePanel/HairNext");
                client.Type(NameField, "Hero1");
                client.Click(Primary);
                client.Until(() => Plates().Contains("Hero1"), "Hero1 in the list");

                GameServer.Character made = client.Server.Store.Accounts["alice"].Characters.Single();
                // The name, school and sex are compared in one tuple.
                Assert.Equal(("Hero1", 2, 1), (made.Name, made.School, made.Sex));
                Assert.Equal("สร้างตัวละครสำเร็จ", StatusShown());
            }
        }

        [Fact]
        public void Job7_DeleteWithThePinPadLeavesTheListWithoutIt()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                CreateAndWaitForPlate(client, "Hero1");
                // Two characters are made so that deleting the first leaves one, which the list
                // can show.
                CreateAndWaitForPlate(client, "Hero2");

                // The account has no PIN yet, and the one typed here is stored as its PIN, which
                // the assert below checks.
                DeleteFirst(client, "1234");
                // Plate0 held Hero1, the first character made, so only Hero2 may remain.
                client.Until(() => Plates().SequenceEqual(new[] { "Hero2" }), "the list without Hero1");
                GameServer.Account account = client.Server.Store.Accounts["alice"];
                Assert.Equal("1234", account.Pin);
                Assert.Equal(new[] { "Hero2" }, account.Characters.Select(c => c.Name));
            }
        }

        [Fact]
        public void Job29_EscapeMenuGoesBackToCharacterSelect_OrLogsOutToTheServerList()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                CreateAndWaitForPlate(client, "Hero1");
                EnterWorld(client);

                client.Click(HudMenu);
                // A tap on the menu's own title, where no button sits, leaves it open.
                client.Click(EscMenu + "Title");
                client.Frames(2);
                // Escape-menu buttons are named by their Thai label plus Btn.
                Assert.True(ClientHarness.Shown(EscMenu + "เลือกตัวละครBtn"));
                client.Click(EscMenu + "เลือกตัวละครBtn");
                client.Until(() => Plates().SequenceEqual(new[] { "Hero1" }), "the character list");
                // At character select the world root is gone, and the server no longer has a
                // character in the world.
                Assert.False(ClientHarness.Shown("World"));
                Assert.Null(client.Server.Store.Accounts["alice"].Online.InWorld);

                EnterWorld(client);
                // The current session is kept so the test can tell that choosing the server list
                // causes a new login, which replaces Online.
                GameServer.Session before = client.Server.Store.Accounts["alice"].Online;
                client.Click(HudMenu);
                client.Click(EscMenu + "เลือกเซิร์ฟเวอร์Btn");
                client.Until(() => ClientHarness.Shown(Channel1), "the server list");
                client.Until(() => client.Server.Store.Accounts["alice"].Online != before, "a new login");
                // Back from the server list goes to the login screen.
                client.Click(Canvas + "ServerBackButton");
                client.Until(() => ClientHarness.Shown(Login + "LoginButton"), "the login screen");
            }
        }

        [Fact]
        public void Job32_ServerRestartInTheWorld_TheClientReconnectsToTheSameCharacter()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                CreateAndWaitForPlate(client, "Hero1");
                EnterWorld(client);
                GameServer.Account account = client.Server.Store.Accounts["alice"];

                // A stop while in the world brings up the disconnect overlay with a retry button,
                // not the login page.
                client.Server.Stop();
                client.Until(() => ClientHarness.Shown(Overlay + "RetryBtn"), "the disconnect notice");
                // The new server is given the same account, so the retry logs back into the same
                // character.
                GameServer.Server again = Restarted(client.Server, account);
                try
                {
                    client.Click(Overlay + "RetryBtn");
                    // The overlay must be gone and the HUD menu shown before the character's name
                    // is checked on both ends.
                    client.Until(() => !ClientHarness.Shown("ConnectionWatch/DisconnectOverlay") && ClientHarness.Shown(HudMenu),
                        "the world again");
                    Assert.Equal("Hero1", GameSession.Name);
                    Assert.Equal("Hero1", again.Store.Accounts["alice"].Online.InWorld.Name);
                }
                finally
                {
                    // Stopped in finally so that a failed assert does not leave it holding the
                    // ports.
                    again.Stop();
                }
            }
        }

        const string HudMenu = "World/WorldCanvas/RanHudMobile/Button_menu";
        const string EscMenu = "World/WorldCanvas/RanEscMenu/Container/";
        const string Overlay = "ConnectionWatch/DisconnectOverlay/Box/";

        /// <summary>
        /// Starts the first plate's character and waits for the HUD menu button, which shows the
        /// world is up.
        /// </summary>
        static void EnterWorld(ClientHarness client)
        {
            client.Click(List + "NamePlates/Plate0");
            client.Click(List + "StartButton");
            client.Until(() => ClientHarness.Shown(HudMenu), "the world");
        }

        /// <summary>The server comes back on the same ports with the account it kept.</summary>
        static GameServer.Server Restarted(GameServer.Server stopped, GameServer.Account account)
        {
            // The new server is built from the stopped one's Options, so it keeps the same ports.
            // Only the one account is put into its store, and it brings its characters and PIN
            // with it.
            var again = new GameServer.Server(stopped.Options);
            again.Store.Accounts[account.Name] = account;
            again.Start();
            return again;
        }

        /// <summary>A second start of the client on the same PlayerPrefs file and server.</summary>
        static void Restart(ClientHarness client)
        {
            // The port is saved before the reset and set on the NetworkManager that the new boot
            // makes.
            int port = NetworkManager.Instance.serverPort;
            Engine.Reset();
            // Boots the client's three assemblies again, so a fresh client starts on the same
            // PlayerPrefs file.
            Engine.Boot(typeof(RanUnityClient.Boot.RanPcPatchInfo).Assembly,
                        typeof(RanVoice.VoiceBridge).Assembly,
                        typeof(NetworkManager).Assembly);
            NetworkManager.Instance.serverPort = port;
        }

        // ------------------------------------------------------------------ rules

        [Theory]
        [InlineData("", CharacterNameValidator.NameError.Empty)]
        [InlineData("abc", CharacterNameValidator.NameError.BadLength)]
        [InlineData("abcdefghijklmnopq", CharacterNameValidator.NameError.BadLength)]
        [InlineData("Hero_1", CharacterNameValidator.NameError.BadChar)]
        [InlineData("\u0E34abcd", CharacterNameValidator.NameError.ThaiForm)]
        [InlineData("\u0E40abcd", CharacterNameValidator.NameError.ThaiForm)]
        [InlineData("xgMx1", CharacterNameValidator.NameError.Reserved)]
        [InlineData("  Hero1  ", CharacterNameValidator.NameError.None)]
        [InlineData("\u0E01\u0E34\u0E48\u0E07\u0E44\u0E21\u0E49", CharacterNameValidator.NameError.None)]
        public void CharacterNameRules(string name, CharacterNameValidator.NameError expected)
        {
            // Each case names the one error Validate reports. abc and a 17-letter name break the
            // 4-16 length, the underscore is a refused character, and the two names led by a Thai
            // character fail the Thai-form check. Spaces around a valid name pass, and so does the
            // Thai name.
            Assert.Equal(expected, CharacterNameValidator.Validate(name, true));
        }

        [Fact]
        public void CreateAnswersTheServerRefusesGiveTheirMessages()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                CreateAndWaitForPlate(client, "Hero1");

                // HERO1 differs from Hero1 only in case, and the server still refuses it as a
                // duplicate.
                CreateCharacter(client, "HERO1");
                client.Until(() => ClientHarness.Shown(Dialog + "Message"), "the duplicate-name message");
                Assert.Equal("มีชื่อนี้อยู่แล้ว", TextAt(Dialog + "Message"));
                client.Click(Dialog + "OK");

                client.Click(Canvas + "CharacterPanel/BackButton");
                // Class4 is refused by the server for this account with the extreme-class message.
                client.Click(StepOne + "Class4");
                client.Click(Primary);
                client.Type(NameField, "Extreme1");
                client.Click(Primary);
                client.Until(() => ClientHarness.Shown(Dialog + "Message"), "the extreme-class message");
                Assert.Equal("สาย Extreme สร้างได้เมื่อบัญชีนี้มีตัวละครเลเวล 100 ขึ้นไปแล้ว", TextAt(Dialog + "Message"));
                // Neither refused request added a character.
                Assert.Single(client.Server.Store.Accounts["alice"].Characters);
            }
        }

        [Fact]
        public void AWrongPinKeepsTheCharacter()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                // The PIN is set directly in the store, so 9999 is wrong.
                client.Server.Store.Accounts["alice"].Pin = "1234";
                CreateAndWaitForPlate(client, "Hero1");
                DeleteFirst(client, "9999");
                client.Until(() => ClientHarness.Shown(Dialog + "Message"), "the wrong-PIN message");
                Assert.Equal("รหัส PIN ไม่ถูกต้อง", TextAt(Dialog + "Message"));
                Assert.Equal(new[] { "Hero1" }, Plates());
                Assert.Single(client.Server.Store.Accounts["alice"].Characters);
            }
        }

        [Fact]
        public void LoginAndRegisterRefusalsFromTheServerGiveTheirMessages()
        {
            using (var client = new ClientHarness())
            {
                Connected(client);
                client.Server.Store.AddAccount("alice", "pass1");
                LogIn(client, "nobody", "pass1");
                // An unknown ID gets the server's own message, hence the wait.
                client.Until(() => StatusShown() == "ไม่พบไอดีนี้", "the unknown-ID message");

                // ALICE is refused as taken even though alice was stored in lower case.
                RegisterAccount(client, "ALICE", "pass1", "pass1");
                client.Until(() => StatusShown() == "ไอดีนี้มีผู้ใช้แล้ว", "the taken-ID message");
                // a!ce breaks the client's ID rule, so the message shows without a request and is
                // asserted at once.
                client.Type(Register + "RegUsernameField", "a!ce");
                client.Click(Register + "SubmitRegButton");
                Assert.Equal("ไอดีต้องยาว 4-16 ตัว ใช้ได้เฉพาะ a-z, 0-9 และ _", StatusShown());
                Assert.Single(client.Server.Store.Accounts);
            }
        }

        [Fact]
        public void ADropOutsideTheWorldGoesBackToLogin_AndTheSameLoginWorksOnceTheServerIsBack()
        {
            using (var client = new ClientHarness())
            {
                ToCharacterList(client, "alice");
                GameServer.Account account = client.Server.Store.Accounts["alice"];
                // The stop comes before entering the world, and the client drops back to the login
                // page with a disconnect status.
                client.Server.Stop();
                client.Until(() => ClientHarness.Shown(Login + "LoginButton"), "the login page");
                Assert.Equal("การเชื่อมต่อกับเซิร์ฟเวอร์หลุด", StatusShown());

                GameServer.Server again = Restarted(client.Server, account);
                try
                {
                    LogIn(client, "alice", "pass1");
                    client.Until(() => ClientHarness.Shown(Channel1), "the server list after the restart");
                }
                finally
                {
                    again.Stop();
                }
            }
        }

        [Fact]
        public void RememberIdOffForgetsTheSavedName()
        {
            using (var client = new ClientHarness())
            {
                Connected(client);
                client.Server.Store.AddAccount("alice", "pass1");
                // The saved prefs claim Remember ID is on with an old name. Logging in with the
                // toggle off clears both, as the next start shows.
                PlayerPrefs.SetInt("Ran_RememberID", 1);
                PlayerPrefs.SetString("Ran_SavedUsername", "olduser");
                LogIn(client, "alice", "pass1");
                client.Until(() => ClientHarness.Shown(Canvas + "ServerPanel"), "the server list");

                Restart(client);
                client.Frames(2);
                // After the restart the name field is empty and the toggle is off.
                Assert.Equal("", GameObject.Find(Login + "UsernameField").GetComponent<InputField>().text);
                Assert.False(GameObject.Find(Login + "RememberToggle").GetComponent<Toggle>().isOn);
            }
        }
    }
}
