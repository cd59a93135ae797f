/*
 * Fixes one colour per chat channel and maps chat types to them, using system grey for any type
 * not listed. HexOf turns the same colour into a rich-text tag value, so tagged text and plain
 * colours always match.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The colour of each chat channel, for chat lines, the compose label and name plates.</summary>
    public static class RanChatColor
    {
        public static readonly Color Normal    = new Color(1.00f, 1.00f, 1.00f);
        public static readonly Color Private   = new Color(1.00f, 0.55f, 0.85f);
        public static readonly Color Party     = new Color(0.68f, 1.00f, 0.18f);
        public static readonly Color Master    = new Color(1.00f, 0.55f, 0.15f);
        public static readonly Color Guild     = new Color(0.45f, 0.80f, 1.00f);
        public static readonly Color Alliance  = new Color(0.55f, 0.65f, 1.00f);
        public static readonly Color Area      = new Color(0.95f, 0.85f, 0.45f);
        public static readonly Color Recruit   = new Color(0.60f, 1.00f, 0.80f);
        public static readonly Color ToAll     = new Color(1.00f, 0.82f, 0.29f);
        public static readonly Color Faction   = new Color(0.85f, 0.60f, 1.00f);
        public static readonly Color System    = new Color(0.80f, 0.80f, 0.85f);
        /// <summary>Refusals and failures.</summary>
        public static readonly Color Refused   = new Color(1.00f, 0.33f, 0.33f);
        /// <summary>A party mate's name over the head: the party colour.</summary>
        public static readonly Color PartyMemberName = Party;

        public static Color Of(RanChatType type)
        {
            switch (type)
            {
                case RanChatType.Normal:       return Normal;
                case RanChatType.Private:      return Private;
                case RanChatType.Party:        return Party;
                case RanChatType.Master:       return Master;
                case RanChatType.Guild:        return Guild;
                case RanChatType.Alliance:     return Alliance;
                case RanChatType.Area:         return Area;
                case RanChatType.PartyRecruit: return Recruit;
                case RanChatType.ToAll:        return ToAll;
                case RanChatType.Faction:      return Faction;
                // Types without a case here, such as No, get the system colour.
                default:                       return System;
            }
        }

        /// <summary>Six hex digits, no '#', for a rich-text colour tag.</summary>
        public static string HexOf(RanChatType type) => ColorUtility.ToHtmlStringRGB(Of(type));
    }
}
