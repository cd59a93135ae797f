// Stand-in for the game server (not the real server): the listener, the dispatch table and the heartbeat.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// Marks a method of <see cref="Server"/> as the handler of one client message:
    /// <c>[Packet(Msg.X)] void OnX(Session s, PacketReader r)</c>. Each area keeps its handlers in
    /// a file of its own (a part of the partial class); they are found by reflection at start.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class PacketAttribute : Attribute
    {
        public readonly uint Type;
        public PacketAttribute(uint type) { Type = type; }
    }

    /// <summary>
    /// One process serving the login and the game protocol on 127.0.0.1. A task per
    /// connection reads framed packets and runs their handlers; all state lives in
    /// <see cref="Store"/> and is guarded by <see cref="Gate"/>, so handlers run one at a time.
    /// </summary>
    public sealed partial class Server
    {
        public readonly Options Options;
        public readonly Store Store = new Store();
        /// <summary>Held while a handler runs; handlers of all sessions are serialised by it.</summary>
        public readonly object Gate = new object();

        private readonly Dictionary<uint, Action<Session, PacketReader>> handlers = new Dictionary<uint, Action<Session, PacketReader>>();
        private readonly ConcurrentDictionary<int, Session> sessions = new ConcurrentDictionary<int, Session>();
        private TcpListener listener;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private int nextSessionId;

        /// <summary>Seconds between heartbeats, and the silence after which a session is dropped.</summary>
        public const int HeartbeatSeconds = 20;
        public const int SilenceLimitSeconds = 90;

        public Server(Options options)
        {
            Options = options;
            Store.Open(options.DataPath);
            foreach (MethodInfo method in typeof(Server).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (PacketAttribute attribute in method.GetCustomAttributes<PacketAttribute>())
                {
                    var handler = (Action<Session, PacketReader>)Delegate.CreateDelegate(typeof(Action<Session, PacketReader>), this, method);
                    if (handlers.ContainsKey(attribute.Type))
                        throw new InvalidOperationException($"two handlers for message {attribute.Type}");
                    handlers[attribute.Type] = handler;
                }
            }
            RegisterHttp();
        }

        public IEnumerable<Session> Sessions => sessions.Values;

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Options.Port);
            listener.Start();
            Task.Run(AcceptLoop);
            Task.Run(HeartbeatLoop);
            StartHttp();
        }

        public void Stop()
        {
            stopping.Cancel();
            try { listener?.Stop(); } catch { }
            StopHttp();
            foreach (Session s in sessions.Values) s.Close();
        }

        private async Task AcceptLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stopping.Token);
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                var session = new Session(Interlocked.Increment(ref nextSessionId), client);
                sessions[session.Id] = session;
                Log(session, "connected");
                _ = Task.Run(() => ReceiveLoop(session));
            }
        }

        private async Task ReceiveLoop(Session session)
        {
            var buffer = new byte[16384];
            var pending = new List<byte>();
            try
            {
                while (!stopping.IsCancellationRequested)
                {
                    int read = await session.Stream.ReadAsync(buffer, 0, buffer.Length, stopping.Token);
                    if (read <= 0) break;
                    pending.AddRange(new ArraySegment<byte>(buffer, 0, read));
                    while (pending.Count >= Framing.HeaderSize)
                    {
                        uint size = BitConverter.ToUInt32(pending.GetRange(0, 4).ToArray(), 0);
                        if (size < Framing.HeaderSize)
                        {
                            Log(session, $"bad packet size {size}, closing");
                            return;
                        }
                        if (pending.Count < size) break;
                        uint type = BitConverter.ToUInt32(pending.GetRange(4, 4).ToArray(), 0);
                        byte[] payload = pending.GetRange(Framing.HeaderSize, (int)size - Framing.HeaderSize).ToArray();
                        pending.RemoveRange(0, (int)size);
                        Dispatch(session, type, payload);
                    }
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Log(session, "receive error: " + e.Message);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                sessions.TryRemove(session.Id, out _);
                lock (Gate) OnSessionClosed(session);
                session.Close();
                Log(session, "disconnected");
            }
        }

        private void Dispatch(Session session, uint type, byte[] payload)
        {
            session.LastHeard = DateTime.UtcNow;
            if (!handlers.TryGetValue(type, out Action<Session, PacketReader> handler))
            {
                Log(session, $"no handler for message {type} ({payload.Length} bytes)");
                return;
            }
            lock (Gate)
            {
                try
                {
                    handler(session, new PacketReader(payload));
                    SyncSight();
                }
                catch (Exception e)
                {
                    Log(session, $"handler of {type} failed: {e}");
                }
            }
        }

        /// <summary>Called under <see cref="Gate"/> when a connection ends; each area forgets the session here.</summary>
        private void OnSessionClosed(Session session)
        {
            OnLoginSessionClosed(session);
            OnWorldSessionClosed(session);
            OnWorld2SessionClosed(session);
            OnSocialSessionClosed(session);
            OnPlaySessionClosed(session);
            OnWindowsSessionClosed(session);
        }

        // Each area that keeps per-session state implements its hook in its own file.
        partial void OnWorld2SessionClosed(Session session);
        partial void OnSocialSessionClosed(Session session);
        partial void OnPlaySessionClosed(Session session);
        partial void OnWindowsSessionClosed(Session session);

        private async Task HeartbeatLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), stopping.Token); }
                catch (OperationCanceledException) { return; }
                foreach (Session s in sessions.Values)
                {
                    if ((DateTime.UtcNow - s.LastHeard).TotalSeconds > SilenceLimitSeconds)
                    {
                        Log(s, "silent too long, closing");
                        s.Close();
                        continue;
                    }
                    s.Send(Msg.HeartbeatClientReq, (byte[])null);
                }
            }
        }

        /// <summary>The client's heartbeat answer carries a 13-byte key; hearing it is all that matters.</summary>
        [Packet(Msg.HeartbeatClientAns)]
        private void OnHeartbeatAnswer(Session s, PacketReader r)
        {
        }

        public static void Log(Session s, string message)
        {
            Console.WriteLine(s != null ? $"[server] #{s.Id} {message}" : "[server] " + message);
        }
    }
}
