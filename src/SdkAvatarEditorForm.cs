/*
 * Builds a modal avatar crop dialog over the supplied image. It stacks a title, a square crop
 * view, a zoom row with a hint and −/+ buttons, and OK/Cancel buttons in one card. The zoom
 * buttons and the mouse wheel both forward to the crop view, but the wheel only does so while the
 * cursor is over it. After the dialog closes, ResultImage asks the crop view for its crop at the
 * output size. LayoutDialog fits the form's height to the content, up to a cap. It runs at
 * construction, on content relayout and after a DPI change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    public sealed class SdkAvatarEditorForm : SdkBaseForm
    {
        /// <summary>
        /// DialogWidth is only passed to the form style. CropHeight is in unscaled units and goes
        /// through SdkTheme.Px here and again in RebuildForDpi.
        /// </summary>
        private const int DialogWidth = 440;
        private const int CropHeight = 320;

        private readonly SdkStack _body;
        private readonly SdkAvatarCropView _cropView;
        /// <summary>
        /// The form owns this ToolTip component and releases it in Dispose.
        /// </summary>
        private readonly ToolTip _tooltip;

        public SdkAvatarEditorForm(Image image)
        {
            SdkUi.ApplyFormStyle(this, AuthUiText.T("avatar.edit_title"), DialogWidth, 520);
            ShowInTaskbar = false;

            _tooltip = new ToolTip();

            // ScrollHost returns the container to add to the form and hands out the stack that
            // LayoutDialog measures.
            var scroll = SdkUi.ScrollHost(out _body);
            Controls.Add(scroll);
            scroll.BringToFront();

            var card = SdkUi.Card(out var stack);
            card.Margin = new Padding(0);
            _body.Row(card);

            stack.Row(SdkUi.Text(AuthUiText.T("avatar.edit_title"), "title"));
            stack.Row(SdkUi.Divider());

            _cropView = new SdkAvatarCropView
            {
                Height = SdkTheme.Px(CropHeight),
                SourceImage = image,
                Margin = new Padding(0)
            };
            stack.Row(_cropView);

            // Zoom hint + the -/+ pair live together in one row below the
            // square crop area.
            string zoomHint = AuthUiText.T("avatar.edit_hint");
            stack.Row(BuildZoomRow(zoomHint));

            // Button row flows right-to-left: OK first, then cancel.
            var row = SdkUi.HRow(SdkTheme.Px(40));
            row.FlowDirection = FlowDirection.RightToLeft;
            row.Margin = SdkTheme.Px(0, 6, 0, 0);
            stack.Row(row);
            var ok = new SdkButton(AuthUiText.T("common.ok"),
                SdkButtonKind.Primary,
                null)
            {
                Width = SdkTheme.Px(110),
                DialogResult = DialogResult.OK
            };
            row.Controls.Add(ok);
            var cancel = new SdkButton(AuthUiText.T("common.cancel"),
                SdkButtonKind.Secondary,
                null)
            {
                Width = SdkTheme.Px(96),
                DialogResult = DialogResult.Cancel
            };
            row.Controls.Add(cancel);
            // The buttons have no click handlers. Their DialogResult values close the modal
            // dialog, and Escape and Enter map to Cancel and OK through these two properties.
            CancelButton = cancel;
            AcceptButton = ok;

            _tooltip.SetToolTip(ok, AuthUiText.T("avatar.edit_title"));
            _tooltip.SetToolTip(cancel, AuthUiText.T("common.cancel"));

            // Mouse wheel over the dialog zooms the crop rect when the
            // cursor is above the crop surface.
            MouseWheel += (s, e) =>
            {
                // Cursor.Position is in screen coordinates, so it is converted to the crop view's
                // client space before the hit test. A wheel turn anywhere else in the dialog does
                // nothing.
                var pt = _cropView.PointToClient(Cursor.Position);
                if (_cropView.ClientRectangle.Contains(pt))
                    _cropView.ZoomAt(pt, e.Delta);
            };

            LayoutDialog();
        }

        public SdkAvatarCropView CropView { get { return _cropView; } }

        public Image ResultImage
        {
            // Computed on every read, so each access calls CroppedImage again rather than
            // returning a stored result.
            get { return _cropView != null ? _cropView.CroppedImage(SdkAvatarCropView.OutputSize) : null; }
        }

        private Control BuildZoomRow(string hintText)
        {
            var bar = new Panel
            {
                Height = SdkTheme.Px(40),
                BackColor = SdkTheme.White,
                Margin = SdkTheme.Px(0, 2, 0, 2)
            };
            var hint = SdkUi.Text(hintText, "hint", SdkTheme.White);
            hint.AutoSize = false;
            hint.AutoEllipsis = true;
            hint.TextAlign = ContentAlignment.MiddleLeft;
            bar.Controls.Add(hint);
            // Zoom-out passes the reciprocal of ZoomStep and zoom-in passes ZoomStep itself.
            var zoomOut = new SdkButton("−", SdkButtonKind.Ghost, (s, e) => _cropView.ZoomBy(1f / SdkAvatarCropView.ZoomStep))
            {
                Width = SdkTheme.Px(36),
                Height = SdkTheme.Px(36),
                Font = SdkTheme.Font(14f, bold: true)
            };
            var zoomIn = new SdkButton("+", SdkButtonKind.Ghost, (s, e) => _cropView.ZoomBy(SdkAvatarCropView.ZoomStep))
            {
                Width = SdkTheme.Px(36),
                Height = SdkTheme.Px(36),
                Font = SdkTheme.Font(14f, bold: true)
            };
            bar.Controls.Add(zoomOut);
            bar.Controls.Add(zoomIn);
            _tooltip.SetToolTip(zoomOut, hintText);
            _tooltip.SetToolTip(zoomIn, hintText);
            EventHandler layout = (s, e) =>
            {
                int gap = SdkTheme.Px(8);
                // Centers the button vertically. For example, a 40 px bar and a 36 px button give
                // mid = 2, and a button taller than the bar clamps to 0.
                int mid = Math.Max(0, (bar.Height - zoomIn.Height) / 2);
                if (SdkUi.IsRtl)
                {
                    // Controls do not mirror automatically, so in RTL flip the
                    // order by hand: + and - on the left, hint to their right.
                    zoomIn.Location = new Point(0, mid);
                    zoomOut.Location = new Point(zoomIn.Width + gap, mid);
                    hint.Location = new Point(zoomOut.Right + gap, 0);
                    hint.Size = new Size(Math.Max(0, bar.Width - zoomOut.Right - gap), bar.Height);
                    return;
                }
                // In left-to-right layout, + sits at the right edge, − sits one gap to its left,
                // and the hint fills what is left from x = 0. At 100 % scale with a 400 px bar, +
                // is at 364, − is at 364 − 8 − 36 = 320, and the hint is 312 px wide.
                zoomIn.Location = new Point(Math.Max(0, bar.Width - zoomIn.Width), mid);
                zoomOut.Location = new Point(Math.Max(0, zoomIn.Left - gap - zoomOut.Width), Math.Max(0, (bar.Height - zoomOut.Height) / 2));
                hint.Size = new Size(Math.Max(0, zoomOut.Left - gap), bar.Height);
                hint.Location = new Point(0, 0);
            };
            bar.Resize += layout;
            // Runs once now, because Resize only fires on later size changes.
            layout(bar, EventArgs.Empty);
            return bar;
        }

        protected override void RelayoutContent()
        {
            LayoutDialog();
        }

        protected override void RebuildForDpi()
        {
            if (_cropView != null)
            {
                // Px depends on the current DPI, so the crop height is recomputed before the
                // layout pass.
                _cropView.Height = SdkTheme.Px(CropHeight);
                _cropView.ApplyThemeScale();
            }
            LayoutDialog();
        }

        private void LayoutDialog()
        {
            // Layout can be requested during teardown or before _body is assigned; both cases are
            // skipped.
            if (IsDisposed || Disposing || _body == null) return;
            ElsaZaFormLayout.Relayout(this, _body);
            int desired = _body.Height + SdkTheme.Px(8);
            // The height grows with content only up to Px(720).
            if (desired > SdkTheme.Px(720)) desired = SdkTheme.Px(720);
            if (ClientSize.Height != desired)
            {
                ClientSize = new Size(ClientSize.Width, desired);
                // Changing ClientSize changes the space the body lays out into, so layout runs a
                // second time at the new height.
                ElsaZaFormLayout.Relayout(this, _body);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is only released on explicit disposal, not from a finalizer path.
            if (disposing && _tooltip != null)
                _tooltip.Dispose();
            base.Dispose(disposing);
        }
    }
}
