/*
 * The central SDK object. It owns the HTTP transport, the AuthClient and the log channel, and
 * keeps small JSON files (device id, app config, ads) in a per-app folder under ApplicationData.
 * The constructor settles the device id before building the transport, which reads the id and the
 * account's access token through delegates. Cached device, config, ad and route-task state is
 * guarded by _gate. Fetched config and ads are swapped in under the lock and written to disk
 * afterwards. Most endpoints return the raw ApiResponse, while ExecuteAsync and the upload helpers
 * wrap calls into an ApiResult without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BelriLia.Client.Core;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The SDK client: create it once with <c>new ElsaZaClient(config)</c>. Its data (session, device id, app config,
    /// ads, logs) lives in ApplicationData/ElsaZa-Core/&lt;appId&gt;/, beside the licence cache of the account centre.
    /// </summary>
    public class ElsaZaClient
    {
        private const string DeviceFile = "device.json";
        private const string ConfigFile = "app-config.json";
        private const string AdsFile = "ads.json";
        private readonly HttpTransport _http;
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the contents of device.json: the deviceId and, once set, the formalOwned flag.
        /// </summary>
        private JObject _device;
        /// <summary>
        /// Stays null until the first successful fetch or the first load of the saved copy.
        /// </summary>
        private JObject _appConfig;
        private AuthMethodConfig _methods;
        /// <summary>
        /// Set only by a successful fetch, never by the offline copy, and never reset once true.
        /// </summary>
        private bool _legalLoaded;
        private JObject _ads;
        /// <summary>
        /// Ensures ads.json is read from disk at most once. A successful fetch also sets it, so the
        /// file is not reread afterwards.
        /// </summary>
        private bool _adsRead;
        private PurchaseRoute _route;
        private string _purchaseUrl;
        /// <summary>
        /// Holds the current or last route fetch; ResolvePurchaseRoute waits on it.
        /// </summary>
        private Task _routeTask;
        /// <summary>
        /// Holds only the most recently started purchase flow; starting another replaces it.
        /// </summary>
        private PurchaseTracker _tracker;

        public ElsaZaClient(ElsaZaConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            DeviceName = Environment.MachineName;
            _device = ReadJson(DeviceFile) ?? new JObject();
            // On first run, or when the file is unreadable, a new 32-character hex id is generated
            // and saved. LogChannel is still null at this point, so a failed save goes unlogged.
            if (string.IsNullOrEmpty(Json.Get<string>(_device, "deviceId")))
            {
                _device["deviceId"] = Guid.NewGuid().ToString("N");
                WriteJson(DeviceFile, _device);
            }
            DeviceId = Json.Get<string>(_device, "deviceId");
            // The folder is passed as a delegate, so it is re-evaluated whenever the channel needs
            // it.
            LogChannel = new LogChannel(() => LogDirectory);
            // The delegates are read at request time. Account is assigned on the next line, so no
            // request may be sent before the constructor finishes.
            _http = new HttpTransport(config, () => DeviceId, () => Account.AccessToken, m => LogChannel.AddLog("http", m));
            Account = new AuthClient(this, _http);
        }

        /// <summary>The client OS sent as X-Client-Os, in purchase URLs and ad events.</summary>
        public static string ClientOsName => "windows";

        /// <summary>The display name trimmed, runs of white space made one space; empty when blank.</summary>
        public static string NormalizeAppDisplayName(string displayName)
        {
            // Runs of whitespace and control characters collapse to one space before trimming, so
            // "  My\tApp\n" becomes "My App".
            return Regex.Replace(displayName ?? string.Empty, @"[\s\p{Cc}]+", " ").Trim();
        }

        public AuthClient Account { get; }

        /// <summary>Null until the app config has been fetched (or loaded from its offline copy).</summary>
        public AuthMethodConfig AuthMethods => _methods;

        public ElsaZaConfig Config { get; }

        /// <summary>Stable id of this installation, kept in device.json.</summary>
        public string DeviceId { get; }

        public string DeviceName { get; }

        public bool IsLoggedIn => Account.IsLoggedIn;

        public bool IsLegalConfigLoaded => _legalLoaded;

        public LogChannel LogChannel { get; }

        public string LogDirectory => Path.Combine(AppFolder, "logs");

        /// <summary>The app's data folder, evaluated at each use.</summary>
        internal string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElsaZa-Core", SafeAppId);

        /// <summary>
        /// A blank AppId maps every call and file to the "unknown" folder and path segment.
        /// </summary>
        private string SafeAppId => string.IsNullOrWhiteSpace(Config.AppId) ? "unknown" : Config.AppId.Trim();

        /// <summary>Runs one call; never throws and never returns null (a transport failure is NetworkError or ServerOffline).</summary>
        public async Task<ApiResult> ExecuteAsync(Func<Task<ApiResponse>> call)
        {
            try
            {
                // ApiResult.From turns a null response into a NetworkError failure.
                return ApiResult.From(await call().ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by call itself, becomes a failed result;
                // false marks it as not cancelled.
                return ApiResult.Fail(HttpTransport.ErrorOf(ex, false));
            }
        }

        /// <summary>Silent sign-in of this device (short timeout; it runs while the caller's UI thread waits).</summary>
        public async Task<BootstrapResult> BootstrapSessionAsync()
        {
            // The token cancels the bootstrap request after 8 seconds, and the source is disposed
            // only after the await completes.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            {
                return new BootstrapResult(await Account.BootstrapAsync(timeout.Token).ConfigureAwait(false));
            }
        }

        /// <summary>Validates the saved session: refreshes it with the refresh token, else checks the token with /v1/me.</summary>
        public async Task<ApiResponse> EnsureSessionAsync()
        {
            // A stored refresh token takes precedence, so a rejected refresh (401 or 403) signs
            // the user out. Without one, the access token is checked against /v1/me.
            if (!string.IsNullOrEmpty(Account.RefreshToken)) { return await Account.RefreshAsync().ConfigureAwait(false); }
            if (Account.IsLoggedIn) { return await Account.GetMeAsync().ConfigureAwait(false); }
            // With no saved session, a 401 reply with INVALID_USER_TOKEN is built locally and no
            // request is sent.
            return new ApiResponse(401, Json.Obj("error", "INVALID_USER_TOKEN", "message", "No saved session"), null);
        }

        /// <summary>True when saved credentials exist and the app config does not turn auto-login off.</summary>
        public bool ShouldAutoLogin()
        {
            // Auto-login is on when the config is not loaded or omits the setting. The access
            // token is checked only when no refresh token is stored.
            return (Json.Get<bool?>(_appConfig, "autoLogin") ?? true) && !string.IsNullOrEmpty(Account.RefreshToken ?? Account.AccessToken);
        }

        /// <summary>True when the config says so or a formal account signed in on this device.</summary>
        public bool IsDeviceOwnedByFormal()
        {
            lock (_gate) { return Json.Get<bool?>(_appConfig, "deviceOwnedByFormal") == true || Json.Get<bool?>(_device, "formalOwned") == true; }
        }

        /// <summary>Fetches the app config; when the server cannot be reached, its last saved copy is used.</summary>
        public async Task FetchAppConfigAsync()
        {
            // A failed reply falls back to the saved file only when nothing is in memory yet.
            // Otherwise the in-memory config stays as it was.
            var reply = await _http.SendAsync(HttpMethod.Get, AppPath("config")).ConfigureAwait(false);
            var body = reply.IsSuccessStatusCode ? reply.JsonBody : (_appConfig == null ? ReadJson(ConfigFile) : null);
            if (body == null) { return; }
            lock (_gate)
            {
                _appConfig = body;
                // The method list is rebuilt each time the config object is replaced, so the two
                // never disagree.
                _methods = new AuthMethodConfig(body);
                _legalLoaded |= reply.IsSuccessStatusCode;
            }
            // Only server replies are saved, so loading the offline copy never rewrites the file.
            if (reply.IsSuccessStatusCode) { WriteJson(ConfigFile, body); }
        }

        public string ResolveUserAgreementUrl() => _http.Absolute(Json.Get<string>(_appConfig, "userAgreementUrl"));

        public string ResolvePrivacyPolicyUrl() => _http.Absolute(Json.Get<string>(_appConfig, "privacyPolicyUrl"));

        /// <summary>Refreshes the ad config (kept in ads.json for the next start).</summary>
        public async Task FetchAdsAsync()
        {
            // The placement and the client OS are fixed query values.
            var reply = await _http.SendAsync(HttpMethod.Get, AppPath("ads") + "?placement=default&clientOs=" + ClientOsName).ConfigureAwait(false);
            // A failed fetch keeps both the in-memory ads and ads.json as they were.
            if (!reply.IsSuccessStatusCode) { return; }
            lock (_gate)
            {
                _ads = reply.JsonBody;
                _adsRead = true;
            }
            WriteJson(AdsFile, reply.JsonBody);
        }

        /// <summary>The last known text marquee ad, or null.</summary>
        public TextMarqueeAd GetTextMarqueeAd()
        {
            JObject ads;
            lock (_gate)
            {
                // A missing file leaves _ads null and still sets the flag, so the disk is not
                // checked again until a fetch succeeds.
                if (!_adsRead) { _ads = ReadJson(AdsFile); _adsRead = true; }
                ads = _ads;
            }
            // Picks the first ad whose type is text_marquee (in any letter case) and whose text is
            // not blank. Its url may be null.
            var ad = ((ads?["ads"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()).FirstOrDefault(a =>
                string.Equals(Json.Get<string>(a, "type"), "text_marquee", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Json.Get<string>(a, "text")));
            return ad == null ? null : new TextMarqueeAd(Json.Get<string>(ad, "text"), Json.Get<string>(ad, "url"));
        }

        /// <summary>Sends an analytics event in the background; never blocks or throws.</summary>
        public void TriggerEvent(string eventName, JObject properties)
        {
            // A null property set is sent as an empty object, and the request is fire-and-forget.
            PostEvent(Json.Obj("name", eventName, "properties", properties ?? new JObject()));
        }

        /// <summary>Signs out on the server; the saved session is cleared even when that call fails.</summary>
        public async Task<ApiResult> LogoutAsync()
        {
            var result = await ExecuteAsync(() => _http.SendAsync(HttpMethod.Post, "/v1/auth/logout")).ConfigureAwait(false);
            // The session is cleared only after the logout request has run, because the transport
            // reads the access token as the request is sent.
            Account.ClearSession();
            return result;
        }

        public async Task<bool> HasBoundEmailAsync()
        {
            try
            {
                var me = await Account.GetMeInfoAsync().ConfigureAwait(false);
                // The provider is matched case-insensitively; a failed profile fetch or any
                // exception gives false.
                return me != null && me.Identities.Any(i => string.Equals(i.Provider, "email", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Bytes of a URL (relative ones against the server, with the user's token); null on failure.</summary>
        public Task<byte[]> DownloadBytesAsync(string url)
        {
            // A blank URL returns a completed null result without sending a request.
            return string.IsNullOrWhiteSpace(url) ? Task.FromResult<byte[]>(null) : _http.GetBytesAsync(url, null);
        }

        public Task<ApiResponse> VerifyLicenseWithUserAsync(AuthClient account) => Post("/v1/license/verify", Json.Obj("deviceId", DeviceId));

        public Task<ApiResponse> GetTrialStatusAsync() => _http.SendAsync(HttpMethod.Get, "/v1/trial/status");

        public Task<ApiResponse> ClaimTrialAsync(string lookupKey) => Post("/v1/trial/claim", Json.Obj("lookupKey", lookupKey, "deviceId", DeviceId));

        public Task<ApiResponse> RedeemCouponAsync(string code) => Post("/v1/redeem", Json.Obj("code", code, "deviceId", DeviceId));

        /// <summary>Starts fetching the purchase route in the background; returns at once.</summary>
        public void PrefetchPurchaseRoute()
        {
            lock (_gate)
            {
                // A new fetch starts only when none is running. A finished fetch, whether it
                // succeeded or failed, allows another.
                if (_routeTask == null || _routeTask.IsCompleted) { _routeTask = Task.Run(FetchRouteAsync); }
            }
        }

        /// <summary>The purchase route, waiting up to 5 s for a pending fetch; null when there is no channel.</summary>
        public PurchaseRoute ResolvePurchaseRoute()
        {
            // Once a route is known, it is returned without locking or waiting.
            if (_route != null) { return _route; }
            Task pending;
            lock (_gate) { pending = _routeTask; }
            // Starts a fetch when none is pending. Reading _routeTask again afterwards picks up
            // the task that was just started.
            if (pending == null || pending.IsCompleted) { PrefetchPurchaseRoute(); }
            lock (_gate) { pending = _routeTask; }
            // Blocks the calling thread for up to five seconds. When the fetch fails or runs
            // longer, _route is still null here.
            pending.Wait(TimeSpan.FromSeconds(5));
            return _route;
        }

        /// <summary>The web checkout URL of the route (or the server's /purchase) with appId and userId.</summary>
        public string BuildPurchaseUrl()
        {
            // With no purchaseUrl from the route, AppId "demo-app" and user "u1", the result is
            // the absolute "/purchase" plus "?appId=demo-app&userId=u1". A URL that already has a
            // query gets "&" instead.
            var url = _http.Absolute(string.IsNullOrWhiteSpace(_purchaseUrl) ? "/purchase" : _purchaseUrl);
            var query = "appId=" + Uri.EscapeDataString(Config.AppId ?? string.Empty);
            if (!string.IsNullOrEmpty(Account.UserId)) { query += "&userId=" + Uri.EscapeDataString(Account.UserId); }
            return url + (url.Contains("?") ? "&" : "?") + query;
        }

        /// <summary>Starts a purchase flow; it becomes <see cref="CurrentPurchaseTracker"/>.</summary>
        public PurchaseTracker BeginPurchaseFlow(string source, string flowId = null)
        {
            var tracker = new PurchaseTracker(this, source, flowId);
            // The assignment is made without _gate, and the previous tracker is simply replaced.
            _tracker = tracker;
            return tracker;
        }

        public PurchaseTracker CurrentPurchaseTracker() => _tracker;

        public Task<ApiResponse> GetAppPayInfoAsync(string appId, string market)
            => _http.SendAsync(HttpMethod.Get, "/v1/apps/" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(appId) ? SafeAppId : appId.Trim())
                + "/pay-info?market=" + Uri.EscapeDataString(market ?? string.Empty));

        public Task<ApiResponse> CreateMicrosoftOrderAsync(AuthClient auth, string lookupKey, string couponCode)
            => Post("/v1/store/microsoft/orders", Json.Obj("lookupKey", lookupKey, "couponCode", couponCode));

        /// <summary>
        /// The order id is escaped into one path segment; a null id gives an empty segment.
        /// </summary>
        public Task<ApiResponse> GetMicrosoftKeyTicketAsync(AuthClient auth, string orderId) => Post(OrderPath(orderId) + "/ticket", null);

        public Task<ApiResponse> VerifyMicrosoftPurchaseAsync(AuthClient auth, string orderId, string collectionsKey, string receipt, string deviceId)
            => Post(OrderPath(orderId) + "/verify", Json.Obj("collectionsKey", collectionsKey, "receipt", receipt, "deviceId", deviceId));

        public Task<ApiResponse> CreateMessageSessionAsync() => Post("/v1/messages/session", null);

        /// <summary>
        /// The session token is passed in the fourth argument, separately from the account token.
        /// </summary>
        public Task<ApiResponse> GetMessageThreadAsync(string sessionToken) => _http.SendAsync(HttpMethod.Get, "/v1/messages/thread", null, sessionToken);

        /// <summary>Posts a message as multipart: content and images[] parts with their file names and types.</summary>
        public Task<ApiResponse> SendMessageAsync(string sessionToken, string content, IEnumerable<MessageImageUpload> images)
        {
            var form = new MultipartFormDataContent();
            Part(form, Text(content), "content");
            // A null image list sends only the content part. An image without a file name is sent
            // as "image".
            foreach (var image in images ?? Enumerable.Empty<MessageImageUpload>())
            {
                Part(form, FilePart(image.Data, image.MimeType), "images[]", image.FileName ?? "image");
            }
            return _http.UploadAsync("/v1/messages", form, null, CancellationToken.None, sessionToken);
        }

        public Task<ApiResponse> MarkMessageReadAsync(string sessionToken, string messageId)
            => _http.SendAsync(HttpMethod.Post, "/v1/messages/" + Uri.EscapeDataString(messageId ?? string.Empty) + "/read", null, sessionToken);

        public Task<byte[]> GetMessageImageBytesAsync(string sessionToken, string imageId)
            => _http.GetBytesAsync("/v1/messages/images/" + Uri.EscapeDataString(imageId ?? string.Empty), sessionToken);

        public Task<ApiResponse> ContactDeveloperAsync(string contact, string content) => Post("/v1/support/contact", Json.Obj("contact", contact, "content", content));

        /// <summary>Uploads a problem report with an optional attachment; never throws (cancelled: UPLOAD_CANCELLED).</summary>
        public Task<ApiResult> ReportProblemAsync(string module, string code, string description, JObject context, string filePath, string email,
            string originalFilename, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return UploadAsync("/v1/support/problem-reports", progress, cancellationToken, form =>
            {
                // A blank module or code is replaced by "user_report" or "manual_report".
                Part(form, Text(string.IsNullOrWhiteSpace(module) ? "user_report" : module), "module");
                Part(form, Text(string.IsNullOrWhiteSpace(code) ? "manual_report" : code), "code");
                Part(form, Text(description), "description");
                // A null context is sent as "{}", serialized without indentation.
                Part(form, Text((context ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None)), "context");
                // The email is trimmed, and it is left out when blank.
                if (!string.IsNullOrWhiteSpace(email)) { Part(form, Text(email.Trim()), "email"); }
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    // The attachment is read inside fill, which runs on a pool thread in
                    // UploadAsync, so read errors come back as a failed result rather than an
                    // exception.
                    var name = string.IsNullOrWhiteSpace(originalFilename) ? Path.GetFileName(filePath) : originalFilename;
                    Part(form, FilePart(File.ReadAllBytes(filePath), "application/octet-stream"), "file", name);
                    Part(form, Text(name), "originalFilename");
                }
            });
        }

        /// <summary>Zips the log folder and uploads it with the reason; never throws (cancelled: UPLOAD_CANCELLED).</summary>
        public Task<ApiResult> UploadLogsAsync(string reason, IProgress<int> progress, CancellationToken cancellationToken)
        {
            return UploadAsync("/v1/logs", progress, cancellationToken, form =>
            {
                LogChannel.AddLog("sdk", "log upload: " + reason);
                Part(form, Text(reason ?? string.Empty), "reason");
                // The archive name carries the UTC time in yyyyMMddHHmmss form.
                Part(form, FilePart(LogChannel.Zip(), "application/zip"), "file", "logs-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".zip");
            });
        }

        internal void PostEvent(JObject body)
        {
            // The task is neither awaited nor observed, so the caller never waits and the reply is
            // discarded.
            Task.Run(() => _http.SendAsync(HttpMethod.Post, "/v1/events", body));
        }

        internal void SetFormalOwned(bool owned)
        {
            lock (_gate)
            {
                // When the flag already has the requested value, nothing is written.
                if ((Json.Get<bool?>(_device, "formalOwned") ?? false) == owned) { return; }
                _device["formalOwned"] = owned;
                WriteJson(DeviceFile, _device);
            }
        }

        internal JObject ReadJson(string name)
        {
            try
            {
                var path = Path.Combine(AppFolder, name);
                // A missing file or text that is not a JSON object gives null. IO and access
                // errors do too, while other exceptions propagate.
                return File.Exists(path) ? Json.Parse(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        internal void WriteJson(string name, JObject value)
        {
            try
            {
                // The folder may not exist yet on first use. Failures are only logged, so
                // in-memory state runs ahead of disk.
                Directory.CreateDirectory(AppFolder);
                File.WriteAllText(Path.Combine(AppFolder, name), value.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogChannel?.AddLog("sdk", "cannot save " + name + ": " + ex.Message);
            }
        }

        internal void DeleteFile(string name)
        {
            // Deleting a missing file does not throw, and a missing folder raises an IOException
            // that is swallowed.
            try { File.Delete(Path.Combine(AppFolder, name)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private async Task<ApiResult> UploadAsync(string path, IProgress<int> progress, CancellationToken ct, Action<MultipartFormDataContent> fill)
        {
            try
            {
                // Progress starts at 0 before the form is built.
                progress?.Report(0);
                var form = new MultipartFormDataContent();
                // fill runs on a pool thread. A token cancelled before it starts throws, and the
                // catch below reports that as a cancellation.
                await Task.Run(() => fill(form), ct).ConfigureAwait(false);
                return ApiResult.From(await _http.UploadAsync(path, form, progress, ct).ConfigureAwait(false));
            }
            catch (Exception ex)
            {
                // The token's state at failure time decides whether the error is reported as a
                // cancellation.
                return ApiResult.Fail(HttpTransport.ErrorOf(ex, ct.IsCancellationRequested));
            }
        }

        private async Task FetchRouteAsync()
        {
            // A blank market is sent as "standard".
            var market = string.IsNullOrWhiteSpace(Config.Market) ? "standard" : Config.Market.Trim();
            var reply = await _http.SendAsync(HttpMethod.Get, AppPath("purchase-route") + "?clientOs=" + ClientOsName + "&market=" + Uri.EscapeDataString(market)).ConfigureAwait(false);
            // A failed reply leaves _route null, so the next ResolvePurchaseRoute starts another
            // fetch.
            if (!reply.IsSuccessStatusCode) { return; }
            // The URL is stored before _route, so a caller that sees a route also finds its URL.
            _purchaseUrl = Json.Get<string>(reply.JsonBody, "purchaseUrl");
            // The reply's market wins over the requested one, and executable defaults to false.
            _route = new PurchaseRoute(Json.Get<string>(reply.JsonBody, "market") ?? market, Json.Get<bool?>(reply.JsonBody, "executable") ?? false);
        }

        private Task<ApiResponse> Post(string path, JObject body) => _http.SendAsync(HttpMethod.Post, path, body);

        /// <summary>
        /// AppId "demo-app" with tail "config" gives "/v1/apps/demo-app/config".
        /// </summary>
        private string AppPath(string tail) => "/v1/apps/" + Uri.EscapeDataString(SafeAppId) + "/" + tail;

        private static string OrderPath(string orderId) => "/v1/store/microsoft/orders/" + Uri.EscapeDataString(orderId ?? string.Empty);

        /// <summary>Adds a form part with a quoted name (and file name), the form most servers parse.</summary>
        private static void Part(MultipartFormDataContent form, HttpContent content, string name, string fileName = null)
        {
            // Names are wrapped in quotes explicitly, and quote characters are removed from file
            // names so the header stays well-formed.
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"" + name + "\"",
                FileName = fileName == null ? null : "\"" + fileName.Replace("\"", string.Empty) + "\"",
            };
            form.Add(content);
        }

        private static StringContent Text(string value) => new StringContent(value ?? string.Empty, Encoding.UTF8);

        private static ByteArrayContent FilePart(byte[] data, string mime)
        {
            var part = new ByteArrayContent(data ?? new byte[0]);
            // A blank MIME type falls back to application/octet-stream, and null data gives an
            // empty part.
            part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime);
            return part;
        }
    }
}
