// Stand-in for UnityEngine.Networking: real HTTP with HttpClient on a background thread, reported as
// Unity reports it. Setting: when SERVER_URL is set (e.g. http://127.0.0.1:5080), every request goes
// to that scheme, host and port with its own path and query.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Runs each request as a thread-pool task through one shared HttpClient with no client
    /// timeout. It reads the whole body in 16 KB chunks, counting downloadedBytes as it goes, and
    /// hands the buffer to the download handler only after the last chunk. The outcome fields are
    /// written by that background task, and isDone is set in a finally block, so callers poll
    /// isDone before reading result, error or data.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> requestHeaders = new();
        private readonly ConcurrentDictionary<string, string> responseHeaders = new(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cancellation = new();
        private volatile bool done;
        private long received;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        public static UnityWebRequest Get(string url) => new(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// Each call starts another send here, where Unity throws InvalidOperationException on a
        /// second send.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Task.Run(Send);
            return new UnityWebRequestAsyncOperation(this);
        }

        public void Dispose() => cancellation.Cancel();

        private async Task Send()
        {
            if (timeout > 0) cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), Target(url));
                if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var header in requestHeaders)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (message.Content != null) message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                    }
                    else message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                foreach (var header in response.Headers.Concat(response.Content.Headers)) responseHeaders[header.Key] = string.Join(", ", header.Value);
                responseCode = (long)response.StatusCode;
                var body = new MemoryStream();
                var stream = await response.Content.ReadAsStreamAsync(cancellation.Token);
                var chunk = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(chunk, cancellation.Token)) > 0)
                {
                    body.Write(chunk, 0, read);
                    Interlocked.Add(ref received, read);
                }
                downloadHandler?.Receive(body.ToArray());
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException or IOException)
            {
                result = Result.ConnectionError;
                error = e.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain }
                    ? "Cannot resolve destination host"
                    : "Cannot connect to destination host";
            }
            finally
            {
                done = true;
            }
        }

        private static Uri Target(string url)
        {
            var uri = new Uri(url);
            var server = Environment.GetEnvironmentVariable("SERVER_URL");
            return string.IsNullOrEmpty(server) ? uri : new Uri(new Uri(server), uri.PathAndQuery);
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }

    public abstract class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }
}
