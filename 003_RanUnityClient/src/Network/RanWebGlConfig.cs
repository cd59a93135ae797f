namespace RanUnityClient.Network
{
    /// <summary>
    /// Where the WebGL build's WebSocket connects.
    /// </summary>
    public static class RanWebGlConfig
    {
        /// <summary>
        /// The WebSocket URL for a server host and port: ws://host:port/ or, through a TLS
        /// front, wss://host:port/. An empty host falls back to <paramref name="fallbackHost"/>.
        /// </summary>
        public static string ResolveUrl(string host, int port, string fallbackHost, bool secure)
        {
            string h = string.IsNullOrEmpty(host) ? fallbackHost : host;
            if (string.IsNullOrEmpty(h)) h = "127.0.0.1";
            string scheme = secure ? "wss://" : "ws://";
            return port > 0 ? scheme + h + ":" + port + "/" : scheme + h + "/";
        }
    }
}
