using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RanClient.Tests
{
    /// <summary>
    /// Starts the client as the Player does (Engine.Boot over the game assemblies), on the
    /// engine stand-in, against a game server stand-in on loopback ports of its own.
    /// </summary>
    public sealed class ClientHarness : IDisposable
    {
        public readonly GameServer.Server Server;
        public readonly string Folder;

        public ClientHarness(bool withServer = true)
        {
            Folder = Path.Combine(Path.GetTempPath(), "ran-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("RAN_PLAYERPREFS", Path.Combine(Folder, "prefs.txt"));
            int port, http;
            for (int attempt = 1; ; attempt++)
            {
                port = FreePort(); http = FreePort();
                if (!withServer) break;
                // Another socket of this process may take a port found free before the server binds it.
                Server = new GameServer.Server(new GameServer.Options { Port = port, HttpPort = http, DataPath = null });
                try { Server.Start(); break; }
                catch (Exception) when (attempt < 5) { Server.Stop(); }
            }
            Environment.SetEnvironmentVariable("RAN_WEB_HOST", "127.0.0.1:" + http);
            Engine.Reset();
            Engine.Boot(typeof(RanUnityClient.Boot.RanPcPatchInfo).Assembly,
                        typeof(RanVoice.VoiceBridge).Assembly,
                        typeof(RanUnityClient.Network.NetworkManager).Assembly);
            var net = RanUnityClient.Network.NetworkManager.Instance;
            if (net != null) net.serverPort = port;
        }

        /// <summary>Runs frames until the condition holds; fails after the given seconds of real time.</summary>
        public void Until(Func<bool> condition, string what, float seconds = 10f)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new Xunit.Sdk.XunitException("timed out waiting for " + what + "\n" + Engine.Tree());
                Engine.Frame(1f / 60f);
                System.Threading.Thread.Sleep(1);
            }
        }

        public void Frames(int count) { for (int i = 0; i < count; i++) Engine.Frame(1f / 60f); }

        public static bool Shown(string path) => GameObject.Find(path) != null;

        public void Click(string path) => Assert.True(Engine.Click(path), "no such object: " + path);
        public void Type(string path, string text) => Assert.True(Engine.Type(path, text), "no field at: " + path);

        private static readonly System.Collections.Generic.HashSet<int> given = new System.Collections.Generic.HashSet<int>();

        /// <summary>A loopback port that nothing listens on now, never one given before: the system may hand a port it just freed out again.</summary>
        internal static int FreePort()
        {
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (given.Add(port)) return port;
            }
        }

        public void Dispose()
        {
            // The voice client and bridge are static, as in the engine they live for the process.
            // The voice client forgets this server's voice state (player id, rooms, character)
            // only when its runner sees the world left, and Engine.Reset destroys that runner:
            // leave the world first, as a logout does, so the next client does not start the
            // bridge under this server's player id; then let the bridge log out.
            var net = RanUnityClient.Network.NetworkManager.Instance;
            if (net != null) net.Disconnect();
            RanVoice.VoiceBridge.Stop();
            for (int i = 0; i < 300 && (RanUnityClient.World.RanVoiceClient.ServerKnown || RanVoice.VoiceBridge.State() != "idle"); i++)
            {
                Engine.Frame(1f / 60f);
                System.Threading.Thread.Sleep(1);
            }
            Engine.Reset();
            Server?.Stop();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
