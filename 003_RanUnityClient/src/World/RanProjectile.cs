using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A skill effect given a trajectory instead of a start.
    ///
    /// The copy is moved from the caster toward the target along a line,
    /// pointed into that line, and its renderers are tinted with a per-object
    /// MaterialPropertyBlock (no shared material is written, so nothing else
    /// in the scene is affected). Effects that colour themselves through their
    /// own node players are left untinted.
    /// </summary>
    public sealed class RanProjectile : MonoBehaviour
    {
        /// <summary>
        /// This set is shared by all projectiles for the life of the process and keyed by exact
        /// prefab name, so each name logs once.
        /// </summary>
        static readonly HashSet<string> described = new HashSet<string>(StringComparer.Ordinal);

        // Per-object colour goes through these, never through the shared material.
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId     = Shader.PropertyToID("_Color");

        Vector3 start, lastKnownTarget;
        Transform target;
        float lifeTime, visualLife, age, targetHeightOffset;
        bool selfColoured;

        Renderer[] renderers;
        Color[] baseColors;
        Color colorStart, colorEnd;
        /// <summary>Which property names a renderer's shader actually carries:
        /// bit 1 "_BaseColor" (URP), bit 2 "_Color" (legacy). The colour is
        /// written to whichever names the shader will read.</summary>
        byte[] colorSlot;

        MaterialPropertyBlock block;

        /// <param name="targetHeightOffset">Aim above the target's feet.</param>
        public static RanProjectile Fire(GameObject prefab, Vector3 from, Transform target,
                                          Vector3 fallbackTarget, float lifeTime,
                                          float targetHeightOffset, Color colorStart, Color colorEnd)
        {
            if (prefab == null) return null;
            var go = Instantiate(prefab);
            go.name = prefab.name + "_shot";
            go.transform.position = from;
            var p = go.AddComponent<RanProjectile>();
            p.start          = from;
            p.target         = target;
            p.lastKnownTarget = fallbackTarget;
            // The 0.05 s floor keeps age / lifeTime in Update finite.
            p.lifeTime       = Mathf.Max(0.05f, lifeTime);
            p.targetHeightOffset = targetHeightOffset;
            p.colorStart     = colorStart;
            p.colorEnd       = colorEnd;

            // The visual may outlive the flight: hold it for as long as the
            // prefab itself plays, never shorter than the flight.
            p.visualLife = Mathf.Max(p.lifeTime, RanSkillEffects.Lifetime(go, p.lifeTime));

            // CaptureRenderers must run before Describe and Apply, because both read renderers,
            // selfColoured, colorSlot and block, which it sets. For example, a 0.3 s flight of a
            // prefab that plays 1.2 s arrives at 0.3 s and rests at the aim point with the end
            // tint until 1.2 s.
            p.CaptureRenderers();
            p.Describe(prefab.name);

            // Place and aim it now, before the first rendered frame.
            p.Apply(0f);
            return p;
        }

        /// <summary>One line per effect kind, logged once, naming the node
        /// players it carries and how long it flies and lives.</summary>
        void Describe(string prefabName)
        {
            if (!described.Add(prefabName)) return;

            var nodes = new List<string>();
            if (GetComponentInChildren<RanLoopingEffect>(true)   != null) nodes.Add("MESH/RanLoopingEffect");
            if (GetComponentInChildren<RanSequenceEffect>(true)  != null) nodes.Add("SEQUENCE/RanSequenceEffect");
            if (GetComponentInChildren<RanGroundEffect>(true)    != null) nodes.Add("GROUND/RanGroundEffect");
            if (GetComponentInChildren<RanBlurEffect>(true)      != null) nodes.Add("BLURSYS/RanBlurEffect");
            if (GetComponentInChildren<RanBoltEffect>(true)      != null) nodes.Add("LIGHTING/RanBoltEffect");
            if (GetComponentInChildren<RanSpinEffect>(true)      != null) nodes.Add("MOVEROTATE/RanSpinEffect");
            if (GetComponentInChildren<ParticleSystem>(true)     != null) nodes.Add("PARTICLESYS/ParticleSystem");

            // A procedural effect may keep every renderer disabled until it
            // has accumulated geometry, so zero enabled renderers is only
            // warned about, not treated as a fault.
            int enabled = 0;
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].enabled) enabled++;

            Debug.Log($"[Projectile] '{prefabName}': {renderers.Length} renderer(s), {enabled} enabled " +
                      $"at spawn; node players = " + (nodes.Count == 0 ? "NONE (bare mesh)" : string.Join(" + ", nodes)) + "; " +
                      $"flight {lifeTime:0.###}s, destroyed at {visualLife:0.###}s; " +
                      $"selfColoured={selfColoured}.");

            if (renderers.Length == 0)
                Debug.LogError($"[Projectile] '{prefabName}' has NO renderer at all - nothing can ever be " +
                               "seen crossing the gap. The prefab built empty.");
            else if (enabled == 0 && nodes.Count > 0)
                Debug.LogWarning($"[Projectile] '{prefabName}' spawns with every renderer DISABLED - it is a " +
                                 "procedural effect (trail/streak) that only turns its renderer on once it has " +
                                 "accumulated geometry. If nothing is seen, that accumulation is what to look " +
                                 "at, not the travel flag.");
        }

        /// <summary>
        /// RanSpinEffect and a bare ParticleSystem are not in the self-coloured list, so effects
        /// carrying only those are still tinted.
        /// </summary>
        void CaptureRenderers()
        {
            // An effect with its own node players tints its OWN materials;
            // reprogramming their colour on top would double its own fade.
            selfColoured = GetComponentInChildren<RanLoopingEffect>(true) != null ||
                           GetComponentInChildren<RanSequenceEffect>(true) != null ||
                           GetComponentInChildren<RanGroundEffect>(true) != null ||
                           GetComponentInChildren<RanBlurEffect>(true) != null ||
                           GetComponentInChildren<RanBoltEffect>(true) != null;

            renderers = GetComponentsInChildren<Renderer>(true);
            baseColors = new Color[renderers.Length];
            colorSlot  = new byte[renderers.Length];
            block = new MaterialPropertyBlock();
            for (int i = 0; i < renderers.Length; i++)
            {
                var m = renderers[i].sharedMaterial;
                // A renderer with no shared material gets slot 0, and Apply skips it.
                if (m == null) { baseColors[i] = Color.white; colorSlot[i] = 0; continue; }
                byte slot = 0;
                if (m.HasProperty(BaseColorId)) slot |= 1;
                if (m.HasProperty(ColorId))     slot |= 2;
                colorSlot[i] = slot;
                // When the shader has both properties, _BaseColor supplies the base, and Apply
                // writes the same product to both.
                baseColors[i] = (slot & 1) != 0 ? m.GetColor(BaseColorId)
                              : (slot & 2) != 0 ? m.GetColor(ColorId) : Color.white;
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            // On the final frame the object is destroyed without a last Apply.
            if (age >= visualLife) { Destroy(gameObject); return; }
            // After the flight, age / lifeTime exceeds 1. Apply clamps it, so the visual stays at
            // the aim point with colorEnd.
            Apply(age / lifeTime);
        }

        /// <summary>t runs 0->1 over the FLIGHT and saturates there; the visual
        /// is destroyed at visualLife, which may be beyond that.</summary>
        void Apply(float t)
        {
            // Track the target while it is alive, but remember where it was, so a
            // skill that kills its own target does not leave a bolt frozen mid-air.
            if (target != null) lastKnownTarget = target.position;
            // A destroyed target compares equal to null under Unity's operator, so lastKnownTarget
            // holds its last seen position.
            Vector3 aim = lastKnownTarget + Vector3.up * targetHeightOffset;

            var pos = Vector3.Lerp(start, aim, Mathf.Clamp01(t));
            // Position AND aim: a bolt that translates without turning reads as a
            // sticker sliding along the ground.
            var travel = aim - start;
            // The heading comes from the whole start-to-aim line, not the current position, so it
            // does not change as the bolt advances. Below 0.01 units of travel, rotation and scale
            // are left as they are.
            if (travel.sqrMagnitude > 0.0001f)
            {
                bool mirror;
                var look = RanLoopingEffect.LookAtDir(travel, out mirror);
                transform.rotation = look;

                // Keep the scale's sign in step with the mirror flag LookAtDir
                // returns, preserving its magnitude.
                var sc = transform.localScale;
                // A near-zero x is treated as magnitude 1. A flip rewrites all three axes from
                // |x|, so (2, 1, 1) with mirror set becomes (-2, -2, -2).
                float axs = Mathf.Abs(sc.x) < 1e-6f ? 1f : Mathf.Abs(sc.x);
                if (mirror != sc.x < 0f)
                    transform.localScale = mirror ? new Vector3(-axs, -axs, -axs)
                                                  : new Vector3(axs, axs, axs);
            }
            transform.position = pos;

            // Self-coloured effects drive their own materials; reprogramming
            // their colours here would fight their own fade for no gain.
            if (selfColoured) return;

            var tint = Color.Lerp(colorStart, colorEnd, Mathf.Clamp01(t));
            for (int i = 0; i < renderers.Length; i++)
            {
                byte slot = colorSlot[i];
                if (slot == 0) continue;
                var r = renderers[i];
                // The tint multiplies per channel. For example, base (1, 0.5, 0.5, 1) times tint
                // (1, 1, 0, 0.5) gives (1, 0.5, 0, 0.5).
                var c = baseColors[i] * tint;
                // GetPropertyBlock replaces the block's contents with this renderer's own values.
                // That lets one block serve every renderer while each renderer keeps its other
                // overrides.
                r.GetPropertyBlock(block);
                if ((slot & 1) != 0) block.SetColor(BaseColorId, c);
                if ((slot & 2) != 0) block.SetColor(ColorId, c);
                r.SetPropertyBlock(block);
            }
        }
    }
}
