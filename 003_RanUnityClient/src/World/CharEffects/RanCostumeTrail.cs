using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Costume trail: a ribbon of light left behind by a costume while its wearer moves, hung on
    /// the costume's spine. Also the shared additive material of the costume effects (one per
    /// colour) and the spine lookup they fall back to.
    /// </summary>
    public sealed class RanCostumeTrail : MonoBehaviour
    {
        public const string HolderName = "CostumeTrail";

        private const float Life = 0.45f;
        private const float Width = 1.6f;
        /// <summary>Speed (units a second) below which the wearer counts as standing.</summary>
        private const float MoveSpeed = 2f;
        /// <summary>A jump farther than this between frames is a teleport and clears the ribbon.</summary>
        private const float Jump = 30f;

        private static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        private SkinnedMeshRenderer body;
        private Transform anchor;
        private TrailRenderer trail;
        private Vector3 last;
        private bool primed;

        /// <summary>Hangs a trail in the colour on the costume renderer's spine.</summary>
        public static void Build(SkinnedMeshRenderer body, Color colour)
        {
            if (body == null) return;
            Material mat = MaterialFor(colour);
            if (mat == null) return;
            var spine = Spine(body.bones);
            // The middle of the spine; a renderer without bones trails from itself.
            Transform anchor = spine.Count > 0 ? spine[spine.Count / 2] : body.transform;

            var go = new GameObject(HolderName);
            go.transform.SetParent(body.transform, false);
            var t = go.AddComponent<TrailRenderer>();
            t.sharedMaterial = mat;
            t.time = Life;
            t.minVertexDistance = 0.2f;
            t.alignment = LineAlignment.View;
            t.shadowCastingMode = ShadowCastingMode.Off;
            t.receiveShadows = false;
            t.autodestruct = false;
            t.emitting = false;
            t.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            t.widthMultiplier = Width;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(colour, 0f), new GradientColorKey(colour, 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            t.colorGradient = g;

            var fx = go.AddComponent<RanCostumeTrail>();
            fx.body = body;
            fx.anchor = anchor;
            fx.trail = t;
            fx.LateUpdate();
        }

        /// <summary>The shared additive costume effect material in a colour; null without the effect shader.</summary>
        public static Material MaterialFor(Color colour)
        {
            if (materials.TryGetValue(colour, out Material m) && m != null) return m;
            var sh = Shader.Find("RAN/Effect");
            if (sh == null) return null;
            m = new Material(sh) { name = "CostumeFx_" + ColorUtility.ToHtmlStringRGB(colour) };
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetColor("_BaseColor", colour);
            // Additive: SrcAlpha, One; no depth write.
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.renderQueue = 3000;
            materials[colour] = m;
            return m;
        }

        /// <summary>
        /// The longest chain of bones of this set linked parent to child, top first. Empty when
        /// there are no bones.
        /// </summary>
        public static List<Transform> Spine(Transform[] bones)
        {
            var spine = new List<Transform>();
            if (bones == null || bones.Length == 0) return spine;
            var present = new HashSet<Transform>();
            foreach (var b in bones) if (b != null) present.Add(b);

            // Depth of each bone counted through parents of the set; the deepest bone ends the
            // longest chain. The first bone met wins a tie.
            Transform deepest = null;
            int best = -1;
            foreach (var b in bones)
            {
                if (b == null) continue;
                int depth = 0;
                for (var t = b.parent; t != null && present.Contains(t); t = t.parent) depth++;
                if (depth > best) { best = depth; deepest = b; }
            }
            for (var t = deepest; t != null && present.Contains(t); t = t.parent) spine.Add(t);
            spine.Reverse();
            return spine;
        }

        private void LateUpdate()
        {
            if (trail == null) return;
            if (anchor == null) { Destroy(gameObject); return; }
            Vector3 now = anchor.position;
            float dt = Time.deltaTime;
            bool teleport = primed && (now - last).sqrMagnitude > Jump * Jump;
            float speed = primed && dt > 0f ? (now - last).magnitude / dt : 0f;
            last = now;
            primed = true;
            trail.transform.position = now;
            if (teleport) trail.Clear();
            // A hidden costume leaves no trail, and one standing still lets its ribbon fade out.
            bool shown = body != null && body.enabled && !body.forceRenderingOff;
            bool emit = shown && !teleport && speed > MoveSpeed;
            if (trail.emitting != emit) trail.emitting = emit;
        }
    }
}
