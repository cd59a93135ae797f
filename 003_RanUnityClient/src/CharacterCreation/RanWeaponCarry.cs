using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// A rigid weapon piece that moves between the hand (drawn) and its stow bone (sheathed),
    /// each with its own local pose. Added by CharacterAssembler to a weapon whose asset names a
    /// stow bone present on the skeleton.
    /// </summary>
    public sealed class RanWeaponCarry : MonoBehaviour
    {
        /// <summary>
        /// Counts configured carries. A new dress configures new carries, which start in the
        /// hand, so a caller keeping a drawn state re-applies it when this changes.
        /// </summary>
        public static int DressGeneration { get; private set; }

        private Transform hand;
        private Transform stow;
        private Vector3 handPosition, stowPosition;
        private Quaternion handRotation = Quaternion.identity, stowRotation = Quaternion.identity;
        private Vector3 handScale = Vector3.one, stowScale = Vector3.one;
        private bool drawn = true;

        public bool Drawn => drawn;

        public void Configure(Transform handBone, Transform stowBone,
            Vector3 handPos, Quaternion handRot, Vector3 handScl,
            Vector3 stowPos, Quaternion stowRot, Vector3 stowScl)
        {
            hand = handBone;
            stow = stowBone;
            handPosition = handPos; handRotation = handRot; handScale = handScl;
            stowPosition = stowPos; stowRotation = stowRot; stowScale = stowScl;
            // The assembler placed the piece on the hand anchor, so a fresh carry is drawn.
            drawn = true;
            DressGeneration++;
        }

        /// <summary>Moves the weapon to the hand or to the stow bone.</summary>
        public void SetDrawn(bool wantDrawn)
        {
            Transform bone = wantDrawn ? hand : stow;
            // A bone that is gone (the skeleton was torn down) leaves the piece where it is.
            if (bone == null) return;
            drawn = wantDrawn;
            if (transform.parent != bone) transform.SetParent(bone, false);
            transform.localPosition = wantDrawn ? handPosition : stowPosition;
            transform.localRotation = wantDrawn ? handRotation : stowRotation;
            transform.localScale = wantDrawn ? handScale : stowScale;
        }

        /// <summary>Draws or sheathes every carried weapon under the character root.</summary>
        public static void SetDrawn(GameObject root, bool drawn)
        {
            if (root == null) return;
            foreach (var carry in root.GetComponentsInChildren<RanWeaponCarry>(true))
                if (carry != null) carry.SetDrawn(drawn);
        }
    }
}
