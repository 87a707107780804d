/*
 * Drives the SDK's trial prompt, text marquee banner and bind/upgrade window end to end against a
 * TestHost, with each window scripted while its real message loop runs. Each test first puts the
 * client into the account state it needs, through Run or host.SignIn. It then shows a window with
 * Ui.Drive or Ui.Post and steers it with field values and clicks, polling with Ui.Until until each
 * expected dialog, toast or server record appears. Dialogs and toasts are found by their localized
 * text from AuthUiText.T, so the expectations follow the text table rather than literal strings.
 * Once the script returns, the test asserts on the callback, host.Server and host.Client.Account.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.Sdk.Ui;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>Trial prompt, marquee banner and the bind / upgrade window's jobs, through ElsaZaUi.</summary>
    public class BindJobsTests
    {
        /// <summary>
        /// Keeps whatever the upgrade window reported last so the test can assert after the window
        /// has closed; nothing is cleared on success, so Error still holds an earlier failure's
        /// code after a later success.
        /// </summary>
        private sealed class Callback : ElsaZaUpgradeCallback
        {
            public string UserId, Error; public bool Cancelled;
            public override void OnUpgradeSuccess(string userId) { UserId = userId; }
            public override void OnUpgradeCancelled() { Cancelled = true; }
            public override void OnUpgradeError(string errorCode, string message) { Error = errorCode; }
        }

        /// <summary>
        /// Runs one account call through host.Client.ExecuteAsync and blocks for its ApiResult, so
        /// setup finishes before any window opens; a failed result fails the test with the text
        /// ApiErrorText.Format builds from it.
        /// </summary>
        private static void Run(TestHost host, Func<AuthClient, Task<ApiResponse>> call)
        {
            // Task.Run starts the async call on a pool thread, so blocking here with GetResult
            // does not wait on a continuation that needs the calling thread.
            ApiResult result = Task.Run(() => host.Client.ExecuteAsync(() => call(host.Client.Account))).GetAwaiter().GetResult();
            Assert.True(result.Success, ApiErrorText.Format(result));
        }

        /// <summary>The open SdkDialog showing the text; with "" the one asking for input.</summary>
        private static Form Dialog(string text)
        {
            // Empty text passes null to Ui.Dialog instead of a text to match, and that case is
            // accepted only if the dialog holds an SdkFieldBox; a message dialog still open
            // therefore yields null, and Ui.Until keeps polling.
            Form dialog = Ui.Dialog(text.Length > 0 ? text : null);
            return dialog != null && (text.Length > 0 || Ui.All(dialog).OfType<SdkFieldBox>().Any()) ? dialog : null;
        }

        /// <summary>Awaits a toast with the key's text and closes it, so a repeat can be told apart.</summary>
        private static async Task Toasted(string key)
        {
            // The toast must match this exact resolved text and the name SdkToast; any other open
            // form is ignored.
            string text = AuthUiText.T(key);
            Form toast = await Ui.Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == "SdkToast" && f.Text == text), "toast " + text);
            // Closing it means a second toast with the same text must be a new window, which lets
            // a test see the same error twice in a row.
            toast.Close();
        }

        /// <summary>Runs the script with a plain host window open as the owner.</summary>
        private static void WithHostForm(Func<Form, Task> script)
        {
            // A visible owner window titled Host, so the SDK's prompts have a parent form while
            // the script runs.
            using (Form owner = new Form { Text = "Host", Width = 600, Height = 300 })
            {
                // ShowDialog runs a modal loop until the script closes the owner, which lets
                // Ui.Drive return; the using block then disposes the form.
                Ui.Drive(() => owner.ShowDialog(), async () => { await script(owner); owner.Close(); });
            }
        }

        private static async Task SendCode(Form form, string account)
        {
            // The field is found by its private member name, so renaming _accountField in the bind
            // form breaks this helper.
            Ui.Field<SdkFieldBox>(form, "_accountField").Value = account;
            Ui.Button(form, AuthUiText.T("action.send_code")).PerformClick();
            // Waiting for the code_sent toast confirms the server accepted the request before a
            // test reads host.Server.LastCode.
            await Toasted("hint.code_sent");
        }

        [Fact]
        public void TrialPromptStartIsRefusedWithTheServerReason()
        {
            using (TestHost host = new TestHost())
            {
                // The prompt is shown here for a guest account created by the anonymous sign-in.
                Run(host, a => a.AnonymousAsync());
                WithHostForm(async owner =>
                {
                    await Ui.Post(() => ElsaZaUi.ShowTrialPromptIfAvailable(host.Client, owner));
                    // The offer text is the trial.prompt_message entry formatted with 7, so it
                    // must match what the prompt renders exactly.
                    Form offer = await Ui.Until(() => Dialog(AuthUiText.T("trial.prompt_message", 7)), "trial offer");
                    await Ui.Click(offer, AuthUiText.T("trial.start"));
                    Form refused = await Ui.Until(() => Dialog(AuthUiText.T("err.trial_not_available")), "refusal dialog");
                    // The refusal reuses the prompt's title rather than a title of its own.
                    Assert.Equal(AuthUiText.T("trial.prompt_title"), refused.Text);
                    await Ui.Click(refused, AuthUiText.T("common.ok"));
                });
                // A refused start does not record the prompt as asked for this app and guest user
                // id.
                Assert.False(TrialPromptStore.WasAsked("demo-app", host.Client.Account.UserId));
            }
        }

        [Fact]
        public void MarqueeBannerShowsTheFetchedAdAndReportsTheImpression()
        {
            using (TestHost host = new TestHost())
            {
                // Ui.Shows must find this exact text in the banner, so it has to equal the ad the
                // test server hands out.
                const string adText = "Spring offer: the yearly plan is 30% off. Click for details.";
                WithHostForm(async owner =>
                {
                    // The cast exposes LabelLeft, which the scrolling check samples.
                    SdkMarqueeBanner banner = (SdkMarqueeBanner)ElsaZaUi.CreateTextMarqueeBanner(host.Client);
                    // The fetch ends before the banner has a window; the ad still shows and scrolls once it has one.
                    await Ui.Until(() => host.Client.GetTextMarqueeAd(), "fetched ad");
                    // The pause keeps the banner without a window for a while after the fetch has
                    // completed, before it is docked and added to the owner.
                    await Task.Delay(300);
                    banner.Dock = DockStyle.Top;
                    owner.Controls.Add(banner);
                    await Ui.Until(() => Ui.Shows(banner, adText), "ad text");
                    // A position is sampled once the text shows; a later different value proves
                    // the label moves.
                    int left = banner.LabelLeft;
                    await Ui.Until(() => banner.LabelLeft != left, "scrolling");
                    await Ui.Until(() => host.Server.Submissions("event").Any(e => e.Fields["name"] == "ad_impression"), "impression event");
                });
                // Single, not Any: showing the ad must report the impression once and not again
                // while the banner keeps scrolling.
                Assert.Single(host.Server.Submissions("event"), e => e.Fields["name"] == "ad_impression");
            }
        }

        [Fact]
        public void GuestUpgradeChecksThePhoneAndCodeThenBecomesFormal()
        {
            using (TestHost host = new TestHost())
            {
                // The upgrade starts from a guest, and the later asserts expect its id to survive
                // as the formal account's id.
                Run(host, a => a.AnonymousAsync());
                string guestId = host.Client.Account.UserId;
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowUpgrade(host.Client, null, callback), async () =>
                {
                    ElsaZaBindForm form = await Ui.Until(() => Ui.Form<ElsaZaBindForm>(), "upgrade form");
                    Assert.Equal(AuthUiText.T("bind.title_upgrade"), form.Text);
                    // With the account field empty, send-code is refused locally with the
                    // invalid-phone toast.
                    await Ui.Click(form, AuthUiText.T("action.send_code"));
                    await Toasted("err.invalid_phone");
                    // "12345" with a code filled in is refused on submit with the same toast, so
                    // the phone is checked before the code.
                    Ui.Field<SdkFieldBox>(form, "_accountField").Value = "12345";
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = "123456";
                    // Ui.Post runs the click on the UI thread, and the form's own handler does the
                    // rest.
                    await Ui.Post(Ui.Field<SdkButton>(form, "_submitButton").PerformClick);
                    await Toasted("err.invalid_phone");
                    await SendCode(form, "13900139000");
                    string code = host.Server.LastCode("13900139000");
                    // Picks a six-digit code that is sure to differ from the real one: 000000
                    // unless the real code is 000000, then 111111.
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = code == "000000" ? "111111" : "000000";
                    await Ui.Post(Ui.Field<SdkButton>(form, "_submitButton").PerformClick);
                    // A wrong code reaches the callback as an error, yet the window stays open for
                    // another attempt.
                    await Ui.Until(() => callback.Error, "wrong code reported");
                    await Toasted("err.invalid_code");
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = code;
                    await Ui.Post(Ui.Field<SdkButton>(form, "_submitButton").PerformClick);
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                });
                // INVALID_CODE is still set because the later success only fills UserId.
                Assert.Equal("INVALID_CODE", callback.Error);
                Assert.Equal(guestId, callback.UserId);
                Assert.False(callback.Cancelled);
                // The server user changes to type 2 under the same id, keeps the phone, and the
                // client's account mirrors the new type.
                Assert.Equal(2, host.Server.User(guestId).Type);
                Assert.Equal("13900139000", host.Server.User(guestId).Phone);
                Assert.Equal(2, host.Client.Account.UserType);
            }
        }

        [Fact]
        public void FormalAccountBindsAnEmail()
        {
            using (TestHost host = new TestHost())
            {
                // Signing in by phone gives a formal account, which ShowBind needs here.
                host.SignIn(host.Client, "13700137000");
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowBind(host.Client, null, AuthMethod.Email, callback), async () =>
                {
                    ElsaZaBindForm form = await Ui.Until(() => Ui.Form<ElsaZaBindForm>(), "bind form");
                    Assert.Equal(AuthUiText.T("bind.title_email"), form.Text);
                    // The email bind window has no button to switch over to phone binding.
                    Assert.Null(Ui.Button(form, AuthUiText.T("action.bind_phone")));
                    await SendCode(form, "me@example.com");
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = host.Server.LastCode("me@example.com");
                    await Ui.Post(Ui.Field<SdkButton>(form, "_submitButton").PerformClick);
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                });
                Assert.NotNull(callback.UserId);
                // The server looks the user up by the phone it signed in with, and that user now
                // carries the bound email.
                Assert.Equal("me@example.com", host.Server.User("13700137000").Email);
            }
        }

        [Fact]
        public void UpgradeWithATakenPhoneMergesTheGuestIntoThatAccount()
        {
            using (TestHost host = new TestHost())
            {
                // A formal account owns the phone first, then the client logs out and becomes a
                // fresh guest, so the upgrade meets a phone that is already taken.
                host.SignIn(host.Client, "13600136000");
                string ownerId = host.Client.Account.UserId;
                Task.Run(() => host.Client.LogoutAsync()).GetAwaiter().GetResult();
                Run(host, a => a.AnonymousAsync());
                string guestId = host.Client.Account.UserId;
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowUpgrade(host.Client, null, callback), async () =>
                {
                    ElsaZaBindForm form = await Ui.Until(() => Ui.Form<ElsaZaBindForm>(), "upgrade form");
                    await SendCode(form, "13600136000");
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = host.Server.LastCode("13600136000");
                    await Ui.Post(Ui.Field<SdkButton>(form, "_submitButton").PerformClick);
                    // A taken phone leads through three dialogs in order: the exists guide, the
                    // merge confirmation, then a prompt for a code.
                    await Ui.Click(await Ui.Until(() => Dialog(AuthUiText.T("identity.exists_guide")), "exists guide"), AuthUiText.T("common.ok"));
                    await Ui.Click(await Ui.Until(() => Dialog(AuthUiText.T("bind.merged")), "merge confirm"), AuthUiText.T("common.ok"));
                    Form input = await Ui.Until(() => Dialog(""), "merge code input");
                    // The merge prompt is answered with the latest code sent to the owner's phone.
                    Ui.All(input).OfType<SdkFieldBox>().Single().Value = host.Server.LastCode("13600136000");
                    await Ui.Click(input, AuthUiText.T("common.ok"));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                });
                Assert.Null(callback.Error);
                Assert.Equal(ownerId, callback.UserId);
                Assert.Equal(ownerId, host.Client.Account.UserId);
                // After the merge the callback and the client both carry the owner's id, no error
                // is reported, and the guest no longer exists on the server.
                Assert.Null(host.Server.User(guestId));
            }
        }
    }
}
