// Stand-in for the Unity engine (not the engine): assets kept as JSON with a "$type" (ScriptableObjects, and GameObject templates in place of prefabs), which Resources.Load reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// A .json under Resources whose top-level object has a "$type" is an asset, not a TextAsset:
    /// - "$type": "UnityEngine.GameObject" with "root": {"name", "position", "rotation", "scale", "children": [...]}
    ///   is a prefab: a template hierarchy outside the scene (never active in it) that Instantiate copies into the scene;
    /// - any other "$type" is the full name of a ScriptableObject class: an instance whose public and [SerializeField]
    ///   fields are filled as JsonUtility does (references to meshes, materials and other assets stay null).
    /// Each file is made once and the same asset is given for every Load of it, whatever type is asked for.
    /// </summary>
    public static partial class Resources
    {
        private static readonly byte[] TypeKey = Encoding.UTF8.GetBytes("\"$type\"");
        private static readonly Dictionary<string, Object> s_JsonAssets = new Dictionary<string, Object>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_PlainJson = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True when the file is a typed asset; asset is then the asset, or null when it can't be made.</summary>
        private static bool JsonAsset(string file, out Object asset)
        {
            asset = null;
            if (s_PlainJson.Contains(file)) return false;
            if (s_JsonAssets.TryGetValue(file, out Object cached) && cached)
            {
                asset = cached;
                return true;
            }
            byte[] bytes = File.ReadAllBytes(file);
            if (bytes.AsSpan().IndexOf(TypeKey) < 0)
            {
                s_PlainJson.Add(file);
                return false;
            }
            JsonDocument doc;
            try { doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException)
            {
                s_PlainJson.Add(file);
                return false;
            }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("$type", out JsonElement typeName) || typeName.ValueKind != JsonValueKind.String)
                {
                    s_PlainJson.Add(file);
                    return false;
                }
                string name = Path.GetFileNameWithoutExtension(file);
                asset = typeName.GetString() == "UnityEngine.GameObject" ? MakeTemplate(root, name) : MakeScriptableObject(root, typeName.GetString(), name);
            }
            if (asset != null) s_JsonAssets[file] = asset;
            return true;
        }

        private static Object MakeTemplate(JsonElement root, string name)
        {
            if (!root.TryGetProperty("root", out JsonElement node) || node.ValueKind != JsonValueKind.Object)
            {
                Debug.LogWarning("Resources: the prefab '" + name + "' has no root object");
                return null;
            }
            GameObject go = MakeNode(node, null);
            go.name = name;
            return go;
        }

        private static GameObject MakeNode(JsonElement node, Transform parent)
        {
            string name = node.TryGetProperty("name", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "GameObject";
            var go = new GameObject(name, true);
            Transform t = go.m_Transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (node.TryGetProperty("position", out JsonElement p)) t.m_LocalPosition = JsonUtility.Read(p, Vector3.zero);
            if (node.TryGetProperty("rotation", out JsonElement r)) t.localRotation = JsonUtility.Read(r, Quaternion.identity);
            if (node.TryGetProperty("scale", out JsonElement s)) t.m_LocalScale = JsonUtility.Read(s, Vector3.one);
            if (node.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
                foreach (JsonElement child in children.EnumerateArray())
                    if (child.ValueKind == JsonValueKind.Object) MakeNode(child, t);
            return go;
        }

        private static Object MakeScriptableObject(JsonElement root, string typeName, string name)
        {
            Type type = FindType(typeName);
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogWarning("Resources: '" + name + "' is of type " + typeName + ", which is not a ScriptableObject class of the loaded assemblies");
                return null;
            }
            return ScriptableObject.CreateLoaded(type, name, so => JsonUtility.Overwrite(root, so));
        }

        private static Type FindType(string fullName)
        {
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        private static void ForgetJsonAsset(Object asset)
        {
            foreach (var pair in new List<KeyValuePair<string, Object>>(s_JsonAssets))
                if (ReferenceEquals(pair.Value, asset)) s_JsonAssets.Remove(pair.Key);
        }

        private static void ResetJsonAssets()
        {
            s_JsonAssets.Clear();
            s_PlainJson.Clear();
        }
    }

    public partial class ScriptableObject
    {
        /// <summary>A loaded asset: its fields are filled before Awake and OnEnable run, as the engine does on load.</summary>
        internal static ScriptableObject CreateLoaded(Type type, string name, Action<ScriptableObject> fill)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = name;
            fill(so);
            StandIn.Engine.InvokeMessage(so, "Awake");
            StandIn.Engine.InvokeMessage(so, "OnEnable");
            return so;
        }
    }
}
