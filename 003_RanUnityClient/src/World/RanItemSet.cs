/*
 * Sorts wearable items into set tiers, using settings that are loaded once on first use and may
 * come from a JSON resource. The first read of Current builds the defaults and then replaces them
 * with the JSON resource only if it parses and has both tiers and steps. KindOf places an item in
 * a group, and TierOf picks a rule for that group. Body pieces get their tier from their required
 * level. Handheld items take the higher of their level tier and a tier read from their random
 * option name. Accessory cards get their tier only from required-level thresholds.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// เซ็ตไอเท็ม: จัดระดับเซ็ตของไอเท็มจากเลเวลที่ใส่ได้, เลเวลในชื่อ random option และเลเวลของเครื่องประดับ
    /// ค่าตั้งต้นอยู่ในโค้ด ทับได้ด้วย Resources/Data/item_sets.json
    /// </summary>
    public static class RanItemSet
    {
        [Serializable]
        public sealed class Tier
        {
            public int tier;            // ระดับเซ็ต (215/225/230/245)
            public string name;         // ชื่อแสดง
            public int minLevel;        // ระดับที่ใส่ได้ ต่ำสุด
            /// <summary>
            /// Tiers built without a maxLevel have no real upper bound, so they cover every level
            /// from minLevel up.
            /// </summary>
            public int maxLevel = 9999; // สูงสุด
        }
        [Serializable]
        public sealed class Step
        {
            public int pieces;          // จำนวนชิ้นที่ต้องใส่
            public int pow;
            public int dex;
            public int spi;
            public int str;
            public float percent;
        }
        [Serializable]
        public sealed class OptionTier
        {
            public int optionLevel;     // ระดับออฟชั่นขั้นต่ำ
            public int tier;            // ระดับเซ็ตที่ได้
        }
        [Serializable]
        public sealed class OptionAlias
        {
            public string name;         // ชื่อ randomOptName ที่ไม่มี lv ในชื่อ
            public int optionLevel;     // ออฟชั่นที่เทียบเท่า
        }
        [Serializable]
        public sealed class CardTier
        {
            public int minReqLevel;     // การ์ดนี้ใส่ได้ตั้งแต่
            public int tier;
        }
        [Serializable]
        public sealed class Config
        {
            public bool enabled = true;
            public int maxPieces = 8;
            public int cardMainId = 382;
            public Tier[] tiers;
            public Step[] steps;
            public OptionTier[] weaponOptionLevelTiers;
            public OptionAlias[] weaponOptionAliases;
            public CardTier[] cardLevelTiers;
        }

        /// <summary>
        /// This is null until the first read of Current, and is never reset once set.
        /// </summary>
        static Config cfg;

        const int SuitHandheld = 5;
        const int SuitAccessories = 21;

        /// <summary>ค่าตั้งเซ็ตปัจจุบัน (โหลดครั้งแรกที่เรียก)</summary>
        public static Config Current
        {
            // Each read calls EnsureLoaded, so no caller needs to load the settings first.
            get { EnsureLoaded(); return cfg; }
        }

        static Config Defaults()
        {
            return new Config
            {
                enabled = true,
                maxPieces = 8,
                tiers = new[]
                {
                    new Tier { tier = 215, name = "เซ็ต215", minLevel = 215, maxLevel = 224 },
                    new Tier { tier = 225, name = "เซ็ต225", minLevel = 225, maxLevel = 229 },
                    new Tier { tier = 230, name = "เซ็ต230", minLevel = 230, maxLevel = 244 },
                    new Tier { tier = 245, name = "เซ็ต245", minLevel = 245, maxLevel = 9999 },
                },
                steps = new[]
                {
                    new Step { pieces = 4, pow = 5,  dex = 5,  spi = 5,  str = 5 },
                    new Step { pieces = 6, pow = 10, dex = 10, spi = 10, str = 10 },
                    new Step { pieces = 8, pow = 20, dex = 20, spi = 20, str = 20, percent = 10f },
                },
                weaponOptionLevelTiers = new[]
                {
                    new OptionTier { optionLevel = 210, tier = 215 },
                    new OptionTier { optionLevel = 220, tier = 225 },
                    new OptionTier { optionLevel = 230, tier = 245 },
                },
                // ชื่อ random option ที่ไม่มี lv ในชื่อ ต้องลงชื่อตายตัว
                weaponOptionAliases = new[]
                {
                    new OptionAlias { name = "randomoption_dynamic_sky.bin", optionLevel = 230 },
                },
                cardMainId = 382,
                cardLevelTiers = new[]
                {
                    new CardTier { minReqLevel = 230, tier = 245 },
                }
            };
        }

        static void EnsureLoaded()
        {
            // Setting the defaults before the resource is read means a missing resource or bad
            // JSON still leaves a usable config, and later calls return early.
            if (cfg != null) return;
            cfg = Defaults();
            var ta = Resources.Load<TextAsset>("Data/item_sets");
            if (ta == null) return;
            try
            {
                var loaded = JsonUtility.FromJson<Config>(ta.text);
                // A partial file is not merged with the defaults: if tiers or steps are missing,
                // the whole file is ignored. If they are present, any other arrays the file leaves
                // out stay null, which is why later code checks them for null.
                if (loaded != null && loaded.tiers != null && loaded.tiers.Length > 0
                    && loaded.steps != null && loaded.steps.Length > 0)
                {
                    // TierByLevel returns the first range that matches, so after sorting,
                    // overlapping ranges resolve to the lowest tier.
                    Array.Sort(loaded.tiers, (a, b) => a.tier.CompareTo(b.tier));
                    Array.Sort(loaded.steps, (a, b) => a.pieces.CompareTo(b.pieces));
                    // The threshold loops in TierOf keep the last threshold that passes, so
                    // ascending order makes that the highest one reached.
                    if (loaded.weaponOptionLevelTiers != null)
                        Array.Sort(loaded.weaponOptionLevelTiers, (a, b) => a.optionLevel.CompareTo(b.optionLevel));
                    if (loaded.cardLevelTiers != null)
                        Array.Sort(loaded.cardLevelTiers, (a, b) => a.minReqLevel.CompareTo(b.minReqLevel));
                    cfg = loaded;
                }
            }
            catch (Exception e)
            {
                // If parsing throws, cfg keeps the defaults that were assigned before the try.
                Debug.LogWarning("[itemset] อ่าน item_sets.json ไม่ได้ ใช้ค่าในโค้ด: " + e.Message);
            }
        }

        /// <summary>หมวดของ item (0 ไม่นับ, 1 ชุดสวม slot 0-4, 2 ของถือ, 3 เครื่องประดับ mid ตาม cardMainId) ตัด disguise/fashion ออก</summary>
        public static int KindOf(RanItemTable.Item item)
        {
            // Any item that is null, is not a wear item, or is a disguise or fashion item never
            // counts toward a set.
            if (item == null || item.TypeId != RanItemType.WearItem || item.IsDisguise || item.IsFashion) return 0;
            if (item.SuitSlot >= 0 && item.SuitSlot <= 4) return 1;
            if (item.SuitSlot == SuitHandheld) return 2;

            // Slot 21 items count only when their MainId equals cardMainId, which is 382 by
            // default.
            if (item.SuitSlot == SuitAccessories && item.MainId == Current.cardMainId) return 3;

            return 0;
        }

        /// <summary>ระดับเซ็ตจากเลเวลที่ใส่ได้</summary>
        public static int TierByLevel(int level)
        {
            // With the defaults, level 227 falls in 225–229 and gives 225, while level 200 matches
            // no range and gives 0.
            foreach (var t in Current.tiers)
                if (level >= t.minLevel && level <= t.maxLevel) return t.tier;
            return 0;
        }

        /// <summary>เลขหลัง "lv" ตัวแรกในชื่อ random option ถ้าไม่มีดูจาก weaponOptionAliases</summary>
        public static int OptionLevelOf(string randomOptName)
        {
            if (string.IsNullOrEmpty(randomOptName)) return 0;
            // Lowercasing lets "LV" and "Lv" match. The alias lookup below still compares against
            // the original name.
            var s = randomOptName.ToLowerInvariant();
            var idx = s.IndexOf("lv", StringComparison.Ordinal);
            while (idx >= 0)
            {
                int p = idx + 2, value = 0, digits = 0;
                while (p < s.Length && s[p] >= '0' && s[p] <= '9')
                {
                    value = value * 10 + (s[p] - '0');
                    p++;
                    digits++;
                }
                // An "lv" with no digits after it is skipped. For example, "lvx_lv220" skips the
                // first "lv" and returns 220. A very long run of digits overflows value silently
                // in the default unchecked context.
                if (digits > 0) return value;
                idx = s.IndexOf("lv", idx + 2, StringComparison.Ordinal);
            }
            // Aliases are tried only when no "lv" number was found, and they must match the whole
            // name, ignoring case.
            var aliases = Current.weaponOptionAliases;
            if (aliases != null)
            {
                foreach (var al in aliases)
                    if (al != null && string.Equals(al.name, randomOptName, StringComparison.OrdinalIgnoreCase))
                        return al.optionLevel;
            }
            return 0;
        }

        /// <summary>ระดับเซ็ตของไอเท็ม (0 ถ้าไม่นับเข้าเซ็ต)</summary>
        public static int TierOf(RanItemTable.Item item)
        {
            switch (KindOf(item))
            {
                case 1:
                    // Body pieces use only their required level.
                    return TierByLevel(item.ReqLevelMin);
                case 2:
                {
                    var optTier = 0;
                    var optLevel = OptionLevelOf(item.RandomOptName);
                    if (optLevel > 0 && Current.weaponOptionLevelTiers != null)
                    {
                        // With the defaults, an option level of 225 passes the 210 and 220
                        // thresholds and gives 225. An option level of 205 passes none and gives
                        // 0.
                        foreach (var ot in Current.weaponOptionLevelTiers)
                            if (optLevel >= ot.optionLevel) optTier = ot.tier;
                    }
                    // For example, a weapon with ReqLevelMin 220 (tier 215) and an option "lv230"
                    // (tier 245) gives 245.
                    return Mathf.Max(TierByLevel(item.ReqLevelMin), optTier);
                }
                case 3:
                {
                    var cardTier = 0;
                    if (Current.cardLevelTiers != null)
                    {
                        // A card's level tier is never consulted. With the defaults, ReqLevelMin
                        // 230 or above gives 245, and 229 gives 0.
                        foreach (var ct in Current.cardLevelTiers)
                            if (item.ReqLevelMin >= ct.minReqLevel) cardTier = ct.tier;
                    }
                    return cardTier;
                }
                default:
                    return 0;
            }
        }
    }
}
