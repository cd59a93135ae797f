using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Handles TCP buffer reassembly, custom packet parsing, and raw dispatch.
    /// Handles message framing: [Size: 4 bytes, UInt32] + [MsgType: 4 bytes, UInt32] + [Payload: size-8 bytes]
    /// </summary>
    public class PacketHandler : MonoBehaviour
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static PacketHandler Instance { get; private set; }

        // Cached view of subscribers, refreshed only when the subscriber list
        // changes, so dispatch does not allocate an invocation list per packet.
        // Handlers whose Unity target has been destroyed are skipped at dispatch.
        private Delegate cachedSubscribers;
        /// <summary>
        /// Starting with an empty array means dispatch never meets a null list.
        /// </summary>
        private Delegate[] cachedHandlers = Array.Empty<Delegate>();

        /// <summary>
        /// While set, field packets are dropped without dispatch until the drain
        /// passes the chunk that was queued last when the flag was raised.
        /// </summary>
        private bool dropTrailingFieldPackets;
        /// <summary>
        /// -1 means no boundary is set.
        /// </summary>
        private long dropBoundaryChunkSeq = -1L;
        private long dispatchingChunkSeq;

        /// <summary>First message number of the client-local range, which is never dropped.</summary>
        private const uint ProjectLocalFirst = 9100u;

        public bool DropTrailingFieldPackets
        {
            get { return dropTrailingFieldPackets; }
            set
            {
                // The boundary is captured only when the flag goes from false to true: the chunk
                // being dispatched plus the chunks still queued. For example, dispatching chunk 10
                // with 3 queued gives a boundary of 13. Setting it to true again keeps the old
                // boundary.
                if (value && !dropTrailingFieldPackets)
                {
                    int queuedChunks = NetworkManager.Instance != null ? NetworkManager.Instance.QueuedChunkCount : 0;
                    dropBoundaryChunkSeq = dispatchingChunkSeq + queuedChunks;
                }
                dropTrailingFieldPackets = value;
            }
        }

        /// <summary>Raised when a complete framed packet is ready for decoding globally.</summary>
        public event Action<uint, byte[]> OnPacketReceived;

        // Framing advances a cursor over this buffer and compacts once per
        // batch instead of removing each packet from the front.
        private List<byte> receiveBuffer = new List<byte>();

        // Pending packets, dispatched within the frame budget. Payloads of
        // small sizes are pooled to avoid per-packet garbage.
        private readonly struct PendingPacket
        {
            public readonly uint MsgType;
            public readonly byte[] Payload;
            public readonly long ChunkSeq;
            public readonly long ReceivedAt;

            public PendingPacket(uint msgType, byte[] payload, long chunkSeq, long receivedAt)
            {
                MsgType = msgType;
                Payload = payload;
                ChunkSeq = chunkSeq;
                ReceivedAt = receivedAt;
            }
        }
        private readonly Queue<PendingPacket> pending = new Queue<PendingPacket>(256);
        private readonly Dictionary<int, Stack<byte[]>> payloadPool = new Dictionary<int, Stack<byte[]>>();
        /// <summary>
        /// Only lengths 1 to 512 are pooled, at most 64 arrays each. The worst case is (1+…+512) ×
        /// 64 = 8,404,992 bytes.
        /// </summary>
        private const int PoolMaxLength = 512;
        private const int PoolPerLength = 64;

        /// <summary>
        /// Gets depth of parsed packets still awaiting dispatch. 0 means the main thread's drain
        /// loop has caught up to what the raw handler has framed so far.
        /// </summary>
        public int PendingCount => pending.Count;

        private long localChunkSeq;

        /// <summary>Receipt time of the oldest still-undispatched packet, or 0.</summary>
        public long OldestPendingAt => pending.Count > 0 ? pending.Peek().ReceivedAt : 0L;

        /// <summary>How many framed packets the drain loop has handed to its subscribers this
        /// session.</summary>
        public long DispatchedCount { get; private set; }

        private byte[] RentPayload(int length)
        {
            // Pooled arrays have exact lengths, so payload.Length always equals the packet's
            // payload length.
            if (length <= PoolMaxLength && payloadPool.TryGetValue(length, out var stack) && stack.Count > 0)
                return stack.Pop();
            return new byte[length];
        }

        private void ReturnPayload(byte[] payload)
        {
            int length = payload.Length;
            // Zero-length payloads are the shared empty array and must never be pooled.
            if (length == 0 || length > PoolMaxLength) return;
            if (!payloadPool.TryGetValue(length, out var stack))
            {
                stack = new Stack<byte[]>(PoolPerLength);
                payloadPool[length] = stack;
            }
            if (stack.Count < PoolPerLength) stack.Push(payload);
        }

        /// <summary>
        /// Packets that are dispatched even after the frame budget is spent:
        /// request-response and session flows that a deferral would turn into
        /// timeouts or reorder against the packets around them.
        /// </summary>
        public static bool IsUrgent(uint msgType)
        {
            switch (msgType)
            {
                case (uint)NetMsgType.NET_MSG_VERSION_OK:
                case (uint)NetMsgType.NET_MSG_CLIENT_VERSION_SC:
                case (uint)NetMsgType.NET_MSG_CLIENT_VERSION_AC:
                case (uint)NetMsgType.NET_MSG_SVR_DOWN:
                case (uint)NetMsgType.NET_MSG_SVR_CLOSECLIENT:
                case HeartbeatHandler.MsgHeartbeat:
                case (uint)NetMsgType.NET_MSG_SND_GAME_SVR_END:
                case (uint)NetMsgType.NET_MSG_LOGIN_FB:
                case (uint)NetMsgType.NET_MSG_LOGIN_FEEDBACK_DATA2:
                case (uint)NetMsgType.NET_MSG_LOGIN_FB_SUB_OK_FIELD:
                case (uint)NetMsgType.NET_MSG_SND_ENCRYPT_KEY:
                case (uint)NetMsgType.NET_MSG_LOBBY_CHAR_JOIN_AC:
                case (uint)NetMsgType.NET_MSG_LOBBY_CHARJOIN_2NDPASS:
                case (uint)NetMsgType.NET_MSG_GATE_PROMPT:
                case (uint)NetMsgType.NET_MSG_MAP_CHANGE:
                case (uint)NetMsgType.NET_MSG_PARTY_INVITE_TAR:
                case (uint)NetMsgType.NET_MSG_CHANNEL_TRANSFER_FB:
                case (uint)NetMsgType.NET_MSG_CHANNEL_LIST_FB:
                case (uint)NetMsgType.NET_MSG_TRADE_TAR:
                case (uint)NetMsgType.NET_MSG_RESURRECT_INFO:
                case (uint)NetMsgType.NET_MSG_RESURRECT_FB:
                case (uint)NetMsgType.NET_MSG_ACTION_BRD:
                case (uint)NetMsgType.NET_MSG_CONFRONT_TAR:
                case (uint)NetMsgType.NET_MSG_GCHAT_INVITE_ASK:
                case 9817:
                case (uint)NetMsgType.NET_MSG_EVENT_COUNTDOWN:
                case RanXWarClient.MsgRedirect:
                case RanXWarClient.MsgJoinFb:
                case (uint)NetMsgType.NET_MSG_CLIENT_GUARD:
                    return true;
            }
            return false;
        }

        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                if (transform.parent == null)
                    DontDestroyOnLoad(gameObject);
                else
                    DontDestroyOnLoad(transform.root.gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        void Start()
        {
            // NetworkManager.Instance is checked only here. If it is created later, this handler
            // is never subscribed.
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnPacketReceived += HandleRawData;
                NetworkManager.Instance.OnDisconnected += ClearAll;
            }
        }

        void OnDestroy()
        {
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnPacketReceived -= HandleRawData;
                NetworkManager.Instance.OnDisconnected -= ClearAll;
            }
        }

        /// <summary>Resets reassembly buffer boundary.</summary>
        public void ClearBuffer()
        {
            lock (receiveBuffer)
                receiveBuffer.Clear();
        }

        /// <summary>
        /// Reset the reassembly buffer, pending packets and drop mark after a disconnect.
        /// </summary>
        public void ClearAll()
        {
            ClearBuffer();
            // Payloads go back to the pool. The empty ones are skipped by ReturnPayload.
            while (pending.Count > 0)
                ReturnPayload(pending.Dequeue().Payload);
            dropTrailingFieldPackets = false;
            dropBoundaryChunkSeq = -1L;
        }

        /// <summary>
        /// Gets called continuously with raw bytes from TCP stream on NetworkManager.
        /// </summary>
        private void HandleRawData(byte[] data, int length)
        {
            var network = NetworkManager.Instance;
            // Without a NetworkManager, a local counter numbers the chunks instead.
            long chunkSeq = network != null ? network.CurrentChunkSeq : ++localChunkSeq;
            long chunkReceivedAt = network != null && network.CurrentChunkReceivedAt != 0
                ? network.CurrentChunkReceivedAt
                : Stopwatch.GetTimestamp();

            lock (receiveBuffer)
            {
                // The array may be larger than the data, for example a 16384-byte receive buffer,
                // so only the first `length` bytes are valid.
                if (length == data.Length)
                    receiveBuffer.AddRange(data);
                else
                    receiveBuffer.AddRange(new ArraySegment<byte>(data, 0, length));

                // Frames the whole available window, compacting once per batch.
                int offset = 0;
                // A header needs 8 bytes. Anything shorter waits for the next chunk.
                while (receiveBuffer.Count - offset >= 8)
                {
                    // Little-endian: the bytes 15 00 00 00 give a size of 21, which is an 8-byte
                    // header plus a 13-byte payload.
                    uint size = (uint)receiveBuffer[offset] | ((uint)receiveBuffer[offset + 1] << 8) | ((uint)receiveBuffer[offset + 2] << 16) | ((uint)receiveBuffer[offset + 3] << 24);
                    // A size below 8 cannot hold its own header, so the whole buffer is discarded.
                    // Packets already framed in this batch stay queued.
                    if (size < 8)
                    {
                        UnityEngine.Debug.LogError($"[PacketHandler] Received invalid packet size: {size}. Dropping buffer.");
                        receiveBuffer.Clear();
                        offset = 0;
                        break;
                    }
                    // A packet that is not complete yet stays in the buffer until later chunks
                    // supply the rest.
                    if (receiveBuffer.Count - offset < size) break;

                    uint msgType = (uint)receiveBuffer[offset + 4] | ((uint)receiveBuffer[offset + 5] << 8) | ((uint)receiveBuffer[offset + 6] << 16) | ((uint)receiveBuffer[offset + 7] << 24);
                    int payloadLength = (int)size - 8;

                    // Heartbeat is answered immediately so a slow frame cannot
                    // delay the reply; it never enters the queue.
                    if (msgType == HeartbeatHandler.MsgHeartbeat)
                    {
                        HeartbeatHandler.AnswerNow();
                        offset += (int)size;
                        continue;
                    }

                    byte[] payload;
                    if (payloadLength > 0)
                    {
                        payload = RentPayload(payloadLength);
                        // Only the payload is copied. The 8-byte header is not part of it.
                        receiveBuffer.CopyTo(offset + 8, payload, 0, payloadLength);
                    }
                    else
                    {
                        payload = Array.Empty<byte>();
                    }
                    // Every packet framed from one chunk shares that chunk's sequence number and
                    // receipt time.
                    pending.Enqueue(new PendingPacket(msgType, payload, chunkSeq, chunkReceivedAt));
                    offset += (int)size;
                }

                // The buffer is compacted once per call. A partial packet at the tail is kept for
                // the next chunk.
                if (offset > 0)
                    receiveBuffer.RemoveRange(0, offset);
            }
        }

        /// <summary>
        /// Dispatches pending packets until the queue empties or the budget
        /// is spent; urgent packets are dispatched regardless. Returns true when drained.
        /// </summary>
        public bool DispatchPending(Stopwatch clock, long budgetTicks)
        {
            while (pending.Count > 0)
            {
                var packet = pending.Peek();
                // The budget is checked before each packet, so one slow handler can overrun it. An
                // urgent packet still waits behind a deferred non-urgent packet ahead of it in the
                // queue.
                if (clock.ElapsedTicks > budgetTicks && !IsUrgent(packet.MsgType)) return false;
                pending.Dequeue();
                // This is recorded before dispatch, so a handler that raises
                // DropTrailingFieldPackets computes the boundary from this packet's chunk.
                dispatchingChunkSeq = packet.ChunkSeq;
                // The first packet past the boundary clears the mark and is itself dispatched.
                if (dropTrailingFieldPackets && packet.ChunkSeq > dropBoundaryChunkSeq)
                {
                    dropTrailingFieldPackets = false;
                    dropBoundaryChunkSeq = -1L;
                }
                long dispatchStarted = Stopwatch.GetTimestamp();
                try
                {
                    DispatchOne(packet.MsgType, packet.Payload);
                }
                finally
                {
                    // Payloads go back to the pool right after the handlers return, so a handler
                    // must copy any bytes it keeps.
                    long dispatchTicks = Stopwatch.GetTimestamp() - dispatchStarted;
                    RanHitchProbe.NotePacket(packet.MsgType, dispatchTicks);
                    ReturnPayload(packet.Payload);
                    DispatchedCount++;
                }
            }
            return true;
        }

        private void DispatchOne(uint msgType, byte[] payload)
        {
            // Client-local message numbers are never dropped.
            if (dropTrailingFieldPackets && msgType >= 400 && msgType < ProjectLocalFirst) return;

            var subscribers = OnPacketReceived;
            // Delegates are immutable, so every += or -= yields a new instance, and a reference
            // comparison is enough to detect a change.
            if (subscribers == null) return;

            // Refresh the cached invocation list only when the subscriber set changed.
            if (subscribers != cachedSubscribers)
            {
                cachedSubscribers = subscribers;
                cachedHandlers = subscribers.GetInvocationList();
            }

            foreach (var handler in cachedHandlers)
            {
                // A destroyed Unity object compares equal to null through Unity's overloaded ==,
                // even though the C# reference is still alive.
                if (handler.Target is UnityEngine.Object detachedTarget && detachedTarget == null)
                    continue;

                try
                {
                    ((Action<uint, byte[]>)handler).Invoke(msgType, payload);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"Error handling packet {msgType}: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Helper to frame data with Size[4 bytes] + MsgType[4 bytes].
        /// </summary>
        public static byte[] CreatePacket(uint msgType, byte[] payload = null)
        {
            int payloadLength = payload != null ? payload.Length : 0;
            // For example, a 13-byte payload gives a totalSize of 21, written little-endian as 15
            // 00 00 00.
            uint totalSize = 4 + 4 + (uint)payloadLength;

            byte[] packet = new byte[totalSize];

            // Pack Size [Offset 0-3] (UInt32)
            packet[0] = (byte)(totalSize & 0xFF);
            packet[1] = (byte)((totalSize >> 8) & 0xFF);
            packet[2] = (byte)((totalSize >> 16) & 0xFF);
            packet[3] = (byte)((totalSize >> 24) & 0xFF);

            // Pack MsgType [Offset 4-7] (UInt32)
            packet[4] = (byte)(msgType & 0xFF);
            packet[5] = (byte)((msgType >> 8) & 0xFF);
            packet[6] = (byte)((msgType >> 16) & 0xFF);
            packet[7] = (byte)((msgType >> 24) & 0xFF);

            // Pack actual Payload [Offset 8 ...]
            if (payloadLength > 0)
            {
                Array.Copy(payload, 0, packet, 8, payloadLength);
            }

            return packet;
        }
    }
}
