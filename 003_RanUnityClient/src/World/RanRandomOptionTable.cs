/*
 * Loads random-option roll tables from a JSON resource into a case-insensitive name map, turning
 * each DTO into Table, Bunch and Tier objects, then adds two tables built in code. Get also
 * applies a one-time adjustment to type 21 ranges once the server sheet number reaches 1113.
 * WeaponVariant derives extra weapon tables on demand and caches the result per name. Display,
 * Format and FormatRange turn stored values into on-screen text through RanRandomOptType and
 * RanItemScales. Tables share Bunch instances: Reshape and WeaponVariant reuse unchanged bunches
 * by reference, and the 1113 adjustment edits bunches in place, so a change reaches every table
 * holding them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ตารางสุ่มค่าพิเศษ อ่านจาก Resources/Data/random_options.json
    /// ใช้แสดงช่วงค่าและโอกาสในหน้าปรับโฉม (สุ่มจริงทำที่เซิร์ฟ)
    /// ค่าที่อ่านได้ x สเกลของ RanItemScales ให้ตัวเลขเท่าในเกม
    /// </summary>
    public static class RanRandomOptionTable
    {
        /// <summary>
        /// Set before the asset is read, so a missing file is not retried.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Lookups ignore case, so "RandomOption_LV230_Epic.bin" finds the same table as the
        /// lowercase name.
        /// </summary>
        static readonly Dictionary<string, Table> ByName = new(StringComparer.OrdinalIgnoreCase);

        public sealed class Tier
        {
            /// <summary>
            /// In the code-built tables, tier chances are fractions of the bunch (0.99 and 0.01, or
            /// 1), while bunch chances are written as 100.
            /// </summary>
            public float Chance;
            public int Lo, Hi;
        }

        public sealed class Bunch
        {
            public int Type;
            public float Chance;
            public int Lo, Hi;
            public Tier[] Tiers;
        }

        public sealed class Table
        {
            public string Name;
            public float RateGenerate, RateDestroy, RateMoneySpend;
            public int MinGain, MaxGain, CapDrop, CapRemodel;
            public Bunch[] Drop, Remodel;

            /// <summary>remodel = กลั่น-แต่ง / ไม่ใช่ = ดรอป</summary>
            public Bunch[] For(bool remodel) { return (remodel ? Remodel : Drop) ?? EmptyBunches; }

            public int Cap(bool remodel) { return remodel ? CapRemodel : CapDrop; }
        }

        /// <summary>ตารางชุดแฟชั่น 1014 ที่สร้างในโค้ด</summary>
        public const string Fashion1014 = "randomoption_fashion1014.bin";
        /// <summary>ตาราง dynamic sky สร้างจากโครงของ DynamicSkyBase</summary>
        public const string DynamicSky = "randomoption_dynamic_sky.bin";
        /// <summary>
        /// The dynamic sky table copies this table's rates, gains, caps and bunch layout.
        /// </summary>
        public const string DynamicSkyBase = "randomoption_lv230_epic.bin";
        /// <summary>ส่วนต่อท้ายชื่อตารางอาวุธที่สร้างเพิ่ม</summary>
        public const string WeaponSuffix = "_ep9w";
        const string WeaponBasePrefix = "randomoption_lv";
        /// <summary>
        /// Percentage applied by WeaponScale when deriving types 27 and 28 from type 18.
        /// </summary>
        const int WeaponFactorPercent = 113;

        /// <summary>
        /// One shared zero-length array returned for every missing bunch list.
        /// </summary>
        static readonly Bunch[] EmptyBunches = Array.Empty<Bunch>();

        public static int Count { get { EnsureLoaded(); return ByName.Count; } }

        public static Table Get(string name)
        {
            EnsureLoaded();
            // Only Get triggers the adjustment, and it is checked on every call until it runs. It
            // can therefore run after loading has finished, and it then changes every table
            // already present whose name matches.
            if (!avoid1113Applied && RanSkillTable.ServerSheet >= 1113) ApplyAvoidRareNormal1113();
            if (string.IsNullOrEmpty(name)) return null;
            // The name is trimmed before the lookup; a null or empty name returns null.
            return ByName.TryGetValue(name.Trim(), out var t) ? t : null;
        }

        /// <summary>
        /// stored is narrowed to short before RanRandomOptType.Read, then multiplied by the item
        /// scale for that type.
        /// </summary>
        public static float Display(int type, int stored) { return RanRandomOptType.Read(type, (short)stored) * RanItemScales.RandomOpt(type); }

        public static string Format(int type, int stored)
        {
            float f = Display(type, stored);
            // Integer types are rounded; the others are formatted by RanTextFormat.CutZero with 2
            // digits and get a "%" suffix.
            return RanRandomOptType.IsInteger(type) ? Mathf.RoundToInt(f).ToString() : RanTextFormat.CutZero(f, 2) + "%";
        }

        public static string FormatRange(int type, int lo, int hi)
        {
            string a = Format(type, lo), b = Format(type, hi);
            // Shows a single value when both ends format the same, so a fixed 100-100 range shows
            // once.
            return a == b ? a : a + " - " + b;
        }

        static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/random_options");
            if (asset == null)
            {
                Debug.LogWarning("[RanRandomOptionTable] Resources/Data/random_options.json หาย - รัน Tools/export_random_option_tables.py " +
                                 "หน้าปรับโฉมจะเปิดดูอัตราสุ่มไม่ได้ (ส่วนอื่นยังทำงานปกติ)");
                return;
            }
            var file = JsonUtility.FromJson<FileDto>(asset.text);
            // A parse failure leaves the map empty; the code-built tables are then not added
            // either.
            if (file == null || file.tables == null) return;
            foreach (var t in file.tables)
            {
                if (t == null || string.IsNullOrEmpty(t.name)) continue;
                // A later table with the same name, in any letter case, replaces the earlier one.
                ByName[t.name] = new Table
                {
                    Name = t.name,
                    RateGenerate = t.rateGenerate,
                    RateDestroy = t.rateDestroy,
                    RateMoneySpend = t.rateMoneySpend,
                    MinGain = t.minGain,
                    MaxGain = t.maxGain,
                    CapDrop = t.capDrop,
                    CapRemodel = t.capRemodel,
                    Drop = Convert(t.drop),
                    Remodel = Convert(t.remodel),
                };
            }
            // Must run after the JSON tables are in place because it reads DynamicSkyBase. Neither
            // code-built table exists when the asset is missing, because of the early return
            // above.
            AddDynamicSky();
            AddFashion1014();
        }

        static bool avoid1113Applied;

        /// <summary>
        /// เซิร์ฟรุ่นตาราง 1113 ขึ้นไป: ค่าหลบ (type 21) ของตาราง rare/normal ช่วง 4-18 แทน 4-9
        /// </summary>
        static void ApplyAvoidRareNormal1113()
        {
            // Marked first so the adjustment runs at most once per session.
            avoid1113Applied = true;
            int changed = 0;
            foreach (var t in ByName.Values)
            {
                string n = (t.Name ?? "").ToLowerInvariant();
                // Matches "_rare" or "_normal" anywhere in the lowercased name.
                if (n.IndexOf("_rare", StringComparison.Ordinal) < 0 && n.IndexOf("_normal", StringComparison.Ordinal) < 0) continue;
                for (int pass = 0; pass < 2; pass++)
                {
                    var bunches = pass == 0 ? t.Drop : t.Remodel;
                    if (bunches == null) continue;
                    foreach (var b in bunches)
                    {
                        // Only bunches whose Hi is exactly 9 change; an adjusted bunch has Hi 18,
                        // so it would not match again.
                        if (b == null || b.Type != 21 || b.Hi != 9) continue;
                        b.Lo = 4; b.Hi = 18;
                        // Replaces the tier list outright; any earlier tiers are dropped.
                        b.Tiers = new[] { new Tier { Chance = 0.99f, Lo = 4, Hi = 9 }, new Tier { Chance = 0.01f, Lo = 8, Hi = 18 } };
                        changed++;
                    }
                }
            }
            Debug.Log($"[RanRandomOptionTable] ค่าหลบเกรด rare/normal 4-18: แก้ {changed} ใบ (เซิร์ฟรุ่นตาราง {RanSkillTable.ServerSheet})");
        }

        /// <summary>
        /// ตารางแฟชั่น 1014: ค่าตายตัว 3 ช่อง (type 18, 5, 11)
        /// </summary>
        static void AddFashion1014()
        {
            // Called twice so Drop and Remodel get separate Bunch instances, and editing one list
            // never changes the other.
            Bunch[] Bunches()
            {
                return new[]
                {
                    new Bunch { Type = 18, Chance = 100, Lo = 100, Hi = 100, Tiers = new[] { new Tier { Chance = 1, Lo = 100, Hi = 100 } } },
                    new Bunch { Type = 5, Chance = 100, Lo = 150, Hi = 200, Tiers = new[] { new Tier { Chance = 1, Lo = 150, Hi = 200 } } },
                    new Bunch { Type = 11, Chance = 100, Lo = 50, Hi = 50, Tiers = new[] { new Tier { Chance = 1, Lo = 50, Hi = 50 } } },
                };
            }
            ByName[Fashion1014] = new Table
            {
                Name = Fashion1014,
                RateGenerate = 100f, RateDestroy = 0f, RateMoneySpend = 0f,
                MinGain = 3, MaxGain = 3, CapDrop = 3, CapRemodel = 3,
                Drop = Bunches(), Remodel = Bunches(),
            };
        }

        /// <summary>
        /// ตาราง dynamic sky: ใช้โครงของ DynamicSkyBase แต่เปลี่ยนช่วงค่าของบาง type
        /// </summary>
        static void AddDynamicSky()
        {
            // Without the base table, no dynamic sky table is created.
            if (!ByName.TryGetValue(DynamicSkyBase, out Table baseTable)) return;
            // ค่า: { ขั้น 0 ต่ำ, ขั้น 0 สูง, ขั้น 1 ต่ำ, ขั้น 1 สูง }
            var drop = new Dictionary<int, int[]>
            {
                { 18, new[] {76, 117, 118, 197} },
                { 27, new[] {86, 132, 133, 222} },
                { 28, new[] {86, 132, 133, 222} },
                { 20, new[] {20, 44, 44, 54} },
                { 21, new[] {20, 44, 44, 54} },
                { 16, new[] {10, 12, 13, 15} },
                { 29, new[] {43, 66, 66, 111} },
            };
            // Types 20 and 21 are absent here, so the remodel bunches of those types keep the base
            // table's ranges.
            var remodel = new Dictionary<int, int[]>
            {
                { 18, new[] {87, 134, 135, 226} },
                { 27, new[] {98, 150, 151, 252} },
                { 28, new[] {98, 150, 151, 252} },
                { 16, new[] {10, 12, 13, 15} },
                { 29, new[] {49, 75, 75, 126} },
            };
            // Rates, gains and caps are copied from the base table; only the bunches whose type is
            // listed get new ranges.
            ByName[DynamicSky] = new Table
            {
                Name = DynamicSky,
                RateGenerate = baseTable.RateGenerate, RateDestroy = baseTable.RateDestroy, RateMoneySpend = baseTable.RateMoneySpend,
                MinGain = baseTable.MinGain, MaxGain = baseTable.MaxGain, CapDrop = baseTable.CapDrop, CapRemodel = baseTable.CapRemodel,
                Drop = Reshape(baseTable.Drop, drop), Remodel = Reshape(baseTable.Remodel, remodel),
            };
        }

        /// <summary>
        /// Rounds to the nearest integer: v = 100 gives 11350 / 100 = 113, and v = 7 gives (791 +
        /// 50) / 100 = 8.
        /// </summary>
        static int WeaponScale(int v) { return (v * WeaponFactorPercent + 50) / 100; }

        /// <summary>
        /// Caches null results as well, so a rejected name is not examined again; the key is the
        /// name exactly as passed, untrimmed, with case ignored.
        /// </summary>
        static readonly Dictionary<string, string> weaponVariants = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// สร้างตารางอาวุธ (ชื่อ + _ep9w) จากตาราง randomoption_lv* ที่กลั่น-แต่งไม่มี type 27/28:
        /// เพิ่ม 27/28 จาก type 18 คูณ 113% และ 29 เป็นครึ่งหนึ่งของ 27; จำผลไว้ต่อชื่อ
        /// </summary>
        public static string WeaponVariant(string baseName)
        {
            if (string.IsNullOrEmpty(baseName)) return null;
            EnsureLoaded();
            if (weaponVariants.TryGetValue(baseName, out string cached)) return cached;
            string variant = null;
            // Names that already carry the suffix are skipped, so a variant is never derived from
            // a variant.
            if (!baseName.EndsWith(WeaponSuffix + ".bin", StringComparison.OrdinalIgnoreCase)
                && baseName.StartsWith(WeaponBasePrefix, StringComparison.OrdinalIgnoreCase)
                && ByName.TryGetValue(baseName.Trim(), out Table t) && t.Remodel != null && t.Remodel.Length > 0)
            {
                // Tables whose remodel list already has type 27 or 28 get no variant, and null is
                // cached for them.
                if (!Array.Exists(t.Remodel, x => x.Type == 27 || x.Type == 28))
                {
                    Bunch md = Array.Find(t.Remodel, x => x.Type == 18);
                    if (md != null)
                    {
                        // For example, "randomoption_lv230_epic.bin" becomes
                        // "randomoption_lv230_epic_ep9w.bin", always lowercased.
                        string name = (baseName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
                            ? baseName.Substring(0, baseName.Length - 4) + WeaponSuffix + ".bin"
                            : baseName + WeaponSuffix).ToLowerInvariant();
                        // The original remodel bunches are copied by reference, followed by three
                        // new ones in the last three slots.
                        Bunch[] bunches = new Bunch[t.Remodel.Length + 3];
                        Array.Copy(t.Remodel, bunches, t.Remodel.Length);
                        bunches[t.Remodel.Length] = WeaponScaled(md, 27);
                        bunches[t.Remodel.Length + 1] = WeaponScaled(md, 28);
                        // Type 29 is halved from the scaled type 27, not from type 18: an 18 Hi of
                        // 100 gives 27 Hi 113, then 29 Hi (113 + 1) / 2 = 57.
                        bunches[t.Remodel.Length + 2] = WeaponHalved(bunches[t.Remodel.Length], 29);
                        // The variant reuses the base table's Drop array as it is.
                        ByName[name] = new Table
                        {
                            Name = name, RateGenerate = t.RateGenerate, RateDestroy = t.RateDestroy, RateMoneySpend = t.RateMoneySpend,
                            MinGain = t.MinGain, MaxGain = t.MaxGain, CapDrop = t.CapDrop, CapRemodel = t.CapRemodel,
                            Drop = t.Drop, Remodel = bunches,
                        };
                        variant = name;
                    }
                }
            }
            weaponVariants[baseName] = variant;
            return variant;
        }

        static Bunch WeaponHalved(Bunch melee, int type)
        {
            // (x + 1) / 2 rounds halves up for positive values, so 9 becomes 5; a null tier array
            // gives an empty one.
            Tier[] tiers = new Tier[melee.Tiers?.Length ?? 0];
            for (int i = 0; i < tiers.Length; i++)
                tiers[i] = new Tier { Chance = melee.Tiers[i].Chance, Lo = (melee.Tiers[i].Lo + 1) / 2, Hi = (melee.Tiers[i].Hi + 1) / 2 };
            return new Bunch { Type = type, Chance = melee.Chance, Lo = (melee.Lo + 1) / 2, Hi = (melee.Hi + 1) / 2, Tiers = tiers };
        }

        static Bunch WeaponScaled(Bunch dmg, int type)
        {
            // Each tier's bounds and the bunch's overall bounds go through WeaponScale; the
            // chances are copied unchanged.
            Tier[] tiers = new Tier[dmg.Tiers?.Length ?? 0];
            for (int i = 0; i < tiers.Length; i++)
                tiers[i] = new Tier { Chance = dmg.Tiers[i].Chance, Lo = WeaponScale(dmg.Tiers[i].Lo), Hi = WeaponScale(dmg.Tiers[i].Hi) };
            return new Bunch { Type = type, Chance = dmg.Chance, Lo = WeaponScale(dmg.Lo), Hi = WeaponScale(dmg.Hi), Tiers = tiers };
        }

        /// <summary>แทนช่วงค่าของ bunch ที่มี 2 ขั้นตาม ranges โดยคงโอกาสเดิมไว้</summary>
        static Bunch[] Reshape(Bunch[] src, Dictionary<int, int[]> ranges)
        {
            // A missing source list yields the shared empty array.
            if (src == null) return EmptyBunches;
            var result = new Bunch[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var b = src[i];
                // Bunches with an unlisted type, or without exactly two tiers, are reused as the
                // same instance. A listed one becomes a new bunch spanning r[0] to r[3]: drop type
                // 18 gives 76-197, with tiers 76-117 and 118-197, keeping both tier chances.
                if (!ranges.TryGetValue(b.Type, out int[] r) || b.Tiers == null || b.Tiers.Length != 2)
                    result[i] = b;
                else
                    result[i] = new Bunch
                    {
                        Type = b.Type, Chance = b.Chance,
                        Lo = r[0], Hi = r[3],
                        Tiers = new[] { new Tier { Chance = b.Tiers[0].Chance, Lo = r[0], Hi = r[1] }, new Tier { Chance = b.Tiers[1].Chance, Lo = r[2], Hi = r[3] } },
                    };
            }
            return result;
        }

        static Bunch[] Convert(BunchDto[] src)
        {
            // Null and empty lists both map to the shared empty array.
            if (src == null || src.Length == 0) return EmptyBunches;
            var result = new Bunch[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var b = src[i];
                // A null tier list becomes an empty array, so Tiers is never null for loaded
                // bunches.
                var tiers = new Tier[b.tiers?.Length ?? 0];
                for (int j = 0; j < tiers.Length; j++)
                    tiers[j] = new Tier { Chance = b.tiers[j].chance, Lo = b.tiers[j].lo, Hi = b.tiers[j].hi };
                result[i] = new Bunch { Type = b.type, Chance = b.chance, Lo = b.lo, Hi = b.hi, Tiers = tiers };
            }
            return result;
        }

        /// <summary>
        /// The lowercase field names must match the JSON keys, because JsonUtility maps fields by
        /// name.
        /// </summary>
        [Serializable] private sealed class FileDto { public TableDto[] tables; }
        [Serializable] private sealed class TableDto
        {
            public string name;
            public float rateGenerate, rateDestroy, rateMoneySpend;
            public int minGain, maxGain, capDrop, capRemodel;
            public BunchDto[] drop, remodel;
        }
        [Serializable] private sealed class BunchDto { public int type; public float chance; public int lo, hi; public TierDto[] tiers; }
        [Serializable] private sealed class TierDto { public float chance; public int lo, hi; }
    }
}
