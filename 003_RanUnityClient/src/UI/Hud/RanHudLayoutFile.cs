using System;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// One HUD control's placement in reference pixels (refWidth × refHeight space),
    /// measured from the screen corner named by <see cref="anchor"/>.
    /// </summary>
    [Serializable]
    public sealed class RanHudControl
    {
        public string id;          // registry key: "hp", "mid", "lid", "model", "btn0".."btn9"
        /// <summary>
        /// x and y are measured inward from this corner of the reference space.
        /// </summary>
        public string anchor = "TL"; // TL/TR/BL/BR: distance from which screen corner
        public float x;            // px from that corner
        public float y;
        public float w;
        public float h;
        public bool round;         // face art is a circle
        public bool overlay;
        public bool derivedHeight;
        public string note;

        /// <summary>
        /// Every field is a value type or a string, so the shallow copy shares nothing that can
        /// change.
        /// </summary>
        public RanHudControl Clone() => (RanHudControl)MemberwiseClone();
    }

    [Serializable]
    public sealed class RanHudLayoutFile
    {
        public int version = 1;
        public float refWidth = 1920f;
        /// <summary>
        /// Positions and sizes are in this 1920 × 845 reference space, not screen pixels.
        /// </summary>
        public float refHeight = 845f;
        /// <summary>
        /// The default is an empty array, so a new file has no null controls list.
        /// </summary>
        public RanHudControl[] controls = Array.Empty<RanHudControl>();
    }
}
