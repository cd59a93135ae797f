using System;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The buff box item - used from the bag on one of the listed buffs.
    ///
    /// Client -> Server: box guid, skill main id, skill sub id.
    /// Server -> Client: feedback code, skill main id, skill sub id, number of characters buffed.
    /// </summary>
    public static class RanBuffBoxClient
    {
        public const uint MsgUse = 9936u;

        /// <summary>The buffs a box can be used on, in the order the box shows them.</summary>
        public static readonly (int Main, int Sub)[] Choices =
        {
            (14, 3),
            (14, 8),
            (12, 3),
            (12, 5),
            (13, 3),
            (13, 5),
        };
        public const uint MsgFb  = 9937u;

        /// <summary>The skill level a box is charged at.</summary>
        public const int Level = 9;

        public const int FbOk        = 0;
        public const int FbNoBox     = 1;
        public const int FbBadSkill  = 2;
        public const int FbDead      = 3;
        public const int FbNothing   = 4;
        public const int FbPrison    = 5;

        /// <summary>The skill's name, or its main/sub ids while the name is unknown.</summary>
        public static string SkillName(int mid, int sid)
        {
            var s = RanSkillTable.Get(mid, sid);
            return s != null && !string.IsNullOrEmpty(s.Name) ? s.Name : $"{mid}/{sid}";
        }

        /// <summary>Uses the box on one skill: guid, main id and sub id.</summary>
        public static void SendUse(long boxGuid, int mid, int sid)
        {
            // With no network manager, the use is dropped without any notice.
            if (RanUnityClient.Network.NetworkManager.Instance == null)
                return;
            // Layout: box guid in bytes 0-7, main id in 8-11, sub id in 12-15, each in
            // BitConverter's native byte order.
            byte[] body = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(boxGuid), 0, body, 0,  8);
            Buffer.BlockCopy(BitConverter.GetBytes(mid),     0, body, 8,  4);
            Buffer.BlockCopy(BitConverter.GetBytes(sid),     0, body, 12, 4);
            RanUnityClient.Network.NetworkManager.Instance.SendData(
                RanUnityClient.Network.PacketHandler.CreatePacket(MsgUse, body));
        }

        /// <summary>Raised with the feedback code after every reply.</summary>
        public static event Action<int> Result;

        public static bool Handle(uint type, byte[] p)
        {
            // Returning false leaves other message types to other handlers.
            if (type != MsgFb)
                return false;
            // A short reply is still claimed as handled, but it shows no notice and does not raise
            // Result.
            if (p == null || p.Length < 16)
                return true;
            int code   = BitConverter.ToInt32(p, 0);
            int mid    = BitConverter.ToInt32(p, 4);
            int sid    = BitConverter.ToInt32(p, 8);
            int total  = BitConverter.ToInt32(p, 12);
            // The level shown is always the Level constant, because the reply carries none.
            // Unknown codes fall through to a message that shows the raw code.
            string msg = code switch
            {
                FbOk       => Tr.F("กล่องบัพ: {0} Lv{1} ลงให้ {2} คน", SkillName(mid, sid), Level, total),
                FbNoBox    => Tr.T("ไม่มีกล่องบัพในกระเป๋า"),
                FbBadSkill => Tr.T("กล่องบัพ: เลือกบัพจากรายการเท่านั้น"),
                FbDead     => Tr.T("กล่องบัพ: ตายอยู่ใช้ไม่ได้"),
                FbNothing  => Tr.T("กล่องบัพ: ลงบัพไม่ได้ กล่องยังอยู่"),
                FbPrison   => Tr.T("อยู่ในคุก ใช้ไอเทมไม่ได้"),
                _          => Tr.F("กล่องบัพ: ใช้ไม่ได้ (รหัส {0})", code),
            };
            RanHudMobile.Instance?.ShowNotice(msg);
            // Failure codes are raised too, after the notice has been shown.
            Result?.Invoke(code);
            return true;
        }
    }
}
