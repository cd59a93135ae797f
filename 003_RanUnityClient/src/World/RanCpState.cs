using System;

namespace RanUnityClient.World
{
    /// <summary>
    /// Mirrors the club-union CP the server counts; nothing is counted locally.
    /// </summary>
    public static class RanCpState
    {
        public static event Action Changed;

        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != (uint)Network.NetMsgType.NET_MSG_CP_UPDATE) return false;
            // A short payload is still claimed as handled, and the CP keeps its last value.
            if (p == null || p.Length < 8) return true;
            // Both Int32 values are passed on as received.
            Network.GameSession.SetCp(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
            Changed?.Invoke();
            return true;
        }
    }
}
