using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Tells the server whether this client wants offensive chat hidden.
    ///
    /// Only sent when the setting differs from what was last sent, and always again after
    /// a (re)join.
    /// </summary>
    public static class RanBadWordClient
    {
        /// <summary>
        /// Sends the current setting. Called once when the world becomes ready.
        /// </summary>
        public static void OnJoin()
        {
            // -1 is neither 0 nor 1, so the Push below always sends.
            sent = -1;  // a new connection has to be told again
            Push();
        }

        public static void Push()
        {
            int wanted = RanGameOptions.HideBadWords ? 1 : 0;
            // sent changes only after SendData returns, so a skipped or failed send is tried again
            // on the next Push.
            if (wanted == sent) return;
            try
            {
                var net = NetworkManager.Instance;
                if (net == null || !net.IsConnected) return;
                // The payload is one byte: 1 to hide and 0 to show.
                net.SendData(PacketHandler.CreatePacket(9738, new byte[] { (byte)wanted }));
                sent = wanted;
            }
            catch (Exception)
            {
                // Never let this abort a menu.
            }
        }

        static int sent = -1;
    }
}
