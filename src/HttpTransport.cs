/*
 * Sends every client HTTP request through one shared HttpClient with a 60-second timeout. JSON
 * calls and uploads both end in the private SendAsync: Request builds the message and its headers,
 * the reply body is read as text, and the status and parsed JSON go into an ApiResponse.
 * Exceptions are turned into an ApiError by ErrorOf and returned with status 0. Uploads copy the
 * whole multipart form into a ProgressContent, which reports 0 to 99 while writing; SendAsync
 * reports 100 once the reply is read. GetBytesAsync uses the same headers but returns raw bytes,
 * or null on failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelriLia.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.Client.Core
{
    /// <summary>
    /// The one place the client sends requests: JSON calls, multipart uploads and downloads, each with the
    /// SDK headers. It never throws; a failure comes back as an unsuccessful reply carrying its error.
    /// </summary>
    internal sealed class HttpTransport
    {
        /// <summary>
        /// Static, so every instance shares one client and its 60-second timeout, uploads included;
        /// a timeout while the caller's token is not cancelled ends in ErrorOf as NetworkError.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly ElsaZaConfig _config;
        /// <summary>
        /// Device id and token are delegates called on each request, so a changed token takes
        /// effect on the next call.
        /// </summary>
        private readonly Func<string> _deviceId;
        private readonly Func<string> _token;
        private readonly Action<string> _log;

        internal HttpTransport(ElsaZaConfig config, Func<string> deviceId, Func<string> token, Action<string> log)
        {
            _config = config;
            _deviceId = deviceId;
            _token = token;
            _log = log;
        }

        internal string BaseUrl => (_config.ServerUrl ?? string.Empty).Trim().TrimEnd('/');

        /// <summary>An absolute URL as is; a relative one against the server's base address.</summary>
        internal string Absolute(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute)) { return url ?? string.Empty; }
            return BaseUrl + (url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url);
        }

        internal Task<ApiResponse> SendAsync(HttpMethod method, string path, JObject body = null, string messageSession = null, CancellationToken ct = default(CancellationToken))
        {
            // Without a body the request carries no content; a body is sent as compact UTF-8 JSON.
            var content = body == null ? null : new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return SendAsync(method, path, content, messageSession, null, ct);
        }

        /// <summary>Posts a multipart form, reporting 0..100 while the body is written; cancellable.</summary>
        internal async Task<ApiResponse> UploadAsync(string path, MultipartFormDataContent form, IProgress<int> progress, CancellationToken ct, string messageSession = null)
        {
            ProgressContent content;
            using (form)
            {
                // The form is buffered fully in memory so its length is known and progress can be
                // computed; the form is disposed once its bytes are copied.
                content = new ProgressContent(await form.ReadAsByteArrayAsync().ConfigureAwait(false), form.Headers.ContentType, progress, ct);
            }
            // Passing progress lets SendAsync report the final 100 after the reply arrives.
            return await SendAsync(HttpMethod.Post, path, content, messageSession, progress, ct).ConfigureAwait(false);
        }

        /// <summary>Downloads bytes (relative URLs resolve against the server); null on any failure.</summary>
        internal async Task<byte[]> GetBytesAsync(string url, string messageSession)
        {
            try
            {
                using (var request = Request(HttpMethod.Get, url, messageSession))
                using (var reply = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    // A non-success status gives null without reading the body, so callers cannot
                    // tell it from an exception.
                    return reply.IsSuccessStatusCode ? await reply.Content.ReadAsByteArrayAsync().ConfigureAwait(false) : null;
                }
            }
            catch (Exception ex)
            {
                _log("GET " + url + " failed: " + ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>Maps an exception to an error: refused or unreachable is ServerOffline, cancelled is UPLOAD_CANCELLED.</summary>
        internal static ApiError ErrorOf(Exception ex, bool cancelled)
        {
            var message = ex.GetBaseException().Message;
            // Any request whose token was cancelled maps to UPLOAD_CANCELLED, JSON calls included;
            // a timeout with an uncancelled token falls through to the checks below.
            if (cancelled && ex is OperationCanceledException) { return new ApiError(ApiErrorCode.ServerError, "UPLOAD_CANCELLED", message); }
            // The chain is walked because the socket or web error can sit beneath wrapper
            // exceptions.
            for (var e = ex; e != null; e = e.InnerException)
            {
                var socket = e as SocketException;
                var web = e as WebException;
                if ((socket != null && (socket.SocketErrorCode == SocketError.ConnectionRefused || socket.SocketErrorCode == SocketError.HostNotFound
                        || socket.SocketErrorCode == SocketError.HostUnreachable || socket.SocketErrorCode == SocketError.NetworkUnreachable))
                    || (web != null && (web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure)))
                {
                    return new ApiError(ApiErrorCode.ServerOffline, null, message);
                }
            }
            // Any other failure, such as a timeout or a reset connection, counts as a network
            // error.
            return new ApiError(ApiErrorCode.NetworkError, null, message);
        }

        private async Task<ApiResponse> SendAsync(HttpMethod method, string path, HttpContent content, string messageSession, IProgress<int> progress, CancellationToken ct)
        {
            try
            {
                using (var request = Request(method, path, messageSession))
                {
                    request.Content = content;
                    using (var reply = await Http.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        // The body is read for every status, so error replies are logged and
                        // parsed too.
                        var text = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
                        progress?.Report(100);
                        var status = (int)reply.StatusCode;
                        // Status 400 and above is logged with its body but still returned as a
                        // normal response carrying that status, not as an error.
                        if (status >= 400) { _log(method + " " + path + " -> " + status + " " + text); }
                        return new ApiResponse(status, Json.Parse(text), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Status 0 in the response marks that no reply was received.
                var error = ErrorOf(ex, ct.IsCancellationRequested);
                _log(method + " " + path + " failed: " + error.Code + " " + error.Message);
                return new ApiResponse(0, null, error);
            }
        }

        private HttpRequestMessage Request(HttpMethod method, string path, string messageSession)
        {
            var url = Absolute(path);
            var request = new HttpRequestMessage(method, url);
            var headers = request.Headers;
            // Turns off Expect: 100-continue, so the body is sent at once instead of waiting for
            // the server's go-ahead.
            headers.ExpectContinue = false;
            headers.TryAddWithoutValidation("X-App-Id", _config.AppId ?? string.Empty);
            headers.TryAddWithoutValidation("X-Device-Id", _deviceId());
            headers.TryAddWithoutValidation("X-Client-Os", ElsaZaClient.ClientOsName);
            if (!string.IsNullOrWhiteSpace(ErrorText.Language)) { headers.TryAddWithoutValidation("Accept-Language", ErrorText.Language); }
            var token = _token();
            // The bearer token goes only to the configured server, never to a foreign host.
            if (!string.IsNullOrEmpty(token) && url.StartsWith(BaseUrl + "/", StringComparison.OrdinalIgnoreCase))
            {
                headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (!string.IsNullOrEmpty(messageSession)) { headers.TryAddWithoutValidation("X-Message-Session", messageSession); }
            return request;
        }

        /// <summary>A prepared body written in chunks, reporting progress and honouring cancellation.</summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly byte[] _bytes;
            private readonly IProgress<int> _progress;
            private readonly CancellationToken _ct;

            internal ProgressContent(byte[] bytes, MediaTypeHeaderValue type, IProgress<int> progress, CancellationToken ct)
            {
                _bytes = bytes;
                _progress = progress;
                _ct = ct;
                Headers.ContentType = type;
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                // An empty body skips the loop, so no progress is reported and nothing is divided
                // by zero.
                for (var sent = 0; sent < _bytes.Length;)
                {
                    // Cancellation is checked between chunks, so a cancel stops the upload within
                    // one 16 KiB write.
                    _ct.ThrowIfCancellationRequested();
                    var count = Math.Min(16384, _bytes.Length - sent);
                    await stream.WriteAsync(_bytes, sent, count, _ct).ConfigureAwait(false);
                    sent += count;
                    // Example for 40000 bytes: 16384 sent reports 40, 32768 reports 81, 40000
                    // reports 99; the long product avoids int overflow for bodies over about 21
                    // MB.
                    _progress?.Report((int)(sent * 99L / _bytes.Length));
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // A known length lets the request send a Content-Length header instead of chunked
                // encoding.
                length = _bytes.Length;
                return true;
            }
        }
    }
}
