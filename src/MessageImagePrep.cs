/*
 * Prepares a chosen image file for upload as a message attachment, and decodes downloaded image
 * bytes for display. Prepare reads the file and rejects it unless MessageRules recognizes its
 * format. It returns the original bytes when the longest side is at most 800 px, and a downscaled
 * JPEG otherwise. Read and decode failures in Prepare become a MessageUploadException with key
 * message.image_rejected, while Decode returns null instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace BelriLia.Sdk.Ui
{
    /// <summary>留言图片预处理：按魔数嗅探格式（对齐 gateway MessageUi.prepareMessageImageForUpload）——
    /// 最长边 &gt; 800 时等比缩放并白底绘制为 JPEG q85，否则保留原字节与文件名。</summary>
    internal static class MessageImagePrep
    {
        private const long JpegQuality = 85L;

        public static MessageImageUpload Prepare(string path)
        {
            byte[] bytes;
            // Only I/O and permission errors are translated here; other exceptions propagate
            // unchanged.
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { throw new MessageUploadException("message.image_rejected", null); }

            string mime = MessageRules.SniffImageMime(bytes);
            // A null MIME means the bytes matched no supported signature, so the file is rejected
            // before any decoding.
            if (mime == null) throw new MessageUploadException("message.image_rejected", null);

            string name = Path.GetFileName(path);
            // Fallback name for paths that yield no file name.
            if (string.IsNullOrWhiteSpace(name)) name = "image";

            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                {
                    int longSide = Math.Max(img.Width, img.Height);
                    if (longSide <= 800)
                        return new MessageImageUpload(name, mime, bytes);

                    // Example: 1600×1200 gives ratio 800/1600 = 0.5 and an 800×600 target.
                    double ratio = 800 / (double)longSide;
                    int width = Math.Max(1, (int)Math.Round(img.Width * ratio));
                    int height = Math.Max(1, (int)Math.Round(img.Height * ratio));
                    using (var target = new Bitmap(width, height))
                    {
                        using (var ctx = Graphics.FromImage(target))
                        {
                            ctx.CompositingMode = CompositingMode.SourceOver;
                            ctx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            ctx.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            // White fill first so transparent areas come out white in the JPEG,
                            // which has no alpha channel.
                            ctx.Clear(Color.White);
                            ctx.DrawImage(img, 0, 0, width, height);
                        }
                        return new MessageImageUpload(name, "image/jpeg", EncodeJpeg(target));
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ExternalException || ex is OutOfMemoryException)
            { throw new MessageUploadException("message.image_rejected", null); }
        }

        /// <summary>下载得到的图片字节解码为位图（等比场景无需重编码直接展示）。</summary>
        public static Image Decode(byte[] data)
        {
            // Null or empty input yields null without attempting a decode.
            if (data == null || data.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(data))
                using (var src = Image.FromStream(ms))
                {
                    // Copying into a new bitmap frees the result from the MemoryStream, which the
                    // decoded source would otherwise need kept open.
                    var copy = new Bitmap(src.Width, src.Height);
                    using (var g = Graphics.FromImage(copy)) g.DrawImage(src, 0, 0, src.Width, src.Height);
                    return copy;
                }
            }
            catch (Exception) { return null; }
        }

        private static byte[] EncodeJpeg(Image image)
        {
            var codec = FindJpegCodec();
            // With no codec whose MIME is image/jpeg, the image is saved with default JPEG
            // settings, and quality 85 is not applied.
            if (codec == null)
            {
                using (var plain = new MemoryStream())
                {
                    image.Save(plain, ImageFormat.Jpeg);
                    return plain.ToArray();
                }
            }
            using (var ep = new EncoderParameters(1))
            using (var q = new EncoderParameter(Encoder.Quality, JpegQuality))
            using (var ms = new MemoryStream())
            {
                ep.Param[0] = q;
                image.Save(ms, codec, ep);
                return ms.ToArray();
            }
        }

        private static ImageCodecInfo FindJpegCodec()
        {
            foreach (var codec in ImageCodecInfo.GetImageEncoders())
                if (codec.MimeType == "image/jpeg") return codec;
            return null;
        }
    }
}
