// Stands in for UnityEngine.Networking.UnityWebRequest and UnityWebRequestAsyncOperation, over HttpClient and file:// URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    /// <summary>One HTTP or file request; it completes on the main thread through the player loop.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        /// <summary>The outcome of a request.</summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> requestHeaders = new(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private volatile bool aborted;
        private long received;
        private long expected = -1;

        /// <summary>Creates a request with the given method; it has no handlers.</summary>
        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>Creates a request with the given method and handlers.</summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>
        /// Unity throws InvalidOperationException when url, method or a handler is set after
        /// SendWebRequest. These stub properties accept a change at any time. SendAsync reads url,
        /// method and the handlers only once its task runs.
        /// </summary>
        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>The share of the body received, 0 while the length is unknown, 1 when done.</summary>
        public float downloadProgress
        {
            get
            {
                long total = Interlocked.Read(ref expected);
                return isDone ? 1f : total > 0 ? (float)Interlocked.Read(ref received) / total : 0f;
            }
        }

        /// <summary>A GET request that keeps the body in memory.</summary>
        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        /// <summary>Escapes a string for a URL query, spaces as '+'.</summary>
        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        /// <summary>
        /// Unity throws for a null or empty name and refuses header changes once the request is
        /// sent. This stub stores any pair at any time, replacing an earlier value whose name
        /// differs only in case.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            requestHeaders[name] = value;
        }

        /// <summary>Starts the request; its state changes only on the main thread.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            }

            operation = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0)
            {
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }

            Task.Run(async () =>
            {
                (Result outcome, long code, string message) = await SendAsync(cancel.Token);
                PlayerLoop.Post(() => Finish(outcome, code, message));
            });
            return operation;
        }

        /// <summary>Stops a request in flight; it then ends with a connection error.</summary>
        public void Abort()
        {
            if (!isDone)
            {
                aborted = true;
                cancel.Cancel();
            }
        }

        /// <summary>Aborts the request if still running and releases its handlers.</summary>
        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        private async Task<(Result, long, string)> SendAsync(CancellationToken token)
        {
            try
            {
                Uri uri = new Uri(HostMap.Apply(url));
                if (uri.IsFile)
                {
                    using FileStream file = File.OpenRead(uri.LocalPath);
                    Interlocked.Exchange(ref expected, file.Length);
                    await Receive(file, token);
                    return (Result.Success, 200, null);
                }

                using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), uri);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    requestHeaders.TryGetValue("Content-Type", out string contentType);
                    message.Content.Headers.ContentType =
                        MediaTypeHeaderValue.Parse(contentType ?? uploadHandler.contentType ?? "application/octet-stream");
                }

                foreach (KeyValuePair<string, string> header in requestHeaders)
                {
                    if (!string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) &&
                        !message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                using HttpResponseMessage response =
                    await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                Interlocked.Exchange(ref expected, response.Content.Headers.ContentLength ?? -1);
                using Stream body = await response.Content.ReadAsStreamAsync(token);
                await Receive(body, token);

                long code = (long)response.StatusCode;
                return code >= 200 && code < 300
                    ? (Result.Success, code, null)
                    : (Result.ProtocolError, code, $"HTTP/1.1 {code} {response.ReasonPhrase}");
            }
            catch (OperationCanceledException)
            {
                return (Result.ConnectionError, 0, aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException)
            {
                return (Result.ConnectionError, 0, "Cannot connect to destination host");
            }
            catch (Exception exception)
            {
                return (Result.ConnectionError, 0, exception.Message);
            }
        }

        private Task Receive(Stream body, CancellationToken token)
        {
            return downloadHandler == null
                ? body.CopyToAsync(Stream.Null, token)
                : downloadHandler.ReceiveAsync(body, total => Interlocked.Exchange(ref received, total), token);
        }

        private void Finish(Result outcome, long code, string message)
        {
            result = outcome;
            responseCode = code;
            error = message;
            isDone = true;
            if (downloadHandler != null)
            {
                downloadHandler.isDone = true;
            }

            operation.Finish();
        }
    }

    /// <summary>The operation returned by SendWebRequest; yield it or poll isDone.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        /// <summary>The request this operation belongs to.</summary>
        public UnityWebRequest webRequest { get; }

        internal void Finish()
        {
            Complete();
        }
    }
}
