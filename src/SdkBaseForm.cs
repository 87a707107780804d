using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// Base of every SDK form. It runs <see cref="RelayoutContent"/> on layout (form resize, content
    /// height change, first show) with a re-entrancy guard, and <see cref="RebuildForDpi"/> after a
    /// monitor DPI change; work queued with <see cref="RunWhenReady"/> starts once the form is shown.
    /// </summary>
    public class SdkBaseForm : Form
    {
        private const int WmDpiChanged = 0x02E0;
        private readonly List<Func<Task>> _pending = new List<Func<Task>>();
        private readonly bool _ready;
        private bool _shown, _closed, _relayouting;

        public SdkBaseForm()
        {
            AutoScaleMode = AutoScaleMode.None;
            Font = SdkTheme.BodyFont();
            BackColor = SdkTheme.PageBg;
            StartPosition = FormStartPosition.CenterParent;
            _ready = true;
        }

        /// <summary>True while the form has a handle and is neither closed nor disposed (or disposing).</summary>
        protected bool IsAlive => !IsDisposed && !Disposing && IsHandleCreated && !_closed;

        /// <summary>Runs the action on the UI thread once the form is shown, or at once if it already is.</summary>
        protected void RunWhenReady(Func<Task> action)
        {
            if (action == null) return;
            if (_shown) Run(action);
            else _pending.Add(action);
        }

        /// <summary>Runs the action on the UI thread while the form is alive; dropped otherwise.</summary>
        protected void RunOnUi(Action action)
        {
            if (action == null || !IsAlive) return;
            try
            {
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>Lays the content out for the current client size.</summary>
        protected virtual void RelayoutContent()
        {
        }

        /// <summary>Rebuilds DPI-dependent content after the theme scale changed.</summary>
        protected virtual void RebuildForDpi()
        {
        }

        /// <summary>Runs <see cref="RelayoutContent"/> unless one is already running.</summary>
        internal void RequestRelayout()
        {
            if (!_ready || _relayouting || IsDisposed || Disposing) return;
            _relayouting = true;
            try { RelayoutContent(); }
            finally { _relayouting = false; }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            RequestRelayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _shown = true;
            RequestRelayout();
            var pending = _pending.ToArray();
            _pending.Clear();
            foreach (var action in pending)
            {
                if (IsAlive) Run(action);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closed = true;
            base.OnFormClosed(e);
        }

        /// <summary>Esc closes the form (a cancellation), unless it set its own <see cref="Form.CancelButton"/>.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData != Keys.Escape || CancelButton != null) return base.ProcessDialogKey(keyData);
            Close();
            return true;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WmDpiChanged) return;
            SdkTheme.SetDpi((int)((long)m.WParam & 0xFFFF));
            RebuildForDpi();
            RequestRelayout();
        }

        private static async void Run(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Trace.TraceError("SdkBaseForm: " + ex);
            }
        }
    }
}
