using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The travel record of a spawned skill effect: its flags as the effect file gives them.
    /// Flag 8192 leaves a ground effect where it was spawned instead of following its holder.
    /// </summary>
    public sealed class RanEffectTravel : MonoBehaviour
    {
        public uint Flag;
    }
}
