/*
 * Replaces the materials on a character's "Body" and "Leg" pieces with per-school copies. Apply
 * finds the tagged pieces and swaps each renderer's shared materials for what Dyed returns. Dyed
 * returns skin materials unchanged; for others it clones the material and either gives it a
 * texture recolored by Recolor or sets a flat tint. Both caches hold one dictionary per school
 * index 0..2, keyed by the source object. PurgeUnused destroys cached clones the caller no longer
 * uses, and recolored textures that no longer back a kept clone.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using RanUnityClient.CharacterCreation;

namespace RanUnityClient
{
    /// <summary>School tinting for the "Body" and "Leg" pieces of a character. Skin textures
    /// are left alone. A per-material luminance remap keeps the source's shading. Results are
    /// cached per school by source material and source texture.</summary>
    public static class RanSchoolUniform
    {
        /// <summary>
        /// Index 0..2 is the school; the values are clones this class created, and only PurgeUnused
        /// destroys them.
        /// </summary>
        static readonly Dictionary<Material, Material>[] materials = { new Dictionary<Material, Material>(), new Dictionary<Material, Material>(), new Dictionary<Material, Material>() };
        static readonly Dictionary<Texture, Texture2D>[] textures = { new Dictionary<Texture, Texture2D>(), new Dictionary<Texture, Texture2D>(), new Dictionary<Texture, Texture2D>() };
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// School 1 maps to a dark and a light blue, school 2 to red tones, and any other value to
        /// a near-black and grey pair.
        /// </summary>
        static void Palette(int school, out Color dark, out Color light)
        {
            switch (school)
            {
                case 1:
                    dark = new Color(0.03f, 0.08f, 0.32f); light = new Color(0.42f, 0.62f, 1f); break;
                case 2:
                    dark = new Color(0.32f, 0.02f, 0.02f); light = new Color(1f, 0.42f, 0.36f); break;
                default:
                    dark = new Color(0.015f, 0.015f, 0.02f); light = new Color(0.27f, 0.27f, 0.3f); break;
            }
        }

        public static void Apply(GameObject root, int school)
        {
            if (root == null) return;
            // Clamping keeps the cache index in range; for example, 5 becomes 2 and -1 becomes 0.
            school = Mathf.Clamp(school, 0, 2);
            // The true argument includes inactive children, so hidden pieces are tinted too.
            foreach (var tag in root.GetComponentsInChildren<RanPieceTag>(true))
            {
                if (tag == null || (tag.Label != "Body" && tag.Label != "Leg")) continue;
                foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    bool dirty = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        var m = Dyed(mats[i], school);
                        if (m != null && m != mats[i]) { mats[i] = m; dirty = true; }
                    }
                    // Writes back only when a slot changed, so renderers with only skin materials
                    // are not reassigned.
                    if (dirty) r.sharedMaterials = mats;
                }
            }
        }

        static bool IsSkin(Texture t)
        {
            return t != null && t.name != null && t.name.IndexOf("_bs_", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static Material Dyed(Material src, int school)
        {
            if (src == null) return null;
            var tex = src.mainTexture;
            if (IsSkin(tex)) return src; // skin zones inside the uniform pieces keep flesh tones
            // A cached clone that has been destroyed compares equal to null under Unity's rules
            // and is rebuilt.
            if (materials[school].TryGetValue(src, out var cached) && cached != null) return cached;
            Palette(school, out Color dark, out Color light);
            var m = new Material(src) { name = src.name + "_school" + school };
            // Recolor returns null on a zero size or a failed readback; that case falls through to
            // the flat color.
            var t = tex != null ? Recolor(tex, school, dark, light) : null;
            if (t != null) m.mainTexture = t;
            else // no readable texture: flat color fallback
            {
                // A tint 55% of the way from dark to light equals what the remap gives a pixel at
                // the texture's mean luminance.
                var c = Color.Lerp(dark, light, 0.55f);
                if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, c);
                if (m.HasProperty(ColorId)) m.SetColor(ColorId, c);
            }
            // The clone is cached even when it got the flat color, so a failed texture is not
            // retried through this material.
            materials[school][src] = m;
            return m;
        }

        /// <summary>Luminance remap into the school's two-tone axis, from dark to light.</summary>
        static Texture2D Recolor(Texture src, int school, Color dark, Color light)
        {
            if (textures[school].TryGetValue(src, out var cached) && cached != null) return cached;
            int w = src.width, h = src.height;
            // Halves both sides until neither exceeds 512, keeping the aspect ratio; for example,
            // 2048x1024 becomes 1024x512, then 512x256.
            while (w > 512 || h > 512) { w = Mathf.Max(1, w / 2); h = Mathf.Max(1, h / 2); }
            if (w <= 0 || h <= 0) return null;
            Texture2D outTex = null;
            RenderTexture rt = null;
            // The active render target is saved here and restored in finally, because ReadPixels
            // needs rt to be active.
            var prev = RenderTexture.active;
            try
            {
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Blitting into a temporary RT and reading it back lets this work on textures
                // whose pixels are not CPU-readable.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                outTex = new Texture2D(w, h, TextureFormat.RGBA32, false, false) { name = src.name + "_school" + school };
                outTex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                var px = outTex.GetPixels32();
                // Mean luminance of the opaque pixels = the source's own contrast midpoint.
                double sum = 0; int n = 0;
                // Only pixels with alpha of at least 128 count toward the mean; with none, the
                // mean defaults to 0.5.
                for (int i = 0; i < px.Length; i++) if (px[i].a >= 128) { sum += Luma(px[i]); n++; }
                float mean = n > 0 ? (float)(sum / n) : 0.5f;
                for (int i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    // The remap centers on the mean with gain 1.8. With a mean of 0.4, luma 0.5
                    // gives 0.55 + 0.1 * 1.8 = 0.73, and luma 0.1 gives 0.01; results are clamped
                    // to 0..1.
                    float l = Mathf.Clamp01(0.55f + (Luma(p) - mean) * 1.8f);
                    var c = Color.Lerp(dark, light, l);
                    // Alpha is carried over unchanged; the byte casts truncate, so 0.999 becomes
                    // 254.
                    px[i] = new Color32((byte)(c.r * 255f), (byte)(c.g * 255f), (byte)(c.b * 255f), p.a);
                }
                outTex.SetPixels32(px);
                outTex.wrapMode = src.wrapMode;
                outTex.filterMode = src.filterMode;
                // The second argument drops the CPU-side pixel copy after upload, leaving the
                // texture non-readable.
                outTex.Apply(false, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[schooluniform] recolor {src.name} failed: {e.Message}");
                // A half-built texture is destroyed so a failure leaks nothing, and it is never
                // cached.
                if (outTex != null) UnityEngine.Object.Destroy(outTex);
                outTex = null;
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            // Only successes are cached, so a failed source is tried again when a new material
            // first needs it.
            if (outTex != null) textures[school][src] = outTex;
            return outTex;
        }

        /// <summary>
        /// Returns the number of material clones destroyed; destroyed textures are not counted. An
        /// entry stays only if its clone is in inUse and its source still exists; a clone whose
        /// source is gone is removed from the cache but not destroyed while still in use.
        /// </summary>
        internal static int PurgeUnused(HashSet<Material> inUse)
        {
            int n = 0;
            var liveTex = new HashSet<Texture>();
            var deadKeys = new List<Material>();
            for (int school = 0; school < 3; school++)
            {
                deadKeys.Clear();
                foreach (var kv in materials[school])
                {
                    bool keep = kv.Value != null && inUse.Contains(kv.Value);
                    // Textures of kept clones are collected across all three schools before any
                    // texture is dropped.
                    if (keep && kv.Value.mainTexture != null) liveTex.Add(kv.Value.mainTexture);
                    if (!keep || kv.Key == null) deadKeys.Add(kv.Key);
                }
                foreach (var k in deadKeys)
                {
                    var m = materials[school][k];
                    if (m != null && !inUse.Contains(m))
                    {
                        UnityEngine.Object.Destroy(m);
                        n++;
                    }
                    materials[school].Remove(k);
                }
            }
            // Recolored textures: keep the ones still backing a kept material, drop the rest.
            var deadTex = new List<Texture>();
            for (int school = 0; school < 3; school++)
            {
                deadTex.Clear();
                foreach (var kv in textures[school])
                    if (kv.Key == null || kv.Value == null || !liveTex.Contains(kv.Value)) deadTex.Add(kv.Key);
                foreach (var k in deadTex) { if (textures[school][k] != null) UnityEngine.Object.Destroy(textures[school][k]); textures[school].Remove(k); }
            }
            return n;
        }

        /// <summary>
        /// Rec. 601 weights, scaled to 0..1; for example, pure green (0,255,0) gives 0.587.
        /// </summary>
        static float Luma(Color32 c) { return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f; }
    }
}
