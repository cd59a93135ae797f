using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Asks which of two wear slots an item of a pair suit (rings, accessories) goes to, showing
    /// what each slot holds now.
    /// </summary>
    public sealed class RanEquipSideWindow : RanPickDialog
    {
        private int[] slots;
        private Action<int> onPick;

        protected override string Title => Tr.T("เลือกช่องที่จะสวมใส่");

        /// <summary>Lists the slots with what they hold; OK hands the picked slot to onPicked.</summary>
        public void Ask(GameSession.OwnedItem owned, int[] slotChoices, Action<int> onPicked)
        {
            if (slotChoices == null || slotChoices.Length == 0) return;
            slots = slotChoices;
            onPick = onPicked;
            var rows = new List<Choice>();
            int firstEmpty = -1;
            for (int i = 0; i < slots.Length; i++)
            {
                GameSession.OwnedItem current = GameSession.WornAt(slots[i]);
                RanItemTable.Item def = current.Count > 0 ? RanItemTable.Get(current.MainId, current.SubId) : null;
                string side = slots.Length == 2 ? (i == 0 ? Tr.T("ซ้าย") : Tr.T("ขวา")) : Tr.F("ช่อง {0}", i + 1);
                rows.Add(new Choice(side, def != null ? RanItemCustom.GradedName(def, current) : Tr.T("ว่าง"), def?.Icon));
                if (firstEmpty < 0 && current.Count <= 0) firstEmpty = i;
            }
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            Open(item != null ? item.Name : string.Empty, false, rows, firstEmpty >= 0 ? firstEmpty : 0);
        }

        protected override bool Confirm()
        {
            if (slots == null || Picked < 0 || Picked >= slots.Length) return false;
            onPick?.Invoke(slots[Picked]);
            return true;
        }
    }
}
