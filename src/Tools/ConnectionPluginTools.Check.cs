/*
 * Checks a plug-in joint's settings against the ranges its definition gives, either for a
 * definition alone or for a joint placed in the Tekla model. CheckAction picks the path. With a
 * name and no joint, proposed values are checked against the definition only, and dryRun must stay
 * true. Otherwise ReadPlaced reads the joint through the model service, its library entry is
 * looked up, and its own and proposed values are range-checked. The last recorded run is attached,
 * and for dryRun=false an approved plug-in is run check-only through RunChecks. CheckMessage then
 * condenses the filled ConnectionPluginCheckDto into one text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionPluginTools
{
    // CheckAction: the settings a joint is placed with (or would be). With a name and no joint only the definition's ranges are checked; with a
    // joint, its own settings, the last run the host recorded and, for dryRun=false, a check-only run of the joint code.
    private ImageToolResult CheckAction(
        string? name,
        string? scope,
        string? joint,
        JsonElement? values,
        bool dryRun,
        CancellationToken cancellationToken)
    {
        // The identifier is validated first, so a malformed joint fails before any library lookup
        // or model access.
        if (joint is not null)
        {
            ModelEditValidation.RequireIdentifier(joint, "joint");
        }

        // A plug-in by name with no joint: only the definition's ranges and the proposed values.
        if (name is not null && joint is null)
        {
            var namedEntry = Find(name, scope);
            var namedDefinition = Readable(namedEntry);
            // The dryRun refusal comes after Find and Readable, so an unknown name or an
            // unreadable definition is reported first.
            if (!dryRun)
            {
                throw new ArgumentException(
                    "check with dryRun=false runs the checks of a PLACED joint: give joint (or select it in Tekla and leave out name).");
            }

            var namedProposed = PreviewValues(namedDefinition, values, "values");
            var namedResult = Describe("check", namedEntry);
            // Only proposed settings that carry a number reach the range check, because Numbers
            // drops the rest; text settings are never range-checked here.
            namedResult.Check = new ConnectionPluginCheckDto
            {
                Ranges = PluginRangeCheck.RangeLines(namedDefinition),
                ProposedIssues = Issues(PluginRangeCheck.Check(namedDefinition, Numbers(namedProposed), null))
            };
            namedResult.Success = true;
            // Three messages are possible. If values were given and nothing is out of range, it
            // says every value is in range. If values were given and some are not, it gives the
            // count and each issue's text. If no values were given, it gives the number of ranges
            // the definition gives.
            namedResult.Message = Given(values)
                ? namedResult.Check.ProposedIssues is null
                    ? "Every proposed value is within the definition's ranges. Ranges that depend on the members are known only on a placed joint: give joint (dryRun=false runs its checks)."
                    : namedResult.Check.ProposedIssues.Count.ToString(CultureInfo.InvariantCulture) + " proposed setting(s) out of the definition's range (the joint would refuse them before building): " + string.Join(" ", namedResult.Check.ProposedIssues.Select(i => i.Text + "."))
                : namedDefinition.Name + " gives " + namedResult.Check.Ranges.Count.ToString(CultureInfo.InvariantCulture) + " range(s) (check.ranges); give values to check proposed settings, or joint for a placed joint.";
            return new ImageToolResult(namedResult, Array.Empty<ToolImage>());
        }
        else

        {
            // This branch also runs when neither name nor joint is given; joint is then passed on
            // as null.
            var placed = ReadPlaced(joint, scope);
            // The placed joint's own name picks the library entry, so a joint built from a
            // component that no searched library holds is refused here.
            var entry = PluginStore.Find(SearchLocations(scope), placed.Name)
                        ?? throw new ArgumentException(
                            $"The joint {placed.Guid} is '{placed.Name}' ({placed.Type}), not a plug-in of the libraries ({string.Join(", ", SearchLocations(scope).Select(l => l.Scope))}). action=list shows them.");
            // A name is optional on this path, but when given it must match the placed name
            // exactly, case included.
            if (name is not null && !string.Equals(RequireName(name, "name"), placed.Name, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"The joint {placed.Guid} is {placed.Name}, not {name}; leave out name or give the right joint.");
            }

            var definition = Readable(entry);

            // Text settings keep their Text and all others keep their Number, which may be null.
            // ToDictionary throws if two placed values share a name.
            var check = new ConnectionPluginCheckDto
            {
                Joint = placed.Guid,
                JointId = placed.Id,
                Members = placed.Members,
                Values = placed.Values.ToDictionary(
                    v => v.Name,
                    object? (v) => v.Kind == "string" ? v.Text : v.Number,
                    StringComparer.Ordinal),
                Ranges = PluginRangeCheck.RangeLines(definition),
                Issues = Issues(PluginRangeCheck.Check(definition, Numbers(placed.Values), null))
            };
            var proposed = PreviewValues(definition, values, "values");
            // ProposedIssues stays null when no values were proposed. Issues also makes it null
            // when every proposed value is in range, so CheckMessage can test for null alone.
            if (proposed.Count > 0)
            {
                check.ProposedIssues = Issues(PluginRangeCheck.Check(definition, Numbers(proposed), null));
            }

            // The run the host recorded for this joint's definition, members and inputs.
            if (PluginRunRecords.Find(definition.Name, placed.IsComponent, placed.Parts, placed.Inputs) is { } last)
            {
                // Notes is filled only when the record holds a JSON array. ValuesChangedSince is
                // null when the record has no "given" property, and is true only when SameValues
                // finds a difference.
                var record = last.Record;
                check.LastRun = new ConnectionPluginRunDto
                {
                    Utc = PluginRunRecords.Text(record, "utc"),
                    Status = PluginRunRecords.Text(record, "status"),
                    Issues = Issues(PluginRunRecords.Issues(record)),
                    Notes = record.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array ? notes.EnumerateArray().Select(n => n.ToString())
                        .ToList() : null,
                    Reason = PluginRunRecords.Text(record, "reason"),
                    ValuesChangedSince = record.TryGetProperty("given", out var given) ? !SameValues(given, placed.Values) : null,
                    File = last.Path
                };
            }

            var result = Describe("check", entry);
            result.Check = check;
            var warnings = new List<string>();
            // Settings the reader could not read are only warned about; the range checks above
            // simply run without them.
            if (placed.Unread.Count > 0)
            {
                warnings.Add(
                    $"Could not read {string.Join(", ", placed.Unread)} from the joint; they were left out of the check.");
            }

            if (!dryRun)
            {
                // Approval is looked up only for a real check run, and it refuses only when
                // settings.RequireApproval is on; dryRun=true never reaches this.
                var state = PluginApprovals.State(entry);
                if (settings.RequireApproval && state != PluginApprovalState.Approved)
                {
                    throw new ArgumentException(
                        $"check with dryRun=false runs the joint code of {definition.Name} revision {definition.Revision.ToString(CultureInfo.InvariantCulture)} in Tekla, and it is not approved ({ConnectionPluginService.ApprovalText(state)}): the user approves it in the monitor (Connection plug-ins tab). dryRun=true (the default) needs no approval.");
                }

                // The run is given the placed values overlaid with the proposed ones. For example,
                // a placed value of 10 and a proposed value of 12 for the same name run with 12.
                check.CheckRun = RunChecks(entry, definition, placed, Merge(placed.Values, proposed), cancellationToken, warnings);
            }

            // An empty warning list becomes null rather than an empty array.
            result.Warnings = warnings.Count == 0 ? null : warnings;
            result.Success = true;
            result.Message = CheckMessage(definition, placed, check);
            return new ImageToolResult(result, Array.Empty<ToolImage>());
        }

    }

    // Reads the placed joint, looking its definition up in the searched libraries.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private PlacedPluginJoint ReadPlaced(string? joint, string? scope)
    {
        // The locations are computed once and captured, so every definition lookup the reader
        // makes inside the model call uses the same list.
        var locations = SearchLocations(scope);
        return modelService.Execute("obdedor_connection_plugin check", model => PluginJointReader.Read(
            model,
            joint,
            n => PluginStore.Find(locations, n)?.Definition));
    }

    // One real run of the plug-in on the joint's own parts with CheckOnly and Cleanup: whatever the joint code creates comes back in the
    // outcome and is deleted again.
    private ConnectionPreviewOutcome? RunChecks(
        PluginEntry entry,
        PluginDefinition definition,
        PlacedPluginJoint placed,
        List<ConnectionPreviewValue> values,
        CancellationToken cancellationToken,
        List<string> warnings)
    {
        // CheckOnly and Cleanup are both set, so the host runs the joint code only to check and
        // removes what it creates.
        var input = new ConnectionPreviewInput
        {
            PluginName = definition.Name,
            Kind = definition.Kind,
            Cleanup = true,
            CheckOnly = true,
            Values = values
        };
        // A component is re-run from its recorded picks. A connection's first part is the primary
        // and the rest are secondaries; for example, parts [A, B, C] give primary A and
        // secondaries [B, C].
        if (placed.IsComponent)
        {
            input.Picks = placed.Picks;
        }
        else
        {
            if (placed.Parts.Count < 2)
            {
                throw new ArgumentException($"The joint {placed.Guid} has {placed.Parts.Count.ToString(CultureInfo.InvariantCulture)} member(s); a connection needs its primary and a secondary.");
            }

            input.Primary = placed.Parts[0];
            input.Secondaries = placed.Parts.Skip(1).ToList();
        }

        // The compile result and its work folder come back as a pair. A failed compile becomes a
        // warning and a null CheckRun rather than an exception, and the folder is removed first.
        var compiled = CompilePreview(entry, definition, false);
        var folder = compiled.Item2;
        if (!compiled.Item1.Success)
        {
            TryDeleteFolder(folder);
            warnings.Add("The checks were not run: " + compiled.Item1.Message);
            return null;
        }

        // The audit file is named from the plug-in's content hash, and the entry is written before
        // the host is started.
        var checkAudit = ScriptAudit.PathFor(scripts.AuditFolder, entry.ContentHash);
        var auditEntry = new
        {
            Utc = DateTime.UtcNow,
            Tool = ToolName,
            Action = "check",
            Plugin = entry.Name,
            entry.Folder,
            definition.Revision,
            entry.ContentHash,
            Input = input
        };
        WriteAuditOrRefuse(checkAudit, auditEntry, folder, "check");
        logger.LogInformation(
            "{Tool} check: {Name} revision {Revision} on joint {Joint}, check only, audit {Audit}.",
            ToolName,
            entry.Name,
            definition.Revision,
            placed.Guid,
            checkAudit);
        // The host runs through the shared gate and returns both the outcome and the host's own
        // state, including whether it was killed.
        var run = gate.Run(() => RunHost(entry, definition, input, compiled.Item1, cancellationToken));
        var outcome = run.Item1;
        var host = run.Item2;
        // The compiled folder is removed once the run has returned, before the outcome is
        // inspected.
        TryDeleteFolder(folder);
        // Only one warning is added, checked in this order: a killed host, then a host with no
        // outcome, then an outcome that reports created objects.
        if (host.Killed)
        {
            warnings.Add($"The check host was KILLED: {host.KillReason}.");
        }
        else if (outcome is null)
        {
            warnings.Add(
                $"The check host ended without a result ({host.Result?.Error ?? "no result"}).");
        }
        else if (outcome.Created.Count > 0)
        {
            warnings.Add(
                $"The check run reported {outcome.Created.Count.ToString(CultureInfo.InvariantCulture)} object(s) built; they were deleted again ({outcome.Deleted.ToString(CultureInfo.InvariantCulture)}).");
        }

        return outcome;
    }

    private static string CheckMessage(
        PluginDefinition definition,
        PlacedPluginJoint placed,
        ConnectionPluginCheckDto check)
    {
        var message = new StringBuilder($"{definition.Name} joint {placed.Guid}: ");
        message.Append(check.Issues is { } issues
            ? issues.Count.ToString(CultureInfo.InvariantCulture) + " typed setting(s) out of the definition's range: " + string.Join(" ", issues.Select(i => i.Text + "."))
            : "every typed setting is within the definition's ranges.");
        if (check.LastRun is { } lastRun)
        {
            message.Append($" Last run {lastRun.Utc}: {lastRun.Status}");
            // Without range issues, an "ok" status just ends the sentence and any other status
            // adds the first line of its reason. With issues, those are listed instead of the
            // reason.
            message.Append(lastRun.Issues is null
                ? lastRun.Status == "ok" ? "." : ": " + FirstLine(lastRun.Reason)
                : ", settings out of range for these members: " + string.Join(" ", lastRun.Issues.Select(i => i.Text + ".")));
            if (lastRun.ValuesChangedSince == true)
            {
                message.Append(" The dialog values changed since that run (Modify runs it again).");
            }
        }
        else
        {
            message.Append(" No run record for this joint: it has not run since a plug-in that writes them was installed (Modify runs it).");
        }

        if (check.ProposedIssues is not null)
        {
            message.Append($" Proposed values out of range: {string.Join(" ", check.ProposedIssues.Select(i => i.Text + "."))}");
        }

        // A failed run shows its issues when it has any, and otherwise the first line of its
        // reason, falling back to its message.
        if (check.CheckRun is { } run)
        {
            message.Append(
                run.Success
                    ? $" Check run: {run.Message}"
                    : $" Check run refused: {(run.Issues is null ? FirstLine(run.Reason ?? run.Message) : string.Join(" ", run.Issues.Select(i => i.Text + "."))) }");
        }

        return message.ToString();
    }

    /// <summary>
    /// Values without a number are dropped, and a repeated name keeps its last number; for example,
    /// "a"=5 followed by "a"=7 gives a=7.
    /// </summary>
    private static Dictionary<string, double> Numbers(IEnumerable<ConnectionPreviewValue> values) =>
        values.Where(v => v.Number.HasValue)
            .GroupBy(v => v.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Number!.Value, StringComparer.Ordinal);

    private static string FirstLine(string? text)
    {
        // Carriage returns are removed first, so "Bad\r\nmore" yields "Bad". When the text has no
        // newline, or starts with one, the whole flattened text is returned.
        var flat = (text ?? string.Empty).Replace("\r", string.Empty);
        var end = flat.IndexOf('\n');
        return end <= 0 ? flat : flat.Substring(0, end);
    }

    /// <summary>
    /// An empty list is turned into null; the messages and the DTO treat null as "no issues".
    /// </summary>
    private static List<ConnectionPluginIssueDto>? Issues(List<ConnectionPluginIssueDto> issues) =>
        issues.Count == 0 ? null : issues;

    // A check merges what is placed (read off the joint) with what the caller is considering: a proposed value replaces the joint's own for the
    // same name.
    private static List<ConnectionPreviewValue> Merge(List<ConnectionPreviewValue> current, List<ConnectionPreviewValue> proposed)
    {
        // Names are compared ordinally. ToDictionary throws on a name repeated in current, while a
        // name repeated in proposed simply keeps its last value.
        var merged = current.ToDictionary(v => v.Name, StringComparer.Ordinal);
        foreach (var value in proposed)
        {
            merged[value.Name] = value;
        }

        return merged.Values.ToList();
    }

    // The values a run was last given, set for set. JSON has no int, so 3 and 3.0 are the same setting here.
    private static bool SameValues(JsonElement given, List<ConnectionPreviewValue> now)
    {
        // Anything other than a JSON object counts as changed.
        if (given.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var settings = given.EnumerateObject().ToList();
        // A different number of settings counts as changed before any value is compared.
        if (settings.Count != now.Count)
        {
            return false;
        }

        foreach (var property in settings)
        {
            var before = now.FirstOrDefault(v => v.Name == property.Name);
            if (before is null)
            {
                return false;
            }

            // Numbers match within 1e-6. A JSON string matches a text setting exactly, and matches
            // a numeric setting when it parses invariantly to within 1e-6, so "3.0" equals 3. Any
            // other JSON kind, such as true or null, counts as changed.
            var same = property.Value.ValueKind switch
            {
                JsonValueKind.Number => before.Number is { } n && Math.Abs(n - property.Value.GetDouble()) < 1e-6,
                JsonValueKind.String => before.Kind == "string" ? before.Text == property.Value.GetString() :
                    before.Number is { } n && double.TryParse(property.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var asNumber) &&
                    Math.Abs(n - asNumber) < 1e-6,
                _ => false
            };
            if (!same)
            {
                return false;
            }
        }

        return true;
    }

    private void RequireScripts(string what)
    {
        // Both switches must be on; either one off refuses.
        if (!scripts.Enabled || !scripts.AllowWrites)
        {
            throw new ArgumentException(
                $"{what} runs the joint code against the model, so it needs scripts.enabled AND scripts.allowWrites in {scripts.ConfigFilePath} (TEKLA_MCP_SCRIPTS_ENABLED, TEKLA_MCP_SCRIPTS_ALLOW_WRITES); only the user can turn them on. dryRun=true still compiles.");
        }
    }

}
