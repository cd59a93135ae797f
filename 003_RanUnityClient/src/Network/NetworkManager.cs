using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using UnityEngine;
using RanUnityClient.World;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Core Network Manager for RanOnlineEP3 Unity Client.
    /// Handles socket connection, disconnection, and asynchronous packet logic.
    /// Follows an event-dispatched dispatch pattern: raw chunks → PacketHandler framing.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static NetworkManager Instance { get; private set; }

        // Written from the transport thread and read on the main thread, so it
        // is accessed through Interlocked. Stopwatch ticks rather than wall-clock
        // time, so clock adjustments cannot skew the "is the server alive" check.
        private long lastServerDataAt; // Stopwatch.GetTimestamp()

        /// <summary>
        /// Depth of the main-thread action queue plus pending packets as last measured in
        /// <see cref="Update"/>. 0 while the client keeps up.
        /// </summary>
        public static int MainThreadQueueDepth { get; private set; }

        /// <summary>Sequence number of the chunk currently being delivered.</summary>
        public long CurrentChunkSeq { get; private set; }

        /// <summary>Receipt time shared by every packet from the chunk now being delivered, so a
        /// dispatch slice that ends mid-chunk accumulates its true age instead of resetting.</summary>
        public long CurrentChunkReceivedAt { get; private set; }

        /// <summary>Seconds since the server last sent us any bytes. Used to tell a genuinely
        /// dead server connection from a client-side decode stall that delayed the ANSWER.</summary>
        public float SecondsSinceServerData
        {
            get
            {
                // Zero means nothing has been received yet. That case reads as 0 s, not as time
                // since startup.
                long at = Interlocked.Read(ref lastServerDataAt);
                if (at == 0) return 0f;
                // For example, with a Frequency of 10,000,000, a gap of 25,000,000 ticks gives 2.5
                // s.
                return (float)(Stopwatch.GetTimestamp() - at) / Stopwatch.Frequency;
            }
        }

        /// <summary>Credit inbound activity in the dead-server watchdog's clock.</summary>
        public void NoteServerDataNow() => Interlocked.Exchange(ref lastServerDataAt, Stopwatch.GetTimestamp());

        /// <summary>Receipt stamps of raw chunks still waiting in the main-thread queue, in order.</summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<long> chunkQueuedAt
            = new System.Collections.Concurrent.ConcurrentQueue<long>();

        /// <summary>Number of raw chunks not yet handed to the packet handler.</summary>
        public int QueuedChunkCount => chunkQueuedAt.Count;

        /// <summary>
        /// Age of the oldest undrained work in milliseconds: the next pending packet, or else
        /// the oldest queued chunk.
        /// </summary>
        public static float BacklogAgeMs { get; private set; }

        /// <summary>
        /// Frames drained without the frame budget to catch up on backlog.
        /// Exposed for observability; never a state switch.
        /// </summary>
        public static int CatchUpFrames { get; private set; }

        /// <summary>Frames whose packet drain stopped at the frame budget.</summary>
        public static int BudgetStopFrames { get; private set; }

        /// <summary>Packets dispatched to listeners during the last completed second.</summary>
        public static int PacketsPerSecond { get; private set; }
        /// <summary>Worst-case undrained work observed since the last ResetPerfCounters;
        /// sampled every frame, so unlike PacketsPerSecond it cannot hide a spike
        /// that falls between readings.</summary>
        public static int MaxQueueDepth { get; private set; }

        /// <summary>Clears the worst-case gauge (called when the HUD resets its counters).</summary>
        public static void ResetPerfCounters() { MaxQueueDepth = 0; BudgetStopFrames = 0; CatchUpFrames = 0; }

        /// <summary>
        /// Checks if the client is actively connected to the server.
        /// </summary>
        public bool IsConnected => transport != null && transport.Connected;

        /// <summary>
        /// Raised when the connection is successfully established.
        /// </summary>
        public event Action OnConnected;

        /// <summary>
        /// Raised when connection is closed or disconnected.
        /// </summary>
        public event Action OnDisconnected;

        /// <summary>
        /// Raised when connection fails (carries error message).
        /// </summary>
        public event Action<string> OnConnectionFailed;

        /// <summary>
        /// Raised with each raw chunk received from the server, ready for framing.
        /// </summary>
        public event Action<byte[], int> OnPacketReceived;

        // --- Connection Settings ---
        [Header("Connection Settings")]
        public string serverIp = "127.0.0.1";
        public int serverPort = 6001;

        // Queue to handle callbacks (such as PacketHandler.ProcessRaw) on the main Unity thread
        private readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();

        // Single clock for the frame-budgeted drain loop. The queued values are
        // Stopwatch timestamps, so the budget is measured with the same timer.
        private static readonly Stopwatch drainClock = new Stopwatch();
        /// <summary>Per-frame time budget for dispatching packets.</summary>
        public const float PacketBudgetMs = 4f;
        /// <summary>Budget used once the backlog is older than <see cref="StretchBudgetAgeMs"/>.</summary>
        public const float StretchedPacketBudgetMs = 8f;
        /// <summary>Backlog age at which the stretched budget applies.</summary>
        public const float StretchBudgetAgeMs = 100f;
        /// <summary>Backlog age at which the drain runs without a budget to catch up.</summary>
        public const float CatchUpAgeMs = 200f;
        /// <summary>Queue depth at which the drain runs without a budget to catch up.</summary>
        public const int CatchUpQueueDepth = 2000;
        private const float CatchUpWarnEverySeconds = 30f;
        private static bool catchUpWarned;
        private static float lastCatchUpWarnAt = -1000f;
        /// <summary>
        /// For example, with a Frequency of 10,000,000, 4 ms is 40,000 ticks and 8 ms is 80,000
        /// ticks.
        /// </summary>
        private static readonly long budgetTicks = (long)(PacketBudgetMs * Stopwatch.Frequency / 1000.0);
        private static readonly long stretchedBudgetTicks = (long)(StretchedPacketBudgetMs * Stopwatch.Frequency / 1000.0);

        private static long lastDispatchedCount;
        private static int packetsThisSecond;
        private static float secondStartedAt;

        private void Awake()
        {
            // The first instance wins and survives scene loads. DontDestroyOnLoad only takes root
            // objects, hence the root when the object is parented. Later duplicates destroy their
            // whole GameObject.
            if (Instance == null)
            {
                Instance = this;
                if (transform.parent == null)
                    DontDestroyOnLoad(gameObject);
                else
                    DontDestroyOnLoad(transform.root.gameObject);
                CreateTransport();
                return;
            }
            Destroy(gameObject);
        }

        private void Update()
        {
            transport?.Tick();

            var packetHandler = PacketHandler.Instance;
            // Raw chunk actions and framed packets are summed into one depth, even though they are
            // different units.
            int queueDepth = mainThreadActions.Count + (packetHandler != null ? packetHandler.PendingCount : 0);
            MainThreadQueueDepth = queueDepth;
            if (queueDepth > MaxQueueDepth) MaxQueueDepth = queueDepth;

            long oldestAt = 0;
            // Pending packets come from chunks already taken off the queue, so when any exist they
            // are older than every chunk still queued.
            if (packetHandler != null && packetHandler.PendingCount > 0)
                oldestAt = packetHandler.OldestPendingAt;
            else if (chunkQueuedAt.TryPeek(out long chunkPeek))
                oldestAt = chunkPeek;

            float ageMs = 0f;
            if (oldestAt != 0)
                ageMs = (float)((Stopwatch.GetTimestamp() - oldestAt) * 1000.0 / Stopwatch.Frequency);
            BacklogAgeMs = ageMs;

            // Catch-up starts at a backlog age of 200 ms or more, or at more than 2000 queued
            // items.
            bool catchUp = ageMs >= CatchUpAgeMs || queueDepth > CatchUpQueueDepth;
            if (catchUp)
            {
                CatchUpFrames++;
                float warnNow = UnityEngine.Time.realtimeSinceStartup;
                // At most one warning per catch-up run, and at most one every 30 s across runs.
                // catchUpWarned resets only on a frame that is not catching up.
                if (!catchUpWarned && warnNow - lastCatchUpWarnAt >= CatchUpWarnEverySeconds)
                {
                    lastCatchUpWarnAt = warnNow;
                    UnityEngine.Debug.LogWarning($"[net] backlog {ageMs:F0} ms old, queue {queueDepth} deep - draining without the {PacketBudgetMs} ms budget to catch up");
                }
                catchUpWarned = true;
            }
            else
            {
                catchUpWarned = false;
            }

            RanHitchProbe.MidUpdateMark();
            long updMark = RanHitchProbe.Begin();

            drainClock.Restart();
            // Tiers: a backlog under 100 ms gets 4 ms, 100–199 ms gets 8 ms, and catch-up gets
            // long.MaxValue, which ElapsedTicks never exceeds.
            long packetBudget = catchUp ? long.MaxValue
                : ageMs >= StretchBudgetAgeMs ? stretchedBudgetTicks
                : budgetTicks;
            bool budgetExceeded = false;
            // Framed packets always drain before the next raw chunk action runs, so a new chunk is
            // framed only after the earlier packets are dispatched. Chunk actions themselves are
            // not budgeted, but the packets they frame are.
            while (true)
            {
                if (packetHandler != null && packetHandler.PendingCount > 0)
                {
                    if (!packetHandler.DispatchPending(drainClock, packetBudget))
                    {
                        budgetExceeded = true;
                        break;
                    }
                    continue;
                }

                if (!mainThreadActions.TryDequeue(out var action)) break;
                // A failing action is logged and the drain moves on to the next one.
                try
                {
                    if (action != null)
                        action.Invoke();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError($"Error running network event on main thread: {e.Message}");
                }
            }
            if (budgetExceeded) BudgetStopFrames++;

            RanBuffClient.FlushOthers();
            RanPartyClient.FlushStats();

            RanHitchProbe.End(0, updMark);

            // If the drain emptied without reaching the boundary that clears the
            // drop mark, the mark is stale: release it so the next unrelated run
            // is left alone.
            if (!budgetExceeded && packetHandler != null && packetHandler.DropTrailingFieldPackets)
                packetHandler.DropTrailingFieldPackets = false;

            if (packetHandler != null)
            {
                long dispatched = packetHandler.DispatchedCount;
                // DispatchedCount only grows, so this delta is the number of packets dispatched
                // since the previous frame.
                packetsThisSecond += (int)(dispatched - lastDispatchedCount);
                lastDispatchedCount = dispatched;
            }
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The one-second window uses real time, so timeScale does not affect PacketsPerSecond.
            if (now - secondStartedAt >= 1f)
            {
                PacketsPerSecond = packetsThisSecond;
                packetsThisSecond = 0;
                secondStartedAt = now;
            }

            // Sync connection-timeout check
            if (isConnecting && (UnityEngine.Time.realtimeSinceStartup - connectStartedAt > ConnectTimeoutSeconds))
            {
                // Clearing isConnecting first means the timeout is reported once, not on every
                // later frame.
                isConnecting = false;
                transport?.Close();
                string msg = $"Connection timed out: {serverIp}:{serverPort}";
                UnityEngine.Debug.LogError(msg);
                OnConnectionFailed?.Invoke(msg);
            }
        }

        /// <summary>
        /// Connect with settings values.
        /// </summary>
        public void ConnectToServer()
        {
            ConnectToServer(serverIp, serverPort);
        }

        /// <summary>
        /// Connect to server host and port. ws:// or wss:// hosts use the
        /// WebGL-compatible WebSocket transport: browser builds have no raw
        /// TCP. wss:// additionally needs a TLS endpoint in front of the
        /// server; ws:// is accepted directly.
        /// </summary>
        public void ConnectToServer(string ip, int port)
        {
            try
            {
                // The endpoint is stored before the transport is built, so timeout and failure
                // messages name the host and port being attempted.
                serverIp = ip;
                serverPort = port;
                bool wantWs = !string.IsNullOrEmpty(ip) &&
                    (ip.StartsWith("ws://", System.StringComparison.OrdinalIgnoreCase) ||
                     ip.StartsWith("wss://", System.StringComparison.OrdinalIgnoreCase));
                CreateTransport(wantWs);
                isConnecting = true;
                connectStartedAt = UnityEngine.Time.realtimeSinceStartup;
                transport.Connect(serverIp, serverPort);
                UnityEngine.Debug.Log($"Connecting to server {serverIp}:{serverPort}...");
            }
            catch (Exception e)
            {
                // A failure to start is reported synchronously on the caller's thread, not through
                // the main-thread queue.
                isConnecting = false;
                transport?.Close();
                string msg = $"Connection failed to start: {e.Message}";
                UnityEngine.Debug.LogError(msg);
                OnConnectionFailed?.Invoke(msg);
            }
        }

        private IRanTransport transport;
        /// <summary>Seconds a connection attempt may take before it is reported as timed out.</summary>
        private const float ConnectTimeoutSeconds = 8f;
        private bool isConnecting;
        private float connectStartedAt;
        private bool transportIsManagedWs;

        /// <summary>
        /// Sends binary payload over the established connection.
        /// </summary>
        public void SendData(byte[] data)
        {
            // Null or empty data, and any send while disconnected, are dropped without notice.
            if (data == null || data.Length == 0) return;
            if (!IsConnected) return;
            transport.Send(data);
        }

        private void CreateTransport()
        {
            CreateTransport(false);
        }

        private void CreateTransport(bool wantManagedWebSocket)
        {
            // A transport of the matching kind is reused, so its handlers are not subscribed
            // twice. A replacement gets a fresh set of handlers.
            if (transport != null && transportIsManagedWs == wantManagedWebSocket)
                return;

            transport?.Close();
            // WebGL builds have no raw TCP; the transport choice is made once
            // here, not scattered as conditionals through the framing.
            transport = wantManagedWebSocket
                ? new ManagedWebSocketTransport()
                : new TcpRanTransport();
            transportIsManagedWs = wantManagedWebSocket;

            // Transport events can fire on background threads, so each handler only queues work
            // for Update. DataReceived is the exception and records its timestamps first.
            transport.ConnectSucceeded += () => EnqueueMainThread(() =>
            {
                isConnecting = false;
                // The grace window must not bill the dial as server silence.
                NoteServerDataNow();
                UnityEngine.Debug.Log("Connected to server successfully.");
                OnConnected?.Invoke();
            });
            transport.ConnectFailed += message => EnqueueMainThread(() =>
            {
                isConnecting = false;
                UnityEngine.Debug.LogError(message);
                OnConnectionFailed?.Invoke(message);
            });
            transport.DataReceived += (data, length) => {
                // The stamp is taken on the receiving thread, so backlog age includes the time
                // spent waiting in the main-thread queue.
                long chunkAt = Stopwatch.GetTimestamp();
                Interlocked.Exchange(ref lastServerDataAt, chunkAt);
                chunkQueuedAt.Enqueue(chunkAt);
                EnqueueMainThread(() =>
                {
                    // Stamps and chunk actions are queued in the same order, so the head stamp
                    // belongs to this chunk.
                    chunkQueuedAt.TryDequeue(out _);
                    // PacketHandler.HandleRawData reads these two values during the invoke below,
                    // so they must be set first.
                    CurrentChunkSeq++;
                    CurrentChunkReceivedAt = chunkAt;
                    // Chunk boundaries carry no meaning at this layer: the
                    // header carries the payload length and PacketHandler owns
                    // the reassembly buffer.
                    OnPacketReceived?.Invoke(data, length);
                });
            };
            transport.Faulted += message => EnqueueMainThread(() => UnityEngine.Debug.LogError(message));

            // A remote close ends the session the same way as a local disconnect.
            transport.DisconnectRequested += Disconnect;
        }

        /// <summary>
        /// Gracefully closes the connection.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                UnityEngine.Debug.LogWarning($"[net] Disconnect() called while {(GameSession.HasCharacter ? $"in world map {GameSession.MapId}" : "not in world")}\n{System.Environment.StackTrace}");
                isConnecting = false;
                // The transport closes at once, but OnDisconnected, and with it
                // PacketHandler.ClearAll, runs in a later drain. Packets already pending are
                // dispatched before it runs.
                transport?.Close();
                EnqueueMainThread(() =>
                {
                    UnityEngine.Debug.Log("Disconnected from server.");
                    OnDisconnected?.Invoke();
                });
            }
            catch (Exception ex)
            {
                EnqueueMainThread(() =>
                {
                    UnityEngine.Debug.LogError($"Error disconnecting: {ex.Message}");
                });
            }
        }

        private void EnqueueMainThread(Action action)
        {
            mainThreadActions.Enqueue(action);
        }

        /// <summary>
        /// Ensures socket is properly closed on game quit.
        /// </summary>
        private void OnApplicationQuit()
        {
            Disconnect();
        }
    }
}
