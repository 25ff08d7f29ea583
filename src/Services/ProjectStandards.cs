using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The project standards file: one small JSON file carried in the model folder, the standards of this
    /// project's bolts, welds, plates and execution class, plus free notes.
    /// A company default (the active company pack) fills the fields the project left empty, a value the
    /// project already has is never replaced. A shared project is written under the sharing claim with
    /// owner and revision checks. Absence loudly means "the standards are missing for this project - ask
    /// (or record) before use", never "defaults assumed".
    /// </summary>
    internal static class ProjectStandards
    {
        /// <summary>The file name inside the model folder.</summary>
        public const string FileName = "standards.json";

        /// <summary>The keys one call may set (<see cref="ParseSet"/>).</summary>
        public static readonly string[] Keys = { "boltStandard", "boltSize", "boltTolerance", "gap", "weldSize", "plateMaterial", "plateClass", "executionStandard", "executionClass", "notes" };

        /// <summary>
        /// Read and write JSON shape: camelCase, indented, null members omitted. Reads match names
        /// case-insensitively, so a hand-edited file with <c>"BoltStandard"</c> still yields the
        /// canonical file when the next set rewrites it.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>The file in a model folder.</summary>
        public static string PathIn(string projectFolder)
        {
            return Path.Combine(projectFolder, FileName);
        }

        /// <summary>How far the notes and a text value may go.</summary>
        public const int MaxNotes = 50;
        public const int MaxNoteLength = 300;
        private const int MaxTextLength = 60;

        /// <summary>The message a writer gives when the shared folder is offline.</summary>
        internal const string OfflineText = "The shared folder is offline; the project standards cannot be changed until it is reachable again.";

        /// <summary>Set once an unreadable company standards file has been reported (once per session).</summary>
        private static int _companyWarned;

        /// <summary>The subject named in the shared-folder claim and revision messages.</summary>
        private const string SharedWhat = "The project standards of this shared project";

        /// <summary>The standards of a project folder, or null when the file is absent (absence means the
        /// project has not chosen standards yet; the code never invents values). A file that is not valid
        /// JSON throws, naming the path and the reason.</summary>
        public static ProjectStandardsDto Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // A file holding the JSON literal null deserializes to null. It becomes an empty
                // object, so an existing file never reads as absent.
                return JsonSerializer.Deserialize<ProjectStandardsDto>(File.ReadAllText(path), Options) ?? new ProjectStandardsDto();
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("The project standards file " + path + " is not valid JSON (" + ex.Message + "). Fix or remove the file; nothing was changed.", ex);
            }
        }

        /// <summary>The company layer: the standards file of the active company pack, or null when none
        /// is active. An unreadable file is reported once ("WARNING: ...") and then null - the project's
        /// own values apply untouched.</summary>
        public static ProjectStandardsDto LoadCompany()
        {
            string path = CompanyPack.StandardsFile;
            if (path == null)
            {
                return null;
            }
            try
            {
                return Load(path);
            }
            catch (InvalidOperationException ex)
            {
                // Interlocked.Exchange makes the warning print once even when several calls race.
                // Every later call still returns null without printing.
                if (Interlocked.Exchange(ref _companyWarned, 1) == 0) // once per session
                {
                    Console.Error.WriteLine("WARNING: " + ex.Message + " The company standards are not used.");
                }
                return null; // the project's values apply untouched
            }
        }

        /// <summary>
        /// The project standards with the company defaults filled in field by field: a value the project
        /// already has is never replaced, an empty one takes the company's. Returns the merged standards
        /// and, in <paramref name="fromCompany"/>, the keys the company contributed. Returns the project
        /// as it is when no company file is active, and null when neither side has anything.
        /// </summary>
        public static ProjectStandardsDto WithCompanyDefaults(ProjectStandardsDto project, out List<string> fromCompany)
        {
            fromCompany = new List<string>();
            ProjectStandardsDto company = LoadCompany();
            if (company == null)
            {
                return project;
            }
            // decided per FIELD, not per file: a value the project set is never dropped
            ProjectStandardsDto merged = project != null ? JsonSerializer.Deserialize<ProjectStandardsDto>(JsonSerializer.Serialize(project, Options), Options) ?? new ProjectStandardsDto() : new ProjectStandardsDto();
            // Text fields count whitespace-only as empty, so a blank project value takes the
            // company's value instead of hiding it. Numbers are empty only when they have no value
            // at all.
            merged.BoltStandard = TakeCompany(string.IsNullOrWhiteSpace(merged.BoltStandard) ? null : merged.BoltStandard, company.BoltStandard, "boltStandard", fromCompany);
            merged.BoltSize = TakeCompany(merged.BoltSize, company.BoltSize, "boltSize", fromCompany);
            merged.BoltTolerance = TakeCompany(merged.BoltTolerance, company.BoltTolerance, "boltTolerance", fromCompany);
            merged.Gap = TakeCompany(merged.Gap, company.Gap, "gap", fromCompany);
            merged.WeldSize = TakeCompany(merged.WeldSize, company.WeldSize, "weldSize", fromCompany);
            merged.PlateMaterial = TakeCompany(string.IsNullOrWhiteSpace(merged.PlateMaterial) ? null : merged.PlateMaterial, company.PlateMaterial, "plateMaterial", fromCompany);
            merged.PlateClass = TakeCompany(string.IsNullOrWhiteSpace(merged.PlateClass) ? null : merged.PlateClass, company.PlateClass, "plateClass", fromCompany);
            merged.ExecutionStandard = TakeCompany(string.IsNullOrWhiteSpace(merged.ExecutionStandard) ? null : merged.ExecutionStandard, company.ExecutionStandard, "executionStandard", fromCompany);
            // The execution class is only filled from the company when the merged standard is
            // en1090-2, after the standard itself may have been taken from the company. A class
            // already set under another standard is left as it is, and RequireConsistent refuses
            // it on the next set.
            merged.ExecutionClass = merged.ExecutionStandard == "en1090-2"
                ? TakeCompany(string.IsNullOrWhiteSpace(merged.ExecutionClass) ? null : merged.ExecutionClass, company.ExecutionClass, "executionClass", fromCompany)
                : merged.ExecutionClass; // a class under another standard is meaningless: the cascade never completes it
            // An empty notes list counts as absent on both sides. An empty company list never
            // replaces a project list, and an empty project list takes the company's lines.
            merged.Notes = TakeCompany(merged.Notes != null && merged.Notes.Count > 0 ? merged.Notes : null, company.Notes != null && company.Notes.Count > 0 ? company.Notes : null, "notes", fromCompany);
            // no project file and nothing taken from the company: still absent
            return project != null || fromCompany.Count != 0 ? merged : null;
        }

        /// <summary>
        /// <see cref="Load"/> with the company defaults applied (<see cref="WithCompanyDefaults"/>); the
        /// keys the company contributed are named in <paramref name="fromCompany"/>.
        /// </summary>
        public static ProjectStandardsDto LoadWithCompany(string path, out List<string> fromCompany)
        {
            return WithCompanyDefaults(Load(path), out fromCompany);
        }

        /// <summary>
        /// One field's merge over the company baseline: the project's own value wins and is not named;
        /// an absent project value takes the company's and names the key in <paramref name="taken"/>.
        /// </summary>
        private static T TakeCompany<T>(T own, T fallback, string key, List<string> taken) where T : class
        {
            if (own == null && fallback != null)
            {
                taken.Add(key);
                return fallback;
            }
            return own;
        }

        /// <summary>The numeric overload of <see cref="TakeCompany{T}"/>.</summary>
        private static double? TakeCompany(double? own, double? fallback, string key, List<string> taken)
        {
            if (!own.HasValue && fallback.HasValue)
            {
                taken.Add(key);
                return fallback;
            }
            return own;
        }

        /// <summary>
        /// The keys the company contributed as one phrase, naming the company pack ("" when none).
        /// </summary>
        public static string CompanyWords(IReadOnlyCollection<string> fromCompany)
        {
            return fromCompany.Count == 0 ? string.Empty : string.Join(", ", fromCompany) + " from the company standards of " + CompanyPack.EditionWords;
        }

        /// <summary>
        /// Validate a JSON <paramref name="standards"/> object of a set call: defaults are NEVER
        /// invented, absent keys stay absent, a null value REMOVES its key. Throws one
        /// ArgumentException NAMING every refusal.
        /// </summary>
        public static StandardsPatch ParseSet(JsonElement standards)
        {
            if (standards.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException("standards must be an object, e.g. {\"boltStandard\": \"7990\", \"boltSize\": 20, \"notes\": [\"Plates S355 unless stated\"]}. Keys: " + string.Join(", ", Keys) + ".");
            }
            StandardsPatch patch = new StandardsPatch();
            List<string> bad = new List<string>();
            foreach (JsonProperty p in standards.EnumerateObject())
            {
                // Key names are matched ordinally, so "BoltStandard" in a set call is an unknown
                // key. Only reading a file is case-insensitive.
                string key = Array.Find(Keys, k => string.Equals(k, p.Name, StringComparison.Ordinal));
                if (key == null)
                {
                    bad.Add("unknown key '" + p.Name + "' (known: " + string.Join(", ", Keys) + ")");
                    continue;
                }
                JsonElement v = p.Value;
                if (v.ValueKind == JsonValueKind.Null)
                {
                    // A null value queues a removal. It is still a change, so a call made only of
                    // removals is not treated as empty.
                    patch.Changes.Add((key, d => Set(d, key, null)));
                    continue;
                }
                switch (key)
                {
                    case "boltStandard":
                    case "plateMaterial":
                    case "plateClass":
                        // plateClass also accepts a raw number, taken as written
                        string text = v.ValueKind == JsonValueKind.Number && key == "plateClass" ? v.GetRawText()
                            : v.ValueKind == JsonValueKind.String ? v.GetString()
                            : null;
                        text = text?.Trim();
                        if (string.IsNullOrEmpty(text) || text.Length > MaxTextLength || text.Any(char.IsControl))
                        {
                            bad.Add(string.Format("{0} must be a non-empty text of at most {1} characters, or null to remove it", key, MaxTextLength));
                            continue;
                        }
                        // The value is copied into a local declared in this iteration, so each
                        // queued lambda captures its own value rather than a shared variable.
                        string val = text;
                        patch.Changes.Add((key, d => Set(d, key, val)));
                        break;
                    case "boltTolerance":
                    case "boltSize":
                    case "weldSize":
                    case "gap":
                        if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double n) || double.IsNaN(n) || double.IsInfinity(n))
                        {
                            bad.Add(key + " must be a number in mm, or null to remove it");
                            continue;
                        }
                        // Upper limits in mm are boltSize 64, gap 1000, boltTolerance 20 and
                        // weldSize 50.
                        double max = key == "boltSize" ? 64 : key == "gap" ? 1000 : key == "boltTolerance" ? 20 : 50;
                        // gap and boltTolerance may be 0; boltSize and weldSize must be positive
                        bool tolMin = key == "gap" || key == "boltTolerance";
                        // For keys that must be positive, the lower bound is double.Epsilon, so 0
                        // and negatives are refused while any positive value passes. For example,
                        // boltSize 0 is refused and gap 0 is accepted.
                        if (n < (tolMin ? 0 : double.Epsilon) || n > max)
                        {
                            bad.Add(key + " " + n.ToString(CultureInfo.InvariantCulture) + " is out of range (" + (tolMin ? "0" : ">0") + " to " + max.ToString(CultureInfo.InvariantCulture) + " mm)");
                            continue;
                        }
                        double d2 = n;
                        patch.Changes.Add((key, d => Set(d, key, d2)));
                        break;
                    case "executionStandard":
                        string standard = v.ValueKind == JsonValueKind.String ? ExecutionStandards.NormalizeStandard(v.GetString()) : null;
                        if (standard == null)
                        {
                            bad.Add("executionStandard must be one of " + string.Join(", ", ExecutionStandards.All) + ", or null to remove it");
                            continue;
                        }
                        patch.Changes.Add((key, d => Set(d, key, standard)));
                        break;
                    case "executionClass":
                        string cls = v.ValueKind == JsonValueKind.String || v.ValueKind == JsonValueKind.Number
                            ? ExecutionStandards.NormalizeClass(v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
                            : null;
                        if (cls == null)
                        {
                            bad.Add("executionClass must be one of " + string.Join(", ", ExecutionStandards.Classes) + " (only with executionStandard en1090-2), or null to remove it");
                            continue;
                        }
                        patch.Changes.Add((key, d => Set(d, key, cls)));
                        break;
                    case "notes":
                        if (v.ValueKind != JsonValueKind.Array)
                        {
                            bad.Add("notes must be a list of text lines (replaces the whole list), or null to remove it");
                            // break rather than continue here, because after the switch the loop
                            // simply moves on. The outcome is the same: this key queues nothing.
                            break;
                        }
                        List<string> lines = new List<string>();
                        bool noteBad = false;
                        foreach (JsonElement line in v.EnumerateArray())
                        {
                            string t = line.ValueKind == JsonValueKind.String ? line.GetString()?.Trim() : null;
                            if (string.IsNullOrEmpty(t) || t.Length > MaxNoteLength)
                            {
                                bad.Add(string.Format("notes[{0}] must be a non-empty text of at most {1} characters", lines.Count, MaxNoteLength));
                                noteBad = true;
                                // Only the first bad line is reported. Its index is lines.Count,
                                // which is the position in the array because every earlier line
                                // was accepted.
                                break;
                            }
                            lines.Add(t);
                        }
                        // The line count is checked after all lines have been read, so a list with
                        // 51 valid lines gives one "notes has 51 lines" refusal.
                        if (!noteBad && lines.Count > MaxNotes)
                        {
                            bad.Add(string.Format("notes has {0} lines; at most {1}", lines.Count, MaxNotes));
                            noteBad = true;
                        }
                        if (!noteBad)
                        {
                            // This list is captured by the queued change and later assigned as the
                            // Notes value itself, not a copy.
                            List<string> keep = lines;
                            patch.Changes.Add((key, d => Set(d, key, keep)));
                        }
                        break;
                }
            }
            // cheap cross check: an executionClass set in the same call as a removed or other
            // executionStandard is refused here already; Merge's own check covers the file's values
            if (bad.Count == 0 && standards.TryGetProperty("executionClass", out JsonElement setClass)
                && setClass.ValueKind != JsonValueKind.Null
                && standards.TryGetProperty("executionStandard", out JsonElement setStd))
            {
                // The cross check runs only when both keys are in the call and nothing else has
                // been refused. It catches a class paired with a removed or non-en1090-2 standard.
                // A class set without the standard in the call is left to RequireConsistent in
                // Merge.
                bool nulling = setStd.ValueKind == JsonValueKind.Null || ExecutionStandards.NormalizeStandard(setStd.GetString()) != "en1090-2";
                if (nulling)
                {
                    bad.Add("executionClass (EXC1 to EXC4) is recorded only with executionStandard en1090-2");
                }
            }
            // An object with no keys is refused here, so a set call always changes at least one
            // key.
            if (bad.Count == 0 && patch.Changes.Count == 0)
            {
                bad.Add("standards is empty: give at least one key to set (null removes a key)");
            }
            if (bad.Count > 0)
            {
                throw new ArgumentException("standards refused: " + string.Join("; ", bad) + ".");
            }
            return patch;
        }

        private static void Set(ProjectStandardsDto d, string key, object value)
        {
            switch (key)
            {
                case "boltStandard": d.BoltStandard = (string)value; break;
                case "plateMaterial": d.PlateMaterial = (string)value; break;
                case "plateClass": d.PlateClass = (string)value; break;
                case "executionStandard": d.ExecutionStandard = (string)value; break;
                case "executionClass": d.ExecutionClass = (string)value; break;
                case "boltSize": d.BoltSize = (double?)value; break;
                case "gap": d.Gap = (double?)value; break;
                case "boltTolerance": d.BoltTolerance = (double?)value; break;
                case "weldSize": d.WeldSize = (double?)value; break;
                case "notes": d.Notes = (List<string>)value; break;
            }
        }

        /// <summary>One key's present value as a short text ("(not set)" when absent).</summary>
        public static string Describe(ProjectStandardsDto d, string key)
        {
            switch (key)
            {
                case "boltStandard": return d.BoltStandard ?? "(not set)";
                case "plateMaterial": return d.PlateMaterial ?? "(not set)";
                case "plateClass": return d.PlateClass ?? "(not set)";
                case "executionStandard": return d.ExecutionStandard ?? "(not set)";
                case "executionClass": return d.ExecutionClass ?? "(not set)";
                case "boltSize": return d.BoltSize?.ToString(CultureInfo.InvariantCulture) ?? "(not set)";
                case "gap": return d.Gap?.ToString(CultureInfo.InvariantCulture) ?? "(not set)";
                case "boltTolerance": return d.BoltTolerance?.ToString(CultureInfo.InvariantCulture) ?? "(not set)";
                case "weldSize": return d.WeldSize?.ToString(CultureInfo.InvariantCulture) ?? "(not set)";
                case "notes": return d.Notes != null ? d.Notes.Count + " line(s)" : "(not set)";
                default: return "?";
            }
        }

        /// <summary>
        /// The patch applied to a copy of the current (or fresh) standards; <paramref name="changes"/> gets
        /// one "key: before -> after" line per touched key. UpdatedUtc always set.
        /// </summary>
        public static ProjectStandardsDto Merge(ProjectStandardsDto current, StandardsPatch patch, out List<string> changes)
        {
            // before and after are two separate copies made from the same JSON. Changing after
            // leaves current and before untouched, so every line shows the old value.
            string json = JsonSerializer.Serialize(current ?? new ProjectStandardsDto(), Options);
            ProjectStandardsDto before = JsonSerializer.Deserialize<ProjectStandardsDto>(json, Options);
            ProjectStandardsDto after = JsonSerializer.Deserialize<ProjectStandardsDto>(json, Options);
            changes = new List<string>();
            // Changes are applied in the order the keys appeared. Each line compares with the
            // value before the whole patch, not with the previous step.
            foreach ((string key, Action<ProjectStandardsDto> apply) in patch.Changes)
            {
                apply(after);
                changes.Add(key + ": " + Describe(before, key) + " -> " + Describe(after, key));
            }
            // The check runs on the merged result before UpdatedUtc is stamped. A refused merge
            // throws, and the caller has nothing to write.
            RequireConsistent(after);
            after.UpdatedUtc = DateTime.UtcNow;
            return after;
        }

        /// <summary>
        /// An executionClass is recorded only with executionStandard en1090-2. Checked on the merged
        /// result, so a set can adjust the pair in one call too.
        /// </summary>
        internal static void RequireConsistent(ProjectStandardsDto d)
        {
            if (!string.IsNullOrWhiteSpace(d.ExecutionClass) && d.ExecutionStandard != "en1090-2")
            {
                throw new ArgumentException("standards refused: executionClass " + d.ExecutionClass + " is recorded only with executionStandard en1090-2"
                    + " (the standard would be " + (string.IsNullOrWhiteSpace(d.ExecutionStandard) ? "not set" : d.ExecutionStandard) + "). Set executionStandard en1090-2 in the same call, or remove executionClass (null).");
            }
        }

        /// <summary>The file's fingerprint, for the unchanged check of <see cref="SaveIfUnchanged"/>.</summary>
        public static string Fingerprint(string path)
        {
            return ConnectionLibraryEdit.Fingerprint(path);
        }

        /// <summary>
        /// Write the standards file under the local file lock when it is unchanged since
        /// <paramref name="fingerprintRead"/> (atomic replace) and read it back. Returns the file as
        /// written; errors name path and reason.
        /// </summary>
        public static ProjectStandardsDto SaveIfUnchanged(string path, ProjectStandardsDto standards, string fingerprintRead)
        {
            return LocalFileLock.Run(path, () => SaveIfUnchangedLocked(path, standards, fingerprintRead), 10000);
        }

        private static ProjectStandardsDto SaveIfUnchangedLocked(string path, ProjectStandardsDto standards, string fingerprintRead)
        {
            // The fingerprint is compared under the local lock. A file changed since it was read,
            // or created or deleted since then, stops the write before any temp file is made.
            if (!string.Equals(Fingerprint(path), fingerprintRead, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The project standards file " + path + " changed on disk while the change was prepared (another call?). Nothing was written; run it again.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string json = JsonSerializer.Serialize(standards, Options);
            // The data is written to a unique temp file first, then swapped in, so a reader never
            // sees a half-written standards file.
            string temp = LocalFileLock.UniqueTempPath(path);
            try
            {
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Replace only works when the target exists, so a first save moves the
                    // temp file into place instead.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                // The temp file is removed after a failed replace or move. After a success it no
                // longer exists, so nothing is deleted.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            ProjectStandardsDto saved = Load(path);
            if (saved == null)
            {
                throw new InvalidOperationException("The project standards file " + path + " could not be read back after writing.");
            }
            // Read-back succeeds only when the file serializes back to the exact text written. Any
            // difference, including one from a case-insensitive name or a dropped field, is an
            // error, not a silent success.
            if (!string.Equals(JsonSerializer.Serialize(saved, Options), json, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The project standards file " + path + " was written but does not read back as written.");
            }
            return saved;
        }

        #region Sharing - project-scoped write under the sharing claims and mirror

        /// <summary>
        /// Write the project standards into the SHARED folder under the claim of <see cref="SharedWhat"/>:
        /// the ownership rule (a foreign owner writes nothing), then the revision check
        /// (<paramref name="baseRevision"/> is the revision the agent submitted against), then the
        /// merge computed UNDER the claim over whatever is on disk with the author and revision
        /// stamped by this server, then one atomic write and the same read-back-must-match the
        /// local-folder save does. A mirror sync is requested afterwards in every case.
        /// </summary>
        /// <param name="path">The local path inside the shared project folder.</param>
        /// <param name="patch">The validated set.</param>
        /// <param name="baseRevision">The revision the edit was submitted against.</param>
        /// <param name="finish">Called with the merged standards before they are stamped and written.</param>
        /// <param name="changes">The merge's "key: x -> y" lines.</param>
        /// <exception cref="SharedWriteRefusedException">Not the owner, or the revision moved.</exception>
        public static ProjectStandardsDto SaveShared(string path, StandardsPatch patch, int? baseRevision, Action<ProjectStandardsDto> finish, List<string> changes)
        {
            try
            {
                return SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), SharedWhat, () =>
                {
                    // The current file is loaded inside the claim, so the owner and revision
                    // checks and the merge all see the same on-disk state as the write.
                    ProjectStandardsDto current = Load(path);
                    RequireOwner(current);
                    CheckRevision(baseRevision, current);
                    ProjectStandardsDto standards = Merge(current, patch, out List<string> merged);
                    // finish runs before Stamp, so owner, author, revision and time are always set
                    // by this server and finish cannot override them.
                    finish(standards);
                    Stamp(standards, current);
                    string json = JsonSerializer.Serialize(standards, Options);
                    SharedWrite.WriteFileAtomic(path, json);
                    ProjectStandardsDto saved = Load(path);
                    if (saved == null)
                    {
                        throw new InvalidOperationException("The project standards file " + path + " could not be read back after writing.");
                    }
                    if (!string.Equals(JsonSerializer.Serialize(saved, Options), json, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("The project standards file " + path + " was written but does not read back as written.");
                    }
                    // The change lines are only added after a verified write. A refusal or a
                    // failed read-back leaves the caller's list untouched.
                    changes.AddRange(merged);
                    return saved;
                });
            }
            finally
            {
                // The mirror sync is requested in the finally block, so it also runs after a
                // refused or failed write.
                SharedMirror.RequestSync();
            }
        }

        /// <summary>Delete the project standards from the shared folder under the claim of <see cref="SharedWhat"/>.
        /// Refusals as in <see cref="SaveShared"/>; returns false when the file is already gone under the claim.</summary>
        public static bool DeleteShared(string path, int? baseRevision)
        {
            try
            {
                return SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), SharedWhat, () =>
                {
                    ProjectStandardsDto current = Load(path);
                    if (current == null)
                    {
                        // A file that is already gone inside the claim returns false before any
                        // owner or revision check.
                        return false;
                    }
                    RequireOwner(current);
                    CheckRevision(baseRevision, current);
                    return Delete(path);
                });
            }
            finally
            {
                SharedMirror.RequestSync();
            }
        }

        /// <summary>
        /// Publish the local standards into the shared folder, stamped with this account as owner.
        /// No-op when there is nothing local to copy or the shared file already exists; runs under
        /// the claim of <see cref="SharedWhat"/>.
        /// </summary>
        public static bool CopyUp(string localPath, string sharedPath)
        {
            // This check before the claim is only a shortcut. The same existence test is repeated
            // inside the claim, so two publishers cannot both write.
            if (!File.Exists(localPath) || File.Exists(sharedPath))
            {
                return false;
            }
            return SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(sharedPath), SharedWhat, () =>
            {
                ProjectStandardsDto standards = File.Exists(sharedPath) ? null : Load(localPath);
                if (standards == null)
                {
                    return false;
                }
                // Stamping against null starts the shared revision at 1 and records this account's
                // ownership, whatever the local file held.
                Stamp(standards, null);
                SharedWrite.WriteFileAtomic(sharedPath, JsonSerializer.Serialize(standards, Options));
                return true;
            });
        }

        /// <summary>The "owned by ..., revision n" text for a reply ("" when neither is recorded).</summary>
        public static string Owned(ProjectStandardsDto standards)
        {
            // A reply names an owner or revision only when one of them is stored. A project that
            // was never shared gives an empty text.
            if (standards == null || (standards.Owner == null && standards.Revision == null))
            {
                return string.Empty;
            }
            string owner = SharedOwnership.EffectiveOwner(standards.Owner, standards.Author);
            string who = owner == null ? "unowned" : "owned by " + SharingIdentity.Describe(owner, standards.OwnerName);
            return who + (standards.Revision.HasValue ? ", revision " + standards.Revision.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
        }

        internal static string NotOwnerText(string ownerAccount, string ownerName)
        {
            string display = string.IsNullOrWhiteSpace(ownerName) ? SharingIdentity.UserOf(ownerAccount) : ownerName.Trim();
            return "The project standards of this shared project are owned by " + SharingIdentity.Describe(ownerAccount, ownerName) + "; only the owner changes them. Ask " + display + " to change them.";
        }

        private static void RequireOwner(ProjectStandardsDto current)
        {
            // A missing file has no owner, so anyone may create it.
            if (current == null)
            {
                return;
            }
            string owner = SharedOwnership.EffectiveOwner(current.Owner, current.Author);
            if (!SharedOwnership.CanWrite(owner))
            {
                throw new SharedWriteRefusedException(SharedRefusal.NotOwner, NotOwnerText(owner, current.OwnerName));
            }
        }

        private static void CheckRevision(int? baseRevision, ProjectStandardsDto current)
        {
            // A missing file counts as revision 0. The owner's display name is only passed on when
            // the last author is the owner, compared case-insensitively.
            SharedWrite.CheckRevision(SharedWhat, baseRevision, null, current?.Revision ?? 0, null, current?.Author,
                current != null && string.Equals(current.Author, current.Owner, StringComparison.OrdinalIgnoreCase) ? current.OwnerName : null,
                current?.UpdatedUtc);
        }

        private static void Stamp(ProjectStandardsDto standards, ProjectStandardsDto current)
        {
            SharedOwner owner = SharedOwnership.ForWrite(current == null ? null : new SharedOwner { Owner = SharedOwnership.EffectiveOwner(current.Owner, current.Author), OwnerName = current.OwnerName });
            standards.Owner = owner.Owner;
            standards.OwnerName = owner.OwnerName;
            standards.Author = owner.Author;
            // Every shared write raises the revision by one over the stored value. The first write
            // of a new file gets revision 1.
            standards.Revision = (current?.Revision ?? 0) + 1;
            standards.UpdatedUtc = DateTime.UtcNow;
        }

        #endregion

        /// <summary>Delete the standards file (reset); false when there was nothing to remove. Post-delete
        /// absence is verified so no "removed" lie survives an undeletable file.</summary>
        public static bool Delete(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            // File.Delete can return without error while the file is still there, so absence is
            // checked again before true is reported.
            if (File.Exists(path))
            {
                throw new InvalidOperationException("The project standards file " + path + " could not be deleted.");
            }
            return true;
        }
    }
}
