/*
 * Builds and runs the aura effects for a dragon costume body, tying each effect to the chain of
 * serpent bones. Build takes a tier code (KindOf reads one from the body's texture), finds the
 * chain, and attaches this component to a new holder under the body. It then builds that tier's
 * pieces: smoke, streak and tail for black, lightning and dust for gold, stars for purple. Each
 * LateUpdate, Step decides whether to show the effects from the body's render state and the
 * mid-chain bone's scale. While shown, it emits particles at points on the chain, redraws the
 * streak spline and its bead, and moves the tail trail. The dot and star textures and materials
 * are generated once and kept in static fields that every instance shares.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    // The aura of a dragon body costume. The serpent wrapped around the figure is a
    // chain of Bone_Long_* bones under Bone_Long_Root, and every effect here follows it.
    //
    // Per the tier, read from the body's texture name:
    //   black : smoke along the body, a gold streak with a travelling bead, and a tail trail.
    //   gold  : the shared gold lightning plus falling gold sparks above the ground.
    //   purple: stars strung along the body's length.
    //
    // Emitters are world-space: each particle is emitted at a point on the serpent by
    // moving its emitter there first.
    public sealed class RanCostumeDragonFx : MonoBehaviour
    {
        /// <summary>
        /// Also prefixes the names of the particle children and of the generated textures and
        /// materials.
        /// </summary>
        public const string HolderName = "AuraDragonFx";
        /// <summary>
        /// KindOf returns KindNone for any renderer whose name is not exactly this.
        /// </summary>
        public const string BodyName = "mrm_SunShangxiang_ZhouLong_High";
        /// <summary>
        /// KindNone makes Build return false without creating anything.
        /// </summary>
        public const int KindNone = 0, KindBlack = 1, KindGold = 2, KindPurple = 3;

        // -- Smoke -------------------------------------------------------------------
        private const float SmokeAlpha = 0.7f;
        /// <summary>
        /// SmokeRate is particles per second at density 1. SmokeRadius is a scatter radius that is
        /// multiplied by the current scale.
        /// </summary>
        private const float SmokeRate = 95f, SmokeRadius = 2.0f;
        /// <summary>
        /// Passed to Particles as random start-size and lifetime ranges.
        /// </summary>
        private const float SmokeSizeMin = 3.0f, SmokeSizeMax = 5.5f;
        private const float SmokeLifeMin = 1.3f, SmokeLifeMax = 2.2f;

        // -- Streak (black): the last segments of the chain ---------------------------
        private const int StreakSegs = 7, SplinePerSeg = 6, BeadPoints = 6;
        /// <summary>
        /// StreakWidth is also reused as the core colour's lerp factor toward white and as the
        /// midpoint of the tail's width curve. BeadEvery is the bead's period in seconds, and
        /// BeadTravel the part of that period it stays visible. BeadTravel also sets the horizontal
        /// drift of the gold dust.
        /// </summary>
        private const float StreakWidth = 0.6f, BeadEvery = 1.1f, BeadTravel = 0.8f;

        // -- Tail trail (black): tail only ---------------------------------------------
        private const float TailLife = 1f, TailWidth = 1.4f;

        // the tail jumps a long way in one frame on a teleport
        private const float TailJump = 30f;

        // -- Dust (gold) and stars (purple) --------------------------------------------
        private const float DustHeight = 9f, DustRadius = 5.5f, DustRate = 22f;
        /// <summary>
        /// Rates are particles per second at density 1. StarRadius is scaled by the current scale.
        /// </summary>
        private const float StarRate = 60f, StarRadius = 1.6f;

        /// <summary>
        /// Gold colours the streak and tail materials. GoldBolt is handed to the shared lightning
        /// builder.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.78f, 0.25f, 1f);
        private static readonly Color GoldBolt = new Color(1f, 0.8f, 0.22f, 1f);

        /// <summary>
        /// A null body counts as shown in Step.
        /// </summary>
        private Renderer body;
        /// <summary>
        /// Found bones in SegmentNames order. Index 0 is treated as the head and the last entry as
        /// the tail tip.
        /// </summary>
        private Transform[] seg;
        /// <summary>
        /// Anchor for the gold dust, which is emitted above its position.
        /// </summary>
        private Transform ground;
        private int kind;
        /// <summary>
        /// Clamped to 0..1 by Build and multiplied into every particle rate, so 0 emits nothing.
        /// </summary>
        private float density = 1f;
        /// <summary>
        /// Starts true so the first Step, which is always hidden, calls Show(false) and disables
        /// the freshly built lines.
        /// </summary>
        private bool shown = true;
        /// <summary>
        /// peak is the largest mid-bone scale seen so far. clock only runs while shown and drives
        /// the bead. The three accumulators carry fractional particle counts from frame to frame.
        /// </summary>
        private float peak, clock, dustAcc, starAcc, smokeAcc;
        /// <summary>
        /// Counts consecutive frames with the body shown, capped at 3.
        /// </summary>
        private int frames;
        private bool reported;
        // seconds since Build
        private float life;

        private ParticleSystem smoke;
        private LineRenderer baseLine, beadCore, beadGlow;
        /// <summary>
        /// pts holds the sampled streak spline. beadBuf is the window of it that the bead lines
        /// draw.
        /// </summary>
        private Vector3[] pts, beadBuf;
        private TrailRenderer tailTrail;
        private RanDragonFollow follow;
        /// <summary>
        /// tailLast is the tip position from the previous frame. tailPrimed says whether tailLast
        /// is valid yet.
        /// </summary>
        private Vector3 tailLast;
        private bool tailPrimed;
        /// <summary>
        /// Countdown in seconds until the next search for RanDragonFollow.
        /// </summary>
        private float followSeek;
        private ParticleSystem dust, stars;

        /// <summary>
        /// Static, so these are created once and shared by all instances.
        /// </summary>
        private static Texture2D dotTex, starTex;
        private static Material dotMat, starMat;
        /// <summary>
        /// Consecutive LateUpdate failures, counted through RanFrameFault.Note and reset after any
        /// successful Step.
        /// </summary>
        private int frameFaults;

        // The tier is named by the suffix of the body's texture.
        public static int KindOf(Renderer r)
        {
            // A missing material or texture gives an empty name, which matches no suffix. The
            // ordinal suffix test is case-sensitive, so "_Gold" yields KindNone.
            if (r == null || r.name != BodyName) return KindNone;
            var mat = r.sharedMaterial;
            var tex = mat != null ? mat.mainTexture : null;
            var tn = tex != null ? tex.name : string.Empty;
            if (tn.EndsWith("_black", System.StringComparison.Ordinal)) return KindBlack;
            if (tn.EndsWith("_gold", System.StringComparison.Ordinal)) return KindGold;
            if (tn.EndsWith("_purple", System.StringComparison.Ordinal)) return KindPurple;
            return KindNone;
        }

        /// <summary>
        /// Names missing under the root are dropped, so later bones shift down in the array.
        /// </summary>
        private static readonly string[] SegmentNames =
        {
            "Bone_Long_000", "Bone_Long_037", "Bone_Long_038", "Bone_Long_039",
            "Bone_Long_040", "Bone_Long_041", "Bone_Long_042", "Bone_Long_043",
            "Bone_Long_044", "Bone_Long_045",
        };

        /// <summary>
        /// Returns the found bones in SegmentNames order, or null when the body, the root or enough
        /// bones are missing.
        /// </summary>
        internal static Transform[] Segments(SkinnedMeshRenderer body)
        {
            if (body == null) return null;
            // The armature's root is usually above the body, so walk up a few levels
            // for Bone_Long_Root.
            Transform root = null;
            int depth = 0;
            // Checks the parent and up to three more ancestors. Each search includes the ancestor
            // itself and all its descendants, inactive ones too. The nearest ancestor holding a
            // match wins.
            for (var up = body.transform.parent; depth < 4 && up != null && root == null; depth++, up = up.parent)
                foreach (var t in up.GetComponentsInChildren<Transform>(true))
                    if (t.name == "Bone_Long_Root") { root = t; break; }
            if (root == null) return null;

            var list = new List<Transform>();
            foreach (var n in SegmentNames)
            {
                // Find with a plain name only searches direct children, so the bones must sit
                // directly under Bone_Long_Root.
                var t = root.Find(n);
                if (t != null) list.Add(t);
            }
            // Six found bones are enough here, but BuildStreak needs seven, so with exactly six
            // the black tier gets no streak.
            return list.Count >= 6 ? list.ToArray() : null;
        }

        /// <summary>
        /// Returns true once the holder is created. Nothing is created when the kind is KindNone or
        /// the chain is not found.
        /// </summary>
        public static bool Build(SkinnedMeshRenderer body, int kind, float density)
        {
            if (kind == KindNone) return false;
            var segs = Segments(body);
            if (segs == null) return false;

            // The ground is the parent of the Belt ancestor, or the figure root without one.
            var ground = body.transform;
            while (ground != null && ground.name != "Belt") ground = ground.parent;
            // For example, a body under Belt under Figure gives Figure as ground. With no Belt
            // ancestor, or a Belt with no parent, the body's root transform is used.
            ground = ground != null && ground.parent != null ? ground.parent : body.transform.root;

            var go = new GameObject(HolderName);
            // Kept local to the body, so the holder and all its children go away with it.
            go.transform.SetParent(body.transform, false);
            var fx = go.AddComponent<RanCostumeDragonFx>();
            fx.body = body;
            fx.seg = segs;
            fx.ground = ground;
            fx.kind = kind;
            fx.density = Mathf.Clamp01(density);
            if (kind == KindBlack) { fx.BuildSmoke(); fx.BuildStreak(); fx.BuildTail(); }
            else if (kind == KindGold)
            {
                // Gold lightning is left to RanCostumeLightning. This component adds only the dust
                // for this tier.
                RanCostumeLightning.Build(body, GoldBolt, segs);
                // Dust falls at 1.2 to 3 units per second and drifts up to BeadTravel sideways,
                // with no twinkle.
                fx.dust = fx.Particles("Dust", DotMaterial(), 96, 1.8f, 2.8f, 0.35f, 0.85f,
                    new Color(1f, 0.92f, 0.55f, 1f), new Color(1f, 0.72f, 0.18f, 1f),
                    -3f, -1.2f, BeadTravel, false);
            }
            else
            {
                // Stars rise slowly at 0.2 to 1 unit per second and twinkle in size.
                fx.stars = fx.Particles("Stars", StarMaterial(), 160, 0.9f, 1.5f, 0.9f, 2.0f,
                    new Color(1f, 0.7f, 1f, 1f), new Color(0.72f, 0.45f, 1f, 1f),
                    0.2f, 1.0f, 0.3f, true);
            }
            Debug.Log($"[CharFX] dragon fx kind {kind} on '{body.name}': {segs.Length} segment(s), density {fx.density:0.00}");
            // Runs one zero-length step right away. frames is 0, so this hides everything until
            // the body has been seen for three frames.
            fx.Step(0f);
            return true;
        }

        // -- Builders ------------------------------------------------------------------

        private void BuildSmoke()
        {
            // Borrows the material of the dark fog effect from the map bundles.
            var go = RanMapBundles.Load<GameObject>("Effects/dark_fog");
            // Takes the first particle renderer in the prefab, inactive ones included.
            var r = go != null ? go.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
            if (r == null || r.sharedMaterial == null)
            {
                Debug.Log("[CharFX] dragon fx: no Effects/dark_fog material - smoke skipped");
                return;
            }
            // Dark purple to black, with alpha 0.7 and 0.56, rising 0.5 to 1.6 units per second.
            smoke = Particles("Smoke", r.sharedMaterial, 320,
                SmokeLifeMin, SmokeLifeMax, SmokeSizeMin, SmokeSizeMax,
                new Color(0.05f, 0.02f, 0.08f, SmokeAlpha), new Color(0f, 0f, 0f, 0.8f * SmokeAlpha),
                0.5f, 1.6f, 0.5f, false);
            if (smoke == null) return;
            var sol = smoke.sizeOverLifetime;
            sol.enabled = true;
            // Each smoke puff grows from 0.55 to 1.5 times its start size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(1f, 1.5f)));
        }

        private void BuildStreak()
        {
            var mat = RanCostumeTrail.MaterialFor(Gold);
            // When this returns early, baseLine stays null and Step skips both the streak and the
            // bead.
            if (mat == null || seg.Length < StreakSegs) return;
            // Six samples for each of the six spans, plus the final tail point: 6 × 6 + 1 = 37.
            int n = SplinePerSeg * (StreakSegs - 1) + 1;
            pts = new Vector3[n];
            beadBuf = new Vector3[BeadPoints];
            // Thin at the ends and widest at 35% along the streak.
            var wave = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.05f));
            // base: a pale gold line along the streak
            baseLine = Line(mat, n, wave);
            // Pale base: 25% toward white at alpha 0.55.
            var bc = Color.Lerp(Gold, Color.white, 0.25f); bc.a = 0.55f;
            baseLine.startColor = bc; baseLine.endColor = bc;
            var bead = new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.1f));
            beadCore = Line(mat, BeadPoints, bead);
            // The core lerps 60% toward white, reusing StreakWidth as the factor.
            var cc = Color.Lerp(Gold, Color.white, StreakWidth);
            beadCore.startColor = cc; beadCore.endColor = cc;
            // Same points as the core, but drawn 2.6 times wider in Step at alpha 0.32.
            beadGlow = Line(mat, BeadPoints, bead);
            var gc = Gold; gc.a = 0.32f;
            beadGlow.startColor = gc; beadGlow.endColor = gc;
        }

        // -- Tail trail: a gold trail following the last bone of the chain.
        private void BuildTail()
        {
            var mat = RanCostumeTrail.MaterialFor(Gold);
            if (mat == null) return;

            var holder = new GameObject("AuraDragonFxTail");
            holder.transform.SetParent(transform, false);
            // Starts at the tail tip so the first trail point is not drawn from the holder's
            // origin.
            holder.transform.position = seg[seg.Length - 1].position;

            var t = holder.AddComponent<TrailRenderer>();
            t.sharedMaterial = mat;
            t.time = TailLife;
            t.minVertexDistance = 0.25f;
            t.alignment = LineAlignment.View;
            t.numCapVertices = 2;
            t.numCornerVertices = 2;
            t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.receiveShadows = false;
            // Keeps the trail object alive while it is not emitting.
            t.autodestruct = false;
            // Tapered from full width at the head to a point at the end.
            t.widthCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.5f, StreakWidth), new Keyframe(1f, 0.08f));
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.Lerp(Gold, Color.white, 0.45f), 0f),
                    new GradientColorKey(Gold, 0.3f),
                    new GradientColorKey(new Color(1f, 0.62f, 0.12f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.7f, 0.4f),
                    new GradientAlphaKey(0f, 1f),
                });
            t.colorGradient = g;
            // Emission is switched on only by Step, once the trail is primed and the dragon is
            // slithering.
            t.emitting = false;
            tailTrail = t;

            // The trail only emits while the dragon slithers. Lazily re-sought in Step
            // when not found yet.
            follow = seg[0].GetComponentInParent<RanDragonFollow>();
        }

        /// <summary>
        /// Lines start disabled. Show enables the base line, and Step enables the bead lines by
        /// phase.
        /// </summary>
        private LineRenderer Line(Material mat, int points, AnimationCurve width)
        {
            var go = new GameObject("AuraDragonFxLine");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            // Step writes world positions directly every frame.
            lr.useWorldSpace = true;
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 2;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.positionCount = points;
            lr.widthCurve = width;
            lr.enabled = false;
            return lr;
        }

        // A particle system with emission off; particles are emitted one at a time by Emit.
        private ParticleSystem Particles(string name, Material mat, int max, float lifeMin, float lifeMax,
            float sizeMin, float sizeMax, Color a, Color b, float velYMin, float velYMax, float drift, bool twinkle)
        {
            // A null material yields null, and every caller later tests its field for null.
            if (mat == null) return null;
            var go = new GameObject(HolderName + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Emission is disabled below, so after Play the system emits nothing on its own. Only
            // the explicit Emit calls add particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps each emitted particle where it was born when the emitter is
            // moved for the next Emit.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            // With zero start speed, all motion comes from velocityOverLifetime.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // Random start rotation of 0 to π/2 radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = max;

            var em = ps.emission;
            em.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Symmetric random drift of ±drift on x and z.
            vel.x = new ParticleSystem.MinMaxCurve(-drift, drift);
            vel.y = new ParticleSystem.MinMaxCurve(velYMin, velYMax);
            vel.z = new ParticleSystem.MinMaxCurve(-drift, drift);

            // fade in, hold, fade out
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.9f, 0.65f), new GradientAlphaKey(0f, 1f) });
            // Alpha multiplies the start colour: 0 at birth, full by 20% of life, 0.9 at 65%, then
            // 0 at death.
            col.color = grad;

            if (twinkle)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Twinkle: grows from 0.2 to full size at 35% of life, then shrinks to 0.1.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.2f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0.1f)));
            }
            ps.Play(true);
            return ps;
        }

        // -- Materials: an additive vertex-colour effect shader ------------------------

        private static Material Additive(Texture2D tex, float scale)
        {
            // With the shader missing, the cached material stays null. The next call tries again,
            // while the generated texture is kept.
            var sh = Shader.Find("RAN/EffectVertexColor");
            if (sh == null) return null;
            var mat = new Material(sh) { name = HolderName };
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);
            // 5 and 1 are SrcAlpha and One in Unity's BlendMode, and BlendOp 0 is Add, which gives
            // additive blending.
            mat.SetFloat("_SrcBlend", 5f);
            mat.SetFloat("_DstBlend", 1f);
            mat.SetFloat("_BlendOp", 0f);
            mat.SetFloat("_ZWrite", 0f);
            mat.SetFloat("_AlphaRef", -1f);
            mat.SetFloat("_SwizzleUV", 0f);
            mat.SetFloat("_DepthBias", 0f);
            mat.SetFloat("_DepthBiasSlope", 0f);
            mat.SetFloat("_ColorScale", scale);
            // Sits in the transparent range, after the default 3000 transparent queue.
            mat.renderQueue = 3090;
            return mat;
        }

        private static Material DotMaterial()
        {
            if (dotMat != null) return dotMat;
            if (dotTex == null)
            {
                dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = HolderName + "Dot" };
                dotTex.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps pixel centres to -1..1. For example, x = 0 gives 0.5 / 32 × 2 - 1 =
                        // -0.96875.
                        float dx = (x + 0.5f) / 32f * 2f - 1f, dy = (y + 0.5f) / 32f * 2f - 1f;
                        float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        // Cubing sharpens the falloff. Halfway out, d = 0.5 becomes 0.125, an
                        // alpha of about 32.
                        d = d * d * d;
                        px[y * 32 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * d));
                    }
                dotTex.SetPixels32(px);
                // Uploads without mipmaps and drops the CPU-side copy, so the pixels cannot be
                // read back later.
                dotTex.Apply(false, true);
            }
            return dotMat = Additive(dotTex, 1.8f);
        }

        private static Material StarMaterial()
        {
            if (starMat != null) return starMat;
            if (starTex == null)
            {
                const int S = 48;
                starTex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = HolderName + "Star" };
                starTex.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float dx = Mathf.Abs((x + 0.5f) / S * 2f - 1f), dy = Mathf.Abs((y + 0.5f) / S * 2f - 1f);
                        // A small disc with a radius of about 1 / 2.6 ≈ 0.38 of the half-width.
                        float disc = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) * 2.6f);
                        // Each ray fades across its width by exp(-16 × distance). At dy = 0.1 the
                        // horizontal ray is about 0.2 of its peak.
                        float rayX = Mathf.Clamp01(1f - dx) * Mathf.Exp(-dy * 16f);
                        float rayY = Mathf.Clamp01(1f - dy) * Mathf.Exp(-dx * 16f);
                        // Disc and ray are summed and clamped, so the centre saturates at 1.
                        float d = Mathf.Clamp01(disc * disc + Mathf.Pow(Mathf.Max(rayX, rayY), 1.6f));
                        px[y * S + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * d));
                    }
                starTex.SetPixels32(px);
                starTex.Apply(false, true);
            }
            // A slightly brighter colour scale than the dot material's 1.8.
            return starMat = Additive(starTex, 2f);
        }

        // -- Frame -----------------------------------------------------------------------

        private void LateUpdate()
        {
            try
            {
            // Runs in LateUpdate, so it reads the bone positions after the frame's animation has
            // been applied.
            Step(Time.deltaTime);
            frameFaults = 0;
            }
            catch (System.Exception e)
            {
                // When Note returns true, the component disables itself and Step stops running.
                if (RanFrameFault.Note("RanCostumeDragonFx.LateUpdate", e, ref frameFaults, true))
                    enabled = false;
            }
        }

        /// <summary>
        /// Hiding disables the lines, clears particles and the trail, and unprimes the tail.
        /// Showing only enables the base line, since the bead follows its phase and particles
        /// resume through Emit.
        /// </summary>
        private void Show(bool on)
        {
            if (baseLine != null) baseLine.enabled = on;
            if (!on)
            {
                if (beadCore != null) beadCore.enabled = false;
                if (beadGlow != null) beadGlow.enabled = false;
                if (dust != null) dust.Clear(true);
                if (stars != null) stars.Clear(true);
                if (smoke != null) smoke.Clear(true);
                // Unpriming stops the first frame after a reshow from counting a large move as a
                // teleport, and keeps the trail from emitting on that frame.
                if (tailTrail != null) { tailTrail.emitting = false; tailTrail.Clear(); tailPrimed = false; }
            }
        }

        public void Step(float dt)
        {
            // If the chain or its head bone has been destroyed, the whole holder destroys itself.
            if (seg == null || seg.Length == 0 || seg[0] == null) { Destroy(gameObject); return; }
            bool bodyShown = body == null || (body.enabled && !body.forceRenderingOff);
            // The middle bone: index 5 for ten bones.
            float raw = seg[seg.Length / 2].lossyScale.x;
            if (raw > peak) peak = raw;
            // The mid-chain bone's scale, normalized against the largest seen so far.
            float scale = peak > 0.000001f ? Mathf.Clamp01(raw / peak) : 0f;
            // frames is tested before it is incremented, so the effects first show on the fourth
            // consecutive Step with the body shown.
            bool on = bodyShown && frames >= 3 && scale > 0.2f;
            if (frames < 3) frames++;
            if (!bodyShown) frames = 0;
            // Show runs only on a change of state.
            if (on != shown) { shown = on; Show(on); }

            life += dt;
            if (!reported)
            {
                // Reports once: when first shown, or after two seconds otherwise.
                if (on || life > 2f)
                {
                    reported = true;
                    Debug.Log($"[CharFX] dragon fx state kind {kind}: show {on} bodyShown {bodyShown} k {scale:0.00} scale {raw:0.000} " +
                        $"head {seg[0].position} tail {seg[seg.Length - 1].position} smoke {smoke != null} line {baseLine != null}");
                }
            }
            // Emission and the bead clock only advance while shown.
            if (!on) return;
            clock += dt;

            if (smoke != null)
            {
                // For example, 95 × 1 × 0.016 = 1.52 emits one puff and carries 0.52 into the next
                // frame.
                smokeAcc += SmokeRate * density * dt;
                while (smokeAcc >= 1f)
                {
                    smokeAcc -= 1f;
                    // The integer Range excludes its maximum, so i runs from 0 to Length - 2 and i
                    // + 1 stays in bounds.
                    int i = UnityEngine.Random.Range(0, seg.Length - 1);
                    var at = Vector3.Lerp(seg[i].position, seg[i + 1].position, UnityEngine.Random.value)
                        + UnityEngine.Random.insideUnitSphere * (SmokeRadius * scale);
                    Emit(smoke, at);
                }
            }

            if (baseLine != null)
            {
                // A Catmull-Rom spline through the last StreakSegs segments.
                int first = seg.Length - StreakSegs;
                int k = 0;
                for (int i = 0; i < StreakSegs - 1; i++)
                {
                    // At the ends the neighbour index is clamped, repeating the endpoint so the
                    // curve still passes through the first and last bones.
                    var p0 = seg[first + Mathf.Max(i - 1, 0)].position;
                    var p1 = seg[first + i].position;
                    var p2 = seg[first + i + 1].position;
                    // The clamp is relative to first, limiting the index to the streak's last
                    // bone.
                    var p3 = seg[first + Mathf.Min(i + 2, StreakSegs - 1)].position;
                    for (int j = 0; j < SplinePerSeg; j++)
                    {
                        float t = j / (float)SplinePerSeg, t2 = t * t, t3 = t2 * t;
                        // Uniform Catmull-Rom: at t = 0 it equals p1. t never reaches 1, so each
                        // span stops short of p2.
                        pts[k++] = 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
                    }
                }
                // The final point is set exactly on the tail. k is n - 1 here.
                pts[k] = seg[seg.Length - 1].position;
                // 2.4 × 0.6 = 1.44 units at full scale.
                baseLine.widthMultiplier = 2.4f * 0.6f * scale;
                baseLine.SetPositions(pts);

                // The bead rides the streak once every BeadEvery - visible over BeadTravel,
                // then dark.
                float phase = (clock % BeadEvery) / BeadTravel;
                // For example, clock 0.5 gives phase 0.625, so the bead is visible. Clock 1.0
                // gives 1.0 / 0.8 = 1.25, so it is dark until the clock wraps at 1.1.
                bool beadOn = phase <= 1f;
                if (beadCore.enabled != beadOn) { beadCore.enabled = beadOn; beadGlow.enabled = beadOn; }
                if (beadOn)
                {
                    // Phase 0 starts the window at point 0. Phase 1 starts it at 37 - 6 = 31, so
                    // the six bead points never run past the end.
                    int at = Mathf.Clamp(Mathf.RoundToInt(phase * (pts.Length - BeadPoints)), 0, pts.Length - BeadPoints);
                    for (int i = 0; i < BeadPoints; i++) beadBuf[i] = pts[at + i];
                    beadCore.widthMultiplier = StreakWidth * scale;
                    beadGlow.widthMultiplier = StreakWidth * 2.6f * scale;
                    beadCore.SetPositions(beadBuf);
                    beadGlow.SetPositions(beadBuf);
                }
            }

            if (tailTrail != null)
            {
                // The trail sits at the tail's tip and emits only while the dragon slithers.
                if (follow == null)
                {
                    // Searches again at most once a second until a RanDragonFollow is found.
                    followSeek -= dt;
                    if (followSeek <= 0f)
                    {
                        followSeek = 1f;
                        follow = seg[0].GetComponentInParent<RanDragonFollow>();
                    }
                }
                var tip = seg[seg.Length - 1].position;
                // A move of more than 30 units since the last frame counts as a teleport. The test
                // uses squared lengths.
                bool teleport = tailPrimed && (tip - tailLast).sqrMagnitude > TailJump * TailJump;
                tailLast = tip;
                tailTrail.transform.position = tip;
                // Clearing drops the long segment the trail would otherwise draw across the jump.
                if (teleport) tailTrail.Clear();
                // This local shadows the field. Emission stays off on the priming frame and on a
                // teleport frame.
                bool shown = tailPrimed && !teleport && follow != null && follow.Slithering;
                tailPrimed = true;
                // Stop emitting rather than Clear, so the live trail fades out on its own.
                if (tailTrail.emitting != shown) tailTrail.emitting = shown;
                // The 0.01 floor keeps the trail width above zero.
                tailTrail.widthMultiplier = TailWidth * Mathf.Max(scale, 0.01f);
            }

            if (dust != null && ground != null)
            {
                dustAcc += DustRate * density * dt;
                while (dustAcc >= 1f)
                {
                    dustAcc -= 1f;
                    // Dust appears inside a 5.5-unit sphere centred 9 units above the ground.
                    Emit(dust, ground.position + Vector3.up * DustHeight + UnityEngine.Random.insideUnitSphere * DustRadius);
                }
            }

            if (stars != null)
            {
                starAcc += StarRate * density * dt;
                while (starAcc >= 1f)
                {
                    starAcc -= 1f;
                    // Starts at the second segment, skipping the head.
                    int i = UnityEngine.Random.Range(1, seg.Length - 1);
                    var at = Vector3.Lerp(seg[i].position, seg[i + 1].position, UnityEngine.Random.value)
                        + UnityEngine.Random.insideUnitSphere * (StarRadius * scale);
                    Emit(stars, at);
                }
            }
        }

        private static void Emit(ParticleSystem ps, Vector3 at)
        {
            ps.transform.position = at;
            // One particle is emitted at the emitter's new position, and World simulation keeps it
            // there.
            ps.Emit(1);
        }

        public void Preview()
        {
            // Forcing frames to 3 makes the first step show at once. The 24 steps of 0.033 s
            // advance about 0.8 s.
            frames = 3;
            for (int i = 0; i < 24; i++) Step(0.033f);
            // Advances the existing particles further with fixed time steps, without restarting
            // the systems.
            if (dust != null) dust.Simulate(0.4f, true, false, true);
            if (stars != null) stars.Simulate(0.25f, true, false, true);
            if (smoke != null) smoke.Simulate(0.5f, true, false, true);
        }
    }
}
