using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// The character effect table (Resources/CharEffects/char-effects): the effect definitions
    /// ("defs"), the effect chain, masks and trace points of each piece file ("pieces", keyed by
    /// CPS file), the self-body effect skins ("skins", keyed by .effskin / .effskin_a file) and
    /// the visual material ports ("vms"). Pieces and skins name their effects by index into
    /// "defs". The textures the effects name load lazily and are cached by file name.
    /// </summary>
    public static class RanCharEffectManifest
    {
        private const string ManifestPath = "CharEffects/char-effects";
        private const string TextureRoot = "CharEffects/Textures/";
        private const string MaskRoot = "CharEffects/Masks/";
        private const string SpecMapRoot = "CharEffects/SpecMaps/";
        private const string CubeMapPath = "CharEffects/Textures/cubemap";

        /// <summary>One effect definition of a chain. D holds the whole record as read.</summary>
        public sealed class Effect
        {
            /// <summary>Effect type ("t"): 0 single, 1/2 blur, 8 level, 22..27 particles, ...</summary>
            public int Type;
            /// <summary>Record version ("v").</summary>
            public int Version;
            public Dictionary<string, object> D;

            private List<Dictionary<string, object>> mats;

            /// <summary>String field, empty when absent.</summary>
            public string S(string key)
            {
                object v = Raw(key);
                return v == null ? string.Empty : v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            public int I(string key, int def = 0)
            {
                return Number(Raw(key), out double d) ? (int)d : def;
            }

            public uint U(string key, uint def = 0u)
            {
                // Flags are written as unsigned 32-bit numbers; a negative one is its two's complement.
                return Number(Raw(key), out double d) ? unchecked((uint)(long)d) : def;
            }

            public float F(string key, float def = 0f)
            {
                return Number(Raw(key), out double d) ? (float)d : def;
            }

            /// <summary>Vector of two floats ([x, y]); zero when absent.</summary>
            public Vector2 V2(string key)
            {
                var list = Raw(key) as List<object>;
                if (list == null || list.Count < 2) return Vector2.zero;
                return new Vector2(Element(list, 0, 0f), Element(list, 1, 0f));
            }

            /// <summary>Colour of four floats [r, g, b, a] in 0..1 (alpha 1 when only three).</summary>
            public Color C4(string key, Color def)
            {
                object v = Raw(key);
                if (v is List<object> list && list.Count >= 3)
                    return new Color(Element(list, 0, def.r), Element(list, 1, def.g), Element(list, 2, def.b), Element(list, 3, 1f));
                // A packed number is read as an 8-bit colour.
                return Number(v, out double packed) ? Packed(packed) : def;
            }

            /// <summary>Colour of 8-bit channels: a packed ARGB number, or [r, g, b, a] in 0..255.</summary>
            public Color C8(string key, Color def)
            {
                object v = Raw(key);
                if (Number(v, out double packed)) return Packed(packed);
                if (v is List<object> list && list.Count >= 3)
                    return new Color(Element(list, 0, def.r * 255f) / 255f, Element(list, 1, def.g * 255f) / 255f,
                        Element(list, 2, def.b * 255f) / 255f, Element(list, 3, 255f) / 255f);
                return def;
            }

            /// <summary>Per-material records ("mats"), one per material of the piece in chain order.</summary>
            public List<Dictionary<string, object>> Mats()
            {
                if (mats != null) return mats;
                mats = new List<Dictionary<string, object>>();
                if (Raw("mats") is List<object> list)
                    foreach (object m in list)
                        if (m is Dictionary<string, object> rec) mats.Add(rec);
                return mats;
            }

            private object Raw(string key)
            {
                return D != null && key != null && D.TryGetValue(key, out object v) ? v : null;
            }

            private static float Element(List<object> list, int index, float def)
            {
                return index < list.Count && Number(list[index], out double d) ? (float)d : def;
            }

            private static Color Packed(double packed)
            {
                uint argb = unchecked((uint)(long)packed);
                return new Color(((argb >> 16) & 0xFF) / 255f, ((argb >> 8) & 0xFF) / 255f, (argb & 0xFF) / 255f, ((argb >> 24) & 0xFF) / 255f);
            }
        }

        /// <summary>An authored trace point of a piece (weapon tip, image anchor, ...).</summary>
        public sealed class Trace
        {
            public string Name;
            /// <summary>Position in the piece's authored mesh space.</summary>
            public Vector3 Pos;
            public Vector3 Nor = Vector3.up;
            /// <summary>Fixed to the piece root instead of following the skin.</summary>
            public bool Static;
        }

        /// <summary>The effect entry of one piece file.</summary>
        public sealed class Piece
        {
            public int Version;
            public Effect[] Effects = Array.Empty<Effect>();
            /// <summary>Level mask texture per material, in chain order.</summary>
            public string[] Masks = Array.Empty<string>();
            public Dictionary<string, Trace> Traces;
        }

        private static bool tried;
        private static Effect[] defs = Array.Empty<Effect>();
        private static readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, (int slot, Effect[] effects)> skins = new Dictionary<string, (int, Effect[])>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<int, List<Effect>>> skinArrays = new Dictionary<string, Dictionary<int, List<Effect>>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<string, object>> vms = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> consts = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Dictionary<string, object>> effectParams = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static Cubemap cubeMap;
        private static bool cubeMapTried;

        /// <summary>True once the table has been read.</summary>
        public static bool Loaded { get; private set; }

        /// <summary>The entry of a piece file, by its CPS file name (folders and case ignored); null when it has none.</summary>
        public static Piece PieceOf(string cps)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(cps)) return null;
            return pieces.TryGetValue(FileKey(cps), out Piece piece) ? piece : null;
        }

        /// <summary>A single-slot effect skin (.effskin): its slot and effects.</summary>
        public static bool EffSkin(string name, out int slot, out Effect[] effects)
        {
            EnsureLoaded();
            slot = -1;
            effects = null;
            if (string.IsNullOrEmpty(name) || !skins.TryGetValue(FileKey(name), out var skin)) return false;
            slot = skin.slot;
            effects = skin.effects;
            return true;
        }

        /// <summary>A multi-slot effect skin (.effskin_a): effects per slot; null when absent.</summary>
        public static Dictionary<int, List<Effect>> EffSkinArray(string name)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(name)) return null;
            return skinArrays.TryGetValue(FileKey(name), out var all) ? all : null;
        }

        /// <summary>The visual material port of an .fx name; null when it has none.</summary>
        public static Dictionary<string, object> Vm(string fx)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(fx)) return null;
            return vms.TryGetValue(FileKey(fx), out var vm) ? vm : null;
        }

        /// <summary>A named effect constant ("strLEVELUP_EFFECT") of the table's "consts": an effect file; null when absent.</summary>
        internal static string ConstOf(string key)
        {
            EnsureLoaded();
            return key != null && consts.TryGetValue(key, out string v) ? v : null;
        }

        /// <summary>The parameters of an effect prefab (the table's "params", by prefab name); null when it has none.</summary>
        internal static Dictionary<string, object> ParamsOf(string prefab)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(prefab)) return null;
            string stem = Path.GetFileNameWithoutExtension(prefab.Replace('\\', '/'));
            return effectParams.TryGetValue(stem, out var p) ? p : null;
        }

        /// <summary>An effect texture by file name ("Rain.dds"); null when the art is absent.</summary>
        public static Texture2D Texture(string file) => Load(TextureRoot, file);

        /// <summary>A level mask texture by name; null when absent.</summary>
        public static Texture2D Mask(string file) => Load(MaskRoot, file);

        /// <summary>A per-material specular/effect mask by name; null when absent.</summary>
        public static Texture2D SpecMap(string file) => Load(SpecMapRoot, file);

        /// <summary>The shared reflection cube map; null when absent.</summary>
        public static Cubemap CubeMap()
        {
            if (cubeMap == null && !cubeMapTried)
            {
                cubeMap = RanMapBundles.Load<Cubemap>(CubeMapPath);
                // A miss while content still downloads is asked again later.
                cubeMapTried = cubeMap != null || RanMapBundles.ContentReady;
            }
            return cubeMap;
        }

        /// <summary>Forgets the cached textures so the next use loads them again.</summary>
        public static void TrimTextureCache()
        {
            textures.Clear();
            cubeMap = null;
            cubeMapTried = false;
        }

        private static Texture2D Load(string root, string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            string stem = Path.GetFileNameWithoutExtension(file.Replace('\\', '/'));
            if (string.IsNullOrEmpty(stem)) return null;
            string key = root + stem;
            if (textures.TryGetValue(key, out Texture2D cached) && (cached != null || RanMapBundles.ContentReady))
                return cached;
            Texture2D tex = RanMapBundles.Load<Texture2D>(key);
            // Absent art is remembered as null once the content is complete.
            if (tex != null || RanMapBundles.ContentReady) textures[key] = tex;
            return tex;
        }

        /// <summary>File name with folders stripped, lower-cased by the comparer: "a\b\X.cps" gives "X.cps".</summary>
        private static string FileKey(string name)
        {
            return Path.GetFileName(name.Replace('\\', '/'));
        }

        private static void EnsureLoaded()
        {
            if (tried) return;
            tried = true;
            var asset = Resources.Load<TextAsset>(ManifestPath);
            if (asset == null)
            {
                Debug.LogWarning("[CharFX] " + ManifestPath + " is missing - characters wear no effects.");
                return;
            }
            Dictionary<string, object> root;
            try { root = RanJson.Obj(RanJson.Parse(asset.text)); }
            catch (Exception e)
            {
                Debug.LogWarning("[CharFX] " + ManifestPath + " does not parse: " + e.Message);
                return;
            }
            if (root == null) return;

            var defList = RanJson.Arr(Get(root, "defs"));
            if (defList != null)
            {
                defs = new Effect[defList.Count];
                for (int i = 0; i < defList.Count; i++)
                {
                    var d = RanJson.Obj(defList[i]) ?? new Dictionary<string, object>();
                    defs[i] = new Effect { Type = RanJson.I(d, "t", -1), Version = RanJson.I(d, "v", 0), D = d };
                }
            }

            var pieceMap = RanJson.Obj(Get(root, "pieces"));
            if (pieceMap != null)
            {
                foreach (var kv in pieceMap)
                {
                    var p = RanJson.Obj(kv.Value);
                    if (p == null) continue;
                    var piece = new Piece
                    {
                        Version = RanJson.I(p, "v", 0),
                        Effects = Chain(Get(p, "fx"), kv.Key),
                        Masks = Strings(Get(p, "masks")),
                        Traces = Traces(RanJson.Obj(Get(p, "traces"))),
                    };
                    pieces[FileKey(kv.Key)] = piece;
                }
            }

            var skinMap = RanJson.Obj(Get(root, "skins"));
            if (skinMap != null)
            {
                foreach (var kv in skinMap)
                {
                    var s = RanJson.Obj(kv.Value);
                    if (s == null) continue;
                    var slots = RanJson.Obj(Get(s, "slots"));
                    if (slots != null)
                    {
                        // An array skin: effects per slot number.
                        var bySlot = new Dictionary<int, List<Effect>>();
                        foreach (var sk in slots)
                        {
                            if (!int.TryParse(sk.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) continue;
                            bySlot[slot] = new List<Effect>(Chain(sk.Value, kv.Key));
                        }
                        skinArrays[FileKey(kv.Key)] = bySlot;
                    }
                    else
                    {
                        skins[FileKey(kv.Key)] = (RanJson.I(s, "slot", -1), Chain(Get(s, "fx"), kv.Key));
                    }
                }
            }

            var vmMap = RanJson.Obj(Get(root, "vms"));
            if (vmMap != null)
            {
                foreach (var kv in vmMap)
                {
                    var vm = RanJson.Obj(kv.Value);
                    if (vm != null) vms[FileKey(kv.Key)] = vm;
                }
            }

            var constMap = RanJson.Obj(Get(root, "consts"));
            if (constMap != null)
                foreach (var kv in constMap)
                    if (kv.Value is string file) consts[kv.Key] = file;

            var paramMap = RanJson.Obj(Get(root, "params"));
            if (paramMap != null)
            {
                foreach (var kv in paramMap)
                {
                    var prm = RanJson.Obj(kv.Value);
                    if (prm != null) effectParams[Path.GetFileNameWithoutExtension(kv.Key)] = prm;
                }
            }

            Loaded = true;
            Debug.Log($"[CharFX] effect table: {defs.Length} effect(s), {pieces.Count} piece(s), {skins.Count + skinArrays.Count} skin(s), {vms.Count} material port(s)");
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            return d != null && d.TryGetValue(key, out object v) ? v : null;
        }

        /// <summary>Effects named by index into "defs"; an index out of range is reported and skipped.</summary>
        private static Effect[] Chain(object indices, string owner)
        {
            var list = RanJson.Arr(indices);
            if (list == null || list.Count == 0) return Array.Empty<Effect>();
            var chain = new List<Effect>(list.Count);
            foreach (object raw in list)
            {
                int index = raw is IConvertible c ? Convert.ToInt32(c, CultureInfo.InvariantCulture) : -1;
                if (index < 0 || index >= defs.Length)
                {
                    Debug.LogWarning($"[CharFX] {owner}: effect index {index} is not in defs ({defs.Length})");
                    continue;
                }
                chain.Add(defs[index]);
            }
            return chain.ToArray();
        }

        private static string[] Strings(object value)
        {
            var list = RanJson.Arr(value);
            if (list == null) return Array.Empty<string>();
            var result = new string[list.Count];
            for (int i = 0; i < list.Count; i++) result[i] = list[i] as string ?? string.Empty;
            return result;
        }

        private static Dictionary<string, Trace> Traces(Dictionary<string, object> map)
        {
            if (map == null) return null;
            var result = new Dictionary<string, Trace>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in map)
            {
                var t = RanJson.Obj(kv.Value);
                if (t == null) continue;
                var pos = RanJson.Floats(t, "pos", 3, 0f);
                var nor = RanJson.Floats(t, "nor", 3, 0f);
                result[kv.Key] = new Trace
                {
                    Name = kv.Key,
                    Pos = new Vector3(pos[0], pos[1], pos[2]),
                    Nor = nor[0] != 0f || nor[1] != 0f || nor[2] != 0f ? new Vector3(nor[0], nor[1], nor[2]) : Vector3.up,
                    Static = Get(t, "static") is bool b && b,
                };
            }
            return result;
        }

        private static bool Number(object v, out double d)
        {
            switch (v)
            {
                case double x: d = x; return true;
                case float x: d = x; return true;
                case long x: d = x; return true;
                case int x: d = x; return true;
                case bool x: d = x ? 1 : 0; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                case IConvertible c:
                    try { d = c.ToDouble(CultureInfo.InvariantCulture); return true; }
                    catch (Exception) { d = 0; return false; }
                default: d = 0; return false;
            }
        }
    }
}
