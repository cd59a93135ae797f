namespace RanUnityClient.Network
{
    /// <summary>Values carried inside the messages of <see cref="NetMsgType"/>.</summary>
    public static class NetMsg
    {
        /// <summary>The kind of a confront (duel) request; a one-on-one duel is 1 (RanPvpClient.SendDuelRequest).</summary>
        public enum ConfrontType { One = 1, Party = 2, Club = 3 }
    }
}
