/*
 * Drives the signed-in account center through its support features against the host's test server:
 * developer messages with replies and images, notices, contact submissions, problem reports, legal
 * pages, and uploading and clearing logs. Each test builds a TestHost, signs its client in, then
 * hands the UI work to Ui.Center or Ui.Drive, which run an async script against the open forms and
 * wait with Ui.Until for a labelled condition to hold. Server state is set up before a form opens
 * and checked through host.Server after the script returns. Texts come through T, so the
 * assertions follow the localized strings and not fixed words.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelriLia.Sdk.Ui;
using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    /// <summary>The account center's support jobs, signed in by code through the client.</summary>
    public class SupportJobsTests
    {
        /// <summary>
        /// Every test signs in with this number, and the contact test expects the contact field to
        /// be prefilled with it and sent back unchanged.
        /// </summary>
        private const string Phone = "13800138001";

        /// <summary>
        /// Shorthand for the localized text lookup, so buttons, dialogs and toasts are found by the
        /// same string the UI shows.
        /// </summary>
        private static string T(string key, params object[] args) => AuthUiText.T(key, args);

        /// <summary>
        /// Reads the private _dot flag on the center's menu button that carries the localized menu
        /// text; the tests expect it to clear once everything behind that menu has been read.
        /// </summary>
        private static bool Dot(Control center, string menu) => Ui.Field<bool>(Ui.Button(center, T(menu)), "_dot");

        [Fact]
        public void MessagesShowTheDevelopersReplyAndMarkItRead()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                // Running the async client calls on the thread pool and blocking on Wait finishes
                // this setup before the center is opened, so the reply already exists on the
                // server when the center loads.
                Task.Run(async () =>
                {
                    // A message session token is needed before a message can be sent, and the
                    // returned message id lets the server attach a reply to that message.
                    string token = (await host.Client.CreateMessageSessionAsync()).JsonBody.Value<string>("sessionToken");
                    string id = (await host.Client.SendMessageAsync(token, "Sync fails", null)).JsonBody.Value<string>("messageId");
                    host.Server.ReplyToMessage(id, "Fixed in 1.0.1");
                }).Wait();
                Ui.Center(host.Client, async center =>
                {
                    // The unread reply turns the menu dot on before anything has been opened.
                    Assert.True(Dot(center, "action.my_messages"));
                    await Ui.Click(center, T("action.my_messages"));
                    ElsaZaMessagesForm form = await Ui.Until(() => Ui.Form<ElsaZaMessagesForm>(), "messages");
                    // The reply must be shown with the admin label and its separator, which sets
                    // it apart from the buyer's own message.
                    await Ui.Until(() => Ui.Shows(form, "Fixed in 1.0.1") && Ui.Shows(form, T("message.admin") + " · "), "reply");
                    Assert.True(Ui.Shows(form, "Sync fails"));
                    // Only opening the thread happens here and no read action is clicked, yet the
                    // server must record the reply as read by the buyer.
                    await Ui.Until(() => host.Server.User(Phone).Messages[0].Replies[0].BuyerReadAt != null, "reply marked read");
                    await Ui.Click(form, T("common.close"));
                    // After the form closes the dot has to clear, because its only unread item has
                    // now been read.
                    await Ui.Until(() => !Dot(center, "action.my_messages"), "message dot gone");
                });
            }
        }

        [Fact]
        public void SendingAMessageWithAnImageReachesTheServer()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                // A fresh GUID name keeps this image from colliding with any other temporary file.
                string png = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                // Transparent and wider than 800 px, so it is scaled and sent as JPEG on white.
                using (Bitmap bitmap = new Bitmap(1000, 30)) bitmap.Save(png, ImageFormat.Png);
                Ui.Center(host.Client, async center =>
                {
                    await Ui.Click(center, T("action.my_messages"));
                    ElsaZaMessagesForm form = await Ui.Until(() => Ui.Form<ElsaZaMessagesForm>(), "messages");
                    // Waiting for the session token as well as the empty-thread text means the
                    // form is ready to send before Send is pressed.
                    await Ui.Until(() => Ui.Field<string>(form, "_sessionToken") != null && Ui.Shows(form, T("message.empty")), "empty thread");
                    // An empty Send is refused with the same content-required text the contact
                    // form uses.
                    await Ui.Click(form, T("message.send"));
                    await Ui.Until(() => Ui.OnScreen(T("contact.content_required")), "empty content refused");
                    // The image button only opens an OpenFileDialog; AddImages is its next step.
                    form.AddImages(new[] { png });
                    // The text is set through the private _input field, because the test types
                    // nothing.
                    Ui.Field<SdkTextArea>(form, "_input").Text = "Here is the screen";
                    await Ui.Click(form, T("message.send"));
                    await Ui.Until(() => Ui.OnScreen(T("message.sent")), "sent toast");
                    // Returns null until the sent text appears, then the first PictureBox that
                    // holds an image, so Until keeps waiting until the thread shows the
                    // attachment.
                    PictureBox shown = await Ui.Until(() => Ui.Shows(form, "Here is the screen") ? Ui.All(form).OfType<PictureBox>().FirstOrDefault(p => p.Image != null) : null, "thread with the image");
                    // The source bitmap is fully transparent, so a bright top-left pixel shows
                    // that the transparent area was filled with white.
                    Assert.True(((Bitmap)shown.Image).GetPixel(0, 0).GetBrightness() > 0.9f, "white background");
                    form.Close();
                });
                // Checked after the script has returned; Single also proves that only the second
                // Send created a message on the server.
                var message = host.Server.User(Phone).Messages.Single();
                Assert.Equal("Here is the screen", message.Content);
                // Exactly one image id shows that the single attached file was uploaded once.
                Assert.Single(message.ImageIds);
            }
        }

        [Fact]
        public void NoticesAreListedAndMarkedReadOneAndAll()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async center =>
                {
                    // The test server holds unread notices for this user, so the notice dot starts
                    // on.
                    Assert.True(Dot(center, "action.notices"));
                    await Ui.Click(center, T("action.notices"));
                    ElsaZaNoticesForm form = await Ui.Until(() => Ui.Form<ElsaZaNoticesForm>(), "notices");
                    await Ui.Until(() => Ui.Shows(form, T("notices.count", 3)), "three notices");
                    // Row order is asserted exactly, so any change in how the server orders
                    // notices or how the form sorts them breaks this line.
                    Assert.Equal(new[] { "Refund policy", "Maintenance window", "Welcome" }, form.Rows.Select(r => r.Title));
                    Assert.True(Ui.Shows(form, T("notices.tap_hint")));
                    Label title = Ui.All(form).OfType<Label>().First(l => l.Text == "Welcome");
                    // Calls the protected Control.OnClick through reflection on the title label,
                    // which raises its Click event as a user click would.
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(title, new object[] { EventArgs.Empty });
                    await Ui.Until(() => form.Rows.Single(r => r.Title == "Welcome").Read, "one read");
                    // Only the clicked notice is reported to the server as read; n-1001 is the id
                    // the test data gives to Welcome.
                    Assert.Equal(new[] { "n-1001" }, host.Server.User(Phone).ReadNotices);
                    await Ui.Click(form, T("notices.mark_all"));
                    // Both the toast and every row's Read flag must hold, so the wait covers the
                    // server's answer and the form's refresh.
                    await Ui.Until(() => Ui.OnScreen(T("notices.marked")) && form.Rows.All(r => r.Read), "all read");
                    Assert.Equal(3, host.Server.User(Phone).ReadNotices.Count);
                    form.Close();
                });
                // A second center opened afterwards must start with the notice dot off; this
                // script is synchronous, so it returns a completed task.
                Ui.Center(host.Client, center => { Assert.False(Dot(center, "action.notices")); return Task.CompletedTask; });
            }
        }

        [Fact]
        public void ContactingTheDeveloperRefusesEmptyOrLongContentThenSends()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async center =>
                {
                    await Ui.Click(center, T("action.contact_developer"));
                    ElsaZaContactForm form = await Ui.Until(() => Ui.Form<ElsaZaContactForm>(), "contact form");
                    // The contact field comes prefilled with the signed-in phone number.
                    Assert.Equal(Phone, Ui.Field<SdkFieldBox>(form, "_contact").Value);
                    await Ui.Click(form, T("contact.send"));
                    await Ui.Until(() => Ui.OnScreen(T("contact.content_required")), "empty refused");
                    SdkTextArea content = Ui.Field<SdkTextArea>(form, "_content");
                    // A 2001-character body is refused as too long before any confirmation is
                    // shown.
                    content.Text = new string('x', 2001);
                    await Ui.Click(form, T("contact.send"));
                    await Ui.Until(() => Ui.OnScreen(T("contact.too_long")), "too long refused");
                    content.Text = "Please add dark mode.";
                    await Ui.Click(form, T("contact.send"));
                    // A confirmation dialog whose message contains the contact number has to be
                    // accepted before anything is sent.
                    Form confirm = await Ui.Until(() => Ui.Dialog(T("contact.confirm_message", Phone)), "confirm");
                    await Ui.Click(confirm, T("contact.send"));
                    // Either state counts, since after a successful send the form may be hidden or
                    // already disposed.
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                    await Ui.Until(() => Ui.OnScreen(T("contact.sent")), "sent toast");
                });
                // Single shows that the two refused attempts sent nothing to the server.
                var sent = host.Server.Submissions("contact").Single();
                Assert.Equal(Phone, sent.Fields["contact"]);
                Assert.Equal("Please add dark mode.", sent.Fields["content"]);
            }
        }

        [Fact]
        public void ProblemReportUploadsItsFile()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                // GetTempFileName creates the file, so WriteAllText only replaces its content.
                string file = Path.GetTempFileName();
                File.WriteAllText(file, "stack trace here");
                // The form is built directly rather than opened from the center, so its modal
                // ShowDialog runs inside Ui.Drive while the script works it.
                ProblemReportForm form = new ProblemReportForm(host.Client, "sync", "E42", "", null, file, null, true);
                Ui.Drive(() => form.ShowDialog(), async () =>
                {
                    // 16 B is the byte length of the text written above: sixteen ASCII characters.
                    await Ui.Until(() => Ui.Shows(form, T("problem.file_notice", Path.GetFileName(file), "16 B")), "file notice");
                    await Ui.Click(form, T("problem.upload"));
                    // Uploading without a description is refused before any request is made.
                    await Ui.Until(() => Ui.OnScreen(T("problem.description_required")), "empty refused");
                    Ui.Field<SdkTextArea>(form, "_description").Text = "Sync stops at 50%";
                    Ui.Field<SdkFieldBox>(form, "_email").Value = "me@example.com";
                    await Ui.Click(form, T("problem.upload"));
                    // The success dialog must be the variant keyed for an entered email.
                    Form done = await Ui.Until(() => Ui.Dialog(T("problem.success_email")), "success dialog");
                    await Ui.Click(done, T("common.ok"));
                    await Ui.Until(() => form.IsDisposed || !form.Visible, "form closes");
                });
                // ShowDialog has returned by this point, so DialogResult holds the result the form
                // closed with.
                Assert.Equal(DialogResult.OK, form.DialogResult);
                var report = host.Server.Submissions("problem").Single();
                Assert.Equal("Sync stops at 50%", report.Fields["description"]);
                Assert.Equal("me@example.com", report.Fields["email"]);
                Assert.Equal(Path.GetFileName(file), report.FileName);
                // The uploaded bytes, decoded as UTF-8, must equal the file's text, so the file
                // reaches the server unaltered.
                Assert.Equal(File.ReadAllText(file), System.Text.Encoding.UTF8.GetString(report.Data));
            }
        }

        [Fact]
        public void LegalPagesOpenInTheWebWindow()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                Ui.Center(host.Client, async center =>
                {
                    // Each tuple holds the menu key, the page heading and a phrase from the page
                    // body, all checked against the served page.
                    foreach (var page in new[] { ("action.privacy_policy", "Privacy Policy", "forgets them when it stops"), ("action.user_agreement", "User Agreement", "use this demo app fairly") })
                    {
                        await Ui.Click(center, T(page.Item1));
                        ElsaZaWebForm web = await Ui.Until(() => Ui.Form<ElsaZaWebForm>(), "web window");
                        // The window title is the same localized text as the menu entry that
                        // opened it.
                        Assert.Equal(T(page.Item1), web.Text);
                        await Ui.Until(() => Ui.Shows(web, page.Item2) && Ui.Shows(web, page.Item3), "page text");
                        web.Close();
                        // Waiting for the window to close keeps the next loop pass from finding
                        // the previous form.
                        await Ui.Until(() => Ui.Form<ElsaZaWebForm>() == null, "web window closes");
                    }
                });
                // A page the server does not serve must show the load-failed text together with a
                // retry button.
                using (ElsaZaWebForm missing = new ElsaZaWebForm(host.Url + "/legal/missing.html", "Missing"))
                {
                    Ui.Drive(() => missing.ShowDialog(), async () =>
                    {
                        await Ui.Until(() => Ui.Shows(missing, T("web.load_failed")) && Ui.Button(missing, T("web.retry")) != null, "load failed");
                        missing.Close();
                    });
                }
            }
        }

        [Fact]
        public void UploadingLogsSendsAZipAndHandlesCancelAndRefusal()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                // Writing a log line makes sure the log directory holds at least one file before
                // the names are taken.
                host.Client.LogChannel.AddLog("test", "marker line");
                // The names are taken before the center opens, so the zip is compared against the
                // files that existed then.
                string[] names = Directory.GetFiles(host.Client.LogDirectory).Select(Path.GetFileName).ToArray();
                Ui.Center(host.Client, async center =>
                {
                    await Ui.Click(center, T("action.upload_logs"));
                    Form done = await Ui.Until(() => Ui.Dialog(T("upload.success")), "success dialog");
                    var log = host.Server.Submissions("log").Single();
                    Assert.True(Ui.Shows(done, T("upload.label_log_id") + log.Id));
                    using (ZipArchive zip = new ZipArchive(new MemoryStream(log.Data)))
                        Assert.Subset(zip.Entries.Select(e => e.FullName).ToHashSet(), names.ToHashSet());
                    await Ui.Click(done, T("common.ok"));

                    // A large crash dump keeps the upload busy long enough to cancel it.
                    string dump = Path.Combine(host.Client.LogDirectory, "crash", "big.dmp");
                    Directory.CreateDirectory(Path.GetDirectoryName(dump));
                    // 32 << 20 is 32 MiB of random bytes; the fixed seed makes every run write the
                    // same data, and random data barely compresses.
                    byte[] noise = new byte[32 << 20];
                    new Random(1).NextBytes(noise);
                    File.WriteAllBytes(dump, noise);
                    await Ui.Click(center, T("action.upload_logs"));
                    // Cancel is clicked on the progress form as soon as it appears, while the
                    // large dump is still being sent.
                    await Ui.Click(await Ui.Until(() => Ui.Form<SdkDialog.SdkProgressForm>(), "progress"), T("common.cancel"));
                    await Ui.Until(() => Ui.OnScreen(T("err.upload_cancelled")), "cancelled toast");
                    // There is still only one submission, so the cancelled upload was never
                    // stored.
                    Assert.Single(host.Server.Submissions("log"));
                    // The dump is removed so the last upload packs only the normal log files.
                    File.Delete(dump);

                    // With the server stopped, the next upload has to end in the failure dialog
                    // with its own title.
                    host.Server.Stop();
                    await Ui.Click(center, T("action.upload_logs"));
                    Form failed = await Ui.Until(() => Ui.Dialog(T("upload.failed")), "failure dialog");
                    Assert.Equal(T("upload.failed_title"), failed.Text);
                    await Ui.Click(failed, T("common.ok"));
                });
            }
        }

        [Fact]
        public void ClearingLogsRemovesTheFiles()
        {
            using (TestHost host = new TestHost())
            {
                host.SignIn(host.Client, Phone);
                host.Client.LogChannel.AddLog("test", "marker line");
                // A file inside a crash subfolder checks that clearing removes nested folders as
                // well as top-level logs.
                string crash = Path.Combine(host.Client.LogDirectory, "crash");
                Directory.CreateDirectory(crash);
                File.WriteAllText(Path.Combine(crash, "dump.txt"), "crash");
                Ui.Center(host.Client, async center =>
                {
                    await Ui.Click(center, T("action.clear_logs"));
                    Form confirm = await Ui.Until(() => Ui.Dialog(T("clear_logs.confirm_message")), "confirm");
                    await Ui.Click(confirm, T("common.ok"));
                    await Ui.Until(() => Ui.OnScreen(T("clear_logs.done")), "done toast");
                });
                // The whole crash folder must be gone, not just the file inside it.
                Assert.False(Directory.Exists(crash));
                // Files may still be in the folder, as long as none of them contains the marker
                // line written before clearing.
                Assert.DoesNotContain(Directory.GetFiles(host.Client.LogDirectory), f => File.ReadAllText(f).Contains("marker line"));
            }
        }
    }
}
