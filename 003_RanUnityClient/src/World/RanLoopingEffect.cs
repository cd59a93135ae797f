using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// MESH node player of a built effect (a mesh that loops its own animation). Also the facing
    /// rule of a travelling effect: its forward axis turned onto the line of travel, kept upright.
    /// </summary>
    public sealed class RanLoopingEffect : MonoBehaviour
    {
        /// <summary>
        /// The rotation that points an effect along <paramref name="dir"/>. A straight-up or
        /// straight-down flight has no horizontal heading, so its up is taken from world forward.
        /// The node meshes are built in the engine's own handedness, so no mirror is needed.
        /// </summary>
        public static Quaternion LookAtDir(Vector3 dir, out bool mirror)
        {
            mirror = false;
            if (dir.sqrMagnitude < 1e-12f) return Quaternion.identity;
            Vector3 forward = dir.normalized;
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.999f ? Vector3.forward : Vector3.up;
            return Quaternion.LookRotation(forward, up);
        }
    }
}
