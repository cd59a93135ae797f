/*
 * Overwrites the minimum and maximum damage of selected items in the item table, using a flat int
 * array read four values at a time. Apply changes the entries that RanItemTable.Get returns in
 * place, so it acts on whatever items exist when it is called.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Item damage overrides, applied once at boot.
    /// </summary>
    internal static class RanCraftTiers
    {
        internal static void Apply()
        {
            // Each pass reads one entry of four ints. The i + 3 bound ignores any trailing partial
            // entry, so the 120 values give 30 entries, with i running 0, 4, … 116.
            for (int i = 0; i + 3 < Damage.Length; i += 4)
            {
                var item = RanItemTable.Get(Damage[i], Damage[i + 1]);
                // A pair the table has no item for is skipped and the loop moves on.
                if (item == null) continue;
                item.DamageMin = Damage[i + 2];
                item.DamageMax = Damage[i + 3];
            }
        }

        // SGItemId, Requirement, min, max.
        private static readonly int[] Damage =
        {
            304,210,205,232,  304,211,168,243,  304,212,158,164,  304,213,158,164,
            304,214,219,228,  304,215,219,228,  304,216,158,166,  304,217,158,166,
            304,218,180,282,  304,219,217,223,  304,220,241,308,  304,221,241,308,
            304,222,174,179,  304,223,174,179,  304,224,211,219,  304,225,211,219,
            304,226, 98,102,  304,227,206,212,  304,228,241,308,  304,229,160,171,
            304,230,169,174,  304,231,206,212,  304,232,206,212,  304,233,206,212,
            304,234,200,208,  304,235,206,212,  304,236,241,308,  304,237,160,171,
            304,238,174,305,  304,239,319,360,
        };
    }
}
