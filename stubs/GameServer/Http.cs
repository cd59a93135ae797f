// Stand-in for the game server (not the real server): the web calls of the client, served on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace GameServer
{
    /// <summary>
    /// Marks a method of <see cref="Server"/> as the answer to one HTTP path:
    /// <c>[Http("/path")] HttpReply OnX(HttpListenerRequest request)</c>. The path is matched
    /// without the query string; each area adds its paths in a file of its own.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class HttpAttribute : Attribute
    {
        public readonly string Path;
        public HttpAttribute(string path) { Path = path; }
    }

    public sealed class HttpReply
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = Array.Empty<byte>();

        public static HttpReply Text(string text, string contentType = "text/plain; charset=utf-8")
            => new HttpReply { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text ?? string.Empty) };

        public static HttpReply NotFound() => new HttpReply { Status = 404, Body = Encoding.UTF8.GetBytes("not found") };
    }

    public sealed partial class Server
    {
        private readonly Dictionary<string, Func<HttpListenerRequest, HttpReply>> httpPaths =
            new Dictionary<string, Func<HttpListenerRequest, HttpReply>>(StringComparer.OrdinalIgnoreCase);
        private HttpListener http;

        private void RegisterHttp()
        {
            foreach (MethodInfo method in typeof(Server).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (HttpAttribute attribute in method.GetCustomAttributes<HttpAttribute>())
                {
                    httpPaths[attribute.Path] = (Func<HttpListenerRequest, HttpReply>)Delegate.CreateDelegate(
                        typeof(Func<HttpListenerRequest, HttpReply>), this, method);
                }
            }
        }

        private void StartHttp()
        {
            http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{Options.HttpPort}/");
            http.Start();
            Task.Run(HttpLoop);
        }

        private void StopHttp()
        {
            try { http?.Stop(); } catch { }
        }

        private async Task HttpLoop()
        {
            while (http != null && http.IsListening)
            {
                HttpListenerContext context;
                try { context = await http.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpReply reply;
            string path = context.Request.Url != null ? context.Request.Url.AbsolutePath : "/";
            try
            {
                if (httpPaths.TryGetValue(path, out Func<HttpListenerRequest, HttpReply> handler))
                {
                    lock (Gate) reply = handler(context.Request);
                }
                else reply = HttpReply.NotFound();
            }
            catch (Exception e)
            {
                reply = new HttpReply { Status = 500, Body = Encoding.UTF8.GetBytes(e.Message) };
            }
            Log(null, $"http {context.Request.HttpMethod} {path} -> {reply.Status}");
            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>The same servers.ini the version answer carries.</summary>
        [Http("/servers.ini")]
        private HttpReply OnServersIni(HttpListenerRequest request) => HttpReply.Text(ServersIni());
    }
}
