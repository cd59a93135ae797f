/*
 * Drives a running client end to end through its user interface, the way a user would. Shared
 * helpers register, log in, pick channel 1, create a character and start it. Each test then clicks
 * hierarchy paths, types and presses keys, and checks both what the scene shows and what the
 * in-process server records. ClientHarness holds one client and its server for a single test and
 * is disposed by the using block. Every read or write of server state is done under
 * client.Server.Gate. Tests that change process-wide settings put them back in finally blocks.
 */
using System;
using System.Linq;
using RanUnityClient.CharacterCreation;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Jobs 8, 9, 10, 28 and 33: entering the world, moving (and to another channel), fighting, options, the look of characters.</summary>
    public class WorldTests
    {
        /// <summary>
        /// These are GameObject.Find paths ending in a slash, so a child's name is simply appended.
        /// </summary>
        const string CharPanel = "LoginCanvas/CharacterPanel/";
        const string Hud = "World/WorldCanvas/RanHudMobile/";
        const string Options = "World/WorldCanvas/RanOptionWindow/";

        /// <summary>From the login screen to the world, as a user does: register, log in, pick channel 1,
        /// create a character of school 0, sex 0, class 0, select it and start. Returns once the HUD shows.</summary>
        internal static void EnterWorld(ClientHarness client, string user = "hero1", string name = "Hero",
                                        Action<GameServer.Character> outfit = null)
        {
            // ToStyleStep stops on the face, hair and name step, so the name typed next is the
            // last input before PrimaryButton creates the character.
            ToStyleStep(client, user);
            client.Type(CharPanel + "SelectStyleStep/StylePanel/CharacterNameField", name);
            client.Click(CharPanel + "PrimaryButton");
            // A freshly registered account has only this character, so Plate0 and Characters[0]
            // below refer to the same one.
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/NamePlates/Plate0"), "the new character in the list");
            // The outfit runs after creation but before the start, so the items are already in the
            // server's record when the world is entered; the lock keeps the edit from interleaving
            // with the server's own handling.
            if (outfit != null)
                lock (client.Server.Gate) outfit(client.Server.Store.Accounts[user].Characters[0]);
            client.Click("LoginCanvas/CharacterListPanel/NamePlates/Plate0");
            client.Click("LoginCanvas/CharacterListPanel/StartButton");
            // HPText appearing is the sign that the world scene and its HUD are up.
            client.Until(() => ClientHarness.Shown(Hud + "Vitals/HPText"), "the world HUD");
            // The camera settles behind the character, and the daily mission prompt that opens over
            // the world on entering (on the server's answer) is closed: the tests look at the world.
            const string prompt = "World/WorldCanvas/RanEventPromptWindow/Frame/Close";
            // The deadline is wall time, measured from here, so the wait also ends when frames run
            // fast.
            var until = DateTime.UtcNow.AddSeconds(1.5);
            // Always at least 60 frames; after that it keeps stepping only while the prompt is
            // hidden and 1.5 s have not passed. For example, if the prompt shows at frame 20 the
            // loop still runs to frame 60; if it is not shown by then, it continues until it shows
            // or time runs out.
            for (int i = 0; i < 60 || (!ClientHarness.Shown(prompt) && DateTime.UtcNow < until); i++)
            {
                // Sleep(1) makes each iteration take real time, so the 1.5 s limit can be reached
                // even when frames are quick.
                client.Frames(1);
                System.Threading.Thread.Sleep(1);
            }
            // The prompt may never arrive within the wait, so it is closed only if it shows.
            if (ClientHarness.Shown(prompt)) client.Click(prompt);
            client.Frames(2);
        }

        /// <summary>Registers the user (password pass1234) through the login screen's register panel; back on the login panel.</summary>
        internal static void Register(ClientHarness client, string user)
        {
            // The register button exists only on the login panel, so this also waits for the login
            // screen to load.
            client.Until(() => ClientHarness.Shown("LoginCanvas/LoginPanel/RegisterNavButton"), "the login screen");
            client.Click("LoginCanvas/LoginPanel/RegisterNavButton");
            client.Frames(2);
            client.Type("LoginCanvas/RegisterPanel/RegUsernameField", user);
            client.Type("LoginCanvas/RegisterPanel/RegPasswordField", "pass1234");
            client.Type("LoginCanvas/RegisterPanel/RegConfirmField", "pass1234");
            client.Click("LoginCanvas/RegisterPanel/SubmitRegButton");
            // Seeing LoginButton again means the register panel closed and the login panel is
            // back.
            client.Until(() => ClientHarness.Shown("LoginCanvas/LoginPanel/LoginButton"), "the login panel after registering");
        }

        /// <summary>Logs the user in (password pass1234) on the login panel and picks channel 1 of the server list.</summary>
        internal static void LogInToChannel1(ClientHarness client, string user)
        {
            client.Type("LoginCanvas/LoginPanel/UsernameField", user);
            client.Type("LoginCanvas/LoginPanel/PasswordField", "pass1234");
            client.Click("LoginCanvas/LoginPanel/LoginButton");
            // ChannelButton1 is the row for channel 1 in the server list.
            const string channel = "LoginCanvas/ServerPanel/ChannelPanel/ChannelRows/ChannelButton1";
            client.Until(() => ClientHarness.Shown(channel), "the server list");
            client.Click(channel);
        }

        /// <summary>Register, log in, pick channel 1, create: school 0, sex 0, class 0, up to the face, hair and name step.</summary>
        static void ToStyleStep(ClientHarness client, string user)
        {
            Register(client, user);
            LogInToChannel1(client, user);
            client.Until(() => ClientHarness.Shown("LoginCanvas/CharacterListPanel/CreateButton"), "the character list");
            client.Click("LoginCanvas/CharacterListPanel/CreateButton");
            client.Until(() => ClientHarness.Shown(CharPanel + "SelectSchoolClassStep/ChoicePanel/Class0"), "the creation screen");
            // School, sex and class are clicked in that order, all with choice 0.
            foreach (string choice in new[] { "School0", "Gender0", "Class0" })
                client.Click(CharPanel + "SelectSchoolClassStep/ChoicePanel/" + choice);
            client.Click(CharPanel + "PrimaryButton");
            client.Until(() => ClientHarness.Shown(CharPanel + "SelectStyleStep/StylePanel/CharacterNameField"), "the style step");
        }

        /// <summary>
        /// Throws if the path is not found (Find skips inactive objects) or has no Text, so callers
        /// check Shown first wherever the object may be absent.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path).GetComponent<Text>().text;

        /// <summary>
        /// Read live on each use; a Vector3 is a value type, so `start = Me` keeps a copy that
        /// later moves don't change.
        /// </summary>
        static Vector3 Me => PlayerMovement.LocalPlayer.transform.position;

        /// <summary>The server's record of the one character in the world.</summary>
        static GameServer.Character ServerSide(ClientHarness client)
        {
            // First throws if no session is in the world, so this is used only after EnterWorld.
            // C# lock is reentrant, so calling it while already holding Gate (as the fall test
            // does) does not block.
            lock (client.Server.Gate) return client.Server.Sessions.First(s => s.InWorld != null).InWorld;
        }

        /// <summary>The path of the mob of that crow id (its object is named Mob_&lt;gaeaId&gt;_crow&lt;id&gt;).</summary>
        internal static string MobPath(int crowId)
        {
            // Scans the direct children of World/Mobs in order and returns the first active one
            // whose name ends with _crow plus the id. With id 1, a name ending _crow1 matches but
            // one ending _crow11 does not. Inactive mobs are skipped.
            Transform mobs = GameObject.Find("World/Mobs").transform;
            for (int i = 0; i < mobs.childCount; i++)
                if (mobs.GetChild(i).name.EndsWith("_crow" + crowId, StringComparison.Ordinal) && mobs.GetChild(i).gameObject.activeSelf)
                    return "World/Mobs/" + mobs.GetChild(i).name;
            // Null when no active mob of that id exists.
            return null;
        }

        internal static void OpenOptions(ClientHarness client, string tab)
        {
            // The menu button opens the escape menu, whose options button opens the option window;
            // the tab is picked last, with two frames between steps for each window to appear.
            client.Click(Hud + "Button_menu");
            client.Frames(2);
            client.Click("World/WorldCanvas/RanEscMenu/Container/ตัวเลือกBtn");
            client.Frames(2);
            client.Click(Options + "TabRail/" + tab);
            client.Frames(2);
        }

        /// <summary>Holds the key for the given number of frames.</summary>
        internal static void Hold(ClientHarness client, KeyCode key, int frames)
        {
            // One press per frame for the given count. For example, 20 frames of W keep the key
            // down over 20 updates.
            for (int i = 0; i < frames; i++) { Engine.PressKey(key); client.Frames(1); }
        }

        // ------------------------------------------------------------------ job 8: enter the world

        [Fact]
        public void StartingACharacterShowsTheWorldAndItsHud()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                client.Frames(3);
                // A new school 0, class 0 character at level 1 enters with full HP of 142.
                Assert.Equal("142/142", TextAt(Hud + "Vitals/HPText"));
                Assert.Equal("1", TextAt(Hud + "LevelPlate/Text"));
                Assert.Equal("Hero", GameObject.Find("World/Player/Overhead/Name").GetComponent<TextMesh>().text);
                // Find returns null both for destroyed and for inactive objects, so this checks
                // that the login UI is no longer showing.
                Assert.Null(GameObject.Find("LoginCanvas"));
                // The mob's overhead name carries its level prefix.
                Assert.Equal("Lv.1 สไลม์", GameObject.Find(MobPath(1) + "/Overhead/Name").GetComponent<TextMesh>().text);
            }
        }

        // ------------------------------------------------------------------ job 9: move

        [Fact]
        public void AClickOnTheLargeMapWalksThereAndTheServerEchoesThePlace()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                Vector3 start = Me;
                client.Click(Hud + "Minimap");
                client.Frames(2);
                // The click on the large map's picture walks toward the map's centre.
                client.Click("World/WorldCanvas/RanLargeMapWindow/Frame/Body/Map/Picture");
                // More than 20 units of travel and a stop together mean the walk has finished, not
                // just begun.
                client.Until(() => (Me - start).magnitude > 20f && !PlayerMovement.LocalPlayer.IsPlayerMoving, "the walk to the map's centre");
                // The position reported back from the server must match the local one within 0.01,
                // which shows the server received the move.
                client.Until(() => PlayerStateReporter.HasServerPosition && (PlayerStateReporter.ServerPosition - Me).magnitude < 0.01f, "the echo");
                // Compared to two decimal places, to allow for float rounding across the network.
                Assert.Equal(Me.x, ServerSide(client).X, 2);
                // Takes the first direct HUD child whose Text contains " / " and checks that it no
                // longer reads "94 / 100", so the readout follows the move.
                Assert.NotEqual("94 / 100", GameObject.Find(Hud).transform.Cast<Transform>().Select(t => t.GetComponent<Text>()?.text).First(t => t != null && t.Contains(" / ")));
            }
        }

        [Fact]
        public void MovementKeysMoveOnlyInTheModernControlModeAndAGroundClickWalks()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                Vector3 start = Me;
                // In the default classic mode, W is held for 20 frames and the position must not
                // change.
                Hold(client, KeyCode.W, 20);
                Assert.Equal(start, Me);                       // classic: W A S D don't move

                // RanControlMode.Current is static and outlives this test, so the finally block
                // always puts back Classic.
                RanControlMode.Current = RanControlMode.Mode.Modern;
                try
                {
                    Hold(client, KeyCode.W, 20);
                    // In modern mode, W moves away from the camera, so z must increase by more
                    // than 5 over the same 20 frames.
                    Assert.True(Me.z - start.z > 5f, "W walks away from the camera: " + Me);
                }
                finally { RanControlMode.Current = RanControlMode.Mode.Classic; }

                // A click on the ground beside the player (on the camera's side, no mob between) walks there.
                Vector3 from = Me, target = from + new Vector3(0f, 0f, -60f);
                // The target 60 units toward the camera is projected to screen space so the mouse
                // press lands on that ground point.
                Engine.MoveMouse(Camera.main.WorldToScreenPoint(target));
                Engine.PressKey(KeyCode.Mouse0);
                client.Frames(3);
                // Movement must have begun within three frames of the press.
                Assert.True(PlayerMovement.LocalPlayer.IsPlayerMoving);
                client.Until(() => !PlayerMovement.LocalPlayer.IsPlayerMoving, "the walk");
                // 15 units of slack, since the walk may stop short of the exact point.
                Assert.True((Me - target).magnitude < 15f, "stands near the clicked point: " + Me);
            }
        }

        // ------------------------------------------------------------------ job 10: fight

        [Fact]
        public void ClickingAMobAttacksItUntilItDiesAndDrops()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                string mob = MobPath(1);
                client.Click(mob + "/Body");
                // Any damage number in the scene shows that a hit landed.
                client.Until(() => UnityEngine.Object.FindObjectsByType<RanDamageNumber>(FindObjectsSortMode.None).Length > 0, "a damage number");
                // The target bar text leaving 100.0% shows the mob losing HP; Shown comes first
                // because TextAt throws when the bar is hidden.
                client.Until(() => ClientHarness.Shown(Hud + "TargetBar/Track/Text") && TextAt(Hud + "TargetBar/Track/Text") != "100.0%", "the mob's HP falling");
                Assert.Equal("สไลม์", TextAt(Hud + "TargetBar/Text"));
                // The mob object disappears on death; the timeout is 15 seconds to cover the whole
                // fight.
                client.Until(() => !ClientHarness.Shown(mob), "the mob's death", 15f);
                client.Until(() => ClientHarness.Shown("World/GroundDrops/Drop1"), "the drop");
                Assert.Equal("ยาฟื้นพลังชีวิต (เล็ก)", GameObject.Find("World/GroundDrops/Drop1/Name").GetComponent<TextMesh>().text);
                // Killing the mob must have given experience.
                Assert.True(GameSession.Exp > 0);
            }
        }

        [Fact]
        public void ASkillOnTheBarHitsTheTarget()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                string mob = MobPath(2);
                client.Click(mob + "/Body");
                client.Frames(2);
                // PcSlot0 is the first skill slot; the mob was clicked two frames earlier so it is
                // the target when the skill fires.
                client.Click(Hud + "RanPcSkillBar/PcSlot0");
                // Passing requires the target's HP to fall, which shows the skill landed.
                client.Until(() => ClientHarness.Shown(Hud + "TargetBar/Track/Text") && TextAt(Hud + "TargetBar/Track/Text") != "100.0%", "the skill's damage", 15f);
            }
        }

        [Fact]
        public void TheMinimapsChannelListShowsTheServersChannelsAndMovesToThePickedOne()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                client.Click(Hud + "Minimap/Button_minimapchannel");
                const string list = Hud + "ChannelDropdown/Panel/";
                client.Until(() => ClientHarness.Shown(list + "Channel3"), "the channel list");
                // Texts returns every Text under the row in hierarchy order, here the name and
                // then the count; channel 1 shows 1/100 because this character is on it.
                Assert.Equal(new[] { "ชาแนล 1", "1/100" }, Texts(list + "Channel1"));
                Assert.Equal(new[] { "ชาแนล 3 (PK)", "0/100" }, Texts(list + "Channel3"));
                client.Click(list + "Channel2");
                // The switch reloads the world, so this waits up to 20 seconds for the channel
                // button to show again, reading CH2.
                client.Until(() => ClientHarness.Shown(Hud + "Minimap/Button_minimapchannel") && TextAt(Hud + "Minimap/Button_minimapchannel/Text") == "CH2",
                    "the world again on channel 2", 20f);
            }
        }

        /// <summary>
        /// Includes all nested Text components, in hierarchy order.
        /// </summary>
        static string[] Texts(string path) => GameObject.Find(path).GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        [Fact]
        public void FallingShowsTheReviveWindowAndReviveStandsUp()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                // With server HP at 1, the next hit received drops the character.
                lock (client.Server.Gate) ServerSide(client).Hp = 1;
                Engine.PressKey(KeyCode.F);                   // the attack key: the nearest mob is taken as the target
                client.Until(() => GameSession.IsDown, "the fall");
                const string window = "World/WorldCanvas/RanRebirthWindow/Frame/Body/";
                client.Until(() => ClientHarness.Shown(window + "Checkpoint"), "the revive window");
                client.Click(window + "Checkpoint");
                // Revive must clear the down state and restore HP to its maximum.
                client.Until(() => !GameSession.IsDown && GameSession.Hp == GameSession.MaxHp, "the revive");
                Assert.False(ClientHarness.Shown(window + "Checkpoint"));
            }
        }

        [Fact]
        public void AForcedWaitsMessageCountsTheSameSecondsAsItsBigNumber()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                // RESURRECT_INFO with only the forced wait (flag 16) of 5 seconds.
                lock (client.Server.Gate) client.Server.Sessions.First(s => s.InWorld != null).Send(GameServer.Msg.ResurrectInfo,
                    new GameServer.PacketWriter().I32(16).F32(0f).F32(5f).I64(0).I64(0).I64(0).I32(1));
                const string panel = "RanDeathOverlay/DeathCanvas/Panel/";
                client.Until(() => ClientHarness.Shown(panel + "Seconds"), "the death overlay");
                // Six checks, 45 frames apart, span the countdown; the spaces around the number
                // make it match as a whole word, so a "5" cannot pass inside "15".
                for (int i = 0; i < 6; i++)
                {
                    Assert.Contains(" " + TextAt(panel + "Seconds") + " ", TextAt(panel + "Message"));
                    client.Frames(45);
                }
            }
        }

        // ------------------------------------------------------------------ job 28: options

        [Fact]
        public void OptionsAreSavedAndApplied()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                OpenOptions(client, "จอภาพBtn");
                client.Click(Options + "ContentArea/DisplayPanel/Viewport/Body/ต่ำสุดBtn");
                client.Frames(2);
                // Default -1 makes a missing key fail the check instead of reading as preset 0.
                Assert.Equal((int)RanGraphicsOptions.Preset.Lowest, PlayerPrefs.GetInt(RanGraphicsOptions.PresetKey, -1));
                // The lowest preset caps the frame rate at 30.
                Assert.Equal(30, Application.targetFrameRate);

                client.Click(Options + "TabRail/การควบคุมBtn");
                client.Frames(2);
                try
                {
                    client.Click(Options + "ContentArea/ControlPanel/Viewport/Body/แบบโมเดิร์นBtn");
                    client.Frames(2);
                    Assert.False(RanControlMode.IsClassic);
                    // The saved value is 1 for modern; the default 0 would mean the key was never
                    // written.
                    Assert.Equal(1, PlayerPrefs.GetInt("Ran_ControlMode", 0));
                    // The key must also be in the prefs file under the harness folder, so it is
                    // written to disk and not only held in memory.
                    Assert.Contains("Ran_ControlMode", System.IO.File.ReadAllText(System.IO.Path.Combine(client.Folder, "prefs.txt")));
                }
                finally
                {
                    // The mode, and what Lowest turned down (the others' costumes, the effects), are kept in memory for the process.
                    RanControlMode.Current = RanControlMode.Mode.Classic;
                    // Puts back what the lowest preset turned down, so later tests start from the
                    // earlier settings.
                    RanGraphicsOptions.RestoreBefore();
                }
            }
        }
        // ------------------------------------------------------------------ job 33: the look of characters

        /// <summary>The aura costume (items.json 901/0: its wearing file has two effects in char-effects.json) and the wooden sword (1/0).</summary>
        const int CostumeMid = 901, SwordMid = 1;

        /// <summary>
        /// Returns the first piece tag under the body with that stem, or null when the body does
        /// not wear it.
        /// </summary>
        static RanPieceTag PieceOf(GameObject body, string stem) =>
            body.GetComponentsInChildren<RanPieceTag>().FirstOrDefault(t => t.Stem == stem);

        [Fact]
        public void ACostumePutOnFromTheBagDressesTheOwnCharacterWithItsEffect()
        {
            using (var client = new ClientHarness())
            {
                // The costume is placed in bag cell 2 on the server before the world is entered.
                EnterWorld(client, outfit: c => c.Items.Add(new GameServer.Item { Cell = 2, Mid = CostumeMid, Guid = 9010 }));
                GameObject me = GameObject.Find("World/Player");
                // Not worn yet; only the bag holds it.
                Assert.Null(PieceOf(me, "Costume_m_01"));
                EquipWindowTests.UseCell(client, 2, "Fashion");
                client.Until(() => PieceOf(me, "Costume_m_01") != null, "the costume on the own character");
                // The look (PLAYER_APPEARANCE) follows the costumes' state and dresses the body again: its effects stay once.
                for (var until = DateTime.UtcNow.AddSeconds(0.5); DateTime.UtcNow < until; System.Threading.Thread.Sleep(1)) client.Frames(1);
                // After half a second of frames, during which the appearance message dresses the
                // body again, the CharFX children are listed by name. The count must be above zero
                // and have no repeats, so redressing did not add the effects twice.
                // Engine.Tree("World/Player") is the failure message.
                Transform fx = GameObject.Find("World/Player/CharFX").transform;
                var effects = Enumerable.Range(0, fx.childCount).Select(i => fx.GetChild(i).name).ToList();
                Assert.True(effects.Count > 0 && effects.Distinct().Count() == effects.Count, Engine.Tree("World/Player"));
            }
        }

        [Fact]
        public void AnotherPlayersSwordAndCostumePutOnInPlayAreDressedIntoTheirSlots()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                var sword = new GameServer.Item { Cell = 0, Mid = SwordMid, Count = 1 };
                var costume = new GameServer.Item { Cell = 1, Mid = CostumeMid, Count = 1 };
                // Seeds another character holding the sword and the costume; MapId is set to 1
                // under the lock before it enters.
                GameServer.Character c = GroupPlayer.Seed(client.Server, "Rival", 0, sword, costume);
                lock (client.Server.Gate) c.MapId = 1;
                // Disposing the GroupPlayer at the end of the using block ends the other player's
                // session.
                using (GroupPlayer other = GroupPlayer.Enter(client.Server, c))
                {
                    string path = "World/RemotePlayer_" + c.ChaNum + "_Rival";
                    client.Until(() => ClientHarness.Shown(path), "the other player");
                    GameObject rival = GameObject.Find(path);
                    // The other player equips the sword and then wears the costume, both named by
                    // their item GUIDs.
                    other.Send(GameServer.Msg.EquipItem, new GameServer.PacketWriter().I32(SwordMid).I32(0).I32(-1).I64(sword.Guid));
                    other.Send(GameServer.Msg.FashionWear, new GameServer.PacketWriter().I32(CostumeMid).I32(0).I64(costume.Guid));
                    // The client's effect state of that body holds what it was dressed in, slot by slot.
                    RanCharEffectState dressed = null;
                    // dressed is assigned inside the lambda, so once Until passes it holds a
                    // non-null component with the sword as its weapon.
                    client.Until(() => PieceOf(rival, "Costume_m_01") != null && (dressed = rival.GetComponent<RanCharEffectState>())?.WeaponMid == SwordMid,
                        "the other player's sword and costume");
                    Assert.Equal(CostumeMid, dressed.UpperMid);
                    // Nothing was put on the head, so its slot stays 0.
                    Assert.Equal(0, dressed.HeadMid);
                    Assert.True(rival.transform.Find("CharFX").childCount > 0, Engine.Tree(path));
                }
            }
        }

        [Fact]
        public void AnotherPlayerWhoMountsKeepsTheBeltHeWears()
        {
            using (var client = new ClientHarness())
            {
                EnterWorld(client);
                // The belt is already worn, in slot 14 and not in the bag (Cell -1), and the bike
                // in slot 11.
                var belt = new GameServer.Item { Slot = 14, Cell = -1, Mid = 3, Sid = 0, Count = 1 };
                var bike = new GameServer.Item { Slot = 11, Cell = -1, Mid = 41, Sid = 1, Count = 1 };
                GameServer.Character c = GroupPlayer.Seed(client.Server, "Rival", 0, belt, bike);
                lock (client.Server.Gate)
                {
                    c.MapId = 1;
                    // The vehicle state uses the bike's GUID, so the server has a vehicle to
                    // activate; Full is 400.
                    c.Vehicles.Add(new GameServer.VehicleState { Guid = bike.Guid, Full = 400 });
                }
                using (GroupPlayer other = GroupPlayer.Enter(client.Server, c))
                {
                    string path = "World/RemotePlayer_" + c.ChaNum + "_Rival";
                    client.Until(() => ClientHarness.Shown(path), "the other player");
                    RemotePlayer body = GameObject.Find(path).GetComponent<RemotePlayer>();
                    // Reads the private wornBeltMid by reflection; if that field is renamed,
                    // GetField returns null and the test fails at run time.
                    var worn = typeof(RemotePlayer).GetField("wornBeltMid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    client.Until(() => (int)worn.GetValue(body) == belt.Mid, "the other player's belt");
                    // A U8 of 1 asks the server to activate the vehicle.
                    other.Send(GameServer.Msg.VehicleActiveReq, new GameServer.PacketWriter().U8(1));
                    client.Until(() => RanVehicleClient.RemoteOf(c.ChaNum).Riding, "the other player riding");
                    // Ten more frames after riding starts give any redress time to run before the
                    // belt is checked again.
                    client.Frames(10);
                    Assert.Equal(belt.Mid, (int)worn.GetValue(body));
                }
            }
        }
        [Fact]
        public void TheCreationPreviewWearsTheChosenFaceAndHair()
        {
            using (var client = new ClientHarness())
            {
                // Stops on the style step, so the preview model is up without creating a
                // character.
                ToStyleStep(client, "hero1");
                const string style = CharPanel + "SelectStyleStep/StylePanel/";
                // First throws if no piece carries that label, so the model must have a face and a
                // hair piece.
                string Stem(string label) => GameObject.Find("CharacterPreviewScene/PreviewModel")
                    .GetComponentsInChildren<RanPieceTag>().First(t => t.Label == label).Stem;
                Assert.Equal("Face_m_00", Stem("Face"));
                Assert.Equal("Hair_m_00", Stem("Hair"));
                client.Click(style + "FaceNext");
                client.Click(style + "HairNext");
                client.Click(style + "HairNext");
                // One FaceNext moves face 00 to 01 and two HairNext move hair 00 to 02.
                client.Until(() => Stem("Face") == "Face_m_01" && Stem("Hair") == "Hair_m_02", "the new face and hair on the preview");
                // The hair counter is shown starting at 1, so hair 02 reads as 3.
                Assert.Equal("3", TextAt(style + "HairValue"));
            }
        }
    }
}
