using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelriLia.Sdk
{
    /// <summary>Rules for developer messages: text of 1..200 characters, up to 3 images of at most 5 MiB each.</summary>
    public static class MessageRules
    {
        internal const int MaxContentLength = 200;
        internal const int MaxImages = 3;
        internal const int MaxImageBytes = 5 * 1024 * 1024;

        /// <summary>The image type from the leading bytes (PNG, JPEG, GIF, WebP, BMP), or null.</summary>
        public static string SniffImageMime(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4) { return null; }
            if (StartsWith(bytes, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) { return "image/png"; }
            if (StartsWith(bytes, 0, 0xFF, 0xD8, 0xFF)) { return "image/jpeg"; }
            if (StartsWith(bytes, 0, 0x47, 0x49, 0x46, 0x38)) { return "image/gif"; }
            if (StartsWith(bytes, 0, 0x52, 0x49, 0x46, 0x46) && StartsWith(bytes, 8, 0x57, 0x45, 0x42, 0x50)) { return "image/webp"; }
            if (StartsWith(bytes, 0, 0x42, 0x4D)) { return "image/bmp"; }
            return null;
        }

        /// <summary>
        /// Checks the images and gives them their sniffed type and a plain file name. Throws
        /// <see cref="MessageUploadException"/> with "message.image_limit" past 3 images, "message.image_rejected"
        /// for an empty, oversized or unknown image.
        /// </summary>
        public static List<MessageImageUpload> BuildUploads(IEnumerable<MessageImageUpload> uploads)
        {
            var list = (uploads ?? Enumerable.Empty<MessageImageUpload>()).Where(u => u != null).ToList();
            if (list.Count > MaxImages) { throw new MessageUploadException("message.image_limit", null); }
            return list.Select(u =>
            {
                var mime = SniffImageMime(u.Data);
                if (mime == null || u.Data.Length > MaxImageBytes) { throw new MessageUploadException("message.image_rejected", null); }
                var name = string.IsNullOrWhiteSpace(u.FileName) ? null : Path.GetFileName(u.FileName.Trim());
                return new MessageImageUpload(string.IsNullOrEmpty(name) ? "image." + mime.Substring(6) : name, mime, u.Data);
            }).ToList();
        }

        /// <summary>Trimmed text with \n line ends; throws "contact.content_required" when blank, "contact.too_long" past 200.</summary>
        public static string PrepareContent(string text)
        {
            var content = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            if (content.Length == 0) { throw new MessageUploadException("contact.content_required", null); }
            if (content.Length > MaxContentLength) { throw new MessageUploadException("contact.too_long", null); }
            return content;
        }

        private static bool StartsWith(byte[] bytes, int offset, params byte[] magic)
        {
            if (bytes.Length < offset + magic.Length) { return false; }
            for (var i = 0; i < magic.Length; i++)
            {
                if (bytes[offset + i] != magic[i]) { return false; }
            }
            return true;
        }
    }

    /// <summary>An image to attach to a message.</summary>
    public class MessageImageUpload
    {
        public MessageImageUpload(string fileName, string mimeType, byte[] data)
        {
            FileName = fileName;
            MimeType = mimeType;
            Data = data;
        }

        public string FileName { get; }

        public string MimeType { get; }

        public byte[] Data { get; }
    }

    /// <summary>A message or image that breaks a rule; <see cref="Key"/> is the text key to show.</summary>
    public class MessageUploadException : Exception
    {
        public MessageUploadException(string key, Exception innerException)
            : base(key, innerException)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
