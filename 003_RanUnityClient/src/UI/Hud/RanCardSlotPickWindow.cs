using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The picker of what one of the HUD's card slots holds (<see cref="RanCardSlots"/>): "(Empty)"
    /// first, then each kind of usable item in the bag that is neither worn nor a potion. OK pins
    /// the picked kind to the slot (<see cref="RanItemQuickSlots"/>). Built by RanHudWindows on
    /// first use.
    /// </summary>
    public sealed class RanCardSlotPickWindow : RanPickDialog
    {
        private int slot;
        private readonly List<(int Mid, int Sid)> kinds = new List<(int Mid, int Sid)>();

        protected override string Title => Tr.T("บัตรต่างๆ");

        /// <summary>Opens the list for one card slot (0-based), the slot's current kind picked.</summary>
        public void ShowFor(int cardSlot)
        {
            slot = cardSlot;
            kinds.Clear();
            kinds.Add((0, 0));
            var rows = new List<Choice> { new Choice(Tr.T("(ว่าง)")) };
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
                if (item == null || owned.Count <= 0 || item.IsWearable || item.IsDrug) continue;
                if (kinds.Contains((owned.MainId, owned.SubId))) continue;
                kinds.Add((owned.MainId, owned.SubId));
                rows.Add(new Choice(item.Name, "x" + owned.Count, item.Icon));
            }
            var (mid, sid) = RanItemQuickSlots.Get(slot);
            int current = kinds.IndexOf((mid, sid));
            Open(Tr.T("บัตรต่างๆ") + " " + (slot + 1), false, rows, current);
        }

        protected override bool Confirm()
        {
            if (Picked < 0 || Picked >= kinds.Count) return false;
            var (mid, sid) = kinds[Picked];
            if (mid == 0 && sid == 0) RanItemQuickSlots.Clear(slot);
            else RanItemQuickSlots.Set(slot, mid, sid);
            return true;
        }
    }
}
