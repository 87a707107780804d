using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>Static builders for the SDK's styled forms, rows, texts and toasts.</summary>
    public static class SdkUi
    {
        private static readonly FieldInfo MonoVisible = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo NetState = typeof(Control).GetMethod("GetState", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
        private static readonly List<Form> Toasts = new List<Form>();

        /// <summary>The SDK's languages (zh-CN, en-US) are left-to-right.</summary>
        public static bool IsRtl => false;

        /// <summary>
        /// Caption, client size (design pixels, scaled), font, colours and window defaults. Safe to call
        /// on every re-render: once the form is visible only the caption and a changed width are applied.
        /// </summary>
        public static void ApplyFormStyle(Form form, string title, int width, int height)
        {
            if (form == null || form.IsDisposed) return;
            form.Text = title ?? string.Empty;
            if (form.Visible)
            {
                if (form.ClientSize.Width != SdkTheme.Px(width)) form.ClientSize = new Size(SdkTheme.Px(width), form.ClientSize.Height);
                return;
            }
            form.AutoScaleMode = AutoScaleMode.None;
            form.Font = SdkTheme.BodyFont();
            form.BackColor = SdkTheme.PageBg;
            form.ForeColor = SdkTheme.Ink;
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = new Size(SdkTheme.Px(width), SdkTheme.Px(height));
        }

        /// <summary>
        /// Shows a short message in its own small top-level window (no owner, not activated, top-most)
        /// near the owner's bottom edge; a timer closes it after a few seconds, so it outlives a
        /// re-render or close of the owner. Kinds: info, success, warn, error.
        /// </summary>
        public static void Toast(Control owner, string message, string kind)
        {
            if (string.IsNullOrEmpty(message)) return;
            Color back = kind == "success" ? SdkTheme.Hex("#1E8E4E") : kind == "warn" ? SdkTheme.Warn
                : kind == "error" ? SdkTheme.Danger : SdkTheme.Hex("#374151");
            var label = new Label
            {
                Text = message, AutoSize = false, UseMnemonic = false, ForeColor = SdkTheme.White, BackColor = back,
                Font = SdkTheme.BodyFont(), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill,
            };
            Size text = TextRenderer.MeasureText(message, label.Font, new Size(SdkTheme.Px(360), int.MaxValue), TextFormatFlags.WordBreak);
            var toast = new ToastForm
            {
                Text = message, Name = "SdkToast", Tag = kind, BackColor = back,
                ClientSize = new Size(text.Width + SdkTheme.Px(32), text.Height + SdkTheme.Px(20)),
            };
            toast.Controls.Add(label);
            Rectangle area = owner != null && !owner.IsDisposed && owner.Visible
                ? owner.RectangleToScreen(owner.ClientRectangle) : Screen.PrimaryScreen.WorkingArea;
            int bottom = area.Bottom - SdkTheme.Px(40);
            foreach (var other in Toasts) bottom = Math.Min(bottom, other.Top - SdkTheme.Px(8));
            toast.Location = new Point(area.Left + (area.Width - toast.Width) / 2, bottom - toast.Height);
            var timer = new Timer { Interval = Math.Min(6000, 2500 + message.Length * 40) };
            timer.Tick += delegate
            {
                timer.Dispose();
                toast.Close();
                // Mono ignores Close on a toast disabled by a modal dialog: drop it directly.
                if (toast.IsDisposed) return;
                Toasts.Remove(toast);
                toast.Dispose();
            };
            toast.FormClosed += delegate { Toasts.Remove(toast); timer.Dispose(); toast.Dispose(); };
            Toasts.Add(toast);
            toast.Show();
            timer.Start();
        }

        /// <summary>A docked, vertically scrolling panel holding a page stack that follows its width.</summary>
        public static Panel ScrollHost(out SdkStack stack)
        {
            var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SdkTheme.PageBg };
            var inner = new SdkStack();
            host.Controls.Add(inner);
            EventHandler sync = delegate
            {
                // Mono's ClientSize keeps the scroll bar's width, .NET's drops it once the bar shows.
                int width = host.ClientSize.Width;
                if (inner.Height > host.ClientSize.Height && width == host.Width) width -= SystemInformation.VerticalScrollBarWidth;
                if (width > 0 && inner.Width != width) inner.Width = width;
            };
            host.Resize += sync;
            host.Layout += (s, e) => sync(s, e);
            // A taller or shorter page lets the form refit its height.
            inner.SizeChanged += (s, e) =>
            {
                sync(s, e);
                (host.FindForm() as SdkBaseForm)?.RequestRelayout();
            };
            stack = inner;
            return host;
        }

        public static void ScrollToStart(Control host)
        {
            var scroll = host as ScrollableControl;
            if (scroll != null && !scroll.IsDisposed) scroll.AutoScrollPosition = Point.Empty;
        }

        /// <summary>A card; <paramref name="body"/> is its content stack.</summary>
        public static SdkCard Card(out SdkStack body)
        {
            var card = new SdkCard();
            body = card.Content;
            return card;
        }

        /// <summary>A single line of controls, exactly <paramref name="height"/> tall, children centred vertically; null children are skipped.</summary>
        public static FlowLayoutPanel HRow(int height, params Control[] children)
        {
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Height = height,
                BackColor = SdkTheme.White, Margin = SdkTheme.Px(0, 2, 0, 2), Padding = Padding.Empty,
            };
            foreach (var c in children ?? new Control[0])
            {
                if (c == null) continue;
                c.Margin = new Padding(0, Math.Max(0, (height - c.Height) / 2), SdkTheme.Px(8), 0);
                row.Controls.Add(c);
            }
            return row;
        }

        /// <summary>A row that wraps its children onto further lines and grows to fit them.</summary>
        public static FlowLayoutPanel WrapRow(params Control[] children)
        {
            var row = new WrapPanel { BackColor = SdkTheme.White, Margin = SdkTheme.Px(0, 2, 0, 2), Padding = Padding.Empty };
            foreach (var c in children ?? new Control[0])
            {
                if (c == null) continue;
                c.Margin = SdkTheme.Px(0, 2, 8, 2);
                row.Controls.Add(c);
            }
            row.PerformLayout();
            return row;
        }

        /// <summary>A row of small items (chips) sized to its content.</summary>
        public static FlowLayoutPanel AutoRow(params Control[] children)
        {
            return WrapRow(children);
        }

        public static Control CenteredRow(params Control[] children)
        {
            return new LineRow(true, children);
        }

        /// <summary>The title at the start and the action at the end of one line.</summary>
        public static Control TitleActionRow(Control title, Control action)
        {
            return new LineRow(false, title, action);
        }

        /// <summary>
        /// A label whose Text is <paramref name="text"/>. Kinds: title, body, secondary, hint, danger, warn,
        /// amount. In a stack it wraps to the row width.
        /// </summary>
        public static Label Text(string text, string kind, Color back = default(Color))
        {
            float size = kind == "title" ? 11f : kind == "amount" ? 13f : kind == "hint" ? 8.5f : kind == "body" ? 9.5f : 9f;
            Color fore = kind == "title" || kind == "body" ? SdkTheme.Ink : kind == "danger" ? SdkTheme.Danger
                : kind == "warn" ? SdkTheme.Warn : kind == "amount" ? SdkTheme.BrandInk : SdkTheme.Muted;
            return new SdkLabel
            {
                Font = SdkTheme.Shared(size, kind == "title" || kind == "amount"), ForeColor = fore,
                BackColor = back.IsEmpty ? SdkTheme.White : back, Margin = SdkTheme.Px(0, 2, 0, 2), Text = text ?? string.Empty,
            };
        }

        public static Control SectionTitle(string title, string subtitle = null)
        {
            var stack = new SdkStack { Padding = SdkTheme.Px(0, 0, 0, 4), BackColor = SdkTheme.White };
            stack.Row(Text(title, "title"));
            if (!string.IsNullOrWhiteSpace(subtitle)) stack.Row(Text(subtitle, "secondary"));
            return stack;
        }

        public static Control Divider()
        {
            return new Panel { Height = 1, BackColor = SdkTheme.CardBorder, Margin = SdkTheme.Px(0, 8, 0, 8) };
        }

        /// <summary>A divider line with a centred caption.</summary>
        public static Control DividerTitle(string title)
        {
            var panel = new Panel { Height = SdkTheme.Px(24), BackColor = SdkTheme.White, Margin = SdkTheme.Px(0, 8, 0, 4), Text = title ?? string.Empty };
            panel.Paint += (s, e) =>
            {
                Font font = SdkTheme.CaptionFont();
                Size size = TextRenderer.MeasureText(panel.Text, font);
                int mid = panel.Height / 2, gap = SdkTheme.Px(10);
                int left = (panel.Width - size.Width) / 2;
                using (var pen = new Pen(SdkTheme.CardBorder))
                {
                    e.Graphics.DrawLine(pen, 0, mid, Math.Max(0, left - gap), mid);
                    e.Graphics.DrawLine(pen, Math.Min(panel.Width, left + size.Width + gap), mid, panel.Width, mid);
                }
                TextRenderer.DrawText(e.Graphics, panel.Text, font, new Point(left, mid - size.Height / 2), SdkTheme.Muted);
            };
            panel.Resize += (s, e) => panel.Invalidate();
            return panel;
        }

        /// <summary>A small coloured tag. Kinds: brand, neutral, success, warn, danger.</summary>
        public static Control Chip(string text, string kind)
        {
            return new ChipLabel(text, kind);
        }

        public static Control KeyValue(string key, string value)
        {
            return HRow(SdkTheme.Px(22), Text(key, "hint"), Text(value, "body"));
        }

        /// <summary>A caption above a field box.</summary>
        public static Control Field(string label, Control field)
        {
            var stack = new SdkStack { Padding = Padding.Empty, BackColor = SdkTheme.White, Margin = SdkTheme.Px(0, 2, 0, 2) };
            stack.Row(Text(label, "secondary"));
            if (field != null) stack.Row(field);
            return stack;
        }

        public static SdkFieldBox FieldBox(string placeholder, bool password)
        {
            return new SdkFieldBox(placeholder, password);
        }

        /// <summary>A text-only button drawn as a link.</summary>
        public static SdkButton LinkButton(string text, EventHandler onClick)
        {
            var link = new SdkButton(text, SdkButtonKind.Ghost, onClick) { IsLink = true, Height = SdkTheme.Px(26), Margin = Padding.Empty };
            link.AutoFitWidth = true;
            return link;
        }

        /// <summary>A pill that switches the login method.</summary>
        public static Control MethodChip(string text, EventHandler onClick)
        {
            return new SdkButton(text, SdkButtonKind.Secondary, onClick) { Height = SdkTheme.Px(30), AutoFitWidth = true, Margin = Padding.Empty };
        }

        /// <summary>
        /// A clickable menu line: icon, title (its Text), optional subtitle and trailing text, an unread dot
        /// and a chevron. It is an <see cref="SdkButton"/>, so PerformClick runs <paramref name="onClick"/>.
        /// </summary>
        public static Control MenuRow(string icon, string title, string subtitle, EventHandler onClick, string trailing = null, bool hasDot = false, bool showChevron = true)
        {
            return new MenuLine(icon, title, subtitle, onClick, trailing, hasDot, showChevron);
        }

        public static int StartX(int containerWidth, int contentWidth)
        {
            return IsRtl ? containerWidth - contentWidth : 0;
        }

        public static int EndX(int containerWidth, int contentWidth)
        {
            return IsRtl ? 0 : containerWidth - contentWidth;
        }

        /// <summary>The control's own visibility flag, whatever its parents' state.</summary>
        internal static bool OwnVisible(Control c)
        {
            if (MonoVisible != null) return (bool)MonoVisible.GetValue(c);
            if (NetState != null) return (bool)NetState.Invoke(c, new object[] { 2 });
            return c.Visible;
        }

        /// <summary>The toast window: shown without taking focus.</summary>
        private sealed class ToastForm : Form
        {
            public ToastForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                AutoScaleMode = AutoScaleMode.None;
            }

            protected override bool ShowWithoutActivation => true;
        }

        /// <summary>A flow panel that wraps and keeps its height fitted to its children.</summary>
        private sealed class WrapPanel : FlowLayoutPanel
        {
            public WrapPanel()
            {
                WrapContents = true;
                Height = SdkTheme.Px(28);
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                int bottom = 0;
                foreach (Control c in Controls)
                {
                    if (c.Visible || !IsHandleCreated) bottom = Math.Max(bottom, c.Bottom + c.Margin.Bottom);
                }
                int height = Math.Max(1, bottom + Padding.Bottom);
                if (Height != height) Height = height;
            }
        }

        /// <summary>One line of controls: centred as a group, or first at the start and the rest at the end.</summary>
        private sealed class LineRow : Panel
        {
            private readonly bool _centered;

            public LineRow(bool centered, params Control[] children)
            {
                _centered = centered;
                BackColor = SdkTheme.White;
                Margin = SdkTheme.Px(0, 2, 0, 2);
                foreach (var c in children ?? new Control[0])
                {
                    if (c != null) Controls.Add(c);
                }
                PerformLayout();
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                int gap = SdkTheme.Px(6), height = 0, total = -gap;
                var items = new List<Control>();
                foreach (Control c in Controls) items.Add(c);
                if (!_centered && items.Count == 2)
                {
                    var label = items[0] as SdkLabel;
                    int room = Math.Max(SdkTheme.Px(40), Width - items[1].Width - gap);
                    if (label != null && label.MaximumSize.Width != room) label.MaximumSize = new Size(room, 0);
                }
                foreach (var c in items)
                {
                    height = Math.Max(height, c.Height);
                    total += c.Width + gap;
                }
                int x = _centered ? Math.Max(0, (Width - total) / 2) : 0;
                foreach (var c in items)
                {
                    if (!_centered && c == items[items.Count - 1] && items.Count > 1) x = Math.Max(x, Width - c.Width);
                    c.Location = new Point(x, (height - c.Height) / 2);
                    x += c.Width + gap;
                }
                if (Height != height) Height = height;
            }
        }

        /// <summary>A rounded tag label.</summary>
        private sealed class ChipLabel : Control
        {
            private readonly Color _fill, _fore;

            public ChipLabel(string text, string kind)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Text = text ?? string.Empty;
                Font = SdkTheme.CaptionFont();
                switch (kind)
                {
                    case "brand": _fill = SdkTheme.BrandTint; _fore = SdkTheme.BrandInk; break;
                    case "success": _fill = SdkTheme.Hex("#E6F6EC"); _fore = SdkTheme.Hex("#1E8E4E"); break;
                    case "warn": _fill = SdkTheme.Hex("#FFF3DF"); _fore = SdkTheme.Warn; break;
                    case "danger": _fill = SdkTheme.Hex("#FDECEC"); _fore = SdkTheme.Danger; break;
                    default: _fill = SdkTheme.Hex("#EEF1F5"); _fore = SdkTheme.Hex("#4B5563"); break;
                }
                Size textSize = TextRenderer.MeasureText(Text, Font);
                Size = new Size(textSize.Width + SdkTheme.Px(14), textSize.Height + SdkTheme.Px(6));
                Margin = SdkTheme.Px(0, 2, 6, 2);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                SdkPaint.Box(this, e.Graphics, _fill, _fill, Height / 2);
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, _fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        }

        /// <summary>The menu line drawn by <see cref="MenuRow"/>.</summary>
        private sealed class MenuLine : SdkButton
        {
            private readonly string _icon, _subtitle, _trailing;
            private readonly bool _dot, _chevron;

            public MenuLine(string icon, string title, string subtitle, EventHandler onClick, string trailing, bool dot, bool chevron)
                : base(title, SdkButtonKind.Ghost, onClick)
            {
                _icon = icon;
                _subtitle = subtitle;
                _trailing = trailing;
                _dot = dot;
                _chevron = chevron;
                Margin = Padding.Empty;
                SetSizeQuietly(Width, SdkTheme.Px(string.IsNullOrEmpty(subtitle) ? 44 : 56));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(ClientRectangle.Contains(PointToClient(MousePosition)) && Enabled ? SdkTheme.ButtonHover : SdkPaint.Backdrop(this));
                int pad = SdkTheme.Px(6), icon = SdkTheme.Px(22), left = pad + icon + SdkTheme.Px(12);
                SdkIcons.Draw(g, _icon, new RectangleF(pad, (Height - icon) / 2f, icon, icon));
                int right = Width - pad;
                var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
                if (_chevron)
                {
                    right -= SdkTheme.Px(14);
                    TextRenderer.DrawText(g, "›", SdkTheme.Shared(13f, false), new Rectangle(right, 0, SdkTheme.Px(14), Height), SdkTheme.Muted, flags);
                }
                if (!string.IsNullOrEmpty(_trailing))
                {
                    int w = TextRenderer.MeasureText(_trailing, SdkTheme.CaptionFont()).Width;
                    right -= w + SdkTheme.Px(6);
                    TextRenderer.DrawText(g, _trailing, SdkTheme.CaptionFont(), new Rectangle(right, 0, w, Height), SdkTheme.Muted, flags);
                }
                Font titleFont = SdkTheme.BodyFont();
                int titleWidth = Math.Min(TextRenderer.MeasureText(Text, titleFont).Width, Math.Max(1, right - left - SdkTheme.Px(14)));
                bool sub = !string.IsNullOrEmpty(_subtitle);
                var titleRect = new Rectangle(left, 0, titleWidth, sub ? Height / 2 + SdkTheme.Px(2) : Height);
                TextRenderer.DrawText(g, Text, titleFont, titleRect, SdkTheme.Ink, flags | (sub ? TextFormatFlags.Bottom : 0));
                if (_dot)
                {
                    int d = SdkTheme.Px(7);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var brush = new SolidBrush(SdkTheme.Danger))
                        g.FillEllipse(brush, titleRect.Right + SdkTheme.Px(4), titleRect.Top + titleRect.Height / 2 - d / 2 + (sub ? SdkTheme.Px(3) : 0), d, d);
                }
                if (sub)
                {
                    TextRenderer.DrawText(g, _subtitle, SdkTheme.CaptionFont(), new Rectangle(left, Height / 2 + SdkTheme.Px(2), Math.Max(1, right - left), Height / 2 - SdkTheme.Px(2)),
                        SdkTheme.Muted, (flags & ~TextFormatFlags.VerticalCenter) | TextFormatFlags.Top);
                }
            }
        }
    }

    /// <summary>
    /// The label made by <see cref="SdkUi.Text"/>. It sizes itself (AutoSize) by measuring its text,
    /// wrapped at MaximumSize.Width when that is set; a stack sets that width for its rows.
    /// </summary>
    internal sealed class SdkLabel : Label
    {
        private bool _auto = true;
        private int _stackMax;

        public SdkLabel()
        {
            base.AutoSize = false;
            UseMnemonic = false;
        }

        public override bool AutoSize
        {
            get { return _auto; }
            set { _auto = value; Fit(); }
        }

        public override Size MaximumSize
        {
            get { return base.MaximumSize; }
            set { base.MaximumSize = value; Fit(); }
        }

        /// <summary>Wraps to <paramref name="width"/> unless the caller chose its own maximum width.</summary>
        internal void FitTo(int width)
        {
            if (MaximumSize.Width != 0 && MaximumSize.Width != _stackMax) return;
            _stackMax = width;
            if (MaximumSize.Width != width) MaximumSize = new Size(width, 0);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            int max = MaximumSize.Width > 0 ? MaximumSize.Width - Padding.Horizontal : int.MaxValue;
            Size size = TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font, new Size(Math.Max(1, max), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
            return new Size(Math.Min(max, size.Width + 1) + Padding.Horizontal, size.Height + 2 + Padding.Vertical);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Fit();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Fit();
        }

        private void Fit()
        {
            if (_auto) Size = GetPreferredSize(Size.Empty);
        }
    }
}
