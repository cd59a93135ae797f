using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// Which crows are shop keepers, and where each one is standing.
    public static class RanShopNpcTable
    {
        /// <summary>
        /// Crow ids of the shop keepers in the last table read;
        /// <see cref="Shops"/> holds their positions.
        /// </summary>
        public static readonly HashSet<int> CrowIds = new HashSet<int>();

        private static readonly List<Shop> shops = new List<Shop>();

        public static event Action Changed;

        public static IReadOnlyList<Shop> Shops => shops;

        /// <summary>
        /// int32 count, then per entry int32 dwCrowID + float X + float Z.
        /// Replaces the whole list.
        /// </summary>
        public static void Read(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;

            int count = BitConverter.ToInt32(payload, 0);
            // The size is checked before clearing, so a bad packet keeps the previous table. Three
            // entries need 4 + 3 × 12 = 40 bytes. Trailing extra bytes are ignored.
            if (count < 0 || 4 + count * 12 > payload.Length)
            {
                Debug.LogWarning("[shop-npc] table says " + count + " entries but the body is " +
                                 payload.Length + " bytes; ignored.");
                return;
            }

            shops.Clear();
            CrowIds.Clear();
            for (int i = 0; i < count; i++)
            {
                // Entry i starts at 4 + 12i: crow id, then X, then Z.
                int at = 4 + i * 12;
                int crowId = BitConverter.ToInt32(payload, at);
                float x = BitConverter.ToSingle(payload, at + 4);
                float z = BitConverter.ToSingle(payload, at + 8);
                shops.Add(new Shop(crowId, x, z));
                // A repeated crow id gives one shop entry per position but a single id in the set.
                CrowIds.Add(crowId);
            }

            Changed?.Invoke();
        }

        public static void Clear()
        {
            // Already empty, so no Changed event fires.
            if (shops.Count == 0 && CrowIds.Count == 0) return;
            shops.Clear();
            CrowIds.Clear();
            Changed?.Invoke();
        }

        /// Nearest shop keeper to a world point, measured on the X/Z plane.
        public static bool Nearest(Vector3 from, out Shop shop)
        {
            shop = default;
            float best = float.MaxValue;
            for (int i = 0; i < shops.Count; i++)
            {
                float dx = shops[i].X - from.x;
                float dz = shops[i].Z - from.z;
                // Squared distance gives the same order without a square root.
                float d = dx * dx + dz * dz;
                // Strict less-than, so on a tie the earlier shop in the list wins.
                if (d < best)
                {
                    best = d;
                    shop = shops[i];
                }
            }
            // False only when nothing was found, e.g. an empty list, and then shop is left at
            // default.
            return best < float.MaxValue;
        }

        public readonly struct Shop
        {
            public readonly int CrowId;
            public readonly float X;
            public readonly float Z;

            public Shop(int crowId, float x, float z)
            {
                CrowId = crowId;
                X = x;
                Z = z;
            }

            /// <summary>
            /// Height is dropped and y is always 0, matching the X/Z-only table.
            /// </summary>
            public Vector3 Flat => new Vector3(X, 0f, Z);
        }
    }
}
