// Stand-in for the game server (not the real server): the bag's item actions (use, equip, wrap, boxes, fashion), the item mall and refunds, bus, taxi and travel pass, crafting, the odd-even gamble, daily login, attendance, the event window, the buff box, the VIP room, player reports and inspecting a player; the in-app purchase check always answers unpaid.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint UseItem = 9121;
        public const uint EquipItem = 9122;
        public const uint UnequipItem = 9123;
        public const uint PlayerAppearance = 9124;
        public const uint ItemActionFb = 9130;
        public const uint OpenBox = 9147;
        public const uint WrapItem = 9506;
        public const uint UnwrapItem = 9507;
        public const uint MoveMapResultFb = 9372;
        public const uint BusStations = 9374;
        public const uint BusReq = 9375;
        public const uint TaxiOpen = 9376;
        public const uint TaxiStations = 9377;
        public const uint TaxiReq = 9378;
        public const uint AttendanceSync = 9600;
        public const uint AttendanceTakeRewardReq = 9604;
        public const uint AttendanceTakeRewardFb = 9605;
        public const uint AttendanceOpenReq = 9607;
        public const uint ProductCraftReq = 9700;
        public const uint ProductCraftFb = 9701;
        public const uint ReferCharReq = 9702;
        public const uint ReferCharInfo = 9703;
        public const uint ReferCharFb = 9705;
        public const uint DailyLoginReq = 9706;
        public const uint DailyLoginInfo = 9707;
        public const uint DailyLoginClaimFb = 9708;
        public const uint PlayerReportReq = 9740;
        public const uint PlayerReportFb = 9741;
        public const uint TravelPassUse = 9757;
        public const uint VipRoomReq = 9758;
        public const uint VipRoomInfo = 9759;
        public const uint GambleReq = 9813;
        public const uint GambleFb = 9814;
        public const uint GambleInfo = 9815;
        public const uint EventStateReq = 9820;
        public const uint EventState = 9821;
        public const uint FashionWear = 9895;
        public const uint FashionUnwear = 9896;
        public const uint FashionState = 9897;
        public const uint BuffBoxUse = 9936;
        public const uint BuffBoxFb = 9937;
        public const uint SkillFactHold = 9250;
        // The item mall's own block (RanItemMallClient.Msg).
        public const uint MallCatalogReq = 0x2724, MallCatalogState = 0x2725;
        public const uint MallBalanceReq = 0x2726, MallBalanceState = 0x2727;
        public const uint MallBuyReq = 0x2728, MallBuyFb = 0x2729;
        public const uint MallCardRedeemReq = 0x272A, MallCardFb = 0x272B;
        public const uint MallPromptPayReq = 0x272C, MallPromptPayFb = 0x272D;
        public const uint MallIntentStatusReq = 0x272E, MallIntentStatusFb = 0x272F;
        public const uint MallTierInfo = 0x2731;
        public const uint MallTopupWebReq = 0x2732, MallTopupWebFb = 0x2733;
        public const uint MallRefundReq = 0x2736, MallRefundFb = 0x2737;
        public const uint WebBoxInfoReq = 9880, WebBoxInfoFb = 9881;
    }

    public sealed partial class Item
    {
        /// <summary>Where the item came from: 2 = bought in the item mall (only those may be refunded).</summary>
        public int GenType;
        /// <summary>Unix seconds the item was made; a time-limited item runs out that long after.</summary>
        public long BornTime;
        /// <summary>Wrapped as a gift, and the wrapper that holds it.</summary>
        public bool Wrapped;
        public int WrapMid, WrapSid;
    }

    public sealed partial class Account
    {
        /// <summary>Item mall points. Only a paid top-up would add them, and nothing here is paid.</summary>
        public long MallPoints;
    }

    /// <summary>One item mall purchase, kept so that it can be refunded.</summary>
    public sealed class MallGrant
    {
        public long Guid;
        public int ProductId;
        public byte Currency;
        public long Price;
        public int Count;
        public long BoughtAt;
        public bool Refunded;
    }

    public sealed partial class Character
    {
        public List<MallGrant> MallGrants = new List<MallGrant>();
        /// <summary>Costume pieces worn over the gear, by suit slot.</summary>
        public List<Item> Fashion = new List<Item>();
        public int LoginDays;
        public string LastLoginDay = string.Empty;
        public List<int> LoginClaimed = new List<int>();
        public int MallBuysToday;
        public List<int> AttendanceTaken = new List<int>();
        public string AttendanceDay = string.Empty;
        public int VipUsedSec;
        public string VipDay = string.Empty;
        public List<string> Reports = new List<string>();
    }

    public sealed partial class Server
    {
        // ------------------------------------------------------------------ the item table's extra columns

        private static bool Flag(JsonElement e, string name) =>
            e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        private static void ReadBox(JsonElement e, string name, List<(int, int, int)> into)
        {
            if (!e.TryGetProperty(name, out JsonElement box) || box.ValueKind != JsonValueKind.Array) return;
            foreach (JsonElement b in box.EnumerateArray())
                into.Add((Int(b, "mainId"), Int(b, "subId"), Math.Max(1, Int(b, "count"))));
        }

        private static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

        /// <summary>Seconds a time-limited item has left; long.MaxValue for one without a limit.</summary>
        private static long SecondsLeft(Item item)
        {
            ItemDef rule = DefOf(item.Mid, item.Sid);
            if (rule == null || rule.TimeLimitSec <= 0) return long.MaxValue;
            return Math.Max(0, item.BornTime + rule.TimeLimitSec - UnixNow);
        }

        private static Item OwnedItem(Character c, int mid, int sid, long guid) =>
            guid != 0 ? BagItem(c, guid) : c.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid);

        private void ItemAction(Session s, int code, params int[] tail)
        {
            var w = new PacketWriter().I32(code);
            foreach (int v in tail) w.I32(v);
            s.Send(Msg.ItemActionFb, w);
        }

        // ------------------------------------------------------------------ use, equip, unequip

        /// <summary>
        /// USE_ITEM: int mid, int sid, long guid. A drug restores HP or MP by its cure volume and one
        /// piece is spent: PLAYER_ITEMS, PLAYER_VITALS and PLAYER_EXP (which carries MP) follow.
        /// Anything else is not used this way (boxes, cards and passes have messages of their own).
        /// </summary>
        [Packet(Msg.UseItem)]
        private void OnUseItem(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = OwnedItem(c, mid, sid, guid);
            ItemDef rule = item != null ? DefOf(item.Mid, item.Sid) : null;
            if (item == null || rule == null || c.Down || item.Wrapped) { ItemAction(s, 11); return; }
            if (UseKind(s, c, item, rule)) return;
            if (rule.TypeId != 2) { ItemAction(s, 1); return; }
            int before = c.Hp + c.Mp;
            if (rule.Hp) c.Hp = Math.Min(c.MaxHp, c.Hp + rule.CureVolume);
            if (rule.Mp) c.Mp = Math.Min(c.MaxMp, c.Mp + rule.CureVolume);
            if (c.Hp + c.Mp == before) return;
            UseOne(c, item);
            Store.Save();
            SendItems(s);
            SendVitals(s);
            SendExp(s, false);
        }

        /// <summary>
        /// EQUIP_ITEM: int mid, int sid, int slot (-1 = the item's own slot), long guid. A piece of
        /// gear goes to its slot and what was there goes back to the bag cell it came from; the
        /// wearer and the others on the map get PLAYER_APPEARANCE. Refused with ITEM_ACTION_FB 0 (level), 1 (slot).
        /// </summary>
        [Packet(Msg.EquipItem)]
        private void OnEquipItem(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32(), slot = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = OwnedItem(c, mid, sid, guid);
            ItemDef rule = item != null ? DefOf(item.Mid, item.Sid) : null;
            if (item == null || rule == null || item.Wrapped) { ItemAction(s, 11); return; }
            if (rule.SuitSlot < 0 || rule.Fashion) { ItemAction(s, 1); return; }
            if (rule.ReqLevelMin > c.Level) { ItemAction(s, 0); return; }
            int[] slots = WearSlotsOf(rule.SuitSlot);
            int to = slot >= 0 ? slot : slots.FirstOrDefault(x => c.WornAt(x) == null, slots[0]);
            if (Array.IndexOf(slots, to) < 0) { ItemAction(s, 1); return; }
            Item old = c.WornAt(to);
            int cell = item.Cell;
            item.Slot = to;
            item.Cell = -1;
            if (old != null)
            {
                old.Slot = -1;
                old.Cell = cell;
            }
            SendGearChanged(s, IsCard(item, "VEHICLE") || IsCard(old, "VEHICLE"));
        }

        /// <summary>UNEQUIP_ITEM: int slot -> the piece goes to the first free bag cell; ITEM_ACTION_FB 2 when the bag is full.</summary>
        [Packet(Msg.UnequipItem)]
        private void OnUnequipItem(Session s, PacketReader r)
        {
            int slot = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item worn = c.WornAt(slot);
            if (worn == null) return;
            int cell = FreeCell(c);
            if (cell < 0) { ItemAction(s, 2); return; }
            worn.Slot = -1;
            worn.Cell = cell;
            SendGearChanged(s, IsCard(worn, "VEHICLE"));
        }

        /// <summary>A piece went on or off: saved, then PLAYER_ITEMS, PLAYER_APPEARANCE, the combat values and, when it was a vehicle, VEHICLE_INFO.</summary>
        private void SendGearChanged(Session s, bool vehicle)
        {
            Store.Save();
            SendItems(s);
            SendAppearance(s);
            SendCombatStats(s);
            if (vehicle) SendVehicle(s);
        }

        /// <summary>PLAYER_APPEARANCE of the character to itself and the others on the map.</summary>
        private void SendAppearance(Session s) => SendToMap(s, Msg.PlayerAppearance, Appearance(s.InWorld), true);

        /// <summary>
        /// PLAYER_APPEARANCE as WorldNet.HandlePlayerAppearance reads it: int chaNum; upper, lower,
        /// foot and weapon mid; their four sids; the vehicle (int mid, int sid, byte riding, byte
        /// type); the head, hand and left hand (int mid, sid each); five grade bytes; the belt (int
        /// mid, sid); the weapon look and the aura (int mid, sid; 0xFFFF: none). Each slot as
        /// <see cref="ShownAt"/> gives it.
        /// </summary>
        private static PacketWriter Appearance(Character c)
        {
            (int Mid, int Sid) head = ShownAt(c, 0), upper = ShownAt(c, 1), lower = ShownAt(c, 2), hand = ShownAt(c, 3),
                foot = ShownAt(c, 4), weapon = ShownAt(c, 5), left = ShownAt(c, 6), belt = ShownAt(c, 14);
            Item look = WeaponLookOf(c);
            Item aura = c.Fashion.FirstOrDefault(f => f.Slot == 15);
            Item vehicle = VehicleOf(c);
            return new PacketWriter().I32(c.ChaNum).I32(upper.Mid).I32(lower.Mid).I32(foot.Mid).I32(weapon.Mid)
                .I32(upper.Sid).I32(lower.Sid).I32(foot.Sid).I32(weapon.Sid)
                .I32(vehicle?.Mid ?? 0).I32(vehicle?.Sid ?? 0).U8(c.Riding ? (byte)1 : (byte)0).U8((byte)VehicleType(vehicle))
                .I32(head.Mid).I32(head.Sid).I32(hand.Mid).I32(hand.Sid).I32(left.Mid).I32(left.Sid)
                .Bytes(new byte[5])
                .I32(belt.Mid).I32(belt.Sid)
                .I32(look?.Mid ?? 0xFFFF).I32(look?.Sid ?? 0xFFFF).I32(aura?.Mid ?? 0xFFFF).I32(aura?.Sid ?? 0xFFFF);
        }

        /// <summary>What a slot shows: the costume piece over the gear (the weapon's costume is its look); mid 0, sid -1 when empty.</summary>
        private static (int Mid, int Sid) ShownAt(Character c, int slot)
        {
            Item shown = (slot != 5 ? c.Fashion.FirstOrDefault(f => f.Slot == slot) : null) ?? c.WornAt(slot);
            return shown != null ? (shown.Mid, shown.Sid) : (0, -1);
        }

        /// <summary>The costume weapon drawn over a worn weapon, or null.</summary>
        private static Item WeaponLookOf(Character c) => c.WornAt(5) != null ? c.Fashion.FirstOrDefault(f => f.Slot == 5) : null;

        // ------------------------------------------------------------------ boxes and wrapping

        /// <summary>
        /// OPEN_BOX: int mid, int sid, long guid, [byte 0xF1, byte line, byte weapon type]. A box gives
        /// all it holds (ITEM_ACTION_FB 10); a random box one of its prizes, of the chosen weapon type
        /// when one is named (ITEM_ACTION_FB 16 and the prize triple). 11 no box, 12 not a box, 14 bag full.
        /// </summary>
        [Packet(Msg.OpenBox)]
        private void OnOpenBox(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            int weaponType = 0;
            if (r.Remaining >= 3 && r.U8() == 0xF1)
            {
                r.U8();
                weaponType = r.U8();
            }
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = OwnedItem(c, mid, sid, guid);
            ItemDef rule = box != null ? DefOf(box.Mid, box.Sid) : null;
            if (box == null) { ItemAction(s, 11); return; }
            if (rule == null || rule.Box.Count == 0 && rule.RandomBox.Count == 0) { ItemAction(s, 12); return; }
            List<(int Mid, int Sid, int Count)> prizes;
            if (rule.Box.Count > 0) prizes = rule.Box;
            else
            {
                var pool = rule.RandomBox.Where(p => weaponType == 0 || DefOf(p.Mid, p.Sid)?.AttackType == weaponType).ToList();
                if (pool.Count == 0) { ItemAction(s, 15); return; }
                prizes = new List<(int, int, int)> { pool[Random.Shared.Next(pool.Count)] };
            }
            if (!GivePrizes(c, box, prizes)) { ItemAction(s, 14); return; }
            Store.Save();
            SendItems(s);
            if (rule.Box.Count > 0) ItemAction(s, 10);
            else ItemAction(s, 16, prizes[0].Mid, prizes[0].Sid, prizes[0].Count);
        }

        /// <summary>
        /// One piece of a box (or of an EXP compressor) leaves the bag first, so its cell can take a prize, and the prizes go in;
        /// when the bag cannot take them all it is put back as it was (the same rows, counts and cells): false.
        /// </summary>
        private bool GivePrizes(Character c, Item box, IEnumerable<(int Mid, int Sid, int Count)> prizes)
        {
            var before = c.Items.Select(i => (i, i.Count, i.Cell)).ToList();
            UseOne(c, box);
            foreach ((int pm, int ps, int pc) in prizes)
            {
                if (GiveItem(c, pm, ps, pc)) continue;
                c.Items.Clear();
                foreach ((Item i, int n, int cell) in before) { i.Count = n; i.Cell = cell; c.Items.Add(i); }
                return false;
            }
            return true;
        }

        /// <summary>
        /// WRAP_ITEM: long target guid, long wrapper guid -> one wrapper is spent and the target is
        /// wrapped (PLAYER_ITEMS shows it with the wrapper's id); ITEM_ACTION_FB 11 no item, 12 not wrappable.
        /// </summary>
        [Packet(Msg.WrapItem)]
        private void OnWrapItem(Session s, PacketReader r)
        {
            long targetGuid = r.I64(), wrapperGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item target = BagItem(c, targetGuid), wrapper = BagItem(c, wrapperGuid);
            if (target == null || wrapper == null || target == wrapper) { ItemAction(s, 11); return; }
            ItemDef targetRule = DefOf(target.Mid, target.Sid), wrapperRule = DefOf(wrapper.Mid, wrapper.Sid);
            if (wrapperRule == null || wrapperRule.Type != "WRAPPER" || targetRule == null || !targetRule.Wrappable || target.Wrapped)
            {
                ItemAction(s, 12);
                return;
            }
            target.Wrapped = true;
            target.WrapMid = wrapper.Mid;
            target.WrapSid = wrapper.Sid;
            UseOne(c, wrapper);
            Store.Save();
            SendItems(s);
        }

        /// <summary>UNWRAP_ITEM: long guid -> the item is itself again.</summary>
        [Packet(Msg.UnwrapItem)]
        private void OnUnwrapItem(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = BagItem(c, guid);
            if (item == null || !item.Wrapped) { ItemAction(s, 11); return; }
            item.Wrapped = false;
            item.WrapMid = item.WrapSid = 0;
            Store.Save();
            SendItems(s);
        }

        // ------------------------------------------------------------------ fashion

        /// <summary>FASHION_WEAR: int mid, int sid, long guid -> a costume piece leaves the bag for its fashion slot; FASHION_STATE, PLAYER_APPEARANCE.</summary>
        [Packet(Msg.FashionWear)]
        private void OnFashionWear(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = OwnedItem(c, mid, sid, guid);
            ItemDef rule = item != null ? DefOf(item.Mid, item.Sid) : null;
            if (item == null || rule == null || !rule.Fashion || rule.SuitSlot < 0 || item.Wrapped) { ItemAction(s, 1); return; }
            Item old = c.Fashion.FirstOrDefault(f => f.Slot == rule.SuitSlot);
            int cell = item.Cell;
            c.Items.Remove(item);
            item.Slot = rule.SuitSlot;
            item.Cell = -1;
            c.Fashion.Add(item);
            if (old != null)
            {
                c.Fashion.Remove(old);
                old.Slot = -1;
                old.Cell = cell;
                c.Items.Add(old);
            }
            Store.Save();
            SendItems(s);
            SendFashion(s);
            SendAppearance(s);
        }

        /// <summary>FASHION_UNWEAR: int slot -> the costume piece goes back to the bag; FASHION_STATE, PLAYER_APPEARANCE.</summary>
        [Packet(Msg.FashionUnwear)]
        private void OnFashionUnwear(Session s, PacketReader r)
        {
            int slot = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = c.Fashion.FirstOrDefault(f => f.Slot == slot);
            if (item == null) return;
            if (FreeCell(c) < 0) { ItemAction(s, 2); return; }
            c.Fashion.Remove(item);
            PutInBag(c, item);
            Store.Save();
            SendItems(s);
            SendFashion(s);
            SendAppearance(s);
        }

        /// <summary>FASHION_STATE: int count, per piece int slot, mid, sid, grade.</summary>
        private void SendFashion(Session s)
        {
            Character c = s.InWorld;
            var w = new PacketWriter().I32(c.Fashion.Count);
            foreach (Item f in c.Fashion) w.I32(f.Slot).I32(f.Mid).I32(f.Sid).I32(Math.Max(f.GradeDamage, f.GradeDefense));
            s.Send(Msg.FashionState, w);
        }

        // ------------------------------------------------------------------ item mall

        private sealed class MallProduct
        {
            public int Id, Category, Mid, Sid, Count;
            public string Name;
            public byte Currency;
            public long Price;
            public bool Refundable;
        }

        private const byte CurrencyPoints = 1, CurrencyGameMoney = 4;
        private const int MallOk = 0, MallNoProduct = 2, MallNoPoints = 6, MallNoMoney = 7;
        private const int RefundHours = 168;

        private static readonly (int Id, string Name)[] MallCategories = { (1, "ไอเทมใช้งาน"), (2, "แฟชั่น"), (3, "วัตถุดิบ") };

        /// <summary>The mall's shelf: item rows of the table, priced in game money or in points.</summary>
        private static readonly MallProduct[] MallProducts =
        {
            new MallProduct { Id = 1, Category = 1, Mid = 11, Sid = 0, Count = 1, Name = "กระดาษห่อของขวัญ", Currency = CurrencyGameMoney, Price = 500, Refundable = true },
            new MallProduct { Id = 2, Category = 1, Mid = 12, Sid = 0, Count = 1, Name = "ตั๋วเดินทาง", Currency = CurrencyGameMoney, Price = 400, Refundable = true },
            new MallProduct { Id = 3, Category = 1, Mid = 12, Sid = 1, Count = 1, Name = "บัตรห้อง VIP", Currency = CurrencyGameMoney, Price = 300 },
            new MallProduct { Id = 4, Category = 1, Mid = 12, Sid = 2, Count = 1, Name = "กล่องบัพ", Currency = CurrencyGameMoney, Price = 200, Refundable = true },
            new MallProduct { Id = 5, Category = 3, Mid = 14, Sid = 0, Count = 5, Name = "แร่เหล็ก x5", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 6, Category = 2, Mid = 2000, Sid = 380, Count = 1, Name = "กล่องแฟชั่นอาวุธ", Currency = CurrencyPoints, Price = 100, Refundable = true },
            // The same box for game money, numbered as its box (the client asks for a random box's contents by product id).
            new MallProduct { Id = 380, Category = 2, Mid = 2000, Sid = 380, Count = 1, Name = "กล่องแฟชั่นอาวุธ", Currency = CurrencyGameMoney, Price = 300 },
            new MallProduct { Id = 7, Category = 1, Mid = 900, Sid = 0, Count = 1, Name = "บัตรบอทขายออโต้ (7 วัน)", Currency = CurrencyGameMoney, Price = 300 },
            new MallProduct { Id = 20, Category = 1, Mid = 10, Sid = 1, Count = 1, Name = "กล่องเลือกไอเทม", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 21, Category = 1, Mid = 15, Sid = 0, Count = 1, Name = "บัตรเปลี่ยนชื่อ", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 22, Category = 1, Mid = 15, Sid = 1, Count = 1, Name = "บัตรเปลี่ยนเพศ", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 23, Category = 1, Mid = 15, Sid = 2, Count = 1, Name = "บัตรเปลี่ยนทรงผม", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 24, Category = 1, Mid = 15, Sid = 3, Count = 1, Name = "บัตรเปลี่ยนสีผม", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 25, Category = 1, Mid = 15, Sid = 4, Count = 1, Name = "บัตรเปลี่ยนหน้า", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 26, Category = 1, Mid = 40, Sid = 0, Count = 1, Name = "บัตรสัตว์เลี้ยง: ลูกหมาป่า", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 27, Category = 1, Mid = 40, Sid = 1, Count = 1, Name = "บัตรเปลี่ยนชื่อสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 28, Category = 1, Mid = 12, Sid = 3, Count = 1, Name = "บัตรแท็กซี่ (7 วัน)", Currency = CurrencyGameMoney, Price = 200 },
            new MallProduct { Id = 29, Category = 1, Mid = 41, Sid = 0, Count = 1, Name = "โฮเวอร์บอร์ด", Currency = CurrencyGameMoney, Price = 300 },
            new MallProduct { Id = 32, Category = 1, Mid = 30, Sid = 4, Count = 1, Name = "บัตรเพื่อน", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 60, Category = 1, Mid = 40, Sid = 2, Count = 5, Name = "อาหารสัตว์เลี้ยง x5", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 61, Category = 1, Mid = 40, Sid = 3, Count = 1, Name = "หนังสือสกิลสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 62, Category = 1, Mid = 40, Sid = 4, Count = 1, Name = "บัตรเปลี่ยนสีสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 63, Category = 1, Mid = 40, Sid = 5, Count = 1, Name = "บัตรเปลี่ยนทรงสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 64, Category = 1, Mid = 40, Sid = 6, Count = 1, Name = "บัตรสกิลคู่สัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 65, Category = 1, Mid = 40, Sid = 7, Count = 1, Name = "แพ็กโฉมสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 66, Category = 2, Mid = 40, Sid = 8, Count = 1, Name = "หมวกสัตว์เลี้ยง", Currency = CurrencyGameMoney, Price = 50 },
            new MallProduct { Id = 67, Category = 1, Mid = 41, Sid = 1, Count = 1, Name = "มอเตอร์ไซค์", Currency = CurrencyGameMoney, Price = 300 },
            new MallProduct { Id = 68, Category = 1, Mid = 41, Sid = 2, Count = 3, Name = "แบตเตอรี่ยานพาหนะ x3", Currency = CurrencyGameMoney, Price = 60 },
            new MallProduct { Id = 69, Category = 1, Mid = 41, Sid = 3, Count = 1, Name = "บัตรบูสเตอร์", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 30, Category = 1, Mid = 16, Sid = 0, Count = 3, Name = "หินตีบวก x3", Currency = CurrencyGameMoney, Price = 150 },
            new MallProduct { Id = 31, Category = 1, Mid = 16, Sid = 1, Count = 1, Name = "บัตรเปลี่ยนอาชีพ", Currency = CurrencyGameMoney, Price = 200 },
            new MallProduct { Id = 33, Category = 1, Mid = 30, Sid = 10, Count = 1, Name = "บัตรขยายช่องเก็บของ", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 70, Category = 1, Mid = 70, Sid = 0, Count = 1, Name = "บัตรรีเซ็ตสเตตัส", Currency = CurrencyGameMoney, Price = 200 },
            new MallProduct { Id = 71, Category = 1, Mid = 70, Sid = 1, Count = 1, Name = "บัตรรีเซ็ตสเตตัส (เลือกได้)", Currency = CurrencyGameMoney, Price = 100 },
            new MallProduct { Id = 72, Category = 1, Mid = 71, Sid = 0, Count = 1, Name = "กล่องข้าว", Currency = CurrencyGameMoney, Price = 50 },
        };

        /// <summary>CATALOG_REQ -> CATALOG_STATE: the categories and products (see RanItemMallClient.OnCatalog).</summary>
        [Packet(Msg.MallCatalogReq)]
        private void OnMallCatalog(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            var w = new PacketWriter().U8(1).I32(MallCategories.Length);
            foreach (var cat in MallCategories) w.I32(cat.Id).Str(cat.Name).Str(string.Empty);
            w.I32(MallProducts.Length);
            foreach (MallProduct p in MallProducts)
            {
                w.I32(p.Id).I32(p.Category).Str(p.Name).Str(string.Empty).Str(string.Empty)
                    .U8(p.Currency).I64(p.Price).I64(0).I32(0).I32(0).U8((byte)(p.Refundable ? 8 : 0))
                    .I32(1).I32(p.Mid).I32(p.Sid).I32(p.Count).U8(0).U8(0).I32(0);
            }
            s.Send(Msg.MallCatalogState, w);
        }

        /// <summary>
        /// WEBBOX_INFO_REQ: int mainId, int subId -> WEBBOX_INFO_FB as RanWebBoxCatalog reads it: int
        /// mainId, int subId, byte found (a random box of the item table that the mall sells), then the
        /// name (ushort length + UTF-8), the icon donor (its first prize: int mid, sid), int draws (one
        /// prize per box, as OPEN_BOX gives), ushort count and per prize int mid, sid, count and float
        /// rate in percent (every prize is as likely).
        /// </summary>
        [Packet(Msg.WebBoxInfoReq)]
        private void OnWebBoxInfo(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            ItemDef box = DefOf(mid, sid);
            bool found = box != null && box.RandomBox.Count > 0 && MallProducts.Any(p => p.Mid == mid && p.Sid == sid);
            var w = new PacketWriter().I32(mid).I32(sid).Bool(found);
            if (found)
            {
                w.Str(box.Name).I32(box.RandomBox[0].Mid).I32(box.RandomBox[0].Sid).I32(1).U16((ushort)box.RandomBox.Count);
                foreach ((int pm, int ps, int pc) in box.RandomBox) w.I32(pm).I32(ps).I32(pc).F32(100f / box.RandomBox.Count);
            }
            s.Send(Msg.WebBoxInfoFb, w);
        }

        /// <summary>
        /// BALANCE_REQ: [byte 1 = the customer tier too] -> BALANCE_STATE: byte ok, long points, long
        /// pending refunds, long real, long locked; with the flag also TIER_INFO for what the account paid (nothing).
        /// </summary>
        [Packet(Msg.MallBalanceReq)]
        private void OnMallBalance(Session s, PacketReader r)
        {
            bool tier = r.Remaining > 0 && r.U8() == 1;
            if (s.InWorld == null || s.Account == null) return;
            long points = s.Account.MallPoints;
            s.Send(Msg.MallBalanceState, new PacketWriter().U8(1).I64(points).I64(0).I64(points).I64(0));
            if (!tier) return;
            // Nothing was ever paid, so the account sits on the first tier.
            var tiers = new (string Name, long Threshold, int PercentX100, string Color)[] { ("Member", 0L, 0, "#C0C0C0"), ("Silver", 1000L, 300, "#E0E0F0"), ("Gold", 5000L, 500, "#FFD700") };
            var w = new PacketWriter().I32(0).Str(tiers[0].Name).Str(tiers[0].Color).I32(tiers[0].PercentX100).I64(0).I64(tiers[1].Threshold).Str(tiers[1].Name).I32(tiers.Length);
            foreach (var t in tiers) w.Str(t.Name).I64(t.Threshold).I32(t.PercentX100).Str(t.Color);
            s.Send(Msg.MallTierInfo, w);
        }

        private void MallBuyFb(Session s, int code, byte currency, long amount) =>
            s.Send(Msg.MallBuyFb, new PacketWriter().I32(code).Str(string.Empty).U8(currency).I64(amount));

        /// <summary>
        /// BUY_REQ: int product, int count, byte wallet, uint request id, byte 1 -> the price is taken
        /// from the game money or the points and the items posted to the buyer (bought in the mall; POST_NOTIFY), then
        /// BUY_FB: int code, str, byte currency, long balance (for a game-money buy without the money:
        /// code 7 and the price needed). A request id seen before is not charged twice.
        /// </summary>
        [Packet(Msg.MallBuyReq)]
        private void OnMallBuy(Session s, PacketReader r)
        {
            int productId = r.I32(), count = r.I32();
            r.U8();
            uint requestId = r.U32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            MallProduct p = MallProducts.FirstOrDefault(x => x.Id == productId);
            if (p == null || count <= 0 || count > 99) { MallBuyFb(s, MallNoProduct, p?.Currency ?? CurrencyPoints, 0); return; }
            if (requestId != 0 && !mallRequests.Add((c.ChaNum, requestId))) return;
            long cost = p.Price * count;
            if (p.Currency == CurrencyGameMoney && c.Money < cost) { MallBuyFb(s, MallNoMoney, p.Currency, cost); return; }
            if (p.Currency != CurrencyGameMoney && s.Account.MallPoints < cost) { MallBuyFb(s, MallNoPoints, p.Currency, s.Account.MallPoints); return; }
            // Each piece goes to the post box (the client's receipt says so), taken from there into the bag.
            for (int i = 0; i < count; i++)
            {
                var item = new Item { Mid = p.Mid, Sid = p.Sid, Count = p.Count, Guid = Store.NewGuid(), GenType = 2, BornTime = UnixNow };
                c.Posts.Add(new Post { Id = nextPostId++, State = PostUnread, SenderName = MallSender, SendUnix = UnixNow, Title = p.Name, Content = string.Empty, Item = item });
                c.MallGrants.Add(new MallGrant { Guid = item.Guid, ProductId = p.Id, Currency = p.Currency, Price = p.Price, Count = p.Count, BoughtAt = UnixNow });
            }
            if (p.Currency == CurrencyGameMoney) c.Money -= cost;
            else s.Account.MallPoints -= cost;
            c.MallBuysToday++;
            Store.Save();
            if (p.Currency == CurrencyGameMoney) SendMoney(s, -cost);
            SendPostNotify(s, c);
            MallBuyFb(s, MallOk, p.Currency, p.Currency == CurrencyGameMoney ? c.Money : s.Account.MallPoints);
            Log(s, $"{c.Name} bought mall product {p.Id} x{count}");
        }

        /// <summary>The sender's name on the mall's posts.</summary>
        private const string MallSender = "ร้านไอเทม";

        private readonly HashSet<(int ChaNum, uint Id)> mallRequests = new HashSet<(int, uint)>();

        /// <summary>CARD_REDEEM_REQ: str code -> CARD_FB code 2 (no such code): no code is ever issued here, so none passes.</summary>
        [Packet(Msg.MallCardRedeemReq)]
        private void OnMallCardRedeem(Session s, PacketReader r)
        {
            r.Str();
            if (s.InWorld == null) return;
            s.Send(Msg.MallCardFb, new PacketWriter().I32(2).I64(0).I64(s.Account.MallPoints));
        }

        /// <summary>PROMPTPAY_REQ / TOPUP_WEB_REQ: long baht -> refused (code 1): no payment can be taken here.</summary>
        [Packet(Msg.MallPromptPayReq)]
        private void OnMallPromptPay(Session s, PacketReader r)
        {
            r.I64();
            if (s.InWorld == null) return;
            s.Send(Msg.MallPromptPayFb, new PacketWriter().I32(1).Str(string.Empty).Str(string.Empty).I64(0).I64(0).I64(0));
        }

        [Packet(Msg.MallTopupWebReq)]
        private void OnMallTopupWeb(Session s, PacketReader r)
        {
            r.I64();
            if (s.InWorld == null) return;
            s.Send(Msg.MallTopupWebFb, new PacketWriter().I32(1).Str(string.Empty).Str(string.Empty).I64(0));
        }

        /// <summary>INTENT_STATUS_REQ: str reference -> INTENT_STATUS_FB: state 0 (still unpaid), whatever the reference.</summary>
        [Packet(Msg.MallIntentStatusReq)]
        private void OnMallIntentStatus(Session s, PacketReader r)
        {
            string reference = r.Str();
            if (s.InWorld == null) return;
            s.Send(Msg.MallIntentStatusFb, new PacketWriter().I32(0).Str(reference).U8(0).I64(0).I64(s.Account.MallPoints));
        }

        /// <summary>
        /// REFUND_REQ: byte op (1 ask, 2 confirm), byte source (1 bag, 2 mail), long key (the item's guid
        /// in the bag, the post's id in the mail), [byte currency, long price] -> REFUND_FB: op, source,
        /// key, byte code, then for an ask the item, the price and the minutes left, for a confirm the
        /// price and a credited flag. A mall item untouched in the bag or still in its post, of a
        /// refundable product, within 7 days, gives its price back (a refunded post is deleted).
        /// </summary>
        [Packet(Msg.MallRefundReq)]
        private void OnMallRefund(Session s, PacketReader r)
        {
            byte op = r.U8(), source = r.U8();
            long key = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok || op < 1 || op > 2) return;
            PacketWriter Head(int code) => new PacketWriter().U8(op).U8(source).I64(key).U8((byte)code);
            void Refuse(int code, long arg1 = 0) => s.Send(Msg.MallRefundFb, Head(code).I64(arg1).I64(0).Str(string.Empty));
            if (source != 1 && source != 2) { Refuse(9); return; }
            Post post = source == 2 ? PostOf(c, key) : null;
            Item item = source == 1 ? BagItem(c, key) : post != null && !post.ItemTaken ? post.Item : null;
            long guid = item?.Guid ?? (source == 1 ? key : 0);
            MallGrant grant = guid != 0 ? c.MallGrants.FirstOrDefault(g => g.Guid == guid) : null;
            MallProduct p = grant != null ? MallProducts.FirstOrDefault(x => x.Id == grant.ProductId) : null;
            if (item == null) { Refuse(grant != null && grant.Refunded ? 8 : 12); return; }
            if (grant == null || p == null || item.GenType != 2) { Refuse(2); return; }
            if (!p.Refundable) { Refuse(3); return; }
            long minutesLeft = (grant.BoughtAt + RefundHours * 3600L - UnixNow) / 60;
            if (minutesLeft <= 0) { Refuse(4, RefundHours); return; }
            if (item.Count != grant.Count || item.Wrapped || item.GradeDamage > 0 || item.GradeDefense > 0 || item.Options.Count > 0) { Refuse(6); return; }
            if (c.Down) { Refuse(10, 3); return; }
            if (op == 1)
            {
                s.Send(Msg.MallRefundFb, Head(0).I32(item.Mid).I32(item.Sid).I32(item.Count).U8(grant.Currency).I64(grant.Price)
                    .I32((int)minutesLeft).Str(p.Name));
                return;
            }
            if (post != null) c.Posts.Remove(post);
            else c.Items.Remove(item);
            grant.Refunded = true;
            if (grant.Currency == CurrencyGameMoney) c.Money += grant.Price;
            else s.Account.MallPoints += grant.Price;
            Store.Save();
            if (post != null) SendPostNotify(s, c);
            else SendItems(s);
            if (grant.Currency == CurrencyGameMoney) SendMoney(s, grant.Price);
            s.Send(Msg.MallRefundFb, Head(0).U8(grant.Currency).I64(grant.Price).U8(1));
            Log(s, $"{c.Name} refunded {p.Name} for {grant.Price}");
        }

        /// <summary>
        /// The app store's purchase check (POST account + signed transaction). No store is reachable
        /// here and no transaction can be proven paid, so the answer is always unpaid: not credited,
        /// not finished.
        /// </summary>
        [Http("/api/iap/apple/verify")]
        private HttpReply OnIapVerify(HttpListenerRequest request) =>
            HttpReply.Text("{\"ok\":false,\"finish\":false,\"code\":\"Unpaid\",\"points\":0,\"bonus\":0,\"message\":\"ยังไม่ได้ชำระเงิน\"}", "application/json");

        // ------------------------------------------------------------------ bus, taxi, travel pass

        private const int MoveTeleport = 0, MoveBus = 2, MoveTaxi = 3;
        private const long TaxiBasicCharge = 30;

        /// <summary>The stops: every gate of every map that has a spawn place, numbered map * 100 + gate.</summary>
        private IEnumerable<(int Map, int Gate, int Station, float[] At)> Stops() =>
            Gates().Where(g => g.Spawn.Length == 3).Select(g => (g.MapId, g.GateId, g.MapId * 100 + g.GateId, g.Spawn));

        private static Dictionary<int, string> mapTitles;

        /// <summary>The maps of the client's map table (Resources/Data/maps.json) by id, with their titles, read once.</summary>
        private static Dictionary<int, string> MapTitles
        {
            get
            {
                if (mapTitles == null)
                {
                    var titles = new Dictionary<int, string>();
                    string path = FindDataFile("maps.json");
                    if (path != null)
                    {
                        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                        foreach (JsonElement m in doc.RootElement.GetProperty("maps").EnumerateArray())
                            titles.TryAdd(Int(m, "id"), m.TryGetProperty("title", out JsonElement t) ? t.GetString() : "Map " + Int(m, "id"));
                    }
                    mapTitles = titles;
                }
                return mapTitles;
            }
        }

        /// <summary>The map's title in the client's map table.</summary>
        private static string MapTitle(int map) => MapTitles.TryGetValue(map, out string title) ? title : "Map " + map;

        /// <summary>BUS_STATIONS: int npc gaea id, int villages, per village int map id, str name, int stops, per stop int station, str name.</summary>
        private void SendBusStations(Session s, int npcGaeaId)
        {
            var byMap = Stops().GroupBy(x => x.Map).ToList();
            var w = new PacketWriter().I32(npcGaeaId).I32(byMap.Count);
            foreach (var map in byMap)
            {
                string title = MapTitle(map.Key);
                w.I32(map.Key).Str(title).I32(map.Count());
                foreach (var stop in map) w.I32(stop.Station).Str(title + " " + (stop.Gate + 1));
            }
            s.Send(Msg.BusStations, w);
        }

        private void MoveResult(Session s, int type, int fb) => s.Send(Msg.MoveMapResultFb, new PacketWriter().U8((byte)type).U8((byte)fb));

        /// <summary>BUS_REQ: int npc gaea id, int station -> MOVEMAP_RESULT_FB (bus, 1 ok / 0 fail) and MAP_CHANGE to the stop.</summary>
        [Packet(Msg.BusReq)]
        private void OnBusReq(Session s, PacketReader r)
        {
            r.I32();
            int station = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            var stop = Stops().FirstOrDefault(x => x.Station == station);
            if (stop.At == null || c.Down) { MoveResult(s, MoveBus, 0); return; }
            MoveResult(s, MoveBus, 1);
            MoveToMap(s, stop.Map, stop.Gate, stop.At[0], stop.At[1], stop.At[2]);
        }

        /// <summary>
        /// TAXI_OPEN: long card guid -> TAXI_STATIONS: long card guid, int basic charge, int maps, per map
        /// int index, int map id, str name, int stations, per station int index, int charge, str name, int npc mid, int npc sid.
        /// </summary>
        [Packet(Msg.TaxiOpen)]
        private void OnTaxiOpen(Session s, PacketReader r)
        {
            long card = r.I64();
            if (s.InWorld == null || !r.Ok) return;
            SendTaxiStations(s, card);
        }

        private void SendTaxiStations(Session s, long card)
        {
            Character c = s.InWorld;
            var byMap = Stops().GroupBy(x => x.Map).ToList();
            var w = new PacketWriter().I64(card).I32((int)TaxiBasicCharge).I32(byMap.Count);
            for (int m = 0; m < byMap.Count; m++)
            {
                string title = MapTitle(byMap[m].Key);
                var stops = byMap[m].ToList();
                w.I32(m).I32(byMap[m].Key).Str(title).I32(stops.Count);
                for (int i = 0; i < stops.Count; i++) w.I32(i).I32(byMap[m].Key == c.MapId ? 0 : 20).Str(title + " " + (stops[i].Gate + 1)).I32(0).I32(0);
            }
            s.Send(Msg.TaxiStations, w);
        }

        /// <summary>TAXI_REQ: long card guid, int map index, int station index -> the fare is paid and the character moved; 3 when the money is short.</summary>
        [Packet(Msg.TaxiReq)]
        private void OnTaxiReq(Session s, PacketReader r)
        {
            r.I64();
            int mapIndex = r.I32(), stationIndex = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            var byMap = Stops().GroupBy(x => x.Map).ToList();
            if (mapIndex < 0 || mapIndex >= byMap.Count) { MoveResult(s, MoveTaxi, 5); return; }
            var stops = byMap[mapIndex].ToList();
            if (stationIndex < 0 || stationIndex >= stops.Count) { MoveResult(s, MoveTaxi, 6); return; }
            long fare = TaxiBasicCharge + (byMap[mapIndex].Key == c.MapId ? 0 : 20);
            if (c.Money < fare) { MoveResult(s, MoveTaxi, 3); return; }
            c.Money -= fare;
            SendMoney(s, -fare);
            MoveResult(s, MoveTaxi, 1);
            var stop = stops[stationIndex];
            MoveToMap(s, stop.Map, stop.Gate, stop.At[0], stop.At[1], stop.At[2]);
        }

        /// <summary>
        /// TRAVEL_PASS_USE: long pass guid, byte mode (1 the school's start gate, setting the last-call
        /// point; 2, 4 and 5 see ItemUse.cs) -> MOVEMAP_RESULT_FB (teleport, 0 ok / 2 no valid pass / 3 down) and MAP_CHANGE.
        /// </summary>
        [Packet(Msg.TravelPassUse)]
        private void OnTravelPassUse(Session s, PacketReader r)
        {
            long guid = r.I64();
            byte mode = r.U8();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item pass = BagItem(c, guid);
            if (!LivePass(pass)) { MoveResult(s, MoveTeleport, 2); return; }
            if (c.Down) { MoveResult(s, MoveTeleport, 3); return; }
            if (mode != 1) { TravelPassMode(s, guid, mode); return; }
            MoveResult(s, MoveTeleport, 0);
            SetLastCall(s);
            MoveToSchoolStart(s);
        }

        // ------------------------------------------------------------------ crafting

        private sealed class Recipe
        {
            public uint Key;
            public List<(int Mid, int Sid, int Count)> Materials = new List<(int, int, int)>();
            public (int Mid, int Sid, int Count) Result;
            public int Rate, Level;
            public long Price;
            public bool RandomOption;
        }

        private static List<Recipe> recipes;

        /// <summary>The client's recipe table (Resources/Data/product_recipes.json).</summary>
        private static List<Recipe> Recipes()
        {
            if (recipes != null) return recipes;
            recipes = new List<Recipe>();
            string path = FindDataFile("product_recipes.json");
            if (path == null) return recipes;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (JsonElement e in doc.RootElement.GetProperty("recipes").EnumerateArray())
            {
                var rec = new Recipe { Key = (uint)e.GetProperty("key").GetInt64(), Rate = Int(e, "rate"), Level = Int(e, "level"), Price = e.GetProperty("price").GetInt64(), RandomOption = Flag(e, "randomOption") };
                ReadBox(e, "materials", rec.Materials);
                JsonElement res = e.GetProperty("result");
                rec.Result = (Int(res, "mainId"), Int(res, "subId"), Int(res, "count"));
                recipes.Add(rec);
            }
            return recipes;
        }

        private const byte CraftNoMaterial = 0, CraftShort = 1, CraftNoMoney = 5, CraftBagFull = 6, CraftFailed = 7, CraftLevel = 10, CraftDone = 17, CraftPartial = 19;

        private static int Owned(Character c, int mid, int sid) => c.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid && !i.Wrapped).Sum(i => i.Count);

        private void Take(Character c, int mid, int sid, int count)
        {
            foreach (Item i in c.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid && !i.Wrapped).ToList())
            {
                int n = Math.Min(count, i.Count);
                UseOne(c, i, n);
                count -= n;
                if (count == 0) return;
            }
        }

        /// <summary>
        /// PRODUCT_CRAFT_REQ: uint recipe key, int count -> materials and fees are taken per piece made
        /// (each succeeds at the recipe's rate), PRODUCT_CRAFT_FB: uint key, byte state, int asked, int made.
        /// </summary>
        [Packet(Msg.ProductCraftReq)]
        private void OnProductCraft(Session s, PacketReader r)
        {
            uint key = r.U32();
            int count = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            void Fb(byte state, int made) => s.Send(Msg.ProductCraftFb, new PacketWriter().U32(key).U8(state).I32(count).I32(made));
            Recipe rec = Recipes().FirstOrDefault(x => x.Key == key);
            if (rec == null || count <= 0) { Fb(CraftFailed, 0); return; }
            if (rec.Level != 65535 && c.Level < rec.Level) { Fb(CraftLevel, 0); return; }
            if (rec.Materials.Any(m => Owned(c, m.Mid, m.Sid) == 0)) { Fb(CraftNoMaterial, 0); return; }
            int byMats = rec.Materials.Select(m => Owned(c, m.Mid, m.Sid) / Math.Max(1, m.Count)).DefaultIfEmpty(count).Min();
            if (byMats == 0) { Fb(CraftShort, 0); return; }
            if (rec.Price > 0 && c.Money < rec.Price) { Fb(CraftNoMoney, 0); return; }
            int tries = Math.Min(count, Math.Min(byMats, rec.Price > 0 ? (int)Math.Min(int.MaxValue, c.Money / rec.Price) : count));
            int made = 0;
            long paid = 0;
            for (int i = 0; i < tries; i++)
            {
                if (FreeCell(c) < 0 && !c.Items.Any(x => x.Slot < 0 && x.Mid == rec.Result.Mid && x.Sid == rec.Result.Sid)) break;
                foreach (var m in rec.Materials) Take(c, m.Mid, m.Sid, m.Count);
                c.Money -= rec.Price;
                paid += rec.Price;
                if (Random.Shared.Next(100) < rec.Rate && GiveItem(c, rec.Result.Mid, rec.Result.Sid, rec.Result.Count))
                {
                    made++;
                    if (rec.RandomOption) RollOptionsOfNewest(c, rec.Result.Mid, rec.Result.Sid);
                }
            }
            Store.Save();
            SendItems(s);
            if (paid > 0) SendMoney(s, -paid);
            Fb(tries == 0 ? CraftBagFull : made == 0 ? CraftFailed : made < count ? CraftPartial : CraftDone, made);
        }

        // ------------------------------------------------------------------ odd-even gamble

        private sealed class GambleRound
        {
            public long Bet, Pot;
            public int Round, Guess = -1;
            public bool Rolled, Won;
        }

        private static readonly float[] GambleRates = { 1.5f, 2f, 3f, 4f, 5f };
        private const long GambleMinBet = 100, GambleMaxBet = 100000;
        private const int GambleOk = 0, GambleFail = 1, GambleMoneyFail = 2, GambleMaxBatting = 3, GambleWin = 5, GambleLose = 6, GambleAgainOk = 7, GambleFinishOk = 8;
        private readonly Dictionary<int, GambleRound> gambles = new Dictionary<int, GambleRound>();

        private void GambleFbOut(Session s, int result, int cs, long dividend, int round) =>
            s.Send(Msg.GambleFb, new PacketWriter().I32(result).I32(cs).I64(dividend).I64(0).U16((ushort)round));

        /// <summary>
        /// GAMBLE_REQ: int npc, int event (0 bet, 1 cancel, 2 pick, 3 again, 4 roll, 5 finish), int case
        /// (0 even, 1 odd), long bet -> GAMBLE_FB: int result, int case, long dividend, long 0, ushort
        /// round. The bet is taken when placed; a win multiplies the pot by the round's rate; a cancel
        /// after a win pays the pot out, and so does the fifth round's finish.
        /// </summary>
        [Packet(Msg.GambleReq)]
        private void OnGamble(Session s, PacketReader r)
        {
            r.I32();
            int ev = r.I32(), cs = r.I32();
            long bet = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            gambles.TryGetValue(s.Id, out GambleRound g);
            switch (ev)
            {
                case 0:
                    if (g != null) { GambleFbOut(s, GambleFail, 0, 0, 0); return; }
                    if (bet < GambleMinBet || bet > GambleMaxBet) { GambleFbOut(s, GambleMaxBatting, 0, 0, 0); return; }
                    if (c.Money < bet) { GambleFbOut(s, GambleMoneyFail, 0, 0, 0); return; }
                    c.Money -= bet;
                    gambles[s.Id] = new GambleRound { Bet = bet, Pot = bet, Round = 1 };
                    Store.Save();
                    SendMoney(s, -bet);
                    GambleFbOut(s, GambleOk, 0, 0, 1);
                    return;
                case 2:
                    if (g == null || g.Rolled) return;
                    g.Guess = cs == 1 ? 1 : 0;
                    return;
                case 4:
                    if (g == null || g.Guess < 0 || g.Rolled) return;
                    int rolled = Random.Shared.Next(2);
                    g.Rolled = true;
                    g.Won = rolled == g.Guess;
                    if (g.Won) g.Pot = (long)(g.Pot * GambleRates[Math.Min(g.Round, GambleRates.Length) - 1]);
                    else gambles.Remove(s.Id);
                    GambleFbOut(s, g.Won ? GambleWin : GambleLose, rolled, g.Won ? g.Pot : 0, g.Round);
                    Log(s, $"{c.Name} gambled round {g.Round}: {(g.Won ? "won" : "lost")}");
                    return;
                case 5:
                    if (g == null || !g.Won) return;
                    if (g.Round >= GambleRates.Length) PayGamble(s, g);
                    GambleFbOut(s, GambleFinishOk, 0, g.Pot, g.Round);
                    return;
                case 3:
                    if (g == null || !g.Won || g.Round >= GambleRates.Length) return;
                    g.Round++;
                    g.Guess = -1;
                    g.Rolled = g.Won = false;
                    GambleFbOut(s, GambleAgainOk, 0, g.Pot, g.Round);
                    return;
                case 1:
                    if (g != null && g.Won) PayGamble(s, g);
                    gambles.Remove(s.Id);
                    return;
            }
        }

        private void PayGamble(Session s, GambleRound g)
        {
            gambles.Remove(s.Id);
            s.InWorld.Money += g.Pot;
            Store.Save();
            SendMoney(s, g.Pot);
        }

        // ------------------------------------------------------------------ daily login

        private static readonly (int Day, (int Mid, int Sid, int Count)[] Items)[] LoginMilestones =
        {
            (1, new[] { (5, 0, 5) }),
            (3, new[] { (5, 1, 5) }),
            (7, new[] { (12, 2, 1) }),
        };
        private const int LoginMinLevel = 1, LoginNeedSec = 60, LoginMaxDays = 7;
        /// <summary>The sender's name on the daily login's posts.</summary>
        private const string LoginSender = "ล็อกอินรายวัน";

        /// <summary>The day is counted on the first state request of a (UTC) day.</summary>
        private static void CountLoginDay(Character c)
        {
            if (c.LastLoginDay == Today) return;
            c.LastLoginDay = Today;
            if (c.LoginDays >= LoginMaxDays)
            {
                c.LoginDays = 0;
                c.LoginClaimed.Clear();
            }
            c.LoginDays++;
        }

        /// <summary>
        /// DAILY_LOGIN_INFO: byte 1, byte flags (1 on, 2 level ok, 4 today counted, 8 claim here, 16
        /// loaded), int min level, need sec, today sec, days, max days, cycle, reset in, byte count,
        /// per milestone int day, byte state (0 not reached, 1 claimable, 2 claimed), byte items, per item int mid, sid, count.
        /// </summary>
        private void SendDailyLogin(Session s)
        {
            Character c = s.InWorld;
            int flags = 1 | (c.Level >= LoginMinLevel ? 2 : 0) | (c.LastLoginDay == Today ? 4 : 0) | 8 | 16;
            int resetIn = (int)(DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).TotalSeconds;
            var w = new PacketWriter().U8(1).U8((byte)flags).I32(LoginMinLevel).I32(LoginNeedSec).I32(LoginNeedSec)
                .I32(c.LoginDays).I32(LoginMaxDays).I32(1).I32(resetIn).U8((byte)LoginMilestones.Length);
            foreach (var m in LoginMilestones)
            {
                byte state = c.LoginClaimed.Contains(m.Day) ? (byte)2 : c.LoginDays >= m.Day ? (byte)1 : (byte)0;
                w.I32(m.Day).U8(state).U8((byte)m.Items.Length);
                foreach (var it in m.Items) w.I32(it.Mid).I32(it.Sid).I32(it.Count);
            }
            s.Send(Msg.DailyLoginInfo, w);
        }

        /// <summary>
        /// DAILY_LOGIN_REQ: byte op (1 state, 2 claim), [int day] -> DAILY_LOGIN_INFO; a claim first gets
        /// DAILY_LOGIN_CLAIM_FB: int day, byte result (0 ok, 1 not reached, 2 claimed, 3 an earlier one
        /// first, 7 no such day); the items go to the claimer's post box, one post each (POST_NOTIFY).
        /// </summary>
        [Packet(Msg.DailyLoginReq)]
        private void OnDailyLogin(Session s, PacketReader r)
        {
            byte op = r.U8();
            int day = op == 2 ? r.I32() : 0;
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            CountLoginDay(c);
            if (op == 2)
            {
                int index = Array.FindIndex(LoginMilestones, m => m.Day == day);
                byte result = index < 0 ? (byte)7
                    : c.LoginClaimed.Contains(day) ? (byte)2
                    : c.LoginDays < day ? (byte)1
                    : LoginMilestones.Take(index).Any(m => !c.LoginClaimed.Contains(m.Day)) ? (byte)3 : (byte)0;
                if (result == 0)
                {
                    // The window says the reward goes to the mail of the character that claims, taken from there into the bag.
                    foreach (var it in LoginMilestones[index].Items)
                    {
                        var item = new Item { Mid = it.Mid, Sid = it.Sid, Count = it.Count, Guid = Store.NewGuid(), BornTime = UnixNow };
                        c.Posts.Add(new Post { Id = nextPostId++, State = PostUnread, SenderName = LoginSender, SendUnix = UnixNow, Title = $"รางวัลล็อกอิน {day} วัน", Content = string.Empty, Item = item });
                    }
                    c.LoginClaimed.Add(day);
                }
                s.Send(Msg.DailyLoginClaimFb, new PacketWriter().I32(day).U8(result));
                if (result == 0) SendPostNotify(s, c);
            }
            Store.Save();
            SendDailyLogin(s);
        }

        // ------------------------------------------------------------------ attendance

        private const int AttConnection = 0, AttPointItem = 9;

        /// <summary>Today's book: be online 1 minute (counted from entering the world), buy one item in the mall.</summary>
        private (int Type, int Value, int Base, int Money, (int Mid, int Sid)[] Items)[] AttendanceTasks(Session s)
        {
            Character c = s.InWorld;
            if (c.AttendanceDay != Today)
            {
                c.AttendanceDay = Today;
                c.AttendanceTaken.Clear();
                c.MallBuysToday = 0;
            }
            worldSince.TryGetValue(s.Id, out DateTime since);
            int minutes = since == default ? 0 : (int)(DateTime.UtcNow - since).TotalMinutes;
            return new[]
            {
                (AttConnection, minutes, 1, 100, new[] { (5, 0) }),
                (AttPointItem, c.MallBuysToday, 1, 200, new[] { (5, 1) }),
            };
        }

        private readonly Dictionary<int, DateTime> worldSince = new Dictionary<int, DateTime>();

        /// <summary>
        /// ATTENDANCE_SYNC: byte day, byte tasks, byte open, per task byte type, byte status, int value,
        /// base, point, exp, money, byte items, 3 x (ushort mid, ushort sid), byte taken.
        /// </summary>
        private void SendAttendance(Session s, bool open)
        {
            var tasks = AttendanceTasks(s);
            Character c = s.InWorld;
            var w = new PacketWriter().U8((byte)DateTime.UtcNow.Day).U8((byte)tasks.Length).U8(open ? (byte)1 : (byte)0);
            for (int i = 0; i < tasks.Length; i++)
            {
                var t = tasks[i];
                w.U8((byte)t.Type).U8(t.Value >= t.Base ? (byte)1 : (byte)0).I32(t.Value).I32(t.Base).I32(0).I32(0).I32(t.Money).U8((byte)t.Items.Length);
                for (int j = 0; j < 3; j++) w.U16((ushort)(j < t.Items.Length ? t.Items[j].Mid : 0)).U16((ushort)(j < t.Items.Length ? t.Items[j].Sid : 0));
                w.U8(c.AttendanceTaken.Contains(i) ? (byte)1 : (byte)0);
            }
            s.Send(Msg.AttendanceSync, w);
        }

        /// <summary>Called by the join (Login.cs) once the character is in the world, before its join answer goes out.</summary>
        partial void OnWindowsWorldEntered(Session s);

        /// <summary>Online time counts from entering the world.</summary>
        partial void OnWindowsWorldEntered(Session s) => worldSince[s.Id] = DateTime.UtcNow;

        /// <summary>Called by BONUS_TIME_REQ (Play.cs), which the client sends once its world listens.</summary>
        partial void OnWindowsWorldAttached(Session s);

        private readonly Dictionary<int, System.Threading.Timer> bookTimers = new Dictionary<int, System.Threading.Timer>();

        /// <summary>
        /// The book is sent once the client's world listens; when the online task is done (a minute after
        /// the entry) a sync opens it over the game (the client opens it only when a sync asks). The
        /// worn costumes and the look go to the player and the others on the map then too, and the
        /// last-call point to the player.
        /// </summary>
        partial void OnWindowsWorldAttached(Session s)
        {
            SendAttendance(s, false);
            SendFashion(s);
            SendAppearance(s);
            SendInvenLine(s);
            SendArmSet(s, 0);
            SendLastCall(s);
            Character c = s.InWorld;
            if (bookTimers.Remove(s.Id, out System.Threading.Timer old)) old.Dispose();
            worldSince.TryGetValue(s.Id, out DateTime since);
            TimeSpan due = since.AddMinutes(1) - DateTime.UtcNow;
            bookTimers[s.Id] = new System.Threading.Timer(_ =>
            {
                lock (Gate)
                    if (s.InWorld == c && c.AttendanceTaken.Count == 0) SendAttendance(s, true);
            }, null, due < TimeSpan.Zero ? TimeSpan.Zero : due, System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>ATTENDANCE_OPEN_REQ -> ATTENDANCE_SYNC with the open flag.</summary>
        [Packet(Msg.AttendanceOpenReq)]
        private void OnAttendanceOpen(Session s, PacketReader r)
        {
            if (s.InWorld == null) return;
            SendAttendance(s, true);
        }

        /// <summary>
        /// ATTENDANCE_TAKE_REWARD_REQ: byte task -> ATTENDANCE_TAKE_REWARD_FB: byte task, byte ok, byte
        /// code (0 ok, 1 not done, 2 taken, 3 bag full); the money and items of a done task.
        /// </summary>
        [Packet(Msg.AttendanceTakeRewardReq)]
        private void OnAttendanceTake(Session s, PacketReader r)
        {
            int index = r.U8();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            var tasks = AttendanceTasks(s);
            byte code = index >= tasks.Length || tasks[index].Value < tasks[index].Base ? (byte)1
                : c.AttendanceTaken.Contains(index) ? (byte)2 : (byte)0;
            if (code == 0)
            {
                foreach (var it in tasks[index].Items)
                    if (!GiveItem(c, it.Mid, it.Sid, 1)) code = 3;
                if (code == 0)
                {
                    c.AttendanceTaken.Add(index);
                    c.Money += tasks[index].Money;
                    SendMoney(s, tasks[index].Money);
                }
                SendItems(s);
                Store.Save();
            }
            s.Send(Msg.AttendanceTakeRewardFb, new PacketWriter().U8((byte)index).U8(code == 0 ? (byte)1 : (byte)0).U8(code));
            SendAttendance(s, false);
        }

        // ------------------------------------------------------------------ event window

        /// <summary>
        /// EVENT_REQ -> EVENT_STATE: float exp, drop, money scales, byte free PK always, byte free PK on,
        /// int its seconds left, byte start hour, byte hours, byte bright on, int its seconds left;
        /// byte dungeons, per dungeon int id, int per day, int entries left; byte switches, per switch
        /// str id, byte on, byte weekdays, str time; byte data rows (none); long server clock, byte timed rows (none).
        /// </summary>
        [Packet(Msg.EventStateReq)]
        private void OnEventState(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            var w = new PacketWriter().F32(1f).F32(1f).F32(1f).U8(0).U8(0).I32(0).U8(20).U8(2).U8(0).I32(0);
            w.U8((byte)EventDungeons.Length);
            foreach (var d in EventDungeons) w.I32(d.Id).I32(d.PerDay).I32(EntriesLeft(c, d));
            var switches = new (string Id, string Time)[] { ("attend", "00:00"), ("dungeon", "00:00"), ("oddeven", "00:00"), ("lastsurvivor", "20:00") };
            w.U8((byte)switches.Length);
            foreach (var sw in switches) w.Str(sw.Id).U8(1).U8(0x7F).Str(sw.Time);
            w.U8(0).I64(UnixNow).U8(0);
            s.Send(Msg.EventState, w);
        }

        // ------------------------------------------------------------------ buff box and VIP room

        private static readonly (int Mid, int Sid)[] BuffBoxChoices = { (14, 3), (14, 8), (12, 3), (12, 5), (13, 3), (13, 5) };

        private const int BuffBoxLevel = 9;
        private const float BuffBoxSeconds = 1800f;

        /// <summary>
        /// BUFF_BOX_USE: long box guid, int skill mid, int skill sid -> one box is spent, the buff is put
        /// on the user and the party members on its map (SKILL_FACT_HOLD to each, as RanBuffClient reads
        /// it: int holder, byte slot, int mid, int sid, int level, float seconds left, int flags, int
        /// caster; the slot is the buff's place in the box's list), BUFF_BOX_FB: int code (0 ok, 1 no
        /// box, 2 not a listed buff, 3 down), int mid, int sid, int characters buffed.
        /// </summary>
        [Packet(Msg.BuffBoxUse)]
        private void OnBuffBoxUse(Session s, PacketReader r)
        {
            long guid = r.I64();
            int mid = r.I32(), sid = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = BagItem(c, guid);
            int code = box == null || DefOf(box.Mid, box.Sid)?.Type != "BUFF_BOX" ? 1
                : Array.IndexOf(BuffBoxChoices, (mid, sid)) < 0 ? 2 : c.Down ? 3 : 0;
            int total = 0;
            if (code == 0)
            {
                UseOne(c, box);
                Store.Save();
                SendItems(s);
                byte slot = (byte)Array.IndexOf(BuffBoxChoices, (mid, sid));
                foreach (Session m in PartySessions(s).Where(m => m.InWorld != null && m.InWorld.MapId == c.MapId && !m.InWorld.Down))
                {
                    HoldFact(m, slot, mid, sid, BuffBoxLevel, BuffBoxSeconds, c.ChaNum);
                    total++;
                }
            }
            s.Send(Msg.BuffBoxFb, new PacketWriter().I32(code).I32(mid).I32(sid).I32(total));
        }

        private const int VipLimitSec = 4 * 3600;
        private readonly Dictionary<int, DateTime> vipEnteredAt = new Dictionary<int, DateTime>();

        private int VipUsed(Session s)
        {
            Character c = s.InWorld;
            if (c.VipDay != Today) { c.VipDay = Today; c.VipUsedSec = 0; }
            int running = vipEnteredAt.TryGetValue(s.Id, out DateTime at) ? (int)(DateTime.UtcNow - at).TotalSeconds : 0;
            return Math.Min(VipLimitSec, c.VipUsedSec + running);
        }

        /// <summary>
        /// VIP_ROOM_REQ: byte op (1 status, 2 enter, 3 leave), long pass guid -> VIP_ROOM_INFO: int used
        /// today, int limit, int pass seconds left, byte in room, byte boss state, int boss cooldown,
        /// int reset in. Entering needs a VIP pass with time left and budget left today.
        /// </summary>
        [Packet(Msg.VipRoomReq)]
        private void OnVipRoom(Session s, PacketReader r)
        {
            byte op = r.U8();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item pass = guid != 0 ? BagItem(c, guid) : c.Items.FirstOrDefault(i => i.Slot < 0 && DefOf(i.Mid, i.Sid)?.Type == "VIP_ROOM_PASS");
            bool valid = pass != null && DefOf(pass.Mid, pass.Sid)?.Type == "VIP_ROOM_PASS" && SecondsLeft(pass) > 0;
            if (op == 2 && valid && VipUsed(s) < VipLimitSec && !vipEnteredAt.ContainsKey(s.Id)) vipEnteredAt[s.Id] = DateTime.UtcNow;
            if (op == 3 && vipEnteredAt.ContainsKey(s.Id))
            {
                c.VipUsedSec = VipUsed(s);
                vipEnteredAt.Remove(s.Id);
                Store.Save();
            }
            int used = VipUsed(s);
            int cardLeft = valid ? (int)Math.Min(int.MaxValue, SecondsLeft(pass)) : 0;
            int resetIn = (int)(DateTime.UtcNow.Date.AddDays(1) - DateTime.UtcNow).TotalSeconds;
            s.Send(Msg.VipRoomInfo, new PacketWriter().I32(used).I32(VipLimitSec).I32(cardLeft)
                .U8(vipEnteredAt.ContainsKey(s.Id) ? (byte)1 : (byte)0).U8(0).I32(0).I32(resetIn));
        }

        // ------------------------------------------------------------------ report and inspect

        /// <summary>Reports the server has received: reporter, target, kind, reason, comment, time.</summary>
        public readonly List<(string Reporter, string Target, byte Kind, byte Reason, string Comment, DateTime At)> PlayerReports =
            new List<(string, string, byte, byte, string, DateTime)>();

        /// <summary>
        /// PLAYER_REPORT_REQ: byte kind, byte reason, int chat type, str target, str comment, str quote
        /// -> kept, PLAYER_REPORT_FB: byte code (0 sent, 1 over 10 an hour, 2 the same player within 10
        /// minutes, 3 no such player, 4 oneself), str target, str text.
        /// </summary>
        [Packet(Msg.PlayerReportReq)]
        private void OnPlayerReport(Session s, PacketReader r)
        {
            byte kind = r.U8(), reason = r.U8();
            r.I32();
            string target = r.Str().Trim(), comment = r.Str();
            r.Str();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            DateTime now = DateTime.UtcNow;
            var mine = PlayerReports.Where(p => p.Reporter == c.Name).ToList();
            byte code = string.Equals(target, c.Name, StringComparison.OrdinalIgnoreCase) ? (byte)4
                : !Store.AllCharacters.Any(o => string.Equals(o.Name, target, StringComparison.OrdinalIgnoreCase)) ? (byte)3
                : mine.Count(p => now - p.At < TimeSpan.FromHours(1)) >= 10 ? (byte)1
                : mine.Any(p => string.Equals(p.Target, target, StringComparison.OrdinalIgnoreCase) && now - p.At < TimeSpan.FromMinutes(10)) ? (byte)2
                : (byte)0;
            if (code == 0)
            {
                PlayerReports.Add((c.Name, target, kind, reason, comment, now));
                Log(s, $"{c.Name} reported {target} (kind {kind}, reason {reason})");
            }
            s.Send(Msg.PlayerReportFb, new PacketWriter().U8(code).Str(target).Str(code == 3 ? "ไม่พบผู้เล่นชื่อนี้" : string.Empty));
        }

        /// <summary>
        /// REFER_CHAR_REQ: int chaNum -> REFER_CHAR_INFO (see WorldNet.HandleReferCharInfo): the
        /// character's name, level, class, stats, four worn pieces, skills and every worn slot; then
        /// REFER_CHAR_FB: 0 shown, 1 it keeps its items private (only the look and level are shown), 2 not here.
        /// </summary>
        [Packet(Msg.ReferCharReq)]
        private void OnReferChar(Session s, PacketReader r)
        {
            int chaNum = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Session other = Sessions.FirstOrDefault(x => x.InWorld != null && x.InWorld.ChaNum == chaNum && x.Channel == s.Channel);
            if (other == null) { s.Send(Msg.ReferCharFb, new PacketWriter().I32(2)); return; }
            Character t = other.InWorld;
            bool open = t.InspectPublic || t == s.InWorld;
            var w = new PacketWriter().I32(t.ChaNum).Str32(t.Name).I32(t.Level).I32(t.ClassIndex).I32(t.School).I32(t.Sex);
            foreach (int v in new[] { t.Pow, t.Str, t.Spi, t.Dex, t.Int, t.Sta }) w.I32(open ? v : 0);
            w.I32(t.MaxHp).I32(t.MaxMp).I32(t.MaxSp);
            w.I32(open ? t.Sta * 2 + t.Level : 0).I32(open ? t.Pow * 2 + t.Str : 0).I32(open ? t.Dex * 2 : 0).I32(open ? t.Int * 2 + t.Spi : 0);
            foreach (int slot in new[] { 0, 1, 2, 5 })
            {
                Item worn = t.WornAt(slot);
                w.I32(worn?.Mid ?? 0).I32(worn?.Sid ?? -1).U8((byte)(worn != null ? Math.Max(worn.GradeDamage, worn.GradeDefense) : 0));
            }
            List<Skill> skills = open ? t.Skills : new List<Skill>();
            w.U8((byte)Math.Min(255, skills.Count));
            foreach (Skill k in skills.Take(255)) w.I32(k.Mid).I32(k.Sid).U8((byte)k.Level);
            List<Item> wornAll = t.Items.Where(i => i.Slot >= 0).OrderBy(i => i.Slot).ToList();
            w.U8((byte)wornAll.Count);
            foreach (Item i in wornAll) w.U8((byte)i.Slot).I32(i.Mid).I32(i.Sid).U8((byte)Math.Max(i.GradeDamage, i.GradeDefense));
            s.Send(Msg.ReferCharInfo, w);
            s.Send(Msg.ReferCharFb, new PacketWriter().I32(open ? 0 : 1));
        }

        partial void OnWindowsSessionClosed(Session session)
        {
            gambles.Remove(session.Id);
            worldSince.Remove(session.Id);
            if (bookTimers.Remove(session.Id, out System.Threading.Timer book)) book.Dispose();
            if (vipEnteredAt.Remove(session.Id, out DateTime at) && session.InWorld != null)
                session.InWorld.VipUsedSec = Math.Min(VipLimitSec, session.InWorld.VipUsedSec + (int)(DateTime.UtcNow - at).TotalSeconds);
        }
    }
}
