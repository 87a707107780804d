/*
 * Opens a WinForms window for trying out the SDK's UI entry points. Main needs a server URL as its
 * first argument, builds one ElsaZaClient from it and hands that client to MainForm. The form
 * wires one button per entry point and shares the client and two callback objects across all of
 * them. Every outcome goes through Log into a timestamped list: callback notifications, closed
 * dialogs and purchase results. Log re-posts itself to the UI thread when it is called from
 * another thread.
 */
using System;
using System.Windows.Forms;
using BelriLia.Sdk;
using BelriLia.Sdk.Ui;

namespace BelriLia.Sdk.Ui.Example
{
    /// <summary>The host: a main window with the marquee banner, one button per ElsaZaUi entry point and a list of results.</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Visual styles must be enabled before any window exists, including the usage box
            // below, or those windows draw with the classic theme.
            Application.EnableVisualStyles();
            // Without an argument the app exits before a client is built, so no device file is
            // written in the app folder.
            if (args.Length == 0)
            {
                MessageBox.Show("Usage: BelriLia.Sdk.Ui.Example.exe <server url>, e.g. http://127.0.0.1:5080");
                return;
            }
            // Only the first argument is used, and it is passed on as given. The fixed AppId
            // "demo-app" names the data folder, ElsaZa-Core/demo-app under ApplicationData.
            ElsaZaClient client = new ElsaZaClient(new ElsaZaConfig { AppId = "demo-app", AppDisplayName = "Demo", AppVersion = "1.0.0", ServerUrl = args[0] });
            Application.Run(new MainForm(client));
        }
    }

    /// <summary>Main window of the example.</summary>
    internal sealed class MainForm : Form
    {
        private readonly ElsaZaClient _client;
        /// <summary>
        /// With IntegralHeight off, the docked list fills its area exactly instead of shrinking to
        /// a whole number of rows.
        /// </summary>
        private readonly ListBox _results = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        /// <summary>
        /// The strip has a fixed height of 112 pixels, and buttons that do not fit on one row wrap
        /// inside it.
        /// </summary>
        private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(8) };
        /// <summary>
        /// One callback of each kind is built per form and reused by every button, so all sign-in,
        /// upgrade and bind results land in this form's list.
        /// </summary>
        private readonly LoginCallback _login;
        private readonly UpgradeCallback _upgrade;

        public MainForm(ElsaZaClient client)
        {
            this._client = client;
            this._login = new LoginCallback(this);
            this._upgrade = new UpgradeCallback(this);
            this.Text = "ElsaZa UI example";
            this.ClientSize = new System.Drawing.Size(640, 420);
            // The handlers capture the constructor's client parameter, which is the same object
            // stored in _client.
            this.AddButton("Sign in if needed", delegate { ElsaZaUi.ShowLoginIfNeeded(client, this, this._login); });
            this.AddButton("Sign in", delegate { ElsaZaUi.ShowLogin(client, this, this._login); });
            // The log line is written as soon as ShowAccountCenter returns; the trial prompt
            // button below works the same way.
            this.AddButton("Account center", delegate { ElsaZaUi.ShowAccountCenter(client, this); this.Log("Account center closed"); });
            this.AddButton("Upgrade", delegate { ElsaZaUi.ShowUpgrade(client, this, this._upgrade); });
            this.AddButton("Bind phone", delegate { ElsaZaUi.ShowBind(client, this, AuthMethod.Phone, this._upgrade); });
            this.AddButton("Bind email", delegate { ElsaZaUi.ShowBind(client, this, AuthMethod.Email, this._upgrade); });
            this.AddButton("Trial prompt", delegate { ElsaZaUi.ShowTrialPromptIfAvailable(client, this); this.Log("Trial prompt requested"); });
            // This async handler resumes on the UI thread after the await. A null outcome is
            // logged as an incomplete sign-in; any other outcome logs its Ok, Restored, ErrorCode
            // and Message.
            this.AddButton("Microsoft purchase", async delegate
            {
                MicrosoftPurchaseOutcome outcome = await ElsaZaUi.PurchaseMicrosoftAsync(client, this);
                this.Log(outcome == null ? "Purchase: sign-in not completed"
                    : "Purchase: ok=" + outcome.Ok + " restored=" + outcome.Restored + " code=" + outcome.ErrorCode + " " + outcome.Message);
            });
            // Docking runs in reverse order of adding. The banner, added last, takes the top edge
            // first, the button strip goes below it, and the Fill list, added first, gets whatever
            // space is left.
            Control banner = ElsaZaUi.CreateTextMarqueeBanner(client);
            banner.Dock = DockStyle.Top;
            this.Controls.Add(this._results);
            this.Controls.Add(this._buttons);
            this.Controls.Add(banner);
        }

        /// <summary>Adds one line to the result list, from any thread.</summary>
        internal void Log(string line)
        {
            // BeginInvoke queues the call without blocking a background caller, and the re-entered
            // Log then runs the rest on the UI thread.
            if (this.InvokeRequired) { this.BeginInvoke(new Action<string>(this.Log), line); return; }
            this._results.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            // Setting TopIndex to the last entry keeps the newest line in view.
            this._results.TopIndex = this._results.Items.Count - 1;
        }

        private void AddButton(string text, EventHandler click)
        {
            // AutoSize sizes each button to its caption, which lets the flow panel pack them.
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            this._buttons.Controls.Add(button);
        }

        /// <summary>Reports sign-in results to the list.</summary>
        private sealed class LoginCallback : ElsaZaLoginCallback
        {
            private readonly MainForm _form;

            public LoginCallback(MainForm form) { this._form = form; }

            /// <summary>
            /// The " (guest)" suffix is added only for an anonymous sign-in.
            /// </summary>
            public override void OnLoginSuccess(string userId, bool isAnonymous) { this._form.Log("Signed in: " + userId + (isAnonymous ? " (guest)" : string.Empty)); }

            public override void OnLoginCancelled() { this._form.Log("Sign-in cancelled"); }

            public override void OnLoginError(string errorCode, string message) { this._form.Log("Sign-in error: " + errorCode + " " + message); }
        }

        /// <summary>Reports upgrade and bind results to the list.</summary>
        private sealed class UpgradeCallback : ElsaZaUpgradeCallback
        {
            private readonly MainForm _form;

            public UpgradeCallback(MainForm form) { this._form = form; }

            public override void OnUpgradeSuccess(string userId) { this._form.Log("Upgraded/bound: " + userId); }

            public override void OnUpgradeCancelled() { this._form.Log("Upgrade/bind cancelled"); }

            public override void OnUpgradeError(string errorCode, string message) { this._form.Log("Upgrade/bind error: " + errorCode + " " + message); }
        }
    }
}
