/*
 * Builds and animates a glowing circular wall from one dynamic mesh. The constructor lays out
 * Seg+1 columns on a unit circle, each with one vertex per row, joins neighbouring rows with
 * triangles, and leaves the renderer hidden. Vertex heights and colours stay zero until the first
 * Place call runs Rebuild. After that, Rebuild runs only when the foot height shifts by more than
 * 0.25. Place also moves and scales the object to the circle and scrolls and flickers the
 * material. SetVisible shows the wall, and Destroy releases the material, mesh and object.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RanUnityClient.World
{
    /// <summary>
    /// A glowing circular zone wall: one mesh of stacked rings on a unit
    /// circle, scaled to the radius. Each row has its own baked Y offset,
    /// alpha and white blend; the streak texture scrolls around the ring.
    /// </summary>
    public sealed class RanZoneWall
    {
        /// <summary>
        /// Seg segments use Seg+1 columns, because the last column repeats the first angle so the
        /// seam gets its own UVs.
        /// </summary>
        private const int Seg = 160; // segments around
        /// <summary>
        /// U runs from 0 to UTiles around the ring, so the streak texture repeats 120 times per
        /// lap.
        /// </summary>
        private const float UTiles = 120f;
        private const int StreakLength = 64;

        private readonly GameObject go;
        private readonly Mesh mesh;
        private readonly MeshRenderer mr;
        private readonly Material mat;
        private readonly Color tint;
        /// <summary>
        /// Per-row settings are copied in the constructor, so later edits to the caller's arrays
        /// have no effect.
        /// </summary>
        private readonly float[] rowOffset;
        private readonly float[] rowAlpha;
        private readonly float[] rowWhite;
        private readonly float floorAbs;
        /// <summary>
        /// Kept so Rebuild can edit heights and colours in place and assign them back to the mesh.
        /// </summary>
        private readonly Vector3[] verts;
        private readonly Color[] cols;
        /// <summary>
        /// NaN forces a rebuild on the first Place call.
        /// </summary>
        private float builtY = float.NaN;

        /// <summary>
        /// One wall, described entirely by its rows. Offsets are relative to
        /// the foot height given to <see cref="Place"/>.
        /// </summary>
        public RanZoneWall(string name, Color tint, float floorAbs,
                           float[] offsets, float[] alphas, float[] whites)
        {
            this.tint = tint;
            this.floorAbs = floorAbs;

            // All three arrays are indexed by row, so alphas and whites need at least as many
            // entries as offsets.
            int H = offsets.Length;
            rowOffset = (float[])offsets.Clone();
            rowAlpha = (float[])alphas.Clone();
            rowWhite = (float[])whites.Clone();

            go = new GameObject(name);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();

            int w = Seg + 1;
            verts = new Vector3[w * H];
            cols = new Color[w * H];
            var uvs = new Vector2[w * H];
            // Each of the Seg columns times the H-1 row gaps gets two triangles, or six indices.
            // For example, H = 4 gives 160 × 3 × 6 = 2880.
            var tris = new int[Seg * (H - 1) * 6];

            int t = 0;
            for (int sIdx = 0; sIdx < w; sIdx++)
            {
                float a = sIdx * Mathf.PI * 2f / Seg;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                for (int i = 0; i < H; i++)
                {
                    // The vertex index is column × H + row. V runs from 0 at the bottom row to 1
                    // at the top.
                    verts[sIdx * H + i] = new Vector3(cos, 0f, sin);
                    uvs[sIdx * H + i] = new Vector2(sIdx * UTiles / Seg, (float)i / (H - 1));
                }
                // The seam column only receives vertices, because its quads are built from the
                // column before it.
                if (sIdx == Seg) continue;
                for (int i = 0; i < H - 1; i++)
                {
                    // a0 and b0 are the same row in this column and the next. The two triangles
                    // share the edge from a0+1 to b0.
                    int a0 = sIdx * H + i, b0 = (sIdx + 1) * H + i;
                    tris[t++] = a0;     tris[t++] = a0 + 1; tris[t++] = b0;
                    tris[t++] = b0;     tris[t++] = a0 + 1; tris[t++] = b0 + 1;
                }
            }

            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors = cols;
            mesh.triangles = tris;

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = go.AddComponent<MeshRenderer>();
            // The renderer is set up with no shadows or probes and starts disabled until
            // SetVisible(true) is called.
            mat = RanGlowLine.NewMaterial(StreakTexture());
            ((Renderer)mr).sharedMaterial = mat;
            ((Renderer)mr).shadowCastingMode = ShadowCastingMode.Off;
            ((Renderer)mr).receiveShadows = false;
            ((Renderer)mr).lightProbeUsage = LightProbeUsage.Off;
            ((Renderer)mr).reflectionProbeUsage = ReflectionProbeUsage.Off;
            ((Renderer)mr).enabled = false;
        }

        /// <summary>
        /// Unity's null comparison makes a destroyed GameObject equal null, so this turns false
        /// once Destroy has taken effect.
        /// </summary>
        public bool Alive { get { return go != null; } }

        public void SetVisible(bool on)
        { if (mr != null && ((Renderer)mr).enabled != on) ((Renderer)mr).enabled = on; }

        /// <summary>
        /// Place + scroll + flicker. footY is where the wall's rows are
        /// anchored; the rows are rebuilt only when it moves noticeably.
        /// </summary>
        public void Place(float cx, float cz, float radius, float footY, float time,
                          float alphaMul = 1f)
        {
            if (go == null) return;
            // Position Y is 0 because the rows carry absolute heights baked into the vertices.
            go.transform.SetPositionAndRotation(
                new Vector3(cx, 0f, cz), Quaternion.identity);
            // Radius is clamped to 0.1. Y scale stays 1 so the baked heights stay in world units.
            go.transform.localScale = new Vector3(
                Mathf.Max(0.1f, radius), 1f, Mathf.Max(0.1f, radius));
            // Rebuild only when the ground actually moved under us.
            if (float.IsNaN(builtY) || Mathf.Abs(footY - builtY) > 0.25f)
                Rebuild(footY);
            mat.mainTextureOffset  = new Vector2(time * 0.35f, 0f);
            // Alpha swings between 0.7 and 1.0 times alphaMul. For example, alphaMul 0.5 gives
            // 0.35 to 0.5.
            float a = (0.85f + 0.15f * Mathf.Sin(time * 2.6f)) * alphaMul;
            Color c = new Color(1f, 1f, 1f, a);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            else mat.color = c;
        }

        // Row heights are kept strictly increasing so bands keep their order.
        private void Rebuild(float footY)
        {
            builtY = footY;
            int H = rowOffset.Length;
            float prev = float.NegativeInfinity;
            for (int i = 0; i < H; i++)
            {
                float y = footY + rowOffset[i];
                // For example, with footY 10, a first offset of 0.5 and floorAbs 10.2, the bottom
                // row sits at 10.2, not 10.5.
                if (i == 0) y = Mathf.Min(y, floorAbs); // floor row never above sampled ground level
                // A row that would sit within 0.05 of the one below is lifted. For example,
                // offsets 0 and 0 place the second row 0.05 above the first.
                y = Mathf.Max(y, prev + 0.05f); // strictly increasing
                prev = y;

                Color c = Color.Lerp(tint, Color.white, rowWhite[i]);
                c.a = rowAlpha[i];

                // The loop includes the seam column so both ends of the loop match.
                for (int s = 0; s <= Seg; s++)
                {
                    int k = s * H + i;
                    var v = verts[k];
                    v.y = y;
                    verts[k] = v;
                    cols[k] = c;
                }
            }
            mesh.vertices = verts;
            mesh.colors = cols;
            // Heights changed, so the bounds are recomputed, or culling would use the old ones.
            mesh.RecalculateBounds();
        }

        private static Texture2D streakTex;

        /// <summary>
        /// Built once and shared by every wall, so Destroy leaves it alive.
        /// </summary>
        private static Texture2D StreakTexture()
        {
            if (streakTex != null) return streakTex;
            var tex = new Texture2D(StreakLength, 4, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat, // tiles around a closed loop
                filterMode = FilterMode.Bilinear,
                name = "ranZoneStreak"
            };
            streakTex = tex;

            // Low-frequency noise, wrapped and smoothed.
            var rng = new System.Random(1106);
            var raw = new float[StreakLength];
            for (int i = 0; i < StreakLength; i++) raw[i] = (float)rng.NextDouble();
            var px = new Color[StreakLength * 4];
            for (int x = 0; x < StreakLength; x++)
            {
                // Applies 1-2-1 smoothing that wraps at both ends so the loop has no seam. The
                // result stays in 0..1 and maps to alpha 0.55..1.0.
                float v = (raw[(x + StreakLength - 1) % StreakLength]
                         + raw[x] * 2f
                         + raw[(x + 1) % StreakLength]) * 0.25f;
                float c = 0.55f + 0.45f * v;
                for (int y = 0; y < 4; y++) px[y * StreakLength + x] = new Color(1f, 1f, 1f, c);
            }
            tex.SetPixels(px);
            // Uploads the pixels and drops the CPU-side copy.
            tex.Apply(false, true);
            return tex;
        }

        public void Destroy()
        {
            if (mat != null) Object.Destroy(mat);
            if (mesh != null) Object.Destroy(mesh);
            if (go != null) Object.Destroy(go);
        }
    }
}
