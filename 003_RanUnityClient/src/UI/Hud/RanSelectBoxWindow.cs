using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Select box: the box's contents are listed and the player keeps one. OK sends the box and
    /// the picked row (OPEN_SELECT_BOX: int mid, int sid, long guid, int row).
    /// </summary>
    public sealed class RanSelectBoxWindow : RanPickDialog
    {
        private GameSession.OwnedItem box;

        protected override string Title => Tr.T("เลือกไอเทม");

        /// <summary>Opens for one select box from the bag; a box with no contents stays shut.</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            RanItemTable.Item def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || def.Box == null || def.Box.Length == 0)
            {
                RanTradeClient.Refuse(Tr.T("กล่องนี้ไม่มีของ"));
                return;
            }
            box = owned;
            var rows = new List<Choice>();
            foreach (RanItemTable.Item.BoxEntry entry in def.Box)
            {
                RanItemTable.Item item = RanItemTable.Get(entry.MainId, entry.SubId);
                string name = item != null ? item.Name : entry.MainId + "/" + entry.SubId;
                rows.Add(new Choice(name, entry.Count > 1 ? "x" + entry.Count : null, item?.Icon));
            }
            Open(Tr.F("{0}\nเลือกไอเทมที่ต้องการ 1 ชิ้น", def.Name), false, rows);
        }

        protected override bool Confirm()
        {
            if (Picked < 0)
            {
                RanTradeClient.Refuse(Tr.T("เลือกไอเทมที่ต้องการก่อน"));
                return false;
            }
            var body = new byte[20];
            BitConverter.TryWriteBytes(new Span<byte>(body, 0, 4), box.MainId);
            BitConverter.TryWriteBytes(new Span<byte>(body, 4, 4), box.SubId);
            BitConverter.TryWriteBytes(new Span<byte>(body, 8, 8), box.Guid);
            BitConverter.TryWriteBytes(new Span<byte>(body, 16, 4), Picked);
            Send(NetMsgType.NET_MSG_OPEN_SELECT_BOX, body);
            return true;
        }
    }
}
