// Stand-in for the ElsaZa server: the HTTP listener, the routing table and the members tests call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    /// <summary>
    /// The stand-in ElsaZa server: an HttpListener on 127.0.0.1 that answers the client's API from in-memory
    /// state and the app data file (app.json). Tests run it in-process; Program runs it as a console server.
    /// </summary>
    public sealed partial class StandInServer : IDisposable
    {
        private const string ExpiredText = "The sign-in has expired; please sign in again.";
        private static readonly RandomNumberGenerator Rand = RandomNumberGenerator.Create();
        private readonly object _gate = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Route> _routes = new List<Route>();
        private readonly JObject _data;

        /// <summary>Creates the server on the given port (0 picks a free one) with the data file (default app.json beside the assembly).</summary>
        public StandInServer(int port = 0, string dataFile = null)
        {
            Port = port > 0 ? port : FreePort();
            BaseUrl = "http://127.0.0.1:" + Port;
            dataFile = dataFile ?? Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "app.json");
            _data = JObject.Parse(File.ReadAllText(dataFile));
            BillingMode = _data.Value<string>("billingMode") ?? "membership";
            _listener.Prefixes.Add(BaseUrl + "/");
            MapRoutes();
        }

        public int Port { get; }

        /// <summary>The base address without a trailing slash, e.g. http://127.0.0.1:5080.</summary>
        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public void Stop()
        {
            if (_listener.IsListening) _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        /// <summary>The last verification code sent to a phone or email (any purpose), or null.</summary>
        public string LastCode(string account) => Locked(() => _lastCodes.TryGetValue(NormalizeAccount(account) ?? account ?? "", out var code) ? code : null);

        /// <summary>The text of the last captcha image handed out, or null.</summary>
        public string LastCaptcha() => Locked(() => _lastCaptcha);

        /// <summary>Marks an order paid: the only way an order is ever paid.</summary>
        public void MarkOrderPaid(string orderId) => Locked(() =>
        {
            var order = _orders.FirstOrDefault(o => o.Id == orderId) ?? throw new ArgumentException("No order " + orderId);
            order.Status = "PAID";
            order.PaidAt = Now();
        });

        /// <summary>Records a deduction from a user's balance, as the service does when the app's usage is billed: the only way one is made.</summary>
        public void RecordDeduction(string accountOrId, int amountCents, string description, string refId) => Locked(() =>
        {
            var user = User(accountOrId) ?? throw new ArgumentException("No user " + accountOrId);
            var balance = BalanceCents(user);
            if (amountCents <= 0 || amountCents > balance) throw new ArgumentException("The balance of " + balance + " cents does not cover " + amountCents);
            user.Deductions.Add(new StandInDeduction { RefId = refId, Description = description, AmountCents = amountCents, BalanceAfterCents = balance - amountCents, CreatedAt = Now() });
        });

        /// <summary>Adds a developer reply to a user's message, as the service console would.</summary>
        public void ReplyToMessage(string messageId, string content) => Locked(() =>
        {
            var message = _users.Values.SelectMany(u => u.Messages).FirstOrDefault(m => m.Id == messageId) ?? throw new ArgumentException("No message " + messageId);
            message.Replies.Add(new StandInReply { Content = content, CreatedAt = Now() });
        });

        /// <summary>The user holding a phone or email, or with that user id; null when there is none.</summary>
        public StandInUser User(string accountOrId) => Locked(() => _users.TryGetValue(accountOrId ?? "", out var u) ? u : ByAccount(NormalizeAccount(accountOrId) ?? "-"));

        /// <summary>All orders, oldest first.</summary>
        public List<StandInOrder> Orders() => Locked(() => _orders.ToList());

        /// <summary>What clients sent in of one kind: "log", "problem", "contact" or "event", oldest first.</summary>
        public List<StandInSubmission> Submissions(string kind) => Locked(() => _submissions.Where(s => s.Kind == kind).ToList());

        private T Locked<T>(Func<T> read)
        {
            lock (_gate) return read();
        }

        private void Locked(Action change)
        {
            lock (_gate) change();
        }

        private void MapRoutes()
        {
            Map("GET", "/v1/apps/[^/]+/config", GetConfig);
            Map("GET", "/v1/apps/[^/]+/purchase-route", GetPurchaseRoute);
            Map("GET", "/v1/apps/[^/]+/ads", GetAds);
            Map("GET", "/v1/apps/[^/]+/pay-info", GetPayInfo);
            Map("POST", "/v1/events", PostEvent, Auth.Optional);
            Map("POST", "/v1/logs", PostLogs, Auth.Optional);
            Map("POST", "/v1/support/problem-reports", PostProblemReport, Auth.Optional);
            Map("POST", "/v1/support/contact", PostContact, Auth.Optional);

            Map("GET", "/v1/auth/captcha", GetCaptcha);
            Map("POST", "/v1/auth/codes", PostCodes);
            Map("POST", "/v1/auth/login", PostLogin);
            Map("POST", "/v1/auth/register", PostRegister);
            Map("POST", "/v1/auth/password/reset", PostReset);
            Map("POST", "/v1/auth/anonymous", PostAnonymous);
            Map("POST", "/v1/auth/bootstrap", PostBootstrap);
            Map("POST", "/v1/auth/refresh", PostRefresh);
            Map("POST", "/v1/auth/session/resume", PostResume, Auth.User);
            Map("POST", "/v1/auth/logout", PostLogout, Auth.User);
            Map("POST", "/v1/auth/upgrade", PostUpgrade, Auth.User);
            Map("POST", "/v1/auth/merge/codes", PostMergeCodes, Auth.User);
            Map("POST", "/v1/auth/merge", PostMerge, Auth.User);

            Map("GET", "/v1/me", GetMe, Auth.User);
            Map("PATCH", "/v1/me", PatchMe, Auth.User);
            Map("PUT", "/v1/me/avatar", PutAvatar, Auth.User);
            Map("DELETE", "/v1/me/avatar", DeleteAvatar, Auth.User);
            Map("GET", "/v1/files/avatars/(?<id>[^/]+)", GetAvatarFile);
            Map("POST", "/v1/me/password/codes", PostOwnCode("set_password"), Auth.User);
            Map("PUT", "/v1/me/password", PutPassword, Auth.User);
            Map("POST", "/v1/me/identities/bind", PostBind, Auth.User);
            Map("POST", "/v1/me/identities/unbind/codes", PostOwnCode("unbind"), Auth.User);
            Map("POST", "/v1/me/identities/(?<provider>[^/]+)/unbind", PostUnbind, Auth.User);
            Map("POST", "/v1/me/delete/codes", PostOwnCode("delete_account"), Auth.User);
            Map("POST", "/v1/me/delete", PostDelete, Auth.User);
            Map("PATCH", "/v1/me/devices/(?<id>[^/]+)", PatchDevice, Auth.User);
            Map("DELETE", "/v1/me/devices/(?<id>[^/]+)", DeleteDevice, Auth.User);
            Map("GET", "/v1/me/notices/summary", GetNoticeSummary, Auth.User);
            Map("GET", "/v1/me/notices", GetNotices, Auth.User);
            Map("POST", "/v1/me/notices/read", PostNoticesRead, Auth.User);

            Map("POST", "/v1/messages/session", PostMessageSession, Auth.User);
            Map("GET", "/v1/messages/thread", GetThread);
            Map("POST", "/v1/messages", PostMessage);
            Map("POST", "/v1/messages/(?<id>[^/]+)/read", PostMessageRead);
            Map("GET", "/v1/messages/images/(?<id>[^/]+)", GetMessageImage);

            Map("POST", "/v1/license/verify", PostLicenseVerify, Auth.User);
            Map("GET", "/v1/trial/status", GetTrialStatus, Auth.User);
            Map("POST", "/v1/trial/claim", PostTrialClaim, Auth.User);
            Map("POST", "/v1/redeem", PostRedeem, Auth.User);
            Map("GET", "/v1/me/wallet", GetWallet, Auth.User);
            Map("GET", "/v1/me/orders", GetOrders, Auth.User);
            Map("POST", "/v1/me/wallet/refunds", PostRefund, Auth.User);
            Map("POST", "/v1/billing/buy-session", PostBuySession, Auth.User);
            Map("POST", "/v1/store/microsoft/orders", PostMicrosoftOrder, Auth.User);
            Map("POST", "/v1/store/microsoft/orders/(?<id>[^/]+)/ticket", PostMicrosoftTicket, Auth.User);
            Map("POST", "/v1/store/microsoft/orders/(?<id>[^/]+)/verify", PostMicrosoftVerify, Auth.User);

            Map("GET", "/purchase", GetPurchasePage);
            Map("GET", "/[\\w/-]+\\.html", GetPage);
        }

        private void Map(string method, string pattern, Func<Req, Reply> handler, Auth auth = Auth.None)
            => _routes.Add(new Route { Method = method, Pattern = new Regex("^" + pattern + "$"), Handler = handler, Auth = auth });

        private async Task AcceptLoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx = null;
                try
                {
                    ctx = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stopped.
                }
                if (ctx != null) _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                var req = new Req(ctx.Request, body.ToArray());
                reply = Locked(() => Dispatch(req));
            }
            catch (Exception ex)
            {
                reply = Error(500, "INTERNAL_ERROR", ex.Message);
            }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                // One connection a request: a kept-alive connection that the listener drops while
                // the client reuses it would lose that request.
                ctx.Response.KeepAlive = false;
                ctx.Response.ContentType = reply.Type;
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private Reply Dispatch(Req r)
        {
            bool pathKnown = false;
            foreach (var route in _routes)
            {
                var match = route.Pattern.Match(r.Path);
                if (!match.Success) continue;
                pathKnown = true;
                if (route.Method != r.Method) continue;
                r.Match = match;
                try
                {
                    Authenticate(r, route.Auth);
                    return route.Handler(r);
                }
                catch (ApiException e)
                {
                    return Error(e.Status, e.Code, e.Message);
                }
                catch (FormatException e)
                {
                    return Error(400, "BAD_REQUEST", e.Message);
                }
            }
            return pathKnown ? Error(405, "METHOD_NOT_ALLOWED", r.Method + " is not allowed on " + r.Path)
                : Error(404, "NOT_FOUND", "No endpoint " + r.Path);
        }

        private void Authenticate(Req r, Auth auth)
        {
            if (auth == Auth.None) return;
            var header = r.Headers["Authorization"] ?? "";
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            if (token != null && _byAccess.TryGetValue(token, out var session) && _users.TryGetValue(session.UserId, out var user))
            {
                r.Session = session;
                r.User = user;
                if (user.Devices.TryGetValue(session.DeviceId ?? "", out var device)) device.LastActiveAt = Now();
            }
            else if (auth == Auth.User)
            {
                throw Fail(401, "INVALID_USER_TOKEN", ExpiredText);
            }
        }

        private static ApiException Fail(int status, string code, string message) => new ApiException(status, code, message);

        private static Reply Ok(object body, int status = 200) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)) };

        private static void Require(bool ok, int status, string code, string message)
        {
            if (!ok) throw Fail(status, code, message);
        }

        private static Reply NoContent() => new Reply { Status = 204, Body = new byte[0] };

        private static Reply Error(int status, string code, string message) => Ok(new { error = code, message }, status);

        private static Reply Html(int status, string title, string text)
        {
            var page = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title)
                + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1><p>" + WebUtility.HtmlEncode(text) + "</p></body></html>";
            return new Reply { Status = status, Type = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(page) };
        }

        private string Abs(string url) => url != null && url.StartsWith("/") ? BaseUrl + url : url;

        private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        private static byte[] RandomBytes(int count)
        {
            var b = new byte[count];
            Rand.GetBytes(b);
            return b;
        }

        private static int Rng(int max) => (int)(BitConverter.ToUInt32(RandomBytes(4), 0) % (uint)max);

        private static string Token(int bytes = 24) => Hex(RandomBytes(bytes));

        private static string NewId(string prefix) => prefix + "_" + Token(6);

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(x => x.ToString("x2")));

        private static string Sha256Hex(string text) => Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private enum Auth { None, Optional, User }

        private sealed class Route
        {
            public string Method;
            public Regex Pattern;
            public Func<Req, Reply> Handler;
            public Auth Auth;
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string Type = "application/json; charset=utf-8";
            public byte[] Body;
        }

        private sealed class ApiException : Exception
        {
            public readonly int Status;
            public readonly string Code;

            public ApiException(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }

        /// <summary>One request: path, query, headers, the body as JSON or multipart parts, and who sent it.</summary>
        private sealed class Req
        {
            public readonly string Method, Path, ContentType;
            public readonly NameValueCollection Query, Headers;
            public readonly byte[] Body;
            public Match Match;
            public Session Session;
            public StandInUser User;
            private JObject _json;
            private List<Part> _parts;

            public Req(HttpListenerRequest request, byte[] body)
            {
                Method = request.HttpMethod.ToUpperInvariant();
                Path = request.Url.AbsolutePath.Length > 1 ? request.Url.AbsolutePath.TrimEnd('/') : request.Url.AbsolutePath;
                Query = request.QueryString;
                Headers = request.Headers;
                ContentType = request.ContentType ?? "";
                Body = body;
            }

            public bool IsMultipart => ContentType.StartsWith("multipart/");

            /// <summary>The device the request comes from: the X-Device-Id header, else the session's device.</summary>
            public string DeviceId => Headers["X-Device-Id"] ?? Session?.DeviceId;

            public JObject Json
            {
                get
                {
                    try
                    {
                        return _json ?? (_json = Body.Length == 0 || IsMultipart ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(Body)));
                    }
                    catch (JsonException)
                    {
                        throw Fail(400, "INVALID_JSON", "The request body is not a JSON object.");
                    }
                }
            }

            /// <summary>The parts of a multipart/form-data body (none for other bodies).</summary>
            public List<Part> Parts => _parts ?? (_parts = Part.Parse(Body, ContentType));

            public string Arg(string name) => Uri.UnescapeDataString(Match.Groups[name].Value);

            /// <summary>A text field from the JSON body or, for multipart bodies, from a form part.</summary>
            public string Field(string name)
            {
                var part = Parts.FirstOrDefault(p => p.Name == name && p.FileName == null);
                var token = IsMultipart ? null : Json[name];
                return part != null ? Encoding.UTF8.GetString(part.Data) : token == null || token.Type == JTokenType.Null ? null
                    : token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            }

            public int Int(string name, int fallback) => int.TryParse(Query[name], out var value) && value > 0 ? value : fallback;
        }

        /// <summary>One part of a multipart/form-data body: its field name, file name (null for text fields) and bytes.</summary>
        private sealed class Part
        {
            private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
            public string Name, FileName;
            public byte[] Data;

            public static List<Part> Parse(byte[] body, string contentType)
            {
                var parts = new List<Part>();
                var m = Regex.Match(contentType, "multipart/.*boundary=\"?([^\";]+)\"?");
                foreach (var section in m.Success ? Latin1.GetString(body).Split(new[] { "--" + m.Groups[1].Value }, StringSplitOptions.None) : new string[0])
                {
                    int split = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (split < 0 || !section.EndsWith("\r\n")) continue;
                    var headers = Encoding.UTF8.GetString(Latin1.GetBytes(section.Substring(0, split)));
                    var data = Latin1.GetBytes(section.Substring(split + 4, section.Length - split - 6));
                    parts.Add(new Part { Name = HeaderParam(headers, "name"), FileName = HeaderParam(headers, "filename"), Data = data });
                }
                return parts;
            }

            private static string HeaderParam(string headers, string name)
            {
                var m = Regex.Match(headers, "[; ]" + name + "=(?:\"([^\"]*)\"|([^;\\r\\n]*))", RegexOptions.IgnoreCase);
                return !m.Success ? null : m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim();
            }
        }
    }
}
