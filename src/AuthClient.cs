/*
 * Keeps the signed-in state of one ElsaZaClient as a small JSON object, mirrored to session.json,
 * and wraps each account endpoint as a call through the shared HttpTransport. Login, register,
 * anonymous, upgrade, merge and refresh replies pass through Session, which stores a successful
 * payload via ApplySession. Only refresh clears the session when the server answers 401 or 403.
 * The session properties read the stored object under _gate, and each write replaces the object
 * whole and saves it. ApplySession marks the device as formally owned for user type 2, and account
 * deletion clears both the session and that mark.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BelriLia.Client.Core;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The account of an <see cref="ElsaZaClient"/>: one long-lived object, signed in or not. It keeps the
    /// session (tokens and user snapshot) in session.json of the app folder, so a restarted host is still
    /// signed in; calls that return a session payload store it before their task completes.
    /// </summary>
    public class AuthClient
    {
        /// <summary>
        /// The name is resolved against the client's app folder by ReadJson, WriteJson and
        /// DeleteFile.
        /// </summary>
        private const string SessionFile = "session.json";
        /// <summary>
        /// This one PATCH method object is shared by the profile update and the device rename.
        /// </summary>
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");
        private readonly ElsaZaClient _client;
        private readonly HttpTransport _http;
        /// <summary>
        /// _gate serialises every read and replacement of _session together with the matching file
        /// write or delete.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// _session is never null: it starts as the saved file or an empty object, and ClearSession
        /// resets it to an empty object.
        /// </summary>
        private JObject _session;
        /// <summary>
        /// 0 until the resume notice has been claimed, then 1 for the life of this object.
        /// </summary>
        private int _resumeSent;

        internal AuthClient(ElsaZaClient client, HttpTransport http)
        {
            _client = client;
            _http = http;
            // A missing, unreadable or non-object file gives an empty session, so the client
            // starts signed out.
            _session = client.ReadJson(SessionFile) ?? new JObject();
        }

        public string AppId => _client.Config.AppId;

        public string UserId => Get<string>("userId");

        /// <summary>1 anonymous, 2 formal account, 3 device account; 0 when signed out.</summary>
        public int UserType => Get<int?>("userType") ?? 0;

        public string Provider => Get<string>("provider");

        /// <summary>
        /// Both the token and the user id are required, so a stored payload that has a token but no
        /// userId still counts as signed out.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(UserId);

        /// <summary>
        /// An explicit isAnonymous flag wins. When it is absent, a stored userType of 1 makes this
        /// true.
        /// </summary>
        public bool IsAnonymous => Get<bool?>("isAnonymous") ?? UserType == 1;

        public bool HasPassword => Get<bool?>("hasPassword") ?? false;

        internal string AccessToken => Get<string>("accessToken");

        internal string RefreshToken => Get<string>("refreshToken");

        /// <summary>Tells the server once per client that a saved session was reused.</summary>
        public async Task NotifySessionResumeOnceAsync()
        {
            // A signed-out call returns before touching the flag, so a later signed-in call can
            // still send the notice. Exchange lets only the first caller that sees 0 proceed, and
            // since the flag stays 1 a failed post is never sent again.
            if (!IsLoggedIn || Interlocked.Exchange(ref _resumeSent, 1) == 1) { return; }
            await Post("/v1/auth/session/resume", Json.Obj("deviceId", _client.DeviceId)).ConfigureAwait(false);
        }

        public Task<ApiResponse> GetCaptchaAsync() => _http.SendAsync(HttpMethod.Get, "/v1/auth/captcha");

        /// <summary>
        /// Json.Obj drops null values, so a call without a captcha sends no captchaId or captcha
        /// fields at all.
        /// </summary>
        public Task<ApiResponse> SendCodeAsync(string account, string purpose, string captchaId, string captcha)
            => Post("/v1/auth/codes", Json.Obj("account", account, "purpose", purpose, "captchaId", captchaId, "captcha", captcha));

        public Task<ApiResponse> LoginAsync(string method, string account, string password, string code, string captchaId, string captcha, string deviceId, string deviceName)
            => Session(Post("/v1/auth/login", Json.Obj("method", method, "account", account, "password", password, "code", code,
                "captchaId", captchaId, "captcha", captcha, "deviceId", deviceId, "deviceName", deviceName)));

        public Task<ApiResponse> RegisterAsync(string account, string code, string password, string deviceId, string deviceName)
            => Session(Post("/v1/auth/register", Json.Obj("account", account, "code", code, "password", password, "deviceId", deviceId, "deviceName", deviceName)));

        public Task<ApiResponse> ResetPasswordAsync(string account, string code, string newPassword)
            => Post("/v1/auth/password/reset", Json.Obj("account", account, "code", code, "password", newPassword));

        /// <summary>
        /// The anonymous sign-in always uses the client's own device id and name rather than
        /// caller-supplied ones.
        /// </summary>
        public Task<ApiResponse> AnonymousAsync()
            => Session(Post("/v1/auth/anonymous", Json.Obj("deviceId", _client.DeviceId, "deviceName", _client.DeviceName)));

        /// <summary>Turns the anonymous account into a formal one; a blank password means none.</summary>
        public Task<ApiResponse> UpgradeAsync(string account, string code, string password, string deviceId, string deviceName)
            => Session(Post("/v1/auth/upgrade", Json.Obj("account", account, "code", code, "password", NullIfEmpty(password), "deviceId", deviceId, "deviceName", deviceName)));

        /// <summary>
        /// The reply does not go through Session, so the stored tokens stay as they are. Only the
        /// password flag changes, and only when the call succeeded and a non-empty password was
        /// sent.
        /// </summary>
        public async Task<ApiResponse> BindAsync(string account, string code, string password)
        {
            var reply = await Post("/v1/me/identities/bind", Json.Obj("account", account, "code", code, "password", NullIfEmpty(password))).ConfigureAwait(false);
            if (reply.IsSuccessStatusCode && !string.IsNullOrEmpty(password)) { Update("hasPassword", true); }
            return reply;
        }

        /// <summary>
        /// The code is requested by account only; MergeWithCodeAsync later spends it and takes over
        /// the returned session.
        /// </summary>
        public Task<ApiResponse> SendMergeCodeAsync(string account) => Post("/v1/auth/merge/codes", Json.Obj("account", account));

        /// <summary>Merges into the account that owns the identity and switches to its session.</summary>
        public Task<ApiResponse> MergeWithCodeAsync(string account, string code) => Session(Post("/v1/auth/merge", Json.Obj("account", account, "code", code)));

        public Task<ApiResponse> SendUnbindCodeAsync(string account, string captchaId, string captcha)
            => Post("/v1/me/identities/unbind/codes", Json.Obj("account", account, "captchaId", captchaId, "captcha", captcha));

        /// <summary>
        /// The provider is escaped as one path segment. A null provider gives an empty segment,
        /// "/v1/me/identities//unbind".
        /// </summary>
        public Task<ApiResponse> UnbindAsync(string provider, string code)
            => Post("/v1/me/identities/" + Uri.EscapeDataString(provider ?? string.Empty) + "/unbind", Json.Obj("code", code));

        public Task<ApiResponse> GetMeAsync() => _http.SendAsync(HttpMethod.Get, "/v1/me");

        /// <summary>The profile, or null on any failure; refreshes the saved user type, provider and password flag.</summary>
        public async Task<UserMeInfo> GetMeInfoAsync()
        {
            var reply = await GetMeAsync().ConfigureAwait(false);
            if (!reply.IsSuccessStatusCode) { return null; }
            var body = reply.JsonBody;
            // Update drops null values, so a field the server leaves out keeps its stored value.
            // When signed out, nothing is stored, but the profile is still returned.
            Update("userType", Json.Get<int?>(body, "userType"), "provider", Json.Get<string>(body, "provider"), "hasPassword", Json.Get<bool?>(body, "hasPassword"));
            return UserMeInfo.Parse(body, _client.DeviceId);
        }

        /// <summary>
        /// A null nickname gives an empty JSON object as the body, because Json.Obj skips null
        /// values.
        /// </summary>
        public Task<ApiResponse> UpdateProfileAsync(string nickname) => _http.SendAsync(Patch, "/v1/me", Json.Obj("nickname", nickname));

        public Task<ApiResponse> UploadAvatarAsync(string dataUrl) => _http.SendAsync(HttpMethod.Put, "/v1/me/avatar", Json.Obj("dataUrl", dataUrl));

        public Task<ApiResponse> DeleteAvatarAsync() => _http.SendAsync(HttpMethod.Delete, "/v1/me/avatar");

        public Task<ApiResponse> SendSetPasswordCodeAsync(string provider) => Post("/v1/me/password/codes", Json.Obj("provider", provider));

        public async Task<ApiResponse> SetPasswordAsync(string password, string provider, string code)
        {
            var reply = await _http.SendAsync(HttpMethod.Put, "/v1/me/password", Json.Obj("password", password, "provider", provider, "code", code)).ConfigureAwait(false);
            // The local flag is set only after the server accepted the password, so HasPassword
            // never runs ahead of the server.
            if (reply.IsSuccessStatusCode) { Update("hasPassword", true); }
            return reply;
        }

        public Task<ApiResponse> SendDeleteAccountCodeAsync(string provider) => Post("/v1/me/delete/codes", Json.Obj("provider", provider));

        /// <summary>Deletes the account; on success the saved session is cleared.</summary>
        public async Task<ApiResponse> DeleteAccountAsync(string provider, string code)
        {
            // The local session is cleared only on success; a failed deletion leaves the user
            // signed in.
            var reply = await Post("/v1/me/delete", Json.Obj("provider", provider, "code", code)).ConfigureAwait(false);
            if (reply.IsSuccessStatusCode)
            {
                ClearSession();
                // Dropping the formal-ownership mark makes IsDeviceOwnedByFormal false again,
                // unless the app config forces it.
                _client.SetFormalOwned(false);
            }
            return reply;
        }

        public Task<ApiResponse> RenameDeviceAsync(string deviceId, string name)
            => _http.SendAsync(Patch, DevicePath(deviceId), Json.Obj("deviceName", name));

        /// <summary>
        /// A null code sends the DELETE with no body at all, rather than an empty object.
        /// </summary>
        public Task<ApiResponse> RemoveDeviceAsync(string deviceId, string code)
            => _http.SendAsync(HttpMethod.Delete, DevicePath(deviceId), code == null ? null : Json.Obj("code", code));

        /// <summary>
        /// Page 1, size 20 and type "refund" give
        /// "/v1/me/wallet?page=1&amp;pageSize=20&amp;transactionType=refund". With an empty type,
        /// that parameter is left out.
        /// </summary>
        public Task<ApiResponse> MyWalletAsync(int page, int pageSize, string transactionType)
            => _http.SendAsync(HttpMethod.Get, "/v1/me/wallet?page=" + page + "&pageSize=" + pageSize
                + (string.IsNullOrEmpty(transactionType) ? string.Empty : "&transactionType=" + Uri.EscapeDataString(transactionType)));

        public Task<ApiResponse> MyOrdersAsync(int page, int pageSize) => _http.SendAsync(HttpMethod.Get, "/v1/me/orders?page=" + page + "&pageSize=" + pageSize);

        public Task<ApiResponse> RequestWalletRefundAsync(int amountCents) => Post("/v1/me/wallet/refunds", Json.Obj("amountCents", amountCents));

        /// <summary>
        /// The body is null, so only the caller's token identifies the buyer.
        /// </summary>
        public Task<ApiResponse> CreateBuySessionAsync() => Post("/v1/billing/buy-session", null);

        public Task<ApiResponse> GetNoticeSummaryAsync() => _http.SendAsync(HttpMethod.Get, "/v1/me/notices/summary");

        public Task<ApiResponse> GetUserNoticesAsync(int page, int pageSize) => _http.SendAsync(HttpMethod.Get, "/v1/me/notices?page=" + page + "&pageSize=" + pageSize);

        /// <summary>Marks the given notices read; null marks all of them.</summary>
        public Task<ApiResponse> MarkUserNoticesReadAsync(string[] noticeIds = null) => Post("/v1/me/notices/read", Json.Obj("noticeIds", noticeIds));

        /// <summary>
        /// clearWhenRejected is true only here, so a 401 or 403 signs the user out. Other failures,
        /// such as a 5xx reply or a transport error, keep the stored session.
        /// </summary>
        internal Task<ApiResponse> RefreshAsync()
            => Session(Post("/v1/auth/refresh", Json.Obj("refreshToken", RefreshToken, "deviceId", _client.DeviceId)), true);

        internal async Task<bool> BootstrapAsync(CancellationToken ct)
        {
            // The stored refresh token is sent when there is one; when it is null, Json.Obj leaves
            // the field out.
            var reply = await _http.SendAsync(HttpMethod.Post, "/v1/auth/bootstrap",
                Json.Obj("deviceId", _client.DeviceId, "deviceName", _client.DeviceName, "refreshToken", RefreshToken), null, ct).ConfigureAwait(false);
            // JsonBody is never null, so this lookup is safe even for a failed reply.
            var session = reply.JsonBody["session"] as JObject;
            // All three conditions must hold: a 2xx status, authenticated exactly true, and a
            // session object. Otherwise the stored session is left untouched.
            if (!reply.IsSuccessStatusCode || Json.Get<bool?>(reply.JsonBody, "authenticated") != true || session == null) { return false; }
            ApplySession(session);
            // The result is re-checked after storing, so a session object without an access token
            // or userId still reports false.
            return IsLoggedIn;
        }

        /// <summary>Forgets the session in memory and on disk.</summary>
        internal void ClearSession()
        {
            // Resetting memory and deleting the file under one lock keeps a concurrent
            // ApplySession or Update from rewriting the file in between.
            lock (_gate)
            {
                _session = new JObject();
                _client.DeleteFile(SessionFile);
            }
        }

        private Task<ApiResponse> Post(string path, JObject body) => _http.SendAsync(HttpMethod.Post, path, body);

        private async Task<ApiResponse> Session(Task<ApiResponse> call, bool clearWhenRejected = false)
        {
            // The whole reply body is treated as the session payload; ApplySession ignores it when
            // it holds no accessToken.
            var reply = await call.ConfigureAwait(false);
            if (reply.IsSuccessStatusCode) { ApplySession(reply.JsonBody); }
            else if (clearWhenRejected && (reply.StatusCode == 401 || reply.StatusCode == 403)) { ClearSession(); }
            return reply;
        }

        /// <summary>Stores a session payload { accessToken, refreshToken, user: { userId, userType, isAnonymous, provider, hasPassword } }.</summary>
        private void ApplySession(JObject payload)
        {
            var token = Json.Get<string>(payload, "accessToken");
            // A payload without an access token is ignored entirely, and the previous session
            // stays in place.
            if (string.IsNullOrEmpty(token)) { return; }
            // A missing user object leaves userId null, which makes IsLoggedIn false after
            // storing.
            var user = payload["user"] as JObject ?? new JObject();
            var userType = Json.Get<int?>(user, "userType") ?? 0;
            lock (_gate)
            {
                // When the payload carries no new refresh token, the current one is kept. For
                // example, a reply with only accessToken keeps the old refresh token. Reading
                // RefreshToken here re-enters _gate, which is allowed because lock is re-entrant.
                _session = Json.Obj("accessToken", token, "refreshToken", Json.Get<string>(payload, "refreshToken") ?? RefreshToken,
                    "userId", Json.Get<string>(user, "userId"), "userType", userType, "isAnonymous", Json.Get<bool?>(user, "isAnonymous") ?? userType == 1,
                    "provider", Json.Get<string>(user, "provider"), "hasPassword", Json.Get<bool?>(user, "hasPassword") ?? false);
                _client.WriteJson(SessionFile, _session);
            }
            // This only promotes the device to formally owned. Signing in with other user types
            // never clears the mark.
            if (userType == 2) { _client.SetFormalOwned(true); }
        }

        /// <summary>Sets fields of the saved session (null values are skipped); no-op when signed out.</summary>
        private void Update(params object[] pairs)
        {
            lock (_gate)
            {
                // IsLoggedIn re-enters _gate, so the signed-in check and the write happen
                // atomically.
                if (!IsLoggedIn) { return; }
                // The change is made on a copy and then swapped in whole. For example,
                // Update("hasPassword", true) clones, merges {"hasPassword": true}, then saves.
                var next = (JObject)_session.DeepClone();
                next.Merge(Json.Obj(pairs));
                _session = next;
                _client.WriteJson(SessionFile, next);
            }
        }

        private T Get<T>(string key)
        {
            // Missing keys and values of the wrong type give default(T) instead of throwing,
            // because Json.Get catches conversion errors.
            lock (_gate) { return Json.Get<T>(_session, key); }
        }

        private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

        /// <summary>
        /// A null device id gives an empty final segment, "/v1/me/devices/".
        /// </summary>
        private static string DevicePath(string deviceId) => "/v1/me/devices/" + Uri.EscapeDataString(deviceId ?? string.Empty);
    }
}
