using System;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// User-customisable mall shortcuts. This stores only the catalogue
    /// identity (mid, sid) - never a grid coordinate or any local item id.
    ///
    /// Scoped per character: the stored key includes the character number.
    /// </summary>
    public static class RanItemQuickSlots
    {
        /// <summary>How many shortcut slots the panel offers.</summary>
        public const int SlotCount = 3;

        // slot -> "mid:sid".

        private static string Key(int slot)
        {
            // The character number is part of the key, so each character keeps its own slots.
            // Changing this format orphans every stored pin.
            return string.Format("Ran_ItemSlot_{0}_{1}", GameSession.ChaNum, slot);
        }

        /// <summary>The pinned item's identity, or (0,0) when the slot is empty.</summary>
        public static (int mid, int sid) Get(int slot)
        {
            // Out-of-range slots, or no character yet (ChaNum <= 0), always read as empty.
            if (slot < 0 || slot >= SlotCount || GameSession.ChaNum <= 0) return (0, 0);
            string raw = PlayerPrefs.GetString(Key(slot), "");
            if (raw == "") return (0, 0);
            // Anything other than exactly "mid:sid" with two parseable ints reads as empty.
            string[] parts = raw.Split(':');
            int mid, sid;
            if (parts.Length != 2 || !int.TryParse(parts[0], out mid)
                || !int.TryParse(parts[1], out sid)) return (0, 0);
            return (mid, sid);
        }

        /// <summary>
        /// Pin an item, removing it from any other slot that already held it - the
        /// same product can never occupy two slots.
        /// </summary>
        public static void Set(int slot, int mid, int sid)
        {
            if (slot < 0 || slot >= SlotCount || GameSession.ChaNum <= 0) return;
            // Drops the same (mid, sid) from every other slot before writing, which keeps one
            // product in at most one slot. Pinning (0,0) stores "0:0", which reads back as empty.
            for (int other = 0; other < SlotCount; other++)
            {
                if (other == slot) continue;
                var (m, s) = Get(other);
                if (m == mid && s == sid) PlayerPrefs.DeleteKey(Key(other));
            }
            PlayerPrefs.SetString(Key(slot), string.Format("{0}:{1}", mid, sid));
            // Saved at once so a pin survives a crash or kill.
            PlayerPrefs.Save();
            if (Changed != null) Changed();
        }

        /// <summary>Empty one slot without disturbing the others.</summary>
        public static void Clear(int slot)
        {
            if (slot < 0 || slot >= SlotCount || GameSession.ChaNum <= 0) return;
            PlayerPrefs.DeleteKey(Key(slot));
            PlayerPrefs.Save();
            if (Changed != null) Changed();
        }

        public static event Action Changed;
    }
}
