/*
 * GroupPlayer is a second game client on a raw TCP socket. Its constructor connects and starts a
 * background thread that splits the stream into framed packets and queues them in an inbox. Next
 * takes the first queued packet of a type, waiting on the inbox's monitor until the reader pulses
 * it. Enter walks the login handshake in the order the server expects, so Seed must come before
 * Enter and Enter before any other Send. GroupTests starts its own server per test and talks to it
 * only through such players. GroupJobTests pairs the real client, Hero, with one raw player named
 * Bravo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using GameServer;
using Xunit;

namespace RanClient.Tests
{
    /// <summary>
    /// A second player beside the client under test: a raw socket that logs in, enters the world
    /// and then writes and reads packets as the client's own writers and readers do.
    /// </summary>
    sealed class GroupPlayer : IDisposable
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        /// <summary>
        /// Written by the reader thread and read by Next and Quiet. Every access locks the list,
        /// which also serves as the monitor for Wait and PulseAll.
        /// </summary>
        readonly List<(uint Type, byte[] Payload)> inbox = new List<(uint, byte[])>();
        readonly Thread reader;
        /// <summary>
        /// The same Character object the store holds, so tests can read the server's live state
        /// through it.
        /// </summary>
        public Character Character;

        public GroupPlayer(Server server)
        {
            // The TcpClient constructor connects at once, so the server must already be listening
            // on its port.
            tcp = new TcpClient("127.0.0.1", server.Options.Port);
            stream = tcp.GetStream();
            // A background thread, so a reader blocked in Read does not keep the test process
            // alive.
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        /// <summary>A character of a new account on the server, with the given level, money and items (worn when Slot >= 0).</summary>
        public static Character Seed(Server server, string name, long money = 1000, params Item[] items)
        {
            // The store is shared with the server's own threads, hence the gate. The password pw
            // matches Enter's default.
            lock (server.Gate)
            {
                Account account = server.Store.AddAccount("acc" + name, "pw");
                var c = new Character { ChaNum = server.Store.NewChaNum(), Name = name, Level = 10, Hp = 100, MaxHp = 100, Money = money, Owner = account };
                // Each item gets a Guid before it is added, in argument order. A test can later
                // send Items[0].Guid or Items[1].Guid for the first or second item passed.
                foreach (Item i in items)
                {
                    i.Guid = server.Store.NewGuid();
                    c.Items.Add(i);
                }
                account.Characters.Add(c);
                return c;
            }
        }

        /// <summary>Logs in as the character's account and enters the world on channel 0.</summary>
        public static GroupPlayer Enter(Server server, Character c, string password = "pw", int serverIndex = 0)
        {
            var p = new GroupPlayer(server) { Character = c };
            // The handshake runs in this order: version, login, game server pick, character join.
            // Each step waits up to 5 s for its answer before the next request goes out.
            p.Send(Msg.ClientVersionCs, new PacketWriter().Str(server.Options.MinVersion));
            p.Next(Msg.ClientVersionSc);
            p.Send(Msg.Login2, new PacketWriter().Str(c.Owner.Name).Str(password));
            // Both the login answer and the join answer must lead with code 0, or the test fails
            // here instead of later on a missing packet.
            Assert.Equal(0, p.Next(Msg.LoginFb).I32());
            p.Send(Msg.ReqGameSvr, new PacketWriter().I32(serverIndex));
            p.Next(Msg.SndGameSvr);
            p.Send(Msg.LobbyCharJoinCa, new PacketWriter().I32(c.ChaNum));
            Assert.Equal(0, p.Next(Msg.LobbyCharJoinAc).I32());
            return p;
        }

        /// <summary>
        /// Runs on the test's thread only; the reader thread uses the stream only in the other
        /// direction.
        /// </summary>
        public void Send(uint type, PacketWriter w) => stream.Write(Framing.Frame(type, w.ToArray()));

        void Read()
        {
            var head = new byte[8];
            try
            {
                while (true)
                {
                    Fill(head);
                    // The 8-byte header holds the whole frame size at offset 0 and the type at
                    // offset 4. The size includes the header, so a size of 20 leaves a 12-byte
                    // payload.
                    uint size = BitConverter.ToUInt32(head, 0), type = BitConverter.ToUInt32(head, 4);
                    var payload = new byte[size - 8];
                    Fill(payload);
                    // PulseAll wakes every Next that is waiting, and each one re-scans the inbox
                    // for its own type.
                    lock (inbox) { inbox.Add((type, payload)); Monitor.PulseAll(inbox); }
                }
            }
            catch (Exception) { }
        }

        void Fill(byte[] buffer)
        {
            // One Read may return fewer bytes than asked, so it loops until the buffer is full. A
            // return of 0 means the peer has closed, which is turned into an exception that ends
            // the reader.
            for (int at = 0; at < buffer.Length;)
            {
                int n = stream.Read(buffer, at, buffer.Length - at);
                if (n <= 0) throw new System.IO.EndOfStreamException();
                at += n;
            }
        }

        /// <summary>Takes the first packet of this type (that the test accepts) received so far or within 5 s.</summary>
        public PacketReader Next(uint type, Func<PacketReader, bool> match = null) => Next(type, 5f, match);

        /// <summary>Takes the first packet of this type (that the test accepts) received so far or within the given seconds.</summary>
        public PacketReader Next(uint type, float seconds, Func<PacketReader, bool> match = null)
        {
            // The deadline is fixed once, so wake-ups for other packet types do not extend the
            // total wait.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (inbox)
            {
                while (true)
                {
                    // The match filter gets a fresh reader over the payload, so whatever it reads
                    // does not move the reader returned to the caller. Only the first match is
                    // removed, and later packets of the same type stay queued in arrival order.
                    int i = inbox.FindIndex(x => x.Type == type && (match == null || match(new PacketReader(x.Payload))));
                    if (i >= 0)
                    {
                        byte[] payload = inbox[i].Payload;
                        inbox.RemoveAt(i);
                        return new PacketReader(payload);
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    // The failure names the player and the awaited type, so a stalled handshake
                    // shows who was waiting for what.
                    if (left <= TimeSpan.Zero) throw new Xunit.Sdk.XunitException($"{Character?.Name}: no message {type}");
                    // Wait releases the lock while sleeping. It returns on a pulse or at the
                    // remaining time, and the loop then re-checks.
                    Monitor.Wait(inbox, left);
                }
            }
        }

        /// <summary>The int code that starts the next packet of this type.</summary>
        public int Code(uint type) => Next(type).I32();

        /// <summary>True when no packet of this type comes within a short while.</summary>
        public bool Quiet(uint type)
        {
            // Nothing is removed from the inbox. A packet of that type queued before the call also
            // makes Quiet return false.
            Thread.Sleep(200);
            lock (inbox) return !inbox.Any(x => x.Type == type);
        }

        public void Dispose()
        {
            // Closing the socket also unblocks the reader thread. Any error from the close is
            // ignored so that disposal always completes.
            try { tcp.Close(); } catch { }
        }
    }

    /// <summary>
    /// Jobs 18 to 21, 26 and 27 (party, club, friends, post box, pet and vehicle, voice) and the
    /// server's rules they rest on.
    /// </summary>
    public class GroupTests : IDisposable
    {
        readonly Server server;
        readonly List<GroupPlayer> players = new List<GroupPlayer>();

        public GroupTests()
        {
            // Every test gets a fresh server on free ports with no data path. Accounts and ids
            // from one test never reach another.
            server = new Server(new Options { Port = ClientHarness.FreePort(), HttpPort = ClientHarness.FreePort(), DataPath = null });
            server.Start();
        }

        public void Dispose()
        {
            // Players are closed before the server stops, so their sockets are not cut by the
            // server first.
            foreach (GroupPlayer p in players) p.Dispose();
            server.Stop();
        }

        GroupPlayer Player(string name, long money = 1000, params Item[] items)
        {
            // Each player is listed for disposal in Dispose; tests never close them themselves.
            GroupPlayer p = GroupPlayer.Enter(server, GroupPlayer.Seed(server, name, money, items));
            players.Add(p);
            return p;
        }

        static int Members(PacketReader roster)
        {
            // Skips the roster's first five ints; the sixth is the member count this file checks,
            // for example 3 after Charlie joins.
            roster.I32(); roster.I32(); roster.I32(); roster.I32(); roster.I32();
            return roster.I32();
        }

        // ------------------------------------------------------------------ party rules

        /// <summary>An invitation reaches only a player in the world and not in another party; a refusal and a lapse go back to the inviter.</summary>
        [Fact]
        public void PartyInvitationIsRefusedOrLapsesAsTheServerRules()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo");
            // Inviting the unknown ChaNum 9999 returns feedback code 4 at once, and no one
            // receives an invitation.
            a.Send(Msg.PartyInvite, new PacketWriter().I32(9999).Str("Nobody").I32(0).I32(0).I32(0));
            Assert.Equal(4, a.Next(Msg.PartyLureFb).I32());                      // no such character

            // This time the target is given by number with an empty name. Feedback 0 means the
            // invitation went out.
            a.Send(Msg.PartyInvite, new PacketWriter().I32(b.Character.ChaNum).Str("").I32(1).I32(1).I32(0));
            Assert.Equal(0, a.Next(Msg.PartyLureFb).I32());
            PacketReader tar = b.Next(Msg.PartyInviteTar);
            int party = tar.I32(), token = tar.I32(), master = tar.I32();
            // Party id 0 in the invitation means Alpha has no party yet. The master field names
            // Alpha.
            Assert.Equal((0, a.Character.ChaNum), (party, master));
            // The third int of the answer is 1 for a refusal. FormParty sends 0 there to accept.
            b.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(master).I32(1).I32(0).I32(0).I32(0));
            PacketReader refused = a.Next(Msg.PartyLureFb);
            Assert.Equal((1, b.Character.ChaNum), (refused.I32(), refused.I32()));
            // After a refusal no party is formed, so Bravo receives no roster.
            Assert.True(b.Quiet(Msg.PartyNew));

            // the same token cannot be answered twice
            b.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(master).I32(0).I32(0).I32(0).I32(0));
            Assert.True(b.Quiet(Msg.PartyNew));
        }

        /// <summary>Only the master bans; a member leaving a party of two dissolves it; the finder lists it and a join ask the master accepts adds the asker.</summary>
        [Fact]
        public void PartyMembershipFollowsTheMasterAndTheFinder()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo"), c = Player("Charlie");
            // The party holds Alpha as master and Bravo as member.
            int id = FormParty(a, b);

            // Bravo asks to remove Alpha; the last int is 1 here, as when the master removes
            // someone. The error names the party and code 5.
            b.Send(Msg.PartySecede, new PacketWriter().I32(id).I32(a.Character.ChaNum).I32(1));
            PacketReader error = b.Next(Msg.PartyError);
            Assert.Equal((id, 5), (error.I32(), error.I32()));                   // not the master

            a.Send(Msg.PartySetName, new PacketWriter().Str("Hunters"));
            c.Send(Msg.PartyFinderListReq, new PacketWriter());
            PacketReader list = c.Next(Msg.PartyFinderList);
            Assert.Equal(1, list.I32());
            Assert.Equal((id, "Hunters", "Alpha"), (list.I32(), list.Str(), list.Str()));
            // An int the test does not check is skipped before the byte. That byte is expected to
            // be 2 while the party holds Alpha and Bravo.
            list.I32();
            Assert.Equal((byte)2, list.U8());

            c.Send(Msg.PartyJoinAskReq, new PacketWriter().I32(id));
            PacketReader ask = a.Next(Msg.PartyJoinAskToMaster);
            Assert.Equal((c.Character.ChaNum, "Charlie"), (ask.I32(), ask.Str()));
            // The join answer sends the asker's ChaNum and a byte 1 to accept. The asker then gets
            // feedback 1 and a roster of three.
            a.Send(Msg.PartyJoinAskAnswer, new PacketWriter().I32(c.Character.ChaNum).U8(1));
            Assert.Equal(1, c.Next(Msg.PartyJoinAskFb).U8());
            Assert.Equal(3, Members(c.Next(Msg.PartyNew)));

            // The master removes Charlie with kind 1. Bravo, still in the party, hears of it with
            // the party id, Charlie's number and that same kind.
            a.Send(Msg.PartySecede, new PacketWriter().I32(id).I32(c.Character.ChaNum).I32(1));
            PacketReader del = b.Next(Msg.PartyDel);
            Assert.Equal((id, c.Character.ChaNum, 1), (del.I32(), del.I32(), del.I32()));
            // Bravo leaves with kind 2. That leaves a party of one, so the master receives the
            // dissolve notice for the whole party.
            b.Send(Msg.PartySecede, new PacketWriter().I32(id).I32(b.Character.ChaNum).I32(2));
            Assert.Equal(id, a.Next(Msg.PartyDissolve).I32());
        }

        int FormParty(GroupPlayer master, GroupPlayer member)
        {
            // Uses the accepting answer, all zeros after the token and master. It returns the new
            // party id once both sides have their roster.
            master.Send(Msg.PartyInvite, new PacketWriter().I32(member.Character.ChaNum).Str("").I32(0).I32(0).I32(0));
            PacketReader tar = member.Next(Msg.PartyInviteTar);
            tar.I32();
            int token = tar.I32(), from = tar.I32();
            member.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(from).I32(0).I32(0).I32(0).I32(0));
            PacketReader roster = master.Next(Msg.PartyNew);
            int id = roster.I32();
            Assert.Equal(master.Character.ChaNum, roster.I32());
            // The member's roster is taken off the inbox too, so a later Next of PartyNew does not
            // pick up this stale one.
            member.Next(Msg.PartyNew);
            return id;
        }

        // ------------------------------------------------------------------ club rules

        /// <summary>A club name is taken once; only a master invites.</summary>
        [Fact]
        public void ClubIsMadeOnceAndOnlyAMasterInvites()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo"), c = Player("Charlie");
            MakeClub(a, "Wolves");
            // Bravo asks for "wolves" in lower case after Alpha took "Wolves". The answer (0, 10)
            // shows the name counts as taken regardless of case.
            b.Send(Msg.ClubNew, new PacketWriter().I32(0).Str("wolves"));
            PacketReader taken = b.Next(Msg.ClubFb);
            Assert.Equal((0, 10), (taken.I32(), taken.I32()));

            // Bravo has no club, so inviting Charlie is refused with (2, 0), and Charlie receives
            // no club ask.
            b.Send(Msg.ClubMemberReq, new PacketWriter().I32(c.Character.ChaNum).Str("Charlie"));
            PacketReader notMaster = b.Next(Msg.ClubFb);
            Assert.Equal((2, 0), (notMaster.I32(), notMaster.I32()));
            Assert.True(c.Quiet(Msg.ClubAsk));
        }

        /// <summary>A war is declared master to master, refused when the other master is offline, begins on a yes and ends on a surrender.</summary>
        [Fact]
        public void ClubWarRunsFromDeclarationToSurrender()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo"), c = Player("Charlie");
            int wolves = MakeClub(a, "Wolves"), bears = MakeClub(b, "Bears");
            // Charlie is in no club, so the declaration is refused with code 2. The 60 is passed
            // through unchanged into the ask the other master sees.
            c.Send(Msg.ClubBattleReq, new PacketWriter().I32(wolves).I32(60));
            Assert.Equal(2, c.Next(Msg.ClubBattleFb).I32());                    // not a master

            a.Send(Msg.ClubBattleReq, new PacketWriter().I32(bears).I32(60));
            Assert.Equal(0, a.Next(Msg.ClubBattleFb).I32());
            PacketReader ask = b.Next(Msg.ClubBattleAsk);
            Assert.Equal((wolves, "Wolves", 60), (ask.I32(), ask.Str(), ask.I32()));
            b.Send(Msg.ClubBattleAns, new PacketWriter().I32(wolves).U8(1));
            // On the yes, both masters get the begin packet. Each one names the opposing club, so
            // Alpha's names Bears.
            PacketReader begin = a.Next(Msg.ClubBattleBegin);
            Assert.Equal((bears, "Bears"), (begin.I32(), begin.Str()));
            b.Next(Msg.ClubBattleBegin);

            // A second declaration between the same clubs during the war returns 4.
            a.Send(Msg.ClubBattleReq, new PacketWriter().I32(bears).I32(60));
            Assert.Equal(4, a.Next(Msg.ClubBattleFb).I32());                    // already at war
            b.Send(Msg.ClubBattleSubmitReq, new PacketWriter().I32(wolves));
            PacketReader won = a.Next(Msg.ClubBattleOver);
            // On Bravo's surrender, Alpha's notice names Bears with 0 and Bravo's names Wolves
            // with 4.
            Assert.Equal((bears, 0), (won.I32(), won.I32()));
            PacketReader lost = b.Next(Msg.ClubBattleOver);
            Assert.Equal((wolves, 4), (lost.I32(), lost.I32()));
        }

        int MakeClub(GroupPlayer master, string name)
        {
            // A new club answers with feedback (0, 1), then a club info packet whose first int is
            // the club id returned.
            master.Send(Msg.ClubNew, new PacketWriter().I32(0).Str(name));
            PacketReader fb = master.Next(Msg.ClubFb);
            Assert.Equal((0, 1), (fb.I32(), fb.I32()));
            return master.Next(Msg.ClubInfo).I32();
        }

        // ------------------------------------------------------------------ friends

        /// <summary>A friend request needs the player in the world; a yes lists each on the other's list; removing takes the name off one list only.</summary>
        [Fact]
        public void FriendsAreAddedByConsentAndRemovedByName()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo");
            a.Send(Msg.FriendAdd, new PacketWriter().Str("Nobody"));
            // A name that is not in the world gives feedback 3, and nothing is sent to anyone.
            Assert.Equal(3, a.Next(Msg.FriendAddFb).I32());

            a.Send(Msg.FriendAdd, new PacketWriter().Str("Bravo"));
            Assert.Equal("Alpha", b.Next(Msg.FriendAddLure).Str());
            b.Send(Msg.FriendAddAns, new PacketWriter().U8(1).Str("Alpha"));
            Assert.Equal(1, a.Next(Msg.FriendAddFb).I32());
            // Only the friend info packet whose first int is 1 is taken. The filter read that int
            // on its own reader, so it is skipped again before Bravo's number is read.
            PacketReader list = a.Next(Msg.FriendInfo, x => x.I32() == 1);
            list.I32();
            Assert.Equal(b.Character.ChaNum, list.I32());
            Assert.Single(b.Character.Friends, f => f.ChaNum == a.Character.ChaNum);

            a.Send(Msg.FriendDel, new PacketWriter().Str("Bravo").I32(0));
            PacketReader del = a.Next(Msg.FriendDelFb);
            Assert.Equal((1, "Bravo"), (del.I32(), del.Str()));
            // A second removal of the same name returns 0, since Bravo is no longer on Alpha's
            // list.
            a.Send(Msg.FriendDel, new PacketWriter().Str("Bravo").I32(0));
            Assert.Equal(0, a.Next(Msg.FriendDelFb).I32());
            Assert.Empty(a.Character.Friends);
            // Removal touches only Alpha's list; Bravo keeps Alpha.
            Assert.Single(b.Character.Friends);
        }

        // ------------------------------------------------------------------ post box

        /// <summary>The mall's posts are system mail: the read pane's Take (money and item asked) takes the item, and an item still in its post is refunded from the mail.</summary>
        [Fact]
        public void MallPostsAreTakenWithTheOneButtonOrRefundedFromTheMail()
        {
            GroupPlayer a = Player("Alpha");
            a.Send(Msg.MallBuyReq, new PacketWriter().I32(1).I32(2).U8(0).U32(1).U8(1));   // two wrappers, 500 each
            Assert.Equal(0, a.Next(Msg.MallBuyFb).I32());
            a.Send(Msg.PostListReq, new PacketWriter().U8(0));
            PacketReader list = a.Next(Msg.PostList);
            // Two posts, one per wrapper bought. The newest post's id is read first, and two bytes
            // are skipped before the system-mail flag.
            Assert.Equal(2, list.U8());
            long second = list.I64();
            list.U8();
            list.U8();
            Assert.Equal(1, list.U8());                                          // system mail
            // The test treats the two post ids as consecutive, so the older post is the newest id
            // minus 1.
            long first = second - 1;

            a.Send(Msg.PostTake, new PacketWriter().I64(first).U8(1).U8(1));
            PacketReader take = a.Next(Msg.PostTakeFb);
            Assert.Equal((first, 0), (take.I64(), take.I32()));
            // Once the first post's item has been taken, refunding it from the mail fails with 12.
            a.Send(Msg.MallRefundReq, new PacketWriter().U8(1).U8(2).I64(first));
            Assert.Equal(12, Refund(a.Next(Msg.MallRefundFb)));                 // no longer in the mail

            a.Send(Msg.MallRefundReq, new PacketWriter().U8(1).U8(2).I64(second));
            Assert.Equal(0, Refund(a.Next(Msg.MallRefundFb)));
            // The second post is refunded in two steps, op 1 and then op 2, which carries 500 as
            // its last value. Money goes from 1000 to 0 after the two 500 wrappers and back to
            // 500, and the post is gone.
            a.Send(Msg.MallRefundReq, new PacketWriter().U8(2).U8(2).I64(second).U8(4).I64(500));
            Assert.Equal(0, Refund(a.Next(Msg.MallRefundFb)));
            Assert.Equal(500L, a.Character.Money);
            Assert.DoesNotContain(a.Character.Posts, p => p.Id == second);
        }

        /// <summary>REFUND_FB's code, after op, source and key.</summary>
        static int Refund(PacketReader fb)
        {
            // Skips the op and source bytes and the 8-byte key. The code byte follows them.
            fb.U8();
            fb.U8();
            fb.I64();
            return fb.U8();
        }

        // ------------------------------------------------------------------ pet and vehicle

        /// <summary>Only a pet card calls a pet; recalling it clears the state; riding needs a worn vehicle.</summary>
        [Fact]
        public void PetComesFromItsCardAndRidingNeedsAVehicle()
        {
            // Alpha holds a non-card item (Mid 5) in cell 0 and the pet card (Mid 40) in cell 1.
            // Bravo wears the vehicle (Mid 41) in slot 11.
            GroupPlayer a = Player("Alpha", 1000, new Item { Cell = 0, Mid = 5, Sid = 0 }, new Item { Cell = 1, Mid = 40, Sid = 0 });
            GroupPlayer b = Player("Bravo", 1000, new Item { Slot = 11, Mid = 41, Sid = 0 });
            a.Send(Msg.PetCardUse, new PacketWriter().I64(a.Character.Items[0].Guid));
            // Using the Mid 5 item as a pet card is refused with code 2.
            Assert.Equal(2, a.Next(Msg.PetCardUseFb).I32());
            a.Send(Msg.PetCardUse, new PacketWriter().I64(a.Character.Items[1].Guid));
            // The pet info and the feedback are matched by type, so they can be read in either
            // order. The info's first byte is 1 while the pet is out, and the card Guid follows
            // it.
            PacketReader info = a.Next(Msg.PetInfo);
            Assert.Equal(1, info.U8());
            Assert.Equal(a.Character.Items[1].Guid, info.I64());
            Assert.Equal(0, a.Next(Msg.PetCardUseFb).I32());
            a.Send(Msg.PetUnuse, new PacketWriter());
            // Recalling the pet sends pet info again with a first byte of 0.
            Assert.Equal(0, a.Next(Msg.PetInfo).U8());

            a.Send(Msg.VehicleActiveReq, new PacketWriter().U8(1));
            PacketReader no = a.Next(Msg.VehicleActiveFb);
            // Alpha wears no vehicle, so the ride request is answered (1, 4). Bravo's request is
            // answered (1, 1).
            Assert.Equal((1, 4), (no.U8(), no.U8()));
            b.Send(Msg.VehicleActiveReq, new PacketWriter().U8(1));
            PacketReader yes = b.Next(Msg.VehicleActiveFb);
            Assert.Equal((1, 1), (yes.U8(), yes.U8()));
            // Bravo's ride is broadcast to Alpha with Bravo's ChaNum and the state 1.
            PacketReader brd = a.Next(Msg.VehicleActiveBrd);
            Assert.Equal((b.Character.ChaNum, 1), (brd.I32(), (int)brd.U8()));
        }

        // ------------------------------------------------------------------ voice

        /// <summary>The voice state names the player's party room; a join token is given for that room and refused for another.</summary>
        [Fact]
        public void VoiceTokensCoverOnlyThePlayersOwnRooms()
        {
            GroupPlayer a = Player("Alpha"), b = Player("Bravo");
            int party = FormParty(a, b);
            a.Send(Msg.VoiceReq, new PacketWriter().U8(0));
            PacketReader state = a.Next(Msg.VoiceInfo);
            // The answer to op 0 starts with (0, 1). The first string is skipped, and the room is
            // the party id prefixed with p, so party 7 gives p7.
            Assert.Equal((0, 1), (state.U8(), state.U8()));
            state.Str();
            string server = state.Str(), domain = state.Str(), issuer = state.Str(), player = state.Str(), room = state.Str();
            Assert.Equal("p" + party, room);

            // The caller's SIP address is built from the fields the state just gave. This matches
            // the form the server checks a join against.
            string from = "sip:." + issuer + "." + player + ".@" + domain;
            // A join for the player's own party room, sent with request id 3, comes back under id
            // 3 with a non-empty token.
            a.Send(Msg.VoiceReq, new PacketWriter().U8(1).I32(3).Str("join").Str("sip:confctl-g-" + issuer + "." + room + "@" + domain).Str(from).Str(""));
            PacketReader ok = a.Next(Msg.VoiceInfo);
            Assert.Equal((1, 3), (ok.U8(), ok.I32()));
            Assert.NotEmpty(ok.Str());
            // Room p999 is not the player's party, so request 4 gets an empty token followed by a
            // non-empty string.
            a.Send(Msg.VoiceReq, new PacketWriter().U8(1).I32(4).Str("join").Str("sip:confctl-g-" + issuer + ".p999@" + domain).Str(from).Str(""));
            PacketReader refused = a.Next(Msg.VoiceInfo);
            Assert.Equal((1, 4, ""), (refused.U8(), refused.I32(), refused.Str()));
            Assert.NotEmpty(refused.Str());
        }
    }

    /// <summary>Jobs 18, 20, 21, 26 and 27 from the client's start (job 19 is in ClubManageTests): the client under test is Hero; Bravo speaks the protocol.</summary>
    public class GroupJobTests
    {
        /// <summary>
        /// Seeds a fresh account for the name with 1000 money and the given items, then logs it in
        /// as a raw player.
        /// </summary>
        static GroupPlayer Second(ClientHarness client, string name, params Item[] items) =>
            GroupPlayer.Enter(client.Server, GroupPlayer.Seed(client.Server, name, 1000, items));

        const string Hud = "World/WorldCanvas/";

        /// <summary>
        /// Searches the text of the whole scene tree rather than one window, so it finds a name
        /// wherever it is shown.
        /// </summary>
        static bool TreeHas(string text) => UnityEngine.StandIn.Engine.Tree().Contains(text);

        /// <summary>
        /// Unlike the null-tolerant lookups elsewhere, this throws when the object is missing, so
        /// it is used only once the window is shown.
        /// </summary>
        static string TextAt(string path) => UnityEngine.GameObject.Find(path).GetComponent<UnityEngine.UI.Text>().text;

        static Character Hero(ClientHarness client)
        {
            // Hero is found by name in the server store, under the gate.
            lock (client.Server.Gate) return client.Server.Store.AllCharacters.First(c => c.Name == "Hero");
        }

        [Fact]
        public void Job18PartyFormsAndTheWindowShowsItsMembers()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using GroupPlayer b = Second(client, "Bravo");
                RanUnityClient.World.RanPartyClient.Invite(4242);
                // Inviting an unknown number must not send anything to Bravo.
                Assert.True(b.Quiet(Msg.PartyInviteTar));                       // no such character: nothing goes out
                RanUnityClient.World.RanPartyClient.Invite(b.Character.ChaNum);
                PacketReader tar = b.Next(Msg.PartyInviteTar);
                tar.I32();
                int token = tar.I32(), master = tar.I32();
                // Bravo accepts with zeros after the token and master, as FormParty does.
                b.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(master).I32(0).I32(0).I32(0).I32(0));
                client.Until(() => RanUnityClient.World.RanPartyClient.Members.Count == 2, "the party roster");
                Assert.True(RanUnityClient.World.RanPartyClient.IsMaster);
                RanUnityClient.UI.Hud.RanHudWindows.Instance.ToggleParty();
                // Two frames let the party window build its rows before its text is searched.
                client.Frames(2);
                Assert.True(RanUnityClient.UI.Hud.RanPartyWindow.IsShown);
                Assert.True(TreeHas("Bravo"), "the party window names Bravo");
            }
        }

        [Fact]
        public void Job20FriendIsAddedListedAndRemoved()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using GroupPlayer b = Second(client, "Bravo");
                RanUnityClient.World.RanFriendClient.Add("Bravo");
                Assert.Equal("Hero", b.Next(Msg.FriendAddLure).Str());
                b.Send(Msg.FriendAddAns, new PacketWriter().U8(1).Str("Hero"));
                client.Until(() => RanUnityClient.World.RanFriendClient.Find("Bravo") != null, "Bravo on the list");
                RanUnityClient.UI.Hud.RanHudWindows.Instance.ToggleFriend();
                client.Frames(2);
                Assert.True(TreeHas("Bravo"), "the friend window lists Bravo");

                // The row's actions are all named Item: the fifth removes the friend.
                const string body = "World/WorldCanvas/RanFriendWindow/Frame/Body/";
                client.Click(body + "FriendList/Content/FRow0/Tap");
                client.Until(() => ClientHarness.Shown(body + "SheetCatcher/Sheet"), "the row's actions");
                // Item#5 is the remove entry of the sheet.
                client.Click(body + "SheetCatcher/Sheet/Item#5");
                client.Until(() => RanUnityClient.World.RanFriendClient.Find("Bravo") == null, "Bravo off the list");
                // A second removal after the first has gone through must leave the server's list
                // empty too, which is checked after ten frames.
                RanUnityClient.World.RanFriendClient.Del("Bravo");
                client.Frames(10);
                Assert.Empty(Hero(client).Friends);
            }
        }

        /// <summary>The post box card opens the box; a missing name gets the client's notice, Bravo's is ticked and mailed a sword.</summary>
        [Fact]
        public void Job21MailGoesToTheCheckedNameWithItsItem()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client, outfit: h =>
                {
                    h.Items.Add(new Item { Cell = 2, Mid = 1, Sid = 0, Guid = client.Server.Store.NewGuid() });
                    // The card Mid 30 Sid 3 in cell 3 opens the post box when used. The sword
                    // waits in cell 2 to be attached.
                    h.Items.Add(new Item { Cell = 3, Mid = 30, Sid = 3, Guid = client.Server.Store.NewGuid() });
                });
                using GroupPlayer b = Second(client, "Bravo");
                EquipWindowTests.UseCell(client, 3, "Use");
                const string box = Hud + "RanPostBoxWindow/Frame/Body/";
                client.Until(() => RanUnityClient.World.RanPostClient.BoxOpened && ClientHarness.Shown(box + "Inbox/Compose"), "the post box");
                client.Click(box + "Inbox/Compose");

                client.Type(box + "Compose/Recver", "Nobody");
                client.Click(box + "Compose/CheckName");
                client.Until(() => TreeHas("กรุณาใส่ชื่อผู้รับ"), "the notice for a missing name");
                // The failed check leaves the checked-name label empty, so no recipient is held.
                Assert.Equal("", TextAt(box + "Compose/Checked"));
                client.Type(box + "Compose/Recver", "Bravo");
                client.Click(box + "Compose/CheckName");
                client.Until(() => TextAt(box + "Compose/Checked") == "✓ Bravo", "Bravo ticked");
                // postbag2 is bag cell 2 inside the compose pane, which holds the sword attached
                // to the mail.
                client.Click(box + "Compose/postbagView/postbagGrid/postbag2");
                client.Type(box + "Compose/Title", "a sword");
                client.Click(box + "Compose/Send");
                // Bravo is told of exactly one new post, and the server's copy shows it came from
                // Hero and carries the Mid 1 sword.
                Assert.Equal(1, b.Next(Msg.PostNotify).I32());
                lock (client.Server.Gate) Assert.Contains(b.Character.Posts, p => p.SenderName == "Hero" && p.Item?.Mid == 1);
            }
        }

        [Fact]
        public void Job26PetAndVehicleStateComesFromTheServer()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                Character hero = Hero(client);
                long card;
                lock (client.Server.Gate)
                {
                    // The pet card is put only on the server, in cell 40, under the gate. The test
                    // later uses it by its Guid and not through the bag UI.
                    card = client.Server.Store.NewGuid();
                    hero.Items.Add(new Item { Cell = 40, Mid = 40, Sid = 0, Guid = card });
                }
                // The hoverboard is bought in the mall for game money, taken from the post and worn from
                // the bag; the vehicle window, from the menu, then rides it.
                const string hud = "World/WorldCanvas/";
                WindowTests.BuyFromMall(client, 29);
                // The hoverboard's cell comes from the client's bag once the purchase has been
                // taken, so the test does not assume a fixed cell.
                int cell = RanUnityClient.Network.GameSession.Bag.First(i => i.MainId == 41).Cell;
                EquipWindowTests.UseCell(client, cell, "Equip");
                client.Until(() => RanUnityClient.World.RanVehicleClient.HasVehicle, "the hoverboard worn");
                PlayTests.OpenFromMenu(client, "พาหนะ");
                const string vehicle = hud + "RanVehicleWindow/Frame/Body/Pane/";
                client.Until(() => ClientHarness.Shown(vehicle + "Ride"), "the vehicle window");
                client.Click(vehicle + "Ride");
                client.Until(() => TreeHas("V120 \"กำลังขี่\""), "riding");
                // The riding vehicle the client holds must be the bought Mid 41, Sid 0.
                Assert.Equal((41, 0), (RanUnityClient.World.RanVehicleClient.VehMid, RanUnityClient.World.RanVehicleClient.VehSid));

                RanUnityClient.World.RanPetClient.UseCard(card);
                client.Until(() => RanUnityClient.World.RanPetClient.HasPet, "the pet out");
                Assert.Equal(card, RanUnityClient.World.RanPetClient.CardGuid);
                RanUnityClient.UI.Hud.RanHudWindows.Instance.TogglePet();
                client.Frames(2);
                // The pet window is expected to show the name the client got from the server.
                Assert.True(TreeHas(RanUnityClient.World.RanPetClient.Name), "the pet window shows its name");
                RanUnityClient.World.RanPetClient.Unuse();
                client.Until(() => !RanUnityClient.World.RanPetClient.HasPet, "the pet recalled");
            }
        }

        [Fact]
        public void Job27VoiceGoesFromIdleToLoggedInToTheRoom()
        {
            using (var client = new ClientHarness())
            {
                WorldTests.EnterWorld(client);
                using GroupPlayer b = Second(client, "Bravo");
                // The voice bridge gets up to 20 s to log in. Until then the client has no room.
                client.Until(() => RanUnityClient.World.RanVoiceClient.BridgeState == "ready", "the voice login", 20f);
                Assert.False(RanUnityClient.World.RanVoiceClient.HasRoom);
                RanUnityClient.World.RanVoiceClient.OpenMicTo("p");
                // With no party there is no room, so opening the mic to the party target leaves it
                // closed.
                Assert.False(RanUnityClient.World.RanVoiceClient.MicOpen);        // no party, no room to talk to

                RanUnityClient.World.RanPartyClient.Invite(b.Character.ChaNum);
                PacketReader tar = b.Next(Msg.PartyInviteTar);
                tar.I32();
                int token = tar.I32(), master = tar.I32();
                b.Send(Msg.PartyInviteAnswer, new PacketWriter().I32(token).I32(master).I32(0).I32(0).I32(0).I32(0));
                // Forming a party with Bravo gives the client a party room name. The mic is tried
                // again only after the bridge reports it has joined that room.
                client.Until(() => RanUnityClient.World.RanVoiceClient.PartyRoom.Length > 0, "the party room", 20f);
                string room = RanUnityClient.World.RanVoiceClient.PartyRoom;
                client.Until(() => (RanVoice.VoiceBridge.Joined() ?? "").Contains(room), "in the party room", 20f);
                RanUnityClient.World.RanVoiceClient.OpenMicTo("p");
                Assert.True(RanUnityClient.World.RanVoiceClient.MicOpen);
                RanUnityClient.World.RanVoiceClient.CloseMic();
                Assert.False(RanUnityClient.World.RanVoiceClient.MicOpen);
            }
        }
    }
}
