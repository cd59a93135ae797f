using System;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// One piece of the character piece library (CharacterModels/Golden/Pieces): its sub-meshes
    /// with their materials and bone bindings, and for a rigid piece the bone it hangs on and,
    /// for a weapon, the bone and pose it is stowed at.
    /// </summary>
    public sealed class GoldenPieceAsset : ScriptableObject
    {
        [Serializable]
        public sealed class SubMesh
        {
            public Mesh Mesh;
            public Material[] Materials = Array.Empty<Material>();
            /// <summary>Skeleton bone per mesh bone index, bound by name.</summary>
            public string[] BoneNames = Array.Empty<string>();
            public string RootBoneName;
            /// <summary>CPS file of this sub-mesh when it differs per part; null otherwise.</summary>
            public string Cps;
        }

        public SubMesh[] SubMeshes = Array.Empty<SubMesh>();

        /// <summary>True for a piece that hangs on one bone instead of being skinned.</summary>
        public bool IsRigid;
        /// <summary>Bone of a rigid piece; empty means the character root.</summary>
        public string AnchorBoneName;
        public Vector3 AnchorLocalPosition;
        public Quaternion AnchorLocalRotation = Quaternion.identity;
        public Vector3 AnchorLocalScale = Vector3.one;

        /// <summary>Bone a weapon is carried on while sheathed; empty for none.</summary>
        public string StowBoneName;
        /// <summary>False when the stow pose is not authored and copies the hand pose.</summary>
        public bool HasStowTransform;
        public Vector3 StowLocalPosition;
        public Quaternion StowLocalRotation = Quaternion.identity;
        public Vector3 StowLocalScale = Vector3.one;
    }
}
