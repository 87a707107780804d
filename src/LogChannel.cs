/*
 * Writes the SDK's text logs into a folder whose path is fetched from a delegate on every call,
 * one file per local date. Besides appending lines it can delete the top-level log files, delete
 * the crash subfolder, or zip the whole tree. All four operations take one static lock, so in this
 * process a zip never captures a half-written line and a clear never races an append.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BelriLia.Sdk
{
    /// <summary>
    /// The SDK's log files in <see cref="ElsaZaClient.LogDirectory"/>: one file per day, crash dumps in its
    /// crash/ folder. Writing a line never throws.
    /// </summary>
    public class LogChannel
    {
        /// <summary>
        /// Static, so separate instances writing to the same folder still take turns.
        /// </summary>
        private static readonly object Gate = new object();
        private readonly Func<string> _directory;

        internal LogChannel(Func<string> directory)
        {
            _directory = directory;
        }

        public void AddLog(string category, string message)
        {
            // One timestamp serves both the line and the file name, so a line stamped 23:59:59.999
            // lands in that day's file.
            var now = DateTime.Now;
            var line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + category + "] " + message + Environment.NewLine;
            lock (Gate)
            {
                try
                {
                    // The directory lookup and creation are inside the try, so failures there are
                    // swallowed as well.
                    var dir = _directory();
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "sdk-" + now.ToString("yyyyMMdd") + ".log"), line, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>Deletes the log files (not the crash folder).</summary>
        public void ClearLogs()
        {
            lock (Gate)
            {
                var dir = _directory();
                if (!Directory.Exists(dir)) { return; }
                // Only top-level files go; the crash subfolder stays, and with no catch here a
                // delete error reaches the caller.
                foreach (var file in Directory.GetFiles(dir)) { File.Delete(file); }
            }
        }

        public void DeleteCrashLogs()
        {
            lock (Gate)
            {
                var crash = Path.Combine(_directory(), "crash");
                if (Directory.Exists(crash)) { Directory.Delete(crash, true); }
            }
        }

        /// <summary>A zip of every file under the log folder, paths kept relative to it.</summary>
        internal byte[] Zip()
        {
            lock (Gate)
            {
                var dir = _directory();
                using (var buffer = new MemoryStream())
                {
                    // leaveOpen keeps the buffer usable, and the archive must be disposed before
                    // ToArray so its central directory is written.
                    using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    {
                        foreach (var file in Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : new string[0])
                        {
                            // Example: folder "C:\L" and file "C:\L\crash\a.txt" give the entry
                            // "crash/a.txt".
                            var name = file.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                            // Sharing read, write and delete lets files still open elsewhere be
                            // read without blocking.
                            using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var target = zip.CreateEntry(name).Open())
                            {
                                source.CopyTo(target);
                            }
                        }
                    }
                    return buffer.ToArray();
                }
            }
        }
    }
}
