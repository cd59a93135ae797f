/*
 * Builds transparent plate materials on either a soft effect shader or an unlit shader and caches
 * them in one dictionary. The cache key combines the texture reference, color, queue offset, blend
 * mode, UV scale and offset, and a soft flag. GetSoft tries the soft shader first; when that
 * shader is missing it falls through to Get, which caches an unlit material under a non-soft key.
 * Both getters sweep out entries with destroyed textures or materials once the cache holds more
 * than 192, and only on a miss. NewSoftOrUnlit and NewUnlit return uncached materials that the
 * caller owns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Transparent materials for the gameplay plates, cached by texture/color/queue/blend/UV. Shader preference:
    ///  1. "Universal Render Pipeline/Unlit"
    ///  2. "Unlit/Transparent" and 3. "Unlit/Texture" — Unity built-ins.
    /// The soft path uses "RAN/EffectVertexColor" when the build has it and falls back to the unlit path otherwise. </summary>
    public static class RanPlateMaterial
    {
        private static Shader unlit;
        /// <summary>
        /// Lets a failed Shader.Find run only once, so a missing shader is not searched for on
        /// every call.
        /// </summary>
        private static bool unlitTried;

        // the cache is swept of destroyed entries once it grows past this
        private const int SweepAbove = 192;

        /// <summary>
        /// Counts both soft and unlit entries, including any whose material or texture has since
        /// been destroyed but not yet swept.
        /// </summary>
        public static int Count { get { return cache.Count; } }

        public static Shader UnlitShader
        {
            get
            {
                if (unlit == null && !unlitTried)
                {
                    // Set before the lookup, so a null result also counts as tried and is never
                    // retried.
                    unlitTried = true;
                    unlit = Shader.Find("Universal Render Pipeline/Unlit")
                         ?? Shader.Find("Unlit/Transparent")
                         ?? Shader.Find("Unlit/Texture");
                }
                return unlit;
            }
        }

        private static Shader soft;
        private static bool softTried;
        /// <summary>
        /// Resolved once to a property id, then read each time a soft material is built.
        /// </summary>
        private static readonly int EffectStrengthId = Shader.PropertyToID("_RanEffectStrength");

        public static Shader SoftShader
        {
            get
            {
                if (soft == null && !softTried)
                {
                    softTried = true;
                    soft = Shader.Find("RAN/EffectVertexColor");
                }
                return soft;
            }
        }

        /// <summary>
        /// A null return means the soft shader is absent; GetSoft and NewSoftOrUnlit take this as
        /// the signal to use the unlit path.
        /// </summary>
        private static Material NewSoft(Color color, Texture texture, int queueOffset, bool additive)
        {
            Shader shader = SoftShader;
            if (shader == null)
            {
                return null;
            }
            var m = new Material(shader) { name = "PlateSoft" };
            m.SetColor("_BaseColor", color);
            if (texture != null)
            {
                m.SetTexture("_BaseMap", texture);
            }
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // Additive adds source times alpha onto the destination; otherwise it is ordinary
            // alpha blending.
            m.SetFloat("_DstBlend", additive
                ? (float)UnityEngine.Rendering.BlendMode.One
                : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_BlendOp", 0f);
            // Z writes are off, so overlapping plates do not hide each other in the depth buffer.
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_AlphaRef", -1f);
            m.SetFloat("_SwizzleUV", 0f);
            m.SetFloat("_DepthBias", 0f);
            m.SetFloat("_DepthBiasSlope", 0f);
            // undo the global effect strength so plates keep their own color
            float strength = Shader.GetGlobalFloat(EffectStrengthId);
            // For example, a global strength of 0.5 gives a scale of 2, while zero or a negative
            // value gives 1, which avoids a division by zero. The strength is read only at
            // creation, so a cached material keeps the scale from when it was built.
            m.SetFloat("_ColorScale", strength > 0f ? 1f / strength : 1f);
            // A queue offset of 5 gives queue 3005, which draws after offset 0 in the same
            // transparent range.
            m.renderQueue = 3000 + queueOffset;
            return m;
        }

        public static Material GetSoft(Color color, Texture texture, int queueOffset, bool additive, Vector2 uvScale, Vector2 uvOffset)
        {
            // The soft flag keeps soft and unlit materials with the same parameters in separate
            // entries.
            var key = new Key(texture, color, queueOffset, additive, uvScale, uvOffset, true);
            // Unity's overloaded null check treats a destroyed material as missing, so it is
            // rebuilt and its key overwritten.
            if (cache.TryGetValue(key, out Material m) && m != null)
            {
                return m;
            }
            if (cache.Count > SweepAbove)
            {
                Sweep();
            }
            m = NewSoft(color, texture, queueOffset, additive);
            if (m == null)
            {
                // The soft key stays absent, so later calls repeat the miss and then reuse the
                // unlit entry that Get cached.
                return Get(color, texture, queueOffset, additive, uvScale, uvOffset);
            }
            // UVs are set only when they differ from the defaults of scale 1 and offset 0.
            if (uvScale != Vector2.one || uvOffset != Vector2.zero)
            {
                m.SetTextureScale("_BaseMap", uvScale);
                m.SetTextureOffset("_BaseMap", uvOffset);
            }
            cache[key] = m;
            return m;
        }

        public static Material NewSoftOrUnlit(Color color, Texture texture, int queueOffset, bool additive = false)
        {
            return NewSoft(color, texture, queueOffset, additive) ?? NewUnlit(color, texture, queueOffset, additive);
        }

        public static Material Get(Color color, Texture texture, int queueOffset, bool additive = false)
        {
            return Get(color, texture, queueOffset, additive, Vector2.one, Vector2.zero);
        }

        public static Material Get(Color color, Texture texture, int queueOffset, bool additive, Vector2 uvScale, Vector2 uvOffset)
        {
            var key = new Key(texture, color, queueOffset, additive, uvScale, uvOffset, false);
            if (cache.TryGetValue(key, out Material m) && m != null)
            {
                return m;
            }
            if (cache.Count > SweepAbove)
            {
                Sweep();
            }
            m = NewUnlit(color, texture, queueOffset, additive);
            // Writes both the _BaseMap properties and the main-texture properties, so URP Unlit
            // and the built-in unlit shaders each see the UVs.
            if (uvScale != Vector2.one || uvOffset != Vector2.zero)
            {
                m.SetTextureScale("_BaseMap", uvScale);
                m.SetTextureOffset("_BaseMap", uvOffset);
                m.mainTextureScale = uvScale;
                m.mainTextureOffset = uvOffset;
            }
            cache[key] = m;
            return m;
        }

        public static Material NewUnlit(Color color, Texture texture, int queueOffset, bool additive = false)
        {
            var m = new Material(UnlitShader);
            m.SetColor("_BaseColor", color);
            // Sets the main color alongside _BaseColor for the same reason as the UV writes.
            m.color = color;
            if (texture != null)
            {
                m.SetTexture("_BaseMap", texture);
                m.mainTexture = texture;
            }
            // These URP surface settings mark the material transparent and pick alpha or additive
            // blending.
            m.SetFloat("_Surface", 1f);                       // 1 = transparent
            m.SetFloat("_Blend", additive ? 2f : 0f);         // 0 alpha, 2 additive
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", additive
                ? (int)UnityEngine.Rendering.BlendMode.One
                : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000 + queueOffset;
            return m;
        }

        // drops entries whose texture or material has been destroyed
        private static void Sweep()
        {
            dead.Clear();
            foreach (KeyValuePair<Key, Material> kv in cache)
            {
                // ReferenceEquals separates a key built with no texture, which stays, from one
                // whose texture was destroyed, which Unity's == reports as null.
                if ((!ReferenceEquals(kv.Key.Tex, null) && kv.Key.Tex == null) || kv.Value == null)
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (Key key in dead)
            {
                if (cache.TryGetValue(key, out Material m) && m != null)
                {
                    // Destroys the still-live material of an entry whose texture died; entries
                    // whose material is already gone are only removed.
                    UnityEngine.Object.Destroy(m);
                }
                cache.Remove(key);
            }
        }

        private static readonly Dictionary<Key, Material> cache = new Dictionary<Key, Material>();
        /// <summary>
        /// Keys are gathered into this reused list first because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<Key> dead = new List<Key>();

        private readonly struct Key : IEquatable<Key>
        {
            public readonly Texture Tex;
            public readonly Color Color;
            public readonly int Queue;
            public readonly bool Additive;
            public readonly bool Soft;
            public readonly Vector2 UvScale;
            public readonly Vector2 UvOffset;

            public Key(Texture tex, Color color, int queue, bool additive, Vector2 uvScale, Vector2 uvOffset, bool soft = false)
            {
                Tex = tex;
                Color = color;
                Queue = queue;
                Additive = additive;
                UvScale = uvScale;
                UvOffset = uvOffset;
                Soft = soft;
            }

            public bool Equals(Key o)
            {
                // The texture is compared by reference, so two distinct textures with the same
                // content get separate materials.
                return ReferenceEquals(Tex, o.Tex) && Color == o.Color && Queue == o.Queue && Additive == o.Additive
                    && Soft == o.Soft && UvScale == o.UvScale && UvOffset == o.UvOffset;
            }

            public override bool Equals(object obj)
            {
                return obj is Key other && Equals(other);
            }
        }
    }
}
