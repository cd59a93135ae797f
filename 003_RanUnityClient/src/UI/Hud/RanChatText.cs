/*
 * Maps each chat channel to its short label through Tr.T, and builds the whisper label on top of
 * that.
 */
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The short channel names of the chat compose label and of chat lines.</summary>
    public static class RanChatText
    {
        /// <summary>
        /// Each call goes through Tr.T again, so nothing is cached here.
        /// </summary>
        public static string Caption(RanChatType type)
        {
            switch (type)
            {
                case RanChatType.Normal:       return Tr.T("ทั่วไป");
                case RanChatType.Private:      return Tr.T("กระซิบ");
                case RanChatType.Party:        return Tr.T("ปาร์ตี้");
                case RanChatType.Master:       return Tr.T("หัวหน้าปาร์ตี้");
                case RanChatType.Guild:        return Tr.T("คลับ");
                case RanChatType.Alliance:     return Tr.T("พันธมิตร");
                case RanChatType.Area:         return Tr.T("พื้นที่");
                case RanChatType.PartyRecruit: return Tr.T("หาปาร์ตี้");
                case RanChatType.ToAll:        return Tr.T("ตะโกน");
                case RanChatType.Faction:      return Tr.T("สำนัก");
                // Any channel not listed above, including values added to RanChatType later, gets
                // this label.
                default:                       return Tr.T("ระบบ");
            }
        }

        /// <summary>The compose label while whispering: the target's name, or the plain caption.</summary>
        public static string WhisperCaption(string name)
        {
            // A null or empty name falls back to the plain whisper caption. Otherwise the name is
            // formatted into the whisper pattern.
            return string.IsNullOrEmpty(name) ? Caption(RanChatType.Private) : Tr.F("กระซิบ: {0}", name);
        }
    }
}
