using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.Sdk.Ui;
using BelriLia.StandIn;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The account center's jobs, through ElsaZaUi.ShowAccountCenter and the in-process stand-in server.</summary>
    public class AccountCenterJobsTests
    {
        private const string Phone = "13800138000";

        private static string T(string key, params object[] args) => AuthUiText.T(key, args);

        /// <summary>Signs in through the sign-in window: by code (read from the server), or by password.</summary>
        private static void SignIn(TestHost host, ElsaZaClient client, string account, string password = null)
        {
            Ui.Drive(() => ElsaZaUi.ShowLogin(client, null, null, false), async () =>
            {
                ElsaZaLoginForm form = await Ui.Until(() => Ui.Form<ElsaZaLoginForm>(), "login form");
                if (password == null) await Ui.Click(form, T("login.method_code"));
                Ui.Field<SdkFieldBox>(form, "_accountField").Value = account;
                if (password == null)
                {
                    await Ui.Click(form, T("action.send_code"));
                    string code = await Ui.Until(() => host.Server.LastCode(account), "code");
                    Ui.Field<SdkFieldBox>(form, "_codeField").Value = code;
                }
                else Ui.Field<SdkFieldBox>(form, "_passwordField").Value = password;
                await Ui.Click(form, T(password == null ? "login.action_code" : "login.action_password"));
                await Ui.Until(() => form.IsDisposed || !form.Visible, "login closes");
            });
        }

        /// <summary>Opens the account center and runs the script once the page has loaded (or failed to).</summary>
        private static ElsaZaAccountCenterForm Center(TestHost host, Func<ElsaZaAccountCenterForm, Task> script)
        {
            ElsaZaAccountCenterForm shown = null;
            Ui.Drive(() => shown = ElsaZaUi.ShowAccountCenter(host.Client, null), async () =>
            {
                ElsaZaAccountCenterForm form = await Ui.Until(() => Ui.Form<ElsaZaAccountCenterForm>(), "account center");
                await Ui.Until(() => form.LoadError != null || Ui.Shows(form, T("action.logout")), "page loaded");
                await script(form);
                if (!form.IsDisposed) form.Close();
            });
            return shown;
        }

        /// <summary>Clicks later, so a modal dialog the click opens does not block the script.</summary>
        private static void Press(Control button)
        {
            button.BeginInvoke(new Action(() => ((IButtonControl)button).PerformClick()));
        }

        private static async Task Press(Control root, string text)
        {
            Press(await Ui.Until(() => Ui.Button(root, text), "button " + text));
        }

        /// <summary>The button of the identity row labelled <paramref name="label"/>.</summary>
        private static SdkButton RowButton(Control form, string label, string text)
        {
            return Ui.All(form).OfType<FlowLayoutPanel>().Where(r => r.Controls.Cast<Control>().Any(c => c.Text == label))
                .SelectMany(r => r.Controls.OfType<SdkButton>()).FirstOrDefault(b => b.Text == text);
        }

        /// <summary>Answers the next message/confirm/input dialog and returns its texts.</summary>
        private static async Task<string> Answer(string button, string input = null)
        {
            Form dialog = await Ui.Until(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "SdkDialogForm"), "dialog for " + button);
            string texts = string.Join(" | ", Ui.All(dialog).Select(c => c.Text)) + " | " + dialog.Text;
            if (input != null) Ui.Field<SdkFieldBox>(dialog, "_input").Value = input;
            Ui.Button(dialog, button).PerformClick();
            await Ui.Until(() => dialog.IsDisposed || !dialog.Visible, "dialog closes");
            return texts;
        }

        private static Task Toast(string text) => Ui.Until(() => Ui.OnScreen(text), "toast " + text);

        private static ContextMenuStrip AvatarMenu(ElsaZaAccountCenterForm form)
        {
            SdkAvatar avatar = Ui.All(form).OfType<SdkAvatar>().First();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(avatar, new object[] { EventArgs.Empty });
            return Ui.Field<ContextMenuStrip>(form, "_avatarMenu");
        }

        [Fact]
        public void OverviewShowsProfileLicenceAndDotsAndRetriesAfterALoadError()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                StandInMessage message = new StandInMessage { Id = "m1", Content = "hi" };
                message.Replies.Add(new StandInReply { Content = "hello" });
                host.Server.User(Phone).Messages.Add(message);
                Center(host, async form =>
                {
                    Assert.True(Ui.Shows(form, "User 8000") && Ui.Shows(form, "138****8000") && Ui.Shows(form, T("bind.unbound")));
                    Assert.True(Ui.Shows(form, "（" + AuthUiText.DeviceTail(host.Client.DeviceId) + "）"));
                    Assert.True(Ui.Shows(form, T("license.not_opened")) && Ui.Shows(form, T("license.hint")));
                    Assert.False(form.License.MembershipValid);
                    Assert.Null(form.Wallet);
                    Assert.True(Ui.Field<bool>(Ui.Button(form, T("action.notices")), "_dot"));
                    Assert.True(Ui.Field<bool>(Ui.Button(form, T("action.my_messages")), "_dot"));

                    host.Server.Stop();
                    Assert.False(await form.ReloadAsync());
                    Assert.True(Ui.Shows(form, form.LoadError) && !Ui.Shows(form, T("action.logout")));
                    host.Server.Start();
                    await Press(form, T("common.retry"));
                    await Ui.Until(() => Ui.Shows(form, T("action.logout")), "page after retry");
                    Assert.Null(form.LoadError);
                });
            }
        }

        [Fact]
        public void NicknameIsCheckedSavedAndShown()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                Center(host, async form =>
                {
                    foreach (string bad in new[] { "  ", new string('x', 33) })
                    {
                        await Press(form, T("action.edit_nickname"));
                        Assert.Contains("User 8000", await Answer(T("common.ok"), bad));
                        await Toast(T("err.nickname_required"));
                    }
                    await Press(form, T("action.edit_nickname"));
                    await Answer(T("common.ok"), "  Neo  ");
                    await Toast(T("toast.nickname_ok"));
                    await Ui.Until(() => Ui.Shows(form, "Neo"), "new nickname shown");
                });
                Assert.Equal("Neo", host.Server.User(Phone).Nickname);
            }
        }

        [Fact]
        public void AvatarIsPickedCroppedUploadedAndRemoved()
        {
            string file = Path.Combine(Path.GetTempPath(), "avatar-" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap bmp = new Bitmap(300, 200))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                Center(host, async form =>
                {
                    ContextMenuStrip menu = AvatarMenu(form);
                    Assert.Single(menu.Items);
                    form.BeginInvoke(new Action(() => menu.Items[0].PerformClick()));
                    // Mono's file dialog is a managed form: type the path and press Open.
                    Form picker = await Ui.Until(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == T("avatar.choose")), "file dialog");
                    Ui.All(picker).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    Press(Ui.All(picker).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open"));
                    SdkAvatarEditorForm editor = await Ui.Until(() => Ui.Form<SdkAvatarEditorForm>(), "crop dialog");
                    Assert.True(Ui.Shows(editor, T("avatar.edit_hint")));
                    Ui.Button(editor, "+").PerformClick();
                    editor.CropView.PanBy(20, 10);
                    await Press(editor, T("common.ok"));
                    await Toast(T("toast.avatar_saved"));
                    await Ui.Until(() => Ui.All(form).OfType<SdkAvatar>().FirstOrDefault()?.AvatarImage, "avatar image shown");
                    Assert.NotNull(host.Server.User(Phone).AvatarId);

                    menu = AvatarMenu(form);
                    Assert.Equal(2, menu.Items.Count);
                    form.BeginInvoke(new Action(() => menu.Items[1].PerformClick()));
                    Assert.Contains(T("avatar.delete_confirm"), await Answer(T("common.ok")));
                    await Toast(T("toast.avatar_deleted"));
                    await Ui.Until(() => Ui.All(form).OfType<SdkAvatar>().FirstOrDefault()?.AvatarImage == null && Ui.Shows(form, T("action.logout")), "letter avatar again");
                });
                Assert.Null(host.Server.User(Phone).AvatarId);
            }
            File.Delete(file);
        }

        [Fact]
        public void EmailIsBoundFromItsRowThenUnbound()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                Center(host, async form =>
                {
                    Press(RowButton(form, T("label.email"), T("action.bind_email")));
                    ElsaZaBindForm bind = await Ui.Until(() => Ui.Form<ElsaZaBindForm>(), "bind form");
                    Assert.True(bind.Kind == "email" && !bind.IsUpgrade);
                    Ui.Field<SdkFieldBox>(bind, "_accountField").Value = "neo@example.com";
                    Ui.Field<SdkFieldBox>(bind, "_codeField").InlineButton.PerformClick();
                    string code = await Ui.Until(() => host.Server.LastCode("neo@example.com"), "bind code");
                    Ui.Field<SdkFieldBox>(bind, "_codeField").Value = code;
                    await Ui.Click(bind, T("bind.action"));
                    await Ui.Until(() => bind.IsDisposed || !bind.Visible, "bind form closes");
                    Assert.Equal("neo@example.com", host.Server.User(Phone).Email);

                    // The center does not reload after a bind; the host (or reopening) does.
                    await form.ReloadAsync();
                    Press(RowButton(form, T("label.email"), T("action.unbind")));
                    Assert.Contains("n***@example.com", await Answer(T("common.ok")));
                    code = await Ui.Until(() => host.Server.LastCode("neo@example.com") != code ? host.Server.LastCode("neo@example.com") : null, "unbind code");
                    await Answer(T("common.ok"), code);
                    await Toast(T("toast.unbind_ok"));
                    await Ui.Until(() => RowButton(form, T("label.email"), T("action.bind_email")), "email row unbound");
                });
                Assert.Null(host.Server.User(Phone).Email);
                Assert.Equal(Phone, host.Server.User(Phone).Phone);
            }
        }

        [Fact]
        public void PasswordIsSetWithTheCodeAndSignsInOnANewClient()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                Center(host, async form =>
                {
                    foreach (bool wrong in new[] { true, false })
                    {
                        string before = host.Server.LastCode(Phone);
                        await Press(form, T("action.set_password"));
                        await Answer(T("common.ok"));
                        string code = await Ui.Until(() => host.Server.LastCode(Phone) != before ? host.Server.LastCode(Phone) : null, "password code");
                        await Answer(T("common.ok"), wrong ? "000000" : code);
                        await Answer(T("common.ok"), "secret123");
                        await Answer(T("common.ok"), "secret123");
                        await Toast(wrong ? ErrorText.ServerErrorText("INVALID_CODE") ?? "wrong" : T("toast.password_set_ok"));
                        Assert.Equal(!wrong, host.Server.User(Phone).HasPassword);
                    }
                    await Ui.Until(() => Ui.Shows(form, T("action.change_password")), "change-password chip");
                });
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "elsaza-test-" + Guid.NewGuid().ToString("N")));
                ElsaZaClient other = host.NewClient();
                SignIn(host, other, Phone, "secret123");
                Assert.True(other.Account.IsLoggedIn);
                Assert.Equal(host.Client.Account.UserId, other.Account.UserId);
            }
        }

        [Fact]
        public void FreeTrialFromTheCenterIsRefused()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                Center(host, async form =>
                {
                    await Press(form, T("action.free_trial"));
                    await Answer(T("trial.start"));
                    string error = await Answer(T("common.ok"));
                    Assert.Contains(ErrorText.ServerErrorText("TRIAL_NOT_AVAILABLE") ?? "cannot be claimed", error);
                    Assert.DoesNotContain(T("trial.started_generic"), error);
                });
            }
        }

        [Fact]
        public void LogOutClearsTheSavedSession()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                ElsaZaAccountCenterForm center = Center(host, async form =>
                {
                    await Press(form, T("action.logout"));
                    await Answer(T("common.ok"));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "center closes");
                });
                Assert.True(center.LoggedOut);
                Assert.False(host.Client.Account.IsLoggedIn);
                Assert.False(host.NewClient().Account.IsLoggedIn);
                Assert.NotNull(host.Server.User(Phone));
            }
        }

        [Fact]
        public void DeleteAccountWithTheCodeRemovesTheUser()
        {
            using (TestHost host = new TestHost())
            {
                SignIn(host, host.Client, Phone);
                string before = host.Server.LastCode(Phone);
                ElsaZaAccountCenterForm center = Center(host, async form =>
                {
                    await Press(form, T("action.delete_account"));
                    Assert.Contains("138****8000", await Answer(T("common.ok")));
                    string code = await Ui.Until(() => host.Server.LastCode(Phone) != before ? host.Server.LastCode(Phone) : null, "delete code");
                    await Answer(T("common.ok"), code);
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "center closes");
                });
                Assert.True(center.LoggedOut);
                Assert.Null(host.Server.User(Phone));
                Assert.False(host.NewClient().Account.IsLoggedIn);
            }
        }
    }
}
