/*
 * Loads the skill table once from the Resources text asset Data/skills, turns each JSON record
 * into a Skill keyed by its main and sub id, and serves lookups through Get and All, each of which
 * loads on first use. After parsing, a locale overlay replaces names and descriptions, and a fixed
 * series of balance-sheet edits rewrites ranges, cooldowns, durations and spec values in place on
 * the shared Skill objects. Message 9887 sets ServerSheet and reruns the sheet-dependent edits;
 * the 1120 and 1121 edits can be switched on and off because they rebuild values from fixed
 * numbers or remembered originals. A language change clears the table so the next access reparses
 * it. Skill answers per-level questions by clamping the level into its arrays and classifies
 * itself as attack, buff, debuff or passive.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// All state is static and shared for the whole process: the table, the sheet flags and the
    /// remembered originals. Only ById and loaded are reset on a language change; the 1111 flag and
    /// the 1121 snapshots survive it.
    /// </summary>
    public static class RanSkillTable
    {
        /// <summary>
        /// One row of per-level numbers, copied field for field from a LevelJson by Parse; the
        /// sheet edits change Delay, Life and Range on these objects after loading.
        /// </summary>
        public sealed class LevelData
        {
            /// <summary>
            /// Scaled by the sheet edits as a cooldown: ApplySheet1109 multiplies it by 0.8 and the
            /// 17, 18 and 25 sheets by 0.7, each rounding to hundredths.
            /// </summary>
            public float Delay;
            /// <summary>
            /// Duration; MaxLife takes the largest across levels, and Classify treats a skill with
            /// no positive Life as an attack.
            /// </summary>
            public float Life;
            /// <summary>
            /// Per-level apply range, read through ApplyRangeOf, which adds the enemy-side bonus
            /// and floors the sum at zero.
            /// </summary>
            public int Range;
            public int Targets;
            /// <summary>
            /// A negative Value at any level makes DealsDamage true; IsHeal looks only at the first
            /// level for a positive one.
            /// </summary>
            public float Value;
            public int UseHp, UseMp, UseSp, UseCp, UseArrow, UseCharm, UseBullet, UseBattery;
            public int Angle;
            public int Pierce;
        }

        /// <summary>
        /// Effect names for one point of a cast, indexed by element; built by ReadGroup from a
        /// GroupJson.
        /// </summary>
        public sealed class EffectGroup
        {
            public int When;
            public bool One;
            public int Pos;
            public int PosB;
            /// <summary>
            /// Indexed by element number; the array is the one JSON produced and may be null.
            /// </summary>
            public string[] Names;

            /// <summary>
            /// Fixed here at 9, independent of the ElementArm value that Parse reads from the file.
            /// </summary>
            public const int ElementArm = 9;

            /// <summary>
            /// Looks up the effect name for an element, sending the arm element to slot 0. Returns
            /// null when Names is null, the index falls outside it, or the slot is empty, so
            /// callers never receive an empty string. Example: For(9) with a non-empty Names[0]
            /// returns Names[0]; For(12) on a nine-entry array returns null.
            /// </summary>
            public string For(int element)
            {
                if (Names == null) return null;
                if (element == ElementArm) element = 0;
                if (element < 0 || element >= Names.Length) return null;
                if (!string.IsNullOrEmpty(Names[element])) return Names[element];
                return null;
            }
        }

        /// <summary>
        /// Requirements to reach one rank of the skill, taken from one learnSteps entry in order.
        /// </summary>
        public sealed class LearnStep
        {
            public int Level;
            public int Skp;
            public int SkillLvl;
            public int Pow, Str, Spi, Dex, Int, Sta;
            public bool HasStatRequirement => Pow != 0 || Str != 0 || Spi != 0 || Dex != 0 || Sta != 0;
        }

        /// <summary>
        /// Learning conditions for a skill; the Skill's Learn is null when its record has no learn
        /// steps.
        /// </summary>
        public sealed class LearnRule
        {
            public int ClassMask;
            public int Bright;
            public bool OnlyOneStats;
            public bool UseScroll;
            /// <summary>
            /// Already rescaled by ScaledLearnMoney when read, so it is never the raw retail price.
            /// </summary>
            public int Money;
            public LearnStep[] Steps;

            public const int BrightBoth = 2;

            /// <summary>
            /// Rank is a zero-based index into Steps; anything outside the array, or a null Steps,
            /// gives null rather than clamping as the Skill accessors do.
            /// </summary>
            public LearnStep StepFor(int rank)
            {
                if (Steps == null || rank < 0 || rank >= Steps.Length) return null;
                return Steps[rank];
            }

            /// <summary>
            /// Both ids must be zero or more for HasPrerequisite to report a required skill;
            /// ReadLearn overwrites these defaults with the record's values.
            /// </summary>
            public int RequiresMain = -1;
            public int RequiresSub = -1;

            public bool HasPrerequisite => RequiresMain >= 0 && RequiresSub >= 0;
        }

        /// <summary>
        /// Effect groups for target and caster. ReadEffects returns null for the whole set when the
        /// target group or its names are absent; absent group arrays become empty, while SelfBody
        /// may stay null.
        /// </summary>
        public sealed class SkillEffects
        {
            public EffectGroup Target;
            public EffectGroup[] TargetZone;
            public EffectGroup[] TargetBody;
            public EffectGroup[] SelfZone;
            public EffectGroup SelfBody;
            public string Holdout;
        }

        /// <summary>
        /// One skill record. Its fields are public and mutable because the sheet edits and locale
        /// overlay rewrite them after parsing; arrays read from JSON are replaced by empty arrays
        /// when absent, so most accessors only need a length check.
        /// </summary>
        public sealed class Skill
        {
            public int MainId;
            public int SubId;
            /// <summary>
            /// The record name; Name falls back to it when no display name is given, and the locale
            /// overlay may replace Name but never Key.
            /// </summary>
            public string Key;
            public string Name;
            public string Description;
            public int MaxLevel;
            public int Grade;
            public bool LearnView;
            public string Role;
            public string Apply;
            /// <summary>
            /// Targeting range before bonuses; ApplySheet1120, ApplyGunRange1111 and ApplySheet1121
            /// rewrite it on particular skills.
            /// </summary>
            public int Range;
            /// <summary>
            /// Adds GameSession.SkillTarRangeAll, cast to int, only for enemy-side skills, and
            /// floors the sum at zero. Example: Range 30 with a bonus of -40 gives 0, while a
            /// party-side skill with Range 30 gives 30 whatever the bonus.
            /// </summary>
            public int TarRange
            {
                get
                {
                    int v = Range + (ImpactSide == SideEnemy ? (int)GameSession.SkillTarRangeAll : 0);
                    return v < 0 ? 0 : v;
                }
            }
            /// <summary>
            /// Same rule as TarRange but starting from the given level row's Range and adding
            /// SkillApplyRangeAll; a null row counts as range 0, so an enemy-side skill still gets
            /// the bonus.
            /// </summary>
            public int ApplyRangeOf(LevelData data)
            {
                int v = (data != null ? data.Range : 0) + (ImpactSide == SideEnemy ? (int)GameSession.SkillApplyRangeAll : 0);
                return v < 0 ? 0 : v;
            }
            public int ImpactTarget;
            public int ImpactRealm;
            public int ImpactSide;
            public int ActionType;
            public int StateBlow;
            public bool HasAddon => Addons != null && Addons.Length > 0;
            /// <summary>
            /// Per-level state-blow rows read through BlowAt; ApplySheet1111 replaces the whole
            /// array on one skill.
            /// </summary>
            public BlowRow[] BlowLevels = Array.Empty<BlowRow>();
            public AddonRow[] Addons = Array.Empty<AddonRow>();
            /// <summary>
            /// Spec rows as (type, V1 per level, V2 per level). Row i here lines up with row i of
            /// SpecFlags, SpecNativeIds and SpecLinkIds, and AppendSpecRow grows all four together
            /// to keep that.
            /// </summary>
            public (int Type, float[] V1, float[] V2)[] Specs = Array.Empty<(int, float[], float[])>();
            public int[][] SpecFlags = Array.Empty<int[]>();
            public int[][] SpecNativeIds = Array.Empty<int[]>();
            public int[][] SpecLinkIds = Array.Empty<int[]>();
            public CounterAttackRow[] CounterAttack = Array.Empty<CounterAttackRow>();
            /// <summary>
            /// Default -1 means no linked skill; Parse sets both from the packed multiTargetSkill
            /// value.
            /// </summary>
            public int MultiTargetMain = -1;
            public int MultiTargetSub = -1;
            public bool HasSubSkill => MultiTargetMain >= 0 && MultiTargetSub >= 0;
            /// <summary>
            /// Resolved through Get on every read, so it reflects the current table and is null
            /// when the linked pair is not loaded.
            /// </summary>
            public Skill SubSkill => HasSubSkill ? Get(MultiTargetMain, MultiTargetSub) : null;
            public int BasicType;
            public int UseLeftItem;
            public int UseRightItem;
            public bool HiddenWeapon;
            public string IconResource;
            /// <summary>
            /// Zero-based rows as parsed; At reads them one-based and capped by MaxLevel, LevelAt
            /// reads them zero-based without regard to MaxLevel.
            /// </summary>
            public LevelData[] Levels;
            public int Element;
            public float DelayForDamage;
            public int AnimType;
            public int AnimSubType;
            public int EffectFrame;
            public int MultiTargetFrame;
            public SkillEffects Effects;
            public LearnRule Learn;

            /// <summary>
            /// Cached sprite plus a flag that the load was tried, so Icon goes to Resources at most
            /// once per Skill even when nothing is found.
            /// </summary>
            Sprite icon;
            bool iconLoaded;

            /// <summary>
            /// Addon type with one value per level; ReadAddons never leaves Var null.
            /// </summary>
            public struct AddonRow
            {
                public int Type;
                public float[] Var;

                /// <summary>
                /// Zero-based level clamped into Var, so a level past the end reuses the last
                /// value; an empty array gives 0. Example: Var {1, 2, 3} at level 7 returns 3.
                /// </summary>
                public float VarAt(int level)
                {
                    if (Var == null || Var.Length == 0) return 0f;
                    return Var[Mathf.Clamp(level, 0, Var.Length - 1)];
                }
            }

            public struct BlowRow
            {
                public float Rate;
                public float Var1;
                public float Var2;
            }

            /// <summary>
            /// Counter-attack settings per level; ReadCounterAttack turns a null specs list into an
            /// empty array.
            /// </summary>
            public struct CounterAttackRow
            {
                public bool DamageApply;
                public bool AllApply;
                public int[] Specs;
            }

            /// <summary>
            /// Clamped zero-based lookup; with no rows it returns the default row, whose Rate is 0.
            /// </summary>
            public BlowRow BlowAt(int level)
            {
                if (BlowLevels == null || BlowLevels.Length == 0) return default;
                return BlowLevels[Mathf.Clamp(level, 0, BlowLevels.Length - 1)];
            }

            /// <summary>
            /// Zero-based and clamped only to the array, not to MaxLevel; ApplyGunRange1111 uses it
            /// to read the line skill at the gun skill's index. Returns null only when there are no
            /// rows.
            /// </summary>
            public LevelData LevelAt(int level)
            {
                if (Levels == null || Levels.Length == 0) return null;
                return Levels[Mathf.Clamp(level, 0, Levels.Length - 1)];
            }

            public enum SkillKind { Attack, Buff, Debuff, Passive }
            /// <summary>
            /// Cached on the first read of Kind; later edits to the fields Classify reads do not
            /// change the cached value.
            /// </summary>
            SkillKind? kind;
            public SkillKind Kind => kind ?? (kind = Classify()).Value;

            /// <summary>
            /// True if any non-null level row has a negative Value; null Levels gives false.
            /// </summary>
            bool DealsDamage
            {
                get
                {
                    if (Levels == null) return false;
                    foreach (var l in Levels)
                        if (l != null && l.Value < 0f) return true;
                    return false;
                }
            }

            /// <summary>
            /// Checks in order, first match wins: passive role, debuff action type, damaging basic
            /// strike, then whether the skill holds something. It holds when BasicType is in
            /// HoldBasicTypes, it has addons, or any spec type lies outside NonHoldSpecs; without
            /// that, or with no positive Life, it is an attack. Example: BasicType 3, Life 10,
            /// ActionType 0 on the party side gives Buff; the same aimed at an enemy target gives
            /// Attack.
            /// </summary>
            SkillKind Classify()
            {
                if (Role == "PASSIVE") return SkillKind.Passive;

                // EMACTION_TYPE is the row's own statement.
                if (ActionType == 2) return SkillKind.Debuff;

                // A basic strike that deals damage is an attack, whatever else
                // its blocks carry - a melee slash that also arms the next
                // cast is still aimed at one enemy, it needs a touch and no
                // gauge, and "buff" would tell the player otherwise.
                if (BasicType == 0 && ImpactSide != SideParty
                    && DealsDamage) return SkillKind.Attack;

                bool holds = Array.IndexOf(HoldBasicTypes, BasicType) >= 0 || HasAddon;
                if (!holds)
                    foreach (var s in Specs)
                        if (Array.IndexOf(NonHoldSpecs, s.Type) < 0)
                        {
                            holds = true;
                            break;
                        }

                // Skills that hold nothing, or whose effect lasts no time at any level, end up as
                // direct hits.
                if (!holds || MaxLife <= 0f) return SkillKind.Attack;

                // The server commits to this when the cast lands.
                if (ActionType == 1 || ActionType == 3) return SkillKind.Buff;

                // A holding skill with lasting effect and no buff action type is an attack only
                // when aimed beyond the caster at a side other than the party.
                if (ImpactSide != SideParty
                    && ImpactTarget != TarSelf) return SkillKind.Attack;

                return SkillKind.Buff;
            }

            /// <summary>
            /// Non-passive, basic type 0, aimed at the party or the caster, with a positive Value
            /// at the first level; later levels are not consulted.
            /// </summary>
            public bool IsHeal
            {
                get
                {
                    if (Role == "PASSIVE" || BasicType != 0) return false;
                    if (ImpactSide != SideParty && ImpactTarget != TarSelf) return false;
                    return Levels != null && Levels.Length > 0 && Levels[0].Value > 0f;
                }
            }

            /// <summary>
            /// Needs a SpecRebirth row and a party or self target; passive skills never count.
            /// </summary>
            public bool IsResurrect
            {
                get
                {
                    if (Role == "PASSIVE" || !HasSpecType(SpecRebirth)) return false;
                    return ImpactSide == SideParty || ImpactTarget == TarSelf;
                }
            }

            /// <summary>
            /// A specific-target, realm-0 skill for the party or anybody that deals no damage at
            /// any level.
            /// </summary>
            public bool IsFriendlySingleTarget
            {
                get
                {
                    if (Role == "PASSIVE" || ImpactTarget != TarSpec || ImpactRealm != 0)
                        return false;
                    if (ImpactSide != SideParty && ImpactSide != SideAnybody) return false;
                    return !DealsDamage;
                }
            }
            /// <summary>
            /// Largest Life over all levels, 0 when there are no levels or none has a positive
            /// Life.
            /// </summary>
            public float MaxLife
            {
                get
                {
                    float m = 0f;
                    if (Levels != null) foreach (var l in Levels) if (l.Life > m) m = l.Life;
                    return m;
                }
            }

            /// <summary>
            /// Linear scan of the spec rows; the load-time edits use it so a spec type is not
            /// appended twice.
            /// </summary>
            public bool HasSpecType(int type)
            {
                if (Specs == null) return false;
                foreach (var (t, _, _) in Specs)
                    if (t == type) return true;
                return false;
            }

            /// <summary>
            /// Row is the spec row index, level is zero-based and clamped. Absent rows or empty
            /// flags give 0, while the id lookups below give -1, matching the -1 ids that
            /// AppendSpecRow writes.
            /// </summary>
            public int SpecFlagAt(int row, int level)
            {
                if (SpecFlags == null || row < 0 || row >= SpecFlags.Length) return 0;
                var flags =  SpecFlags[row];
                if (flags == null || flags.Length == 0) return 0;
                return flags[Mathf.Clamp(level, 0, flags.Length - 1)];
            }
            public int SpecNativeIdAt(int row, int level) => IdAt(SpecNativeIds, row, level);
            public int SpecLinkIdAt(int row, int level) => IdAt(SpecLinkIds, row, level);
            /// <summary>
            /// Shared by the native and link id lookups: -1 when the table, row or array is absent,
            /// else the entry at the clamped level.
            /// </summary>
            static int IdAt(int[][] ids, int row, int level)
            {
                if (ids == null || row < 0 || row >= ids.Length) return -1;
                var arr = ids[row];
                if (arr == null || arr.Length == 0) return -1;
                return arr[Mathf.Clamp(level, 0, arr.Length - 1)];
            }
            /// <summary>
            /// Clamped lookup that returns a default row, with both flags false and null Specs,
            /// when there are no rows.
            /// </summary>
            public CounterAttackRow CounterAttackAt(int level)
            {
                if (CounterAttack == null || CounterAttack.Length == 0) return default;
                return CounterAttack[Mathf.Clamp(level, 0, CounterAttack.Length - 1)];
            }

            /// <summary>
            /// Sums V1 at the clamped level over every row of the given type, so two rows of one
            /// type add up. Example: two type-14 rows holding 0.1 and 0.2 at that level return 0.3;
            /// no matching row returns 0.
            /// </summary>
            public float SpecV1(int emSpec, int level)
            {
                float total = 0f;
                foreach (var spec in Specs)
                {
                    if (spec.Type != emSpec || spec.V1 == null || spec.V1.Length == 0) continue;
                    total += spec.V1[Mathf.Clamp(level, 0, spec.V1.Length - 1)];
                }
                return total;
            }

            /// <summary>
            /// Loads lazily, trying a Sprite at IconResource, then the first sprite of a sliced
            /// sheet, then a Texture2D wrapped in a new Sprite pivoted at its centre. The flag is
            /// set before trying, so a missing icon stays null without retrying and the warning is
            /// logged at most once per skill.
            /// </summary>
            public Sprite Icon
            {
                get
                {
                    if (!iconLoaded)
                    {
                        iconLoaded = true;
                        if (!string.IsNullOrEmpty(IconResource))
                        {
                            icon = Resources.Load<Sprite>(IconResource);
                            if (icon == null)
                            {
                                Sprite[] sprites = Resources.LoadAll<Sprite>(IconResource);
                                if (sprites != null && sprites.Length > 0)
                                    icon = sprites[0];
                            }
                            if (icon == null)
                            {
                                Texture2D tex = Resources.Load<Texture2D>(IconResource);
                                if (tex != null)
                                {
                                    try
                                    {
                                        icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                                    }
                                    catch (Exception e)
                                    {
                                        Debug.LogWarning($"[RanSkillTable] Could not create Sprite for {IconResource} because Texture2D is not readable: {e.Message}. Please change its Texture Type to 'Sprite (2D and UI)'.");
                                    }
                                }
                            }
                        }
                    }
                    return icon;
                }
            }

            /// <summary>
            /// One-based level lookup capped by MaxLevel (taken as at least 1) and by the row
            /// count. Example: nine rows, MaxLevel 5 and level 7 give top 4 and index 4, the fifth
            /// row; level 0 or below gives the first row.
            /// </summary>
            public LevelData At(int level)
            {
                if (Levels == null || Levels.Length == 0) return null;
                int top = Mathf.Clamp(MaxLevel, 1, Levels.Length) - 1;
                int index = Mathf.Clamp(level - 1, 0, top);
                return Levels[index];
            }
        }

        /// <summary>
        /// Values of ActionType; Classify compares against the raw numbers 1, 2 and 3.
        /// </summary>
        public const int ActionNormal = 0;
        public const int ActionBuff = 1;
        public const int ActionDebuff = 2;
        public const int ActionLimit = 3;
        public const int BasicCure = 7;
        /// <summary>
        /// Spec type that IsResurrect looks for.
        /// </summary>
        public const int SpecRebirth = 3;
        /// <summary>
        /// ImpactSide values; SideEnemy is the only side that receives the global range bonuses in
        /// TarRange and ApplyRangeOf.
        /// </summary>
        public const int SideParty = 0;
        public const int SideEnemy = 1;
        public const int SideAnybody = 2;
        /// <summary>
        /// ImpactTarget values; IsGroundTrap and IsFriendlySingleTarget need TarSpec.
        /// </summary>
        public const int TarSelf = 0;
        public const int TarSpec = 1;
        public const int TarSelfToSpec = 2;
        public const int TarZone = 3;
        public const int TarLand = 4;
        /// <summary>ImpactTarget values by name (RanPcSkillBar); a zone is the area around the caster, and 5 a summon past the table's kinds.</summary>
        public enum TargetKind { SelfOnly = TarSelf, SelfArea = TarZone, Summon = 5 }
        /// <summary>ImpactSide values by name.</summary>
        public enum ImpactSideKind { Enemy = SideEnemy }

        /// <summary>
        /// Basic types that Classify treats as holding an effect, making the skill a buff or debuff
        /// candidate rather than a plain hit.
        /// </summary>
        public static readonly int[] HoldBasicTypes =
        {
            3, 4, 5,
            6, 8, 9,
            10, 11, 12,
            13, 14, 15,
            30, 31,
        };

        /// <summary>
        /// Spec types that on their own do not make a skill hold; any spec type outside this list
        /// does.
        /// </summary>
        public static readonly int[] NonHoldSpecs =
        {
            1,
            3,
            4,
            5,
            6,
            7,
            8,
            9,
            11,
            15,
            20,
            25,
            28,
            29,
            42,
            43,
            95,
            96,
            97,
            98,
            111,
        };

        /// <summary>
        /// Sheet id the balance edits are checked against; it starts at 1113 and is replaced by the
        /// value carried in message 9887. EnsureLoaded uses whatever value is current when the
        /// table loads.
        /// </summary>
        public static int ServerSheet { get; private set; } = 1113;
        /// <summary>
        /// Replacement V1 values for the type-14 spec of 51/1; the loop copies only as many entries
        /// as both arrays hold.
        /// </summary>
        static readonly float[] Blessing26 = { .20f, .22f, .23f, .23f, .24f, .25f };

        
        /// <summary>
        /// Replacement V1 for the type-23 and type-24 specs of 32/10.
        /// </summary>
        static readonly float[] TaichiReflect1109 = { .204f, .216f, .228f, .24f, .252f, .264f, .276f, .288f, .3f };
        /// <summary>
        /// Sub ids under main 37 that ApplySheet1109 leaves at their shipped cooldown.
        /// </summary>
        static readonly int[] PowLineKeepLower1109 = { 14, 15, 16, 18, 19, 21 };

        /// <summary>
        /// Type-14 V1 for 44/12 under ApplySheet1110; the table below is written over it when sheet
        /// 1111 applies.
        /// </summary>
        static readonly float[] Camouflage1110 = { .26f, .325f, .39f, .455f, .52f, .585f, .65f, .715f, .78f };

        static readonly float[] Camouflage1111 = { .40f, .475f, .55f, .625f, .700f, .775f, .850f, .925f, 1f};

        /// <summary>
        /// Each row pairs a sub id under main 38 with a sub id under main 36 whose per-level range
        /// the first may take over; 19 pairs in all.
        /// </summary>
        static readonly int[,] GunPairs1111 = {
            {  0,  0 }, {  2,  1 }, {  3,  2 }, {  5,  4 }, { 21,  6 }, {  7,  7 },
            {  8,  8 }, { 22,  9 }, { 10, 10 }, { 11, 11 }, { 23, 12 }, { 13, 13 },
            { 14, 14 }, { 15, 15 }, { 16, 16 }, { 17, 17 }, { 18, 18 }, { 19, 19 }, { 20, 20 },
        };

        /// <summary>
        /// Set by ApplySheet1111 so message 9887 applies that sheet only once; it is not cleared
        /// when the table reloads.
        /// </summary>
        static bool sheet1111Applied;
        /// <summary>
        /// True once message 9887 has arrived; before that ApplySheet1120 assumes the newer values.
        /// </summary>
        static bool serverSheetSeen;

        /// <summary>
        /// Added to the Range of qualifying main-37 skills while sheet 1121 is on.
        /// </summary>
        const int PowRangeAdd1121 = 20;
        /// <summary>
        /// Original Range of each main-37 skill the 1121 edit touched, by Key; the edit always sets
        /// Range from this value, so repeated on and off calls never pile up.
        /// </summary>
        static readonly Dictionary<int, int> powOrig1121 = new Dictionary<int, int>();
        /// <summary>
        /// Snapshot of each main-38 gun skill's Range and per-level ranges, taken before
        /// ApplyGunRange1111 changes them; only the first snapshot per skill is kept.
        /// </summary>
        static readonly Dictionary<int, SpiOrig1121> spiOrig1121 = new Dictionary<int, SpiOrig1121>();
        sealed class SpiOrig1121 { public int Range; public int[] Apply; }

        /// <summary>
        /// A fixed set of sub ids under main 58; every other main id is rejected first.
        /// </summary>
        public static bool IsGroundTrap(int mainId, int subId)
        {
            if (mainId != 58) return false;
            switch (subId)
            {
                case 8:
                case 11:
                case 14:
                case 18:
                case 20:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// This overload also requires a specific target, so a matching id pair with another
        /// ImpactTarget is not reported.
        /// </summary>
        public static bool IsGroundTrap(Skill skill) =>
            skill != null
            && skill.ImpactTarget == TarSpec
            && IsGroundTrap(skill.MainId, skill.SubId);

        /// <summary>
        /// All skills by Key; cleared on a language change, which also resets loaded.
        /// </summary>
        static readonly Dictionary<int, Skill> ById = new Dictionary<int, Skill>();

        /// <summary>
        /// Packs main into the high 16 bits and sub into the low 16. Example: 37/7 gives 37 × 65536
        /// + 7 = 2424839. Only the low 16 bits of the sub id are kept.
        /// </summary>
        static int Key(int mainId, int subId) => (mainId << 16) | (subId & 0xffff);

        /// <summary>
        /// Reads the dictionary without loading, so it is 0 until something else has triggered
        /// EnsureLoaded.
        /// </summary>
        public static int Count => ById.Count;
        /// <summary>
        /// Loads first, then hands out the live value collection of the dictionary rather than a
        /// copy.
        /// </summary>
        public static IEnumerable<Skill> All
        {
            get
            {
                EnsureLoaded();
                return ById.Values;
            }
        }

        /// <summary>
        /// Null for an unknown pair; the first call parses the whole table and runs every edit.
        /// </summary>
        public static Skill Get(int mainId, int subId)
        {
            EnsureLoaded();
            return ById.TryGetValue(Key(mainId, subId), out var s) ? s : null;
        }

        /// <summary>
        /// These defaults stand until Parse finds an enums block; each property loads first, so it
        /// returns the file's value when one is present.
        /// </summary>
        static int timeTargOvr = 2;
        public static int TimeTargOvr { get { EnsureLoaded(); return timeTargOvr; } }

        static int timeImpact = 1;
        public static int TimeImpact { get { EnsureLoaded(); return timeImpact; } }

        static int timeFirst;
        public static int TimeFirst { get { EnsureLoaded(); return timeFirst; } }

        static int timePassive = 3;
        public static int TimePassive { get { EnsureLoaded(); return timePassive; } }

        static int timeEffect = 5;
        public static int TimeEffect { get { EnsureLoaded(); return timeEffect; } }

        static int posStrike = 1;

        public static int PosStrike { get { EnsureLoaded(); return posStrike; } }

        // EMELEMENT: nine kinds, EM_ELEMENTS_SLOT counts the arm separately.
        static int elementArm = 9;
        static int elementSlots = 9;

        /// <summary>
        /// Read from the file's enums; EffectGroup.For uses its own constant 9 instead.
        /// </summary>
        public static int ElementArm
        {
            get { EnsureLoaded(); return elementArm; }
        }
        public static int ElementSlots
        {
            get { EnsureLoaded(); return elementSlots; }
        }

        // The table is filled from a resource the first time a skill is asked
        // for, not from a menu that happens to get opened - a battle can pose
        // a skill icon before anyone has looked at the picker.
        public static void Preload() => EnsureLoaded();

        // The DB carries the server's own retail learn price (38,146,839). The
        // client rescales it onto a 10-unit grid, capped at one million.
        public const int LearnMoneyRetailMax = 38146839;
        public const int LearnMoneyCap = 1000000;

        /// <summary>
        /// Scales linearly so the retail maximum maps to the cap, rounds to the nearest multiple of
        /// 10 and keeps the result between 10 and the cap; zero or negative prices stay 0. Example:
        /// 1,000,000 retail gives 26214.49, which rounds to 2621 tens, so 26210; a price of 1 comes
        /// out as 10. Math.Round here rounds halves to even.
        /// </summary>
        public static int ScaledLearnMoney(int retail)
        {
            if (retail <= 0) return 0;
            // Working in double and long keeps retail times cap from overflowing int.
            long scaled = (long)Math.Round(retail * (double)LearnMoneyCap / LearnMoneyRetailMax / 10.0) * 10;
            return (int)Math.Min(Math.Max(scaled, 10L), LearnMoneyCap);
        }

        // 9887 is client-only: it names which retail skill sheet's JSON values
        // to apply. Payload [0..1] = sheet as u16.
        public const uint MsgServerSheet = 9887;

        /// <summary>
        /// Returns false for any other message so the caller can pass it on; for 9887 it returns
        /// true even when the edits throw, because the exception is only logged. The payload is a
        /// little-endian u16, so bytes 0x59, 0x04 give 1113; a payload shorter than two bytes gives
        /// sheet 0, which switches the 1120 and 1121 edits off.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != MsgServerSheet) return false;
            try
            {
                int sheet = (p != null && p.Length >= 2) ? p[0] | (p[1] << 8) : 0;
                ServerSheet = sheet;
                serverSheetSeen = true;
                Debug.Log($"[RanSkillTable] server skill sheet {sheet}");

                // If the table is not loaded yet nothing is edited here; EnsureLoaded later reads
                // ServerSheet instead. Sheet 1111 only ever goes one way, while 1120 and 1121 are
                // reapplied in either direction.
                if (sheet >= 1111 && ById != null && ById.Count > 0 && !sheet1111Applied)
                    ApplySheet1111();
                if (ById != null && ById.Count > 0)
                    ApplySheet1120(sheet >= 1120);
                if (ById != null && ById.Count > 0)
                    ApplySheet1121(sheet >= 1121);
            }
            catch (Exception e) { Debug.LogWarning("[RanSkillTable] 9887: " + e.Message); }
            return true;
        }

        /// <summary>
        /// Edits 0/16 only: its Range becomes 70 before any server message or from sheet 1129 up,
        /// else 85, and each level up to MaxLevel gets apply range 40 when on or 50 when off. Both
        /// values are written outright, so repeated calls settle on the latest setting.
        /// </summary>
        static void ApplySheet1120(bool on)
        {
            if (ById == null || !ById.TryGetValue(Key(0, 16), out var boom) || boom.Levels == null) return;

            boom.Range = (!serverSheetSeen || ServerSheet >= 1129) ? 70 : 85;

            int newMax = on ? 40 : 50;
            for (int i = 0; i < boom.Levels.Length && i < boom.MaxLevel; i++)
                if (boom.Levels[i] != null) boom.Levels[i].Range = newMax;
        }

        /// <summary>
        /// Gives 58/7 a type-16 spec row unless it already has one. V1 counts up with the level and
        /// stops at 9, V2 is 1 throughout; with MaxLevel 12, V1 reads 1 to 9 and then 9, 9, 9.
        /// </summary>
        static void ApplySheet1119()
        {
            if (!ById.TryGetValue(Key(58, 7), out var dash) || dash.HasSpecType(16)) return;
            int n = Mathf.Max(1, dash.MaxLevel);
            AppendSpecRow(dash, 16, n);
            // AppendSpecRow replaced Specs, so the new row is read back from the end of the grown
            // array; its arrays are n long, so every index gets written.
            var row = dash.Specs[dash.Specs.Length - 1];
            float[] v1 = row.V1, v2 = row.V2;
            for (int i = 0; i < n; i++)
            {
                if (i < v1.Length) v1[i] = Mathf.Min(i + 1, 9);
                if (i < v2.Length) v2[i] = 1f;
            }
        }

        /// <summary>
        /// SetLife writes one duration to every level up to MaxLevel. ScaleDelay multiplies Delay
        /// by 0.7 and rounds to hundredths, but only while the first level still has the expected
        /// shipped delay, so a second run on the same data changes nothing. Example: 31 becomes
        /// 2170 / 100 = 21.7.
        /// </summary>
        static void ApplySheet17()
        {
            void SetLife(int mid, int sid, float life)
            {
                if (!ById.TryGetValue(Key(mid, sid), out var s) || s.Levels == null) return;
                for (int i = 0; i < s.Levels.Length && i < s.MaxLevel; i++)
                    if (s.Levels[i] != null) s.Levels[i].Life = life;
            }
            void ScaleDelay(int mid, int sid, float originalLv1)
            {
                if (!ById.TryGetValue(Key(mid, sid), out var s) || s.Levels == null
                    || s.Levels.Length == 0 || s.Levels[0] == null
                    || Mathf.Abs(s.Levels[0].Delay - originalLv1) > 0.001f) return;
                for (int i = 0; i < s.Levels.Length && i < s.MaxLevel; i++)
                    if (s.Levels[i] != null)
                        s.Levels[i].Delay = Mathf.Round(s.Levels[i].Delay * 70f) / 100f;
            }

            SetLife(14, 17, 27f);
            SetLife(15, 5, 34.5f);
            ScaleDelay(37, 21, 31f);
            ScaleDelay(37, 19, 25f);
            ScaleDelay(37, 18, 25f);
            ScaleDelay(37, 15, 16f);
            ScaleDelay(37, 16, 17f);
            ScaleDelay(37, 14, 13f);
            if (ById.TryGetValue(Key(37, 19), out var seg)) seg.DelayForDamage = 0f;
            // Adds a type-34 spec row with zero values and -1 ids to 38/11 only if it has none,
            // then sets its duration to 2 on every level.
            if (ById.TryGetValue(Key(38, 11), out var call) && !call.HasSpecType(34))
                AppendSpecRow(call, 34,
                              Mathf.Max(1, call.MaxLevel));
            SetLife(38, 11, 2f);
        }

        /// <summary>
        /// Same guarded 0.7 cooldown scale on three skills under main 44.
        /// </summary>
        static void ApplySheet18()
        {
            ScaleDelay18(44, 19, 120f);
            ScaleDelay18(44, 21, 125f);
            ScaleDelay18(44, 12, 300f);
        }

        /// <summary>
        /// Same guarded 0.7 scale on eight skills under main 58; a shipped 16.6 becomes 11.62.
        /// </summary>
        static void ApplySheet25()
        {
            ScaleDelay18(58, 11, 16.6f);
            ScaleDelay18(58, 12, 18.4f);
            ScaleDelay18(58, 14, 19.6f);
            ScaleDelay18(58, 15, 27.4f);
            ScaleDelay18(58, 16, 14.5f);
            ScaleDelay18(58, 17, 15.5f);
            ScaleDelay18(58, 18, 26.2f);
            ScaleDelay18(58, 19, 31.2f);
        }

        /// <summary>
        /// Overwrites V1 of every type-14 spec row on 51/1 with Blessing26, up to the shorter
        /// length; with no such row nothing changes.
        /// </summary>
        static void ApplySheet26()
        {
            if (!ById.TryGetValue(Key(51, 1), out var bless) || bless.Specs == null) return;
            foreach (var (type, v1, _) in bless.Specs)
                if (type == 14 && v1 != null)
                    for (int i = 0; i < Blessing26.Length && i < v1.Length; i++)
                        v1[i] = Blessing26[i];
        }

        /// <summary>
        /// Main ids 36, 37 and 38 count as gun skills for the cooldown edit.
        /// </summary>
        static bool IsScientistGunSkill(Skill sk) =>
            sk.MainId == 36
            || sk.MainId == 37
            || sk.MainId == 38;

        /// <summary>
        /// First overwrites the reflect values of 32/10. Then cuts Delay by 0.8, rounded to
        /// hundredths, on every non-passive gun or POW-line skill except the main-37 subs in
        /// PowLineKeepLower1109, skipping levels with no positive Delay. Nothing guards against a
        /// second run; it is called only from EnsureLoaded, once per parse of fresh data. Example:
        /// 12 becomes 9.6.
        /// </summary>
        static void ApplySheet1109()
        {
            if (ById.TryGetValue(Key(32, 10), out var taichi) && taichi.Specs != null)
                foreach (var (type, v1, _) in taichi.Specs)
                    if ((type == 23 || type == 24) && v1 != null)
                        for (int i = 0; i < TaichiReflect1109.Length && i < v1.Length; i++)
                            v1[i] = TaichiReflect1109[i];

            int n = 0;
            int gunScaled = 0;
            foreach (var sk in ById.Values)
            {
                if (sk == null || sk.Levels == null || sk.Role == "PASSIVE") continue;

                bool gun = IsScientistGunSkill(sk);
                if (!gun && !IsPowLine(sk)) continue;
                if (sk.MainId == 37 && Array.IndexOf(PowLineKeepLower1109, sk.SubId) >= 0)
                    continue;
                // Counted only for the log: gun skills scaled for being guns rather than for the
                // POW line.
                if (gun && !IsPowLine(sk)) gunScaled++;

                bool touched = false;
                for (int i = 0; i < sk.Levels.Length && i < sk.MaxLevel; i++)
                {
                    var d = sk.Levels[i];
                    if (d == null || d.Delay <= 0f) continue;
                    d.Delay = Mathf.Round(d.Delay * 80f) / 100f;
                    touched = true;
                }
                // n counts skills with at least one level changed, not levels.
                if (touched) n++;
            }
            Debug.Log($"[RanSkillTable] sheet 9 Nov: cooldown x0.8 on {n} skill(s) (POW line + {gunScaled} scientist gun skills 36/38), Taichi Stream reflect 20.4-30%.");
        }

        /// <summary>
        /// Writes the Camouflage1110 values into the type-14 spec of 44/12; ApplySheet1111 writes
        /// over them when it runs afterwards.
        /// </summary>
        static void ApplySheet1110()
        {
            if (!ById.TryGetValue(Key(44, 12), out var cam) || cam.Specs == null) return;
            foreach (var (type, v1, _) in cam.Specs)
                if (type == 14 && v1 != null)
                    for (int i = 0; i < Camouflage1110.Length && i < v1.Length; i++)
                        v1[i] = Camouflage1110[i];
        }

        /// <summary>
        /// Marks itself applied first. Gives 38/14 the stun state blow at rate 20 for every level
        /// with a 1.5 duration, and appends the matching note to its description only once, in the
        /// current language; then widens gun ranges and replaces the camouflage values.
        /// </summary>
        static void ApplySheet1111()
        {
            sheet1111Applied = true;
            if (ById.TryGetValue(Key(38, 14), out var zap))
            {
                // Stun at 20%, 1.5 s.
                zap.StateBlow = RanStateBlow.Stun;
                int n = Mathf.Max(1, zap.MaxLevel);
                var rows = new Skill.BlowRow[n];
                for (int i = 0; i < n; i++)
                    rows[i] = new Skill.BlowRow { Rate = 20f, Var1 = 0f, Var2 = 0f };
                zap.BlowLevels = rows;
                if (zap.Levels != null)
                    for (int i = 0; i < zap.Levels.Length && i < zap.MaxLevel; i++)
                        if (zap.Levels[i] != null) zap.Levels[i].Life = 1.5f;
                string note = RanLanguage.IsThai ? "สตั้น 1.5 วิ (20%)" : "Stun 1.5 s (20%)";
                if (string.IsNullOrEmpty(zap.Description)) zap.Description = note;
                else if (!zap.Description.Contains(note)) zap.Description = zap.Description + "\n" + note;
            }

            // Also records the shipped gun ranges that ApplySheet1121 restores.
            int gunEdit = ApplyGunRange1111();

            if (ById.TryGetValue(Key(44, 12), out var cam) && cam.Specs != null)
                foreach (var (type, v1, _) in cam.Specs)
                    if (type == 14 && v1 != null)
                        for (int i = 0; i < Camouflage1111.Length && i < v1.Length; i++)
                            v1[i] = Camouflage1111[i];

            Debug.Log($"[RanSkillTable] sheet 12 Nov: Hydro Fusion stun 20%/1.5s, "
                      + $"{gunEdit} gun skill(s) 38/x range 90 + apply range of line 36, Camouflage 40-100%.");
        }

        static int ApplyGunRange1111()
        {
            int edits = 0;
            for (int p = 0; p < GunPairs1111.GetLength(0); p++)
            {
                if (!ById.TryGetValue(Key(38, GunPairs1111[p, 0]), out var gun)
                    || gun.Levels == null) continue;
                // Taken before any change so ApplySheet1121 can restore the shipped values; it
                // happens even when the paired line skill is absent.
                RememberSpi1121(gun);
                if (gun.Range == 88) gun.Range = 90;

                if (!ById.TryGetValue(Key(36, GunPairs1111[p, 1]), out var line)
                    || line.Levels == null) continue;

                for (int i = 0; i < gun.Levels.Length && i < gun.MaxLevel; i++)
                {
                    var src = line.LevelAt(i);
                    if (gun.Levels[i] == null || src == null) continue;
                    int range = src.Range;
                    switch (GunPairs1111[p, 1])
                    {
                        case 8:
                        case 13:
                        case 15:
                        case 16:
                            range = Mathf.Min(range, 85);
                            break;
                    }
                    gun.Levels[i].Range = Mathf.Max(gun.Levels[i].Range, range);
                }
                edits++;
            }
            return edits;
        }

        /// <summary>
        /// Keeps the first snapshot per skill, so calls made after the ranges were raised do not
        /// overwrite the originals; null level rows are stored as 0.
        /// </summary>
        static void RememberSpi1121(Skill gun)
        {
            int key = Key(gun.MainId, gun.SubId);
            if (spiOrig1121.ContainsKey(key) || gun.Levels == null) return;
            var apply = new int[gun.Levels.Length];
            for (int i = 0; i < apply.Length; i++)
                apply[i] = gun.Levels[i] != null ? gun.Levels[i].Range : 0;
            spiOrig1121[key] = new SpiOrig1121 { Range = gun.Range, Apply = apply };
        }

        /// <summary>
        /// For main-37 skills, records the original Range the first time one qualifies (positive
        /// Range, not passive, enemy side), then sets Range to that original plus 20 when on or
        /// back to it when off. Gun skills under main 38 return to their snapshot when on; when off
        /// they get the 1111 ranges again, but only if that sheet was applied and ServerSheet is
        /// still 1111 or more.
        /// </summary>
        static void ApplySheet1121(bool on)
        {
            if (ById == null || ById.Count == 0) return;

            int pow = 0;
            foreach (var sk in ById.Values)
            {
                if (sk == null || sk.MainId != 37) continue;
                int key = Key(sk.MainId, sk.SubId);
                // A skill already recorded is edited regardless of its current fields, which keeps
                // later toggles consistent with the first.
                if (!powOrig1121.TryGetValue(key, out int orig))
                {
                    if (sk.Range <= 0 || sk.Role == "PASSIVE" || sk.ImpactSide != SideEnemy) continue;
                    orig = sk.Range;
                    powOrig1121[key] = orig;
                }
                sk.Range = on ? orig + PowRangeAdd1121 : orig;
                pow++;
            }

            int spi = 0;
            if (on)
            {
                foreach (var kv in spiOrig1121)
                {
                    if (!ById.TryGetValue(kv.Key, out var gun) || gun.Levels == null) continue;
                    gun.Range = kv.Value.Range;
                    for (int i = 0; i < gun.Levels.Length && i < kv.Value.Apply.Length; i++)
                        if (gun.Levels[i] != null) gun.Levels[i].Range = kv.Value.Apply[i];
                    spi++;
                }
            }
            else if (sheet1111Applied && ServerSheet >= 1111)
            {
                spi = ApplyGunRange1111();
            }

            Debug.Log($"[RanSkillTable] sheet 21 Nov ({(on ? "on" : "off")}): "
                      + $"{pow} Pow gun skill(s) 37/x aim "
                      + $"{(on ? $"+{PowRangeAdd1121}" : "original")}, "
                      + $"{spi} Spi gun skill(s) 38/x "
                      + $"{(on ? "back to original" : "sheet 1111 values")}.");
        }

        static bool IsPowLine(Skill sk)
        {
            // A skill is on the POW line when POW is the only stat its
            // learn steps ask for.
            if (sk.Learn == null || sk.Learn.Steps == null) return false;
            // A skill whose steps ask for no stat at all is not on the line; any step asking for
            // another stat disqualifies it, null steps are skipped.
            bool pow = false;
            foreach (var st in sk.Learn.Steps)
            {
                if (st == null) continue;
                if (st.Str > 0 || st.Spi > 0 || st.Dex > 0 || st.Int > 0 || st.Sta > 0) return false;
                if (st.Pow > 0) pow = true;
            }
            return pow;
        }

        /// <summary>
        /// Returns 1.3 for 58/16 and 58/17, else 1; &amp;&amp; binds tighter than ||, so a null
        /// skill or another main id returns 1 before the sub id is checked.
        /// </summary>
        public static float DisplayDamageMul(Skill skill)
        {
            if (skill == null || skill.MainId != 58
                || skill.SubId != 16
                && skill.SubId != 17) return 1f;
            return 1.3f;
        }

        /// <summary>
        /// Same guarded 0.7 scale as the local ScaleDelay in ApplySheet17: nothing changes unless
        /// level one still shows the expected delay within 0.001, and then every level up to
        /// MaxLevel is scaled and rounded to hundredths.
        /// </summary>
        static void ScaleDelay18(int mid, int sid, float originalLv1)
        {
            if (!ById.TryGetValue(Key(mid, sid), out var s) || s.Levels == null
                || s.Levels.Length == 0 || s.Levels[0] == null
                || Mathf.Abs(s.Levels[0].Delay - originalLv1) > 0.001f) return;
            for (int i = 0; i < s.Levels.Length && i < s.MaxLevel; i++)
                if (s.Levels[i] != null)
                    s.Levels[i].Delay = Mathf.Round(s.Levels[i].Delay * 70f) / 100f;
        }

        /// <summary>
        /// Sets loaded before reading, so an absent or unparsable asset leaves the table empty
        /// without retrying, and calls made during loading return at once. Order matters: parse,
        /// locale overlay, fixed record edits, then the balance sheets, which read ServerSheet as
        /// it stands at this moment.
        /// </summary>
        static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;

            var asset = Resources.Load<TextAsset>("Data/skills");
            if (asset == null)
            {
                Debug.LogWarning("[RanSkillTable] Resources/Data/skills.json is missing - run Tools/import_all.py.");
                return;
            }
            Parse(asset.text);
            // In lite mode the text asset is released once parsed; nothing here reads it again.
            if (RanPage.IsLite) Resources.UnloadAsset(asset);
            ApplyLocaleOverlay();
            
            // Skills 7/12 and 7/13 get animation sub type 30, but only when their animation type
            // is 16.
            foreach (int sub in new[] { 12, 13 })
                if (ById.TryGetValue(Key(7, sub), out var pp) && pp.AnimType == 16)
                    pp.AnimSubType = 30;

            // 37/7 gains a nine-level type-35 spec row with zero values and -1 ids unless it has
            // one.
            if (ById.TryGetValue(Key(37, 7), out var grind)
                && !grind.HasSpecType(35))
                AppendSpecRow(grind, 35, 9);

            // Balance-sheet edits on top of the shipped data.
            ApplySheet17();
            ApplySheet18();
            ApplySheet25();
            ApplySheet26();
            ApplySheet1109();
            ApplySheet1110();
            // Sheet 1111 is applied at load only when the current sheet reaches it; with the
            // starting value 1113 it is.
            if (ServerSheet >= 1111) ApplySheet1111();
            ApplySheet1119();
            // Before any server message the 1120 edit counts as on; 1121 stays off until the sheet
            // reaches 1121.
            ApplySheet1120(!serverSheetSeen || ServerSheet >= 1120);
            ApplySheet1121(ServerSheet >= 1121);
            Debug.Log($"[RanSkillTable] {ById.Count} skills loaded.");
        }

        static bool localeHooked;

        /// <summary>
        /// Hooks the language event once per process; the handler marks the table unloaded and
        /// clears it, so the next access reparses and reapplies this overlay and every edit. Texts
        /// come from the skilltext table under keys such as SN_037_007 and SD_037_007 for 37/7;
        /// absent or empty entries leave the parsed text.
        /// </summary>
        static void ApplyLocaleOverlay()
        {
            if (!localeHooked)
            {
                localeHooked = true;
                RanLanguage.Changed += () =>
                {
                    loaded = false;
                    ById.Clear();
                };
            }

            var map = RanLocaleText.Table("skilltext");
            if (map == null) return;
            int n = 0;
            foreach (var sk in ById.Values)
            {
                string key = $"_{sk.MainId:D3}_{sk.SubId:D3}";
                if (map.TryGetValue("SN" + key, out string name) && !string.IsNullOrEmpty(name))
                {
                    sk.Name = name;
                    n++;
                }
                if (map.TryGetValue("SD" + key, out string desc) && !string.IsNullOrEmpty(desc))
                    sk.Description = desc;
            }
            // Only replaced names are counted; descriptions are not.
            Debug.Log($"[RanSkillTable] locale overlay applied to {n} skill name(s).");
        }

        /// <summary>
        /// Set at the start of EnsureLoaded and cleared by the language handler.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// Reads the JSON with JsonUtility, so the field names of the Json classes below must match
        /// the keys. A record whose main and sub id repeat an earlier one replaces it in ById.
        /// </summary>
        static void Parse(string json)
        {
            var file = UnityEngine.JsonUtility.FromJson<SkillFile>(json);
            if (file?.skills == null)
            {
                Debug.LogWarning("[RanSkillTable] skills.json did not parse - is it the file Tools/import_skills.py writes?");
                return;
            }
            // The enums block counts only when elementSlots is positive; otherwise every timing,
            // position and element default stays. Effect time indices are found by name, keeping
            // the default for any name that is not listed.
            if (file.enums != null && file.enums.elementSlots > 0)
            {
                timeTargOvr = file.enums.timeTargOvr;
                posStrike = file.enums.posStrike;
                elementArm = file.enums.elementArm;
                elementSlots = file.enums.elementSlots;
                timeFirst = IndexOfTime(file.enums.effectTime, "FIRST", timeFirst);
                timeImpact = IndexOfTime(file.enums.effectTime, "IMPACT", timeImpact);
                timePassive = IndexOfTime(file.enums.effectTime, "PASSIVE", timePassive);
            }

            int withIcon = 0;
            foreach (var s in file.skills)
            {
                if (!string.IsNullOrEmpty(s.icon)) withIcon++;
                // A record without levels gets an empty array, so At and LevelAt return null for
                // it.
                var levels = new LevelData[s.levels?.Length ?? 0];
                for (int i = 0; i < levels.Length; i++)
                {
                    var l = s.levels[i];
                    levels[i] = new LevelData
                    {
                        Delay = l.delay,
                        Life = l.life,
                        Range = l.range,
                        Targets = l.targets,
                        Value = l.value,
                        UseHp = l.useHp,
                        UseMp = l.useMp,
                        UseSp = l.useSp,
                        UseCp = l.useCp,
                        UseArrow = l.useArrow,
                        UseCharm = l.useCharm,
                        UseBullet = l.useBullet,
                        UseBattery = l.useBattery,
                        Angle = l.angle,
                        Pierce = l.pierce,
                    };
                }
                // icon wins over iconFile; only the file name without extension is kept, under
                // UI/SkillIcons. Example: a/b/Knight.png gives UI/SkillIcons/Knight, the
                // extensionless path form Resources.Load expects.
                string icon = !string.IsNullOrEmpty(s.icon) ? s.icon : s.iconFile;
                string res = null;
                if (!string.IsNullOrEmpty(icon))
                {
                    string stem = System.IO.Path.GetFileNameWithoutExtension(icon);
                    res = "UI/SkillIcons/" + stem;
                }
                var skill = new Skill
                {
                    MainId = s.mainId,
                    SubId = s.subId,
                    Key = s.name,
                    // Fall back to the record name when no display name is given.
                    Name = string.IsNullOrEmpty(s.displayName) ? s.name : s.displayName,
                    Description = s.description,
                    MaxLevel = s.maxLevel,
                    Grade = s.grade,
                    LearnView = s.learnView,
                    Role = s.role,
                    Apply = s.apply,
                    Range = s.range,
                    ImpactTarget = s.impactTarget,
                    ImpactRealm = s.impactRealm,
                    ImpactSide = s.impactSide,
                    ActionType = s.actionType,
                    BasicType = s.basicType,
                    UseLeftItem = s.useLeftItem,
                    UseRightItem = s.useRightItem,
                    HiddenWeapon = s.hiddenWeapon,
                    IconResource = res,
                    Levels = levels,
                    Element = s.element,
                    DelayForDamage = s.delayForDamage,
                    AnimType = s.animType,
                    AnimSubType = s.animSubType,
                    EffectFrame = s.effectFrame,
                    MultiTargetFrame = s.multiTargetFrame,
                    Effects = ReadEffects(s.effects),
                    Learn = ReadLearn(s),
                    Specs = ReadSpecs(s.specs),
                    SpecFlags = ReadSpecFlags(s.specs),
                    SpecNativeIds = ReadSpecIds(s.specs, false),
                    SpecLinkIds = ReadSpecIds(s.specs, true),
                    CounterAttack = ReadCounterAttack(s.counterAttack),
                    Addons = ReadAddons(s.addons),
                    StateBlow = s.stateBlow,
                    BlowLevels = ReadBlow(s.stateBlowLevels),
                };
                // The packed id holds main in the low 16 bits and sub in the high 16, the reverse
                // of Key. Example: 0x00070025 gives main 37, sub 7. uint.MaxValue and 0 mean no
                // linked skill, leaving both at -1.
                uint mt = (uint)s.multiTargetSkill;
                if (mt != uint.MaxValue && mt != 0u)
                {
                    skill.MultiTargetMain = (int)(mt & 0xffffu);
                    skill.MultiTargetSub = (int)((mt >> 16) & 0xffffu);
                }
                ById[Key(skill.MainId, skill.SubId)] = skill;
            }
            // Warns once per parse when no record names an icon at all.
            if (withIcon == 0 && file.skills.Length > 0)
                Debug.LogWarning("[RanSkillTable] no skill carries a resolved icon name - run "
                                 + "Tools/import_skill_icons.py over Resources/Data/skills.json. "
                                 + "Until then every icon whose record name differs in case from the "
                                 + "shipped art (Knight, Magic, and 333 others) is blank on device.");
        }

        /// <summary>
        /// Case-sensitive exact match; returns the name's index in the list, or the fallback when
        /// the list is null or lacks the name.
        /// </summary>
        static int IndexOfTime(string[] names, string wanted, int fallback)
        {
            if (names == null) return fallback;
            for (int i = 0; i < names.Length; i++)
                if (names[i] == wanted) return i;
            return fallback;
        }

        /// <summary>
        /// The target group with names is what marks a record as having effects at all.
        /// </summary>
        static SkillEffects ReadEffects(EffectsJson json)
        {
            if (json == null || json.target == null || json.target.names == null) return null;
            return new SkillEffects
            {
                Target = ReadGroup(json.target),
                TargetZone = ReadGroups(json.targetZone),
                TargetBody = ReadGroups(json.targetBody),
                SelfZone = ReadGroups(json.selfZone),
                SelfBody = ReadGroup(json.selfBody),
                Holdout = json.holdout,
            };
        }

        /// <summary>
        /// Builds one LearnStep per entry in order, so StepFor's rank is the entry index; returns
        /// null when the record has no steps, which also makes IsPowLine false for it.
        /// </summary>
        static LearnRule ReadLearn(SkillJson s)
        {
            if (s.learnSteps == null || s.learnSteps.Length == 0) return null;
            var steps = new LearnStep[s.learnSteps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                var j = s.learnSteps[i];
                steps[i] = new LearnStep
                {
                    Level = j.level,
                    Skp = j.skp,
                    SkillLvl = j.skillLvl,
                    Pow = j.pow,
                    Str = j.str,
                    Spi = j.spi,
                    Dex = j.dex,
                    Int = j.@int,
                    Sta = j.sta,
                };
            }
            return new LearnRule
            {
                ClassMask = s.classMask,
                Bright = s.bright,
                OnlyOneStats = s.onlyOneStats,
                UseScroll = s.learnUseScroll,
                // Rescaled off the server's retail price - see ScaledLearnMoney.
                Money = ScaledLearnMoney(s.learnMoney),
                Steps = steps,
                RequiresMain = s.requiresMain,
                RequiresSub = s.requiresSub,
            };
        }

        /// <summary>
        /// Names keeps the array JSON produced; arrays are references, so it is not copied.
        /// </summary>
        static EffectGroup ReadGroup(GroupJson json)
        {
            if (json == null) return null;
            return new EffectGroup
            {
                When = json.@when,
                Pos = json.pos,
                PosB = json.posB,
                Names = json.names,
                One = json.one,
            };
        }

        /// <summary>
        /// An absent array becomes empty; null entries inside it stay null.
        /// </summary>
        static EffectGroup[] ReadGroups(GroupJson[] json)
        {
            if (json == null) return Array.Empty<EffectGroup>();
            var result = new EffectGroup[json.Length];
            for (int i = 0; i < json.Length; i++) result[i] = ReadGroup(json[i]);
            return result;
        }

        // -- stateBlowLevels: resolved at the caster's level ---------------

        static Skill.BlowRow[] ReadBlow(BlowJson[] rows)
        {
            // An absent list gives an empty array, which makes BlowAt return the zero-rate
            // default.
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.BlowRow>();
            var result = new Skill.BlowRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                result[i] = new Skill.BlowRow
                {
                    Rate = rows[i].rate,
                    Var1 = rows[i].var1,
                    Var2 = rows[i].var2,
                };
            return result;
        }

        /// <summary>
        /// A null var becomes an empty array, so VarAt returns 0 for it; no rows means HasAddon is
        /// false.
        /// </summary>
        static Skill.AddonRow[] ReadAddons(AddonJson[] rows)
        {
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.AddonRow>();
            var result = new Skill.AddonRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                result[i] = new Skill.AddonRow { Type = rows[i].type, Var = rows[i].var ?? Array.Empty<float>() };
            return result;
        }

        /// <summary>
        /// One id array per spec row, taken from linkId or nativeId; null arrays become empty, so
        /// IdAt returns -1 for them.
        /// </summary>
        static int[][] ReadSpecIds(SpecJson[] specs, bool link)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<int[]>();
            var rows = new int[specs.Length][];
            for (int i = 0; i < specs.Length; i++)
                rows[i] = (link ? specs[i].linkId : specs[i].nativeId) ?? Array.Empty<int>();
            return rows;
        }

        /// <summary>
        /// Null specs lists inside a row become empty arrays.
        /// </summary>
        static Skill.CounterAttackRow[] ReadCounterAttack(CounterAttackJson[] rows)
        {
            if (rows == null || rows.Length == 0) return Array.Empty<Skill.CounterAttackRow>();
            var result = new Skill.CounterAttackRow[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                result[i] = new Skill.CounterAttackRow
                {
                    DamageApply = rows[i].damageApply,
                    AllApply = rows[i].allApply,
                    Specs = rows[i].specs ?? Array.Empty<int>(),
                };
            return result;
        }

        /// <summary>
        /// Row i matches spec row i from ReadSpecs; null flag arrays become empty, so SpecFlagAt
        /// returns 0.
        /// </summary>
        static int[][] ReadSpecFlags(SpecJson[] specs)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<int[]>();
            var rows = new int[specs.Length][];
            for (int i = 0; i < specs.Length; i++)
                rows[i] = specs[i].flag ?? Array.Empty<int>();
            return rows;
        }

        /// <summary>
        /// Builds the new row as a SpecJson and runs it through the normal readers, so it has the
        /// parsed shape: zero V1, V2 and flags, and -1 native and link ids for each level. The link
        /// array is cloned so the two id rows are separate arrays. All four parallel arrays grow to
        /// n + 1 with the new row at index n, and Specs is replaced rather than resized.
        /// </summary>
        static void AppendSpecRow(Skill skill, int type, int levels)
        {
            var link = new int[levels];
            for (int i = 0; i < levels; i++) link[i] = -1;
            var json = new[]
            {
                new SpecJson
                {
                    type = type,
                    v1 = new float[levels],
                    v2 = new float[levels],
                    flag = new int[levels],
                    nativeId = link,
                    linkId = (int[])link.Clone(),
                }
            };
            int n = skill.Specs?.Length ?? 0;
            var grown = new (int Type, float[] V1, float[] V2)[n + 1];
            if (n > 0) Array.Copy(skill.Specs, grown, n);
            Array.Copy(ReadSpecs(json), 0, grown, n, 1);
            skill.Specs = grown;
            skill.SpecFlags = Grow(skill.SpecFlags, n, ReadSpecFlags(json));
            skill.SpecNativeIds = Grow(skill.SpecNativeIds, n, ReadSpecIds(json, false));
            skill.SpecLinkIds = Grow(skill.SpecLinkIds, n, ReadSpecIds(json, true));
        }

        /// <summary>
        /// Copies the first n rows, padding with empty arrays where the old table is shorter or
        /// null, and puts the first added row at index n.
        /// </summary>
        static int[][] Grow(int[][] rows, int n, int[][] add)
        {
            var grown = new int[n + 1][];
            for (int i = 0; i < n; i++) grown[i] = rows != null && i < rows.Length ? rows[i] : Array.Empty<int>();
            grown[n] = add != null && add.Length > 0 ? add[0] : Array.Empty<int>();
            return grown;
        }

        /// <summary>
        /// Null V1 or V2 becomes an empty array, which SpecV1 skips.
        /// </summary>
        static (int Type, float[] V1, float[] V2)[] ReadSpecs(SpecJson[] specs)
        {
            if (specs == null || specs.Length == 0) return Array.Empty<(int, float[], float[])>();
            var list = new (int Type, float[] V1, float[] V2)[specs.Length];
            for (int i = 0; i < specs.Length; i++)
                list[i] = (specs[i].type, specs[i].v1 ?? Array.Empty<float>(), specs[i].v2 ?? Array.Empty<float>());
            return list;
        }

        /// <summary>
        /// Top level of skills.json as JsonUtility reads it.
        /// </summary>
        [Serializable]
        sealed class SkillFile
        {
            public int count;
            public EnumsJson enums;
            public SkillJson[] skills;
        }

        /// <summary>
        /// effectTime is searched by name in Parse; a non-positive elementSlots makes Parse ignore
        /// the whole block.
        /// </summary>
        [Serializable]
        sealed class EnumsJson
        {
            public string[] effectTime;
            public string[] effectPos;
            public string[] element;
            public int timeTargOvr;
            public int posStrike;
            public int elementArm;
            public int elementSlots;
        }

        /// <summary>
        /// One skill record; a key absent from the JSON leaves the field at its default.
        /// </summary>
        [Serializable]
        sealed class SkillJson
        {
            public int mainId;
            public int subId;
            public string name;
            public string displayName;
            public string description;
            public int maxLevel;
            public int grade;
            public bool learnView;
            public string role;
            public string apply;
            public int range;
            public int impactTarget;
            public int impactRealm;
            public int impactSide;
            public int actionType;
            public int basicType;
            public int useLeftItem;
            public int useRightItem;
            public bool hiddenWeapon;
            public string icon;
            public string iconFile;
            public int element;
            public float delayForDamage;
            public int animType;
            public int animSubType;
            public int effectFrame;
            public int multiTargetFrame;
            /// <summary>
            /// Starts at uint.MaxValue, the value Parse treats as no linked skill; Parse casts it
            /// to uint before splitting it.
            /// </summary>
            public long multiTargetSkill = uint.MaxValue;
            public EffectsJson effects;
            public LevelJson[] levels;
            public SpecJson[] specs;
            public AddonJson[] addons;
            public int stateBlow;
            public BlowJson[] stateBlowLevels;
            public CounterAttackJson[] counterAttack;
            public int classMask;
            public int bright;
            /// <summary>
            /// Copied into LearnRule.RequiresMain and RequiresSub by ReadLearn.
            /// </summary>
            public int requiresMain;
            public int requiresSub;
            public bool onlyOneStats;
            public bool learnUseScroll;
            /// <summary>
            /// Retail price, rescaled by ScaledLearnMoney in ReadLearn.
            /// </summary>
            public int learnMoney;
            public LearnStepJson[] learnSteps;
        }

        [Serializable]
        sealed class LearnStepJson
        {
            public int level;
            public int skp;
            public int skillLvl;
            public int reqMoney;
            public int pow;
            public int str;
            public int spi;
            public int dex;
            public int sta;
            public int @int;
        }

        [Serializable]
        sealed class EffectsJson
        {
            public GroupJson target;
            public GroupJson[] targetZone;
            public GroupJson[] targetBody;
            public GroupJson[] selfZone;
            public GroupJson selfBody;
            public string holdout;
        }

        [Serializable]
        sealed class GroupJson
        {
            public int when;
            public int pos;
            public int posB;
            public string[] names;
            public bool one;
        }

        /// <summary>
        /// Each array is indexed by zero-based level; row order here is the row order of all four
        /// spec tables on Skill.
        /// </summary>
        [Serializable]
        sealed class SpecJson
        {
            public int type;
            public float[] v1;
            public int[] flag;
            public int[] nativeId;
            public int[] linkId;
            public float[] v2;
        }

        [Serializable]
        sealed class AddonJson
        {
            public int type;
            public float[] var;
        }

        [Serializable]
        sealed class BlowJson
        {
            public float rate;
            public float var1;
            public float var2;
        }

        [Serializable]
        sealed class CounterAttackJson
        {
            public bool damageApply;
            public bool allApply;
            public int[] specs;
        }

        /// <summary>
        /// Copied field for field into LevelData by Parse.
        /// </summary>
        [Serializable]
        sealed class LevelJson
        {
            public float delay;
            public float life;
            public int range;
            public int targets;
            public float value;
            public int useHp;
            public int useMp;
            public int useSp;
            public int useCp;
            public int useArrow;
            public int useCharm;
            public int useBullet;
            public int useBattery;
            public int angle;
            public int pierce;
        }
    }
}
