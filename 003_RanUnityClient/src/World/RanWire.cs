using System;
using System.Text;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// The byte helpers that the world's network clients share: sending a message body and reading
    /// little-endian fields from a packet (str = u16 length + UTF-8). A read that runs past the end
    /// returns false and leaves the value at its default (0, or the empty string).
    /// </summary>
    internal static class RanWire
    {
        public static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        public static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }

        public static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at); at += 8;
            return true;
        }

        public static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }

        /// <summary>A str, or the empty string with the cursor at the end when the packet is short.</summary>
        public static string ReadStrOrEnd(byte[] p, ref int o)
        {
            if (o + 2 > p.Length) { o = p.Length; return string.Empty; }
            int n = BitConverter.ToUInt16(p, o);
            o += 2;
            if (o + n > p.Length) { o = p.Length; return string.Empty; }
            string s = Encoding.UTF8.GetString(p, o, n);
            o += n;
            return s;
        }
    }
}
