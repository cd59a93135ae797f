using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// A PvE dungeon run: its stages (start, live state, the portal to the next, the result) and
    /// the request to leave. <see cref="InRun"/> holds from the first stage start to the end.
    /// </summary>
    public static class RanPveClient
    {
        public static bool InRun { get; private set; }
        public static int Stage { get; private set; }
        public static int StageCount { get; private set; }
        public static int MobsLeft { get; private set; }
        public static bool PortalOpen { get; private set; }
        public static event Action Changed;

        public static void OnWorldAttached()
        {
            // A run lives on its own map; a new world re-asks whether one is still going.
            InRun = false;
            PortalOpen = false;
            RanWire.Send(NetMsgType.NET_MSG_PVE_INFO_REQ, Array.Empty<byte>());
        }

        public static void RequestExit()
        {
            RanWire.Send(NetMsgType.NET_MSG_PVE_EXIT_REQ, Array.Empty<byte>());
        }

        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PVE_STAGE_START:
                    // [stage i32][stages i32][seconds f32]
                    if (p == null || p.Length < 12) return true;
                    InRun = true;
                    PortalOpen = false;
                    Stage = BitConverter.ToInt32(p, 0);
                    StageCount = BitConverter.ToInt32(p, 4);
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("ด่านที่ {0}/{1}", Stage, StageCount));
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_PVE_STAGE_STATE:
                    // [mobs left i32][seconds f32]
                    if (p == null || p.Length < 8) return true;
                    MobsLeft = BitConverter.ToInt32(p, 0);
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_PVE_PORTAL_OPEN:
                    PortalOpen = true;
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("ประตูสู่ด่านถัดไปเปิดแล้ว"));
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_PVE_STAGE_RESULT:
                    // [cleared u8][last u8]
                    if (p == null || p.Length < 2) return true;
                    bool cleared = p[0] != 0, last = p[1] != 0;
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(cleared
                        ? (last ? Tr.T("ผ่านดันเจี้ยนแล้ว!") : Tr.T("ผ่านด่านแล้ว"))
                        : Tr.T("ภารกิจล้มเหลว"));
                    if (last || !cleared) InRun = false;
                    Changed?.Invoke();
                    return true;
                case NetMsgType.NET_MSG_PVE_INFO:
                    // [in run u8][stage i32][stages i32]
                    if (p == null || p.Length < 9) return true;
                    InRun = p[0] != 0;
                    Stage = BitConverter.ToInt32(p, 1);
                    StageCount = BitConverter.ToInt32(p, 5);
                    Changed?.Invoke();
                    return true;
                default:
                    return false;
            }
        }
    }
}
