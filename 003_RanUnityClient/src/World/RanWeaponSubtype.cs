/*
 * Chooses a character's animation subtype from the weapon it holds, and supplies reach and
 * projectile data keyed by that subtype. Resolve looks the right-hand weapon up in RanItemTable
 * and maps its AttackType. It uses the left-hand item for paired swords and sabers and the class
 * index for class-dependent types; without a usable catalog entry, it falls back to a main-id
 * table and then to the class. ForRig checks that a locomotion controller exists for the sex and
 * subtype, substituting LegacyFallback or None when it does not. AttackRange, IsLongRange and the
 * projectile helpers read the chosen subtype.
 */
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Weapon animation set selection for a character from what it actually holds, with class-based fallbacks,
    /// plus attack reach and projectile effects per animation subtype.
    /// </summary>
    public static class RanWeaponSubtype
    {
        public const int BodyRadius = 4;
        public const string StrikeArrowEffect = "ASN0004.egp";
        public const string StrikeBulletEffect = "gun_att_red.egp";
        public const float ProjectileTargetHeight = 15f;

        /// <summary>Legacy subtype by weapon main id, used when the catalog has no attack type.</summary>
        private static readonly Dictionary<int, RanAniSubType> ByMid = new Dictionary<int, RanAniSubType>
        {
            {  28, RanAniSubType.OneHandSword },
            {  29, RanAniSubType.Bow          },
            {  75, RanAniSubType.Spear        },
            {  82, RanAniSubType.Gwon         },
        };

        /// <summary>Code embedded in the animation set name a_&lt;sex&gt;_&lt;code&gt;_*.</summary>
        private static readonly Dictionary<RanAniSubType, string> AnimCodeBySubtype = new Dictionary<RanAniSubType, string>
        {
            { RanAniSubType.None,           "00" },
            { RanAniSubType.Dagger,         "01" },
            { RanAniSubType.Stick,          "02" },
            { RanAniSubType.OneSaber,       "03" },
            { RanAniSubType.OneHandSword,   "04" },
            { RanAniSubType.TwoSaber,       "05" },
            { RanAniSubType.TwoHandSword,   "06" },
            { RanAniSubType.BigSaber,       "07" },
            { RanAniSubType.BigSword,       "08" },
            { RanAniSubType.Gwon,           "09" },
            { RanAniSubType.Bow,            "10" },
            { RanAniSubType.Spear,          "11" },
            { RanAniSubType.Rifle,          "13" },
            { RanAniSubType.Pistol,         "14" },
            { RanAniSubType.HoverBoard,     "board" },
            { RanAniSubType.BikeA,          "bt5_01" },
            { RanAniSubType.BikeB,          "sc_bt7" },
            { RanAniSubType.BikeC,          "bt9_01" },
            { RanAniSubType.BikeD,          "eventbike_font" },
            { RanAniSubType.CarA,           "ferra_01" },
            { RanAniSubType.RearCarA,       "rearcar_b1" },
            { RanAniSubType.ExtremeGlove,   "12" },
            { RanAniSubType.ThrowingKnife,  "15" },
            { RanAniSubType.Side,           "16" },
            { RanAniSubType.DualSpear,      "17" },
            { RanAniSubType.TrickStick,     "18" },
            { RanAniSubType.TrickWhip,      "19" },
            { RanAniSubType.TrickBox,       "20" },
        };

        /// <summary>
        /// Cache of rig lookups keyed like "m-sub4". It stores hits, and misses only once content
        /// is ready.
        /// </summary>
        private static readonly Dictionary<string, bool> RigPresent = new Dictionary<string, bool>();
        /// <summary>
        /// Keys of the form sex:subtype already warned about, so each missing rig logs one warning.
        /// </summary>
        private static readonly HashSet<string> MissingRigLogged = new HashSet<string>();

        /// <summary>Whether the locomotion controller for this sex and subtype is in the loaded bundles.</summary>
        public static bool HasRig(int sex, RanAniSubType subtype)
        {
            // Sex 0 maps to "m" and every other value to "w". The number is the enum's integer
            // value, so a subtype whose value is 4 gives "w-sub4" for sex 1.
            string set = string.Format("{0}-sub{1}", sex == 0 ? "m" : "w", (int)subtype);
            if (!RigPresent.TryGetValue(set, out bool present))
            {
                present = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + set + "-Locomotion") != null;
                // A miss while content is still downloading is a miss of ordering, not of content, so it is not cached.
                if (present || RanMapBundles.ContentReady)
                    RigPresent[set] = present;
            }
            return present;
        }

        /// <summary>The subtype to animate with. Falls back to the legacy set when this subtype's rig is missing.</summary>
        public static RanAniSubType ForRig(int sex, RanAniSubType subtype)
        {
            if (HasRig(sex, subtype))
                return subtype;
            RanAniSubType fallback = LegacyFallback(subtype);
            string key = string.Format("{0}:{1}", sex, (int)subtype);
            if (MissingRigLogged.Add(key))
            {
                string set = sex == 0 ? "m" : "w";
                Debug.LogWarning($"[anim] No locomotion rig {set}-sub{(int)subtype} for {subtype} " +
                    $"(anim set a_{set}_{AnimCode(subtype)}_*); using {fallback} ({set}-sub{(int)fallback}) until RAN Mobile > Build " +
                    $"Locomotion Clips bakes it.");
            }
            // The fallback is used only when it differs from the requested subtype and its own rig
            // exists. Otherwise None is returned, and its rig is not checked here.
            return fallback != subtype && HasRig(sex, fallback) ? fallback : RanAniSubType.None;
        }

        /// <summary>
        /// Maps each listed subtype to a base subtype in the sword, bow, spear, gwon or stick
        /// family. Unlisted subtypes map to themselves, which ForRig treats as having no fallback.
        /// </summary>
        public static RanAniSubType LegacyFallback(RanAniSubType subtype)
        {
            switch (subtype)
            {
                case RanAniSubType.TwoHandSword:
                case RanAniSubType.EitherSword:
                case RanAniSubType.Dagger:
                case RanAniSubType.BigSword:
                case RanAniSubType.OneSaber:
                case RanAniSubType.TwoSaber:
                case RanAniSubType.BigSaber:
                case RanAniSubType.EitherSaber:
                    return RanAniSubType.OneHandSword;
                case RanAniSubType.Pistol:
                case RanAniSubType.Rifle:
                    return RanAniSubType.Bow;
                case RanAniSubType.Side:             // claw fighter
                case RanAniSubType.ThrowingKnife:    // assassin
                case RanAniSubType.ActorHammer:
                case RanAniSubType.ActorShield:
                    return RanAniSubType.OneHandSword;
                case RanAniSubType.DualSpear:
                    return RanAniSubType.Spear;
                case RanAniSubType.ExtremeGlove:
                    return RanAniSubType.Gwon;
                case RanAniSubType.TrickStick:
                case RanAniSubType.TrickWhip:
                case RanAniSubType.ActorUmbrella:
                    return RanAniSubType.Stick;
                case RanAniSubType.TrickBox:
                    return RanAniSubType.Bow;
                default:
                    return subtype;
            }
        }

        public static RanAniSubType Resolve(int weaponMid, int weaponSid)
        {
            return Resolve(weaponMid, weaponSid, 0, 0);
        }

        public static RanAniSubType Resolve(int weaponMid, int weaponSid, int leftMid, int leftSid, int classIndex = -1)
        {
            // A negative class index means the local player's class. Callers resolving another
            // character pass that character's class.
            if (classIndex < 0)
                classIndex = GameSession.ClassIndex;
            if (weaponMid > 0)
            {
                var item = LookupWeapon(weaponMid, weaponSid);
                // Only entries with a non-zero AttackType are mapped here; a zero attack type
                // falls through to the main-id table.
                if (item != null && item.AttackType != 0)
                {
                    // The left hand is only looked up when leftMid > 0. Its attack type decides
                    // whether a one-handed sword or saber becomes the paired variant.
                    var left = leftMid > 0 ? LookupWeapon(leftMid, leftSid) : null;
                    return FromAttackType(item.AttackType, item, left != null ? left.AttackType : 0, classIndex);
                }
            }
            // Catalog lookup failed (no weapon, or an id the catalog does not define) - legacy table.
            if (weaponMid > 0 && ByMid.TryGetValue(weaponMid, out var found))
                return found;
            // Reached with no weapon, or with a weapon neither table knows. Classes 0–3 get a
            // default subtype, and any other class, e.g. 5, gets None.
            switch (classIndex)
            {
                case 3: return RanAniSubType.Spear;  // pole fighter
                case 2: return RanAniSubType.Bow;    // archer
                case 1: return RanAniSubType.OneHandSword;
                case 0: return RanAniSubType.Gwon;   // fist fighter
                default: return RanAniSubType.None;
            }
        }

        /// <summary>Subtype for the character we are playing, both hands.</summary>
        public static RanAniSubType ResolveLocal()
        {
            // The item in held slot 6 is passed as the left-hand item.
            var left = GameSession.HeldAt(6);
            return Resolve(GameSession.WeaponMid, GameSession.WeaponSid, left.MainId, left.SubId, GameSession.ClassIndex);
        }

        private static RanItemTable.Item LookupWeapon(int mid, int sid)
        {
            // Tries the exact id, then sub id 1, then sub id 0, so an unknown sub id can still
            // resolve to an entry with the same main id.
            return RanItemTable.Get(mid, sid) ?? RanItemTable.Get(mid, 1) ?? RanItemTable.Get(mid, 0);
        }

        private static RanAniSubType FromAttackType(int attackType, RanItemTable.Item item, int leftAttackType, int classIndex)
        {
            switch (attackType)
            {
                case  1: return Sword(item, leftAttackType);
                case  2: return Saber(item, leftAttackType);
                case  3: return RanAniSubType.Dagger;
                case  4: return RanAniSubType.Spear;
                case  5: return RanAniSubType.Stick;
                case  6: return RanAniSubType.Gwon;
                case  7: return RanAniSubType.Bow;
                case  8: return RanAniSubType.Bow;
                case  9: return RanAniSubType.Pistol;
                case 10: return RanAniSubType.Rifle;
                case 11: return RanAniSubType.Rifle;
                case 12: return RanAniSubType.Side;
                case 13: return RanAniSubType.DualSpear;
                case 14: return RanAniSubType.ThrowingKnife;
                case 15: return RanAniSubType.ExtremeGlove;
                case 16: return RanAniSubType.TrickStick;
                case 17: return RanAniSubType.TrickBox;
                case 18: return RanAniSubType.TrickWhip;
                case 19: return RanAniSubType.ActorShield;
                case 20: return RanAniSubType.ActorHammer;
                case 21: return RanAniSubType.ActorUmbrella;
                // Class-dependent attack types.
                case 22: return ByClass(classIndex, Saber(item, leftAttackType), RanAniSubType.Rifle, RanAniSubType.Side, RanAniSubType.TrickWhip, RanAniSubType.ActorHammer);
                case 23: return ByClass(classIndex, Sword(item, leftAttackType), RanAniSubType.Pistol, RanAniSubType.DualSpear, RanAniSubType.TrickBox, RanAniSubType.ActorShield);
                case 24: return ByClass(classIndex, Sword(item, leftAttackType), RanAniSubType.Rifle, RanAniSubType.ThrowingKnife, RanAniSubType.TrickStick, RanAniSubType.ActorUmbrella);
                default:
                    // This logs on every call for an unmapped type, and the character is animated
                    // bare-handed.
                    Debug.Log($"[anim] '{item.Name}' has attack type {attackType}, which has " +
                        "no animation set in this build - using the bare-hand one.");
                    return RanAniSubType.None;
            }
        }

        /// <summary>Resolve the BYCLASS attack types against this character.</summary>
        private static RanAniSubType ByClass(int classIndex, RanAniSubType arms, RanAniSubType scientist,
            RanAniSubType assassin, RanAniSubType tricker, RanAniSubType actor)
        {
            // Class indices come in pairs (0/6, 1/7, 2/8, 3/9, 4/5, then 10/11 through 18/19). The
            // pair 16/17 and anything outside 0–19 get None.
            switch (classIndex)
            {
                case  0: case  6: return RanAniSubType.Gwon;
                case  1: case  7: return arms;
                case  2: case  8: return RanAniSubType.Bow;
                case  3: case  9: return RanAniSubType.Spear;
                case  4: case  5: return RanAniSubType.ExtremeGlove;
                case 10: case 11: return scientist;
                case 12: case 13: return assassin;
                case 14: case 15: return tricker;
                case 16: case 17: return RanAniSubType.None;
                case 18: case 19: return actor;
                default:          return RanAniSubType.None;
            }
        }

        /// <summary>Sword family: two-hand, big, either-hand or one-hand.</summary>
        private static RanAniSubType Sword(RanItemTable.Item item, int leftAttackType)
        {
            // A two-handed weapon ignores the left hand. A one-handed sword becomes EitherSword
            // only when the left item's attack type is 1, the sword type.
            if (item.IsBothHand)
                return item.IsBig ? RanAniSubType.BigSword : RanAniSubType.TwoHandSword;
            return leftAttackType == 1 ? RanAniSubType.EitherSword : RanAniSubType.OneHandSword;
        }

        /// <summary>Saber family: two-hand, big, either-hand or one-hand.</summary>
        private static RanAniSubType Saber(RanItemTable.Item item, int leftAttackType)
        {
            // Same rule as Sword, except that pairing needs a left item with attack type 2, the
            // saber type.
            if (item.IsBothHand)
                return item.IsBig ? RanAniSubType.BigSaber : RanAniSubType.TwoSaber;
            return leftAttackType == 2 ? RanAniSubType.EitherSaber : RanAniSubType.OneSaber;
        }

        /// <summary>Code used in the animation set name a_&lt;sex&gt;_&lt;code&gt;_*; "00" when the subtype has none.</summary>
        public static string AnimCode(RanAniSubType subtype)
        {
            // Subtypes absent from the table, such as EitherSword, EitherSaber and the three actor
            // subtypes, share the bare-hand code "00".
            return AnimCodeBySubtype.TryGetValue(subtype, out var code) ? code : "00";
        }

        /// <summary>Attack reach per animation subtype.</summary>
        private static readonly Dictionary<RanAniSubType, int> AttackRangeBySubtype = new Dictionary<RanAniSubType, int>
        {
            { RanAniSubType.None,           2 },
            { RanAniSubType.Gwon,           1 },
            { RanAniSubType.OneHandSword,   5 },
            { RanAniSubType.TwoHandSword,   5 },
            { RanAniSubType.EitherSword,    5 },
            { RanAniSubType.BigSword,       5 },
            { RanAniSubType.OneSaber,       5 },
            { RanAniSubType.TwoSaber,       5 },
            { RanAniSubType.BigSaber,       5 },
            { RanAniSubType.EitherSaber,    5 },
            { RanAniSubType.Dagger,         1 },
            { RanAniSubType.Spear,          7 },
            { RanAniSubType.Stick,          5 },
            { RanAniSubType.Bow,            75 },
            { RanAniSubType.Pistol,         75 },
            { RanAniSubType.Rifle,          90 },
            { RanAniSubType.Side,           10 },
            { RanAniSubType.DualSpear,      5 },
            { RanAniSubType.ThrowingKnife,  20 },
            { RanAniSubType.ExtremeGlove,   2 },
            { RanAniSubType.TrickStick,     70 },
            { RanAniSubType.TrickBox,       60 },
            { RanAniSubType.TrickWhip,      60 },
            { RanAniSubType.ActorShield,    12 },
            { RanAniSubType.ActorHammer,    10 },
            { RanAniSubType.ActorUmbrella,  15 },
        };

        /// <summary>Attack reach for a subtype; 2 when the subtype has none listed.</summary>
        public static int AttackRange(RanAniSubType subtype)
        {
            // Unlisted subtypes, such as the vehicle ones, get the same reach as None.
            return AttackRangeBySubtype.TryGetValue(subtype, out var range) ? range : 2;
        }

        /// <summary>Bow, pistol and rifle attacks fire a projectile.</summary>
        public static bool IsLongRange(RanAniSubType subtype)
        {
            return subtype == RanAniSubType.Bow || subtype == RanAniSubType.Pistol || subtype == RanAniSubType.Rifle;
        }

        /// <summary>Projectile effect file: the weapon's own target effect, else the arrow or bullet default, else null.</summary>
        public static string ProjectileEffectFile(RanItemTable.Item weapon, RanAniSubType subtype)
        {
            // A weapon's own non-empty TargetEffect wins over the defaults, even for subtypes that
            // IsLongRange does not count.
            string file = weapon != null ? weapon.TargetEffect : null;
            if (!string.IsNullOrEmpty(file))
                return file;
            switch (subtype)
            {
                case RanAniSubType.Bow:
                    return StrikeArrowEffect;
                case RanAniSubType.Pistol:
                case RanAniSubType.Rifle:
                    return StrikeBulletEffect;
                default:
                    return null;
            }
        }

        /// <summary>Effect file "ASN0004.egp" gives prefab name "ASN0004".</summary>
        public static string ProjectilePrefab(RanItemTable.Item weapon, RanAniSubType subtype)
        {
            string file = ProjectileEffectFile(weapon, subtype);
            if (string.IsNullOrEmpty(file))
                return null;
            // Only the last extension is stripped, and only when the dot is not the first
            // character: "a.b.egp" gives "a.b", while ".egp" stays ".egp".
            int extension = file.LastIndexOf('.');
            return extension > 0 ? file.Substring(0, extension) : file;
        }

        /// <summary>The weapon item in the local character's hand.</summary>
        public static RanItemTable.Item EquippedRangedWeapon()
        {
            // Uses the same fallback lookup as Resolve. It returns the held weapon whatever its
            // attack type, or null when no catalog entry matches.
            return LookupWeapon(GameSession.WeaponMid, GameSession.WeaponSid);
        }
    }
}
