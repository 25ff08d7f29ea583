using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using Task = System.Threading.Tasks.Task;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>Plans a saved connection on the given members, or on the selected ones when none are
        /// given. Past the cap, an unlimited call refuses; a call with a limit builds the first ones and
        /// counts the rest.</summary>
        private static BulkPlan PlanMembers(Model model, ConnectionLibraryEntry entry, LibraryToolRule rule, string path,
            IReadOnlyList<string> saved, List<string> members, bool ignoreProfiles, bool includeAlreadyConnected,
            IReadOnlyList<AttributeOverrideDto> overrides, int? limit)
        {
            // With no limit the cap is MaxBulkJoints; a given limit replaces it, so limit 5 with
            // 12 targets builds 5 and reports 7 over the cap.
            var cap = limit ?? MaxBulkJoints;
            // A null member list means the model selection is used; an empty list is not null and
            // does not fall back to the selection.
            var fromSelection = members == null;
            string componentName = null;
            int? componentNumber = null;
            // Only entries built by obdedor_insert_component carry a component name and number to
            // plan against; for other tools both stay null.
            if (rule.Tool == "obdedor_insert_component")
            {
                if (entry.Arguments.TryGetValue("name", out var nameArgument) && nameArgument.ValueKind == JsonValueKind.String)
                    componentName = nameArgument.GetString()?.Trim();
                // A number argument that does not fit in an Int32 is left out rather than refused.
                if (entry.Arguments.TryGetValue("number", out var numberArgument) &&
                    numberArgument.ValueKind == JsonValueKind.Number && numberArgument.TryGetInt32(out var number))
                    componentNumber = number;
            }
            // With ignoreProfiles set, or when the entry recorded no primary profile, members are
            // planned without a profile check.
            var profileCheck = ignoreProfiles || entry.PrimaryProfile == null
                ? null
                : new Func<string, int, string>(ProfileMismatch);
            DetailMembersPlan plan;
            try
            {
                // The planner reports bad input by throwing ArgumentException; that message
                // becomes the refusal, with nothing counted as looked at.
                plan = ConnectionLibraryOperations.PlanDetailMembers(model, members, entry.Component?.Detail,
                    componentName, componentNumber, includeAlreadyConnected, profileCheck);
            }
            catch (ArgumentException ex)
            {
                return Refused(ex.Message, 0);
            }
            IReadOnlyList<DetailMemberTarget> targets = plan.Targets;
            var overCap = 0;
            if (targets.Count > cap)
            {
                // Without an explicit limit, going past the cap refuses the whole call, so nothing
                // is built at all rather than an arbitrary first part.
                if (!limit.HasValue)
                    return Refused(OverCapRefusal("members", targets.Count,
                        $"given '{entry.Name}' ({plan.Looked} given or selected, {plan.Skipped.Count} skipped)", "members"),
                        plan.Looked);
                // The targets past the cap are counted but not built, keeping the planner's order
                // for the ones that are kept.
                overCap = targets.Count - cap;
                targets = targets.Take(cap).ToList();
            }
            List<JointOverrides> jointOverrides = null;
            // Overrides are resolved once against the entry and the same resolved set is shared by
            // every kept target, one per target so the lists stay index-aligned.
            if (overrides.Count > 0)
            {
                var (exposed, exposedProblem) = ExposedOf(model, entry);
                var resolved = OverridesFor(entry, exposed, exposedProblem, overrides, null, out var refusal);
                // A refusal while resolving overrides refuses the whole plan, reporting how many
                // members were looked at.
                if (refusal != null) return Refused(refusal, plan.Looked);
                jointOverrides = targets.Select(_ => resolved).ToList();
            }
            return new BulkPlan(entry, rule, path, null, saved, "members", plan.FromSelection, plan.Looked,
                Array.Empty<FoundJointDto>(), plan.Skipped, Array.Empty<AmbiguousJointDto>(), plan.Ignored,
                jointOverrides, targets, null, overCap, false, null, false, null, null, 0, null, 0, 0, 0, 0);

            // A refusal carries no rule and no targets, and keeps fromSelection from the
            // arguments, since the plan may not exist yet.
            BulkPlan Refused(string message, int looked) =>
                new BulkPlan(entry, null, path, message, saved, "members", fromSelection, looked,
                    Array.Empty<FoundJointDto>(), null, Array.Empty<AmbiguousJointDto>(), null,
                    null, Array.Empty<DetailMemberTarget>(), null, 0, false, null, false, null, null, 0, null, 0, 0, 0, 0);

            // Returns null when the member's profile matches the saved primary profile, otherwise
            // the words for the mismatch.
            string ProfileMismatch(string profile, int id) =>
                ConnectionLibrary.SameProfile(entry.PrimaryProfile, profile)
                    ? null
                    : $"the member is {profile} ({id}), not {entry.PrimaryProfile}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ComponentVerificationDto ExecuteVerify(int? id, string guid, ComponentChildrenSignature reference,
            string targetProfiles, string referenceProfiles, IReadOnlyList<string> overrides) =>
            _modelService.Execute("obdedor_apply_connection", model =>
                CustomComponentOperations.Verify(model, id, guid, reference, targetProfiles, referenceProfiles, overrides));

        /// <summary>
        /// Commits through the same tool name as the apply so the commit note is tied to
        /// obdedor_apply_connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private (bool?, string) ExecuteCommit(string message) =>
            _modelService.Execute("obdedor_apply_connection", model =>
            {
                var committed = ModelEditOperations.CommitIfRequested(model, false, true, true, message,
                    "apply_connection", _logger, out var note);
                return (committed, note);
            });

        /// <summary>The joint's place on the grid and levels, as words for a question; null when there is
        /// no point, no grid or level, or it could not be read.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ExecutePlaceOf(double[] point)
        {
            // No point means there is nothing to place, so the question is asked without a grid
            // place.
            if (point == null) return null;
            try
            {
                return _modelService.Execute("obdedor_apply_connection", model => GlobalPlane.Run(model, () =>
                {
                    var locator = StructureLocation.TryLocator(model);
                    // The place is only read when the model has a grid or at least one level;
                    // otherwise there is nothing to name it by.
                    return locator != null && (locator.HasGrid || locator.Levels.Count != 0)
                        ? locator.Where(point, 300d)
                        : null;
                }));
            }
            catch (Exception ex)
            {
                // A failure to read the place only drops it from the question; it never fails the
                // apply.
                _logger.LogInformation("obdedor_apply_connection: the joint's grid place was not read for the question: {Message}", ex.Message);
                return null;
            }
        }

        /// <summary>The refusal for a name that is not in the library, with the saved names when there are any.</summary>
        private static string NoEntry(int count, string path, string name, IReadOnlyList<string> saved) =>
            (count != 0
                ? "No saved connection named '" + name + "'. Saved: " + string.Join(", ", saved) + "."
                : "No connections are saved for this model (" + path + "). Save one with obdedor_save_connection after a clean dry run, or from a placed connection (fromComponent).") +
            SaveRefusals.Recent(name, DateTime.UtcNow);

        /// <summary>Where the joint's profiles differ from the ones the saved connection was made for, as words.</summary>
        private static List<string> ProfileProblems(ConnectionLibraryEntry entry, string primaryProfile, int primaryId,
            IEnumerable<(string Profile, int Id)> secondaries)
        {
            var problems = new List<string>();
            // Each profile side is checked only when the entry recorded it; an entry with no
            // recorded profiles yields no problems.
            if (entry.PrimaryProfile != null && !ConnectionLibrary.SameProfile(entry.PrimaryProfile, primaryProfile))
                problems.Add($"the main member is {primaryProfile} ({primaryId}), not {entry.PrimaryProfile}");
            if (entry.SecondaryProfile != null)
                problems.AddRange(secondaries
                    .Where(s => !ConnectionLibrary.SameProfile(entry.SecondaryProfile, s.Profile))
                    .Select(s => $"the member framing in is {s.Profile} ({s.Id}), not {entry.SecondaryProfile}"));
            return problems;
        }

        /// <summary>The key an answer about other profiles is kept by: "entry|primary|secondary".</summary>
        internal static string OtherProfilesKey(string entryName, string primaryProfile, string secondaryProfile) =>
            (entryName ?? string.Empty).Trim().ToUpperInvariant() + "|" +
            (primaryProfile ?? string.Empty).Trim().ToUpperInvariant() + "|" +
            (secondaryProfile ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>The answer to the question about joints with other profiles that was already asked,
        /// or null while no answer has been given. Adds this one's joints to the question.</summary>
        private static string OtherProfilesAnswer(string entryName, string primaryProfile,
            string secondaryProfile)
        {
            // Outside a decision scope there is nowhere to keep or ask the question, so no answer
            // is returned and nothing is queued.
            var scope = DecisionScope.For("applyProfiles");
            if (scope == null) return null;
            var key = OtherProfilesKey(entryName, primaryProfile, secondaryProfile);
            // Until the question is answered, each call queues this joint under its profile pair
            // with a count of one; a missing profile shows as "?".
            var answer = scope.Answer(key, out _);
            if (answer == null)
                scope.AddPending(key, (primaryProfile ?? "?").Trim() + "/" + (secondaryProfile ?? "?").Trim(), 1);
            return answer;
        }

        /// <summary>The question about joints with other profiles than a saved connection was made for.
        /// Answered yes, they are built with the builder's own check per joint; answered no, they are
        /// skipped (reason profile).</summary>
        internal static string OtherProfilesQuestion(string entryName, string primaryProfile,
            string secondaryProfile, IReadOnlyList<PendingDecision> pending)
        {
            // The total is the sum of the pending counts; for example pending counts 3 and 1 give
            // "4 joint(s)", listed largest first.
            var total = pending.Sum(p => p.Count);
            var where = pending.OrderByDescending(p => p.Count)
                .Select(p => $"{p.Label} ({p.Count} joint{(p.Count == 1 ? string.Empty : "s")})").ToList();
            return $"{total} joint(s) have other profiles than the saved connection '{entryName}' was made for " +
                $"({primaryProfile ?? "any"} / {secondaryProfile ?? "any"}): {ConfirmedByUser.Sample(where, 8)}. " +
                $"Apply '{entryName}' to them too? Its saved numbers (plates, bolts, welds) were worked out " +
                "for the original profiles and may not fit; each joint is still checked by the builder. No " +
                "skips them (reason profile).";
        }

        private Task<DecisionAsk> AskOtherProfiles(ConnectionLibraryEntry entry, DecisionScope scope)
        {
            // The pending list is read once so the question text and the asked decisions cover the
            // same joints.
            var pending = scope.Pending;
            return DecisionQuestions.AskAsync(_questions, _logger, "obdedor_apply_connection", scope, pending,
                OtherProfilesQuestion(entry.Name, entry.PrimaryProfile, entry.SecondaryProfile, pending),
                ["yes", "no"], ["apply it to them too", "skip them"], "Other profiles", null);
        }

        /// <summary>Starts the sketch run for the named saved connection when it has no current picture
        /// and one can be written; otherwise declines with null.</summary>
        private IDisposable BeginPictureRun(RequestContext<CallToolRequestParams> context, string name)
        {
            try
            {
                var reuse = context.Services?.GetService<ConnectionReuseSettings>();
                // Only an explicit Pictures false turns sketches off; with no settings service
                // they stay on.
                if (reuse is { Pictures: false }) return null;
                var saved = ExecuteFindForPicture(ConnectionLibrary.NormalizeName(name));
                // No run is started when the entry is missing, already has a current picture, or
                // its picture cannot be written.
                if (saved == null || ConnectionPictures.HasCurrent(saved.Value.Location, saved.Value.Entry) ||
                    ConnectionPictures.WhyNotWritable(saved.Value.Location, saved.Value.Entry) != null) return null;
                // The previous run is kept so the returned scope can put it back, letting runs
                // nest.
                var previous = CurrentPictureRun.Value;
                CurrentPictureRun.Value = new PictureRun(saved.Value.Entry, saved.Value.Location, saved.Value.Model);
                return new PictureRunScope(previous);
            }
            catch (Exception ex)
            {
                // Any failure only skips the sketch for this apply and is logged; the apply itself
                // carries on.
                _logger.LogInformation("The sketch of {Name} is not drawn in this apply: {Message}", name, ex.Message);
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private (ConnectionLibraryEntry Entry, ConnectionStoreLocation Location, string Model)? ExecuteFindForPicture(string name) =>
            _modelService.Execute<(ConnectionLibraryEntry Entry, ConnectionStoreLocation Location, string Model)?>("connection sketch", model =>
            {
                var scope = ConnectionLibraryOperations.Scopes(model, _settings);
                var entry = Lookup(scope, name).Entry;
                return entry == null
                    ? null
                    : (entry, scope.Get(entry.Scope ?? "project"), ConnectionLibraryIndex.ModelWords(scope.ModelName));
            });

        /// <summary>Records the joint that an ordinary obdedor_apply_connection apply names, for the sketch of it.</summary>
        private static void NotePictureJoint(string primary, string secondary)
        {
            var run = CurrentPictureRun.Value;
            // Outside a picture run there is nothing to record.
            if (run == null) return;
            run.Primary = primary;
            run.Secondary = secondary;
        }

        /// <summary>Before the build: one drawn dry run on the joint the call would build.</summary>
        private static async Task PictureBeforeBuild(RequestContext<CallToolRequestParams> context,
            McpServerTool target, Dictionary<string, JsonElement> arguments, CancellationToken cancellationToken)
        {
            var run = CurrentPictureRun.Value;
            // A run tries at most three times in all, across before and after the build, and stops
            // once one sketch is done.
            if (run == null || run.Done || run.Attempts >= 3 || !ConnectionPictureCapture.TakesSketch(target)) return;
            run.Attempts++;
            var why = await ConnectionPictureCapture.FromDryRunAsync(context, target, arguments, run.Location,
                run.Entry, run.Model, run.Entry.PrimaryProfile, run.Entry.SecondaryProfile, cancellationToken).ConfigureAwait(false);
            // A null reason means the sketch was drawn, which marks the run done; otherwise the
            // reason is only logged.
            if ((run.Done = why == null)) return;
            context.Services?.GetService<ILoggerFactory>()?.CreateLogger("ConnectionPictures")
                .LogInformation("No sketch of {Name} from this joint: {Problem}", run.Entry.Name, why);
        }

        /// <summary>After the build: the sketch of the joint that was built, while none has been made yet.</summary>
        private static void PictureAfterBuild(RequestContext<CallToolRequestParams> context,
            Dictionary<string, JsonElement> arguments, CallToolResult result)
        {
            var run = CurrentPictureRun.Value;
            // A sketch after the build needs a recorded joint, a real build that reported no error
            // and no inner failure, and the model service.
            if (run == null || run.Done || run.Primary == null || run.Secondary == null || run.Attempts >= 3 ||
                result.IsError == true || BuildsNothing(arguments) || InnerSuccess(FirstObject(result)) == false ||
                context.Services?.GetService<TeklaModelService>() is not { } model) return;
            run.Attempts++;
            var why = ConnectionPictureCapture.FromJoint(model, run.Location, run.Entry, run.Primary,
                run.Secondary, run.Model, null);
            // A null reason means the sketch was drawn, which marks the run done; otherwise the
            // reason is only logged.
            if ((run.Done = why == null)) return;
            context.Services?.GetService<ILoggerFactory>()?.CreateLogger("ConnectionPictures")
                .LogInformation("No sketch of {Name} from the joint just built: {Problem}", run.Entry.Name, why);
        }

        /// <summary>True when the arguments ask for no build: a mode other than run, or dryRun set.</summary>
        internal static bool BuildsNothing(IReadOnlyDictionary<string, JsonElement> arguments) =>
            arguments.TryGetValue("mode", out var mode)
                ? mode.ValueKind != JsonValueKind.String || !string.Equals(mode.GetString(), "run", StringComparison.OrdinalIgnoreCase)
                : arguments.TryGetValue("dryRun", out var dryRun) && dryRun.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Draws the sketch of a connection the save wrote, and says in the message whether that worked.
        /// Never fails the save: what is written is written either way.
        /// </summary>
        private SaveConnectionResultDto WithSavedPicture(RequestContext<CallToolRequestParams> context,
            SaveConnectionResultDto saved, string scope, string primary, string secondary, CancellationToken cancellationToken)
        {
            var reuse = context.Services?.GetService<ConnectionReuseSettings>();
            // Only an explicit Pictures false skips the sketch; the saved connection is returned
            // unchanged.
            if (reuse is { Pictures: false }) return saved;
            string why;
            try { why = DrawSaved(context, saved.Connection.Name, scope, primary, secondary, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { why = ex.Message; }
            return why == null
                ? saved with { Message = saved.Message + " Its sketch is kept for the monitor's Saved connections tab." }
                : saved with { Message = saved.Message + $" No sketch yet ({why}): a obdedor_apply_connection dry run on a joint draws it." };
        }

        private string DrawSaved(RequestContext<CallToolRequestParams> context, string name, string scope,
            string primary, string secondary, CancellationToken cancellationToken)
        {
            // The current selection is only used for the joint when no primary was given.
            var found = ExecuteFindSaved(name, scope, primary == null);
            if (found.Entry == null) return "the entry could not be read back";
            var entry = found.Entry;
            // The refusal from the tool lookup is overwritten below; only whether a tool was found
            // matters here.
            _registry.TryGetTool(entry.Tool, out var target, out var refusal, out _);
            if (target is { } tool && ConnectionPictureCapture.TakesSketch(tool) &&
                found.Joint is { } joint)
            {
                var rule = TeklaMcpServer.Services.ConnectionLibrary.RuleFor(entry);
                var arguments = BuildArguments(entry, rule, joint, tool, true, false, false, null, false, false,
                    null, null, null, "same", null);
                // The dry run draws the sketch. When it refuses and the builder reported an existing
                // connection on the joint, the sketch is drawn from the joint itself instead.
                using var watch = ExistingConnectionSignal.Watch();
                refusal = ConnectionPictureCapture.FromDryRunAsync(context, tool, arguments, found.Location, entry,
                    found.Model, entry.PrimaryProfile, entry.SecondaryProfile, cancellationToken).GetAwaiter().GetResult();
                // The fallback to the joint itself needs the builder to have reported an existing
                // connection and at least one secondary member.
                if (refusal != null && watch.Lines.Count > 0 && joint.Secondaries.Count > 0)
                    refusal = ConnectionPictureCapture.FromJoint(_modelService, found.Location, entry, joint.Primary.Guid,
                        joint.Secondaries[0].Guid, found.Model, _logger);
            }
            else if (primary == null || secondary == null)
                refusal = "no joint to draw it from";
            else
                refusal = ConnectionPictureCapture.FromJoint(_modelService, found.Location, entry, primary, secondary, found.Model, _logger);
            // Null means the sketch was drawn; otherwise it is the reason none was.
            return refusal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private FoundSaved ExecuteFindSaved(string name, string scope, bool useSelection) =>
            _modelService.Execute("connection sketch", model =>
            {
                var project = ConnectionLibraryOperations.Scopes(model, _settings);
                var location = project.Get(scope);
                var saved = ConnectionLibrary.Find(ConnectionStore.Load(location), name);
                LibraryJoint joint = null;
                // A selected joint whose profiles differ from the saved ones is dropped, so the
                // sketch is not drawn from a joint the connection was not made for.
                if (saved != null && useSelection &&
                    (joint = ConnectionLibraryOperations.TryResolveSelection(model,
                        ConnectionLibrary.RuleFor(saved).MaxSecondaries)) is { } && !ProfilesFit(saved, joint))
                    joint = null;
                return new FoundSaved(saved, location, ConnectionLibraryIndex.ModelWords(project.ModelName), joint);
            });

        /// <summary>
        /// True when a saved connection's recorded profiles are this joint's profiles. A sketch drawn from
        /// a joint other than the one a saved connection is worked out for reads as that connection, so the
        /// one the monitor shows is only the joint still selected in the model.
        /// </summary>
        private static bool ProfilesFit(ConnectionLibraryEntry entry, LibraryJoint joint) =>
            (entry.PrimaryProfile == null ||
             string.Equals(entry.PrimaryProfile, joint.Primary.Profile, StringComparison.OrdinalIgnoreCase)) &&
            (entry.SecondaryProfile == null || joint.Secondaries.Count == 0 ||
             string.Equals(entry.SecondaryProfile, joint.Secondaries[0].Profile, StringComparison.OrdinalIgnoreCase));

        /// <summary>Where the name exists in other projects' libraries, as words; empty when none, or the
        /// other libraries cannot be told.</summary>
        private static string SavedElsewhereNote(ConnectionLibrarySettings library, string name)
        {
            try
            {
                // Without library settings the other projects cannot be told, so nothing is said.
                if (library == null) return string.Empty;
                var elsewhere = ConnectionLibraryIndex.ReadAll(library)
                    .Where(c => string.Equals(c.Entry.Name, name, StringComparison.OrdinalIgnoreCase))
                    .Take(3).ToList();
                return elsewhere.Count == 0 ? string.Empty
                    : " It is saved in " + string.Join(", ", elsewhere.Select(c => c.Project)) +
                      ": obdedor_save_connection name=" + name + " fromLibrary=\"" + elsewhere[0].Project + ":" +
                      elsewhere[0].Entry.Name + "\" copies it here.";
            }
            catch (Exception) { return string.Empty; }
        }


        /// <summary>The stored picture of a saved connection as the listing shows it, or null when there is none.</summary>
        internal static ConnectionPictureDto PictureOf(ConnectionStoreLocation location, ConnectionLibraryEntry entry)
        {
            var file = ConnectionPictures.Find(location, entry);
            // Source and capture time are null when the picture has no info.
            return file == null ? null
                : new ConnectionPictureDto(file.PngPath, file.Info?.Source, file.Current, file.Info?.CapturedUtc);
        }

        /// <summary>
        /// Copies the named connection from another project's library into this model's library at the
        /// target scope, and records what the copy was based on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SaveConnectionResultDto ExecuteCopyFromLibrary(string reference, string name, bool overwrite,
            SaveTarget target)
        {
            // All libraries are read outside the model call; only the write into the target scope
            // runs against the model.
            var found = ConnectionLibraryIndex.ReadAll(_settings);
            var source = ConnectionLibraryIndex.Find(found, reference);
            var filled = new List<string>();
            // CopyEntry adds to filled the values it wrote into the copy from the source project's
            // standards, which the message then lists.
            var saved = _modelService.Execute("obdedor_save_connection", model =>
                ConnectionLibraryIndex.CopyEntry(source, ConnectionLibraryOperations.Scopes(model, _settings).Get(target.Scope),
                    name, overwrite, target.BaseRevision, filled));
            return new SaveConnectionResultDto(saved.Path, ToDto(saved.Entry, false, false), saved.Replaced, saved.Bytes, saved.WrittenUtc,
                $"Copied '{source.Entry.Name}' from {source.Project} to '{saved.Entry.Name}' in the {target.Scope} library, " +
                $"recording what it was based on. " +
                (filled.Count == 0 ? string.Empty : $"Written into the copy from {source.Project}'s standards, so it builds the same here: " +
                $"{string.Join(", ", filled)}. ") +
                (source.Entry.PrimaryProfile == null ? string.Empty : $"It was worked out for {source.Entry.PrimaryProfile}" +
                (source.Entry.SecondaryProfile == null ? string.Empty : $" / {source.Entry.SecondaryProfile}") + "; apply refuses other profiles. ") +
                ApplyHint(saved.Entry.Name, TeklaMcpServer.Services.ConnectionLibrary.RuleFor(saved.Entry).SingleMember),
                null, null);
        }
    }
}
