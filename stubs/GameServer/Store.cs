// Stand-in for the game server (not the real server): accounts, characters and the channel list, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameServer
{
    public sealed partial class Account
    {
        public string Name;
        public string Password;
        public int UserNum;
        /// <summary>The account's 4-digit PIN; empty until first set.</summary>
        public string Pin = string.Empty;
        public List<Character> Characters = new List<Character>();
        /// <summary>The session logged in with this account, or null.</summary>
        [JsonIgnore] public Session Online;
    }

    public sealed partial class Item
    {
        /// <summary>Worn slot, or -1 for a bag item.</summary>
        public int Slot = -1;
        /// <summary>Bag cell, or -1 for a worn item.</summary>
        public int Cell = -1;
        public int Mid;
        public int Sid;
        public int Count = 1;
        public long Guid;
    }

    public struct Skill
    {
        public int Mid, Sid, Level;
        public Skill(int mid, int sid, int level) { Mid = mid; Sid = sid; Level = level; }
    }

    public sealed partial class Character
    {
        public int ChaNum;
        public string Name;
        public int ClassIndex, Sex, Face, Hair, HairColor, School;
        public int Level = 1;
        public int MapId, GateId;
        public float X, Y, Z;
        public int Hp, MaxHp, Mp, MaxMp, Sp, MaxSp;
        public int Str, Sta, Dex, Int, Spi, Pow;
        public int StatPoint, SkillPoint;
        public long Exp, Money;
        public int Bright;
        public List<Item> Items = new List<Item>();
        public List<Skill> Skills = new List<Skill>();
        public List<Skill> SkillBar = new List<Skill>();
        [JsonIgnore] public Account Owner;

        public Item WornAt(int slot) => Items.FirstOrDefault(i => i.Slot == slot);
    }

    public sealed class ChannelInfo
    {
        /// <summary>What the client sends back in REQ_GAME_SVR.</summary>
        public int ServerIndex;
        public int WorldGroup;
        public int ChannelNo;
        public string Label;
        public bool Pk;
        /// <summary>Players above which the channel reads busy, and the most it takes.</summary>
        public int BusyAt = 50, Capacity = 100;
        public bool Closed;
    }

    public sealed class WorldInfo
    {
        public int Group;
        public string Name;
        public bool IsNew;
        public readonly List<ChannelInfo> Channels = new List<ChannelInfo>();
    }

    /// <summary>
    /// Accounts and characters, kept in memory and, when a data file is given, saved to it after
    /// each change and read back at start, so a restarted server still knows them.
    /// </summary>
    public sealed partial class Store
    {
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly List<WorldInfo> Worlds = new List<WorldInfo>();
        private int nextUserNum = 1;
        private int nextChaNum = 1;
        private long nextGuid = 1;
        private string dataPath;

        public Store()
        {
            var world = new WorldInfo { Group = 1, Name = "Gardevan", IsNew = true };
            world.Channels.Add(new ChannelInfo { ServerIndex = 0, WorldGroup = 1, ChannelNo = 1, Label = "Channel 1" });
            world.Channels.Add(new ChannelInfo { ServerIndex = 1, WorldGroup = 1, ChannelNo = 2, Label = "Channel 2" });
            world.Channels.Add(new ChannelInfo { ServerIndex = 2, WorldGroup = 1, ChannelNo = 3, Label = "Channel 3", Pk = true });
            Worlds.Add(world);
        }

        public IEnumerable<ChannelInfo> Channels => Worlds.SelectMany(w => w.Channels);

        public ChannelInfo ChannelByIndex(int serverIndex) => Channels.FirstOrDefault(c => c.ServerIndex == serverIndex);

        public WorldInfo WorldOf(ChannelInfo channel) => Worlds.FirstOrDefault(w => w.Channels.Contains(channel));

        public IEnumerable<Character> AllCharacters => Accounts.Values.SelectMany(a => a.Characters);

        public Account AddAccount(string name, string password)
        {
            var account = new Account { Name = name, Password = password, UserNum = nextUserNum++ };
            Accounts[name] = account;
            return account;
        }

        public int NewChaNum() => nextChaNum++;
        public long NewGuid() => nextGuid++;

        private sealed class Saved
        {
            public List<Account> Accounts { get; set; } = new List<Account>();
            public int NextUserNum { get; set; }
            public int NextChaNum { get; set; }
            public long NextGuid { get; set; }
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        /// <summary>Reads the data file when it exists; later changes are saved to it.</summary>
        public void Open(string path)
        {
            dataPath = string.IsNullOrEmpty(path) ? null : path;
            if (dataPath == null || !File.Exists(dataPath)) return;
            Saved saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(dataPath), JsonOptions);
            if (saved == null) return;
            foreach (Account account in saved.Accounts)
            {
                foreach (Character c in account.Characters) c.Owner = account;
                Accounts[account.Name] = account;
            }
            nextUserNum = Math.Max(1, saved.NextUserNum);
            nextChaNum = Math.Max(1, saved.NextChaNum);
            nextGuid = Math.Max(1, saved.NextGuid);
        }

        public void Save()
        {
            if (dataPath == null) return;
            var saved = new Saved
            {
                Accounts = Accounts.Values.ToList(),
                NextUserNum = nextUserNum,
                NextChaNum = nextChaNum,
                NextGuid = nextGuid,
            };
            string folder = Path.GetDirectoryName(Path.GetFullPath(dataPath));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(dataPath, JsonSerializer.Serialize(saved, JsonOptions));
        }
    }
}
