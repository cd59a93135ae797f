/*
 * Builds a static list of NPC crafting recipes on first use and reports how many of a recipe the
 * local player can make right now. EnsureLoaded parses the JSON resource into Recipe objects and
 * then runs six built-in sets in a fixed order. Every set except the armguard set deletes existing
 * rows with its keys before adding, so those sets override imported rows; the armguard set only
 * fills keys that are absent. Recipes and TypeName both trigger the load, while Owned and CanMake
 * read the bag, level and money from GameSession.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// NPC product recipes, imported by Tools/import_product.py into
    /// Resources/Data/product_recipes.json, plus the recipe sets built in
    /// code below. Built-in sets replace imported rows with the same key.
    /// </summary>
    public static class RanProductTable
    {
        /// <summary>Level value meaning "no level requirement".</summary>
        public const int NotUseReq = 65535;

        /// <summary>
        /// A material or result as catalog main ID, sub ID and quantity; default(Ingredient) has
        /// Count 0, which CanMake treats as nothing to make.
        /// </summary>
        public readonly struct Ingredient
        {
            public readonly int MainId, SubId, Count;
            public Ingredient(int mid, int sid, int count) { MainId = mid; SubId = sid; Count = count; }
        }

        public sealed class Recipe
        {
            /// <summary>
            /// Imported keys arrive as long and are cast to uint here; the built-in sets match on
            /// this value to find and replace rows.
            /// </summary>
            public uint Key;
            public IReadOnlyList<Ingredient> Materials;
            /// <summary>The named result.</summary>
            public Ingredient Result;
            /// <summary>
            /// Every built-in recipe sets 100; imported values are cast from long.
            /// </summary>
            public uint Rate;
            public long Price;              // gold charged per craft
            public bool RandomOption;       // option roll toggle
            /// <summary>The dialog's tab.</summary>
            public int ProductType;
            /// <summary>Required player level (NotUseReq when there is none).</summary>
            public int Level;
        }

        /// <summary>
        /// Filled only inside EnsureLoaded. It stays empty when the resource is missing or fails to
        /// parse, because the built-in sets run only after a successful parse.
        /// </summary>
        static readonly List<Recipe> all = new List<Recipe>();
        private static bool loaded;
        /// <summary>
        /// Tab labels indexed by ProductType, taken from the JSON; when loading fails it stays
        /// empty, so TypeName returns the fallback for every tab.
        /// </summary>
        static string[] typeNames = Array.Empty<string>();

        /// <summary>Tab name for product type t; a generic label when out of range.</summary>
        public static string TypeName(int t)
        {
            EnsureLoaded();
            // A negative value, or for example 10 when the file lists ten names, gets the fallback
            // label passed through Tr.T.
            return t >= 0 && t < typeNames.Length ? typeNames[t] : Tr.T("อื่น ๆ");
        }

        /// <summary>
        /// Returns the live list as read-only, with built-in rows after the surviving imported ones
        /// in the order EnsureLoaded appends them.
        /// </summary>
        public static IReadOnlyList<Recipe> Recipes { get { EnsureLoaded(); return all; } }

        // ---- JSON (matches the shape import_product.py writes) ----
        [Serializable] sealed class Ing { public int mainId; public int subId; public int count; }

        /// <summary>
        /// Field names must match the JSON keys exactly because JsonUtility maps by name; missing
        /// keys leave fields at zero, null or false.
        /// </summary>
        [Serializable]
        sealed class Rec
        {
            /// <summary>
            /// Read as long so that values outside int range fit; narrowed to uint when copied into
            /// Recipe.
            /// </summary>
            public long key;
            public Ing[] materials;
            public Ing result;
            public long rate;
            public long price;
            public bool randomOption;
            public int gradeAttack, gradeDefense, level, productType;
        }

        /// <summary>
        /// Root object of the JSON; a null recipes array after parsing counts as a failed load.
        /// </summary>
        [Serializable] sealed class File { public string[] typeNames; public Rec[] recipes; }

        private static void EnsureLoaded()
        {
            if (loaded) return;
            // One-shot gate, NOT an empty-list check: a missing asset must
            // not re-enter here on every Recipes access and re-spam the warning.
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/product_recipes");
            if (asset == null)
            {
                Debug.LogWarning("[RanProductTable] Resources/Data/product_recipes.json is missing - run Tools/import_product.py.");
                return;
            }
            var file = JsonUtility.FromJson<File>(asset.text);
            if (file?.recipes == null) { Debug.LogWarning("[RanProductTable] product_recipes.json did not parse."); return; }
            typeNames = file.typeNames ?? Array.Empty<string>();

            foreach (var r in file.recipes)
            {
                // A null materials array yields an empty list, which CanMake treats as needing no
                // materials.
                var mats = new List<Ingredient>();
                if (r.materials != null)
                    foreach (var m in r.materials)
                    {
                        // Keys 98 and 99 take item 303/18 in place of material 25/2.
                        if ((r.key == 98 || r.key == 99) && m.mainId == 25 && m.subId == 2) { mats.Add(new Ingredient(303, 18, m.count)); continue; }
                        mats.Add(new Ingredient(m.mainId, m.subId, m.count));
                    }
                // Result stays default (count 0) when the JSON has none, which makes CanMake
                // return 0 for that recipe.
                all.Add(new Recipe {
                    Key = (uint)r.key,
                    Materials = mats,
                    Result = r.result != null ? new Ingredient(r.result.mainId, r.result.subId, r.result.count) : default,
                    Rate = (uint)r.rate, Price = r.price, RandomOption = r.randomOption,
                    Level = r.level, ProductType = r.productType,
                });
            }
            // Order matters: merge keys 124-153 are in place before the armguard set checks which
            // of 154-159 exist, and each set that deletes its keys first takes precedence over
            // imported rows.
            AddCardMergeRecipes();
            AddExArmguardRecipes();
            AddDarkTier2Recipes();
            AddCardRerollRecipes();
            AddSet245Recipes();
            AddSheet1110Recipes();
            Debug.Log($"[RanProductTable] {all.Count} recipes loaded.");
        }

        // Keys 254-285: two fixed conversions, then one recipe per
        // (sub, count) material pair for each result 2000/399-403.
        private static void AddSheet1110Recipes()
        {
            // Keys are handed out in add order: 254 and 255 go to the two conversions, and 256
            // onward to the loop.
            uint nk = 254;
            // The whole range is cleared up front because keys come from a running counter rather
            // than being fixed per recipe.
            all.RemoveAll(r => r.Key >= 254 && r.Key <= 285);

            all.Add(new Recipe { Key = nk++,
                Materials = new[] { new Ingredient(11, 0, 10) },
                Result = new Ingredient(11, 4, 1), Rate = 100, Price = 0,
                RandomOption = false, Level = 0, ProductType = 9 });
            all.Add(new Recipe { Key = nk++,
                Materials = new[] { new Ingredient(11, 1, 10) },
                Result = new Ingredient(11, 6, 1), Rate = 100, Price = 0,
                RandomOption = false, Level = 0, ProductType = 9 });

            // Pairs of material sub ID and count; each result gets one recipe per pair, six in
            // all.
            var recipes120 = new[] {
                (4, 198), (6, 198),
                (13, 297), (15, 297), (16, 297), (20, 297),
            };
            int[] quickLvl = { 399, 400, 401, 402, 403 };
            // Results form the outer loop, so 5 results times 6 pairs gives 30 keys, 256-285. For
            // example, key 256 takes 198 of 11/4 for 2000/399, and key 262 starts 2000/400 again
            // with 11/4.
            foreach (var q in quickLvl)
                foreach (var r in recipes120)
                {
                    var (sub, count) = r;
                    all.Add(new Recipe { Key = nk++,
                        Materials = new[] { new Ingredient(11, sub, count) },
                        Result = new Ingredient(2000, q, 1), Rate = 100, Price = 0,
                        RandomOption = false, Level = 0, ProductType = 10 });
                }
        }

        // Keys 214-253: one recipe per card 307/108-147, with fixed 303
        // materials; cards whose result is MID 310/311 cost more.
        private static void AddSet245Recipes()
        {
            // The 40 cards map one-to-one to keys 214-253.
            for (int card = 108; card <= 147; card++)
            {
                int mid, sid;
                if (card <= 135)
                {
                    int i = card - 108;
                    // The first 28 cards cycle through four result MIDs and advance the SID once
                    // every four cards. For example, card 113 gives i 5, MID 311, SID 107, key
                    // 219, ProductType 2 and the higher costs.
                    mid = (i % 4) switch { 0 => 310, 1 => 311, 2 => 313, _ => 312 };
                    sid = 106 + i / 4;
                }
                else if (card <= 142)
                {
                    // Cards 136-142 give results 308/20-26.
                    mid = 308;
                    sid = 20 + (card - 136);
                }
                else
                {
                    (mid, sid) = (card - 143) switch {
                        0 => (310, 128),
                        1 => (311, 128),
                        2 => (312, 128),
                        3 => (313, 128),
                        _ => (308, 27),
                    };
                }
                bool hpq = mid == 310 || mid == 311;
                // The tab follows the result MID, and 312 falls through to 4.
                int pt = mid switch { 308 => 0, 310 => 1, 311 => 2, 313 => 3, _ => 4 };
                uint key = (uint)(214 + (card - 108));
                // Removing each key inside the loop replaces any imported row that has the same
                // key.
                all.RemoveAll(r => r.Key == key);
                all.Add(new Recipe { Key = key,
                    Materials = new[] {
                        new Ingredient(307, card, 1),
                        new Ingredient(303, 1, hpq ? 60 : 45),
                        new Ingredient(303, 5, hpq ? 80 : 60),
                        new Ingredient(303, 4, hpq ? 40 : 30),
                        new Ingredient(303, 21, hpq ? 40 : 30),
                    },
                    Result = new Ingredient(mid, sid, 1),
                    Rate = 100, Price = hpq ? 120_000_000 : 80_000_000,
                    RandomOption = true, Level = 245, ProductType = pt });
            }
        }

        // Keys 124-153: cards 382/1-15 and 382/21-35 merge into the card
        // five places above; the count needed depends on the source group.
        private static void AddCardMergeRecipes()
        {
            // Keys run consecutively across both groups: 124-138 for sources 1-15 and 139-153 for
            // sources 21-35.
            uint nk = 124;
            for (int host = 0; host < 2; host++)
            {
                int start = 1 + host * 20;
                while (start <= 15 + host * 20)
                {
                    uint key = nk;
                    all.RemoveAll(r => r.Key == key);
                    int o = start + 5;
                    // The result's position within its group of 20 decides the roll: results 6-10
                    // and 26-30 get false, while 11-20 and 31-40 get true.
                    bool randomOption = ((o - 1) % 20) / 5 >= 2;
                    // Sources 1-5 need 6, sources 6-10 need 4 and sources 11-15 need 2. For
                    // example, start 7 gives key 130, which turns 4 of 382/7 into 382/12 with
                    // RandomOption true.
                    int nStart = (((start - 1) % 20) / 5) switch {
                        0 => 6,
                        1 => 4,
                        _ => 2,
                    };
                    all.Add(new Recipe{ Key=key, ProductType=9, Level=0,
                        Materials=new[]{ new Ingredient(382,start, nStart) },
                        Result=new Ingredient(382,o,1),
                        Rate=100, Price=20_000_000, RandomOption=randomOption });
                    start++; nk++;
                }
            }
        }

        /// <summary>
        /// Cards 16-20 and 36-40 are merge outputs that no merge recipe takes as input.
        /// </summary>
        private static void AddCardRerollRecipes()
        {
            // Keys 202-211: two of a card reroll into one of the same card.
            int[] reroll = { 16, 17, 18, 19, 20, 36, 37, 38, 39, 40 };
            for (int i = 0; i < reroll.Length; i++)
            {
                uint key = (uint)(202 + i);
                all.RemoveAll(r => r.Key == key);
                all.Add(new Recipe { Key = key, ProductType = 9, Level = 0,
                    Materials = new[] { new Ingredient(382, reroll[i], 2) },
                    Result = new Ingredient(382, reroll[i], 1),
                    Rate = 100, Price = 20_000_000, RandomOption = true });
            }
        }

        // Keys 154-159, added only where the imported table lacks them:
        // 154-156 craft items 304/168-170, 157-159 reroll them.
        private static void AddExArmguardRecipes()
        {
            // Snapshot of the keys present after the import and the merge set; unlike the other
            // sets, this one never replaces an existing row.
            var have = new HashSet<uint>();
            foreach (var r in all) have.Add(r.Key);
            int[] need = { 423, 426, 429 };
            for (int i = 0; i < 3; i++)
            {
                // The crafting recipe takes the 303 materials plus one 301 item from need; for
                // example, i 1 uses 301/426 to make 304/169 under key 155.
                if (!have.Contains((uint)(154 + i)))
                    all.Add(new Recipe {
                        Key = (uint)(154 + i),
                        Materials = new[] { new Ingredient(303,1,50), new Ingredient(303,2,70),
                            new Ingredient(303,20,20), new Ingredient(301,need[i],1) },
                        Result = new Ingredient(304, 168 + i, 1),
                        Rate = 100, Price = 100_000_000, RandomOption = true,
                        Level = 210, ProductType = 5 });
                // The reroll recipe consumes the same 304 item it returns, at a tenth of the
                // crafting price.
                if (!have.Contains((uint)(157 + i)))
                    all.Add(new Recipe {
                        Key = (uint)(157 + i),
                        Materials = new[] { new Ingredient(303,15,1), new Ingredient(303,16,1), new Ingredient(303,17,1),
                            new Ingredient(303,20,1), new Ingredient(304, 168 + i, 1) },
                        Result = new Ingredient(304, 168 + i, 1),
                        Rate = 100, Price = 10_000_000, RandomOption = true,
                        Level = 210, ProductType = 5 });
            }
        }

        // Upgrade and reroll recipes for each RanItemTable.DarkTier2 entry:
        // upgrade turns the lower item into the higher one, reroll keeps it.
        private static void AddDarkTier2Recipes()
        {
            // Entries are 7-tuples; only the lower and higher item SIDs and the two recipe keys
            // are used here.
            var defs = RanItemTable.DarkTier2;
            for (int i = 0; i < defs.Length; i++)
            {
                var (base3, base4, _, _, upKey, rerollKey, _) = defs[i];
                // The same four 303 materials head both recipes; Ingredient is a struct, so each
                // recipe's array holds its own copies.
                var need = new Ingredient[]
                {
                    new Ingredient(303, 15, 1), new Ingredient(303, 16, 1),
                    new Ingredient(303, 17, 1), new Ingredient(303, 20, 1),
                };
                // Both keys are cleared before adding, so imported or earlier rows with these keys
                // are replaced.
                all.RemoveAll(r => r.Key == upKey || r.Key == rerollKey);
                all.Add(new Recipe {
                    Key = upKey, Materials = new[] {
                        need[0], need[1], need[2], need[3],
                        new Ingredient(304, base3, 1) },
                    Result = new Ingredient(304, base4, 1),
                    Rate = 100, Price = 10_000_000, RandomOption = true,
                    Level = 210, ProductType = 5 });
                all.Add(new Recipe {
                    Key = rerollKey, Materials = new[] {
                        need[0], need[1], need[2], need[3],
                        new Ingredient(304, base4, 1) },
                    Result = new Ingredient(304, base4, 1),
                    Rate = 100, Price = 10_000_000, RandomOption = true,
                    Level = 210, ProductType = 5 });
            }
        }

        /// <summary>Total of a catalog item the local player carries.
        /// One (main,sub) may span many bag rows.</summary>
        public static int Owned(int mainId, int subId)
        {
            int n = 0;
            // Sums the counts across every matching bag row and returns 0 when none match.
            foreach (var it in GameSession.Bag)
                if (it.MainId == mainId && it.SubId == subId) n += it.Count;
            return n;
        }

        /// <summary>How many this recipe could mint right now: limited by
        /// the scarcest material and the price against carried money.
        /// 0 means the button should be disabled.</summary>
        public static int CanMake(Recipe r)
        {
            // A recipe with no result counts as zero output, so it can never be made.
            if (r == null || r.Result.Count <= 0) return 0;
            // NotUseReq (65535) means no level requirement.
            if (r.Level != NotUseReq && GameSession.Level < r.Level) return 0;
            // Starts at int.MaxValue so the first counted material sets the bound; materials with
            // a count of 0 or less are skipped.
            int byMats = int.MaxValue;
            foreach (var m in r.Materials)
                if (m.Count > 0) byMats = Mathf.Min(byMats, Owned(m.MainId, m.SubId) / m.Count);
            // With no counted materials, only money limits the result.
            if (byMats == int.MaxValue) byMats = int.MaxValue - 1; // no materials
            // A zero or negative price removes the money limit. For example, carrying 300,000,000
            // at 120,000,000 a craft gives 2, so together with the material example above CanMake
            // returns 2.
            long byMoney = r.Price > 0 ? GameSession.Money / r.Price : int.MaxValue;
            int n = (int)Mathf.Min(byMats, Mathf.Min(byMoney, int.MaxValue));
            // The clamp means a negative money balance cannot yield a negative count.
            return Mathf.Max(0, n);
        }
    }
}
