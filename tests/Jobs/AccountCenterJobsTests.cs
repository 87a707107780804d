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
        /// <summary>
        /// The nickname "User 8000" and the masked "138****8000" that the tests expect are derived
        /// from this number: its last four digits, and its first three plus last four digits.
        /// </summary>
        private const string Phone = "13800138000";

        private static string T(string key) => AuthUiText.T(key);

        /// <summary>
        /// Every test starts from this state: a fresh host whose client is signed in with the phone
        /// number.
        /// </summary>
        private static TestHost SignedIn()
        {
            TestHost host = new TestHost();
            host.SignIn(host.Client, Phone);
            return host;
        }

        /// <summary>Waits for a code sent to the account after <paramref name="before"/>.</summary>
        private static Task<string> NewCode(TestHost host, string account, string before)
            => Ui.Until(() => host.Server.LastCode(account) != before ? host.Server.LastCode(account) : null, "code for " + account);

        /// <summary>Clicks later, so a modal dialog the click opens does not block the script.</summary>
        private static void Press(Control button) => button.BeginInvoke(new Action(((IButtonControl)button).PerformClick));

        /// <summary>The button of the identity row labelled <paramref name="label"/>.</summary>
        private static SdkButton RowButton(Control form, string label, string text)
            => Ui.All(form).OfType<FlowLayoutPanel>().Where(r => r.Controls.Cast<Control>().Any(c => c.Text == label))
                .SelectMany(r => r.Controls.OfType<SdkButton>()).FirstOrDefault(b => b.Text == text);

        /// <summary>Answers the next message/confirm/input dialog and returns its texts.</summary>
        private static async Task<string> Answer(string button, string input = null)
        {
            // The dialog's texts are captured before the click, so callers can check the prompt
            // even after the dialog is gone.
            Form dialog = await Ui.Until(() => Ui.Dialog(), "dialog");
            string texts = string.Join(" | ", Ui.All(dialog).Select(c => c.Text));
            if (input != null) Ui.Field<SdkFieldBox>(dialog, "_input").Value = input;
            Ui.Button(dialog, button).PerformClick();
            // Waiting for the dialog to close keeps the next Answer from acting on the same
            // dialog.
            await Ui.Until(() => dialog.IsDisposed || !dialog.Visible, "dialog closes");
            return texts;
        }

        private static Task Toast(string text) => Ui.Until(() => Ui.OnScreen(text), "toast " + text);

        /// <summary>
        /// Control.OnClick is protected, so it is invoked through reflection to open the avatar's
        /// menu the way a click would, and the form's menu field is then returned.
        /// </summary>
        private static ContextMenuStrip AvatarMenu(ElsaZaAccountCenterForm form)
        {
            SdkAvatar avatar = Ui.All(form).OfType<SdkAvatar>().First();
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(avatar, new object[] { EventArgs.Empty });
            return Ui.Field<ContextMenuStrip>(form, "_avatarMenu");
        }

        [Fact]
        public void OverviewShowsProfileLicenceAndDotsAndRetriesAfterALoadError()
        {
            using (TestHost host = SignedIn())
            {
                // The reply's BuyerReadAt stays null, which marks it unread; that is why the
                // my-messages button is expected to show its dot.
                StandInMessage message = new StandInMessage { Id = "m1", Content = "hi" };
                message.Replies.Add(new StandInReply { Content = "hello" });
                host.Server.User(Phone).Messages.Add(message);
                Ui.Center(host.Client, async form =>
                {
                    foreach (string text in new[] { "User 8000", "138****8000", T("bind.unbound"), "（" + AuthUiText.DeviceTail(host.Client.DeviceId) + "）", T("license.not_opened"), T("license.hint") })
                        Assert.True(Ui.Shows(form, text), text);
                    Assert.False(form.License.MembershipValid);
                    Assert.Null(form.Wallet);
                    Assert.True(Ui.Field<bool>(Ui.Button(form, T("action.notices")), "_dot") && Ui.Field<bool>(Ui.Button(form, T("action.my_messages")), "_dot"));

                    // With the server stopped, ReloadAsync returns false and the page shows only
                    // the load error, not the logout button; after a restart, retry must bring the
                    // page back and clear LoadError.
                    host.Server.Stop();
                    Assert.False(await form.ReloadAsync());
                    Assert.True(Ui.Shows(form, form.LoadError) && !Ui.Shows(form, T("action.logout")));
                    host.Server.Start();
                    await Ui.Click(form, T("common.retry"));
                    await Ui.Until(() => Ui.Shows(form, T("action.logout")), "page after retry");
                    Assert.Null(form.LoadError);
                });
            }
        }

        [Fact]
        public void NicknameIsCheckedSavedAndShown()
        {
            using (TestHost host = SignedIn())
            {
                Ui.Center(host.Client, async form =>
                {
                    // A blank name and a 33-character name are both refused with the same toast;
                    // the prompt shows the current nickname, "User 8000".
                    foreach (string bad in new[] { "  ", new string('x', 33) })
                    {
                        await Ui.Click(form, T("action.edit_nickname"));
                        Assert.Contains("User 8000", await Answer(T("common.ok"), bad));
                        await Toast(T("err.nickname_required"));
                    }
                    await Ui.Click(form, T("action.edit_nickname"));
                    // The padded "  Neo  " is stored as "Neo", so surrounding spaces are trimmed
                    // before saving.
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
            // A unique 300×200 PNG in the temp folder serves as the image to pick.
            string file = Path.Combine(Path.GetTempPath(), "avatar-" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap bmp = new Bitmap(300, 200)) bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            using (TestHost host = SignedIn())
            {
                Ui.Center(host.Client, async form =>
                {
                    ContextMenuStrip menu = AvatarMenu(form);
                    // With no avatar set, the menu has a single item, for choosing an image; after
                    // an upload it has a second item, for removing it.
                    Assert.Single(menu.Items);
                    // Mono's file dialog opens in its last folder and thumbnails the images there on a thread that holds a lock
                    // while it waits for the UI thread, the lock Open takes; so it opens in the test's output folder, which has none.
                    typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", AppDomain.CurrentDomain.BaseDirectory });
                    // The click is queued through BeginInvoke because the file dialog is modal and
                    // would otherwise block this script.
                    form.BeginInvoke(new Action(() => menu.Items[0].PerformClick()));
                    // Mono's file dialog is a managed form: type the path and press Open.
                    Form picker = await Ui.Until(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == T("avatar.choose")), "file dialog");
                    Ui.All(picker).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    Press(Ui.All(picker).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open"));
                    SdkAvatarEditorForm editor = await Ui.Until(() => Ui.Form<SdkAvatarEditorForm>(), "crop dialog");
                    Assert.True(Ui.Shows(editor, T("avatar.edit_hint")));
                    // Zooming in once and panning by (20, 10) gives the editor a crop that differs
                    // from its starting one before it is confirmed.
                    Ui.Button(editor, "+").PerformClick();
                    editor.CropView.PanBy(20, 10);
                    await Ui.Click(editor, T("common.ok"));
                    await Toast(T("toast.avatar_saved"));
                    await Ui.Until(() => Ui.All(form).OfType<SdkAvatar>().FirstOrDefault()?.AvatarImage, "avatar image shown");
                    Assert.NotNull(host.Server.User(Phone).AvatarId);

                    menu = AvatarMenu(form);
                    Assert.Equal(2, menu.Items.Count);
                    form.BeginInvoke(new Action(() => menu.Items[1].PerformClick()));
                    Assert.Contains(T("avatar.delete_confirm"), await Answer(T("common.ok")));
                    await Toast(T("toast.avatar_deleted"));
                    // After removal the avatar has no image again, and the page must be back in
                    // its normal state, showing the logout button.
                    await Ui.Until(() => Ui.All(form).OfType<SdkAvatar>().FirstOrDefault()?.AvatarImage == null && Ui.Shows(form, T("action.logout")), "letter avatar again");
                });
                Assert.Null(host.Server.User(Phone).AvatarId);
            }
            File.Delete(file);
        }

        [Fact]
        public void EmailIsBoundFromItsRowThenUnbound()
        {
            using (TestHost host = SignedIn())
            {
                Ui.Center(host.Client, async form =>
                {
                    // The email row starts unbound, so its button reads bind; the bind form must
                    // open for an email, not as an upgrade.
                    Press(RowButton(form, T("label.email"), T("action.bind_email")));
                    ElsaZaBindForm bind = await Ui.Until(() => Ui.Form<ElsaZaBindForm>(), "bind form");
                    Assert.True(bind.Kind == "email" && !bind.IsUpgrade);
                    Ui.Field<SdkFieldBox>(bind, "_accountField").Value = "neo@example.com";
                    Ui.Field<SdkFieldBox>(bind, "_codeField").InlineButton.PerformClick();
                    // The code sent to the new address is read straight from the server and typed
                    // into the bind form.
                    string code = await Ui.Until(() => host.Server.LastCode("neo@example.com"), "bind code");
                    Ui.Field<SdkFieldBox>(bind, "_codeField").Value = code;
                    await Ui.Click(bind, T("bind.action"));
                    await Ui.Until(() => bind.IsDisposed || !bind.Visible, "bind form closes");
                    Assert.Equal("neo@example.com", host.Server.User(Phone).Email);

                    // The center is not reloaded after a bind; the host reloads it.
                    await form.ReloadAsync();
                    Press(RowButton(form, T("label.email"), T("action.unbind")));
                    Assert.Contains("n***@example.com", await Answer(T("common.ok")));
                    await Answer(T("common.ok"), await NewCode(host, "neo@example.com", code));
                    await Toast(T("toast.unbind_ok"));
                    // RowButton returns null until the row shows its bind button again, so this
                    // waits for the unbound row.
                    await Ui.Until(() => RowButton(form, T("label.email"), T("action.bind_email")), "email row unbound");
                });
                Assert.Null(host.Server.User(Phone).Email);
            }
        }

        [Fact]
        public void PasswordIsSetWithTheCodeAndSignsInOnANewClient()
        {
            using (TestHost host = SignedIn())
            {
                Ui.Center(host.Client, async form =>
                {
                    // The first pass types "000000" and must fail with INVALID_CODE, leaving no
                    // password; the second uses the real code and sets one.
                    foreach (bool wrong in new[] { true, false })
                    {
                        // The last code is recorded before each request, so NewCode waits for the
                        // code that request sends.
                        string before = host.Server.LastCode(Phone);
                        await Ui.Click(form, T("action.set_password"));
                        await Answer(T("common.ok"));
                        string code = await NewCode(host, Phone, before);
                        await Answer(T("common.ok"), wrong ? "000000" : code);
                        // The password is entered twice, in two input dialogs.
                        await Answer(T("common.ok"), "secret123");
                        await Answer(T("common.ok"), "secret123");
                        await Toast(wrong ? ErrorText.ServerErrorText("INVALID_CODE") : T("toast.password_set_ok"));
                        Assert.Equal(!wrong, host.Server.User(Phone).HasPassword);
                    }
                    // Once a password exists, the chip reads change instead of set.
                    await Ui.Until(() => Ui.Shows(form, T("action.change_password")), "change-password chip");
                });
                // A unique, empty XDG_CONFIG_HOME is set before the second client is made, so that
                // client's sign-in is checked from a config folder the first client never wrote
                // to.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "elsaza-test-" + Guid.NewGuid().ToString("N")));
                ElsaZaClient other = host.NewClient();
                // The password sign-in is run on a pool thread and waited on, and it must succeed
                // as the same user id.
                Assert.True(Task.Run(() => other.Account.LoginAsync("password", Phone, "secret123", null, null, null, other.DeviceId, other.DeviceName)).Result.IsSuccessStatusCode);
                Assert.True(other.Account.IsLoggedIn && other.Account.UserId == host.Client.Account.UserId);
            }
        }

        [Fact]
        public void FreeTrialFromTheCenterIsRefused()
        {
            using (TestHost host = SignedIn())
            {
                Ui.Center(host.Client, async form =>
                {
                    // The trial is requested from the center, and the server's TRIAL_NOT_AVAILABLE
                    // refusal must come back in a dialog.
                    await Ui.Click(form, T("action.free_trial"));
                    await Answer(T("trial.start"));
                    Assert.Contains(ErrorText.ServerErrorText("TRIAL_NOT_AVAILABLE"), await Answer(T("common.ok")));
                });
            }
        }

        [Fact]
        public void LogOutClearsTheSavedSession()
        {
            using (TestHost host = SignedIn())
            {
                ElsaZaAccountCenterForm center = Ui.Center(host.Client, async form =>
                {
                    await Ui.Click(form, T("action.logout"));
                    await Answer(T("common.ok"));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "center closes");
                });
                // A new client made from the same host must not be signed in, which shows the
                // saved session was cleared; the server still keeps the user.
                Assert.True(center.LoggedOut && !host.Client.Account.IsLoggedIn && !host.NewClient().Account.IsLoggedIn);
                Assert.NotNull(host.Server.User(Phone));
            }
        }

        [Fact]
        public void DeleteAccountWithTheCodeRemovesTheUser()
        {
            using (TestHost host = SignedIn())
            {
                // The sign-in code is recorded before the center opens, so the deletion code is
                // the next one sent.
                string before = host.Server.LastCode(Phone);
                ElsaZaAccountCenterForm center = Ui.Center(host.Client, async form =>
                {
                    await Ui.Click(form, T("action.delete_account"));
                    // The deletion confirmation shows the masked phone before the code is asked
                    // for.
                    Assert.Contains("138****8000", await Answer(T("common.ok")));
                    await Answer(T("common.ok"), await NewCode(host, Phone, before));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "center closes");
                });
                Assert.True(center.LoggedOut && !host.NewClient().Account.IsLoggedIn);
                // Deletion both signs the client out and removes the user from the server's
                // records.
                Assert.Null(host.Server.User(Phone));
            }
        }
    }
}
