// Stand-in for the Unity engine (not the engine): Resources read from the Resources folder (RAN_RESOURCES, else found by walking up to 003_RanUnityClient/Resources), and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty) { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public string text
        {
            get
            {
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();
        public override string ToString() => text;
    }

    /// <summary>
    /// Load(path) finds `path.*` under the Resources folder: a .png gives a blank Texture2D (or Sprite) of the
    /// image's size, a .json with a "$type" the asset it describes (Core/JsonAssets.cs), any other file a
    /// TextAsset; an absent file, or a kind the stand-in can't make, gives null.
    /// </summary>
    public static partial class Resources
    {
        private static readonly string[] ImageExtensions = { ".png" };
        private static readonly string[] NoTextExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".bmp", ".gif", ".exr", ".wav", ".mp3", ".ogg", ".fbx", ".obj", ".prefab", ".mat", ".shader", ".ttf", ".otf", ".anim", ".controller", ".meta" };
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        private static string s_Root;

        internal static string Root
        {
            get
            {
                if (s_Root != null) return s_Root;
                string env = Environment.GetEnvironmentVariable("RAN_RESOURCES");
                if (!string.IsNullOrEmpty(env)) return s_Root = env;
                foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                    for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    {
                        string candidate = Path.Combine(d.FullName, "003_RanUnityClient", "Resources");
                        if (Directory.Exists(candidate)) return s_Root = candidate;
                    }
                return s_Root = string.Empty;
            }
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path) || Root.Length == 0) return null;
            var key = (path, systemTypeInstance);
            if (s_Cache.TryGetValue(key, out Object cached) && cached) return cached;
            foreach (string file in Candidates(path))
            {
                Object asset = Make(file, systemTypeInstance);
                if (asset == null) continue;
                asset.name = Path.GetFileNameWithoutExtension(file);
                s_Cache[key] = asset;
                return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            if (Root.Length == 0) return Array.Empty<T>();
            string dir = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir))
            {
                T one = Load<T>(path);
                return one != null ? new[] { one } : Array.Empty<T>();
            }
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetRelativePath(Root, f).Replace(Path.DirectorySeparatorChar, '/'))
                .Select(rel => Load<T>(rel.Substring(0, rel.Length - Path.GetExtension(rel).Length)))
                .Where(a => a != null).Distinct().ToArray();
        }

        /// <summary>Built-in assets: a named font, or a blank sprite; nothing else.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var key = (path, typeof(T));
            if (s_Cache.TryGetValue(key, out Object cached) && cached) return (T)cached;
            Object asset = null;
            if (typeof(T) == typeof(Font)) asset = Font.CreateDynamicFontFromOSFont(Path.GetFileNameWithoutExtension(path), 14);
            else if (typeof(T) == typeof(Sprite)) asset = BlankSprite(32, 32);
            if (asset != null)
            {
                asset.name = Path.GetFileNameWithoutExtension(path);
                s_Cache[key] = asset;
            }
            return (T)asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.Engine.FindAll<T>(true).ToArray();

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var k in s_Cache.Where(p => p.Value == assetToUnload).Select(p => p.Key).ToList()) s_Cache.Remove(k);
            ForgetJsonAsset(assetToUnload);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // The returned operation is already done and no asset is freed. Unity's call unloads
            // unreferenced assets over the frames that follow.
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }

        private static IEnumerable<string> Candidates(string path)
        {
            string full = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Directory.GetFiles(dir, stem + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f, StringComparer.Ordinal);
        }

        private static Object Make(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".json" && type != typeof(TextAsset) && JsonAsset(file, out Object typed))
                return typed != null && type.IsInstanceOfType(typed) ? typed : null;
            if (ImageExtensions.Contains(ext))
            {
                if (!PngSize(file, out int w, out int h)) return null;
                if (type == typeof(Sprite)) return BlankSprite(w, h);
                if (type.IsAssignableFrom(typeof(Texture2D))) return new Texture2D(w, h);
                return null;
            }
            if (!NoTextExtensions.Contains(ext) && type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file));
            return null;
        }

        private static Sprite BlankSprite(int w, int h) => Sprite.Create(new Texture2D(w, h), new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));

        private static bool PngSize(string file, out int width, out int height)
        {
            width = height = 0;
            var head = new byte[24];
            using (FileStream fs = File.OpenRead(file))
                if (fs.Read(head, 0, 24) < 24) return false;
            if (head[0] != 0x89 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G') return false;
            width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            return width > 0 && height > 0;
        }

        internal static void ResetState()
        {
            s_Cache.Clear();
            ResetJsonAssets();
        }
    }
}
