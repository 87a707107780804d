/*
 * Shows an image behind a dimmed mask with a circular hole, lets the user drag to pan and use the
 * wheel to zoom, and renders the square under that circle into a fixed-size bitmap. The view state
 * is the image's top-left client position (_left, _top) and a scale. Fit resets them so the image
 * just covers the crop square, ApplyZoom and PanBy change them, and Constrain afterwards keeps the
 * crop square covered. CropRect is recomputed from the current size on every use, and resizing
 * calls Fit again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>
    /// Pan/zoom source image with a fixed circular crop window; <see cref="CroppedImage"/>
    /// returns exactly the pixels inside that window (square) for avatar upload.
    /// </summary>
    public sealed class SdkAvatarCropView : Control
    {
        /// <summary>
        /// Sizes in logical pixels, scaled through SdkTheme before use.
        /// </summary>
        public const int MaskPadding = 18;
        public const int MinCropSide = 60;
        /// <summary>
        /// The largest scale allowed is six times the fit scale, which is also the smallest.
        /// </summary>
        public const float MaxZoomFactor = 6f;
        /// <summary>
        /// One wheel step in multiplies the scale by 1.25, and one step out divides it by 1.25.
        /// </summary>
        public const float ZoomStep = 1.25f;
        public const int OutputSize = 200;

        private static readonly Color BackdropColor = Color.FromArgb(15, 23, 32);
        private static readonly Color MaskColor = Color.FromArgb(0xB3, 0x00, 0x00, 0x00);
        private static readonly Color RingColor = Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF);

        private System.Drawing.Image _image;
        private float _left;
        private float _top;
        private float _scale = 1f;
        private float _minScale = 1f;
        private float _maxScale = 1f;
        /// <summary>
        /// Last pointer position during a left-button drag; null when no drag is active.
        /// </summary>
        private Point? _dragOrigin;

        public SdkAvatarCropView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint, true);
            BackColor = BackdropColor;
            Cursor = Cursors.Hand;
            TabStop = false;
            Size = new Size(SdkTheme.Px(320), SdkTheme.Px(320));
        }

        public System.Drawing.Image SourceImage
        {
            get { return _image; }
            set
            {
                _image = value;
                Fit();
                Invalidate();
            }
        }

        public float ZoomScale { get { return _scale; } }

        public float MinZoom { get { return _minScale; } }

        public float MaxZoom { get { return _maxScale; } }

        public PointF ImageOrigin { get { return new PointF(_left, _top); } }

        /// <summary>
        /// The side is the smaller client dimension minus the padding on both sides, floored at
        /// MinCropSide, and the square is centred; if SdkTheme returns its input unchanged, a 320
        /// by 320 view gives a side of 284 at (18, 18).
        /// </summary>
        public RectangleF CropRect
        {
            get
            {
                float pad = SdkTheme.PxF(MaskPadding);
                float side = Math.Max(SdkTheme.PxF(MinCropSide),
                    Math.Min(Width, Height) - 2f * pad);
                return new RectangleF((Width - side) / 2f, (Height - side) / 2f, side, side);
            }
        }

        public void ZoomBy(float factor) { ApplyZoom(factor, Width / 2f, Height / 2f); }

        public void ZoomAt(Point clientPoint, int wheelDelta)
        {
            if (wheelDelta == 0) return;
            // Only the sign of the delta counts, so a delta of 240 still zooms by a single step.
            var factor = wheelDelta / 120f > 0 ? ZoomStep : 1f / ZoomStep;
            ApplyZoom(factor, clientPoint.X, clientPoint.Y);
        }

        public void PanBy(float dx, float dy)
        {
            if (_image == null) return;
            _left += dx;
            _top += dy;
            Constrain();
            Invalidate();
        }

        /// <summary>
        /// Refits, which discards any pan and zoom the user has applied.
        /// </summary>
        public void ApplyThemeScale()
        {
            Fit();
            Invalidate();
        }

        /// <summary>
        /// Maps the crop square back into image pixels as (crop − origin) / scale and clips it to
        /// the image; for example, scale 0.5, _left −100 and crop left 18 give a source x of 236.
        /// Each call returns a new bitmap.
        /// </summary>
        public System.Drawing.Image CroppedImage(int size = OutputSize)
        {
            if (_image == null || size <= 0) return null;
            var crop = CropRect;
            if (crop.Width <= 0 || _scale <= 0) return null;
            var src = new RectangleF((crop.Left - _left) / _scale, (crop.Top - _top) / _scale,
                crop.Width / _scale, crop.Height / _scale);
            var clipped = RectangleF.Intersect(src,
                new RectangleF(0, 0, _image.Width, _image.Height));
            if (clipped.Width <= 0 || clipped.Height <= 0) return null;
            var output = new System.Drawing.Bitmap(size, size, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(output))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                // Places the clipped source within the output in proportion, so any part of the
                // square that falls outside the image stays white.
                var destination = new RectangleF(
                    (clipped.Left - src.Left) / src.Width * size,
                    (clipped.Top - src.Top) / src.Height * size,
                    clipped.Width / src.Width * size,
                    clipped.Height / src.Height * size);
                graphics.DrawImage(_image, destination, clipped, GraphicsUnit.Pixel);
            }
            return output;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resizing resets zoom and pan, because the crop square changes size with the control.
            Fit();
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Intentionally empty; OnPaint fills the backdrop.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.None;
            using (var backdrop = new SolidBrush(BackdropColor))
                graphics.FillRectangle(backdrop, ClientRectangle);
            if (_image == null) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.DrawImage(_image, new RectangleF(_left, _top,
                _image.Width * _scale, _image.Height * _scale));
            var crop = CropRect;
            using (var path = new GraphicsPath())
            using (var mask = new SolidBrush(MaskColor))
            {
                // With alternate filling, the ellipse inside the full rectangle becomes a hole, so
                // only the area outside the circle is dimmed.
                path.FillMode = FillMode.Alternate;
                path.AddRectangle(new RectangleF(0, 0, Width, Height));
                path.AddEllipse(crop);
                graphics.FillPath(mask, path);
            }
            // The ring is inset by half the pen width so its stroke stays inside the crop circle.
            var penWidth = Math.Max(1f, SdkTheme.PxF(1.5f));
            var half = penWidth / 2f;
            using (var pen = new Pen(RingColor, penWidth))
            {
                graphics.DrawEllipse(pen, crop.X + half, crop.Y + half,
                    crop.Width - penWidth, crop.Height - penWidth);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_image == null || e.Button != MouseButtons.Left) return;
            _dragOrigin = e.Location;
            Cursor = Cursors.SizeAll;
            // Capturing the mouse keeps move events coming while the pointer is outside the
            // control.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragOrigin == null || _image == null) return;
            var origin = _dragOrigin.Value;
            // The origin moves with each event, so PanBy receives only the step since the last
            // move.
            _dragOrigin = e.Location;
            PanBy(e.X - origin.X, e.Y - origin.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            _dragOrigin = null;
            Capture = false;
            if (_image != null) Cursor = Cursors.Hand;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_image == null) return;
            ZoomAt(e.Location, e.Delta);
        }

        private void Fit()
        {
            if (_image == null || Width <= 0 || Height <= 0) return;
            var crop = CropRect;
            // The larger of the two ratios makes the image cover the crop square on both axes; a
            // 1000 by 500 image with a 284 side gives max(0.284, 0.568) = 0.568, which scales it
            // to 568 by 284, centred on the square.
            _minScale = Math.Max(crop.Width / Math.Max(1f, _image.Width),
                crop.Height / Math.Max(1f, _image.Height));
            _maxScale = _minScale * MaxZoomFactor;
            _scale = _minScale;
            _left = crop.Left + (crop.Width - _image.Width * _scale) / 2f;
            _top = crop.Top + (crop.Height - _image.Height * _scale) / 2f;
            Invalidate();
        }

        private void ApplyZoom(float factor, float focusX, float focusY)
        {
            if (_image == null || _minScale <= 0) return;
            var target = _scale * factor;
            // Clamps the factor so the resulting scale lands exactly on the nearest bound.
            if (target < _minScale) factor = _minScale / _scale;
            else if (target > _maxScale) factor = _maxScale / _scale;
            // A factor of about 1, as happens when zooming past a bound, changes nothing and skips
            // the repaint.
            if (Math.Abs(factor - 1f) < 0.0001f) return;
            // Keeps the image point under the focus fixed on screen; with focus 100, _left 0 and
            // factor 2, _left becomes −100, and the point that was at 100 stays at 100.
            _left = focusX - (focusX - _left) * factor;
            _top = focusY - (focusY - _top) * factor;
            _scale *= factor;
            Constrain();
            Invalidate();
        }

        private void Constrain()
        {
            if (_image == null) return;
            var crop = CropRect;
            var scaledWidth = _image.Width * _scale;
            var scaledHeight = _image.Height * _scale;
            // An image no wider than the crop is centred on it; otherwise the image is pulled back
            // so no gap opens at the crop's left or right edge, and the vertical axis is handled
            // the same way.
            if (scaledWidth <= crop.Width) _left = crop.Left + (crop.Width - scaledWidth) / 2f;
            else if (_left > crop.Left) _left = crop.Left;
            else if (_left + scaledWidth < crop.Right) _left = crop.Right - scaledWidth;
            if (scaledHeight <= crop.Height) _top = crop.Top + (crop.Height - scaledHeight) / 2f;
            else if (_top > crop.Top) _top = crop.Top;
            else if (_top + scaledHeight < crop.Bottom) _top = crop.Bottom - scaledHeight;
        }
    }
}
