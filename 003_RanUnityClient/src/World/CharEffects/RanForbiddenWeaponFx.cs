/*
 * Adds looping particle effects to weapon meshes. KindOf maps a weapon's mid and sid to an effect
 * kind through a lazily built lookup table. Attach picks blade renderers from tagged pieces and
 * builds flame or lightning systems on each one, while AttachStarMist builds a glow and fog pair
 * on a single piece. Every particle object comes from MakePs, which parents it to the blade and
 * records it in the component's made list so OnDestroy can remove it. Materials are cached in a
 * static dictionary keyed by blend kind, texture and color, and emission rates scale linearly with
 * density.
 */
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Added to the holder object; its instance owns the particle objects built for it and destroys
    /// them when it is destroyed.
    /// </summary>
    public sealed class RanForbiddenWeaponFx : MonoBehaviour
    {
        /// <summary>
        /// Stored as bytes in kindBySid, and None is 0, so any sid not listed in either array maps
        /// to None.
        /// </summary>
        public enum Kind { None, BloodFlame, DarkLightning }

        /// <summary>
        /// KindOf returns an effect only for weapons whose mid equals this value.
        /// </summary>
        private const int Mid = 316;
        /// <summary>
        /// Each sid here maps to BloodFlame.
        /// </summary>
        private static readonly int[] PowSids =
        {
            26, 29, 32, 37, 40, 45, 48, 64, 67, 70, 75, 78, 83, 86, 117, 118, 120, 121, 137, 140,
        };
        /// <summary>
        /// Each sid here maps to DarkLightning; this array is written after PowSids, so a sid
        /// present in both would end as DarkLightning.
        /// </summary>
        private static readonly int[] DexSpiSids =
        {
            25, 27, 28, 30, 31, 33, 34, 35, 36, 38, 39, 41, 42, 43, 44, 46, 47, 49,
            63, 65, 66, 68, 69,
            71, 72, 73, 74, 76, 77, 79, 80, 81, 82, 84, 85, 87,
            119, 122, 136, 138, 139, 141,
        };
        /// <summary>
        /// Indexed by sid and built on the first KindOf call; all listed sids are below its 256
        /// entries.
        /// </summary>
        private static byte[] kindBySid;

        /// <summary>
        /// Shared by all instances; Base rebuilds any entry whose material has since been
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        private static Texture2D soft;
        /// <summary>
        /// Filled by MakePs and emptied in OnDestroy.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Example: mid 316 with sid 26 gives BloodFlame, sid 25 gives DarkLightning, and sid 300
        /// is past the table and gives None; any other mid gives None.
        /// </summary>
        public static Kind KindOf(int mid, int sid)
        {
            if (mid != Mid || sid < 0) return Kind.None;
            if (kindBySid == null)
            {
                kindBySid = new byte[256];
                foreach (int s in PowSids) kindBySid[s] = (byte)Kind.BloodFlame;
                foreach (int s in DexSpiSids) kindBySid[s] = (byte)Kind.DarkLightning;
            }
            return sid < kindBySid.Length ? (Kind)kindBySid[sid] : Kind.None;
        }

        internal static void Attach(GameObject root, GameObject holder, int weaponMid, int weaponSid, float density)
        {
            Kind kind = KindOf(weaponMid, weaponSid);
            if (kind == Kind.None || root == null || holder == null || density <= 0f) return;
            // Base cannot build materials without this shader, so nothing is attached.
            if (Shader.Find("RAN/Effect") == null) return;

            List<Renderer> blades = new List<Renderer>();
            Dictionary<Transform, Renderer> extraBySlot = new Dictionary<Transform, Renderer>();
            // Passing true includes inactive pieces.
            foreach (RanPieceTag tag in root.GetComponentsInChildren<RanPieceTag>(true))
            {
                if (tag == null || tag.Label == null) continue;
                if (tag.Label == "Weapon")
                {
                    // A "Weapon" piece that has "Weapon_" sub-pieces is skipped, so those
                    // sub-pieces are used instead through the branch below.
                    bool hasPart = false;
                    foreach (RanPieceTag child in tag.GetComponentsInChildren<RanPieceTag>(true))
                    {
                        if (child != tag && child.Label != null && child.Label.StartsWith("Weapon_", System.StringComparison.Ordinal))
                        { hasPart = true; break; }
                    }
                    if (!hasPart)
                    {
                        Renderer r = BiggestRenderer(tag.gameObject);
                        if (r != null) blades.Add(r);
                    }
                }
                else if (tag.Label.StartsWith("Weapon_", System.StringComparison.Ordinal))
                {
                    Renderer r = BiggestRenderer(tag.gameObject);
                    if (r == null) continue;
                    // "Weapon_" pieces under the same parent compete for one slot; a piece with no
                    // parent is its own slot.
                    Transform slot = tag.transform.parent != null ? tag.transform.parent : tag.transform;
                    Renderer keep;
                    // Keeps the renderer with the larger bounds per slot, and a tie keeps the one
                    // found first. Example: squared sizes 4 then 9 let 9 replace 4, while 9 then 4
                    // skip the 4.
                    if (extraBySlot.TryGetValue(slot, out keep) && r.bounds.size.sqrMagnitude <= keep.bounds.size.sqrMagnitude)
                        continue;
                    extraBySlot[slot] = r;
                }
            }
            foreach (Renderer r in extraBySlot.Values) blades.Add(r);
            // The component is added only when a blade was found.
            if (blades.Count == 0) return;

            // AddComponent runs on every call that gets this far, so each such call adds another
            // component that owns the systems for these blades.
            RanForbiddenWeaponFx fx = holder.AddComponent<RanForbiddenWeaponFx>();
            foreach (Renderer blade in blades)
            {
                if (kind == Kind.BloodFlame) BloodFlame(fx, blade, density);
                else DarkLightning(fx, blade, density);
            }
        }

        /// <summary>
        /// Does not check KindOf; reuses a component already on the holder, so the glow and fog
        /// join its made list.
        /// </summary>
        internal static void AttachStarMist(GameObject piece, GameObject holder, float density)
        {
            if (piece == null || holder == null || density <= 0f) return;
            Renderer wr = BiggestRenderer(piece);
            if (wr == null) return;
            RanForbiddenWeaponFx fx = holder.GetComponent<RanForbiddenWeaponFx>();
            if (fx == null) fx = holder.AddComponent<RanForbiddenWeaponFx>();

            ParticleSystem glow = MakePs(fx, wr, "StarMist_Glow",
                Additive("soft", new Color(0.7f, 0.88f, 1f, 0.55f)));
            var main = glow.main;
            // Local space overrides the World default set by MakePs, so the mist moves with the
            // blade instead of trailing behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.0f, 1.9f);
            main.startSpeed = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.8f), new Color(0.55f, 0.8f, 1f, 0.8f));
            // Negative gravity makes the particles drift slowly upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
            var emission = glow.emission;
            // Example: density 0.5 gives 47.5 particles per second, still subject to the
            // 120-particle cap from MakePs.
            emission.rateOverTime = 95f * density;
            BladeBox(glow, wr);
            var col = glow.colorOverLifetime;
            col.enabled = true;
            // Alpha rises from 0 to 0.7 at 30% of life, then fades to zero; the fog reuses this
            // gradient.
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            glow.Play();

            ParticleSystem fog = MakePs(fx, wr, "StarMist_Fog", AlphaBlend(new Color(0.88f, 0.94f, 1f, 0.16f)));
            var fmain = fog.main;
            fmain.simulationSpace = ParticleSystemSimulationSpace.Local;
            fmain.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.6f);
            fmain.startSize = new ParticleSystem.MinMaxCurve(1.4f, 2.3f);
            fmain.startSpeed = 0f;
            fmain.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            fmain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.03f);
            var femission = fog.emission;
            femission.rateOverTime = 40f * density;
            BladeBox(fog, wr);
            var fcol = fog.colorOverLifetime;
            fcol.enabled = true;
            fcol.color = g;
            fog.Play();
        }

        /// <summary>
        /// The made objects are parented to the blade or its root bone, so destroying this
        /// component's object would not remove them on its own.
        /// </summary>
        private void OnDestroy()
        {
            // The null check skips objects that were already destroyed elsewhere.
            foreach (GameObject go in made)
                if (go != null) Destroy(go);
            made.Clear();
        }

        /// <summary>
        /// Considers only mesh and skinned mesh renderers that are not glow shells, and picks the
        /// largest squared world-bounds diagonal; the first wins a tie, and null comes back when
        /// none qualify.
        /// </summary>
        private static Renderer BiggestRenderer(GameObject piece)
        {
            Renderer best = null;
            float bestSize = -1f;
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                if (r.name.StartsWith("GlowShell", System.StringComparison.Ordinal)) continue;
                if (r.GetComponent<RanGlowShell>() != null) continue;
                // Comparing squared lengths gives the same order as comparing lengths, without a
                // square root.
                float size = r.bounds.size.sqrMagnitude;
                if (size > bestSize) { bestSize = size; best = r; }
            }
            return best;
        }

        /// <summary>
        /// Builds an additive flame plus a dark alpha-blended core on the same blade.
        /// </summary>
        private static void BloodFlame(RanForbiddenWeaponFx owner, Renderer wr, float density)
        {
            ParticleSystem flame = MakePs(owner, wr, "ForbiddenFX_Flame",
                Additive("soft", new Color(1f, 0.25f, 0.35f, 0.85f)));
            var main = flame.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.0f, 1.9f);
            main.startSpeed = 0f;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.2f, 0.3f, 0.9f), new Color(0.6f, 0.1f, 0.9f, 0.9f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            // Rises faster than the mist and smoke layers.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.25f);
            var emission = flame.emission;
            emission.rateOverTime = 90f * density;
            BladeBox(flame, wr);
            var col = flame.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.35f, 0.4f), 0f), new GradientColorKey(new Color(0.45f, 0.05f, 0.7f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var size = flame.sizeOverLifetime;
            size.enabled = true;
            // Size shrinks linearly from full to 30% over each particle's life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            flame.Play();

            // With size 2.2, life 0.8 and rise 0.25, the core starts at 1.54 to 2.2 in size and
            // lives 0.56 to 0.8 seconds.
            DarkCore(owner, wr, "ForbiddenFX_FlameDark", new Color(0.28f, 0f, 0.04f, 0.75f), 2.2f, 70f * density, 0.8f, 0.25f);
        }

        /// <summary>
        /// Builds three systems: short flickering bolts, purple smoke, and a dark core.
        /// </summary>
        private static void DarkLightning(RanForbiddenWeaponFx owner, Renderer wr, float density)
        {
            ParticleSystem bolt = MakePs(owner, wr, "ForbiddenFX_Bolt",
                Additive("eff_lightning11.dds", new Color(0.75f, 0.45f, 1f, 1f)));
            var main = bolt.main;
            // Lifetimes of 0.08 to 0.18 seconds make each bolt a brief flash.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.8f, 3.6f);
            main.startSpeed = 0f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.55f, 1f, 1f), new Color(0.35f, 0.1f, 0.8f, 1f));
            var emission = bolt.emission;
            emission.rateOverTime = 35f * density;
            BladeBox(bolt, wr);
            bolt.Play();

            ParticleSystem smoke = MakePs(owner, wr, "ForbiddenFX_Smoke",
                Additive("soft", new Color(0.45f, 0.1f, 0.8f, 0.5f)));
            var smain = smoke.main;
            smain.startLifetime = 0.7f;
            smain.startSize = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            smain.startSpeed = 0f;
            smain.gravityModifier = new ParticleSystem.MinMaxCurve(-0.15f);
            var semission = smoke.emission;
            semission.rateOverTime = 18f * density;
            BladeBox(smoke, wr);
            smoke.Play();

            // Example: density 2 gives 120 dark particles per second, which meets the 120-particle
            // cap.
            DarkCore(owner, wr, "ForbiddenFX_BoltDark", new Color(0.06f, 0f, 0.12f, 0.75f), 2.2f, 60f * density, 0.9f, 0.1f);
        }

        /// <summary>
        /// Minimum size and lifetime are 70% of the given maximums; rise is negated into gravity,
        /// so a positive rise lifts the particles.
        /// </summary>
        private static void DarkCore(RanForbiddenWeaponFx owner, Renderer wr, string name, Color c,
            float size, float rate, float life, float rise)
        {
            ParticleSystem ps = MakePs(owner, wr, name, AlphaBlend(c));
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            main.startSpeed = 0f;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-rise);
            var emission = ps.emission;
            emission.rateOverTime = rate;
            BladeBox(ps, wr);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var ga = new Gradient();
            ga.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = ga;
            ps.Play();
        }

        /// <summary>
        /// Callers must call Play after configuring, because playOnAwake is off and the system is
        /// stopped here.
        /// </summary>
        private static ParticleSystem MakePs(RanForbiddenWeaponFx owner, Renderer wr, string name, Material m)
        {
            var go = new GameObject(name);
            // Sharing the blade's layer makes the effect visible to the same cameras as the blade.
            go.layer = wr.gameObject.layer;
            // A skinned mesh's localBounds are relative to its root bone, so parenting there lines
            // up the BladeBox emitter with the mesh; other renderers use their own transform.
            Transform parent = wr is SkinnedMeshRenderer sk && sk.rootBone != null ? sk.rootBone : wr.transform;
            go.transform.SetParent(parent, false);
            owner.made.Add(go);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = m;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.playOnAwake = false;
            // Prewarm with loop makes the system start in a full state on its first Play rather
            // than ramping up.
            main.prewarm = true;
            main.loop = true;
            // Caps each system at 120 live particles whatever the density.
            main.maxParticles = 120;
            return ps;
        }

        /// <summary>
        /// Emits inside a box matching the blade's mesh bounds; a mesh renderer without a mesh
        /// falls back to a unit cube at the origin.
        /// </summary>
        private static void BladeBox(ParticleSystem ps, Renderer wr)
        {
            Bounds b;
            if (wr is SkinnedMeshRenderer sk) b = sk.localBounds;
            else
            {
                MeshFilter mf = wr.GetComponent<MeshFilter>();
                b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            }
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = b.center;
            shape.scale = b.size;
            shape.boxThickness = Vector3.zero;
        }

        /// <summary>
        /// Builds a 64x64 white texture once, with alpha (1 - r) squared from the center. Example:
        /// the center pixel has r ≈ 0.022, giving alpha ≈ 244, and every pixel at r ≥ 1 gets 0.
        /// </summary>
        private static Texture2D Soft()
        {
            if (soft != null) return soft;
            soft = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "forbidden_soft", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float t = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(t * t * 255f));
                }
            soft.SetPixels32(px);
            // No mipmaps are generated, and the CPU copy is released so the texture becomes
            // unreadable.
            soft.Apply(false, true);
            return soft;
        }

        /// <summary>
        /// Each distinct key gets its own material; a missing shader returns null without caching
        /// anything.
        /// </summary>
        private static Material Base(string key, string tex, Color c, UnityEngine.Rendering.BlendMode dst, int queue)
        {
            Material m;
            if (mats.TryGetValue(key, out m) && m != null) return m;
            Shader sh = Shader.Find("RAN/Effect");
            if (sh == null) return null;
            // "soft" selects the generated texture, and any other name is looked up in the
            // manifest, falling back to Soft when none is found.
            Texture tx = tex == "soft" ? null : RanCharEffectManifest.Texture(tex);
            if (tx == null) tx = Soft();
            m = new Material(sh) { name = key };
            m.SetTexture("_BaseMap", tx);
            m.SetColor("_BaseColor", c);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)dst);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorScale", 1f);
            m.SetFloat("_AlphaRef", -1f);
            // Cull 0 draws both faces of each particle quad.
            m.SetFloat("_Cull", 0f);
            // ZTest 4 is LessEqual, so particles are hidden behind nearer geometry.
            m.SetFloat("_ZTest", 4f);
            m.renderQueue = queue;
            mats[key] = m;
            return m;
        }

        /// <summary>
        /// Uses SrcAlpha, One blending; queue 3100 is after AlphaBlend's 3050, so the dark cores
        /// draw before the additive glow.
        /// </summary>
        private static Material Additive(string tex, Color c)
            => Base("forbidden_add:" + tex + ":" + ColorUtility.ToHtmlStringRGBA(c), tex, c, UnityEngine.Rendering.BlendMode.One, 3100);

        /// <summary>
        /// Always uses the soft texture; the key includes the color, so each tint gets its own
        /// material.
        /// </summary>
        private static Material AlphaBlend(Color c)
            => Base("forbidden_dark:" + ColorUtility.ToHtmlStringRGBA(c), "soft", c, UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha, 3050);
    }
}
