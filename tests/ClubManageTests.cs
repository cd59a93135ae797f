/*
 * Drives the club window as the master or as a member, while GroupPlayer objects act as other
 * players by sending and reading raw server messages built with PacketWriter and read with
 * PacketReader. Most tests begin with HeroClubWithBravo, whose steps have to run in order. The
 * club must be known as mastered before the invite, and Bravo must read the ClubAsk before
 * answering it. Every check polls RanClubClient's state or the text of a named UI object, because
 * each change arrives from the server later. Server state is read or changed only while holding
 * Server.Gate.
 */
using System.Collections.Generic;
using System.Linq;
using GameServer;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// The club window's member sheet and management tab, members' online state, the nick,
    /// handing over the master, alliances, the club storage and rank-up at the guide, and the
    /// master vote of job 19 with the new master's war on another club, as the master (or member)
    /// drives them.
    /// </summary>
    public class ClubManageTests
    {
        const string Hud = "World/WorldCanvas/";
        const string Club = Hud + "RanClubWindow/Frame/Body/";
        /// <summary>
        /// The space before "/Content" is part of the object path as the NPC talk window names it.
        /// </summary>
        const string Talk = Hud + "RanNpcTalkWindow/Frame/Body/View /Content/";

        /// <summary>
        /// Returns null when the object is missing or has no Text, which is why callers add ?? ""
        /// before calling string methods.
        /// </summary>
        static string TextAt(string path) => GameObject.Find(path)?.GetComponent<Text>()?.text;

        /// <summary>The labels of the open action sheet's rows, top down.</summary>
        static List<string> SheetLabels()
        {
            // Find gives null while no sheet is open, so the list comes back empty and a Count
            // check also tells whether a sheet is open.
            Transform sheet = GameObject.Find(Club + "SheetCatcher/Sheet")?.transform;
            var labels = new List<string>();
            // Only active children named Item are counted, so hidden rows and other children are
            // skipped. That lets 5 rows (the member sheet) be told apart from 10 (the grade
            // picker).
            for (int i = 0; sheet != null && i < sheet.childCount; i++)
                if (sheet.GetChild(i).name == "Item" && sheet.GetChild(i).gameObject.activeSelf)
                    labels.Add(sheet.GetChild(i).GetComponentInChildren<Text>().text);
            return labels;
        }

        static void OpenClubWindow(ClientHarness client)
        {
            PlayTests.OpenFromMenu(client, "สโมสร");
            client.Until(() => ClientHarness.Shown(Club + "Tab1"), "the club window");
        }

        /// <summary>Hero makes the club Wolves and Bravo (a second player) joins it; the club window is open.</summary>
        static GroupPlayer HeroClubWithBravo(ClientHarness client)
        {
            WorldTests.EnterWorld(client);
            // Seed creates Bravo's character on the server, and Enter logs him in as a second
            // connection.
            GroupPlayer bravo = GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, "Bravo"));
            RanClubClient.CreateClub(0, "Wolves");
            // The invite is sent only after the client knows it is master, because the club has to
            // exist first.
            client.Until(() => RanClubClient.IsMaster, "the new club");
            RanClubClient.InviteMember(bravo.Character.ChaNum, "Bravo");
            // Bravo must take the invitation off his queue before answering. The answer carries
            // the inviter's ChaNum and 1 to accept.
            bravo.Next(Msg.ClubAsk);
            bravo.Send(Msg.ClubMemberAns, new PacketWriter().I32(GameSession.ChaNum).U8(1));
            client.Until(() => RanClubClient.Members.Count == 2, "Bravo in the club");
            OpenClubWindow(client);
            return bravo;
        }

        [Fact]
        public void TheMemberSheetAndTheManagementTabNameWhatTheirButtonsDo()
        {
            using (var client = new ClientHarness())
            using (GroupPlayer bravo = HeroClubWithBravo(client))
            {
                // Member rows are named M followed by the member's ChaNum, and a click on their
                // Tap child opens that member's action sheet.
                client.Click(Club + "InfoPane/M" + bravo.Character.ChaNum + "/Tap");
                client.Until(() => SheetLabels().Count == 5, "Bravo's action sheet");
                // Skip(2) leaves rows 3 to 5. The Item#n names count rows from 1, so Item#3 below
                // is the kick row, the first of the three labels checked here.
                Assert.Equal(new[] { "ไล่ออก", "เปลี่ยนตำแหน่ง", "มอบตำแหน่งหัวหน้า" }, SheetLabels().Skip(2));
                client.Click(Club + "SheetCatcher/Sheet/Item#3");
                client.Until(() => RanClubClient.Members.Count == 1, "Bravo kicked by the Kick row");

                client.Click(Club + "Tab1");
                // Tab1 is the management tab; its nick title only appears once the tab has been
                // built.
                client.Until(() => ClientHarness.Shown(Club + "MgmtPane/NickTitle"), "the management tab");
                Assert.Equal("ชื่อเล่น", TextAt(Club + "MgmtPane/NickTitle"));
                Assert.Equal("ตำแหน่ง", TextAt(Club + "MgmtPane/GradeTitle"));
                Assert.Equal("แก้ไข", GameObject.Find(Club + "MgmtPane/RenameGrade").GetComponentInChildren<Text>().text);
                client.Click(Club + "MgmtPane/RenameGrade");
                client.Until(() => TextAt(Club + "EntryCatcher/Entry/Title") == "ตั้งชื่อตำแหน่ง", "the grade name entry");
            }
        }

        [Fact]
        public void BravosRowGoesOfflineWhenHeLeavesAndShowsHisNewChannelWhenHeComesBack()
        {
            using (var client = new ClientHarness())
            {
                // Bravo is not in a using block because he is disposed partway through to log him
                // out.
                GroupPlayer bravo = HeroClubWithBravo(client);
                string row = Club + "InfoPane/M" + bravo.Character.ChaNum;
                // The channel shown is the server index plus one: index 0 reads CH 1 here, and
                // index 1 reads CH 2 below.
                client.Until(() => (TextAt(row + "/Info") ?? "").Contains("CH 1"), "Bravo online on channel 1");
                bravo.Dispose();
                client.Until(() => (TextAt(row + "/Seen") ?? "").StartsWith("ไม่ออนไลน์"), "Bravo offline");
                // Once Bravo is offline his row drops the channel entirely.
                Assert.DoesNotContain("CH ", TextAt(row + "/Info"));
                using GroupPlayer back = GroupPlayer.Enter(client.Server, bravo.Character, serverIndex: 1);
                client.Until(() => (TextAt(row + "/Info") ?? "").Contains("CH 2"), "Bravo back on channel 2");
                Assert.Contains("ออนไลน์", TextAt(row + "/Seen"));
            }
        }

        [Fact]
        public void TheNickIsSetAndTheAllianceLeftAndDissolvedFromTheClubWindow()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using GroupPlayer bravo = GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, "Bravo"));
                // Bravo founds Bears with the same fields CreateClub uses, a zero followed by the
                // name, and waits for ClubInfo so that Bears exists before the alliance steps.
                bravo.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("Bears"));
                bravo.Next(Msg.ClubInfo);
                RanClubClient.CreateClub(0, "Wolves");
                client.Until(() => RanClubClient.IsMaster, "Wolves");
                OpenClubWindow(client);
                client.Click(Club + "Tab1");
                client.Until(() => ClientHarness.Shown(Club + "MgmtPane/EditNick"), "the management tab");
                client.Click(Club + "MgmtPane/EditNick");
                client.Type(Club + "EntryCatcher/Entry/Field", "Alpha");
                client.Click(Club + "EntryCatcher/Entry/Ok");
                client.Until(() => TextAt(Club + "MgmtPane/Nick") == "Alpha", "the nick on the management tab");
                // Hero's name plate on Bravo's screen takes the nick.
                bravo.Next(Msg.ClubBrd, p => p.I32() == GameSession.ChaNum && p.I32() != 0 && p.Str() == "Wolves" && p.Str() == "Alpha");

                // Bears' alliance takes Wolves in, and Hero leaves it.
                string detail = Club + "InfoPane/Head/Detail";
                client.Click(Club + "Tab0");
                // As master of Bears, Bravo asks Hero's club to join his alliance.
                bravo.Send(Msg.ClubAllianceReq, new PacketWriter().I32(GameSession.ChaNum));
                client.Until(() => ClientHarness.Shown(Hud + "RanClubAskWindow/Frame/Body/Yes"), "Bears' alliance ask");
                client.Click(Hud + "RanClubAskWindow/Frame/Body/Yes");
                // The header detail ends with the name of the alliance's chief club, or "-" when
                // there is none.
                client.Until(() => (TextAt(detail) ?? "").EndsWith("พันธมิตร: Bears"), "Wolves in Bears' alliance");
                client.Click(Club + "InfoPane/Head/Alliance");
                client.Click(Club + "SheetCatcher/Sheet/Item#1");       // leave
                // The confirmation sheet replaces the first sheet under the same Item#1 path, so
                // two frames pass before the second click.
                client.Frames(2);
                client.Click(Club + "SheetCatcher/Sheet/Item#1");       // confirm
                client.Until(() => (TextAt(detail) ?? "").EndsWith("พันธมิตร: -"), "Wolves out of the alliance");

                // Wolves' own alliance with Bears, dissolved by Hero.
                RanClubClient.AllianceReq(bravo.Character.ChaNum);
                bravo.Next(Msg.ClubAsk);
                // Accepting the alliance makes Wolves the chief and Bears the member, the reverse
                // of the first half of this test.
                bravo.Send(Msg.ClubAllianceAns, new PacketWriter().I32(GameSession.ChaNum).U8(1));
                client.Until(() => (TextAt(detail) ?? "").EndsWith("พันธมิตร: Bears"), "Bears in Wolves' alliance");
                client.Click(Club + "InfoPane/Head/Alliance");
                // Because Hero's club now leads the alliance, its sheet offers dissolving as row
                // 2.
                client.Click(Club + "SheetCatcher/Sheet/Item#2");       // dissolve
                client.Frames(2);
                client.Click(Club + "SheetCatcher/Sheet/Item#1");       // confirm
                // Dissolving also clears the chief id, which leaving did not need to be checked
                // for.
                client.Until(() => (TextAt(detail) ?? "").EndsWith("พันธมิตร: -") && RanClubClient.AllianceChiefId == 0, "the alliance dissolved");
            }
        }

        [Fact]
        public void AGradeChosenInTheSheetShowsOnTheRowAndTheHandOverMakesBravoMaster()
        {
            using (var client = new ClientHarness())
            using (GroupPlayer bravo = HeroClubWithBravo(client))
            {
                string row = Club + "InfoPane/M" + bravo.Character.ChaNum;
                client.Click(row + "/Tap");
                client.Until(() => SheetLabels().Count == 5, "Bravo's action sheet");
                // Row 4 of the member sheet opens the grade picker, which has 10 rows.
                client.Click(Club + "SheetCatcher/Sheet/Item#4");
                client.Until(() => SheetLabels().Count == 10, "the grade picker");
                // Row 3 of the picker gives Bravo Grade 2 as shown on his row.
                client.Click(Club + "SheetCatcher/Sheet/Item#3");
                client.Until(() => (TextAt(row + "/Info") ?? "").Contains("Grade 2"), "Bravo's new grade on the row");

                client.Click(row + "/Tap");
                client.Until(() => SheetLabels().Count == 5, "Bravo's action sheet");
                client.Click(Club + "SheetCatcher/Sheet/Item#5");
                // The ask carries the asker's ChaNum and then a kind: 1 for the hand-over, 2 for
                // an alliance in the later test.
                PacketReader ask = bravo.Next(Msg.ClubAsk);
                Assert.Equal(GameSession.ChaNum, ask.I32());
                Assert.Equal(1, ask.I32());                 // the hand-over ask
                // The hand-over answer is a single accept byte, with no ChaNum in front as the
                // other answers have.
                bravo.Send(Msg.ClubAuthorityAns, new PacketWriter().U8(1));
                client.Until(() => RanClubClient.MasterChaNum == bravo.Character.ChaNum, "Bravo the master");
                client.Until(() => (TextAt(Club + "InfoPane/M" + GameSession.ChaNum + "/Info") ?? "").Contains("Member"), "Hero a member again");
                // The new master's name carries the master mark as a prefix.
                Assert.StartsWith(RanGameWord.Get("WB_CLUB_BASIC_INFO_MASTER_MARK"), TextAt(row + "/Name"));
            }
        }

        [Fact]
        public void AnAllianceAskedFromThePlayerMenuShowsInTheClubWindowUntilRemoved()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                Character b = GroupPlayer.Seed(client.Server, "Bravo");
                // Bravo is placed 10 units from Hero under the Gate lock before logging in, so he
                // enters within Hero's sight.
                lock (client.Server.Gate)
                {
                    Character hero = client.Server.Store.AllCharacters.First(c => c.Name == "Hero");
                    (b.MapId, b.X, b.Z) = (hero.MapId, hero.X + 10f, hero.Z);     // beside Hero
                }
                using GroupPlayer bravo = GroupPlayer.Enter(client.Server, b);
                bravo.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("Bears"));
                bravo.Next(Msg.ClubInfo);
                RanClubClient.CreateClub(0, "Wolves");
                client.Until(() => RanClubClient.IsMaster, "Wolves");
                // The tap has to wait until Bravo's body exists and his club tag has arrived,
                // because the player menu offers the alliance row only to a player in another
                // club.
                client.Until(() => RemotePlayerManager.Instance?.GetPlayer(bravo.Character.ChaNum) != null, "Bravo in sight");
                client.Until(() => RanClubClient.TagOf(bravo.Character.ChaNum).clubId != 0, "Bravo's club tag");
                // Raises the same event a tap on Bravo's body would raise, without aiming at him
                // in the scene.
                WorldNet.Instance.RaisePlayerTapped(bravo.Character.ChaNum);     // as a tap on Bravo's body
                client.Until(() => ClientHarness.Shown("RanPlayerTapWindow/Frame/Body/Alliance"), "the player menu's alliance");
                client.Click("RanPlayerTapWindow/Frame/Body/Alliance");
                PacketReader ask = bravo.Next(Msg.ClubAsk);
                Assert.Equal(GameSession.ChaNum, ask.I32());
                Assert.Equal(2, ask.I32());                 // the alliance ask
                bravo.Send(Msg.ClubAllianceAns, new PacketWriter().I32(GameSession.ChaNum).U8(1));

                OpenClubWindow(client);
                client.Until(() => (TextAt(Club + "InfoPane/Head/Detail") ?? "").EndsWith("พันธมิตร: Bears"), "Bears allied in the club window");
                client.Click(Club + "InfoPane/Head/Alliance");
                client.Click(Club + "SheetCatcher/Sheet/Item#1");       // remove Bears
                client.Frames(2);
                client.Click(Club + "SheetCatcher/Sheet/Item#1");       // confirm
                client.Until(() => (TextAt(Club + "InfoPane/Head/Detail") ?? "").EndsWith("พันธมิตร: -"), "the alliance removed");
            }
        }

        [Fact]
        public void TheGuideOpensTheClubStorageForMoneyAndRanksTheClubUp()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                RanClubClient.CreateClub(0, "Wolves");
                client.Until(() => RanClubClient.IsMaster, "the new club");
                // The starting money is the baseline for both payments checked below.
                long money = GameSession.Money;

                client.Click("World/Mobs/Mob_901_crow11/Body");
                client.Until(() => TextAt(Talk + "Answer4/Label") == "Club storage", "the guide's storage answer");
                client.Click(Talk + "Answer4");
                // A newly made club's storage shows a money line ending in ": 0".
                client.Until(() => (TextAt(Club + "LockerPane/Money") ?? "").EndsWith(": 0"), "the club storage");
                client.Click(Club + "LockerPane/MoneyIn");
                client.Type(Club + "EntryCatcher/Entry/Field", "300");
                client.Click(Club + "EntryCatcher/Entry/Ok");
                client.Until(() => (TextAt(Club + "LockerPane/Money") ?? "").EndsWith(": 300"), "the money in the storage");
                // The 300 put into the storage is taken from the carried money.
                Assert.Equal(money - 300, GameSession.Money);

                client.Click(Hud + "RanClubWindow/Frame/Close");
                client.Click("World/Mobs/Mob_901_crow11/Body");
                client.Until(() => TextAt(Talk + "Answer3/Label") == "Club rank up", "the guide's rank-up answer");
                client.Click(Talk + "Answer3");
                client.Until(() => ClientHarness.Shown(Hud + "RanClubMakeWindow/Frame/Body/Ok"), "the rank-up question");
                client.Click(Hud + "RanClubMakeWindow/Frame/Body/Ok");
                // Rank is counted from zero, so 1 is the club's second rank.
                client.Until(() => RanClubClient.Rank == 1, "the club at rank 2");
                // The rank-up cost comes on top of the earlier 300 deposit.
                Assert.Equal(money - 300 - Server.ClubRankUpMoney, GameSession.Money);
            }
        }

        [Fact]
        public void TheVoteWindowTellsWhyTheVoteIsClosedAndTheVotedOutMasterReadsMember()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                // Bravo founds Wolves and invites Hero, so Hero is a plain member who can open the
                // vote.
                GroupPlayer bravo = GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, "Bravo"));
                bravo.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("Wolves"));
                bravo.Next(Msg.ClubInfo);
                bravo.Send(Msg.ClubMemberReq, new PacketWriter().I32(GameSession.ChaNum).Str("Hero"));
                client.Until(() => ClientHarness.Shown(Hud + "RanClubAskWindow/Frame/Body/Yes"), "the club's invitation");
                client.Click(Hud + "RanClubAskWindow/Frame/Body/Yes");
                client.Until(() => RanClubClient.Members.Count == 2, "Hero in Bravo's club");
                OpenClubWindow(client);
                client.Until(() => ClientHarness.Shown(Club + "InfoPane/Head/MasterVote"), "the vote button");
                Assert.True(UnityEngine.StandIn.Engine.Tree().Contains("Wolves"), "the club window shows the club");
                client.Click(Club + "InfoPane/Head/MasterVote");
                const string vote = Hud + "RanClubVoteWindow/Frame/Body/";
                // While the master is online, the header says so and the status explains why no
                // vote is possible.
                client.Until(() => TextAt(vote + "Head") == "หัวกิล Bravo · หัวกิลยังออนอยู่", "the master online");
                Assert.StartsWith("หัวกิลไม่ออนครบ 1 วัน", TextAt(vote + "Rule"));
                Assert.Equal("หัวกิลยังออนอยู่ โหวตไม่ได้", TextAt(vote + "Status"));

                // Bravo leaves: away less than the day the vote waits for.
                int bravoNum = bravo.Character.ChaNum;
                bravo.Dispose();
                // Waits until the server has cleared Bravo's online mark, otherwise the refresh
                // could still find him online.
                client.Until(() => { lock (client.Server.Gate) return client.Server.Store.Accounts["accBravo"].Online == null; }, "Bravo away");
                client.Click(vote + "cvote_Refresh");
                // Bravo has been away 0 days, short of the 1 day the rule asks for, so the vote
                // stays closed.
                client.Until(() => TextAt(vote + "Head") == "หัวกิล Bravo · ไม่ออน 0 วัน", "the master away");
                Assert.Equal("หัวกิลต้องไม่ออนครบ 1 วันก่อน จึงจะโหวตได้", TextAt(vote + "Status"));

                // The server counts a master away at once, and Hero votes himself master.
                lock (client.Server.Gate) client.Server.Options.ClubVoteDays = 0;
                client.Click(vote + "cvote_Refresh");
                // Each candidate row, and the vote button inside it, is named after the
                // candidate's ChaNum.
                string cast = vote + "List/Content/C" + GameSession.ChaNum + "/cvote_Vote" + GameSession.ChaNum;
                // The button being visible is not enough on its own; the client's vote state must
                // also read open before the cast.
                client.Until(() => ClientHarness.Shown(cast) && RanClubClient.Vote?.Open == true, "the open vote");
                client.Click(cast);
                client.Click("RanConfirmDialog/Panel/Buttons/ConfirmButton");
                client.Until(() => RanClubClient.IsMaster, "Hero the new master");
                client.Until(() => (TextAt(Club + "InfoPane/M" + bravoNum + "/Info") ?? "").Contains("Member"), "Bravo's row a member");
                Assert.Contains("Master", TextAt(Club + "InfoPane/M" + GameSession.ChaNum + "/Info"));

                // The new master declares a war on Charlie's club, and Charlie takes it.
                using GroupPlayer charlie = GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, "Charlie"));
                charlie.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("Bears"));
                charlie.Next(Msg.ClubFb);
                // Charlie's ClubFb comes first and is skipped, and the first field of ClubInfo is
                // his club's id.
                int bears = charlie.Next(Msg.ClubInfo).I32();
                RanClubBattleClient.Declare(bears, 60);
                // Charlie echoes the first field of the battle ask back with 1 to accept.
                charlie.Send(Msg.ClubBattleAns, new PacketWriter().I32(charlie.Next(Msg.ClubBattleAsk).I32()).U8(1));
                client.Until(() => RanClubBattleClient.Find(bears) != null, "the war on Bears");
            }
        }
    }
}
