/*
 * Edits, copies or deletes one saved connection in a connection library file, then checks what was
 * written. EditConnection puts the caller's arguments into a ConnectionEditRequest inside a
 * confirmation wrapper. ExecuteEdit opens the model to find the library scopes, EditIn picks the
 * library that holds the entry and any copy target, and Edit has ConnectionLibraryEdit.Plan work
 * out the before and after with ValidateEntry as its check. The plan is then only reported (dry
 * run or no change), saved as a copy, or written and read back from disk and compared.
 * ValidateEntry tests top-level values against the registered tool's input schema through
 * SchemaProblems, then runs the builder's own nested validation through NestedCheck.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Edits a saved connection's stored layout in place: one argument's value, or one argument
/// removed, by a path into the arguments object. Everything the library runs through is
/// checked the way obdedor_save_connection would check a saved layout before it lands.
/// </summary>
[McpServerToolType]
public sealed class ConnectionEditTools
{
    /// <summary>
    /// Used only in ExecuteEdit, to get a model from which the library scopes are found.
    /// </summary>
    private readonly TeklaModelService _modelService;
    /// <summary>
    /// Looked up in ValidateEntry: the saved entry's tool must be registered here, and its schema
    /// decides which argument names and value kinds pass.
    /// </summary>
    private readonly ToolGroupRegistry _registry;
    private readonly ConnectionLibrarySettings _settings;
    /// <summary>
    /// Passed to the confirmation wrapper, and its CanAsk goes to ValidateRequest.
    /// </summary>
    private readonly UserQuestions _questions;
    private readonly Microsoft.Extensions.Logging.ILogger<ConnectionEditTools> _logger;

    public ConnectionEditTools(TeklaModelService modelService, ToolGroupRegistry registry,
        ConnectionLibrarySettings settings, UserQuestions questions,
        Microsoft.Extensions.Logging.ILogger<ConnectionEditTools> logger)
    {
        _modelService = modelService;
        _registry = registry;
        _settings = settings;
        _questions = questions;
        _logger = logger;
    }

    /// <summary>
    /// Edits a saved connection: sets and removes argument values by path, optionally
    /// renames or retexts it, can change the profiles it was recorded with, and can
    /// remove it.
    /// </summary>
    [McpServerTool(Name = "obdedor_edit_connection", ReadOnly = false, Destructive = true,
        Idempotent = false, OpenWorld = false),
     ToolSearchTerms("change the washers on a saved connection, edit a saved connection, rename a " +
        "connection type, delete a saved connection, change the bolt size of a saved connection, " +
        "change plate thickness in the connection library, remove an argument from a saved connection")]
    [Description(
        "Edits a SAVED connection (obdedor_list_connections) in place; only the library file changes. " +
        "set: argument paths to new values, dotted for objects and [n] for array items, e.g. " +
        "{\"boltSize\": 20, \"boltOptions.washer1\": true, \"plates[1].thickness\": 15} (a missing " +
        "object is created, a missing array item refused; set the whole array to add one). remove: " +
        "paths to delete. rename, description, profiles ({primary, secondary}; \"\" clears) change the " +
        "entry itself; its tool cannot change. Also works on an entry saved fromComponent " +
        "(attributes[2].value). The result must pass obdedor_save_connection's checks (no member/run keys, " +
        "unknown names refused, required present, value types, bolt options, plate/component nested " +
        "validation); other nested values are checked on the next apply, so dry-run obdedor_apply_connection " +
        "after. Refused if the file changed meanwhile. delete=true needs confirm=true. A shared entry " +
        "(project or office library) is changed only by its owner; copyTo saves your own copy instead.")]
#pragma warning disable CS8632
    public EditConnectionResultDto EditConnection(
        [Description(
            "Name of the saved connection (case-insensitive).")]
        string name,
        [Description(
            "Argument path -> new value, e.g. {\"boltSize\": 20, \"plates[1].thickness\": 15}. Max 100 paths.")]
        JsonElement? set = null,
        [Description(
            "Argument paths to delete, e.g. [\"boltOptions.washer1\"]. Max 100.")]
        IReadOnlyList<string>? remove = null,
        [Description(
            "New name; refused if another entry has it.")]
        string? rename = null,
        [Description(
            "New description; \"\" clears it.")]
        string? description = null,
        [Description(
            "Recorded member profiles, e.g. {\"primary\": \"IPE270\", \"secondary\": \"IPE140\"}; " +
            "apply refuses other profiles. \"\" or null clears one.")]
        JsonElement? profiles = null,
        [Description(
            "Remove the whole entry; needs confirm=true and no other change.")]
        bool delete = false,
        [Description(
            "Must be true with delete=true (unless dryRun).")]
        bool confirm = false,
        [Description(
            "Report the before and after without writing the file. Default false.")]
        bool dryRun = false,
        [Description(
            "project, office or company: the library holding the entry. Default: the project one, else the office one, else the company one.")]
        string? scope = null,
        [Description(
            "Save the result as YOUR copy under this name (it records basedOn), e.g. of an entry someone else owns; in the project library, office:Name for the office one.")]
        string? copyTo = null,
        [Description(
            "Shared entries: the revision you read (obdedor_list_connections shows it); refused when someone changed it since.")]
        int? baseRevision = null)
#pragma warning restore CS8632
    {
        // The confirmation comes FIRST: a refused question must leave no trace at all.
        return ConfirmQuestion.Run(_questions, _logger, "obdedor_edit_connection",
            () => OutputToolRunner.Run(_logger, "obdedor_edit_connection", () =>
            {
                // A null scope stays null, and EditIn reads that as "pick the library
                // automatically". A given scope is normalized without a default.
                var normalizedScope = scope == null
                    ? null
                    : ConnectionStore.NormalizeScope(scope, allowDefault: false);
                // copyScope always has a value, because an absent copyTo yields "project". EditIn
                // only uses it when the request carries a copy name.
                var (copyScope, copyName) = SplitCopyTo(copyTo);
                // confirm also counts as given when ConfirmedByUser covers "deleteConnection" with
                // count 1. That is the same key and count the ConfirmRequiredException in Edit
                // carries, so an answered delete question can pass on the next run.
                var request = new ConnectionEditRequest(
                    ConnectionLibrary.NormalizeName(name),
                    set, remove, rename, description, profiles, delete,
                    confirm || ConfirmedByUser.Covers("deleteConnection", 1), dryRun,
                    copyName, baseRevision);
                // The request is validated before ExecuteEdit runs, so a request refused here
                // never opens the model or loads a library.
                ConnectionLibraryEdit.ValidateRequest(request, _questions.CanAsk);
                return ExecuteEdit(request, normalizedScope, copyScope);
            }));
    }

    /// <summary>copyTo is a name, office:Name or project:Name; the library the copy
    /// goes to defaults to the project one.</summary>
    internal static (string scope, string? name) SplitCopyTo(string? copyTo)
    {
        // Without copyTo there is no copy: the name is null and the scope is only a placeholder.
        if (copyTo == null) return ("project", null);
        // Trimming first lets " office:X" still match its prefix.
        var value = copyTo.Trim();
        // Only the office and project prefixes are recognized. For example, "Office:Beam end"
        // gives ("office", the normalized "Beam end"), while any other text, colon included,
        // becomes the whole name in the project library.
        foreach (var candidate in new[] { "office", "project" })
        {
            var prefix = candidate + ":";
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return (candidate, ConnectionLibrary.NormalizeName(value.Substring(prefix.Length)));
        }
        return ("project", ConnectionLibrary.NormalizeName(value));
    }

    /// <summary>
    /// NoInlining keeps this body a separate method, so the JIT does not fold it and the model
    /// types it touches into the caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private EditConnectionResultDto ExecuteEdit(ConnectionEditRequest request, string? scope,
        string copyScope)
    {
        // Outlined: Tekla's model.dll is loaded only here.
        return _modelService.Execute("obdedor_edit_connection", model =>
            EditIn(ConnectionLibraryOperations.Scopes(model, _settings), request, scope, copyScope));
    }

    /// <summary>Picks the library to edit: the scope given by the caller, else the project
    /// one, unless the name is missing there and found in the office one (then that), or
    /// missing in both and found in the company one (then that). copyTo names the library
    /// the copy goes to.</summary>
    internal EditConnectionResultDto EditIn(LibraryScopes scopes,
        ConnectionEditRequest request, string? scope, string copyScope)
    {
        // An explicit scope always wins. Without one, the project library is the starting choice,
        // and the two checks below may move it.
        var location = scope != null
            ? scopes.Get(scope)
            : scopes.Project;
        // The fallbacks run in order. A name missing from the project and present in the office
        // library picks the office library. Example: name only in the company library, office
        // library present but without it, so this branch fails on the office lookup and the next
        // one picks the company library. A name found nowhere leaves the project library chosen.
        if (scope == null && scopes.Office != null &&
            ConnectionLibrary.Find(ConnectionStore.Load(scopes.Project), request.Name) == null &&
            ConnectionLibrary.Find(ConnectionStore.Load(scopes.Office), request.Name) != null)
        {
            location = scopes.Office;
        }
        else if (scope == null && scopes.Company != null &&
                 ConnectionLibrary.Find(ConnectionStore.Load(scopes.Project), request.Name) == null &&
                 (scopes.Office == null ||
                  ConnectionLibrary.Find(ConnectionStore.Load(scopes.Office), request.Name) == null) &&
                 ConnectionLibrary.Find(ConnectionStore.Load(scopes.Company), request.Name) != null)
        {
            location = scopes.Company;
        }
        // A copy target is resolved only when the request names a copy.
        var copyTarget = request.CopyTo == null ? null : scopes.Get(copyScope);
        // These are the libraries handed to scopes.Notes for the note that prefixes every message:
        // just the source, or the source and the copy target.
        var according = copyTarget == null ? [location] : (IEnumerable<ConnectionStoreLocation>)[location, copyTarget];
        return Edit(location, request, scopes.Notes(according), copyTarget);
    }

    /// <summary>One library file: checks the entry and its result through the tool's own
    /// schema and parsers before anything is written, then writes, reads back and verifies
    /// what landed on disk.</summary>
    internal EditConnectionResultDto Edit(ConnectionStoreLocation location,
        ConnectionEditRequest request, string? locationNote,
        ConnectionStoreLocation? copyTarget = null)
    {
        // The company library is changed here only as a copy or a dry run.
        if (location.Scope == "company" && !request.DryRun && request.CopyTo == null)
            ConnectionStore.RequireNotCompany(location, request.Name);
        // path names the file in every message and is the fallback path in the result.
        var path = location.Path;
        // The fingerprint is taken before loading and goes to WriteEdit with the base revision, so
        // a file changed between this read and the write can be refused.
        var fileBefore = ConnectionStore.Fingerprint(location);
        var entries = ConnectionStore.Load(location);

        // Refused before anything is written: a delete cannot ask afterwards without
        // leaving the save half done, and nothing changed anywhere yet.
        if (request.Delete && !request.Confirm && !request.DryRun)
        {
            // The question is only raised for an entry that exists. A missing name goes on to
            // Plan, which deals with it.
            var target = ConnectionLibrary.Find(entries, request.Name);
            if (target != null)
            {
                // Blank profiles are dropped before joining. For example, "IPE270" and "IPE140"
                // give "IPE270 / IPE140", while "IPE270" and "" give "IPE270".
                var profiles = string.Join(" / ",
                    new[] { target.PrimaryProfile, target.SecondaryProfile }
                        .Where(p => !string.IsNullOrWhiteSpace(p)));
                // The key "deleteConnection" and count 1 are the ones EditConnection checks, which
                // links a given answer back to this delete.
                throw new ConfirmRequiredException(
                    "Refused: delete=true removes the saved connection from the library " +
                    "and needs confirm=true (or dryRun=true to see what would go).",
                    "deleteConnection", 1,
                    "Delete saved connection",
                    $"Delete the saved connection '{target.Name}' ({target.Tool}" +
                    $"{(profiles.Length > 0 ? ", " + profiles : string.Empty)}" +
                    $"{(string.IsNullOrWhiteSpace(target.Description) ? string.Empty : ", " + target.Description)}" +
                    $") from the {location.Scope} connection library? Only the library file " +
                    "changes (the model does not), and the entry cannot be restored from here.");
            }
        }

        // Plan gets ValidateEntry as its check, and its Note becomes checkedNote below. Everything
        // after this uses only the plan's Before, After, ChangedPaths, Copied and Deleted.
        var plan = ConnectionLibraryEdit.Plan(entries, request, ValidateEntry);
        // Whether anything changed is judged only by the number of changed paths.
        var changed = plan.ChangedPaths.Count > 0;
        // After is null on a delete.
        var resultName = plan.After?.Name ?? plan.Before.Name;
        // The location note, when there is one, leads every message, separated by a space.
        var prefix = locationNote == null ? string.Empty : locationNote + " ";
        var checkedNote = plan.Note;
        // A per-entry library entry the user cannot write: a real edit is refused, and
        // copyTo is the way to get an editable copy.
        var shared = location.PerEntry && !plan.Copied && !ConnectionStore.CanWrite(plan.Before);

        // A dry run and an edit that changes nothing both return here with written=false, before
        // any file is touched. Changes are listed only when there are some, so a dry run setting
        // boltSize to the 20 it already has reads just "Dry run: nothing was written.".
        if (request.DryRun || !changed)
        {
            var lead = request.DryRun
                ? "Dry run: nothing was written. "
                : "Nothing changed: every value was already as given. ";
            var ownedNote = shared
                ? " " + ConnectionStore.Owned(plan.Before) + ": a real edit is refused; copyTo saves your own copy."
                : string.Empty;
            // The path given is the library file, because nothing was stored that could have a
            // path of its own.
            return Result(path, plan, request.DryRun, false, checkedNote,
                prefix + lead +
                (changed ? "Changes: " + string.Join(", ", plan.ChangedPaths) + "." : string.Empty) + ownedNote);
        }

        // A copy is a new entry with the same name in another library, not a rename
        // there: the source stays untouched.
        if (plan.Copied)
            return Copy(location, copyTarget!, plan, checkedNote, prefix);

        // The write gets the caller's base revision and the fingerprint from before the load.
        // Everything after checks the file as it now stands.
        ConnectionStore.WriteEdit(location, plan, request.BaseRevision, fileBefore);

        // Read back what the library reads from disk now.
        var after = ConnectionStore.Load(location with { ReadPath = location.Path, ReadPerEntry = location.PerEntry });
        // Looked up by resultName: the new name after a rename, the old one after a delete.
        var written = ConnectionLibrary.Find(after, resultName);
        // After a delete the entry must be gone; finding it still there fails the call even though
        // the file was written.
        if (plan.Deleted)
        {
            if (written != null)
                throw new InvalidOperationException(
                    $"The library {path} was written but '{resultName}' is still in it when read back.");
        }
        else
        {
            // The read-back must match the plan exactly: the name compared ordinally, the
            // arguments as serialized JSON, the description and both profiles. Any difference is
            // reported as a failed write.
            if (written == null || !string.Equals(written.Name, resultName, StringComparison.Ordinal) ||
                ConnectionLibraryEdit.ArgumentsJson(written) != ConnectionLibraryEdit.ArgumentsJson(plan.After!) ||
                written.Description != plan!.After!.Description ||
                written.PrimaryProfile != plan.After.PrimaryProfile ||
                written.SecondaryProfile != plan.After.SecondaryProfile)
            {
                throw new InvalidOperationException(
                    $"The library {path} was written but '{resultName}' does not read back as edited.");
            }
            // After a rename the old name must no longer resolve to a different entry. An entry
            // that is the written one, or whose name differs from the new name only by case, is
            // not counted. For example, renaming "beam end" to "Beam End" finds the renamed entry
            // under the old name, and that passes.
            if (!string.Equals(plan.Before.Name, resultName, StringComparison.Ordinal))
            {
                var stale = ConnectionLibrary.Find(after, plan.Before.Name);
                if (stale != null && !ReferenceEquals(stale, written) &&
                    !string.Equals(stale.Name, resultName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"The library {path} still holds '{plan.Before.Name}' after the rename.");
                }
            }
        }

        // Reached only after the read-back passed, so the log line records a verified write.
        _logger.LogInformation("Connection library {Path}: {What} '{Name}' ({Paths}), read back OK.",
            path, plan.Deleted ? "deleted" : "edited", plan.Before.Name, string.Join(", ", plan.ChangedPaths));
        // The picture follows the entry: renamed along with it, deleted with it.
        ConnectionPictures.AfterEdit(location, plan.Before.Name,
            plan.Deleted ? null : resultName);

        // The revision is added only when the read-back entry carries one, and is formatted
        // invariantly so the number reads the same on any culture.
        var message = plan.Deleted
            ? $"Deleted '{plan.Before.Name}' from the {location.Scope} library, read back from disk."
            : $"Edited '{resultName}' ({string.Join(", ", plan.ChangedPaths)}), saved and read back from disk." +
              (written?.Revision is { } revision
                  ? " Now revision " + revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
                  : string.Empty) +
              $" Check it with obdedor_apply_connection(name: '{resultName}') as a dry run.";
        // The result shows the entry as read back, and its stored path when it has one; otherwise
        // it shows the plan's after and the library path.
        return Result(written?.StoredPath ?? path, plan with { After = written ?? plan.After },
            false, true, checkedNote, prefix + message);
    }

    /// <summary>copyTo: the edited entry saved as a new one in the target library: write
    /// the copy, then refuse when it does not read back as written.</summary>
    private EditConnectionResultDto Copy(ConnectionStoreLocation source, ConnectionStoreLocation target,
        ConnectionEditPlan plan, string checkedNote, string prefix)
    {
        // Setting Scope changes the plan's own After object, so Save and the result both see the
        // target library.
        var copyEntry = plan.After!;
        copyEntry.Scope = target.Scope;
        var saved = ConnectionStore.Save(target, copyEntry, overwrite: true);
        // The copy must read back with the same arguments JSON, and a copy into a per-entry
        // library must record what it was based on. Otherwise the call fails after the write.
        if (ConnectionLibraryEdit.ArgumentsJson(saved.Entry) != ConnectionLibraryEdit.ArgumentsJson(copyEntry) ||
            saved.Entry.BasedOn == null && target.PerEntry)
        {
            throw new InvalidOperationException(
                $"The copy '{copyEntry.Name}' was written to {saved.Path} but does not read back as written.");
        }
        // The source entry's picture is copied to go with the saved copy.
        ConnectionPictures.CopyAlong(source, plan.Before, target, saved.Entry);
        _logger.LogInformation("Connection library: copied '{Source}' ({SourceScope}) to '{Name}' ({Scope}) at {Path}.",
            plan.Before.Name, source.Scope, copyEntry.Name, target.Scope, saved.Path);
        // The ownership text appears in the message only when it is not empty.
        var owned = ConnectionStore.Owned(plan.Before);
        // Changed paths are listed only when there are more than one, with paths beginning "copyTo
        // " left out. For example, ["copyTo office:X", "boltSize"] gives "Changed in the copy:
        // boltSize.", and a copy with no other change lists nothing.
        var message = $"Copied '{plan.Before.Name}' ({source.Scope} library{(owned.Length == 0 ? string.Empty : ", " + owned)}) " +
                      $"to '{copyEntry.Name}' in the {target.Scope} library: yours" +
                      $"{(saved.Entry.Revision is { } rev ? ", revision " + rev.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty)}" +
                      $", recording what it was based on. " +
                      $"{(plan.ChangedPaths.Count > 1 ? "Changed in the copy: " + string.Join(", ", plan.ChangedPaths.Where(p => !p.StartsWith("copyTo ", StringComparison.Ordinal))) + ". " : string.Empty)}" +
                      $"Apply it with obdedor_apply_connection(name: '{copyEntry.Name}') as a dry run.";
        // The result points at the path the copy was saved to and shows the saved entry as After.
        return Result(saved.Path, plan with { After = saved.Entry }, false, true,
            checkedNote, prefix + message);
    }

    /// <summary>
    /// Success is always true here, since every failure before this point throws. The reported name
    /// is the after name, or the before name for a delete.
    /// </summary>
    private static EditConnectionResultDto Result(string path, ConnectionEditPlan plan, bool dryRun,
        bool written, string? checkedNote, string message) =>
        new(true, plan.After?.Name ?? plan.Before.Name, ToDto(plan.Before), plan.After == null ? null : ToDto(plan.After),
            plan.ChangedPaths, dryRun, plan.Deleted, written, path, checkedNote, message);

    private static ConnectionEntryDto ToDto(ConnectionLibraryEntry e) => ConnectionLibraryTools.ToDto(e);

    /// <summary>The check an entry gets as saved: tool registered, unknown arguments
    /// refused by name, required ones present, the top-level value kinds the schema
    /// declares, and the builder's own nested validation where it has one. A plan entry
    /// is checked as a plan. Returns a note on what was checked.</summary>
    private string ValidateEntry(ConnectionLibraryEntry entry)
    {
        // The rule ties the entry to the tool its arguments are checked against.
        var rule = ConnectionLibrary.RuleFor(entry.Tool);
        // The stored arguments are turned back into JSON so they are checked as the tool would
        // receive them.
        var arguments = JsonSerializer.SerializeToElement(entry.Arguments);
        // CheckArguments refuses unknown names and returns the name-to-value map used by both
        // checks below.
        var argsMap = ConnectionLibraryTools.CheckArguments(_registry, rule, arguments);
        if (!_registry.TryGetTool(rule.Tool, out var target, out var targetGroup,
                out var targetEnabled))
            throw new InvalidOperationException($"{rule.Tool} is not registered on this server.");
        // All schema problems are gathered and reported in one message, not just the first.
        var problems = SchemaProblems(target!, argsMap);
        if (problems.Count > 0)
            throw new ArgumentException($"{rule.Tool}: {string.Join("; ", problems)}. Nothing was changed.");
        // A plan entry returns CheckPlanEntry's note and skips the builder checks below.
        if (rule.Tool == "obdedor_run_plan")
            return ConnectionLibraryTools.CheckPlanEntry(_registry, entry);

        // A null means no builder check exists for this tool, and the note then says nested values
        // wait for the next apply.
        var nested = NestedCheck(rule.Tool, argsMap);
        return "Checked now: no member or run keys, argument names known to " + rule.Tool +
               ", required ones present, top-level value types" +
               (nested == null
                   ? ". Nested values (objects and array items) are checked on the next apply: run obdedor_apply_connection dryRun."
                   : "; " + nested + ".");
    }

    /// <summary>Checks the top-level values against the tool's input schema: the types
    /// the schema declares (null passes for an optional argument) and the values an enum
    /// lists.</summary>
    internal static List<string> SchemaProblems(McpServerTool target,
        IReadOnlyDictionary<string, JsonElement> args)
    {
        var problems = new List<string>();
        // A schema that is not an object or declares no properties: nothing to check.
        var schema = target.ProtocolTool.InputSchema;
        if (schema.ValueKind != JsonValueKind.Object || !schema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object)
            return problems;

        // Without a "required" array no argument counts as required, so every null value passes as
        // omitted.
        var required = schema.TryGetProperty("required", out var requiredEl) &&
                       requiredEl.ValueKind == JsonValueKind.Array
            ? requiredEl.EnumerateArray().Select(n => n.GetString() ?? string.Empty).ToList()
            : new List<string>();

        // Extra NAMES do not fail here: CheckArguments already refused any name the schema
        // does not declare. What remains is the kind check: a top-level value the
        // declared type cannot take.
        foreach (var supplied in args)
        {
            // An argument with no object schema of its own has nothing to check here.
            if (!properties.TryGetProperty(supplied.Key, out var declared) ||
                declared.ValueKind != JsonValueKind.Object)
                continue;
            var value = supplied.Value;
            // A null for a required argument is not skipped. It fails the type check unless its
            // types include "null".
            if (value.ValueKind == JsonValueKind.Null && !required.Contains(supplied.Key))
                continue; // a null optional argument counts as omitted
            if (declared.TryGetProperty("type", out var typeEl))
            {
                // type may be one string or a list. For example, ["integer","null"] accepts 20 or
                // null but not "20".
                var types = typeEl.ValueKind == JsonValueKind.Array
                    ? typeEl.EnumerateArray().Select(t => t.GetString() ?? string.Empty).ToList()
                    : new List<string> { typeEl.GetString() ?? string.Empty };
                // An empty type list checks nothing. A failed type check skips the enum check for
                // that argument.
                if (types.Count > 0 && !types.Any(t => Matches(t, value)))
                {
                    // "null" is left out of the wording. For example, "20" given for an integer
                    // boltSize reads "'boltSize' must be integer, not text".
                    problems.Add($"'{supplied.Key}' must be {string.Join(" or ", types.Where(t => t != "null"))}, not {Describe(value)}");
                    continue;
                }
            }
            // Only string values are compared with the enum, and ordinally, so "m20" fails against
            // "M20". A number given where the enum lists strings is not refused here.
            if (declared.TryGetProperty("enum", out var enumEl) && enumEl.ValueKind == JsonValueKind.Array &&
                value.ValueKind == JsonValueKind.String &&
                !enumEl.EnumerateArray().Any(o => o.ValueKind == JsonValueKind.String &&
                    string.Equals(o.GetString(), value.GetString(), StringComparison.Ordinal)))
            {
                // Every enum option is listed, whatever its kind, in the JSON element's own text
                // form.
                problems.Add($"'{supplied.Key}' must be one of " +
                             string.Join(", ", enumEl.EnumerateArray().Select(o => o.ToString())));
            }
        }
        return problems;
    }

    /// <summary>
    /// "integer" takes a number that fits a long, or any whole-valued number. For example, 20 and
    /// 1e20 pass and 15.5 fails.
    /// </summary>
    private static bool Matches(string type, JsonElement value) => type switch
    {
        // "string" matches any string, "number" any number, "integer" an integral number,
        // "boolean" either boolean, "array" an array, "object" an object, "null" null.
        "string" => value.ValueKind == JsonValueKind.String,
        "number" => value.ValueKind == JsonValueKind.Number,
        "integer" => value.ValueKind == JsonValueKind.Number &&
                     (value.TryGetInt64(out _) || IsWhole(value)),
        "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
        "array" => value.ValueKind == JsonValueKind.Array,
        "object" => value.ValueKind == JsonValueKind.Object,
        "null" => value.ValueKind == JsonValueKind.Null,
        _ => true, // an unknown type will not be guessed at
    };

    /// <summary>
    /// A value within 1e-9 of its rounding counts as whole, so 15.0000000001 passes as an integer.
    /// </summary>
    private static bool IsWhole(JsonElement value) =>
        value.TryGetDouble(out var d) && Math.Abs(d - Math.Round(d)) < 1e-9;

    /// <summary>
    /// Anything that is not a string, number, boolean, array or object, null included, is described
    /// as "null".
    /// </summary>
    private static string Describe(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => "text",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "true/false",
        JsonValueKind.Array => "an array",
        JsonValueKind.Object => "an object",
        _ => "null",
    };

    /// <summary>The tool's own builder validation for the nested arguments it has one for
    /// (no model needed); null when there is none.</summary>
    private static string? NestedCheck(string tool, IReadOnlyDictionary<string, JsonElement> args)
    {
        // Only JsonException, thrown when a nested value cannot be read into its DTO, is turned
        // into an ArgumentException. Exceptions the validators throw pass through as they are.
        try
        {
            // The order matters: a plate connection that has a cleat argument gets only the cleat
            // validation, never the general plate validation below.
            if (tool == "obdedor_build_plate_connection" && args.ContainsKey("cleat"))
            {
                // A cleat key holding null reads as null and is replaced by an empty cleat DTO, so
                // the validation still runs.
                var cleat = Read<PlateCleatDto>(args, "cleat") ?? new PlateCleatDto();
                var material = args.TryGetValue("plateMaterial", out var matEl) &&
                               matEl.ValueKind == JsonValueKind.String
                    ? matEl.GetString() : null;
                PlateConnectionTools.ValidateCleat(cleat,
                    Read<List<PlateConnectionPlateDto>>(args, "plates"),
                    Read<List<PlateConnectionBoltsDto>>(args, "bolts"),
                    Read<List<PlateConnectionWeldDto>>(args, "welds"),
                    Read<PlateConnectionFittingDto>(args, "fitting"), material);
                return "cleat passed the plate builder's own cleat validation " +
                       "(member-dependent checks run on apply)";
            }
            if (tool == "obdedor_build_plate_connection")
            {
                // No members exist without a model, so the first two arguments are null and only
                // the given parts are checked.
                PlateConnectionValidation.Validate(null, null,
                    Read<List<PlateConnectionPlateDto>>(args, "plates"),
                    Read<List<PlateConnectionBoltsDto>>(args, "bolts"),
                    Read<List<PlateConnectionWeldDto>>(args, "welds"),
                    Read<PlateConnectionFittingDto>(args, "fitting"),
                    args.TryGetValue("plateMaterial", out var matEl) &&
                    matEl.ValueKind == JsonValueKind.String ? matEl.GetString() : null,
                    false, false);
                return "plates, bolts, welds and fitting passed the plate builder's own validation " +
                       "(member-dependent checks run on apply)";
            }
            // Again the order matters: plateThickness or bolts routes a splice to the
            // hollow-section checks, and only a splice with neither reaches the flange and web
            // plate checks.
            if (tool == "obdedor_build_splice_connection" &&
                (args.ContainsKey("plateThickness") || args.ContainsKey("bolts")))
            {
                HollowSpliceConnectionTools.ValidateBolts(Read<HollowSpliceBoltsDto>(args, "bolts"));
                HollowSpliceConnectionTools.ValidateHaunches(Read<HollowSpliceHaunchesDto>(args, "haunches"));
                return "bolts and haunches passed the hollow-section splice's own validation " +
                       "(member-dependent checks run on apply)";
            }
            if (tool == "obdedor_build_splice_connection")
            {
                // SpliceValidation gathers its problems into this list, and they are thrown
                // together joined with " | ".
                var problems = new List<string>();
                SpliceValidation.ValidateParts(Read<SpliceFlangePlatesDto>(args, "flangePlates"),
                    Read<SpliceWebPlatesDto>(args, "webPlates"), problems);
                if (problems.Count > 0) throw new ArgumentException(string.Join(" | ", problems));
                return "flangePlates and webPlates passed the splice builder's own validation " +
                       "(member-dependent checks run on apply)";
            }
            if (tool == "obdedor_build_base_plate_connection")
            {
                // A missing or non-number value is checked as its default: 0 for the sizes and
                // offsets, 50 for maxFit, 6 for weldSize.
                var thickness = Number(args, "plateThickness", 0);
                var plateLength = Number(args, "plateLength", 0);
                var plateWidth = Number(args, "plateWidth", 0);
                var anchorRods = Read<BasePlateAnchorRodsDto>(args, "anchorRods");
                var offsetAlong = Number(args, "offsetAlong", 0);
                var offsetAcross = Number(args, "offsetAcross", 0);
                var material = args.TryGetValue("plateMaterial", out var matEl) &&
                               matEl.ValueKind == JsonValueKind.String
                    ? matEl.GetString() : null;
                // These two stay null unless a number is given, so an absent level or offset is
                // not checked as 0.
                double? plateTopLevel = args.TryGetValue("plateTopLevel", out var elevEl) &&
                                        elevEl.ValueKind == JsonValueKind.Number
                    ? elevEl.GetDouble() : null;
                var maxFit = Number(args, "maxFit", 50);
                var weldSize = Number(args, "weldSize", 6);
                var stiffeners = Read<List<BasePlateStiffenerDto>>(args, "stiffeners");
                // Both flags are always passed as false here.
                var primaryAxis = false;
                var beamCap = false;
                double? topOffset = args.TryGetValue("plateTopOffset", out var toEl) &&
                                    toEl.ValueKind == JsonValueKind.Number
                    ? toEl.GetDouble() : null;
                BasePlateConnectionTools.Validate(null, thickness, plateLength, plateWidth,
                    anchorRods, offsetAlong, offsetAcross, material, plateTopLevel, maxFit,
                    weldSize, stiffeners, primaryAxis, beamCap, topOffset);
                return "the plate sizes, anchorRods and stiffeners passed the base plate builder's " +
                       "own validation (column-dependent checks run on apply)";
            }
            // The number is validated only when it is an integer that fits an int. A value such as
            // 15.5 is not checked here.
            if (tool == "obdedor_insert_component")
            {
                // The component's own number and the attribute list, checked against its
                // limits the way a direct run checks them.
                if (args.TryGetValue("number", out var numEl) &&
                    numEl.ValueKind == JsonValueKind.Number && numEl.TryGetInt32(out var number))
                    ComponentValidation.ValidateNumber(number);
                // attributesFile must be a simple file name, the same rule a direct run applies.
                if (args.TryGetValue("attributesFile", out var fileEl) &&
                    fileEl.ValueKind == JsonValueKind.String)
                    OutputPathValidation.RequireSimpleFileName(fileEl.GetString() ?? string.Empty, "attributesFile");
                var attributes = Read<List<ComponentAttributeDto>>(args, "attributes");
                if (attributes != null)
                    ComponentValidation.ParseAttributes(attributes);
                return "number, attributesFile and attributes passed the component inserter's own validation";
            }
        }
        catch (JsonException exception)
        {
            throw new ArgumentException($"A nested value has the wrong shape: {exception.Message}", exception);
        }
        // Tools without a branch above get no nested check here.
        return null;
    }

    /// <summary>
    /// A missing key or a non-number value gives the default, so a string "20" reads as the default
    /// here.
    /// </summary>
    private static double Number(IReadOnlyDictionary<string, JsonElement> args, string key, double defaultValue = 0) =>
        args.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : defaultValue;

    // Property names match regardless of case.
    private static readonly JsonSerializerOptions DtoJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A missing, undefined or null value gives null. Otherwise the raw JSON is deserialized
    /// case-insensitively, and a shape mismatch throws JsonException, which NestedCheck reports.
    /// </summary>
    private static T? Read<T>(IReadOnlyDictionary<string, JsonElement> args, string key) where T : class =>
        args.TryGetValue(key, out var el) && el.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? JsonSerializer.Deserialize<T>(el.GetRawText(), DtoJson)
            : null;
}
