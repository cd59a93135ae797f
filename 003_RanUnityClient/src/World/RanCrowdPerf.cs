using System.Collections;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Replaces per-frame skinned bounds updates with one settled, padded bound per model.
    /// </summary>
    public static class RanCrowdPerf
    {
        /// <summary>
        /// Master switch. Off, the meshes keep the bounds they arrive with.
        /// </summary>
        public static bool SettleBounds = true;

        /// <summary>
        /// Settles a model two frames later, once it is parented and posed.
        /// </summary>
        public static IEnumerator SettleSkinBoundsLater(GameObject model)
        {
            // Two yields wait two frames before measuring.
            yield return null;
            yield return null;
            Settle(model);
        }

        /// <summary>Returns how many renderers were settled.</summary>
        public static int Settle(GameObject model)
        {
            // The switch is read when Settle runs, not when the coroutine was started.
            if (!SettleBounds) return 0;
            if (model == null) return 0;

            // Union of every active skinned mesh with sane bounds.
            var meshes = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (meshes.Length == 0) return 0;

            bool measured = false;
            Bounds combined = default;
            for (int i = 0; i < meshes.Length; i++)
            {
                var r = meshes[i];
                if (r == null || r.sharedMesh == null || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                // Skips near-empty boxes (size squared under 1e-6) and NaN or infinite ones so
                // they cannot distort the union.
                if (b.size.sqrMagnitude < 1e-6f || float.IsNaN(b.center.x) || float.IsInfinity(b.size.x)) continue;
                if (!measured) { combined = b; measured = true; }
                else combined.Encapsulate(b);
            }
            if (!measured) return 0;

            // Pad by the largest extent so animation stays inside the settled box.
            float extend = Mathf.Max(combined.size.y, Mathf.Max(combined.size.x, combined.size.z));
            // Expand grows the size by the full amount: a 1 x 2 x 1 box gets extend 2 and becomes
            // 3 x 3 x 3.
            combined.Expand(new Vector3(extend, extend * 0.5f, extend));

            int n = 0;
            for (int i = 0; i < meshes.Length; i++)
            {
                var r = meshes[i];
                // Only renderers still updating offscreen are touched, and clearing the flag below
                // makes a repeat call skip them. Inactive renderers are excluded from the
                // measurement but still receive the box.
                if (r == null || !r.updateWhenOffscreen) continue;
                // localBounds are read and written from each renderer's own root bone
                // (SkinnedMeshRenderer.localBounds), so the target is that space, not the model root.
                var space = r.rootBone != null ? r.rootBone : r.transform;
                r.localBounds = ToLocal(space, combined);

                // With this off, the renderer uses the fixed localBounds written above instead of
                // recomputing them.
                r.updateWhenOffscreen = false;
                n++;
            }
            return n;
        }

        /// <summary>An AABB as a value in another space is not an AABB, so the corners are carried across.</summary>
        private static Bounds ToLocal(Transform root, Bounds world)
        {
            var m = root.worldToLocalMatrix;
            var c = world.center;
            var e = world.extents;
            var min = m.MultiplyPoint3x4(c - e);
            var max = min;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 0 is the c - e corner already
            // used to seed min.
            for (int i = 1; i < 8; i++)
            {
                var s = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                var p = m.MultiplyPoint3x4(c + s);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
