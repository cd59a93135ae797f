using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// SEQUENCE node player of a built effect. The world's light state is shared by every
    /// sequence: whether the map has a day and night cycle, and whether it is lights-off time.
    /// </summary>
    public sealed class RanSequenceEffect : MonoBehaviour
    {
        /// <summary>The current map runs a day and night cycle.</summary>
        public static bool NightAndDay;

        /// <summary>The brighter half of the day: sequences that only shine at night stay dark.</summary>
        public static bool LightsOff;
    }
}
