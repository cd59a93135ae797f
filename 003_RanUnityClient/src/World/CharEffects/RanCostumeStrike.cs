/*
 * Adds a lightning bolt to a costume that jumps from a mid-spine bone to a random point at ground
 * level around the character. Build creates one hidden LineRenderer under the holder, plus a
 * Strike component that drives it. Strike keeps its own clock: it shows the line for a brief
 * flash, then waits a random gap before drawing a new bolt. The bolt hides while the body renderer
 * is off, and Strike destroys its object once its start bone is gone.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Ground strikes of the costume lightning: every so often a bolt leaps from the body's
    /// middle bone down to the ground beside the wearer and flashes for a moment.
    /// </summary>
    public static class RanCostumeStrike
    {
        public const string HolderName = "AuraStrike";

        /// <summary>
        /// Nine points make eight segments. The two end points stay put and the seven inner points
        /// are jittered.
        /// </summary>
        private const int Points = 9;
        private const float LifeMin = 0.08f, LifeMax = 0.16f;
        private const float GapMin = 0.8f, GapMax = 2.4f;
        /// <summary>
        /// Reach is the horizontal distance from the bone to the landing point. Jag is how far an
        /// inner point may stray.
        /// </summary>
        private const float Reach = 6f;
        private const float Jag = 1.2f;
        private const float Width = 0.35f;

        public static void Build(Transform holder, SkinnedMeshRenderer body, Color colour)
        {
            if (holder == null || body == null) return;
            Material mat = RanCostumeTrail.MaterialFor(colour);
            if (mat == null) return;
            var spine = RanCostumeTrail.Spine(body.bones);
            // Takes the middle of the spine list, for example index 2 of five bones. With no spine
            // bones the bolt starts at the body's own transform.
            Transform from = spine.Count > 0 ? spine[spine.Count / 2] : body.transform;

            var go = new GameObject(HolderName);
            go.transform.SetParent(holder, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.alignment = LineAlignment.View;
            lr.positionCount = Points;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // The width tapers from full Width at the bone to 30% of it at the ground.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.3f));
            lr.widthMultiplier = Width;
            lr.startColor = colour;
            lr.endColor = colour;
            lr.enabled = false;

            var strike = go.AddComponent<Strike>();
            strike.body = body;
            strike.from = from;
            strike.line = lr;
            // The first bolt waits a random gap after Build instead of appearing at once.
            strike.next = Random.Range(GapMin, GapMax);
        }

        private sealed class Strike : MonoBehaviour
        {
            public SkinnedMeshRenderer body;
            public Transform from;
            public LineRenderer line;
            public float next;
            private float clock;
            private float until;
            private readonly Vector3[] pts = new Vector3[Points];

            private void LateUpdate()
            {
                if (line == null) return;
                if (from == null) { Destroy(gameObject); return; }
                // While the body is hidden the clock doesn't advance, so the next strike is pushed
                // back by the time spent hidden.
                bool shown = body == null || (body.enabled && !body.forceRenderingOff);
                if (!shown) { line.enabled = false; return; }
                clock += Time.deltaTime;
                if (line.enabled && clock >= until) line.enabled = false;
                if (clock < next) return;

                // A new strike: from the middle bone to a point on the ground around the feet.
                Vector3 top = from.position;
                // Normalizing puts the point on the circle's edge, so every bolt lands exactly
                // Reach away horizontally.
                Vector2 ring = Random.insideUnitCircle.normalized * Reach;
                // The landing point's height is the root transform's y, not the bone's.
                Vector3 ground = new Vector3(top.x + ring.x, body.transform.root.position.y, top.z + ring.y);
                for (int i = 0; i < Points; i++)
                {
                    // f runs from 0 to 1 in steps of one eighth.
                    float f = i / (float)(Points - 1);
                    Vector3 p = Vector3.Lerp(top, ground, f);
                    // The ends stay on their anchors; the middle points stray.
                    if (i > 0 && i < Points - 1) p += Random.insideUnitSphere * Jag;
                    pts[i] = p;
                }
                line.SetPositions(pts);
                line.enabled = true;
                until = clock + Random.Range(LifeMin, LifeMax);
                // The gap is counted from the end of the flash, so strikes start 0.88 to 2.56 s
                // apart.
                next = until + Random.Range(GapMin, GapMax);
            }
        }
    }
}
