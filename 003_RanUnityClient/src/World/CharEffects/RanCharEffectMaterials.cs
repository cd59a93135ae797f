using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World.CharEffects
{
    // Materials for character particle and trail effects. RAN's item effects use a texture with
    // per-layer blend parameters: glow layers are additive, normal trails are alpha-blended, and the
    // color scale stands in for MODULATE / MODULATE2X. Keyed by texture name + blend settings.
    public static class RanCharEffectMaterials
    {
        static readonly Dictionary<string, Material> cache = new Dictionary<string, Material>();

        static Shader effectShader;

        static Shader EffectShader()
        {
            if (effectShader == null) effectShader = Shader.Find("RAN/Effect");
            return effectShader;
        }

        // src/dst: RAN style. colorScale multiplies the combiner result in linear (2 = MODULATE2X).
        // alphaRef >= 0 enables alpha test. ztestAlways = no depth test.
        static Material Make(string key, Texture tex, BlendMode src, BlendMode dst, float zwrite,
                             float colorScale, float alphaRef, bool ztestAlways)
        {
            // Destroyed Unity objects compare equal to null, so an entry destroyed elsewhere is
            // rebuilt here and overwritten by the store below.
            if (cache.TryGetValue(key, out Material m) && m != null) return m;
            Shader sh = EffectShader();
            // Nothing is cached on failure, so later calls retry the shader lookup; callers get
            // null until it exists.
            if (sh == null) return null;
            m = new Material(sh){ name = key };
            m.SetTexture("_BaseMap", tex); m.SetColor("_BaseColor", Color.white);
            m.SetFloat("_SrcBlend", (float)src); m.SetFloat("_DstBlend", (float)dst);
            m.SetFloat("_ZWrite", zwrite); m.SetFloat("_ColorScale", colorScale); m.SetFloat("_AlphaRef", alphaRef);
            // 0 is CullMode.Off, so both faces of a trail draw.
            m.SetFloat("_Cull", 0f); m.SetFloat("_DepthBias", 0f); m.SetFloat("_DepthBiasSlope", 0f);
            m.SetFloat("_ZTest", ztestAlways ? (float)CompareFunction.Always : (float)CompareFunction.LessEqual);
            cache[key] = m;
            return m;
        }

        // Purge-pass hook: destroy cached effect materials no renderer references.
        internal static int PurgeUnused(HashSet<Material> inUse)
        {
            var dead = new List<string>();
            // Keys are gathered first because removing from the dictionary while enumerating it
            // throws.
            foreach (var kv in cache)
                if (kv.Value == null || !inUse.Contains(kv.Value)) dead.Add(kv.Key);
            int n = 0;
            foreach (var k in dead)
            {
                var m = cache[k];
                // Only live materials are counted; entries already destroyed are just dropped.
                if (m != null) { Object.Destroy(m); n++; }
                cache.Remove(k);
            }
            return n;
        }

        // Particle columns: texture * vertex color (swoosh color/alpha animation), additive.
        public static Material Particle(Texture tex, bool noDepthTest)
            => Make("charparticle:" + (tex != null ? tex.name : "none") + (noDepthTest ? ":nz" : ""), tex,
                    BlendMode.SrcAlpha, BlendMode.One, 0f, 1f, -1f, noDepthTest);

        // Trails: blend 2 = SRCALPHA/ONE at 2x (glow), 3 = SRCALPHA/ONE at 4x (shine),
        // 4 = SRCALPHA/INVSRCALPHA (normal trail), 5 = ONE/ZERO with depth write (alpha-tested),
        // default (1 and unknown) = SRCALPHA/ONE.
        public static Material Trail(Texture tex, int blend)
        {
            // The key holds the texture name, not the instance, so textures sharing a name share
            // the first material made, with that first texture.
            string key = "chartrail:" + (tex != null ? tex.name : "none") + ":" + blend;
            switch (blend)
            {
                case 2: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 2f, -1f, false);
                case 3: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 4f, -1f, false);
                case 4: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 0f, 1f, -1f, false);
                case 5: return Make(key, tex, BlendMode.One, BlendMode.Zero, 1f, 1f, 0.5019608f, false);
                default: return Make(key, tex, BlendMode.SrcAlpha, BlendMode.One, 0f, 1f, -1f, false);
            }
        }
    }
}
