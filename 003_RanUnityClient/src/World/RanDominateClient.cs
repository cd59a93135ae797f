using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Domination (a skill that takes control of another body for a while). As the controller
    /// the player orders where the dominated target walks; as the dominated one, the character
    /// walks where the server's move orders say. Ends when the time runs out, the server says so
    /// or the other side leaves.
    /// </summary>
    public static class RanDominateClient
    {
        public const byte RoleNone = 0;
        public const byte RoleController = 1;
        public const byte RoleDominated = 2;

        public static byte Role { get; private set; }
        /// <summary>The other side: crow kind (0 player, 2 mob) and id.</summary>
        public static int OtherCrow { get; private set; }
        public static int OtherId { get; private set; }
        private static float endsAt;

        public static bool Active => Role != RoleNone && Time.realtimeSinceStartup < endsAt;

        public static float SecondsLeft => Mathf.Max(0f, endsAt - Time.realtimeSinceStartup);

        public static event Action Changed;

        private static PacketHandler hooked;

        public static void EnsureListening()
        {
            PacketHandler h = PacketHandler.Instance;
            if (h == null || ReferenceEquals(h, hooked)) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        /// <summary>The controller orders the target to a ground point.</summary>
        public static void SendMove(Vector3 to)
        {
            if (!Active || Role != RoleController || NetworkManager.Instance == null) return;
            var body = new byte[12];
            BitConverter.GetBytes(to.x).CopyTo(body, 0);
            BitConverter.GetBytes(to.y).CopyTo(body, 4);
            BitConverter.GetBytes(to.z).CopyTo(body, 8);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_DOMINATE_MOVE_REQ, body));
        }

        /// <summary>A body left the world (crow 0 player, 2 mob): a domination that involved it ends.</summary>
        public static void OnTargetGone(int crow, int id)
        {
            EnsureListening();
            if (Role == RoleNone || crow != OtherCrow || id != OtherId) return;
            End();
        }

        private static void OnPacket(uint msgType, byte[] payload) { Handle(msgType, payload); }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_DOMINATE_BEGIN:
                    // [role u8][other crow u8][other id i32][seconds f32]
                    if (p == null || p.Length < 10) return true;
                    Role = p[0];
                    OtherCrow = p[1];
                    OtherId = BitConverter.ToInt32(p, 2);
                    endsAt = Time.realtimeSinceStartup + BitConverter.ToSingle(p, 6);
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Role == RoleController
                        ? Tr.T("ควบคุมเป้าหมายได้แล้ว - แตะพื้นเพื่อสั่งเดิน")
                        : Tr.T("คุณถูกควบคุม!"));
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_DOMINATE_FB:
                    // [result u8]: 0 accepted, 1 ended, 2 too far
                    if (p == null || p.Length < 1) return true;
                    if (p[0] == 1) End();
                    else if (p[0] == 2) RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("ไกลเกินไป"));
                    return true;
                case NetMsgType.NET_MSG_DOMINATE_MOVE_ORDER:
                    // [x f32][y f32][z f32]: where the dominated character walks
                    if (p == null || p.Length < 12 || Role != RoleDominated) return true;
                    PlayerMovement.LocalPlayer?.WalkTo(new Vector3(BitConverter.ToSingle(p, 0),
                        BitConverter.ToSingle(p, 4), BitConverter.ToSingle(p, 8)));
                    return true;
                default:
                    return false;
            }
        }

        private static void End()
        {
            Role = RoleNone;
            OtherCrow = 0;
            OtherId = 0;
            endsAt = 0f;
            Changed?.Invoke();
        }
    }
}
