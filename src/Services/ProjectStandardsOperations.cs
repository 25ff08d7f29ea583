using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Tools;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A bolt standard resolved from the project standards.
    /// Value is what every builder parses, Note is what the reply tells
    /// the engineer (null when the caller passed it explicitly).
    /// </summary>
    public sealed record ResolvedBoltStandard(string Value, string Note);

    /// <summary>
    /// The project standards location: either the model's own local one
    /// or the firm-shared tree when the project is shared.
    ///
    /// ReadPath is the winning standards file (falling back to the last
    /// copy this PC saw when a shared tree is offline). Path is where the
    /// standards are written. Offline marks a shared resolution that is
    /// read-only because the folder is unreachable.
    /// </summary>
    internal sealed record StandardsLocation(string ModelName, string Path, string ReadPath, bool Shared, bool Offline, string ProjectKey, string Note);

    /// <summary>
    /// Reads, sets and clears a project's detailing standards in the model's own folder or the
    /// firm-shared folder, and resolves bolt standard and tolerance for builders without ever
    /// saving a standard itself.
    /// </summary>
    public static class ProjectStandardsOperations
    {
        /// <summary>
        /// Returns ReadPath, not Path, so reads made while the shared folder is offline come from
        /// the mirror or the local copy instead of the unreachable folder.
        /// </summary>
        private static string FilePath(Model model, ConnectionLibrarySettings settings, out string modelName)
        {
            var location = Locate(model, settings);
            modelName = location.ModelName;
            return location.ReadPath;
        }

        internal static StandardsLocation Locate(Model model, ConnectionLibrarySettings settings)
        {
            var resolution = ProjectScopeOperations.Resolve(model, settings);
            return LocateIn(resolution.Folders, resolution.Note);
        }

        /// <summary>
        /// Order of fallback for a shared project: the shared file when reachable, else this PC's
        /// mirror of it, else the model's local file. Path stays the shared file in every shared
        /// case, so writes never land in the mirror or the local copy.
        /// </summary>
        internal static StandardsLocation LocateIn(ProjectFolders folders, string note)
        {
            var localDisk = ProjectStandards.PathIn(folders.LocalFolder);
            if (!folders.IsShared)
            {
                // Only in the unshared case is the sharing note added, since it explains why the
                // project is not treated as shared.
                return new StandardsLocation(folders.ModelName, localDisk, localDisk, Shared: false, Offline: false, ProjectKey: null, Note: Join(note, folders.Shared.Note));
            }

            var diskPath = ProjectStandards.PathIn(folders.Shared.Folder);
            var root = SharedMirror.ReadRoot(folders.Shared.Folder, null);
            if (!root.Offline)
            {
                return new StandardsLocation(folders.ModelName, diskPath, diskPath, Shared: true, Offline: false, folders.Shared.Key, note);
            }

            var mirrorPath = ProjectStandards.PathIn(root.Folder);
            // The mirror is only used when it already holds a standards file; an empty mirror
            // would read as "no standards" and hide the model's local ones.
            if (File.Exists(mirrorPath))
            {
                return new StandardsLocation(folders.ModelName, diskPath, mirrorPath, Shared: true, Offline: true, folders.Shared.Key, Join(note, root.OfflineNote));
            }

            return new StandardsLocation(
                folders.ModelName, diskPath, localDisk, Shared: true, Offline: true, folders.Shared.Key,
                Join(note, "The shared folder is offline and this PC has no copy of this project's standards; using this model's local copy."));
        }

        /// <summary>
        /// Null-tolerant join: either side may be null, and two notes are separated by one space.
        /// </summary>
        private static string Join(string a, string b)
        {
            if (a is null) { return b; }
            return b is null ? a : a + " " + b;
        }

        private static string Display(string modelName) => string.IsNullOrWhiteSpace(modelName) ? "(unnamed)" : modelName;

        internal static ProjectStandardsResultDto Run(
            Model model, ConnectionLibrarySettings settings, string action, StandardsPatch patch, int? baseRevision = null)
        {
            // The finish step runs after the patch is merged and before the save, so a bad bolt
            // standard aborts the save instead of being written.
            var result = RunAt(
                Locate(model, settings), action, patch, baseRevision,
                standards =>
                {
                    // a bolt standard this patch changes must exist in the bolt catalogue.
                    if (!string.IsNullOrWhiteSpace(standards.BoltStandard))
                    {
                        // Only a patch that touches boltStandard is checked against the catalogue;
                        // a stored value that no longer matches the catalogue does not block
                        // saving other fields.
                        if (patch.Changes.Any(c => c.Item1 == "boltStandard"))
                        {
                            standards.BoltStandard = BoltCatalogCheck.Require(standards.BoltStandard, size: null, what: "boltStandard");
                        }
                    }
                });
            // The model is only read for an execution-standard hint on get, never on set or clear.
            return action == "get" ? WithExecutionSuggestion(model, result) : result;
        }

        // when no execution standard is set, the reply carries a hint read from the
        // model; the engineer decides and records the choice with action=set.
        private static ProjectStandardsResultDto WithExecutionSuggestion(Model model, ProjectStandardsResultDto result)
        {
            // A set execution standard needs no hint, so the model is not read.
            if (!string.IsNullOrWhiteSpace(result.Standards?.ExecutionStandard))
            {
                return result;
            }

            // A remembered answer to the question means the model is not read at all; the reply
            // says so and repeats that answer.
            var remembered = ExecutionStandardQuestion.RememberedNotNow(null);
            if (remembered is not null)
            {
                return result with { Message = result.Message + " executionStandard is not set; the model was not read for a suggestion. " + remembered };
            }

            try
            {
                var (evidence, extra) = ExecutionStandardEvidence.Read(model);
                var suggestion = ExecutionStandardDetector.Detect(evidence);
                if (extra is not null)
                {
                    suggestion = suggestion with { Evidence = suggestion.Evidence.Append(extra).ToList() };
                }

                var hint = suggestion.Suggestion is null
                    ? " executionStandard is not set; the model gives no clear hint (see executionStandardSuggested)."
                    : " executionStandard is not set; the model suggests " + suggestion.Suggestion + " (" + suggestion.Confidence + " confidence). It is only a hint: the engineer decides, and action=set records the choice.";
                // MessageBeforeSuggestion keeps the message without the hint so the hint can be
                // told apart from the standards message.
                return result with { Message = result.Message + hint, ExecutionStandardSuggested = suggestion, MessageBeforeSuggestion = result.Message };
            }
            catch (Exception)
            {
                return result;
            }
        }

        internal static ProjectStandardsResultDto RunAt(
            StandardsLocation location, string action, StandardsPatch patch, int? baseRevision, Action<ProjectStandardsDto> finish)
        {
            var modelName = Display(location.ModelName);
            // The location note, when present, leads every reply and is followed by one space.
            var note = location.Note is null ? string.Empty : location.Note + " ";
            var scope = location.Shared ? "shared project " + location.ProjectKey : "model " + modelName;

            switch (action)
            {
                case "get":
                    {
                        var stored = ProjectStandards.Load(location.ReadPath);
                        // The company defaults only fill fields the project leaves empty;
                        // fromCompany lists the fields they supplied.
                        var merged = ProjectStandards.WithCompanyDefaults(stored, out var fromCompany);
                        var owned = ProjectStandards.Owned(stored);
                        var sourceNote = fromCompany.Count != 0
                            ? " " + string.Join(", ", fromCompany) + " come from the company standards of " + CompanyPack.EditionWords
                              + " (read-only defaults; action=set gives this project its own value, which then wins)."
                            : string.Empty;

                        // Neither project nor company standards exist, so the reply carries no
                        // standards.
                        if (merged is null)
                        {
                            return new ProjectStandardsResultDto(
                                action, true, modelName, location.Path, Exists: false, null, Array.Empty<string>(),
                                note + "No standards set for " + scope + "; set them with action=set (e.g. standards {boltStandard, boltSize, notes}).",
                                location.ProjectKey);
                        }

                        // No project file but company defaults exist: file is false and the reply
                        // shows the company standards.
                        if (stored is null)
                        {
                            return new ProjectStandardsResultDto(
                                action, true, modelName, location.Path, Exists: false, merged, Array.Empty<string>(),
                                note + "No project standards set for " + scope + "; the company standards apply." + sourceNote + " Apply the notes as written; the builders use boltStandard when theirs is omitted.",
                                location.ProjectKey)
                            { FromCompany = fromCompany };
                        }

                        var how = owned.Length == 0 ? string.Empty : " (" + owned + ")";
                        return new ProjectStandardsResultDto(
                            action, true, modelName, location.Path, Exists: true, merged, Array.Empty<string>(),
                            note + "Project standards for " + scope + how + "." + sourceNote + " Apply the notes as written; the builders use boltStandard when theirs is omitted.",
                            location.ProjectKey)
                        { FromCompany = fromCompany.Count != 0 ? fromCompany : null };
                    }

                case "set":
                    {
                        // a shared project is edited through the shared folder, so
                        // every model on the project uses the same standards.
                        if (location.Shared)
                        {
                            // Offline is checked before any write so a shared edit never goes to
                            // the mirror or a local copy.
                            RequireWritable(location);
                            var selfOnly = new List<string>();
                            // The shared save takes baseRevision and fills selfOnly with the
                            // changes it made; the reply reports its count.
                            var savedShared = ProjectStandards.SaveShared(
                                location.Path, patch, baseRevision,
                                finish,
                                selfOnly);
                            return new ProjectStandardsResultDto(
                                action, true, modelName, location.Path, Exists: true, savedShared, selfOnly,
                                note + $"Saved and read back from disk: project standards for {scope} ({selfOnly.Count} change(s), {ProjectStandards.Owned(savedShared)}). Everyone working on this project uses them.",
                                location.ProjectKey);
                        }
                        // The fingerprint is taken before loading so a write between this read and
                        // the save is detected.
                        var fingerprint = ProjectStandards.Fingerprint(location.Path);
                        var before = ProjectStandards.Load(location.Path);
                        var merged = ProjectStandards.Merge(before, patch, out var changes);
                        finish(merged);
                        // the save is checked against the fingerprint taken before the
                        // merge, so a change written in the meantime is not overwritten.
                        var saved = ProjectStandards.SaveIfUnchanged(location.Path, merged, fingerprint);
                        return new ProjectStandardsResultDto(
                            action, true, modelName, location.Path, Exists: true, saved, changes,
                            note + $"Saved and read back from disk: project standards for model {modelName} ({changes.Count} change(s)).",
                            null);
                    }

                case "clear":
                    {
                        // Clearing never touches the company standards; the reply says when they
                        // still apply as defaults.
                        bool removed;
                        if (location.Shared)
                        {
                            RequireWritable(location);
                            removed = ProjectStandards.DeleteShared(location.Path, baseRevision);
                        }
                        else
                        {
                            removed = ProjectStandards.Delete(location.Path);
                        }
                        var company = ProjectStandards.LoadCompany();
                        var who = company is null ? string.Empty : " The company standards of " + CompanyPack.EditionWords + " still apply as defaults (they are read-only).";
                        return new ProjectStandardsResultDto(
                            action, true, modelName, location.Path, Exists: false, null, Array.Empty<string>(),
                            note + (removed ? "Cleared the project standards for " + scope + "." : "There were no project standards for " + scope + "; nothing to clear.") + who,
                            location.ProjectKey);
                    }

                default:
                    throw new ModelEditValidationException("action must be get, set or clear.");
            }
        }

        private static void RequireWritable(StandardsLocation location)
        {
            // An offline resolution made earlier is refused before probing the folder again.
            if (location.Offline)
            {
                throw new SharedWriteRefusedException(SharedRefusal.Offline, "The shared folder is offline; the project standards cannot be changed until it is reachable again.");
            }

            // Reprobes the configured shared root, since it may have gone offline after the
            // location was resolved.
            var root = SharingSettings.Current.Folder;
            if (root is not null && !SharedFolderProbe.IsReachable(root))
            {
                throw new SharedWriteRefusedException(SharedRefusal.Offline, "The shared folder is offline; the project standards cannot be changed until it is reachable again.");
            }
        }

        /// <summary>
        /// Resolves the bolt standard for a builder: the explicit value when
        /// one is given, otherwise the project standards (with the company
        /// defaults), otherwise the answer the user gave when asked; when none
        /// exists the bolt standard is missing and the call throws. Nothing is
        /// saved as a project standard here: the engineer saves a standard
        /// explicitly with obdedor_project_standards set.
        /// </summary>
        public static ResolvedBoltStandard ResolveBoltStandard(
            Model model, ConnectionLibrarySettings settings, string? given, string what = "boltStandard")
        {
            // An explicit value wins but is still checked against the bolt catalogue, and returns
            // no note because the caller chose it.
            if (!string.IsNullOrWhiteSpace(given))
            {
                return new ResolvedBoltStandard(BoltCatalogCheck.Require(given!.Trim(), size: null, what: what), null);
            }

            var standards = ProjectStandards.LoadWithCompany(FilePath(model, settings, out _), out var fromCompany);

            // The user's earlier answer is used only when the project and company standards give
            // no bolt standard.
            if (string.IsNullOrWhiteSpace(standards?.BoltStandard))
            {
                var asked = AskedBoltStandard.Value;
                if (asked is not null && !string.IsNullOrWhiteSpace(asked))
                {
                    var answer = BoltCatalogCheck.Require(asked!.Trim(), size: null, what: "The bolt standard chosen by the user (for " + what + ")");
                    return new ResolvedBoltStandard(answer, what + " '" + answer + "' chosen by the user when asked (none was given and the project standards have none; set it once with obdedor_project_standards to skip the question)");
                }
                // designing without a bolt standard is refused, and the refusal
                // carries the catalogue's (grade, size) options so the caller
                // sets a standard from it instead of guessing.
                throw new BoltStandardMissingException(
                    what + " is required: give it, or set it once with obdedor_project_standards (action=set, standards {boltStandard: ...}).",
                    what, CatalogOptions());
            }

            // The stored value is trimmed and checked against the catalogue on every use, since
            // the catalogue may have changed since it was saved.
            var raw = standards!.BoltStandard!.Trim();
            // The source named in the reply and in a catalogue error follows where the value came
            // from: company defaults or project file.
            var source = fromCompany.Contains("boltStandard") ? "the company standards of " + CompanyPack.EditionWords : "the project standards";
            var checkedValue = BoltCatalogCheck.Require(raw, size: null, what: "The boltStandard of " + source + " (used for " + what + ")");
            return new ResolvedBoltStandard(checkedValue, $"boltStandard '{checkedValue}' taken from {source}");
        }

        /// <summary>
        /// The model's governing standards (its project standards with the
        /// company defaults filled in), read without the catalogue check a
        /// builder's resolve does.
        /// </summary>
        public static TeklaMcpServer.Models.ProjectStandardsDto? LoadFor(Model model, ConnectionLibrarySettings settings)
        {
            return ProjectStandards.LoadWithCompany(FilePath(model, settings, out _), out _);
        }

        // the catalogue's bolts grouped by grade with the sizes each one exists in,
        // so a refusal can hand back a real (grade, size) pair. Empty when the
        // catalogues were not readable.
        private static IReadOnlyList<BoltStandardOption> CatalogOptions()
        {
            // Rows are null when the catalogues were unreadable; the refusal then carries an empty
            // option list.
            var (rows, _) = BoltCatalogCheck.Read();
            if (rows is null)
            {
                return new List<BoltStandardOption>();
            }

            // Grades are sorted case-insensitively, and each grade's sizes are deduplicated and
            // sorted ascending.
            return rows.Values
                .OrderBy(entry => entry.Item1, StringComparer.OrdinalIgnoreCase)
                .Select(entry => new BoltStandardOption(
                    entry.Item1,
                    entry.Item2
                        .Distinct()
                        .OrderBy(size => size)
                        .ToList()))
                .ToList();
        }

        /// <summary>
        /// The project's hole-clearance standard (boltTolerance). A bolt-aware tool
        /// given no tolerance of its own takes this one, so a fastener is treated alike across
        /// every model of the project. Nothing is invented: where the project standards
        /// do not carry one it stays unset and the tool keeps its own behaviour.
        /// </summary>
        public static (double? Tolerance, string? Note) ResolveBoltTolerance(Model model, ConnectionLibrarySettings settings, double? given, string what = "tolerance")
        {
            // A given tolerance, zero included, wins and is returned without a note.
            if (given.HasValue)
            {
                return (given, null);
            }

            var tolerance = ProjectStandards.LoadWithCompany(FilePath(model, settings, out _), out var fromCompany)?.BoltTolerance;
            var source = fromCompany.Contains("boltTolerance") ? "the company standards' boltTolerance" : "the project standards' boltTolerance";
            if (tolerance.HasValue)
            {
                // The note is invariant-formatted with up to two decimals, so a tolerance of 2
                // reads "2 mm (hole = bolt + 2)" and 1.5 reads "1.5 mm (hole = bolt + 1.5)".
                return (tolerance, FormattableString.Invariant($"{what} {tolerance:0.##} mm (hole = bolt + {tolerance:0.##}) taken from {source}"));
            }
            // No tolerance anywhere leaves it unset, so the tool keeps its own default.
            return (null, null);
        }

        public static BoltOptionsDto? WithBoltTolerance(Model model, ConnectionLibrarySettings settings, BoltOptionsDto? options, List<string> notes, string what = "boltOptions.tolerance")
        {
            var (tolerance, note) = ResolveBoltTolerance(model, settings, options?.Tolerance, what);
            // A null note means the tolerance was given or none was found, so the options go back
            // unchanged and no note is added.
            if (note is null)
            {
                return options;
            }

            notes.Add(note);
            // Options that are null become an all-null BoltOptionsDto carrying only the resolved
            // tolerance.
            return (options ?? new BoltOptionsDto(null, null, null, null, null, null, null, null, null))
                with { Tolerance = tolerance };
        }

        /// <summary>
        /// Puts a project-standard note ahead of a result's checks.
        /// </summary>
        public static IReadOnlyList<string> WithNote(IReadOnlyList<string> checks, string note) =>
            note is null ? checks : (checks ?? Array.Empty<string>()).Prepend(note).ToList();
    }
}
