// Stand-in for the Unity engine (not the engine): the host API (Boot, Frame, Reset) and the scene, lifecycle, coroutine and destroy machinery behind it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        private const BindingFlags InstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly List<GameObject> s_All = new List<GameObject>();
        private static readonly List<Transform> s_Roots = new List<Transform>();
        private static readonly List<Behaviour> s_Scripts = new List<Behaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_PendingDestroy = new List<(Object, float)>();
        private static readonly List<(MonoBehaviour owner, string method, float due)> s_Invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<Type, ScriptMethods> s_Methods = new Dictionary<Type, ScriptMethods>();
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_LastFrameClock;
        private static double s_Skew;
        private static bool s_ScriptsDirty;
        private static List<Behaviour> s_Ordered = new List<Behaviour>();

        /// <summary>True once Application.Quit (or Engine.Quit) was called: the host stops running frames.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>The scene's root objects, in creation order (DontDestroyOnLoad ones included).</summary>
        public static IEnumerable<GameObject> RootObjects => s_Roots.Where(t => !t.m_Destroyed).Select(t => t.m_GameObject).ToList();

        internal static IEnumerable<GameObject> AllObjects => s_All.Where(g => !g.m_Destroyed).ToList();

        internal static double RealTime => s_Clock.Elapsed.TotalSeconds + s_Skew;

        // Hooks the other areas of the stand-in may implement in their own files.
        static partial void UiBeforeFrame();
        static partial void UiEndOfFrame();
        static partial void UiReset();

        /// <summary>Runs every static [RuntimeInitializeOnLoadMethod] of the assemblies: the early load types, BeforeSceneLoad, then AfterSceneLoad.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            DrainMainThread();
            var found = new List<(MethodInfo m, RuntimeInitializeLoadType t)>();
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // The engine leaves the order within one load type open; here it is by type name, so it's the same on every run.
                foreach (Type type in types.OrderBy(t => t.FullName, StringComparer.Ordinal))
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) found.Add((m, attr.loadType));
                    }
            }
            RuntimeInitializeLoadType[] order =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad
            };
            foreach (RuntimeInitializeLoadType lt in order)
                foreach (var f in found) if (f.t == lt) Call(f.m, null, null);
            // AfterSceneLoad methods run right after BeforeSceneLoad, with no scene load in
            // between, whereas Unity first loads the first scene and wakes its objects.
            foreach (var f in found) if (f.t == RuntimeInitializeLoadType.AfterSceneLoad) Call(f.m, null, null);
        }

        /// <summary>Runs one frame, advancing Time by the real time since the last frame (capped at Time.maximumDeltaTime).</summary>
        public static void Frame()
        {
            double now = s_Clock.Elapsed.TotalSeconds;
            float dt = s_LastFrameClock == 0 ? 1f / 60f : (float)(now - s_LastFrameClock);
            s_LastFrameClock = now;
            RunFrame(Math.Min(dt, Time.maximumDeltaTime));
        }

        /// <summary>Runs one frame that advances Time by exactly deltaSeconds (tests).</summary>
        public static void Frame(float deltaSeconds)
        {
            double now = s_Clock.Elapsed.TotalSeconds;
            double real = now - s_LastFrameClock;
            // When the forced step is longer than the real time since the last frame, the gap goes
            // into s_Skew so that RealTime keeps pace with game time: 0.5 s forced after 0.01 s of
            // real time adds 0.49 s, and a shorter step adds nothing.
            if (deltaSeconds > real) s_Skew += deltaSeconds - real;
            s_LastFrameClock = now;
            RunFrame(deltaSeconds);
        }

        /// <summary>Sends OnApplicationQuit to every script, raises Application.quitting, and sets QuitRequested.</summary>
        public static void Quit()
        {
            foreach (Behaviour b in AllBehaviours()) Call(Methods(b.GetType()).OnApplicationQuit, b, null);
            Application.RaiseQuitting();
            QuitRequested = true;
        }

        /// <summary>Destroys every object and clears the engine's static state (tests that boot more than once).</summary>
        public static void Reset()
        {
            foreach (Transform root in s_Roots.ToList()) if (!root.m_Destroyed) DestroyNow(root.m_GameObject);
            s_All.Clear();
            s_Roots.Clear();
            s_Scripts.Clear();
            s_Ordered = new List<Behaviour>();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            s_Invokes.Clear();
            s_LastFrameClock = 0;
            QuitRequested = false;
            Time.ResetState();
            PlayerPrefs.ResetState();
            Resources.ResetState();
            Application.ResetState();
            UiReset();
        }

        private static void RunFrame(float dt)
        {
            Time.Advance(dt);
            UiBeforeFrame();

            List<Behaviour> scripts = OrderedScripts();
            foreach (Behaviour b in scripts)
                if (!b.m_Started && b.m_EnabledState && !b.m_Destroyed)
                {
                    b.m_Started = true;
                    Call(Methods(b.GetType()).Start, b, null);
                }

            // FixedUpdate, and the WaitForFixedUpdate coroutines after it, run exactly once per
            // frame whatever the delta, whereas Unity runs them zero or more times per frame on
            // its fixed time step.
            foreach (Behaviour b in scripts) if (b.m_EnabledState && !b.m_Destroyed && b.m_Started) Call(Methods(b.GetType()).FixedUpdate, b, null);
            StepCoroutines(c => c.m_Wait is WaitForFixedUpdate);
            foreach (Behaviour b in scripts) if (b.m_EnabledState && !b.m_Destroyed && b.m_Started) Call(Methods(b.GetType()).Update, b, null);
            RunInvokes();
            DrainMainThread();
            StepCoroutines(Ready);
            foreach (Behaviour b in scripts) if (b.m_EnabledState && !b.m_Destroyed && b.m_Started) Call(Methods(b.GetType()).LateUpdate, b, null);
            StepCoroutines(c => c.m_Wait is WaitForEndOfFrame);
            UiEndOfFrame();
            ProcessDestroys();
        }

        // ---- registry ----

        internal static void Register(GameObject go)
        {
            s_All.Add(go);
            s_Roots.Add(go.m_Transform);
        }

        internal static List<Transform> Siblings(Transform t) => t.m_Parent != null ? t.m_Parent.m_Children : s_Roots;

        internal static void Detach(Transform t) => Siblings(t).Remove(t);

        internal static void Attach(Transform t, int index)
        {
            List<Transform> list = Siblings(t);
            if (index < 0 || index > list.Count) list.Add(t); else list.Insert(index, t);
        }

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) list.Add(g);
                else foreach (Component c in go.m_Components) if (c is T t) list.Add(t);
            }
            return list;
        }

        internal static T FindFirst<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) return g;
                foreach (Component c in go.m_Components) if (c is T t) return t;
            }
            return null;
        }

        internal static GameObject FindGameObject(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rootOnly = name[0] == '/';
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (GameObject go in s_All)
            {
                if (go.m_Destroyed || go.name != first || (rootOnly && go.m_Transform.m_Parent != null) || !go.activeInHierarchy) continue;
                if (slash < 0) return go;
                Transform t = go.m_Transform.Find(path.Substring(slash + 1));
                if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }

        // ---- components and the lifecycle ----

        internal static Component CreateComponent(GameObject go, Type type)
        {
            GameObject saved = Component.s_Owner;
            Component.s_Owner = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.s_Owner = saved; }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is Behaviour b && Methods(type).HasFrameMethods)
            {
                s_Scripts.Add(b);
                s_ScriptsDirty = true;
            }
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: " + (type?.FullName ?? "null") + " is not a component type");
                return null;
            }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return go.m_Transform as RectTransform ?? ReplaceTransform(go);
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
            {
                Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because it already has one");
                return null;
            }
            Component c;
            try { c = CreateComponent(go, type); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            if (c is Behaviour b && go.activeInHierarchy)
            {
                Awake(b);
                if (b.m_Enabled && go.activeInHierarchy && !b.m_Destroyed) Enable(b);
            }
            return c;
        }

        private static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            var rt = (RectTransform)CreateComponent(go, typeof(RectTransform));
            go.m_Components.Remove(rt);
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            rt.m_Parent = old.m_Parent;
            List<Transform> siblings = Siblings(old);
            siblings[siblings.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            rt.localPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            return rt;
        }

        private static void Awake(Behaviour b)
        {
            b.m_Awoken = true;
            Call(Methods(b.GetType()).Awake, b, null);
        }

        private static void Enable(Behaviour b)
        {
            if (b.m_EnabledState) return;
            b.m_EnabledState = true;
            Call(Methods(b.GetType()).OnEnable, b, null);
        }

        private static void Disable(Behaviour b)
        {
            if (!b.m_EnabledState) return;
            b.m_EnabledState = false;
            Call(Methods(b.GetType()).OnDisable, b, null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (!b.m_Enabled) Disable(b);
            else
            {
                if (!b.m_Awoken) Awake(b);
                Enable(b);
            }
        }

        private static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            var stack = new Stack<Transform>();
            stack.Push(root.m_Transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                list.Add(t.m_GameObject);
                for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
            }
            return list;
        }

        /// <summary>The object's activeInHierarchy changed: Awake/OnEnable or OnDisable down its tree.</summary>
        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            foreach (GameObject go in Subtree(root))
            {
                if (nowActive)
                {
                    foreach (Component c in go.m_Components.ToArray())
                    {
                        if (!(c is Behaviour b) || b.m_Destroyed || !go.activeInHierarchy) continue;
                        if (!b.m_Awoken) Awake(b);
                        if (b.m_Enabled && !b.m_Destroyed && go.activeInHierarchy) Enable(b);
                    }
                }
                else
                {
                    foreach (Component c in go.m_Components.ToArray())
                        if (c is Behaviour b && b.m_EnabledState && !go.activeInHierarchy)
                        {
                            Disable(b);
                            if (b is MonoBehaviour mb) StopCoroutines(mb, x => true);
                        }
                }
            }
        }

        private static IEnumerable<Behaviour> AllBehaviours()
        {
            foreach (GameObject go in s_All.ToArray())
                if (!go.m_Destroyed)
                    foreach (Component c in go.m_Components.ToArray())
                        if (c is Behaviour b && !b.m_Destroyed) yield return b;
        }

        private static List<Behaviour> OrderedScripts()
        {
            if (s_ScriptsDirty)
            {
                s_Scripts.RemoveAll(b => b.m_Destroyed);
                // OrderBy is a stable sort, so scripts with the same execution order keep the
                // order they were added in; Unity leaves that order undefined.
                s_Ordered = s_Scripts.OrderBy(b => Methods(b.GetType()).Order).ToList();
                s_ScriptsDirty = false;
            }
            return s_Ordered;
        }

        // ---- reflection ----

        private sealed class ScriptMethods
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public MethodInfo OnApplicationQuit;
            public int Order;
            public bool HasFrameMethods => Start != null || Update != null || LateUpdate != null || FixedUpdate != null;
        }

        private static ScriptMethods Methods(Type type)
        {
            if (s_Methods.TryGetValue(type, out ScriptMethods m)) return m;
            m = new ScriptMethods
            {
                Awake = FindMethod(type, "Awake", 0), OnEnable = FindMethod(type, "OnEnable", 0), Start = FindMethod(type, "Start", 0),
                Update = FindMethod(type, "Update", 0), LateUpdate = FindMethod(type, "LateUpdate", 0), FixedUpdate = FindMethod(type, "FixedUpdate", 0),
                OnDisable = FindMethod(type, "OnDisable", 0), OnDestroy = FindMethod(type, "OnDestroy", 0),
                OnApplicationQuit = FindMethod(type, "OnApplicationQuit", 0),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            s_Methods[type] = m;
            return m;
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount = -1)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (MethodInfo mi in t.GetMethods(InstanceAll | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.ContainsGenericParameters && (parameterCount < 0 || mi.GetParameters().Length == parameterCount))
                        return mi;
            return null;
        }

        /// <summary>Calls a parameterless instance method by name if the object has one (ScriptableObject messages).</summary>
        internal static void InvokeMessage(object target, string name) => Call(FindMethod(target.GetType(), name, 0), target, null);

        private static void Call(MethodInfo m, object target, object[] args)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
                // Any message that returns an IEnumerator is run as a coroutine, Start and Update
                // alike, whereas Unity allows this only for some messages, such as Start and not
                // Update.
                if (r is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
        }

        // ---- coroutines and Invoke ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null");
                return null;
            }
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (c.m_Owner == (object)owner && !c.m_Done && match(c)) c.m_Done = true;
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        private static void Step(Coroutine co)
        {
            co.m_LastStepFrame = Time.frameCount;
            co.m_Wait = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    co.m_Done = true;
                    break;
                }
                if (co.m_Done) break;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Wait = y;
                if (y is WaitForSeconds w) co.m_WaitUntilTime = Time.time + w.m_Seconds;
                return;
            }
            s_Coroutines.Remove(co);
        }

        private static bool Ready(Coroutine c)
        {
            if (c.m_LastStepFrame >= Time.frameCount) return false;
            switch (c.m_Wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= c.m_WaitUntilTime;
                case WaitForEndOfFrame _: return false;
                case WaitForFixedUpdate _: return false;
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.m_Done;
                default: return true;
            }
        }

        private static void StepCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done || c.m_Owner.m_Destroyed) continue;
                bool go;
                try { go = ready(c); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    c.m_Done = true;
                    continue;
                }
                if (go) Step(c);
            }
            s_Coroutines.RemoveAll(c => c.m_Done || c.m_Owner.m_Destroyed);
        }

        internal static void ScheduleInvoke(MonoBehaviour owner, string method, float delay) => s_Invokes.Add((owner, method, Time.time + delay));

        internal static void CancelInvokes(MonoBehaviour owner, string method)
            => s_Invokes.RemoveAll(i => i.owner == (object)owner && (method == null || i.method == method));

        private static void RunInvokes()
        {
            foreach (var inv in s_Invokes.ToArray())
            {
                if (inv.due > Time.time || !s_Invokes.Remove(inv)) continue;
                if (inv.owner.m_Destroyed || !inv.owner.m_GameObject.activeInHierarchy) continue;
                Call(FindMethod(inv.owner.GetType(), inv.method, 0), inv.owner, null);
            }
        }

        // ---- destroy ----

        internal static void RequestDestroy(Object obj, float delay)
        {
            if (obj is GameObject go) go.m_DestroyRequested = true;
            s_PendingDestroy.Add((obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }

        private static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_PendingDestroy.Where(p => p.due <= Time.time).ToList();
                if (due.Count == 0) break;
                s_PendingDestroy.RemoveAll(p => p.due <= Time.time);
                foreach (var p in due) if (!p.obj.m_Destroyed) DestroyNow(p.obj);
            }
            s_All.RemoveAll(g => g.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    List<GameObject> tree = Subtree(go);
                    foreach (GameObject g in tree)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is Behaviour b) Disable(b);
                    foreach (GameObject g in tree)
                        foreach (Component c in g.m_Components.ToArray())
                            if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) Call(Methods(b.GetType()).OnDestroy, b, null);
                    foreach (GameObject g in tree)
                    {
                        foreach (Component c in g.m_Components) Forget(c);
                        g.m_Destroyed = true;
                    }
                    Detach(go.m_Transform);
                    s_ScriptsDirty = true;
                    break;
                case Transform t:
                    if (!t.m_GameObject.m_Destroyed) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component comp:
                    if (comp is Behaviour beh)
                    {
                        Disable(beh);
                        if (beh.m_Awoken) Call(Methods(beh.GetType()).OnDestroy, beh, null);
                    }
                    comp.m_GameObject?.m_Components.Remove(comp);
                    Forget(comp);
                    s_ScriptsDirty = true;
                    break;
                default:
                    InvokeMessage(obj, "OnDestroy");
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void Forget(Component c)
        {
            c.m_Destroyed = true;
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, x => true);
                CancelInvokes(mb, null);
            }
        }

        // ---- Instantiate ----

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null) return (T)original.CloneAsset();

            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);

            // With no parent, or in world space, the clone takes the original's world pose; else its local one.
            Transform ct = copy.m_Transform;
            if (parent != null)
            {
                Detach(ct);
                ct.m_Parent = parent;
                Attach(ct, -1);
            }
            if (parent == null || worldPositionStays)
            {
                ct.position = source.m_Transform.position;
                ct.rotation = source.m_Transform.rotation;
            }
            if (position.HasValue) ct.position = position.Value;
            if (rotation.HasValue) ct.rotation = rotation.Value;
            if (copy.activeInHierarchy) ActivationChanged(copy, true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name);
            map[src] = dst;
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.tag = src.tag;
            dst.layer = src.layer;
            if (src.m_Transform is RectTransform srt) ReplaceTransform(dst).CopyRect(srt);
            dst.m_Transform.m_LocalPosition = src.m_Transform.m_LocalPosition;
            dst.m_Transform.m_LocalRotation = src.m_Transform.m_LocalRotation;
            dst.m_Transform.m_LocalScale = src.m_Transform.m_LocalScale;
            map[src.m_Transform] = dst.m_Transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform) continue;
                Component n = CreateComponent(dst, c.GetType());
                if (c is Behaviour b) ((Behaviour)n).m_Enabled = b.m_Enabled;
                map[c] = n;
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                GameObject cc = CloneTree(child.m_GameObject, map);
                Detach(cc.m_Transform);
                cc.m_Transform.m_Parent = dst.m_Transform;
                dst.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return dst;
        }

        private static readonly HashSet<Type> CoreTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform)
        };

        /// <summary>
        /// Copies what the engine would serialize: for scripts, public and [SerializeField] fields of serializable
        /// types; for the stand-in's own components, every field of such a type. References into the copied tree
        /// point at the copies; arrays, lists and [Serializable] class values are copied.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object) && !CoreTypes.Contains(t); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(InstanceAll | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || !Serializable(f.FieldType)) continue;
                    if (!engineType && !f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map, depth));
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            // Any non-generic struct counts as serializable and is copied whole, private fields
            // included, whereas Unity copies only its own structs and [Serializable] ones, field
            // by field.
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && !t.IsGenericType) || (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t));
        }

        private static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null field stays null in the copy, whereas Unity's serializer gives a null
                // field of a [Serializable] class type a new instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map, depth), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map, depth));
                    return copy;
                default:
                    // Past eight nested levels a class value is no longer copied, so the clone and
                    // the original share it; Unity never shares such values between a copy and its
                    // original.
                    if (v.GetType().IsValueType || depth >= 8) return v;
                    object clone = v.GetType().GetConstructor(InstanceAll, System.Type.EmptyTypes) != null
                        ? Activator.CreateInstance(v.GetType(), true)
                        : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(v.GetType());
                    CopyFields(v, clone, map, depth + 1);
                    return clone;
            }
        }
    }
}
