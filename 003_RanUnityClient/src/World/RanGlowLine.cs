using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Glowing lines and light curtains: an additive effect material for a LineRenderer in a
    /// given colour (shared per colour), a fresh material for a curtain mesh, and the shared
    /// soft vertical gradient a light curtain is drawn with.
    /// </summary>
    public static class RanGlowLine
    {
        private const int CurtainRows = 64;

        private static readonly Dictionary<Color, Material> lineMaterials = new Dictionary<Color, Material>();
        private static Texture2D curtainTex;
        private static Texture2D lineTex;

        /// <summary>Gives the line a glowing look in the colour: shared additive material, colour on both ends.</summary>
        public static void Apply(LineRenderer line, Color colour)
        {
            if (line == null) return;
            if (!lineMaterials.TryGetValue(colour, out Material m) || m == null)
            {
                m = NewMaterial(LineTexture());
                if (m != null)
                {
                    m.name = "GlowLine_" + ColorUtility.ToHtmlStringRGB(colour);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
                    else m.color = colour;
                    lineMaterials[colour] = m;
                }
            }
            line.sharedMaterial = m;
            line.startColor = colour;
            line.endColor = colour;
        }

        /// <summary>A new additive, unlit, two-sided material over the texture (null without the effect shader).</summary>
        public static Material NewMaterial(Texture texture)
        {
            var sh = Shader.Find("RAN/Effect");
            if (sh == null) return null;
            var m = new Material(sh) { name = "GlowLine" };
            m.mainTexture = texture;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", texture);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // Additive (SrcAlpha, One), no depth write, both faces.
            m.SetFloat("_SrcBlend", 5f);
            m.SetFloat("_DstBlend", 1f);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_Cull", 0f);
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>
        /// The shared curtain gradient: full light at the foot (v = 0) fading to nothing at the
        /// top, squared so the glow hugs the ground. Built once.
        /// </summary>
        public static Texture2D CurtainTexture()
        {
            if (curtainTex != null) return curtainTex;
            var tex = new Texture2D(1, CurtainRows, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "ranLightCurtain",
            };
            var px = new Color[CurtainRows];
            for (int y = 0; y < CurtainRows; y++)
            {
                float v = 1f - y / (float)(CurtainRows - 1);
                px[y] = new Color(1f, 1f, 1f, v * v);
            }
            tex.SetPixels(px);
            tex.Apply(false, false);
            curtainTex = tex;
            return tex;
        }

        /// <summary>Across-the-line falloff: bright core, soft edges. Built once.</summary>
        private static Texture2D LineTexture()
        {
            if (lineTex != null) return lineTex;
            const int Rows = 16;
            var tex = new Texture2D(1, Rows, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "ranGlowLine",
            };
            var px = new Color[Rows];
            for (int y = 0; y < Rows; y++)
            {
                float d = Mathf.Abs(y / (float)(Rows - 1) * 2f - 1f);
                float a = Mathf.Clamp01(1f - d);
                px[y] = new Color(1f, 1f, 1f, a * a);
            }
            tex.SetPixels(px);
            tex.Apply(false, false);
            lineTex = tex;
            return tex;
        }
    }
}
