// Stand-in for the Unity engine (not the engine): UnityWebRequest doing real HTTP, always to this machine (see LocalUrl).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract partial class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        /// <summary>
        /// This always decodes as UTF-8, while Unity uses the charset named in the response's
        /// Content-Type and falls back to UTF-8.
        /// </summary>
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler { }

    public abstract partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    /// <summary>The send of a request: done when its HTTP call has finished.</summary>
    public sealed partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        bool signalled;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; }

        /// <summary>The background call finishes the request; the first look from the frame loop raises completed.</summary>
        public override bool isDone
        {
            get
            {
                if (!webRequest.isDone) return false;
                if (!signalled) { signalled = true; SetDone(); }
                return true;
            }
        }

    }

    /// <summary>
    /// Real HTTP through HttpClient on a background task. The outcome (result, code, error, body)
    /// is written before isDone turns true, so a coroutine that waited on the send reads it whole.
    /// </summary>
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        const string kHttpVerbGET = "GET";

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        bool sent;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        /// <summary>
        /// This stub lets url, method and timeout change after SendWebRequest, while Unity throws
        /// once the request is sent; the background Run reads them when it starts.
        /// </summary>
        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool isDone => done;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            sent = true;
            Task.Run(Run);
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Points every URL at this machine: the scheme, host and port are replaced by
        /// http:// and RAN_WEB_HOST (default 127.0.0.1:6080), keeping path and query, so that no run
        /// of the stand-in reaches any other host.
        /// </summary>
        internal static string LocalUrl(string url)
        {
            string host = Environment.GetEnvironmentVariable("RAN_WEB_HOST");
            if (string.IsNullOrEmpty(host)) host = "127.0.0.1:6080";
            string pathAndQuery = Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? u.PathAndQuery : "/" + (url ?? "").TrimStart('/');
            return "http://" + host + pathAndQuery;
        }

        async Task Run()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), LocalUrl(url));
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                }
                foreach (var h in headers)
                {
                    if (message.Content != null && h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                    else if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }

                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var response = await client.SendAsync(message, limit.Token).ConfigureAwait(false);
                byte[] body = await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);

                if (downloadHandler != null) downloadHandler.data = body;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = cancel.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host (" + e.GetBaseException().Message + ")";
            }
            finally
            {
                done = true;
            }
        }

        public void Abort() => cancel.Cancel();

        public void Dispose()
        {
            if (!done) cancel.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
