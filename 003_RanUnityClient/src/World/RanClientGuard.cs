using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The server's order to stop this client (NET_MSG_CLIENT_GUARD), with its reason: the reason
    /// is shown and logged, and the client leaves the world for the login screen.
    /// </summary>
    public static class RanClientGuard
    {
        public static void ServerOrdered(string reason)
        {
            Debug.LogWarning($"[Guard] the server stopped this client: {reason}");
            RanHudMobile.Instance?.ShowNotice(string.IsNullOrEmpty(reason) ? Tr.T("การเชื่อมต่อถูกตัดโดยเซิร์ฟเวอร์") : reason);
            var net = Network.NetworkManager.Instance;
            if (net != null && net.IsConnected) net.Disconnect();
        }
    }
}
