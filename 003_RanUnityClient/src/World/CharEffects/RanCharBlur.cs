using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Chain effect types 1 and 2: the blade blur, a ribbon swept between two trace points of a
    /// weapon ("traceUp" and "traceDown", by default the weapon's STRIKE01 and STRIKE02). It is
    /// drawn only while the blade moves faster than "minSpeed", so a swing leaves a trail and a
    /// weapon at rest none. Its life is "life" seconds, its colour runs from "colorStart" to
    /// "colorEnd", and type 2 draws the ribbon with the texture "tex".
    /// </summary>
    public static class RanCharBlur
    {
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(System.StringComparer.OrdinalIgnoreCase);

        public static void Attach(GameObject piece, RanCharEffectManifest.Effect e,
            Dictionary<string, RanTracePoint> traces, Animator animator, GameObject holder)
        {
            if (piece == null || e == null || holder == null) return;
            string upName = e.S("traceUp");
            string downName = e.S("traceDown");
            RanTracePoint up = RanTracePoint.Find(traces, upName.Length > 0 ? upName : "STRIKE01");
            RanTracePoint down = RanTracePoint.Find(traces, downName.Length > 0 ? downName : "STRIKE02");
            // A blur needs both edges of the blade.
            if (up == null || down == null) return;

            var go = new GameObject("Blur_" + piece.name);
            go.transform.SetParent(holder.transform, false);
            var trail = go.AddComponent<TrailRenderer>();
            trail.time = Mathf.Max(0.02f, e.F("life", 0.2f));
            trail.minVertexDistance = 0.1f;
            trail.alignment = LineAlignment.View;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.autodestruct = false;
            trail.emitting = false;
            trail.sharedMaterial = MaterialFor(e.Type == 2 ? e.S("tex") : string.Empty);
            Color start = e.C4("colorStart", Color.white);
            Color end = e.C4("colorEnd", new Color(start.r, start.g, start.b, 0f));
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            trail.colorGradient = g;

            var sweep = go.AddComponent<Sweep>();
            sweep.up = up;
            sweep.down = down;
            sweep.trail = trail;
            sweep.animator = animator;
            sweep.minSpeed = e.F("minSpeed", 40f);
            sweep.LateUpdate();
        }

        private static Material MaterialFor(string tex)
        {
            string key = tex ?? string.Empty;
            if (materials.TryGetValue(key, out Material m) && m != null) return m;
            var sh = Shader.Find("RAN/Effect");
            if (sh == null) return null;
            m = new Material(sh) { name = "CharBlur_" + (key.Length > 0 ? key : "white") };
            Texture2D t = key.Length > 0 ? RanCharEffectManifest.Texture(key) : null;
            m.SetTexture("_BaseMap", t != null ? t : Texture2D.whiteTexture);
            m.SetColor("_BaseColor", Color.white);
            // Additive: SrcAlpha, One.
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3000;
            materials[key] = m;
            return m;
        }

        /// <summary>Places the ribbon between the two edges and emits while the blade sweeps.</summary>
        private sealed class Sweep : MonoBehaviour
        {
            public RanTracePoint up, down;
            public TrailRenderer trail;
            public Animator animator;
            public float minSpeed;
            private Vector3 last;
            private bool hasLast;

            public void LateUpdate()
            {
                if (trail == null || up == null || down == null) return;
                if (!up.Evaluate(out Vector3 a, out _) || !down.Evaluate(out Vector3 b, out _))
                {
                    trail.emitting = false;
                    return;
                }
                Vector3 mid = (a + b) * 0.5f;
                transform.position = mid;
                trail.widthMultiplier = Vector3.Distance(a, b);
                float dt = Time.deltaTime;
                // Measured in the body's own space, so running carries the blade without a blur.
                Vector3 local = animator != null ? animator.transform.InverseTransformPoint(mid) : mid;
                float speed = hasLast && dt > 0f ? Vector3.Distance(local, last) / dt : 0f;
                last = local;
                hasLast = true;
                // A paused animator holds the blade still even if the body is carried along.
                bool animating = animator == null || animator.speed > 0f;
                trail.emitting = animating && speed >= minSpeed;
            }
        }
    }
}
