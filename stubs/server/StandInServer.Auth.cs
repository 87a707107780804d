// Stand-in for the ElsaZa server: sign-in (codes, captcha, sessions) and the signed-in user's account.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BelriLia.StandIn
{
    public sealed partial class StandInServer
    {
        private const string CaptchaChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static readonly object Done = new { ok = true };
        private readonly Dictionary<string, StandInUser> _users = new Dictionary<string, StandInUser>();
        private readonly Dictionary<string, Session> _byAccess = new Dictionary<string, Session>();
        private readonly Dictionary<string, Session> _byRefresh = new Dictionary<string, Session>();
        private readonly Dictionary<string, (string Code, DateTime At)> _codes = new Dictionary<string, (string, DateTime)>();
        private readonly Dictionary<string, string> _lastCodes = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _captchas = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _failures = new Dictionary<string, int>();
        private readonly HashSet<string> _formalDevices = new HashSet<string>();
        private readonly Dictionary<string, (string Type, byte[] Data)> _avatars = new Dictionary<string, (string, byte[])>();
        private string _lastCaptcha;

        /// <summary>Phone (11 digits; spaces, dashes and +86 dropped) or lower-case email; null when neither.</summary>
        private static string NormalizeAccount(string account)
        {
            var a = (account ?? "").Trim();
            if (a.Contains("@")) return Regex.IsMatch(a, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]{2,}$") ? a.ToLowerInvariant() : null;
            a = Regex.Replace(a, "[\\s-]", "");
            a = a.StartsWith("+86") ? a.Substring(3) : a;
            return Regex.IsMatch(a, "^1[3-9]\\d{9}$") ? a : null;
        }

        private static string KindOf(string account) => account.Contains("@") ? "email" : "phone";

        private static string AccountArg(Req r)
            => NormalizeAccount(r.Field("account")) ?? throw Fail(400, "INVALID_ACCOUNT", "Enter a valid phone number (11 digits) or email address.");

        private static string PasswordArg(Req r, bool optional)
        {
            var password = r.Field("password");
            if (optional && string.IsNullOrEmpty(password)) return null;
            Require(password != null && password.Length >= 6 && password.Length <= 64, 400, "INVALID_PASSWORD", "The password must have 6 to 64 characters.");
            return password;
        }

        private static string Hash(StandInUser u, string password) => Sha256Hex(u.Id + "|" + password);

        private static string Mask(string v) => v.Contains("@") ? v.Substring(0, 1) + "***" + v.Substring(v.IndexOf('@')) : v.Substring(0, 3) + "****" + v.Substring(v.Length - 4);

        private static string Identity(StandInUser u, string provider)
            => u.Identity(provider) ?? throw Fail(400, "IDENTITY_NOT_BOUND", "No " + provider + " is bound to this account.");

        private static ApiException Taken(string account) => Fail(409, "IDENTITY_ALREADY_EXISTS", account + " already belongs to an account.");

        private static ApiException NoUser(string account) => Fail(404, "ACCOUNT_NOT_FOUND", "No account uses " + account + ".");

        private StandInUser ByAccount(string account) => _users.Values.FirstOrDefault(u => u.Phone == account || u.Email == account);

        private StandInUser NewUser(int type, string nickname, string account = null)
        {
            var u = new StandInUser { Id = NewId("u"), Type = type, Nickname = nickname };
            if (account != null) u.SetIdentity(KindOf(account), account);
            return _users[u.Id] = u;
        }

        private void SendCode(string account, string purpose)
        {
            var code = Rng(1000000).ToString("D6");
            _codes[purpose + "|" + account] = (code, DateTime.UtcNow);
            _lastCodes[account] = code;
            Console.WriteLine("code for " + account + " (" + purpose + "): " + code);
        }

        private void CheckCode(string account, string purpose, string code)
        {
            var key = purpose + "|" + account;
            var right = _codes.TryGetValue(key, out var sent) && sent.Code == (code ?? "").Trim() && DateTime.UtcNow - sent.At < TimeSpan.FromMinutes(10);
            Require(right, 400, "INVALID_CODE", "The verification code is wrong or has expired.");
            _codes.Remove(key);
        }

        private void CheckCaptcha(string captchaId, string answer)
        {
            Require(!string.IsNullOrEmpty(captchaId), 400, "CAPTCHA_REQUIRED", "Enter the characters shown in the image.");
            var right = _captchas.TryGetValue(captchaId, out var text) && string.Equals(text, (answer ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            _captchas.Remove(captchaId);
            Require(right, 400, "INVALID_CAPTCHA", "The image code is wrong; try the new one.");
        }

        /// <summary>Signs the user in on the request's device (registering the device) and returns the session payload.</summary>
        private JObject IssueSession(StandInUser u, Req r)
        {
            var deviceId = r.Field("deviceId") ?? r.Headers["X-Device-Id"];
            if (!string.IsNullOrEmpty(deviceId))
            {
                var device = u.Devices.TryGetValue(deviceId, out var d) ? d : u.Devices[deviceId] = new StandInDevice { Id = deviceId, CreatedAt = Now() };
                device.Name = r.Field("deviceName") ?? device.Name ?? "Unknown device";
                device.LastActiveAt = Now();
            }
            var s = new Session { UserId = u.Id, DeviceId = deviceId, Access = Token(), Refresh = Token() };
            _byAccess[s.Access] = _byRefresh[s.Refresh] = s;
            var user = new { userId = u.Id, userType = u.Type, isAnonymous = u.Type == 1, provider = u.Provider, hasPassword = u.HasPassword };
            return JObject.FromObject(new { accessToken = s.Access, refreshToken = s.Refresh, expiresIn = 7200, user });
        }

        private void EndSessions(Func<Session, bool> which)
        {
            foreach (var s in _byAccess.Values.Where(which).ToList())
            {
                _byAccess.Remove(s.Access);
                _byRefresh.Remove(s.Refresh);
            }
        }

        private void RemoveUser(StandInUser u)
        {
            _users.Remove(u.Id);
            EndSessions(s => s.UserId == u.Id);
            foreach (var key in _messageSessions.Where(p => p.Value == u.Id).Select(p => p.Key).ToList()) _messageSessions.Remove(key);
        }

        /// <summary>A guest device now belongs to a formal account, so guest sign-in there is refused.</summary>
        private void RetireGuestDevice(StandInUser u)
        {
            if (u.GuestDeviceId != null) _formalDevices.Add(u.GuestDeviceId);
            u.GuestDeviceId = null;
        }

        private Reply GetCaptcha(Req r)
        {
            var text = new string(Enumerable.Range(0, 4).Select(_ => CaptchaChars[Rng(CaptchaChars.Length)]).ToArray());
            var id = NewId("cap");
            _captchas[id] = _lastCaptcha = text;
            Console.WriteLine("captcha " + id + ": " + text);
            using (var bmp = new Bitmap(120, 40))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var png = new MemoryStream())
            {
                g.Clear(Color.FromArgb(238, 242, 248));
                for (int i = 0; i < 6; i++)
                {
                    using (var pen = new Pen(Color.FromArgb(Rng(200), Rng(200), Rng(200)))) g.DrawLine(pen, Rng(120), Rng(40), Rng(120), Rng(40));
                }
                for (int i = 0; i < text.Length; i++)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(Rng(120), Rng(120), 60 + Rng(120)))) g.DrawString(text.Substring(i, 1), font, brush, 6 + i * 28, 2 + Rng(8));
                }
                bmp.Save(png, ImageFormat.Png);
                return Ok(new { captchaId = id, image = "data:image/png;base64," + Convert.ToBase64String(png.ToArray()) });
            }
        }

        private Reply PostCodes(Req r)
        {
            var account = AccountArg(r);
            var purpose = r.Field("purpose") ?? "";
            Require(new[] { "login", "register", "reset_password", "upgrade" }.Contains(purpose), 400, "INVALID_PURPOSE", "Unknown code purpose '" + purpose + "'.");
            if (purpose == "register" || purpose == "reset_password") CheckCaptcha(r.Field("captchaId"), r.Field("captcha"));
            if (purpose == "register" && ByAccount(account) != null) throw Taken(account);
            if (purpose == "reset_password" && ByAccount(account) == null) throw NoUser(account);
            SendCode(account, purpose);
            return Ok(new { ok = true, expiresIn = 600 });
        }

        private Reply PostLogin(Req r)
        {
            var account = AccountArg(r);
            var user = ByAccount(account);
            bool autoRegistered = false;
            if (r.Field("method") == "code")
            {
                CheckCode(account, "login", r.Field("code"));
                autoRegistered = user == null;
                user = user ?? NewUser(2, account.Contains("@") ? account.Split('@')[0] : "User " + account.Substring(7), account);
            }
            else
            {
                Require(r.Field("method") == "password", 400, "INVALID_METHOD", "Sign in with method 'password' or 'code'.");
                _failures.TryGetValue(account, out var failures);
                var captchaId = r.Field("captchaId");
                // After 3 failures a captcha is required; a right one starts the count again.
                if (failures >= 3 || !string.IsNullOrEmpty(captchaId))
                {
                    CheckCaptcha(captchaId, r.Field("captcha"));
                    failures = 0;
                }
                Require(user == null || user.HasPassword, 400, "PASSWORD_NOT_SET", "This account has no password yet; sign in with a verification code.");
                _failures[account] = failures + 1;
                Require(user != null && user.PasswordHash == Hash(user, r.Field("password") ?? ""), 400, "INVALID_CREDENTIALS", "The account or password is wrong.");
                _failures.Remove(account);
            }
            var payload = IssueSession(user, r);
            payload["autoRegistered"] = autoRegistered;
            return Ok(payload);
        }

        private Reply PostRegister(Req r)
        {
            var account = AccountArg(r);
            if (ByAccount(account) != null) throw Taken(account);
            var password = PasswordArg(r, false);
            CheckCode(account, "register", r.Field("code"));
            var user = NewUser(2, account.Contains("@") ? account.Split('@')[0] : "User " + account.Substring(7), account);
            user.PasswordHash = Hash(user, password);
            return Ok(IssueSession(user, r));
        }

        private Reply PostReset(Req r)
        {
            var account = AccountArg(r);
            var user = ByAccount(account) ?? throw NoUser(account);
            var password = PasswordArg(r, false);
            CheckCode(account, "reset_password", r.Field("code"));
            user.PasswordHash = Hash(user, password);
            _failures.Remove(account);
            return Ok(Done);
        }

        private Reply PostAnonymous(Req r)
        {
            var deviceId = r.Field("deviceId") ?? r.Headers["X-Device-Id"];
            Require(!string.IsNullOrWhiteSpace(deviceId), 400, "DEVICE_ID_REQUIRED", "A device id is needed for guest sign-in.");
            Require(!_formalDevices.Contains(deviceId), 409, "ANONYMOUS_UPGRADED", "This device's guest account was upgraded; sign in with its phone or email.");
            var guest = _users.Values.FirstOrDefault(u => u.Type == 1 && u.GuestDeviceId == deviceId) ?? NewUser(1, "Guest " + deviceId.Substring(Math.Max(0, deviceId.Length - 4)));
            guest.GuestDeviceId = deviceId;
            return Ok(IssueSession(guest, r));
        }

        /// <summary>Trades a refresh token for a new session (the old one ends); null when the token is unknown.</summary>
        private JObject Renew(Req r)
        {
            var token = r.Field("refreshToken") ?? "";
            if (!_byRefresh.TryGetValue(token, out var old) || !_users.TryGetValue(old.UserId, out var user)) return null;
            EndSessions(s => s == old);
            return IssueSession(user, r);
        }

        private Reply PostBootstrap(Req r)
        {
            var session = Renew(r);
            return Ok(session == null ? (object)new { authenticated = false } : new { authenticated = true, session });
        }

        private Reply PostRefresh(Req r) => Ok(Renew(r) ?? throw Fail(401, "INVALID_USER_TOKEN", ExpiredText));

        private Reply PostResume(Req r) => NoContent();

        private Reply PostLogout(Req r)
        {
            EndSessions(s => s == r.Session);
            return NoContent();
        }

        private Reply PostUpgrade(Req r)
        {
            var user = r.User;
            Require(user.Type != 2, 400, "NOT_UPGRADABLE_USER", "This account already has a phone or email sign-in.");
            var account = AccountArg(r);
            if (ByAccount(account) != null) throw Taken(account);
            var password = PasswordArg(r, true);
            CheckCode(account, "upgrade", r.Field("code"));
            user.SetIdentity(KindOf(account), account);
            user.Type = 2;
            user.PasswordHash = password == null ? user.PasswordHash : Hash(user, password);
            RetireGuestDevice(user);
            return Ok(IssueSession(user, r));
        }

        private Reply PostMergeCodes(Req r)
        {
            var account = AccountArg(r);
            SendCode(ByAccount(account) == null ? throw NoUser(account) : account, "merge");
            return Ok(Done);
        }

        /// <summary>Moves a guest's devices, messages, read notices and orders into the account and signs in as it.</summary>
        private Reply PostMerge(Req r)
        {
            var guest = r.User;
            Require(guest.Type != 2, 400, "NOT_UPGRADABLE_USER", "Only a guest account can be merged into another account.");
            var account = AccountArg(r);
            var target = ByAccount(account) ?? throw NoUser(account);
            CheckCode(account, "merge", r.Field("code"));
            foreach (var device in guest.Devices.Values.Where(d => !target.Devices.ContainsKey(d.Id))) target.Devices[device.Id] = device;
            target.Messages.AddRange(guest.Messages);
            target.ReadNotices.UnionWith(guest.ReadNotices);
            foreach (var order in _orders.Where(o => o.UserId == guest.Id)) order.UserId = target.Id;
            RetireGuestDevice(guest);
            RemoveUser(guest);
            return Ok(IssueSession(target, r));
        }

        private Reply GetMe(Req r)
        {
            var u = r.User;
            return Ok(new
            {
                userId = u.Id,
                nickname = u.Nickname,
                userType = u.Type,
                avatarUrl = u.AvatarId == null ? null : BaseUrl + "/v1/files/avatars/" + u.AvatarId,
                hasPassword = u.HasPassword,
                provider = u.Provider,
                identities = new[] { "phone", "email" }.Where(p => u.Identity(p) != null)
                    .Select(p => new { provider = p, providerUserId = u.Identity(p), providerUserIdMasked = Mask(u.Identity(p)) }),
                devices = u.Devices.Values.OrderByDescending(d => d.LastActiveAt, StringComparer.Ordinal).Select(d => new
                {
                    deviceId = d.Id, deviceName = d.Name, isCurrent = d.Id == r.DeviceId, createdAt = d.CreatedAt, lastActiveAt = d.LastActiveAt
                })
            });
        }

        private Reply PatchMe(Req r)
        {
            var nickname = (r.Field("nickname") ?? "").Trim();
            Require(nickname.Length >= 1 && nickname.Length <= 32, 400, "INVALID_NICKNAME", "The nickname must have 1 to 32 characters.");
            r.User.Nickname = nickname;
            return Ok(Done);
        }

        private Reply PutAvatar(Req r)
        {
            var m = Regex.Match(r.Field("dataUrl") ?? "", "^data:(image/[\\w.+-]+);base64,([A-Za-z0-9+/=\\s]+)$");
            var data = m.Success ? Convert.FromBase64String(m.Groups[2].Value) : new byte[0];
            Require(data.Length > 0, 400, "INVALID_AVATAR", "The avatar must be an image data URL.");
            Require(data.Length <= 2 * 1024 * 1024, 413, "AVATAR_TOO_LARGE", "The avatar must be at most 2 MiB.");
            _avatars.Remove(r.User.AvatarId ?? "");
            _avatars[r.User.AvatarId = NewId("av")] = (m.Groups[1].Value, data);
            return Ok(new { avatarUrl = BaseUrl + "/v1/files/avatars/" + r.User.AvatarId });
        }

        private Reply DeleteAvatar(Req r)
        {
            _avatars.Remove(r.User.AvatarId ?? "");
            r.User.AvatarId = null;
            return NoContent();
        }

        private Reply GetAvatarFile(Req r)
            => _avatars.TryGetValue(r.Arg("id"), out var a) ? new Reply { Type = a.Type, Body = a.Data } : throw Fail(404, "AVATAR_NOT_FOUND", "No such avatar.");

        /// <summary>Sends a code to one of the user's own identities, named by "provider" or by "account".</summary>
        private Func<Req, Reply> PostOwnCode(string purpose) => r =>
        {
            var account = r.Field("account") == null ? Identity(r.User, r.Field("provider")) : NormalizeAccount(r.Field("account"));
            Require(account != null && (account == r.User.Phone || account == r.User.Email), 400, "IDENTITY_NOT_BOUND", "That phone or email is not bound to this account.");
            SendCode(account, purpose);
            return Ok(Done);
        };

        private Reply PutPassword(Req r)
        {
            var identity = Identity(r.User, r.Field("provider"));
            var password = PasswordArg(r, false);
            CheckCode(identity, "set_password", r.Field("code"));
            r.User.PasswordHash = Hash(r.User, password);
            return Ok(Done);
        }

        private Reply PostBind(Req r)
        {
            var user = r.User;
            Require(user.Type == 2, 400, "NOT_FORMAL_USER", "A guest account is upgraded, not bound.");
            var account = AccountArg(r);
            Require(user.Identity(KindOf(account)) == null, 409, "IDENTITY_ALREADY_BOUND", "This account already has one; unbind it first.");
            if (ByAccount(account) != null) throw Taken(account);
            var password = PasswordArg(r, true);
            CheckCode(account, "upgrade", r.Field("code"));
            user.SetIdentity(KindOf(account), account);
            user.PasswordHash = password == null ? user.PasswordHash : Hash(user, password);
            return Ok(Done);
        }

        private Reply PostUnbind(Req r)
        {
            var provider = r.Arg("provider");
            var identity = Identity(r.User, provider);
            Require(r.User.Phone != null && r.User.Email != null, 400, "LAST_IDENTITY", "The only sign-in identity of an account cannot be unbound.");
            CheckCode(identity, "unbind", r.Field("code"));
            r.User.SetIdentity(provider, null);
            return Ok(Done);
        }

        private Reply PostDelete(Req r)
        {
            CheckCode(Identity(r.User, r.Field("provider")), "delete_account", r.Field("code"));
            RemoveUser(r.User);
            return NoContent();
        }

        private Reply PatchDevice(Req r)
        {
            var device = r.User.Devices.TryGetValue(r.Arg("id"), out var d) ? d : throw Fail(404, "DEVICE_NOT_FOUND", "No such device.");
            var name = (r.Field("deviceName") ?? "").Trim();
            Require(name.Length >= 1 && name.Length <= 64, 400, "INVALID_DEVICE_NAME", "The device name must have 1 to 64 characters.");
            device.Name = name;
            return Ok(Done);
        }

        private Reply DeleteDevice(Req r)
        {
            var id = r.Arg("id");
            Require(r.User.Devices.ContainsKey(id), 404, "DEVICE_NOT_FOUND", "No such device.");
            Require(id != r.DeviceId, 400, "CURRENT_DEVICE", "The device in use cannot be removed; sign out instead.");
            r.User.Devices.Remove(id);
            EndSessions(s => s.UserId == r.User.Id && s.DeviceId == id);
            return NoContent();
        }

        /// <summary>A signed-in session: its tokens, user and device.</summary>
        private sealed class Session
        {
            public string UserId, DeviceId, Access, Refresh;
        }
    }
}
