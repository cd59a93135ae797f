// Stand-in for the game server (not the real server): gestures from the HUD's gesture window, shown to the players around.
namespace GameServer
{
    public static partial class Msg
    {
        public const uint GestureReq = 9320;
        public const uint GestureBrd = 9321;
    }

    public sealed partial class Server
    {
        /// <summary>The gesture window's tiles are numbered 1 to 12.</summary>
        private const int GestureCount = 12;

        /// <summary>
        /// GESTURE_REQ: int gesture -> GESTURE_BRD (int cha num, int gesture) to the others on the
        /// map; the sender plays it already. A character that is down, or a number outside the
        /// window's tiles, shows nothing.
        /// </summary>
        [Packet(Msg.GestureReq)]
        private void OnGestureReq(Session s, PacketReader r)
        {
            int gesture = r.I32();
            Character c = s.InWorld;
            if (c == null || !r.Ok || c.Down || gesture < 1 || gesture > GestureCount) return;
            Log(s, $"{c.Name} gestures {gesture}");
            SendToMap(s, Msg.GestureBrd, new PacketWriter().I32(c.ChaNum).I32(gesture), false);
        }
    }
}
