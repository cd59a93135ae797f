using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Converts positions and directions authored in the original piece files into the piece
    /// meshes' space. The piece library keeps the authored axes (left-handed, Y up, same units),
    /// so a point maps to itself and a direction only needs normalising.
    /// </summary>
    public static class RanAuthoredSpace
    {
        public static Vector3 Point(Vector3 authored) => authored;

        /// <summary>A unit direction; up for a zero vector.</summary>
        public static Vector3 Direction(Vector3 authored)
        {
            return authored.sqrMagnitude > 1e-12f ? authored.normalized : Vector3.up;
        }
    }
}
