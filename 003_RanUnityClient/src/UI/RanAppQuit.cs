using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>Ends the app from a button of the client's own screens.</summary>
    public static class RanAppQuit
    {
        public static void Quit()
        {
            Debug.Log("[App] quit requested");
            Application.Quit();
        }
    }
}
