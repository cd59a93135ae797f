// Stand-in for the game server (not the real server): the item kinds the bag's use branch sends - teleport card, recall scroll, skill book, lock box and key, school card, firecracker, the kinds used as a plain item use - and the travel pass's last position, taxi and locker.
using System;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint QItemFactBrd = 9132;
        public const uint StorageConnectFb = 9212;
        public const uint InvenTeleportReq = 9370;
        public const uint InvenRecallReq = 9371;
        public const uint LastCallUpdate = 9373;
        public const uint LearnSkillBook = 9500;
        public const uint LockBoxUnlock = 9504;
        public const uint LockBoxOpen = 9505;
        public const uint SchoolChange = 9517;
        public const uint SchoolChangeFb = 9518;
        public const uint FireCracker = 9520;
        public const uint FireCrackerBrd = 9521;
    }

    public sealed partial class Item
    {
        /// <summary>A lock box that its key has opened.</summary>
        public bool Unlocked;
    }

    public sealed partial class Character
    {
        /// <summary>Where a teleport, a recall or the travel pass's Start last took the character from (map -1: none).</summary>
        public int LastCallMap = -1, LastCallGate;
        public float LastCallX, LastCallY, LastCallZ;
    }

    public sealed partial class Server
    {
        private const int MoveRecall = 1;
        /// <summary>How far short of the locker keeper the travel pass sets the character down (a crow's body is about 40 wide).</summary>
        private const float LockerStep = 40f;

        /// <summary>A lock box still waiting for its key (PLAYER_ITEMS flag 1).</summary>
        private static bool LockedBox(Item i) => !i.Unlocked && IsCard(i, "LOCK_BOX");

        /// <summary>The character's place becomes its last-call point, and the player is told.</summary>
        private void SetLastCall(Session s)
        {
            Character c = s.InWorld;
            c.LastCallMap = c.MapId; c.LastCallGate = c.GateId;
            c.LastCallX = c.X; c.LastCallY = c.Y; c.LastCallZ = c.Z;
            SendLastCall(s);
        }

        /// <summary>LASTCALL_UPDATE: int map, float x, y, z (RanTransportClient.HandleLastCall); none while no point is set.</summary>
        private void SendLastCall(Session s)
        {
            Character c = s.InWorld;
            if (c.LastCallMap < 0) return;
            s.Send(Msg.LastCallUpdate, new PacketWriter().I32(c.LastCallMap).F32(c.LastCallX).F32(c.LastCallY).F32(c.LastCallZ));
        }

        /// <summary>The school's start gate on the start map.</summary>
        private void MoveToSchoolStart(Session s)
        {
            Character c = s.InWorld;
            float[] at = SchoolGateSpawn(c.School);
            MoveToMap(s, StartMapId, c.School, at[0], at[1], at[2]);
        }

        /// <summary>
        /// INVEN_TELEPORT_REQ: long card guid -> MOVEMAP_RESULT_FB (teleport, 0 ok / 2 no card / 3 down),
        /// LASTCALL_UPDATE and MAP_CHANGE to the first gate of the card's map; one card is spent.
        /// </summary>
        [Packet(Msg.InvenTeleportReq)]
        private void OnInvenTeleport(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            ItemDef def = card != null ? DefOf(card.Mid, card.Sid) : null;
            GateInfo to = card != null ? Gates().FirstOrDefault(g => g.MapId == def?.MoveMap && g.Spawn.Length == 3) : null;
            if (!IsCard(card, "TELEPORT_CARD") || to == null) { MoveResult(s, MoveTeleport, 2); return; }
            if (c.Down) { MoveResult(s, MoveTeleport, 3); return; }
            UseOne(c, card);
            SendItems(s);
            MoveResult(s, MoveTeleport, 0);
            SetLastCall(s);
            MoveToMap(s, to.MapId, to.GateId, to.Spawn[0], to.Spawn[1], to.Spawn[2]);
        }

        /// <summary>
        /// INVEN_RECALL_REQ: long scroll guid -> MOVEMAP_RESULT_FB (recall, 0 ok / 2 no scroll / 3 down),
        /// LASTCALL_UPDATE and MAP_CHANGE to the school's start gate; one scroll is spent.
        /// </summary>
        [Packet(Msg.InvenRecallReq)]
        private void OnInvenRecall(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item scroll = BagItem(c, guid);
            if (!IsCard(scroll, "RECALL")) { MoveResult(s, MoveRecall, 2); return; }
            if (c.Down) { MoveResult(s, MoveRecall, 3); return; }
            UseOne(c, scroll);
            SendItems(s);
            MoveResult(s, MoveRecall, 0);
            SetLastCall(s);
            MoveToSchoolStart(s);
        }

        /// <summary>
        /// LEARN_SKILL_BOOK: int mid, int sid, long guid -> SKILL_UP_FB (int skill mid, sid, level,
        /// refusal: 0 learned, 1 known already) and, when learned, the book is spent and PLAYER_SKILLS
        /// and PLAYER_ITEMS follow.
        /// </summary>
        [Packet(Msg.LearnSkillBook)]
        private void OnLearnSkillBook(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item book = OwnedItem(c, mid, sid, guid);
            if (!IsCard(book, "SKILL_BOOK")) { ItemAction(s, 11); return; }
            ItemDef rule = DefOf(book.Mid, book.Sid);
            bool known = c.Skills.Any(k => k.Mid == rule.SkillMid && k.Sid == rule.SkillSid);
            int refusal = known || !SkillExists(rule.SkillMid, rule.SkillSid) ? SkillUpMax : SkillUpOk;
            s.Send(Msg.SkillUpFb, new PacketWriter().I32(rule.SkillMid).I32(rule.SkillSid).I32(1).I32(refusal));
            if (refusal != SkillUpOk) return;
            UseOne(c, book);
            c.Skills.Add(new Skill(rule.SkillMid, rule.SkillSid, 1));
            Store.Save();
            SendSkills(s, c);
            SendItems(s);
        }

        /// <summary>
        /// LOCKBOX_UNLOCK: long box guid, long key guid -> the key (as many as the box's list names) is
        /// spent and the box unlocked: PLAYER_ITEMS, ITEM_ACTION_FB 25; 11 no box, 26 open already,
        /// 27 a key the box does not take, 33 too few keys.
        /// </summary>
        [Packet(Msg.LockBoxUnlock)]
        private void OnLockBoxUnlock(Session s, PacketReader r)
        {
            long boxGuid = r.I64(), keyGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = BagItem(c, boxGuid), key = BagItem(c, keyGuid);
            if (!IsCard(box, "LOCK_BOX")) { ItemAction(s, 11); return; }
            if (box.Unlocked) { ItemAction(s, 26); return; }
            var need = DefOf(box.Mid, box.Sid).Box.FirstOrDefault(b => key != null && b.Mid == key.Mid && b.Sid == key.Sid);
            if (!IsCard(key, "LOCK_BOX_KEY") || need.Count == 0) { ItemAction(s, 27); return; }
            if (key.Count < need.Count) { ItemAction(s, 33); return; }
            UseOne(c, key, need.Count);
            box.Unlocked = true;
            Store.Save();
            SendItems(s);
            ItemAction(s, 25);
        }

        /// <summary>
        /// LOCKBOX_OPEN: long box guid -> an unlocked box gives what its list holds besides its keys:
        /// PLAYER_ITEMS, ITEM_ACTION_FB 30 and the prize triples; 11 no box, 32 still locked, 14 bag full.
        /// </summary>
        [Packet(Msg.LockBoxOpen)]
        private void OnLockBoxOpen(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item box = BagItem(c, guid);
            if (!IsCard(box, "LOCK_BOX")) { ItemAction(s, 11); return; }
            if (!box.Unlocked) { ItemAction(s, 32); return; }
            var prizes = DefOf(box.Mid, box.Sid).Box.Where(b => DefOf(b.Mid, b.Sid)?.Type != "LOCK_BOX_KEY").ToList();
            if (!GivePrizes(c, box, prizes)) { ItemAction(s, 14); return; }
            Store.Save();
            SendItems(s);
            ItemAction(s, 30, prizes.SelectMany(p => new[] { p.Mid, p.Sid, p.Count }).ToArray());
        }

        /// <summary>
        /// SCHOOL_CHANGE: long card guid, ushort school -> SCHOOL_CHANGE_FB: int result (0 done, 1 in a
        /// club, 3 no card); the card is spent and the school changes.
        /// </summary>
        [Packet(Msg.SchoolChange)]
        private void OnSchoolChange(Session s, PacketReader r)
        {
            long guid = r.I64();
            int school = r.U16();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            int result = !IsCard(card, "SCHOOL_CARD") || school > 2 ? 3 : c.ClubId != 0 ? 1 : 0;
            if (result == 0)
            {
                UseOne(c, card);
                c.School = school;
                Store.Save();
                SendItems(s);
            }
            s.Send(Msg.SchoolChangeFb, new PacketWriter().I32(result));
        }

        /// <summary>FIRECRACKER: long guid -> one is spent and FIRECRACKER_BRD (int mid, int sid, float x, y, z) goes to all on the map.</summary>
        [Packet(Msg.FireCracker)]
        private void OnFireCracker(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item cracker = BagItem(c, guid);
            if (!IsCard(cracker, "FIRECRACKER")) { ItemAction(s, 11); return; }
            int mid = cracker.Mid, sid = cracker.Sid;
            UseOne(c, cracker);
            Store.Save();
            SendItems(s);
            SendToMap(s, Msg.FireCrackerBrd, new PacketWriter().I32(mid).I32(sid).F32(c.X).F32(c.Y).F32(c.Z), true);
        }

        /// <summary>
        /// The kinds the bag sends as a plain USE_ITEM (called by OnUseItem); false for any other kind.
        /// One piece is spent and: an enchant potion raises the right-hand weapon's attack grade, a
        /// cleanser clears its element grades (none are kept here), an EXP capsule gives its EXP, an
        /// EXP compressor takes as much EXP for the capsule its list names, a stamp card stamps the
        /// attendance book's mall task, an entry charge gives back today's event dungeon entries, a
        /// storage connect card opens the storage (STORAGE_CONNECT_FB, then its contents), a question
        /// item gives its fact to the character (QITEM_FACT_BRD to all on the map). ITEM_ACTION_FB 0
        /// (the item's conditions) when the weapon or the EXP is missing, 14 when the bag is full.
        /// </summary>
        private bool UseKind(Session s, Character c, Item item, ItemDef rule)
        {
            Item weapon = c.WornAt(5);
            switch (rule.Type)
            {
                case "TEMP_ENCHANT":
                case "CLEANSER":
                    if (weapon == null) { ItemAction(s, 0); return true; }
                    if (rule.Type == "TEMP_ENCHANT") weapon.GradeDamage = Math.Min(MaxGrade, weapon.GradeDamage + 1);
                    break;
                case "EXP_CAPSULE":
                    GiveExp(s, rule.CureVolume);
                    break;
                case "EXP_COMPRESSOR":
                    if (c.Exp < rule.CureVolume || rule.Box.Count == 0) { ItemAction(s, 0); return true; }
                    if (!GivePrizes(c, item, rule.Box.Take(1))) { ItemAction(s, 14); return true; }
                    c.Exp -= rule.CureVolume;
                    Store.Save();
                    SendItems(s);
                    SendExp(s, false);
                    return true;
                case "STAMP_CARD":
                    AttendanceTasks(s);
                    c.MallBuysToday = Math.Max(1, c.MallBuysToday);
                    break;
                case "ENTER_NUM_CHARGE":
                    foreach (var key in dungeonEntries.Keys.Where(k => k.ChaNum == c.ChaNum && k.Day == DateTime.UtcNow.Date).ToList()) dungeonEntries.Remove(key);
                    break;
                case "STORAGE_CONNECT":
                case "QUESTION_ITEM":
                    break;
                default:
                    return false;
            }
            UseOne(c, item);
            Store.Save();
            SendItems(s);
            if (rule.Type == "STAMP_CARD") SendAttendance(s, true);
            if (rule.Type == "STORAGE_CONNECT")
            {
                s.Send(Msg.StorageConnectFb, new PacketWriter().I32(0));
                SendStorage(s, true);
            }
            if (rule.Type == "QUESTION_ITEM")
                SendToMap(s, Msg.QItemFactBrd, new PacketWriter().I32(c.ChaNum).I32(rule.Question).F32(rule.CureVolume).I32(item.Mid).I32(item.Sid), true);
            return true;
        }

        /// <summary>A line to the whole channel (/y) takes one loudspeaker from the bag when there is one.</summary>
        private void SpendLoudSpeaker(Session s)
        {
            Item speaker = FirstBagCard(s.InWorld, "LOUDSPEAKER");
            if (speaker == null) return;
            UseOne(s.InWorld, speaker);
            Store.Save();
            SendItems(s);
        }

        /// <summary>
        /// The travel pass's other modes (called by OnTravelPassUse): 2 back to the last-call point,
        /// 4 the taxi's station list (TAXI_STATIONS for the pass), 5 to the locker keeper (the merchant,
        /// who keeps the storage) -> MOVEMAP_RESULT_FB (teleport, 0 ok / 4 no last-call point) and MAP_CHANGE.
        /// </summary>
        private void TravelPassMode(Session s, long pass, byte mode)
        {
            Character c = s.InWorld;
            if (mode == 2)
            {
                if (c.LastCallMap < 0) { MoveResult(s, MoveTeleport, 4); return; }
                MoveResult(s, MoveTeleport, 0);
                MoveToMap(s, c.LastCallMap, c.LastCallGate, c.LastCallX, c.LastCallY, c.LastCallZ);
            }
            else if (mode == 4) SendTaxiStations(s, pass);
            else if (mode == 5)
            {
                float[] at = SchoolGateSpawn(2);
                MoveResult(s, MoveTeleport, 0);
                MoveToMap(s, StartMapId, 2, at[0] + NpcBeyondGates - LockerStep, at[1], at[2]);
            }
            else MoveResult(s, MoveTeleport, 3);
        }
    }
}
