/*
 * Runs a Microsoft Store purchase from the availability check to the result display, reporting
 * analytics events through a purchase tracker along the way. RunAsync checks Store availability
 * and fetches purchasable products through MicrosoftPurchaseFlow. It then lets the user pick one
 * in MicrosoftProductPickerForm, awaits the flow's purchase and verification, and turns the
 * outcome into a toast or dialog. Flow stage changes are marshalled onto the host form's thread to
 * show toasts or a progress dialog, and are re-raised through StageChanged. Failures found along
 * the way come back as a MicrosoftPurchaseOutcome with Ok false and an error code; an exception
 * from the flow's RunAsync is not caught and propagates once the progress dialog is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace BelriLia.Sdk.Ui
{
    /// <summary>Microsoft Store 原生结账编排。长流程在后台线程执行，
    /// 购买成功的状态提交必须由宿主调度回 WinForms UI 线程。
    /// 门控（不弹失败框）：Store 不可用或产品列表为空时以 toast 提示并返回失败。</summary>
    public sealed class MicrosoftCheckout
    {
        private readonly ElsaZaClient _client;
        private readonly AuthClient _auth;
        private readonly IWin32Window _owner;
        /// <summary>
        /// Set only when the owner is a Form; when null, toasts are skipped and stage actions run
        /// on the calling thread without marshalling.
        /// </summary>
        private readonly Form _host;
        private readonly string _source;

        public MicrosoftCheckout(ElsaZaClient client, AuthClient auth, IWin32Window owner, string source = "account_center")
        {
            if (client == null) throw new ArgumentNullException("client");
            if (auth == null) throw new ArgumentNullException("auth");
            _client = client;
            _auth = auth;
            _owner = owner;
            _host = owner as Form;
            // A blank or whitespace source falls back to account_center, the same as the default
            // argument.
            _source = string.IsNullOrWhiteSpace(source) ? "account_center" : source;
        }

        /// <summary>宿主提供的埋点路由（在线优先恢复结果）；为 null 时退化为 routeMarket=microsoft。</summary>
        public PurchaseRoute Route { get; set; }

        /// <summary>阶段回调（"refreshing" / "opening_store" / "verifying"），宿主据此展示进度。</summary>
        public event Action<string> StageChanged;

        /// <summary>失败对话框内"联系创作者"按钮的回调（未订阅则仅显示确认框）。</summary>
        public Action ContactDeveloper { get; set; }

        public async Task<MicrosoftPurchaseOutcome> RunAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // The availability gate runs before any tracker exists, so an unavailable Store
            // records no analytics events.
            string unavailable = UnavailableCode();
            if (unavailable != null)
            {
                string text = ErrorText.StoreUnavailableText(unavailable);
                Toast(text, "error");
                return Fail(unavailable, text);
            }

            // A host-supplied Route takes precedence; without one, only the route market is set to
            // microsoft before the attempt starts and purchase_entry is tracked.
            var tracker = _client.BeginPurchaseFlow(_source, null);
            if (Route != null) tracker.WithRoute(Route);
            else tracker.WithRouteMarket("microsoft");
            tracker.WithSurface("native").StartAttempt();
            tracker.Track("purchase_entry", new JObject
            {
                ["source"] = _source,
                ["market"] = _client.Config.Market,
                ["routeMarket"] = "microsoft"
            });

            var flow = new MicrosoftPurchaseFlow(_client, _auth, _owner);

            // 产品可购性 = store-products 非空（权威，覆盖下架→配置漂移场景）
            List<JObject> products;
            // A fetch exception, a null list and an empty list are kept apart: the first two
            // report STORE_PAYINFO_FAILED, and only an empty list reports STORE_NOT_CONFIGURED.
            try { products = await flow.FetchProductsAsync(cancellation); }
            catch (Exception ex)
            {
                // The exception message becomes both the toast text and the outcome message.
                return PayinfoFailed(tracker, "STORE_PAYINFO_FAILED", ex.Message);
            }
            if (products == null)
            {
                return PayinfoFailed(tracker, "STORE_PAYINFO_FAILED", AuthUiText.T("err.microsoft_store_not_configured"));
            }
            if (products.Count == 0)
            {
                return PayinfoFailed(tracker, "STORE_NOT_CONFIGURED", AuthUiText.T("err.microsoft_store_not_configured"));
            }

            tracker.Track("purchase_checkout_opened", new JObject
            {
                ["surface"] = "native",
                ["hasSessionToken"] = false,
                ["market"] = _client.Config.Market,
                ["productCount"] = products.Count
            });

            // 走原生选择窗选定产品
            string storeProductId;
            using (var picker = new MicrosoftProductPickerForm(products))
            {
                // Closing the picker, or confirming without a selected key, counts as a
                // checkout-stage cancel; the empty message means no toast or dialog is shown for
                // it.
                if (picker.ShowDialog(_owner) != DialogResult.OK || string.IsNullOrEmpty(picker.SelectedLookupKey))
                {
                    tracker.Track("purchase_result", new JObject
                    {
                        ["result"] = "cancelled",
                        ["stage"] = "checkout",
                        ["surface"] = "native",
                        ["market"] = _client.Config.Market
                    });
                    return Fail("STORE_PURCHASE_CANCELLED", string.Empty);
                }
                storeProductId = picker.SelectedLookupKey;
            }
            // The product key is known only after selection and is attached to the tracker here.
            tracker.WithProductKey(storeProductId);
            Toast(AuthUiText.T("purchase.microsoft_opening"), "info");

            // Shared by the stage handler and the finally block below; it is created on the first
            // verifying stage, and later verifying stages reuse it.
            SdkDialog.ProgressDialog progress = null;
            flow.StageChanged += stage =>
            {
                try
                {
                    // Checked here and again inside the queued action, because the host can be
                    // disposed between BeginInvoke and the action running.
                    if (_host != null && _host.IsDisposed) return;
                    Action action = () =>
                    {
                        if (_host != null && _host.IsDisposed) return;
                        switch (stage)
                        {
                            case "verifying":
                                // 校验阶段才是真正的进度态：强制信息框（强制 SdkDialog，禁用 toast）
                                if (progress == null)
                                    progress = SdkDialog.ShowProgress(_owner,
                                        AuthUiText.T("purchase.microsoft_checking"),
                                        AuthUiText.T("purchase.microsoft_checking"),
                                        null, "upload.progress");
                                break;
                            case "refreshing":
                                Toast(AuthUiText.T("purchase.microsoft_refreshing"), "info");
                                break;
                            case "opening_store":
                                Toast(AuthUiText.T("purchase.microsoft_opening"), "info");
                                break;
                        }
                    };
                    // BeginInvoke queues the UI work without blocking the flow's thread; when
                    // already on the UI thread, or with no host form, the action runs inline.
                    if (_host != null && _host.InvokeRequired)
                        _host.BeginInvoke(action);
                    else
                        action();
                }
                catch (Exception) { }
                // StageChanged is raised on whatever thread the flow reports from, not marshalled,
                // and exceptions from subscribers are swallowed.
                if (StageChanged != null) { try { StageChanged(stage); } catch (Exception) { } }
            };
            MicrosoftPurchaseOutcome outcome;
            try
            {
                outcome = await flow.RunAsync(storeProductId, cancellation);
            }
            finally
            {
                // Disposed whether the flow returns or throws, so the progress dialog does not
                // outlive the purchase attempt.
                if (progress != null)
                {
                    progress.Dispose();
                    progress = null;
                }
            }
            // A null outcome from the flow is treated as a generic failure with the default
            // failure text.
            if (outcome == null) outcome = Fail("STORE_PURCHASE_FAILED", AuthUiText.T("purchase.microsoft_failed_body"));

            if (outcome.Ok)
            {
                tracker.Track("purchase_result", new JObject
                {
                    ["result"] = "success",
                    ["stage"] = "verify",
                    ["surface"] = "native",
                    ["market"] = _client.Config.Market,
                    ["orderId"] = outcome.OrderId
                });
                // 恢复（重装/换机，无需付款）给中性提示；新付款成功用成功 toast
                if (outcome.Restored)
                {
                    SdkDialog.Show(_owner,
                        AuthUiText.T("purchase.microsoft_restored_title"),
                        AuthUiText.T("purchase.microsoft_restored_body"),
                        "info");
                }
                else
                {
                    // ALREADY_PURCHASED gets its own success wording when the outcome is not a
                    // restore.
                    Toast(AuthUiText.T(outcome.StoreStatus == "ALREADY_PURCHASED" ? "purchase.microsoft_already_owned_success" : "purchase.microsoft_success"), "success");
                }
                return outcome;
            }
            // A Store-side cancel is tracked at stage store, apart from the checkout-stage cancel
            // above, and is shown only as an info toast.
            if (outcome.ErrorCode == "STORE_PURCHASE_CANCELLED")
            {
                tracker.Track("purchase_result", new JObject
                {
                    ["result"] = "cancelled",
                    ["stage"] = "store",
                    ["errorCode"] = "STORE_PURCHASE_CANCELLED",
                    ["surface"] = "native",
                    ["market"] = _client.Config.Market
                });
                Toast(string.IsNullOrWhiteSpace(outcome.Message) ? AuthUiText.T("err.microsoft_store_cancelled") : outcome.Message, "info");
                return outcome;
            }
            // Every remaining failure is tracked at stage verify with the flow's error code.
            tracker.Track("purchase_result", new JObject
            {
                ["result"] = "failed",
                ["stage"] = "verify",
                ["errorCode"] = outcome.ErrorCode,
                ["surface"] = "native",
                ["market"] = _client.Config.Market
            });

            string title = AuthUiText.T("purchase.microsoft_failed_title");
            // Example: the message "Network error" produces that text, a blank line, then the
            // default failure body; a blank message shows only the default body.
            string body = string.IsNullOrWhiteSpace(outcome.Message) ? AuthUiText.T("purchase.microsoft_failed_body") : outcome.Message + "\r\n\r\n" + AuthUiText.T("purchase.microsoft_failed_body");
            string code = outcome.ErrorCode;
            if (code == "STORE_ELEVATED")
            {
                // 权限提升后 Store 目录不可访问 → 引导打开用户账户控制设置（system.launch.uacSettings 等价物）
                if (SdkDialog.Confirm(_owner, title, body, false, AuthUiText.T("purchase.microsoft_open_uac"), AuthUiText.T("purchase.microsoft_close")))
                {
                    // Launch failures are ignored; the outcome is still returned below.
                    try { Process.Start(new ProcessStartInfo("UserAccountControlSettings.exe") { UseShellExecute = true }); }
                    catch (Exception) { }
                }
            }
            else if (code == "STORE_NOT_CONFIGURED" || code == "STORE_PAYINFO_FAILED" || code == "STORE_ORDER_FAILED")
            {
                // Copied to a local so the null check and the call use the same delegate even if
                // the property changes in between.
                var contact = ContactDeveloper;
                if (contact == null)
                {
                    SdkDialog.Show(_owner, title, body, "info");
                }
                else if (SdkDialog.Confirm(_owner, title, body, false, AuthUiText.T("purchase.microsoft_contact_developer"), AuthUiText.T("purchase.microsoft_close")))
                {
                    // Exceptions from the host callback are ignored so the outcome is still
                    // returned.
                    try { contact(); } catch (Exception) { }
                }
            }
            else
            {
                SdkDialog.Show(_owner, title, body, "info");
            }
            return outcome;
        }

        /// <summary>
        /// Records a payinfo-stage failure and shows an error toast; the default text replaces a
        /// blank message only in the toast, while the returned outcome keeps the message as given.
        /// </summary>
        private MicrosoftPurchaseOutcome PayinfoFailed(PurchaseTracker tracker, string code, string message)
        {
            tracker.Track("purchase_result", new JObject
            {
                ["result"] = "failed",
                ["stage"] = "payinfo",
                ["errorCode"] = code,
                ["surface"] = "native",
                ["market"] = _client.Config.Market
            });
            Toast(string.IsNullOrWhiteSpace(message) ? AuthUiText.T("err.microsoft_store_not_configured") : message, "error");
            return Fail(code, message);
        }

        private void Toast(string message, string kind)
        {
            // Toasts need a live Form; with a non-Form owner or a host being disposed they are
            // dropped.
            if (_host == null || _host.IsDisposed || _host.Disposing) return;
            SdkUi.Toast(_host, message, kind);
        }

        /// <summary>
        /// Builds a failed outcome only; no tracking or UI happens here.
        /// </summary>
        private static MicrosoftPurchaseOutcome Fail(string code, string message)
        {
            return new MicrosoftPurchaseOutcome { Ok = false, ErrorCode = code, Message = message };
        }

        /// <summary>运行期可用性门控。</summary>
        private static string UnavailableCode()
        {
            // Checks run from broadest to narrowest: wrong OS first, then missing package
            // identity, and STORE_DEPENDENCY_MISSING when both pass but the Store is still
            // unavailable; null means available.
            if (!MicrosoftStore.IsStoreAvailable())
            {
                if (!MicrosoftStore.IsWindows) return "STORE_UNSUPPORTED_OS";
                if (!MicrosoftStore.IsPackaged()) return "STORE_NO_PACKAGE_IDENTITY";
                return "STORE_DEPENDENCY_MISSING";
            }
            return null;
        }
    }
}
