using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD's potion slots (item0..item3: HP, MP, SP, CP) and the rules every drug use goes
    /// through. A slot drinks the strongest bottle in the bag that restores its bar, through the
    /// inventory's own use path, and shows how many such bottles the bag holds.
    /// </summary>
    public sealed class RanConsumables : MonoBehaviour
    {
        /// <summary>Slot order on the HUD, matching its slot colours: HP, MP, SP, then CP.</summary>
        private const int SlotHp = 0, SlotMp = 1, SlotSp = 2, SlotCp = 3;

        /// <summary>When a slot last sent each drug (Time.time), by packed item id; slots pace themselves by the drug's cool time.</summary>
        private static readonly Dictionary<int, float> slotUsedAt = new Dictionary<int, float>();

        private RanHudMobile hud;

        public static RanConsumables Attach(RanHudMobile hud)
        {
            var consumables = hud.gameObject.AddComponent<RanConsumables>();
            consumables.hud = hud;
            hud.ItemPressed += consumables.SlotPressed;
            GameSession.ItemsChanged += consumables.RefreshCounts;
            consumables.RefreshCounts();
            return consumables;
        }

        private void OnDestroy()
        {
            if (hud != null) hud.ItemPressed -= SlotPressed;
            GameSession.ItemsChanged -= RefreshCounts;
        }

        /// <summary>
        /// Why this drug may not be used now, or null when nothing stands in the way: the map's
        /// rules forbid its type, or a duel allows no recovery. <paramref name="fromSlot"/> is true
        /// for the HUD's potion slots, which also wait out the drug's cool time since they last
        /// sent it (the bag and the auto-potion keep their own pace).
        /// </summary>
        public static string DrugBlockedReason(RanItemTable.Item item, bool fromSlot)
        {
            if (item == null) return null;
            if (RanMapCatalog.IsBlockDrugItem(GameSession.MapId, item.TypeId))
                return Tr.T("ไอเท็มนี้ใช้ไม่ได้ในพื้นที่นี้");
            // A duel's recover limit is the number of recoveries it allows; 0 allows none.
            if (RanPvpClient.DuelActive && RanPvpClient.DuelRecoverLimit == 0)
                return Tr.T("โหมดดวล ไม่สามารถใช้ยาได้");
            if (fromSlot && item.CoolTime > 0f && slotUsedAt.TryGetValue(Key(item), out float at))
            {
                float left = at + item.CoolTime - Time.time;
                if (left > 0f) return Tr.F("เหลืออีก {0} วินาที", Mathf.CeilToInt(left));
            }
            return null;
        }

        private static int Key(RanItemTable.Item item) => item.MainId << 16 | (item.SubId & 0xFFFF);

        /// <summary>Whether the drug fills the slot's bar (the CP slot takes CP drugs and drugs that restore CP too).</summary>
        private static bool Fills(RanItemTable.Item item, int slot)
        {
            if (item == null || !item.IsDrug || item.IsPetFood) return false;
            switch (slot)
            {
                case SlotHp: return item.RestoresHp;
                case SlotMp: return item.RestoresMp;
                case SlotSp: return item.RestoresSp;
                case SlotCp: return item.RestoresCp || item.RestoresCpToo;
                default: return false;
            }
        }

        private void RefreshCounts()
        {
            if (hud == null) return;
            var counts = new int[4];
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                if (owned.Count <= 0) continue;
                RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
                for (int slot = 0; slot < counts.Length; slot++)
                    if (Fills(item, slot)) counts[slot] += owned.Count;
            }
            for (int slot = 0; slot < counts.Length; slot++) hud.SetItemCount(slot, counts[slot]);
        }

        /// <summary>
        /// Drinks the strongest bottle for the slot's bar whose use nothing blocks; when every
        /// bottle is blocked the first reason is shown, and an empty bag says the potions ran out.
        /// </summary>
        private void SlotPressed(int slot)
        {
            GameSession.OwnedItem best = default;
            RanItemTable.Item bestItem = null;
            string blocked = null;
            foreach (GameSession.OwnedItem owned in GameSession.Bag)
            {
                if (owned.Count <= 0) continue;
                RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
                if (!Fills(item, slot)) continue;
                string why = DrugBlockedReason(item, true);
                if (why != null)
                {
                    if (blocked == null) blocked = why;
                    continue;
                }
                if (bestItem == null || RanWarPotion.Stronger(item, bestItem))
                {
                    best = owned;
                    bestItem = item;
                }
            }
            if (bestItem == null)
            {
                RanHudMobile.Instance?.ShowNotice(blocked ?? Tr.T("ยาหมด"));
                return;
            }
            RanInventoryBinder binder = RanInventoryBinder.Instance;
            if (binder == null) return;
            if (bestItem.CoolTime > 0f) slotUsedAt[Key(bestItem)] = Time.time;
            binder.UseItem(best);
        }
    }
}
