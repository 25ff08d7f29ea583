using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>Where a folder is read from: the folder itself, or while the shared folder is offline
    /// the local copy of it, with the note that says so.</summary>
    public sealed record SharedReadRoot(string Folder, bool Offline, string? OfflineNote);

    /// <summary>What one refresh of the local copy did.</summary>
    public sealed class SharedMirrorResult
    {
        /// <summary>False when another refresh held the step, or sharing is off.</summary>
        public bool Ran { get; set; }
        public bool Reachable { get; set; }
        public int Copied { get; set; }
        public int Removed { get; set; }
        public int Unchanged { get; set; }
        /// <summary>When the copy was last brought level with the shared folder.</summary>
        public DateTime? CopyUtc { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>Whether a folder (a network share, mostly) can be reached, asked with a time limit and
    /// remembered for a few seconds, so a dead share does not stall every call.</summary>
    public static class SharedFolderProbe
    {
        public static readonly TimeSpan Remember = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan Limit = TimeSpan.FromSeconds(3);

        private static readonly ConcurrentDictionary<string, (bool Reachable, DateTime AtUtc)> Answers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Set to treat every shared folder as offline (the offline copy is then read).</summary>
        public static bool ForcedOffline { get; set; }

        public static bool IsReachable(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || ForcedOffline) return false;
            string key = folder!.Trim();
            if (Answers.TryGetValue(key, out var known) && DateTime.UtcNow - known.AtUtc < Remember) return known.Reachable;
            var look = Task.Run(() => Directory.Exists(key));
            bool reachable = look.Wait(Limit) && look.Result;
            Answers[key] = (reachable, DateTime.UtcNow);
            return reachable;
        }

        /// <summary>Drops the remembered answer for a folder, so the next question looks again.</summary>
        public static void Forget(string? folder)
        {
            if (!string.IsNullOrWhiteSpace(folder)) Answers.TryRemove(folder!.Trim(), out _);
        }
    }

    /// <summary>
    /// The local copy of the shared folder each computer keeps: refreshed in the background after each
    /// write and whenever it is older than the refresh interval, and read in place of the shared folder
    /// while that is offline.
    /// </summary>
    public static class SharedMirror
    {
        /// <summary>The file in the copy that records when it was last brought level.</summary>
        public const string StampFile = ".copied";

        private static int _running;

        /// <summary>The local copy of the chosen shared folder, or of a folder inside it.</summary>
        public static string MirrorFolderFor(string shared)
        {
            string root = Path.Combine(ServerPaths.Home, "shared-copy");
            string? chosen = SharingSettings.Current.Folder;
            string? relative = chosen == null ? null : RelativeTo(chosen, shared);
            return string.IsNullOrEmpty(relative) ? root : Path.Combine(root, relative);
        }

        /// <summary>The path of a folder inside a root, relative to it ("" for the root itself); null
        /// when the folder is not inside the root.</summary>
        public static string? RelativeTo(string root, string folder)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(folder)) return null;
            string r, f;
            try
            {
                r = Path.GetFullPath(root).TrimEnd('\\', '/');
                f = Path.GetFullPath(folder).TrimEnd('\\', '/');
            }
            catch (Exception) { return null; }
            if (string.Equals(r, f, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            return f.Length > r.Length && f.StartsWith(r, StringComparison.OrdinalIgnoreCase) && (f[r.Length] == '\\' || f[r.Length] == '/')
                ? f.Substring(r.Length + 1)
                : null;
        }

        /// <summary>When the copy was last brought level, or null when there is none.</summary>
        public static DateTime? LastCopyUtc(SharingSettings? settings)
        {
            settings ??= SharingSettings.Current;
            if (settings.Folder == null) return null;
            string stamp = Path.Combine(MirrorRoot(settings), StampFile);
            try
            {
                return File.Exists(stamp)
                    ? DateTime.Parse(File.ReadAllText(stamp).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>What to tell a person reading the copy.</summary>
        public static string OfflineNote(DateTime? lastCopyUtc)
            => "The shared folder cannot be reached; this is the local copy"
               + (lastCopyUtc is DateTime at ? " of " + SharedWrite.Time(at) : " (there is no copy yet, so it is empty)")
               + ". Changes wait until the folder is back.";

        /// <summary>Where to read a folder from: itself, unless it lies in the shared folder and that is
        /// offline, when it is its place in the local copy (the note also goes into notes).</summary>
        public static SharedReadRoot ReadRoot(string folder, SharingSettings? settings = null, List<string>? notes = null)
        {
            settings ??= SharingSettings.Current;
            string? chosen = settings.Folder;
            string? relative = chosen == null ? null : RelativeTo(chosen, folder);
            if (relative == null) return new SharedReadRoot(folder, false, null);
            if (SharedFolderProbe.IsReachable(chosen))
            {
                if (!(LastCopyUtc(settings) is DateTime copied) || DateTime.UtcNow - copied > TimeSpan.FromSeconds(settings.MirrorSeconds))
                    RequestSync();
                return new SharedReadRoot(folder, false, null);
            }
            string note = OfflineNote(LastCopyUtc(settings));
            notes?.Add(note);
            return new SharedReadRoot(relative.Length == 0 ? MirrorRoot(settings) : Path.Combine(MirrorRoot(settings), relative), true, note);
        }

        /// <summary>Refuses a write while the shared folder is offline.</summary>
        public static void RequireOnline(SharingSettings? settings = null)
        {
            settings ??= SharingSettings.Current;
            if (settings.Folder != null && !SharedFolderProbe.IsReachable(settings.Folder))
                throw new SharedWriteRefusedException(SharedRefusal.Offline,
                    "The shared folder is offline; save to your user scope and share it later.");
        }

        /// <summary>Starts a refresh of the copy in the background (one at a time).</summary>
        public static void RequestSync()
        {
            if (SharingSettings.Current.Folder == null || Volatile.Read(ref _running) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { SyncNow(null); } catch (Exception) { }
            });
        }

        /// <summary>Brings the copy level with the shared folder now: new and changed files are copied,
        /// files gone from the shared folder are removed, the claims and half-written files are left out.</summary>
        public static SharedMirrorResult SyncNow(SharingSettings? settings)
        {
            settings ??= SharingSettings.Current;
            var result = new SharedMirrorResult();
            if (settings.Folder == null)
            {
                result.Error = "sharing is off";
                return result;
            }
            string mirror = MirrorRoot(settings);
            result.CopyUtc = LastCopyUtc(settings);
            result.Reachable = SharedFolderProbe.IsReachable(settings.Folder);
            if (!result.Reachable) return result;
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return result;
            try
            {
                result.Ran = true;
                string source = Path.GetFullPath(settings.Folder).TrimEnd('\\', '/');
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    string relative = file.Substring(source.Length + 1);
                    if (relative.Split('\\', '/').Any(SharedWrite.IsHousekeeping) && Path.GetFileName(relative) != SharedWrite.OwnerMarker) continue;
                    seen.Add(relative);
                    string target = Path.Combine(mirror, relative);
                    var from = new FileInfo(file);
                    var to = new FileInfo(target);
                    if (to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc)
                    {
                        result.Unchanged++;
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, true);
                    File.SetLastWriteTimeUtc(target, from.LastWriteTimeUtc);
                    result.Copied++;
                }
                if (Directory.Exists(mirror))
                {
                    foreach (string file in Directory.EnumerateFiles(mirror, "*", SearchOption.AllDirectories).ToList())
                    {
                        string relative = file.Substring(mirror.TrimEnd('\\', '/').Length + 1);
                        if (relative == StampFile || seen.Contains(relative)) continue;
                        SharedWrite.TryDelete(file);
                        result.Removed++;
                    }
                }
                result.CopyUtc = DateTime.UtcNow;
                Directory.CreateDirectory(mirror);
                File.WriteAllText(Path.Combine(mirror, StampFile), result.CopyUtc.Value.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
            return result;
        }

        private static string MirrorRoot(SharingSettings settings) => Path.Combine(ServerPaths.Home, "shared-copy");
    }
}
