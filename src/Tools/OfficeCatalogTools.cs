/*
 * Exposes one MCP tool that manages a shared catalog of materials, shapes, profiles and bolt
 * standards, kept in library folders with revisions, and copies entries into the open Tekla model.
 * The public method wraps the work in a confirmation-question runner and an output runner.
 * OfficeCatalogInvoke then checks the action, refuses parameters that belong to other actions,
 * normalizes kind and scope, and dispatches to one handler per action. Library reads and writes go
 * through OfficeCatalogStore and OfficeCatalogService on the settings' folders, while ensure and
 * capture reach the open model through TeklaModelService. Deleting an entry, adding entries to a
 * model and recording captured materials need confirm=true or an earlier user confirmation that
 * covers the same kind and count; without either they raise ConfirmRequiredException before
 * anything changes.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The office catalog through one tool (tekla://knowledge/office-catalog):
/// <c>obdedor_office_catalog</c> handles every office-catalog action.
/// </summary>
[McpServerToolType]
public sealed class OfficeCatalogTools
{
    /// <summary>
    /// The accepted action words, compared after trimming and lowercasing; the refusal message
    /// lists them in this order. Export is the default arm of the dispatch switch, so a new word
    /// added here without its own switch arm would run Export.
    /// </summary>
    private static readonly string[] Actions =
    [
        "list", "get", "add", "update", "duplicate", "remove", "revisions", "diff", "restore",
        "ensure", "capture", "export",
    ];

    /// <summary>
    /// The name registered with MCP, also used as the label in log lines and in the model-service
    /// call names.
    /// </summary>
    public const string ToolName = "obdedor_office_catalog";
    /// <summary>
    /// Confirmation kinds matched by ConfirmedByUser.Covers and raised with
    /// ConfirmRequiredException: ensure pairs its kind with the number of missing entries, capture
    /// with the number of captured materials and remove with a count of 1.
    /// </summary>
    public const string EnsureKind = "officeCatalogEnsure";
    public const string CaptureKind = "officeCatalogCapture";
    public const string RemoveKind = "removeOfficeCatalogEntry";

    /// <summary>
    /// Supplies the library folders, the scope list, the approval switch and the Tekla root; most
    /// handlers call CheckedFolder on it before touching a folder.
    /// </summary>
    private readonly OfficeCatalogSettings _settings;
    private readonly TeklaModelService _modelService;
    /// <summary>
    /// Handed to ConfirmQuestion.Run, which turns a ConfirmRequiredException into a question for
    /// the user.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly ILogger<OfficeCatalogTools> _logger;

    public OfficeCatalogTools(OfficeCatalogSettings settings, TeklaModelService modelService,
        UserQuestions questions, ILogger<OfficeCatalogTools> logger)
    {
        _settings = settings;
        _modelService = modelService;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// The flags describe the tool as a whole, set by its strongest actions: remove deletes library
    /// entries and ensure writes into the model, so the tool is marked destructive, non-idempotent
    /// and open-world, although list, get, revisions and diff only read.
    /// </summary>
    [McpServerTool(Name = ToolName, ReadOnly = false, Destructive = true,
        Idempotent = false, OpenWorld = true)]
    [ToolSearchTerms("office material catalog, shared catalog of materials shapes profiles bolt standards, add a material to every model, custom material lost after restart, approve an office material, timber grade, gasket rubber material, capture hand-made materials, export catalog for the firm folder, catalog entry revisions, ensure the office catalog in this model")]
    [Description("Manages the office catalog: materials, shapes and profiles kept in a library (scope office: shared, approved automatically unless approvals.autoApprove is off, then by the user in the monitor; user: personal) with revisions, added to models that lack them. action: list, get, add (kind, name, item, source; writes the library only), update (a new revision), duplicate, remove, revisions, diff, restore, ensure (adds the approved and personal entries the open model lacks; a dry run unless dryRun=false), capture (materials made by hand in the open model; save=true records them; only when the user asks), export (a folder of Tekla files for the firm folder). Bolt standards are read only: they come from the Tekla environment and MibeTia does not create them. Details: tekla://knowledge/office-catalog.")]
    public OfficeCatalogResultDto OfficeCatalog(
        [Description("The action (see above).")] string? action,
        [Description("materials, shapes or profiles (boltStandards: list and get only).")] string? kind = null,
        [Description("The entry name.")] string? name = null,
        [Description("office, user or company (read-only) (add: user).")] string? scope = null,
        [Description("add, update: the properties (see the topic; designCode is the Tekla design code number, 0 = none).")] JsonElement? item = null,
        [Description("add, update: where the values come from.")] string? source = null,
        [Description("duplicate: the new name.")] string? newName = null,
        [Description("duplicate: the target scope.")] string? toScope = null,
        [Description("diff (from), restore.")] int? revision = null,
        [Description("diff: to (default current).")] int? toRevision = null,
        [Description("list: only this owner (me, account or name). update: hand the entry to this account.")] string? owner = null,
        [Description("update, restore: refuse if the entry is no longer at this revision.")] int? baseRevision = null,
        [Description("capture: record what it finds.")] bool? save = null,
        [Description("export: an absolute folder.")] string? output = null,
        [Description("add, ensure: plan only.")] bool? dryRun = null,
        [Description("remove, ensure, capture save.")] bool confirm = false) =>
        // Only remove, ensure and capture accept confirm; elsewhere it is refused before
        // anything writes or is recorded.
        ConfirmQuestion.Run(_questions, _logger, ToolName, () =>
            OutputToolRunner.Run(_logger, ToolName, () => OfficeCatalogInvoke(
        action, kind, name, scope, item, source, newName, toScope, revision, toRevision,
        owner, baseRevision, save, output, dryRun, confirm)));

    /// <summary>
    /// The order of steps matters: the action check, the cross-parameter refusal, kind and scope
    /// normalization and the bolt-standard refusal all throw ArgumentException before any handler
    /// runs, so a bad call writes nothing. Only after dispatch is the offline note added to the
    /// result.
    /// </summary>
    private OfficeCatalogResultDto OfficeCatalogInvoke(
        string? action, string? kind, string? name, string? scope, JsonElement? item,
        string? source, string? newName, string? toScope, int? revision, int? toRevision,
        string? owner, int? baseRevision, bool? save, string? output, bool? dryRun,
        bool confirm)
    {
        // A null action becomes an empty string and fails the check, while the message still
        // quotes the raw value; for example " Ensure " becomes "ensure" and passes.
        string a = (action ?? string.Empty).Trim().ToLowerInvariant();
        if (!Actions.Contains(a))
        {
            throw new ArgumentException(
                $"action must be one of {string.Join(", ", Actions)} (got '{action}'). Nothing was changed.");
        }

        // Cross-action refusal: fields that do not belong to the action
        // (confirm=true on add, baseRevision on an add, dryRun on remove) used to be
        // silently ignored, so a caller left thinking they had acted. They fail attributed
        // to the action named, and remove keeps its distinctive confirm=false refusal.
        string? redundant = ModelOutputTools.RefuseOtherKinds(
            [
                ("kind", kind is not null, ["list", "get", "add", "update", "duplicate",
                    "remove", "revisions", "diff", "restore", "ensure"]),
                ("name", name is not null, ["get", "add", "update", "duplicate", "remove",
                    "revisions", "diff", "restore", "ensure"]),
                ("scope", scope is not null, ["list", "get", "add", "update", "duplicate",
                    "remove", "revisions", "diff", "restore", "capture"]),
                ("item", item is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined },
                    ["add", "update"]),
                ("source", source is not null, ["add", "update"]),
                ("newName", newName is not null, ["duplicate"]),
                ("toScope", toScope is not null, ["duplicate"]),
                ("revision", revision is not null, ["diff", "restore"]),
                ("toRevision", toRevision is not null, ["diff"]),
                ("owner", owner is not null, ["list", "update"]),
                ("baseRevision", baseRevision is not null, ["update", "restore"]),
                ("save", save is not null, ["capture"]),
                ("output", output is not null, ["export"]),
                ("dryRun", dryRun is not null, ["add", "ensure"]),
                ("confirm", confirm, ["remove", "ensure", "capture"]),
            ],
            a, action)?.Replace("kind=", "action=").Replace("Nothing was written.", "Nothing was changed.");
        // RefuseOtherKinds returns a message when a parameter is set for an action outside its
        // allowed list. Its wording is written for a kind parameter, so the replacements retarget
        // it to action. Example: action=add with confirm=true fails because confirm is allowed
        // only for remove, ensure and capture. An item that is JSON null or undefined does not
        // count as set.
        if (redundant is not null)
        {
            throw new ArgumentException(redundant);
        }

        // Kind is normalized to its canonical form; an unknown value fails with the full list. A
        // missing kind stays null, which list, ensure, capture and export accept; every handler
        // that goes through Find or RequireKind demands it.
        string? k = kind is not null
            ? OfficeCatalogKinds.Normalize(kind)
                ?? throw new ArgumentException($"kind must be {string.Join(", ", OfficeCatalogKinds.All)} (got '{kind}').")
            : null;
        // A null scope stays null, meaning every scope for list and Find, and the handler's own
        // default for add and capture.
        string? sc = NormalizeScope(scope, "scope");
        // Writing actions on bolt standards are refused by kind before any lookup. Remove is left
        // out of the list so an old bolt entry can still be deleted, and list, get, revisions and
        // diff still read them.
        if (k == "boltStandards"
            && a is "add" or "update" or "duplicate" or "restore" or "ensure")
        {
            throw new ArgumentException(
                BoltStandardWording.Refusal(name)
                + " Reading stays: action=list and action=get. Nothing was changed.");
        }

        // Defaults differ per action: add writes to the user scope and really writes unless dryRun
        // is set, ensure is a dry run unless dryRun=false, and capture only reports unless
        // save=true, recording into the user scope by default. Duplicate normalizes its toScope
        // separately so its error names toScope.
        OfficeCatalogResultDto result = a switch
        {
            "list" => List(k, sc, owner),
            "get" => Get(Find(k, name, sc)),
            "add" => Add(RequireKind(k), name, sc ?? "user", item, source, dryRun ?? false),
            "update" => Update(NotBoltStandard(Find(k, name, sc)), item, source, baseRevision, owner),
            "duplicate" => Duplicate(NotBoltStandard(Find(k, name, sc)), newName, NormalizeScope(toScope, "toScope")),
            "remove" => Remove(Find(k, name, sc), confirm),
            "revisions" => Revisions(Find(k, name, sc)),
            "diff" => Diff(Find(k, name, sc), revision, toRevision),
            "restore" => Restore(NotBoltStandard(Find(k, name, sc)), revision, baseRevision),
            "ensure" => Ensure(k, name, dryRun ?? true, confirm),
            "capture" => Capture(save ?? false, sc ?? "user", confirm),
            // export
            _ => Export(output),
        };

        // For these actions the note from OfficeCatalogService.OfflineNote, when it returns one
        // for these settings, is put ahead of any notes the handler already set.
        if (a is "list" or "get" or "revisions" or "diff" or "ensure" or "export"
            && OfficeCatalogService.OfflineNote(_settings) is { } offlineNote)
        {
            // The offline note leads the notes.
            result.Notes = [offlineNote, .. (result.Notes ?? [])];
        }

        return result;
    }

    /// <summary>
    /// Trims and lowercases, then accepts any scope in OfficeCatalogSettings.Scopes and also
    /// company; what names the parameter in the error, so duplicate can report toScope. Example: "
    /// Office " becomes "office"; null passes through as null.
    /// </summary>
    private static string? NormalizeScope(string? scope, string what)
    {
        if (scope is null) { return null; }

        string s = scope.Trim().ToLowerInvariant();
        return OfficeCatalogSettings.Scopes.Contains(s) || s == "company"
            ? s
            : throw new ArgumentException($"{what} must be office, user or company (got '{scope}').");
    }

    /// <summary>
    /// Used by actions that cannot work without a kind; the error lists every valid kind.
    /// </summary>
    private static string RequireKind(string? kind) => kind
        ?? throw new ArgumentException($"kind is required: {string.Join(", ", OfficeCatalogKinds.All)}.");

    /// <summary>
    /// Looks an entry up by kind and trimmed name, either in the one location of the given scope or
    /// in every configured location, and throws with each searched scope and its folder when
    /// nothing matches. Which location wins when several hold the name is decided by
    /// OfficeCatalogStore.Find.
    /// </summary>
    private OfficeCatalogEntry Find(string? kind, string? name, string? scope)
    {
        string k = RequireKind(kind);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("name is required (action=list shows the entries).");
        }

        // A given scope narrows the search to its single location; otherwise every location from
        // the settings is searched.
        List<OfficeCatalogLocation> locations = scope is not null
            ? [OfficeCatalogService.Location(_settings, scope)]
            : OfficeCatalogService.Locations(_settings);
        // Any folder this call will look in is checked, so a shadowing config entry lands here too.
        foreach (OfficeCatalogLocation location in locations) { _settings.CheckedFolder(location.Scope); }

        // The name is trimmed here only, so the error message still shows it as the caller wrote
        // it.
        OfficeCatalogEntry? entry = OfficeCatalogStore.Find(locations, k, name.Trim());
        return entry is not null
            ? entry
            : throw new ArgumentException(
                $"No {OfficeCatalogKinds.Singular(k)} named {name} in {string.Join(", ", locations.Select(l => $"{l.Scope} ({l.Folder})"))}. action=list shows the entries.");
    }

    /// <summary>
    /// An entry whose file failed to load keeps a null File and a LoadError; handlers that need its
    /// contents call this to stop with the folder and the load error.
    /// </summary>
    private static OfficeCatalogEntryFile Readable(OfficeCatalogEntry entry) => entry.File
        ?? throw new ArgumentException($"{entry.Folder} cannot be read ({entry.LoadError}); fix or remove it by hand.");

    /// <summary>
    /// Builds the fields shared by single-entry results: owner, approval description, revision,
    /// folder and content hash. The author check is left out when the file did not load, and
    /// withEntry=false drops the entry body for revisions and diff, which send rows or a diff
    /// instead.
    /// </summary>
    private OfficeCatalogResultDto Result(string action, OfficeCatalogEntry entry, string message,
        bool withEntry = true)
    {
        (string account, string? ownerName) = OfficeCatalogStore.OwnerOf(entry);
        return new()
        {
            Owner = account,
            OwnerName = ownerName,
            AuthorCheck = entry.File is null ? null
                : AuthorCheck.Word(OfficeCatalogApprovals.CheckOf(entry)),
            Action = action, Success = true, Message = message,
            Kind = entry.Kind, Name = entry.Name, Scope = entry.Scope,
            Revision = entry.File?.Revision,
            Approval = OfficeCatalogApprovals.Describe(entry, _settings.RequireApproval),
            Folder = entry.Folder, ContentHash = entry.ContentHash,
            Entry = withEntry ? entry.File : null,
        };
    }

    /// <summary>
    /// Names what the person covering the entry must (or must not) do about it: approval lives
    /// in the monitor's Office catalog tab, never behind a tool.
    /// </summary>
    private string ApprovalSentence(OfficeCatalogEntry entry)
    {
        // Pending and Changed always return a sentence. Approved returns one only when the saved
        // approval is marked automatic, and breaks to the empty string otherwise; any other state
        // also gives an empty string. Each sentence starts with a space because it is appended to
        // a message.
        switch (OfficeCatalogApprovals.State(entry, _settings.RequireApproval))
        {
            case OfficeCatalogApprovalState.Pending:
                return " It waits for the user's approval in the monitor (tab Office catalog) before any model gets it (revoked, or approvals.autoApprove is off); you cannot approve it.";
            case OfficeCatalogApprovalState.Approved:
                OfficeCatalogApproval? saved = OfficeCatalogApprovals.Get(entry);
                if (saved is not null && saved.Auto)
                {
                    return " It was approved automatically (approvals.autoApprove); the user can revoke it in the monitor (tab Office catalog).";
                }

                break;
            case OfficeCatalogApprovalState.Changed:
                return " This revision is not approved (an earlier one was): the user approves it in the monitor (tab Office catalog).";
        }

        return string.Empty;
    }

    /// <summary>
    /// Checks the folders of the requested scope or of every scope, then builds one row per
    /// matching entry and keeps the rows SharingIdentity.Matches accepts for the owner filter. The
    /// message splits the count by scope and office approval state.
    /// </summary>
    private OfficeCatalogResultDto List(string? kind, string? scope, string? owner)
    {
        IReadOnlyList<string> scopes = scope is not null ? [scope] : OfficeCatalogSettings.Scopes;
        foreach (string s in scopes) { _settings.CheckedFolder(s); }

        List<OfficeCatalogRowDto> rows = OfficeCatalogService.All(_settings, scope, kind)
            .Select(e => OfficeCatalogService.Row(e, _settings))
            .Where(r => SharingIdentity.Matches(r.Owner, r.OwnerName, owner))
            .ToList();
        // The user count in the message is derived rather than counted: with 10 rows, 4 office and
        // 1 company, user shows 10 - 4 - 1 = 5. Approved counts both "approved" and "approved
        // (auto)"; to approve counts "pending" and "changed (not approved)".
        List<OfficeCatalogRowDto> office = rows.Where(r => r.Scope == "office").ToList();
        int companyCount = rows.Count(r => r.Scope == "company");
        return new()
        {
            Action = "list", Success = true, Kind = kind, Scope = scope, Entries = rows,
            Message = $"{rows.Count} entr(ies){(string.IsNullOrWhiteSpace(owner) ? string.Empty : $" of owner {owner}")}: office {office.Count} ({office.Count(r => r.Approval is "approved" or "approved (auto)")} approved, {office.Count(r => r.Approval is "pending" or "changed (not approved)")} to approve), user {rows.Count - office.Count - companyCount}"
                + (companyCount == 0 ? string.Empty : $", company {companyCount} (read-only, no approval needed: they come with {CompanyPack.EditionWords})")
                + $". Office library {_settings.Folder}; personal {_settings.UserFolder}."
                + (_settings.RequireApproval ? string.Empty : " Approval is turned off (officeCatalog.requireApproval false): every office entry is used."),
        };
    }

    /// <summary>
    /// Throws first if the entry cannot be read, then adds the native file list, a capped native
    /// text, the revision rows and, for generated bolt standards, the size table; the bolt table's
    /// notes are discarded here with out _.
    /// </summary>
    private OfficeCatalogResultDto Get(OfficeCatalogEntry entry)
    {
        OfficeCatalogEntryFile f = Readable(entry);
        OfficeCatalogResultDto result = Result("get", entry,
            $"{OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name}, revision {f.Revision} in the {entry.Scope} catalog: "
            + OfficeCatalogService.Summary(entry.Kind, f.Properties, f.Files) + "." + ApprovalSentence(entry));
        result.Files = entry.NativeFiles();
        result.NativeText = NativeText(entry);
        result.Revisions = RevisionRows(entry);
        result.BoltTable = BoltTableOf(entry.Kind, entry.Name, f.Properties, out _);
        return result;
    }

    /// <summary>
    /// The sizes an entry adds, for the caller to read to the person in chat: what each
    /// standard gives them. Generated standards only: a standard bound to a file on disk does
    /// not say its dimensions by itself, and read its <c>nativeText</c> for those.
    /// </summary>
    private List<BoltSizeRowDto>? BoltTableOf(string kind, string name, OfficeCatalogProperties p, out List<string>? notes)
    {
        // Three outcomes: not a bolt standard or no geometry gives no table and no notes; a
        // standard with From is only checked against the environment under the Tekla root, with
        // the absent names returned as notes and no table; otherwise the standard is generated
        // from its properties and its table returned.
        notes = null;
        if (kind != "boltStandards" || p.Geometry is null)
        {
            return null;
        }

        if (p.From is not null)
        {
            List<string> absent = EnvironmentBolts.CheckFrom(_settings.TeklaRoot, p.From, p.Geometry);
            notes = absent.Count == 0 ? null : absent;
            return null;
        }

        var importNotes = new List<string>();
        BoltStandardGenerated? generated = BoltStandardGenerator.Generate(name, p, importNotes);
        // When generation returns a result its own notes are used, even if null; only when it
        // returns null do the import notes collected during the call become the notes, and only if
        // there are any.
        notes = generated?.Notes ?? (importNotes.Count == 0 ? null : importNotes);
        return generated?.Table;
    }

    /// <summary>The entry's first native text file, capped: the detail reader is a card, not a certificate.</summary>
    private static string? NativeText(OfficeCatalogEntry entry)
    {
        // The first native file whose extension, lowercased, is .lis or .bass; any other extension
        // yields no text.
        string? file = entry.NativeFiles().FirstOrDefault(f =>
            Path.GetExtension(f).ToLowerInvariant() is ".lis" or ".bass");
        if (file is null) { return null; }

        string text = OfficeCatalogStore.ReadText(file);
        // Texts up to 1500 characters are returned whole. A 4000-character text returns its first
        // 1500 characters, then a new line and "... (4000 characters)", with the count written in
        // invariant culture.
        return text.Length <= 1500 ? text : text.Substring(0, 1500) + "\n... (" + text.Length.ToString(CultureInfo.InvariantCulture) + " characters)";
    }

    /// <summary>
    /// The bolt standards are not edited by hand (brief 018): name the way to change one in
    /// the same answer that refuses, and the rule does not depend on the reader saying
    /// "bolt standard" too.
    /// </summary>
    private static OfficeCatalogEntry NotBoltStandard(OfficeCatalogEntry entry) => entry.Kind != "boltStandards"
        ? entry
        : throw new ArgumentException(
            BoltStandardWording.Refusal(entry.Name)
            + " Reading stays: action=list and action=get; action=remove deletes an old entry. Nothing was changed.");

    /// <summary>
    /// Gathers every problem with the name, the item and the source before failing, and reports at
    /// most 20 of them in one error. Only a valid entry moves on to the location checks, the
    /// duplicate-name refusal and either a dry-run preview or the write, which always creates
    /// revision 1.
    /// </summary>
    private OfficeCatalogResultDto Add(string kind, string? name, string scope, JsonElement? item, string? source, bool dryRun)
    {
        var problems = new List<string>();
        string trimmed = (name ?? string.Empty).Trim();
        // The naming check sees the raw name; the trimmed name is used for everything after it.
        if (OfficeCatalogNames.Problem(name, kind) is { } namingError)
        {
            problems.Add(namingError + ".");
        }

        // A missing item, or one that is JSON null, records the problem through Fail and leaves
        // parsed null, so the check below refuses it even if no other problem was found.
        OfficeCatalogInput.Parsed? parsed = item is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } j
            ? OfficeCatalogInput.Read(kind, j, problems, trimmed)
            : Fail(problems, $"add needs item: the {OfficeCatalogKinds.Singular(kind)}'s properties (tekla://knowledge/office-catalog).");
        string? propertiesSource = OfficeCatalogInput.Source(source, problems);
        if (problems.Count > 0 || parsed is null)
        {
            throw new ArgumentException(
                $"The entry is not valid ({problems.Count} problem(s)); nothing was written: " + string.Join(" ", problems.Take(20)));
        }

        // The location is resolved, checked and required writable before the dry-run branch, so a
        // dry run against a read-only location fails just like a real add.
        OfficeCatalogLocation location = OfficeCatalogService.WriteLocation(_settings, scope);
        _settings.CheckedFolder(scope);
        OfficeCatalogStore.RequireWritable(location);
        // Only the target location is searched, so the same name in another scope does not block
        // the add.
        OfficeCatalogEntry? existing = OfficeCatalogStore.Find([location], kind, trimmed);
        if (existing is not null)
        {
            throw new ArgumentException(
                $"The {scope} catalog already has {OfficeCatalogKinds.Singular(kind)} {trimmed} (revision {existing.File?.Revision ?? 0}); use action=update.");
        }

        // The native file is built from the parsed properties and any file the item carried; when
        // it is null, the preview lists no files.
        OfficeCatalogNativeFile? native = OfficeCatalogStore.NativeFor(kind, trimmed, parsed.Properties, parsed.File);
        // A dry run returns the entry it would write, at revision 1, with the native text and bolt
        // table, and touches no folder.
        if (dryRun)
        {
            var previewFile = new OfficeCatalogEntryFile
            {
                Name = trimmed, Kind = kind, Revision = 1, Source = propertiesSource, Properties = parsed.Properties,
                Files = native is null ? null : [native.FileName],
            };
            return new()
            {
                Action = "add", Success = true, DryRun = true, Kind = kind, Name = trimmed, Scope = scope,
                // The would-be entry and its native file, so the caller can show it first.
                Entry = previewFile, NativeText = native?.Text,
                BoltTable = BoltTableOf(kind, trimmed, parsed.Properties, out List<string>? previewNotes),
                Notes = previewNotes,
                Message = $"Dry run: would add {OfficeCatalogKinds.Singular(kind)} {trimmed} to the {scope} catalog ({OfficeCatalogService.Summary(kind, parsed.Properties, previewFile.Files)}). Nothing was written.",
            };
        }

        // Creation records "add" as its reason; the created entry supplies the folder and content
        // hash that the log and the result report.
        OfficeCatalogEntry entry = OfficeCatalogStore.Create(location, kind, trimmed, parsed.Properties, propertiesSource, native, "add");
        _logger.LogInformation("{Tool} add: {Kind} {Name} in the {Scope} catalog ({Folder}), content {Hash}.",
            ToolName, kind, trimmed, scope, entry.Folder, entry.ContentHash);
        OfficeCatalogResultDto r = Result("add", entry,
            $"Added {OfficeCatalogKinds.Singular(kind)} {trimmed} revision 1 to the {scope} catalog ({entry.Folder}"
            + $"). No model was changed: action=ensure adds it to the open model."
            + ApprovalSentence(entry));
        r.NativeText = native?.Text;
        r.BoltTable = BoltTableOf(kind, trimmed, parsed.Properties, out List<string>? addNotes);
        r.Notes = addNotes;
        // The no-source note is added after the bolt-table notes, so both can appear together.
        if (propertiesSource is null)
        {
            // The firm rule applies to the person adding an entry too.
            r.Notes = (r.Notes ?? []).Concat([
                "No source: say where the values come from (source), so the person who approves can check them.",
            ]).ToList();
        }

        return r;
    }

    /// <summary>
    /// Records the problem and yields null, so it can stand in the conditional expression in place
    /// of a parsed item.
    /// </summary>
    private static OfficeCatalogInput.Parsed? Fail(List<string> problems, string problem)
    {
        problems.Add(problem);
        return null;
    }

    /// <summary>Resolves <paramref name="owner"/> to an account the way friends are resolved:
    /// only a recorded person who shares, never a name typed on the spot.</summary>
    private static (string Account, string? DisplayName) ResolveNewOwner(string owner)
    {
        // A value containing a backslash is taken as the account exactly as written, and its
        // display name is looked up case-insensitively among the people who share; it stays null
        // when no one matches. Any other value must match exactly one recorded person. Example:
        // "jo" matching two people fails and lists both accounts.
        string wanted = owner.Trim();
        IReadOnlyList<SharedPersonFile> people = SharingPeople.List();
        if (wanted.IndexOf('\\') >= 0)
        {
            return (wanted, people.FirstOrDefault(p => string.Equals(p.Account, wanted, StringComparison.OrdinalIgnoreCase))?.DisplayName);
        }

        List<SharedPersonFile> matches = people.Where(p => SharingIdentity.Matches(p.Account, p.DisplayName, wanted)).ToList();
        return matches.Count == 1
            ? (matches[0].Account, matches[0].DisplayName)
            : throw new ArgumentException(matches.Count == 0
                ? $"owner {wanted} is not a person who shares; give the account as DOMAIN\\user. Nothing was changed."
                : $"owner {wanted} matches {matches.Count} people ({string.Join(", ", matches.Select(p => p.Account))}); give the account as DOMAIN\\user. Nothing was changed.");
    }

    /// <summary>
    /// Needs at least one of item, source or owner. An item replaces the whole property set rather
    /// than merging into it; a missing source keeps the current one; an owner hands the entry over.
    /// baseRevision is passed to UpdateChecked, which decides whether the entry has moved on since
    /// the caller read it.
    /// </summary>
    private OfficeCatalogResultDto Update(OfficeCatalogEntry entry, JsonElement? item, string? source, int? baseRevision, string? owner)
    {
        OfficeCatalogEntryFile current = Readable(entry);
        bool hasItem = item is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined };
        if (!hasItem && source is null && owner is null)
        {
            throw new ArgumentException("update needs item (the properties, all of them) and/or source, or owner to hand the entry over.");
        }

        var problems = new List<string>();
        OfficeCatalogInput.Parsed? parsed = hasItem
            ? OfficeCatalogInput.Read(entry.Kind, item!.Value, problems, entry.Name)
            : null;
        // A given source is validated and may add a problem; without one the current source is
        // carried into the new revision unchanged.
        string? newSource = source is not null ? OfficeCatalogInput.Source(source, problems) : current.Source;
        if (problems.Count > 0)
        {
            throw new ArgumentException($"The update is not valid ({problems.Count} problem(s)); nothing was written: " + string.Join(" ", problems.Take(20)));
        }

        (string Account, string? DisplayName)? newOwner = owner is not null ? ResolveNewOwner(owner) : null;
        // Without an item the current properties are written again unchanged, for a source-only or
        // owner-only update.
        OfficeCatalogProperties properties = parsed?.Properties ?? current.Properties;
        // The native file follows a changed natural form; an update that changes neither rests.
        OfficeCatalogNativeFile? native = parsed is null
            ? null
            : OfficeCatalogStore.NativeFor(entry.Kind, entry.Name, properties, parsed.File);
        // The reason recorded is "hand over" only when owner is the sole change; the
        // parsed-is-null flag tells UpdateChecked that no new properties came with this call.
        OfficeCatalogEntry edited = OfficeCatalogStore.UpdateChecked(entry, properties, newSource, native,
            newOwner is not null && !hasItem && source is null ? "hand over" : "update", parsed is null, baseRevision,
            newOwner?.Account, newOwner?.DisplayName);
        _logger.LogInformation("{Tool} update: {Kind} {Name} revision {Revision} ({Folder}).", ToolName, entry.Kind, entry.Name, edited.File?.Revision, edited.Folder);
        // The message reports the revision before the update as kept, taken from the file read
        // before writing.
        OfficeCatalogResultDto ur = Result("update", edited,
            $"Updated {OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name} to revision {edited.File?.Revision} (revision {current.Revision} kept). "
            + (newOwner is not null ? $"Handed over to {SharingIdentity.Describe(newOwner.Value.Account, newOwner.Value.DisplayName)}; only they update it now. " : string.Empty)
            + $"Models that have it keep their values: ensure adds only what a model lacks and never overwrites one."
            + ApprovalSentence(edited));
        ur.NativeText = NativeText(edited);
        ur.BoltTable = BoltTableOf(entry.Kind, entry.Name, properties, out List<string>? updNotes);
        ur.Notes = updNotes;
        return ur;
    }

    /// <summary>
    /// Copies a readable entry under a new name, by default into its own scope. A company entry
    /// defaults to the user scope, since the company scope is not written to. The target folder is
    /// checked and must be writable, and an existing entry of the new name there is refused.
    /// </summary>
    private OfficeCatalogResultDto Duplicate(OfficeCatalogEntry source, string? newName, string? toScope)
    {
        OfficeCatalogEntryFile f = Readable(source);
        string trimmed = (newName ?? string.Empty).Trim();
        // The naming check uses the raw newName; the trimmed name is the one created.
        if (OfficeCatalogNames.Problem(newName, source.Kind) is { } namingError)
        {
            throw new ArgumentException("newName: " + namingError + ".");
        }

        string target = toScope
            ?? (source.Scope == "company" ? "user" : source.Scope);
        _settings.CheckedFolder(target);
        OfficeCatalogLocation location = OfficeCatalogService.WriteLocation(_settings, target);
        OfficeCatalogStore.RequireWritable(location);
        if (OfficeCatalogStore.Find([location], source.Kind, trimmed) is not null)
        {
            throw new ArgumentException($"The {target} catalog already has {OfficeCatalogKinds.Singular(source.Kind)} {trimmed}; give another newName or toScope.");
        }

        OfficeCatalogEntry copy = OfficeCatalogStore.Duplicate(source, location, trimmed);
        // The generated standard's NUT and WASHER names do not come along: together with the
        // sizes they describe, both standards would have one of them, and the last regenerated
        // agreed with itself, the others broke (brief 018's duplicate finding). The copy makes
        // its own pair from its own name; a name of its choosing is what Update's nutName and
        // washerName are for.
        bool ownNames = source.Kind == "boltStandards"
            && f.Properties.Geometry is not null
            && f.Properties.From is null
            && (f.Properties.NutName is not null || f.Properties.WasherName is not null);
        return Result("duplicate", copy, $"Duplicated {OfficeCatalogKinds.Singular(source.Kind)} {source.Name} revision {f.Revision} ({source.Scope}) as {trimmed} revision 1 "
            + $"in the {target} catalog; basedOn records where it came from."
            + (ownNames
                ? $" Its nutName/washerName were not copied: the copy makes its own {trimmed}-NUT and {trimmed}-WASHER, so two standards never share them."
                : string.Empty)
            + ApprovalSentence(copy));
    }

    /// <summary>
    /// The company refusal comes before the confirmation, so the user is never asked about an entry
    /// that cannot be removed. Otherwise confirm=true, or a prior confirmation of this kind with
    /// count 1, is required before the approval is revoked and the entry with all its revisions is
    /// deleted.
    /// </summary>
    private OfficeCatalogResultDto Remove(OfficeCatalogEntry entry, bool confirm)
    {
        if (entry.Scope == "company")
        {
            // A pack is edited where it is authored, never into the installed firm subfolder.
            throw new ArgumentException(OfficeCatalogStore.CompanyRefusal);
        }

        if (!confirm && !ConfirmedByUser.Covers(RemoveKind, 1))
        {
            throw new ConfirmRequiredException(
                $"remove deletes {OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name} from the {entry.Scope} catalog with its revisions and needs confirm=true.",
                RemoveKind, 1, "Remove from the office catalog",
                $"Remove {OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name} from the {entry.Scope} catalog ({entry.Folder}) with all its revisions? Models that have it keep it.");
        }

        // The entry's approval is revoked first, so the removal leaves no approval behind for its
        // name.
        OfficeCatalogApprovals.Revoke(entry, false);
        OfficeCatalogStore.Remove(entry);
        _logger.LogInformation("{Tool} remove: {Kind} {Name} ({Folder}).", ToolName, entry.Kind, entry.Name, entry.Folder);
        return new()
        {
            Action = "remove", Success = true, Kind = entry.Kind, Name = entry.Name, Scope = entry.Scope,
            Message = $"Removed {OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name} from the {entry.Scope} catalog with its revisions (its approval too). Models that have it keep it.",
        };
    }

    /// <summary>
    /// Starts with the current file's revision, adds the stored revision numbers not already
    /// listed, sorts newest first and drops numbers whose revision cannot be read. Example: current
    /// 3 and stored 1, 2, 3 give 3, 1, 2, listed as 3, 2, 1.
    /// </summary>
    private static List<OfficeCatalogRevisionDto> RevisionRows(OfficeCatalogEntry entry)
    {
        var numbers = new List<int>();
        if (entry.File is { } current)
        {
            numbers.Add(current.Revision);
        }

        numbers.AddRange(OfficeCatalogStore.Revisions(entry).Where(r => !numbers.Contains(r)));
        return numbers.OrderByDescending(n => n)
            .Select(n => OfficeCatalogStore.ReadRevision(entry, n))
            .Where(r => r is not null)
            .Select(r => new OfficeCatalogRevisionDto
            {
                Revision = r!.Revision, UpdatedUtc = r.File?.UpdatedUtc, Author = r.File?.Author,
                RecordedBy = r.File?.RecordedBy, Current = r.Current,
            })
            .ToList();
    }

    /// <summary>
    /// Readable is called only to refuse an entry whose current file failed to load; the rows
    /// themselves come from RevisionRows.
    /// </summary>
    private OfficeCatalogResultDto Revisions(OfficeCatalogEntry entry)
    {
        Readable(entry);
        List<OfficeCatalogRevisionDto> rows = RevisionRows(entry);
        OfficeCatalogResultDto result = Result("revisions", entry,
            $"{rows.Count} revision(s) of {OfficeCatalogKinds.Singular(entry.Kind)} {entry.Name}: "
            + string.Join(", ", rows.Select(r => r.Revision.ToString(CultureInfo.InvariantCulture) + (r.Current ? " (current)" : string.Empty))) + ".", withEntry: false);
        result.Revisions = rows;
        return result;
    }

    /// <summary>
    /// revision is required as the starting point, and toRevision defaults to the current revision:
    /// revision=1 alone diffs 1 against the current one. The per-file unified diff comes from
    /// OfficeCatalogStore.Diff.
    /// </summary>
    private OfficeCatalogResultDto Diff(OfficeCatalogEntry entry, int? revision, int? toRevision)
    {
        OfficeCatalogEntryFile current = Readable(entry);
        int from = revision ?? throw new ArgumentException("diff needs revision (from); toRevision defaults to the current one.");
        int to = toRevision ?? current.Revision;
        OfficeCatalogResultDto result = Result("diff", entry,
            $"The differences of {entry.Name} from revision {from} to {to}, per file (unified diff).", withEntry: false);
        result.Diff = OfficeCatalogStore.Diff(entry, from, to);
        return result;
    }

    /// <summary>
    /// Restoring never rewrites history: RestoreChecked writes the wanted revision as a new newest
    /// revision, with baseRevision as its guard, and the message reports the previous current
    /// revision as kept.
    /// </summary>
    private OfficeCatalogResultDto Restore(OfficeCatalogEntry entry, int? revision, int? baseRevision)
    {
        OfficeCatalogEntryFile current = Readable(entry);
        int wanted = revision ?? throw new ArgumentException("restore needs revision: the one to make the newest.");
        OfficeCatalogEntry restored = OfficeCatalogStore.RestoreChecked(entry, wanted, baseRevision);
        return Result("restore", restored,
            $"Restored revision {revision} of {entry.Name} as the new revision {restored.File?.Revision} (revision {current.Revision} kept)."
            + ApprovalSentence(restored));
    }

    /// <summary>
    /// Checks every scope's folder, picks the output folder and refuses one that already has any
    /// file or subfolder, then has OfficeCatalogService.Export write the Tekla files and return
    /// their count.
    /// </summary>
    private OfficeCatalogResultDto Export(string? output)
    {
        foreach (string s in OfficeCatalogSettings.Scopes) { _settings.CheckedFolder(s); }

        // Without output, the folder is a local-time stamp in format yyyyMMdd-HHmmss under the
        // server home, so a second export in the same second lands in the same folder and is
        // refused by the emptiness check if the first wrote into it.
        string folder = output is null
            ? Path.Combine(ServerPaths.Home, "office-catalog-exports", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture))
            : OutputPathValidation.RequireAbsolute(output, "output");
        // Both the default and the given folder go through the UNC policy check.
        OutputPathPolicy.RequireUncAllowed(folder, "output");
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
        {
            throw new ArgumentException(
                $"output {folder} is not empty; give a new or empty folder (nothing is overwritten).");
        }

        var notes = new List<string>();
        int n = OfficeCatalogService.Export(_settings, folder, notes);
        return new()
        {
            Action = "export", Success = true, OutputFolder = folder,
            Notes = notes.Count == 0 ? null : notes,
            Message = $"Wrote {n} Tekla file(s) of the approved and personal entries to {folder}, with entries.json and README.txt (the steps for an administrator to put them into the firm folder). No model was changed.",
        };
    }

    // --- ensure --------------------------------------------------------------

    private OfficeCatalogResultDto Ensure(string? kind, string? name, bool dryRun, bool confirm)
    {
        // Takes the usable personal and approved office entries for the kind and name filters,
        // drops bolt standards, and runs the model import twice: first without writing, to learn
        // which entries are missing, then, after dry-run and confirmation checks, with writing.
        // Unapproved office entries come back as "not approved" lines.
        foreach (string s in OfficeCatalogSettings.Scopes) { _settings.CheckedFolder(s); }

        List<OfficeCatalogEntry> entries = OfficeCatalogService.WithoutBoltStandards(
            OfficeCatalogService.Usable(_settings, kind, name?.Trim(), out var skippedEntries), out var ignored);
        var skipped = skippedEntries
            .Select(s => new CatalogLineDto { Kind = OfficeCatalogKinds.Singular(s.Entry.Kind), Name = s.Entry.Name, Status = "not approved", Detail = s.Entry.Scope + " entry: " + s.Reason })
            .ToList();
        // A stale bolt entry already in the author's catalog is not pushed: says so, once.
        string? ignoredNote = ignored.Count == 0 ? null : OfficeCatalogService.IgnoredBoltsNote(ignored);
        if (ignoredNote is not null)
        {
            _logger.LogInformation("{Tool} ensure: {Note}", ToolName, ignoredNote);
        }

        // With nothing usable, the result still lists the skipped entries and the ignored-bolt
        // note; "matches" is added to the message only when a kind or name filter was given.
        if (entries.Count == 0)
        {
            return new()
            {
                Action = "ensure", Success = true, DryRun = dryRun, Lines = skipped,
                Notes = ignoredNote is null ? null : [ignoredNote],
                Message = "Nothing to add: no personal entry and no approved office entry"
                    + (kind is null && name is null ? string.Empty : " matches")
                    + (skipped.Count > 0 ? $" ({skipped.Count} office entr(ies) wait for approval in the monitor)." : "."),
            };
        }

        // The probe counts lines with status "would add" to get the missing number that the
        // confirmation is checked against.
        OfficeCatalogEnsureOutcome probe = RunEnsure(entries, write: false);
        int missing = probe.Lines.Count(l => l.Status == "would add");
        // A dry run and a model that lacks nothing both return the probe's lines as a dry-run
        // result, so nothing is written in either case.
        if (dryRun || missing == 0)
        {
            return WithNote(EnsureResult(probe, skipped, true, missing == 0
                ? $"The open model already has all {entries.Count} entr(ies); nothing to add."
                : $"Dry run: {missing} of {entries.Count} entr(ies) are missing in the open model and would be added; nothing was changed. dryRun=false and confirm=true add them."), ignoredNote);
        }

        if (!confirm && !ConfirmedByUser.Covers(EnsureKind, missing))
        {
            // The question names at most the first 12 missing entries as kind and name; the count
            // in it covers them all.
            string people = string.Join(", ", probe.Lines.Where(l => l.Status == "would add").Take(12).Select(l => l.Kind + " " + l.Name));
            throw new ConfirmRequiredException(
                $"ensure adds {missing} entr(ies) to the open model's catalogs and needs confirm=true.",
                EnsureKind, missing, "Add office catalog entries",
                $"Add {missing} office catalog entr(ies) the open model lacks ({people}) to its catalogs? Existing entries are never overwritten.");
        }

        // The write run recomputes its lines in a second model round trip, so the message reports
        // the entries added out of the missing count from the probe, with the failed and not-run
        // counts when there are any.
        OfficeCatalogEnsureOutcome applied = RunEnsure(entries, write: true);
        int added = applied.Lines.Count(l => l.Status == "added");
        return WithNote(EnsureResult(applied, skipped, false, $"Added {added} of {missing} missing entr(ies) to the open model"
            + (applied.Lines.Any(l => l.Status == "failed") ? $"; {applied.Lines.Count(l => l.Status == "failed")} failed (see lines)" : string.Empty)
            + (applied.NotRun > 0 ? $"; {applied.NotRun} not run in this call's time box: call again" : string.Empty) + "."), ignoredNote);
    }

    /// <summary>
    /// Appends the note after the handler's notes, unlike the offline note, which is put first.
    /// </summary>
    private static OfficeCatalogResultDto WithNote(OfficeCatalogResultDto result, string? note)
    {
        if (note is not null)
        {
            result.Notes = (result.Notes ?? []).Concat([note]).ToList();
        }

        return result;
    }

    /// <summary>
    /// The exception types a capture save treats as a failure of one material; any other exception
    /// ends the save loop, leaving materials already created in the catalog.
    /// </summary>
    private static bool IsSaveProblem(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException;

    /// <summary>
    /// Success is true only when every outcome line has one of the listed statuses, so any "failed"
    /// line makes it false. The skipped unapproved lines are appended after the outcome lines and
    /// do not affect Success, and duplicate notes are removed.
    /// </summary>
    private static OfficeCatalogResultDto EnsureResult(OfficeCatalogEnsureOutcome outcome, List<CatalogLineDto> skipped, bool dryRun, string message) => new()
    {
        Action = "ensure",
        Success = outcome.Lines.All(l => l.Status is "found" or "would add" or "added" or "would replace" or "replaced" or "not run"),
        DryRun = dryRun,
        Lines = [.. outcome.Lines, .. skipped],
        Replacements = outcome.Replacements.Count == 0 ? null : [.. outcome.Replacements],
        Notes = outcome.Notes.Count == 0 ? null : outcome.Notes.Distinct().ToList(),
        OutputFolder = outcome.ImportFolder,
        Message = message + (skipped.Count > 0 ? $" {skipped.Count} office entr(ies) wait for approval in the monitor." : string.Empty),
    };

    /// <summary>
    /// The whole plan and, when it writes, the import, in one model round trip.
    /// NoInlining keeps the model layer off the calling frames.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private OfficeCatalogEnsureOutcome RunEnsure(List<OfficeCatalogEntry> entries, bool write)
    {
        // Entries the import does not reach by this deadline are reported as not run.
        DateTime deadline = DateTime.UtcNow.AddSeconds(45);
        // The deadline is fixed before the model call, 45 seconds from now, and is handed to the
        // import along with the entries and the write flag.
        return _modelService.Execute("obdedor_office_catalog ensure", model =>
            OfficeCatalogTekla.Ensure(model, entries, write, deadline, null, true));
    }

    // --- capture -------------------------------------------------------------

    private OfficeCatalogResultDto Capture(bool save, string scope, bool confirm)
    {
        // With save, the target folder is checked and must be writable before the model is
        // touched, so a read-only scope fails without the capture run. Without save, scope only
        // shapes the message.
        if (save)
        {
            _settings.CheckedFolder(scope);
            // A read-only location is refused before the model call.
            OfficeCatalogStore.RequireWritable(OfficeCatalogService.WriteLocation(_settings, scope));
        }

        // Materials the library already holds are not offered again.
        var library = new HashSet<string>(
            OfficeCatalogService.All(_settings, null, "materials").Select(e => e.Name),
            StringComparer.OrdinalIgnoreCase);
        // A fresh local-time-stamped folder under the server home receives the capture run's
        // exports.
        string folder = Path.Combine(ServerPaths.Home, "office-catalog-captures", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        OfficeCatalogCaptureOutcome captured = RunCapture(library, folder);
        // A refusal from the capture run ends the call as InvalidOperationException.
        if (captured.Refusal is not null)
        {
            throw new InvalidOperationException(captured.Refusal);
        }

        // Only materials with a type are saved, while counts and messages use every captured
        // material, so the saved count can be lower than the count reported.
        List<OfficeCatalogCapturedDto> rows = captured.Captured.Where(c => c.Properties.Type is not null).ToList();
        var result = new OfficeCatalogResultDto
        {
            Action = "capture", Success = true, Scope = save ? scope : null,
            Captured = captured.Captured, OutputFolder = folder,
            Counts = new() { ["modelMaterials"] = captured.ModelMaterials, ["inEnvironment"] = captured.InEnvironment, ["inLibrary"] = captured.InLibrary, ["found"] = captured.Captured.Count, ["environmentFiles"] = captured.EnvironmentFiles.Count },
            Notes = captured.Notes.Count == 0 ? null : captured.Notes,
        };
        // Without save, or when nothing was captured, the call only reports: either the breakdown
        // of the model's materials or the names of up to 15 hand-made ones.
        if (!save || captured.Captured.Count == 0)
        {
            result.Message = captured.Captured.Count == 0
                ? $"The open model has {captured.ModelMaterials} material(s): {captured.InEnvironment} from Tekla's environment files, {captured.InLibrary} in the library; none made by hand."
                : $"{captured.Captured.Count} material(s) of the open model are in no environment file and no library: {string.Join(", ", captured.Captured.Take(15).Select(c => c.Name))}. "
                + $"Tekla's exports are in {folder}. Nothing was recorded: save=true (and confirm=true) records them in the {scope} catalog"
                + (_settings.WaitsForPerson(scope) ? ", pending the user's approval in the monitor." : ".");
            return result;
        }

        // The confirmation count is every captured material, matching the number named in the
        // question.
        if (!confirm && !ConfirmedByUser.Covers(CaptureKind, captured.Captured.Count))
        {
            throw new ConfirmRequiredException(
                $"capture with save=true records {captured.Captured.Count} material(s) in the {scope} catalog and needs confirm=true.",
                CaptureKind, captured.Captured.Count, "Record captured materials",
                $"Record {captured.Captured.Count} material(s) made by hand in the open model ({string.Join(", ", captured.Captured.Take(12).Select(c => c.Name))}) in the {scope} catalog?");
        }

        OfficeCatalogLocation location = OfficeCatalogService.WriteLocation(_settings, scope);
        // Each material saved in this call gets the same source note: the model's name, or
        // "(unknown)", and the local date.
        string sourceNote = "Captured from the model " + (captured.ModelName ?? "(unknown)")
                            + " on " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (made by hand in Tekla).";
        // Each material ends marked "failed" with a note, "exists" when the target catalog already
        // has that name, which is kept unchanged, or "saved"; a save problem on one material does
        // not stop the others.
        foreach (OfficeCatalogCapturedDto material in rows)
        {
            try
            {
                // A material made by hand whose name the open model gave it is not a catalog
                // name either: the library would not read its own file back.
                if (OfficeCatalogNames.Problem(material.Name, "materials") is { } namingError)
                {
                    material.Saved = "failed";
                    material.Note = namingError;
                    continue;
                }

                // An entry of that name already in the target catalog is kept.
                if (OfficeCatalogStore.Find([location], "materials", material.Name) is not null)
                {
                    material.Saved = "exists";
                    continue;
                }

                OfficeCatalogNativeFile? native =
                    OfficeCatalogStore.NativeFor("materials", material.Name, material.Properties, null);
                OfficeCatalogStore.Create(location, "materials", material.Name, material.Properties, sourceNote, native, "capture");
                material.Saved = "saved";
            }
            catch (Exception ex) when (IsSaveProblem(ex))
            {
                material.Saved = "failed";
                material.Note = ex.Message;
            }
        }

        // Only materials marked "saved" count, out of every captured material.
        int savedCount = rows.Count(c => c.Saved == "saved");
        result.Message = $"Recorded {savedCount} of {captured.Captured.Count} captured material(s) in the {scope} catalog"
                         + (_settings.WaitsForPerson(scope) ? "; they wait for the user's approval in the monitor (tab Office catalog)." : ".")
                         + " Check each one's values and add a source note (action=update).";
        return result;
    }

    /// <summary>As <see cref="RunEnsure"/>: NoInlining keeps the model layer off the call's
    /// own frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private OfficeCatalogCaptureOutcome RunCapture(HashSet<string> library, string folder) =>
        _modelService.Execute("obdedor_office_catalog capture", model =>
            OfficeCatalogTekla.Capture(model, _settings.TeklaRoot, library, folder));
}
