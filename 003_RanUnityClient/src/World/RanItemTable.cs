using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The client's item table: one row per (main id, sub id) with the name, type, wear slot,
    /// requirements, prices and looks that the windows, the tooltip and the character builder
    /// read. Loaded on first use from Resources/Data/items.json; the active language's
    /// "itemtext" overlay replaces names and descriptions (keys "IN_mmm_sss" and "ID_mmm_sss").
    /// Rows the server introduces at run time (web-mall boxes) are added with Register.
    /// </summary>
    public static class RanItemTable
    {
        /// <summary>Item type ids that the client code tests by number.</summary>
        public const int TypeSuit = 0;
        public const int TypeCure = 2;
        public const int TypeGrinding = 6;
        public const int TypeCharm = 7;
        public const int TypeRandomItem = 22;
        public const int TypeQuestItem = 26;

        public sealed class Item
        {
            /// <summary>One prize of a random box, with its draw rate in percent.</summary>
            public sealed class RandomBoxEntry
            {
                public int MainId;
                public int SubId;
                public int Count;
                public float Rate;
            }

            /// <summary>One item of a fixed box.</summary>
            public sealed class BoxEntry
            {
                public int MainId;
                public int SubId;
                public int Count;
            }

            /// <summary>The state blow a weapon inflicts (stun, burn...); Type 0 is none.</summary>
            public sealed class Blow
            {
                public int Type;
                public float Rate;
            }

            public int MainId;
            public int SubId;
            public string Name;
            public string Description;
            /// <summary>The type's key word, e.g. "SUIT", "CURE", "RANDOMITEM".</summary>
            public string Type;
            /// <summary>The type's number (0 wear, 2 cure, 6 grinding, 7 charm, 22 random box, 26 quest item).</summary>
            public int TypeId;
            /// <summary>The item's rank (0 plain ... higher is rarer); it picks the name colour.</summary>
            public int Level;
            /// <summary>The wear slot kind (0 head ... 5 hand-held); -1 when not worn.</summary>
            public int SuitSlot = -1;
            /// <summary>The weapon kind (sword, bow...), used to match a costume weapon to the held one.</summary>
            public int AttackType;
            public int ReqCharClass;
            public int ReqLevelMin;
            /// <summary>The highest level that may use the item; 0 for no limit.</summary>
            public int ReqLevelMax;
            public int DamageMin;
            public int DamageMax;
            public int PileMax = 1;
            public long SellPrice;
            public int TradeFlags;
            public bool CanExchange;
            public bool LimitLocker;
            public bool IsFashion;
            public bool IsDisguise;
            public bool IsBig;
            public bool IsBothHand;
            public bool IsBoxWrappable;
            public bool IsTimeLimit;
            public long TimeLimitSec;
            public float CoolTime;
            /// <summary>A drug's amount (HP/MP/SP, or EXP for a capsule).</summary>
            public int CureVolume;
            /// <summary>True when <see cref="CureVolume"/> is a percentage rather than points.</summary>
            public bool Ratio;
            public bool RestoresHp;
            public bool RestoresMp;
            public bool RestoresSp;
            /// <summary>A CP drug: it restores CP and nothing else.</summary>
            public bool RestoresCp;
            /// <summary>A drug that restores CP besides its other effect.</summary>
            public bool RestoresCpToo;
            /// <summary>A drug that cures abnormal states (stun, poison...).</summary>
            public bool IsCureDrug;
            /// <summary>The drug's kind number.</summary>
            public int DrugId;
            /// <summary>Vehicle kind (1 bike, 2 car, 3 rear car; 0 board) and the bike's parts set.</summary>
            public int VehicleType;
            public int VehiclePartsType;
            /// <summary>The school a school-change card moves to.</summary>
            public int SchoolOfCard;
            public string RandomOptName;
            public string TargetEffect;
            public string TargBodyEffect;
            /// <summary>The effect file played on the user's own body.</summary>
            public string SelfBodyEffect;
            /// <summary>The model file shown when the item lies on the ground.</summary>
            public string FieldFile;
            public Blow StateBlow;
            public BoxEntry[] Box;
            public RandomBoxEntry[] RandomBox;
            public int RandomBoxCount;
            public int DrawCount;
            /// <summary>Model file per class index; a single entry serves every class.</summary>
            public string[] Wearing;
            public string[] WearingEx;

            /// <summary>Resources path of the icon, e.g. "UI/ItemIcons/sword01".</summary>
            public string IconResource { get; private set; }
            private Sprite icon;
            private bool iconLoaded;

            /// <summary>The icon sprite, loaded once; null when the art is absent.</summary>
            public Sprite Icon
            {
                get
                {
                    if (!iconLoaded)
                    {
                        iconLoaded = true;
                        icon = LoadSprite(IconResource);
                    }
                    return icon;
                }
            }

            /// <summary>Points the row at another icon; the sprite reloads on next use.</summary>
            public void SetIconResource(string resource)
            {
                IconResource = resource;
                icon = null;
                iconLoaded = false;
            }

            /// <summary>The model file this item puts on a character of the class, or null.</summary>
            public string WearingFile(int classIndex) { return PerClass(Wearing, classIndex); }

            /// <summary>The extra model file (the off-hand or sheath part) for the class, or null.</summary>
            public string WearingFileEx(int classIndex) { return PerClass(WearingEx, classIndex); }

            private static string PerClass(string[] files, int classIndex)
            {
                if (files == null || files.Length == 0) return null;
                if (files.Length == 1) return string.IsNullOrEmpty(files[0]) ? null : files[0];
                if (classIndex < 0 || classIndex >= files.Length) return null;
                return string.IsNullOrEmpty(files[classIndex]) ? null : files[classIndex];
            }

            private bool Is(string type) { return string.Equals(Type, type, StringComparison.Ordinal); }

            public bool IsWearable => TypeId == TypeSuit || SuitSlot >= 0;
            public bool IsFashionWeapon => IsFashion && SuitSlot == 5;
            public bool IsDrug => TypeId == TypeCure || Is("CURE");
            public bool IsGrindingStone => TypeId == TypeGrinding;
            public bool IsRandomBox => TypeId == TypeRandomItem || Is("RANDOMITEM");
            public bool IsBox => Is("BOX");
            public bool IsSelectBox => Is("SELECT_BOX");
            public bool IsLockBox => Is("LOCK_BOX");
            public bool IsLockBoxKey => Is("LOCK_BOX_KEY");
            public bool IsWrappedBox => Is("WRAPPED_BOX");
            public bool IsWrapper => Is("WRAPPER");
            public bool IsBuffBox => Is("BUFF_BOX");
            public bool IsLunchBox => Is("LUNCH_BOX");
            public bool IsStorageConnect => Is("STORAGE_CONNECT");
            public bool IsQuestionItem => Is("QUESTION_ITEM");
            public bool IsRecall => Is("RECALL");
            public bool IsTeleportCard => Is("TELEPORT_CARD");
            public bool IsTaxiCard => Is("TAXI_CARD");
            public bool IsTravelPass => Is("TRAVEL_PASS");
            public bool IsVipRoomPass => Is("VIP_ROOM_PASS");
            public bool IsSkillBook => Is("SKILL_BOOK");
            public bool IsCleanser => Is("CLEANSER");
            public bool IsLoudSpeaker => Is("LOUDSPEAKER");
            public bool IsFireCracker => Is("FIRECRACKER");
            public bool IsInvenCard => Is("INVEN_CARD");
            public bool IsStorageCard => Is("STORAGE_CARD");
            public bool IsPostBoxCard => Is("POSTBOX_CARD");
            public bool IsPrivateMarketLicense => Is("PRIVATE_MARKET");
            public bool IsPMarketSearchCard => Is("PMARKET_SEARCH_CARD");
            public bool IsFriendCard => Is("FRIEND_CARD");
            public bool IsRenameCard => Is("RENAME_CARD");
            public bool IsSchoolCard => Is("SCHOOL_CARD");
            public bool IsGenderCard => Is("GENDER_CARD");
            public bool IsClassChangeCard => Is("CLASS_CHANGE_CARD");
            public bool IsHairCard => Is("HAIR_CARD");
            public bool IsHairStyleCard => Is("HAIR_STYLE_CARD");
            public bool IsHairColorCard => Is("HAIR_COLOR_CARD");
            public bool IsFaceStyleCard => Is("FACE_STYLE_CARD");
            public bool IsGarbageCard => Is("GARBAGE_CARD");
            public bool IsStampCard => Is("STAMP_CARD");
            public bool IsResetA => Is("RESET_A");
            public bool IsResetB => Is("RESET_B");
            public bool IsExpCapsule => Is("EXP_CAPSULE");
            public bool IsExpCompressor => Is("EXP_COMPRESSOR");
            public bool IsTempEnchant => Is("TEMP_ENCHANT");
            public bool IsEnterNumCharge => Is("ENTER_NUM_CHARGE");
            public bool IsVehicleOil => Is("VEHICLE_OIL");
            public bool IsBikeBoostCard => Is("BIKE_BOOST_CARD");
            public bool IsPetCard => Is("PET_CARD");
            public bool IsPetFood => Is("PET_FOOD");
            public bool IsPetRename => Is("PET_RENAME");
            public bool IsPetColorCard => Is("PET_COLOR_CARD");
            public bool IsPetStyleCard => Is("PET_STYLE_CARD");
            public bool IsPetSkillBook => Is("PET_SKILL_BOOK");
            public bool IsPetDualSkill => Is("PET_DUAL_SKILL");
            public bool IsPetSkinPack => Is("PET_SKIN_PACK");
        }

        // ---- the file's shape (JsonUtility) ----
        [Serializable] class BlowRow { public int type; public float rate; }
        [Serializable] class BoxRow { public int mainId; public int subId; public int count; public float rate; }
        [Serializable] class TierRow { public int base3; public int base4; public string name3; public string name4; public uint upKey; public uint rerollKey; public int level; }
        [Serializable]
        class ItemRow
        {
            public int mainId, subId;
            public string name, description, type, icon;
            public int typeId, level, attackType, reqCharClass, reqLevelMin, reqLevelMax, damageMin, damageMax;
            public int suitSlot = -1;
            public int pileMax = 1;
            public long sellPrice;
            public int tradeFlags;
            public bool canExchange, limitLocker, fashion, disguise, big, bothHand, boxWrappable, timeLimit;
            public long timeLimitSec;
            public float coolTime;
            public int cureVolume;
            public bool ratio, hp, mp, sp, cp, cpToo, cure;
            public int drugId, vehicleType, vehiclePartsType;
            public int school;
            public string randomOptName, targetEffect, targBodyEffect, selfBodyEffect, fieldFile;
            public BlowRow stateBlow;
            public BoxRow[] box;
            public BoxRow[] randomBox;
            public int drawCount;
            public string[] wearing, wearingEx;
        }
        [Serializable] class ItemFile { public ItemRow[] items; public TierRow[] darkTier2; }

        static readonly Dictionary<long, Item> ById = new Dictionary<long, Item>();
        static readonly Dictionary<long, Item> Registered = new Dictionary<long, Item>();
        static (int, int, string, string, uint, uint, int)[] darkTier2 = Array.Empty<(int, int, string, string, uint, uint, int)>();
        static bool loaded;
        static bool localeHooked;
        static Sprite unknownIcon;
        static bool unknownLoaded;

        static long Key(int mainId, int subId) { return ((long)mainId << 32) | (uint)subId; }

        /// <summary>The row of the item, or null for an id the table does not hold.</summary>
        public static Item Get(int mainId, int subId)
        {
            EnsureLoaded();
            long key = Key(mainId, subId);
            if (ById.TryGetValue(key, out var item)) return item;
            return Registered.TryGetValue(key, out item) ? item : null;
        }

        /// <summary>Adds (or replaces) a row known only at run time. Registered rows survive a reload.</summary>
        public static void Register(Item item)
        {
            if (item == null) return;
            Registered[Key(item.MainId, item.SubId)] = item;
        }

        /// <summary>The sprite shown for an item with no icon art (null when that art is absent too).</summary>
        public static Sprite UnknownIcon
        {
            get
            {
                if (!unknownLoaded)
                {
                    unknownLoaded = true;
                    unknownIcon = LoadSprite("UI/ItemIcons/unknown");
                }
                return unknownIcon;
            }
        }

        /// <summary>
        /// The second tier of the dark gear line: each entry is the lower and the higher sub id
        /// (main id 304), their names, the upgrade and reroll recipe keys and the level.
        /// </summary>
        public static (int Base3, int Base4, string Name3, string Name4, uint UpKey, uint RerollKey, int Level)[] DarkTier2
        {
            get { EnsureLoaded(); return darkTier2; }
        }

        /// <summary>Whether the bag holds a fashion gear pass, which lets gear parts be worn as looks.</summary>
        public static bool HasFashionGearPass()
        {
            foreach (var owned in GameSession.Bag)
            {
                if (owned.Count <= 0) continue;
                var def = Get(owned.MainId, owned.SubId);
                if (def != null && def.Type == "FASHION_GEAR_PASS") return true;
            }
            return false;
        }

        /// <summary>The look (costume) slot a gear part can show in, or -1 when it has none.</summary>
        public static int LookSlotOf(Item def)
        {
            if (def == null || !def.IsWearable || def.IsFashion) return -1;
            // Head, upper, lower, hands, feet and the hand-held weapon have looks.
            return def.SuitSlot >= 0 && def.SuitSlot <= 5 ? def.SuitSlot : -1;
        }

        /// <summary>The worn slots a wear kind goes into: one for most, two for a pair.</summary>
        public static int[] SlotsForSuit(int suit)
        {
            if (suit >= 0 && suit <= 5) return new[] { suit };
            if (suit == 21) return new[] { 17, 18 };
            return Array.Empty<int>();
        }

        public static bool IsTravelPassId(int mainId, int subId) { return Get(mainId, subId)?.IsTravelPass == true; }
        public static bool IsVipRoomPassId(int mainId, int subId) { return Get(mainId, subId)?.IsVipRoomPass == true; }
        public static bool IsBuffBoxId(int mainId, int subId) { return Get(mainId, subId)?.IsBuffBox == true; }

        /// <summary>A costume earned by top-up totals that never expires.</summary>
        public static bool IsPermanentTopupFashion(int mainId, int subId)
        {
            var def = Get(mainId, subId);
            return def != null && def.IsFashion && !def.IsTimeLimit && def.Type == "TOPUP_FASHION";
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            // Set before loading, so a missing file is not retried on every lookup.
            loaded = true;
            if (!localeHooked)
            {
                localeHooked = true;
                RanLanguage.Changed += () => { loaded = false; ById.Clear(); };
            }
            var asset = Resources.Load<TextAsset>("Data/items");
            if (asset == null)
            {
                Debug.LogWarning("[RanItemTable] Resources/Data/items.json is missing - no item names or icons.");
                return;
            }
            ItemFile file = null;
            try { file = JsonUtility.FromJson<ItemFile>(RanTextEntities.DecodeJson(asset.text)); }
            catch (Exception e) { Debug.LogWarning("[RanItemTable] items.json did not parse: " + e.Message); }
            if (file?.items == null) return;
            foreach (var r in file.items)
            {
                if (r == null) continue;
                ById[Key(r.mainId, r.subId)] = FromRow(r);
            }
            if (file.darkTier2 != null)
            {
                var tiers = new List<(int, int, string, string, uint, uint, int)>();
                foreach (var t in file.darkTier2)
                    if (t != null) tiers.Add((t.base3, t.base4, t.name3, t.name4, t.upKey, t.rerollKey, t.level));
                darkTier2 = tiers.ToArray();
            }
            ApplyLocaleOverlay();
            Debug.Log($"[RanItemTable] {ById.Count} items loaded.");
        }

        static Item FromRow(ItemRow r)
        {
            var item = new Item
            {
                MainId = r.mainId, SubId = r.subId,
                Name = string.IsNullOrEmpty(r.name) ? $"{r.mainId}/{r.subId}" : r.name,
                Description = r.description ?? string.Empty,
                Type = string.IsNullOrEmpty(r.type) ? (r.typeId == TypeSuit ? "SUIT" : null) : r.type,
                TypeId = r.typeId, Level = r.level, SuitSlot = r.suitSlot, AttackType = r.attackType,
                ReqCharClass = r.reqCharClass, ReqLevelMin = r.reqLevelMin, ReqLevelMax = r.reqLevelMax,
                DamageMin = r.damageMin, DamageMax = r.damageMax,
                PileMax = Math.Max(1, r.pileMax), SellPrice = r.sellPrice, TradeFlags = r.tradeFlags,
                CanExchange = r.canExchange, LimitLocker = r.limitLocker,
                IsFashion = r.fashion, IsDisguise = r.disguise, IsBig = r.big, IsBothHand = r.bothHand,
                IsBoxWrappable = r.boxWrappable, IsTimeLimit = r.timeLimit, TimeLimitSec = r.timeLimitSec,
                CoolTime = r.coolTime, CureVolume = r.cureVolume, Ratio = r.ratio,
                RestoresHp = r.hp, RestoresMp = r.mp, RestoresSp = r.sp, SchoolOfCard = r.school,
                RestoresCp = r.cp, RestoresCpToo = r.cpToo, IsCureDrug = r.cure, DrugId = r.drugId,
                VehicleType = r.vehicleType, VehiclePartsType = r.vehiclePartsType,
                SelfBodyEffect = r.selfBodyEffect, FieldFile = r.fieldFile,
                RandomOptName = r.randomOptName, TargetEffect = r.targetEffect, TargBodyEffect = r.targBodyEffect,
                StateBlow = r.stateBlow != null && r.stateBlow.type != 0 ? new Item.Blow { Type = r.stateBlow.type, Rate = r.stateBlow.rate } : null,
                DrawCount = r.drawCount,
                Wearing = r.wearing, WearingEx = r.wearingEx,
            };
            if (r.box != null && r.box.Length > 0)
            {
                item.Box = new Item.BoxEntry[r.box.Length];
                for (int i = 0; i < r.box.Length; i++)
                    item.Box[i] = new Item.BoxEntry { MainId = r.box[i].mainId, SubId = r.box[i].subId, Count = Math.Max(1, r.box[i].count) };
            }
            if (r.randomBox != null && r.randomBox.Length > 0)
            {
                item.RandomBox = new Item.RandomBoxEntry[r.randomBox.Length];
                for (int i = 0; i < r.randomBox.Length; i++)
                    item.RandomBox[i] = new Item.RandomBoxEntry { MainId = r.randomBox[i].mainId, SubId = r.randomBox[i].subId, Count = Math.Max(1, r.randomBox[i].count), Rate = r.randomBox[i].rate };
                item.RandomBoxCount = item.RandomBox.Length;
            }
            // Folders and the extension of the icon file are dropped: "icons/Sword01.png" is "UI/ItemIcons/Sword01".
            if (!string.IsNullOrEmpty(r.icon))
                item.SetIconResource("UI/ItemIcons/" + System.IO.Path.GetFileNameWithoutExtension(r.icon));
            return item;
        }

        static void ApplyLocaleOverlay()
        {
            var map = RanLocaleText.Table("itemtext");
            if (map == null) return;
            foreach (var item in ById.Values)
            {
                // Keys use three-digit ids: main 1, sub 2 is "IN_001_002" (name) and "ID_001_002" (description).
                string key = $"_{item.MainId:D3}_{item.SubId:D3}";
                if (map.TryGetValue("IN" + key, out string name) && !string.IsNullOrEmpty(name)) item.Name = name;
                if (map.TryGetValue("ID" + key, out string desc) && !string.IsNullOrEmpty(desc)) item.Description = desc;
            }
        }

        static Sprite LoadSprite(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return null;
            // A single sprite, then the first sprite of a sliced sheet, then a sprite over the whole texture.
            Sprite sprite = Resources.Load<Sprite>(resource);
            if (sprite != null) return sprite;
            Sprite[] sheet = Resources.LoadAll<Sprite>(resource);
            if (sheet != null && sheet.Length > 0) return sheet[0];
            Texture2D tex = Resources.Load<Texture2D>(resource);
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
