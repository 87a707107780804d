/*
 * Shows a modal form where the user enters a contact and a message, then sends both through the
 * client's ContactDeveloperAsync. The constructor builds every control once, and RelayoutContent
 * lets the message area fill the spare height without shrinking below ContentMinHeight. SendAsync
 * validates locally, asks for confirmation and disables both buttons during the request. On
 * success it closes with OK; otherwise it shows an error toast and stays open.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    public sealed class ElsaZaContactForm : SdkBaseForm
    {
        // 留言框最小高度
        private const int ContentMinHeight = 140;
        private readonly ElsaZaClient _client;
        private readonly SdkFieldBox _contact;
        private readonly SdkTextArea _content;
        private readonly SdkStack _stack;
        private readonly SdkButton _send;
        private readonly SdkButton _cancel;
        /// <summary>
        /// Blocks a second send while a request is awaited.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Owned here but passed by reference to ElsaZaFormLayout.RelayoutFilling on each relayout.
        /// </summary>
        private bool _relayouting;

        public ElsaZaContactForm(ElsaZaClient client, string contactPrefill)
        {
            _client = client ?? throw new ArgumentNullException("client");
            SdkUi.ApplyFormStyle(this, AuthUiText.T("action.contact_developer"), 560, 460);

            var host = SdkUi.ScrollHost(out _stack);
            Controls.Add(host);

            _contact = SdkUi.FieldBox(AuthUiText.T("contact.contact_hint"), false);
            _contact.FillColor = SdkTheme.White;
            // A null prefill shows an empty field.
            _contact.Value = contactPrefill == null ? "" : contactPrefill;
            _stack.Row(SdkUi.Text(AuthUiText.T("contact.contact_label"), "secondary", SdkTheme.PageBg));
            _stack.Row(_contact);

            var titleStack = new SdkStack { BackColor = SdkTheme.PageBg, Padding = new Padding(0) };
            titleStack.Row(SdkUi.Text(AuthUiText.T("contact.content_label"), "title", SdkTheme.PageBg));
            titleStack.Row(SdkUi.Text(AuthUiText.T("contact.content_hint"), "secondary", SdkTheme.PageBg));
            _stack.Row(titleStack);

            _content = new SdkTextArea { Height = SdkTheme.Px(ContentMinHeight), FillColor = SdkTheme.White };
            _stack.Row(_content);

            _send = new SdkButton(AuthUiText.T("contact.send"), SdkButtonKind.Primary, async (s, e) => await SendAsync())
                { Width = SdkTheme.Px(120), Height = SdkTheme.Px(38) };
            _cancel = new SdkButton(AuthUiText.T("common.cancel"), SdkButtonKind.Secondary, (s, e) => Close())
                { Width = SdkTheme.Px(120), Height = SdkTheme.Px(38) };
            FlowLayoutPanel actions = SdkUi.HRow(SdkTheme.Px(38), _send, _cancel);
            actions.BackColor = SdkTheme.PageBg;
            _stack.Row(actions);
            _stack.RecalculateHeight();
        }

        protected override void RelayoutContent()
        {
            // The minimum is given in unscaled units and converted with SdkTheme.Px, both for the
            // initial height and for the floor passed here.
            ElsaZaFormLayout.RelayoutFilling(this, _stack, _content, SdkTheme.Px(ContentMinHeight), ref _relayouting);
        }

        /// <summary>
        /// Nothing is rebuilt on a DPI change; the controls built in the constructor are kept.
        /// </summary>
        protected override void RebuildForDpi()
        {
        }

        private async Task SendAsync()
        {
            if (_sending) return;
            string contact = (_contact.Value == null ? "" : _contact.Value).Trim();
            string content = (_content.Text == null ? "" : _content.Text).Trim();
            // Checks run in this order: empty contact, then length (contact over 190 or content
            // over 2000 characters, after trimming), then contact format, then empty content. The
            // first failure shows its toast and stops. Example: a 195-character contact gets the
            // too-long toast before its format is checked.
            if (contact.Length == 0) { SdkUi.Toast(this, AuthUiText.T("contact.contact_required"), "warn"); return; }
            if (contact.Length > 190 || content.Length > 2000) { SdkUi.Toast(this, AuthUiText.T("contact.too_long"), "warn"); return; }
            if (!AuthInputValidator.IsAccount(contact)) { SdkUi.Toast(this, AuthUiText.T("contact.invalid_contact"), "warn"); return; }
            if (content.Length == 0) { SdkUi.Toast(this, AuthUiText.T("contact.content_required"), "warn"); return; }
            // Declining the confirmation returns with the buttons still enabled and nothing sent.
            if (!SdkDialog.Confirm(this, AuthUiText.T("contact.confirm_title"), AuthUiText.T("contact.confirm_message", contact), false, AuthUiText.T("contact.send"), AuthUiText.T("common.cancel"))) return;

            _sending = true;
            _send.Enabled = false;
            _send.Text = AuthUiText.T("contact.sending");
            // Cancel is disabled as well, so the form cannot be closed through it mid-request.
            _cancel.Enabled = false;
            ApiResult result;
            try
            {
                result = await _client.ExecuteAsync(() => _client.ContactDeveloperAsync(contact, content));
            }
            finally
            {
                // _sending is always cleared, but the buttons are restored only while the form is
                // alive.
                _sending = false;
                if (IsAlive)
                {
                    _send.Enabled = true;
                    _send.Text = AuthUiText.T("contact.send");
                    _cancel.Enabled = true;
                }
            }
            if (!IsAlive) return;
            // A null result counts as a failure and is passed to ApiErrorText.Format for the error
            // toast.
            if (result != null && result.Success)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                SdkUi.Toast(this, ApiErrorText.Format(result), "error");
            }
        }
    }
}
