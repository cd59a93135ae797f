using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// BLURSYS node player of a built effect (a blurred ribbon). It colours its own materials, so
    /// a projectile carrying it is not tinted from outside.
    /// </summary>
    public sealed class RanBlurEffect : MonoBehaviour
    {
    }
}
