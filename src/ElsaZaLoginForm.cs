/*
 * A modal sign-in dialog that rebuilds all of its content for one of three pages (login, register
 * or reset), chosen by _page and, on the login page, by _useCodeLogin for password or code entry.
 * The first render uses whatever auth-method config the client has cached, and
 * EnsureAuthMethodsAsync renders again once the config fetch and any auto-login attempt finish.
 * Each RenderPage call drops the old field references, disposes the captcha bitmap and countdown,
 * clears _stack and builds new cards, so handlers reach the inputs only through the current
 * fields. The submit, send-code and anonymous paths validate input locally, call AuthClient
 * through _client.ExecuteAsync, and pass server error codes to HandleLoginFailure. A successful
 * login sets _completed, notifies the callback and closes with OK; otherwise
 * ShowDialogWithCallback reports a cancel after the dialog closes.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.Sdk.Ui.Cmp;

namespace BelriLia.Sdk.Ui
{
    /// <summary>登录表单（行式网页同款）：密码或验证码登录 / 首次登录注册 / 重置密码。</summary>
    public class ElsaZaLoginForm : SdkBaseForm
    {
        /// <summary>
        /// Number of seconds the send-code button stays in countdown after a code is sent
        /// successfully; passed to SdkCountdownButton.Start.
        /// </summary>
        private const int CodeResendSeconds = 60;

        private readonly ElsaZaClient _client;
        /// <summary>
        /// Root vertical stack inside the scroll host; every render clears and refills it, and
        /// FitHeightToContent sizes the form to its Height.
        /// </summary>
        private readonly SdkStack _stack;
        /// <summary>
        /// Assigned only in ShowDialogWithCallback, so it is null when the form is shown any other
        /// way; every notification goes through ?. for that reason.
        /// </summary>
        private ElsaZaLoginCallback _callback;

        /// <summary>
        /// Picks which Build*Page method RenderPage calls; any value other than "register" or
        /// "reset" falls through to the login page. SendCodeAsync also derives the code purpose
        /// from it.
        /// </summary>
        private string _page = "login"; // login | register | reset
        /// <summary>
        /// Matters only on the login page: true builds the code field with its inline send button,
        /// false builds the password field, the captcha slot and the forgot-password link.
        /// </summary>
        private bool _useCodeLogin;
        /// <summary>
        /// Set by CompleteLogin and read after ShowDialog returns, to decide whether the caller
        /// gets OnLoginCancelled.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// Re-entry guard for SubmitAsync, toggled only through SetBusy so the submit button state
        /// matches it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Kept across re-renders, so once an IDENTITY_ALREADY_EXISTS failure has shown the hint,
        /// every later code-login render shows it too.
        /// </summary>
        private bool _codeHintRevealed;
        /// <summary>
        /// Source of truth for the agreement box; the CheckBox is recreated on each render and
        /// seeded from this value, which starts checked.
        /// </summary>
        private bool _agreementChecked = true;
        private CheckBox _agreement;

        /// <summary>
        /// Recreated on each render; fields that the current page does not build stay null, which
        /// is why reads use ?. throughout.
        /// </summary>
        private SdkFieldBox _accountField, _passwordField, _codeField, _confirmField, _captchaField;
        private SdkButton _submitButton;
        /// <summary>
        /// Wraps the code field's inline button; disposed and rebuilt on each render and null on
        /// the password login page.
        /// </summary>
        private SdkCountdownButton _countdown;
        private PictureBox _captchaImage;
        /// <summary>
        /// Null right after each render; once a captcha card has been built it holds the inner
        /// input row, and IsCaptchaVisible also requires that row to still have a parent.
        /// </summary>
        private Panel _captchaRow;
        private Control _codeHint;
        /// <summary>
        /// Id of the captcha image on screen; cleared when a load starts and when decoding fails,
        /// so RequireCaptcha blocks sending until a load succeeds.
        /// </summary>
        private string _captchaId;
        /// <summary>
        /// The form's own copy of the decoded captcha image; disposed when replaced, when the page
        /// re-renders, and in Dispose.
        /// </summary>
        private Image _captchaBitmap;

        public ElsaZaLoginForm(ElsaZaClient client)
        {
            _client = client ?? throw new ArgumentNullException("client");

            // ScrollHost hands back the inner stack through the out parameter; BringToFront moves
            // the scroll panel to the top of the form's z-order.
            Panel scroll = SdkUi.ScrollHost(out _stack);
            Controls.Add(scroll);
            scroll.BringToFront();

            // 先用配置缓存 / 本地兜底渲染；配置与自动登录走网络，就绪后再刷新一次
            RenderPage();
            RunWhenReady(async delegate
            {
                await EnsureAuthMethodsAsync();
            });
        }

        /// <summary>配置按需拉取；就绪后依据渠道集合重渲染；自动登录优先。</summary>
        private async Task EnsureAuthMethodsAsync()
        {
            // Fetches config only when none is cached; errors are swallowed, and the later render
            // then keeps the generic account field and leaves out the anonymous button.
            if (_client.AuthMethods == null)
            {
                try { await _client.FetchAppConfigAsync(); } catch { }
            }
            // The awaited fetch can finish after the dialog has closed, so touching controls then
            // is avoided.
            if (!IsAlive || IsDisposed || Disposing) return;

            // A failed or throwing session restore counts the same as no auto-login: control falls
            // through to the render at the end.
            if (_client.ShouldAutoLogin())
            {
                ApiResponse autoResponse = null;
                try { autoResponse = await _client.EnsureSessionAsync(); } catch { }
                if (!IsAlive || IsDisposed || Disposing) return;

                AuthClient account = _client.Account;
                // All four checks must pass; for example, a successful response whose account is
                // not logged in still leaves the form open.
                if (autoResponse != null && autoResponse.IsSuccessStatusCode && account != null && account.IsLoggedIn)
                {
                    // User id and anonymous flag are read now, so the queued delegate works with
                    // values taken at this point.
                    string userId = account.UserId;
                    bool anon = account.IsAnonymous;
                    // The continuation may resume off the UI thread, and CompleteLogin sets
                    // DialogResult and calls Close, so in that case it is marshalled with
                    // BeginInvoke.
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(delegate { CompleteLogin(userId, anon); }));
                    }
                    else
                    {
                        CompleteLogin(userId, anon);
                    }
                    return;
                }
            }
            // Renders again now that the config may have arrived, so the account label, hint and
            // anonymous button follow the enabled channels; the typed account text is carried
            // over.
            RenderPage(_accountField?.Value);
        }

        /// <summary>当前显示的页面名：login / register / reset。</summary>
        public string PageName { get { return _page; } }

        /// <summary>用户协议勾选状态。</summary>
        public bool AgreementChecked
        {
            get { return _agreementChecked; }
            // Updates the backing field first, then mirrors it into the current checkbox when a
            // page built one; that box's CheckedChanged handler writes the same value back.
            set { _agreementChecked = value; if (_agreement != null) _agreement.Checked = value; }
        }

        /// <summary>是否处于验证码登录方式。
        /// 设值时直接应用切换（重渲染当前表单，保留已输入账号）。</summary>
        public bool UseCodeLogin { get { return _useCodeLogin; } set { SwitchLoginMethod(value); } }

        /// <summary>外部切换登录方式（密码 ↔ 验证码）：重渲染并保留账号输入。</summary>
        public void SwitchLoginMethod(bool useCodeLogin)
        {
            // Does nothing when the mode is unchanged, which avoids a rebuild that would throw
            // away password or code input.
            if (_useCodeLogin == useCodeLogin) return;
            // The account is trimmed and kept only when non-empty, so "  abc  " is carried over as
            // "abc" while a blank field is rebuilt empty.
            string account = (_accountField?.Value ?? string.Empty).Trim();
            _useCodeLogin = useCodeLogin;
            RenderPage(account.Length > 0 ? account : null);
        }

        private void RevealCodeHint()
        {
            // 只能在 UI 线程调用（由登录失败处理调用）
            _codeHintRevealed = true;
            // The flag is set before the guard, so even without a hint control on screen the next
            // code-login render shows the hint.
            if (_codeHint == null || IsDisposed || Disposing) return;

            _codeHint.Visible = true;
            // Showing the row changes content height, so the stack is measured again to fit it.
            _stack.RecalculateHeight();
        }

        private Control BuildOtherLoginRow()
        {
            // Offers only the other method: in code mode the chip switches to password, and in
            // password mode it switches to code.
            if (_useCodeLogin)
            {
                return SdkUi.CenteredRow(
                    SdkUi.MethodChip(AuthUiText.T("login.method_password"),
                        delegate { SwitchLoginMethod(false); }));
            }
            return SdkUi.CenteredRow(
                SdkUi.MethodChip(AuthUiText.T("login.method_code"),
                    delegate { SwitchLoginMethod(true); }));
        }

        protected override void RelayoutContent()
        {
            // Called by the base form's layout; lays out the stack, then makes the client height
            // match its new height.
            ElsaZaFormLayout.Relayout(this, _stack);
            FitHeightToContent();
        }

        protected override void RebuildForDpi()
        {
            // A DPI change rebuilds the whole page at the new scale; only the account text
            // survives, and password, code and captcha input is lost.
            RenderPage(_accountField?.Value);
        }

        // 账号框（读取预填/输入）
        public SdkFieldBox AccountField { get { return _accountField; } }

        /// <summary>切换到登录页面（保留账号输入）。</summary>
        public void OpenLoginPage(string account = null)
        {
            // Only the account value moves to the new page; every other input starts empty because
            // RenderPage builds new fields.
            _page = "login";
            RenderPage(account);
        }

        /// <summary>切换到注册页面（保留账号输入）。</summary>
        public void OpenRegisterPage(string account = null)
        {
            _page = "register";
            RenderPage(account);
        }

        /// <summary>切换到重置密码页面（保留账号输入）。</summary>
        public void OpenResetPasswordPage(string account = null)
        {
            _page = "reset";
            RenderPage(account);
        }

        public void ShowDialogWithCallback(IWin32Window owner, ElsaZaLoginCallback callback)
        {
            // The callback and _completed are reset before the blocking ShowDialog, so each
            // showing reports once: success through CompleteLogin, or cancel here afterwards.
            _callback = callback;
            _completed = false;
            ShowDialog(owner);
            if (!_completed)
            {
                // Any close that did not go through CompleteLogin counts as a cancel.
                _callback?.OnLoginCancelled();
            }
        }

        /// <summary>匿名登录（先弹安全提示）；成功回调 <see cref="ElsaZaLoginCallback.OnLoginSuccess"/>，
        /// 失败走既有错误回调（如演示账户拒绝）。</summary>
        public async Task<bool> SubmitAnonymousAsync()
        {
            AuthClient account = _client.Account;
            // A null Account means the SDK is not initialised; the user is told and no request is
            // made.
            if (account == null)
            {
                SdkDialog.Show(this, AuthUiText.T("common.notice"), AuthUiText.T("err.sdk_not_initialized"), "info");
                return false;
            }
            // The agreement check comes before the confirmation prompt, so an unchecked box never
            // opens the dialog.
            if (!_agreementChecked)
            {
                SdkUi.Toast(this, AuthUiText.T("login.agree_required"), "warn");
                return false;
            }
            // The user must accept the anonymous-login notice; declining returns false without any
            // network call.
            if (!SdkDialog.Confirm(this, AuthUiText.T("action.anonymous_login"),
                AuthUiText.T("login.anonymous_notice")))
            {
                return false;
            }
            ApiResult result = await _client.ExecuteAsync(delegate { return account.AnonymousAsync(); });
            // If the form closed while the request ran, false is returned without touching any
            // control.
            if (!IsAlive) return false;
            if (result.Success)
            {
                CompleteLogin(account.UserId, account.IsAnonymous);
                return true;
            }
            // Failures go through the same handler as the other login paths, so the known server
            // codes open dialogs and the rest reach OnLoginError and a toast.
            HandleLoginFailure(result);
            return false;
        }

        public void RenderPage(string prefillAccount = null)
        {
            // A disposing form is never rebuilt, since adding controls to it would fail.
            if (IsDisposed || Disposing)
            {
                return;
            }

            // Old references are dropped before the stack is cleared, so later handlers cannot
            // read fields that are no longer on screen.
            _accountField = null;
            _passwordField = null;
            _codeField = null;
            _confirmField = null;
            _captchaField = null;
            _captchaImage = null;
            _captchaRow = null;
            // With _captchaRow null, the password login page starts without a captcha; one
            // demanded earlier appears only after the server again answers CAPTCHA_REQUIRED.
            _captchaId = null;
            _agreement = null;
            // The previous bitmap and countdown are released here because each page builds its
            // own.
            if (_captchaBitmap != null) { _captchaBitmap.Dispose(); _captchaBitmap = null; }
            if (_countdown != null) { _countdown.Dispose(); _countdown = null; }

            _stack.ClearRows();
            switch (_page)
            {
                case "register":
                    // Text is set before ApplyFormStyle, which receives it as the title.
                    Text = AuthUiText.T("register.title");
                    BuildRegisterPage(prefillAccount);
                    break;
                case "reset":
                    Text = AuthUiText.T("reset.title");
                    BuildResetPage(prefillAccount);
                    break;
                default:
                    Text = AuthUiText.T("login.title");
                    BuildLoginPage(prefillAccount);
                    break;
            }
            // Style is applied with the fixed 460 by 640 size; the height is then replaced
            // straight away by FitHeightToContent.
            SdkUi.ApplyFormStyle(this, Text, 460, 640);
            // The stack must be measured before fitting, so FitHeightToContent reads the new
            // content height and not the previous page's.
            _stack.RecalculateHeight();
            FitHeightToContent();
        }

        private void FitHeightToContent()
        {
            if (IsDisposed || Disposing)
            {
                return;   // 释放中调 RecalculateHeight 会触发 Layout 对已释放控件报错
            }
            // Only the height follows the content, and the width stays as styled; for example, a
            // stack 520 tall in a client area 600 tall gives a client height of 520.
            int needed = _stack.Height;
            if (needed <= 0)
            {
                return;   // 尚未渲染出内容不自适应
            }
            if (ClientSize.Height == needed)
            {
                return;   // 已经是目标高度不再发 Layout（避免与系统布局循环）
            }
            ClientSize = new Size(ClientSize.Width, needed);
        }

        private void BuildLoginPage(string prefillAccount)
        {
            SdkCard card;
            SdkStack body;
            // The login page has two cards: inputs in the first, and submit plus alternative
            // actions in the second.
            card = SdkUi.Card(out body);
            _stack.Row(card);
            body.Row(SdkUi.SectionTitle(AuthUiText.T("login.title"), AuthUiText.T("login.subtitle")));
            body.Row(SdkUi.Divider());

            // The hint and label keys depend on which account channels are enabled; a null prefill
            // becomes an empty field.
            _accountField = new SdkFieldBox(AuthUiText.T(AccountHintKey())) { Value = prefillAccount ?? string.Empty };
            body.Row(SdkUi.Field(AuthUiText.T(AccountLabelKey()), _accountField));

            if (_useCodeLogin)
            {
                _codeField = new SdkFieldBox(AuthUiText.T("hint.code"));
                // The inline button calls SendCodeAsync; the countdown wraps the same button
                // together with its original label so it can run the resend wait on it.
                _codeField.AttachInlineButton(AuthUiText.T("action.send_code"),
                    async delegate(object s, EventArgs e) { await SendCodeAsync(); });
                _countdown = new SdkCountdownButton(_codeField.InlineButton, AuthUiText.T("action.send_code"));
                body.Row(SdkUi.Field(AuthUiText.T("label.code"), _codeField));
                _codeHint = SdkUi.Text(AuthUiText.T("identity_exists_hint"), "hint", SdkTheme.White);
                // The hint is built hidden unless an earlier IDENTITY_ALREADY_EXISTS failure set
                // the flag.
                _codeHint.Visible = _codeHintRevealed;
                body.Row(_codeHint);
                body.Row(BuildAgreementRow());
            }
            else
            {
                _passwordField = new SdkFieldBox(AuthUiText.T("hint.password"), isPassword: true);
                body.Row(SdkUi.Field(AuthUiText.T("label.password"), _passwordField));
                // RenderPage cleared _captchaRow just before this call, so here this adds the
                // zero-height placeholder; ShowCaptchaRow later appends the real captcha card to
                // the outer stack, below the actions card.
                body.Row(BuildCaptchaRowIfNeeded());
                // Only password mode adds the forgot-password link to the agreement row.
                body.Row(BuildAgreementRow(withForgotPassword: true));
            }

            SdkCard actions;
            SdkStack actionBody;
            actions = SdkUi.Card(out actionBody);
            _stack.Row(actions);

            // The label comes from GetSubmitText; the handler runs SubmitAsync, which picks the
            // request from _page and _useCodeLogin at click time.
            _submitButton = new SdkButton(GetSubmitText(), SdkButtonKind.Primary, async delegate
            {
                await SubmitAsync();
            });
            _submitButton.Height = SdkTheme.ButtonHeightPill;
            actionBody.Row(_submitButton);
            // 设备已与正式账号绑定时，后端拒绝再用匿名——此时隐藏入口
            if (IsAnonymousLoginEnabled())
            {
                actionBody.Row(new SdkButton(AuthUiText.T("action.anonymous_login"), SdkButtonKind.Ghost,
                    async delegate { await SubmitAnonymousAsync(); }) { Width = SdkTheme.Px(200) });
            }

            actionBody.Row(SdkUi.DividerTitle(AuthUiText.T("login.other_login")));
            // The method chip offers the login mode that is not active.
            actionBody.Row(BuildOtherLoginRow());

            actionBody.Row(SdkUi.CenteredRow(
                SdkUi.Text(AuthUiText.T("login.no_account"), "hint", SdkTheme.White),
                SdkUi.LinkButton(AuthUiText.T("action.register_now"),
                    delegate { OpenRegisterPage(_accountField?.Value); })));
        }

        /// <summary>
        /// Registration asks for the captcha up front: it is built above the code field because
        /// SendCodeAsync on this page refuses to send without a captcha id and answer.
        /// </summary>
        private void BuildRegisterPage(string prefillAccount)
        {
            SdkCard card;
            SdkStack body;
            card = SdkUi.Card(out body);
            _stack.Row(card);
            body.Row(SdkUi.SectionTitle(AuthUiText.T("register.title"), AuthUiText.T("login.subtitle_register")));
            body.Row(SdkUi.Divider());

            _accountField = new SdkFieldBox(AuthUiText.T(AccountHintKey())) { Value = prefillAccount ?? string.Empty };
            body.Row(SdkUi.Field(AuthUiText.T(AccountLabelKey()), _accountField));
            body.Row(BuildCaptchaRow());
            _passwordField = new SdkFieldBox(AuthUiText.T("hint.password"), isPassword: true);
            body.Row(SdkUi.Field(AuthUiText.T("label.password"), _passwordField));
            _confirmField = new SdkFieldBox(AuthUiText.T("hint.password_again"), isPassword: true);
            body.Row(SdkUi.Field(AuthUiText.T("label.confirm_password"), _confirmField));
            _codeField = new SdkFieldBox(AuthUiText.T("hint.code"));
            _codeField.AttachInlineButton(AuthUiText.T("action.send_code"),
                async delegate(object s, EventArgs e) { await SendCodeAsync(); });
            _countdown = new SdkCountdownButton(_codeField.InlineButton, AuthUiText.T("action.send_code"));
            body.Row(SdkUi.Field(AuthUiText.T("label.code"), _codeField));
            body.Row(BuildAgreementRow());

            SdkCard actions;
            SdkStack actionBody;
            actions = SdkUi.Card(out actionBody);
            _stack.Row(actions);
            _submitButton = new SdkButton(AuthUiText.T("register.action"), SdkButtonKind.Primary,
                async delegate { await SubmitAsync(); });
            _submitButton.Height = SdkTheme.ButtonHeightPill;
            actionBody.Row(_submitButton);
            actionBody.Row(SdkUi.CenteredRow(
                SdkUi.LinkButton(AuthUiText.T("action.back_login"),
                    delegate { OpenLoginPage(_accountField?.Value); })));

            // The captcha image loads after the page is built; until then _captchaId is null and
            // sending a code is blocked.
            RunWhenReady(async delegate { await LoadCaptchaAsync(); });
        }

        /// <summary>
        /// Same layout and captcha rule as registration, except that the password label reads as a
        /// new password and submitting calls ResetPasswordAsync.
        /// </summary>
        private void BuildResetPage(string prefillAccount)
        {
            SdkCard card;
            SdkStack body;
            card = SdkUi.Card(out body);
            _stack.Row(card);
            body.Row(SdkUi.SectionTitle(AuthUiText.T("reset.title"), AuthUiText.T("login.subtitle_reset")));
            body.Row(SdkUi.Divider());

            _accountField = new SdkFieldBox(AuthUiText.T(AccountHintKey())) { Value = prefillAccount ?? string.Empty };
            body.Row(SdkUi.Field(AuthUiText.T(AccountLabelKey()), _accountField));
            body.Row(BuildCaptchaRow());
            _passwordField = new SdkFieldBox(AuthUiText.T("hint.password"), isPassword: true);
            body.Row(SdkUi.Field(AuthUiText.T("label.new_password"), _passwordField));
            _confirmField = new SdkFieldBox(AuthUiText.T("hint.password_again"), isPassword: true);
            body.Row(SdkUi.Field(AuthUiText.T("label.confirm_password"), _confirmField));
            _codeField = new SdkFieldBox(AuthUiText.T("hint.code"));
            _codeField.AttachInlineButton(AuthUiText.T("action.send_code"),
                async delegate(object s, EventArgs e) { await SendCodeAsync(); });
            _countdown = new SdkCountdownButton(_codeField.InlineButton, AuthUiText.T("action.send_code"));
            body.Row(SdkUi.Field(AuthUiText.T("label.code"), _codeField));
            body.Row(BuildAgreementRow());

            SdkCard actions;
            SdkStack actionBody;
            actions = SdkUi.Card(out actionBody);
            _stack.Row(actions);
            _submitButton = new SdkButton(AuthUiText.T("reset.action"), SdkButtonKind.Primary,
                async delegate { await SubmitAsync(); });
            _submitButton.Height = SdkTheme.ButtonHeightPill;
            actionBody.Row(_submitButton);
            actionBody.Row(SdkUi.CenteredRow(
                SdkUi.LinkButton(AuthUiText.T("action.back_login"),
                    delegate { OpenLoginPage(_accountField?.Value); })));

            RunWhenReady(async delegate { await LoadCaptchaAsync(); });
        }

        /// <summary>加载图形验证码：成功显示图片，失败给出提示 |
        /// Load captcha image: display on success, show a notice on failure.</summary>
        private async Task LoadCaptchaAsync()
        {
            AuthClient account = _client.Account;
            if (account == null) return;

            // The id is cleared before the request, so a failed or pending load leaves no stale id
            // for RequireCaptcha to accept.
            _captchaId = null;
            ApiResult result = await _client.ExecuteAsync(account.GetCaptchaAsync);
            if (!IsAlive) return;
            if (!result.Success)
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
                return;
            }
            // A missing captchaId property gives a null id, which RequireCaptcha then rejects.
            _captchaId = result.Response.JsonBody?.Value<string>("captchaId");
            string image = result.Response.JsonBody?.Value<string>("image") ?? string.Empty;
            // Anything up to and including the first comma is dropped, so a data-URI such as
            // "data:image/png;base64,AAAA" becomes "AAAA"; without a comma the whole string is
            // decoded.
            int comma = image.IndexOf(',');
            string base64 = comma >= 0 ? image.Substring(comma + 1) : image;
            try
            {
                // Bad base64 or image data throws here and is handled by the catch below.
                byte[] bytes = Convert.FromBase64String(base64);
                using (var ms = new System.IO.MemoryStream(bytes))
                using (Image decoded = Image.FromStream(ms))
                {
                    if (_captchaBitmap != null) { _captchaBitmap.Dispose(); _captchaBitmap = null; }
                    // The decoded image is copied because Image.FromStream needs its stream open
                    // for the image's lifetime; the copy lets both the stream and the decoded
                    // image be disposed now.
                    _captchaBitmap = new Bitmap(decoded);
                }
                // When no picture box exists the bitmap is kept but not shown.
                if (_captchaImage != null) _captchaImage.Image = _captchaBitmap;
            }
            catch (Exception) // 图片解码失败 → 降级为不预加载验证码
            {
                // Without an id, RequireCaptcha blocks submission until the user reloads the
                // captcha successfully.
                _captchaId = null;
                SdkUi.Toast(this, AuthUiText.T("err.captcha_not_loaded"), "warn");
            }
        }

        private string GetSubmitText()
        {
            // Used for the first label and to restore it when busy ends, so the text always
            // matches the current page and mode.
            if (_page == "register") return AuthUiText.T("register.action");
            if (_page == "reset") return AuthUiText.T("reset.action");
            if (!_useCodeLogin) return AuthUiText.T("login.action_password");
            return AuthUiText.T("login.action_code");
        }

        /// <summary>租户当前凭据渠道启用情况（驱动登录/注册表单账号字段）。</summary>
        private bool PhoneChannelEnabled()
        {
            // A null client or no cached config counts as disabled; with both channels off the
            // generic account wording is used.
            AuthMethodConfig cfg = _client?.AuthMethods;
            return cfg != null && cfg.HasPhone();
        }

        private bool EmailChannelEnabled()
        {
            AuthMethodConfig cfg = _client?.AuthMethods;
            return cfg != null && cfg.HasEmail();
        }

        /// <summary>仅启用一种账号渠道时隐去通用「账号」标签，避免歧义。</summary>
        private string AccountLabelKey()
        {
            // For example, phone only gives label.phone, email only gives label.email, and both or
            // neither give label.account.
            bool phone = PhoneChannelEnabled();
            bool email = EmailChannelEnabled();
            if (phone && !email) return "label.phone";
            if (email && !phone) return "label.email";
            return "label.account";
        }

        private string AccountHintKey()
        {
            // Follows the same rule as AccountLabelKey, so the hint and the label always name the
            // same channel.
            bool phone = PhoneChannelEnabled();
            bool email = EmailChannelEnabled();
            if (phone && !email) return "hint.phone";
            if (email && !phone) return "hint.email";
            return "hint.account";
        }

        /// <summary>按已选渠道校验账号字段 → 校验失败的文案 key，通过为 null |
        /// Validate account against enabled channels → error key, null when valid.</summary>
        private string AccountErrorKey(string account)
        {
            // The same enabled-channel flags that chose the label decide what input is accepted.
            return AuthInputValidator.AccountErrorKeyFor(account, PhoneChannelEnabled(), EmailChannelEnabled());
        }

        private Control BuildAgreementRow(bool withForgotPassword = false)
        {
            // Each call assigns a new box to _agreement; its handler writes back to
            // _agreementChecked, so the choice survives re-renders.
            _agreement = new SdkCheckBox { Text = string.Empty, Checked = _agreementChecked, AutoSize = false, Margin = new Padding(0) };
            _agreement.CheckedChanged += delegate { _agreementChecked = _agreement.Checked; };
            LinkLabel agreeText = BuildAgreementText();
            // The forgot-password link is added only when asked for, which happens on the password
            // login page.
            SdkButton forgot = withForgotPassword
                ? SdkUi.LinkButton(AuthUiText.T("action.forgot_password"),
                    delegate { OpenResetPasswordPage(_accountField?.Value); })
                : null;

            var row = new Panel { BackColor = SdkTheme.White, Height = SdkTheme.Px(28), Margin = SdkTheme.Px(0, 6, 0, 0) };
            row.Controls.Add(_agreement);
            row.Controls.Add(agreeText);
            if (forgot != null)
            {
                forgot.Margin = new Padding(0);
                row.Controls.Add(forgot);
            }
            // Positions the row's children by hand: the checkbox reserves 20 px plus an 8 px gap,
            // the text takes the rest, and the row grows to fit wrapped text.
            EventHandler relayout = delegate
            {
                bool rtl = SdkUi.IsRtl;
                int gap = SdkTheme.Px(20) + SdkTheme.Px(8);// CheckBox 初始宽度 + 间距
                int agreeX = rtl ? 0 : gap;
                int agreeRight = rtl ? row.Width - gap : row.Width;
                if (forgot != null)
                {
                    forgot.Location = new Point(rtl ? 0 : Math.Max(0, row.Width - forgot.Width),
                        Math.Max(0, (row.Height - forgot.Height) / 2));
                    // With a forgot-password link, the agreement text stops 8 px before the link
                    // (in right-to-left layout it starts 8 px after the link on the left).
                    if (rtl) agreeX = forgot.Right + SdkTheme.Px(8);
                    else agreeRight = forgot.Location.X - SdkTheme.Px(8);
                }
                // Example at 100% scale, left-to-right, a row 400 wide and a link 80 wide: the
                // link sits at x 320, the text runs from 28 to 312, so it is 284 wide; in
                // right-to-left it runs from 88 to 372.
                int agreeWidth = Math.Max(1, agreeRight - agreeX);
                Size measure = TextRenderer.MeasureText(agreeText.Text, agreeText.Font,
                    new Size(agreeWidth, int.MaxValue), TextFormatFlags.WordBreak);
                // The row is at least 28 px tall; it is resized only on a real change because
                // setting Height raises Resize again, and the second pass finds the same height
                // and stops.
                int rowHeight = Math.Max(SdkTheme.Px(28), measure.Height);
                if (row.Height != rowHeight)
                {
                    row.Height = rowHeight;
                }
                // The checkbox spans the full row height so it stays vertically aligned with the
                // wrapped text.
                _agreement.Size = new Size(SdkTheme.Px(20), row.Height);
                _agreement.Location = new Point(rtl ? Math.Max(0, row.Width - _agreement.Width) : 0, 0);
                agreeText.Location = new Point(agreeX, 0);
                agreeText.Size = new Size(agreeWidth, row.Height);
            };
            // Runs on every resize and once now, so the row is laid out before it is first shown.
            row.Resize += relayout;
            relayout(row, EventArgs.Empty);
            return row;
        }

        /// <summary>用户协议 + 隐私政策混排文本（参照行式登录页），链接可点击打开 |
        /// Agreement text with clickable policy links (web login page parity).</summary>
        private LinkLabel BuildAgreementText()
        {
            string prefix = AuthUiText.T("login.agree_prefix");
            string agreement = AuthUiText.T("login.agreement");
            string and = AuthUiText.T("login.agreement_and");
            string privacy = AuthUiText.T("login.privacy");
            // Link ranges are computed from the lengths of the pieces, so any translation maps the
            // clickable parts; for example, with a prefix of 4 characters, an agreement of 6 and a
            // joiner of 1, the links start at 4 (length 6) and at 11.
            string full = prefix + agreement + and + privacy;
            var link = new LinkLabel
            {
                Text = full,
                AutoSize = false,
                Font = SdkTheme.CaptionFont(),
                ForeColor = SdkTheme.Muted,
                LinkColor = SdkTheme.BrandInk,
                ActiveLinkColor = SdkTheme.BrandDark,
                VisitedLinkColor = SdkTheme.BrandInk,
                LinkBehavior = LinkBehavior.AlwaysUnderline,
                BackColor = SdkTheme.White,
                TextAlign = ContentAlignment.MiddleLeft,
                TabStop = false,
                Margin = new Padding(0),
                Links =
                {
                    { prefix.Length, agreement.Length, "/user-agreement.html" },
                    { prefix.Length + agreement.Length + and.Length, privacy.Length, "/privacy-policy.html" },
                },
            };
            link.LinkClicked += async delegate (object s, LinkLabelLinkClickedEventArgs e)
            {
                // The link data is only a marker; OpenPolicyPageAsync uses it to choose between
                // the two documents.
                await OpenPolicyPageAsync(e.Link.LinkData as string);
            };
            return link;
        }

        private async Task OpenPolicyPageAsync(string suffix)
        {
            if (string.IsNullOrWhiteSpace(suffix)) return;
            // The suffix only decides agreement versus privacy; the actual URL comes from the
            // client's resolvers.
            bool isAgreement = suffix.IndexOf("user-agreement", StringComparison.OrdinalIgnoreCase) >= 0;
            // The legal config is fetched lazily with errors swallowed; if no URL resolves
            // afterwards, nothing opens.
            if (!_client.IsLegalConfigLoaded)
            {
                try { await _client.FetchAppConfigAsync(); } catch { }
            }
            string url = isAgreement ? _client.ResolveUserAgreementUrl() : _client.ResolvePrivacyPolicyUrl();
            if (string.IsNullOrWhiteSpace(url)) return;
            // The web page is shown modally over this form and disposed when it closes.
            using (var page = new ElsaZaWebForm(url,
                AuthUiText.T(isAgreement ? "login.agreement" : "login.privacy")))
            {
                page.ShowDialog(this);
            }
        }

        private Control BuildCaptchaRowIfNeeded()
        {
            // Returns a zero-height placeholder so the stack keeps one row in this position when
            // no captcha is needed.
            if (_captchaRow == null)
            {
                return new Panel { Height = 0, Margin = new Padding(0), BackColor = SdkTheme.White };
            }
            return _captchaRow;
        }

        private Control BuildCaptchaRow(bool required = true)
        {
            _captchaImage = new PictureBox
            {
                Width = SdkTheme.Px(120),
                Height = SdkTheme.FieldHeight,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = SdkTheme.White,
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle,
            };
            // Clicking the image or the refresh button fetches a new image and a new id.
            _captchaImage.Click += async delegate { await LoadCaptchaAsync(); };
            _captchaField = new SdkFieldBox(AuthUiText.T("hint.captcha")) { Width = SdkTheme.Px(150) };
            SdkButton refresh = new SdkButton(AuthUiText.T("common.refresh"), SdkButtonKind.Ghost,
                async delegate { await LoadCaptchaAsync(); })
            {
                AutoFitWidth = true,
                Height = SdkTheme.FieldHeight,
            };
            FlowLayoutPanel captchaFields = SdkUi.HRow(SdkTheme.FieldHeight + SdkTheme.Px(4),
                _captchaImage, _captchaField, refresh);
            // _captchaRow points at the inner input row, not the card; IsCaptchaVisible tests that
            // row's Parent.
            _captchaRow = captchaFields;
            SdkStack captchaStack;
            SdkCard captchaGroup = SdkUi.Card(out captchaStack);
            captchaStack.Row(SdkUi.Text(AuthUiText.T("label.captcha"), "secondary", SdkTheme.White));
            captchaStack.Row(captchaFields);
            // A fixed hint line sits under the inputs.
            captchaStack.Row(SdkUi.Text(AuthUiText.T("err.captcha_not_loaded"), "hint", SdkTheme.White));
            return captchaGroup;
        }

        private static SdkButton Link(string text, Action onClick)
        {
            return new SdkButton(text, SdkButtonKind.Ghost, delegate { onClick(); })
            {
                AutoSize = false,
                AutoFitWidth = true,
                Height = SdkTheme.Px(28),
            };
        }

        private async Task SubmitAsync()
        {
            // Ignores clicks while a request is running; the checks then go in order: SDK present,
            // agreement, account format, then page-specific input.
            if (_busy)
            {
                return;
            }

            AuthClient account = _client.Account;
            if (account == null)
            {
                SdkDialog.Show(this, AuthUiText.T("common.notice"), AuthUiText.T("err.sdk_not_initialized"), "info");
                return;
            }

            if (!_agreementChecked)
            {
                SdkUi.Toast(this, AuthUiText.T("login.agree_required"), "warn");
                return;
            }

            // The trimmed account is used for both validation and the request.
            string accountValue = (_accountField?.Value ?? string.Empty).Trim();
            string accountError = AccountErrorKey(accountValue);
            if (accountError != null)
            {
                SdkUi.Toast(this, AuthUiText.T(accountError), "warn");
                return;
            }

            // Busy is set before the page-specific checks; their early returns are inside the try,
            // so the finally still clears busy.
            SetBusy(true);
            try
            {
                ApiResult result;
                if (_page == "register")
                {
                    // Register and reset check password confirmation before the code; the code is
                    // trimmed for the request, the password is sent as typed.
                    string message = AuthInputValidator.PasswordConfirmErrorKey(_passwordField?.Value, _confirmField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }
                    message = AuthInputValidator.CodeErrorKey(_codeField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }

                    // The delegate reads _codeField and _passwordField when it runs, so it uses
                    // the current page's controls.
                    result = await _client.ExecuteAsync(delegate
                    {
                        return account.RegisterAsync(accountValue, _codeField.Value.Trim(),
                            _passwordField.Value, _client.DeviceId, _client.DeviceName);
                    });
                }
                else if (_page == "reset")
                {
                    string message = AuthInputValidator.PasswordConfirmErrorKey(_passwordField?.Value, _confirmField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }
                    message = AuthInputValidator.CodeErrorKey(_codeField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }

                    result = await _client.ExecuteAsync(delegate
                    {
                        return account.ResetPasswordAsync(accountValue, _codeField.Value.Trim(), _passwordField.Value);
                    });
                }
                else if (_useCodeLogin)
                {
                    string message = AuthInputValidator.CodeErrorKey(_codeField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }

                    // Code login sends "code" as the method with null password and captcha
                    // arguments.
                    result = await _client.ExecuteAsync(delegate
                    {
                        return account.LoginAsync("code", accountValue, null, _codeField.Value.Trim(),
                            null, null, _client.DeviceId, _client.DeviceName);
                    });
                }
                else
                {
                    string message = AuthInputValidator.PasswordErrorKey(_passwordField?.Value);
                    if (message != null)
                    {
                        SdkUi.Toast(this, AuthUiText.T(message), "warn");
                        return;
                    }
                    // A captcha is demanded only when its row is on screen; RequireCaptcha shows
                    // its own toast when it fails.
                    if (IsCaptchaVisible() && !RequireCaptcha())
                    {
                        return;
                    }

                    result = await _client.ExecuteAsync(delegate
                    {
                        // The captcha id and answer are sent only while the row is visible,
                        // otherwise both are null.
                        return account.LoginAsync("password", accountValue, _passwordField.Value,
                            null, IsCaptchaVisible() ? _captchaId : null,
                            IsCaptchaVisible() ? _captchaField.Value.Trim() : null,
                            _client.DeviceId, _client.DeviceName);
                    });
                }

                if (result.Success)
                {
                    // The form may have closed during the request; stop before touching the UI.
                    if (!IsAlive) return;
                    // A successful reset returns to password login with the same account, forcing
                    // _useCodeLogin off before the render.
                    if (_page == "reset")
                    {
                        SdkUi.Toast(this, AuthUiText.T("reset.ok"), "success");
                        _useCodeLogin = false;
                        OpenLoginPage(accountValue);
                        return;
                    }
                    // A missing or null autoRegistered property shows no toast; only an explicit
                    // true does.
                    if (result.Response?.JsonBody?.Value<bool?>("autoRegistered") == true)
                    {
                        SdkUi.Toast(this, AuthUiText.T("login.auto_registered"), "success");
                    }
                    CompleteLogin(account.UserId, account.IsAnonymous);
                    return;
                }
                // After a failed login or registration a visible captcha is reloaded and its typed
                // answer cleared, so the next attempt uses a new id; the reset page keeps its
                // captcha.
                if (_page != "reset")
                {
                    await RefreshCaptchaIfVisibleAsync();
                }

                HandleLoginFailure(result);
            }
            catch (ObjectDisposedException)
            {
                // 表单已在异步期间被关闭（stack/控件被释放后再访问）→ 静默结束，不弹「系统错误 0」
            }
            finally
            {
                // Only a live form gets its submit button re-enabled and relabelled.
                if (IsAlive)
                {
                    SetBusy(false);
                }
            }
        }

        internal void HandleLoginFailure(ApiResult result)
        {
            // The server error code picks the reaction; unrecognised codes go to the default
            // branch.
            string code = ApiErrorText.ServerErrorOf(result);
            switch (code)
            {
                case "CAPTCHA_REQUIRED":
                    // ShowCaptchaRow adds nothing if a row already exists, so repeated
                    // CAPTCHA_REQUIRED answers give one row plus a toast each time.
                    ShowCaptchaRow();
                    SdkUi.Toast(this, AuthUiText.T("err.captcha_required"), "warn");
                    return;
                case "PASSWORD_NOT_SET":
                    SdkDialog.Show(this, AuthUiText.T("password.not_set_title"),
                        AuthUiText.T("password.not_set_guide"), "info");
                    // The switch to code login re-renders with the account kept, so the user can
                    // sign in by code.
                    _useCodeLogin = true;
                    RenderPage(_accountField?.Value);
                    return;
                case "IDENTITY_ALREADY_EXISTS":
                    // The hint shows only where a hint control exists, which is the code-login
                    // page.
                    RevealCodeHint();
                    SdkDialog.Show(this, AuthUiText.T("identity.exists_title"),
                        AuthUiText.T("identity.exists_guide"), "info");
                    return;
                case "ANONYMOUS_UPGRADED":
                // Both codes share the same dialog.
                case "NOT_UPGRADABLE_USER":
                    SdkDialog.Show(this, AuthUiText.T("anonymous.upgraded_hint"),
                        AuthUiText.T("err.anonymous_upgraded"), "info");
                    return;
                default:
                {
                    // Only unrecognised codes reach OnLoginError; the handled codes above do not
                    // notify the callback.
                    _callback?.OnLoginError(code, result.Error?.Message);

                    SdkUi.Toast(this, ApiErrorText.Format(result), "error");
                    return;
                }
            }
        }

        private void ShowCaptchaRow()
        {
            // At most one captcha row is added per render.
            if (_captchaRow != null)
            {
                return;
            }

            // Appended at the end of the outer stack, after the actions card, then the stack is
            // measured again.
            _stack.Row(BuildCaptchaRow(required: false));
            _stack.RecalculateHeight();
            // The image load is deferred with RunWhenReady, as on the register and reset pages.
            RunWhenReady(async delegate { await LoadCaptchaAsync(); });
        }

        // ---- 验证码（可见性 / 校验 / 重拉）----

        /// <summary>验证码行当前可见 |
        /// Whether the captcha row is currently shown.</summary>
        private bool IsCaptchaVisible()
        {
            // Checks that the row both exists and is attached to a parent.
            return _captchaRow != null && _captchaRow.Parent != null;
        }

        /// <summary>验证码行可见时须已拿到 captchaId 且用户已输入验证码，否则 Toast 提示并返回 false |
        /// When the captcha row is shown, require a loaded captchaId and non-empty input; toast + false otherwise.</summary>
        private bool RequireCaptcha()
        {
            // The id is checked first, because an answer is useless without a loaded image.
            if (string.IsNullOrWhiteSpace(_captchaId))
            {
                SdkUi.Toast(this, AuthUiText.T("err.captcha_not_loaded"), "warn");
                return false;
            }
            if (string.IsNullOrWhiteSpace(_captchaField?.Value))
            {
                SdkUi.Toast(this, AuthUiText.T("err.captcha_required"), "warn");
                return false;
            }
            return true;
        }

        /// <summary>验证码行可见时重拉并清空输入 |
        /// Refresh and clear text when the captcha row is shown.</summary>
        private async Task RefreshCaptchaIfVisibleAsync()
        {
            if (!IsCaptchaVisible())
            {
                return;
            }
            if (_captchaField != null)
            {
                // The typed answer is cleared before the new image arrives, since it belonged to
                // the old one.
                _captchaField.Value = string.Empty;
            }
            await LoadCaptchaAsync();
        }

        private async Task SendCodeAsync()
        {
            // The checks run in this order: SDK present, account format, then agreement.
            AuthClient account = _client.Account;
            if (account == null)
            {
                SdkDialog.Show(this, AuthUiText.T("common.notice"), AuthUiText.T("err.sdk_not_initialized"), "info");
                return;
            }

            string accountValue = (_accountField?.Value ?? string.Empty).Trim();
            string accountError = AccountErrorKey(accountValue);
            if (accountError != null)
            {
                SdkUi.Toast(this, AuthUiText.T(accountError), "warn");
                return;
            }
            if (!_agreementChecked)
            {
                SdkUi.Toast(this, AuthUiText.T("login.agree_required"), "warn");
                return;
            }
            // The purpose maps register to "register", reset to "reset_password", and anything
            // else to "login".
            string purpose = _page == "register" ? "register"
                : _page == "reset" ? "reset_password" : "login";
            // The register and reset pages need a loaded captcha and an answer before a code can
            // be sent; the login page does not.
            if (_page != "login" && !RequireCaptcha())
            {
                return;
            }

            // The inline button is held busy for the duration of the request.
            _countdown?.SetBusy(true);
            try
            {
                // On the login page no captcha id or answer is sent.
                string captchaId = _page == "login" ? null : _captchaId;
                string captcha = _page == "login" ? null : (_captchaField?.Value ?? string.Empty).Trim();
                ApiResult result = await _client.ExecuteAsync(delegate
                {
                    return account.SendCodeAsync(accountValue, purpose, captchaId, captcha);
                });
                if (!IsAlive) return;
                if (result.Success)
                {
                    SdkUi.Toast(this, AuthUiText.T("hint.code_sent"), "success");
                    // A successful send starts the resend countdown of CodeResendSeconds.
                    _countdown?.Start(CodeResendSeconds);
                    // On register and reset, the captcha is reloaded after a successful send, so
                    // the next send needs a new answer.
                    if (_page != "login" && IsCaptchaVisible())
                    {
                        await RefreshCaptchaIfVisibleAsync();
                    }
                    return;
                }
                string code = ApiErrorText.ServerErrorOf(result);
                // Captcha errors put a captcha on screen on the login page and reload any visible
                // captcha; the error toast below still appears.
                if (code == "INVALID_CAPTCHA" || code == "CAPTCHA_REQUIRED")
                {
                    if (_page == "login")
                    {
                        ShowCaptchaRow();
                    }
                    await RefreshCaptchaIfVisibleAsync();
                }
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
            finally
            {
                _countdown?.SetBusy(false);
            }
        }

        private void CompleteLogin(string userId, bool isAnonymous)
        {
            // _completed is set first so ShowDialogWithCallback does not also report a cancel; the
            // callback runs before the form closes.
            _completed = true;
            _callback?.OnLoginSuccess(userId, isAnonymous);
            // 自动登录恢复会话会直接到达这里，表单可能尚未显示：
            // 先置 OK 再关闭，保证自动登录能关掉登录界面
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SetBusy(bool busy)
        {
            // The submit button follows the flag: disabled with the submitting text while busy,
            // and given back its page label afterwards.
            _busy = busy;
            if (_submitButton != null)
            {
                _submitButton.Enabled = !busy;
                _submitButton.Text = busy ? AuthUiText.T("common.submitting") : GetSubmitText();
            }
        }

        private bool IsAnonymousLoginEnabled()
        {
            AuthMethodConfig cfg = _client.AuthMethods;
            // The anonymous button appears only when the config allows anonymous login and the
            // device is not owned by a formal account; without config it is hidden.
            return cfg != null && cfg.HasAnonymous() && !_client.IsDeviceOwnedByFormal();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The countdown and the bitmap are held by this form itself, so they are released
                // here before the base form disposes.
                if (_countdown != null) _countdown.Dispose();
                if (_captchaBitmap != null) _captchaBitmap.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
