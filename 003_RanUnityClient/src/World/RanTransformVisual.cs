using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The visible side of a transformation on a remote body. A body transformed into something
    /// this client must not see (an invisibility) is hidden from view and from targeting.
    /// </summary>
    public sealed class RanTransformVisual : MonoBehaviour
    {
        private bool invisibleToMe;

        /// <summary>True while this body is unseen by this client; its renderers are off.</summary>
        public bool InvisibleToMe
        {
            get => invisibleToMe;
            set
            {
                if (invisibleToMe == value) return;
                invisibleToMe = value;
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r != null) r.forceRenderingOff = value;
            }
        }

        private void OnDestroy()
        {
            // A removed transformation shows the body again.
            if (!invisibleToMe) return;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r != null) r.forceRenderingOff = false;
        }
    }
}
