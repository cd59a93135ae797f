// Stand-in for the game server (not the real server): groups and companions - party, club and club battle, friends, the post box, pet, vehicle and the voice rooms' state and tokens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PartyInvite = 9170;
        public const uint PartyInviteAnswer = 9171;
        public const uint PartySecede = 9172;
        public const uint PartyAuthorityReq = 9173;
        public const uint PartyDissolveReq = 9174;
        public const uint PartyChangeOption = 9175;
        public const uint PartyRefreshReq = 9176;
        public const uint PartyInviteTar = 9180;
        public const uint PartyLureFb = 9181;
        public const uint PartyError = 9182;
        public const uint PartyNew = 9183;
        public const uint PartyDel = 9185;
        public const uint PartyDissolve = 9186;
        public const uint PartyAuthority = 9187;
        public const uint PartyBrd = 9190;
        public const uint PartyOptionBrd = 9191;
        public const uint PartyFinderListReq = 9860;
        public const uint PartyFinderList = 9861;
        public const uint PartyJoinAskReq = 9862;
        public const uint PartyJoinAskToMaster = 9863;
        public const uint PartyJoinAskAnswer = 9864;
        public const uint PartyJoinAskFb = 9865;
        public const uint PartySetName = 9866;
        public const uint PartyNameBrd = 9867;
        public const uint PartyGoalSet = 9868;
        public const uint PartyGoalBrd = 9869;

        public const uint ClubNew = 9260;
        public const uint ClubDissolveReq = 9261;
        public const uint ClubMemberReq = 9262;
        public const uint ClubMemberAns = 9263;
        public const uint ClubMemberDel = 9264;
        public const uint ClubSecede = 9265;
        public const uint ClubNoticeReq = 9270;
        public const uint ClubInfoReq = 9274;
        public const uint ClubInfo = 9285;
        public const uint ClubMembers = 9286;
        public const uint ClubMemberAdd = 9287;
        public const uint ClubMemberDelBrd = 9288;
        public const uint ClubGrades = 9290;
        public const uint ClubFb = 9291;
        public const uint ClubAsk = 9292;
        public const uint ClubNotice = 9293;
        public const uint ClubMasterChange = 9294;
        public const uint ClubDel = 9296;
        public const uint ClubBrd = 9297;
        public const uint ClubVoteReq = 9845;
        public const uint ClubVoteInfo = 9846;
        public const uint ClubBattleReq = 9760;
        public const uint ClubBattleAsk = 9761;
        public const uint ClubBattleAns = 9762;
        public const uint ClubBattleFb = 9763;
        public const uint ClubBattleBegin = 9764;
        public const uint ClubBattleOver = 9766;
        public const uint ClubBattleArmisticeReq = 9767;
        public const uint ClubBattleArmisticeAsk = 9768;
        public const uint ClubBattleArmisticeAns = 9769;
        public const uint ClubBattleArmisticeFb = 9780;
        public const uint ClubBattleSubmitReq = 9781;
        public const uint ClubBattleSubmitFb = 9782;

        public const uint FriendListReq = 9300;
        public const uint FriendAdd = 9301;
        public const uint FriendAddAns = 9302;
        public const uint FriendDel = 9303;
        public const uint FriendInfo = 9305;
        public const uint FriendAddLure = 9306;
        public const uint FriendAddFb = 9307;
        public const uint FriendDelFb = 9308;
        public const uint FriendState = 9310;

        public const uint PostBoxOpen = 9470;
        public const uint PostBoxOpenFb = 9471;
        public const uint PostBoxClose = 9472;
        public const uint PostListReq = 9473;
        public const uint PostList = 9474;
        public const uint PostReqChaNum = 9475;
        public const uint PostReqChaNumFb = 9476;
        public const uint PostSend = 9477;
        public const uint PostSendFb = 9478;
        public const uint PostRead = 9479;
        public const uint PostReadFb = 9480;
        public const uint PostTake = 9481;
        public const uint PostTakeFb = 9482;
        public const uint PostReturn = 9483;
        public const uint PostReturnFb = 9484;
        public const uint PostDelete = 9485;
        public const uint PostDeleteFb = 9486;
        public const uint PostNotify = 9487;

        public const uint PetCardUse = 9380;
        public const uint PetCardUseFb = 9381;
        public const uint PetInfo = 9382;
        public const uint PetUnuse = 9385;

        public const uint VehicleInfo = 9350;
        public const uint VehicleActiveReq = 9351;
        public const uint VehicleActiveFb = 9352;
        public const uint VehicleActiveBrd = 9353;

        public const uint VoiceReq = 0x2658;
        public const uint VoiceInfo = 0x2659;
    }

    public sealed class FriendEntry
    {
        public int ChaNum;
        public string Name;
        /// <summary>1 a friend, -1 blocked.</summary>
        public int Flag = 1;
    }

    public sealed class Post
    {
        public long Id;
        public byte State;
        public int SenderChaNum;
        public string SenderName;
        public long SendUnix;
        public long AttachMoney;
        public bool MoneyTaken, ItemTaken;
        public string Title, Content;
        public Item Item;
    }

    public sealed partial class Pet
    {
        public long CardGuid;
        public string Name;
        public int Full = 1000;
    }

    public sealed partial class Character
    {
        public List<FriendEntry> Friends = new List<FriendEntry>();
        public List<Post> Posts = new List<Post>();
        /// <summary>Pets known by their card; one may be out (<see cref="PetOut"/>).</summary>
        public List<Pet> Pets = new List<Pet>();
        public long PetOut;
        public int ClubId;
        [System.Text.Json.Serialization.JsonIgnore] public bool Riding;
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as RanPartyClient, RanClubClient,
    /// RanClubBattleClient, RanFriendClient, RanPostClient, RanPetClient, RanVehicleClient and
    /// RanVoiceClient write and read them.
    /// </summary>
    public sealed partial class Server
    {
        /// <summary>
        /// Forgets the group places of sessions whose connection has ended (party members, join
        /// asks, invitations); each group handler calls it first, as the closed-session hooks of
        /// Server.cs have no group part.
        /// </summary>
        private void PruneGroups()
        {
            foreach (Party p in parties.Values.ToList())
                foreach (Session gone in p.Members.Where(m => !IsLive(m)).ToList())
                    LeaveParty(p, gone, PartyActionNone);
            foreach (int token in partyInvites.Where(kv => !IsLive(kv.Value.From) || !IsLive(kv.Value.To)).Select(kv => kv.Key).ToList())
                partyInvites.Remove(token);
        }

        private bool IsLive(Session s) => s.InWorld != null && Sessions.Contains(s);

        // ================================================================== party

        public const int PartyMax = 8;
        public const int PartyInviteSeconds = 30;
        private const int LureOk = 0, LureRefuse = 1, LureFull = 2, LureOther = 3, LureNoChar = 4, LureTimeOver = 9;
        private const int PartyErrorNoParty = 2, PartyErrorNoMaster = 5, PartyErrorLureFull = 7;
        private const int PartyActionNone = 0, PartyActionBan = 1, PartyActionSecede = 2;
        private const int PartyGoalKinds = 5;

        private sealed class Party
        {
            public int Id;
            public Session Master;
            public readonly List<Session> Members = new List<Session>();
            public int Item, Money, Filter;
            public string Name = string.Empty;
            public int Goal;
            public string GoalNote = string.Empty;
        }

        private sealed class PartyInviteInfo
        {
            public Session From, To;
            public DateTime Expires;
            public int Item, Money, Filter;
        }

        private readonly Dictionary<int, Party> parties = new Dictionary<int, Party>();
        private readonly Dictionary<int, PartyInviteInfo> partyInvites = new Dictionary<int, PartyInviteInfo>();
        /// <summary>Join asks from the finder: asker -> party id.</summary>
        private readonly Dictionary<Session, int> partyJoinAsks = new Dictionary<Session, int>();
        private int nextPartyId = 1, nextPartyToken = 1;

        private Party PartyOf(Session s) => parties.Values.FirstOrDefault(p => p.Members.Contains(s));

        private IEnumerable<Session> PartySessions(Session s)
        {
            Party p = PartyOf(s);
            return p != null ? p.Members.ToList() : new List<Session> { s };
        }

        private static PacketWriter WritePartyMember(PacketWriter w, Character c) =>
            w.I32(c.ChaNum).I32(c.ClassIndex).I32(c.School).I32(c.Level).I32(c.MapId)
             .I32(c.Hp).I32(c.MaxHp).I32(c.Mp).I32(c.MaxMp).Str(c.Name);

        /// <summary>PARTY_NEW: int id, master, item, money, filter, int count + members (master first), int goal, str note, str name.</summary>
        private static PacketWriter PartyRoster(Party p)
        {
            var w = new PacketWriter().I32(p.Id).I32(p.Master.InWorld.ChaNum).I32(p.Item).I32(p.Money).I32(p.Filter);
            List<Session> ordered = p.Members.OrderBy(m => m == p.Master ? 0 : 1).ToList();
            w.I32(ordered.Count);
            foreach (Session m in ordered) WritePartyMember(w, m.InWorld);
            return w.I32(p.Goal).Str(p.GoalNote).Str(p.Name);
        }

        private void ToParty(Party p, uint type, PacketWriter w)
        {
            byte[] payload = w.ToArray();
            foreach (Session m in p.Members) m.Send(type, payload);
        }

        /// <summary>PARTY_BRD: int chaNum, int party id (0 none), int flags (1 master) - to the member's map.</summary>
        private void SendPartyTag(Session s, Party p)
        {
            var w = new PacketWriter().I32(s.InWorld.ChaNum).I32(p != null ? p.Id : 0).I32(p != null && p.Master == s ? 1 : 0);
            SendToMap(s, Msg.PartyBrd, w, true);
        }

        private void JoinParty(Party p, Session s)
        {
            p.Members.Add(s);
            ToParty(p, Msg.PartyNew, PartyRoster(p));
            foreach (Session m in p.Members) SendPartyTag(m, p);
            foreach (Session m in p.Members) SendPartyMemberUpdate(m);
        }

        /// <summary>Takes a member out (PARTY_DEL to all, itself included); a party of one is dissolved, a leaving master hands over.</summary>
        private void LeaveParty(Party p, Session s, int action)
        {
            var del = new PacketWriter().I32(p.Id).I32(s.InWorld?.ChaNum ?? 0).I32(action);
            ToParty(p, Msg.PartyDel, del);
            p.Members.Remove(s);
            if (s.InWorld != null && Sessions.Contains(s)) SendPartyTag(s, null);
            if (p.Members.Count < 2)
            {
                DissolveParty(p);
                return;
            }
            if (p.Master == s)
            {
                Session next = p.Members[0];
                p.Master = next;
                ToParty(p, Msg.PartyAuthority, new PacketWriter().I32(p.Id).I32(next.InWorld.ChaNum).I32(0).Str(string.Empty));
            }
        }

        private void DissolveParty(Party p)
        {
            ToParty(p, Msg.PartyDissolve, new PacketWriter().I32(p.Id));
            parties.Remove(p.Id);
            foreach (Session m in p.Members.Where(IsLive)) SendPartyTag(m, null);
            p.Members.Clear();
        }

        /// <summary>
        /// PARTY_INVITE: int target, str name, int item, money, filter -> PARTY_INVITE_TAR to the
        /// target: int party id (0 before the party exists), int token, int master, int timeout s,
        /// str master name, int item, money, filter; PARTY_LURE_FB: int code, int target, str name
        /// to the inviter (code 0 when the invitation went out).
        /// </summary>
        [Packet(Msg.PartyInvite)]
        private void OnPartyInvite(Session s, PacketReader r)
        {
            int target = r.I32();
            string name = r.Str();
            int item = r.I32(), money = r.I32(), filter = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Session to = target != 0 ? SessionOfChaNum(target) : SessionOfName(name);
            Party mine = PartyOf(s);
            int code = LureOk;
            if (to == null || to == s || to.Channel != s.Channel) code = LureNoChar;
            else if (mine != null && mine.Master != s) code = LureOther;
            else if (PartyOf(to) != null) code = LureOther;
            else if (mine != null && mine.Members.Count >= PartyMax) code = LureFull;
            string toName = to?.InWorld?.Name ?? name;
            if (code == LureOk)
            {
                int token = nextPartyToken++;
                partyInvites[token] = new PartyInviteInfo
                {
                    From = s, To = to, Expires = DateTime.UtcNow.AddSeconds(PartyInviteSeconds),
                    Item = mine?.Item ?? item, Money = mine?.Money ?? money, Filter = mine?.Filter ?? filter,
                };
                PartyInviteInfo inv = partyInvites[token];
                to.Send(Msg.PartyInviteTar, new PacketWriter().I32(mine?.Id ?? 0).I32(token).I32(s.InWorld.ChaNum)
                    .I32(PartyInviteSeconds).Str(s.InWorld.Name).I32(inv.Item).I32(inv.Money).I32(inv.Filter));
            }
            s.Send(Msg.PartyLureFb, new PacketWriter().I32(code).I32(to?.InWorld?.ChaNum ?? target).Str(toName));
        }

        /// <summary>
        /// PARTY_INVITE_ANSWER: int token, int master, int answer (0 yes, 1 no), int item, money,
        /// filter -> a refusal or a lapsed invitation is told to the master (PARTY_LURE_FB); a yes
        /// forms the party (or adds to it) and sends PARTY_NEW to every member.
        /// </summary>
        [Packet(Msg.PartyInviteAnswer)]
        private void OnPartyInviteAnswer(Session s, PacketReader r)
        {
            int token = r.I32();
            int master = r.I32();
            int answer = r.I32();
            r.I32(); r.I32(); r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            if (!partyInvites.TryGetValue(token, out PartyInviteInfo inv) || inv.To != s || inv.From.InWorld.ChaNum != master) return;
            partyInvites.Remove(token);
            Session from = inv.From;
            var fb = new PacketWriter();
            if (answer != 0)
            {
                from.Send(Msg.PartyLureFb, fb.I32(LureRefuse).I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
                return;
            }
            if (DateTime.UtcNow > inv.Expires)
            {
                from.Send(Msg.PartyLureFb, fb.I32(LureTimeOver).I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
                return;
            }
            Party p = PartyOf(from);
            if (PartyOf(s) != null || (p != null && p.Master != from))
            {
                from.Send(Msg.PartyLureFb, fb.I32(LureOther).I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
                return;
            }
            if (p != null && p.Members.Count >= PartyMax)
            {
                s.Send(Msg.PartyError, new PacketWriter().I32(p.Id).I32(PartyErrorLureFull).Str(from.InWorld.Name));
                return;
            }
            if (p == null)
            {
                p = new Party { Id = nextPartyId++, Master = from, Item = inv.Item, Money = inv.Money, Filter = inv.Filter };
                p.Members.Add(from);
                parties[p.Id] = p;
            }
            JoinParty(p, s);
        }

        /// <summary>PARTY_SECEDE: int party, int chaNum, int action -> PARTY_DEL to the party (a member leaves, or the master bans one).</summary>
        [Packet(Msg.PartySecede)]
        private void OnPartySecede(Session s, PacketReader r)
        {
            int partyId = r.I32();
            int chaNum = r.I32();
            int action = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null || p.Id != partyId)
            {
                s.Send(Msg.PartyError, new PacketWriter().I32(partyId).I32(PartyErrorNoParty).Str(string.Empty));
                return;
            }
            Session who = p.Members.FirstOrDefault(m => m.InWorld.ChaNum == chaNum);
            if (who == null) return;
            if (who != s && p.Master != s)
            {
                s.Send(Msg.PartyError, new PacketWriter().I32(p.Id).I32(PartyErrorNoMaster).Str(string.Empty));
                return;
            }
            LeaveParty(p, who, who == s ? PartyActionSecede : PartyActionBan);
        }

        /// <summary>PARTY_AUTHORITY_REQ: int party, int new master -> PARTY_AUTHORITY: int party, int new, int old, str old name.</summary>
        [Packet(Msg.PartyAuthorityReq)]
        private void OnPartyAuthority(Session s, PacketReader r)
        {
            int partyId = r.I32();
            int chaNum = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            Session to = p?.Members.FirstOrDefault(m => m.InWorld.ChaNum == chaNum);
            if (p == null || p.Id != partyId || p.Master != s || to == null || to == s) return;
            p.Master = to;
            ToParty(p, Msg.PartyAuthority, new PacketWriter().I32(p.Id).I32(chaNum).I32(s.InWorld.ChaNum).Str(s.InWorld.Name));
            foreach (Session m in p.Members) SendPartyTag(m, p);
        }

        /// <summary>PARTY_DISSOLVE_REQ: int party -> PARTY_DISSOLVE: int party, to all (the master only).</summary>
        [Packet(Msg.PartyDissolveReq)]
        private void OnPartyDissolve(Session s, PacketReader r)
        {
            int partyId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null || p.Id != partyId || p.Master != s) return;
            DissolveParty(p);
        }

        /// <summary>PARTY_CHANGE_OPTION: int party, item, money, filter -> PARTY_OPTION_BRD: int party, master, item, money, filter.</summary>
        [Packet(Msg.PartyChangeOption)]
        private void OnPartyOption(Session s, PacketReader r)
        {
            int partyId = r.I32();
            int item = r.I32(), money = r.I32(), filter = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null || p.Id != partyId || p.Master != s || item < 0 || money < 0 || filter < 0) return;
            p.Item = item;
            p.Money = money;
            p.Filter = filter;
            ToParty(p, Msg.PartyOptionBrd, new PacketWriter().I32(p.Id).I32(s.InWorld.ChaNum).I32(item).I32(money).I32(filter));
        }

        /// <summary>PARTY_REFRESH_REQ: int party, int 0 -> PARTY_NEW, or PARTY_ERROR no party.</summary>
        [Packet(Msg.PartyRefreshReq)]
        private void OnPartyRefresh(Session s, PacketReader r)
        {
            int partyId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null) s.Send(Msg.PartyError, new PacketWriter().I32(partyId).I32(PartyErrorNoParty).Str(string.Empty));
            else s.Send(Msg.PartyNew, PartyRoster(p));
        }

        /// <summary>
        /// PARTY_FINDER_LIST_REQ (empty) -> int count, per party int id, str name, str master, int
        /// master level, byte members, byte max, int map; then int count, per party int id, int
        /// goal, str note. Parties on the asker's channel.
        /// </summary>
        [Packet(Msg.PartyFinderListReq)]
        private void OnPartyFinderList(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            PruneGroups();
            List<Party> list = parties.Values.Where(p => p.Master.Channel == s.Channel).OrderBy(p => p.Id).ToList();
            var w = new PacketWriter().I32(list.Count);
            foreach (Party p in list)
            {
                Character m = p.Master.InWorld;
                w.I32(p.Id).Str(p.Name).Str(m.Name).I32(m.Level).U8((byte)p.Members.Count).U8(PartyMax).I32(m.MapId);
            }
            w.I32(list.Count);
            foreach (Party p in list) w.I32(p.Id).I32(p.Goal).Str(p.GoalNote);
            s.Send(Msg.PartyFinderList, w);
        }

        private const byte JoinRefused = 0, JoinAccepted = 1, JoinFull = 2, JoinGone = 3, JoinHasParty = 4;

        /// <summary>PARTY_JOIN_ASK_REQ: int party -> PARTY_JOIN_ASK_TO_MASTER: int asker, str name, int level, int 0; or PARTY_JOIN_ASK_FB: byte code.</summary>
        [Packet(Msg.PartyJoinAskReq)]
        private void OnPartyJoinAsk(Session s, PacketReader r)
        {
            int partyId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            parties.TryGetValue(partyId, out Party p);
            byte code = PartyOf(s) != null ? JoinHasParty : p == null ? JoinGone : p.Members.Count >= PartyMax ? JoinFull : (byte)255;
            if (code != 255)
            {
                s.Send(Msg.PartyJoinAskFb, new PacketWriter().U8(code));
                return;
            }
            partyJoinAsks[s] = partyId;
            p.Master.Send(Msg.PartyJoinAskToMaster, new PacketWriter().I32(s.InWorld.ChaNum).Str(s.InWorld.Name).I32(s.InWorld.Level).I32(0));
        }

        /// <summary>PARTY_JOIN_ASK_ANSWER: int asker, byte yes -> PARTY_JOIN_ASK_FB: byte code to the asker; a yes adds them (PARTY_NEW to all).</summary>
        [Packet(Msg.PartyJoinAskAnswer)]
        private void OnPartyJoinAnswer(Session s, PacketReader r)
        {
            int asker = r.I32();
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            Session who = partyJoinAsks.Keys.FirstOrDefault(k => IsLive(k) && k.InWorld.ChaNum == asker);
            if (p == null || p.Master != s || who == null || partyJoinAsks[who] != p.Id) return;
            partyJoinAsks.Remove(who);
            byte code = yes == 0 ? JoinRefused : PartyOf(who) != null ? JoinHasParty : p.Members.Count >= PartyMax ? JoinFull : JoinAccepted;
            who.Send(Msg.PartyJoinAskFb, new PacketWriter().U8(code));
            if (code == JoinAccepted) JoinParty(p, who);
        }

        /// <summary>PARTY_SET_NAME: str name -> PARTY_NAME_BRD: str name, to the party (the master only).</summary>
        [Packet(Msg.PartySetName)]
        private void OnPartySetName(Session s, PacketReader r)
        {
            string name = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null || p.Master != s || name.Length > 32) return;
            p.Name = name;
            ToParty(p, Msg.PartyNameBrd, new PacketWriter().Str(name));
        }

        /// <summary>PARTY_GOAL_SET: int goal, str note -> PARTY_GOAL_BRD: int party, int goal, str note (the master only).</summary>
        [Packet(Msg.PartyGoalSet)]
        private void OnPartyGoal(Session s, PacketReader r)
        {
            int goal = r.I32();
            string note = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Party p = PartyOf(s);
            if (p == null || p.Master != s || goal < 0 || goal >= PartyGoalKinds) return;
            p.Goal = goal;
            p.GoalNote = note.Length > 64 ? note.Substring(0, 64) : note;
            ToParty(p, Msg.PartyGoalBrd, new PacketWriter().I32(p.Id).I32(p.Goal).Str(p.GoalNote));
        }

        // ================================================================== club

        public const int ClubMaxMembers = 30;
        public const int ClubMakeLevel = 1;
        public const int ClubNameMax = 10;
        private const int KindNew = 0, KindDis = 1, KindMemberReq = 2, KindMemberDel = 3, KindSecede = 4, KindNotice = 8;
        private const int ClubNewAlready = 2, ClubNewMasterLevel = 7, ClubNewNameTaken = 10, ClubNewBadName = 11;
        private const int ClubReqOk = 1, ClubReqRefuse = 2, ClubReqAlready = 3, ClubReqMax = 4, ClubReqNone = 9, ClubFail = 0;
        private const int AskJoin = 0;
        private const uint AllAuth = 0x1FFF;

        private sealed class ClubMember
        {
            public int ChaNum;
            public int Grade;
            public string Nick = string.Empty;
            public DateTime LastSeen = DateTime.UtcNow;
            public int VotedFor;
        }

        private sealed partial class Club
        {
            public int Id;
            public string Name;
            public int Master;
            public long Organized;
            public string Notice = string.Empty, NoticeBy = string.Empty;
            public long NoticeAt;
            public int Win, Draw, Lose;
            public readonly List<ClubMember> Members = new List<ClubMember>();
            public ClubMember Find(int chaNum) => Members.FirstOrDefault(m => m.ChaNum == chaNum);
        }

        private readonly Dictionary<int, Club> clubs = new Dictionary<int, Club>();
        private int nextClubId = 1;
        /// <summary>Club joins asked: invited session -> inviting master.</summary>
        private readonly Dictionary<Session, Session> clubAsks = new Dictionary<Session, Session>();

        private Character CharacterOf(int chaNum) => Store.AllCharacters.FirstOrDefault(c => c.ChaNum == chaNum);

        /// <summary>The character of this name, in any case, or null.</summary>
        private Character CharacterNamed(string name) =>
            Store.AllCharacters.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

        private Club ClubOf(Session s)
        {
            if (s.InWorld == null || !clubs.TryGetValue(s.InWorld.ClubId, out Club club)) return null;
            ClubMember me = club.Find(s.InWorld.ChaNum);
            if (me == null) return null;
            me.LastSeen = DateTime.UtcNow;
            return club;
        }

        private IEnumerable<Session> ClubSessions(Club club) =>
            InWorldSessions.Where(x => club.Find(x.InWorld.ChaNum) != null && x.InWorld.ClubId == club.Id).ToList();

        private IEnumerable<Session> ClubChatListeners(Session s, bool alliance)
        {
            Club club = ClubOf(s);
            return club != null ? ClubSessions(club) : new[] { s };
        }

        private void ToClub(Club club, uint type, PacketWriter w)
        {
            byte[] payload = w.ToArray();
            foreach (Session m in ClubSessions(club)) m.Send(type, payload);
        }

        private static void ClubFeedback(Session s, int kind, int code, long value, string text) =>
            s.Send(Msg.ClubFb, new PacketWriter().I32(kind).I32(code).I64(value).Str(text ?? string.Empty));

        private PacketWriter WriteClubMember(PacketWriter w, ClubMember m)
        {
            Character c = CharacterOf(m.ChaNum);
            bool online = SessionOfChaNum(m.ChaNum) != null;
            return w.I32(m.ChaNum).I32(c?.ClassIndex ?? 0).I32(c?.Level ?? 0).I32(m.Grade).I32(c?.MapId ?? 0)
                    .U8(online ? (byte)1 : (byte)0).I64(new DateTimeOffset(m.LastSeen).ToUnixTimeSeconds())
                    .Str(c?.Name ?? string.Empty).Str(m.Nick);
        }

        /// <summary>CLUB_INFO, CLUB_GRADES and CLUB_MEMBERS (one packet, end byte 1, then each member's channel) to one session.</summary>
        private void SendClub(Session s, Club club)
        {
            if (club == null)
            {
                s.Send(Msg.ClubInfo, new PacketWriter().I32(0));
                return;
            }
            Character master = CharacterOf(club.Master);
            ClubMember me = club.Find(s.InWorld.ChaNum);
            var info = new PacketWriter().I32(club.Id).Str(club.Name).I32(club.Master).Str(master?.Name ?? string.Empty)
                .I32(master?.Level ?? 0).I32(0).I32(club.Rank).I32(ClubMarkVer(club.Id))
                .I64(club.Organized).I64(0).I64(0)
                .I32(club.Members.Count).I32(ClubMaxMembers).I32(0)
                .I64(club.NoticeAt).Str(club.Notice).Str(club.NoticeBy).Str(string.Empty)
                .I32(me?.Grade ?? 0).Str(me?.Nick ?? string.Empty);
            WriteAlliance(info, club)
                .I32(club.Win).I32(club.Draw).I32(club.Lose);
            s.Send(Msg.ClubInfo, info);
            s.Send(Msg.ClubGrades, WriteClubGrades(club));
            var members = new PacketWriter().I32(club.Members.Count).I32(club.Members.Count);
            foreach (ClubMember m in club.Members) WriteClubMember(members, m);
            members.U8(1);
            foreach (ClubMember m in club.Members) members.I32(SessionOfChaNum(m.ChaNum)?.Channel?.ChannelNo ?? 0);
            s.Send(Msg.ClubMembers, members);
        }

        /// <summary>CLUB_BRD: int chaNum, int club, str club name, str nick - the club tag, to the player's channel.</summary>
        private void SendClubTag(Session s, Club club)
        {
            var w = new PacketWriter().I32(s.InWorld.ChaNum).I32(club?.Id ?? 0).Str(club?.Name ?? string.Empty)
                .Str(club?.Find(s.InWorld.ChaNum)?.Nick ?? string.Empty);
            byte[] payload = w.ToArray();
            foreach (Session x in InWorldSessions.Where(x => x.Channel == s.Channel)) x.Send(Msg.ClubBrd, payload);
        }

        private static bool ClubNameFits(string name) =>
            name.Length >= 2 && name.Length <= ClubNameMax && name.All(ch => char.IsLetterOrDigit(ch));

        /// <summary>
        /// CLUB_NEW: int npc, str name -> CLUB_FB (kind 0): 1 made, 2 already in a club, 7 level
        /// too low, 10 name taken, 11 bad name; when made CLUB_INFO, CLUB_GRADES, CLUB_MEMBERS and
        /// the tag (CLUB_BRD) to the channel.
        /// </summary>
        [Packet(Msg.ClubNew)]
        private void OnClubNew(Session s, PacketReader r)
        {
            r.I32();
            string name = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            int code = ClubOf(s) != null ? ClubNewAlready
                : c.Level < ClubMakeLevel ? ClubNewMasterLevel
                : !ClubNameFits(name) ? ClubNewBadName
                : clubs.Values.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) ? ClubNewNameTaken
                : 1;
            if (code != 1)
            {
                ClubFeedback(s, KindNew, code, ClubMakeLevel, name);
                return;
            }
            var club = new Club { Id = nextClubId++, Name = name, Master = c.ChaNum, Organized = UnixNow };
            club.Members.Add(new ClubMember { ChaNum = c.ChaNum, Grade = 0 });
            clubs[club.Id] = club;
            c.ClubId = club.Id;
            Store.Save();
            ClubFeedback(s, KindNew, 1, 0, name);
            SendClub(s, club);
            SendClubTag(s, club);
        }

        /// <summary>CLUB_INFO_REQ (empty) -> the club (CLUB_INFO etc.), or CLUB_INFO with id 0; and the tags of club members in sight.</summary>
        [Packet(Msg.ClubInfoReq)]
        private void OnClubInfoReq(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendClub(s, ClubOf(s));
            foreach (Session x in InWorldSessions.Where(x => x != s && x.Channel == s.Channel))
            {
                Club other = ClubOf(x);
                if (other == null) continue;
                s.Send(Msg.ClubBrd, new PacketWriter().I32(x.InWorld.ChaNum).I32(other.Id).Str(other.Name).Str(other.Find(x.InWorld.ChaNum).Nick));
            }
        }

        /// <summary>
        /// CLUB_MEMBER_REQ: int chaNum, str name -> CLUB_ASK: int master, int 0 (join), str master
        /// name, str club name to the player; refusals as CLUB_FB kind 2 (3 already in a club, 4
        /// club full, 9 not in the world, 0 not the master).
        /// </summary>
        [Packet(Msg.ClubMemberReq)]
        private void OnClubMemberReq(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            string name = r.Str();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            Session to = chaNum != 0 ? SessionOfChaNum(chaNum) : SessionOfName(name);
            string toName = to?.InWorld.Name ?? name;
            int code = club == null || club.Master != s.InWorld.ChaNum ? ClubFail
                : to == null || to == s ? ClubReqNone
                : ClubOf(to) != null ? ClubReqAlready
                : club.Members.Count >= ClubMaxMembers ? ClubReqMax : ClubReqOk;
            if (code != ClubReqOk)
            {
                ClubFeedback(s, KindMemberReq, code, 0, toName);
                return;
            }
            clubAsks[to] = s;
            to.Send(Msg.ClubAsk, new PacketWriter().I32(s.InWorld.ChaNum).I32(AskJoin).Str(s.InWorld.Name).Str(club.Name));
        }

        /// <summary>
        /// CLUB_MEMBER_ANS: int master, byte yes -> CLUB_FB kind 2 to the master (1 joined, 2
        /// refused); on a yes CLUB_MEMBER_ADD to the members, the club to the new member and its tag.
        /// </summary>
        [Packet(Msg.ClubMemberAns)]
        private void OnClubMemberAns(Session s, PacketReader r)
        {
            int master = r.I32();
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            if (!clubAsks.TryGetValue(s, out Session from) || !IsLive(from) || from.InWorld.ChaNum != master) return;
            clubAsks.Remove(s);
            Club club = ClubOf(from);
            if (club == null) return;
            if (yes == 0 || ClubOf(s) != null || club.Members.Count >= ClubMaxMembers)
            {
                ClubFeedback(from, KindMemberReq, yes == 0 ? ClubReqRefuse : ClubOf(s) != null ? ClubReqAlready : ClubReqMax, 0, s.InWorld.Name);
                return;
            }
            var member = new ClubMember { ChaNum = s.InWorld.ChaNum, Grade = 1 };
            club.Members.Add(member);
            s.InWorld.ClubId = club.Id;
            Store.Save();
            ToClub(club, Msg.ClubMemberAdd, WriteClubMember(new PacketWriter(), member).I32(s.Channel?.ChannelNo ?? 0));
            ClubFeedback(from, KindMemberReq, ClubReqOk, 0, s.InWorld.Name);
            SendClub(s, club);
            SendClubTag(s, club);
        }

        private void DropClubMember(Club club, int chaNum, bool secede)
        {
            Character c = CharacterOf(chaNum);
            ToClub(club, Msg.ClubMemberDelBrd, new PacketWriter().I32(chaNum).U8(secede ? (byte)1 : (byte)0).Str(c?.Name ?? string.Empty));
            club.Members.RemoveAll(m => m.ChaNum == chaNum);
            if (c != null) c.ClubId = 0;
            Session gone = SessionOfChaNum(chaNum);
            if (gone != null)
            {
                gone.Send(Msg.ClubDel, new PacketWriter());
                SendClubTag(gone, null);
            }
            Store.Save();
        }

        /// <summary>CLUB_MEMBER_DEL: int chaNum -> CLUB_FB kind 3 (1 done, 0 not the master or not a member); CLUB_MEMBER_DEL_BRD to the club, CLUB_DEL to the one put out.</summary>
        [Packet(Msg.ClubMemberDel)]
        private void OnClubMemberDel(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            bool ok = club != null && club.Master == s.InWorld.ChaNum && chaNum != club.Master && club.Find(chaNum) != null;
            ClubFeedback(s, KindMemberDel, ok ? 1 : 0, chaNum, string.Empty);
            if (ok) DropClubMember(club, chaNum, false);
        }

        /// <summary>CLUB_SECEDE (empty) -> CLUB_FB kind 4 (1 left; 0 for the master, who must dissolve instead).</summary>
        [Packet(Msg.ClubSecede)]
        private void OnClubSecede(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            Club club = ClubOf(s);
            bool ok = club != null && club.Master != s.InWorld.ChaNum;
            ClubFeedback(s, KindSecede, ok ? 1 : 0, 0, string.Empty);
            if (ok) DropClubMember(club, s.InWorld.ChaNum, true);
        }

        /// <summary>CLUB_DISSOLVE_REQ: byte cancel -> CLUB_FB kind 1 (1 dissolved, 0 not the master); CLUB_DEL to every member.</summary>
        [Packet(Msg.ClubDissolveReq)]
        private void OnClubDissolve(Session s, PacketReader r)
        {
            byte cancel = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            bool ok = club != null && club.Master == s.InWorld.ChaNum && cancel == 0;
            ClubFeedback(s, KindDis, ok ? 1 : 0, 0, string.Empty);
            if (!ok) return;
            foreach (Session m in ClubSessions(club).ToList())
            {
                m.Send(Msg.ClubDel, new PacketWriter());
                m.InWorld.ClubId = 0;
                SendClubTag(m, null);
            }
            foreach (ClubMember m in club.Members)
            {
                Character c = CharacterOf(m.ChaNum);
                if (c != null) c.ClubId = 0;
            }
            foreach (ClubWar w in clubWars.Where(w => w.A == club.Id || w.B == club.Id).ToList()) EndClubWar(w, OverDraw, OverDraw);
            clubs.Remove(club.Id);
            Store.Save();
        }

        /// <summary>CLUB_NOTICE_REQ: str notice -> CLUB_NOTICE: long unix, str notice, str by, to the club; CLUB_FB kind 8 (1 set, 2 not the master).</summary>
        [Packet(Msg.ClubNoticeReq)]
        private void OnClubNoticeReq(Session s, PacketReader r)
        {
            string notice = r.Str();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            if (club == null) return;
            if (club.Master != s.InWorld.ChaNum)
            {
                ClubFeedback(s, KindNotice, 2, 0, string.Empty);
                return;
            }
            club.Notice = notice.Length > 500 ? notice.Substring(0, 500) : notice;
            club.NoticeBy = s.InWorld.Name;
            club.NoticeAt = UnixNow;
            ToClub(club, Msg.ClubNotice, new PacketWriter().I64(club.NoticeAt).Str(club.Notice).Str(club.NoticeBy));
            ClubFeedback(s, KindNotice, 1, 0, string.Empty);
        }

        // ---- the vote for a new master

        private const byte VoteStatus = 0, VoteCast = 1, VoteWithdraw = 2;

        /// <summary>
        /// CLUB_VOTE_REQ: byte op (0 status, 1 cast + int candidate, 2 withdraw) -> CLUB_VOTE_INFO to
        /// the asker (to the club after a cast or withdraw): byte ver 1, byte open, int master, str
        /// master name, int master offline hours (-1 online), int days away that open the vote, int votes needed, int my vote,
        /// byte can vote, str reason, u16 n + per candidate int chaNum, str name, int level, byte
        /// class, int votes, byte eligible, str note; str message. The vote is open while the
        /// master is away; a candidate with a majority of the other members becomes master
        /// (CLUB_MASTER_CHANGE: int master, int level, str name, then the old master's CLUB_MEMBER_GRADE_BRD, to the club).
        /// </summary>
        [Packet(Msg.ClubVoteReq)]
        private void OnClubVote(Session s, PacketReader r)
        {
            byte op = r.U8();
            int candidate = op == VoteCast ? r.I32() : 0;
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            if (club == null) return;
            ClubMember me = club.Find(s.InWorld.ChaNum);
            string message = string.Empty;
            bool open = VoteOpen(club);
            if (op == VoteCast || op == VoteWithdraw)
            {
                if (!open || me.ChaNum == club.Master) message = "The vote is closed.";
                else if (op == VoteCast && (club.Find(candidate) == null || candidate == club.Master)) message = "No such candidate.";
                else
                {
                    me.VotedFor = op == VoteCast ? candidate : 0;
                    if (op == VoteCast && VotesFor(club, candidate) >= VotesNeeded(club))
                    {
                        ChangeClubMaster(club, candidate);
                        message = (CharacterOf(candidate)?.Name ?? string.Empty) + " is the new master.";
                    }
                    foreach (Session m in ClubSessions(club)) m.Send(Msg.ClubVoteInfo, VoteInfo(club, m, message));
                    return;
                }
            }
            s.Send(Msg.ClubVoteInfo, VoteInfo(club, s, message));
        }

        private bool VoteOpen(Club club)
        {
            ClubMember master = club.Find(club.Master);
            return SessionOfChaNum(club.Master) == null && master != null
                && (DateTime.UtcNow - master.LastSeen).TotalDays >= Options.ClubVoteDays;
        }

        private static int VotesFor(Club club, int chaNum) => club.Members.Count(m => m.VotedFor == chaNum);

        private static int VotesNeeded(Club club) => (club.Members.Count - 1) / 2 + 1;

        private void ChangeClubMaster(Club club, int chaNum)
        {
            ClubMember old = club.Find(club.Master);
            if (old != null) old.Grade = 1;
            club.Master = chaNum;
            club.Find(chaNum).Grade = 0;
            foreach (ClubMember m in club.Members) m.VotedFor = 0;
            Store.Save();
            Character c = CharacterOf(chaNum);
            ToClub(club, Msg.ClubMasterChange, new PacketWriter().I32(chaNum).I32(c?.Level ?? 0).Str(c?.Name ?? string.Empty));
            if (old != null) ToClub(club, Msg.ClubMemberGradeBrd, new PacketWriter().I32(old.ChaNum).I32(old.Grade));
        }

        private PacketWriter VoteInfo(Club club, Session s, string message)
        {
            ClubMember master = club.Find(club.Master);
            bool open = VoteOpen(club);
            bool isMaster = s.InWorld.ChaNum == club.Master;
            string reason = isMaster ? "หัวกิลโหวตไม่ได้"
                : SessionOfChaNum(club.Master) != null ? "หัวกิลยังออนอยู่ โหวตไม่ได้"
                : !open ? $"หัวกิลต้องไม่ออนครบ {Options.ClubVoteDays} วันก่อน จึงจะโหวตได้" : string.Empty;
            var w = new PacketWriter().U8(1).U8(open ? (byte)1 : (byte)0).I32(club.Master).Str(CharacterOf(club.Master)?.Name ?? string.Empty)
                .I32(SessionOfChaNum(club.Master) == null ? (int)(DateTime.UtcNow - master.LastSeen).TotalHours : -1).I32(Options.ClubVoteDays).I32(VotesNeeded(club))
                .I32(club.Find(s.InWorld.ChaNum)?.VotedFor ?? 0).U8(reason.Length == 0 ? (byte)1 : (byte)0).Str(reason);
            List<ClubMember> candidates = club.Members.Where(m => m.ChaNum != club.Master).ToList();
            w.U16((ushort)candidates.Count);
            foreach (ClubMember m in candidates)
            {
                Character c = CharacterOf(m.ChaNum);
                w.I32(m.ChaNum).Str(c?.Name ?? string.Empty).I32(c?.Level ?? 0).U8((byte)(c?.ClassIndex ?? 0))
                 .I32(VotesFor(club, m.ChaNum)).U8(1).Str(string.Empty);
            }
            return w.Str(message);
        }

        // ---- club battles

        public const int ClubWarMaxMinutes = 24 * 60;
        private const int BattleOk = 0, BattleRefused = 1, BattleNotMaster = 2, BattleNoClub = 3, BattleAlready = 4, BattleOffline = 5;
        private const int OverWon = 0, OverLost = 1, OverDraw = 2, OverTruce = 3, OverSurrender = 4;

        private sealed class ClubWar
        {
            public int A, B;
            public long EndsAt;
            public int KillsA, KillsB;
            public int Other(int club) => club == A ? B : A;
        }

        private readonly List<ClubWar> clubWars = new List<ClubWar>();
        /// <summary>Declarations waiting for an answer: (from club, to club) -> minutes.</summary>
        private readonly Dictionary<(int From, int To), int> clubChallenges = new Dictionary<(int, int), int>();
        private readonly HashSet<(int From, int To)> truceOffers = new HashSet<(int, int)>();

        private ClubWar WarOf(int a, int b) => clubWars.FirstOrDefault(w => (w.A == a && w.B == b) || (w.A == b && w.B == a));

        private Session MasterSession(Club club) => club != null ? SessionOfChaNum(club.Master) : null;

        /// <summary>Ends a war: CLUB_BATTLE_OVER: int enemy club, int outcome, to each side's members.</summary>
        private void EndClubWar(ClubWar w, int outcomeA, int outcomeB)
        {
            clubWars.Remove(w);
            if (clubs.TryGetValue(w.A, out Club a)) ToClub(a, Msg.ClubBattleOver, new PacketWriter().I32(w.B).I32(outcomeA));
            if (clubs.TryGetValue(w.B, out Club b)) ToClub(b, Msg.ClubBattleOver, new PacketWriter().I32(w.A).I32(outcomeB));
        }

        /// <summary>
        /// CLUB_BATTLE_REQ: int target club, int minutes -> CLUB_BATTLE_ASK: int club, str name, int
        /// minutes to the target's master; CLUB_BATTLE_FB: int result, str name to the declarer
        /// (0 sent, 2 not a master, 3 no such club, 4 already at war, 5 master offline).
        /// </summary>
        [Packet(Msg.ClubBattleReq)]
        private void OnClubBattleReq(Session s, PacketReader r)
        {
            int target = r.I32();
            int minutes = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club mine = ClubOf(s);
            clubs.TryGetValue(target, out Club other);
            Session otherMaster = MasterSession(other);
            int result = mine == null || mine.Master != s.InWorld.ChaNum ? BattleNotMaster
                : other == null || other == mine || minutes <= 0 || minutes > ClubWarMaxMinutes ? BattleNoClub
                : WarOf(mine.Id, other.Id) != null ? BattleAlready
                : otherMaster == null ? BattleOffline : BattleOk;
            s.Send(Msg.ClubBattleFb, new PacketWriter().I32(result).Str(other?.Name ?? string.Empty));
            if (result != BattleOk) return;
            clubChallenges[(mine.Id, other.Id)] = minutes;
            otherMaster.Send(Msg.ClubBattleAsk, new PacketWriter().I32(mine.Id).Str(mine.Name).I32(minutes));
        }

        /// <summary>
        /// CLUB_BATTLE_ANS: int from club, byte yes -> a yes starts the war: CLUB_BATTLE_BEGIN: int
        /// enemy, str name, long end, int 0, int 0 to both clubs; a no gives the declarer
        /// CLUB_BATTLE_FB 1 (refused).
        /// </summary>
        [Packet(Msg.ClubBattleAns)]
        private void OnClubBattleAns(Session s, PacketReader r)
        {
            int from = r.I32();
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            Club mine = ClubOf(s);
            if (mine == null || mine.Master != s.InWorld.ChaNum || !clubChallenges.TryGetValue((from, mine.Id), out int minutes)) return;
            clubChallenges.Remove((from, mine.Id));
            if (!clubs.TryGetValue(from, out Club other)) return;
            if (yes == 0 || WarOf(mine.Id, other.Id) != null)
            {
                MasterSession(other)?.Send(Msg.ClubBattleFb, new PacketWriter().I32(yes == 0 ? BattleRefused : BattleAlready).Str(mine.Name));
                return;
            }
            var war = new ClubWar { A = other.Id, B = mine.Id, EndsAt = UnixNow + minutes * 60L };
            clubWars.Add(war);
            EnsurePlayTicker();
            ToClub(other, Msg.ClubBattleBegin, new PacketWriter().I32(mine.Id).Str(mine.Name).I64(war.EndsAt).I32(0).I32(0));
            ToClub(mine, Msg.ClubBattleBegin, new PacketWriter().I32(other.Id).Str(other.Name).I64(war.EndsAt).I32(0).I32(0));
        }

        /// <summary>CLUB_BATTLE_ARMISTICE_REQ: int club -> CLUB_BATTLE_ARMISTICE_ASK: int club, str name to the other master (or _FB 1).</summary>
        [Packet(Msg.ClubBattleArmisticeReq)]
        private void OnClubTruceReq(Session s, PacketReader r)
        {
            int target = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club mine = ClubOf(s);
            ClubWar war = mine != null ? WarOf(mine.Id, target) : null;
            Session otherMaster = war != null && clubs.TryGetValue(target, out Club other) ? MasterSession(other) : null;
            if (mine == null || mine.Master != s.InWorld.ChaNum || otherMaster == null)
            {
                s.Send(Msg.ClubBattleArmisticeFb, new PacketWriter().I32(BattleRefused));
                return;
            }
            truceOffers.Add((mine.Id, target));
            otherMaster.Send(Msg.ClubBattleArmisticeAsk, new PacketWriter().I32(mine.Id).Str(mine.Name));
        }

        /// <summary>CLUB_BATTLE_ARMISTICE_ANS: int club, byte yes -> a yes ends the war (CLUB_BATTLE_OVER 3 to both); a no gives the asker _FB 1.</summary>
        [Packet(Msg.ClubBattleArmisticeAns)]
        private void OnClubTruceAns(Session s, PacketReader r)
        {
            int from = r.I32();
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            Club mine = ClubOf(s);
            if (mine == null || mine.Master != s.InWorld.ChaNum || !truceOffers.Remove((from, mine.Id))) return;
            ClubWar war = WarOf(mine.Id, from);
            if (war == null) return;
            if (yes == 0)
            {
                if (clubs.TryGetValue(from, out Club other)) MasterSession(other)?.Send(Msg.ClubBattleArmisticeFb, new PacketWriter().I32(BattleRefused));
                return;
            }
            EndClubWar(war, OverTruce, OverTruce);
        }

        /// <summary>CLUB_BATTLE_SUBMIT_REQ: int club -> the war ends (CLUB_BATTLE_OVER: 4 to the side giving up, 0 to the other); _FB 1 when not a master at war.</summary>
        [Packet(Msg.ClubBattleSubmitReq)]
        private void OnClubSubmit(Session s, PacketReader r)
        {
            int target = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club mine = ClubOf(s);
            ClubWar war = mine != null && mine.Master == s.InWorld.ChaNum ? WarOf(mine.Id, target) : null;
            if (war == null)
            {
                s.Send(Msg.ClubBattleSubmitFb, new PacketWriter().I32(BattleRefused));
                return;
            }
            mine.Lose++;
            if (clubs.TryGetValue(target, out Club other)) other.Win++;
            EndClubWar(war, war.A == mine.Id ? OverSurrender : OverWon, war.A == mine.Id ? OverWon : OverSurrender);
        }

        // ================================================================== friends

        public const int FriendMax = 60;
        private const int FriendAddOk = 1, FriendAddFail = 2, FriendAddAbsent = 3, FriendAddMax = 4;
        /// <summary>Friend requests waiting for an answer: (asker chaNum, asked chaNum).</summary>
        private readonly HashSet<(int From, int To)> friendAsks = new HashSet<(int, int)>();

        /// <summary>
        /// FRIEND_INFO: int count, per entry int chaNum, int flag, byte online, int class, int
        /// level, int map, str name; then per entry str club name.
        /// </summary>
        private void SendFriends(Session s)
        {
            List<FriendEntry> list = s.InWorld.Friends;
            var w = new PacketWriter().I32(list.Count);
            foreach (FriendEntry f in list)
            {
                Character c = CharacterOf(f.ChaNum);
                bool online = SessionOfChaNum(f.ChaNum) != null;
                w.I32(f.ChaNum).I32(f.Flag).U8(online ? (byte)1 : (byte)0).I32(c?.ClassIndex ?? 0).I32(c?.Level ?? 0)
                 .I32(online ? c.MapId : 0).Str(c?.Name ?? f.Name);
            }
            foreach (FriendEntry f in list)
            {
                Character c = CharacterOf(f.ChaNum);
                w.Str(c != null && clubs.TryGetValue(c.ClubId, out Club club) ? club.Name : string.Empty);
            }
            s.Send(Msg.FriendInfo, w);
        }

        /// <summary>
        /// FRIEND_LIST_REQ (empty; the client asks it on entering the world) -> FRIEND_INFO; it also
        /// tells friends who list this character that it is online (FRIEND_STATE), and sends the
        /// character's vehicle (VEHICLE_INFO), pet (PET_INFO when one is out) and post count.
        /// </summary>
        [Packet(Msg.FriendListReq)]
        private void OnFriendList(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            PruneGroups();
            Character c = s.InWorld;
            SendFriends(s);
            foreach (Session x in InWorldSessions.Where(x => x != s))
            {
                FriendEntry f = x.InWorld.Friends.FirstOrDefault(e => e.ChaNum == c.ChaNum);
                if (f != null) x.Send(Msg.FriendState, new PacketWriter().Str(c.Name).I32(f.Flag).U8(1).I32(c.MapId).I32(c.Level));
            }
            SendVehicle(s);
            if (c.PetOut != 0) SendPet(s);
            SendPostNotify(s, c);
        }

        /// <summary>
        /// FRIEND_ADD: str name -> FRIEND_ADD_LURE: str asker to that player; refusals as
        /// FRIEND_ADD_FB: int code, str name (3 not in the world, 4 list full, 2 already listed or
        /// oneself).
        /// </summary>
        [Packet(Msg.FriendAdd)]
        private void OnFriendAdd(Session s, PacketReader r)
        {
            string name = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Session to = SessionOfName(name);
            int code = to == null ? FriendAddAbsent
                : to == s || c.Friends.Any(f => f.ChaNum == to.InWorld.ChaNum && f.Flag == 1) ? FriendAddFail
                : c.Friends.Count >= FriendMax ? FriendAddMax : FriendAddOk;
            if (code != FriendAddOk)
            {
                s.Send(Msg.FriendAddFb, new PacketWriter().I32(code).Str(name));
                return;
            }
            friendAsks.Add((c.ChaNum, to.InWorld.ChaNum));
            to.Send(Msg.FriendAddLure, new PacketWriter().Str(c.Name));
        }

        /// <summary>
        /// FRIEND_ADD_ANS: byte yes, str asker -> each lists the other (FRIEND_INFO to both) and
        /// the asker gets FRIEND_ADD_FB 1; a no gives the asker FRIEND_ADD_FB 2.
        /// </summary>
        [Packet(Msg.FriendAddAns)]
        private void OnFriendAddAns(Session s, PacketReader r)
        {
            byte yes = r.U8();
            string asker = r.Str();
            if (s.InWorld == null || !r.Ok) return;
            Session from = SessionOfName(asker);
            if (from == null || !friendAsks.Remove((from.InWorld.ChaNum, s.InWorld.ChaNum))) return;
            if (yes == 0)
            {
                from.Send(Msg.FriendAddFb, new PacketWriter().I32(FriendAddFail).Str(s.InWorld.Name));
                return;
            }
            if (from.InWorld.Friends.Count >= FriendMax)
            {
                from.Send(Msg.FriendAddFb, new PacketWriter().I32(FriendAddMax).Str(s.InWorld.Name));
                return;
            }
            AddFriend(from.InWorld, s.InWorld);
            AddFriend(s.InWorld, from.InWorld);
            Store.Save();
            from.Send(Msg.FriendAddFb, new PacketWriter().I32(FriendAddOk).Str(s.InWorld.Name));
            SendFriends(from);
            SendFriends(s);
        }

        /// <summary>Puts the friend on the owner's list, or sets its entry, with the flag (1 a friend, -1 blocked).</summary>
        private static void AddFriend(Character owner, Character friend, int flag = 1)
        {
            FriendEntry f = owner.Friends.FirstOrDefault(e => e.ChaNum == friend.ChaNum);
            if (f == null) owner.Friends.Add(new FriendEntry { ChaNum = friend.ChaNum, Name = friend.Name, Flag = flag });
            else f.Flag = flag;
        }

        /// <summary>FRIEND_DEL: str name, int flag -> FRIEND_DEL_FB: int 1 removed / 0 not listed, str name, int 0.</summary>
        [Packet(Msg.FriendDel)]
        private void OnFriendDel(Session s, PacketReader r)
        {
            string name = r.Str();
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            FriendEntry f = c.Friends.FirstOrDefault(e => string.Equals(CharacterOf(e.ChaNum)?.Name ?? e.Name, name, StringComparison.Ordinal));
            if (f != null)
            {
                c.Friends.Remove(f);
                Store.Save();
            }
            s.Send(Msg.FriendDelFb, new PacketWriter().I32(f != null ? 1 : 0).Str(name).I32(0));
        }

        // ================================================================== post box

        public const int PostMaxTitle = 40, PostMaxContent = 500;
        public const int PostKeepDays = 30;
        private const byte PostUnread = 0, PostRead = 1;
        private const int PostOk = 0, PostNoReceiver = 1, PostNoMoney = 3, PostBadAttach = 4, PostSameAccount = 7,
                          PostNotExist = 11, PostTakenItem = 12, PostTakenMoney = 13, PostBagFull = 14, PostEmptyTitle = 20,
                          PostMinusMoney = 21, PostHasAttach = 24;
        private const byte PostTypeText = 0, PostTypeMoney = 1, PostTypeItem = 2, PostTypeMoneyItem = 3;
        /// <summary>The class of a post no character sent (the mall's, the daily login's): the client offers a refund only on these.</summary>
        private const byte PostClassSystem = 1;
        private long nextPostId = 1;

        private Post PostOf(Character c, long id) => c.Posts.FirstOrDefault(p => p.Id == id);

        /// <summary>POST_BOX_OPEN: int npc, long card -> POST_BOX_OPEN_FB: int 1, int posts, int unread.</summary>
        [Packet(Msg.PostBoxOpen)]
        private void OnPostBoxOpen(Session s, PacketReader r)
        {
            r.I32();
            r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            s.Send(Msg.PostBoxOpenFb, new PacketWriter().I32(1).I32(c.Posts.Count).I32(c.Posts.Count(p => p.State == PostUnread)));
        }

        [Packet(Msg.PostBoxClose)]
        private void OnPostBoxClose(Session s, PacketReader r)
        {
        }

        /// <summary>
        /// POST_LIST_REQ: byte -> POST_LIST: byte count, per post long id, byte state, byte type,
        /// byte class (1 system, 0 a player's), int sender, str sender, long sent, long return 0, int design 0, long
        /// charge 0, long money, byte money taken, byte item taken, str title, byte has item
        /// [+ item record]; then byte 0xE1 and per post long expiry.
        /// </summary>
        [Packet(Msg.PostListReq)]
        private void OnPostList(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendPostList(s);
        }

        /// <summary>POST_NOTIFY: int unread posts, to the character's session when it is in the world.</summary>
        private static void SendPostNotify(Session s, Character c) =>
            s?.Send(Msg.PostNotify, new PacketWriter().I32(c.Posts.Count(p => p.State == PostUnread)));

        private void SendPostList(Session s)
        {
            List<Post> posts = s.InWorld.Posts.OrderByDescending(p => p.Id).Take(255).ToList();
            var w = new PacketWriter().U8((byte)posts.Count);
            foreach (Post p in posts)
            {
                byte type = p.Item != null ? (p.AttachMoney > 0 ? PostTypeMoneyItem : PostTypeItem) : p.AttachMoney > 0 ? PostTypeMoney : PostTypeText;
                w.I64(p.Id).U8(p.State).U8(type).U8(p.SenderChaNum == 0 ? PostClassSystem : (byte)0).I32(p.SenderChaNum).Str(p.SenderName).I64(p.SendUnix).I64(0).I32(0).I64(0)
                 .I64(p.AttachMoney).U8(p.MoneyTaken ? (byte)1 : (byte)0).U8(p.ItemTaken ? (byte)1 : (byte)0).Str(p.Title)
                 .U8(p.Item != null ? (byte)1 : (byte)0);
                if (p.Item != null) WriteItemRecord(w, p.Item);
            }
            w.U8(0xE1);
            foreach (Post p in posts) w.I64(p.SendUnix + PostKeepDays * 86400L);
            s.Send(Msg.PostList, w);
        }

        /// <summary>POST_REQ_CHANUM: int req, str name -> POST_REQ_CHANUM_FB: int req, int chaNum (0 none), int userNum.</summary>
        [Packet(Msg.PostReqChaNum)]
        private void OnPostReqChaNum(Session s, PacketReader r)
        {
            int req = r.I32();
            string name = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            Character c = CharacterNamed(name);
            s.Send(Msg.PostReqChaNumFb, new PacketWriter().I32(req).I32(c?.ChaNum ?? 0).I32(c?.Owner?.UserNum ?? 0));
        }

        /// <summary>
        /// POST_SEND: int req, int receiver, str receiver name, str title, str content, long money,
        /// long 0, long item guid, int count, int 0 -> POST_SEND_FB: int req, int result, long post
        /// id (or the money missing); the attachment leaves the sender (PLAYER_ITEMS, PLAYER_MONEY)
        /// and the receiver hears POST_NOTIFY: int unread.
        /// </summary>
        [Packet(Msg.PostSend)]
        private void OnPostSend(Session s, PacketReader r)
        {
            int req = r.I32();
            int receiver = r.I32();
            string receiverName = r.Str().Trim();
            string title = r.Str().Trim();
            string content = r.Str();
            long money = r.I64();
            r.I64();
            long guid = r.I64();
            int count = r.I32();
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Character to = CharacterNamed(receiverName) ?? (receiverName.Length == 0 ? CharacterOf(receiver) : null);
            Item item = guid != 0 ? BagItem(c, guid) : null;
            int result = to == null ? PostNoReceiver
                : to.Owner == c.Owner ? PostSameAccount
                : title.Length == 0 || title.Length > PostMaxTitle || content.Length > PostMaxContent ? PostEmptyTitle
                : money < 0 ? PostMinusMoney
                : money > c.Money ? PostNoMoney
                : guid != 0 && (item == null || count < 0 || count > item.Count) ? PostBadAttach
                : PostOk;
            if (result != PostOk)
            {
                s.Send(Msg.PostSendFb, new PacketWriter().I32(req).I32(result).I64(result == PostNoMoney ? money - c.Money : 0));
                return;
            }
            Item sent = null;
            if (item != null)
            {
                int n = count <= 0 ? item.Count : count;
                if (n >= item.Count)
                {
                    c.Items.Remove(item);
                    sent = item;
                }
                else
                {
                    item.Count -= n;
                    sent = new Item { Mid = item.Mid, Sid = item.Sid, Count = n, Guid = Store.NewGuid() };
                }
                sent.Slot = -1;
                sent.Cell = -1;
            }
            c.Money -= money;
            var post = new Post
            {
                Id = nextPostId++, State = PostUnread, SenderChaNum = c.ChaNum, SenderName = c.Name, SendUnix = UnixNow,
                AttachMoney = money, Title = title, Content = content, Item = sent,
            };
            to.Posts.Add(post);
            Store.Save();
            s.Send(Msg.PostSendFb, new PacketWriter().I32(req).I32(PostOk).I64(post.Id));
            if (sent != null) SendItems(s);
            if (money > 0) SendMoney(s, -money);
            SendPostNotify(SessionOfChaNum(to.ChaNum), to);
        }

        /// <summary>POST_READ: long id -> POST_READ_FB: long id, int result (0, 11 no such post), str content; the post turns read.</summary>
        [Packet(Msg.PostRead)]
        private void OnPostRead(Session s, PacketReader r)
        {
            long id = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Post p = PostOf(s.InWorld, id);
            if (p != null && p.State == PostUnread)
            {
                p.State = PostRead;
                Store.Save();
            }
            s.Send(Msg.PostReadFb, new PacketWriter().I64(id).I32(p != null ? PostOk : PostNotExist).Str(p?.Content ?? string.Empty));
        }

        /// <summary>
        /// POST_TAKE: long id, byte money, byte item -> POST_TAKE_FB: long id, int result, byte money
        /// taken, byte item taken (11 no such post, 12/13 already taken, 14 no room); the bag and
        /// purse follow (PLAYER_ITEMS, PLAYER_MONEY).
        /// </summary>
        [Packet(Msg.PostTake)]
        private void OnPostTake(Session s, PacketReader r)
        {
            long id = r.I64();
            bool takeMoney = r.U8() != 0;
            bool takeItem = r.U8() != 0;
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Post p = PostOf(c, id);
            if (p != null && takeMoney && takeItem)
            {
                // The read pane's one Take button asks for both: each part the post still holds is taken.
                takeMoney = p.AttachMoney > 0 && !p.MoneyTaken;
                takeItem = p.Item != null && !p.ItemTaken || !takeMoney;
            }
            int cell = FreeCell(c);
            int result = p == null ? PostNotExist
                : takeItem && (p.Item == null || p.ItemTaken) ? PostTakenItem
                : takeMoney && (p.AttachMoney <= 0 || p.MoneyTaken) ? PostTakenMoney
                : takeItem && cell < 0 ? PostBagFull
                : !takeItem && !takeMoney ? PostNotExist : PostOk;
            if (result == PostOk)
            {
                if (takeItem)
                {
                    PutInBag(c, p.Item);
                    p.ItemTaken = true;
                }
                if (takeMoney)
                {
                    c.Money += p.AttachMoney;
                    p.MoneyTaken = true;
                }
                p.State = PostRead;
                Store.Save();
            }
            s.Send(Msg.PostTakeFb, new PacketWriter().I64(id).I32(result)
                .U8(p != null && p.MoneyTaken ? (byte)1 : (byte)0).U8(p != null && p.ItemTaken ? (byte)1 : (byte)0));
            if (result != PostOk) return;
            if (takeItem) SendItems(s);
            if (takeMoney) SendMoney(s, p.AttachMoney);
        }

        /// <summary>POST_DELETE: long id -> POST_DELETE_FB: long id, int result (24 while an attachment is still in it).</summary>
        [Packet(Msg.PostDelete)]
        private void OnPostDelete(Session s, PacketReader r)
        {
            long id = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Post p = PostOf(s.InWorld, id);
            int result = p == null ? PostNotExist : (p.Item != null && !p.ItemTaken) || (p.AttachMoney > 0 && !p.MoneyTaken) ? PostHasAttach : PostOk;
            if (result == PostOk)
            {
                s.InWorld.Posts.Remove(p);
                Store.Save();
            }
            s.Send(Msg.PostDeleteFb, new PacketWriter().I64(id).I32(result));
        }

        /// <summary>POST_RETURN: long id -> POST_RETURN_FB: long id, int result; the post with what is left in it goes back to its sender.</summary>
        [Packet(Msg.PostReturn)]
        private void OnPostReturn(Session s, PacketReader r)
        {
            long id = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Post p = PostOf(s.InWorld, id);
            Character sender = p != null ? CharacterOf(p.SenderChaNum) : null;
            int result = p == null ? PostNotExist : sender == null ? PostNoReceiver : PostOk;
            if (result == PostOk)
            {
                s.InWorld.Posts.Remove(p);
                sender.Posts.Add(new Post
                {
                    Id = nextPostId++, State = PostUnread, SenderChaNum = s.InWorld.ChaNum, SenderName = s.InWorld.Name, SendUnix = UnixNow,
                    AttachMoney = p.MoneyTaken ? 0 : p.AttachMoney, Item = p.ItemTaken ? null : p.Item, Title = p.Title, Content = p.Content,
                });
                Store.Save();
                SendPostNotify(SessionOfChaNum(sender.ChaNum), sender);
            }
            s.Send(Msg.PostReturnFb, new PacketWriter().I64(id).I32(result));
        }

        // ================================================================== pet

        public const int PetMaxFull = 1000;
        private const int PetCardOk = 0, PetCardInvalid = 2, PetCardHungry = 3;

        private Pet PetFor(Character c, Item card)
        {
            Pet pet = c.Pets.FirstOrDefault(p => p.CardGuid == card.Guid);
            if (pet != null) return pet;
            pet = new Pet { CardGuid = card.Guid, Name = DefOf(card.Mid, card.Sid)?.Name ?? "Pet", Full = PetMaxFull };
            c.Pets.Add(pet);
            return pet;
        }

        /// <summary>
        /// PET_INFO: byte 1 (out), long card, str name, int kind 0, int crow mid, sid (the card's
        /// ids), int full, int max full, the care part (PetCare.WritePetCare), byte sad, then
        /// PET_SKILL_FACT for each set skill slot; or byte 0 when no pet is out.
        /// </summary>
        private void SendPet(Session s)
        {
            Character c = s.InWorld;
            Pet pet = PetOutOf(c);
            Item card = pet != null ? BagItem(c, pet.CardGuid) : null;
            if (pet == null || card == null)
            {
                c.PetOut = 0;
                s.Send(Msg.PetInfo, new PacketWriter().U8(0));
                return;
            }
            var w = new PacketWriter().U8(1).I64(pet.CardGuid).Str(pet.Name).I32(0).I32(card.Mid).I32(card.Sid)
                .I32(pet.Full).I32(PetMaxFull);
            WritePetCare(w, pet).U8(pet.Full * 10 < PetMaxFull * 2 ? (byte)1 : (byte)0);
            s.Send(Msg.PetInfo, w);
            for (int slot = 0; slot < pet.SkillSlots; slot++) if (pet.Active[slot * 2] >= 0) SendPetFact(s, pet, slot);
            EnsurePlayTicker();
        }

        /// <summary>PET_CARD_USE: long card -> PET_CARD_USE_FB: int fb (0 out, 2 not a pet card, 3 too hungry), then PET_INFO.</summary>
        [Packet(Msg.PetCardUse)]
        private void OnPetCardUse(Session s, PacketReader r)
        {
            long guid = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Item card = BagItem(c, guid);
            int fb = card == null || !IsCard(card, "PET_CARD") ? PetCardInvalid : PetFor(c, card).Full <= 0 ? PetCardHungry : PetCardOk;
            if (fb == PetCardOk)
            {
                c.PetOut = guid;
                Store.Save();
                SendPet(s);
            }
            s.Send(Msg.PetCardUseFb, new PacketWriter().I32(fb));
        }

        /// <summary>PET_UNUSE (empty) -> PET_INFO byte 0.</summary>
        [Packet(Msg.PetUnuse)]
        private void OnPetUnuse(Session s, PacketReader r)
        {
            if (s.InWorld == null || s.InWorld.PetOut == 0) return;
            s.InWorld.PetOut = 0;
            Store.Save();
            SendPet(s);
        }

        /// <summary>The summoned pet's new name (for the PET_RENAME handler, once its card is used).</summary>
        private void RenamePet(Character c, string name)
        {
            Pet pet = PetOutOf(c);
            if (pet != null) pet.Name = name;
        }

        // ================================================================== vehicle

        private const int VehicleFail = 0, VehicleOk = 1, VehicleNoItem = 4;

        /// <summary>The worn vehicle (an item of type VEHICLE), or null.</summary>
        private static Item VehicleOf(Character c) => c.Items.FirstOrDefault(i => i.Slot >= 0 && IsCard(i, "VEHICLE"));

        /// <summary>
        /// VEHICLE_INFO: int vehicle (its guid's low part; 0 none), int chaNum, byte type, int full,
        /// int max full, byte booster, int mid, int sid, byte riding, byte boost state, float its
        /// seconds left (PetCare.cs keeps the battery and booster).
        /// </summary>
        private void SendVehicle(Session s)
        {
            Character c = s.InWorld;
            Item v = VehicleOf(c);
            if (v == null) c.Riding = false;
            VehicleState st = v != null ? VehicleStateOf(c, v) : null;
            s.Send(Msg.VehicleInfo, new PacketWriter().I32(v != null ? (int)v.Guid : 0).I32(c.ChaNum).U8((byte)VehicleType(v))
                .I32(st?.Full ?? 0).I32(VehicleMaxFull).Bool(st?.Booster == true).I32(v?.Mid ?? 0).I32(v?.Sid ?? 0)
                .U8(c.Riding ? (byte)1 : (byte)0).U8((byte)(st?.Boost ?? 0)).F32(BoostLeft(st)));
            if (c.Riding) EnsurePlayTicker();
        }

        /// <summary>The vehicle's kind from the item table's vehicleType (0 board, 1 bike, 2 car, 3 rear car).</summary>
        private static int VehicleType(Item v) => v != null ? DefOf(v.Mid, v.Sid)?.VehicleType ?? 0 : 0;

        /// <summary>
        /// VEHICLE_ACTIVE_REQ: byte on -> VEHICLE_INFO, VEHICLE_ACTIVE_FB: byte on, byte result (1 done, 4 no
        /// vehicle worn, 0 already so); done: VEHICLE_ACTIVE_BRD: int chaNum, byte riding, byte
        /// type, int mid, int sid, to the map.
        /// </summary>
        [Packet(Msg.VehicleActiveReq)]
        private void OnVehicleActive(Session s, PacketReader r)
        {
            bool on = r.U8() != 0;
            if (s.InWorld == null || !r.Ok) return;
            Character c = s.InWorld;
            Item v = VehicleOf(c);
            int result = on && v == null ? VehicleNoItem : on == c.Riding ? VehicleFail : VehicleOk;
            if (result == VehicleOk) c.Riding = on;
            SendVehicle(s);
            s.Send(Msg.VehicleActiveFb, new PacketWriter().U8(on ? (byte)1 : (byte)0).U8((byte)result));
            if (result != VehicleOk) return;
            SendToMap(s, Msg.VehicleActiveBrd, new PacketWriter().I32(c.ChaNum).U8(on ? (byte)1 : (byte)0)
                .U8((byte)VehicleType(v)).I32(v?.Mid ?? 0).I32(v?.Sid ?? 0), true);
        }

        // ================================================================== voice

        public const string VoiceServer = "https://voice.localhost", VoiceDomain = "voice.localhost", VoiceIssuer = "ranstandin";
        private static readonly byte[] VoiceKey = RandomNumberGenerator.GetBytes(32);

        private string VoicePlayer(Character c) => "w" + (Options.Port) + "c" + c.ChaNum;

        private string PartyRoomOf(Session s) => PartyOf(s) is Party p ? "p" + p.Id : string.Empty;

        private string ClubRoomOf(Session s) => ClubOf(s) is Club club ? "g" + club.Id : string.Empty;

        /// <summary>
        /// VOICE_REQ: byte 0 (state), byte 1 (token: int id, str action, str channel uri, str from
        /// uri, str target uri), byte 2 (report: str stage, str detail) -> VOICE_INFO byte 0: byte
        /// usable, str reason, str server, str domain, str issuer, str player id, str party room,
        /// str club room; VOICE_INFO byte 1: int id, str token, str refusal. A login token is given
        /// for the player's own id, a join token for its own party or club room only.
        /// </summary>
        [Packet(Msg.VoiceReq)]
        private void OnVoice(Session s, PacketReader r)
        {
            byte op = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            PruneGroups();
            Character c = s.InWorld;
            string player = VoicePlayer(c);
            if (op == 0)
            {
                s.Send(Msg.VoiceInfo, new PacketWriter().U8(0).U8(1).Str(string.Empty).Str(VoiceServer).Str(VoiceDomain).Str(VoiceIssuer)
                    .Str(player).Str(PartyRoomOf(s)).Str(ClubRoomOf(s)));
                return;
            }
            if (op != 1) return;
            int id = r.I32();
            string action = r.Str(), channel = r.Str(), from = r.Str();
            r.Str();
            if (!r.Ok) return;
            string why = string.Empty;
            if (!from.Contains("." + player + ".", StringComparison.Ordinal)) why = "not this player";
            else if (action == "join")
            {
                string room = RoomOfUri(channel);
                if (room.Length == 0 || (room != PartyRoomOf(s) && room != ClubRoomOf(s))) why = "not a room of this player";
            }
            else if (action != "login") why = "unknown action";
            string token = why.Length == 0 ? VoiceToken(action, channel, from) : string.Empty;
            s.Send(Msg.VoiceInfo, new PacketWriter().U8(1).I32(id).Str(token).Str(why));
        }

        /// <summary>The room name inside a channel uri "sip:confctl-g-ISSUER.ROOM@DOMAIN".</summary>
        private static string RoomOfUri(string uri)
        {
            string head = "sip:confctl-g-" + VoiceIssuer + ".";
            int at = uri.IndexOf('@');
            return uri.StartsWith(head, StringComparison.Ordinal) && at > head.Length ? uri.Substring(head.Length, at - head.Length) : string.Empty;
        }

        /// <summary>A signed token: the claims, a dot, and their HMAC under this server's key.</summary>
        private static string VoiceToken(string action, string channel, string from)
        {
            string claims = Convert.ToBase64String(Encoding.UTF8.GetBytes(VoiceIssuer + "|" + action + "|" + channel + "|" + from + "|" + (UnixNow + 90)));
            using var mac = new HMACSHA256(VoiceKey);
            return claims + "." + Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(claims)));
        }
    }
}
