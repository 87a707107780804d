/*
 * Upgrades the current account or binds a phone or email to it, depending on the account's
 * UserType, which is read again on every render. RenderPage rebuilds every control from _kind.
 * SubmitAsync validates the fields and calls UpgradeAsync or BindAsync through the client's
 * ExecuteAsync. When an upgrade fails with IDENTITY_ALREADY_EXISTS, it hands over to
 * OfferMergeAsync. Both success paths end in Complete, which sets _completed so that
 * ShowDialogWithCallback reports cancellation only when the dialog closed without success.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// 绑定 / 升级账号窗体：
    ///   - 非正式账户 → 升级（UpgradeAsync）
    ///   - 正式账户 → 绑定（BindAsync）
    /// 升级时若 identity 已被占用 → 引导走 merge-with-code 合并流程。
    /// 手机 / 邮箱可切换（locked 时不显示切换按钮）。
    /// </summary>
    public class ElsaZaBindForm : SdkBaseForm
    {
        private readonly ElsaZaClient _client;
        private readonly bool _locked;
        private readonly SdkStack _stack;
        /// <summary>
        /// Holds either "phone" or "email" once NormalizeKind has run. It picks the validator, the
        /// labels and which pick button is selected.
        /// </summary>
        private string _kind;
        /// <summary>
        /// Set only by ShowDialogWithCallback and null when the form is shown another way, so every
        /// use is null-checked.
        /// </summary>
        private ElsaZaUpgradeCallback _callback;
        /// <summary>
        /// Set to true by Complete and read after ShowDialog returns, to tell success from
        /// cancellation.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Guards SubmitAsync against starting again while a request is awaited; SendCodeAsync does
        /// not read it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Recomputed on each RenderPage from the live account, so it can change between renders.
        /// </summary>
        private bool _isUpgrade;

        /// <summary>
        /// These controls are recreated by every RenderPage, so the fields always point at the
        /// current page's controls.
        /// </summary>
        private SdkFieldBox _accountField;
        private SdkFieldBox _codeField;
        private SdkFieldBox _passwordField;
        private SdkButton _submitButton;
        private SdkCountdownButton _countdown;

        /// <summary>
        /// _kind is resolved before RenderPage runs because RenderPage reads it for labels and the
        /// selected button.
        /// </summary>
        public ElsaZaBindForm(ElsaZaClient client, AuthMethod? method, bool locked)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _locked = locked;
            _kind = NormalizeKind(method);

            var host = SdkUi.ScrollHost(out _stack);
            Controls.Add(host);
            RenderPage();
        }

        /// <summary>当前选项："phone" 或 "email"。</summary>
        public string Kind { get { return _kind; } }

        public bool IsUpgrade { get { return _isUpgrade; } }

        protected override void RelayoutContent()
        {
            ElsaZaFormLayout.Relayout(this, _stack);
        }

        /// <summary>
        /// A DPI change rebuilds the whole page, which recreates the fields and discards any typed
        /// values.
        /// </summary>
        protected override void RebuildForDpi()
        {
            RenderPage();
        }

        public void RenderPage()
        {
            if (IsDisposed || Disposing) return;

            var account = _client.Account;
            // A null account or any UserType other than 2 counts as an upgrade. SubmitAsync still
            // stops early when the account is null.
            _isUpgrade = account == null || account.UserType != 2;
            Text = _isUpgrade ? AuthUiText.T("bind.title_upgrade") : AuthUiText.T(IsPhone ? "bind.title_phone" : "bind.title_email");
            SdkUi.ApplyFormStyle(this, Text, 440, 480);

            // The previous countdown wraps a button from the page that is about to be cleared, so
            // it is disposed and replaced rather than reused.
            if (_countdown != null) { _countdown.Dispose(); _countdown = null; }
            _stack.ClearRows();

            var card = SdkUi.Card(out SdkStack cardStack);
            _stack.Row(card);
            cardStack.Row(SdkUi.SectionTitle(Text, AuthUiText.T("bind.subtitle")));
            cardStack.Row(SdkUi.Divider());

            _accountField = new SdkFieldBox(AuthUiText.T(IsPhone ? "hint.phone" : "hint.email"));
            cardStack.Row(SdkUi.Field(AuthUiText.T(IsPhone ? "label.phone" : "label.email"), _accountField));

            // 密码可选填，不强制设密码
            _passwordField = new SdkFieldBox(AuthUiText.T("hint.set_password_optional"), isPassword: true);
            cardStack.Row(SdkUi.Field(AuthUiText.T("label.password"), _passwordField));

            _codeField = new SdkFieldBox(AuthUiText.T("hint.code"));
            // The send handler is attached before the countdown wraps InlineButton, so the
            // countdown controls the same button that triggers SendCodeAsync.
            _codeField.AttachInlineButton(AuthUiText.T("action.send_code"), async (s, e) => await SendCodeAsync());
            _countdown = new SdkCountdownButton(_codeField.InlineButton, AuthUiText.T("action.send_code"));
            cardStack.Row(SdkUi.Field(AuthUiText.T("label.code"), _codeField));

            // 手机 / 邮箱两个选项按钮，可切换
            if (!_locked)
            {
                var pick = SdkUi.WrapRow(
                    new SdkButton(AuthUiText.T("action.bind_phone"), SdkButtonKind.Secondary, (s, e) => SwitchKind("phone"))
                        { Width = SdkTheme.Px(130), Height = SdkTheme.ButtonHeight, Selected = IsPhone, AutoFitWidth = true },
                    new SdkButton(AuthUiText.T("action.bind_email"), SdkButtonKind.Secondary, (s, e) => SwitchKind("email"))
                        { Width = SdkTheme.Px(130), Height = SdkTheme.ButtonHeight, Selected = !IsPhone, AutoFitWidth = true });
                cardStack.Row(pick);
            }

            var actionCard = SdkUi.Card(out SdkStack actionStack);
            _stack.Row(actionCard);

            _submitButton = new SdkButton(AuthUiText.T("bind.action"), SdkButtonKind.Primary, async (s, e) => await SubmitAsync())
                { Height = SdkTheme.ButtonHeightPill };
            actionStack.Row(_submitButton);

            actionStack.Row(SdkUi.Text(AuthUiText.T("set_password.notice"), "hint", SdkTheme.White));

            _stack.RecalculateHeight();
        }

        public async Task<bool> SubmitAsync()
        {
            // A second call while busy returns false without any toast.
            if (_busy) return false;

            AuthClient account = _client.Account;
            if (account == null)
            {
                SdkDialog.Show(this, AuthUiText.T("common.notice"), AuthUiText.T("err.sdk_not_initialized"), "info");
                return false;
            }
            // A missing field or a null value becomes an empty string, which fails the validator
            // and shows the invalid-account toast.
            string accountValue = (_accountField == null ? "" : _accountField.Value ?? "").Trim();
            if (!(IsPhone ? AuthInputValidator.IsPhone(accountValue) : AuthInputValidator.IsEmail(accountValue)))
            {
                SdkUi.Toast(this, AuthUiText.T(IsPhone ? "err.invalid_phone" : "err.invalid_email"), "warn");
                return false;
            }
            string password = _passwordField == null ? null : _passwordField.Value;
            // A null or empty password skips validation and is passed on untrimmed to UpgradeAsync
            // or BindAsync.
            if (!string.IsNullOrEmpty(password))
            {
                string pwdError = AuthInputValidator.PasswordErrorKey(password);
                if (pwdError != null) { SdkUi.Toast(this, AuthUiText.T(pwdError), "warn"); return false; }
            }
            string codeError = AuthInputValidator.CodeErrorKey(_codeField == null ? null : _codeField.Value);
            if (codeError != null) { SdkUi.Toast(this, AuthUiText.T(codeError), "warn"); return false; }

            // Busy is set only after all validation passes; the finally clears it again only while
            // the form is alive.
            SetBusy(true);
            try
            {
                string code = _codeField.Value.Trim();
                // The upgrade call also sends the client's device id and device name; the bind
                // call sends only account, code and password.
                ApiResult result = _isUpgrade
                    ? await _client.ExecuteAsync(() => account.UpgradeAsync(accountValue, code, password, _client.DeviceId, _client.DeviceName))
                    : await _client.ExecuteAsync(() => account.BindAsync(accountValue, code, password));
                // When IsAlive is false after the await, the result is dropped and false is
                // returned with no toast or callback.
                if (!IsAlive) return false;

                if (result.Success)
                {
                    SdkUi.Toast(this, AuthUiText.T(_isUpgrade ? "toast.upgrade_ok" : "toast.bind_ok"), "success");
                    Complete(account.UserId);
                    return true;
                }

                // 升级时 identity 已被占用 → 引导合并流程；绑定无需合并
                string errorCode = ApiErrorText.ServerErrorOf(result);
                // The same error during a bind falls through to OnUpgradeError and the error toast
                // below.
                if (errorCode == "IDENTITY_ALREADY_EXISTS" && _isUpgrade)
                {
                    if (await OfferMergeAsync(accountValue)) return true;
                    return false;
                }

                // The callback gets the server error code and the error message, either of which
                // may be null.
                _callback?.OnUpgradeError(errorCode, result.Error == null ? null : result.Error.Message);
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
                return false;
            }
            finally
            {
                if (IsAlive) SetBusy(false);
            }
        }

        /// <summary>升级遇 identity 已占用 → 引导合并流程；返回是否合并成功。绑定无需合并。</summary>
        private async Task<bool> OfferMergeAsync(string accountValue)
        {
            // The guide is shown first, then a separate confirm. Declining returns false, so
            // SubmitAsync returns false without calling the error callback.
            SdkDialog.Show(this, AuthUiText.T("identity.exists_title"), AuthUiText.T("identity.exists_guide"), "info");
            if (!SdkDialog.Confirm(this, AuthUiText.T("identity.exists_title"), AuthUiText.T("bind.merged"))) return false;

            AuthClient account = _client.Account;
            // A merge code is requested for the account value typed in the form; a failed send
            // shows its error and ends the merge.
            ApiResult sendResult = await _client.ExecuteAsync(() => account.SendMergeCodeAsync(accountValue));
            if (!sendResult.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(sendResult), "error");
                return false;
            }
            SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");

            string mergeCode = SdkDialog.Input(this, AuthUiText.T("label.code"), AuthUiText.T("hint.code"), null, false, AuthUiText.T("hint.code"));
            // Empty or whitespace-only input cancels the merge silently.
            if (string.IsNullOrWhiteSpace(mergeCode)) return false;

            // Sends the typed account with the trimmed code; on success the form closes through
            // Complete, just like a normal upgrade.
            ApiResult result = await _client.ExecuteAsync(() => account.MergeWithCodeAsync(accountValue, mergeCode.Trim()));
            if (result.Success)
            {
                SdkUi.Toast(this, AuthUiText.T("bind.merged"), "success");
                Complete(account.UserId);
                return true;
            }
            SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            return false;
        }

        private async Task SendCodeAsync()
        {
            AuthClient account = _client.Account;
            if (account == null)
            {
                SdkDialog.Show(this, AuthUiText.T("common.notice"), AuthUiText.T("err.sdk_not_initialized"), "info");
                return;
            }
            // Uses the same account check as SubmitAsync. The code request below passes "upgrade"
            // for both the upgrade and the bind cases.
            string accountValue = (_accountField == null ? "" : _accountField.Value ?? "").Trim();
            if (!(IsPhone ? AuthInputValidator.IsPhone(accountValue) : AuthInputValidator.IsEmail(accountValue)))
            {
                SdkUi.Toast(this, AuthUiText.T(IsPhone ? "err.invalid_phone" : "err.invalid_email"), "warn");
                return;
            }
            // The countdown is held busy during the request and released in finally. Start(60) is
            // called only on success, so after a failure only SetBusy(false) runs.
            if (_countdown != null) _countdown.SetBusy(true);
            try
            {
                ApiResult result = await _client.ExecuteAsync(() => account.SendCodeAsync(accountValue, "upgrade", null, null));
                if (!IsAlive) return;
                if (result.Success)
                {
                    SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");
                    if (_countdown != null) _countdown.Start(60);
                }
                else
                {
                    SdkUi.Toast(this, ApiErrorText.Format(result), "error");
                }
            }
            finally
            {
                if (_countdown != null) _countdown.SetBusy(false);
            }
        }

        private string NormalizeKind(AuthMethod? method)
        {
            // The method's account kind is used when it is non-empty. Otherwise the string
            // overload resolves the kind from null.
            if (method != null && AuthMethods.AccountKind(method.Value).Length > 0) return AuthMethods.AccountKind(method.Value);
            return NormalizeKind((string) null);
        }

        private string NormalizeKind(string kind)
        {
            // Resolution order is: explicit kind, then the account's Provider, then the client's
            // allowed methods. Example: with a null kind, a provider that is neither phone nor
            // email, and methods that allow email but not phone, the result is "email". Any other
            // fallback, including null AuthMethods, yields "phone".
            if ("phone".Equals(kind, StringComparison.OrdinalIgnoreCase)) return "phone";
            if ("email".Equals(kind, StringComparison.OrdinalIgnoreCase)) return "email";
            string provider = _client.Account == null ? null : _client.Account.Provider;
            if ("phone".Equals(provider, StringComparison.OrdinalIgnoreCase)) return "phone";
            if ("email".Equals(provider, StringComparison.OrdinalIgnoreCase)) return "email";
            AuthMethodConfig allowed = _client.AuthMethods;
            return allowed != null && allowed.HasEmail() && !allowed.HasPhone() ? "email" : "phone";
        }

        private bool IsPhone { get { return _kind == "phone"; } }

        /// <summary>
        /// Normalizing means an unknown string falls back the same way as at construction. The page
        /// is then rebuilt, discarding any entered values.
        /// </summary>
        public void SwitchKind(string kind)
        {
            _kind = NormalizeKind(kind);
            RenderPage();
        }

        private void Complete(string userId)
        {
            // _completed is set before Close so that ShowDialogWithCallback does not also report
            // cancellation. The success callback runs before the dialog closes.
            _completed = true;
            if (_callback != null) _callback.OnUpgradeSuccess(userId);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetBusy(bool busy)
        {
            // _busy is recorded before the button check, so the re-entry guard stays accurate even
            // without a button.
            _busy = busy;
            if (_submitButton == null) return;
            _submitButton.Enabled = !busy;
            _submitButton.Text = busy ? AuthUiText.T("common.submitting") : AuthUiText.T("bind.action");
        }

        /// <summary>弹出窗口；若未完成则回调 OnCancelled。</summary>
        public void ShowDialogWithCallback(IWin32Window owner, ElsaZaUpgradeCallback callback)
        {
            _callback = callback;
            // Resetting _completed lets a reused form report cancellation correctly when it is
            // shown again.
            _completed = false;
            ShowDialog(owner);
            // ShowDialog blocks until the form closes, so this check sees the final outcome;
            // closing without Complete leads to OnUpgradeCancelled.
            if (!_completed && _callback != null) _callback.OnUpgradeCancelled();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the countdown currently owned by the form; RenderPage disposes earlier ones
            // when it replaces them.
            if (disposing && _countdown != null) _countdown.Dispose();
            base.Dispose(disposing);
        }
    }
}
