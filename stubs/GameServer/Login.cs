// Stand-in for the game server (not the real server): the login area - version, register, login, server list, character list, create, delete, join.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GameServer
{
    /// <summary>
    /// Payloads (little-endian; str = ushort byte length + UTF-8), as the client's
    /// LoginUIController, CreateCharacterPackets and CreateCharacterClient write and read them.
    /// </summary>
    public sealed partial class Server
    {
        // LOGIN_FB results.
        private const int LoginOk = 0, LoginNoAccount = 1, LoginWrongPassword = 2, LoginOldVersion = 5;
        // REGISTER_FB results.
        private const int RegisterOk = 0, RegisterTaken = 1, RegisterBadId = 2, RegisterBadPassword = 3;
        // SND_GAME_SVR results.
        private const int ChannelOk = 0, ChannelFull = 1, ChannelClosed = 2, ChannelNotLoggedIn = 3;
        // CHA_DEL_FB results.
        private const int DeleteOk = 0, DeleteNotFound = 1, DeleteWrongPin = 2;
        // LOBBY_CHAR_JOIN_AC results.
        private const int JoinOk = 0, JoinNotFound = 1, JoinNoChannel = 2;
        // CHA_NEW_FB results (the client's CreateCharacterCode).
        private const int CreateOk = 0, CreateDuplicate = 1, CreateBadLength = 2, CreateSlotsFull = 3, CreateSystemError = 4,
            CreateThaiCharError = 5, CreateBadName = 7, CreateBadNameGm = 9;

        public const int MaxCharacters = 6;
        /// <summary>Extreme (class 4 and 5) is open to an account that has a character of this level.</summary>
        public const int ExtremeLevel = 100;
        public const float SchoolBonusMultiplier = 1.5f;
        public const int SchoolBonusMaxLevel = 50;
        public const int StartMapId = 1;

        // ------------------------------------------------------------------ version, servers.ini

        /// <summary>CLIENT_VERSION_CS: str version -> CLIENT_VERSION_SC: int result (0 ok, 1 too old), str servers.ini.</summary>
        [Packet(Msg.ClientVersionCs)]
        private void OnClientVersion(Session s, PacketReader r)
        {
            string version = r.Str();
            int result = CompareVersions(version, Options.MinVersion) < 0 ? 1 : 0;
            s.VersionOk = result == 0;
            Log(s, $"client version {version} (wants {Options.MinVersion}) -> {result}");
            s.Send(Msg.ClientVersionSc, new PacketWriter().I32(result).Str(ServersIni()));
        }

        /// <summary>
        /// The version line, whether accounts can be made, and one World line per world with
        /// its Channel lines; the channel state counts the players now on it.
        /// </summary>
        public string ServersIni()
        {
            var text = new StringBuilder();
            text.Append("Version:").Append(Options.MinVersion).Append('\n');
            text.Append("Register:on\n");
            foreach (WorldInfo world in Store.Worlds)
            {
                text.Append("World:").Append(world.Group).Append('|').Append(world.Name);
                if (world.IsNew) text.Append("|new");
                text.Append('\n');
                foreach (ChannelInfo channel in world.Channels)
                {
                    text.Append("Channel:").Append(channel.ServerIndex).Append('|').Append(channel.ChannelNo)
                        .Append('|').Append(channel.Label).Append('|').Append(ChannelState(channel));
                    if (channel.Pk) text.Append("|pk");
                    text.Append('\n');
                }
            }
            return text.ToString();
        }

        private int PlayersOn(ChannelInfo channel) => Sessions.Count(x => x.Channel == channel);

        private string ChannelState(ChannelInfo channel)
        {
            if (channel.Closed) return "closed";
            int players = PlayersOn(channel);
            if (players >= channel.Capacity) return "full";
            if (players >= channel.BusyAt) return "busy";
            return "open";
        }

        /// <summary>Dotted numeric compare: "1.10" is newer than "1.9"; missing parts are 0.</summary>
        public static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Split('.');
            string[] pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? LeadingNumber(pa[i]) : 0;
                int y = i < pb.Length ? LeadingNumber(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int LeadingNumber(string s)
        {
            int n = 0;
            for (int i = 0; i < s.Length && char.IsDigit(s[i]); i++) n = n * 10 + (s[i] - '0');
            return n;
        }

        // ------------------------------------------------------------------ register, login

        /// <summary>REGISTER_REQ: str account, str password -> REGISTER_FB: int result.</summary>
        [Packet(Msg.RegisterReq)]
        private void OnRegister(Session s, PacketReader r)
        {
            string name = r.Str().Trim();
            string password = r.Str();
            int result;
            if (!r.Ok || !IsValidAccountName(name)) result = RegisterBadId;
            else if (password.Length < 4 || password.Length > 20) result = RegisterBadPassword;
            else if (Store.Accounts.ContainsKey(name)) result = RegisterTaken;
            else
            {
                Store.AddAccount(name, password);
                Store.Save();
                result = RegisterOk;
            }
            Log(s, $"register {name} -> {result}");
            s.Send(Msg.RegisterFb, new PacketWriter().I32(result));
        }

        private static bool IsValidAccountName(string name)
        {
            if (name.Length < 4 || name.Length > 16) return false;
            foreach (char c in name)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')) return false;
            return true;
        }

        /// <summary>
        /// LOGIN_2: str account, str password -> LOGIN_FB: int result, int userNum, byte pinSet.
        /// A connection whose version was not accepted gets 5. A login of an account already
        /// online takes it over and closes the older connection.
        /// </summary>
        [Packet(Msg.Login2)]
        private void OnLogin(Session s, PacketReader r)
        {
            string name = r.Str().Trim();
            string password = r.Str();
            LogOut(s);

            int result;
            Account account = null;
            if (!s.VersionOk) result = LoginOldVersion;
            else if (!r.Ok || !Store.Accounts.TryGetValue(name, out account)) result = LoginNoAccount;
            else if (account.Password != password) result = LoginWrongPassword;
            else result = LoginOk;

            if (result == LoginOk)
            {
                Session older = account.Online;
                if (older != null && older != s)
                {
                    Log(older, "taken over by a new login");
                    older.Account = null;
                    older.Close();
                }
                account.Online = s;
                s.Account = account;
            }
            Log(s, $"login {name} -> {result}");
            s.Send(Msg.LoginFb, new PacketWriter()
                .I32(result)
                .I32(result == LoginOk ? account.UserNum : 0)
                .Bool(result == LoginOk && account.Pin.Length > 0));
        }

        private void LogOut(Session s)
        {
            LeaveWorld(s);
            if (s.Account != null && s.Account.Online == s) s.Account.Online = null;
            s.Account = null;
            s.Channel = null;
        }

        /// <summary>
        /// The character (if any) leaves the world: its summon goes (SUMMON_DESPAWN_BRD to its map,
        /// so before the channel changes), its club's members see it offline and the session has no
        /// character in the world.
        /// </summary>
        private void LeaveWorld(Session s)
        {
            DismissSummon(s);
            SendClubMemberState(s, false);
            s.InWorld = null;
        }

        private void OnLoginSessionClosed(Session s)
        {
            LogOut(s);
        }

        // ------------------------------------------------------------------ channel

        /// <summary>
        /// REQ_GAME_SVR: int serverIndex -> SND_GAME_SVR: int result, int serverIndex, int channelNo,
        /// int worldGroup, byte pk, str name.
        /// </summary>
        [Packet(Msg.ReqGameSvr)]
        private void OnRequestChannel(Session s, PacketReader r)
        {
            int serverIndex = r.I32();
            ChannelInfo channel = Store.ChannelByIndex(serverIndex);
            int result;
            if (s.Account == null) result = ChannelNotLoggedIn;
            else if (channel == null || channel.Closed) result = ChannelClosed;
            else if (s.Channel != channel && PlayersOn(channel) >= channel.Capacity) result = ChannelFull;
            else result = ChannelOk;

            if (result == ChannelOk)
            {
                LeaveWorld(s);
                s.Channel = channel;
            }
            WorldInfo world = channel != null ? Store.WorldOf(channel) : null;
            Log(s, $"channel {serverIndex} -> {result}");
            s.Send(Msg.SndGameSvr, new PacketWriter()
                .I32(result)
                .I32(serverIndex)
                .I32(channel != null ? channel.ChannelNo : 0)
                .I32(world != null ? world.Group : 0)
                .Bool(channel != null && channel.Pk)
                .Str(channel != null && world != null ? world.Name + " " + channel.Label : string.Empty));
        }

        /// <summary>SND_GAME_SVR_END from the client: it leaves the channel for the server list.</summary>
        [Packet(Msg.SndGameSvrEnd)]
        private void OnLeaveChannel(Session s, PacketReader r)
        {
            LeaveWorld(s);
            s.Channel = null;
        }

        // ------------------------------------------------------------------ character list

        /// <summary>
        /// REQ_CHA_BINFO_CA (empty) -> LOBBY_CHARINFO_AC per character, then LOBBY_CHARINFO_AC_END:
        /// int count, ushort remaining slots, int recommended school, float EXP bonus, int bonus
        /// max level, byte pinSet. A character still in the world leaves it.
        /// </summary>
        [Packet(Msg.ReqChaBinfoCa)]
        private void OnCharacterList(Session s, PacketReader r)
        {
            if (s.Account == null || s.Channel == null)
            {
                s.Send(Msg.LobbyCharInfoAcEnd, new PacketWriter().I32(0).U16(0).I32(-1).F32(1f).I32(0).Bool(false));
                return;
            }
            LeaveWorld(s);
            List<Character> list = s.Account.Characters;
            foreach (Character c in list)
                s.Send(Msg.LobbyCharInfoAc, WriteCharacterHead(new PacketWriter(), c));
            s.Send(Msg.LobbyCharInfoAcEnd, new PacketWriter()
                .I32(list.Count)
                .U16((ushort)Math.Max(0, MaxCharacters - list.Count))
                .I32(RecommendedSchool())
                .F32(SchoolBonusMultiplier)
                .I32(SchoolBonusMaxLevel)
                .Bool(s.Account.Pin.Length > 0));
        }

        /// <summary>
        /// int chaNum, str name, int class, sex, face, hair, hairColor, level, school, then
        /// mid and sid of upper (slot 1), lower (2), foot (4), weapon (5) and head (0).
        /// </summary>
        private static PacketWriter WriteCharacterHead(PacketWriter w, Character c)
        {
            w.I32(c.ChaNum).Str(c.Name).I32(c.ClassIndex).I32(c.Sex).I32(c.Face).I32(c.Hair).I32(c.HairColor)
             .I32(c.Level).I32(c.School);
            foreach (int slot in new[] { 1, 2, 4, 5, 0 })
            {
                Item worn = c.WornAt(slot);
                w.I32(worn != null ? worn.Mid : 0).I32(worn != null ? worn.Sid : -1);
            }
            return w;
        }

        /// <summary>The school with the fewest characters on the server; the lowest index on a tie.</summary>
        private int RecommendedSchool()
        {
            var counts = new int[3];
            foreach (Character c in Store.AllCharacters)
                if (c.School >= 0 && c.School < 3) counts[c.School]++;
            int best = 0;
            for (int i = 1; i < 3; i++) if (counts[i] < counts[best]) best = i;
            return best;
        }

        // ------------------------------------------------------------------ create

        /// <summary>
        /// CHA_NEW (CreateCharacterPackets.BuildCreateCharacter, 60 bytes framed): int class, ushort
        /// school, face, hair, hairColor, sex, 34-byte TIS-620 name, uint CRC-32 of bytes 0..55 of
        /// the framed packet -> CHA_NEW_FB: int result, int chaNum, ushort remaining, byte
        /// canCreateExtreme, byte isActor, byte isJumping, byte reason, ushort reasonLevel.
        /// </summary>
        [Packet(Msg.ChaNew)]
        private void OnCreateCharacter(Session s, PacketReader r)
        {
            byte[] body = r.Bytes(48);
            uint crc = r.U32();
            var reader = new PacketReader(body);
            int classIndex = reader.I32();
            int school = reader.U16(), face = reader.U16(), hair = reader.U16(), hairColor = reader.U16(), sex = reader.U16();
            string name = DecodeThai(reader.Bytes(34)).Trim();

            byte[] framed = new byte[56];
            BitConverter.TryWriteBytes(new Span<byte>(framed, 0, 4), 60u);
            BitConverter.TryWriteBytes(new Span<byte>(framed, 4, 4), Msg.ChaNew);
            Array.Copy(body, 0, framed, 8, Math.Min(body.Length, 48));

            Account account = s.Account;
            bool extremeOpen = account != null && account.Characters.Any(c => c.Level >= ExtremeLevel);
            int result, reason = 0, reasonLevel = 0;
            if (account == null || s.Channel == null || !r.Ok || Crc32(framed) != crc) result = CreateSystemError;
            else if (classIndex < 0 || classIndex > 15 || school > 2 || sex > 1) result = CreateSystemError;
            else if (account.Characters.Count >= MaxCharacters) result = CreateSlotsFull;
            else if ((classIndex == 4 || classIndex == 5) && !extremeOpen)
            {
                result = CreateSlotsFull;
                reason = 1;
                reasonLevel = ExtremeLevel;
            }
            else result = CheckName(name);

            Character created = null;
            if (result == CreateOk)
            {
                created = NewCharacter(account, name, classIndex, school, face, hair, hairColor, sex);
                account.Characters.Add(created);
                Store.Save();
            }
            int remaining = account != null ? Math.Max(0, MaxCharacters - account.Characters.Count) : 0;
            Log(s, $"create '{name}' class {classIndex} school {school} -> {result}");
            s.Send(Msg.ChaNewFb, new PacketWriter()
                .I32(result)
                .I32(created != null ? created.ChaNum : 0)
                .U16((ushort)remaining)
                .Bool(extremeOpen)
                .Bool(false)
                .Bool(false)
                .U8((byte)reason)
                .U16((ushort)reasonLevel));
        }

        /// <summary>The same rules the client checks first: 4-16 letters, Thai marks on a consonant, no "GM", unique.</summary>
        private int CheckName(string name)
        {
            if (name.Length < 4 || name.Length > 16) return CreateBadLength;
            foreach (char c in name)
            {
                bool ascii = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                bool thai = (c >= '\u0E01' && c <= '\u0E3A') || (c >= '\u0E40' && c <= '\u0E4C');
                if (!ascii && !thai) return CreateBadName;
            }
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                bool vowelMark = c == '\u0E31' || (c >= '\u0E34' && c <= '\u0E3A') || c == '\u0E47';
                bool tone = c >= '\u0E48' && c <= '\u0E4C';
                if (vowelMark || tone)
                {
                    bool onConsonant = i > 0 && IsThaiConsonant(name[i - 1]);
                    bool toneOnVowel = tone && i > 1 && IsThaiConsonant(name[i - 2])
                        && (name[i - 1] == '\u0E31' || (name[i - 1] >= '\u0E34' && name[i - 1] <= '\u0E3A') || name[i - 1] == '\u0E47');
                    if (!onConsonant && !toneOnVowel) return CreateThaiCharError;
                }
                else if (c >= '\u0E40' && c <= '\u0E44')
                {
                    if (i + 1 >= name.Length || !IsThaiConsonant(name[i + 1])) return CreateThaiCharError;
                }
            }
            if (name.ToUpperInvariant().Contains("GM")) return CreateBadNameGm;
            if (Store.AllCharacters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) return CreateDuplicate;
            return CreateOk;
        }

        private static bool IsThaiConsonant(char c) => c >= '\u0E01' && c <= '\u0E2E';

        private static string DecodeThai(byte[] bytes)
        {
            var text = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (b == 0) break;
                if (b < 0x80) text.Append((char)b);
                else if (b >= 0xA1 && b <= 0xFB) text.Append((char)(b + 0x0E01 - 0xA1));
                else text.Append('?');
            }
            return text.ToString();
        }

        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>CRC-32 (reflected 0xEDB88320, as zlib).</summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = (crc >> 8) ^ CrcTable[(int)((crc ^ b) & 0xFF)];
            return ~crc;
        }

        /// <summary>Class index -> class (0 fighter, 1 arms, 2 archer, 3 spirit, 4 extreme, 5 scientist, 6 assassin, 7 tricker).</summary>
        private static int ClassGroup(int classIndex)
        {
            switch (classIndex)
            {
                case 0: case 6: return 0;
                case 1: case 7: return 1;
                case 2: case 8: return 2;
                case 3: case 9: return 3;
                case 4: case 5: return 4;
                case 10: case 11: return 5;
                case 12: case 13: return 6;
                default: return 7;
            }
        }

        // Starting stats per class group: pow, str, spi, dex, int, sta.
        private static readonly int[,] StartStats =
        {
            { 6, 5, 1, 3, 1, 4 }, { 5, 4, 2, 4, 1, 4 }, { 3, 3, 2, 7, 1, 4 }, { 1, 3, 7, 2, 3, 4 },
            { 5, 5, 3, 4, 1, 4 }, { 3, 3, 3, 5, 3, 3 }, { 4, 3, 1, 7, 1, 4 }, { 2, 3, 4, 4, 4, 3 },
        };

        private Character NewCharacter(Account account, string name, int classIndex, int school, int face, int hair, int hairColor, int sex)
        {
            int group = ClassGroup(classIndex);
            var c = new Character
            {
                ChaNum = Store.NewChaNum(),
                Name = name,
                ClassIndex = classIndex,
                Sex = sex,
                Face = face,
                Hair = hair,
                HairColor = hairColor,
                School = school,
                Level = 1,
                MapId = StartMapId,
                GateId = school,
                Pow = StartStats[group, 0],
                Str = StartStats[group, 1],
                Spi = StartStats[group, 2],
                Dex = StartStats[group, 3],
                Int = StartStats[group, 4],
                Sta = StartStats[group, 5],
                StatPoint = 0,
                SkillPoint = 1,
                Money = 1000,
                Owner = account,
            };
            // Spawn places of the three schools lie apart on the start map.
            c.X = -60f + 60f * school;
            c.Z = 0f;
            int hp = 60, mp = 20, sp = 20;
            int[] st = StatsOf(c);
            for (int i = 0; i < 6; i++) AddMaxima(i, st[i], ref hp, ref mp, ref sp);
            c.MaxHp = c.Hp = hp;
            c.MaxMp = c.Mp = mp;
            c.MaxSp = c.Sp = sp;

            // A start kit: two stacks of potions in the bag.
            c.Items.Add(new Item { Cell = 0, Mid = 5, Sid = 0, Count = 10, Guid = Store.NewGuid() });
            c.Items.Add(new Item { Cell = 1, Mid = 5, Sid = 1, Count = 10, Guid = Store.NewGuid() });
            // The first two skills of the class, on the skill bar.
            c.Skills.Add(new Skill(group, 0, 1));
            c.Skills.Add(new Skill(group, 1, 1));
            c.SkillBar.Add(new Skill(group, 0, 0));
            c.SkillBar.Add(new Skill(group, 1, 0));
            return c;
        }

        // ------------------------------------------------------------------ delete

        /// <summary>
        /// CHA_DEL: int chaNum, str pin -> CHA_DEL_FB: int result, int chaNum. An account without
        /// a PIN takes the first 4-digit PIN given as its own.
        /// </summary>
        [Packet(Msg.ChaDel)]
        private void OnDeleteCharacter(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            string pin = r.Str();
            Account account = s.Account;
            Character c = account?.Characters.FirstOrDefault(x => x.ChaNum == chaNum);
            int result;
            if (c == null) result = DeleteNotFound;
            else if (account.Pin.Length == 0)
                result = pin.Length == 4 && pin.All(char.IsDigit) ? DeleteOk : DeleteWrongPin;
            else result = pin == account.Pin ? DeleteOk : DeleteWrongPin;

            if (result == DeleteOk)
            {
                if (account.Pin.Length == 0) account.Pin = pin;
                account.Characters.Remove(c);
                if (s.InWorld == c) LeaveWorld(s);
                Store.Save();
            }
            Log(s, $"delete {chaNum} -> {result}");
            s.Send(Msg.ChaDelFb, new PacketWriter().I32(result).I32(chaNum));
        }

        // ------------------------------------------------------------------ join

        /// <summary>
        /// LOBBY_CHAR_JOIN_CA: int chaNum -> LOBBY_CHAR_JOIN_AC: int result; the character as in
        /// the list; int mapId, int gateId, float x, y, z; int hp, maxHp, mp, maxMp, sp, maxSp,
        /// str, sta, dex, int, spi, pow, statPoint, skillPoint, long exp, long expToNext, long
        /// money, int bright; int wornCount {int slot, mid, sid, count, long guid}; int bagCount
        /// {int cell, mid, sid, count, long guid}; int skillCount {int mid, sid, level}; int
        /// barCount {int mid, sid}. Then GM_MOB_GEN with a few mobs around the spawn.
        /// </summary>
        [Packet(Msg.LobbyCharJoinCa)]
        private void OnJoin(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            Character c = s.Account?.Characters.FirstOrDefault(x => x.ChaNum == chaNum);
            int result = c == null ? JoinNotFound : s.Channel == null ? JoinNoChannel : JoinOk;
            Log(s, $"join {chaNum} -> {result}");
            if (result != JoinOk)
            {
                s.Send(Msg.LobbyCharJoinAc, new PacketWriter().I32(result));
                return;
            }

            s.InWorld = c;
            OnWindowsWorldEntered(s);
            SendClubMemberState(s, true);
            var w = new PacketWriter().I32(JoinOk);
            WriteCharacterHead(w, c);
            w.I32(c.MapId).I32(c.GateId).F32(c.X).F32(c.Y).F32(c.Z);
            w.I32(c.Hp).I32(c.MaxHp).I32(c.Mp).I32(c.MaxMp).I32(c.Sp).I32(c.MaxSp)
             .I32(c.Str).I32(c.Sta).I32(c.Dex).I32(c.Int).I32(c.Spi).I32(c.Pow)
             .I32(c.StatPoint).I32(c.SkillPoint).I64(c.Exp).I64(ExpToNext(c.Level)).I64(c.Money).I32(c.Bright);
            List<Item> worn = c.Items.Where(i => i.Slot >= 0).ToList();
            w.I32(worn.Count);
            foreach (Item i in worn) w.I32(i.Slot).I32(i.Mid).I32(i.Sid).I32(i.Count).I64(i.Guid);
            List<Item> bag = c.Items.Where(i => i.Slot < 0).ToList();
            w.I32(bag.Count);
            foreach (Item i in bag) w.I32(i.Cell).I32(i.Mid).I32(i.Sid).I32(i.Count).I64(i.Guid);
            w.I32(c.Skills.Count);
            foreach (Skill k in c.Skills) w.I32(k.Mid).I32(k.Sid).I32(k.Level);
            w.I32(c.SkillBar.Count);
            foreach (Skill k in c.SkillBar) w.I32(k.Mid).I32(k.Sid);
            s.Send(Msg.LobbyCharJoinAc, w);

            SendMobsAround(s, c);
        }

        /// <summary>EXP to the next level: grows with the square of the level.</summary>
        public static long ExpToNext(int level) => 100L * level * level;

        /// <summary>
        /// GM_MOB_GEN: int count, then per mob int gaeaId, crowId, level, float x, y, z, dir, int
        /// hp, maxHp, float scale, int flags (44 bytes). Three mobs in a ring around the spawn,
        /// their level near the character's; none on a war's map, which holds no field mobs.
        /// </summary>
        private void SendMobsAround(Session s, Character c)
        {
            int count = IsWarMap(c.MapId) ? 0 : 3;
            const float radius = 40f;
            var w = new PacketWriter().I32(count);
            for (int i = 0; i < count; i++)
            {
                double angle = Math.PI * 2.0 * i / count;
                int level = Math.Max(1, c.Level + i - 1);
                int hp = 40 + 20 * level;
                w.I32(MobGaea(c, i))                       // gaeaId, unique per character
                 .I32(1 + i)                               // crowId
                 .I32(level)
                 .F32(c.X + (float)(radius * Math.Cos(angle)))
                 .F32(c.Y)
                 .F32(c.Z + (float)(radius * Math.Sin(angle)))
                 .F32((float)((angle * 180.0 / Math.PI + 180.0) % 360.0))   // facing the spawn
                 .I32(hp).I32(hp)
                 .F32(1f)
                 .I32(0);
            }
            s.Send(Msg.GmMobGen, w);
            SendCrowNames(s);
            SendNpcsAround(s, c);
        }
    }
}
