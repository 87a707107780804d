/*
 * Static entry points for the SDK's windows: login, silent session resume, the trial prompt, the
 * account center, binding, a marquee banner and Microsoft Store purchase. The login entry points
 * wrap the caller's callback in TrialAwareLoginCallback so the trial prompt can follow a
 * successful login. PurchaseMicrosoftAsync chains ShowLoginIfNeeded with
 * MicrosoftPurchaseLoginCallback, which runs the checkout and completes a Task through a
 * TaskCompletionSource. Background fetches are fire-and-forget and discard their exceptions.
 */
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using BelriLia.Sdk.Ui;

namespace BelriLia.Sdk.Ui
{
    internal static class TrialPromptStore
    {
        /// <summary>
        /// Held in memory for the process lifetime only, and compared ordinally.
        /// </summary>
        private static readonly HashSet<string> Asked = new HashSet<string>(StringComparer.Ordinal);
        private static readonly object Gate = new object();

        private static string Key(string appId, string userId)
        {
            // A null id and an empty id produce the same key. For example, ("app", null) becomes
            // "app|".
            return (appId ?? string.Empty) + "|" + (userId ?? string.Empty);
        }

        internal static bool WasAsked(string appId, string userId)
        {
            // Every access to the set goes through Gate, so it is never read and written at the
            // same time.
            lock (Gate) { return Asked.Contains(Key(appId, userId)); }
        }

        internal static void MarkAsked(string appId, string userId)
        {
            lock (Gate) { Asked.Add(Key(appId, userId)); }
        }

        internal static void Reset()
        {
            lock (Gate) { Asked.Clear(); }
        }
    }

    /// <summary>SDK 一站式界面入口。</summary>
    public static class ElsaZaUi
    {
        /// <summary>弹出登录注册窗口。登录成功: client.Account 即为当前账号,callback 收通知。返回窗体对象。</summary>
        public static ElsaZaLoginForm ShowLogin(ElsaZaClient client, IWin32Window owner, ElsaZaLoginCallback callback = null, bool launchPrompt = true)
        {
            ElsaZaLoginForm form = new ElsaZaLoginForm(client);
            // With launchPrompt true, the wrapper shows the trial prompt after the caller's
            // OnLoginSuccess runs.
            form.ShowDialogWithCallback(owner, new TrialAwareLoginCallback(client, owner, callback, launchPrompt));
            return form;
        }

        /// <summary>当前应用存在可用试用时弹出开始试用提示。</summary>
        public static void ShowTrialPromptIfAvailable(ElsaZaClient client, IWin32Window owner)
        {
            ElsaZaTrialPrompt.ShowIfAvailable(client, owner, false);
        }

        /// <summary>本地已登录时直接通知 callback(不请求 Bootstrap);有本地账号但未登录时先尝试 Bootstrap 静默续登;仍未登录则拉起登录窗。</summary>
        public static void ShowLoginIfNeeded(ElsaZaClient client, IWin32Window owner, ElsaZaLoginCallback callback = null, bool launchPrompt = true)
        {
            AuthClient account = client.Account;
            // Fast path with no Bootstrap request. Ads and config refresh and session-resume
            // notification start in the background and are not awaited before the callback runs.
            if (account != null && account.IsLoggedIn)
            {
                EnsureAppConfigInBackground(client);
                NotifySessionResumeInBackground(account);
                if (callback != null) { callback.OnLoginSuccess(account.UserId, account.IsAnonymous); }
                if (launchPrompt) { ElsaZaTrialPrompt.ShowIfAvailable(client, owner, false); }
                return;
            }
            BootstrapResult boot = null;
            if (account != null)
            {
                // The calling thread blocks until Bootstrap finishes. Running it through Task.Run
                // keeps its continuations off a UI synchronization context, which would otherwise
                // deadlock. Any exception leaves boot null and falls through to the login window.
                try { boot = System.Threading.Tasks.Task.Run(() => client.BootstrapSessionAsync()).GetAwaiter().GetResult(); }
                catch { }
                // Both the server result and the local IsLoggedIn state must agree. This path does
                // not start the background ads and config refresh.
                if (boot != null && boot.Authenticated && account.IsLoggedIn)
                {
                    if (callback != null) { callback.OnLoginSuccess(account.UserId, account.IsAnonymous); }
                    if (launchPrompt) { ElsaZaTrialPrompt.ShowIfAvailable(client, owner, false); }
                    return;
                }
            }
            // Also reached when client.Account is null, with no Bootstrap attempt.
            ShowLogin(client, owner, callback, launchPrompt);
        }

        private static void NotifySessionResumeInBackground(AuthClient account)
        {
            if (account == null) { return; }
            // Fire-and-forget: failures are dropped and the caller is never told.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await account.NotifySessionResumeOnceAsync(); }
                catch { }
            });
        }

        private static void EnsureAppConfigInBackground(ElsaZaClient client)
        {
            // 宣传跑马灯与登录方式配置相互独立: 广告总是刷新, 应用配置仅在尚未加载时拉取.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await client.FetchAdsAsync(); }
                catch { }
            });
            if (client.AuthMethods != null) { return; }
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await client.FetchAppConfigAsync(); }
                catch { }
            });
        }

        /// <summary>打开账号中心。couponCode 可选，自动预填优惠码。</summary>
        public static ElsaZaAccountCenterForm ShowAccountCenter(ElsaZaClient client, IWin32Window owner, string couponCode = null)
        {
            ElsaZaAccountCenterForm form = new ElsaZaAccountCenterForm(client);
            // Blank codes are ignored, and a non-blank code is passed on untrimmed.
            if (!string.IsNullOrWhiteSpace(couponCode))
            {
                form.PurchaseCouponCode = couponCode;
            }
            form.ShowDialog(owner);
            return form;
        }

        /// <summary>游客补绑手机号/邮箱(优先手机号)。</summary>
        public static ElsaZaBindForm ShowUpgrade(ElsaZaClient client, IWin32Window owner, ElsaZaUpgradeCallback callback = null)
        {
            AuthMethodConfig config = client.AuthMethods;
            AuthMethod? method = null;
            // Phone is preferred over email. A null config, or one with neither method, leaves
            // method null for the form.
            if (config != null && config.HasPhone()) { method = AuthMethod.Phone; }
            else if (config != null && config.HasEmail()) { method = AuthMethod.Email; }
            return ShowUpgrade(client, owner, method, callback);
        }

        /// <summary>游客补绑手机号/邮箱。</summary>
        public static ElsaZaBindForm ShowUpgrade(ElsaZaClient client, IWin32Window owner, AuthMethod? method, ElsaZaUpgradeCallback callback = null)
        {
            // Differs from ShowBind in the false third argument and in allowing a null method.
            ElsaZaBindForm form = new ElsaZaBindForm(client, method, false);
            form.ShowDialogWithCallback(owner, callback);
            return form;
        }

        /// <summary>主动绑定手机号或邮箱。method 为 Phone 或 Email。</summary>
        public static ElsaZaBindForm ShowBind(ElsaZaClient client, IWin32Window owner, AuthMethod method, ElsaZaUpgradeCallback callback = null)
        {
            ElsaZaBindForm form = new ElsaZaBindForm(client, method, true);
            form.ShowDialogWithCallback(owner, callback);
            return form;
        }

        /// <summary>创建纯文字跑马灯控件。宿主挂到顶栏/底栏即可。</summary>
        public static Control CreateTextMarqueeBanner(ElsaZaClient client, string placement = "default")
        {
            // LoadAsync is not awaited here, so the control is returned before its loading
            // finishes.
            SdkMarqueeBanner view = new SdkMarqueeBanner(placement);
            view.LoadAsync(client);
            return view;
        }

        /// <summary>微软商店购买: 需要时先登录, 再执行购买流程, 完成后返回结果对象; 登录取消或失败时结果为 null。</summary>
        public static System.Threading.Tasks.Task<MicrosoftPurchaseOutcome> PurchaseMicrosoftAsync(ElsaZaClient client, IWin32Window owner)
        {
            // A null route leaves the checkout's Route untouched, so the client-wide setting
            // applies.
            return PurchaseMicrosoftAsync(client, owner, null);
        }

        /// <summary>微软商店购买，可选购买渠道（PurchaseRoute 优先级高于 client 全局设置）。</summary>
        public static System.Threading.Tasks.Task<MicrosoftPurchaseOutcome> PurchaseMicrosoftAsync(ElsaZaClient client, IWin32Window owner, PurchaseRoute route)
        {
            if (client == null) { throw new ArgumentNullException("client"); }
            // Turns the callback-based login and checkout into a Task. TrySetResult ignores any
            // report after the first.
            var completion = new System.Threading.Tasks.TaskCompletionSource<MicrosoftPurchaseOutcome>();
            ShowLoginIfNeeded(client, owner, new MicrosoftPurchaseLoginCallback(client, owner, route, delegate(MicrosoftPurchaseOutcome outcome)
            {
                completion.TrySetResult(outcome);
            }));
            return completion.Task;
        }

        /// <summary>
        /// Forwards each event to the inner callback first. Only on success does it then show the
        /// trial prompt.
        /// </summary>
        private sealed class TrialAwareLoginCallback : ElsaZaLoginCallback
        {
            private readonly ElsaZaClient _client;
            private readonly IWin32Window _owner;
            private readonly ElsaZaLoginCallback _inner;
            private readonly bool _launchPrompt;

            internal TrialAwareLoginCallback(ElsaZaClient client, IWin32Window owner, ElsaZaLoginCallback inner, bool launchPrompt = true)
            {
                _client = client;
                _owner = owner;
                _inner = inner;
                _launchPrompt = launchPrompt;
            }

            public override void OnLoginSuccess(string userId, bool isAnonymous)
            {
                if (_inner != null) { _inner.OnLoginSuccess(userId, isAnonymous); }
                if (_launchPrompt) { ElsaZaTrialPrompt.ShowIfAvailable(_client, _owner, false); }
            }

            public override void OnLoginCancelled()
            {
                if (_inner != null) { _inner.OnLoginCancelled(); }
            }

            public override void OnLoginError(string errorCode, string message)
            {
                if (_inner != null) { _inner.OnLoginError(errorCode, message); }
            }
        }

        private sealed class MicrosoftPurchaseLoginCallback : ElsaZaLoginCallback
        {
            private readonly ElsaZaClient _client;
            private readonly IWin32Window _owner;
            private readonly PurchaseRoute _route;
            private readonly Action<MicrosoftPurchaseOutcome> _done;

            internal MicrosoftPurchaseLoginCallback(ElsaZaClient client, IWin32Window owner, PurchaseRoute route, Action<MicrosoftPurchaseOutcome> done)
            {
                _client = client;
                _owner = owner;
                _route = route;
                _done = done;
            }

            public override void OnLoginSuccess(string userId, bool isAnonymous)
            {
                // A session can report success while Account is null, so the purchase ends with a
                // null outcome.
                AuthClient account = _client.Account;
                if (account == null)
                {
                    Report(null);
                    return;
                }
                MicrosoftCheckout checkout = new MicrosoftCheckout(_client, account, _owner, "host");
                if (_route != null) { checkout.Route = _route; }
                // Only a Form owner can be marshalled onto its UI thread. Any other owner, or a
                // call already on the UI thread, runs the checkout right away.
                Form form = _owner as Form;
                Action run = delegate { RunAndReport(checkout); };
                if (form != null && form.InvokeRequired)
                {
                    try { form.BeginInvoke(run); }
                    catch (InvalidOperationException) { Report(null); }
                }
                else
                {
                    run.Invoke();
                }
            }

            public override void OnLoginCancelled()
            {
                Report(null);
            }

            /// <summary>
            /// Because this is async void, every exception from RunAsync is caught here so none
            /// escapes to the synchronization context. A failed checkout reports null.
            /// </summary>
            private async void RunAndReport(MicrosoftCheckout checkout)
            {
                MicrosoftPurchaseOutcome outcome = null;
                try
                {
                    outcome = await checkout.RunAsync(default(System.Threading.CancellationToken));
                }
                catch (Exception)
                {
                }
                Report(outcome);
            }

            private void Report(MicrosoftPurchaseOutcome outcome)
            {
                if (_done == null) { return; }
                // Exceptions thrown by the completion delegate are swallowed, so they cannot break
                // the login or checkout flow.
                try { _done(outcome); }
                catch (Exception) { }
            }
        }
    }
}
