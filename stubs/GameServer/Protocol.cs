// Stand-in for the game server (not the real server): message numbers, packet framing and payload reader/writer.
using System;
using System.Collections.Generic;
using System.Text;

namespace GameServer
{
    /// <summary>
    /// Message numbers of the client's NetMsgType that this stand-in reads or writes.
    /// </summary>
    public static partial class Msg
    {
        public const uint ClientVersionCs = 110;
        public const uint ClientVersionSc = 113;
        public const uint HeartbeatClientReq = 160;
        public const uint HeartbeatClientAns = 161;
        public const uint ReqGameSvr = 172;
        public const uint SndGameSvr = 173;
        public const uint SndGameSvrEnd = 174;
        public const uint Login2 = 222;
        public const uint LoginFb = 223;
        public const uint ChaNew = 285;
        public const uint ChaNewFb = 286;
        public const uint ChaDel = 287;
        public const uint ChaDelFb = 288;
        public const uint ReqChaBinfoCa = 307;
        public const uint LobbyCharInfoAc = 322;
        public const uint LobbyCharInfoAcEnd = 323;
        public const uint LobbyCharJoinCa = 335;
        public const uint LobbyCharJoinAc = 336;
        public const uint GmMobGen = 887;
        public const uint RegisterReq = 9112;
        public const uint RegisterFb = 9113;
    }

    /// <summary>[size u32][type u32][payload], size counting the 8-byte header, little-endian.</summary>
    public static class Framing
    {
        public const int HeaderSize = 8;

        public static byte[] Frame(uint type, byte[] payload)
        {
            int length = payload != null ? payload.Length : 0;
            var packet = new byte[HeaderSize + length];
            BitConverter.TryWriteBytes(new Span<byte>(packet, 0, 4), (uint)packet.Length);
            BitConverter.TryWriteBytes(new Span<byte>(packet, 4, 4), type);
            if (length > 0) Array.Copy(payload, 0, packet, HeaderSize, length);
            return packet;
        }
    }

    /// <summary>Little-endian payload writer; str = ushort byte length + UTF-8.</summary>
    public sealed class PacketWriter
    {
        private readonly List<byte> bytes = new List<byte>(64);

        public PacketWriter I32(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
        public PacketWriter U32(uint v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
        public PacketWriter I64(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
        public PacketWriter U16(ushort v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
        public PacketWriter U8(byte v) { bytes.Add(v); return this; }
        public PacketWriter Bool(bool v) { bytes.Add(v ? (byte)1 : (byte)0); return this; }
        public PacketWriter F32(float v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
        public PacketWriter Bytes(byte[] v) { bytes.AddRange(v); return this; }

        public PacketWriter Str(string v)
        {
            byte[] text = Encoding.UTF8.GetBytes(v ?? string.Empty);
            int length = Math.Min(text.Length, ushort.MaxValue);
            U16((ushort)length);
            for (int i = 0; i < length; i++) bytes.Add(text[i]);
            return this;
        }

        /// <summary>int byte length + UTF-8, the form some records use for names.</summary>
        public PacketWriter Str32(string v)
        {
            byte[] text = Encoding.UTF8.GetBytes(v ?? string.Empty);
            I32(text.Length);
            bytes.AddRange(text);
            return this;
        }

        public int Length => bytes.Count;
        public byte[] ToArray() => bytes.ToArray();
    }

    /// <summary>
    /// Little-endian payload reader. Reading past the end gives 0 or "" and clears Ok.
    /// </summary>
    public sealed class PacketReader
    {
        private readonly byte[] data;
        public int Position { get; private set; }
        public bool Ok { get; private set; } = true;

        public PacketReader(byte[] payload) { data = payload ?? Array.Empty<byte>(); }

        public int Length => data.Length;
        public int Remaining => data.Length - Position;

        private bool Take(int n)
        {
            if (Position + n <= data.Length) return true;
            Ok = false;
            return false;
        }

        public int I32() { if (!Take(4)) return 0; int v = BitConverter.ToInt32(data, Position); Position += 4; return v; }
        public uint U32() { if (!Take(4)) return 0; uint v = BitConverter.ToUInt32(data, Position); Position += 4; return v; }
        public long I64() { if (!Take(8)) return 0; long v = BitConverter.ToInt64(data, Position); Position += 8; return v; }
        public ushort U16() { if (!Take(2)) return 0; ushort v = BitConverter.ToUInt16(data, Position); Position += 2; return v; }
        public byte U8() { if (!Take(1)) return 0; return data[Position++]; }
        public float F32() { if (!Take(4)) return 0; float v = BitConverter.ToSingle(data, Position); Position += 4; return v; }

        public byte[] Bytes(int n)
        {
            if (!Take(n)) return Array.Empty<byte>();
            var v = new byte[n];
            Array.Copy(data, Position, v, 0, n);
            Position += n;
            return v;
        }

        public string Str()
        {
            int n = U16();
            if (!Take(n)) return string.Empty;
            string v = Encoding.UTF8.GetString(data, Position, n);
            Position += n;
            return v;
        }
    }
}
