using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// GROUND node player of a built effect (an effect laid on the ground). It colours its own materials, so
    /// a projectile carrying it is not tinted from outside.
    /// </summary>
    public sealed class RanGroundEffect : MonoBehaviour
    {
    }
}
