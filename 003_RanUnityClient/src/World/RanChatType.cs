using System;

namespace RanUnityClient.World
{
    /// <summary>
    /// Chat channels as flags, so a chat tab's mask can take several at once. No (0) is both "no
    /// channel" for local notices and, as a tab mask, "every channel". The numbers the server uses
    /// are RanPlayerReportClient.NetTypeOf / RanChatManager.TypeOfNet.
    /// </summary>
    [Flags]
    public enum RanChatType
    {
        No           = 0,
        Normal       = 1 << 0,
        Private      = 1 << 1,
        Party        = 1 << 2,
        Master       = 1 << 3,
        Guild        = 1 << 4,
        Alliance     = 1 << 5,
        Area         = 1 << 6,
        PartyRecruit = 1 << 7,
        ToAll        = 1 << 8,
        Faction      = 1 << 9,
        System       = 1 << 10,
    }

    /// <summary>
    /// The script a player's chat line is written in, for the chat-language option. Any is the
    /// default: lines that no option hides (notices, whispers, lines with no letters).
    /// </summary>
    public enum RanChatLang
    {
        Any   = 0,
        Thai  = 1,
        Latin = 2,
    }

    /// <summary>The chat-language option (RanGameOptions.ChatLanguage: 0 all, 1 Thai, 2 English).</summary>
    public static class RanChatLangFilter
    {
        public const int ShowAll = 0;
        public const int ThaiOnly = 1;
        public const int LatinOnly = 2;

        /// <summary>Whether a line of this script shows under this option.</summary>
        public static bool Shows(RanChatLang lang, int mode)
        {
            if (lang == RanChatLang.Any) return true;
            switch (mode)
            {
                case ThaiOnly:  return lang == RanChatLang.Thai;
                case LatinOnly: return lang == RanChatLang.Latin;
                default:        return true;
            }
        }

        /// <summary>
        /// Thai when the text holds any Thai letter, Latin when it holds Latin letters and no Thai,
        /// Any when it holds neither (numbers, emoji, punctuation).
        /// </summary>
        public static RanChatLang Classify(string text)
        {
            if (string.IsNullOrEmpty(text)) return RanChatLang.Any;
            bool latin = false;
            foreach (char c in text)
            {
                if (c >= '\u0E00' && c <= '\u0E7F') return RanChatLang.Thai;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) latin = true;
            }
            return latin ? RanChatLang.Latin : RanChatLang.Any;
        }
    }
}
