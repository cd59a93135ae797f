/*
 * Carries the client's byte stream over WebSocket binary messages. Connect drops any earlier
 * session, builds the URL and starts a background task that dials and then loops on receives,
 * raising the interface events from that thread. The socket and cts fields mark the current
 * session. Each background path compares its captured socket with the field, so a closed or
 * replaced session raises no events. Sends are chained on one task under a lock.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>The Ran TCP protocol framed over WebSocket binary messages for
    /// WebGL builds, where raw TCP sockets are unavailable. Chunk boundaries
    /// are irrelevant to PacketHandler's reassembly buffer, so each message
    /// is forwarded as-is.</summary>
    public sealed class ManagedWebSocketTransport : IRanTransport
    {
        private ClientWebSocket socket;
        private CancellationTokenSource cts;
        // Serializes SendAsync: ClientWebSocket permits only ONE outstanding
        // send, and the client sends packets from several independent paths
        // each frame.
        private Task sendChain = Task.CompletedTask;
        private readonly object sendGate = new object();

        public bool Connected => socket != null && socket.State == WebSocketState.Open;
        public event Action ConnectSucceeded;
        public event Action<string> ConnectFailed;
        public event Action<byte[], int> DataReceived;
        public event Action<string> Faulted;
        public event Action DisconnectRequested;

        public void Connect(string host, int port)
        {
            Close();
            bool wss = host.StartsWith("wss://", System.StringComparison.OrdinalIgnoreCase);
            string bare = host.Replace("wss://", "", System.StringComparison.OrdinalIgnoreCase)
                              .Replace("ws://", "", System.StringComparison.OrdinalIgnoreCase)
                              .TrimEnd('/');
            string url = RanWebGlConfig.ResolveUrl(bare, port, bare, wss);
            var ws = new ClientWebSocket();
            var tokenSource = new CancellationTokenSource();
            // The fields are set before the task starts so the socket == ws guards inside it see
            // this attempt as current.
            socket = ws;
            cts = tokenSource;

            Task.Run(async () =>
            {
                try
                {
                    await ws.ConnectAsync(new Uri(url), tokenSource.Token);
                }
                catch (Exception e)
                {
                    // Failure is reported only if Close or a newer Connect has not replaced this
                    // attempt.
                    if (!tokenSource.IsCancellationRequested && socket == ws)
                        ConnectFailed?.Invoke("WebSocket connect failed (" + url + "): " + e.Message);
                    return;
                }
                if (tokenSource.IsCancellationRequested || socket != ws) return;
                ConnectSucceeded?.Invoke();
                await ReceiveLoopAsync(ws, tokenSource.Token);
            });
        }

        private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // A fresh buffer per receive is needed because the handler may keep the array:
                    // NetworkManager queues it for the main thread, so reusing one buffer would
                    // overwrite bytes not yet framed.
                    var buffer = new byte[16384];
                    var segment = new ArraySegment<byte>(buffer);
                    // A message longer than 16384 bytes arrives over several receives;
                    // EndOfMessage is not checked, and each part is forwarded on its own.
                    var result = await ws.ReceiveAsync(segment, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    if (result.Count > 0)
                        DataReceived?.Invoke(buffer, result.Count);
                }
            }
            catch (OperationCanceledException)
            {
                return; // closed or torn down locally; not a remote disconnect
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested && socket == ws)
                    Faulted?.Invoke("WebSocket receive error: " + e.Message);
            }

            // Reached after a Close frame, a socket that left Open, or a receive error; only the
            // current session asks for a disconnect.
            if (!token.IsCancellationRequested && socket == ws)
                DisconnectRequested?.Invoke();
        }

        public void Send(byte[] data)
        {
            // The fields are copied first so a concurrent Close cannot null them partway; before
            // Connect the call does nothing.
            var ws = socket;
            var tokenSource = cts;
            if (ws == null || tokenSource == null || data == null) return;

            lock (sendGate)
            {
                // The async continuation yields a Task<Task>; Unwrap makes the chain wait for
                // SendAsync itself, so the next send starts only after this one ends.
                sendChain = sendChain.ContinueWith(async _ =>
                {
                    try
                    {
                        if (ws.State == WebSocketState.Open)
                            await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, tokenSource.Token);
                    }
                    catch (Exception e)
                    {
                        if (!tokenSource.IsCancellationRequested && socket == ws)
                            Faulted?.Invoke("WebSocket send error: " + e.Message);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously).Unwrap();
            }
        }

        public void Close()
        {
            var tokenSource = cts;
            var ws = socket;
            // Clearing the fields before cancelling makes the background guards fail, so teardown
            // raises no events.
            cts = null;
            socket = null;
            if (tokenSource != null)
            {
                try { tokenSource.Cancel(); } catch { }
                tokenSource.Dispose();
            }
            if (ws != null)
            {
                try { ws.Abort(); } catch { }
                ws.Dispose();
            }
        }

        /// <summary>
        /// Receives run on their own task, so there is nothing to pump per frame.
        /// </summary>
        public void Tick()
        {
        }
    }
}
