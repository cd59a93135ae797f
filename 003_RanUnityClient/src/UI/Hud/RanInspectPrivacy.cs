using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Whether other players who inspect this character see its items' option values, or only
    /// what it wears. Kept in PlayerPrefs and told to the server as NET_MSG_REFER_CHAR_PUBLIC
    /// { byte allow } when the HUD comes up and whenever it changes. The server's
    /// NET_MSG_REFER_CHAR_FB { int result } answers an inspect request: 0 shown, 1 the target
    /// shows only its look, 2 the target is not here.
    /// </summary>
    public static class RanInspectPrivacy
    {
        private const string PrefKey = "Ran_InspectPublic";

        public static bool AllowInspect
        {
            get => PlayerPrefs.GetInt(PrefKey, 1) != 0;
            set
            {
                if (AllowInspect == value) return;
                PlayerPrefs.SetInt(PrefKey, value ? 1 : 0);
                PlayerPrefs.Save();
                SendToServer();
            }
        }

        public static void SendToServer()
        {
            var net = NetworkManager.Instance;
            if (net == null || !net.IsConnected) return;
            RanWire.Send(NetMsgType.NET_MSG_REFER_CHAR_PUBLIC, new[] { (byte)(AllowInspect ? 1 : 0) });
        }

        public static void HandleReferCharFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string line = result switch
            {
                0 => null,
                1 => Tr.T("ผู้เล่นนี้ปิดการดูค่าไอเทม - เห็นได้แค่ชุดที่ใส่"),
                _ => Tr.T("ไม่พบผู้เล่นนี้ในบริเวณ"),
            };
            if (line != null) RanHudMobile.Instance?.ShowNotice(line);
        }
    }
}
