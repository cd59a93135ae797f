/*
 * Draws a vertical glowing ribbon along a LineRenderer's points. The bottom edge sits on the
 * points and the top edge is raised by Height along world up. Colour fades from the tint at the
 * base to transparent at the top, and the texture repeats once per 40 world units travelled. Sync
 * rebuilds the mesh from the line, and Tick scrolls and pulses the material each frame. The
 * curtain starts hidden and needs SetVisible(true). Destroy releases the material, mesh and object
 * it created.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World
{
    public sealed class RanLightCurtain
    {
        private readonly GameObject go;
        private readonly Mesh mesh;
        private readonly MeshRenderer mr;
        private readonly Material mat;
        private readonly Color tint;
        private float height;
        /// <summary>
        /// The world distance along the line covered by one repeat of the texture.
        /// </summary>
        private const float TileLength = 40f;
        /// <summary>
        /// Work buffers kept between Syncs. They are replaced only when the needed size changes, so
        /// a steady line allocates nothing.
        /// </summary>
        private Vector3[] pts = new Vector3[0];
        private Vector3[] verts = new Vector3[0];
        private Color[] cols = new Color[0];
        private Vector2[] uvs = new Vector2[0];
        private int[] tris = new int[0];
        /// <summary>
        /// The column count the triangles were last built for. -1 forces the first Build to create
        /// them.
        /// </summary>
        private int builtFor = -1;

        public RanLightCurtain(Transform parent, string name, Color tint, float height)
        {
            this.tint = tint;
            this.height = height;
            go = new GameObject(name);
            go.transform.SetParent(parent, false);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = go.AddComponent<MeshRenderer>();
            mat = RanGlowLine.NewMaterial(RanGlowLine.CurtainTexture());
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Hidden until the owner calls SetVisible(true).
            mr.enabled = false;
        }

        public float Height { get { return height; } set { height = value; } }

        public void SetVisible(bool on) { if (mr != null) mr.enabled = on; }

        /// Flows the light along the ribbon: the texture scrolls and the whole curtain breathes a
        /// little, so a perimeter reads as a living thing from across the battlefield.
        public void Tick(float time)
        {
            if (mat == null) return;
            mat.mainTextureOffset = new Vector2(time * 0.06f, 0f);

            // The alpha pulses between 0.64 and 1.0 with a period of about 2.6 seconds (2π / 2.4).
            float pulse = 0.82f + 0.18f * Mathf.Sin(time * 2.4f);
            Color c = new Color(1f, 1f, 1f, pulse);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            else mat.color = c;
        }

        /// Rebuilds the ribbon to follow the line's positions.
        public void Sync(LineRenderer line)
        {
            if (line == null || mesh == null) return;

            int n = line.positionCount;
            // With fewer than two points the curtain is hidden. A later Sync with enough points
            // does not show it again.
            if (n < 2) { SetVisible(false); return; }

            // The buffer only grows, so it may be longer than n, and Build reads just the first n
            // entries.
            if (pts.Length < n) pts = new Vector3[n];
            line.GetPositions(pts);
            Build(pts, n, line.loop);
        }

        private void Build(Vector3[] p, int n, bool loop)
        {
            // A looped line repeats point 0 as a closing column. For example, 4 looped points give
            // 5 columns, 10 vertices, 4 quads and 24 indices.
            int count = loop ? n + 1 : n;
            int vCount = count * 2;

            if (verts.Length != vCount)
            {
                verts = new Vector3[vCount];
                cols = new Color[vCount];
                uvs = new Vector2[vCount];
            }

            if (builtFor != count)
            {
                tris = new int[(count - 1) * 6];
                for (int i = 0; i < count - 1; i++)
                {
                    int b = i * 2;
                    int t = i * 6;
                    tris[t] = b;          tris[t + 1] = b + 1; tris[t + 2] = b + 2;
                    tris[t + 3] = b + 2;  tris[t + 4] = b + 1; tris[t + 5] = b + 3;
                }
            }

            Transform w = go.transform;
            // The rise is taken in world space and converted to local, so parent rotation or scale
            // does not tilt or stretch the curtain.
            Vector3 riseLocal = w.InverseTransformVector(Vector3.up * height);
            Color bottom = tint;
            Color top = new Color(tint.r, tint.g, tint.b, 0f);

            float travel = 0f;
            Vector3 prev = p[0];

            for (int i = 0; i < count; i++)
            {
                Vector3 pt = p[i % n];
                // Travel adds up world distance, including the closing segment of a loop, so the
                // texture coordinate is distance / 40.
                if (i > 0) travel += Vector3.Distance(prev, pt);
                prev = pt;

                Vector3 local = w.InverseTransformPoint(pt);
                float v = travel / TileLength;

                verts[i * 2] = local;
                verts[i * 2 + 1] = local + riseLocal;

                cols[i * 2] = bottom;
                cols[i * 2 + 1] = top;

                // The texture's v runs 0.02 to 0.98 rather than 0 to 1, keeping samples off its
                // top and bottom rows.
                uvs[i * 2] = new Vector2(v, 0.02f);
                uvs[i * 2 + 1] = new Vector2(v, 0.98f);
            }

            // Clearing when the column count changes drops the old triangles, so the new vertex
            // array can be assigned at a different length before its triangles.
            if (builtFor != count) mesh.Clear();
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.uv = uvs;
            if (builtFor != count) mesh.triangles = tris;
            builtFor = count;
            mesh.RecalculateBounds();
        }

        public void Destroy()
        {
            // All three objects were created by the constructor, so they are destroyed here.
            if (mat != null) UnityEngine.Object.Destroy(mat);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }
}
