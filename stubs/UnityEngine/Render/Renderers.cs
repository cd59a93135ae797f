// Stand-in for the Unity engine (not the engine): meshes and renderers, holding what is set on them (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        /// <summary>Instantiate gives the copy its own submeshes.</summary>
        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.subMeshes = new List<int[]>(subMeshes);
            return m;
        }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(new int[0]); if (value >= 1 && subMeshes.Count > value) subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { subMeshes.Clear(); subMeshes.Add(value != null ? (int[])value.Clone() : new int[0]); }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept and any other channel is dropped, unlike Unity, which stores up
        /// to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// A submesh index past the end adds empty submeshes up to it, unlike Unity, which reports
        /// an out-of-range submesh index and sets nothing.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh) { subMeshCount = Math.Max(subMeshCount, submesh + 1); subMeshes[submesh] = (int[])tris.Clone(); }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);
        public void MarkDynamic() { }
        /// <summary>
        /// Only the flag changes and the arrays stay readable, unlike Unity, which frees the mesh
        /// data kept in memory so that reading vertices or triangles afterwards fails.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            verts = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            uv = new Vector2[0];
            colors = new Color[0];
            colors32 = new Color32[0];
            subMeshes.Clear();
            subMeshes.Add(new int[0]);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// <summary>Tangents along +x of each normal's plane (no uv-driven basis: nothing is shaded).</summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 nrm = i < normals.Length ? normals[i] : Vector3.up;
                Vector3 dir = Vector3.Cross(nrm, Mathf.Abs(nrm.y) < 0.99f ? Vector3.up : Vector3.forward).normalized;
                t[i] = new Vector4(dir.x, dir.y, dir.z, 1f);
            }
            tangents = t;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        Mesh own;

        public Mesh sharedMesh { get; set; }

        /// <summary>As the engine does: reading mesh gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (own == null || own != sharedMesh)
                {
                    own = sharedMesh != null ? Instantiate(sharedMesh) : new Mesh();
                    sharedMesh = own;
                }
                return own;
            }
            set { own = value; sharedMesh = value; }
        }
    }

    public partial class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] owned = new bool[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>Nothing is drawn, so a renderer counts as visible while it is enabled and active.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public virtual Bounds localBounds { get; set; }

        /// <summary>The space that localBounds is in.</summary>
        internal virtual Transform BoundsSpace => transform;

        /// <summary>The world box of localBounds through its space's transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = localBounds;
                Vector3 c = lb.center, e = lb.extents;
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                for (int i = 0; i < 8; i++)
                {
                    var p = BoundsSpace.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) { shared = new Material[1]; owned = new bool[1]; } shared[0] = value; owned[0] = false; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value != null ? (Material[])value.Clone() : new Material[0]; owned = new bool[shared.Length]; }
        }

        /// <summary>As the engine does: reading material gives this renderer its own copy of the shared one.</summary>
        public Material material
        {
            get { if (shared.Length == 0) return null; Own(0); return shared[0]; }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Own(i); return (Material[])shared.Clone(); }
            set => sharedMaterials = value;
        }

        void Own(int i)
        {
            if (owned[i] || shared[i] == null) return;
            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            owned[i] = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            properties.CopyTo(block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (block != null) block.CopyTo(dest); else dest.Clear();
        }
    }

    public partial class MeshRenderer : Renderer
    {
        /// <summary>The mesh filter's mesh bounds.</summary>
        public override Bounds localBounds
        {
            get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.localBounds; }
            set => base.localBounds = value;
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    /// <summary>localBounds are in the root bone's space; unset, they are the mesh's bounds.</summary>
    public partial class SkinnedMeshRenderer : Renderer
    {
        bool boundsSet;

        public override Bounds localBounds
        {
            get => boundsSet || sharedMesh == null ? base.localBounds : sharedMesh.bounds;
            set { base.localBounds = value; boundsSet = true; }
        }

        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];

        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        /// <summary>
        /// An index outside positionCount throws IndexOutOfRangeException in this stub, unlike
        /// Unity, which logs an error.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public sealed partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public void Clear() { }
    }

    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed partial class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool richText { get; set; } = true;
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        /// <summary>An object with a MeshFilter holding a mesh of the shape, a MeshRenderer and the engine's collider for it.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Make(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    /// <summary>The built-in shapes as boxes of their size (a quad and a plane are flat).</summary>
    static class Primitives
    {
        public static Mesh Make(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float h = type == PrimitiveType.Quad ? 0.5f : 5f;
                m.vertices = type == PrimitiveType.Quad
                    ? new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) }
                    : new[] { new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h) };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                m.triangles = type == PrimitiveType.Quad ? new[] { 0, 3, 1, 3, 0, 2 } : new[] { 0, 2, 3, 0, 3, 1 };
            }
            else
            {
                Vector3 e = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : new Vector3(0.5f, 0.5f, 0.5f);
                var v = new Vector3[8];
                for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                m.vertices = v;
                m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
