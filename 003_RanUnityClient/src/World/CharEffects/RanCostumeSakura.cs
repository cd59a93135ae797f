/*
 * Builds and drives a ground aura for a skinned body: a looping line ring laid flat near a ground
 * transform found by walking up from the body, a light curtain kept in step with that ring, and a
 * world-space particle system of petals drawn with a baked texture. Build creates the holder and
 * its parts once and then calls Step; LateUpdate calls Step every frame after that. Step switches
 * all three parts together with the body's rendering state, rebuilds the ring only when its centre
 * moves, ticks the curtain and keeps the petal emitter above the ground. The petal texture and
 * material are static, built on first use and shared by every instance.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    // The costume ground circle and the falling sakura inside it: a glowing
    // ring under the character's feet, a light curtain rising from it, and
    // petals drifting down through the curtain.
    public sealed class RanCostumeSakura : MonoBehaviour
    {
        /// <summary>
        /// Name of the holder object that Build hangs under the body transform; the ring, curtain
        /// and petals all sit beneath it.
        /// </summary>
        public const string HolderName = "AuraSakura";

        /// <summary>
        /// Also the length of ringPts; with loop set the renderer closes the last point back to the
        /// first, so 40 points make 40 chords of 9 degrees each.
        /// </summary>
        private const int Segments = 40;         // ring points
        private const float RingRadius = 4.6f;
        private const float RingWidth = 0.32f;
        private const float CurtainHeight = 2.6f;
        private const float PetalHeight = 7f;    // how high petals spawn above the ground

        private Renderer body;
        private Transform ground;
        private LineRenderer ring;
        private RanLightCurtain curtain;
        private ParticleSystem petals;
        private Transform petalRoot;
        /// <summary>
        /// lastCentre and placed decide when Step rebuilds the ring points.
        /// </summary>
        private Vector3 lastCentre;
        private bool placed;
        /// <summary>
        /// Starts true because Build leaves the ring enabled and the petals playing, so the first
        /// hidden frame is seen as a change and switches them off.
        /// </summary>
        private bool shown = true;
        private readonly Vector3[] ringPts = new Vector3[Segments];
        /// <summary>
        /// Shared by all instances and created lazily; nothing here frees them.
        /// </summary>
        private static Texture2D petalTex;
        private static Material petalMat;

        public static void Build(SkinnedMeshRenderer body)
        {
            if (body == null)
            {
                return;
            }
            // The ring belongs under the character's feet, so hang it off
            // the parent of the "Belt" level, or the root without one.
            Transform h = body.transform;
            // Example: for Char > Belt > Body, the walk stops at Belt and the ground becomes Char;
            // with no Belt above the body, or a Belt with no parent, the body's root is used.
            while (h != null && h.name != "Belt")
            {
                h = h.parent;
            }
            h = h != null && h.parent != null ? h.parent : body.transform.root;

            GameObject holder = new GameObject(HolderName);
            holder.transform.SetParent(body.transform, false);

            RanCostumeSakura fx = holder.AddComponent<RanCostumeSakura>();
            fx.body = body;
            fx.ground = h;

            GameObject r = new GameObject("AuraSakuraRing");
            r.transform.SetParent(holder.transform, false);
            LineRenderer lr = r.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = true;
            lr.positionCount = Segments;
            // Both ends share one width, 0.96 units.
            lr.startWidth = lr.endWidth = RingWidth * 3f; // one connected band
            RanGlowLine.Apply(lr, RingColour);
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // Faces along the ring transform's Z, which Step tips down so
            // the band lies flat on the ground.
            lr.alignment = LineAlignment.TransformZ;
            fx.ring = lr;

            fx.curtain = new RanLightCurtain(
                holder.transform, "AuraSakuraCurtain", CurtainColour, CurtainHeight);
            fx.curtain.SetVisible(true);

            // Falling sakura: rotating petal sprites shed from above the
            // ring, drifting down through the curtain to the ground.
            Material petalMatRef = PetalMaterial();
            if (petalMatRef != null)
            {
                GameObject pg = new GameObject("AuraSakuraPetals");
                pg.transform.SetParent(holder.transform, false);
                fx.petalRoot = pg.transform;
                ParticleSystem ps = pg.AddComponent<ParticleSystem>();
                // Stopped and cleared at once so nothing is emitted while the modules below are
                // set; Play at the end of this block starts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystemRenderer psr = pg.GetComponent<ParticleSystemRenderer>();
                psr.sharedMaterial = petalMatRef;
                psr.renderMode = ParticleSystemRenderMode.Billboard;
                psr.shadowCastingMode = ShadowCastingMode.Off;
                psr.receiveShadows = false;

                ParticleSystem.MainModule main = ps.main;
                main.loop = true;
                main.playOnAwake = false;
                // World space: petals already shed stay where they fell
                // while the character moves on.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                // Lifetime runs from 1.7 to 2.6 seconds, the upper bound reusing CurtainHeight's
                // value.
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.7f, CurtainHeight);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.75f, 1.25f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.80f, 0.90f, 1f), new Color(1f, 0.62f, 0.82f, 1f));
                // At most 48 live petals; emission adds 1.6 per second plus 0.55 per unit the
                // emitter moves, so a moving character sheds more.
                main.maxParticles = 48;

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 1.6f;
                emission.rateOverDistance = 0.55f;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // The sphere is centred on petalRoot, which Step holds 7 units above the ground,
                // so petals are born between 3.8 and 10.2 units up.
                shape.radius = 3.2f; // inside the ring

                ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
                // A little sideways drift, mostly a long descent.
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);
                // This world-space downward pull of 1.4 to 3.2 per second is added to the start
                // speed, which points in a random direction from the sphere shape.
                vel.y = new ParticleSystem.MinMaxCurve(-3.2f, -1.4f);
                vel.z = new ParticleSystem.MinMaxCurve(-1.6f, 1.6f);

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(Color.white, 1f),
                    },
                    new GradientAlphaKey[]
                    {
                        // Fade in quickly, hold, fade out by the ground.
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.9f, 0.65f),
                        new GradientAlphaKey(0f, 1f),
                    });
                col.color = grad;

                ParticleSystem.SizeOverLifetimeModule siz = ps.sizeOverLifetime;
                siz.enabled = true;
                // Grow in, then shrink slightly over the fall.
                siz.size = new ParticleSystem.MinMaxCurve(
                    1f,
                    new AnimationCurve(
                        new Keyframe(0f, 0.7f),
                        new Keyframe(0.25f, 1f),
                        new Keyframe(1f, 0.8f)));

                fx.petals = ps;
                ps.Play(true);
            }

            // One immediate Step places the ring points and the petal emitter before the first
            // rendered frame.
            fx.Step();
        }

        // Baked once: a 48x48 petal silhouette with a notched tip, drawn
        // with 3x3 supersampling. Alpha is the coverage; the colour runs
        // from pale at the centre line to pink at the edges.
        private static Texture2D PetalTexture()
        {
            if (petalTex != null)
            {
                return petalTex;
            }
            const int size = 48;
            Color32[] px = new Color32[size * size];
            for (int py = 0; py < size; py++)
            {
                for (int x = 0; x < size; x++)
                {
                    float sum = 0f, inner = 0f;
                    for (int sy = 0; sy < 3; sy++)
                    {
                        for (int sx = 0; sx < 3; sx++)
                        {
                            // Each pixel takes 3x3 sub-samples mapped into -1..1; for example x =
                            // 0, sx = 0 gives u of about -0.993.
                            float u = ((x + (sx + 0.5f) / 3f) / size) * 2f - 1f;
                            float v = ((py + (sy + 0.5f) / 3f) / size) * 2f - 1f;
                            // Half-width of the petal at height v: a rounded
                            // outline, closed at the base and the tip.
                            float half = 0.62f
                                * Mathf.Sqrt(Mathf.Clamp01((v + 1f) / 1.25f))
                                * Mathf.Sqrt(Mathf.Clamp01((0.95f - v) / 0.7f + 0.25f));
                            bool inside = v > -0.96f && v < 0.95f
                                && Mathf.Abs(u) < half;
                            // A V-shaped notch cut down into the tip.
                            if (inside && v > 0.62f
                                && Mathf.Abs(u) < (v - 0.62f) * 0.55f)
                            {
                                inside = false;
                            }
                            if (inside)
                            {
                                sum += 1f;
                                // Adds each covered sample's distance from the centre line as a
                                // fraction of the half-width, 0 on the line and near 1 at the
                                // edge.
                                inner += Mathf.Clamp01(
                                    Mathf.Abs(u) / Mathf.Max(half, 0.01f));
                            }
                        }
                    }
                    // Alpha is the covered share of the nine samples; a pixel with no covered
                    // samples gets alpha 0 and the pale tint, since w is 0.
                    float a = sum / 9f;
                    float w = sum > 0f ? inner / sum : 0f;
                    Color tint = Color.Lerp(
                        new Color(1f, 0.93f, 0.96f), new Color(1f, 0.60f, 0.80f),
                        w * w);
                    px[py * size + x] = new Color32(
                        (byte)(tint.r * 255f), (byte)(tint.g * 255f),
                        (byte)(tint.b * 255f), (byte)(a * 255f));
                }
            }
            petalTex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "sakuraPetal",
            };
            petalTex.wrapMode = TextureWrapMode.Clamp;
            petalTex.filterMode = FilterMode.Bilinear;
            petalTex.SetPixels32(px);
            // No mipmaps are rebuilt and the CPU copy is released, so the pixels cannot be read
            // back after this.
            petalTex.Apply(false, true);
            return petalTex;
        }

        private static Material PetalMaterial()
        {
            if (petalMat != null)
            {
                return petalMat;
            }
            // Without this shader no material is made and Build leaves the petal system out
            // altogether.
            Shader sh = Shader.Find("RAN/EffectVertexColor");
            if (sh == null)
            {
                return null;
            }
            Material m = new Material(sh) { name = "SakuraPetal" };
            m.SetTexture("_BaseMap", PetalTexture());
            m.SetColor("_BaseColor", Color.white);
            // Alpha blended: src SrcAlpha, dst OneMinusSrcAlpha.
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_BlendOp", 0f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaRef", -1f);
            m.SetFloat("_SwizzleUV", 0f);
            m.SetFloat("_DepthBias", 0f);
            m.SetFloat("_DepthBiasSlope", 0f);
            // Divide out the global effect strength.
            float lift = Shader.GetGlobalFloat(EffectStrengthId);
            m.SetFloat("_ColorScale", lift > 0f ? 1f / lift : 1f);
            m.renderQueue = 3090;
            petalMat = m;
            return petalMat;
        }

        private void LateUpdate()
        {
            try
            {
                // frameFaults goes back to zero after any good frame, so it only counts failures
                // in a row; once RanFrameFault.Note returns true the component disables itself and
                // Step stops running.
                Step();
                frameFaults = 0;
            }
            catch (Exception e)
            {
                if (RanFrameFault.Note("RanCostumeSakura.LateUpdate", e, ref frameFaults, true))
                {
                    enabled = false;
                }
            }
        }

        private int frameFaults;

        private void OnDestroy()
        {
            // The ring's material belongs to this effect alone; leaving it
            // alive after its renderer is gone would leak it.
            if (ring != null && ring.sharedMaterial != null)
            {
                Destroy(ring.sharedMaterial);
            }

            curtain?.Destroy();
        }

        public void Step()
        {
            // Losing the ring or the ground ends the effect by destroying the holder, which runs
            // OnDestroy.
            if (ring == null || ground == null)
            {
                Destroy(gameObject);
                return;
            }

            // The ring, the curtain and the petals show only while the
            // body is rendered.
            bool visible = body == null || (body.enabled && !body.forceRenderingOff);
            // Acts only on a change, so Play and Stop are not called every frame; hiding clears
            // the petals in the air, so showing again starts an empty fall.
            if (visible != shown)
            {
                shown = visible;
                ring.enabled = visible;
                curtain?.SetVisible(visible);
                if (petals != null)
                {
                    if (visible)
                    {
                        petals.Play(true);
                    }
                    else
                    {
                        petals.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }
            if (!visible)
            {
                return;
            }

            // The centre sits 0.18 units above the ground transform.
            Vector3 centre = ground.position + Vector3.up * 0.18f;
            // Set in world terms every frame: turning 90 degrees about X points the line's Z axis
            // straight down, whatever the parents' rotation.
            ring.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            // The ring points are only rebuilt once the centre has moved.
            if (!placed || (centre - lastCentre).sqrMagnitude > 0.0004f)
            {
                placed = true;
                lastCentre = centre;
                float step = Mathf.PI * 2f / Segments;
                for (int i = 0; i < Segments; i++)
                {
                    // Sine goes on X and cosine on Z: point 0 lies 4.6 units along +Z and point 10
                    // lies 4.6 units along +X.
                    ringPts[i] = centre + new Vector3(
                        Mathf.Sin(i * step) * RingRadius, 0f, Mathf.Cos(i * step) * RingRadius);
                }
                ring.SetPositions(ringPts);
                // The curtain is resynced only when the ring changes, right after its new points
                // are set.
                curtain?.Sync(ring);
            }

            // Ticked on every visible frame with absolute time, not a delta.
            curtain?.Tick(Time.time);

            if (petalRoot != null)
            {
                // Only the emitter follows the ground; petals already shed keep their world
                // positions.
                petalRoot.position = ground.position + Vector3.up * PetalHeight;
            }
        }

        // Preview: park the petals mid-fall.
        public void Preview()
        {
            Step();
            if (petals == null)
            {
                return;
            }
            petals.Clear(true);
            petals.Emit(26);
            // After 26 petals are emitted at once, 0.9 seconds are simulated without a restart and
            // in fixed steps, so the rate-based emission adds its own petals on top.
            petals.Simulate(0.9f, true, false, true);
        }

        /// <summary>
        /// The ring is drawn through RanGlowLine.Apply with this colour, the curtain with the one
        /// below.
        /// </summary>
        private static readonly Color RingColour =
            new Color(1f, 0.55f, 0.85f, 0.85f);

        private static readonly Color CurtainColour =
            new Color(1f, 0.62f, 0.88f, 0.42f);

        /// <summary>
        /// The property ID is looked up once; PetalMaterial reads the global value through it.
        /// </summary>
        private static readonly int EffectStrengthId =
            Shader.PropertyToID("_RanEffectStrength");
    }
}
