using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// A vertical stack of rows (direct child controls, in Row order). Rows are stretched to the
    /// stack's inner width, placed with their margins, and the stack's Height becomes the sum of the
    /// visible rows plus its padding. Nested stacks and cards are laid out with it.
    /// </summary>
    public class SdkStack : Panel
    {
        private readonly List<Control> _rows = new List<Control>();
        private bool _busy, _dirty;
        private int _lastWidth = -1;
        private float _scale = SdkTheme.Scale;

        public SdkStack()
        {
            BackColor = SdkTheme.PageBg;
            Margin = Padding.Empty;
            Padding = SdkTheme.Px(20, 16, 20, 16);
            Width = SdkTheme.Px(400);
            Height = Padding.Vertical;
        }

        /// <summary>Replaces only the bottom padding (input dialogs).</summary>
        public int? BottomPaddingOverride { get; set; }

        /// <summary>Appends a row at the end.</summary>
        public void Row(Control control)
        {
            if (control == null) return;
            _rows.Add(control);
            Controls.Add(control);
            control.SizeChanged += OnRowChanged;
            control.VisibleChanged += OnRowChanged;
            Relayout();
        }

        /// <summary>Removes every row; the removed controls are disposed once the current message is done.</summary>
        public void ClearRows()
        {
            var old = _rows.ToArray();
            _rows.Clear();
            SuspendLayout();
            foreach (var c in old)
            {
                c.SizeChanged -= OnRowChanged;
                c.VisibleChanged -= OnRowChanged;
                Controls.Remove(c);
            }
            ResumeLayout(false);
            Action dispose = () => { foreach (var c in old) c.Dispose(); };
            if (IsHandleCreated && !IsDisposed) BeginInvoke(dispose);
            else dispose();
            Relayout();
        }

        public void RecalculateHeight()
        {
            Relayout();
        }

        public void StretchChildren()
        {
            Relayout();
        }

        /// <summary>Rescales the padding after a DPI change, here and in nested stacks.</summary>
        public void ApplyThemeScale()
        {
            if (_scale != SdkTheme.Scale)
            {
                float k = SdkTheme.Scale / _scale;
                Padding p = Padding;
                Padding = new Padding((int)(p.Left * k), (int)(p.Top * k), (int)(p.Right * k), (int)(p.Bottom * k));
                if (BottomPaddingOverride.HasValue) BottomPaddingOverride = (int)(BottomPaddingOverride.Value * k);
                _scale = SdkTheme.Scale;
            }
            foreach (var c in _rows)
            {
                (c as SdkStack ?? (c as SdkCard)?.Content)?.ApplyThemeScale();
            }
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            if (Width != _lastWidth) Relayout();
        }

        private void OnRowChanged(object sender, EventArgs e)
        {
            if (_busy) _dirty = true;
            else Relayout();
        }

        /// <summary>
        /// Stretches, places and measures every visible row, then sets the stack's height (outside the
        /// pass, so handlers of the height change may lay the stack out again).
        /// </summary>
        internal void Relayout()
        {
            if (_busy || IsDisposed) return;
            int y = 0;
            _busy = true;
            try
            {
                for (int pass = 0; pass < 3; pass++)
                {
                    _dirty = false;
                    y = Pass();
                    if (!_dirty) break;
                }
            }
            finally
            {
                _busy = false;
            }
            if (Height != y) Height = y;
        }

        private int Pass()
        {
            _lastWidth = Width;
            Padding pad = Padding;
            int inner = Width - pad.Horizontal;
            int y = pad.Top;
            foreach (var c in _rows)
            {
                if (!SdkUi.OwnVisible(c)) continue;
                Padding m = c.Margin;
                int avail = Math.Max(1, inner - m.Horizontal);
                int x = pad.Left + m.Left;
                var button = c as SdkButton;
                var label = c as SdkLabel;
                if (button != null && button.WidthSet) x += Math.Max(0, (avail - c.Width) / 2);
                else if (label != null && label.AutoSize) label.FitTo(avail);
                else if (button != null) button.SetSizeQuietly(avail, c.Height);
                else if (!c.AutoSize && c.Width != avail) c.Width = avail;
                (c as SdkStack)?.Relayout();
                (c as SdkCard)?.UpdateHeight();
                if (c.Location != new Point(x, y + m.Top)) c.Location = new Point(x, y + m.Top);
                y += m.Vertical + c.Height;
            }
            return y + (BottomPaddingOverride ?? pad.Bottom);
        }
    }
}
