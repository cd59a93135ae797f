// Stand-in for the Unity engine (not the engine): the immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin) as plain no-ops: nothing is drawn.
namespace UnityEngine
{
    public partial class GUIStyle { }

    public sealed partial class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public partial class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
    }

    public partial class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Label(string text) { }
        public static void Space(float pixels) { }
        public static string TextField(string text) => text;
        public static bool Button(string text) => false;
    }
}
