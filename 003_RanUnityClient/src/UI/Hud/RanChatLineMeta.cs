using System.Collections.Generic;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// What a player's chat line is made of, kept beside the line so the chat log can make its
    /// speaker name and item links tappable, hide blocked speakers and quote the line in a report.
    /// Offsets count characters of <see cref="Plain"/>, the line without rich-text tags.
    /// </summary>
    public sealed class RanChatLineMeta
    {
        /// <summary>An item link inside the line: the characters it covers and the item.</summary>
        public struct Chip
        {
            public int Start;
            public int Len;
            public int MainId;
            public int SubId;
        }

        /// <summary>A character that the chat font cannot draw (an emoji), by its place in Plain.</summary>
        public struct EmojiAt
        {
            public int Index;
            public int Cp;
        }

        public RanChatType Type;
        /// <summary>The speaker's character name; empty for lines without one.</summary>
        public string Speaker = string.Empty;
        public int SpeakerChaNum;
        /// <summary>Sent by this client's own character.</summary>
        public bool Mine;
        /// <summary>The whole line as shown, without tags.</summary>
        public string Plain = string.Empty;
        /// <summary>What the speaker typed.</summary>
        public string Body = string.Empty;
        /// <summary>Where the speaker's name starts in Plain, or -1.</summary>
        public int NameStart = -1;
        public int NameLen;
        /// <summary>Where the typed text starts in Plain.</summary>
        public int BodyStart;
        public List<Chip> Chips;
        public List<EmojiAt> Emoji;
    }
}
