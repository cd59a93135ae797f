/*
 * Decides whether a skill may be cast with the weapons in each hand. Check compares the skill's
 * left and right requirements with the attack types of the held items. Before that, ConvertItemAtt
 * turns a generic STR/DEX/SPI weapon into the item type of the character's class. CheckSkillItem
 * holds, for each skill attack type, the list of items it accepts. CheckLocal reads both hand
 * slots through WornAtt and the session's class, then lets the Tricker and ninja cross-buff rules
 * overrule a failure. RefusalMessage and AttackName build the text shown when a cast is refused.
 */
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    public static class RanSkillWeaponRule
    {
        /// <summary>
        /// Skill attack types are the requirement a skill sets for each hand. They are numbered
        /// apart from the Item values below, so one weapon carries two numbers, for example
        /// SkillDagger 4 against ItemDagger 3. SkillSwordSaber, SkillGun and SkillRifle have no
        /// item of their own, and SkillNoCare means the hand is not checked at all.
        /// </summary>
        public const int SkillNothing = 0;
        public const int SkillSword = 1;
        public const int SkillSaber = 2;
        public const int SkillSwordSaber = 3;
        public const int SkillDagger = 4;
        public const int SkillSpear = 5;
        public const int SkillStick = 6;
        public const int SkillGwon = 7;
        public const int SkillBow = 8;
        public const int SkillThrow = 9;
        public const int SkillPistol = 10;
        public const int SkillRailgun = 11;
        public const int SkillPortalgun = 12;
        public const int SkillGun = 13;
        public const int SkillRifle = 14;
        public const int SkillSide = 15;
        public const int SkillDualSpear = 16;
        public const int SkillThrowingKnife = 17;
        public const int SkillExtremeGlove = 18;
        public const int SkillTrickStick = 19;
        public const int SkillTrickBox = 20;
        public const int SkillTrickWhip = 21;
        public const int SkillActorShield = 22;
        public const int SkillActorHammer = 23;
        public const int SkillActorUmbrella = 24;
        public const int SkillNoCare = 25;

        /// <summary>
        /// Item attack types as held. ItemWeaponStr, ItemWeaponDex and ItemWeaponSpi are generic
        /// weapons that ConvertItemAtt resolves for each class family.
        /// </summary>
        public const int ItemNothing = 0;
        public const int ItemSword = 1;
        public const int ItemSaber = 2;
        public const int ItemDagger = 3;
        public const int ItemSpear = 4;
        public const int ItemStick = 5;
        public const int ItemGwon = 6;
        public const int ItemBow = 7;
        public const int ItemThrow = 8;
        public const int ItemPistol = 9;
        public const int ItemRailgun = 10;
        public const int ItemPortalgun = 11;
        public const int ItemSide = 12;
        public const int ItemDualSpear = 13;
        public const int ItemThrowingKnife = 14;
        public const int ItemExtremeGlove = 15;
        public const int ItemTrickStick = 16;
        public const int ItemTrickBox = 17;
        public const int ItemTrickWhip = 18;
        public const int ItemActorShield = 19;
        public const int ItemActorHammer = 20;
        public const int ItemActorUmbrella = 21;
        public const int ItemWeaponStr = 22;
        public const int ItemWeaponDex = 23;
        public const int ItemWeaponSpi = 24;

        /// <summary>
        /// Class indices; the male and female of one family are not adjacent, and Family pairs them
        /// up. HandEmpty is not a class but the attack type WornAtt reports for an empty hand,
        /// which keeps it outside the 0..24 item range.
        /// </summary>
        public const int HandEmpty = -1;
        public const int Fighter_M = 0;
        public const int Arms_M = 1;
        public const int Archer_W = 2;
        public const int Spirit_W = 3;
        public const int Extreme_M = 4;
        public const int Extreme_W = 5;
        public const int Fighter_W = 6;
        public const int Arms_W = 7;
        public const int Archer_M = 8;
        public const int Spirit_M = 9;
        public const int Scientist_M = 10;
        public const int Scientist_W = 11;
        public const int Assassin_M = 12;
        public const int Assassin_W = 13;
        public const int Tricker_M = 14;
        public const int Tricker_W = 15;
        public const int Etc_M = 16;
        public const int Etc_W = 17;
        public const int Actor_M = 18;
        public const int Actor_W = 19;

        /// <summary>
        /// None means the check passed; Left or Right names the hand that failed.
        /// </summary>
        public enum Hand
        {
            None,
            Left,
            Right,
        }

        // The item type a STR/DEX/SPI weapon stands for, by class family:
        // Fighter, Arms, Archer, Spirit, Extreme, Scientist, Assassin,
        // Tricker, Etc, Actor.
        static readonly int[] Str = { 6, 2, 7, 4, 15, 10, 12, 18, 0, 20 };
        static readonly int[] Dex = { 6, 1, 7, 4, 15, 9, 13, 17, 0, 19 };
        static readonly int[] Spi = { 6, 1, 7, 4, 15, 11, 14, 16, 0, 21 };

        /// <summary>
        /// Maps each of the twenty class indices to its family, which is the column read from Str,
        /// Dex and Spi. Any other value gives -1.
        /// </summary>
        static int Family(int classIndex)
        {
            switch (classIndex)
            {
                case Fighter_M: case Fighter_W: return 0;
                case Arms_M: case Arms_W: return 1;
                case Archer_W: case Archer_M: return 2;
                case Spirit_W: case Spirit_M: return 3;
                case Extreme_M: case Extreme_W: return 4;
                case Scientist_M: case Scientist_W: return 5;
                case Assassin_M: case Assassin_W: return 6;
                case Tricker_M: case Tricker_W: return 7;
                case Etc_M: case Etc_W: return 8;
                case Actor_M: case Actor_W: return 9;
                default: return -1;
            }
        }

        /// <summary>
        /// Unknown classes and non-generic items pass through unchanged, so the result differs from
        /// itemAtt only when itemAtt is 22, 23 or 24.
        /// </summary>
        public static int ConvertItemAtt(int itemAtt, int classIndex)
        {
            int family = Family(classIndex);
            if (family < 0)
                return itemAtt;
            switch (itemAtt)
            {
                // Example: an Arms_W character (7) holding ItemWeaponStr gets family 1 and Str[1]
                // = 2, ItemSaber. The same character holding ItemWeaponDex gets Dex[1] = 1,
                // ItemSword. For the Etc family every generic weapon becomes ItemNothing.
                case ItemWeaponStr: return Str[family];
                case ItemWeaponDex: return Dex[family];
                case ItemWeaponSpi: return Spi[family];
                default: return itemAtt;
            }
        }

        /// <summary>
        /// Within Check, the item has already been through ConvertItemAtt, so the generic-weapon
        /// cases here match only when the class was unknown. SkillNoCare and any value outside the
        /// list fall to the default and fail, which is why callers test SkillNoCare first.
        /// </summary>
        public static bool CheckSkillItem(int skillAtt, int itemAtt, bool hiddenWeapon)
        {
            // A skill with hiddenWeapon set accepts an extreme glove for every requirement,
            // SkillNothing included.
            if (itemAtt == ItemExtremeGlove && hiddenWeapon)
                return true;

            switch (skillAtt)
            {
                case SkillNothing:
                    return itemAtt == ItemNothing;
                case SkillSword:
                    return itemAtt == ItemSword || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillSaber:
                    return itemAtt == ItemSaber || itemAtt == ItemWeaponStr;
                case SkillSwordSaber:
                    return itemAtt == ItemSword || itemAtt == ItemSaber
                        || itemAtt == ItemWeaponStr || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillDagger:
                    return itemAtt == ItemDagger;
                case SkillSpear:
                    return itemAtt == ItemSpear || itemAtt == ItemWeaponStr
                        || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillStick:
                    return itemAtt == ItemStick;
                case SkillGwon:
                    return itemAtt == ItemGwon || itemAtt == ItemWeaponStr
                        || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillBow:
                    return itemAtt == ItemBow || itemAtt == ItemWeaponStr
                        || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillThrow:
                    return itemAtt == ItemThrow;
                case SkillPistol:
                    return itemAtt == ItemPistol || itemAtt == ItemWeaponDex;
                case SkillRailgun:
                    return itemAtt == ItemRailgun || itemAtt == ItemWeaponStr;
                case SkillPortalgun:
                    return itemAtt == ItemPortalgun || itemAtt == ItemWeaponSpi;
                // Example: a pistol, railgun or portal gun each satisfies SkillGun, while
                // SkillRifle accepts the railgun and portal gun but not the pistol.
                case SkillGun:
                    return itemAtt == ItemPistol || itemAtt == ItemRailgun
                        || itemAtt == ItemPortalgun || itemAtt == ItemWeaponStr
                        || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillRifle:
                    return itemAtt == ItemRailgun || itemAtt == ItemPortalgun
                        || itemAtt == ItemWeaponStr || itemAtt == ItemWeaponSpi;
                case SkillSide:
                    return itemAtt == ItemSide || itemAtt == ItemWeaponStr;
                case SkillDualSpear:
                    return itemAtt == ItemDualSpear || itemAtt == ItemWeaponDex;
                case SkillThrowingKnife:
                    return itemAtt == ItemThrowingKnife || itemAtt == ItemWeaponSpi;
                case SkillExtremeGlove:
                    return itemAtt == ItemExtremeGlove || itemAtt == ItemWeaponStr
                        || itemAtt == ItemWeaponDex || itemAtt == ItemWeaponSpi;
                case SkillTrickStick:
                    return itemAtt == ItemTrickStick || itemAtt == ItemWeaponSpi;
                case SkillTrickBox:
                    return itemAtt == ItemTrickBox || itemAtt == ItemWeaponDex;
                case SkillTrickWhip:
                    return itemAtt == ItemTrickWhip || itemAtt == ItemWeaponStr;
                case SkillActorShield:
                    return itemAtt == ItemActorShield || itemAtt == ItemWeaponDex;
                case SkillActorHammer:
                    return itemAtt == ItemActorHammer || itemAtt == ItemWeaponStr;
                case SkillActorUmbrella:
                    return itemAtt == ItemActorUmbrella || itemAtt == ItemWeaponSpi;
                default:
                    return false;
            }
        }

        // 0 = usable; otherwise the first hand that fails the check.
        public static Hand Check(int useLeftItem, int useRightItem, bool hiddenWeapon,
            int leftAtt, int rightAtt, int classIndex)
        {
            // Left is checked first, so when both hands fail Left is reported. An empty hand fails
            // any requirement other than SkillNoCare and SkillNothing.
            if (useLeftItem != SkillNoCare)
            {
                // This test comes before conversion, because HandEmpty (-1) is not an item type
                // and ConvertItemAtt would pass it through unchanged.
                if (leftAtt == HandEmpty && useLeftItem != SkillNothing)
                    return Hand.Left;
                // An empty hand gets here only when the skill asks for SkillNothing. It is checked
                // as ItemNothing, which always passes. A held item against SkillNothing fails
                // unless it is an extreme glove on a hidden-weapon skill.
                int item = ConvertItemAtt(leftAtt == HandEmpty ? ItemNothing : leftAtt, classIndex);
                if (!CheckSkillItem(useLeftItem, item, hiddenWeapon))
                    return Hand.Left;
            }
            // The right hand is reached only when the left hand passed or was not checked.
            if (useRightItem != SkillNoCare)
            {
                if (rightAtt == HandEmpty && useRightItem != SkillNothing)
                    return Hand.Right;
                int item = ConvertItemAtt(rightAtt == HandEmpty ? ItemNothing : rightAtt, classIndex);
                if (!CheckSkillItem(useRightItem, item, hiddenWeapon))
                    return Hand.Right;
            }
            return Hand.None;
        }

        // The attack type of the item held in one hand slot, only while
        // the item still stands at that slot with a count above zero.
        // HandEmpty when nothing stands there.
        public static int WornAtt(int slot)
        {
            // CheckLocal passes 5 for the right hand and 6 for the left.
            GameSession.OwnedItem worn = GameSession.HeldAt(slot);
            if (worn.Slot != GameSession.HandSlot(slot) || worn.Count <= 0)
                return HandEmpty;
            // Falls back to the item's base entries when the exact sub id
            // is not in the table.
            RanItemTable.Item item = RanItemTable.Get(worn.MainId, worn.SubId)
                                  ?? RanItemTable.Get(worn.MainId, 1)
                                  ?? RanItemTable.Get(worn.MainId, 0);
            // An item that is in the table under none of the three ids counts as an empty hand.
            return item != null ? item.AttackType : HandEmpty;
        }

        // The check against what the character actually holds right
        // now. None when the skill needs nothing, the needed item
        // stands, or nothing is known yet. A failure reported before
        // the inventory arrives is not a fact about the hand and must
        // not be trusted.
        public static Hand CheckLocal(RanSkillTable.Skill skill)
        {
            if (skill == null)
                return Hand.None;
            if (!GameSession.ItemsReceived)
                return Hand.None;
            // The right hand's type is kept in a variable because both cross-buff rules below test
            // it again; the left hand's type is only needed by Check.
            int rightAtt = WornAtt(5);
            Hand result = Check(skill.UseLeftItem, skill.UseRightItem,
                skill.HiddenWeapon, WornAtt(6),
                rightAtt, GameSession.ClassIndex);
            // The cross-buff rules run only after Check has failed, and they can only turn that
            // failure into success. A skill counts as a buff here when its ActionType equals 1.
            if (result != Hand.None && TrickerCrossBuff(skill.ActionType == 1,
                    skill.UseLeftItem, skill.UseRightItem, rightAtt, GameSession.ClassIndex))
                return Hand.None;
            if (result != Hand.None && NinjaCrossBuff(skill.MainId, skill.SubId,
                    skill.UseLeftItem, skill.UseRightItem, rightAtt, GameSession.ClassIndex))
                return Hand.None;
            return result;
        }

        /// <summary>
        /// Lets a Tricker cast a buff that asks for a trick box or trick whip in the right hand
        /// while holding either of the two. The left requirement must be SkillNoCare and the right
        /// hand must not be empty. Example: a Tricker_M holding ItemWeaponStr converts to Str[7] =
        /// 18, ItemTrickWhip, so a buff asking for SkillTrickBox fails in Check but passes here.
        /// </summary>
        public static bool TrickerCrossBuff(bool isBuff, int useLeftItem, int useRightItem,
            int rightAtt, int classIndex)
        {
            if (!isBuff || ((classIndex != Tricker_M && classIndex != Tricker_W)
                || useLeftItem != SkillNoCare))
                return false;
            if (useRightItem != SkillTrickBox && useRightItem != SkillTrickWhip)
                return false;
            // A rightAtt below zero is HandEmpty.
            if (rightAtt < 0)
                return false;
            int att = ConvertItemAtt(rightAtt, classIndex);
            return CheckSkillItem(SkillTrickBox, att, false)
                || CheckSkillItem(SkillTrickWhip, att, false);
        }

        /// <summary>
        /// Applies to an Assassin casting the skill IsNinjaAllLineBuff names, with SkillNoCare on
        /// the left and something in the right hand. It accepts a right requirement of 15, 16 or 17
        /// and checks the held item against those values as skill types: SkillSide, SkillDualSpear
        /// and SkillThrowingKnife. Example: an Assassin_W holding ItemWeaponDex converts to Dex[6]
        /// = 13, ItemDualSpear. That fails a SkillSide requirement in Check but meets 16 here.
        /// </summary>
        public static bool NinjaCrossBuff(int mainId, int subId, int useLeftItem,
            int useRightItem, int rightAtt, int classIndex)
        {
            if ((classIndex != Assassin_M && classIndex != Assassin_W)
                || !IsNinjaAllLineBuff(mainId, subId))
                return false;
            if (useLeftItem != SkillNoCare || rightAtt < 0)
                return false;
            if (useRightItem != ItemExtremeGlove && useRightItem != ItemTrickStick
                && useRightItem != ItemTrickBox)
                return false;
            int att = ConvertItemAtt(rightAtt, classIndex);
            return CheckSkillItem(ItemExtremeGlove, att, false)
                || CheckSkillItem(ItemTrickStick, att, false)
                || CheckSkillItem(ItemTrickBox, att, false);
        }

        /// <summary>
        /// Both NinjaCrossBuff and RefusalMessage key on this one id pair.
        /// </summary>
        public static bool IsNinjaAllLineBuff(int mainId, int subId)
        {
            return mainId == 44 && subId == 4;
        }

        // Why a known skill will not cast.
        public static string RefusalMessage(RanSkillTable.Skill skill)
        {
            if (skill == null)
                return RanGameText.Get("SKILL_NOTITEM");
            // Each side counts as required unless it is SkillNoCare. Whether one, both or neither
            // side is required picks the two-hand, one-hand or generic text.
            bool left = skill.UseLeftItem != SkillNoCare;
            bool right = skill.UseRightItem != SkillNoCare;
            // Both names are substituted even when one is empty, since this branch has no fallback
            // for a missing name.
            if (left && right)
                return RanGameText.Get("SKILL_NOTITEM_2")
                    .Replace("%1%", AttackName(skill.UseLeftItem))
                    .Replace("%2%", AttackName(skill.UseRightItem));
            if (left || right)
            {
                string name = AttackName(left ? skill.UseLeftItem : skill.UseRightItem);
                // This buff accepts any of the three lines: name all three
                // rather than the one the skill lists.
                if (!left && IsNinjaAllLineBuff(skill.MainId, skill.SubId))
                    name = AttackName(SkillSide) + "/" + AttackName(SkillDualSpear)
                        + "/" + AttackName(SkillThrowingKnife);
                // Reached only with a single required side whose name is missing from SKILLATTACK.
                // The joined ninja names always contain slashes, so that case never lands here.
                if (string.IsNullOrEmpty(name))
                    return RanGameText.Get("SKILL_NOTITEM");
                return RanGameText.Get("SKILL_NOTITEM_1").Replace("%1%", name);
            }
            return RanGameText.Get("SKILL_NOTITEM");
        }

        // The SKILLATTACK name of an attack type, or empty when unknown.
        public static string AttackName(int skillAtt)
        {
            // A missing entry becomes empty, so callers can test the result with IsNullOrEmpty.
            string name = RanComment.GetOrNull("SKILLATTACK", skillAtt);
            return name == null ? string.Empty : name;
        }
    }
}
