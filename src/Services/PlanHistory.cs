using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services;

/// <summary>
/// Records every obdedor_ run in the project folder's <c>history/</c> subfolder, so an undo can restore the attributes a run changed,
/// delete the objects it created, and re-create the ones it deleted. Each entry names the steps of its run, what they created and
/// changed, what they deleted (as records a re-creation can use), and the steps whose changes an undo cannot put back.
/// Ids an entry names are carried across renumberings and re-creations, so a later undo still finds the objects.
/// </summary>
public static class PlanHistory
{
    /// The format this server writes; an entry from a newer server is of no use to an older one.
    public const int Format = 2;

    /// The project folder's subfolder for recorded runs.
    public const string FolderName = "history";

    /// The most fingerprints an entry keeps.
    public const int MaxFingerprints = 20_000;

    /// Files kept per model; older ones are thinned.
    public const int MaxFiles = 300;

    /// Deleted records kept per entry; a bigger delete records the first of them and says the rest are not re-created.
    public const int MaxDeleted = 5000;

    /// The tool whose deletes are undone by re-creation.
    public const string DeleteTool = "obdedor_delete_objects";

    /// The tool whose <c>setMain</c> changes a component's main part.
    public const string AssemblyTool = "obdedor_add_to_assembly";

    /// The change kind that records a component's previous main member without snapshotting the whole component.
    public const string MainPartKind = "mainPart";

    /// The change kind that links a shared bolt group to the end plate it attaches.
    public const string BoltPartKind = "boltPart";

    /// The prefix of every attribute a component change may record; <c>attr.Name</c> beside <c>attrType.Name</c>, which keeps the type.
    public const string AttributePrefix = "attr.";

    private static readonly HashSet<string> ClaimedRunIds = new(StringComparer.Ordinal);
    /// The tools whose structured answer names their shared bolt groups.
    public static readonly IReadOnlyCollection<string> SharedBoltTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_build_end_plate_connection", "obdedor_apply_connection",
    };

    /// The tools whose write is put back by restoring the recorded attribute values.
    public static readonly IReadOnlyCollection<string> RestorableTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "obdedor_modify_parts", "obdedor_set_user_properties", "obdedor_modify_part_handles", "obdedor_move_objects",
        "obdedor_modify_welds", "obdedor_modify_bolt_groups", "obdedor_modify_component",
    };

    /// The bolt-group fields that follow from others and are not recorded for a restore.
    private static readonly HashSet<string> DerivedBoltFields = new(StringComparer.Ordinal) { "boltCount" };

    /// The entry file format: indented, so a user can read what their model recorded.
    public static readonly JsonSerializerOptions FileOptions = new(ToolJson.Options) { WriteIndented = true };

    // ------------------------------------------------------------------
    //  Where and how the entries are kept
    // ------------------------------------------------------------------

    /// The folder a model's runs are kept in: the model's project folder, under <c>history/</c>.
    public static string Folder(ConnectionLibrarySettings settings, string? modelName, string? modelPath)
        => Path.Combine(ConnectionLibrary.ProjectFolderFor(settings with { Location = "server" }, modelName, modelPath), FolderName);

    /// Whether a run id may name a file: the form this server mints.
    public static bool IsValidRunId(string runId)
        => !string.IsNullOrEmpty(runId) && runId.Length <= 40 && runId.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-' or '_');

    /// A fresh run id: lower-case hex, safe in a file name.
    public static string NewRunId() => Guid.NewGuid().ToString("N")[..12];

    /// Claims a run id for writing. False if the id was already claimed by a run in this process; true when the caller may write the file.
    public static bool ClaimRunId(string runId)
    {
        // Claims may come from runs on several threads, so the set is locked.
        lock (ClaimedRunIds)
        {
            // Add returns false for an id already claimed, so two runs in one process never write
            // under the same id.
            return ClaimedRunIds.Add(runId);
        }
    }

    /// The file name of a run's entry: its time (UTC, to the second, zero-padded, so name order is time order) and its id.
    public static string FileName(DateTime timeUtc, string runId)
        => timeUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + runId + ".json";

    /// <summary>The model's name, trimmed and without its <c>.db1</c> extension.</summary>
    public static string DisplayName(string modelName)
    {
        var name = (modelName ?? string.Empty).Trim();
        // For example, " Bridge.db1 " gives "Bridge". The extension is matched in any case.
        return name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// Writes an entry under its file name through a temporary file, so an interrupted write never leaves a half-written,
    /// unreadable entry, then thins the oldest files beyond the cap.
    public static string Write(string folder, PlanHistoryEntry entry)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName(entry.Time, entry.RunId));
        var temp = path + ".tmp";
        // The full text goes to the temporary file first, so the entry file only ever holds a
        // complete write.
        File.WriteAllText(temp, JsonSerializer.Serialize(entry, FileOptions));
        // File.Move on .NET Framework does not overwrite an existing file, so a file left under
        // the same name is removed first.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        File.Move(temp, path);
        // Thinning runs after every write, so the folder settles at MaxFiles entries.
        Trim(folder);
        HistoryCapture.NoteRunRecorded();
        return path;
    }

    /// An independent copy of an entry, for an undo to work on while the recorded one stays untouched.
    public static PlanHistoryEntry Copy(PlanHistoryEntry entry)
    {
        var copy = JsonSerializer.Deserialize<PlanHistoryEntry>(
            JsonSerializer.Serialize(entry, FileOptions), FileOptions)!;
        // The serializer round trip loses the case-insensitive key comparer, so the fingerprints
        // are rebuilt with one.
        copy.Fingerprints = new Dictionary<string, Dictionary<string, string>>(copy.Fingerprints ?? [], StringComparer.OrdinalIgnoreCase);
        return copy;
    }

    /// Whether an entry records nothing for an undo to change: nothing created, modified, deleted or named as not undoable.
    public static bool IsEmpty(PlanHistoryEntry entry)
        => entry.Created.Count == 0 && entry.Modified.Count == 0 && entry.NotUndoable.Count == 0 && (entry.Deleted?.Count ?? 0) == 0;

    /// Overwrites an entry file with its full content, through a temporary file.
    public static void Rewrite(string path, PlanHistoryEntry entry)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(entry, FileOptions));
        // File.Delete does not throw when the file is already missing.
        File.Delete(path);
        File.Move(temp, path);
    }

    /// Every parseable entry in the folder, newest first, with the names of the files that could not be read.
    public static List<(string Path, PlanHistoryEntry Entry)> LoadAll(string folder, List<string> problems)
    {
        var loaded = new List<(string Path, PlanHistoryEntry Entry)>();
        if (!Directory.Exists(folder))
        {
            return loaded;
        }

        // Names start with the time, so ordinal descending order is newest first.
        foreach (var path in Directory.GetFiles(folder, "*.json").OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal))
        {
            var entry = Load(path, problems);
            if (entry != null)
            {
                loaded.Add((path, entry));
            }
        }

        return loaded;
    }

    /// Reads one entry file; null (and a reason in <paramref name="problems"/>) if it cannot be used by this server.
    public static PlanHistoryEntry? Load(string path, List<string> problems)
    {
        try
        {
            var entry = JsonSerializer.Deserialize<PlanHistoryEntry>(File.ReadAllText(path), FileOptions);
            if (entry == null || string.IsNullOrEmpty(entry.RunId))
            {
                problems.Add(Path.GetFileName(path) + ": not a history entry.");
                return null;
            }

            // A newer format may hold fields this server cannot act on, so such an entry is
            // refused.
            if (entry.Format > Format)
            {
                problems.Add(Path.GetFileName(path) + $": written by a newer server (format {entry.Format}).");
                return null;
            }

            // Deserialization gives default-comparer dictionaries and can leave lists null. These
            // lines restore the case-insensitive lookups and the empty lists the rest of the class
            // expects.
            entry.Fingerprints = new Dictionary<string, Dictionary<string, string>>(entry.Fingerprints ?? [], StringComparer.OrdinalIgnoreCase);
            entry.Steps ??= [];
            entry.Created ??= [];
            entry.Modified ??= [];
            entry.NotUndoable ??= [];
            return entry;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            problems.Add(Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    /// Keeps the newest <see cref="MaxFiles"/> entries in a folder, deleting the rest.
    private static void Trim(string folder)
    {
        try
        {
            foreach (var excess in Directory.GetFiles(folder, "*.json")
                .OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal)
                .Skip(MaxFiles))
            {
                File.Delete(excess);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted now stays; the next write thins the folder again.
        }
    }

    // ------------------------------------------------------------------
    //  What a run records
    // ------------------------------------------------------------------

    /// <summary>Builds the entry for a run out of what its steps did: the ids of the model objects it created, and a change entry a
    /// reader can act on for every step that wrote. A step the server cannot state an effect for is named as not undoable, so an
    /// undo never claims to have reversed something it did not.</summary>
    public static PlanHistoryEntry BuildRun(
        string runId,
        DateTime timeUtc,
        IReadOnlyList<PlanHistoryStepInput> steps,
        bool committed,
        string? commitMessage,
        string? commitError,
        string? stopped,
        IReadOnlyCollection<string>? rolledBack,
        string? client)
    {
        // Compared without case, like every id set in this class.
        var gone = new HashSet<string>(rolledBack ?? [], StringComparer.OrdinalIgnoreCase);
        var entry = new PlanHistoryEntry
        {
            RunId = runId,
            Time = timeUtc,
            Client = client,
            Committed = committed,
            CommitMessage = commitMessage,
            CommitError = commitError,
            Stopped = stopped,
            RolledBack = gone.Count == 0 ? null : [.. gone],
        };
        foreach (var step in steps)
        {
            // Only "ok" and "failed" steps are recorded. A failed step may still have written part
            // of its change, so it is kept; every other status is left out of the entry entirely.
            if (step.Status is not ("ok" or "failed"))
            {
                continue;
            }

            // The script's capture record is looked up once and used twice: for its created ids
            // here and for its changes in AddScript. When it resolves, its created list replaces
            // the step's own.
            var record = step.Tool == "obdedor_run_script" && step.Writes ? ScriptRecordOf(step.Result) : null;
            // Ids the caller rolled back no longer exist, so they are kept out of both the step
            // and the entry created lists.
            var created = (record?.Created ?? step.Created).Where(c => !gone.Contains(c)).ToList();
            entry.Steps.Add(new PlanHistoryStep
            {
                Id = step.Id,
                Tool = step.Tool,
                Status = step.Status,
                Created = created.Count == 0 ? null : created,
                Args = step.Args?.ToDictionary(a => a.Key, a => a.Value.Clone(), StringComparer.Ordinal),
            });
            entry.Created.AddRange(created);
            if (!step.Writes)
            {
                continue;
            }

            // Shared bolt groups are recorded only from a step that succeeded.
            if (step.Status == "ok" && SharedBoltTools.Contains(step.Tool))
            {
                entry.Modified.AddRange(SharedBoltChanges(step.Id, step.Tool, step.Result));
            }

            if (step.Tool == "obdedor_run_script")
            {
                AddScript(entry, step, record);
                continue;
            }

            // A setMain reply that shows a real main-part change is recorded as that change alone.
            // Any other reply falls through to the checks below and ends at NotUndoableReason.
            if (step.Tool == AssemblyTool)
            {
                var changes = MainPartChanges(step.Id, step.Result);
                if (changes is { Count: > 0 })
                {
                    entry.Modified.AddRange(changes);
                    continue;
                }
            }

            if (RestorableTools.Contains(step.Tool))
            {
                // A captured change list, when present, replaces what the answer shows. The
                // captured changes are stamped with this step's id and tool in place. With no
                // capture, the answer is parsed instead.
                entry.Modified.AddRange(step.Captured?.Changes?.Select(c =>
                    {
                        c.Step = step.Id;
                        c.Tool = step.Tool;
                        return c;
                    }) ?? ChangesOf(step.Id, step.Tool, step.Result));
                if (step.Tool == "obdedor_modify_component")
                {
                    // A component changed from an attribute file: the values it loaded were not read before it ran, so an undo
                    // puts back only the attributes the tool listed.
                    var csv = Text(step.Args, "attributesFile");
                    if (!string.IsNullOrEmpty(csv))
                    {
                        entry.NotUndoable.Add(new PlanHistoryNote
                        {
                            Step = step.Id,
                            Tool = step.Tool,
                            Reason = $"it loaded the attribute file '{csv}', whose values were not read before; an undo puts back only the attributes it listed",
                        });
                    }
                }

                continue;
            }

            // A delete is re-creatable only when its objects were captured beforehand. Without a
            // capture it reaches NotUndoableReason, which names it as not undoable.
            var captured = step.Tool == DeleteTool ? step.Captured : null;
            if (captured != null)
            {
                AddDeleted(entry, step.Id, captured);
                continue;
            }

            // Null for creators and restorable tools: their effect is already described by the
            // created ids or the change entries.
            var reason = NotUndoableReason(step.Tool, step.Creates);
            if (reason != null)
            {
                entry.NotUndoable.Add(new PlanHistoryNote { Step = step.Id, Tool = step.Tool, Reason = reason });
            }
        }

        entry.Summary = RunSummary(entry);
        return entry;
    }

    /// <summary>The capture record of a <c>obdedor_run_script</c> reply, resolved from the id the script-change notice names in the result;
    /// null when the result carries no id or the registry no longer holds the record.</summary>
    internal static ScriptChangeRecord? ScriptRecordOf(JsonObject? result)
    {
        if (Prop(result, "record") is not JsonObject record || Str(record, "id") is not { } id)
        {
            return null;
        }

        return ScriptChangeRecords.Get(id);
    }

    /// <summary>Fills a run script's entry: its model changes from the capture record (its effect on each object), or a note that its
    /// changes were not recorded.</summary>
    private static void AddScript(PlanHistoryEntry entry, PlanHistoryStepInput step, ScriptChangeRecord? record)
    {
        if (record == null)
        {
            var noted = Prop(step.Result, "record") is JsonObject r && Str(r, "note") is { Length: > 0 } note ? $" ({note.TrimEnd('.')})" : string.Empty;
            entry.NotUndoable.Add(new PlanHistoryNote
            {
                Step = step.Id,
                Tool = step.Tool,
                Reason = "its model changes were not recorded for an undo" + noted + "; obdedor_audit_model checks what it changed",
            });
            return;
        }

        entry.Modified.AddRange(record.Changes.Select(c => new PlanHistoryChange
        {
            Step = step.Id,
            Tool = step.Tool,
            Object = c.Object,
            Kind = c.Kind,
            Fields = c.Fields,
            PartType = c.PartType,
            PointsBefore = c.PointsBefore,
            PointsAfter = c.PointsAfter,
            Move = c.Move,
        }));
        if (record.Deleted.Count > 0)
        {
            entry.Deleted ??= [];
            // The MaxDeleted cap is shared by every step of the run. A script that runs after an
            // earlier delete gets only the room that delete left, and Max(0, …) keeps the count
            // from going negative.
            var room = Math.Max(0, MaxDeleted - entry.Deleted.Count);
            foreach (var d in record.Deleted.Take(room))
            {
                d.Step = step.Id;
                entry.Deleted.Add(d);
            }

            if (record.Deleted.Count > room)
            {
                entry.NotUndoable.Add(new PlanHistoryNote
                {
                    Step = step.Id,
                    Tool = step.Tool,
                    Reason = $"{record.Deleted.Count - room} deleted object(s) over the {MaxDeleted} recorded per run are not re-created by an undo",
                });
            }

            // An empty list is set back to null, so a run that deleted nothing writes no "deleted"
            // list and IsEmpty reads it as zero.
            if (entry.Deleted.Count == 0)
            {
                entry.Deleted = null;
            }
        }

        if (record.CreatedThenDeleted > 0)
        {
            entry.CreatedThenDeleted = (entry.CreatedThenDeleted ?? 0) + record.CreatedThenDeleted;
        }

        // Calls the script made that were not recorded join its own notes in one reason. At most
        // six are spelled out: with 9 notes, six are listed and then "and 3 more".
        var notes = record.NotUndoable.Concat((record.NotRecorded ?? []).Select(n => $"the write call {n} is not recorded")).ToList();
        if (notes.Count > 0)
        {
            entry.NotUndoable.Add(new PlanHistoryNote
            {
                Step = step.Id,
                Tool = step.Tool,
                Reason = string.Join("; ", notes.Take(6)) + (notes.Count > 6 ? $"; and {notes.Count - 6} more" : string.Empty) + "; obdedor_audit_model checks what an undo leaves",
            });
        }
    }

    /// <summary>Adds a obdedor_delete_objects step's captured answer to the entry: the records to re-create, and why any could not be.</summary>
    private static void AddDeleted(PlanHistoryEntry entry, string step, HistoryCapture.Collector captured)
    {
        entry.Deleted ??= [];
        // Room left under the per-run cap. For example, 4800 records already held and 300 captured
        // leaves room for 200, so 100 are reported as not re-created.
        var room = Math.Max(0, MaxDeleted - entry.Deleted.Count);
        var records = captured.Deleted;
        foreach (var deleted in records.Take(room))
        {
            deleted.Step = step;
            entry.Deleted.Add(deleted);
        }

        var notes = new List<string>(captured.Notes);
        if (records.Count > room)
        {
            // This note goes first so the count of objects that will not come back is the first
            // thing read.
            notes.Insert(0, $"{records.Count - room} deleted object(s) over the {MaxDeleted} recorded per run are not re-created by an undo");
        }

        if (notes.Count > 0)
        {
            entry.NotUndoable.Add(new PlanHistoryNote
            {
                Step = step,
                Tool = DeleteTool,
                Reason = string.Join("; ", notes.Take(6)) + (notes.Count > 6 ? $"; and {notes.Count - 6} more" : string.Empty),
            });
        }

        // A delete that captured nothing leaves no empty list behind.
        if (entry.Deleted.Count == 0)
        {
            entry.Deleted = null;
        }
    }

    /// A reading summary of a run for <c>obdedor_model_history</c>: what it created, changed and could not undo.
    public static string RunSummary(PlanHistoryEntry entry)
    {
        var parts = new List<string>();
        void count(int n, string what)
        {
            if (n > 0)
            {
                parts.Add(n.ToString(CultureInfo.InvariantCulture) + $" {what}");
            }
        }

        count(entry.Created.Count, "created");
        // Changed objects are counted once each, however many changes name them.
        count(entry.Modified.Select(m => m.Object).Distinct(StringComparer.OrdinalIgnoreCase).Count(), "modified");
        count(entry.Deleted?.Count ?? 0, "deleted");
        // These are objects made and removed inside one run; they need no undo.
        count(entry.CreatedThenDeleted ?? 0, "created and deleted again by the run");
        count(entry.NotUndoable.Count, "step(s) not undoable");
        return parts.Count == 0 ? "nothing recorded" : string.Join(", ", parts);
    }

    /// The reason obdedor_model_history names a step's changes as not undoable, or null when the step describes its own effect (a creator, or <see cref="RestorableTools"/>).
    public static string? NotUndoableReason(string tool, bool creates)
    {
        // Checked before the creator test, because this tool creates objects yet only the ones its
        // answer names are recorded.
        if (tool == "obdedor_apply_connection")
        {
            return "only the objects its answer names are recorded, so an undo deletes those (with several joints, the first joint's parts); check the other joints";
        }

        // Creators and restorable tools describe their own effect, so they carry no note.
        if (creates || RestorableTools.Contains(tool))
        {
            return null;
        }

        return tool switch
        {
            DeleteTool => "what it deleted was not captured before the delete, so an undo cannot re-create it",
            "obdedor_split_members" or "obdedor_combine_members" => "a split or combine has no clean inverse (it replaces members; their details move with them), so it is not undone",
            _ => "its changes are not recorded for an undo yet (recorded: what the creating tools made, obdedor_delete_objects, obdedor_modify_parts, obdedor_modify_part_handles, obdedor_set_user_properties, obdedor_move_objects, obdedor_modify_welds, obdedor_modify_bolt_groups, obdedor_modify_component, obdedor_add_to_assembly setMain)",
        };
    }

    /// <summary>The <see cref="PlanHistoryChange"/> entries a step's structured answer proves it wrote: per-part attributes and
    /// user properties, handle coordinates, moves, weld and bolt-group fields, and component attributes with their types.
    /// Rows the answer does not show as changed produce no entry.</summary>
    public static List<PlanHistoryChange> ChangesOf(string step, string tool, JsonObject? result)
    {
        var changes = new List<PlanHistoryChange>();
        if (result == null)
        {
            return changes;
        }

        switch (tool)
        {
            case "obdedor_modify_parts":
            {
                foreach (var row in Rows(result, "results"))
                {
                    var fields = new Dictionary<string, string?>(StringComparer.Ordinal);
                    var changed = Str(row, "message")?.StartsWith("Modified", StringComparison.Ordinal) ?? false;
                    foreach (var change in Rows(row, "changes"))
                    {
                        if (Str(change, "field") is not { } field)
                        {
                            continue;
                        }

                        // A read-back counts as proof of a write even when the row's message does
                        // not start with "Modified".
                        changed |= Prop(change, "readBack") != null;
                        var before = Str(change, "before");
                        // "(not set)" before a user property means it had no value. Null records
                        // that the undo should clear it rather than write that text back.
                        fields[field] = field.StartsWith("uda.", StringComparison.Ordinal) && before == "(not set)" ? null : before;
                    }

                    // A row is recorded only when it shows a write and names at least one field.
                    if (!changed || fields.Count == 0)
                    {
                        continue;
                    }

                    if (Str(row, "guid") is not { } guid)
                    {
                        continue;
                    }

                    changes.Add(new PlanHistoryChange { Step = step, Tool = tool, Object = guid, Kind = "fields", Fields = fields });
                }

                break;
            }

            case "obdedor_set_user_properties":
            {
                foreach (var row in Rows(result, "results"))
                {
                    var fields = new Dictionary<string, string?>(StringComparer.Ordinal);
                    foreach (var property in Rows(row, "properties"))
                    {
                        if (Bool(property, "success") != true || Str(property, "name") is not { } name || Str(property, "before") is not { } before)
                        {
                            continue;
                        }

                        // Only properties whose write succeeded and whose earlier value was read
                        // are recorded.
                        fields["uda." + name] = before == "(not set)" ? null : before;
                    }

                    foreach (var cleared in Rows(row, "cleared"))
                    {
                        // A cleared property is recorded only when the answer says what it was
                        // cleared to; its earlier value may be null.
                        if (Str(cleared, "name") is { } name && Str(cleared, "clearedTo") != null)
                        {
                            fields["uda." + name] = Str(cleared, "previousValue");
                        }
                    }

                    if (fields.Count == 0)
                    {
                        continue;
                    }

                    if (Str(row, "guid") is not { } guid)
                    {
                        continue;
                    }

                    changes.Add(new PlanHistoryChange { Step = step, Tool = tool, Object = guid, Kind = "fields", Fields = fields });
                }

                break;
            }

            case "obdedor_modify_part_handles":
            {
                foreach (var row in Rows(result, "parts"))
                {
                    var outcome = Str(row, "outcome");
                    var after = Points(Prop(row, "pointsReadBack"));
                    // A failed row still counts when it has read-back points, since the handles
                    // may have moved anyway. Any other outcome is skipped.
                    if (outcome is not ("modified" or "unconfirmed") && (outcome != "failed" || after == null))
                    {
                        continue;
                    }

                    // Without the points before the change there is nothing to restore, so the row
                    // is dropped.
                    if (Points(Prop(row, "pointsBefore")) is not { } before)
                    {
                        continue;
                    }

                    if (Str(row, "guid") is not { } guid)
                    {
                        continue;
                    }

                    changes.Add(new PlanHistoryChange
                    {
                        Step = step, Tool = tool, Object = guid, Kind = "points",
                        PartType = Str(row, "partType"), PointsBefore = before, PointsAfter = after ?? Points(Prop(row, "pointsPlanned")),
                    });
                }

                break;
            }

            case "obdedor_move_objects":
            {
                var translation = Prop(result, "translation") as JsonObject;
                var rotation = Prop(result, "rotation") as JsonObject;
                foreach (var row in Rows(result, "results"))
                {
                    // Objects moved along with their assembly are left out; only objects moved
                    // directly get a move entry.
                    if (Bool(row, "success") != true || Str(row, "guid") is not { } guid || Prop(row, "movedWithAssembly") != null)
                    {
                        continue;
                    }

                    // One translation and rotation apply to every row. An axis missing from the
                    // answer counts as 0.
                    var move = new PlanHistoryMove { Dx = Num(translation, "dx") ?? 0, Dy = Num(translation, "dy") ?? 0, Dz = Num(translation, "dz") ?? 0 };
                    if (rotation != null)
                    {
                        move.About = Point(Prop(rotation, "about"));
                        move.Axis = Point(Prop(rotation, "axis"));
                        move.AngleDegrees = Num(rotation, "angleDegrees") ?? 0;
                    }

                    changes.Add(new PlanHistoryChange { Step = step, Tool = tool, Object = guid, Kind = "move", Move = move });
                }

                break;
            }

            case "obdedor_modify_welds":
            case "obdedor_modify_bolt_groups":
            {
                var prefix = tool == "obdedor_modify_welds" ? "weld." : "bolt.";
                foreach (var row in Rows(result, "results"))
                {
                    var message = Str(row, "message") ?? string.Empty;
                    // Both messages mean the write was taken. Any other row is treated as not
                    // written.
                    if (!message.StartsWith("Modified", StringComparison.Ordinal) && !message.StartsWith("Tekla accepted the change", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var fields = new Dictionary<string, string?>(StringComparer.Ordinal);
                    foreach (var change in Rows(row, "changes"))
                    {
                        // boltCount follows from other bolt fields, so restoring those restores
                        // it.
                        if (Str(change, "field") is not { } field || DerivedBoltFields.Contains(field))
                        {
                            continue;
                        }

                        // Weld and bolt fields get their own prefixes so they cannot collide with
                        // part or user-property names in one field map.
                        fields[prefix + field] = Str(change, "before");
                    }

                    if (fields.Count == 0)
                    {
                        continue;
                    }

                    if (Str(row, "guid") is not { } guid)
                    {
                        continue;
                    }

                    changes.Add(new PlanHistoryChange { Step = step, Tool = tool, Object = guid, Kind = "fields", Fields = fields });
                }

                break;
            }

            case "obdedor_modify_component":
            {
                // A dry run changes nothing, so no entry is made.
                if (Prop(result, "summary") is JsonObject summary && Bool(summary, "dryRun") == true)
                {
                    break;
                }

                var fields = new Dictionary<string, string?>(StringComparer.Ordinal);
                foreach (var change in Rows(result, "changes"))
                {
                    var message = Str(change, "message") ?? string.Empty;
                    if (Str(change, "name") is not { } attr || message.StartsWith("Tekla rejected", StringComparison.Ordinal) || message.StartsWith("DRY RUN", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    fields[AttributePrefix + attr] = Str(change, "before");
                    // Each attribute's type is kept next to it under attrType., falling back to
                    // "string", so the undo can write the earlier value back with a type.
                    fields["attrType." + attr] = Str(change, "type") ?? Str(change, "beforeType") ?? "string";
                }

                // Every changed attribute of the component goes into one entry, keyed by the
                // answer's top-level guid.
                if (fields.Count > 0 && Str(result, "guid") is { } assemblyGuid)
                {
                    changes.Add(new PlanHistoryChange { Step = step, Tool = tool, Object = assemblyGuid, Kind = "fields", Fields = fields });
                }

                break;
            }
        }

        return changes;
    }

    /// <summary>
    /// Turns a <c>obdedor_add_to_assembly setMain=true</c> reply into the change an undo has to make: the component's previous main
    /// member and the one that replaced it, or nothing when the reply does not show such a change (a dry run, no success, a
    /// read-back that failed, or the same member before and after). Undoing this puts back the recorded previous main part and
    /// nothing else of the component.
    /// </summary>
    public static List<PlanHistoryChange> MainPartChanges(string step, JsonObject? result)
    {
        var changes = new List<PlanHistoryChange>();
        // Any failed check yields no change: no success, a dry run, a failed read-back, a missing
        // before or after member, or the same member before and after. When "after" is missing,
        // "requested" stands in as the new member.
        if (Prop(result, "mainPartChange") is not JsonObject change ||
            Str(change, "assemblyGuid") is not { Length: > 0 } assemblyGuid ||
            Prop(result, "summary") is JsonObject summary && (Bool(summary, "dryRun") == true || (Num(summary, "succeeded") ?? 0) < 1) ||
            Bool(change, "readBack") == false ||
            Prop(change, "before") is not JsonObject before ||
            Str(before, "guid") is not { } partGuid ||
            ((Prop(change, "after") as JsonObject ?? Prop(change, "requested") as JsonObject) is not { } newMember ||
                Str(newMember, "guid") is not { } newPartGuid) ||
            string.IsNullOrWhiteSpace(partGuid) ||
            string.IsNullOrWhiteSpace(newPartGuid) ||
            string.Equals(partGuid, newPartGuid, StringComparison.OrdinalIgnoreCase))
        {
            return changes;
        }

        changes.Add(new PlanHistoryChange
        {
            Step = step,
            Tool = AssemblyTool,
            Object = assemblyGuid,
            Kind = MainPartKind,
            Fields = new Dictionary<string, string?>(StringComparer.Ordinal)
            {
                [MainPartKind] = partGuid,
                ["mainPartAfter"] = newPartGuid,
            },
        });
        return changes;
    }

    /// <summary>
    /// The shared bolt groups a <see cref="SharedBoltTools"/> reply names, one entry per group and end plate: wherever the answer
    /// holds a <c>sharedBoltGroupGuid</c> beside a part with the <c>end_plate</c> role, the group is recorded with that plate.
    /// </summary>
    public static List<PlanHistoryChange> SharedBoltChanges(string step, string tool, JsonNode? result)
    {
        var changes = new List<PlanHistoryChange>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void walk(JsonNode? node, int depth)
        {
            // The depth cap bounds the walk over an answer of any shape; nodes deeper than 12
            // levels are not searched.
            const int MaxDepth = 12;
            if (node == null || depth > MaxDepth)
            {
                return;
            }

            if (node is JsonArray array)
            {
                foreach (var item in array)
                {
                    walk(item, depth + 1);
                }

                return;
            }

            if (node is not JsonObject obj)
            {
                return;
            }

            if (Str(obj, "sharedBoltGroupGuid") is { Length: > 0 } sharedGuid &&
                Rows(obj, "parts").FirstOrDefault(p => Str(p, "role") == "end_plate") is { } endPlate &&
                Str(endPlate, "guid") is { Length: > 0 } endPlateGuid &&
                seen.Add(sharedGuid + "|" + endPlateGuid))
            {
                changes.Add(new PlanHistoryChange
                {
                    Step = step, Tool = tool, Object = sharedGuid, Kind = BoltPartKind,
                    Fields = new Dictionary<string, string?>(StringComparer.Ordinal) { ["part"] = endPlateGuid },
                });
            }

            // The walk goes on into a matching object too, so groups nested inside it are found as
            // well.
            foreach (var pair in obj)
            {
                walk(pair.Value, depth + 1);
            }
        }

        walk(result, 0);
        return changes;
    }

    // ------------------------------------------------------------------
    //  Remapping the ids an entry names into what is still there
    // ------------------------------------------------------------------

    /// <summary>
    /// Carries every object id an entry names through a map of what the model numbered before to what it numbers now, following each
    /// id's chain where a mapped value is itself mapped: the created ids, each step's created ids, the changed objects (and the end
    /// plate a shared bolt group names), the fingerprints and the ids the deleted records hold.
    /// </summary>
    public static void Remap(PlanHistoryEntry entry, IReadOnlyDictionary<string, string> map)
    {
        // An empty map leaves the entry as it is, including its fingerprint dictionary.
        if (map.Count == 0)
        {
            return;
        }

        string name(string id)
        {
            var current = id;
            for (var step = 0; step < 20; step++)
            {
                // A mapped value can itself be mapped, so the id is followed link by link. The
                // walk stops at an id with no entry or one mapped to itself. It gives up after 20
                // links, so a cycle such as a→b→a ends instead of looping.
                if (!map.TryGetValue(current, out var next) || string.Equals(next, current, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                current = next;
            }

            return current;
        }

        entry.Created = entry.Created.Select(name).ToList();
        foreach (var step in entry.Steps.Where(s => s.Created != null))
        {
            step.Created = step.Created!.Select(name).ToList();
        }

        foreach (var change in entry.Modified)
        {
            change.Object = name(change.Object);
            // A shared bolt group's end plate is an id too, so it follows the same chain.
            if (change.Kind == BoltPartKind && change.Fields != null && change.Fields.TryGetValue("part", out var currentPart) && currentPart != null)
            {
                change.Fields["part"] = name(currentPart);
            }
        }

        var fingerprints = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in entry.Fingerprints)
        {
            var id = pair.Key;
            var current = name(id);
            var copy = new Dictionary<string, string>(pair.Value, StringComparer.Ordinal);
            // The guid field inside a moved fingerprint is rewritten only when the id really
            // changed and the fingerprint holds one.
            if (!string.Equals(current, id, StringComparison.OrdinalIgnoreCase) && copy.ContainsKey("guid"))
            {
                copy["guid"] = current;
            }

            // When two old ids lead to the same current id, the later fingerprint replaces the
            // earlier one.
            fingerprints[current] = copy;
        }

        entry.Fingerprints = fingerprints;
        foreach (var deleted in entry.Deleted ?? [])
        {
            RemapRefs(deleted, name);
        }
    }

    /// Every id held by one deleted object and, recursively, its sub-objects.
    private static void RemapRefs(PlanHistoryDeleted deleted, Func<string, string> name)
    {
        if (deleted.Refs != null)
        {
            foreach (var key in deleted.Refs.Keys.ToList())
            {
                // Keys are copied first because values are replaced while iterating.
                deleted.Refs[key] = deleted.Refs[key].Select(name).ToList();
            }
        }

        if (deleted.Operative is { } operative)
        {
            RemapRefs(operative, name);
        }

        // A component's main member is remapped so re-creating it points at the current part.
        if (deleted.Assembly is { } component && !string.IsNullOrEmpty(component.Main))
        {
            component.Main = name(component.Main!);
        }
    }

    /// <summary>
    /// Which object an older run's id names in the model now, accumulated in time order across every undo entry that recorded
    /// the objects it re-created.
    /// </summary>
    public static Dictionary<string, string> RecreatedMap(IEnumerable<PlanHistoryEntry> entries)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Undo entries are applied oldest first, so a later re-creation of the same id overrides
        // an earlier one.
        foreach (var entry in entries.Where(e => e.Kind == "undo" && e.Recreated != null).OrderBy(e => e.Time))
        {
            foreach (var pair in entry.Recreated!)
            {
                map[pair.Key] = pair.Value;
            }
        }

        return map;
    }

    /// <summary>
    /// An entry's objects an undo targets: the created and changed ids that have a fingerprint, then every id the deleted records
    /// hold, once each; and the attribute names a run set on each object.
    /// </summary>
    public static (List<string> Guids, Dictionary<string, List<string>> AttributesByObject) UndoTargets(PlanHistoryEntry entry)
    {
        var (guids, attributesByObject) = FingerprintTargets(entry);
        // Created and changed ids count only when they have a fingerprint. Ids from deleted
        // records are added even without one, since those objects are expected to be missing.
        var resolvable = guids.Where(entry.Fingerprints.ContainsKey).ToList();
        var seen = new HashSet<string>(resolvable, StringComparer.OrdinalIgnoreCase);
        foreach (var deleted in entry.Deleted ?? [])
        {
            foreach (var id in new[] { deleted.Guid }.Concat(RefIds(deleted)))
            {
                // Blank ids are skipped, and each id is added only once.
                if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
                {
                    resolvable.Add(id);
                }
            }
        }

        return (resolvable, attributesByObject);
    }

    /// Every id an object's captured sub-objects name: each ref list, and those of its operative object.
    public static IEnumerable<string> RefIds(PlanHistoryDeleted deleted)
        => (deleted.Refs?.Values.SelectMany(v => v) ?? Enumerable.Empty<string>()).Concat(deleted.Operative is { } operative ? RefIds(operative) : Enumerable.Empty<string>());

    /// <summary>An entry's created and changed objects, once each, and the user-property and component attribute names
    /// recorded on each.</summary>
    public static (List<string> Guids, Dictionary<string, List<string>> AttributesByObject) FingerprintTargets(PlanHistoryEntry entry)
    {
        var guids = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var guid in entry.Created.Concat(entry.Modified.Select(m => m.Object)))
        {
            if (seen.Add(guid))
            {
                guids.Add(guid);
            }
        }

        var attributesByObject = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in entry.Modified.Where(m => m.Fields != null))
        {
            foreach (var field in change.Fields!.Keys)
            {
                // A user property is listed under its bare name with "uda." removed. A component
                // attribute keeps its "attr." prefix, so the two kinds stay apart. Other fields
                // are left out.
                var name = field.StartsWith("uda.", StringComparison.Ordinal) ? field[4..] :
                    field.StartsWith(AttributePrefix, StringComparison.Ordinal) ? field : null;
                if (name == null)
                {
                    continue;
                }

                if (!attributesByObject.TryGetValue(change.Object, out var list))
                {
                    attributesByObject[change.Object] = list = [];
                }

                if (!list.Contains(name, StringComparer.Ordinal))
                {
                    list.Add(name);
                }
            }
        }

        return (guids, attributesByObject);
    }

    /// <summary>
    /// Stores the fingerprints read for an entry's objects under their current ids. An object read back as null is gone: it is
    /// dropped from the created and changed lists, and created objects that are gone are counted as created and deleted again by
    /// the run (with their deleted records dropped). Objects the read did not answer for are listed as unchecked.
    /// </summary>
    public static void ApplyFingerprints(
        PlanHistoryEntry entry,
        IReadOnlyDictionary<string, Dictionary<string, string>?> read,
        string? error)
    {
        var canonical = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gone = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unresolved = new List<string>();
        foreach (var guid in FingerprintTargets(entry).Guids)
        {
            // No answer for an id is not the same as gone: the object stays listed and is reported
            // as unchecked.
            if (!read.TryGetValue(guid, out var fingerprint))
            {
                unresolved.Add(guid);
                continue;
            }

            // A null answer means the object no longer exists.
            if (fingerprint == null)
            {
                gone.Add(guid);
                continue;
            }

            // The fingerprint's own "guid" wins over the id it was asked for. This is how a
            // renumbered object gets its current id; without a usable guid the asked id stands.
            var current = fingerprint.TryGetValue("guid", out var observed) && !string.IsNullOrWhiteSpace(observed)
                ? observed
                : guid;
            // canonical maps each asked id to its current one. The created, modified and unchecked
            // lists below are rewritten through it.
            canonical[guid] = current;
            entry.Fingerprints[current] = fingerprint;
        }

        // Gone ids are also looked for in each step's own created list, not only the entry-wide
        // one. A step's list can still hold an id the entry list no longer has.
        var createdThenDeleted = new HashSet<string>(
            entry.Created.Concat(entry.Steps.SelectMany(s => s.Created ?? Enumerable.Empty<string>())).Where(gone.Contains),
            StringComparer.OrdinalIgnoreCase);
        if (createdThenDeleted.Count > 0)
        {
            entry.CreatedThenDeleted = createdThenDeleted.Count;
            if (entry.Deleted != null)
            {
                // A deleted record whose object the run itself created is dropped. An undo deletes
                // the run's creations, so re-creating them would bring back something the run
                // never started with.
                entry.Deleted = [.. entry.Deleted.Where(r => !PlanHistory.CreatedByRun(r, createdThenDeleted))];
                if (entry.Deleted.Count == 0)
                {
                    entry.Deleted = null;
                }
            }
        }

        // Created ids are mapped to their current ids and made distinct, since two old ids can
        // lead to one object.
        entry.Created = [.. entry.Created.Where(c => !gone.Contains(c)).Select(id => canonical.TryGetValue(id, out var current) ? current : id).Distinct(StringComparer.OrdinalIgnoreCase)];
        foreach (var step in entry.Steps.Where(s => s.Created != null))
        {
            step.Created = [.. step.Created!.Where(c => !gone.Contains(c)).Select(id => canonical.TryGetValue(id, out var current) ? current : id)];
            if (step.Created.Count == 0)
            {
                step.Created = null;
            }
        }

        // Changes to objects that no longer exist are dropped, because there is nothing left to
        // restore.
        entry.Modified = [.. entry.Modified.Where(m => !gone.Contains(m.Object))];
        foreach (var mod in entry.Modified)
        {
            mod.Object = canonical.TryGetValue(mod.Object, out var current) ? current : mod.Object;
        }

        // Unchecked ids are reported under their current id where one is known.
        entry.Unchecked = unresolved.Count == 0 ? null : unresolved.Select(id => canonical.TryGetValue(id, out var current) ? current : id).ToList();
        entry.FingerprintError = error;
        entry.Summary = RunSummary(entry);
    }

    // A deleted record belongs to the run's own creations when its guid, or its numeric id, is among them.
    internal static bool CreatedByRun(PlanHistoryDeleted record, ISet<string> created)
        => created.Contains(record.Guid) || record.Id is { } id && created.Contains(id.ToString(CultureInfo.InvariantCulture));

    // ------------------------------------------------------------------
    //  Structured-answer access
    // ------------------------------------------------------------------

    internal static JsonNode? Prop(JsonObject? obj, string name)
        => obj?.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    internal static IEnumerable<JsonObject> Rows(JsonObject? obj, string name)
        => Prop(obj, name) is JsonArray array ? array.OfType<JsonObject>() : [];

    internal static string? Str(JsonObject? obj, string name)
        => Prop(obj, name) is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    internal static bool? Bool(JsonObject? obj, string name)
        => Prop(obj, name) is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : null;

    internal static double? Num(JsonObject? obj, string name)
        => Prop(obj, name) is JsonValue value && value.TryGetValue<double>(out var number) ? number : null;

    /// <summary>
    /// Only a string argument counts, and it is trimmed.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, JsonElement>? args, string name)
        => args != null && args.TryGetValue(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString()?.Trim() : null;

    /// <summary>
    /// A point needs all three numbers; otherwise it is null.
    /// </summary>
    private static double[]? Point(JsonNode? node)
        => node is JsonObject obj && Num(obj, "x") is { } x && Num(obj, "y") is { } y && Num(obj, "z") is { } z ? [x, y, z] : null;

    private static List<double[]>? Points(JsonNode? node)
    {
        if (node is not JsonArray array)
        {
            return null;
        }

        var list = new List<double[]>();
        foreach (var item in array)
        {
            if (Point(item) is not { } point)
            {
                // One unreadable point voids the whole list, so a partial set of handles is never
                // restored.
                return null;
            }

            list.Add(point);
        }

        return list;
    }
}
