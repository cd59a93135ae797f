using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RanUnityClient.Network
{
    /// <summary>
    /// The Ran protocol over a plain TCP socket. Connect and receive run on a
    /// background task; sends are queued in order on the same socket.
    /// </summary>
    public sealed class TcpRanTransport : IRanTransport
    {
        private TcpClient client;
        private NetworkStream stream;
        private CancellationTokenSource cts;
        private readonly object sendGate = new object();
        /// <summary>Set once connected; cleared as soon as the receive loop ends or Close runs.</summary>
        private volatile bool open;

        public bool Connected => open && client != null && stream != null;

        public event Action ConnectSucceeded;
        public event Action<string> ConnectFailed;
        public event Action<byte[], int> DataReceived;
        public event Action<string> Faulted;
        public event Action DisconnectRequested;

        public void Connect(string host, int port)
        {
            // A second Connect replaces the first attempt; the old receive loop sees that its
            // client is no longer current and stays quiet.
            Close();
            var tcp = new TcpClient { NoDelay = true };
            var tokenSource = new CancellationTokenSource();
            client = tcp;
            cts = tokenSource;

            Task.Run(async () =>
            {
                try
                {
                    await tcp.ConnectAsync(host, port, tokenSource.Token);
                }
                catch (Exception e)
                {
                    if (!tokenSource.IsCancellationRequested && client == tcp)
                        ConnectFailed?.Invoke("TCP connect failed (" + host + ":" + port + "): " + e.Message);
                    return;
                }
                if (tokenSource.IsCancellationRequested || client != tcp) return;
                stream = tcp.GetStream();
                open = true;
                ConnectSucceeded?.Invoke();
                await ReceiveLoopAsync(tcp, stream, tokenSource.Token);
            });
        }

        private async Task ReceiveLoopAsync(TcpClient tcp, NetworkStream ns, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A fresh buffer per read: the chunk is queued for the main thread and read
                    // later, so the next read must not overwrite it.
                    var buffer = new byte[16384];
                    int read = await ns.ReadAsync(buffer, 0, buffer.Length, token);
                    if (read <= 0) break;   // orderly close by the server
                    DataReceived?.Invoke(buffer, read);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested && client == tcp)
                    Faulted?.Invoke("TCP receive error: " + e.Message);
            }

            // Only a connection that is still the current one reports the drop.
            if (!token.IsCancellationRequested && client == tcp)
            {
                open = false;
                DisconnectRequested?.Invoke();
            }
        }

        public void Send(byte[] data)
        {
            NetworkStream ns = stream;
            CancellationTokenSource tokenSource = cts;
            if (ns == null || tokenSource == null || data == null) return;
            try
            {
                // One writer at a time, so two packets never interleave on the wire.
                lock (sendGate)
                    ns.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                if (!tokenSource.IsCancellationRequested && stream == ns)
                    Faulted?.Invoke("TCP send error: " + e.Message);
            }
        }

        public void Close()
        {
            TcpClient tcp = client;
            CancellationTokenSource tokenSource = cts;
            // Cleared first, so callbacks of the old connection see that it is gone.
            open = false;
            client = null;
            stream = null;
            cts = null;
            if (tokenSource != null)
            {
                try { tokenSource.Cancel(); } catch { }
                tokenSource.Dispose();
            }
            if (tcp != null)
            {
                try { tcp.Close(); } catch { }
            }
        }

        /// <summary>Nothing to pump: the socket work runs on its own task.</summary>
        public void Tick()
        {
        }
    }
}
