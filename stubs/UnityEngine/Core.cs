// Stand-in for the Unity engine (not the engine): the object model that the client's scripts call.
// Every class here is partial, so each area of the stand-in adds its members in a file of its own.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object { }
    public sealed partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class ScriptableObject : Object { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>
    /// What the host (stubs/Player, or a test) calls to drive the stand-in engine:
    /// Boot runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies
    /// (BeforeSceneLoad ones, then AfterSceneLoad ones); Frame runs one frame
    /// (Start of new scripts, Update, coroutines, LateUpdate, then the end-of-frame destroys);
    /// QuitRequested tells the host to stop; RootObjects lists the scene's roots.
    /// PressKey holds a key down for the next frame. Reset drops every object (tests).
    /// The members are in Core/Engine.cs (and the UI area's files).
    /// </summary>
    public static partial class Engine
    {
    }
}
