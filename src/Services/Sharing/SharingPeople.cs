using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

// Who is on the mirror - one small file per person, made and updated by the person it is about.
// One person, one file: the mirror is a directory, so this is one record and one directory, not one
// record in a list every machine would have to agree on.
namespace TeklaMcpServer.Services.Sharing
{
    public sealed class SharedPersonFile
    {
        [JsonPropertyName("account")] public string Account { get; set; } = string.Empty;
        [JsonPropertyName("displayName")] public string DisplayName { get; set; }
        [JsonPropertyName("machines")] public List<string> Machines { get; set; } = new List<string>();
        [JsonPropertyName("lastSeenUtc")] public DateTime? LastSeenUtc { get; set; }
    }

    public static class SharingPeople
    {
        /// <summary>How long a person's file counts as fresh before it is written again.</summary>
        public static readonly TimeSpan TouchEvery = TimeSpan.FromHours(1);

        /// <summary>
        /// Caps the machines list in a person's file; the current machine is always kept, the
        /// oldest others drop off.
        /// </summary>
        public const int MaxMachines = 10;

        private static readonly object Sync = new object();
        /// <summary>
        /// Last time this process wrote each folder and account pair, so the hourly throttle needs
        /// no file read.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Touched =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Put this person on the mirror.  Re-signing is throttled to one write an hour unless forced:
        /// the write is the only thing that can collide with another machine, and someone who has done
        /// nothing but have the model open all hour cannot have changed who they are anyway.
        /// Returns false when there is no mirror or this put did not happen - the work always continues.
        /// </summary>
        public static bool TouchIfDue(SharingSettings settings = null, bool force = false)
        {
            settings = settings ?? SharingSettings.Current;
            string folder = settings.FolderFor("people");
            if (folder == null) return false;

            SharingPerson me = SharingIdentity.Current;
            DateTime now = DateTime.UtcNow;
            lock (Sync)
            {
                // Only the throttle check holds the lock; the slow share probe and write run
                // outside it.
                if (!force && Touched.TryGetValue(Key(folder, me.Account), out DateTime last)
                    && now - last < TouchEvery) return false;
            }

            try
            {
                // Nothing is written while the shared folder cannot be reached.
                if (!SharedFolderProbe.IsReachable(settings.Folder)) return false;

                // FileFor reads the existing file, so the path is chosen before taking the claim
                // and may fall back to DOMAIN_user.json.
                string path = FileFor(folder, me.Account);
                // The write holds a claim for this file, so two machines writing it take turns.
                bool written = SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), "Your people file", () =>
                {
                    // An hour since + the same machine + the same name = nothing this file knows has
                    // changed; write it again only when it would.
                    SharedPersonFile existing = Read(path);
                    // The file's own time is checked too, so another process or machine that wrote
                    // it within the hour also stops a write; JSON may give an unspecified kind,
                    // treated here as UTC.
                    if (!force && existing?.LastSeenUtc != null && now - DateTime.SpecifyKind(existing.LastSeenUtc.Value, DateTimeKind.Utc) < TouchEvery
                        && existing.Machines.Contains(me.Machine, StringComparer.OrdinalIgnoreCase)
                        && existing.DisplayName == me.DisplayName) return false;

                    // This machine first; the others it knows from before, up to the cap.
                    List<string> machines = new List<string> { me.Machine };
                    // Keeps the earlier order of the other machines, so with the cap the machines
                    // seen longest ago are dropped first.
                    machines.AddRange((existing?.Machines ?? new List<string>()).Where(m => !string.Equals(m, me.Machine, StringComparison.OrdinalIgnoreCase)));

                    SharedPersonFile record = new SharedPersonFile
                    {
                        Account = me.Account,
                        DisplayName = me.DisplayName,
                        Machines = machines.Take(MaxMachines).ToList(),
                        LastSeenUtc = now,
                    };
                    SharedWrite.WriteFileAtomic(path, JsonSerializer.Serialize(record, SharedWrite.Json));
                    return true;
                });

                // Recorded even when the claim callback chose not to write, so the next hour skips
                // the share entirely.
                lock (Sync) Touched[Key(folder, me.Account)] = now;
                return written;
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the caller gets false and carries on.
                SharingLog.Warn("Could not write your file in the shared people folder " + folder + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Everyone the mirror knows of, most recently seen first.</summary>
        public static IReadOnlyList<SharedPersonFile> List(SharingSettings settings = null) =>
            List(out _, settings);

        /// <summary>
        /// Everyone the mirror knows of, most recently seen first - and whether that list is what the
        /// server has already read rather than what the share can say now (see SharedReadRoot.OfflineNote).
        /// </summary>
        public static IReadOnlyList<SharedPersonFile> List(out string note, SharingSettings settings = null)
        {
            note = null;
            settings = settings ?? SharingSettings.Current;
            string folder = settings.FolderFor("people");
            if (folder == null) return Array.Empty<SharedPersonFile>();

            // May point at a copy already read when the share is offline; the note then says so.
            SharedReadRoot read = SharedMirror.ReadRoot(folder, settings);
            note = read.OfflineNote;
            folder = read.Folder;

            List<SharedPersonFile> people = new List<SharedPersonFile>();
            try
            {
                // A folder that is missing or unreadable gives an empty or partial list rather
                // than an error.
                if (!Directory.Exists(folder)) return people;
                foreach (string path in Directory.GetFiles(folder, "*.json"))
                {
                    if (SharedWrite.IsHousekeeping(Path.GetFileName(path))) continue;
                    SharedPersonFile person = Read(path);
                    // Files that fail to parse or have no account are skipped.
                    if (person != null && !string.IsNullOrWhiteSpace(person.Account)) people.Add(person);
                }
            }
            catch (Exception) { }

            // People with no last-seen time sort last.
            return people.OrderByDescending(p => p.LastSeenUtc ?? DateTime.MinValue).ToList();
        }

        /// <summary>The person's file: their user name, unless a different person's already has it.</summary>
        public static string FileFor(string peopleFolder, string account)
        {
            string user = SafeName(SharingIdentity.UserOf(account));
            string path = Path.Combine(peopleFolder, user + ".json");
            SharedPersonFile existing = Read(path);
            // The plain user-name file is reused when it is free or already this account's;
            // another domain's same user name gets "DOMAIN_user.json", or "local_user.json" with
            // no domain.
            if (existing == null || string.IsNullOrWhiteSpace(existing.Account)
                || string.Equals(existing.Account, account, StringComparison.OrdinalIgnoreCase)) return path;

            int slash = account.IndexOf('\\');
            string domain = slash > 0 ? SafeName(account.Substring(0, slash)) : "local";
            return Path.Combine(peopleFolder, domain + "_" + user + ".json");
        }

        private static SharedPersonFile Read(string path)
        {
            try
            {
                // A missing, locked or malformed file reads as null.
                return File.Exists(path) ? JsonSerializer.Deserialize<SharedPersonFile>(SharedWrite.ReadShared(path), SharedWrite.Json) : null;
            }
            catch (Exception) { return null; }
        }

        private static string SafeName(string text)
        {
            // Dots become underscores along with the invalid characters, so a user name such as "."
            // or ".." cannot name a path outside the people folder.
            char[] invalid = Path.GetInvalidFileNameChars();
            string clean = new string(text.Trim().Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray());
            // A name that is empty after trimming becomes "unknown", so the file name is never
            // just ".json".
            return clean.Length == 0 ? "unknown" : clean;
        }

        /// <summary>
        /// The folder is part of the key so switching the shared folder does not inherit the
        /// throttle.
        /// </summary>
        private static string Key(string folder, string account) => folder + "|" + account;
    }
}
