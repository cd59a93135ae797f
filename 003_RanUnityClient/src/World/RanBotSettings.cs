using System;
using System.Collections.Generic;

namespace RanUnityClient.World
{
    /// <summary>
    /// The bot's options, saved per character and mirrored to the settings cloud.
    /// </summary>
    public static class RanBotSettings
    {
        public static bool Running
        {
            get => running;
            set
            {
                // Returning on an unchanged value keeps repeated assignments from repainting,
                // raising Changed and logging every time.
                if (running == value)
                    return;
                running = value;

                UI.Hud.RanHudMobile.Instance?.PaintAuto();
                if (!value)
                    RanBotRangeVisualizer.Instance?.HideIfNotRunning();
                Changed?.Invoke();
                UnityEngine.Debug.Log($"[bot] Running -> {value} (quest={RanQuestNavigator.ActiveQuestId})");
            }
        }

        /// <summary>True when a mob may be attacked - everything, or one of the listed names.</summary>
        public static bool AllMonsters = true;

        /// <summary>Mob names that may be attacked while <see cref="AllMonsters"/> is off.</summary>
        public static readonly HashSet<string> AllowedMobs = new HashSet<string>();

        public static int HpPercent = 50;
        public static int MpPercent = 0;
        public static int SpPercent = 0;

        public static int HpItemMid = 0, HpItemSid = 0;
        public static int MpItemMid = 0, MpItemSid = 0;
        public static int SpItemMid = 0, SpItemSid = 0;

        /// <summary>Skills the bot casts on its own; empty entries are unused slots.</summary>
        public static readonly (int Mid, int Sid)[] Skills = new (int, int)[SkillSlots];
        /// <summary>
        /// This fixes the length of Skills, and Save and Load walk exactly this many skill slots.
        /// </summary>
        public const int SkillSlots = 20;

        /// <summary>Self buffs the bot may cast on its own. Empty slots are unused.</summary>
        public static readonly (int Mid, int Sid)[] Buffs = new (int, int)[BuffSlots];
        public const int BuffSlots = 20;

        public static bool AutoBuff = true;

        public static int HealMid = 0, HealSid = 0;

        /// <summary>Skill used to revive a dead character.</summary>
        public static int ReviveMid = 0, ReviveSid = 0;

        public static int HealPercent = 60;

        /// <summary>Whether the healer may still cast at the character themself.</summary>
        public static bool HealSelf = true;

        /// <summary>Whether the bot revives someone who has died.</summary>
        public static bool AutoRevive = true;

        public static bool AutoReviveNecklace;

        public static bool PartyFirst = true;

        public static bool PlayerFirst = true;

        /// <summary>How long the player must hold still before the bot is allowed to start fighting.</summary>
        public const float PlayerHoldSeconds = 1f;

        public static bool StandStill = false;

        /// <summary>Walk back to where farming began when a fight ends.</summary>
        public static bool ReturnToAnchor = true;

        /// <summary>Follow the leader when no mob is close; off leaves the character wherever the player puts it.</summary>
        public static bool FollowLeader;

        /// <summary>Pick up loot.</summary>
        public static bool AutoPickup = true;

        /// <summary>Sell junk when fewer than <see cref="AutoSellFreeCells"/> cells are free.</summary>
        public static bool AutoSell = false;

        /// <summary>Inventory cells the bot keeps free before it starts selling.</summary>
        public static int AutoSellFreeCells = 0;
        public const int MinFreeCells = 0, MaxFreeCells = 30;

        /// <summary>Items at or above this level are kept and never sold. 0 keeps nothing.</summary>
        public static int AutoSellKeepLevel = 0;
        public static bool AutoSellPotions;
        public static bool AutoSellStones;
        public static bool AutoSellBoxes;
        public static bool AutoSellCards;
        public static bool AutoSellOther;
        public static bool AutoSellTarot;
        public static bool AutoSellPowder;
        public static bool AutoSellWeapons;

        /// <summary>Options whose gear is kept, up to <see cref="MaxWantedOptions"/>.</summary>
        public static readonly List<RanAutoSellRules.Wanted> AutoSellWanted = new List<RanAutoSellRules.Wanted>();
        /// <summary>
        /// Save always writes this many slots, and Load clamps the saved count to it.
        /// </summary>
        public const int MaxWantedOptions = 10;

        public static event Action Changed;

        /// <summary>True once the sell rules have been confirmed; any rule change or load clears it.</summary>
        public static bool AutoSellConfirmed { get; set; }

        /// <summary>Any rule change drops the confirmation, so a cleared box cannot stay checked.</summary>
        public static void AutoSellRuleChanged()
        {
            // This is cleared before Save, so the Changed event that Save raises already sees the
            // rules unconfirmed.
            AutoSellConfirmed = false;
            Save();
        }

        /// <summary>One snapshot of the sell rules.</summary>
        public static RanAutoSellRules.Settings AutoSellSettings()
        {
            var settings = new RanAutoSellRules.Settings
            {
                KeepLevelMin = AutoSellKeepLevel,
                SellPotions = AutoSellPotions, SellStones = AutoSellStones,
                SellBoxes = AutoSellBoxes, SellCards = AutoSellCards, SellOther = AutoSellOther,
                SellTarot = AutoSellTarot, SellPowder = AutoSellPowder, SellWeapons = AutoSellWeapons,
                Supplies = new[] { (HpItemMid, HpItemSid), (MpItemMid, MpItemSid), (SpItemMid, SpItemSid) },
            };
            // The list is copied, so later edits to AutoSellWanted leave this snapshot unchanged.
            settings.Wanted.AddRange(AutoSellWanted);
            return settings;
        }

        public static void Touch()
        {
            // Notifies listeners without writing anything to PlayerPrefs or the cloud.
            Changed?.Invoke();
        }

        /// <summary>Range of healing and of fighting around the character.</summary>
        public static float Range = 300f;
        public const float MinRange = 50f, MaxRange = 2000f;
        public static bool WholeMap;

        /// <summary>The toggle buttons need a repaint when the bot starts or stops on its own - keyboard or a spent potion.</summary>
        static bool running;

        const string Root = "ran.bot.";

        /// <summary>Marks that the shared settings from before the per-character split have been adopted by a character.</summary>
        const string LegacyAdoptedKey = "ran.bot.adopted";

        /// <summary>Set once a character has been saved through this client.</summary>
        const string StampSuffix = "saved";
        const string Separator = "\u001F";
        /// <summary>
        /// int.MinValue matches no ChaNum, so the first Sync always loads, even when ChaNum is 0.
        /// </summary>
        static int loadedFor = int.MinValue;
        static string prefix = Root;

        /// <summary>
        /// Reports 0 both before the first load and while the shared root keys are in use.
        /// </summary>
        public static int LoadedFor => loadedFor <= 0 ? 0 : loadedFor;

        /// <summary>Every character keeps their own saved options.</summary>
        static string PrefixFor(int chaNum) => chaNum > 0 ? Root + chaNum + "." : Root;

        /// <summary>Reloads when the character has changed and applies any pending cloud snapshot for it. Safe to call every frame.</summary>
        public static void Sync()
        {
            if (RanUnityClient.Network.GameSession.ChaNum == loadedFor)
                return;
            Load();
            // This runs after Load, so whatever the snapshot applies lands on top of the values
            // just read from PlayerPrefs.
            RanSettingsCloud.ApplyPending(1);
        }

        public static void Save()
        {
            // The character could have been reassigned since the options were last read; writing what this builder shows would hand it to someone else.
            Sync();
            // The prefix is read after Sync, so every key below goes to the character now in play
            // and not the one whose options were last loaded.
            string p = prefix;
            var w = new RanSettingsCloud.Writer(p);
            w.Int("all", AllMonsters ? 1 : 0);
            // Names are joined with the unit separator. Load splits on the same character and
            // drops empty pieces, so an empty set round-trips as an empty string.
            w.Str("mobs", string.Join(Separator, AllowedMobs));
            w.Int("hp", HpPercent);
            w.Int("mp", MpPercent);
            w.Int("sp", SpPercent);
            SaveItem(w, "hpitem", HpItemMid, HpItemSid);
            SaveItem(w, "mpitem", MpItemMid, MpItemSid);
            SaveItem(w, "spitem", SpItemMid, SpItemSid);
            for (int i = 0; i < SkillSlots; i++)
                SaveItem(w, $"skill{i}", Skills[i].Mid, Skills[i].Sid);
            for (int i = 0; i < BuffSlots; i++)
                SaveItem(w, $"buff{i}", Buffs[i].Mid, Buffs[i].Sid);
            w.Int("autobuff", AutoBuff ? 1 : 0);
            SaveItem(w, "heal", HealMid, HealSid);
            SaveItem(w, "revive", ReviveMid, ReviveSid);
            w.Int("healpct", HealPercent);
            w.Int("healself", HealSelf ? 1 : 0);
            w.Int("autorevive", AutoRevive ? 1 : 0);
            w.Int("necklace", AutoReviveNecklace ? 1 : 0);
            w.Int("partyfirst", PartyFirst ? 1 : 0);
            w.Int("playerfirst", PlayerFirst ? 1 : 0);
            w.Int("stand", StandStill ? 1 : 0);
            w.Int("returnanchor", ReturnToAnchor ? 1 : 0);
            w.Int("follow", FollowLeader ? 1 : 0);
            w.Int("pickup", AutoPickup ? 1 : 0);
            w.Int("sell", AutoSell ? 1 : 0);
            w.Int("sellfree", AutoSellFreeCells);
            w.Int("sellkeeplvl", AutoSellKeepLevel);
            w.Int("sellpotions", AutoSellPotions ? 1 : 0);
            w.Int("sellstones", AutoSellStones ? 1 : 0);
            w.Int("sellboxes", AutoSellBoxes ? 1 : 0);
            w.Int("sellcards", AutoSellCards ? 1 : 0);
            w.Int("sellother", AutoSellOther ? 1 : 0);
            w.Int("selltarot", AutoSellTarot ? 1 : 0);
            w.Int("sellpowder", AutoSellPowder ? 1 : 0);
            w.Int("sellweapons", AutoSellWeapons ? 1 : 0);
            // The count is stored on its own because all ten slots are always written. Load reads
            // only the first count of them.
            w.Int("sellwant.n", AutoSellWanted.Count);
            for (int i = 0; i < MaxWantedOptions; i++)
            {
                // Unused slots are written too, so clearing an option takes effect on the next load rather than reappearing.
                int type = i < AutoSellWanted.Count ? AutoSellWanted[i].Type : 0;
                int value = i < AutoSellWanted.Count ? AutoSellWanted[i].MinValue : 0;
                w.Int($"sellwant{i}.t", type);
                w.Int($"sellwant{i}.v", value);
            }
            w.Float("range", Range);
            w.Int("wholemap", WholeMap ? 1 : 0);
            // When no character is loaded, the values stay in local PlayerPrefs only: no stamp is
            // written and nothing is uploaded.
            if (loadedFor > 0)
                UnityEngine.PlayerPrefs.SetInt(p + StampSuffix, 1);
            UnityEngine.PlayerPrefs.Save();
            if (loadedFor > 0)
                RanSettingsCloud.Upload(1, w.Values);
            Changed?.Invoke();
        }

        public static void Load()
        {
            int chaNum = RanUnityClient.Network.GameSession.ChaNum;
            // Never fall a character back onto the shared legacy keys, and never overwrite a known character with nothing before the handoff is in.
            if (chaNum <= 0 && loadedFor > 0)
                return;
            // Whatever a builder left open belongs to the character just left, not to the one being handed over.
            if (loadedFor > 0 && chaNum != loadedFor)
                Running = false;
            // loadedFor is set before any value is read, so a Save triggered further down finds
            // Sync already satisfied and does not load again.
            loadedFor = chaNum;
            // Character 42 uses keys such as "ran.bot.42.hp". A ChaNum of zero or below uses the
            // bare "ran.bot." root shared from before the split.
            prefix = PrefixFor(chaNum);
            string p = prefix;
            // Only the very first character of a pre-split install adopts them, and only once: a later switch to a brand new character must start empty, not re-inherit.
            bool adoptLegacy = chaNum > 0 && UnityEngine.PlayerPrefs.GetInt(prefix + StampSuffix, 0) == 0
                               && UnityEngine.PlayerPrefs.GetInt(LegacyAdoptedKey, 0) == 0 && UnityEngine.PlayerPrefs.HasKey("ran.bot.hp");
            if (adoptLegacy)
            {
                p = Root;
                // chaNum is above zero here, so the stored value is nonzero and every later
                // character skips adoption for good.
                UnityEngine.PlayerPrefs.SetInt(LegacyAdoptedKey, chaNum);
            }
            AllMonsters = UnityEngine.PlayerPrefs.GetInt(p + "all", 1) != 0;
            AllowedMobs.Clear();
            foreach (string n in UnityEngine.PlayerPrefs.GetString(p + "mobs", string.Empty).Split(Separator, StringSplitOptions.RemoveEmptyEntries))
                AllowedMobs.Add(n);
            HpPercent = UnityEngine.PlayerPrefs.GetInt(p + "hp", 50);
            MpPercent = UnityEngine.PlayerPrefs.GetInt(p + "mp", 0);
            SpPercent = UnityEngine.PlayerPrefs.GetInt(p + "sp", 0);
            (HpItemMid, HpItemSid) = LoadItem(p, "hpitem");
            (MpItemMid, MpItemSid) = LoadItem(p, "mpitem");
            (SpItemMid, SpItemSid) = LoadItem(p, "spitem");
            for (int i = 0; i < SkillSlots; i++)
                Skills[i] = LoadItem(p, $"skill{i}");
            for (int i = 0; i < BuffSlots; i++)
                Buffs[i] = LoadItem(p, $"buff{i}");
            AutoBuff = UnityEngine.PlayerPrefs.GetInt(p + "autobuff", 1) != 0;
            (HealMid, HealSid) = LoadItem(p, "heal");
            (ReviveMid, ReviveSid) = LoadItem(p, "revive");
            // A saved 5 comes back as 10, and a saved 100 as 95.
            HealPercent = UnityEngine.Mathf.Clamp(UnityEngine.PlayerPrefs.GetInt(p + "healpct", 60), 10, 95);
            HealSelf = UnityEngine.PlayerPrefs.GetInt(p + "healself", 1) != 0;
            AutoRevive = UnityEngine.PlayerPrefs.GetInt(p + "autorevive", 1) != 0;
            AutoReviveNecklace = UnityEngine.PlayerPrefs.GetInt(p + "necklace", 0) != 0;
            PartyFirst = UnityEngine.PlayerPrefs.GetInt(p + "partyfirst", 1) != 0;
            PlayerFirst = UnityEngine.PlayerPrefs.GetInt(p + "playerfirst", 1) != 0;
            StandStill = UnityEngine.PlayerPrefs.GetInt(p + "stand", 0) != 0;
            ReturnToAnchor = UnityEngine.PlayerPrefs.GetInt(p + "returnanchor", 1) != 0;
            // Following always starts off, whatever was saved.
            FollowLeader = false;
            AutoPickup = UnityEngine.PlayerPrefs.GetInt(p + "pickup", 1) != 0;
            AutoSell = UnityEngine.PlayerPrefs.GetInt(p + "sell", 0) != 0;
            // A saved 45 comes back as 30, and a negative value as 0.
            AutoSellFreeCells = UnityEngine.Mathf.Clamp(UnityEngine.PlayerPrefs.GetInt(p + "sellfree", 0), MinFreeCells, MaxFreeCells);
            // A negative keep level loads as 0, which keeps nothing.
            AutoSellKeepLevel = UnityEngine.Mathf.Max(0, UnityEngine.PlayerPrefs.GetInt(p + "sellkeeplvl", 0));
            AutoSellPotions = UnityEngine.PlayerPrefs.GetInt(p + "sellpotions", 0) != 0;
            AutoSellStones = UnityEngine.PlayerPrefs.GetInt(p + "sellstones", 0) != 0;
            AutoSellBoxes = UnityEngine.PlayerPrefs.GetInt(p + "sellboxes", 0) != 0;
            AutoSellCards = UnityEngine.PlayerPrefs.GetInt(p + "sellcards", 0) != 0;
            AutoSellOther = UnityEngine.PlayerPrefs.GetInt(p + "sellother", 0) != 0;
            AutoSellTarot = UnityEngine.PlayerPrefs.GetInt(p + "selltarot", 0) != 0;
            AutoSellPowder = UnityEngine.PlayerPrefs.GetInt(p + "sellpowder", 0) != 0;
            AutoSellWeapons = UnityEngine.PlayerPrefs.GetInt(p + "sellweapons", 0) != 0;
            AutoSellWanted.Clear();
            // A saved count of 12 reads only slots 0 to 9, and a negative count reads none.
            // Skipped entries can leave fewer rules than the count.
            int wantedCount = Math.Clamp(UnityEngine.PlayerPrefs.GetInt(p + "sellwant.n", 0), 0, MaxWantedOptions);
            for (int i = 0; i < wantedCount; i++)
            {
                int type = UnityEngine.PlayerPrefs.GetInt(p + $"sellwant{i}.t", 0);
                int value = UnityEngine.PlayerPrefs.GetInt(p + $"sellwant{i}.v", 0);
                // Only catalogued types and real amounts are accepted - a saved typo must not turn into a rule the sell loop cannot describe.
                if (type > 0 && Array.IndexOf(RanAutoSellRules.Catalogue, type) >= 0)
                    AutoSellWanted.Add(new RanAutoSellRules.Wanted(type, UnityEngine.Mathf.Max(0, value)));
            }
            // Every load drops the confirmation, so rules read back from storage or for another
            // character must be confirmed again.
            AutoSellConfirmed = false;
            Range = UnityEngine.PlayerPrefs.GetFloat(p + "range", 300f);
            WholeMap = UnityEngine.PlayerPrefs.GetInt(p + "wholemap", 0) != 0;
            // Values adopted from the shared root are written back under this character's prefix
            // and stamped there. The Sync inside Save returns at once, because loadedFor already
            // matches.
            if (p != prefix)
                Save();
            else
                Changed?.Invoke();
        }

        static void SaveItem(RanSettingsCloud.Writer w, string key, int mid, int sid)
        {
            w.Int(key + ".m", mid);
            w.Int(key + ".s", sid);
        }

        /// <summary>The per-character prefix settings are stored under, without changing what is loaded.</summary>
        public static string PrefixOf(int chaNum) => PrefixFor(chaNum);

        /// <summary>Reloads this character's settings from PlayerPrefs, overriding whatever is loaded.</summary>
        public static void ReloadFromPrefs()
        {
            int chaNum = RanUnityClient.Network.GameSession.ChaNum;
            // With no character there are no per-character keys to reload.
            if (chaNum <= 0)
                return;
            // The stamp is written first so that Load cannot adopt the shared legacy keys. The
            // reload then always reads this character's own prefix.
            UnityEngine.PlayerPrefs.SetInt(PrefixFor(chaNum) + StampSuffix, 1);
            // Setting -1 forces a full reload: it is not a character, so the same character
            // reloads instead of being skipped. Because it is not above zero either, Running is
            // left as it is.
            loadedFor = -1;
            Load();
        }

        static (int, int) LoadItem(string p, string key) =>
            (UnityEngine.PlayerPrefs.GetInt(p + key + ".m", 0), UnityEngine.PlayerPrefs.GetInt(p + key + ".s", 0));

        /// <summary>
        /// A null name is attackable only while AllMonsters is on.
        /// </summary>
        public static bool MayAttack(string crowName) => AllMonsters || (crowName != null && AllowedMobs.Contains(crowName));
    }
}
