/*
 * Draws a rank glow around a character from textures, quads, a particle system and trail renderers
 * that are all built at runtime. Sync is the entry point: it keeps one aura object per character
 * number in a static map, destroys it when the aura is turned off, and otherwise calls Configure,
 * which rebuilds the child hierarchy under "Body" only when the target or the level and colours
 * change. Each LateUpdate runs Tick, which follows the target. Every quarter second Tick rechecks
 * visibility and spark density, then drives the trail and the orbits from smoothed ground speed,
 * and turns and tints the camera-facing halos and the spinning floor ring. The shader, mesh,
 * textures and materials are static and shared by all auras, and each renderer gets its own
 * material copy the first time SetColor tints it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    // RANK AURA: a glow around a player in the rank bar's own colours.
    // Everything is built from textures made in code. The halo always faces the
    // camera and sits behind the body, and a ring lies on the ground beneath it,
    // so it works on any body.
    //   Color1   the rank colour.
    //   Color2   an optional second tint. When it is unset, Color1 lifted toward
    //            white is used instead.
    //
    //   Aura 1  a soft halo of Color1 that gently brightens, over a slowly
    //           turning floor ring.
    //   Aura 2+ a pulsing Color1 outer halo and a Color2 inner halo, a brighter
    //           turning floor ring, rising sparkles, a trail at speed, and three
    //           orbiting streaks while the player stands still.
    //   Aura 0  off.
    public sealed class RanRankAura : MonoBehaviour
    {
        /// <summary>
        /// Maps a character number to its aura, so there is at most one per character. Sync,
        /// OnDestroy and Tick remove entries, and they only remove an entry that still points at
        /// the dying instance.
        /// </summary>
        static readonly Dictionary<int, RanRankAura> byCha = new Dictionary<int, RanRankAura>();

        /// <summary>
        /// Resolved once by FxShader. If no candidate shader is found it stays null, and the lookup
        /// is tried again on the next call.
        /// </summary>
        static Shader shader;
        // The game's own effect shader handles vertex colour and swizzled UVs;
        // without it the aura falls back to "Universal Render Pipeline/Unlit".
        static bool vertexColourShader;
        /// <summary>
        /// Built once by EnsureMaterials, where a non-null haloMat marks that the work is done.
        /// Renderers are never tinted through these directly: SetColor clones them first.
        /// </summary>
        static Material haloMat, ringMat, sparkMat, trailMat;
        /// <summary>
        /// A unit quad centred on the origin, so each part's size is set entirely by its localScale
        /// in multiples of the body height.
        /// </summary>
        static Mesh quadMesh;
        static MaterialPropertyBlock mpb;
        /// <summary>
        /// Cached id of the tint property that SetColor writes to the cloned materials.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Per-streak height above the feet, as a fraction of height. All four Orbit tables must
        /// have the same length, because OrbitY.Length sets how many streaks are built.
        /// </summary>
        static readonly float[] OrbitY = new float[] { 0.28f, 0.55f, 0.82f };
        /// <summary>
        /// Orbit radius as a fraction of height. At height 20, streak 1 circles at 0.46 * 20 = 9.2
        /// units.
        /// </summary>
        static readonly float[] OrbitR = new float[] { 0.4f, 0.46f, 0.36f };
        /// <summary>
        /// Angular speed in radians per second. The negative value makes streak 1 turn the opposite
        /// way to the other two.
        /// </summary>
        static readonly float[] OrbitW = new float[] { 3.4f, -2.9f, 3.9f };
        /// <summary>
        /// Starting angle offsets, roughly a third of a turn apart, so the three streaks start
        /// spread around the body.
        /// </summary>
        static readonly float[] OrbitPhase = new float[] { 0f, 2.1f, 4.2f };

        int chaNum;
        GameObject target;
        /// <summary>
        /// Used to ask RanFxLevel whether this character's effects are admitted and how dense its
        /// sparkles should be.
        /// </summary>
        RanFxLevel.Owner owner;
        /// <summary>
        /// Text key of aura level and both RGB colours. Configure compares it so that repeated
        /// Syncs with unchanged settings skip the rebuild.
        /// </summary>
        string sig;
        /// <summary>
        /// Either 1 or 2. Every Aura value of 2 or more collapses to the full effect.
        /// </summary>
        byte level;
        Color c1, c2;

        /// <summary>
        /// Parent of every visual part. Turning it on or off shows or hides the whole aura, and
        /// Rebuild replaces it.
        /// </summary>
        Transform body;
        MeshRenderer haloOuter;
        MeshRenderer haloInner;
        MeshRenderer ring;
        ParticleSystem sparks;
        /// <summary>
        /// Base sparkle emission per second, before the density multiplier is applied.
        /// </summary>
        float sparkRate;
        TrailRenderer trail;
        TrailRenderer[] orbits;
        bool orbiting;
        /// <summary>
        /// Found lazily under the target's "Model" child and reset on each Configure. It is used to
        /// hide the aura along with the body and to skip halo work when the body is culled.
        /// </summary>
        Renderer bodyProbe;
        /// <summary>
        /// Unscaled time of the next visibility check. Configure sets it to zero, which forces a
        /// check on the first Tick.
        /// </summary>
        float nextCheck;
        bool shown;
        Vector3 lastPos;
        /// <summary>
        /// Frames counted after the aura became visible. The trail stays suppressed until this
        /// reaches 3.
        /// </summary>
        int framesSinceShown;
        /// <summary>
        /// Smoothed horizontal speed in units per second. It decides between trail, orbits, or
        /// neither.
        /// </summary>
        float speed;
        /// <summary>
        /// Count of consecutive LateUpdate exceptions, handed to RanFrameFault.Note and reset after
        /// any frame that succeeds.
        /// </summary>
        int frameFaults;

        float height = 20f;       // the player's body height: the halo is sized to it
        /// <summary>
        /// Density last pushed to the particle emission. The value -1 can never match a real
        /// density, so the first check always applies one.
        /// </summary>
        float appliedDensity = -1f;

        /// <summary>
        /// Creates, updates or removes the aura for one character. A null holder, Aura 0, a missing
        /// target or character number 0 all remove any existing aura.
        /// </summary>
        public static void Sync(GameObject target, int chaNum, RanRankTitleClient.Holder h)
        {
            RanRankAura aura;
            byCha.TryGetValue(chaNum, out aura);
            if (h == null || h.Aura == 0 || target == null || chaNum == 0)
            {
                if (aura != null)
                {
                    // The entry is removed before the deferred Destroy, so a Sync later in the
                    // same frame creates a fresh aura instead of finding the dying one.
                    byCha.Remove(chaNum);
                    Destroy(aura.gameObject);
                }
                return;
            }
            if (aura == null)
            {
                // The aura is a separate root object, not a child of the target. Tick copies the
                // target's position every frame.
                GameObject go = new GameObject("RankAura_" + chaNum);
                aura = go.AddComponent<RanRankAura>();
                aura.chaNum = chaNum;
                byCha[chaNum] = aura;
            }
            aura.Configure(target, h);
        }

        /// <summary>
        /// Picks the game's vertex-colour effect shader first, then URP Unlit, then
        /// Sprites/Default, and records which kind it got so NewAdditive sets the right properties.
        /// </summary>
        static Shader FxShader()
        {
            if (shader != null)
                return shader;
            shader = Shader.Find("RAN/EffectVertexColor");
            vertexColourShader = shader != null;
            if (shader == null)
                shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
            return shader;
        }

        /// <summary>
        /// Builds an additive material, where the colour added equals source times source alpha.
        /// ZWrite is off, so overlapping glow parts never hide each other.
        /// </summary>
        static Material NewAdditive(string name, Texture tex, int queue, bool swizzle = false)
        {
            Shader sh = FxShader();
            if (sh == null)
                return null;
            Material m = new Material(sh) { name = name };
            m.SetTexture("_BaseMap", tex);
            m.mainTexture = tex;
            m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.One);
            m.SetFloat("_ZWrite", 0f);
            if (vertexColourShader)
            {
                m.SetFloat("_BlendOp", (float)BlendOp.Add);
                m.SetFloat("_ColorScale", 1.3f);
                m.SetFloat("_AlphaRef", -1f);
                m.SetFloat("_SwizzleUV", swizzle ? 1f : 0f);
                m.SetFloat("_DepthBias", 0f);
                m.SetFloat("_DepthBiasSlope", 0f);
            }
            else
            {
                m.SetFloat("_Surface", 1f);   // transparent
                m.SetFloat("_Blend", 2f);     // additive
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            // Places the parts in the transparent range in a fixed order: halo 3004, ring 3005,
            // trail 3006, sparks 3007.
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// The triangle winding makes the quad's front face the side seen when looking along its +Z
        /// axis. The halos use LookRotation toward the body, and the ring's 90 degree X tilt turns
        /// that face upward.
        /// </summary>
        static Mesh QuadMesh()
        {
            if (quadMesh != null)
                return quadMesh;
            quadMesh = new Mesh { name = "rankAuraQuad" };
            quadMesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            quadMesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            Color32 white = new Color32(255, 255, 255, 255);
            // The vertex colours are white so that the vertex-colour shader passes the texture and
            // the tint through unchanged.
            quadMesh.colors32 = new Color32[] { white, white, white, white };
            quadMesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            quadMesh.RecalculateNormals();
            quadMesh.RecalculateBounds();
            return quadMesh;
        }

        static Texture2D NewTex(string name, int w, int h, Color32[] px)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            // Uploads the pixels without mipmaps and marks the texture non-readable, which
            // releases the CPU copy. Clamp wrapping keeps soft edges from bleeding across the
            // quad.
            tex.Apply(false, true);
            return tex;
        }

        static Texture2D HaloTex()
        {
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to the range -1..1. For example, x = 0 gives (0.5 / 64) *
                    // 2 - 1 ≈ -0.984.
                    float u = (x + 0.5f) / 64f * 2f - 1f;
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    // widen the upper half a little so the glow reads broader at the top
                    float wide = u * (1f + Mathf.Max(0f, v) * 0.35f);
                    float r = Mathf.Sqrt(wide * wide + v * v);
                    // The falloff curve gives alpha near 1 at the centre, (0.5)^1.5 ≈ 0.35 at
                    // radius 0.5, and 0 at radius 1 and beyond.
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - r), 1.5f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            return NewTex("rankAuraHalo", 64, 64, px);
        }

        /// <summary>
        /// Builds the floor ring from a bright band at radius 0.82 and a thinner, dimmer band at
        /// 0.62. A faint fill rises toward the centre, and 12 spokes from cos(12·angle) vary the
        /// brightness between 0.1 and 1.
        /// </summary>
        static Texture2D RingTex()
        {
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float outer = Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.05f, 2f));
                    float inner = Mathf.Exp(-Mathf.Pow((r - 0.62f) / 0.025f, 2f)) * 0.55f;
                    float fill = Mathf.Clamp01(1f - r) * 0.18f;
                    float angle = Mathf.Atan2(v, u);
                    float spokes = 0.55f + 0.45f * Mathf.Cos(angle * 12f);
                    // On a spoke at radius 0.82: outer 1 × 1.0 plus fill 0.18 × 0.18 ≈ 0.03 clamps
                    // to 1. Between spokes, spokes is 0.1, so alpha ≈ 0.64 + 0.03 ≈ 0.67.
                    float alpha = Mathf.Clamp01(outer * (0.6f + 0.4f * spokes) + inner * spokes + fill);
                    // Zeroes everything outside the inscribed circle so the square outline of the
                    // quad never shows.
                    if (r > 0.99f)
                        alpha = 0f;
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            return NewTex("rankAuraRing", 128, 128, px);
        }

        static Texture2D DotTex()
        {
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 32f * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Combines a sharp Gaussian core with a wider soft skirt. At the centre 1 +
                    // 0.4 clamps to 1; at radius 0.5 the result is about 0.105 + 0.05 ≈ 0.155.
                    float alpha = Mathf.Clamp01(Mathf.Exp(-r * r * 9f) + Mathf.Pow(Mathf.Clamp01(1f - r), 3f) * 0.4f);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            return NewTex("rankAuraDot", 32, 32, px);
        }

        /// <summary>
        /// A 4-by-32 strip whose alpha depends only on row: about 2 of 255 at the top and bottom
        /// rows, rising to about 244 in the middle. The trail renderers use it to soften the sides
        /// of their ribbons.
        /// </summary>
        static Texture2D EdgeTex()
        {
            Color32[] px = new Color32[4 * 32];
            for (int y = 0; y < 32; y++)
            {
                float t = (y + 0.5f) / 32f;
                byte alpha = (byte)Mathf.RoundToInt(255f * Mathf.Pow(1f - Mathf.Abs(t * 2f - 1f), 1.4f));
                for (int x = 0; x < 4; x++)
                    px[y * 4 + x] = new Color32(255, 255, 255, alpha);
            }
            return NewTex("rankAuraEdge", 4, 32, px);
        }

        /// <summary>
        /// Returns false when no shader could be found, in which case Rebuild leaves Body empty.
        /// The trail material's colour scale is lowered to 1 only where the shader has that
        /// property.
        /// </summary>
        static bool EnsureMaterials()
        {
            if (haloMat != null)
                return true;
            if (FxShader() == null)
                return false;
            haloMat = NewAdditive("rankAuraHalo", HaloTex(), 3004);
            ringMat = NewAdditive("rankAuraRing", RingTex(), 3005);
            sparkMat = NewAdditive("rankAuraSpark", DotTex(), 3007);
            trailMat = NewAdditive("rankAuraTrail", EdgeTex(), 3006);
            if (trailMat != null && trailMat.HasProperty("_ColorScale"))
                trailMat.SetFloat("_ColorScale", 1f);
            mpb = new MaterialPropertyBlock();
            return haloMat != null;
        }

        /// <summary>
        /// Removes the map entry only if it still refers to this instance, so a replacement aura
        /// registered under the same number is kept.
        /// </summary>
        void OnDestroy()
        {
            RanRankAura aura;
            if (byCha.TryGetValue(chaNum, out aura) && aura == this)
                byCha.Remove(chaNum);
        }

        void Configure(GameObject tgt, RanRankTitleClient.Holder h)
        {
            // Only the RGB of each colour goes into the signature, as six hex digits each.
            string s = h.Aura + "|" + ColorUtility.ToHtmlStringRGB(h.Color1) + "|" + ColorUtility.ToHtmlStringRGB(h.Color2);
            // Returns early when nothing relevant changed and the parts still exist, which avoids
            // tearing down and rebuilding the hierarchy on every Sync.
            if (tgt == target && s == sig && body != null)
                return;
            target = tgt;
            sig = s;
            level = h.Aura >= 2 ? (byte)2 : (byte)1;
            c1 = h.Color1;
            // Color2 with zero alpha counts as unset and is replaced by Color1 moved 35% toward
            // white. Pure red (1,0,0), for example, becomes (1, 0.35, 0.35).
            c2 = h.Color2.a > 0f ? h.Color2 : Color.Lerp(h.Color1, Color.white, 0.35f);
            owner = RanFxLevel.OwnerOf(tgt);
            RemotePlayer rp = tgt.GetComponent<RemotePlayer>();
            float bodyHeight = rp != null ? rp.BodyHeight : 0f;
            // Accepts a body height strictly between 1 and 200; any other value, or the lack of a
            // RemotePlayer, falls back to the nameplate reference height. It must be set before
            // Rebuild, which sizes every part from it.
            height = bodyHeight > 1f && bodyHeight < 200f ? bodyHeight : PlayerNameplate.ReferenceHeight;
            bodyProbe = null;
            Rebuild();
            transform.position = tgt.transform.position;
            // Resetting lastPos keeps the first speed sample from measuring a jump from wherever a
            // previous target stood.
            lastPos = transform.position;
            nextCheck = 0f;
            appliedDensity = -1f;
            shown = false;
            // The aura starts hidden; the first Tick decides whether to show it.
            body.gameObject.SetActive(false);
        }

        /// <summary>
        /// Replaces the whole part hierarchy. The old Body is destroyed and every part reference is
        /// nulled first, so if materials fail, Tick finds nulls rather than stale renderers.
        /// </summary>
        void Rebuild()
        {
            if (body != null)
                Destroy(body.gameObject);
            body = new GameObject("Body").transform;
            body.SetParent(transform, false);
            haloOuter = haloInner = ring = null;
            sparks = null;
            trail = null;
            orbits = null;
            orbiting = false;
            if (!EnsureMaterials())
                return;

            float H = height;
            if (level == 2)
            {
                haloOuter = NewQuad("HaloOuter", haloMat);
                haloInner = NewQuad("HaloInner", haloMat);
                ring = NewQuad("Ring", ringMat);
                // The level 2 ring is 0.95 of the body height across, against 0.78 at level 1. At
                // height 20 that is 19 against 15.6 units.
                ring.transform.localScale = new Vector3(H * 0.95f, H * 0.95f, 1f);
                BuildSparks(H);
                BuildTrail(H);
                BuildOrbits(H);
            }
            else
            {
                haloOuter = NewQuad("HaloOuter", haloMat);
                ring = NewQuad("Ring", ringMat);
                ring.transform.localScale = new Vector3(H * 0.78f, H * 0.78f, 1f);
            }
            // Lifts the ring 3.5% of the height above the feet and tilts it flat, face up.
            ring.transform.localPosition = new Vector3(0f, H * 0.035f, 0f);
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            SetColor(ring, c1, level == 2 ? 0.7f : 0.35f);
            // Both halos start fully transparent; Tick sets their real alpha each visible frame.
            // At level 1 haloInner is null, and SetColor ignores it.
            SetColor(haloOuter, c1, 0f);
            SetColor(haloInner, c2, 0f);
        }

        MeshRenderer NewQuad(string name, Material m)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(body, false);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            // Shadows and probes are off, since an additive glow neither casts nor needs lighting.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }

        // Sparkles rising round the body.
        void BuildSparks(float H)
        {
            GameObject go = new GameObject("Sparks");
            go.transform.SetParent(body, false);
            go.transform.localPosition = new Vector3(0f, H * 0.12f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared straight after being added, and Tick plays it only
            // once the aura is shown.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = sparkMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            // Simulating in world space leaves already emitted sparkles behind as the player
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            // Start speed is zero, so all motion comes from the velocity module. At height 20,
            // sparkles rise 10 to 19 units per second and drift sideways by up to 1.2.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(H * 0.035f, H * 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(c1, Color.white, 0.3f), Color.Lerp(c2, Color.white, 0.3f));
            // At 14 per second with lifetimes up to 1.5 s, about 21 sparkles live at once, under
            // this cap of 30. Raising the density multiplier much above 1 would hit the cap.
            main.maxParticles = 30;

            sparkRate = 14f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = sparkRate;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(H * 0.62f, H * 0.25f, H * 0.62f);

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-H * 0.06f, H * 0.06f);
            vel.y = new ParticleSystem.MinMaxCurve(H * 0.5f, H * 0.95f);
            vel.z = new ParticleSystem.MinMaxCurve(-H * 0.06f, H * 0.06f);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f)
                });
            // The white colour keys keep each particle's start tint; only alpha changes, fading in
            // over the first 15% of life and out at the end.
            col.color = fade;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.25f)));

            sparks = ps;
        }

        // A ribbon left behind while the player runs.
        void BuildTrail(float H)
        {
            GameObject go = new GameObject("Trail");
            go.transform.SetParent(body, false);
            // The trail starts at 0.45 of the body height and is 0.2 of the height wide, tapering
            // to nothing along its 1.2 second tail.
            go.transform.localPosition = new Vector3(0f, H * 0.45f, 0f);
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = trailMat;
            tr.time = 1.2f;
            tr.minVertexDistance = H * 0.025f;
            tr.alignment = LineAlignment.View;
            tr.numCapVertices = 2;
            tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.widthMultiplier = H * 0.2f;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(c1, 0f), new GradientColorKey(c2, 0.5f), new GradientColorKey(c1, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.5f, 0.35f),
                    new GradientAlphaKey(0.22f, 0.75f), new GradientAlphaKey(0f, 1f)
                });
            tr.colorGradient = g;
            // It starts off; Tick turns emission on only while smoothed speed is above the running
            // threshold.
            tr.emitting = false;
            trail = tr;
        }

        // Short streaks circling the body while the player stands still.
        void BuildOrbits(float H)
        {
            orbits = new TrailRenderer[OrbitY.Length];
            for (int i = 0; i < orbits.Length; i++)
            {
                GameObject go = new GameObject("Orbit" + i);
                go.transform.SetParent(body, false);
                TrailRenderer tr = go.AddComponent<TrailRenderer>();
                tr.sharedMaterial = trailMat;
                // Each streak is short and thin: a 0.32 second tail that is 0.028 of the body
                // height wide.
                tr.time = 0.32f;
                tr.minVertexDistance = H * 0.008f;
                tr.alignment = LineAlignment.View;
                tr.numCapVertices = 1;
                tr.shadowCastingMode = ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.widthMultiplier = H * 0.028f;
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                Gradient g = new Gradient();
                // Streak 1 has a Color1 head and the others a Color2 head, so neighbouring streaks
                // differ even when the two colours are close.
                Color head = i == 1 ? c1 : c2;
                g.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(head, 0f), new GradientColorKey(c1, 1f) },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.45f, 0.5f), new GradientAlphaKey(0f, 1f)
                    });
                tr.colorGradient = g;
                tr.emitting = false;
                orbits[i] = tr;
            }
        }

        /// <summary>
        /// Moves each streak head to its point on a circle around pos, with a vertical bob of ±0.09
        /// of the height. The trail renderers draw the path between frames. Example with height 20,
        /// now 0, streak 0: angle 0, radius 8, y 5.6, head at pos + (8, 5.6, 0).
        /// </summary>
        void PlaceOrbits(Vector3 pos, float now)
        {
            float H = height;
            for (int i = 0; i < orbits.Length; i++)
            {
                float angle = now * OrbitW[i] + OrbitPhase[i];
                float radius = H * OrbitR[i];
                float y = H * OrbitY[i] + Mathf.Sin(angle + OrbitPhase[i]) * H * 0.09f;
                // Sets world position directly, so the heads are not carried along by Body's
                // transform.
                orbits[i].transform.position = pos + new Vector3(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
            }
        }

        /// <summary>
        /// Switches all streaks together. With clear set, existing tails are dropped so no streak
        /// spans a jump in position.
        /// </summary>
        void SetOrbiting(bool on, bool clear)
        {
            if (orbits == null)
                return;
            orbiting = on;
            for (int i = 0; i < orbits.Length; i++)
            {
                if (orbits[i].emitting != on)
                    orbits[i].emitting = on;
                if (clear)
                    orbits[i].Clear();
            }
        }

        /// <summary>
        /// Runs after the frame's movement updates so the aura follows the target's final position.
        /// Each exception goes to RanFrameFault.Note, and the component disables itself when Note
        /// returns true.
        /// </summary>
        void LateUpdate()
        {
            try
            {
                Tick();
                frameFaults = 0;
            }
            catch (Exception e)
            {
                if (RanFrameFault.Note("RanRankAura.LateUpdate", e, ref frameFaults, true))
                    enabled = false;
            }
        }

        /// <summary>
        /// The aura is hidden when the target is gone or inactive, when FX admission is refused,
        /// while names are hidden, or for remote players when others are stripped. It is also
        /// hidden when the body's skinned renderer is disabled, forced off or inactive.
        /// </summary>
        bool WantShown()
        {
            if (target == null || !target.activeInHierarchy)
                return false;
            if (!RanFxLevel.AdmitChar(owner))
                return false;
            if (RanLastSurvivorClient.HideNames)
                return false;
            if (owner == RanFxLevel.Owner.Remote && RanGameOptions.StripOthers)
                return false;
            if (bodyProbe == null)
            {
                // The lookup repeats on every check until a skinned mesh is found. Until then, the
                // body test is skipped and the aura is shown.
                Transform model = target.transform.Find("Model");
                bodyProbe = model != null ? model.GetComponentInChildren<SkinnedMeshRenderer>(false) : null;
            }
            if (bodyProbe != null)
            {
                if (!bodyProbe.enabled || bodyProbe.forceRenderingOff || !bodyProbe.gameObject.activeInHierarchy)
                    return false;
            }
            return true;
        }

        void Tick()
        {
            // A destroyed target removes the aura. It deregisters itself and stops ticking,
            // because Destroy only takes effect at the end of the frame.
            if (target == null)
            {
                RanRankAura aura;
                if (byCha.TryGetValue(chaNum, out aura) && aura == this)
                    byCha.Remove(chaNum);
                Destroy(gameObject);
                enabled = false;
                return;
            }
            if (body == null)
                return;

            Vector3 pos = target.transform.position;
            transform.position = pos;
            float now = Time.unscaledTime;

            if (now >= nextCheck)
            {
                // Visibility and density are checked every quarter second of unscaled time, not
                // every frame.
                nextCheck = now + 0.25f;
                bool want = WantShown();
                if (want != shown)
                {
                    shown = want;
                    body.gameObject.SetActive(want);
                    framesSinceShown = 0;
                    if (want)
                    {
                        // Becoming visible clears old trail and orbit tails, so nothing streaks
                        // from where the player was while hidden, and restarts the sparkles.
                        if (trail != null)
                            trail.Clear();
                        SetOrbiting(false, true);
                        if (sparks != null)
                            sparks.Play(true);
                    }
                }
                if (shown && sparks != null)
                {
                    float density = RanFxLevel.CharDensity(owner);
                    // The emission multiplier is only written when density changes by more than
                    // 0.001.
                    if (Mathf.Abs(density - appliedDensity) > 0.001f)
                    {
                        appliedDensity = density;
                        ParticleSystem.EmissionModule emission = sparks.emission;
                        emission.rateOverTimeMultiplier = sparkRate * density;
                    }
                }
            }
            if (!shown)
            {
                // lastPos keeps following while hidden, so showing again does not measure one huge
                // step.
                lastPos = pos;
                return;
            }

            float dt = Time.deltaTime;
            Vector3 delta = pos - lastPos;
            lastPos = pos;
            // Only horizontal movement counts, so jumping or falling alone starts neither the
            // trail nor the orbits.
            delta.y = 0f;
            float moved = delta.magnitude;

            if (trail != null)
            {
                // The first frames after showing, and teleports, must not draw a streak.
                if (framesSinceShown < 3 || moved > height * 3f)
                {
                    framesSinceShown++;
                    trail.emitting = false;
                    trail.Clear();
                    speed = 0f;
                    if (orbits != null)
                    {
                        PlaceOrbits(pos, now);
                        SetOrbiting(false, true);
                    }
                }
                else
                {
                    float instant = dt > 0.0001f ? moved / dt : 0f;
                    // Exponential smoothing: each frame closes a quarter of the gap to the instant
                    // speed, so short stutters don't flick the trail on and off.
                    speed = Mathf.Lerp(speed, instant, 0.25f);
                    // With height 20, running means a smoothed speed above 30 units per second.
                    bool running = speed > height * 1.5f;
                    if (trail.emitting != running)
                        trail.emitting = running;
                    if (orbits != null)
                    {
                        // Standing still means a speed below 0.35 of the height, 7 units per
                        // second at height 20. Between 7 and 30, neither the orbits nor the trail
                        // are emitted.
                        bool still = speed < height * 0.35f;
                        PlaceOrbits(pos, now);
                        if (still != orbiting)
                            SetOrbiting(still, false);
                    }
                }
            }

            if (haloOuter == null)
                return;
            // Skips the halo and ring animation when the body, or with no body found the outer
            // halo itself, is not visible to any camera.
            if (bodyProbe != null ? !bodyProbe.isVisible : !haloOuter.isVisible)
                return;
            Camera cam = Camera.main;
            if (cam == null)
                return;

            // Only the horizontal direction from the camera is used, so the halos turn about the
            // vertical axis and stay upright. A zero direction falls back to forward.
            Vector3 toBody = pos - cam.transform.position;
            toBody.y = 0f;
            if (toBody.sqrMagnitude < 1e-06f)
                toBody = Vector3.forward;
            toBody.Normalize();
            Quaternion face = Quaternion.LookRotation(toBody, Vector3.up);
            float H = height;
            float t = now;

            if (level == 2)
            {
                float pulseA = 0.5f + 0.5f * Mathf.Sin(t * 2.4f);
                float pulseB = 0.5f + 0.5f * Mathf.Sin(t * 2.4f + 2.1f);
                // Pushing the halo centre along toBody places it behind the body as seen from the
                // camera. The outer halo swings between 0.98 and 1.03 of the height wide, with
                // alpha from 0.42 to 0.64 over a cycle of about 2.6 seconds.
                SetHalo(haloOuter, face, pos + Vector3.up * (H * 0.55f) + toBody * (H * 0.18f),
                    new Vector3(H * (0.98f + 0.05f * pulseA), H * (1.32f + 0.06f * pulseA), 1f), c1, 0.42f + 0.22f * pulseA);
                // The inner halo pulses 2.1 radians out of step with the outer one, with alpha
                // from 0.35 to 0.60.
                SetHalo(haloInner, face, pos + Vector3.up * (H * 0.5f) + toBody * (H * 0.14f),
                    new Vector3(H * 0.74f, H * (1.1f + 0.05f * pulseB), 1f), c2, 0.35f + 0.25f * pulseB);
                // The ring turns 40 degrees per second, one turn every 9 seconds. Wrapping at 360
                // keeps the angle small as time grows.
                ring.transform.localRotation = Quaternion.Euler(90f, t * 40f % 360f, 0f);
                SetColor(ring, c1, 0.6f + 0.2f * pulseB);
                return;
            }

            // The level 1 pulse has a period of about 3.9 seconds and lifts alpha only from 0.26
            // to 0.32. The ring turns at 25 degrees per second and keeps a fixed 0.35 alpha.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.6f);
            SetHalo(haloOuter, face, pos + Vector3.up * (H * 0.52f) + toBody * (H * 0.16f),
                new Vector3(H * 0.84f, H * 1.18f, 1f), c1, 0.26f + 0.06f * pulse);
            ring.transform.localRotation = Quaternion.Euler(90f, t * 25f % 360f, 0f);
            SetColor(ring, c1, 0.35f);
        }

        static void SetHalo(MeshRenderer r, Quaternion face, Vector3 worldPos, Vector3 scale, Color c, float alpha)
        {
            if (r == null)
                return;
            Transform tr = r.transform;
            tr.SetPositionAndRotation(worldPos, face);
            tr.localScale = scale;
            SetColor(r, c, alpha);
        }

        /// <summary>
        /// On first use for a renderer, the shared material is cloned and registered through
        /// RanOwnedMaterial.Own, so halos that share haloMat can take different colours. Later
        /// calls reuse the clone. With additive SrcAlpha blending, the clamped alpha acts as
        /// brightness.
        /// </summary>
        static void SetColor(MeshRenderer r, Color c, float alpha)
        {
            if (r == null)
                return;
            Material m = r.sharedMaterial;
            if (m == null)
                return;
            if (r.GetComponent<RanOwnedMaterial>() == null)
            {
                m = new Material(m) { name = m.name + "_own" };
                r.sharedMaterial = m;
                RanOwnedMaterial.Own(r.gameObject, m);
            }
            m.SetColor(BaseColorId, new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha)));
        }
    }
}
