using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

using RanUnityClient.CharacterCreation;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Per-piece update gate: lets a remote player's item effect skip its update when the player is far away or out of view, carrying the skipped time into the next update.
    /// </summary>
    public sealed class RanPieceGate
    {
        public static bool Enabled = true;
        private readonly Transform self;
        private Renderer[] renderers;

        /// <summary>
        /// Distance from the local player beyond which remote pieces skip updates.
        /// </summary>
        public static float FarDistance = 240f;
        /// <summary>
        /// Margin outside the camera frustum within which the owner's root still counts as in view.
        /// </summary>
        public static float FrustumMargin = 40f;

        private enum Owner : byte { Unknown, Local, Remote, Other }
        private Owner owner = Owner.Unknown;
        private Transform root;
        private int nextResolveFrame;
        private int resolveTries;
        private float skipped;
        private bool primed;

        // Per-frame camera/player/plane cache (computed once per frame for all pieces).
        private static int camFrame = -1, refFrame = -1, planesFrame = -1;
        private static Camera cam;
        private static Vector3 camPos;
        private static bool camOk;
        private static Vector3 refPos;
        private static bool refOk;
        private static readonly Plane[] planes = new Plane[6];
        private static bool planesOk;

        // Active/skipped update tally; published to RanPieceEffect at the start of each frame.
        private static int countFrame = -1, activeNow, skippedNow;

        public RanPieceGate(Transform self, Renderer[] renderers)
        {
            this.self = self;
            this.renderers = renderers;
        }

        /// <summary>Refresh the renderer list after a mesh swap.</summary>
        public void SetRenderers(Renderer[] r) { renderers = r; }

        /// <summary>Returns true when this update is skipped; skipped time is added to the elapsed time of the next update that runs.</summary>
        public bool Skip(float dt, out float elapsed)
        {
            int frame = Time.frameCount;
            // The first gate to run in a new frame publishes the previous frame's tally. Pieces
            // that never call Skip are not counted.
            if (countFrame != frame)
            {
                RanPieceEffect.ActiveUpdates = activeNow;
                RanPieceEffect.SkippedUpdates = skippedNow;
                activeNow = 0; skippedNow = 0; countFrame = frame;
            }
            bool skip = false;
            // The first call for a gate never skips, because primed is still false here, so a new
            // piece always runs one update with elapsed equal to dt.
            if (Enabled && self != null && primed)
            {
                // Ownership is resolved lazily and retried every 30 frames. After 10 failed tries
                // the piece becomes Other, which is never skipped. Local pieces are never skipped
                // either.
                if (owner == Owner.Unknown && frame >= nextResolveFrame) Resolve(frame);
                if (owner == Owner.Remote)
                {
                    // Distance cull first; otherwise skip only when the owner's root is outside the frustum and no renderer is visible.
                    if (FarDistance > 0f && root != null && RefPos(frame, out Vector3 rp))
                        skip = (root.position - rp).sqrMagnitude > FarDistance * FarDistance;
                    // A renderer's isVisible is true if any camera draws it, so a piece outside
                    // the main frustum can still stay active.
                    if (!skip) skip = !RootInView(frame) && !AnyVisible();
                }
            }
            primed = true;
            if (skip) { skipped += dt; skippedNow++; elapsed = 0f; return true; }
            // Time carries over from skipped frames. For example, three skipped frames of 0.016
            // followed by a running frame of 0.016 give elapsed = 0.064.
            elapsed = dt + skipped; skipped = 0f; activeNow++;
            return false;
        }

        private void Resolve(int frame)
        {
            var lp = PlayerMovement.LocalPlayer;
            // The local player check comes first, so a piece under the local player is never
            // treated as remote.
            if (lp != null && self.IsChildOf(lp.transform)) { owner = Owner.Local; return; }
            var rp = self.GetComponentInParent<RemotePlayer>();
            if (rp != null) { owner = Owner.Remote; root = rp.transform; return; }
            if (++resolveTries >= 10) owner = Owner.Other; else nextResolveFrame = frame + 30;
        }

        private bool AnyVisible()
        {
            // With no renderer list, the piece counts as visible, so only the distance check can
            // skip it.
            if (renderers == null) return true;
            bool any = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null || !r.enabled) continue;
                any = true;
                if (r.isVisible) return true;
            }
            // With no enabled renderer, this returns true, so visibility alone never causes a
            // skip.
            return !any; // empty/disabled meshes aren't evidence
        }

        private static bool CameraPos(int frame, out Vector3 pos)
        {
            if (camFrame != frame)
            {
                camFrame = frame;
                // Camera.main is fetched only when the cached camera is null or destroyed.
                // RootInView shares this cache.
                if (cam == null) cam = Camera.main;
                camOk = cam != null;
                if (camOk) camPos = cam.transform.position;
            }
            pos = camPos; return camOk;
        }

        private static bool RefPos(int frame, out Vector3 pos)
        {
            if (refFrame != frame)
            {
                refFrame = frame;
                var lp = PlayerMovement.LocalPlayer;
                if (lp != null) { refPos = lp.transform.position; refOk = true; }
                else refOk = CameraPos(frame, out refPos);
            }
            pos = refPos; return refOk;
        }

        private bool RootInView(int frame)
        {
            if (root == null) return false;
            if (planesFrame != frame)
            {
                planesFrame = frame;
                if (cam == null) cam = Camera.main;
                planesOk = cam != null;
                if (planesOk) GeometryUtility.CalculateFrustumPlanes(cam, planes);
            }
            // Without a camera, the root counts as out of view, and the skip then depends only on
            // AnyVisible.
            if (!planesOk) return false;
            var p = root.position;
            // Frustum planes from CalculateFrustumPlanes face inward. A point up to FrustumMargin
            // units outside any plane still counts as inside.
            float margin = -FrustumMargin; // negative distance = outside
            for (int i = 0; i < 6; i++)
                if (planes[i].GetDistanceToPoint(p) < margin) return false;
            return true;
        }

        /// <summary>Exact component-wise equality, used to skip redundant writes.</summary>
        public static bool Same(Vector4 a, Vector4 b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }
        public static bool Same(Color a, Color b) { return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a; }
    }

    /// <summary>
    /// A character effect trace point that follows the pose: skinned through bone bindposes and weights, or attached to a rigid parent.
    /// </summary>
    public sealed class RanTracePoint
    {
        public readonly string Name;
        private readonly Transform rigid;
        private readonly Vector3 localPos;
        private readonly Vector3 localNor;
        private readonly SkinnedMeshRenderer skin;
        private readonly Transform[] bones;
        private readonly Matrix4x4[] bindposes;
        private readonly BoneWeight weight;
        private readonly bool valid;

        public bool IsValid { get { return valid; } }

        private RanTracePoint(string name, Transform rigid, Vector3 pos, Vector3 nor)
        {
            Name = name; this.rigid = rigid; localPos = pos; localNor = nor; valid = rigid != null;
        }

        private RanTracePoint(string name, SkinnedMeshRenderer skin, Vector3 pos, Vector3 nor, BoneWeight w)
        {
            Name = name; this.skin = skin;
            bones = skin.bones; bindposes = skin.sharedMesh.bindposes;
            localPos = pos; localNor = nor; weight = w;
            // A skinned trace is usable only when both the bone array and the bindpose array are
            // present.
            valid = bones != null && bindposes != null;
        }

        /// <summary>
        /// Bind a trace to the skin weights of the piece mesh vertex nearest its authored position; falls back to the nearest bone, or to the piece root.
        /// </summary>
        public static RanTracePoint Create(GameObject piece, RanCharEffectManifest.Trace trace)
        {
            if (piece == null || trace == null) return null;
            Vector3 pos = RanAuthoredSpace.Point(trace.Pos);
            Vector3 nor = RanAuthoredSpace.Direction(trace.Nor);
            var skins = piece.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // A piece with no skinned mesh, or a trace marked Static, is attached rigidly to the
            // piece root.
            if (skins.Length == 0 || trace.Static)
                return new RanTracePoint(trace.Name, piece.transform, pos, nor);
            // Nearest vertex across all piece meshes.
            Vector3 bindPos = pos;
            Vector3 bindNor = nor;
            SkinnedMeshRenderer bestSkin = null;
            int bestVertex = -1;
            float bestDist = float.MaxValue;
            foreach (var s in skins)
            {
                var mesh = s.sharedMesh;
                // Meshes without CPU-readable vertex data are skipped, since their vertices can't
                // be read here.
                if (mesh == null || !mesh.isReadable) continue;
                var verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    // The authored position is compared with the mesh-space bind-pose vertices,
                    // not with the current posed positions.
                    float d = (verts[i] - bindPos).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; bestSkin = s; bestVertex = i; }
                }
            }
            if (bestSkin == null || bestVertex < 0)
            {
                // Bone binding is tried unless the piece is tagged rigid. It is still tried for a
                // rigid-tagged piece that is an animated rig.
                if (!IsRigidPiece(piece) || IsAnimatedRig(piece))
                    if (BindToNearestBone(trace.Name, skins, pos, nor, out var bone)) return bone;
                return new RanTracePoint(trace.Name, piece.transform, pos, nor);
            }
            var weights = bestSkin.sharedMesh.boneWeights;
            // If the mesh has no weight for the vertex, the trace is bound fully to bone 0.
            BoneWeight w = weights != null && bestVertex < weights.Length ? weights[bestVertex] : new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            // The authored normal is kept. The vertex's own normal is not used.
            return new RanTracePoint(trace.Name, bestSkin, bindPos, bindNor, w);
        }

        /// <summary>
        /// True when the piece carries both an Animation component and a skinned mesh.
        /// </summary>
        public static bool IsAnimatedRig(GameObject piece)
        {
            return piece != null && piece.GetComponentInChildren<Animation>(true) != null && piece.GetComponentInChildren<SkinnedMeshRenderer>(true) != null;
        }

        /// <summary>
        /// True when the piece is tagged as a rigid item mesh.
        /// </summary>
        public static bool IsRigidPiece(GameObject piece)
        {
            if (piece == null) return false;
            var tag = piece.GetComponentInParent<RanPieceTag>();
            return tag != null && tag.Rigid;
        }

        /// <summary>
        /// Nearest (skin, bone) by the bone's pose position (inverse bindpose origin in mesh space).
        /// </summary>
        public static bool NearestBindBone(SkinnedMeshRenderer[] skins, Vector3 authoredPos, out SkinnedMeshRenderer skin, out int bone, out bool noBindposes)
        {
            skin = null; bone = -1; noBindposes = false;
            float bestDist = float.MaxValue;
            SkinnedMeshRenderer firstNoBindposes = null;
            foreach (var s in skins)
            {
                if (s == null || s.sharedMesh == null) continue;
                var bones = s.bones;
                Matrix4x4[] poses;
                // A failure while reading bindposes is treated the same as having no bindposes.
                try { poses = s.sharedMesh.bindposes; } catch { poses = null; }
                if (bones == null || poses == null || poses.Length == 0)
                {
                    // The first skin that has no bindposes but does have a root bone is kept as a
                    // fallback. It is used only if no skin yields a bone.
                    if (firstNoBindposes == null && s.rootBone != null) firstNoBindposes = s;
                    continue;
                }
                // Only indices valid in both the bone and bindpose arrays are considered.
                int n = Mathf.Min(bones.Length, poses.Length);
                for (int i = 0; i < n; i++)
                {
                    if (bones[i] == null) continue;
                    // The inverse bindpose maps the bone's origin into mesh space, giving the
                    // bone's bind position.
                    float d = (poses[i].inverse.MultiplyPoint3x4(Vector3.zero) - authoredPos).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; skin = s; bone = i; }
                }
            }
            if (skin != null) return true;
            if (firstNoBindposes != null)
            {
                skin = firstNoBindposes; noBindposes = true;
                return true;
            }
            return false;
        }

        private static bool BindToNearestBone(string name, SkinnedMeshRenderer[] skins, Vector3 pos, Vector3 nor, out RanTracePoint result)
        {
            result = null;
            if (!NearestBindBone(skins, pos, out var skin, out int bone, out bool noBindposes)) return false;
            result = noBindposes
                ? new RanTracePoint(name, skin.rootBone, Vector3.zero, Vector3.up)
                : new RanTracePoint(name, skin, pos, nor, new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            return result.IsValid;
        }

        /// <summary>
        /// World position/normal through bind pose and skin weights (current with the pose); false when unanchored.
        /// </summary>
        public bool Evaluate(out Vector3 pos, out Vector3 nor)
        {
            // The rigid attachment takes precedence over skinning.
            if (rigid != null)
            {
                pos = rigid.TransformPoint(localPos);
                nor = rigid.TransformDirection(localNor).normalized;
                return true;
            }
            if (!valid || skin == null || bones == null || bindposes == null)
            {
                pos = Vector3.zero; nor = Vector3.up; return false;
            }
            pos = Vector3.zero;
            nor = Vector3.zero;
            Accumulate(weight.boneIndex0, weight.weight0, ref pos, ref nor);
            Accumulate(weight.boneIndex1, weight.weight1, ref pos, ref nor);
            Accumulate(weight.boneIndex2, weight.weight2, ref pos, ref nor);
            Accumulate(weight.boneIndex3, weight.weight3, ref pos, ref nor);
            // If the weighted normals cancel out or no bone contributes, the normal falls back to
            // up.
            if (nor.sqrMagnitude < 1e-8f) nor = Vector3.up; else nor.Normalize();
            return true;
        }

        private void Accumulate(int bone, float w, ref Vector3 pos, ref Vector3 nor)
        {
            if (w <= 0f || bone < 0 || bone >= bones.Length || bone >= bindposes.Length) return;
            var t = bones[bone];
            if (t == null) return;
            // The bone's current local-to-world matrix times its bindpose carries the bind-space
            // point into world space for the current pose (linear blend skinning).
            var m = t.localToWorldMatrix * bindposes[bone];
            pos += m.MultiplyPoint3x4(localPos) * w;
            nor += m.MultiplyVector(localNor) * w;
        }

        /// <summary>
        /// All manifest traces of one piece instance.
        /// </summary>
        public static Dictionary<string, RanTracePoint> Build(GameObject piece, RanCharEffectManifest.Piece entry)
        {
            // Lookups are case-insensitive. Entries are keyed by manifest key, and traces that
            // fail to build are dropped.
            var result = new Dictionary<string, RanTracePoint>(StringComparer.OrdinalIgnoreCase);
            if (entry?.Traces == null) return result;
            foreach (var kv in entry.Traces)
            {
                var tp = Create(piece, kv.Value);
                if (tp != null) result[kv.Key] = tp;
            }
            return result;
        }

        public static RanTracePoint Find(Dictionary<string, RanTracePoint> traces, string name)
        {
            if (traces == null || string.IsNullOrEmpty(name)) return null;
            if (traces.TryGetValue(name, out var tp)) return tp;
            // ENERGY02/IMAGE02 fall back to ENERGY01/IMAGE01 when only those exist.
            if (name.Equals("ENERGY02", StringComparison.OrdinalIgnoreCase) && traces.TryGetValue("ENERGY01", out tp)) return tp;
            if (name.Equals("IMAGE02", StringComparison.OrdinalIgnoreCase) && traces.TryGetValue("IMAGE01", out tp)) return tp;
            return null;
        }
    }
}
