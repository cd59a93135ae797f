using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Class change card: the classes of the character's own sex are listed, the current one
    /// left out; OK sends the card and the class (CLASS_CHANGE: long card guid, int class index).
    /// The server answers with CLASS_CHANGE_FB.
    /// </summary>
    public sealed class RanClassChangeWindow : RanPickDialog
    {
        // Class indices pair by group: the first of a pair and the second are the two sexes.
        private static readonly int[] FirstOfPair = { 0, 1, 2, 3, 4, 10, 12, 14 };
        private static readonly int[] SecondOfPair = { 6, 7, 8, 9, 5, 11, 13, 15 };

        private GameSession.OwnedItem card;
        private readonly List<int> offered = new List<int>();

        protected override string Title => Tr.T("เปลี่ยนอาชีพ");

        /// <summary>Opens for one class change card from the bag.</summary>
        public void ShowFor(GameSession.OwnedItem owned)
        {
            card = owned;
            int current = GameSession.ClassIndex;
            int[] own = Array.IndexOf(SecondOfPair, current) >= 0 ? SecondOfPair : FirstOfPair;
            offered.Clear();
            var rows = new List<Choice>();
            foreach (int classIndex in own)
            {
                if (classIndex == current) continue;
                offered.Add(classIndex);
                rows.Add(new Choice(RanCharClassWord.Full(classIndex)));
            }
            Open(Tr.F("อาชีพปัจจุบัน: {0}\nเลือกอาชีพใหม่", RanCharClassWord.Full(current)), false, rows);
        }

        protected override bool Confirm()
        {
            if (Picked < 0 || Picked >= offered.Count)
            {
                RanTradeClient.Refuse(Tr.T("เลือกอาชีพก่อน"));
                return false;
            }
            var body = new byte[12];
            BitConverter.TryWriteBytes(new Span<byte>(body, 0, 8), card.Guid);
            BitConverter.TryWriteBytes(new Span<byte>(body, 8, 4), offered[Picked]);
            Send(NetMsgType.NET_MSG_CLASS_CHANGE, body);
            return true;
        }
    }
}
