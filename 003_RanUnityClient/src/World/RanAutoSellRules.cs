using System;
using System.Collections.Generic;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Which bag items auto-sell is allowed to touch, and by what rule.
    ///
    /// This is the single client-side gate for both the bot's sweep and the manual
    /// "Sell now" button.
    /// </summary>
    public static class RanAutoSellRules
    {
        // WEAR_SLOT_TYPE: the weapon slot.
        const int SuitHandheld    = 5;
        // The cloak/wings/magatama/tarot slot.
        const int SuitAccessories = 21;
        // Trade flag: the item may be sold.
        const int TradeSale       = 1;
        // Item types: 26 is quest items, 7 charms.
        const int TypeQItem       = 26;
        const int TypeCharm       = 7;
        // Main id of the mixing powders.
        const int PowderMainId    = 16;

        /// <summary>
        /// The name of a random option type.
        /// </summary>
        public static string OptionName(int type) => RanGameWord.Get("ITEM_RANDOM_OPTION", type);

        /// <summary>'%' for the percentages, '' for whole numbers (RanRandomOptType.FORMAT_INT).</summary>
        public static string OptionUnit(int type)
            => RanRandomOptType.IsInteger(type) ? string.Empty : "%";

        /// <summary>
        /// The value a random option rolled, in the unit the game prints with it. False when the
        /// item does not carry that option.
        /// </summary>
        public static bool TryOptionValue(GameSession.OwnedItem owned, int type, out float shown)
        {
            shown = 0f;
            var options = owned.Options;
            if (options == null) return false;
            // Only types 1 to 120 are looked up.
            if (type <= 0 || type >= 121) return false;

            for (int i = 0; i < options.Length; i++)
                if (options[i].Type == type)
                {
                    // The stored value is read and then scaled into the unit printed with it;
                    // Wanted.MinValue is compared against this shown value.
                    shown = RanRandomOptType.Read(type, options[i].Value)
                         *  RanItemScales.RandomOpt(type);
                    return true;
                }
            return false;
        }

        // MARK: - Grouping by KIND, not by what the item table folds together

        /// <summary>A wearable of type 0 in the weapon slot.</summary>
        public static bool IsWeapon(RanItemTable.Item def)
            => def != null && def.IsWearable && def.TypeId == 0
            && def.SuitSlot == SuitHandheld;

        /// <summary>Mixing powder: SubIds 3 and 4.</summary>
        public static bool IsPowder(RanItemTable.Item def)
            => def != null && def.MainId == PowderMainId
            && (def.SubId == 3 || def.SubId == 4);

        /// <summary>
        /// Order matters: powder before everything, the accessory slot before weapons, weapons
        /// before other wearables, so each item lands in exactly one group.
        /// </summary>
        public static Group GroupOf(RanItemTable.Item def)
        {
            if (def == null) return Group.Other;
            if (IsPowder(def)) return Group.Powder;
            if (def.IsWearable && def.SuitSlot == SuitAccessories) return Group.Tarot;
            if (IsWeapon(def)) return Group.Weapon;
            if (def.IsWearable) return Group.Equipment;
            if (def.IsDrug) return Group.Potion;
            if (def.IsGrindingStone) return Group.Stone;
            if (def.IsBox || def.IsRandomBox || def.IsSelectBox || def.IsLockBox
                || def.IsLockBoxKey || def.IsWrapper || def.IsWrappedBox) return Group.Box;
            if (def.IsStorageCard || def.IsInvenCard || def.IsPetCard || def.IsTeleportCard
                || def.IsTaxiCard || def.IsHairCard || def.IsHairStyleCard || def.IsHairColorCard
                || def.IsFaceStyleCard || def.IsRenameCard || def.IsGenderCard
                || def.IsSchoolCard || def.IsGarbageCard
                || def.IsPMarketSearchCard || def.IsPostBoxCard) return Group.Card;
            return Group.Other;
        }

        static bool GroupAllowed(Group group, Settings s)
        {
            switch (group)
            {
                // Plain equipment is always allowed here; only grade, level and wanted options
                // keep it.
                case Group.Equipment: return true;
                case Group.Potion:    return s.SellPotions;
                case Group.Stone:     return s.SellStones;
                case Group.Box:       return s.SellBoxes;
                case Group.Card:      return s.SellCards;
                case Group.Tarot:     return s.SellTarot;
                case Group.Powder:    return s.SellPowder;
                case Group.Weapon:    return s.SellWeapons;
                default:              return s.SellOther;
            }
        }

        /// <summary>Why each row was kept or sold, for the list and the sale report.</summary>
        public static string ReasonWord(Reason why)
        {
            switch (why)
            {
                case Reason.NoRuleMatched:  return Tr.T("ไม่เข้าเงื่อนไขที่เก็บไว้");
                case Reason.KeepWorn:       return Tr.T("สวมใส่อยู่");
                case Reason.KeepEmpty:      return Tr.T("ไม่มีของ");
                case Reason.KeepLocked:     return Tr.T("ล็อกอยู่");
                case Reason.KeepWrapped:    return Tr.T("ห่อของขวัญอยู่");
                case Reason.KeepUnknown:    return Tr.T("ไม่รู้จักไอเทมนี้");
                case Reason.KeepQuestItem:  return Tr.T("ของเควส");
                case Reason.KeepCharm:      return Tr.T("เครื่องราง");
                case Reason.KeepNoSaleFlag: return Tr.T("ขายไม่ได้");
                case Reason.KeepWorthless:  return Tr.T("ราคาขาย 0");
                case Reason.KeepBotSupply:  return Tr.T("ยาที่บอทใช้");
                case Reason.KeepGraded:     return Tr.T("มีตีบวก");
                case Reason.KeepItemLevel:  return Tr.T("เลเวลสูงพอ");
                case Reason.KeepWantedOption: return Tr.T("มีออปชันที่ต้องการ");
                case Reason.KeepGroupOff:   return Tr.T("ไม่ใช่อุปกรณ์");
                case Reason.KeepWeaponOff:  return Tr.T("อาวุธ (ปิดขายอาวุธไว้)");
                case Reason.KeepPermFashion: return Tr.T("แฟชั่นถาวร");
                default:                    return Tr.T("เก็บไว้");
            }
        }

        /// <summary>
        /// Why a row is kept. The UI shows this so "Sell now" never looks like it ignored a
        /// checkbox: an option value you asked for is kept, and the reason says which one.
        /// </summary>
        public static bool ShouldSell(GameSession.OwnedItem owned, RanItemTable.Item def, Settings settings, out Reason why)
        {
            // why is set on every path. Checks run in this order: the row's own state, hard
            // protections, bot supplies, group, then the player's keep-rules.
            if (owned.Slot >= 0)    { why = Reason.KeepWorn;      return false; }   // equipped
            if (owned.Count <= 0)   { why = Reason.KeepEmpty;     return false; }
            if (owned.Locked)       { why = Reason.KeepLocked;    return false; }
            if (owned.IsWrapped)    { why = Reason.KeepWrapped;   return false; }
            if (def == null)        { why = Reason.KeepUnknown;   return false; }
            if (settings == null)   { why = Reason.KeepUnknown;   return false; }

            // Hard protections first, no settings can override these. Quest items, charms and
            // anything flagged non-sellable never reach the server at all.
            if (def.TypeId == TypeQItem)      { why = Reason.KeepQuestItem;  return false; }
            if (def.TypeId == TypeCharm)      { why = Reason.KeepCharm;      return false; }
            // Permanent fashion items are never sold.
            if (RanItemTable.IsPermanentTopupFashion(owned.MainId, owned.SubId))
                              { why = Reason.KeepPermFashion; return false; }
            // Bit 1 of TradeFlags has to be set for the item to be offered.
            if ((def.TradeFlags & TradeSale) == 0) { why = Reason.KeepNoSaleFlag; return false; }
            if (def.SellPrice <= 0) { why = Reason.KeepWorthless;  return false; }

            // The bot's own consumables.
            if (IsSupply(owned.MainId, owned.SubId, settings)) { why = Reason.KeepBotSupply; return false; }

            var group = GroupOf(def);
            if (!GroupAllowed(group, settings))
            {
                // Weapons get their own reason, so the list can say the weapon checkbox is off.
                why = group == Group.Weapon ? Reason.KeepWeaponOff : Reason.KeepGroupOff;
                return false;
            }

            // Something someone worked for is not junk, whatever group it is in.

            if (RanItemCustom.GetGrade(owned, 0, def) > 0) { why = Reason.KeepGraded; return false; }

            // 0 turns the level rule off. Example: KeepLevelMin 50 keeps a level 50 item and sells
            // a level 49 one.
            if (settings.KeepLevelMin > 0 && def.Level >= settings.KeepLevelMin)
            { why = Reason.KeepItemLevel; return false; }

            // Any single wanted option at or above its minimum keeps the item. Example: a shown
            // 12.5 against MinValue 12 keeps it.
            foreach (var w in settings.Wanted)
                if (TryOptionValue(owned, w.Type, out float v) && v >= w.MinValue)
                { why = Reason.KeepWantedOption; return false; }

            // NoRuleMatched is the only reason returned with true.
            why = Reason.NoRuleMatched;
            return true;
        }

        static bool IsSupply(int mid, int sid, Settings s)
        {
            var list = s.Supplies;
            if (list == null) return false;
            // Entries whose two ids are both 0 never match.
            for (int i = 0; i < list.Length; i++)
                if (list[i].Item1 != 0 || list[i].Item2 != 0)
                    if (list[i].Item1 == mid && list[i].Item2 == sid) return true;
            return false;
        }

        /// <summary>The item's random options, as the game shows them.</summary>
        public static string DescribeOptions(GameSession.OwnedItem owned)
        {
            var options = owned.Options;
            if (options == null) return string.Empty;
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < options.Length; i++)
            {
                int type = options[i].Type;
                // The same 1 to 120 range as TryOptionValue.
                if (type <= 0 || type >= 121) continue;
                // The same way the game shows it: the scaled value at up to two decimals, with
                // the unit after it.
                if (!TryOptionValue(owned, type, out float shown)) continue;
                // Options that show as 0 are left out of the text.
                if (shown == 0) continue;
                parts.Add(OptionName(type) + " " + RanTextFormat.CutZero(shown, 2) + OptionUnit(type));
            }
            // Parts are separated by two spaces; an item with no shown options gives an empty
            // string.
            return parts.Count == 0 ? string.Empty : string.Join("  ", parts);
        }

        // MARK: - Option names

        /// <summary>
        /// Random option type ids (see <see cref="RanRandomOptType"/>), in the order the option
        /// dialogue lists them.
        /// </summary>
        public static readonly int[] Catalogue =
        {
            1, 2, 3, 4,
            5, 6, 7, 8,
            11, 12, 13,
            15, 16,
            18, 19, 20, 21, 22,
            23, 24, 25, 27, 28, 29, 30, 31, 32, 33,
            59, 60, 61, 62, 63,
            64, 65, 66, 67, 68, 69, 70, 71, 72, 73,
            109, 110, 111, 112, 113, 114, 115, 116, 117, 118, 119,
            120,
        };

        // MARK: - Settings

        /// <summary>One keep-rule. MinValue is in the unit the option is shown in.</summary>
        public readonly struct Wanted
        {
            public readonly int Type;
            /// <summary>
            /// A whole number, compared against the float value the option shows.
            /// </summary>
            public readonly int MinValue;
            public Wanted(int type, int minValue) { Type = type; MinValue = minValue; }
        }

        /// <summary>
        /// What to sell. Plain fields, no MonoBehaviour: this object is built from the bot
        /// settings at the moment of a sweep.
        /// </summary>
        public sealed class Settings
        {
            public int KeepLevelMin;
            /// <summary>
            /// An empty list keeps nothing because of its options.
            /// </summary>
            public readonly List<Wanted> Wanted = new List<Wanted>();
            /// <summary>
            /// Starts as an empty array rather than null, though IsSupply also accepts null.
            /// </summary>
            public (int Mid, int Sid)[] Supplies = new (int, int)[0];

            public bool SellPotions;
            public bool SellStones;
            public bool SellBoxes;
            public bool SellCards;
            public bool SellOther;
            /// <summary>Cloak / wings / magatama / tarot: sold only when asked for.</summary>
            public bool SellTarot;
            /// <summary>Mixing powder: a consumable, sold on its own checkbox rather than with
            /// the potions.</summary>
            public bool SellPowder;
            /// <summary>Every weapon, refined or not. Off unless the player asked for it.</summary>
            public bool SellWeapons;
        }

        public enum Group { Equipment, Potion, Stone, Box, Card, Other, Tarot, Powder, Weapon }

        public enum Reason
        {
            NoRuleMatched = 0,
            KeepWorn,
            KeepEmpty,
            KeepLocked,
            KeepWrapped,
            KeepUnknown,
            KeepQuestItem,
            KeepCharm,
            KeepNoSaleFlag,
            KeepWorthless,
            KeepBotSupply,
            KeepGraded,
            KeepItemLevel,
            KeepWantedOption,
            KeepGroupOff,
            KeepWeaponOff,
            /// <summary>A permanent fashion item.</summary>
            KeepPermFashion,
        }
    }
}
