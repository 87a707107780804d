using System.Threading.Tasks;
using BelriLia.Sdk.Ui;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The sign-in window's jobs, through ElsaZaUi and the in-process stand-in server.</summary>
    public class SignInJobsTests
    {
        private sealed class Callback : ElsaZaLoginCallback
        {
            public string UserId, Error; public bool Cancelled;
            public override void OnLoginSuccess(string userId, bool isAnonymous) { UserId = userId; }
            public override void OnLoginCancelled() { Cancelled = true; }
            public override void OnLoginError(string errorCode, string message) { Error = errorCode; }
        }

        [Fact]
        public void CodeSignInRegistersAnUnknownPhone()
        {
            using (TestHost host = new TestHost())
            {
                Callback callback = new Callback();
                Ui.Drive(() => ElsaZaUi.ShowLogin(host.Client, null, callback, false), async () =>
                {
                    ElsaZaLoginForm form = await Ui.Until(() => Ui.Form<ElsaZaLoginForm>(), "login form");
                    await Ui.Click(form, AuthUiText.T("login.method_code"));
                    Ui.Field<SdkFieldBox>(form, "_accountField").Value = "13800138000";
                    await Ui.Click(form, AuthUiText.T("action.send_code"));
                    string code = await Ui.Until(() => host.Server.LastCode("13800138000"), "code");
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = code;
                    await Ui.Click(form, AuthUiText.T("login.action_code"));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                });
                Assert.NotNull(callback.UserId);
                Assert.True(host.Client.Account.IsLoggedIn);
                Assert.True(host.NewClient().Account.IsLoggedIn);
            }
        }
    }
}
