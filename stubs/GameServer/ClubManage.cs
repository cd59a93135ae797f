// Stand-in for the game server (not the real server): club grades, nicknames, members' online state, handing over the master, alliances, the club storage and the club's rank.
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint ClubAuthorityReq = 9266;
        public const uint ClubAuthorityAns = 9267;
        public const uint ClubRankUp = 9268;
        public const uint ClubNick = 9269;
        public const uint ClubMemberGrade = 9271;
        public const uint ClubGradeName = 9272;
        public const uint ClubGradeFlags = 9273;
        public const uint ClubStorageReq = 9275;
        public const uint ClubStorageToInven = 9276;
        public const uint ClubInvenToStorage = 9277;
        public const uint ClubStorageSaveMoney = 9278;
        public const uint ClubStorageDrawMoney = 9279;
        public const uint ClubAllianceReq = 9280;
        public const uint ClubAllianceAns = 9281;
        public const uint ClubAllianceDelReq = 9282;
        public const uint ClubAllianceSecReq = 9283;
        public const uint ClubAllianceDisReq = 9284;
        public const uint ClubMemberState = 9289;
        public const uint ClubMemberGradeBrd = 9295;
        public const uint ClubStorage = 9298;
        public const uint ClubStorageUpdate = 9299;
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as RanClubClient writes and reads them.
    /// </summary>
    public sealed partial class Server
    {
        public const int ClubGradeCount = 10, ClubStorageChannels = 6, ClubMaxRank = 5, ClubAllianceMax = 3;
        /// <summary>Money a rank-up costs, times the rank reached.</summary>
        public const long ClubRankUpMoney = 500;
        private const int KindAuthority = 5, KindRank = 6, KindNick = 7, KindAllianceReq = 10, KindAllianceDel = 11, KindAllianceSec = 12, KindAllianceDis = 13;
        private const int AskAuthority = 1, AskAlliance = 2;
        private const uint AuthChange = 1u << 6, AuthItem = 1u << 7, AuthMoney = 1u << 8, AuthAlliance = 1u << 9, AuthAllianceDis = 1u << 10;
        private const int StorageIn = 0, StorageOut = 1, StorageSums = 2;

        private sealed class ClubGrade
        {
            public string Name;
            public uint Flag;
        }

        private sealed partial class Club
        {
            public int Rank;
            /// <summary>The alliance's chief club (0: none; its own id for the chief).</summary>
            public int AllianceChief;
            public long StorageMoney;
            public readonly List<Item>[] Storage = Enumerable.Range(0, ClubStorageChannels).Select(_ => new List<Item>()).ToArray();
            public readonly ClubGrade[] Grades = Enumerable.Range(0, ClubGradeCount).Select(i => new ClubGrade
            {
                Name = i == 0 ? "Master" : i == 1 ? "Member" : "Grade " + i,
                Flag = i == 0 ? AllAuth : 0u,
            }).ToArray();
        }

        /// <summary>Hand-overs asked: asked member's session -> the master asking.</summary>
        private readonly Dictionary<Session, Session> clubHandOvers = new Dictionary<Session, Session>();
        /// <summary>Alliances asked: asked master's session -> the master asking.</summary>
        private readonly Dictionary<Session, Session> allianceAsks = new Dictionary<Session, Session>();

        /// <summary>CLUB_GRADES: int n, then per grade int index, uint rights, str name.</summary>
        private static PacketWriter WriteClubGrades(Club club)
        {
            var w = new PacketWriter().I32(ClubGradeCount);
            for (int i = 0; i < ClubGradeCount; i++) w.I32(i).U32(club.Grades[i].Flag).Str(club.Grades[i].Name);
            return w;
        }

        /// <summary>The other clubs of the club's alliance (none when it is in none).</summary>
        private List<Club> AlliesOf(Club club) => club.AllianceChief == 0 ? new List<Club>()
            : clubs.Values.Where(x => x != club && x.AllianceChief == club.AllianceChief).ToList();

        /// <summary>CLUB_INFO's alliance: int chief club, int n, then per other allied club int id, str name, str master name.</summary>
        private PacketWriter WriteAlliance(PacketWriter w, Club club)
        {
            List<Club> allies = AlliesOf(club);
            w.I32(club.AllianceChief).I32(allies.Count);
            foreach (Club x in allies) w.I32(x.Id).Str(x.Name).Str(CharacterOf(x.Master)?.Name ?? string.Empty);
            return w;
        }

        private Club ClubWithRight(Session s, uint right)
        {
            Club club = ClubOf(s);
            return club != null && (ClubGradeAuth(club, club.Find(s.InWorld.ChaNum)) & right) != 0 ? club : null;
        }

        // ------------------------------------------------------------------ grades

        /// <summary>CLUB_MEMBER_GRADE: int chaNum, int grade -> CLUB_MEMBER_GRADE_BRD: int chaNum, int grade, to the club (the master's grade stays).</summary>
        [Packet(Msg.ClubMemberGrade)]
        private void OnClubMemberGrade(Session s, PacketReader r)
        {
            int chaNum = r.I32(), grade = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthChange);
            ClubMember m = club?.Find(chaNum);
            if (m == null || chaNum == club.Master || grade < 0 || grade >= ClubGradeCount) return;
            m.Grade = grade;
            ToClub(club, Msg.ClubMemberGradeBrd, new PacketWriter().I32(chaNum).I32(grade));
        }

        /// <summary>CLUB_GRADE_NAME: int grade (1..9), str name -> CLUB_GRADES to the club.</summary>
        [Packet(Msg.ClubGradeName)]
        private void OnClubGradeName(Session s, PacketReader r)
        {
            int index = r.I32();
            string name = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthChange);
            if (club == null || index < 1 || index >= ClubGradeCount || name.Length == 0) return;
            club.Grades[index].Name = name.Length > 16 ? name.Substring(0, 16) : name;
            ToClub(club, Msg.ClubGrades, WriteClubGrades(club));
        }

        /// <summary>CLUB_GRADE_FLAGS: int n, then per grade int grade (1..9), uint rights -> CLUB_GRADES to the club.</summary>
        [Packet(Msg.ClubGradeFlags)]
        private void OnClubGradeFlags(Session s, PacketReader r)
        {
            int n = r.I32();
            var changes = new List<(int Index, uint Flag)>();
            for (int i = 0; i < n && r.Ok; i++) changes.Add((r.I32(), r.U32()));
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthChange);
            if (club == null) return;
            foreach (var (index, flag) in changes)
                if (index >= 1 && index < ClubGradeCount) club.Grades[index].Flag = flag & AllAuth;
            ToClub(club, Msg.ClubGrades, WriteClubGrades(club));
        }

        // ------------------------------------------------------------------ nicknames and online state

        /// <summary>
        /// CLUB_NICK: str nick -> CLUB_FB kind 7 (1 set, 2 bad name: over 16 or not letters and
        /// digits, 0 not in a club); when set, the club again to every member (the roster's nick)
        /// and the tag (CLUB_BRD) to the channel (the name plate).
        /// </summary>
        [Packet(Msg.ClubNick)]
        private void OnClubNick(Session s, PacketReader r)
        {
            string nick = r.Str().Trim();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            int code = club == null ? 0 : nick.Length > 16 || !nick.All(char.IsLetterOrDigit) ? 2 : 1;
            ClubFeedback(s, KindNick, code, 0, nick);
            if (code != 1) return;
            club.Find(s.InWorld.ChaNum).Nick = nick;
            Store.Save();
            foreach (Session m in ClubSessions(club)) SendClub(m, club);
            SendClubTag(s, club);
        }

        /// <summary>
        /// CLUB_MEMBER_STATE: int chaNum, byte online, int map, int level, int channel (0 when
        /// leaving), to the other members in the world; sent on entering and leaving the world (a
        /// channel change is both) and on a map change.
        /// </summary>
        private void SendClubMemberState(Session s, bool online)
        {
            Club club = ClubOf(s);
            if (club == null) return;
            Character c = s.InWorld;
            byte[] w = new PacketWriter().I32(c.ChaNum).U8(online ? (byte)1 : (byte)0).I32(c.MapId).I32(c.Level)
                .I32(online ? s.Channel?.ChannelNo ?? 0 : 0).ToArray();
            foreach (Session m in ClubSessions(club).Where(m => m != s)) m.Send(Msg.ClubMemberState, w);
        }

        // ------------------------------------------------------------------ handing over the master

        /// <summary>
        /// CLUB_AUTHORITY_REQ: int chaNum -> CLUB_ASK: int master, int 1 (hand over), str master
        /// name, str club name, to that member; refusals as CLUB_FB kind 5 (3 not the master, 4 not
        /// an online member).
        /// </summary>
        [Packet(Msg.ClubAuthorityReq)]
        private void OnClubAuthorityReq(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            Session to = SessionOfChaNum(chaNum);
            int code = club == null || club.Master != s.InWorld.ChaNum ? 3
                : to == null || to == s || club.Find(chaNum) == null ? 4 : 1;
            if (code != 1)
            {
                ClubFeedback(s, KindAuthority, code, chaNum, string.Empty);
                return;
            }
            clubHandOvers[to] = s;
            to.Send(Msg.ClubAsk, new PacketWriter().I32(s.InWorld.ChaNum).I32(AskAuthority).Str(s.InWorld.Name).Str(club.Name));
        }

        /// <summary>
        /// CLUB_AUTHORITY_ANS: byte yes -> CLUB_FB kind 5 to the master (1 handed over, value the
        /// new master; 2 refused); on a yes the club's master changes (CLUB_MASTER_CHANGE).
        /// </summary>
        [Packet(Msg.ClubAuthorityAns)]
        private void OnClubAuthorityAns(Session s, PacketReader r)
        {
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            if (!clubHandOvers.TryGetValue(s, out Session from) || !IsLive(from)) return;
            clubHandOvers.Remove(s);
            Club club = ClubOf(from);
            if (club == null || club.Master != from.InWorld.ChaNum || club.Find(s.InWorld.ChaNum) == null) return;
            if (yes == 0)
            {
                ClubFeedback(from, KindAuthority, 2, s.InWorld.ChaNum, string.Empty);
                return;
            }
            ChangeClubMaster(club, s.InWorld.ChaNum);
            ClubFeedback(from, KindAuthority, 1, s.InWorld.ChaNum, string.Empty);
            Log(s, $"{from.InWorld.Name} handed club {club.Name} over to {s.InWorld.Name}");
        }

        // ------------------------------------------------------------------ alliance

        /// <summary>
        /// CLUB_ALLIANCE_REQ: int chaNum (another club's master) -> CLUB_ASK: int master, int 2
        /// (alliance), str master name, str club name, to that master; refusals as CLUB_FB kind 10
        /// (2 not a master, 3 not the chief, 4 the other is not a master, 5 already allied, 6 the
        /// same club, 7 the alliance is full).
        /// </summary>
        [Packet(Msg.ClubAllianceReq)]
        private void OnClubAllianceReq(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            Session to = SessionOfChaNum(chaNum);
            Club other = to != null ? ClubOf(to) : null;
            int code = AllianceRefusal(s, club, chaNum, other);
            if (code != 1)
            {
                ClubFeedback(s, KindAllianceReq, code, 0, string.Empty);
                return;
            }
            allianceAsks[to] = s;
            to.Send(Msg.ClubAsk, new PacketWriter().I32(s.InWorld.ChaNum).I32(AskAlliance).Str(s.InWorld.Name).Str(club.Name));
        }

        /// <summary>
        /// CLUB_FB kind 10's code for the master s of club asking the master (chaNum) of other to
        /// ally: 1 when it may, else the refusal (the ask's codes above).
        /// </summary>
        private int AllianceRefusal(Session s, Club club, int chaNum, Club other) =>
            club == null || club.Master != s.InWorld.ChaNum ? 2
            : club.AllianceChief != 0 && club.AllianceChief != club.Id ? 3
            : other == null || other.Master != chaNum ? 4
            : other == club ? 6
            : other.AllianceChief != 0 ? 5
            : AlliesOf(club).Count >= ClubAllianceMax ? 7 : 1;

        /// <summary>
        /// CLUB_ALLIANCE_ANS: int asking master, byte yes -> CLUB_FB kind 10 to the asker (1 allied,
        /// 8 refused, or the ask's refusal when it would no longer be taken, as when another ask
        /// filled the alliance meanwhile); when allied, CLUB_INFO again to every member of the
        /// alliance's clubs.
        /// </summary>
        [Packet(Msg.ClubAllianceAns)]
        private void OnClubAllianceAns(Session s, PacketReader r)
        {
            int master = r.I32();
            byte yes = r.U8();
            if (s.InWorld == null || !r.Ok) return;
            if (!allianceAsks.TryGetValue(s, out Session from) || !IsLive(from) || from.InWorld.ChaNum != master) return;
            allianceAsks.Remove(s);
            Club chief = ClubOf(from), club = ClubOf(s);
            int code = AllianceRefusal(from, chief, s.InWorld.ChaNum, club);
            if (code != 1)
            {
                ClubFeedback(from, KindAllianceReq, code, 0, string.Empty);
                return;
            }
            if (yes == 0)
            {
                ClubFeedback(from, KindAllianceReq, 8, 0, string.Empty);
                return;
            }
            chief.AllianceChief = club.AllianceChief = chief.Id;
            ClubFeedback(from, KindAllianceReq, 1, 0, string.Empty);
            ResendAlliance(chief.Id, club);
            Log(s, $"club {club.Name} joined the alliance of {chief.Name}");
        }

        /// <summary>
        /// CLUB_ALLIANCE_DEL_REQ: int club -> CLUB_FB kind 11 (1 removed, 0 not the chief's master
        /// or not in the alliance); CLUB_INFO again to both clubs' members and the alliance's. The
        /// alliance ends with its last other club.
        /// </summary>
        [Packet(Msg.ClubAllianceDelReq)]
        private void OnClubAllianceDel(Session s, PacketReader r)
        {
            int clubId = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club chief = ClubWithRight(s, AuthAllianceDis), gone = null;
            bool ok = chief != null && chief.AllianceChief == chief.Id && clubId != chief.Id
                && clubs.TryGetValue(clubId, out gone) && gone.AllianceChief == chief.Id;
            ClubFeedback(s, KindAllianceDel, ok ? 1 : 0, clubId, string.Empty);
            if (ok) LeaveAlliance(chief, gone);
        }

        /// <summary>CLUB_ALLIANCE_SEC_REQ (empty) -> CLUB_FB kind 12 (1 left, 0 without the right to break alliances or not in another club's alliance); the club leaves as a removal takes it out.</summary>
        [Packet(Msg.ClubAllianceSecReq)]
        private void OnClubAllianceSec(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            Club club = ClubWithRight(s, AuthAllianceDis), chief = null;
            bool ok = club != null && club.AllianceChief != 0 && club.AllianceChief != club.Id
                && clubs.TryGetValue(club.AllianceChief, out chief);
            ClubFeedback(s, KindAllianceSec, ok ? 1 : 0, 0, string.Empty);
            if (ok) LeaveAlliance(chief, club);
        }

        /// <summary>The club leaves the chief's alliance, which ends with its last other club; CLUB_INFO again to both clubs' members and the alliance's.</summary>
        private void LeaveAlliance(Club chief, Club gone)
        {
            gone.AllianceChief = 0;
            if (AlliesOf(chief).Count == 0) chief.AllianceChief = 0;
            ResendAlliance(chief.Id, gone);
        }

        /// <summary>CLUB_ALLIANCE_DIS_REQ (empty) -> CLUB_FB kind 13 (1 dissolved, 0 without the right or not a chief); every club leaves, CLUB_INFO again to all their members.</summary>
        [Packet(Msg.ClubAllianceDisReq)]
        private void OnClubAllianceDis(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            Club chief = ClubWithRight(s, AuthAllianceDis);
            bool ok = chief != null && chief.AllianceChief == chief.Id;
            ClubFeedback(s, KindAllianceDis, ok ? 1 : 0, 0, string.Empty);
            if (!ok) return;
            List<Club> all = AlliesOf(chief);
            all.Add(chief);
            foreach (Club x in all) x.AllianceChief = 0;
            foreach (Club x in all)
                foreach (Session m in ClubSessions(x)) SendClub(m, x);
        }

        /// <summary>CLUB_INFO (with the grades and roster) again to every member of the alliance's clubs and of one more club.</summary>
        private void ResendAlliance(int chiefId, Club also)
        {
            foreach (Club x in clubs.Values.Where(x => x == also || x.Id == chiefId || x.AllianceChief == chiefId).ToList())
                foreach (Session m in ClubSessions(x)) SendClub(m, x);
        }

        // ------------------------------------------------------------------ club storage

        private static PacketWriter WriteClubStorage(Club club)
        {
            var w = new PacketWriter().I64(club.StorageMoney).I64(0).I32(ClubStorageChannels);
            foreach (List<Item> channel in club.Storage)
            {
                w.I32(channel.Count);
                foreach (Item i in channel) WriteItemRecord(w, i);
            }
            return w;
        }

        /// <summary>
        /// CLUB_STORAGE_REQ: int npc -> CLUB_STORAGE: long money, long income 0, int channels 6,
        /// then per channel int n and the item records; for a member whose grade may use it.
        /// </summary>
        [Packet(Msg.ClubStorageReq)]
        private void OnClubStorageReq(Session s, PacketReader r)
        {
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthItem | AuthMoney);
            if (club != null) s.Send(Msg.ClubStorage, WriteClubStorage(club));
        }

        /// <summary>
        /// CLUB_INVEN_TO_STORAGE: int channel, long guid, int count -> the pieces leave the bag
        /// (PLAYER_ITEMS) and CLUB_STORAGE_UPDATE: int 0 (in), int channel, item record, to the
        /// club; a channel opens with the club's rank (channel 0 at rank 0).
        /// </summary>
        [Packet(Msg.ClubInvenToStorage)]
        private void OnClubInvenToStorage(Session s, PacketReader r)
        {
            int channel = r.I32();
            long guid = r.I64();
            int count = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthItem);
            Item row = BagItem(s.InWorld, guid);
            if (club == null || row == null || channel < 0 || channel > club.Rank || channel >= ClubStorageChannels || count < 1) return;
            Item put = TakePieces(s.InWorld, row, count);
            club.Storage[channel].Add(put);
            Store.Save();
            SendItems(s);
            ToClub(club, Msg.ClubStorageUpdate, WriteItemRecord(new PacketWriter().I32(StorageIn).I32(channel), put));
        }

        /// <summary>
        /// CLUB_STORAGE_TO_INVEN: int channel, long guid -> the item goes to the bag (PLAYER_ITEMS)
        /// and CLUB_STORAGE_UPDATE: int 1 (out), int channel, long guid, to the club.
        /// </summary>
        [Packet(Msg.ClubStorageToInven)]
        private void OnClubStorageToInven(Session s, PacketReader r)
        {
            int channel = r.I32();
            long guid = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthItem);
            Item item = club != null && channel >= 0 && channel < ClubStorageChannels ? club.Storage[channel].FirstOrDefault(i => i.Guid == guid) : null;
            if (item == null || FreeCell(s.InWorld) < 0) return;
            club.Storage[channel].Remove(item);
            PutInBag(s.InWorld, item);
            Store.Save();
            SendItems(s);
            ToClub(club, Msg.ClubStorageUpdate, new PacketWriter().I32(StorageOut).I32(channel).I64(guid));
        }

        /// <summary>CLUB_STORAGE_SAVE_MONEY / DRAW_MONEY: long amount -> PLAYER_MONEY and CLUB_STORAGE_UPDATE: int 2, int 0, long money, long income 0, to the club.</summary>
        private void MoveClubMoney(Session s, PacketReader r, bool save)
        {
            long amount = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubWithRight(s, AuthMoney);
            if (club == null || amount <= 0 || amount > (save ? s.InWorld.Money : club.StorageMoney)) return;
            long change = save ? -amount : amount;
            s.InWorld.Money += change;
            club.StorageMoney -= change;
            Store.Save();
            SendMoney(s, change);
            ToClub(club, Msg.ClubStorageUpdate, new PacketWriter().I32(StorageSums).I32(0).I64(club.StorageMoney).I64(0));
        }

        [Packet(Msg.ClubStorageSaveMoney)]
        private void OnClubStorageSaveMoney(Session s, PacketReader r) => MoveClubMoney(s, r, true);

        [Packet(Msg.ClubStorageDrawMoney)]
        private void OnClubStorageDrawMoney(Session s, PacketReader r) => MoveClubMoney(s, r, false);

        // ------------------------------------------------------------------ rank

        /// <summary>
        /// CLUB_RANK_UP: int npc -> CLUB_FB kind 6 (1 ranked up, 2 at the top rank, 5 not enough
        /// money with the cost, 0 not the master); when ranked up the master pays (PLAYER_MONEY)
        /// and every member gets CLUB_INFO with the new rank.
        /// </summary>
        [Packet(Msg.ClubRankUp)]
        private void OnClubRankUp(Session s, PacketReader r)
        {
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Club club = ClubOf(s);
            long cost = ClubRankUpMoney * ((club?.Rank ?? 0) + 1);
            int code = club == null || club.Master != s.InWorld.ChaNum ? 0
                : club.Rank >= ClubMaxRank ? 2
                : s.InWorld.Money < cost ? 5 : 1;
            ClubFeedback(s, KindRank, code, cost, string.Empty);
            if (code != 1) return;
            club.Rank++;
            s.InWorld.Money -= cost;
            Store.Save();
            SendMoney(s, -cost);
            foreach (Session m in ClubSessions(club)) SendClub(m, club);
        }
    }
}
