namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The money exchange. WorldNet offers it every server message first; no message of it has a number in
    /// NetMsgType yet, so none is taken here and the messages go on to the other handlers.
    /// </summary>
    public static class RanMoneyExchangeWindow
    {
        public static bool Handle(uint msgType, byte[] payload) => false;
    }
}
