using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD's three card slots (card0..card2). Each holds an item kind the player pinned
    /// (<see cref="RanItemQuickSlots"/>, per character): a tap uses the first such item in the bag
    /// the way the bag's Use button does, a long press (or right click) opens the slot picker.
    /// The slot shows the item's icon and how many the bag holds.
    /// </summary>
    public sealed class RanCardSlots : MonoBehaviour
    {
        private RanHudMobile hud;
        private Color[] glyphColors;

        public static RanCardSlots Attach(RanHudMobile hud)
        {
            var slots = hud.gameObject.AddComponent<RanCardSlots>();
            slots.hud = hud;
            slots.glyphColors = new Color[hud.CardButtons.Count];
            for (int i = 0; i < hud.CardButtons.Count; i++)
                slots.glyphColors[i] = hud.CardButtons[i] != null && hud.CardButtons[i].Icon != null
                    ? hud.CardButtons[i].Icon.color : Color.white;
            hud.CardPressed += slots.SlotPressed;
            hud.CardLongPressed += slots.SlotLongPressed;
            GameSession.ItemsChanged += slots.Refresh;
            RanItemQuickSlots.Changed += slots.Refresh;
            slots.Refresh();
            return slots;
        }

        private void OnDestroy()
        {
            if (hud != null)
            {
                hud.CardPressed -= SlotPressed;
                hud.CardLongPressed -= SlotLongPressed;
            }
            GameSession.ItemsChanged -= Refresh;
            RanItemQuickSlots.Changed -= Refresh;
        }

        /// <summary>The first bag stack of the pinned kind, or a zero-count item when the bag has none.</summary>
        private static GameSession.OwnedItem FirstInBag(int mid, int sid)
        {
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
                if (owned.MainId == mid && owned.SubId == sid && owned.Count > 0) return owned;
            return default;
        }

        private void Refresh()
        {
            if (hud == null) return;
            int n = Mathf.Min(RanItemQuickSlots.SlotCount, hud.CardButtons.Count);
            for (int slot = 0; slot < n; slot++)
            {
                RanHudButton button = hud.CardButtons[slot];
                var (mid, sid) = RanItemQuickSlots.Get(slot);
                bool pinned = mid != 0 || sid != 0;
                int count = 0;
                if (pinned)
                    foreach (GameSession.OwnedItem owned in GameSession.Bag)
                        if (owned.MainId == mid && owned.SubId == sid) count += owned.Count;
                hud.SetCardCount(slot, count);
                if (button == null || button.Icon == null) continue;
                Sprite icon = pinned ? RanItemTable.Get(mid, sid)?.Icon : null;
                if (icon != null)
                {
                    button.Icon.sprite = icon;
                    button.FillIcon(true);
                    // An empty stack keeps the icon but dims it.
                    button.Icon.color = count > 0 ? Color.white : new Color(1f, 1f, 1f, 0.4f);
                }
                else
                {
                    button.RestorePlaceholder();
                    button.Icon.color = glyphColors[slot];
                }
            }
        }

        private void SlotPressed(int slot)
        {
            var (mid, sid) = RanItemQuickSlots.Get(slot);
            if (mid == 0 && sid == 0)
            {
                OpenPicker(slot);
                return;
            }
            GameSession.OwnedItem owned = FirstInBag(mid, sid);
            if (owned.Count <= 0)
            {
                // None of the pinned kind left: the slot reads as empty.
                string name = RanItemTable.Get(mid, sid)?.Name;
                RanHudMobile.Instance?.ShowNotice((name ?? string.Empty) + " " + Tr.T("(ว่าง)"));
                return;
            }
            RanInventoryBinder.Instance?.UseItem(owned);
        }

        private void SlotLongPressed(int slot) => OpenPicker(slot);

        private static void OpenPicker(int slot)
        {
            RanHudWindows windows = RanHudWindows.Instance;
            if (windows != null) windows.CardSlotPick.ShowFor(slot);
        }
    }
}
