using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services;

/// <summary>
/// The saved named connections of one project, stored as connections.json in that project's folder. A saved joint is the
/// parameters of the tool that built it, tied to named source members: only the members are re-pointed when it is applied,
/// so the one joint can be given to every identical beam.
/// </summary>
internal static class ConnectionLibrary
{
    public const int MaxEntries = 500;
    public const int MaxNameLength = 80;

    /// <summary>
    /// The names a saved connection carries rather than stores; none may appear as an override, or a literal value could
    /// end up in the argument object under a member key.
    /// </summary>
    public static readonly string[] RunKeys = new[] { "dryRun", "commit", "confirm", "commitMessage", "allowExisting", "preview", "sketch" };

    /// <summary>
    /// Target parameters that are never carried as overrides of a saved connection.
    /// </summary>
    public static readonly string[] TargetKeys = new[] { "braces", "teklaModel" };

    /// <summary>
    /// The tools a connection can be saved from, with their member parameters and fixed arguments. A saved joint replays its
    /// recorded arguments with only these values re-pointed, so every tool here must (a) build the whole joint from those
    /// members alone and (b) record its whole recipe in its arguments, not in resources held during its build.
    /// </summary>
    public static readonly IReadOnlyList<LibraryToolRule> Rules = new[] {
        new LibraryToolRule("obdedor_build_beam_to_beam_connection", new[] { "primary", "secondary" }, new Dictionary<string, string>(), 1),
        new LibraryToolRule("obdedor_build_fin_plate_connection", new[] { "primary", "secondary" }, new Dictionary<string, string>(), 1),
        new LibraryToolRule("obdedor_build_end_plate_connection", new[] { "column", "beams" }, new Dictionary<string, string>(), 4),
        new LibraryToolRule("obdedor_build_plate_connection", new[] { "primary", "secondary" }, new Dictionary<string, string>(), 1),
        new LibraryToolRule("obdedor_build_splice_connection", new[] { "first", "second" }, new Dictionary<string, string>(), 1),
        new LibraryToolRule("obdedor_build_gusset_connection", new[] { "primary", "brace" }, new Dictionary<string, string>(), 1),
        new LibraryToolRule("obdedor_build_base_plate_connection", new[] { "column" }, new Dictionary<string, string>(), 0),
        // kind is a fixed argument: connection here, switched by RuleFor to detail or component for the saved kind.
        new LibraryToolRule("obdedor_insert_component", new[] { "primaryGuid", "primaryGuids", "secondaryGuids", "inputs", "referencePoint", "detailType" }, new Dictionary<string, string> { ["kind"] = "connection" }, 10),
        // No member keys; RuleFor takes its part budget from the saved plan's secondaries, and these fixed run settings
        // govern each run.
        new LibraryToolRule("obdedor_run_plan", System.Array.Empty<string>(), new Dictionary<string, string>
        {
            ["mode"] = "run", ["onError"] = "stop", ["rollbackCreated"] = "true", ["verbose"] = "false",
            ["maxSeconds"] = "300", ["maxChars"] = "30000",
        }, 1),
    };

    /// <summary>
    /// All four comparisons ignore case, so "DryRun" or "Primary" is reserved as much as its
    /// camel-case form.
    /// </summary>
    public static bool IsReservedKey(LibraryToolRule rule, string key) =>
        rule.MemberKeys.Contains(key, StringComparer.OrdinalIgnoreCase)
        || rule.FixedArguments.Keys.Contains(key, StringComparer.OrdinalIgnoreCase)
        || RunKeys.Contains(key, StringComparer.OrdinalIgnoreCase)
        || TargetKeys.Contains(key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Removes and returns the overrides that may not be carried in a saved joint's recorded arguments, so they cannot end up
    /// literal under a member key: the member keys, the fixed (tool-defining) keys, and run parameters.
    /// </summary>
    public static List<string> StripReserved(LibraryToolRule rule, Dictionary<string, JsonElement> arguments)
    {
        // The reserved keys are gathered first because removing from the dictionary while
        // enumerating its keys would throw.
        var stripped = arguments!.Keys.Where(k => IsReservedKey(rule, k!)).ToList();
        foreach (var key in stripped) arguments.Remove(key!);

        return stripped;
    }

    public static LibraryToolRule RuleFor(ConnectionLibraryEntry entry)
    {
        var rule = RuleFor(entry.Tool);
        // A saved hand-made joint may create as many secondaries as its plan holds.
        if (rule.Tool == "obdedor_run_plan" && entry.Plan?.OtherSecondaries is { Count: > 0 })
        {
            // A hand-made joint's part budget is its plan's secondary count, replacing the fixed 1
            // of the run_plan rule; plans without other secondaries keep that 1.
            return rule with { MaxSecondaries = JointPlans.SecondaryCount(entry.Plan) };
        }

        if (rule.Tool == "obdedor_insert_component" && entry.Component is not null)
        {
            // A detail takes no secondaries; a component takes one fewer than its recorded inputs,
            // so 3 inputs allow 2 secondaries, and unrecorded inputs count as 1, giving 0. Any
            // other kind keeps the connection rule with its budget of 10.
            rule = entry.Component.Kind switch
            {
                "detail" => rule with { FixedArguments = new Dictionary<string, string> { ["kind"] = "detail" }, MaxSecondaries = 0 },
                "component" => rule with { FixedArguments = new Dictionary<string, string> { ["kind"] = "component" }, MaxSecondaries = Math.Max(0, (entry.Component.Inputs?.Count ?? 1) - 1) },
                _ => rule,
            };
        }
        return rule;
    }

    /// <summary>
    /// Why a saved connection cannot be carried out, or null when it can. A joint carries only single members, since only they
    /// can be named for another model; a saved component that needs an assembly or a pour cannot be honoured on applying.
    /// </summary>
    public static string? ApplyProblem(ConnectionLibraryEntry entry)
    {
        if (entry.Tool == "obdedor_run_plan")
        {
            // Only the first six problems go into the message, keeping it short for a badly broken
            // plan.
            var problems = JointPlans.Check(entry.Arguments, entry.Plan);
            return problems.Count > 0
                ? $"'{entry.Name}' (a saved hand-made joint) is not valid: {string.Join(" ", problems.Take(6))} Fix it with obdedor_edit_connection or save it again (fromJoint)."
                : null;
        }

        // Only saved components are checked here; connections and details, and entries without a
        // recorded component, apply as saved.
        if (entry.Component is not { } component || component.Kind is not "component")
        {
            return null;
        }

        var inputs = component.Inputs ?? new List<LibraryComponentInput>();
        if (inputs.Count == 0)
        {
            return $"'{entry.Name}' was saved from a component whose inputs were not recorded, so apply cannot tell which members to give it. Save it again with obdedor_save_connection fromComponent, or insert it with obdedor_insert_component kind=component.";
        }

        // Any input kind other than "object" stands for more than one member, so listing the
        // distinct kinds names every reason the joint cannot be applied.
        var assemblyInputs = inputs.Where(i => i.Kind is not "object").Select(i => i.Kind).Distinct().ToList();
        return assemblyInputs.Count == 0
            ? null
            : $"'{entry.Name}' is a component whose inputs include {string.Join(", ", assemblyInputs)} (not single members), which cannot be carried to other members. Insert it with obdedor_insert_component kind=component and its inputs in order: {string.Join(", ", inputs.Select((i, n) => $"{n + 1}. {i.Kind}{(i.Profile is { } p ? $" {p}" : string.Empty)}"))}.";
    }


    public static LibraryToolRule RuleFor(string tool)
    {
        // The hollow splice tool was renamed to the splice tool; a joint saved under the old name still applies under the
        // current one.
        var current = CurrentTool(tool);
        // Tool names match exactly, case included, unlike override keys.
        return Rules.FirstOrDefault(r => string.Equals(r.Tool, current, StringComparison.Ordinal))
            ?? throw new ArgumentException($"tool '{tool}' cannot be saved in the connection library. Use one of: {string.Join(", ", Rules.Select(r => r.Tool))}. A joint already built in the model can be saved from its parts instead: obdedor_save_connection fromJoint.");
    }

    /// <summary>
    /// This project's connections file, connections.json in its project folder.
    /// </summary>
    public static string PathFor(ConnectionLibrarySettings settings, string modelName, string modelFolder)
        => Path.Combine(ProjectFolderFor(settings, modelName, modelFolder), "connections.json");

    /// <summary>
    /// Copies this project's file from the first legacy projects folder that holds it, when the current location has none yet.
    /// Returns a note of the copy, or null when nothing was copied.
    /// </summary>
    public static string? MigrateLegacy(ConnectionLibrarySettings settings, string modelName, string modelFolder, string fileName)
    {
        // A library kept in the model folder travels with the model, so there is no older projects
        // folder to copy from.
        if (settings.InModelFolder || settings.LegacyProjectsFolders is not { Count: > 0 } legacyFolders)
        {
            return null;
        }

        var target = Path.Combine(ProjectFolderFor(settings, modelName, modelFolder), fileName);
        // An existing file at the current location always wins; the legacy copy is never merged
        // into it.
        if (File.Exists(target))
        {
            return null;
        }

        foreach (var legacy in legacyFolders)
        {
            // migrate is false so that resolving a legacy folder does not itself trigger a
            // migration of that older location.
            var source = Path.Combine(ProjectFolderFor(settings with { ProjectsFolder = legacy }, modelName, modelFolder, migrate: false), fileName);
            // A legacy folder that resolves to the target itself is skipped, so a file is never
            // copied onto itself; the comparison ignores case as Windows paths do.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase) || !File.Exists(source))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Copy rather than move leaves the old file in place for anything still reading the
            // old folder.
            File.Copy(source, target);
            return $"Copied this model's {fileName} from the old location {source} to {target}.";
        }

        return null;
    }

    public static string ProjectFolderFor(ConnectionLibrarySettings settings, string modelName, string modelFolder)
        => ProjectFolderFor(settings, modelName, modelFolder, true);

    public static string ProjectFolderFor(ConnectionLibrarySettings settings, string modelName, string modelFolder, bool migrate)
        => settings.InModelFolder
            ? Path.Combine(modelFolder, "TeklaMcpServer")
            : ModelFolderKey.Resolve(settings.ProjectsFolder, modelName, modelFolder, migrate);

    public static List<ConnectionLibraryEntry> Load(string path)
    {
        if (!File.Exists(path))
        {
            return new List<ConnectionLibraryEntry>();
        }

        try
        {
            // An empty or "null" file, or one with no connections property, loads as an empty
            // library rather than failing.
            var connections = JsonSerializer.Deserialize<ConnectionLibraryFile>(File.ReadAllText(path), Options)?.Connections
                ?? new List<ConnectionLibraryEntry>();

            foreach (var entry in connections)
            {
                // A joint saved under an old tool name (before the rename to the names used elsewhere) carries that
                // name in its recorded tool; replaying it through the renamed tool is what makes it usable again.
                var tool = entry?.Tool;
                // Entries read as null, or with no tool, are left as they are.
                if (tool is not null)
                {
                    entry!.Tool = CurrentTool(tool);
                }
            }

            return connections;
        }
        catch (JsonException exception)
        {
            // Only malformed JSON is reported this way; the message says nothing was changed
            // because loading never writes.
            throw new InvalidOperationException($"The connection library {path} is not valid JSON ({exception.Message}). Fix or remove the file; nothing was changed.", exception);
        }
    }

    /// <summary>
    /// The name is trimmed only to recognise the old splice name; any other tool is returned
    /// untrimmed, and null becomes empty.
    /// </summary>
    public static string CurrentTool(string? tool)
        => !string.Equals(tool?.Trim(), "obdedor_build_hollow_splice_connection", StringComparison.Ordinal)
            ? tool ?? string.Empty
            : "obdedor_build_splice_connection";

    public static void Save(string path, List<ConnectionLibraryEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(new ConnectionLibraryFile { Connections = entries }, Options);

        // Writing to a temporary file first means a failed write leaves the existing library
        // untouched.
        var temp = LocalFileLock.UniqueTempPath(path);
        try
        {
            // The file is written without a byte-order mark.
            File.WriteAllText(temp, json, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace swaps the new file in over the old one in a single step, so a
                // reader never sees a half-written library.
                File.Replace(temp, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // The temp file survives only when the write or the swap failed; removing it keeps
            // failed saves from leaving files behind.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// The stored names are already trimmed by NormalizeName, so only the name looked up needs
    /// trimming; case is ignored, so two names differing only in case find the same entry.
    /// </summary>
    public static ConnectionLibraryEntry? Find(IEnumerable<ConnectionLibraryEntry> entries, string name) =>
        entries.FirstOrDefault(e => string.Equals(e.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string NormalizeName(string? name)
    {
        var clean = (name ?? string.Empty).Trim();
        // Length is checked after trimming, so a name of only spaces is rejected and surrounding
        // spaces do not count toward the 80 characters.
        if (clean.Length == 0 || clean.Length > MaxNameLength)
        {
            throw new ArgumentException($"name is required, 1-{MaxNameLength} characters, e.g. 'IPE270-IPE140-A'.");
        }

        return clean;
    }

    /// <summary>
    /// Whether two profile names are one profile: equal once whitespace is removed and case is ignored (a written 270 x 67
    /// and its drawing name 270X67), or two channels of equivalent shape.
    /// </summary>
    public static bool SameProfile(string? a, string? b) =>
        string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase)
        || SameChannel(a, b);

    internal static bool SameChannel(string? a, string? b)
    {
        var first = TeklaMcpServer.Learn.SectionShape.Parse(a);
        var second = TeklaMcpServer.Learn.SectionShape.Parse(b);
        // Both names must parse as channels; any other pair of shapes is never equal here however
        // alike.
        return first.Shape == "channel" && second.Shape == "channel" && TeklaMcpServer.Learn.SectionShape.Equivalent(first, second);
    }

    static string Squash(string? s) => new string((s ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Reading ignores property case, and null properties are left out when writing, so absent and
    /// null values read back the same.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>One segment of a path into a JSON document: an object key, an array index, or both.</summary>
internal sealed record ConnectionPathSegment(string? Key, int? Index);

/// <summary>
/// What obdedor_edit_connection is asked to do to one saved entry, as plain arguments.
/// </summary>
internal sealed record ConnectionEditRequest(string Name, JsonElement? Set, IReadOnlyList<string>? Remove, string? Rename, string? Description, JsonElement? Profiles, bool Delete, bool Confirm, bool DryRun, string? CopyTo = null, int? BaseRevision = null);
