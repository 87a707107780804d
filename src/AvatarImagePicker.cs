/*
 * Lets the user pick an avatar image, crop it, and get back a data URL string. ChooseDataUrl
 * drives the flow: an open-file dialog, then Load to decode and normalize the file, then
 * SdkAvatarEditorForm for cropping, then EncodeJpegDataUrl to produce a base64 JPEG data URL. A
 * .webp file that Load cannot decode skips cropping and is sent through FileToDataUrl as raw
 * bytes, the only path where MaxBytes is checked. Callers tell a cancel from a failure by
 * errorKey: a null result with a null errorKey means the user backed out, and a non-null key names
 * a localized error.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace BelriLia.Sdk.Ui
{
    /// <summary>自定义头像图片选取与编码（对齐网页 avatarImage.ts 的尺寸/格式策略）。</summary>
    public static class AvatarImagePicker
    {
        /// <summary>
        /// Size cap for the raw WebP pass-through in FileToDataUrl.
        /// </summary>
        private const int MaxBytes = 2 * 1024 * 1024; // 2 MiB
        /// <summary>
        /// Longest side Load keeps; larger images are scaled down to this.
        /// </summary>
        private const int DecodeMaxSide = 2048;
        private const long JpegQuality = 88L;

        /// <summary>选图、裁剪并输出 data:image/jpeg;base64（对齐网页 avatarImage.ts）。无法解码的 WebP 直传。取消或非法返回 null+错误键。</summary>
        public static string ChooseDataUrl(IWin32Window owner, out string errorKey)
        {
            // Cleared first so every return without an error, including a cancel, leaves it null.
            errorKey = null;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = AuthUiText.T("avatar.choose");
                dlg.Filter = AuthUiText.T("avatar.filter") + "|*.jpg;*.jpeg;*.png;*.webp";
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                var path = dlg.FileName;

                Image decoded = null;
                // Any decode failure, whatever the exception, is treated as "cannot crop" rather
                // than propagated.
                try { decoded = Load(path); } catch (Exception) { decoded = null; }

                if (decoded == null)
                {
                    // 裁剪阶段解不出就无法裁剪 → 退回直接上传（与网页 WebP 分支一致，WebP 不再重编码）
                    if (string.Equals(Path.GetExtension(path), ".webp", StringComparison.OrdinalIgnoreCase))
                        return FileToDataUrl(path, "image/webp", out errorKey);
                    errorKey = "avatar.invalid";
                    return null;
                }

                // Disposed only after the editor form, which receives it, has closed.
                using (decoded)
                using (var editor = new SdkAvatarEditorForm(decoded))
                {
                    // A cancel from the editor returns null with errorKey still null, the same as
                    // cancelling the file dialog.
                    if (editor.ShowDialog(owner) != DialogResult.OK) return null; // 取消/重新选择 → 照旧
                    var cropped = editor.ResultImage;
                    if (cropped == null) { errorKey = "avatar.invalid"; return null; }
                    // The cropped image is owned here and disposed once encoded; an exception from
                    // FindJpegEncoder propagates out of ChooseDataUrl.
                    using (cropped) return EncodeJpegDataUrl(cropped);
                }
            }
        }

        /// <summary>载入图片，按 EXIF 方向旋转并转为预乘 ARGB 位图，长边 &gt;2048 才按比例缩小（resizeForUpload 思路）。</summary>
        public static Image Load(string path)
        {
            // Image.FromStream needs its stream open while the source image is used, so the pixels
            // are copied into bmp before these usings close it.
            using (var fs = File.OpenRead(path))
            using (var src = Image.FromStream(fs, true, true))
            {
                int orientation = ReadOrientation(src);
                // Copying into a 32bpp premultiplied ARGB bitmap detaches the result from the file
                // stream and gives one pixel format whatever the source format was.
                var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                }
                // Orientation is applied before measuring, so the width and height checked below
                // are those of the upright image.
                ApplyOrientation(bmp, orientation);

                int side = Math.Max(bmp.Width, bmp.Height);
                if (side <= DecodeMaxSide) return bmp;

                // Example: a 4000×3000 image gives ratio 2048/4000 = 0.512 and a 2048×1536 result;
                // Math.Max keeps a very thin side, such as 1 px × 0.512, from rounding to 0.
                float ratio = DecodeMaxSide / (float)side;
                int w = Math.Max(1, (int)Math.Round(bmp.Width * ratio));
                int h = Math.Max(1, (int)Math.Round(bmp.Height * ratio));
                var scaled = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, 0, 0, w, h);
                }
                // The unscaled copy is disposed here because only the scaled bitmap is returned.
                bmp.Dispose();
                return scaled;
            }
        }

        /// <summary>
        /// Encodes the whole image as JPEG at quality 88 and prefixes the data URL header; a null
        /// image throws. JPEG has no alpha channel, so transparency does not survive.
        /// </summary>
        public static string EncodeJpegDataUrl(Image image)
        {
            if (image == null) throw new ArgumentNullException("image");
            using (var ms = new MemoryStream())
            {
                ImageCodecInfo jpeg = FindJpegEncoder();
                using (var ep = new EncoderParameters(1))
                {
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                    image.Save(ms, jpeg, ep);
                }
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns the EXIF orientation value read from the first two bytes of the tag, or 1 when
        /// the tag is absent, unreadable or shorter than two bytes.
        /// </summary>
        private static int ReadOrientation(Image image)
        {
            try
            {
                // A missing tag throws (ArgumentException on Windows, a plain Exception under Mono),
                // which falls through to 1, meaning no transform.
                PropertyItem item = image.GetPropertyItem(0x0112); // PropertyTagOrientation
                if (item != null && item.Value != null && item.Value.Length >= 2)
                    return BitConverter.ToUInt16(item.Value, 0);
            }
            catch (Exception) { }
            return 1;
        }

        /// <summary>
        /// Maps EXIF orientation values 2 to 8 to the matching in-place flip or rotation; 1 and any
        /// other value leave the bitmap unchanged.
        /// </summary>
        private static void ApplyOrientation(Bitmap image, int orientation)
        {
            switch (orientation)
            {
                case 2: image.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                case 3: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                case 4: image.RotateFlip(RotateFlipType.Rotate180FlipX); break;
                case 5: image.RotateFlip(RotateFlipType.Rotate90FlipX); break;
                case 6: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case 7: image.RotateFlip(RotateFlipType.Rotate270FlipX); break;
                case 8: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
            }
        }

        /// <summary>
        /// Linear search for the installed JPEG encoder by format GUID; throws if the platform has
        /// none.
        /// </summary>
        private static ImageCodecInfo FindJpegEncoder()
        {
            foreach (var codec in ImageCodecInfo.GetImageEncoders())
                if (codec.FormatID == ImageFormat.Jpeg.Guid) return codec;
            throw new InvalidOperationException("JPEG encoder not found");
        }

        /// <summary>
        /// Reads the file whole; a read failure gives avatar.invalid and a file over 2 MiB gives
        /// avatar.too_large, both with a null result.
        /// </summary>
        private static string FileToDataUrl(string path, string mime, out string errorKey)
        {
            errorKey = null;
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception) { errorKey = "avatar.invalid"; return null; }
            if (bytes.Length > MaxBytes) { errorKey = "avatar.too_large"; return null; }
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }
    }
}
