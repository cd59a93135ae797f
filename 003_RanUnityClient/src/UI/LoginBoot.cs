using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The start of the client: the first scene is empty, so once it has loaded the login
    /// screen is built from code. NetworkRuntimeBootstrapper's AfterSceneLoad method
    /// (RanUnityClient.Network, sorted before RanUnityClient.UI) has made the network
    /// objects by then.
    /// </summary>
    public static class LoginBoot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void BuildLoginScreen()
        {
            LoginSceneBuilder.BuildLoginUI(false);
        }
    }
}
