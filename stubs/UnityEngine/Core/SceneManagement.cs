// Stand-in for the Unity engine (not the engine): the UnityEngine.SceneManagement namespace; the stand-in holds one scene and nothing calls into it.
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
