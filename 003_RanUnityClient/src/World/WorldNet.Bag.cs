using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The item requests and answers of the bag (move, split, destroy, line cards, wrapping,
    /// lock boxes, skill books, cards), the item list itself, the auto-sell and rebuy answers'
    /// events, and the own model's redress when its look changed.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        // ---- events raised by the answers in WorldNet.VitalsAndMobAttacks ----------------------------------------

        /// <summary>Inventory-expansion card result (code, line count).</summary>
        public event Action<int, int> InvenLineFbReceived;
        /// <summary>Move or split result (0 = done).</summary>
        public event Action<int> InvenMoveFbReceived;
        /// <summary>The buyback list (true = rows added to the list shown, false = a whole new list).</summary>
        public event Action<bool, List<RebuyItem>> RebuyListReceived;
        /// <summary>Buyback result (code, guid of the item bought back).</summary>
        public event Action<int, long> RebuyFbReceived;
        /// <summary>Coin exchange result (code, main id, sub id).</summary>
        public event Action<int, int, int> ExchangeFbReceived;
        /// <summary>Destroy result (code).</summary>
        public event Action<int> GarbageFbReceived;
        /// <summary>Auto-sell answer (result, the number sold, the gold earned); the Last lists are set first.</summary>
        public event Action<int, int, long> AutoSellFbReceived;

        /// <summary>Guids the last auto-sell answer refused, or null when it named none.</summary>
        public List<long> LastAutoSellRefused { get; private set; }
        /// <summary>Rows the last auto-sell answer accepted (guid, count sold, gold), or null.</summary>
        public List<(long id, int count, long gold)> LastAutoSellAccepted { get; private set; }

        // ---- item record ------------------------------------------------------------------------

        /// <summary>
        /// One item as the server writes it in item lists (bag, storage, trade, post, rebuy):
        /// int mid @0, int sid @4, int count @8, long guid @12, byte genType @20, byte gradeDamage
        /// @21, byte gradeDefense @22, 5 resist bytes @23, long bornTime @28, byte flags @36 (1 =
        /// locked, 2 = wrapped, 4 = a period follows), byte option count @37 and 5 bytes per option
        /// (type byte, int32 value). A wrapped item adds int wrappedMid, int wrappedSid; a period
        /// adds long periodEx. The slot is not on the wire: the caller gives it (-1 = not worn).
        /// </summary>
        public static bool TryReadItemRecord(byte[] p, ref int at, int slot, out GameSession.OwnedItem item)
        {
            item = default(GameSession.OwnedItem);
            if (p == null || at < 0 || at + ItemRecordMin > p.Length) return false;
            int o = at;
            int mid = BitConverter.ToInt32(p, o);
            int sid = BitConverter.ToInt32(p, o + 4);
            int count = BitConverter.ToInt32(p, o + 8);
            long guid = BitConverter.ToInt64(p, o + 12);
            byte genType = p[o + 20];
            byte gradeDamage = p[o + 21];
            byte gradeDefense = p[o + 22];
            var resist = new byte[5];
            Buffer.BlockCopy(p, o + 23, resist, 0, 5);
            long bornTime = BitConverter.ToInt64(p, o + 28);
            byte flags = p[o + 36];
            int optionCount = p[o + 37];
            o += ItemRecordMin;
            if (o + optionCount * 5 > p.Length) return false;
            var options = new GameSession.ItemOption[optionCount];
            for (int i = 0; i < optionCount; i++, o += 5)
                options[i] = new GameSession.ItemOption(p[o], (short)Mathf.Clamp(BitConverter.ToInt32(p, o + 1), short.MinValue, short.MaxValue));
            bool wrapped = (flags & 2) != 0;
            int wrappedMid = 0, wrappedSid = 0;
            if (wrapped)
            {
                if (o + 8 > p.Length) return false;
                wrappedMid = BitConverter.ToInt32(p, o);
                wrappedSid = BitConverter.ToInt32(p, o + 4);
                o += 8;
            }
            long periodEx = 0L;
            if ((flags & 4) != 0)
            {
                if (o + 8 > p.Length) return false;
                periodEx = BitConverter.ToInt64(p, o);
                o += 8;
            }
            item = new GameSession.OwnedItem(slot, mid, sid, count, guid, genType, gradeDamage, gradeDefense, resist,
                bornTime, options, -1, (flags & 1) != 0, wrapped, wrappedMid, wrappedSid, periodEx);
            at = o;
            return true;
        }

        /// <summary>
        /// PLAYER_ITEMS: int wornCount, then per worn item int slot + item record; int bagCount,
        /// then per bag item int cell + item record. Replaces the session's whole item list.
        /// </summary>
        private void HandlePlayerItems(byte[] payload)
        {
            if (payload == null || payload.Length < 8) return;
            int at = 0;
            int wornCount = BitConverter.ToInt32(payload, at); at += 4;
            var worn = new List<GameSession.OwnedItem>(Mathf.Clamp(wornCount, 0, 64));
            for (int i = 0; i < wornCount; i++)
            {
                if (at + 4 > payload.Length) return;
                int slot = BitConverter.ToInt32(payload, at); at += 4;
                if (!TryReadItemRecord(payload, ref at, slot, out GameSession.OwnedItem item)) return;
                worn.Add(item);
            }
            if (at + 4 > payload.Length) return;
            int bagCount = BitConverter.ToInt32(payload, at); at += 4;
            var bag = new List<GameSession.OwnedItem>(Mathf.Clamp(bagCount, 0, 300));
            for (int i = 0; i < bagCount; i++)
            {
                if (at + 4 > payload.Length) return;
                int cell = BitConverter.ToInt32(payload, at); at += 4;
                if (!TryReadItemRecord(payload, ref at, -1, out GameSession.OwnedItem item)) return;
                bag.Add(item.WithCell(cell));
            }
            GameSession.SetItems(worn, bag);
            Debug.Log($"[items] {worn.Count} worn, {bag.Count} in the bag.");
            RedressSelfIfLookChanged();
        }

        /// <summary>
        /// PICKUP_ITEM_ACK: int result (0 taken, 1 bag full, other = not taken), int mid, int sid,
        /// int count. The bag itself comes with the next PLAYER_ITEMS.
        /// </summary>
        private void HandlePickupItemAck(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            int mid = payload.Length >= 16 ? BitConverter.ToInt32(payload, 4) : 0;
            int sid = payload.Length >= 16 ? BitConverter.ToInt32(payload, 8) : 0;
            int count = payload.Length >= 16 ? BitConverter.ToInt32(payload, 12) : 0;
            if (result == 0)
            {
                if (!RanGameOptions.ChatPickupLines) return;
                var def = RanItemTable.Get(mid, sid);
                string name = def != null ? def.Name : $"{mid}/{sid}";
                RanHudMobile.Instance?.AddChatLine(count > 1 ? Tr.F("ได้รับ {0} x{1}", name, count) : Tr.F("ได้รับ {0}", name));
                return;
            }
            RanHudMobile.Instance?.ShowNotice(result == 1
                ? RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT")
                : Tr.T("เก็บไอเทมไม่ได้"));
        }

        // ---- bag requests -----------------------------------------------------------------------

        private static byte[] Guids(params long[] guids)
        {
            var p = new byte[guids.Length * 8];
            for (int i = 0; i < guids.Length; i++) Buffer.BlockCopy(BitConverter.GetBytes(guids[i]), 0, p, i * 8, 8);
            return p;
        }

        /// <summary>INVEN_MOVE: long guid, int target cell.</summary>
        public void SendInvenMove(long guid, int cell)
        {
            byte[] p = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, p, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(cell), 0, p, 8, 4);
            RanWire.Send(NetMsgType.NET_MSG_INVEN_MOVE, p);
        }

        /// <summary>INVEN_SPLIT: long guid, int count split off, int target cell (-1 = first free).</summary>
        public void SendInvenSplit(long guid, int count, int cell)
        {
            byte[] p = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, p, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(count), 0, p, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(cell), 0, p, 12, 4);
            RanWire.Send(NetMsgType.NET_MSG_INVEN_SPLIT, p);
        }

        /// <summary>GARBAGE_REQ: long guid, long card guid (0 = pay the fee instead of a card).</summary>
        public void SendGarbageReq(long guid, long cardGuid = 0)
        {
            RanWire.Send(NetMsgType.NET_MSG_GARBAGE_REQ, Guids(guid, cardGuid));
        }

        /// <summary>INVEN_LINE_CARD_USE: long card guid.</summary>
        public void SendInvenLineCardUse(long guid)
        {
            RanWire.Send(NetMsgType.NET_MSG_INVEN_LINE_CARD_USE, Guids(guid));
        }

        /// <summary>WRAP_ITEM: long target guid, long wrapper guid.</summary>
        public void SendWrapItem(long targetGuid, long wrapperGuid)
        {
            RanWire.Send(NetMsgType.NET_MSG_WRAP_ITEM, Guids(targetGuid, wrapperGuid));
        }

        /// <summary>UNWRAP_ITEM: long guid.</summary>
        public void SendUnwrapItem(long guid)
        {
            RanWire.Send(NetMsgType.NET_MSG_UNWRAP_ITEM, Guids(guid));
        }

        /// <summary>LOCKBOX_OPEN: long box guid.</summary>
        public void SendLockBoxOpen(long boxGuid)
        {
            RanWire.Send(NetMsgType.NET_MSG_LOCKBOX_OPEN, Guids(boxGuid));
        }

        /// <summary>LOCKBOX_UNLOCK: long box guid, long key guid.</summary>
        public void SendLockBoxUnlock(long boxGuid, long keyGuid)
        {
            RanWire.Send(NetMsgType.NET_MSG_LOCKBOX_UNLOCK, Guids(boxGuid, keyGuid));
        }

        /// <summary>LEARN_SKILL_BOOK: int mid, int sid, long guid.</summary>
        public void SendLearnSkillBook(int mainId, int subId, long guid)
        {
            byte[] p = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(mainId), 0, p, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(subId), 0, p, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, p, 8, 8);
            RanWire.Send(NetMsgType.NET_MSG_LEARN_SKILL_BOOK, p);
        }

        /// <summary>SCHOOL_CHANGE: long card guid, ushort school.</summary>
        public void SendSchoolChange(long guid, ushort school)
        {
            byte[] p = new byte[10];
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, p, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(school), 0, p, 8, 2);
            RanWire.Send(NetMsgType.NET_MSG_SCHOOL_CHANGE, p);
        }

        /// <summary>FIRECRACKER: long guid; the server broadcasts FIRECRACKER_BRD at the user.</summary>
        public void SendFireCracker(long guid)
        {
            RanWire.Send(NetMsgType.NET_MSG_FIRECRACKER, Guids(guid));
        }

        /// <summary>
        /// RESET_SKILL_STATS: long card guid, ushort amount (65535 = all points, 0 = skills only),
        /// then six ushort points to take back (pow, str, spi, dex, int, sta).
        /// </summary>
        public void SendResetSkillStats(long guid, ushort amount, ushort[] stats)
        {
            byte[] p = new byte[22];
            Buffer.BlockCopy(BitConverter.GetBytes(guid), 0, p, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(amount), 0, p, 8, 2);
            for (int i = 0; i < 6; i++)
            {
                ushort v = stats != null && i < stats.Length ? stats[i] : (ushort)0;
                Buffer.BlockCopy(BitConverter.GetBytes(v), 0, p, 10 + i * 2, 2);
            }
            RanWire.Send(NetMsgType.NET_MSG_RESET_SKILL_STATS, p);
        }

        /// <summary>AUTO_SELL_BOT_STATE: byte running.</summary>
        public void SendAutoSellBotState(bool running)
        {
            RanWire.Send(NetMsgType.NET_MSG_AUTO_SELL_BOT_STATE, new byte[] { (byte)(running ? 1 : 0) });
        }

        /// <summary>AUTO_SELL_REMOTE: int row count, then per row long guid, int count.</summary>
        public void SendAutoSellRemote(List<GameSession.OwnedItem> rows)
        {
            if (rows == null || rows.Count == 0) return;
            byte[] p = new byte[4 + rows.Count * 12];
            Buffer.BlockCopy(BitConverter.GetBytes(rows.Count), 0, p, 0, 4);
            for (int i = 0; i < rows.Count; i++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(rows[i].Guid), 0, p, 4 + i * 12, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(rows[i].Count), 0, p, 12 + i * 12, 4);
            }
            RanWire.Send(NetMsgType.NET_MSG_AUTO_SELL_REMOTE, p);
        }

        // ---- card answers -----------------------------------------------------------------------

        /// <summary>RESET_SKILL_STATS_FB: int result (0 = done). New stats and skills follow in their own messages.</summary>
        private void HandleResetSkillStatsFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            RanHudMobile.Instance?.ShowNotice(result == 0
                ? Tr.T("คืนแต้มสเตตัสและสกิลแล้ว")
                : Tr.T("คืนแต้มไม่สำเร็จ"));
        }

        /// <summary>LOOK_CHANGE_FB: int result (0 = done), int kind (0/1 hair, 2 hair colour, 3 face), int value.</summary>
        private void HandleLookChangeFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            if (result != 0 || payload.Length < 12)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("เปลี่ยนรูปลักษณ์ไม่สำเร็จ"));
                return;
            }
            GameSession.SetLook(BitConverter.ToInt32(payload, 4), BitConverter.ToInt32(payload, 8));
            ForceRedressSelf();
            RanHudMobile.Instance?.ShowNotice(Tr.T("เปลี่ยนรูปลักษณ์แล้ว"));
        }

        /// <summary>RENAME_FB: int result (0 = done, 1 = name taken, other = refused), int byte length + UTF-8 name.</summary>
        private void HandleRenameFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string name = null;
            if (payload.Length >= 8)
            {
                int len = BitConverter.ToInt32(payload, 4);
                if (len >= 0 && 8 + len <= payload.Length) name = Encoding.UTF8.GetString(payload, 8, len);
            }
            if (result == 0 && !string.IsNullOrEmpty(name))
            {
                GameSession.SetChaName(name);
                RanHudMobile.Instance?.ShowNotice(Tr.F("เปลี่ยนชื่อเป็น {0} แล้ว", name));
                return;
            }
            RanHudMobile.Instance?.ShowNotice(result == 1 ? Tr.T("ชื่อนี้มีผู้ใช้แล้ว") : Tr.T("เปลี่ยนชื่อไม่สำเร็จ"));
        }

        /// <summary>GENDER_CHANGE_FB: int result (0 = done; the new body shows from the next entry).</summary>
        private void HandleGenderChangeFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            RanHudMobile.Instance?.ShowNotice(BitConverter.ToInt32(payload, 0) == 0
                ? Tr.T("เปลี่ยนเพศแล้ว จะเห็นผลเมื่อเข้าเกมครั้งถัดไป")
                : Tr.T("เปลี่ยนเพศไม่สำเร็จ"));
        }

        /// <summary>SCHOOL_CHANGE_FB: int result (0 = done, 1 = in a club, 2 = not on this map, other = refused).</summary>
        private void HandleSchoolChangeFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string notice = result switch
            {
                0 => Tr.T("ย้ายสถาบันแล้ว จะเห็นผลเมื่อเข้าเกมครั้งถัดไป"),
                1 => Tr.T("ต้องออกจากชมรมก่อนย้ายสถาบัน"),
                2 => Tr.T("ย้ายสถาบันได้เฉพาะแผนที่ที่กำหนด"),
                _ => Tr.T("ย้ายสถาบันไม่สำเร็จ"),
            };
            RanHudMobile.Instance?.ShowNotice(notice);
        }

        /// <summary>CLASS_CHANGE_FB: int result (0 = done, then int new class index).</summary>
        private void HandleClassChangeFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            RanHudMobile.Instance?.ShowNotice(BitConverter.ToInt32(payload, 0) == 0
                ? Tr.T("เปลี่ยนอาชีพแล้ว จะเห็นผลเมื่อเข้าเกมครั้งถัดไป")
                : Tr.T("เปลี่ยนอาชีพไม่สำเร็จ"));
        }

        /// <summary>FIRECRACKER_BRD: int mid, int sid, float x, y, z - the cracker's effect at that spot.</summary>
        private void HandleFireCrackerBrd(byte[] payload)
        {
            if (payload == null || payload.Length < 20) return;
            var def = RanItemTable.Get(BitConverter.ToInt32(payload, 0), BitConverter.ToInt32(payload, 4));
            if (def == null || string.IsNullOrEmpty(def.TargetEffect)) return;
            var at = new Vector3(BitConverter.ToSingle(payload, 8), BitConverter.ToSingle(payload, 12), BitConverter.ToSingle(payload, 16));
            RanCharEffects.PlayAt(def.TargetEffect, at, Quaternion.identity);
        }

        /// <summary>FASHION_STATE: int count, then per row int slot, mid, sid, grade.</summary>
        private void HandleFashionState(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int count = BitConverter.ToInt32(payload, 0);
            var rows = new List<(int Slot, int Mid, int Sid, int Grade)>(Mathf.Clamp(count, 0, 32));
            for (int i = 0, o = 4; i < count && o + 16 <= payload.Length; i++, o += 16)
                rows.Add((BitConverter.ToInt32(payload, o), BitConverter.ToInt32(payload, o + 4),
                          BitConverter.ToInt32(payload, o + 8), BitConverter.ToInt32(payload, o + 12)));
            GameSession.SetFashion(rows);
            RedressSelfIfLookChanged();
        }

        /// <summary>
        /// An item-source list: a count byte, then per row two strings (ushort byte length +
        /// UTF-8): what it is and where it comes from. False when the list overruns the payload.
        /// </summary>
        private static bool ReadSourceList(byte[] p, ref int at, List<(string q, string src)> list)
        {
            if (at + 1 > p.Length) return false;
            int count = p[at++];
            for (int i = 0; i < count; i++)
            {
                if (!RanWire.ReadStr(p, ref at, out string a) || !RanWire.ReadStr(p, ref at, out string b)) return false;
                list.Add((a, b));
            }
            return true;
        }

        // ---- own model --------------------------------------------------------------------------

        /// <summary>Rebuilds the own model even when its look key has not changed (its pieces came in late).</summary>
        public static void ForceRedressSelf()
        {
            lastSelfLook = null;
            Instance?.RedressSelfIfLookChanged();
        }

        /// <summary>
        /// Rebuilds the own model from the session (worn items, looks, fashion, the ride) when that
        /// look differs from the one last built.
        /// </summary>
        private void RedressSelfIfLookChanged()
        {
            GameObject self = GameObject.FindWithTag("Player")
                ?? GameObject.Find("PlayerCharacter")
                ?? GameObject.Find("Player");
            if (self == null) return;
            var weapon = GameSession.LookAt(GameSession.HandSlot(5));
            var head = GameSession.LookAt(0);
            var upper = GameSession.LookAt(1);
            var lower = GameSession.LookAt(2);
            var foot = GameSession.LookAt(4);
            var hand = GameSession.LookAt(3);
            var lhand = GameSession.HeldAt(6).AppearanceId;
            var belt = GameSession.LookAt(14);
            var aura = GameSession.FashionAt(15);
            bool riding = RanVehicleClient.IsRiding;
            string key = string.Join(",", GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair,
                GameSession.HairColor, weapon.Mid, weapon.Sid, upper.Mid, upper.Sid,
                lower.Mid, lower.Sid, foot.Mid, foot.Sid, head.Mid,
                head.Sid, hand.Mid, hand.Sid, lhand.Mid, lhand.Sid, belt.Mid, belt.Sid, aura.Mid, aura.Sid,
                GameSession.WeaponLookMid, GameSession.WeaponLookSid, RanVehicleClient.VehMid, RanVehicleClient.VehSid, riding);
            if (key == lastSelfLook) return;
            lastSelfLook = key;
            Animator animator = RanCharacterDress.Redress(self, GameSession.Sex, GameSession.ClassIndex, GameSession.Face,
                GameSession.Hair, weapon.Mid, upper.Mid, lower.Mid, foot.Mid,
                GameSession.HairColor, weapon.Sid, upper.Sid, lower.Sid, foot.Sid,
                0, 0, RanVehicleClient.VehMid, RanVehicleClient.VehSid, riding,
                head.Mid, head.Sid, hand.Mid, hand.Sid, lhand.Mid, lhand.Sid, belt.Mid, belt.Sid,
                RanGradeGlow.GradePack.FromGameSession(), GameSession.WeaponLookMid, GameSession.WeaponLookSid,
                aura.Mid, aura.Sid);
            if (animator != null) self.GetComponent<PlayerMovement>()?.SetAnimator(animator);
            RanEffSkin.AttachSelf(self);
        }
    }
}
