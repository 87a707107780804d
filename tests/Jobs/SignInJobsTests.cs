/*
 * Scripts the sign-in window through ElsaZaUi against a TestHost. It covers code sign-in with
 * automatic registration, resuming a stored session without a window, a password sign-in on an
 * account with no password, captcha-guarded registration, a taken account, the captcha required
 * after failed passwords, password reset, guest sign-in, switching pages and the legal links.
 * Helpers read the form's private members by name (F turns "account" into "_accountField", Captcha
 * polls "_captchaId"), so renaming those members breaks these tests. Login waits until the form
 * has been shown and the client has fetched its auth methods, and only then does a test start
 * typing and clicking. The Callback records the last values the window reported, and counts
 * cancellations.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.Sdk.Ui;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The sign-in window's jobs, through ElsaZaUi and the in-process stand-in server.</summary>
    public class SignInJobsTests
    {
        /// <summary>
        /// Email account registered by several tests; the server looks users up by it.
        /// </summary>
        private const string Ann = "ann@example.com";

        /// <summary>
        /// Cancelled is a count, so a test can assert the window reported cancellation exactly
        /// once.
        /// </summary>
        private sealed class Callback : ElsaZaLoginCallback
        {
            public string UserId, Error; public bool Anonymous; public int Cancelled;
            public override void OnLoginSuccess(string userId, bool isAnonymous) { UserId = userId; Anonymous = isAnonymous; }
            public override void OnLoginCancelled() { Cancelled++; }
            public override void OnLoginError(string errorCode, string message) { Error = errorCode; }
        }

        private static string T(string key) => AuthUiText.T(key);

        /// <summary>
        /// Returns the field by its private name; on the password page F(form, "code") is expected
        /// to be null.
        /// </summary>
        private static SdkFieldBox F(ElsaZaLoginForm form, string name) => Ui.Field<SdkFieldBox>(form, "_" + name + "Field");

        /// <summary>
        /// Waits until the key's text is visible anywhere on screen, whether in a toast or in a
        /// dialog.
        /// </summary>
        private static Task See(string key) => Ui.Until(() => Ui.OnScreen(T(key)), key);

        /// <summary>
        /// Yields the captcha id once one is set; with old given, it waits until the id differs,
        /// meaning the captcha was refreshed.
        /// </summary>
        private static Task<string> Captcha(ElsaZaLoginForm form, string old = null)
            => Ui.Until(() => Ui.Field<string>(form, "_captchaId") is string id && id != old ? id : null, "captcha");

        /// <summary>The open sign-in window, once shown and redrawn with the server's config.</summary>
        private static async Task<ElsaZaLoginForm> Login(ElsaZaClient client)
        {
            ElsaZaLoginForm form = await Ui.Until(() => Ui.Form<ElsaZaLoginForm>(), "login form");
            // Both conditions matter: _shown means the form is on screen, and AuthMethods means
            // the server config has arrived.
            await Ui.Until(() => Ui.Field<bool>(form, "_shown") && client.AuthMethods != null, "config");
            // The short pause gives the redraw with the server config time to finish before the
            // script starts clicking.
            await Task.Delay(200);
            return form;
        }

        /// <summary>Answers the nested dialog titled <paramref name="title"/>.</summary>
        private static async Task Answer(string title, string button = "common.ok")
        {
            // LastOrDefault takes the last matching visible form in Application.OpenForms, so a
            // dialog opened over another with the same title is picked.
            Form dialog = await Ui.Until(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title), "dialog " + title);
            await Ui.Click(dialog, T(button));
        }

        private static Task Closed(Form form) => Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");

        private static void Logout(TestHost host) => Task.Run(() => host.Client.LogoutAsync()).Wait();

        /// <summary>
        /// Switches to the register page only when it is not already showing, fills in the server's
        /// latest captcha and code, and waits for the window to close on success.
        /// </summary>
        private static async Task Register(TestHost host, ElsaZaLoginForm form, string account, string password)
        {
            if (form.PageName != "register") await Ui.Click(form, T("action.register_now"));
            F(form, "account").Value = account;
            await Captcha(form);
            F(form, "captcha").Value = host.Server.LastCaptcha();
            await Ui.Click(form, T("action.send_code"));
            F(form, "code").Value = await Ui.Until(() => host.Server.LastCode(account), "code");
            // Password and confirmation get the same value, so the two-field check passes.
            F(form, "password").Value = F(form, "confirm").Value = password;
            await Ui.Click(form, T("register.action"));
            await Closed(form);
        }

        [Fact]
        public void CodeSignInRegistersAnUnknownPhone()
        {
            using (TestHost host = new TestHost())
            {
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, callback, false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    await Ui.Click(form, T("login.method_code"));
                    await Ui.Click(form, T("action.send_code"));
                    // Validation runs in order: an empty account, then a malformed "1380013", and
                    // only then is a code sent.
                    await See("err.account_required");
                    F(form, "account").Value = "1380013";
                    await Ui.Click(form, T("action.send_code"));
                    await See("err.invalid_account");
                    F(form, "account").Value = "13800138000";
                    await Ui.Click(form, T("action.send_code"));
                    string code = await Ui.Until(() => host.Server.LastCode("13800138000"), "code");
                    await See("hint.code_sent");
                    // While the countdown runs, the send button's text is its label followed by
                    // "(5".
                    await Ui.Until(() => Ui.Button(form, T("action.send_code") + "(5"), "countdown");
                    await Ui.Click(form, T("login.action_code"));
                    await See("err.code_required");
                    // A code sure to be wrong: 000000, or 111111 when the real code is 000000.
                    F(form, "code").Value = code == "000000" ? "111111" : "000000";
                    await Ui.Click(form, T("login.action_code"));
                    await See("err.invalid_code");
                    F(form, "code").Value = code;
                    await Ui.Click(form, T("login.action_code"));
                    await Closed(form);
                });
                // The earlier wrong-code error stays recorded because the later success only sets
                // UserId.
                Assert.Equal("INVALID_CODE", callback.Error);
                // The auto-registration notice is still on screen after the window has closed.
                Assert.True(Ui.OnScreen(T("login.auto_registered")));
                Assert.Equal(host.Server.User("13800138000").Id, callback.UserId);
                Assert.True(host.Client.Account.IsLoggedIn);

                // A restarted host is still signed in and gets OnLoginSuccess without a window.
                Callback resumed = new Callback();
                bool windowShown = false;
                // A new client reads the stored session; windowShown stays false only if the
                // script never runs, which the test expects when no window opens.
                Ui.Drive(() => ElsaZaUi.ShowLoginIfNeeded(host.NewClient(), null, resumed, false), async () =>
                {
                    windowShown = true;
                    await Task.Yield();
                    Ui.CloseAll();
                });
                Assert.False(windowShown);
                Assert.Equal(callback.UserId, resumed.UserId);

                // After logout the window opens again; a password sign-in meets PASSWORD_NOT_SET, Esc cancels.
                Logout(host);
                Callback again = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLoginIfNeeded(host.Client, null, again, false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    F(form, "account").Value = "13800138000";
                    F(form, "password").Value = "secret1";
                    await Ui.Click(form, T("login.action_password"));
                    // The phone was registered through a code and has no password, so a password
                    // sign-in meets the password-not-set dialog.
                    await Answer(T("password.not_set_title"));
                    // After that dialog the form switches to code sign-in and keeps the account
                    // entered.
                    await Ui.Until(() => form.UseCodeLogin && F(form, "account").Value == "13800138000", "code sign-in page");
                    Assert.NotNull(Ui.Button(form, T("login.action_code")));
                    Control focused = form.ActiveControl ?? form;
                    // A key-down message for Escape goes to the focused control, or to the form
                    // when nothing has focus, through PreProcessMessage, the path a real key press
                    // takes.
                    Message esc = Message.Create(focused.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
                    focused.PreProcessMessage(ref esc);
                    await Ui.Until(() => !form.Visible, "closed by Esc");
                });
                // Esc counts as one cancellation, and no user is reported.
                Assert.Equal(1, again.Cancelled);
                Assert.Null(again.UserId);
            }
        }

        [Fact]
        public void RegisterShowsRefreshableCaptchaAndRefusesATakenAccount()
        {
            using (TestHost host = new TestHost())
            {
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, callback, false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    await Ui.Click(form, T("action.register_now"));
                    string first = await Captcha(form);
                    // The register page shows a captcha image, and refresh replaces its id.
                    Assert.NotNull(Ui.Field<PictureBox>(form, "_captchaImage").Image);
                    await Ui.Click(form, T("common.refresh"));
                    await Captcha(form, first);
                    await Register(host, form, Ann, "secret1");
                });
                Assert.Equal(host.Server.User(Ann).Id, callback.UserId);
                Assert.True(host.Server.User(Ann).HasPassword);

                Logout(host);
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, new Callback(), false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    await Ui.Click(form, T("action.register_now"));
                    F(form, "account").Value = Ann;
                    F(form, "password").Value = F(form, "confirm").Value = "secret1";
                    // A made-up code is enough here: the taken account is reported through the
                    // identity-exists dialog.
                    F(form, "code").Value = "123456";
                    await Ui.Click(form, T("register.action"));
                    await Answer(T("identity.exists_title"));
                    // Once the dialog is answered, the register button shows its normal text
                    // again.
                    await Ui.Until(() => Ui.Button(form, T("register.action")), "register button text back");
                    form.Close();
                });
                // Refusing the taken account leaves the client signed out.
                Assert.False(host.Client.Account.IsLoggedIn);
            }
        }

        [Fact]
        public void PasswordSignInNeedsCaptchaAfterFailuresAndResetPasswordWorks()
        {
            using (TestHost host = new TestHost())
            {
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, new Callback(), false),
                    async () => await Register(host, await Login(host.Client), Ann, "secret1"));
                Logout(host);
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, callback, false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    F(form, "account").Value = Ann;
                    // Four wrong passwords in a row make the form require a captcha.
                    for (int i = 0; i < 4; i++)
                    {
                        F(form, "password").Value = "wrong-pass";
                        await Ui.Click(form, T("login.action_password"));
                    }
                    string captcha = await Captcha(form);
                    await See("err.captcha_required");
                    // The wrong passwords themselves reach the callback as INVALID_CREDENTIALS.
                    Assert.Equal("INVALID_CREDENTIALS", callback.Error);
                    F(form, "password").Value = "secret1";
                    // A wrong captcha is refused with its own error, and the form fetches a new
                    // captcha.
                    F(form, "captcha").Value = "????";
                    await Ui.Click(form, T("login.action_password"));
                    await See("err.invalid_captcha");
                    await Captcha(form, captcha);
                    Assert.Equal("INVALID_CAPTCHA", callback.Error);

                    // Reset the password, then sign in with the new one.
                    await Ui.Click(form, T("action.forgot_password"));
                    // The reset page carries over the account typed on the sign-in page.
                    Assert.Equal(Ann, F(form, "account").Value);
                    await Captcha(form);
                    F(form, "captcha").Value = host.Server.LastCaptcha();
                    // The code sent during registration is remembered, so the wait below accepts
                    // only a newly sent reset code.
                    string old = host.Server.LastCode(Ann);
                    await Ui.Click(form, T("action.send_code"));
                    F(form, "code").Value = await Ui.Until(() => host.Server.LastCode(Ann) is string c && c != old ? c : null, "reset code");
                    F(form, "password").Value = F(form, "confirm").Value = "secret2";
                    await Ui.Click(form, T("reset.action"));
                    await See("reset.ok");
                    // A successful reset returns to password sign-in with the account kept.
                    Assert.True(form.PageName == "login" && !form.UseCodeLogin && F(form, "account").Value == Ann);
                    F(form, "password").Value = "secret2";
                    await Ui.Click(form, T("login.action_password"));
                    await Closed(form);
                });
                Assert.Equal(host.Server.User(Ann).Id, callback.UserId);
            }
        }

        [Fact]
        public void GuestSignInAfterConfirm()
        {
            using (TestHost host = new TestHost())
            {
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, callback, false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    SdkButton guest = await Ui.Until(() => Ui.Button(form, T("action.anonymous_login")), "guest button");
                    // BeginInvoke only queues the click, so this script goes on to Answer, which
                    // confirms the guest prompt the click opens.
                    form.BeginInvoke(new Action(guest.PerformClick));
                    await Answer(T("action.anonymous_login"));
                    await Closed(form);
                });
                Assert.True(callback.Anonymous && host.Client.Account.IsAnonymous);
                // The server creates the guest with type 1, and the callback and the client both
                // report an anonymous account.
                Assert.Equal(1, host.Server.User(callback.UserId).Type);
            }
        }

        [Fact]
        public void PagesSwitchKeepingTheAccountAndLegalPagesOpen()
        {
            using (TestHost host = new TestHost())
            {
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, new Callback(), false), async () =>
                {
                    ElsaZaLoginForm form = await Login(host.Client);
                    F(form, "account").Value = Ann;
                    F(form, "password").Value = "secret1";
                    await Ui.Click(form, T("login.method_code"));
                    F(form, "code").Value = "123456";
                    await Ui.Click(form, T("login.method_password"));
                    // Switching methods keeps the account but clears the password, and the code
                    // field is gone on the password page.
                    Assert.True(F(form, "account").Value == Ann && F(form, "password").Value == "" && F(form, "code") == null);
                    await Ui.Click(form, T("action.register_now"));
                    // The register and reset pages also keep the account while starting with an
                    // empty password.
                    Assert.True(form.PageName == "register" && F(form, "account").Value == Ann && F(form, "password").Value == "");
                    await Ui.Click(form, T("action.back_login"));
                    await Ui.Click(form, T("action.forgot_password"));
                    Assert.True(form.PageName == "reset" && F(form, "account").Value == Ann);
                    await Ui.Click(form, T("action.back_login"));

                    // The agreement and privacy links open the served pages in the web form.
                    LinkLabel links = Ui.All(form).OfType<LinkLabel>().First(l => l.Visible);
                    // OnLinkClicked is protected, so reflection raises a click on a given link of
                    // the label.
                    MethodInfo click = typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Link 0 opens the agreement and link 1 the privacy policy; each web form is
                    // titled with its key's text and shows the served page.
                    foreach (var page in new[] { new { Link = 0, Key = "login.agreement", Title = "User Agreement" }, new { Link = 1, Key = "login.privacy", Title = "Privacy Policy" } })
                    {
                        // BeginInvoke runs the click on the UI thread while this script waits for
                        // the web form.
                        form.BeginInvoke(new Action(() => click.Invoke(links, new object[] { new LinkLabelLinkClickedEventArgs(links.Links[page.Link]) })));
                        ElsaZaWebForm web = await Ui.Until(() => Ui.Form<ElsaZaWebForm>(), "web form");
                        Assert.Equal(T(page.Key), web.Text);
                        await Ui.Until(() => Ui.Shows(web, page.Title) && Ui.Shows(web, "stand-in server"), page.Title);
                        web.Close();
                        // Each web form is closed and gone before the next link is clicked, so
                        // Ui.Form then finds the new one.
                        await Closed(web);
                    }
                    form.Close();
                });
            }
        }
    }
}
