/*
 * A dialog that collects a problem description, an optional contact email and an optional attached
 * file, then sends them through ReportProblemAsync. The constructor fills in default module and
 * code values and builds one vertical stack of rows. UploadAsync validates the input, disables
 * both buttons, shows a cancellable progress dialog and restores the form in its finally block.
 * RelayoutContent stretches the description box to fill the window height.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    public sealed class ProblemReportForm : SdkBaseForm
    {
        private const int DescriptionMinHeight = 120;
        private readonly ElsaZaClient _client;
        private readonly string _module;
        private readonly string _code;
        private readonly Newtonsoft.Json.Linq.JObject _context;
        private readonly string _filePath;
        private readonly string _fileName;
        private readonly bool _showEmail;
        private readonly SdkStack _stack;
        private readonly SdkTextArea _description;
        private SdkFieldBox _email;
        private readonly SdkButton _upload;
        private readonly SdkButton _cancel;
        private bool _uploading;
        private bool _relayouting;
        private CancellationTokenSource _cancelSource;

        public ProblemReportForm(ElsaZaClient client, string module, string code, string description, Newtonsoft.Json.Linq.JObject context, string filePath, string originalFilename, bool showEmail)
        {
            _client = client ?? throw new ArgumentNullException("client");
            // Blank values fall back to fixed defaults. All other values are trimmed.
            _module = string.IsNullOrWhiteSpace(module) ? "user_report" : module.Trim();
            _code = string.IsNullOrWhiteSpace(code) ? "manual_report" : code.Trim();
            _context = context;
            _filePath = filePath;
            // Uses the trimmed originalFilename, else the name from filePath, else empty. For
            // example, filePath "C:\logs\app.log" with no originalFilename gives "app.log".
            _fileName = string.IsNullOrWhiteSpace(originalFilename)
                ? (string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetFileName(filePath))
                : originalFilename.Trim();
            _showEmail = showEmail;
            SdkUi.ApplyFormStyle(this, AuthUiText.T("problem.title"), 580, 520);

            Panel scroll = SdkUi.ScrollHost(out _stack);
            Controls.Add(scroll);

            _stack.Row(SdkUi.Text(AuthUiText.T("problem.intro"), "secondary", SdkTheme.PageBg));
            if (!string.IsNullOrWhiteSpace(_filePath))
            {
                long size = 0;
                // If the file cannot be read, size stays 0 and the notice shows "0 B".
                try { size = new FileInfo(_filePath).Length; } catch (Exception) { }
                _stack.Row(SdkUi.Text(AuthUiText.T("problem.file_notice", _fileName, FormatSize(size)), "secondary", SdkTheme.PageBg));
            }

            SdkStack descHeader = new SdkStack { BackColor = SdkTheme.PageBg, Padding = new Padding(0) };
            descHeader.Row(SdkUi.Text(AuthUiText.T("problem.description"), "title", SdkTheme.PageBg));
            descHeader.Row(SdkUi.Text(AuthUiText.T("problem.description_hint"), "secondary", SdkTheme.PageBg));
            _stack.Row(descHeader);

            _description = new SdkTextArea { Height = SdkTheme.Px(DescriptionMinHeight), Text = description ?? string.Empty, FillColor = SdkTheme.White };
            _stack.Row(_description);

            // When showEmail is false, _email stays null and UploadAsync sends no email.
            if (_showEmail)
            {
                _email = SdkUi.FieldBox(AuthUiText.T("problem.email"), false);
                _email.FillColor = SdkTheme.White;
                _stack.Row(SdkUi.Text(AuthUiText.T("problem.email"), "secondary", SdkTheme.PageBg));
                _stack.Row(_email);
                _stack.Row(SdkUi.Text(AuthUiText.T("problem.email_hint"), "hint", SdkTheme.PageBg));
            }
            else
            {
                _stack.Row(SdkUi.Text(AuthUiText.T("problem.email_bound"), "secondary", SdkTheme.PageBg));
            }

            // A second click during an upload is ignored by the _uploading check in UploadAsync.
            _upload = new SdkButton(AuthUiText.T("problem.upload"), SdkButtonKind.Primary, async delegate { await UploadAsync(); })
            {
                Width = SdkTheme.Px(140),
                Height = SdkTheme.Px(38)
            };
            _cancel = new SdkButton(AuthUiText.T("common.cancel"), SdkButtonKind.Secondary, delegate { Close(); })
            {
                Width = SdkTheme.Px(120),
                Height = SdkTheme.Px(38)
            };
            FlowLayoutPanel footer = SdkUi.HRow(SdkTheme.Px(38), _upload, _cancel);
            footer.BackColor = SdkTheme.PageBg;
            _stack.Row(footer);
            // Called once, after every row has been added, so the stack's height covers all of
            // them.
            _stack.RecalculateHeight();
        }

        protected override void RelayoutContent()
        {
            // Grows the description box into the spare height, never below the 120 px minimum
            // scaled for DPI.
            ElsaZaFormLayout.RelayoutFilling(this, _stack, _description, SdkTheme.Px(DescriptionMinHeight), ref _relayouting);
        }

        /// <summary>
        /// Empty override, so nothing is rebuilt when the DPI changes.
        /// </summary>
        protected override void RebuildForDpi() { }

        private async Task UploadAsync()
        {
            if (_uploading) { return; }
            string description = (_description.Text ?? string.Empty).Trim();
            if (description.Length == 0)
            {
                SdkUi.Toast(this, AuthUiText.T("problem.description_required"), "warn");
                return;
            }
            // Email is optional: an empty value is allowed, and a non-empty one must pass IsEmail
            // after trimming.
            string email = (_email == null ? string.Empty : (_email.Value ?? string.Empty).Trim());
            if (email.Length > 0 && !AuthInputValidator.IsEmail(email))
            {
                SdkUi.Toast(this, AuthUiText.T("problem.email_invalid"), "warn");
                return;
            }
            _uploading = true;
            _upload.Enabled = false;
            _cancel.Enabled = false;
            // A new token source is created for each upload. The progress dialog's cancel action
            // triggers it, and the finally block disposes it.
            _cancelSource = new CancellationTokenSource();
            SdkDialog.ProgressDialog progressDialog = null;
            try
            {
                progressDialog = SdkDialog.ShowProgress(this, AuthUiText.T("problem.title"), AuthUiText.T("problem.sending"), delegate
                {
                    try { _cancelSource.Cancel(); } catch (Exception) { }
                }, "problem.progress");
                // Progress<int> is built on the UI thread and captures its context, so percent
                // updates reach the dialog on that thread.
                System.IProgress<int> progress = new Progress<int>(delegate(int percent) { progressDialog.Report(percent); });
                // A blank email or file name is sent as null. ConfigureAwait(true) resumes on the
                // UI thread so the controls can be updated.
                ApiResult result = await _client.ReportProblemAsync(_module, _code, description, _context, _filePath, string.IsNullOrWhiteSpace(email) ? null : email, string.IsNullOrWhiteSpace(_fileName) ? null : _fileName, progress, _cancelSource.Token)
                    .ConfigureAwait(true);
                // The form may have closed during the upload, and then nothing more is shown.
                if (!IsAlive) { return; }
                if (result != null && result.Success)
                {
                    string key = _showEmail ? "problem.success_email" : "problem.success_no_email";
                    SdkDialog.Show(this, AuthUiText.T("problem.title"), AuthUiText.T(key), "info");
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // Cancellation can come back as a failed result with "UPLOAD_CANCELLED" or as
                    // an OperationCanceledException. Both cases show the same info toast.
                    bool cancelled = result != null && result.Error != null && string.Equals(result.Error.ServerError, "UPLOAD_CANCELLED", StringComparison.Ordinal);
                    SdkUi.Toast(this, cancelled ? AuthUiText.T("err.upload_cancelled") : ApiErrorText.Format(result), cancelled ? "info" : "error");
                }
            }
            catch (OperationCanceledException)
            {
                if (IsAlive) { SdkUi.Toast(this, AuthUiText.T("err.upload_cancelled"), "info"); }
            }
            catch (Exception ex)
            {
                if (IsAlive) { SdkUi.Toast(this, ex.Message, "error"); }
            }
            finally
            {
                if (progressDialog != null) { progressDialog.Dispose(); }
                // The flag is reset even if the form closed, but the buttons are re-enabled only
                // while the form is alive.
                _uploading = false;
                if (IsAlive)
                {
                    _upload.Enabled = true;
                    _cancel.Enabled = true;
                    _upload.Text = AuthUiText.T("problem.upload");
                }
                if (_cancelSource != null)
                {
                    _cancelSource.Dispose();
                    _cancelSource = null;
                }
            }
        }

        private static string FormatSize(long bytes)
        {
            // The unit changes at each 1024 threshold. For example, 1536 gives "1.5 KB" and
            // 3145728 gives "3.0 MB". The decimal separator follows the current culture.
            if (bytes < 1024) { return bytes.ToString() + " B"; }
            if (bytes < 1024 * 1024) { return (bytes / 1024.0).ToString("0.0") + " KB"; }
            return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        }
    }
}
