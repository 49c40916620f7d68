/*
 * Appends timestamped one-line entries to a UTF-8 file. Once the next write would push the file
 * past 1 MiB, it renames the file to a ".1" sibling, so the log never spans more than those two
 * files. Trimming, stamping and encoding run outside the lock. Only the directory check, the
 * rotation and the append are serialized through gate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValvoDex.EggingOn
{
    /// <summary>Small synchronized audit log safe to call from BepInEx callbacks and WebSocket I/O.</summary>
    internal sealed class AuditLog
    {
        private const long MaxBytes = 1024L * 1024L;
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly object gate = new object();
        private readonly bool verbose;
        private bool reportedFailure;
        private readonly string path;

        public AuditLog(string path, string level)
        {
            this.path = Path.GetFullPath(path);
            // Any level other than "Debug", including null, keeps Debug calls silent.
            verbose = string.Equals(level, "Debug", StringComparison.OrdinalIgnoreCase);
        }

        public void Info(string message) { Write("INFO", message); }
        public void Debug(string message) { if (verbose) Write("DEBUG", message); }

        private void Write(string level, string message)
        {
            // The message is capped at 2048 UTF-16 characters plus "...", and its line breaks
            // become spaces, so each call writes exactly one log line.
            string safe = message.Length > 2048 ? message.Substring(0, 2048) + "..." : message;
            safe = safe.Replace('\r', ' ').Replace('\n', ' ');
            string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
            byte[] bytes = Utf8.GetBytes(stamp + " " + level + " " + safe + Environment.NewLine);
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    FileInfo info = new FileInfo(path);
                    // Example: a 1,048,000-byte file plus a 600-byte line exceeds 1,048,576. The
                    // file then becomes path.1, replacing any earlier .1, and the line starts a
                    // new file.
                    if (info.Exists && info.Length + bytes.Length > MaxBytes)
                    {
                        string previous = path + ".1";
                        File.Delete(previous);
                        File.Move(path, previous);
                    }
                    using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                        stream.Write(bytes, 0, bytes.Length);
                    // Resetting the flag after a successful write lets a later failure be reported
                    // again.
                    reportedFailure = false;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Logging must never crash the game. Report once until a write succeeds again.
                    if (!reportedFailure) Console.Error.WriteLine("TT Interactive could not write " + path + ": " + exception.Message);
                    reportedFailure = true;
                }
            }
        }
    }
}
