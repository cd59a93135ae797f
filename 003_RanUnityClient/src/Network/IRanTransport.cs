using System;

namespace RanUnityClient.Network
{
    /// <summary>
    /// A byte pipe to the server: raw TCP on native builds, WebSocket on WebGL.
    /// Framing is not its business; every received chunk is handed on as it
    /// arrived and PacketHandler reassembles the packets.
    /// The events may fire on background threads.
    /// </summary>
    public interface IRanTransport
    {
        bool Connected { get; }

        event Action ConnectSucceeded;
        event Action<string> ConnectFailed;
        /// <summary>A received chunk and the number of valid bytes in it. The array is not reused.</summary>
        event Action<byte[], int> DataReceived;
        event Action<string> Faulted;
        /// <summary>The remote side closed the connection or it broke.</summary>
        event Action DisconnectRequested;

        /// <summary>Starts connecting and returns at once.</summary>
        void Connect(string host, int port);
        void Send(byte[] data);
        /// <summary>Tears the connection down without raising DisconnectRequested.</summary>
        void Close();
        /// <summary>Called once per frame from the main thread.</summary>
        void Tick();
    }
}
