using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// LIGHTING node player of a built effect (a lightning bolt). It colours its own materials, so
    /// a projectile carrying it is not tinted from outside.
    /// </summary>
    public sealed class RanBoltEffect : MonoBehaviour
    {
    }
}
