using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>Why a write to the shared folder was refused.</summary>
    public enum SharedRefusal
    {
        /// <summary>The shared folder cannot be reached.</summary>
        Offline,
        /// <summary>The item belongs to someone else.</summary>
        NotOwner,
        /// <summary>The name is another person's.</summary>
        NameTaken,
        /// <summary>Someone else changed the item since it was read.</summary>
        Stale,
        /// <summary>Someone else is writing the item right now.</summary>
        Busy,
    }

    /// <summary>A write to the shared folder that was refused, with the reason.</summary>
    public sealed class SharedWriteRefusedException : InvalidOperationException
    {
        public SharedWriteRefusedException(SharedRefusal refusal, string message) : base(message)
        {
            Refusal = refusal;
        }

        public SharedRefusal Refusal { get; }
    }

    /// <summary>What claiming a new name found.</summary>
    public enum NameClaimOutcome
    {
        /// <summary>The name was free and is now this login's.</summary>
        Claimed,
        /// <summary>The name was already claimed by this login.</summary>
        AlreadyMine,
        /// <summary>The name exists and is not this login's.</summary>
        ExistsUnowned,
    }

    /// <summary>Who claimed a name in the shared folder: written into a claimed file, or as the
    /// .owner.json of a claimed folder.</summary>
    public sealed class SharedNameMarker
    {
        public string? Name { get; set; }
        public string? Owner { get; set; }
        public string? OwnerName { get; set; }
        public DateTime ClaimedUtc { get; set; }
    }

    /// <summary>
    /// Writes into a folder several people write at once: every change of an item runs under a claim
    /// file beside it (one writer at a time), checks the revision the writer read, and replaces files
    /// atomically so a reader never sees half a file.
    /// </summary>
    public static class SharedWrite
    {
        /// <summary>The file a folder keeps its claimed owner in.</summary>
        public const string OwnerMarker = ".owner.json";

        public const string ClaimSuffix = ".claim";
        private const string TempSuffix = ".tmp";

        /// <summary>A claim older than this was left by a writer that died, and is taken over.</summary>
        public static readonly TimeSpan StaleClaim = TimeSpan.FromMinutes(2);

        /// <summary>How long a writer waits for another one's claim.</summary>
        public static readonly TimeSpan ClaimWait = TimeSpan.FromSeconds(10);

        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>A time as people read it: local, to the minute.</summary>
        public static string Time(DateTime utc)
            => (utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime())
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

        /// <summary>True for the files the sharing itself keeps (claims, owner markers, half-written
        /// files), which are no items.</summary>
        public static bool IsHousekeeping(string fileName)
            => string.IsNullOrEmpty(fileName)
               || fileName.StartsWith(".", StringComparison.Ordinal)
               || fileName.EndsWith(ClaimSuffix, StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith(TempSuffix, StringComparison.OrdinalIgnoreCase);

        /// <summary>The claim file of an entry folder (beside it, so a folder not made yet can be claimed).</summary>
        public static string ClaimPathForEntry(string folder) => folder.TrimEnd('\\', '/') + ClaimSuffix;

        /// <summary>The claim file of a single-file item.</summary>
        public static string ClaimPathForFile(string path) => path + ClaimSuffix;

        /// <summary>Reads a text file another writer may be replacing at the same moment.</summary>
        public static string ReadShared(string path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    return reader.ReadToEnd();
                }
                catch (IOException) when (attempt < 5 && File.Exists(path))
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>The owner marker at a path (a claimed file, or a folder's .owner.json); null when
        /// there is none or it does not read.</summary>
        public static SharedNameMarker? ReadOwner(string path)
        {
            try
            {
                return File.Exists(path) ? JsonSerializer.Deserialize<SharedNameMarker>(ReadShared(path), Json) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Claims a new name: a folder (create=true: the folder is made with an owner marker in it) or a
        /// file (create=false: the file is made holding the marker). A name made by someone else is
        /// theirs; one this login made before is still its own.
        /// </summary>
        public static NameClaimOutcome ClaimName(string path, bool create, string displayName)
        {
            string markerPath = create ? Path.Combine(path, OwnerMarker) : path;
            bool exists = create ? Directory.Exists(path) : File.Exists(path);
            if (!exists)
            {
                var me = SharingIdentity.Current;
                byte[] marker = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(
                    new SharedNameMarker { Name = displayName, Owner = me.Account, OwnerName = me.DisplayName, ClaimedUtc = DateTime.UtcNow }, Json));
                try
                {
                    if (create) Directory.CreateDirectory(path);
                    else Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using (var stream = new FileStream(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        stream.Write(marker, 0, marker.Length);
                    return NameClaimOutcome.Claimed;
                }
                catch (IOException) when (File.Exists(markerPath))
                {
                    // someone else's claim landed first
                }
            }
            var owner = ReadOwner(markerPath);
            return owner != null && SharingIdentity.IsMe(owner.Owner) ? NameClaimOutcome.AlreadyMine : NameClaimOutcome.ExistsUnowned;
        }

        /// <summary>Runs a change under the item's claim: waits for another writer's claim, takes over a
        /// stale one, and refuses when the item stays claimed.</summary>
        public static void WithClaim(string claimPath, string what, Action action)
            => WithClaim<bool>(claimPath, what, () => { action(); return true; });

        public static T WithClaim<T>(string claimPath, string what, Func<T> action)
        {
            var me = SharingIdentity.Current;
            byte[] marker = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(
                new SharedNameMarker { Name = what, Owner = me.Account, OwnerName = me.DisplayName, ClaimedUtc = DateTime.UtcNow }, Json));
            var deadline = DateTime.UtcNow + ClaimWait;
            Directory.CreateDirectory(Path.GetDirectoryName(claimPath)!);
            while (true)
            {
                try
                {
                    using (var stream = new FileStream(claimPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        stream.Write(marker, 0, marker.Length);
                    break;
                }
                catch (IOException) when (File.Exists(claimPath))
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(claimPath) > StaleClaim)
                    {
                        TryDelete(claimPath);
                        continue;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        var holder = ReadOwner(claimPath);
                        throw new SharedWriteRefusedException(SharedRefusal.Busy,
                            what + " is being changed by " + SharingIdentity.Describe(holder?.Owner, holder?.OwnerName)
                            + " right now; try again in a moment.");
                    }
                    Thread.Sleep(100);
                }
            }
            try
            {
                return action();
            }
            finally
            {
                TryDelete(claimPath);
            }
        }

        /// <summary>
        /// Refuses a write based on a stale read: the revision (and, when both are known, the content
        /// hash) the writer read must still be the current one. No expected revision: nothing to check.
        /// </summary>
        public static void CheckRevision(string what, int? expectedRevision, string? expectedHash,
            int currentRevision, string? currentHash, string? currentAuthor, string? currentAuthorName, DateTime? currentUpdatedUtc)
        {
            if (expectedRevision is null) return;
            bool sameHash = expectedHash is null || currentHash is null || string.Equals(expectedHash, currentHash, StringComparison.OrdinalIgnoreCase);
            if (expectedRevision.Value == currentRevision && sameHash) return;
            throw new SharedWriteRefusedException(SharedRefusal.Stale,
                what + " changed since it was read: it is now revision " + currentRevision.ToString(CultureInfo.InvariantCulture)
                + (currentAuthor is null ? string.Empty : " by " + SharingIdentity.Describe(currentAuthor, currentAuthorName))
                + (currentUpdatedUtc is DateTime at ? " (" + Time(at) + ")" : string.Empty)
                + ", not revision " + expectedRevision.Value.ToString(CultureInfo.InvariantCulture) + ". Read it again and redo the change.");
        }

        /// <summary>Replaces a file atomically: written beside it, then moved over it.</summary>
        public static void WriteFileAtomic(string path, string text) => WriteFileAtomic(path, new UTF8Encoding(false).GetBytes(text));

        public static void WriteFileAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + TempSuffix;
            File.WriteAllBytes(temp, bytes);
            try
            {
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception)
            {
                TryDelete(temp);
                throw;
            }
        }

        /// <summary>Writes several files into a folder: a new folder is made whole beside it and moved in
        /// place; into an existing folder every file is written first, then each is moved over its old one.</summary>
        public static void WriteFilesAtomic(string folder, IEnumerable<KeyValuePair<string, byte[]>> files)
        {
            var list = files.ToList();
            string full = Path.GetFullPath(folder).TrimEnd('\\', '/');
            if (!Directory.Exists(full))
            {
                string temp = full + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + TempSuffix;
                Directory.CreateDirectory(temp);
                try
                {
                    foreach (var f in list) File.WriteAllBytes(Path.Combine(temp, f.Key), f.Value);
                    Directory.Move(temp, full);
                }
                catch (Exception)
                {
                    try { Directory.Delete(temp, true); } catch (Exception) { }
                    throw;
                }
                return;
            }
            var staged = new List<(string temp, string path)>();
            try
            {
                foreach (var f in list)
                {
                    string path = Path.Combine(full, f.Key);
                    string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + TempSuffix;
                    File.WriteAllBytes(temp, f.Value);
                    staged.Add((temp, path));
                }
                foreach (var (temp, path) in staged)
                {
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                }
            }
            finally
            {
                foreach (var (temp, _) in staged) TryDelete(temp);
            }
        }

        /// <summary>Deletes a file if it can; a failure is ignored.</summary>
        public static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }
    }
}
