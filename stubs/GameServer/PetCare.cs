// Stand-in for the game server (not the real server): pet care (play, food, skills, colour and style, dual skill, skin pack, accessories), vehicle care (battery, boost) and the summon an NPC hires out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint PetFull = 9389;
        public const uint PetGiveFood = 9390;
        public const uint PetGiveFoodFb = 9391;
        public const uint PetLearnSkill = 9392;
        public const uint PetLearnSkillFb = 9393;
        public const uint PetChangeActiveSkill = 9394;
        public const uint PetSkillFact = 9395;
        public const uint PetChangeColorStyle = 9398;
        public const uint PetFunny = 9408;
        public const uint PetFunnyBrd = 9409;
        public const uint PetSkillSlotExpansion = 9411;
        public const uint PetSkillSlotExpansionFb = 9412;
        public const uint PetSkinPackOpen = 9413;
        public const uint PetSkinPackFb = 9414;
        public const uint PetColorStyleFb = 9417;
        public const uint PetAccToSlot = 9418;
        public const uint PetAccFb = 9419;
        public const uint PetAccSlotToInven = 9445;
        public const uint PetChangeActiveSkillFb = 9447;

        public const uint VehicleBattery = 9354;
        public const uint VehicleGiveBattery = 9355;
        public const uint VehicleGiveBatteryFb = 9356;
        public const uint BikeBoostLearn = 9357;
        public const uint BikeBoostLearnFb = 9358;
        public const uint BikeBoostUse = 9359;
        public const uint BikeBoostFb = 9360;
        public const uint BikeBoostBrd = 9361;

        public const uint HireSummonReq = 9400;
        public const uint HireSummonFb = 9401;
        public const uint SummonSpawnBrd = 9402;
        public const uint SummonDespawnBrd = 9403;
        public const uint SummonMoveBrd = 9404;
    }

    public sealed partial class Pet
    {
        public int Style, Color;
        public int SkillSlots = 1;
        /// <summary>Slot A's skill (mid, sid) then slot B's; -1 empty.</summary>
        public int[] Active = { -1, -1, -1, -1 };
        public List<Skill> Learned = new List<Skill>();
        /// <summary>The accessories worn in suits 9 and 10.</summary>
        public Item[] Acc = new Item[2];
        /// <summary>The crow the pet looks like while a skin pack lasts (until <see cref="SkinEnds"/>, unix seconds).</summary>
        public int SkinCrow;
        public long SkinEnds;
    }

    /// <summary>A vehicle's battery and booster, known by its item.</summary>
    public sealed class VehicleState
    {
        public long Guid;
        public int Full = Server.VehicleMaxFull;
        public bool Booster;
        [System.Text.Json.Serialization.JsonIgnore] public int Boost;
        [System.Text.Json.Serialization.JsonIgnore] public DateTime BoostUntil;
    }

    public sealed partial class Character
    {
        public List<VehicleState> Vehicles = new List<VehicleState>();
        /// <summary>When the pet out next gets hungrier and the ridden vehicle's battery next runs down.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public DateTime CareAt;
        /// <summary>The hired summon (0 none) and its crow.</summary>
        [System.Text.Json.Serialization.JsonIgnore] public int SummonId, SummonCrow;
    }

    /// <summary>
    /// Payloads (little-endian, str = u16 length + UTF-8) as RanPetClient, RanVehicleClient and
    /// RanSummonPlaceholder write and read them.
    /// </summary>
    public sealed partial class Server
    {
        // ================================================================== pet

        /// <summary>Styles every pet may take, and the hunger a pet out gets (and the battery a ridden vehicle uses) every <see cref="CareSeconds"/>.</summary>
        private const int PetStyles = 3, PetHunger = 10, BatteryUse = 10, CareSeconds = 20;
        private const int PetSkinSeconds = 3600;
        private const int PetOk = 0, PetFail = 1, PetNoItem = 2, PetBadItem = 3;
        private const int PetFoodInvalidCard = 3, PetLearnAlready = 4, PetSlotsFull = 4, PetSlotNoPet = 5, PetSkinOver = 3, PetSkinNoPet = 4;
        private const int PetLookSkin = 6, PetLookNoPet = 7, PetAccBagFull = 4;
        private const int PetSkillLocked = 2, PetSkillNotLearned = 3, PetSkillDuplicate = 4;

        private static Pet PetOutOf(Character c) => c.PetOut != 0 ? c.Pets.FirstOrDefault(p => p.CardGuid == c.PetOut) : null;

        /// <summary>
        /// PET_INFO's care part: int style, int styles, byte colour changeable 1, int skill slots,
        /// 2 x (int mid, int sid) active skills, byte n + n x (int mid, int sid, short level)
        /// learned, 2 x (byte worn [+ item record]) accessories, byte skin [+ int mob mid, int mob
        /// sid 0, str name, int seconds left].
        /// </summary>
        private static PacketWriter WritePetCare(PacketWriter w, Pet pet)
        {
            w.I32(pet.Style).I32(PetStyles).U8(1).I32(pet.SkillSlots);
            foreach (int id in pet.Active) w.I32(id);
            w.U8((byte)pet.Learned.Count);
            foreach (Skill k in pet.Learned) w.I32(k.Mid).I32(k.Sid).U16((ushort)k.Level);
            foreach (Item acc in pet.Acc)
                if (acc == null) w.U8(0); else WriteItemRecord(w.U8(1), acc);
            bool skin = pet.SkinEnds > UnixNow;
            w.Bool(skin);
            if (skin) w.I32(pet.SkinCrow).I32(0).Str(CrowNameTable[pet.SkinCrow]).I32((int)(pet.SkinEnds - UnixNow));
            return w;
        }

        /// <summary>PET_FUNNY: int funny -> PET_FUNNY_BRD: int funny, to the owner (the reader plays it on the own pet).</summary>
        [Packet(Msg.PetFunny)]
        private void OnPetFunny(Session s, PacketReader r)
        {
            int funny = r.I32();
            if (s.InWorld == null || !r.Ok || PetOutOf(s.InWorld) == null) return;
            s.Send(Msg.PetFunnyBrd, new PacketWriter().I32(funny));
        }

        /// <summary>
        /// PET_GIVE_FOOD: long card, long food -> PET_GIVE_FOOD_FB: int fb (0 fed, 1 full or never
        /// called, 2 not food, 3 not a pet card), int fullness; fed: the food's cureVolume more
        /// fullness, and PET_FULL when that pet is out.
        /// </summary>
        [Packet(Msg.PetGiveFood)]
        private void OnPetGiveFood(Session s, PacketReader r)
        {
            long cardGuid = r.I64(), foodGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, cardGuid), food = BagItem(c, foodGuid);
            Pet pet = card != null ? c.Pets.FirstOrDefault(p => p.CardGuid == card.Guid) : null;
            int fb = !IsCard(card, "PET_CARD") ? PetFoodInvalidCard : !IsCard(food, "PET_FOOD") ? PetNoItem
                : pet == null || pet.Full >= PetMaxFull ? PetFail : PetOk;
            if (fb == PetOk)
            {
                pet.Full = Math.Min(PetMaxFull, pet.Full + DefOf(food.Mid, food.Sid).CureVolume);
                UseOne(c, food);
                Store.Save();
                SendItems(s);
                if (c.PetOut == pet.CardGuid) s.Send(Msg.PetFull, new PacketWriter().I32(pet.Full));
            }
            s.Send(Msg.PetGiveFoodFb, new PacketWriter().I32(fb).I32(pet?.Full ?? 0));
        }

        /// <summary>
        /// PET_LEARN_SKILL: long book -> PET_INFO, PET_LEARN_SKILL_FB: int fb (0 learned, 2 no book,
        /// 3 not a pet skill book, 4 known already), int mid, int sid. A book teaches the pet out the
        /// skill numbered as the book.
        /// </summary>
        [Packet(Msg.PetLearnSkill)]
        private void OnPetLearnSkill(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item book = BagItem(c, guid);
            Pet pet = PetOutOf(c);
            int fb = pet == null ? PetFail : book == null ? PetNoItem : !IsCard(book, "PET_SKILL_BOOK") ? PetBadItem
                : pet.Learned.Any(k => k.Mid == book.Mid && k.Sid == book.Sid) ? PetLearnAlready : PetOk;
            if (fb == PetOk)
            {
                pet.Learned.Add(new Skill(book.Mid, book.Sid, 0));
                UseOne(c, book);
                Store.Save();
                SendItems(s);
                SendPet(s);
            }
            s.Send(Msg.PetLearnSkillFb, new PacketWriter().I32(fb).I32(book?.Mid ?? 0).I32(book?.Sid ?? 0));
        }

        /// <summary>
        /// PET_CHANGE_ACTIVE_SKILL: int slot, int mid, int sid (-1 empties) -> PET_CHANGE_ACTIVE_SKILL_FB:
        /// int fb (0 set, 2 slot not open, 3 not learned, 4 in the other slot), int slot, int mid, int sid.
        /// </summary>
        [Packet(Msg.PetChangeActiveSkill)]
        private void OnPetChangeActiveSkill(Session s, PacketReader r)
        {
            int slot = r.I32(), mid = r.I32(), sid = r.I32();
            if (s.InWorld == null || !r.Ok) return;
            Pet pet = PetOutOf(s.InWorld);
            int fb = pet == null ? PetFail : slot < 0 || slot >= pet.SkillSlots ? PetSkillLocked
                : mid >= 0 && !pet.Learned.Any(k => k.Mid == mid && k.Sid == sid) ? PetSkillNotLearned
                : mid >= 0 && pet.Active[2 - slot * 2] == mid && pet.Active[3 - slot * 2] == sid ? PetSkillDuplicate : PetOk;
            if (fb == PetOk)
            {
                pet.Active[slot * 2] = mid;
                pet.Active[slot * 2 + 1] = sid;
                Store.Save();
            }
            s.Send(Msg.PetChangeActiveSkillFb, new PacketWriter().I32(fb).I32(slot).I32(mid).I32(sid));
            if (fb == PetOk) SendPetFact(s, pet, slot);
        }

        private static Dictionary<(int, int), (int Type, float[] Values)> skillRows;

        /// <summary>A skill's basic type and its levels' values in the client's skill table (Resources/Data/skills.json), read once.</summary>
        private static (int Type, float[] Values) SkillRow(int mid, int sid)
        {
            if (skillRows == null)
            {
                skillRows = new Dictionary<(int, int), (int, float[])>();
                string path = FindDataFile("skills.json");
                if (path != null)
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (JsonElement k in doc.RootElement.GetProperty("skills").EnumerateArray())
                        skillRows[(Int(k, "mainId"), Int(k, "subId"))] = (Int(k, "basicType"),
                            k.GetProperty("levels").EnumerateArray().Select(l => l.GetProperty("value").GetSingle()).ToArray());
                }
            }
            return skillRows.TryGetValue((mid, sid), out var row) ? row : (0, Array.Empty<float>());
        }

        /// <summary>
        /// PET_SKILL_FACT: byte slot, int mid, int sid, int basic type, float value: the effect of the
        /// slot's skill, its type and its learned level's value from the skill table; mid -1 when the
        /// slot is empty (the fact ends).
        /// </summary>
        private static void SendPetFact(Session s, Pet pet, int slot)
        {
            int mid = pet.Active[slot * 2], sid = pet.Active[slot * 2 + 1];
            var row = SkillRow(mid, sid);
            int level = pet.Learned.FirstOrDefault(k => k.Mid == mid && k.Sid == sid).Level;
            float value = row.Values.Length > 0 ? row.Values[Math.Min(level, row.Values.Length - 1)] : 0f;
            s.Send(Msg.PetSkillFact, new PacketWriter().U8((byte)slot).I32(mid).I32(sid).I32(row.Type).F32(value));
        }

        /// <summary>
        /// PET_CHANGE_COLOR_STYLE: long card, byte kind (0 colour, 1 style), int value -> PET_INFO,
        /// PET_COLOR_STYLE_FB: int fb (0 changed, 2 no card, 3 not that card, 6 a skin is on, 7 no
        /// pet out), int kind. The card is used up.
        /// </summary>
        [Packet(Msg.PetChangeColorStyle)]
        private void OnPetChangeColorStyle(Session s, PacketReader r)
        {
            long guid = r.I64();
            byte kind = r.U8();
            int value = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            Pet pet = PetOutOf(c);
            int fb = pet == null ? PetLookNoPet : card == null ? PetNoItem
                : !IsCard(card, kind == 0 ? "PET_COLOR_CARD" : "PET_STYLE_CARD") ? PetBadItem : pet.SkinEnds > UnixNow ? PetLookSkin : PetOk;
            if (fb == PetOk)
            {
                if (kind == 0) pet.Color = value; else pet.Style = value;
                UseOne(c, card);
                Store.Save();
                SendItems(s);
                SendPet(s);
            }
            s.Send(Msg.PetColorStyleFb, new PacketWriter().I32(fb).I32(kind));
        }

        /// <summary>
        /// PET_SKILL_SLOT_EXPANSION: long card -> PET_SKILL_SLOT_EXPANSION_FB: int fb (0 slot B
        /// open, 2 no card, 3 not a dual skill card, 4 open already, 5 no pet out), int skill slots.
        /// </summary>
        [Packet(Msg.PetSkillSlotExpansion)]
        private void OnPetSkillSlotExpansion(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            Pet pet = PetOutOf(c);
            int fb = pet == null ? PetSlotNoPet : card == null ? PetNoItem : !IsCard(card, "PET_DUAL_SKILL") ? PetBadItem
                : pet.SkillSlots >= 2 ? PetSlotsFull : PetOk;
            if (fb == PetOk)
            {
                pet.SkillSlots = 2;
                UseOne(c, card);
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.PetSkillSlotExpansionFb, new PacketWriter().I32(fb).I32(pet?.SkillSlots ?? 1));
        }

        /// <summary>
        /// PET_SKIN_PACK_OPEN: long pack -> PET_INFO, PET_SKIN_PACK_FB: int fb (0 the pet looks like
        /// one of the map's crows for an hour, 2 no pack, 4 no pet out), str the crow's name; when
        /// the hour is over, PET_INFO and PET_SKIN_PACK_FB 3.
        /// </summary>
        [Packet(Msg.PetSkinPackOpen)]
        private void OnPetSkinPackOpen(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item pack = BagItem(c, guid);
            Pet pet = PetOutOf(c);
            int fb = pet == null ? PetSkinNoPet : !IsCard(pack, "PET_SKIN_PACK") ? PetNoItem : PetOk;
            if (fb == PetOk)
            {
                pet.SkinCrow = Random.Shared.Next(1, BossCrowId);
                pet.SkinEnds = UnixNow + PetSkinSeconds;
                UseOne(c, pack);
                Store.Save();
                SendItems(s);
                SendPet(s);
            }
            s.Send(Msg.PetSkinPackFb, new PacketWriter().I32(fb).Str(fb == PetOk ? CrowNameTable[pet.SkinCrow] : string.Empty));
        }

        /// <summary>
        /// PET_ACC_TO_SLOT: long item, int suit (9, 10) -> PLAYER_ITEMS, PET_INFO, PET_ACC_FB: int fb
        /// (0 worn, 2 not in the bag, 3 not an accessory of that suit), int suit; one worn there
        /// before goes back into the bag.
        /// </summary>
        [Packet(Msg.PetAccToSlot)]
        private void OnPetAccToSlot(Session s, PacketReader r)
        {
            long guid = r.I64();
            int suit = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item acc = BagItem(c, guid);
            Pet pet = PetOutOf(c);
            int fb = pet == null ? PetFail : acc == null ? PetNoItem
                : (suit != 9 && suit != 10) || DefOf(acc.Mid, acc.Sid)?.SuitSlot != suit ? PetBadItem : PetOk;
            if (fb == PetOk)
            {
                c.Items.Remove(acc);
                acc.Cell = -1;
                Item old = pet.Acc[suit - 9];
                pet.Acc[suit - 9] = acc;
                if (old != null) PutInBag(c, old);
                Store.Save();
                SendItems(s);
                SendPet(s);
            }
            s.Send(Msg.PetAccFb, new PacketWriter().I32(fb).I32(suit));
        }

        /// <summary>PET_ACC_SLOT_TO_INVEN: int suit -> PLAYER_ITEMS, PET_INFO, PET_ACC_FB: int fb (0 back in the bag, 2 nothing worn there, 4 bag full), int suit.</summary>
        [Packet(Msg.PetAccSlotToInven)]
        private void OnPetAccSlotToInven(Session s, PacketReader r)
        {
            int suit = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Pet pet = PetOutOf(c);
            Item acc = pet != null && (suit == 9 || suit == 10) ? pet.Acc[suit - 9] : null;
            int fb = pet == null ? PetFail : acc == null ? PetNoItem : FreeCells(c) <= 0 ? PetAccBagFull : PetOk;
            if (fb == PetOk)
            {
                pet.Acc[suit - 9] = null;
                PutInBag(c, acc);
                Store.Save();
                SendItems(s);
                SendPet(s);
            }
            s.Send(Msg.PetAccFb, new PacketWriter().I32(fb).I32(suit));
        }

        // ================================================================== vehicle

        public const int VehicleMaxFull = 1000;
        private const int BatteryOk = 0, BatteryFull = 1, BatteryBadItem = 3;
        private const int BoostLearnOk = 1, BoostLearnNoItem = 2, BoostLearnBadItem = 3, BoostLearnNotBike = 4;
        private const int BoostUseOk = 1, BoostNoVehicle = 2, BoostNotBike = 3, BoostNotDriver = 4, BoostNotLearned = 5;
        private const int BoostDelayed = 6, BoostUsing = 7, BoostLowBattery = 8, BoostMinFull = 10;
        private const int BoostOff = 0, BoostOn = 1, BoostWait = 2;
        private const int BoostSeconds = 6, BoostDelaySeconds = 20;

        /// <summary>The battery and booster of a vehicle item, made full on first sight.</summary>
        private static VehicleState VehicleStateOf(Character c, Item v)
        {
            VehicleState st = c.Vehicles.FirstOrDefault(x => x.Guid == v.Guid);
            if (st != null) return st;
            st = new VehicleState { Guid = v.Guid };
            c.Vehicles.Add(st);
            return st;
        }

        /// <summary>
        /// VEHICLE_GIVE_BATTERY: long battery, long vehicle (0 the worn one) -> VEHICLE_BATTERY: int
        /// full, VEHICLE_GIVE_BATTERY_FB: byte fb (0 charged, 1 full already, 3 no battery or no
        /// vehicle), int full, int battery mid, int battery sid. The battery adds its cureVolume.
        /// </summary>
        [Packet(Msg.VehicleGiveBattery)]
        private void OnVehicleGiveBattery(Session s, PacketReader r)
        {
            long batteryGuid = r.I64(), vehicleGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item battery = BagItem(c, batteryGuid);
            Item v = vehicleGuid != 0 ? c.Items.FirstOrDefault(i => i.Guid == vehicleGuid && IsCard(i, "VEHICLE")) : VehicleOf(c);
            VehicleState st = v != null ? VehicleStateOf(c, v) : null;
            int fb = st == null || !IsCard(battery, "VEHICLE_OIL") ? BatteryBadItem : st.Full >= VehicleMaxFull ? BatteryFull : BatteryOk;
            if (fb == BatteryOk)
            {
                st.Full = Math.Min(VehicleMaxFull, st.Full + DefOf(battery.Mid, battery.Sid).CureVolume);
                UseOne(c, battery);
                Store.Save();
                SendItems(s);
                s.Send(Msg.VehicleBattery, new PacketWriter().I32(st.Full));
            }
            s.Send(Msg.VehicleGiveBatteryFb, new PacketWriter().U8((byte)fb).I32(st?.Full ?? 0).I32(battery?.Mid ?? 0).I32(battery?.Sid ?? 0));
        }

        /// <summary>
        /// BIKE_BOOST_LEARN: long card -> BIKE_BOOST_LEARN_FB: byte fb (1 the worn vehicle has a
        /// booster now, 2 no card, 3 not a boost card, 4 no vehicle but a board), then VEHICLE_INFO.
        /// </summary>
        [Packet(Msg.BikeBoostLearn)]
        private void OnBikeBoostLearn(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid), v = VehicleOf(c);
            int fb = card == null ? BoostLearnNoItem : !IsCard(card, "BIKE_BOOST_CARD") ? BoostLearnBadItem
                : v == null || VehicleType(v) == 0 ? BoostLearnNotBike : BoostLearnOk;
            if (fb == BoostLearnOk)
            {
                VehicleStateOf(c, v).Booster = true;
                UseOne(c, card);
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.BikeBoostLearnFb, new PacketWriter().U8((byte)fb));
            if (fb == BoostLearnOk) SendVehicle(s);
        }

        /// <summary>
        /// BIKE_BOOST_USE (empty) -> BIKE_BOOST_FB: byte 1, byte state 1 (boosting) and BIKE_BOOST_BRD
        /// (int chaNum, byte state) to the map; or byte fb (2 no vehicle, 3 a board, 4 not riding, 5
        /// no booster, 6 waiting, 7 boosting, 8 battery low), byte 0. The boost runs 6 s, then
        /// BIKE_BOOST_FB 1, 2 (waiting) for 20 s, then 1, 0.
        /// </summary>
        [Packet(Msg.BikeBoostUse)]
        private void OnBikeBoostUse(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            Item v = VehicleOf(c);
            VehicleState st = v != null ? VehicleStateOf(c, v) : null;
            int fb = st == null ? BoostNoVehicle : VehicleType(v) == 0 ? BoostNotBike : !c.Riding ? BoostNotDriver
                : !st.Booster ? BoostNotLearned : st.Boost == BoostWait ? BoostDelayed : st.Boost == BoostOn ? BoostUsing
                : st.Full < BoostMinFull ? BoostLowBattery : BoostUseOk;
            if (fb != BoostUseOk)
            {
                s.Send(Msg.BikeBoostFb, new PacketWriter().U8((byte)fb).U8(0));
                return;
            }
            SetBoost(s, st, BoostOn, BoostSeconds);
            EnsurePlayTicker();
        }

        private void SetBoost(Session s, VehicleState st, int state, int seconds)
        {
            st.Boost = state;
            st.BoostUntil = DateTime.UtcNow.AddSeconds(seconds);
            s.Send(Msg.BikeBoostFb, new PacketWriter().U8(BoostUseOk).U8((byte)state));
            SendToMap(s, Msg.BikeBoostBrd, new PacketWriter().I32(s.InWorld.ChaNum).U8((byte)state), false);
        }

        /// <summary>Seconds left of the boost or its wait, for VEHICLE_INFO.</summary>
        private static float BoostLeft(VehicleState st) =>
            st == null || st.Boost == BoostOff ? 0f : (float)Math.Max(0, (st.BoostUntil - DateTime.UtcNow).TotalSeconds);

        /// <summary>
        /// On the play tick: a skin pack's hour ends, a boost turns to its wait and the wait ends,
        /// and every <see cref="CareSeconds"/> the pet out gets hungrier (PET_FULL) and the ridden
        /// vehicle's battery runs down (VEHICLE_BATTERY).
        /// </summary>
        private void TickCare(DateTime now)
        {
            long unixNow = new DateTimeOffset(now).ToUnixTimeSeconds();
            foreach (Session s in InWorldSessions)
            {
                Character c = s.InWorld;
                Pet pet = PetOutOf(c);
                if (pet != null && pet.SkinEnds != 0 && pet.SkinEnds <= unixNow)
                {
                    pet.SkinEnds = 0;
                    SendPet(s);
                    s.Send(Msg.PetSkinPackFb, new PacketWriter().I32(PetSkinOver).Str(string.Empty));
                }
                Item v = VehicleOf(c);
                VehicleState st = v != null ? VehicleStateOf(c, v) : null;
                if (st != null && st.Boost != BoostOff && now >= st.BoostUntil)
                    SetBoost(s, st, st.Boost == BoostOn ? BoostWait : BoostOff, BoostDelaySeconds);
                if (c.CareAt == default) c.CareAt = now.AddSeconds(CareSeconds);
                if (now < c.CareAt) continue;
                c.CareAt = now.AddSeconds(CareSeconds);
                if (pet != null && pet.Full > 0)
                {
                    pet.Full = Math.Max(0, pet.Full - PetHunger);
                    s.Send(Msg.PetFull, new PacketWriter().I32(pet.Full));
                }
                if (st != null && c.Riding && st.Full > 0)
                {
                    st.Full = Math.Max(0, st.Full - BatteryUse);
                    s.Send(Msg.VehicleBattery, new PacketWriter().I32(st.Full));
                }
            }
        }

        // ================================================================== summon hire

        /// <summary>The merchant's answer that hires out a summon: its talk id, the talk action (RanHudWindows' 19), the crow it hires and the fee.</summary>
        private const int HireTalkNid = 31, TalkActionHire = 19, HireCrowId = 2;
        private const long HireFee = 100;
        private const int HireOk = 0, HireNoMoney = 1, HireAlready = 2, HireNotAllowed = 3;
        /// <summary>How far behind its owner a summon walks.</summary>
        private const float SummonBehind = 20f;
        private int nextSummonId;

        /// <summary>
        /// HIRE_SUMMON_REQ: int npc gaea id, int talk id (the answer's glob id: the crow hired) ->
        /// HIRE_SUMMON_FB: int fb (0 hired, 1 money short of the fee, 2 one hired already, 3 no such
        /// crow for hire), int crow mid, int crow sid 0; hired: the fee is paid and
        /// SUMMON_SPAWN_BRD (int summon id, int owner chaNum, int crow mid, int crow sid, float x,
        /// y, z) goes to the map beside the owner.
        /// </summary>
        [Packet(Msg.HireSummonReq)]
        private void OnHireSummon(Session s, PacketReader r)
        {
            int gaeaId = r.I32(), talkId = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            int fb = talkId <= 0 || talkId >= BossCrowId ? HireNotAllowed : c.SummonId != 0 ? HireAlready : c.Money < HireFee ? HireNoMoney : HireOk;
            if (fb == HireOk)
            {
                c.Money -= HireFee;
                c.SummonId = ++nextSummonId;
                c.SummonCrow = talkId;
                Store.Save();
                SendMoney(s, -HireFee);
                Log(s, $"{c.Name} hires crow {talkId} from NPC {gaeaId}");
            }
            s.Send(Msg.HireSummonFb, new PacketWriter().I32(fb).I32(talkId).I32(0));
            if (fb == HireOk)
                SendToMap(s, Msg.SummonSpawnBrd, new PacketWriter().I32(c.SummonId).I32(c.ChaNum).I32(talkId).I32(0)
                    .F32(c.X - SummonBehind).F32(c.Y).F32(c.Z), true);
        }

        /// <summary>The owner moved: SUMMON_MOVE_BRD (int summon id, float x, y, z) to the map, behind the owner.</summary>
        private void MoveSummon(Session s, Character c)
        {
            if (c.SummonId == 0) return;
            SendToMap(s, Msg.SummonMoveBrd, new PacketWriter().I32(c.SummonId).F32(c.X - SummonBehind).F32(c.Y).F32(c.Z), true);
        }

        /// <summary>The owner leaves the map or the world: SUMMON_DESPAWN_BRD (int summon id) to the map, and the hire ends.</summary>
        private void DismissSummon(Session s)
        {
            Character c = s.InWorld;
            if (c == null || c.SummonId == 0) return;
            SendToMap(s, Msg.SummonDespawnBrd, new PacketWriter().I32(c.SummonId), true);
            c.SummonId = 0;
        }
    }
}
