using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Logging
{
    /// <summary>
    /// Log provider whose loggers share one file and one in-process lock. Rotation by size and day
    /// happens before each write, and cross-process rotation is serialized by a named mutex.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _filePath;
        // Number of size-rotated files kept (base.1..base.N).
        private const int OldFilesKept = 3;
        private readonly long _maxBytes;
        private readonly LogLevel _minLevel;
        private readonly object _writeLock = new object();
        private readonly int _retainDays;

        // Upper bound on retain-days from user config.
        public const int MaxRetainDays = 3650;

        // Constructor (default: keep everything, no day rollover).
        public FileLoggerProvider(
            string filePath,
            long maxBytes = 10485760L,
            LogLevel minLevel = LogLevel.Trace)
            : this(filePath, maxBytes, minLevel, -1)
        { }

        // Constructor with day rollover.
        //   retainDays < 0 : never purge or roll the file by day
        //              = 0 : roll each day, never purge
        //              > 0 : roll each day and keep that many recent days
        public FileLoggerProvider(string filePath, long maxBytes, LogLevel minLevel, int retainDays)
        {
            this._filePath = filePath;
            this._maxBytes = maxBytes;
            this._minLevel = minLevel;
            // Negative values collapse to -1, which turns off day handling. Larger values are
            // capped, so 5000 becomes 3650.
            this._retainDays = retainDays < 0 ? -1 : Math.Min(retainDays, MaxRetainDays);
            try
            {
                // Failures here are ignored because the append path creates the directory again
                // before writing.
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { }
            if (this._retainDays > 0)
            {
                // Initial purge on startup; the day rollover purges again.
                DeleteOldFiles(filePath, this._retainDays);
            }
        }

        // The active note-log path. Set from the resolved config.
        public static string NoteFile { get; set; }

        // Where notes are written: the explicit NoteFile path when set. Otherwise derives the
        // path from the configured log file path and caches it, falling back to the server default.
        public static string NoteFilePath()
        {
            // An explicit path wins. The config is only consulted while NoteFile is null or empty.
            string n = NoteFile;
            if (n != null && n.Length > 0) return n;
            string configSource;
            try
            {
                // On success the resolved path is cached in NoteFile, so the config is loaded at
                // most once. On failure it is not cached and the next call tries again.
                var c = TeklaMcpServerConfig.Load(TeklaMcpServerConfig.ResolveConfigFilePath(), out configSource);
                string resolved = c.ResolveLogFilePath(EnvVars.Get("TEKLA_MCP_LOG_FILE_PATH")); // env var > config file > server default
                NoteFile = resolved;
                return resolved;
            }
            catch (Exception)
            {
                return ServerPaths.DefaultLogFile;
            }
        }

        // Append a single note line to the note log.
        public static void AppendNote(LogLevel level, string category, string message)
        {
            try
            {
                // This uses the same timestamp shape as FileLogger lines, so note and main logs
                // interleave when sorted, for example "2024-01-02 03:04:05.678+01:00".
                var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
                var line = $"{ts} {PidTag} [{level,-11}] {category}: {message}";
                var notePath = NoteFilePath();
                var dir = Path.GetDirectoryName(notePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                AppendShared(notePath, line + Environment.NewLine);
            }
            catch { }
        }

        // Error notes: written to the note log and to ErrorLogFile.
        public static void AppendErrorNote(string category, string message)
        {
            // The note log gets the line first. If it fails, the error file is still attempted,
            // because AppendNote swallows its own errors.
            AppendNote(LogLevel.Error, category, message);
            try
            {
                var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
                var line = $"{ts} {PidTag} [{LogLevel.Error,-11}] {category}: {message}";
                var dir = Path.GetDirectoryName(ServerPaths.ErrorLogFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                AppendShared(ServerPaths.ErrorLogFile, line + Environment.NewLine);
            }
            catch { }
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(categoryName, _filePath, _writeLock, _maxBytes, _minLevel, _retainDays);
        }

        // Write an arbitrary raw line (no level/category/stack-trace prefix) to this
        // provider's shared file, under the same lock + rotation as the loggers.
        // Failures are swallowed so logging never breaks a call.
        public void WriteRaw(string text)
        {
            try
            {
                // The provider lock is shared with its loggers, so raw lines never land
                // mid-rotation relative to this process's other writes.
                lock (_writeLock)
                {
                    Rotate(_filePath, _maxBytes, _retainDays);
                    AppendShared(_filePath, text + Environment.NewLine);
                }
            }
            catch { }
        }

        public void Dispose() { /* no resources held open */ }

        // Append to the shared log, retrying briefly on a transient sharing
        // violation so a momentarily-held handle never silently drops a log line.
        internal static void AppendShared(string filePath, string text)
        {
            // There is no BOM, because every append reopens the file and a BOM would appear in the
            // middle of it.
            var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
            const int maxAttempts = 3;
            // The loop uses <= on purpose: 4 attempts in total, with waits of 10, 20 and 30 ms
            // between them. After the last IOException the line is dropped without an error. Other
            // exceptions propagate.
            for (int attempt = 0; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Opening with AppendData alone always writes at the end, even when other
                    // processes append concurrently. Sharing ReadWrite|Delete lets other writers
                    // and rotation renames proceed while the handle is open.
                    using (var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileSystemRights.AppendData,
                        FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None))
                    {
                        // Mono opens an AppendData handle at the start of the file; the seek keeps the
                        // write at the end there too.
                        fs.Seek(0, SeekOrigin.End);
                        fs.Write(bytes, 0, bytes.Length);
                        return;
                    }
                }
                catch (IOException)
                {
                    if (attempt == maxAttempts) break;
                    Thread.Sleep(10 * (attempt + 1));
                }
            }
        }

        // Cross-process mutex name (session-local) for rotation/purge/day-roll writes.
        private static string RotateMutexName(string filePath)
        {
            using (var sha = SHA256.Create())
            {
                // Lower-casing makes paths that differ only in case map to the same mutex. Only
                // the first 8 hash bytes are used, giving 16 hex characters.
                var key = sha.ComputeHash(Encoding.UTF8.GetBytes(filePath.ToLowerInvariant()));
                return @"Local\MibeTiaLogRotate_" + BitConverter.ToString(key, 0, 8).Replace("-", "");
            }
        }

        // Day rollover: once past local midnight, close yesterday's file by renaming it to
        // <base>-<YYYYMMDD>[-N]<ext> and start a fresh file. The name comes from the old
        // last-write date, since that is the day the file covers. The mutex is best effort: a
        // failure returns without marking the day checked, and the next write retries.
        private static void RollDay(string filePath, int retainDays)
        {
            var today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // This runs at most once per path per local day in this process, unless a mutex
            // timeout or an error keeps the day unmarked.
            if (DayChecked.TryGetValue(filePath, out var done) && done == today) return;
            Mutex mutex = null;
            bool hold = false;
            try
            {
                mutex = new Mutex(false, RotateMutexName(filePath));
                try { hold = mutex.WaitOne(3000); }
                catch (AbandonedMutexException) { hold = true; }
                if (!hold) return;
                var fi = new FileInfo(filePath);
                // An empty file is never renamed. It simply continues into the new day.
                if (fi.Exists && fi.Length > 0 && fi.LastWriteTime.Date < DateTime.Now.Date)
                {
                    var dir = fi.DirectoryName ?? string.Empty;
                    var baseName = Path.GetFileNameWithoutExtension(filePath);
                    var ext = Path.GetExtension(filePath);
                    var day = fi.LastWriteTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    var dest = Path.Combine(dir, baseName + "-" + day + ext);
                    // Name clashes get suffixes -2, -3 and so on. The search stops at 999, and
                    // after that File.Move fails on the existing target and is swallowed.
                    for (int n = 2; File.Exists(dest) && n < 1000; n++)
                        dest = Path.Combine(dir, baseName + "-" + day + "-" + n.ToString(CultureInfo.InvariantCulture) + ext);
                    File.Move(filePath, dest);
                }
                // The day is marked only after a successful rename or a no-op. A failed Move
                // throws before this line, so the next write retries.
                DayChecked[filePath] = today;
                if (retainDays > 0) DeleteOldFiles(filePath, retainDays);
            }
            catch { /* best effort */ }
            finally { if (hold) { try { mutex.ReleaseMutex(); } catch (Exception) { } } mutex?.Dispose(); }
        }

        // Delete rotated logs (<base>-<YYYYMMDD>[-N]<ext> and <base><ext>.N) whose last write is
        // older than retainDays; the live file and non-matching files are kept.
        internal static void DeleteOldFiles(string filePath, int retainDays)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (retainDays <= 0 || string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                var baseName = Path.GetFileName(filePath);
                var stem = Path.GetFileNameWithoutExtension(filePath);
                var ext = Path.GetExtension(filePath);
                // This matches "app-20240101.log", "app-20240101-2.log" and "app.log.3" for base
                // "app.log". The live file and unrelated names never match.
                var pat = new Regex(
                    "^(" + Regex.Escape(stem) + "-[0-9]{8}(-[0-9]+)?" + Regex.Escape(ext) + "|" + Regex.Escape(baseName) + @"\.[0-9]+)$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                var full = Path.GetFullPath(filePath);
                // This uses a UTC cutoff because it compares against LastWriteTimeUtc. retainDays
                // 7 deletes files last written more than 7×24h ago.
                var cutoff = DateTime.UtcNow - TimeSpan.FromDays(Math.Min(retainDays, MaxRetainDays));
                var old = new System.Collections.Generic.List<FileInfo>();
                foreach (var fi in new DirectoryInfo(dir).EnumerateFiles())
                {
                    try
                    {
                        if (pat.IsMatch(fi.Name)
                            && !string.Equals(fi.FullName, full, StringComparison.OrdinalIgnoreCase)
                            && fi.LastWriteTimeUtc < cutoff)
                            old.Add(fi);
                    }
                    catch (Exception) { }
                }
                foreach (var fi in old.OrderBy(f => f.LastWriteTimeUtc))
                {
                    try { fi.Delete(); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        private static void Rotate(string filePath, long maxBytes, int retainDays)
        {
            // The day roll runs before the size check, so a file left over from yesterday is
            // renamed by date rather than shifted to .1.
            if (retainDays >= 0) RollDay(filePath, retainDays);
            if (maxBytes <= 0) return;
            Mutex mutex = null;
            bool hold = false;
            try
            {
                var fi = new FileInfo(filePath);
                // This is a cheap check without the mutex. Most writes return here.
                if (!fi.Exists || fi.Length < maxBytes) return;

                mutex = new Mutex(false, RotateMutexName(filePath));
                try { hold = mutex.WaitOne(3000); }
                catch (AbandonedMutexException) { hold = true; }
                if (!hold) return;

                // Another process may have rotated the file while this one waited. Re-checking
                // prevents a double shift.
                fi.Refresh();
                if (!fi.Exists || fi.Length < maxBytes) return;

                // The shift runs from oldest to newest so no move overwrites a file: .3 is
                // deleted, then .2→.3, .1→.2, live→.1.
                var oldest = filePath + "." + OldFilesKept.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(oldest)) File.Delete(oldest);
                for (int i = OldFilesKept - 1; i >= 1; i--)
                {
                    var src = filePath + "." + i.ToString(CultureInfo.InvariantCulture);
                    if (File.Exists(src))
                        File.Move(src, filePath + "." + (i + 1).ToString(CultureInfo.InvariantCulture));
                }
                File.Move(filePath, filePath + ".1");
            }
            catch { /* best-effort rotation: never let logging failures break callers */ }
            finally { if (hold) { try { mutex.ReleaseMutex(); } catch (Exception) { } } mutex?.Dispose(); }
        }

        /// <summary>
        /// This is computed once per process, which lets lines from several server processes
        /// sharing one file be told apart.
        /// </summary>
        public static string PidTag
        {
            get;
        }            = "[pid " + System.Diagnostics.Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";

        // Per-process memo of the last date (yyyyMMdd) since rolled, per target path.
        private static readonly ConcurrentDictionary<string, string> DayChecked = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private sealed class FileLogger : ILogger
        {
            private readonly string _category;
            private readonly string _filePath;
            private readonly object _writeLock;
            private readonly long _maxBytes;
            private readonly LogLevel _minLevel;
            private readonly int _retainDays;

            public FileLogger(string categoryName, string filePath, object writeLock, long maxBytes, LogLevel minLevel, int retainDays)
            {
                _category = categoryName;
                _filePath = filePath;
                _writeLock = writeLock;
                _maxBytes = maxBytes;
                _minLevel = minLevel;
                _retainDays = retainDays;
            }

            /// <summary>
            /// Scopes are not recorded in file output.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;

            // Never log at LogLevel.None, and drop levels below the configured floor.
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _minLevel;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                var ts = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
                var line = $"{ts} {PidTag} [{logLevel,-11}] {_category}: {formatter(state, exception)}";
                // The exception's full ToString, including the stack trace, follows on its own
                // lines.
                if (exception != null) line += Environment.NewLine + exception;
                try
                {
                    lock (_writeLock)
                    {
                        FileLoggerProvider.Rotate(_filePath, _maxBytes, _retainDays);
                        FileLoggerProvider.AppendShared(_filePath, line + Environment.NewLine);
                    }
                }
                catch { }
            }
        }
    }

    public static class QuietLog
    {
        // Run a write whose failure must not take the real work down with it.
        public static void Try(System.Action log)
        {
            try { log(); } catch { }
        }
    }
}
