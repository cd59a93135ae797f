// Stand-in for the Unity engine (not the engine): shaders, materials and textures, holding the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        Shader(string name) { this.name = name; }

        /// <summary>Any name gives a holder shader of that name: nothing is compiled.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader(name);

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id)) ids[name ?? ""] = id = ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int id, Color value) => globals[id] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int id, Vector4 value) => globals[id] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out object v) && v is float f ? f : 0f;
    }

    public partial class Material : Object
    {
        static readonly int colorId = Shader.PropertyToID("_Color"), baseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int mainTexId = Shader.PropertyToID("_MainTex"), baseMapId = Shader.PropertyToID("_BaseMap");
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        /// <summary>The pipeline's shaders name their main color and map _BaseColor and _BaseMap; the others _Color and _MainTex.</summary>
        bool Urp => shader != null && shader.name != null && shader.name.StartsWith("Universal Render Pipeline", StringComparison.Ordinal);
        int MainColorId => Urp ? baseColorId : colorId;
        int MainTexId => Urp ? baseMapId : mainTexId;

        public Color color { get => GetColor(MainColorId); set => SetColor(MainColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexId); set => SetTextureOffset(MainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexId); set => SetTextureScale(MainTexId, value); }
        /// <summary>
        /// An unset queue always reads 2000 here, whatever the shader, unlike Unity, which then
        /// gives the shader's own render queue.
        /// </summary>
        public int renderQueue { get => queue < 0 ? 2000 : queue; set => queue = value; }

        T Get<T>(int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;
        public void SetInt(int id, int value) => values[id] = (float)value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => values[id] = new TextureSlot { texture = value };
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value) => offsets[id] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value) => scales[id] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : (v is Vector4 w ? new Color(w.x, w.y, w.z, w.w) : Color.white);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => values.TryGetValue(id, out object v) && v is TextureSlot s ? s.texture : null;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) => offsets.TryGetValue(id, out Vector2 v) ? v : Vector2.zero;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) => scales.TryGetValue(id, out Vector2 v) ? v : Vector2.one;

        /// <summary>True for the shader's main color and map, and for any property set on this material (no shader source is read).</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => id == MainColorId || id == MainTexId || values.ContainsKey(id) || offsets.ContainsKey(id) || scales.ContainsKey(id);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;

        public void CopyPropertiesFromMaterial(Material source)
        {
            values = new Dictionary<int, object>(source.values);
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            queue = source.queue;
        }

        /// <summary>Instantiate gives the copy its own property tables.</summary>
        internal override Object CloneAsset()
        {
            var m = (Material)base.CloneAsset();
            m.values = new Dictionary<int, object>(values);
            m.offsets = new Dictionary<int, Vector2>(offsets);
            m.scales = new Dictionary<int, Vector2>(scales);
            m.keywords = new HashSet<string>(keywords);
            m.tags = new Dictionary<string, string>(tags);
            return m;
        }

        /// <summary>A texture set on a material (a box, so a null texture still counts as set).</summary>
        sealed class TextureSlot { public Texture texture; }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        internal void CopyTo(MaterialPropertyBlock other) { other.values.Clear(); foreach (var kv in values) other.values[kv.Key] = kv.Value; }
    }

    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RFloat = 18, RGBAFloat = 20, R8 = 63 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, DefaultHDR = 9, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed partial class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture => white ??= Filled("UnityWhite", new Color32(255, 255, 255, 255));

        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        void Allocate(int w, int h)
        {
            base.width = Math.Max(1, w);
            base.height = Math.Max(1, h);
            pixels = new Color32[base.width * base.height];
        }

        int Index(int x, int y)
        {
            // Out-of-range coordinates clamp or wrap as the wrap mode says.
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            return y * width + x;
        }

        /// <summary>Instantiate gives the copy its own pixels.</summary>
        internal override Object CloneAsset()
        {
            var t = (Texture2D)base.CloneAsset();
            t.pixels = (Color32[])pixels.Clone();
            return t;
        }

        /// <summary>Copies from what was last blitted into the active render texture (blank if nothing was).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = rt != null ? rt.PixelAt((int)source.x + x, (int)source.y + y) : default;
                }
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() { var a = new Color[pixels.Length]; for (int i = 0; i < a.Length; i++) a[i] = pixels[i]; return a; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only the flag changes and the pixels stay readable, unlike Unity, where GetPixel and
        /// GetPixels on a texture that is no longer readable fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        /// <summary>Reads the size from a PNG or JPEG header; the pixels stay blank (nothing is decoded).</summary>
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// markNonReadable is ignored and isReadable stays true, unlike Unity, which makes the
        /// texture non-readable after loading when it is true.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                Allocate(BigEndian(data, 16), BigEndian(data, 20));
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length && data[i] == 0xFF)
                {
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        Allocate((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are ignored and not kept, unlike Unity, which stores them on the render
        /// texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        Color32[] pixels;

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() => pixels = null;

        /// <summary>What Blit put here: the source sampled at the nearest pixel (no shader runs).</summary>
        internal void CopyFrom(Texture source)
        {
            pixels = new Color32[Math.Max(1, width) * Math.Max(1, height)];
            if (source == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int sx = x * source.width / width, sy = y * source.height / height;
                    pixels[y * width + x] = source is Texture2D t2 ? (Color32)t2.GetPixel(sx, sy) : source is RenderTexture r ? r.PixelAt(sx, sy) : default;
                }
        }

        internal Color32 PixelAt(int x, int y) => pixels == null || x < 0 || y < 0 || x >= width || y >= height ? default : pixels[y * width + x];

        /// <summary>
        /// Every call makes a new render texture and ReleaseTemporary only drops its pixels, unlike
        /// Unity, which hands out pooled textures and reuses released ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }

    public partial class Cubemap : Texture { }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <summary>The pivot is given normalized (0..1) and kept in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name,
            };
        }
    }
}
