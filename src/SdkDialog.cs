/*
 * Static helpers for modal message, confirm and input dialogs and for modeless progress and busy
 * windows, built on two nested SdkBaseForm subclasses. Every helper except ShowProgress checks
 * that a Form owner is not disposed. If called off the owner's UI thread, it re-enters itself
 * there: Show posts asynchronously, while Confirm, Input and ShowBusy block for the result.
 * ShowProgress and ShowBusy return a ProgressDialog handle that routes Report and Dispose to the
 * form's thread. For busy windows, that handle also restores the owner's enabled state when it
 * closes. The progress form refuses user closing while indeterminate until AllowClose is called,
 * and the message form fits its height to content with one deferred correction.
 */
using System;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    //  Modal dialog helpers: message, confirm, single-line input.
    //  Always callable from any thread (marshals to UI thread).
    public static class SdkDialog
    {
        // A Form owner may already be disposed (the window closed while a
        // queued call was still pending) - showing a dialog on a dead owner
        // throws ObjectDisposedException on the UI thread. Guard every entry point.
        private static bool CanShow(IWin32Window owner)
        {
            // Owners that are not Forms, including null, always pass; only a Form is checked for
            // disposal.
            var form = owner as Form;
            return form == null || (!form.IsDisposed && !form.Disposing);
        }

        public static void Show(IWin32Window owner, string title, string message, string kind = "info")
        {
            if (!CanShow(owner)) return;
            // Show does not wait. Off-thread, it queues itself with BeginInvoke and returns at
            // once, so the message appears later.
            if (!EnsureOwnerThread(owner, () => Show(owner, title, message, kind))) return;
            using (var form = new SdkDialogForm(title, message, kind, false, null, null, null))
                form.ShowDialog(owner);
        }

        public static bool Confirm(IWin32Window owner, string title, string message, bool danger = false, string okText = null, string cancelText = null)
        {
            if (!CanShow(owner)) return false;
            // Confirm has to return the user's answer, so it marshals with a blocking Invoke. If
            // Invoke throws InvalidOperationException, the answer is false.
            if (RequiresOwnerThread(owner))
                return InvokeOnOwner(owner, () => Confirm(owner, title, message, danger, okText, cancelText), false);
            using (var form = new SdkDialogForm(title, message, danger ? "danger" : "info", true, okText, null, null, cancelText))
                return form.ShowDialog(owner) == DialogResult.OK;
        }

        public static string Input(IWin32Window owner, string title, string message, string initial = null, bool password = false, string placeholder = null)
        {
            if (!CanShow(owner)) return null;
            if (RequiresOwnerThread(owner))
                return InvokeOnOwner(owner, () => Input(owner, title, message, initial, password, placeholder), null);
            // inputArgs carries the password flag as "1"/"0" at index 0 and the placeholder at
            // index 1. The array being non-null is also what switches SdkDialogForm into its input
            // layout.
            using (var form = new SdkDialogForm(title, message, "info", true, null, initial,
                new[] { password ? "1" : "0", placeholder ?? string.Empty }))
                return form.ShowDialog(owner) == DialogResult.OK ? form.InputValue : null;
        }

        private static bool RequiresOwnerThread(IWin32Window owner)
        {
            var c = owner as Control;
            // Only a Control can be marshalled. Any other window handle is treated as already
            // being on the right thread.
            return c != null && c.InvokeRequired;
        }

        private static bool EnsureOwnerThread(IWin32Window owner, Action action)
        {
            if (!RequiresOwnerThread(owner)) return true;
            // If BeginInvoke throws InvalidOperationException, the message is dropped. The method
            // still returns false, so the caller never shows the dialog on the wrong thread.
            try { ((Control)owner).BeginInvoke(action); } catch (InvalidOperationException) { }
            return false;
        }

        private static T InvokeOnOwner<T>(IWin32Window owner, Func<T> action, T fallback)
        {
            // Invoke blocks until the delegate finishes on the owner's thread and returns its
            // result as object, which is cast back to T here.
            try { return (T)((Control)owner).Invoke(action); }
            catch (InvalidOperationException) { return fallback; }
        }

        public static ProgressDialog ShowProgress(IWin32Window owner, string title, string message, Action onCancel = null, string progressKey = "upload.progress")
        {
            // ShowProgress has no early disposal exit and no thread marshalling. A non-Form owner
            // or a disposed Form falls through to an unowned Show. The window is modeless, so this
            // returns at once.
            var form = new SdkProgressForm(title, message, onCancel, progressKey);
            var parent = owner as Form;
            if (parent != null && CanShow(parent))
                form.Show(parent);
            else
                form.Show();
            return new ProgressDialog(form);
        }

        //  Indeterminate busy dialog for in-flight async operations (ID-photo
        //  upload, avatar upload). Why: these can hang on a dead connection -
        //  a disabled owner + animated bar give the user visible liveness.
        public static ProgressDialog ShowBusy(IWin32Window owner, string title, string message)
        {
            if (!CanShow(owner)) return null;
            if (RequiresOwnerThread(owner))
                return InvokeOnOwner(owner, () => ShowBusy(owner, title, message), null);
            var parent = owner as Form;
            // Recorded before disabling, so closing restores the earlier state rather than forcing
            // the owner enabled. An owner that was already disabled stays disabled.
            bool ownerWasEnabled = true;
            // The caller's owner is disabled while the form is up; closing it
            // explicitly restores the owner's previous state (see ProgressDialog).
            var form = new SdkProgressForm(title, message, null, "upload.progress", true);
            if (parent != null)
            {
                ownerWasEnabled = parent.Enabled;
                parent.Enabled = false;
                form.Show(parent);
            }
            else
            {
                form.Show();
            }
            // Brings the new window to the front, because the disabled owner cannot take input.
            form.Activate();
            return new ProgressDialog(form, parent, ownerWasEnabled);
        }

        public sealed class ProgressDialog : IDisposable
        {
            private readonly SdkProgressForm _form;
            private readonly Form _owner;            // modal owner we disabled
            private readonly bool _ownerWasEnabled;
            internal ProgressDialog(SdkProgressForm form, Form owner = null, bool ownerWasEnabled = true)
            {
                _form = form;
                _owner = owner;
                _ownerWasEnabled = ownerWasEnabled;
            }

            public void Report(int percent)
            {
                // Reports that arrive after the form is gone are ignored.
                if (_form == null || _form.IsDisposed) return;
                try
                {
                    if (_form.InvokeRequired)
                        _form.BeginInvoke(new Action(delegate { _form.Report(percent); }));
                    else
                        _form.Report(percent);
                }
                catch (Exception)
                {
                    // Dialog may already be closed or the owner thread is dying.
                }
            }

            public void Dispose()
            {
                if (_form == null) return;
                try
                {
                    if (_form.IsDisposed) return;
                    if (_form.InvokeRequired)
                        _form.BeginInvoke(new Action(CloseCore));
                    else
                        CloseCore();
                }
                catch (Exception)
                {
                    // Dialog is closing with its owner; ignore races on dispose.
                }
            }

            private void CloseCore()
            {
                try
                {
                    if (_form != null && !_form.IsDisposed)
                    {
                        // AllowClose must come before Close. Without it, a busy form's
                        // OnFormClosing cancels the close and the window stays up.
                        _form.AllowClose();
                        _form.Close();
                    }
                }
                catch (Exception)
                {
                }
                // The owner is restored even if closing the form threw, so the caller's window is
                // not left disabled.
                if (_owner != null)
                {
                    try { if (!_owner.IsDisposed && !_owner.Disposing) _owner.Enabled = _ownerWasEnabled; }
                    catch (Exception) { }
                }
            }
        }

        internal sealed class SdkProgressForm : SdkBaseForm
        {
            private readonly Label _status;
            private readonly ProgressBar _bar;
            private readonly SdkButton _cancel;
            private readonly string _progressKey;
            private readonly string _busyBase;
            private readonly bool _busy;
            private bool _forceClose;
            private SdkStack _body;
            private Timer _busyTimer;
            private int _busyDots;

            internal SdkProgressForm(string title, string message, Action onCancel = null, string progressKey = "upload.progress", bool indeterminate = false)
            {
                _busy = indeterminate;
                // A null or blank key falls back to the default progress text key.
                _progressKey = string.IsNullOrWhiteSpace(progressKey) ? "upload.progress" : progressKey;
                SdkUi.ApplyFormStyle(this, title ?? string.Empty, 420, 180);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ShowInTaskbar = false;
                MaximizeBox = false;
                MinimizeBox = false;
                // With no control box, the title bar shows no buttons.
                ControlBox = false;

                var scroll = SdkUi.ScrollHost(out _body);
                Controls.Add(scroll);
                scroll.BringToFront();

                _body.Row(SdkUi.Text(title, "title", SdkTheme.PageBg));
                _status = SdkUi.Text(message ?? string.Empty, "secondary", SdkTheme.PageBg);
                _status.AutoSize = true;
                _body.Row(_status);

                _bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = SdkTheme.Px(340), Height = SdkTheme.Px(10), Style = ProgressBarStyle.Continuous };
                if (indeterminate)
                {
                    _bar.Style = ProgressBarStyle.Marquee;
                    _bar.MarqueeAnimationSpeed = 30;
                    _busyBase = message ?? string.Empty;
                    _busyTimer = new Timer { Interval = 400 };
                    _busyTimer.Tick += delegate
                    {
                        // _busyDots cycles 0→1→2→3→1, so the status reads the message followed by
                        // ".", "..", "..." in turn.
                        _busyDots = (_busyDots % 3) + 1;
                        _status.Text = _busyBase + new string('.', _busyDots);
                    };
                    _busyTimer.Start();
                }
                _body.Row(_bar);

                if (onCancel != null)
                {
                    var row = SdkUi.HRow(SdkTheme.Px(40));
                    row.FlowDirection = FlowDirection.RightToLeft;
                    row.Margin = SdkTheme.Px(0, 6, 0, 0);
                    row.BackColor = SdkTheme.PageBg;
                    _body.Row(row);
                    // The button is disabled before onCancel runs, so further clicks do not call
                    // it again. Any exception from the callback is swallowed inside the click
                    // handler.
                    _cancel = new SdkButton(AuthUiText.T("common.cancel"), SdkButtonKind.Secondary, (s, e) =>
                    {
                        _cancel.Enabled = false;
                        _status.Text = AuthUiText.T("upload.cancelling");
                        try { onCancel(); } catch (Exception) { }
                    }) { Width = SdkTheme.Px(110) };
                    row.Controls.Add(_cancel);
                }

                ElsaZaFormLayout.Relayout(this, _body);
            }

            protected override void RelayoutContent()
            {
                if (IsDisposed || Disposing || _body == null) return;
                ElsaZaFormLayout.Relayout(this, _body);
                // The height is the body plus Px(8), capped at Px(560).
                int desired = Math.Min(SdkTheme.Px(560), _body.Height + SdkTheme.Px(8));
                if (ClientSize.Height != desired)
                    ClientSize = new System.Drawing.Size(ClientSize.Width, desired);
            }

            internal void Report(int percent)
            {
                // Clamps to 0–100, so 150 shows 100 and −5 shows 0. The status text is the
                // localized key formatted with p.
                int p = Math.Max(0, Math.Min(100, percent));
                _bar.Value = p;
                _status.Text = AuthUiText.T(_progressKey, p);
            }

            internal void AllowClose()
            {
                _forceClose = true;
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // While the upload is busy the X / Alt+F4 must not close
                // under the in-flight request (ObjectDisposedException
                // races). The explicit ProgressDialog.Dispose path still
                // closes the form, so programmatic closing is unaffected.
                if (_busy && !_forceClose)
                {
                    e.Cancel = true;
                    return;
                }
                base.OnFormClosing(e);
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                // The timer is stopped, disposed and nulled on close, so a repeated close cannot
                // touch it again.
                if (_busyTimer != null) { _busyTimer.Stop(); _busyTimer.Dispose(); _busyTimer = null; }
                base.OnFormClosed(e);
            }
        }

        // Modal dialog owned by the caller's window.
        private sealed class SdkDialogForm : SdkBaseForm
        {
            private SdkFieldBox _input;
            private SdkStack _body;
            /// <summary>
            /// Set only for input dialogs. It shrinks the bottom padding, the button row height and
            /// the layout fudge.
            /// </summary>
            private readonly bool _compactInput;
            /// <summary>
            /// Null for message and confirm dialogs, which have no field. Input turns Cancel into
            /// null before this is read.
            /// </summary>
            internal string InputValue { get { return _input != null ? _input.Value : null; } }

            internal SdkDialogForm(string title, string message, string kind, bool hasCancel,
                string okText, string initial, string[] inputArgs, string cancelText = null)
            {
                SdkUi.ApplyFormStyle(this, title ?? string.Empty, 420, 200);
                _compactInput = inputArgs != null;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ShowInTaskbar = false;
                MaximizeBox = false;
                MinimizeBox = false;

                var scroll = SdkUi.ScrollHost(out _body);
                Controls.Add(scroll);
                scroll.BringToFront();
                // Input dialogs use a smaller bottom padding.
                if (_compactInput)
                    _body.BottomPaddingOverride = SdkTheme.Px(10);

                // Input dialogs render no title row, and skip the message
                // when it repeats the field label.
                string placeholder = inputArgs != null && inputArgs.Length > 1
                    ? inputArgs[1]
                    : null;
                bool isInput = inputArgs != null;

                if (!isInput)
                {
                    var titleColor = kind == "danger" ? SdkTheme.Danger : SdkTheme.Ink;
                    var titleLabel = SdkUi.Text(title, "title", SdkTheme.PageBg);
                    titleLabel.ForeColor = titleColor;
                    _body.Row(titleLabel);
                }
                if (!string.IsNullOrWhiteSpace(message)
                    && (!isInput || !string.Equals(message, placeholder, StringComparison.Ordinal)))
                {
                    var msg = SdkUi.Text(message, "secondary", SdkTheme.PageBg);
                    msg.MaximumSize = new System.Drawing.Size(SdkTheme.Px(340), 0);
                    msg.AutoSize = true;
                    _body.Row(msg);
                }
                if (isInput)
                {
                    // Index 0 equal to "1" makes the field a password field.
                    _input = new SdkFieldBox(placeholder, inputArgs.Length > 0 && inputArgs[0] == "1", 0)
                    {
                        Value = initial ?? string.Empty
                    };
                    _body.Row(_input);
                }

                // Button row flows right-to-left: OK first, then cancel.
                var row = SdkUi.HRow(_compactInput ? SdkTheme.ButtonHeight : SdkTheme.Px(40));
                row.FlowDirection = FlowDirection.RightToLeft;
                row.Margin = SdkTheme.Px(0, 6, 0, 0);
                row.BackColor = SdkTheme.PageBg;
                _body.Row(row);
                var ok = new SdkButton(okText ?? AuthUiText.T("common.ok"),
                    kind == "danger" ? SdkButtonKind.Danger : SdkButtonKind.Primary, null)
                {
                    Width = SdkTheme.Px(110),
                    DialogResult = DialogResult.OK
                };
                // Top margin centers the button in the row. The right margin of Px(8) separates OK
                // from Cancel in the right-to-left flow.
                ok.Margin = new Padding(0, Math.Max(0, (row.Height - ok.Height) / 2), SdkTheme.Px(8), 0);
                row.Controls.Add(ok);
                if (hasCancel)
                {
                    var cancel = new SdkButton(cancelText ?? AuthUiText.T("common.cancel"), SdkButtonKind.Secondary, null)
                    {
                        Width = SdkTheme.Px(96),
                        DialogResult = DialogResult.Cancel
                    };
                    cancel.Margin = new Padding(0, Math.Max(0, (row.Height - cancel.Height) / 2), SdkTheme.Px(8), 0);
                    row.Controls.Add(cancel);
                    CancelButton = cancel;
                }
                AcceptButton = ok;
                LayoutDialog();
                // Focus goes to the field, so typing starts there without a click.
                _input?.Focus();
            }

            protected override void RelayoutContent()
            {
                LayoutDialog();
            }

            protected override void RebuildForDpi()
            {
                LayoutDialog();
            }

            /// <summary>
            /// The queued flag keeps at most one deferred correction pending. The deferred flag
            /// stops that correction from queuing another when its own layout runs.
            /// </summary>
            private bool _heightCorrectionQueued;
            private bool _inDeferredLayout;

            private void LayoutDialog()
            {
                if (IsDisposed || Disposing || _body == null) return;
                ElsaZaFormLayout.Relayout(this, _body);
                // Extra height below the body: Px(4) for compact input dialogs, Px(8) otherwise.
                int fudge = _compactInput ? SdkTheme.Px(4) : SdkTheme.Px(8);
                int maxHeight = SdkTheme.Px(560);
                int desired = Math.Min(maxHeight, _body.Height + fudge);
                if (ClientSize.Height != desired)
                {
                    ClientSize = new System.Drawing.Size(ClientSize.Width, desired);
                    // Re-run the layout at the new size.
                    ElsaZaFormLayout.Relayout(this, _body);
                }
                // After the second pass, the form may only grow to fit the body, never shrink
                // below it, still within maxHeight.
                int floor = Math.Min(maxHeight, _body.Height + fudge);
                if (ClientSize.Height < floor)
                    ClientSize = new System.Drawing.Size(ClientSize.Width, floor);
                // BeginInvoke needs a window handle, so before the handle exists only the
                // synchronous passes run.
                if (_inDeferredLayout || _heightCorrectionQueued || !IsHandleCreated) return;
                _heightCorrectionQueued = true;
                try
                {
                    // The deferred pass runs after pending messages, once child controls have
                    // settled. Like the floor check, it only ever increases the height.
                    BeginInvoke(new System.Action(() =>
                    {
                        _heightCorrectionQueued = false;
                        if (IsDisposed || Disposing || _body == null) return;
                        _inDeferredLayout = true;
                        try
                        {
                            ElsaZaFormLayout.Relayout(this, _body);
                            int correction = Math.Min(maxHeight, _body.Height + fudge);
                            if (ClientSize.Height < correction)
                                ClientSize = new System.Drawing.Size(ClientSize.Width, correction);
                        }
                        finally
                        {
                            _inDeferredLayout = false;
                        }
                    }));
                }
                catch (InvalidOperationException) { _heightCorrectionQueued = false; }
            }
        }
    }
}
