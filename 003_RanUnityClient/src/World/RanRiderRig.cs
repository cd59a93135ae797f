/*
 * Maps a vehicle item to a mounted animation subtype. It takes the first non-null wearing file
 * from slots 0 to 19 and returns HoverBoard unless that file ends in .vcf (case-insensitive);
 * otherwise it picks by VehicleType. A missing item leaves clip null, so item is only dereferenced
 * after this check.
 */
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>Picks the mounted animation set for a vehicle item.</summary>
    public static class RanRiderRig
    {
        public static RanAniSubType ForVehicle(int vehMid, int vehSid)
        {
            var item = RanItemTable.Get(vehMid, vehSid);
            string clip = null;
            for (int slot = 0; slot < 20 && clip == null; slot++)
                clip = item?.WearingFile(slot);
            if (string.IsNullOrEmpty(clip) || !clip.ToLowerInvariant().EndsWith(".vcf"))
                return RanAniSubType.HoverBoard;
            int kind = item.VehiclePartsType < 0 ? 0 : item.VehiclePartsType;
            switch (item.VehicleType)
            {
                // Bikes are offset from BikeA by the parts type clamped to 0–3. Parts type 5 gives
                // BikeA + 3, and a negative parts type gives BikeA itself.
                case 1: return RanAniSubType.BikeA + Mathf.Clamp(kind, 0, 3);
                case 2: return RanAniSubType.CarA;
                case 3: return RanAniSubType.RearCarA;
                default: return RanAniSubType.HoverBoard;
            }
        }
    }
}
