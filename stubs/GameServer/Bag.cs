// Stand-in for the game server (not the real server): the bag's own requests - move, split, trash, drop to the ground, the bag line card and the extreme class's weapon-set swap.
using System;
using System.Linq;

namespace GameServer
{
    public static partial class Msg
    {
        public const uint DropItem = 9136;
        public const uint InvenLineInfo = 9330, InvenLineCardUse = 9331, InvenLineFb = 9332;
        public const uint InvenMove = 9333, InvenSplit = 9334, InvenMoveFb = 9335;
        public const uint GarbageReq = 9343, GarbageFb = 9344;
        public const uint ReqSlotChange = 9986, PutOnChange = 9987;
    }

    public sealed partial class Character
    {
        /// <summary>Bag lines added by bag line cards, each a row of BagLineCells cells after the first BagCells.</summary>
        public int InvenLines;
        /// <summary>The extreme class holds its second weapon set (slots 11 and 12) in hand.</summary>
        public bool ArmSub;
    }

    /// <summary>Payloads as WorldNet.SendInvenMove, SendInvenSplit, SendGarbageReq, SendDropItem, SendInvenLineCardUse and RequestArmSwap write them and WorldNet.VitalsAndMobAttacks and 4 read the answers.</summary>
    public sealed partial class Server
    {
        public const int BagLineCells = 6, BagBasicLines = 10, BagMaxLines = 40;
        public const long GarbageFee = 10000;
        private const int MoveOk = 0, MoveFail = 1, MoveBadCell = 3, MoveNoSplit = 4, MoveBagFull = 5, MoveBadCount = 6;
        private const int GarbageDone = 1, GarbageFail = 2, GarbageNoMoney = 4;
        private const int LineOk = 1, LineNoCard = 2, LineMax = 3;

        /// <summary>The cells the character may use: the first BagCells and the rows its cards added.</summary>
        private static int UsableCells(Character c) => BagCells + c.InvenLines * BagLineCells;

        private static Item BagItemAt(Character c, int cell) => c.Items.FirstOrDefault(i => i.Slot < 0 && i.Cell == cell);

        /// <summary>
        /// INVEN_MOVE: long guid, int cell -> INVEN_MOVE_FB int result (0 done, 3 locked cell) and the
        /// new PLAYER_ITEMS. An empty cell takes the item, the same item fills that stack, another item swaps cells.
        /// </summary>
        [Packet(Msg.InvenMove)]
        private void OnInvenMove(Session s, PacketReader r)
        {
            long guid = r.I64();
            int cell = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = BagItem(c, guid);
            if (item == null) { s.Send(Msg.InvenMoveFb, new PacketWriter().I32(MoveFail)); return; }
            if (cell < 0 || cell >= UsableCells(c)) { s.Send(Msg.InvenMoveFb, new PacketWriter().I32(MoveBadCell)); return; }
            Item there = BagItemAt(c, cell);
            ItemDef def = DefOf(item.Mid, item.Sid);
            int pile = def != null ? def.PileMax : 1;
            if (there != null && there != item && there.Mid == item.Mid && there.Sid == item.Sid && pile > 1 && there.Count < pile)
            {
                int add = Math.Min(pile - there.Count, item.Count);
                there.Count += add;
                UseOne(c, item, add);
            }
            else
            {
                if (there != null) there.Cell = item.Cell;
                item.Cell = cell;
            }
            Store.Save();
            s.Send(Msg.InvenMoveFb, new PacketWriter().I32(MoveOk));
            SendItems(s);
        }

        /// <summary>
        /// INVEN_SPLIT: long guid, int count, int cell (-1 the first free) -> INVEN_MOVE_FB (0 done, 3 the
        /// cell is locked or taken, 4 not a stack, 5 no free cell, 6 a count that leaves nothing behind).
        /// </summary>
        [Packet(Msg.InvenSplit)]
        private void OnInvenSplit(Session s, PacketReader r)
        {
            long guid = r.I64();
            int count = r.I32(), cell = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = BagItem(c, guid);
            ItemDef def = item != null ? DefOf(item.Mid, item.Sid) : null;
            if (cell < 0) cell = FreeCell(c);
            int result = item == null ? MoveFail
                : def == null || def.PileMax <= 1 ? MoveNoSplit
                : count < 1 || count >= item.Count ? MoveBadCount
                : cell < 0 ? MoveBagFull
                : cell >= UsableCells(c) || BagItemAt(c, cell) != null ? MoveBadCell
                : MoveOk;
            if (result == MoveOk)
            {
                Item part = TakePieces(c, item, count);
                part.Cell = cell;
                c.Items.Add(part);
                Store.Save();
            }
            s.Send(Msg.InvenMoveFb, new PacketWriter().I32(result));
            if (result == MoveOk) SendItems(s);
        }

        /// <summary>
        /// GARBAGE_REQ: long guid, long card guid (0 pays GarbageFee) -> the item is destroyed and a card
        /// spent or the fee paid; GARBAGE_FB int code (1 done, 4 not enough money, 2 otherwise).
        /// </summary>
        [Packet(Msg.GarbageReq)]
        private void OnGarbage(Session s, PacketReader r)
        {
            long guid = r.I64(), cardGuid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = BagItem(c, guid), card = cardGuid != 0 ? BagItem(c, cardGuid) : null;
            int code = item == null || card == item || (cardGuid != 0 && !IsCard(card, "GARBAGE_CARD")) ? GarbageFail
                : card == null && c.Money < GarbageFee ? GarbageNoMoney
                : GarbageDone;
            if (code == GarbageDone)
            {
                c.Items.Remove(item);
                if (card != null) UseOne(c, card);
                else c.Money -= GarbageFee;
                Store.Save();
            }
            s.Send(Msg.GarbageFb, new PacketWriter().I32(code));
            if (code != GarbageDone) return;
            if (card == null) SendMoney(s, -GarbageFee);
            SendItems(s);
        }

        /// <summary>
        /// DROP_ITEM: int mid, int sid, long guid, int count -> that many pieces leave the bag and lie
        /// on the ground at the character's feet (ITEM_DROP to the map, as a mob's drop), to be picked up again.
        /// </summary>
        [Packet(Msg.DropItem)]
        private void OnDropItem(Session s, PacketReader r)
        {
            int mid = r.I32(), sid = r.I32();
            long guid = r.I64();
            int count = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item item = OwnedItem(c, mid, sid, guid);
            if (item == null || count < 1) return;
            count = Math.Min(count, item.Count);
            UseOne(c, item, count);
            Store.Save();
            DropItem(s, c.MapId, c.X, c.Y, c.Z, item.Mid, item.Sid, count);
            SendItems(s);
        }

        /// <summary>
        /// INVEN_LINE_CARD_USE: long card guid -> one card is spent and the bag gains a row: INVEN_LINE_FB
        /// int code (1 done, 2 no such card, 3 the bag is at its last line), ushort lines; then INVEN_LINE_INFO.
        /// </summary>
        [Packet(Msg.InvenLineCardUse)]
        private void OnInvenLineCardUse(Session s, PacketReader r)
        {
            long guid = r.I64();
            Character c = s.InWorld;
            if (c == null || !r.Ok) return;
            Item card = BagItem(c, guid);
            int code = !IsCard(card, "INVEN_CARD") ? LineNoCard : c.InvenLines >= BagMaxLines ? LineMax : LineOk;
            if (code == LineOk)
            {
                UseOne(c, card);
                c.InvenLines++;
                Store.Save();
            }
            s.Send(Msg.InvenLineFb, new PacketWriter().I32(code).U16((ushort)c.InvenLines));
            if (code != LineOk) return;
            SendInvenLine(s);
            SendItems(s);
        }

        /// <summary>INVEN_LINE_INFO: ushort card lines, ushort basic lines, ushort max card lines, int usable cells.</summary>
        private void SendInvenLine(Session s) =>
            s.Send(Msg.InvenLineInfo, new PacketWriter().U16((ushort)s.InWorld.InvenLines).U16(BagBasicLines).U16(BagMaxLines).I32(UsableCells(s.InWorld)));

        /// <summary>PUTON_CHANGE: byte sub set, byte reason (0, or 1 when the class has no second set).</summary>
        private void SendArmSet(Session s, byte reason) =>
            s.Send(Msg.PutOnChange, new PacketWriter().Bool(s.InWorld.ArmSub).U8(reason));

        /// <summary>REQ_SLOT_CHANGE (empty) -> an extreme character (class 4 or 5) takes the other weapon set; PUTON_CHANGE, then its combat values with the weapon now in hand.</summary>
        [Packet(Msg.ReqSlotChange)]
        private void OnReqSlotChange(Session s, PacketReader r)
        {
            Character c = s.InWorld;
            if (c == null) return;
            bool extreme = c.ClassIndex == 4 || c.ClassIndex == 5;
            if (extreme)
            {
                c.ArmSub = !c.ArmSub;
                Store.Save();
            }
            SendArmSet(s, extreme ? (byte)0 : (byte)1);
            if (extreme) SendCombatStats(s);
        }
    }
}
