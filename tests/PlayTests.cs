/*
 * Tests play features in two ways: pure rule checks on client classes (cooldowns, weapon and
 * learning rules, auto-sell, quest state) that need no server, and end-to-end runs. Some
 * end-to-end tests start a bare GameServer.Server and talk to it only through GroupPlayer
 * connections made by Second, sending bodies built with Writer or PacketWriter and reading replies
 * field by field with PacketReader. Others run the whole client in a ClientHarness and drive it
 * through scene paths under Canvas and Hud, with a GroupPlayer as the other side. Server objects
 * are read or changed only under server.Gate. Some client classes hold process-wide state, so
 * tests clear it before they end.
 */
using System;
using System.IO;
using System.Linq;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine.StandIn;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>Jobs 11, 22, 24, 25 and 31: skills, quests, PvP and wars, rankings and titles, bot and auto-sell.</summary>
    public class PlayTests
    {
        /// <summary>
        /// The second player of the two-player jobs (<see cref="GroupPlayer"/>): a character of an account of
        /// its own, on the start map near the first school's spawn, in the world on channel 1 of world 1.
        /// </summary>
        internal static GroupPlayer Second(GameServer.Server server, string name, int level = 10)
        {
            // The character is seeded first, then placed under Gate before Enter, so it enters the
            // world at level, map and position set here.
            GameServer.Character c = GroupPlayer.Seed(server, name, 0);
            lock (server.Gate)
            {
                c.Level = level;
                c.MapId = 1;
                c.X = -40f;
                c.Z = 10f;
            }
            return GroupPlayer.Enter(server, c);
        }

        /// <summary>CONFRONT_REQ as the client writes it: type, target, bound 1, recover 65535, two ratios.</summary>
        static GameServer.PacketWriter Confront(int type, int target) =>
            new GameServer.PacketWriter().I32(type).I32(target).U8(1).U16(65535).F32(0f).F32(0f);

        /// <summary>
        /// Writes each value as an I32 in order; called with no values it gives an empty body, as
        /// for CtfExit and LsLeaveReq.
        /// </summary>
        static GameServer.PacketWriter Writer(params int[] values)
        {
            var w = new GameServer.PacketWriter();
            foreach (int v in values) w.I32(v);
            return w;
        }

        /// <summary>The int at this index (counted in ints) of a packet of ints.</summary>
        static int IntAt(GameServer.PacketReader r, int index)
        {
            // Reads and drops the ints before index, so IntAt(r, 1) skips one int and returns the
            // second; the reader is left past the value read.
            for (int i = 0; i < index; i++) r.I32();
            return r.I32();
        }

        /// <summary>
        /// Concatenates each int's BitConverter bytes in the platform's byte order; Ints(1, 0)
        /// gives 8 bytes, Ints(1) gives 4.
        /// </summary>
        static byte[] Ints(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        // ------------------------------------------------------------------ job 24: duel

        /// <summary>On the field, a sparring map, the player menu's Duel asks Bravo; his yes starts the fight, and Hero's give-up loses it.</summary>
        [Fact]
        public void ADuelOfferedFromThePlayerMenuIsFoughtAndGivenUp()
        {
            using (var client = new ClientHarness())
            {
                // Hero is placed on map 2 at (0, -350) and Bravo below at (20, -350), close enough
                // for Bravo's body to be in sight and tappable.
                WorldTests.EnterWorld(client, outfit: c => { c.MapId = 2; c.X = 0f; c.Z = -350f; });
                GameServer.Character b = GroupPlayer.Seed(client.Server, "Bravo", 0);
                lock (client.Server.Gate) { b.MapId = 2; b.X = 20f; b.Z = -350f; }
                using (GroupPlayer bravo = GroupPlayer.Enter(client.Server, b))
                {
                    // Remote players are named by ChaNum and name; their Hit child is what takes
                    // the tap.
                    string body = "World/RemotePlayer_" + b.ChaNum + "_Bravo/Hit";
                    client.Until(() => ClientHarness.Shown(body), "Bravo in sight");
                    client.Click(body);
                    client.Until(() => ClientHarness.Shown(Canvas + "RanPlayerTapWindow/Frame/Body/Duel"), "the menu's duel");
                    client.Click(Canvas + "RanPlayerTapWindow/Frame/Body/Duel");
                    // The invitation Bravo receives carries Hero's ChaNum as its second int,
                    // showing the request came from the menu's Duel.
                    Assert.Equal(GameSession.ChaNum, IntAt(bravo.Next(GameServer.Msg.ConfrontTar), 1));
                    bravo.Send(GameServer.Msg.ConfrontAns, Writer(1, GameSession.ChaNum, 1));
                    // The fight can take some seconds to begin, hence the 10-second wait.
                    client.Until(() => RanPvpClient.DuelFighting && ClientHarness.Shown(Canvas + "DuelBanner/Surrender"), "the fight", 10f);
                    client.Click(Canvas + "DuelBanner/Surrender");
                    // Hero gave up, so the ConfrontEnd sent to Bravo carries EndWin.
                    Assert.Equal(RanPvpClient.EndWin, bravo.Next(GameServer.Msg.ConfrontEnd).I32());
                    client.Until(() => TextAt(Canvas + "DuelBanner/Big") == "LOSE", "the lost duel on the banner");
                    // The own duel's end is told once: the winner's line to the map is not shown to its duelists.
                    OpenSystemTab(client);
                    // The duel's own line must reach the system tab's first log segment, the only
                    // one SystemLog reads.
                    client.Until(() => SystemLog().Contains("คุณแพ้การดวลกับ Bravo"), "the duel's end line");
                    Assert.DoesNotContain("Bravo: WIN", SystemLog());
                }
            }
        }

        // ------------------------------------------------------------------ job 24: PK mode, CTF, war results

        [Fact]
        public void PkModeOnlyOnAPkChannelAndCtfQueueStartsARoundWithBothTeams()
        {
            // A server of its own on free ports with no data path, since these checks use no
            // client; it is stopped in finally whatever fails.
            var server = new GameServer.Server(new GameServer.Options { Port = ClientHarness.FreePort(), HttpPort = ClientHarness.FreePort(), DataPath = null });
            server.Start();
            try
            {
                // Both players are disposed by using before the finally stops the server.
                using (GroupPlayer a = Second(server, "Alpha"), b = Second(server, "Bravo"))
                {
                    // Channel 1 is no PK channel: reason 4, still off.
                    a.Send(GameServer.Msg.PkModeReq, new GameServer.PacketWriter().U8(1).U8(0));
                    GameServer.PacketReader pk = a.Next(GameServer.Msg.PkModeFb);
                    Assert.Equal(0, pk.U8());
                    Assert.Equal(4, pk.I32());

                    a.Send(GameServer.Msg.CtfQueueReq, new GameServer.PacketWriter().U8(1));
                    GameServer.PacketReader q = a.Next(GameServer.Msg.CtfQueueFb);
                    // The first to queue is told a count of 1 and -1 in the last int; the second
                    // is told 2 and a positive value, once both are waiting.
                    Assert.Equal(1, q.U8());
                    Assert.Equal(1, q.I32());
                    Assert.Equal(-1, q.I32());
                    b.Send(GameServer.Msg.CtfQueueReq, new GameServer.PacketWriter().U8(1));
                    q = b.Next(GameServer.Msg.CtfQueueFb);
                    q.U8();
                    Assert.Equal(2, q.I32());
                    Assert.True(q.I32() > 0);

                    // Alpha waits up to 15 seconds for the round to start; Bravo's join is sent at
                    // the same time, so 2 seconds is enough for it. The two team bytes must
                    // differ.
                    byte ja = a.Next(GameServer.Msg.CtfJoined, 15f).U8(), jb = b.Next(GameServer.Msg.CtfJoined, 2f).U8();
                    Assert.NotEqual(ja, jb);

                    // Leaving the field ends the round for the side left alone.
                    b.Send(GameServer.Msg.CtfExit, Writer());
                    // The result Alpha receives carries Alpha's own team byte, so the side left on
                    // the field wins.
                    Assert.Equal(ja, a.Next(GameServer.Msg.CtfResult).U8());

                    // No school war was held: the result window is told there is none.
                    a.Send(GameServer.Msg.WarResultReq, new GameServer.PacketWriter().U8(1));
                    GameServer.PacketReader war = a.Next(GameServer.Msg.WarResult);
                    Assert.Equal(1, war.U8());
                    Assert.Equal(0, war.U8());
                }
            }
            finally { server.Stop(); }
        }

        /// <summary>LS_BOARD's head: byte stage, int secs, round, byte final, group, groups, int size, advance, rank, score, kills, deaths.</summary>
        static (int Stage, int Round, int Final, int Size, int Rank, int Score, int Kills, int Deaths) LsBoard(GameServer.PacketReader r)
        {
            // Fields the tests don't check (secs, group, groups, advance) are read and dropped,
            // since the reader must pass them to reach the later ones.
            int stage = r.U8();
            r.I32();
            int round = r.I32(), final = r.U8();
            r.U8();
            r.U8();
            int size = r.I32();
            r.I32();
            return (stage, round, final, size, r.I32(), r.I32(), r.I32(), r.I32());
        }

        /// <summary>The next board of a last survivor round in its fight stage with this many deaths (and at least these kills) for its reader.</summary>
        static (int Stage, int Round, int Final, int Size, int Rank, int Score, int Kills, int Deaths) LsFightBoard(GroupPlayer p, int deaths = 0, int kills = 0) =>
            LsBoard(p.Next(GameServer.Msg.LsBoard, x =>
            {
                // Boards that don't match are passed over: only one in stage 2 with exactly these
                // deaths and at least these kills is returned, so an earlier board from before the
                // blow can't satisfy a check made after it.
                var board = LsBoard(x);
                return board.Stage == 2 && board.Deaths == deaths && board.Kills >= kills;
            }));

        [Fact]
        public void LastSurvivorRoundStartsFromTheSignUpsCountsKillsAndTheLastStandingWins()
        {
            // A long sign-up time with a cap of 2 makes the second sign-up fill the round, and a
            // countdown of 0 lets its fight begin at once.
            var server = new GameServer.Server(new GameServer.Options
            {
                Port = ClientHarness.FreePort(), HttpPort = ClientHarness.FreePort(), DataPath = null, LsSignupSeconds = 600, LsCap = 2, LsCountdownSeconds = 0,
            });
            server.Start();
            try
            {
                using (GroupPlayer a = Second(server, "Alpha", level: 50), b = Second(server, "Bravo", level: 50))
                {
                    a.Send(GameServer.Msg.LsRegisterReq, new GameServer.PacketWriter().U8(1));
                    Assert.Equal(1, a.Next(GameServer.Msg.LsRegisterFb).U8());
                    b.Send(GameServer.Msg.LsRegisterReq, new GameServer.PacketWriter().U8(1));
                    Assert.Equal(1, b.Next(GameServer.Msg.LsRegisterFb).U8());

                    // Two sign-ups fill it: a final of two, fought inside a zone round them.
                    var board = LsFightBoard(a);
                    // Round 1, a final, and two fighters.
                    Assert.Equal((1, 1, 2), (board.Round, board.Final, board.Size));
                    Assert.Equal(1, a.Next(GameServer.Msg.LsZone).U8());

                    // Alpha fells Bravo: 3 points to one, -1 to the other, who rises and stays in.
                    lock (server.Gate) b.Character.Hp = 1;
                    // The Attack body is the target's ChaNum followed by two zero ints.
                    a.Send(GameServer.Msg.Attack, Writer(b.Character.ChaNum, 0, 0));
                    board = LsFightBoard(b, deaths: 1);
                    // Bravo's board after the death ranks him 2 with -1.
                    Assert.Equal((2, -1), (board.Rank, board.Score));
                    board = LsFightBoard(a, kills: 1);
                    Assert.Equal((1, 3), (board.Rank, board.Score));       // a kill's 3

                    // Bravo leaves: out in second place, and Alpha, the last one standing, wins the final.
                    b.Send(GameServer.Msg.LsLeaveReq, Writer());
                    GameServer.PacketReader lost = b.Next(GameServer.Msg.LsResult), won = a.Next(GameServer.Msg.LsResult);
                    // Bravo's result: second place, with 2 in its int.
                    Assert.Equal((2, 2), ((int)lost.U8(), lost.I32()));
                    // Alpha's result: a byte of 3 followed by the ints 1, 3 and 2.
                    Assert.Equal((3, 1, 3, 2), ((int)won.U8(), won.I32(), won.I32(), won.I32()));
                }
            }
            finally { server.Stop(); }
        }

        // ------------------------------------------------------------------ job 25: rank titles

        [Fact]
        public void TopLevelHoldsATitleAndWearsItForEveryoneToSee()
        {
            var server = new GameServer.Server(new GameServer.Options { Port = ClientHarness.FreePort(), HttpPort = ClientHarness.FreePort(), DataPath = null });
            server.Start();
            try
            {
                // Alpha at level 30 leads the level board, which Bravo at 12 is also on.
                using (GroupPlayer a = Second(server, "Alpha", level: 30), b = Second(server, "Bravo", level: 12))
                {
                    a.Send(GameServer.Msg.RankTitleMineReq, Writer());
                    GameServer.PacketReader mine = a.Next(GameServer.Msg.RankTitleMine);
                    Assert.Equal(1, mine.U8());
                    Assert.Equal(1 | 2, mine.U8());                      // open, automatic
                    Assert.Equal(string.Empty, mine.Str());              // nothing worn
                    Assert.Equal(1, mine.U16());                         // one title: the level board
                    Assert.Equal("level", mine.Str());

                    a.Send(GameServer.Msg.RankTitleWear, new GameServer.PacketWriter().Str("level"));
                    mine = a.Next(GameServer.Msg.RankTitleMine);
                    mine.U8();
                    Assert.Equal(1, mine.U8());                          // worn by hand now
                    // Bravo, who sent nothing, still receives the full title roster once Alpha
                    // wears one; its first entry is Alpha's ChaNum.
                    GameServer.PacketReader roster = b.Next(GameServer.Msg.RankTitleFull);
                    roster.U16();
                    Assert.Equal(2, roster.U16());                       // both rank on the level board
                    Assert.Equal(a.Character.ChaNum, roster.I32());

                    // A title it doesn't hold is not worn.
                    a.Send(GameServer.Msg.RankTitleWear, new GameServer.PacketWriter().Str("rich"));
                    // Wearing a title not held still answers with Alpha's titles, and the checked
                    // byte stays at 1.
                    mine = a.Next(GameServer.Msg.RankTitleMine);
                    mine.U8();
                    Assert.Equal(1, mine.U8());
                }
            }
            finally { server.Stop(); }
        }

        // ------------------------------------------------------------------ rules: skills

        [Fact]
        public void CooldownRunsOutAndServerCorrectionsReplaceIt()
        {
            // The skill tables are loaded by the client and read with no server; the cooldowns are
            // cleared first since they are process-wide.
            RanSkillTable.Skill strike = RanSkillTable.Get(0, 0);
            Assert.NotNull(strike);
            RanSkillCooldowns.Clear();
            // Starting the strike at level 1 gives about 3 seconds.
            RanSkillCooldowns.Begin(strike, 1);
            Assert.False(RanSkillCooldowns.IsReady(0, 0));
            Assert.InRange(RanSkillCooldowns.Remaining(0, 0), 2.9f, 3.001f);    // (end - now) on a float clock past 0 may round up
            // A server correction replaces the remaining time (3 seconds down to 1) while the full
            // sweep length stays at 3 seconds.
            RanSkillCooldowns.Resync(0, 0, 1f);
            Assert.InRange(RanSkillCooldowns.Remaining(0, 0), 0.9f, 1.001f);
            Assert.Equal(3f, RanSkillCooldowns.SweepLengthOf(strike, 1));
            // A correction of 0 makes the skill ready at once.
            RanSkillCooldowns.Resync(0, 0, 0f);
            Assert.True(RanSkillCooldowns.IsReady(0, 0));
            // A skill without a delay never cools down.
            RanSkillCooldowns.Begin(RanSkillTable.Get(0, 2), 1);
            // Skill 0/2 has no delay, so Begin leaves it ready.
            Assert.True(RanSkillCooldowns.IsReady(0, 2));
        }

        [Fact]
        public void SwordSkillsNeedASwordInHandAndLearningNeedsLevelAndPoints()
        {
            RanSkillTable.Skill strike = RanSkillTable.Get(0, 0), guard = RanSkillTable.Get(0, 2);
            // Check answers with the hand that fails the skill's demand: the strike with an empty
            // right hand answers Right, and with a sword there it answers None.
            Assert.Equal(RanSkillWeaponRule.Hand.Right, RanSkillWeaponRule.Check(strike.UseLeftItem, strike.UseRightItem, false,
                RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.Fighter_M));
            Assert.Equal(RanSkillWeaponRule.Hand.None, RanSkillWeaponRule.Check(strike.UseLeftItem, strike.UseRightItem, false,
                RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.ItemSword, RanSkillWeaponRule.Fighter_M));
            // The guard makes no demand that empty hands miss, so it answers None.
            Assert.Equal(RanSkillWeaponRule.Hand.None, RanSkillWeaponRule.Check(guard.UseLeftItem, guard.UseRightItem, false,
                RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.Fighter_M));
            // The buff 14/3 asks for no weapon in either hand: empty hands pass, a sword does not.
            RanSkillTable.Skill buff = RanSkillTable.Get(14, 3);
            Assert.Equal(RanSkillWeaponRule.Hand.None, RanSkillWeaponRule.Check(buff.UseLeftItem, buff.UseRightItem, false,
                RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.Fighter_M));
            Assert.Equal(RanSkillWeaponRule.Hand.Right, RanSkillWeaponRule.Check(buff.UseLeftItem, buff.UseRightItem, false,
                RanSkillWeaponRule.HandEmpty, RanSkillWeaponRule.ItemSword, RanSkillWeaponRule.Fighter_M));

            // The learning check reads the session's character and vitals, so both are set before
            // CheckNext.
            GameSession.SetCharacter(1, "Learner", 0, 0, 0, 0, 4);
            GameSession.SetVitals(100, 100, 50, 50, 50, 50, 1, 1, 1, 1, 1, 1, 0, 1, 0, 0, 0);
            // From (0, 0, 0), raising the second argument to 1 yields Points, the first to 1
            // yields Level, and 9 in the first yields Max.
            Assert.Equal(RanSkillLearn.Check.Ok, RanSkillLearn.CheckNext(strike, 0, 0, 0, out _));
            Assert.Equal(RanSkillLearn.Check.Points, RanSkillLearn.CheckNext(strike, 0, 1, 0, out _));
            Assert.Equal(RanSkillLearn.Check.Level, RanSkillLearn.CheckNext(strike, 1, 0, 0, out _));
            Assert.Equal(RanSkillLearn.Check.Max, RanSkillLearn.CheckNext(strike, 9, 0, 0, out _));
        }

        // ------------------------------------------------------------------ rules: auto-sell

        [Fact]
        public void AutoSellSellsOnlyWhatTheRulesLetGo()
        {
            // Potions start unsold; weapons are off by default, which the first check shows.
            var settings = new RanAutoSellRules.Settings { SellPotions = false };
            RanItemTable.Item sword = RanItemTable.Get(1, 0), ironSword = RanItemTable.Get(1, 1), potion = RanItemTable.Get(5, 0), box = RanItemTable.Get(10, 0);
            // The first argument of -1 makes the sword a bag item; 5 there, as below, makes it
            // worn.
            var bagSword = new GameSession.OwnedItem(-1, 1, 0, 1);

            // With weapons off, the reason is KeepWeaponOff; turning them on lets the same bag
            // sword be sold.
            Assert.False(RanAutoSellRules.ShouldSell(bagSword, sword, settings, out var why));
            Assert.Equal(RanAutoSellRules.Reason.KeepWeaponOff, why);
            settings.SellWeapons = true;
            Assert.True(RanAutoSellRules.ShouldSell(bagSword, sword, settings, out why));
            // A worn sword is kept even with weapons on.
            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(5, 1, 0, 1), sword, settings, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepWorn, why);
            settings.KeepLevelMin = 1;
            // With KeepLevelMin at 1, an item whose third argument is 1 is kept for its level.
            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(-1, 1, 1, 1), ironSword, settings, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepItemLevel, why);

            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(-1, 5, 0, 3), potion, settings, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepGroupOff, why);
            settings.SellPotions = true;
            // Listing (5, 0) as a bot supply keeps that potion even with potions on.
            settings.Supplies = new[] { (5, 0) };
            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(-1, 5, 0, 3), potion, settings, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepBotSupply, why);
            // Item (10, 0) carries a no-sale flag, which keeps it whatever the settings.
            Assert.False(RanAutoSellRules.ShouldSell(new GameSession.OwnedItem(-1, 10, 0, 1), box, settings, out why));
            Assert.Equal(RanAutoSellRules.Reason.KeepNoSaleFlag, why);
        }

        // ------------------------------------------------------------------ rules: quest state

        [Fact]
        public void QuestStateFollowsTheServersStartProgressAndGiveUp()
        {
            // The tracked quests are saved to PlayerPrefs: keep them in a file of this test's own.
            string prefs = Path.Combine(Path.GetTempPath(), "ran-quest-" + Guid.NewGuid().ToString("N") + ".txt");
            // The client reads this variable for its prefs file; Engine.Reset makes it start over
            // with the new path.
            Environment.SetEnvironmentVariable("RAN_PLAYERPREFS", prefs);
            Engine.Reset();
            try
            {
                // QUEST_SYNC with nothing, then QUEST_PROG of quest 1 (int id, int step, byte bits, int kills, byte 0).
                RanQuestState.Handle((uint)NetMsgType.NET_MSG_QUEST_SYNC, new byte[] { 0, 0, 0, 0 });
                Assert.Empty(RanQuestState.Proc);
                // The body is 4 + 4 + 1 + 4 + 1 = 14 bytes: ids 1 and 0, a bits byte of 0, 0 kills
                // and a closing 0 byte.
                byte[] prog = Ints(1, 0).Concat(new byte[] { 0 }).Concat(Ints(0)).Concat(new byte[] { 0 }).ToArray();
                RanQuestState.Handle((uint)NetMsgType.NET_MSG_QUEST_PROG, prog);
                Assert.NotNull(RanQuestState.FindProc(1));
                // Deleting quest 1 by its int id removes it from the in-progress list.
                RanQuestState.Handle((uint)NetMsgType.NET_MSG_QUEST_PROG_DEL, Ints(1));
                Assert.Null(RanQuestState.FindProc(1));
                // The end record is int 1, byte 0, int 1; the quest is then found as ended and not
                // complete.
                RanQuestState.Handle((uint)NetMsgType.NET_MSG_QUEST_END, Ints(1).Concat(new byte[] { 0 }).Concat(Ints(1)).ToArray());
                Assert.NotNull(RanQuestState.FindEnd(1));
                Assert.False(RanQuestState.FindEnd(1).Complete);
            }
            finally
            {
                // Reset again and the temp file removed, so later tests get the default prefs.
                Engine.Reset();
                File.Delete(prefs);
            }
        }

        // ------------------------------------------------------------------ the jobs from the client's start

        const string Canvas = "World/WorldCanvas/";
        /// <summary>
        /// Hud here is the mobile HUD under the canvas, not the canvas itself as in
        /// PetVehicleTests.
        /// </summary>
        const string Hud = Canvas + "RanHudMobile/";

        /// <summary>Opens a window from the HUD's menu of windows (the grid button), as a user does.</summary>
        internal static void OpenFromMenu(ClientHarness client, string tile)
        {
            // The grid button opens the menu; the tile's button is named after its text.
            client.Click(Hud + "Button_quickslots");
            client.Until(() => ClientHarness.Shown(Canvas + "RanMenuWindow/Frame/Body/Button " + tile), "the menu");
            client.Click(Canvas + "RanMenuWindow/Frame/Body/Button " + tile);
            // Two frames let the opened window build before the caller looks for it.
            client.Frames(2);
        }

        /// <summary>
        /// Throws if the path is not in the scene, which fails the calling test at that point.
        /// </summary>
        static string TextAt(string path) => UnityEngine.GameObject.Find(path).GetComponent<UnityEngine.UI.Text>().text;

        /// <summary>Opens the chat panel on its system tab, whose lines <see cref="SystemLog"/> reads.</summary>
        internal static void OpenSystemTab(ClientHarness client)
        {
            const string chat = Hud + "ChatPanel/";
            // The chat button and a tap on the panel open it; the tab row must be expanded before
            // the system tab can be clicked.
            client.Click(Hud + "Button_chat");
            client.Click(Hud + "ChatPanel");
            client.Until(() => ClientHarness.Shown(chat + "TabRow/Button_chattab_expand"), "the chat tabs");
            client.Click(chat + "TabRow/Button_chattab_expand");
            client.Until(() => ClientHarness.Shown(chat + "TabRow/Button_chattab_system"), "the system tab");
            client.Click(chat + "TabRow/Button_chattab_system");
        }

        /// <summary>
        /// Reads only the log's first segment, and gives an empty string when the panel or its text
        /// is not there.
        /// </summary>
        internal static string SystemLog() => UnityEngine.GameObject.Find(Hud + "ChatPanel/ChatScroll/Viewport/Log/Seg0")?.GetComponent<UnityEngine.UI.Text>()?.text ?? "";

        /// <summary>Whether a text of the HUD (a notice, a chat line) shows these words.</summary>
        internal static bool HudSays(string words) =>
            UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(UnityEngine.FindObjectsSortMode.None)
                .Any(t => t.gameObject.activeInHierarchy && t.text != null && t.text.Contains(words));

        /// <summary>The path of the living mob of that crow id.</summary>
        static string Mob(int crowId)
        {
            // Only an active child whose name ends in the crow id counts; a hidden body of a
            // felled mob is passed over. Returns null when none is alive.
            UnityEngine.Transform mobs = UnityEngine.GameObject.Find("World/Mobs").transform;
            for (int i = 0; i < mobs.childCount; i++)
                if (mobs.GetChild(i).name.EndsWith("_crow" + crowId, StringComparison.Ordinal) && mobs.GetChild(i).gameObject.activeSelf)
                    return "World/Mobs/" + mobs.GetChild(i).name;
            return null;
        }

        static GameServer.Character InWorld(ClientHarness client, int chaNum = 0)
        {
            // The first session in the world, or the one with that ChaNum; 0 means any, which in a
            // one-player test is the client's own.
            lock (client.Server.Gate) return client.Server.Sessions.First(s => s.InWorld != null && (chaNum == 0 || s.InWorld.ChaNum == chaNum)).InWorld;
        }

        [Fact]
        public void SkillWindowLearnsAndBindsAndTheBarRefusesWithoutTheWeaponAndOnCooldown()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                OpenFromMenu(client, "สกิล");
                const string rows = Canvas + "SkillWindow/Viewport/Content/";
                // Up raises the guard by one rank and SkillConfirm asks for confirmation, which
                // appears in the club battle ask window's Yes.
                client.Until(() => ClientHarness.Shown(rows + "Skill_0_2/Steps/Up"), "the skill window");
                client.Click(rows + "Skill_0_2/Steps/Up");
                client.Click(Canvas + "SkillWindow/Footer/SkillConfirm");
                client.Until(() => ClientHarness.Shown(Canvas + "RanClubBattleAskWindow/Frame/Body/Yes"), "the confirmation");
                client.Click(Canvas + "RanClubBattleAskWindow/Frame/Body/Yes");
                // Closed before the server's answer, the window forgets the rank it promised.
                client.Click(Canvas + "SkillWindow/TitleBar/Close");
                // The rank reaches 1 even though the window closed before the answer.
                client.Until(() => GameSession.SkillLevel(0, 2) == 1, "the guard learned");
                client.Frames(2);
                OpenFromMenu(client, "สกิล");
                client.Until(() => ClientHarness.Shown(rows + "Skill_0_2/Steps/Up"), "the skill window again");
                // Reopened, the window shows the real points left, 0, and not a promised rank.
                Assert.Equal("0", TextAt(Canvas + "SkillWindow/Footer/PointsValue"));

                // Burst's icon dragged onto the third slot of the bar; the server keeps it there.
                Assert.True(UnityEngine.StandIn.Engine.Drag(rows + "Skill_0_1/Icon", Hud + "RanPcSkillBar/PcSlot2"));
                // The client's bar must show burst (0/1) in slot 2, and the server's record must
                // hold the same Sid.
                client.Until(() => GameSession.SkillBar.Count > 2 && GameSession.SkillBar[2].MainId == 0 && GameSession.SkillBar[2].SubId == 1, "burst on the bar");
                Assert.Equal(1, InWorld(client).SkillBar[2].Sid);
                client.Click(rows + "Skill_0_2/Text");
                client.Until(() => ClientHarness.Shown(Canvas + "SkillDetail/Viewport/Content/Line"), "the skill's detail");
                Assert.Equal("Swordsman Guard (1Lv)", TextAt(Canvas + "SkillDetail/Viewport/Content/Line"));
                client.Click(Canvas + "SkillWindow/TitleBar/Close");

                // With empty hands the strike (slot 1, its key) is refused in the client's words.
                RanSkillTable.Skill strike = RanSkillTable.Get(0, 0);
                // A mob of crow 2 is targeted, and the Alpha1 key fires slot 0, where the strike
                // sits.
                client.Click(Mob(2) + "/Body");
                client.Frames(2);
                UnityEngine.StandIn.Engine.PressKey(UnityEngine.KeyCode.Alpha1);
                client.Until(() => HudSays(RanSkillWeaponRule.RefusalMessage(strike)), "the weapon refusal");

                // A sword in hand: the strike goes out, its cooldown shows, and a press on the next mob waits for it.
                long sword;
                lock (client.Server.Gate)
                {
                    // The sword is added on the server side in cell 5, then equipped by the
                    // client's own request using its guid.
                    sword = client.Server.Store.NewGuid();
                    InWorld(client).Items.Add(new GameServer.Item { Cell = 5, Mid = 1, Sid = 0, Guid = sword });
                }
                WorldNet.Instance.SendEquipItem(1, 0, -1, sword);
                client.Until(() => GameSession.Worn.Any(w => w.MainId == 1 && w.Slot == 5), "the sword in hand");
                UnityEngine.StandIn.Engine.PressKey(UnityEngine.KeyCode.Alpha1);
                // The cast can take time, hence the 15-second wait for the slot's cooldown label
                // to fill.
                client.Until(() => TextAt(Hud + "RanPcSkillBar/PcSlot0/CooldownText").Length > 0, "the cooldown on the slot", 15f);
                // Waits for the cast and the global delay to end, so the next refusal can only
                // come from the strike's own cooldown.
                client.Until(() => !RanSkillEffects.Instance.IsCasting && GameSession.SkillGlobalDelayLeft <= 0f, "the cast's end");
                Assert.False(RanSkillCooldowns.IsReady(0, 0));
                // A second mob of crow 3 gives the press a fresh target while the cooldown still
                // runs.
                client.Click(Mob(3) + "/Body");
                client.Frames(1);
                UnityEngine.StandIn.Engine.PressKey(UnityEngine.KeyCode.Alpha1);
                client.Until(() => HudSays(RanGameText.Get("SKILL_DELAYTIME")), "the cooldown refusal");
                RanSkillCooldowns.Clear();   // the cooldowns are the process's; the next test starts without
            }
        }

        [Fact]
        public void QuestWindowAndTrackerShowATakenQuestThatNavigatesToTheGuideAndIsHandedIn()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                // A tap on the guide standing by the school gates opens its talk; its answer is taken in the talk window.
                string guide = $"World/Mobs/Mob_{GameServer.Server.GuideGaeaId}_crow{GameServer.Server.GuideCrowId}/Body";
                client.Until(() => ClientHarness.Shown(guide), "the guide in sight");
                client.Click(guide);
                client.Until(() => HudSays("Quest: First Steps"), "the guide's talk");
                // The answer is found by its text among all UI texts and clicked by its full scene
                // path from PathOf.
                UnityEngine.GameObject answer = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(UnityEngine.FindObjectsSortMode.None)
                    .First(t => t.text.Contains("Quest: First Steps")).gameObject;
                Assert.True(UnityEngine.StandIn.Engine.Click(PathOf(answer.transform)));
                client.Until(() => RanQuestState.FindProc(1) != null, "the quest taken");

                const string body = Canvas + "RanQuestWindow/Frame/Body/";
                client.Click(Hud + "Button_quest");
                // The quest list's only row is the quest just taken.
                client.Until(() => ClientHarness.Shown(body + "List/Content/Row"), "the quest in the list");
                client.Click(body + "List/Content/Row");
                client.Frames(2);
                Assert.Equal("First Steps", TextAt(body + "Title"));
                Assert.Contains("First Steps", UnityEngine.StandIn.Engine.Tree(Canvas + "QuestTracker"));

                // Go starts the walk toward the guide and closes the window.
                client.Click(body + "Go");
                client.Until(() => RanQuestNavigator.ActiveQuestId == 1, "the way to the guide");
                // The walk ends by the guide (npc_locations): the talk button shows and the talk step is done.
                client.Until(() => ClientHarness.Shown(Hud + "NpcTalkPrompt") && HudSays("Hand in: First Steps"), "the guide reached");

                // Go closed the window; opened again, the quest is handed in.
                client.Click(Hud + "Button_quest");
                client.Until(() => ClientHarness.Shown(body + "List/Content/Row"), "the quest window again");
                client.Click(body + "List/Content/Row");
                // Left hands the quest in from the detail view.
                client.Click(body + "Left");
                client.Until(() => RanQuestState.FindProc(1) == null, "the quest handed in");
                // A few frames let the tracker redraw after the quest leaves the list.
                client.Frames(5);
                Assert.DoesNotContain("First Steps", UnityEngine.StandIn.Engine.Tree(Canvas + "QuestTracker"));
            }
        }

        [Fact]
        public void BotHuntsWithSavedSettingsAndSellsThePotionsItsRulesLetGo()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                // The auto-sale pass from the item mall (the mall's own window is job 23's).
                RanItemMallClient.SendBuy(7, 1, 0, RanItemMallClient.NewRequestId());
                WindowTests.TakeMallPost(client);
                client.Until(() => RanAutoSellPass.Active, "the auto-sale pass in the bag");

                const string bot = Canvas + "RanBotWindow/Frame/Body/";
                const string rules = Canvas + "RanAutoSellWindow/Frame/";
                // Row and button names carry the Thai labels and a trailing space after View, as
                // the scene names them.
                const string rows = bot + "View ยา สกิล และพฤติกรรม/Content/";
                OpenFromMenu(client, "ออโต้");
                client.Click(rows + "Check ขายของออโต้ (VIP)");
                client.Until(() => ClientHarness.Shown(rows + "Opens กฎการขาย"), "the sale rules row");
                client.Click(rows + "Opens กฎการขาย");
                client.Until(() => ClientHarness.Shown(rules + "Body/View /Content/Check ยา"), "the sale rules");
                client.Click(rules + "Body/View /Content/Check ยา");
                client.Click(rules + "Close");
                // Both switches are on, and they are saved to prefs.txt in the client's folder
                // under keys starting with ran.bot.
                Assert.True(RanBotSettings.AutoSell && RanBotSettings.AutoSellPotions);
                Assert.Contains("ran.bot.", System.IO.File.ReadAllText(System.IO.Path.Combine(client.Folder, "prefs.txt")));

                // The bot hunts on its own and picks up what drops.
                client.Click(bot + "Button START");
                // The bot must pick up enough potions to pass 10 within 15 seconds; the money is
                // noted after, so the sale's gain is measured.
                client.Until(() => GameSession.Bag.Where(i => i.MainId == 5 && i.SubId == 0).Sum(i => i.Count) > 10, "a potion the bot picked up", 15f);
                long money = GameSession.Money;

                client.Click(rows + "Opens กฎการขาย");
                client.Until(() => ClientHarness.Shown(rules + "Body/Button ขายตอนนี้"), "the sale rules again");
                client.Click(rules + "Body/Button ขายตอนนี้");
                client.Until(() => ClientHarness.Shown(Canvas + "RanAutoSellConfirmWindow/Frame/Body/Button ขาย"), "the sale's confirmation");
                client.Click(Canvas + "RanAutoSellConfirmWindow/Frame/Body/Button ขาย");
                // All potions gone and money up shows the rules let them go; the pass stays active
                // after the sale.
                client.Until(() => !GameSession.Bag.Any(i => i.MainId == 5) && GameSession.Money > money, "the potions sold");
                Assert.True(RanAutoSellPass.Active);
                // The sale's line reports the number of items sold, here 2.
                client.Until(() => HudSays("ขายอัตโนมัติ: ขาย 2 ชิ้น"), "the sale's line");

                // Stopped again: the bot's switch is the process's, as in the client.
                OpenFromMenu(client, "ออโต้");
                client.Until(() => ClientHarness.Shown(bot + "Button START"), "the bot window again");
                // A second START click stops the bot, since the switch lives on in the process.
                client.Click(bot + "Button START");
                Assert.False(RanBotSettings.Running);
            }
        }

        [Fact]
        public void ADuelAskedByAnotherPlayerIsTakenInItsWindowFoughtAndWon()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using (GroupPlayer bravo = Second(client.Server, "Bravo"))
                {
                    // Bravo asks Hero to duel through the same packet the client writes.
                    bravo.Send(GameServer.Msg.ConfrontReq, Confront(1, GameSession.ChaNum));
                    const string invite = Canvas + "RanDuelInviteWindow/Frame/Body/";
                    client.Until(() => ClientHarness.Shown(invite + "Yes"), "the duel invite");
                    Assert.Contains("Bravo", TextAt(invite + "Text"));
                    client.Click(invite + "Yes");
                    // ConfrontStart is read off Bravo's queue so later reads find ConfrontEnd.
                    bravo.Next(GameServer.Msg.ConfrontStart);
                    client.Until(() => ClientHarness.Shown(Canvas + "DuelBanner"), "the duel's banner");
                    client.Until(() => RanPvpClient.DuelFighting, "the fight", 10f);

                    // Bravo's body is tapped and beaten; the blow that would fell him ends the duel.
                    lock (client.Server.Gate) InWorld(client, bravo.Character.ChaNum).Hp = 1;
                    client.Click("World/RemotePlayer_" + bravo.Character.ChaNum + "_Bravo/Hit");
                    client.Until(() => RanPvpClient.RemoteHpOf(bravo.Character.ChaNum) != null, "a hit on Bravo");
                    client.Until(() => InWorld(client, GameSession.ChaNum).DuelWins == 1, "the won duel");
                    // Bravo lost, so his ConfrontEnd carries EndLoss.
                    Assert.Equal(RanPvpClient.EndLoss, bravo.Next(GameServer.Msg.ConfrontEnd).I32());
                    // The duel partner clears to 0 once the result shows.
                    client.Until(() => RanPvpClient.DuelPartner == 0 && TextAt(Canvas + "DuelBanner/Big") == "WIN", "the duel's result on the banner");
                }
            }
        }

        [Fact]
        public void AClubBattleTakenInItsWindowShowsTheScoreboardWithTheKillsAndItsEnd()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using (GroupPlayer bravo = Second(client.Server, "Bravo"))
                {
                    // Hero's club is made from the client and Bravo's by a raw packet; the test
                    // waits until the client tags Bravo with Bravo's club id.
                    RanClubClient.CreateClub(0, "Wolves");
                    client.Until(() => RanClubClient.InClub, "the own club");
                    bravo.Send(GameServer.Msg.ClubNew, Writer(0).Str("Bears"));
                    int bears = bravo.Next(GameServer.Msg.ClubInfo).I32();
                    client.Until(() => RanClubClient.TagOf(bravo.Character.ChaNum).clubId == bears, "Bravo's club tag");

                    // Bravo's club declares; the battle is taken in its window.
                    bravo.Send(GameServer.Msg.ClubBattleReq, Writer(RanClubClient.ClubId, 30));
                    const string ask = Canvas + "RanClubBattleAskWindow/Frame/Body/Yes";
                    client.Until(() => ClientHarness.Shown(ask), "the battle's challenge");
                    client.Click(ask);
                    bravo.Next(GameServer.Msg.ClubBattleBegin);
                    client.Until(() => HudSays("ยังไม่มีการสังหาร"), "the empty scoreboard");

                    // A tap on Bravo's body strikes him down: the kill is on the board.
                    lock (client.Server.Gate) InWorld(client, bravo.Character.ChaNum).Hp = 1;
                    client.Click("World/RemotePlayer_" + bravo.Character.ChaNum + "_Bravo/Hit");
                    client.Until(() => HudSays("1. Hero   1"), "the kill on the scoreboard");
                    Assert.Equal(1, RanClubBattleClient.Wars[0].MyKills);
                    Assert.True(InWorld(client, bravo.Character.ChaNum).Down);

                    // Bravo's club gives up: the win is told and the board goes.
                    bravo.Send(GameServer.Msg.ClubBattleSubmitReq, Writer(RanClubClient.ClubId));
                    client.Until(() => HudSays("ชนะศึกสโมสรกับ Bears"), "the battle's end");
                    client.Until(() => !HudSays("1. Hero   1"), "the scoreboard gone");
                }
            }
        }

        [Fact]
        public void RankingWindowListsTheBoardAndTheTitleWindowWearsATitleTheServerGrants()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using (GroupPlayer alpha = Second(client.Server, "Alpha", level: 30))
                {
                    OpenFromMenu(client, "อันดับ");
                    const string body = Canvas + "RanRankingWindow/Frame/Body/";
                    client.Until(() => ClientHarness.Shown(body + "List/Content/R1"), "the level board from the ranking service");
                    // Reads the text of one column of a ranking row; column 1 is the name, column
                    // 2 the level.
                    string Cell(int row, int column) => UnityEngine.GameObject.Find(body + "List/Content/R" + row).transform.GetChild(column).GetComponent<UnityEngine.UI.Text>().text;
                    // Alpha at level 30 leads and Hero at level 1 comes second.
                    Assert.Equal(("Alpha", "30"), (Cell(0, 1), Cell(0, 2)));
                    Assert.Equal(("Hero", "1"), (Cell(1, 1), Cell(1, 2)));

                    // A cached board tapped while another tab's board is on its way stays shown.
                    client.Click(body + "Tabs/Content/Tab1");
                    client.Until(() => TextAt(body + "Podium/Title") == "อันดับ - ความรวย", "the wealth board");
                    client.Click(body + "Tabs/Content/Tab2");
                    client.Click(body + "Tabs/Content/Tab1");
                    // About 60 frames with short sleeps let the late reply for the other tab
                    // arrive; the cached board must still be shown after it.
                    for (int i = 0; i < 60; i++) { client.Frames(1); System.Threading.Thread.Sleep(5); }
                    Assert.Equal("อันดับ - ความรวย", TextAt(body + "Podium/Title"));

                    client.Click(body + "MyTitles");
                    const string titles = Canvas + "RanRankTitleWindow/Frame/Body/Titles/Content/";
                    client.Until(() => ClientHarness.Shown(titles + "Title0/Wear"), "the titles the server grants");
                    // The title's info shows Hero's place, 2, behind Alpha.
                    Assert.Contains("อันดับ 2", TextAt(titles + "Title0/Info"));
                    client.Click(titles + "Title0/Wear");
                    client.Until(() => ClientHarness.Shown(titles + "Title0/Worn"), "the title worn");
                    // The server's record now holds a title Hero wears.
                    Assert.NotEqual(string.Empty, InWorld(client, GameSession.ChaNum).WornTitle);
                }
            }
        }

        /// <summary>
        /// Builds the full scene path by walking up parent links and joining names with slashes.
        /// </summary>
        internal static string PathOf(UnityEngine.Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
    }
}
