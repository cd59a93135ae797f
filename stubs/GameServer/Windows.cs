// Stand-in for the game server (not the real server): the answers the HUD's windows read - NPC shop stock, buying and selling, grinding, name, look and class cards, select boxes, the event dungeon hub and the remodel machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint NpcShopReq = 9137;
        public const uint NpcShopStock = 9138;
        public const uint BuyFromNpc = 9139;
        public const uint SaleToNpc = 9140;
        public const uint NpcShopFb = 9141;
        public const uint GrindItem = 9165;
        public const uint GrindItemFb = 9166;
        public const uint PetRename = 9396;
        public const uint PetRenameFb = 9397;
        public const uint OpenSelectBox = 9503;
        public const uint LookChange = 9510;
        public const uint LookChangeFb = 9511;
        public const uint RenameReq = 9513;
        public const uint RenameFb = 9514;
        public const uint GenderChange = 9515;
        public const uint GenderChangeFb = 9516;
        public const uint ClassChange = 9526;
        public const uint ClassChangeFb = 9527;
        public const uint RemodelOpen = 9750;
        public const uint RemodelInfo = 9751;
        public const uint RemodelTry = 9752;
        public const uint RemodelDecide = 9753;
        public const uint EventDunListReq = 9835;
        public const uint EventDunListAc = 9836;
        public const uint EventDunEnterReq = 9837;
        public const uint EventDunEnterFb = 9838;
    }

    public sealed partial class Item
    {
        /// <summary>Attack and defence grade, raised by grinding.</summary>
        public int GradeDamage, GradeDefense;
    }

    public sealed partial class Server
    {
        /// <summary>One row of the client's item table (Resources/Data/items.json), as the windows' answers and the bag's actions need it.</summary>
        private sealed class ItemDef
        {
            public int Mid, Sid, TypeId, SuitSlot = -1, PileMax = 1, ReqLevelMin, CureVolume, AttackType, VehicleType, DamageMin, DamageMax;
            /// <summary>Where a teleport card goes, the skill a skill book teaches, the fact a question item gives (ItemUse.cs).</summary>
            public int MoveMap, SkillMid, SkillSid, Question;
            public bool Hp, Mp, Fashion, Wrappable;
            public long SellPrice, TimeLimitSec;
            public string Name, Type;
            public List<(int Mid, int Sid, int Count)> Box = new List<(int, int, int)>();
            public List<(int Mid, int Sid, int Count)> RandomBox = new List<(int, int, int)>();
        }

        private static Dictionary<(int, int), ItemDef> itemDefs;

        /// <summary>An NPC buys back at the table's sell price and sells at twice it.</summary>
        private const int BuyMultiple = 2;
        private const int MaxGrade = 15;
        private const long GrindFee = 0;

        private static Dictionary<(int, int), ItemDef> ItemDefs
        {
            get
            {
                if (itemDefs != null) return itemDefs;
                var defs = new Dictionary<(int, int), ItemDef>();
                string path = FindDataFile("items.json");
                if (path != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (JsonElement e in doc.RootElement.GetProperty("items").EnumerateArray())
                    {
                        var d = new ItemDef
                        {
                            Mid = Int(e, "mainId"), Sid = Int(e, "subId"), TypeId = Int(e, "typeId"),
                            SuitSlot = e.TryGetProperty("suitSlot", out JsonElement slot) ? slot.GetInt32() : -1,
                            PileMax = Math.Max(1, Int(e, "pileMax")),
                            ReqLevelMin = Int(e, "reqLevelMin"), CureVolume = Int(e, "cureVolume"), AttackType = Int(e, "attackType"),
                            VehicleType = Int(e, "vehicleType"), DamageMin = Int(e, "damageMin"), DamageMax = Int(e, "damageMax"),
                            MoveMap = Int(e, "moveMap"), SkillMid = Int(e, "skillMainId"), SkillSid = Int(e, "skillSubId"), Question = Int(e, "question"),
                            Hp = Flag(e, "hp"), Mp = Flag(e, "mp"), Fashion = Flag(e, "fashion"), Wrappable = Flag(e, "boxWrappable"),
                            TimeLimitSec = Flag(e, "timeLimit") && e.TryGetProperty("timeLimitSec", out JsonElement t) ? t.GetInt64() : 0,
                            SellPrice = e.TryGetProperty("sellPrice", out JsonElement price) ? price.GetInt64() : 0,
                            Name = e.TryGetProperty("name", out JsonElement name) ? name.GetString() : string.Empty,
                            Type = e.TryGetProperty("type", out JsonElement type) ? type.GetString() : string.Empty,
                        };
                        ReadBox(e, "box", d.Box);
                        ReadBox(e, "randomBox", d.RandomBox);
                        defs[(d.Mid, d.Sid)] = d;
                    }
                }
                itemDefs = defs;
                return defs;
            }
        }

        private static int Int(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

        private static ItemDef DefOf(int mid, int sid) => ItemDefs.TryGetValue((mid, sid), out ItemDef d) ? d : null;

        /// <summary>What an NPC counter sells: every item of the table with a price, wearables, drugs and service cards (type 40).</summary>
        private static List<ItemDef> ShopStock() =>
            ItemDefs.Values.Where(d => d.SellPrice > 0 && (d.TypeId == 0 || d.TypeId == 2 || d.TypeId == 40)).OrderBy(d => d.Mid).ThenBy(d => d.Sid).ToList();

        /// <summary>Puts count pieces into the bag, filling stacks first; false when the bag is full.</summary>
        private bool GiveItem(Character c, int mid, int sid, int count)
        {
            ItemDef def = DefOf(mid, sid);
            int pile = def != null ? def.PileMax : 1;
            int left = count;
            foreach (Item stack in c.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid && i.Count < pile))
            {
                int add = Math.Min(pile - stack.Count, left);
                stack.Count += add;
                left -= add;
                if (left == 0) return true;
            }
            while (left > 0)
            {
                int cell = FreeCell(c);
                if (cell < 0) return false;
                int put = Math.Min(pile, left);
                c.Items.Add(new Item { Cell = cell, Mid = mid, Sid = sid, Count = put, Guid = Store.NewGuid() });
                left -= put;
            }
            return true;
        }

        /// <summary>Takes one piece (or n) of a bag row (a card or a stone); the row goes when it is empty.</summary>
        private static void UseOne(Character c, Item item, int n = 1)
        {
            item.Count -= n;
            if (item.Count <= 0) c.Items.Remove(item);
        }

        // ------------------------------------------------------------------ NPC shop

        private const int ShopNoNpc = 0, ShopNoItem = 2, ShopNoMoney = 3, ShopBagFull = 4, ShopCantSell = 5;

        /// <summary>NPC_SHOP_REQ: int gaea, int channel -> NPC_SHOP_STOCK (see WorldNet.HandleNpcShopStock).</summary>
        [Packet(Msg.NpcShopReq)]
        private void OnNpcShopReq(Session s, PacketReader r)
        {
            int gaea = r.I32();
            r.I32();
            if (s.InWorld == null || !r.Ok) return;
            List<ItemDef> stock = ShopStock();
            var w = new PacketWriter().I32(gaea).Str32(NpcNameOf(TalkNpcOf(gaea))).I32(stock.Count);
            foreach (ItemDef d in stock)
                w.I32(d.Mid).I32(d.Sid).I32(0).I64(d.SellPrice * BuyMultiple).U8(0).I32(1).U8(0);
            s.Send(Msg.NpcShopStock, w);
        }

        /// <summary>BUY_FROM_NPC: int gaea, int channel, int mid, int sid, int count -> items and money, or NPC_SHOP_FB.</summary>
        [Packet(Msg.BuyFromNpc)]
        private void OnBuyFromNpc(Session s, PacketReader r)
        {
            r.I32();
            r.I32();
            int mid = r.I32(), sid = r.I32(), count = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            ItemDef def = ShopStock().FirstOrDefault(d => d.Mid == mid && d.Sid == sid);
            if (def == null || count <= 0) { s.Send(Msg.NpcShopFb, new PacketWriter().I32(ShopNoItem)); return; }
            long cost = def.SellPrice * BuyMultiple * count;
            if (c.Money < cost) { s.Send(Msg.NpcShopFb, new PacketWriter().I32(ShopNoMoney)); return; }
            var before = c.Items.Select(i => (i, i.Count)).ToList();
            if (!GiveItem(c, mid, sid, count))
            {
                // The bag had no room: everything put in is taken back out.
                c.Items.RemoveAll(i => !before.Any(b => b.i == i));
                foreach ((Item i, int n) in before) i.Count = n;
                s.Send(Msg.NpcShopFb, new PacketWriter().I32(ShopBagFull));
                return;
            }
            c.Money -= cost;
            Store.Save();
            SendItems(s);
            SendMoney(s, -cost);
        }

        /// <summary>SALE_TO_NPC: int gaea, int mid, int sid, int count, long guid -> items and money, or NPC_SHOP_FB.</summary>
        [Packet(Msg.SaleToNpc)]
        private void OnSaleToNpc(Session s, PacketReader r)
        {
            r.I32();
            int mid = r.I32(), sid = r.I32(), count = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = OwnedItem(c, mid, sid, guid);
            ItemDef def = item != null ? DefOf(item.Mid, item.Sid) : null;
            if (item == null) { s.Send(Msg.NpcShopFb, new PacketWriter().I32(ShopNoItem)); return; }
            if (def == null || def.SellPrice <= 0) { s.Send(Msg.NpcShopFb, new PacketWriter().I32(ShopCantSell)); return; }
            int sold = Math.Max(1, Math.Min(count, item.Count));
            UseOne(c, item, sold);
            long gain = def.SellPrice * sold;
            c.Money += gain;
            Store.Save();
            SendItems(s);
            SendMoney(s, gain);
        }

        // ------------------------------------------------------------------ grinding

        private const int GrindOk = 0, GrindNoItem = 1, GrindBadStone = 2, GrindNotGear = 3, GrindMax = 4;

        /// <summary>
        /// GRIND_ITEM: long target guid, long stone guid -> GRIND_ITEM_FB: int condition, int result,
        /// byte code, byte reset, byte terminate, byte grade before, byte grade after. A grind from
        /// +g succeeds with chance 1 - g/10 (at least 10%); a failure above +3 drops one grade, and
        /// above +5 puts it back to +0.
        /// </summary>
        [Packet(Msg.GrindItem)]
        private void OnGrindItem(Session s, PacketReader r)
        {
            long targetGuid = r.I64(), stoneGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item target = c.Items.FirstOrDefault(i => i.Guid == targetGuid);
            Item stone = BagItem(c, stoneGuid);
            ItemDef targetDef = target != null ? DefOf(target.Mid, target.Sid) : null;
            ItemDef stoneDef = stone != null ? DefOf(stone.Mid, stone.Sid) : null;
            int code = target == null || stone == null ? GrindNoItem
                : stoneDef == null || stoneDef.TypeId != 6 ? GrindBadStone
                : targetDef == null || targetDef.TypeId != 0 ? GrindNotGear : GrindOk;
            bool weapon = targetDef != null && targetDef.SuitSlot == 5;
            int before = target == null ? 0 : weapon ? target.GradeDamage : target.GradeDefense;
            if (code == GrindOk && before >= MaxGrade) code = GrindMax;
            if (code != GrindOk)
            {
                s.Send(Msg.GrindItemFb, new PacketWriter().I32(0).I32(0).U8((byte)code).U8(0).U8(0).U8((byte)before).U8((byte)before));
                return;
            }
            UseOne(c, stone);
            bool success = Random.Shared.NextDouble() < Math.Max(0.1, 1.0 - before / 10.0);
            int after = success ? before + 1 : before > 5 ? 0 : before > 3 ? before - 1 : before;
            bool reset = !success && before > 5;
            if (weapon) target.GradeDamage = after; else target.GradeDefense = after;
            Store.Save();
            // The bag first, so that the answer redraws the grind window on the new grade and stone count.
            SendItems(s);
            SendCombatStats(s);
            s.Send(Msg.GrindItemFb, new PacketWriter().I32(0).I32(success ? 1 : 0).U8(GrindOk)
                .U8(reset ? (byte)1 : (byte)0).U8(0).U8((byte)before).U8((byte)after));
        }

        // ------------------------------------------------------------------ cards

        private const int CardOk = 0, CardNoItem = 2, CardBadItem = 3, CardBadName = 4, CardNameTaken = 7;

        private static bool IsCard(Item card, string type)
        {
            ItemDef def = card != null ? DefOf(card.Mid, card.Sid) : null;
            return def != null && string.Equals(def.Type, type, StringComparison.Ordinal);
        }

        private static bool NameFits(string name, int max) =>
            !string.IsNullOrEmpty(name) && name.Length >= 4 && name.Length <= max && name.IndexOf(' ') < 0;

        /// <summary>The code of a card's use: no card in the bag, not a card of that type, a refused value, or done.</summary>
        private static int CardCode(Item card, string type, bool valueFits) =>
            card == null ? CardNoItem : !IsCard(card, type) ? CardBadItem : !valueFits ? CardBadName : CardOk;

        /// <summary>
        /// RENAME_REQ: long card guid, str name -> RENAME_FB as WorldNet.HandleRenameFb reads it: int code
        /// (0 done, 1 name taken, other refused), int byte length + UTF-8 name.
        /// </summary>
        [Packet(Msg.RenameReq)]
        private void OnRename(Session s, PacketReader r)
        {
            long guid = r.I64();
            string name = r.Str().Trim();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            int code = CardCode(card, "RENAME_CARD", NameFits(name, 16));
            if (code == CardOk && Store.AllCharacters.Any(o => o != c && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)))
                code = CardNameTaken;
            if (code == CardOk)
            {
                UseOne(c, card);
                c.Name = name;
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.RenameFb, new PacketWriter().I32(code == CardNameTaken ? 1 : code).Str32(code == CardOk ? name : c.Name));
        }

        /// <summary>PET_RENAME: long card guid, str name -> PET_RENAME_FB: int code, str name.</summary>
        [Packet(Msg.PetRename)]
        private void OnPetRename(Session s, PacketReader r)
        {
            long guid = r.I64();
            string name = r.Str().Trim();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            int code = CardCode(card, "PET_RENAME", NameFits(name, 12));
            if (code == CardOk)
            {
                UseOne(c, card);
                RenamePet(c, name);
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.PetRenameFb, new PacketWriter().I32(code).Str(name));
        }

        /// <summary>LOOK_CHANGE: long card guid, int kind (0 hair, 1 hair style, 2 hair colour, 3 face), int value -> LOOK_CHANGE_FB: int code, int kind, int value.</summary>
        [Packet(Msg.LookChange)]
        private void OnLookChange(Session s, PacketReader r)
        {
            long guid = r.I64();
            int kind = r.I32(), value = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            string[] types = { "HAIR_CARD", "HAIR_STYLE_CARD", "HAIR_COLOR_CARD", "FACE_STYLE_CARD" };
            int code = card == null ? CardNoItem
                : kind < 0 || kind > 3 || !IsCard(card, types[kind]) ? CardBadItem
                : value < 0 ? CardBadName : CardOk;
            if (code == CardOk)
            {
                UseOne(c, card);
                if (kind == 2) c.HairColor = value;
                else if (kind == 3) c.Face = value;
                else c.Hair = value;
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.LookChangeFb, new PacketWriter().I32(code).I32(kind).I32(value));
        }

        /// <summary>GENDER_CHANGE: long card guid, int sex -> GENDER_CHANGE_FB: int code, int sex, int class index.</summary>
        [Packet(Msg.GenderChange)]
        private void OnGenderChange(Session s, PacketReader r)
        {
            long guid = r.I64();
            int sex = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            int code = CardCode(card, "GENDER_CARD", (sex == 0 || sex == 1) && sex != c.Sex);
            if (code == CardOk)
            {
                UseOne(c, card);
                c.Sex = sex;
                c.ClassIndex = PartnerClass(c.ClassIndex);
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.GenderChangeFb, new PacketWriter().I32(code).I32(c.Sex).I32(c.ClassIndex));
        }

        // Class indices pair by sex: the first of a pair and its partner.
        private static readonly int[] FirstOfPair = { 0, 1, 2, 3, 4, 10, 12, 14 };
        private static readonly int[] SecondOfPair = { 6, 7, 8, 9, 5, 11, 13, 15 };

        private static int PartnerClass(int classIndex)
        {
            int a = Array.IndexOf(FirstOfPair, classIndex);
            if (a >= 0) return SecondOfPair[a];
            int b = Array.IndexOf(SecondOfPair, classIndex);
            return b >= 0 ? FirstOfPair[b] : classIndex;
        }

        /// <summary>CLASS_CHANGE: long card guid, int class -> CLASS_CHANGE_FB: int code, int class index.</summary>
        [Packet(Msg.ClassChange)]
        private void OnClassChange(Session s, PacketReader r)
        {
            long guid = r.I64();
            int classIndex = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            bool sameSex = Array.IndexOf(FirstOfPair, classIndex) >= 0 == Array.IndexOf(FirstOfPair, c.ClassIndex) >= 0
                && (Array.IndexOf(FirstOfPair, classIndex) >= 0 || Array.IndexOf(SecondOfPair, classIndex) >= 0);
            int code = CardCode(card, "CLASS_CHANGE_CARD", sameSex && classIndex != c.ClassIndex);
            if (code == CardOk)
            {
                UseOne(c, card);
                c.ClassIndex = classIndex;
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.ClassChangeFb, new PacketWriter().I32(code).I32(c.ClassIndex));
        }

        /// <summary>OPEN_SELECT_BOX: int mid, int sid, long guid, int row -> the box is spent and the picked row put in the bag.</summary>
        [Packet(Msg.OpenSelectBox)]
        private void OnOpenSelectBox(Session s, PacketReader r)
        {
            r.I32();
            r.I32();
            long guid = r.I64();
            int row = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = BagItem(c, guid);
            ItemDef def = box != null ? DefOf(box.Mid, box.Sid) : null;
            if (def == null || row < 0 || row >= def.Box.Count) return;
            (int mid, int sid, int count) = def.Box[row];
            UseOne(c, box);
            if (!GiveItem(c, mid, sid, count)) c.Items.Add(new Item { Cell = box.Cell, Mid = def.Mid, Sid = def.Sid, Count = 1, Guid = box.Guid });
            Store.Save();
            SendItems(s);
        }

        // ------------------------------------------------------------------ event dungeon hub

        private static readonly (int Id, int PerDay, int MinLevel, string Name)[] EventDungeons =
        {
            (1, 3, 1, "Forbidden Tower"),
            (2, 2, 10, "Outer Wall"),
            (3, 1, 20, "Pyramid"),
        };

        /// <summary>Entries used today, per character and dungeon.</summary>
        private readonly Dictionary<(int ChaNum, int Dungeon, DateTime Day), int> dungeonEntries = new Dictionary<(int, int, DateTime), int>();

        private int EntriesLeft(Character c, (int Id, int PerDay, int MinLevel, string Name) d)
        {
            dungeonEntries.TryGetValue((c.ChaNum, d.Id, DateTime.UtcNow.Date), out int used);
            return Math.Max(0, d.PerDay - used);
        }

        /// <summary>EVENTDUN_LIST_REQ -> EVENTDUN_LIST_AC: byte count, per dungeon int id, int per day, int left, str name.</summary>
        [Packet(Msg.EventDunListReq)]
        private void OnEventDunList(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            var w = new PacketWriter().U8((byte)EventDungeons.Length);
            foreach (var d in EventDungeons) w.I32(d.Id).I32(d.PerDay).I32(EntriesLeft(c, d)).Str(d.Name);
            s.Send(Msg.EventDunListAc, w);
        }

        /// <summary>EVENTDUN_ENTER_REQ: int id -> EVENTDUN_ENTER_FB: int id, int result; an entry is counted, then the list again and the run (Dungeon.cs).</summary>
        [Packet(Msg.EventDunEnterReq)]
        private void OnEventDunEnter(Session s, PacketReader r)
        {
            int id = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            int index = Array.FindIndex(EventDungeons, d => d.Id == id);
            int result = index < 0 ? 2 : EntriesLeft(c, EventDungeons[index]) <= 0 ? 1 : c.Level < EventDungeons[index].MinLevel ? 3 : 0;
            if (result == 0)
            {
                var key = (c.ChaNum, id, DateTime.UtcNow.Date);
                dungeonEntries.TryGetValue(key, out int used);
                dungeonEntries[key] = used + 1;
            }
            s.Send(Msg.EventDunEnterFb, new PacketWriter().I32(id).I32(result));
            OnEventDunList(s, r);
            if (result == 0) EnterDungeon(s, id);
        }

        // ------------------------------------------------------------------ remodel

        private const long RemodelFee = 500;
        private readonly Dictionary<long, List<(byte Type, short Value)>> remodelRolls = new Dictionary<long, List<(byte, short)>>();

        /// <summary>REMODEL_TRY: long guid -> REMODEL_INFO: long guid, byte code, long fee, byte count, count x (byte type, short value).</summary>
        [Packet(Msg.RemodelTry)]
        private void OnRemodelTry(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = BagItem(c, guid);
            ItemDef def = item != null ? DefOf(item.Mid, item.Sid) : null;
            int code = item == null ? 1 : def == null || def.TypeId != 0 ? 2 : c.Money < RemodelFee ? 3 : 0;
            var w = new PacketWriter().I64(guid).U8((byte)code).I64(RemodelFee);
            if (code != 0) { s.Send(Msg.RemodelInfo, w.U8(0)); return; }
            c.Money -= RemodelFee;
            List<(byte, short)> roll = RollOptions();
            remodelRolls[guid] = roll;
            w.U8((byte)roll.Count);
            foreach ((byte type, short value) in roll) w.U8(type).U16((ushort)value);
            s.Send(Msg.RemodelInfo, w);
            SendMoney(s, -RemodelFee);
        }

        /// <summary>REMODEL_DECIDE: long guid, byte keep -> the roll is kept on the item or dropped.</summary>
        [Packet(Msg.RemodelDecide)]
        private void OnRemodelDecide(Session s, PacketReader r)
        {
            long guid = r.I64();
            bool keep = r.U8() != 0;
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            if (!remodelRolls.Remove(guid, out var roll) || !keep) return;
            Item item = BagItem(c, guid);
            if (item == null) return;
            item.Options = roll.Select(o => new ItemOptionRoll { Type = o.Type, Value = o.Value }).ToList();
            Store.Save();
            SendItems(s);
        }
    }

    public sealed class ItemOptionRoll
    {
        public byte Type;
        public short Value;
    }

    public sealed partial class Item
    {
        /// <summary>Random options kept from the remodel machine.</summary>
        public List<ItemOptionRoll> Options = new List<ItemOptionRoll>();
    }
}
