// Stand-in for the game server (not the real server): one client connection and what it has chosen.
using System;
using System.Net.Sockets;

namespace GameServer
{
    public sealed partial class Session
    {
        public readonly int Id;
        public readonly TcpClient Client;
        public readonly NetworkStream Stream;
        private readonly object sendGate = new object();
        private bool closed;

        public DateTime LastHeard = DateTime.UtcNow;

        /// <summary>Set by a CLIENT_VERSION_CS the server accepts; a login needs it.</summary>
        public bool VersionOk;
        /// <summary>The logged-in account, or null.</summary>
        public Account Account;
        /// <summary>The channel chosen with REQ_GAME_SVR, or null.</summary>
        public ChannelInfo Channel;
        /// <summary>The character in the world, or null while in the lobby.</summary>
        public Character InWorld;

        public Session(int id, TcpClient client)
        {
            Id = id;
            Client = client;
            Stream = client.GetStream();
        }

        public void Send(uint type, PacketWriter payload)
        {
            Send(type, payload != null ? payload.ToArray() : null);
        }

        public void Send(uint type, byte[] payload)
        {
            byte[] packet = Framing.Frame(type, payload);
            lock (sendGate)
            {
                if (closed) return;
                try { Stream.Write(packet, 0, packet.Length); }
                catch (Exception) { }
            }
        }

        public void Close()
        {
            lock (sendGate)
            {
                if (closed) return;
                closed = true;
            }
            try { Client.Close(); } catch { }
        }
    }
}
