/*
 * Lists saved connection library entries and turns a captured hand-made joint into a saved plan
 * entry. ExecuteList runs inside the model service, gets the library scopes, and passes the work
 * to ListIn or ListEverywhere. ListIn loads every chosen location, filters and sorts the entries,
 * and builds one guidance message. SaveFromJoint reads the joint with ExecuteCapture, builds the
 * plan steps, fills in the entry, and must pass CheckPlanEntry before ExecuteSave is called.
 * CheckPlanEntry binds the plan against a made-up frame and validates the result, using
 * PlanToolLookup to resolve tool names through the registry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        // --- the list operation itself ---

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ConnectionListResultDto ExecuteList(string? query, string? scope, string? owner, bool details)
        {
            // The whole listing runs inside one model-service call under the list tool's name.
            // Only the EverywhereScope value goes to ListEverywhere, which takes no details flag;
            // every other scope goes to ListIn.
            return _modelService.Execute("obdedor_list_connections", model =>
            {
                LibraryScopes scopes = ConnectionLibraryOperations.Scopes(model, _settings);
                return scope == EverywhereScope
                    ? ListEverywhere(scopes, _settings, query, owner, Location)
                    : ListIn(scopes, query, scope, owner, Location, details);
            });
        }

        /// <summary>Lists the saved entries of one scope (or all of them) that match the filters,
        /// noting entries a project entry shadows and entries that come with the company pack.</summary>
        internal static ConnectionListResultDto ListIn(LibraryScopes scopes, string? query, string? scope, string? owner, string location, bool details = false)
        {
            // "all" walks every location in scopes.InOrder; any other value picks one location
            // through scopes.Get.
            IReadOnlyList<ConnectionStoreLocation> used = scope == "all" ? scopes.InOrder : new[] { scopes.Get(scope!) };
            List<string> notesLines = new List<string>();
            List<ConnectionLibraryEntry> all = new List<ConnectionLibraryEntry>();
            // Entries from every location are gathered before filtering, so all.Count in the
            // message means everything saved, not just the matches. Load also appends its notes to
            // notesLines.
            foreach (ConnectionStoreLocation source in used)
                all.AddRange(ConnectionStore.Load(source, notesLines));
            // Project names come from the unfiltered set and compare case-insensitively, so a
            // project entry still shadows an office one even when the query hides it.
            HashSet<string> projectNames = new HashSet<string>(all.Where(e => e.Scope == "project").Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            // Matches are ordered by ScopeRank first and then by name, ignoring case.
            List<ConnectionLibraryEntry> list = all.Where(e => ConnectionQueryMatch.Matches(e, query)).Where(e => ConnectionQueryMatch.OwnedBy(e, owner))
                .OrderBy(e => ConnectionStore.ScopeRank(e.Scope)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            bool offline = used.Any(l => l.Scope == ConnectionStore.CompanyScope && l.Offline);
            // Steps are shortened only when details is false and more than one entry matches, so a
            // query that hits one entry shows its full steps.
            bool compact = !details && list.Count > 1;
            List<ConnectionEntryDto> dtos = list.Select(e => ToDto(e, compactSteps: compact)).ToList();
            // Joins only the filters that were given, for example query "beam" and owner "x" give
            // "'beam' and owner x".
            string filters = string.Join(" and ", new[] { query == null ? null : "'" + query + "'", owner == null ? null : "owner " + owner }.Where(f => f != null));
            // The first test is an empty library, with a separate hint for the office scope. The
            // second is a library whose entries all fail the filters. Otherwise the message
            // explains how to apply an entry.
            string message =
                all.Count == 0 ? scope == "office"
                    ? "The office library is empty. Save an entry there with obdedor_save_connection scope=office."
                    : "No connections saved for this model yet. Work one out (e.g. a builder's dry run from a drawing, or a connection placed in the model: obdedor_save_connection fromComponent), then save it."
                : list.Count == 0 ? string.Format("None of the {0} saved connection(s) match {1}.", all.Count, filters)
                : "Apply one with obdedor_apply_connection(name) on the selected members, or allJoints=true for every joint among them (a dry run by default).";
            if (compact && list.Any(ConnectionQueryMatch.IsPlan))
                message += " Hand-made joints show their plan steps as one line each; details=true or a query naming one entry shows the steps.";
            // Office or company entries in the result that share a name with a project entry,
            // compared without case, are reported as overridden by it.
            List<string> shadowed = list.Where(e => e.Scope is "office" or "company" && projectNames.Contains(e.Name)).Select(e => e.Name).ToList();
            if (shadowed.Count > 0)
                message += " The project library also has " + string.Join(", ", shadowed) + ": apply uses the project entry.";
            // The set holds the names of every loaded entry whose scope is not the company pack's
            // scope, so it covers the user's own libraries.
            HashSet<string> ownNames = new HashSet<string>(all.Where(e => e.Scope != CompanyPack.EntryScopeValue).Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            if (list.Any(e => e.Scope == CompanyPack.EntryScopeValue))
            {
                // These are company entries in the result that one of the user's own entries
                // overrides by name.
                List<string> company = list.Where(e => CompanyPack.IsCompany(e) && ownNames.Contains(e.Name)).Select(e => e.Name).ToList();
                message += " Entries of scope company come with " + CompanyPack.EditionWords + " and are read-only (copyTo makes your own copy)"
                    + (company.Count == 0 ? "." : "; your own library also has " + string.Join(", ", company) + ": apply uses your entry.");
            }
            // At most five load notes are appended, so a folder full of bad files cannot swamp the
            // message.
            if (notesLines.Count > 0) message += " " + string.Join(" ", notesLines.Take(5));
            // Notes from the scopes object, if there are any, go in front of the message.
            string? outgoing = scopes.Notes(used);
            // A shared folder set is labelled "shared" in place of the caller's location.
            string locationLabel = scopes.Folders.IsShared ? "shared" : location;
            // The project path and whether it exists are always reported. The office path is only
            // reported when the office location was one of those listed.
            return new ConnectionListResultDto(scopes.Project.Path, locationLabel, ConnectionStore.Exists(scopes.Project), all.Count, dtos,
                outgoing == null ? message : outgoing + " " + message,
                used.Contains(scopes.Office) ? scopes.Office.Path : null, scopes.Folders.Shared.Key);
        }

        // --- save from a joint: capture, build, check ---

        /// <summary>Captures a hand-made joint, builds its plan, checks it and saves the entry.</summary>
        private SaveConnectionResultDto SaveFromJoint(ConnectionLibraryEntry entry, string primary, IReadOnlyList<string> secondaries, bool overwrite, SaveTarget target)
        {
            JointCapture capture = ExecuteCapture(primary, secondaries);
            // A null Others becomes an empty list, so the extra-member text and the extras list
            // below can rely on a count.
            IReadOnlyList<PlanExtra> extras = capture.Others ?? Array.Empty<PlanExtra>();
            LibraryPlanInfo info;
            // BuildSeveral returns the steps and fills info through the out parameter; the
            // reference member ids are added to info afterwards.
            JsonArray steps = JointPlans.BuildSeveral(capture.Joint, capture.Frame, extras, out info);
            info.ReferencePrimaryId = capture.Primary.Id;
            info.ReferenceSecondaryId = capture.Secondary.Id;
            // An empty not-captured list is stored as null rather than as an empty list.
            info.NotCaptured = capture.NotCaptured.Count == 0 ? null : capture.NotCaptured.ToList();
            // The entry becomes a run_plan entry whose only argument is the step array, stored
            // under "steps".
            entry.Tool = "obdedor_run_plan";
            entry.Plan = info;
            entry.Arguments = new Dictionary<string, JsonElement>(StringComparer.Ordinal) { ["steps"] = JointPlans.ToElement(steps) };
            // ??= keeps profiles the caller already set and only fills missing ones from the
            // captured members.
            entry.PrimaryProfile ??= capture.Primary.Profile;
            entry.SecondaryProfile ??= capture.Secondary.Profile;
            string protectionsNote = info.ReferenceChildren?.Describe() ?? "nothing";
            // Each extra member adds text such as " and the HEA200 (5)", with its numeric id
            // written in invariant culture.
            string extraNote = string.Concat(extras.Select(o => " and the " + o.Profile + " (" + o.NumericId.ToString(CultureInfo.InvariantCulture) + ")"));
            entry.Source ??= string.Format("hand-made joint: the {0} ({1}){2} into the {3} ({4})",
                capture.Secondary.Profile, capture.Secondary.Id, extraNote, capture.Primary.Profile, capture.Primary.Id);
            entry.Description ??= "Hand-made joint, " + capture.Secondary.Profile + string.Concat(extras.Select(o => " + " + o.Profile)) + " into " + capture.Primary.Profile + ": " + protectionsNote;
            // This throws ArgumentException if the plan fails any check, so an invalid entry is
            // never saved. Its returned note is not used here.
            CheckPlanEntry(_registry, entry);
            // Each step is summarised as "id (tool)" for the result.
            List<string> stepIds = steps.OfType<JsonObject>().Select(s => JointPlans.Text(s["id"]) + " (" + JointPlans.Text(s["tool"]) + ")").ToList();
            SavedFromJointDto saved = new SavedFromJointDto(
                new AppliedMemberDto(capture.Primary.Guid, capture.Primary.Id, capture.Primary.Profile),
                new AppliedMemberDto(capture.Secondary.Guid, capture.Secondary.Id, capture.Secondary.Profile),
                info.SecondaryEnd, capture.Collected, stepIds, protectionsNote, capture.NotCaptured, capture.Notes,
                info.WorkPointRule, info.WorkPointAlong,
                extras.Count == 0 ? null : extras.Select(o => new AppliedMemberDto(o.Id, o.NumericId, o.Profile)).ToList());
            // The joint summary goes to ExecuteSave with the overwrite flag and the chosen target.
            return ExecuteSave(entry, overwrite, false, null, null, saved, target);
        }

        /// <summary>Reads the joint's members off the model in one helper call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private JointCapture ExecuteCapture(string primary, IReadOnlyList<string> secondaries)
        {
            return _modelService.Execute("obdedor_save_connection", model => JointPlanCapture.Capture(model, primary, secondaries));
        }

        /// <summary>Checks the structure, then every step against the coordinate frame built from the
        /// entry's recorded end and obdedor_run_plan's own checks (known tools, argument names,
        /// references).</summary>
        internal static string CheckPlanEntry(ToolGroupRegistry registry, ConnectionLibraryEntry entry)
        {
            // Structural problems stop the check before any binding, and at most eight of them are
            // quoted.
            List<string> problems = JointPlans.Check(entry.Arguments, entry.Plan);
            if (problems.Count > 0) throw new ArgumentException(
                string.Format("The saved joint plan is not valid ({0} problem(s)): {1}", problems.Count, string.Join(" ", problems.Take(8))));
            // The frame is synthetic: a 1000 mm member whose primary starts at (-200, 0, 0), with
            // the end taken from the recorded SecondaryEnd. It only has to give the placeholders
            // something concrete to bind to.
            JointFrame frame = JointFrame.From(new JointFrameInput { End = entry.Plan!.SecondaryEnd, Length = 1000, PrimaryStart = new[] { -200.0, 0, 0 } });
            // Ids "1" and "2" are passed to BindSeveral below, so extra secondaries are numbered
            // from 3; for example two extras get "3" and "4". A missing profile becomes an empty
            // string.
            List<PlanExtra> extras = Enumerable.Range(0, entry.Plan.OtherSecondaries?.Count ?? 0)
                .Select(i => new PlanExtra((i + 3).ToString(CultureInfo.InvariantCulture), i + 3, entry.Plan.OtherSecondaries![i].Profile ?? string.Empty, null)).ToList();
            // Binding against the synthetic frame turns the plan into the concrete steps
            // obdedor_run_plan would receive, so the same validator can judge it before anything
            // is saved.
            Dictionary<string, JsonElement> bound = JointPlans.BindSeveral(entry.Arguments, entry.Plan, frame, "1", "2", "same",
                new List<string>(), extras);
            List<PlanStepDto> steps = JsonSerializer.Deserialize<List<PlanStepDto>>(bound["steps"], PlanStepJson)!;
            // Defaults are optional and are passed as null when the bound arguments have none.
            JsonElement? defaults = bound.TryGetValue("defaults", out JsonElement d) ? d : (JsonElement?)null;
            // Validation errors are wrapped with a prefix that names the saved plan, and the
            // original exception is kept as the inner exception.
            try { PlanSteps.Validate(steps, defaults, name => PlanToolLookup(registry, name)); }
            catch (ArgumentException ex) { throw new ArgumentException("The saved joint plan's steps do not pass obdedor_run_plan's checks: " + ex.Message, ex); }
            return "Checked now: the plan's structure (placeholders, frame points from the saved end, directions) and every step as obdedor_run_plan checks it (tools, argument names, required ones, references). Geometry is checked on the next apply: run obdedor_apply_connection dryRun.";
        }

        /// <summary>Looks up a plan step's tool in the registry.</summary>
        private static (PlanToolInfo Info, string? Problem) PlanToolLookup(ToolGroupRegistry registry, string name)
        {
            // An unknown name returns a null info together with a problem message rather than
            // throwing.
            if (!registry.TryGetTool(name, out McpServerTool? instance, out string? group, out _))
                return (null!, "no tool named '" + name + "'.");
            // The tool counts as read-only only when its annotations exist and ReadOnlyHint is
            // exactly true.
            return (new PlanToolInfo(instance.ProtocolTool.Name, instance.ProtocolTool.InputSchema, instance.ProtocolTool.Annotations?.ReadOnlyHint == true, group), null);
        }

        /// <summary>Reads a component's parameters for the library in one helper call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ComponentLibrarySnapshot ExecuteReadComponent(string id)
        {
            return _modelService.Execute("obdedor_save_connection", model => ComponentEditOperations.ReadForLibrary(model, id));
        }

        /// <summary>Drops arguments that would not carry over to other members (a base plate's
        /// global top level) and returns a warning for each one dropped.</summary>
        internal static List<string> MakePortable(ConnectionLibraryEntry entry)
        {
            List<string> notes = new List<string>();
            // Only the base plate tool is changed, and only when it has plateTopLevel; every other
            // entry is returned untouched with no notes.
            if (entry.Tool == "obdedor_build_base_plate_connection" && entry.Arguments.TryGetValue("plateTopLevel", out JsonElement topLevel))
            {
                entry.Arguments.Remove("plateTopLevel");
                // A numeric value keeps its raw JSON text, and any other kind falls back to
                // ToString for the warning.
                string value = topLevel.ValueKind == JsonValueKind.Number ? topLevel.GetRawText() : topLevel.ToString();
                notes.Add("WARNING: plateTopLevel " + value + " is the global level of one column's plate, so it was NOT saved: applied elsewhere it would fit every column to that Z. The entry fits each column to its own as-built bottom end; to keep a plate top that differs from it, save plateTopOffset (mm relative to the column's bottom end) instead.");
            }
            return notes;
        }
    }
}
