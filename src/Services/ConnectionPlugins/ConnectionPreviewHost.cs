/*
 * Runs one connection-plug-in preview in a child process. It reads a JSON request file, loads the
 * compiled preview assembly and finds the public static Run method on the named type. Unless
 * offline, it then connects to the Tekla model and builds the call arguments: a temporary test rig
 * placed in empty space, the picked inputs, or resolved existing members. It invokes the entry in
 * the global work plane and reads the returned object back by property name into a
 * ConnectionPreviewOutcome. Reported objects are described and optionally measured, and rig and
 * created objects are deleted when cleanup is asked for. All outcome state lives in the
 * HostSession's Result, which Run hands to Complete after RunCore, whether RunCore succeeded or
 * threw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using static TeklaMcpServer.Services.ScriptHost;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;
using Assembly = System.Reflection.Assembly;
using Math = System.Math;
using Model = Tekla.Structures.Model.Model;
using TeklaPoint = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The connection-plug-in preview host: a second mode of the connection runner process.
    /// The server launches the runner with <c>--run-connection-preview=&lt;request file&gt;</c>;
    /// the request's <c>PreviewAssemblyPath</c>/<c>PreviewTypeName</c> name the compiled
    /// preview entry, and <c>ArgumentsJson</c> carries the fully-filled input the server built.
    /// This class loads that entry, builds the member set the input asks for (a test rig,
    /// picked inputs, or resolved primary and secondary members), calls it, and serializes
    /// its result.
    /// Offline test mode (<c>TEKLA_MCP_SCRIPT_HOST_OFFLINE=1</c>) loads only the assembly
    /// and checks the entry without touching Tekla.
    /// </summary>
    public static class ConnectionPreviewHost
    {
        /// <summary>The argv flag the server sends before the request-file path.</summary>
        public const string Flag = "--run-connection-preview=";

        /// <summary>
        /// Returns 2 only when the request file cannot be read or lacks its required names; every
        /// later failure still returns 0 and is reported through session.Result.Error instead.
        /// </summary>
        public static int Run(string argument, string teklaBinPath)
        {
            // Removes the flag prefix, then surrounding whitespace, then quotes, so an argument
            // ending in ="C:\r.json" yields C:\r.json.
            var requestPath = argument.Substring(Flag.Length).Trim().Trim('"');
            ScriptHostRequest request;
            ConnectionPreviewInput input;
            try
            {
                // A file holding the JSON literal null deserializes to null and is turned into an
                // exception here, so it also ends with exit code 2.
                request = JsonSerializer.Deserialize<ScriptHostRequest>(
                    File.ReadAllText(requestPath), ScriptWire.Options)
                    ?? throw new InvalidDataException("the request file is empty.");
                // All three names must be present; returning before the session exists means
                // Complete is never called for a request that fails here.
                if (string.IsNullOrEmpty(request.ResultPath)
                    || string.IsNullOrEmpty(request.PreviewAssemblyPath)
                    || string.IsNullOrEmpty(request.PreviewTypeName))
                    throw new InvalidDataException(
                        "the request names no result file or no preview assembly.");
                // A missing ArgumentsJson is read as "{}", giving an input with default values
                // rather than a failure.
                input = JsonSerializer.Deserialize<ConnectionPreviewInput>(
                    request.ArgumentsJson ?? "{}", ScriptWire.Options)
                    ?? throw new InvalidDataException("the preview input is empty.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Connection preview host: cannot read the request file '{requestPath}': {ex.Message}");
                return 2;
            }

            // Only Tekla.Structures.Plugins is redirected, to the Net48Runtime folder under the
            // Tekla bin path; for any other name, or when that file is absent, the handler returns
            // null and normal resolution stands.
            if (!string.IsNullOrEmpty(teklaBinPath))
                AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                {
                    var name = new AssemblyName(args.Name).Name;
                    var path = Path.Combine(teklaBinPath, "Net48Runtime", name + ".dll");
                    return name == "Tekla.Structures.Plugins" && File.Exists(path)
                        ? Assembly.LoadFrom(path) : null;
                };

            // "1" means offline; "nowatchdog" means offline with no parent watch, and it is also
            // the only value that turns the session's third argument false; any other value runs
            // against Tekla.
            var offlineFlag = (EnvVars.Get("TEKLA_MCP_SCRIPT_HOST_OFFLINE") ?? string.Empty).Trim();
            var offline = offlineFlag == "1" || offlineFlag == "nowatchdog";
            using var session = new HostSession(request, offline, offlineFlag != "nowatchdog");
            if (offlineFlag != "nowatchdog") session.WatchParent();
            try
            {
                RunCore(session, input);
            }
            catch (Exception ex)
            {
                // ??= keeps a message that Finish already set, and the phase names the stage that
                // threw because RunCore sets Phase before each stage.
                session.Result.Error ??= $"The preview host failed in phase '{session.Result.Phase}': {ex.GetType().Name}: {ex.Message}";
                Console.Error.WriteLine(ex.ToString());
            }
            // Complete runs after both a normal finish and a caught exception.
            session.Complete();
            return 0;
        }

        /// <summary>
        /// Sets result.Phase before each stage (load, connect, run, commit, done), so an exception
        /// caught in Run reports the stage where it stopped.
        /// </summary>
        private static void RunCore(HostSession session, ConnectionPreviewInput input)
        {
            var request = session.Request;
            var result = session.Result;
            result.Offline = session.Offline;
            result.Compiled = true;
            result.CompiledAgainst = "compiled and reviewed by the server (obdedor_connection_plugin)";

            result.Phase = "load";
            // GetType with throwOnError and the MissingMethodException mean a wrong type name or a
            // missing public static Run fails the load phase, online and offline alike.
            var assembly = Assembly.LoadFrom(request.PreviewAssemblyPath);
            var type = assembly.GetType(request.PreviewTypeName, throwOnError: true);
            var entry = type.GetMethod("Run",
                BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMethodException(request.PreviewTypeName, "Run");
            // Given is built before the offline branch, so the value conversion is exercised in
            // offline test mode as well.
            var given = Given(input);

            // This branch returns before any TeklaSide call and before TeklaPart is referenced, so
            // offline mode never needs Tekla's assemblies.
            if (session.Offline)
            {
                Finish(session, new ConnectionPreviewOutcome
                {
                    Success = true,
                    Message = "Offline test mode: the preview assembly loaded and its entry was found; nothing was built (no Tekla connection).",
                });
                result.WorkPlane = "not touched (offline test mode: no Tekla connection)";
                return;
            }

            result.Phase = "connect";
            var stopwatch = Stopwatch.StartNew();
            // Connection time is recorded separately from run time; the running-macro check then
            // happens before anything is changed.
            var model = TeklaSide.Connect();
            result.TimingsMs["connect"] = stopwatch.ElapsedMilliseconds;
            TeklaSide.ThrowIfMacroRunning();
            // The work-plane restore state is captured before the preview runs, so the session
            // holds what to put back after the global-plane run.
            session.SetPlaneRestore(TeklaSide.CapturePlaneRestore(model));

            result.Phase = "run";
            stopwatch.Restart();
            ConnectionPreviewOutcome outcome = null;
            // The outcome is captured by the closure; it stays null when the delegate never
            // reaches Build or Build throws.
            TeklaSide.RunInGlobalPlane(model, () =>
            {
                // ScriptStarted, the stderr marker and the watchdog start all happen inside the
                // global-plane run, immediately before the plug-in code is called.
                result.ScriptStarted = true;
                Console.Error.WriteLine("TEKLA-MCP-SCRIPT-HOST: running");
                Console.Error.Flush();
                session.StartWatchdog();
                outcome = TeklaPart.Build(model, entry, input, given);
                return 0;
            }, result);
            // WorkPlane is set only if nothing set it earlier, and the refusal case is recognised
            // by this exact warning text in Warnings.
            result.WorkPlane ??= result.Warnings.Contains("WARNING: Tekla did not restore your work plane after this call, which forced the global plane; Tekla may now be on the global work plane. Check it in Tekla (the action itself was done as reported).")
                ? "NOT restored: Tekla refused to restore your work plane; it may now be the global plane"
                : "restored (the preview ran in the global plane)";
            session.ScriptFinished();
            result.TimingsMs["run"] = stopwatch.ElapsedMilliseconds;

            // Commit only when committing is wanted, nothing was cleaned up and the
            // preview succeeded.
            Console.Error.WriteLine("TEKLA-MCP-SCRIPT-HOST: finishing");
            Console.Error.Flush();
            // Commits only when a preview reported, the request asks for a commit, no cleanup was
            // asked for, and the preview succeeded.
            if (outcome != null && request.Commit && !input.Cleanup && outcome.Success)
            {
                result.Phase = "commit";
                try
                {
                    // The macro check is repeated because time has passed since the connect phase.
                    TeklaSide.ThrowIfMacroRunning();
                    result.Committed = TeklaSide.Commit(model,
                        string.IsNullOrWhiteSpace(request.CommitMessage)
                            ? "MCP: connection plug-in preview " + input.PluginName
                            : request.CommitMessage);
                    // A false return from Commit and a thrown exception both leave Committed false
                    // with a CommitError, without touching Error.
                    if (result.Committed == false)
                        result.CommitError = "Model.CommitChanges returned false.";
                }
                catch (Exception ex)
                {
                    result.Committed = false;
                    result.CommitError = $"{ex.GetType().Name}: {ex.Message}";
                }
            }
            // A null outcome becomes an unsuccessful one, so Finish also copies "The preview did
            // not report." into Error.
            Finish(session, outcome ?? new ConnectionPreviewOutcome { Message = "The preview did not report." });
            result.Phase = "done";
        }

        /// <summary>
        /// Writes the outcome as the session's JSON result; an unsuccessful outcome also replaces
        /// any Error with its own Message.
        /// </summary>
        private static void Finish(HostSession session, ConnectionPreviewOutcome outcome)
        {
            session.Result.ResultSource = "Result";
            session.Result.ResultType = "ConnectionPreviewOutcome";
            session.Result.ResultJson = JsonSerializer.Serialize(outcome, ScriptWire.Options);
            if (!outcome.Success)
                session.Result.Error = outcome.Message;
        }

        /// <summary>
        /// Turns the typed input values into the name-to-value dictionary the entry receives; names
        /// are case-sensitive, and a repeated name keeps its last value.
        /// </summary>
        private static Dictionary<string, object> Given(ConnectionPreviewInput input)
        {
            var given = new Dictionary<string, object>(StringComparer.Ordinal);
            // A double with no Number becomes 0.0. An int is rounded with Math.Round's default
            // to-even rule, so 2.5 becomes 2 and 3.5 becomes 4. Any other kind becomes its Text,
            // or an empty string.
            foreach (var value in input.Values)
                given[value.Name] = value.Kind == "double" ? (object)(value.Number ?? 0)
                    : value.Kind == "int" ? (object)(int)Math.Round(value.Number ?? 0)
                    : (value.Text ?? string.Empty);
            return given;
        }

        /// <summary>
        /// The Tekla Open API side: the test rig's temporary members, then the preview
        /// itself. Kept in its own nested type so the offline test mode (and the whole
        /// assembly) never references Tekla when it loads the offline path.
        /// </summary>
        private static class TeklaPart
        {
            /// <summary>
            /// NoInlining keeps Build a separate method, so its Tekla types are only needed when
            /// Build is actually called from the online path.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ConnectionPreviewOutcome Build(object modelObject, MethodInfo entry,
                ConnectionPreviewInput input, Dictionary<string, object> given)
            {
                var model = (Model)modelObject;
                // Only the exact lowercase kind "component" selects the component call shape; any
                // other kind uses the primary-plus-secondaries shape.
                var component = string.Equals(input.Kind, "component", StringComparison.Ordinal);
                var rigMade = new List<Identifier>();
                var outcome = new ConnectionPreviewOutcome();

                object[] callArgs;
                try
                {
                    // Builds one of three argument lists for the entry. With a rig, Rig.Build
                    // picks the shape. A component gets (model, picks, given), and a connection
                    // gets (model, primary id, secondary ids, given).
                    if (input.Rig != null)
                    {
                        callArgs = Rig.Build(model, input.Rig, component, given, rigMade, outcome);
                        outcome.RigBuilt = true;
                    }
                    else if (component)
                    {
                        // A missing Picks list is passed as an empty list, not null.
                        callArgs = new object[] { model, Picks(model, input.Picks ?? new List<ConnectionPreviewPick>()), given };
                    }
                    else
                    {
                        var primary = Member(model, input.Primary, "primary");
                        // Each secondary is labelled with its index, so a failed resolve reads as,
                        // for example, secondaries[1] 'x': followed by the resolver's error.
                        var secondaries = input.Secondaries.Select((s, i) => Member(model, s, $"secondaries[{i.ToString(CultureInfo.InvariantCulture)}]")).ToList();
                        callArgs = new object[] { model, primary, secondaries, given };
                    }
                }
                catch (Exception ex) when (input.Rig != null)
                {
                    // The rig could not be built: report a skipped preview and clean up
                    // what was built.
                    outcome.Deleted += DeleteAll(model, rigMade);
                    // The filter means only rig failures become an outcome here, after the
                    // partially built rig is deleted; a failed member resolve without a rig
                    // propagates to Run's catch.
                    outcome.Message = $"The test rig could not be built: {ex.Message}";
                    return outcome;
                }

                object result;
                try
                {
                    // Check-only needs a static CheckOnlyPreview property on JointRunner in the
                    // entry's own assembly; when it is found, it is set to true before the call.
                    if (input.CheckOnly)
                    {
                        // Only an engine with the contract's check run has this switch; a
                        // spec deploy ships no engine, so a check-only preview insists on
                        // an engine rather than quietly running for real.
                        var checkSwitch = entry.DeclaringType?.Assembly
                            .GetType("BelveVio.TeklaConnections.Engine.JointRunner", throwOnError: false)
                            ?.GetProperty("CheckOnlyPreview", BindingFlags.Public | BindingFlags.Static);
                        // When the switch is missing, the preview returns before anything is
                        // invoked. Rig members already built are described, and deleted when
                        // cleanup was asked for.
                        if (checkSwitch == null)
                        {
                            outcome.Message = "This engine has no check-only run (JointRunner.CheckOnlyPreview); nothing was run.";
                            FinishRig(model, input, rigMade, outcome);
                            return outcome;
                        }
                        checkSwitch.SetValue(null, true);
                    }
                    result = entry.Invoke(null, callArgs);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    outcome.Message = $"The preview threw {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
                    FinishRig(model, input, rigMade, outcome);
                    return outcome;
                }
                // A null return still describes the rig and deletes it when cleanup was asked for.
                if (result == null)
                {
                    outcome.Message = "The preview entry returned nothing.";
                    FinishRig(model, input, rigMade, outcome);
                    return outcome;
                }

                // The result is read by property name, not by type. A missing or non-bool Success
                // counts as failure, and a missing Refused or CheckedOnly stays null rather than
                // false.
                var resultType = result.GetType();
                outcome.Success = resultType.GetProperty("Success")?.GetValue(result) is bool success && success;
                outcome.Message = resultType.GetProperty("Message")?.GetValue(result) as string ?? string.Empty;
                outcome.Refused = resultType.GetProperty("Refused")?.GetValue(result) is bool refused ? refused : (bool?)null;
                outcome.Reason = resultType.GetProperty("Reason")?.GetValue(result) as string;
                outcome.CheckedOnly = resultType.GetProperty("CheckedOnly")?.GetValue(result) is bool checkedOnly ? checkedOnly : (bool?)null;
                if (resultType.GetProperty("Issues")?.GetValue(result) is System.Collections.IEnumerable issues)
                {
                    // An empty Issues collection is reported as null, so only a non-empty list
                    // appears in the outcome.
                    var list = issues.Cast<object>().Select(IssueOf).ToList();
                    outcome.Issues = list.Count == 0 ? null : list;
                }
                if (resultType.GetProperty("Notes")?.GetValue(result) is System.Collections.IEnumerable notes)
                    outcome.Notes.AddRange(notes.Cast<object>().Select(n => n?.ToString() ?? string.Empty));

                // Only Identifier items count as created; items of any other type are dropped.
                var created = resultType.GetProperty("Created")?.GetValue(result)
                    is System.Collections.IEnumerable createdEnumerable
                        ? createdEnumerable.OfType<Identifier>().ToList()
                        : new List<Identifier>();
                // Identifiers with ID 0 are counted as skipped. For example, five created with one
                // zero gives Skipped 1 before the remaining four are described.
                var live = created.Where(id => id.ID != 0).ToList();
                outcome.Skipped = created.Count - live.Count;
                // Measure the reported objects before any cleanup (their names come from Tekla).
                foreach (var id in live)
                {
                    // An object whose type is unknown and that has no GUID counts as skipped too,
                    // so Skipped plus Created always adds up to the number of Identifier items.
                    var entryObject = Describe(model, id, input.Measure);
                    if (entryObject.Type == "unknown" && entryObject.Guid == null)
                        outcome.Skipped++;
                    else
                        outcome.Created.Add(entryObject);
                }
                // Created objects are deleted before the rig that FinishRig deletes, and only
                // after they have been described.
                if (input.Cleanup)
                {
                    outcome.Deleted += DeleteAll(model, live);
                    outcome.CleanedUp = true;
                }
                FinishRig(model, input, rigMade, outcome);
                return outcome;
            }

            /// <summary>
            /// Reads an issue by property name. A missing Value, Min or Max reads as 0, because
            /// Prop returns default(double), while a NaN becomes null through Field.
            /// </summary>
            private static ConnectionPluginIssueDto IssueOf(object issue)
            {
                var type = issue.GetType();
                // Prop returns default(T) when the property is missing or holds another type; for
                // strings that is null.
                static T Prop<T>(Type t, object o, string name) => t.GetProperty(name)?.GetValue(o) is T v ? v : default;
                return new ConnectionPluginIssueDto
                {
                    Parameter = Prop<string>(type, issue, "Parameter") ?? string.Empty,
                    Tag = Prop<string>(type, issue, "Tag"),
                    Label = Prop<string>(type, issue, "Label"),
                    Value = Field(Prop<double>(type, issue, "Value")),
                    ValueNote = Prop<string>(type, issue, "ValueNote"),
                    Min = Field(Prop<double>(type, issue, "Min")),
                    Max = Field(Prop<double>(type, issue, "Max")),
                    Allowed = Prop<string>(type, issue, "AllowedText"),
                    Why = Prop<string>(type, issue, "Why"),
                    Source = Prop<string>(type, issue, "Source"),
                    Text = Prop<string>(type, issue, "Text") ?? string.Empty,
                };
            }

            /// <summary>
            /// Does nothing without a rig. Rig members are described before deletion, so their
            /// names and profiles are still readable.
            /// </summary>
            private static void FinishRig(Model model, ConnectionPreviewInput input, List<Identifier> rigMade,
                ConnectionPreviewOutcome outcome)
            {
                if (input.Rig == null) return;
                outcome.Rig = rigMade.Select(id => Describe(model, id, measure: false)).ToList();
                if (input.Cleanup) outcome.Deleted += DeleteAll(model, rigMade);
            }

            /// <summary>
            /// Deletes from the end of the list back to the start, so the last made is deleted
            /// first. A failed select or delete is ignored and not counted; the return value is the
            /// number actually deleted.
            /// </summary>
            private static int DeleteAll(Model model, List<Identifier> ids)
            {
                var deleted = 0;
                for (var i = ids.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        var obj = model.SelectModelObject(ids[i]);
                        if (obj != null && obj.Delete()) deleted++;
                    }
                    catch (Exception) { }
                }
                return deleted;
            }

            /// <summary>
            /// A pick with a GUID becomes a resolved Identifier even if it also has points.
            /// Otherwise one point becomes a single Tekla point, and anything else becomes a list
            /// of points, which is empty when none are given.
            /// </summary>
            private static List<object> Picks(Model model, List<ConnectionPreviewPick> picks)
            {
                var result = new List<object>();
                for (var i = 0; i < picks.Count; i++)
                {
                    var pick = picks[i];
                    if (pick.Guid != null) result.Add(Member(model, pick.Guid, $"inputs[{i.ToString(CultureInfo.InvariantCulture)}]"));
                    else if (pick.Point != null) result.Add(new TeklaPoint(pick.Point.X, pick.Point.Y, pick.Point.Z));
                    else result.Add((pick.Points ?? new List<PluginPoint>())
                        .Select(p => new TeklaPoint(p.X, p.Y, p.Z)).ToList());
                }
                return result;
            }

            /// <summary>
            /// Resolve failures throw ArgumentException with the caller's label, so the error names
            /// which input could not be found.
            /// </summary>
            private static Identifier Member(Model model, string identifier, string what)
            {
                var member = ModelEditOperations.Resolve(model, identifier, out var error)
                    ?? throw new ArgumentException($"{what} '{identifier}': {error}");
                return member.Identifier;
            }

            /// <summary>
            /// An object that cannot be selected gets Type "unknown" and a null Guid, which Build
            /// treats as skipped. If a later step throws, fields already set are kept.
            /// </summary>
            private static ConnectionPreviewObject Describe(Model model, Identifier id, bool measure)
            {
                var entry = new ConnectionPreviewObject { Id = id.ID };
                try
                {
                    var modelObject = model.SelectModelObject(id);
                    entry.Type = modelObject?.GetType().Name ?? "unknown";
                    entry.Guid = modelObject?.Identifier.GUID.ToString();
                    switch (modelObject)
                    {
                        case Part part:
                            entry.Name = part.Name;
                            entry.Profile = part.Profile?.ProfileString;
                            entry.Material = part.Material?.MaterialString;
                            // Measuring adds the own-axis box for parts, bolt count, size and
                            // standard for bolt groups, and the upper size for welds.
                            if (measure) entry.Box = OwnBox(part);
                            break;
                        case BoltGroup bolts:
                            if (measure) { entry.Bolts = bolts.BoltPositions?.Count; entry.Size = bolts.BoltSize; entry.Standard = bolts.BoltStandard; }
                            break;
                        case BaseWeld weld:
                            if (measure) entry.Size = weld.SizeAbove;
                            break;
                    }
                }
                catch (Exception)
                {
                    entry.Type = string.IsNullOrEmpty(entry.Type) ? "unknown" : entry.Type;
                }
                return entry;
            }

            /// <summary>The part's own bounding box in its MEMBER coordinate system, sorted per axis: width (across the member) x depth (the web) x height (along it). Model axes are world axes, so a world bounding box would make a column that runs down the model read as its own height.</summary>
            private static List<double> OwnBox(Part part)
            {
                // A part with no solid, or a solid with no vertices, gives null rather than a zero
                // box.
                var solid = part.GetSolid();
                if (solid == null) return null;
                // Every vertex is moved into the part's own coordinate system before the min and
                // max are taken.
                var toMember = MatrixFactory.ToCoordinateSystem(part.GetCoordinateSystem());
                // Starting at MaxValue and MinValue lets the first vertex set both bounds on each
                // axis.
                var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                var max = new[] { double.MinValue, double.MinValue, double.MinValue };
                var any = false;
                var faces = solid.GetFaceEnumerator();
                while (faces.MoveNext())
                {
                    var face = faces.Current;
                    if (face == null) continue;
                    var loops = face.GetLoopEnumerator();
                    while (loops.MoveNext())
                    {
                        var loop = loops.Current;
                        if (loop == null) continue;
                        var vertices = loop.GetVertexEnumerator();
                        while (vertices.MoveNext())
                        {
                            var vertex = vertices.Current;
                            if (vertex == null) continue;
                            var local = toMember.Transform(vertex);
                            var coords = new[] { local.X, local.Y, local.Z };
                            for (var a = 0; a < 3; a++)
                            {
                                min[a] = Math.Min(min[a], coords[a]);
                                max[a] = Math.Max(max[a], coords[a]);
                            }
                            any = true;
                        }
                    }
                }
                if (!any) return null;
                // The extents come out in the order of the part's local X, Y and Z, rounded to
                // 0.1. For example, local X from -0.04 to 2999.96 gives 3000.0.
                return Enumerable.Range(0, 3).Select(a => Math.Round(max[a] - min[a], 1)).ToList();
            }

            /// <summary>
            /// The server-driven test rig: real members to connect, with the joint
            /// 3000 mm above an empty spot in the model and secondaries 3000 mm long.
            /// </summary>
            private static class Rig
            {
                public const double JointHeight = 3000;
                public const double MemberLength = 3000;

                public static object[] Build(Model model, PluginTestCase rig, bool component, Dictionary<string, object> given,
                    List<Identifier> made, ConnectionPreviewOutcome outcome)
                {
                    // Each preview gets its own spot in the model, far from every existing
                    // object: geometry and a picked join are picked by location, so a rig
                    // that landed on existing steel would break both.
                    var origin = EmptyPlace(model);
                    // The origin is reported, so every rig coordinate in the notes can be read
                    // relative to it.
                    outcome.Origin = new PluginPoint { X = origin.X, Y = origin.Y, Z = origin.Z };
                    outcome.RigNotes = new List<string>();
                    if (component)
                    {
                        // A SUBJECT RIG: plain members at the requested lines (or points)
                        // for the component to pick, with no joint offset.
                        var standIn = new List<object>();
                        // Input i with a profile and no Ends runs 3000 along X and is offset
                        // 2000*i along Y; for example, input 2 runs from (0, 2000, 0) to (3000,
                        // 2000, 0) relative to the origin.
                        for (var i = 0; i < (rig.Inputs ?? new List<PluginTestInput>()).Count; i++)
                        {
                            var input = rig.Inputs[i];
                            if (input.Profile != null)
                            {
                                var ends = input.Ends != null
                                    ? input.Ends.Select(p => Add(origin, p)).ToList()
                                    : new List<TeklaPoint> { Add(origin, 0, 2000 * i, 0), Add(origin, 3000, 2000 * i, 0) };
                                // Only the first two end points are used; the material defaults to
                                // S355J2.
                                standIn.Add(Member(model, made, input.Profile, input.Material ?? "S355J2", ends[0], ends[1], 0,
                                    $"TEST INPUT {i + 1}", outcome.RigNotes));
                            }
                            else if (input.PointGiven != null)
                                standIn.Add(Add(origin, input.PointGiven));
                            else
                                standIn.Add((input.Points ?? new List<PluginPoint>())
                                    .Select(p => Add(origin, p)).ToList());
                        }
                        // The component's inputs are the rig members, points and point lists, in
                        // the order given.
                        return new object[] { model, standIn, given };
                    }

                    // The layout defaults to flange, and the secondary material defaults to the
                    // primary's material.
                    var layout = rig.Layout ?? "flange";
                    var secondaries = rig.Secondaries ?? new List<string>();
                    var primaryMaterial = rig.Materials?.Primary ?? "S355J2";
                    var secondaryMaterial = rig.Materials?.Secondary ?? primaryMaterial;
                    // The joint sits JointHeight (3000) above the origin; every non-free layout
                    // builds the secondaries around it.
                    var joint = Add(origin, 0, 0, JointHeight);
                    var starts = new List<(TeklaPoint, TeklaPoint)>();

                    Identifier primary;
                    // A free layout needs two primary points and 2*n secondary points; secondary i
                    // runs from point 2i to point 2i+1.
                    if (layout == "free")
                    {
                        var points = rig.PrimaryPoints;
                        primary = Member(model, made, rig.Primary, primaryMaterial,
                            Add(origin, points[0]), Add(origin, points[1]), 0, "TEST PRIMARY", outcome.RigNotes);
                        var carried = rig.SecondaryPoints;
                        for (var i = 0; i < secondaries.Count; i++)
                            starts.Add((Add(origin, carried[2 * i]), Add(origin, carried[2 * i + 1])));
                    }
                    else
                    {
                        Vector aim;
                        if (layout == "flange" || layout == "web")
                        {
                            // The column stands on the origin; the face the secondaries come
                            // from is read from its coordinate system (the web face is the
                            // perpendicular plane).
                            primary = Member(model, made, rig.Primary, primaryMaterial, origin, Add(origin, 0, 0, 4000), 0, "TEST PRIMARY", outcome.RigNotes);
                            // The flange aim is the column's Y axis flattened to plan; the web aim
                            // is the plan part of AxisX × AxisY, a normal to those two axes.
                            var axes = ((Part)model.SelectModelObject(primary)).GetCoordinateSystem();
                            var flange = Horizontal(axes.AxisY);
                            var web = Horizontal(Vector.Cross(axes.AxisX, axes.AxisY));
                            aim = layout == "flange" ? flange : web;
                            outcome.RigNotes.Add($"The {layout} face was taken from the column's coordinate system: secondaries come from ({Num(aim.X)}, {Num(aim.Y)}) in plan.");
                        }
                        else if (layout == "beam")
                        {
                            // A beam runs through the joint; any other layout ends at it.
                            primary = Member(model, made, rig.Primary, primaryMaterial, Add(joint, -3000, 0, 0), Add(joint, 3000, 0, 0), 0, "TEST PRIMARY", outcome.RigNotes);
                            aim = new Vector(0, 1, 0);
                        }
                        else
                        {
                            // Any other layout ends the primary at the joint, coming from -X, and
                            // aims secondaries along +X.
                            primary = Member(model, made, rig.Primary, primaryMaterial, Add(joint, -3000, 0, 0), joint, 0, "TEST PRIMARY", outcome.RigNotes);
                            aim = new Vector(1, 0, 0);
                        }
                        var angle = rig.Angle ?? 0;
                        var slope = (rig.Slope ?? 0) * Math.PI / 180;
                        for (var i = 0; i < secondaries.Count; i++)
                        {
                            // Secondaries are spread evenly round the aim, starting at Angle. With
                            // two secondaries, angle 0 and aim (0, 1), secondary 1 points (0, 1)
                            // and secondary 2 is turned 180° to (0, -1).
                            var theta = (angle + 360.0 * i / secondaries.Count) * Math.PI / 180;
                            var direction = new Vector(aim.X * Math.Cos(theta) - aim.Y * Math.Sin(theta), aim.X * Math.Sin(theta) + aim.Y * Math.Cos(theta), 0);
                            // Slope splits the 3000 length into plan and rise; at 30° the far end
                            // is about 2598 out in plan and 1500 up.
                            var far = new TeklaPoint(joint.X + MemberLength * Math.Cos(slope) * direction.X,
                                joint.Y + MemberLength * Math.Cos(slope) * direction.Y,
                                joint.Z + MemberLength * Math.Sin(slope));
                            // On a splice the secondary starts at the joint; on every other layout
                            // it ends there.
                            starts.Add(layout == "splice" ? (joint, far) : (far, joint));
                        }
                        outcome.RigNotes.Add($"Layout {layout}: joint at ({Num(joint.X)}, {Num(joint.Y)}, {Num(joint.Z)}), {secondaries.Count} secondar{(secondaries.Count == 1 ? "y" : "ies")} {Num(MemberLength)} long, angle {Num(angle)}, slope {Num(rig.Slope ?? 0)}, roll {Num(rig.Roll ?? 0)}.");
                    }

                    var secondaryIds = new List<Identifier>();
                    // Each secondary takes its start and end from the matching entry in starts,
                    // with Roll defaulting to 0.
                    for (var i = 0; i < secondaries.Count; i++)
                        secondaryIds.Add(Member(model, made, secondaries[i], secondaryMaterial, starts[i].Item1, starts[i].Item2, rig.Roll ?? 0, $"TEST SECONDARY {i + 1}", outcome.RigNotes));

                    // On a beam layout each secondary is raised so that its top is flush
                    // with the beam's top (both are centred on their lines).
                    if (layout == "beam")
                    {
                        // With middle depth, moving a member by half the height difference lines
                        // up the tops. For example, a deck of 400 and a secondary of 300 raise the
                        // secondary by 50.
                        double? deck = Height(model, primary);
                        foreach (var id in secondaryIds)
                        {
                            if (!(model.SelectModelObject(id) is Beam section)) continue;
                            var height = Height(model, id);
                            // A member without a readable positive HEIGHT, on either side, is left
                            // where it is.
                            if (height == null || deck == null) continue;
                            var drop = (deck.Value - height.Value) / 2;
                            section.StartPoint = new TeklaPoint(section.StartPoint.X, section.StartPoint.Y, section.StartPoint.Z + drop);
                            section.EndPoint = new TeklaPoint(section.EndPoint.X, section.EndPoint.Y, section.EndPoint.Z + drop);
                            section.Modify();
                        }
                    }
                    return new object[] { model, primary, secondaryIds, given };
                }

                /// <summary>
                /// Returns null when the object is not a part, the report property cannot be read,
                /// or the height is zero or negative.
                /// </summary>
                private static double? Height(Model model, Identifier id)
                {
                    var height = 0.0;
                    return model.SelectModelObject(id) is Part part && part.GetReportProperty("HEIGHT", ref height) && height > 0 ? (double?)height : null;
                }

                /// <summary>
                /// Inserts one rig beam, centred on its line in plane and depth, with rotation
                /// FRONT or TOP as ConnectionTestRig.Rotation decides from the direction; roll is
                /// added as the rotation offset.
                /// </summary>
                private static Identifier Member(Model model, List<Identifier> made, string profile, string material,
                    TeklaPoint start, TeklaPoint end, double roll, string name, List<string> notes = null)
                {
                    var direction = end - start;
                    var member = new Beam(start, end)
                    {
                        Name = name,
                        Class = "99",
                        Profile = { ProfileString = profile },
                        Material = { MaterialString = material },
                        Position =
                        {
                            Plane = Position.PlaneEnum.MIDDLE,
                            Depth = Position.DepthEnum.MIDDLE,
                            Rotation = ConnectionTestRig.Rotation(direction.X, direction.Y, direction.Z) == "FRONT"
                                ? Position.RotationEnum.FRONT : Position.RotationEnum.TOP,
                            RotationOffset = roll,
                        },
                    };
                    // A refused insert throws, which Build's rig catch turns into a skipped
                    // preview with the partial rig deleted.
                    if (!member.Insert())
                        throw new InvalidOperationException($"Tekla refused to insert the test member {name} ({profile}, {material}).");
                    // The identifier is recorded before the note is written, so a failed note
                    // never leaves a member that cleanup would miss.
                    made.Add(member.Identifier);
                    if (notes != null)
                        try
                        {
                            var section = ((ModelObject)member).GetCoordinateSystem().AxisY;
                            notes.Add(ConnectionTestRig.Note(name, profile, direction.X, direction.Y, direction.Z, section.X, section.Y, section.Z, roll));
                        }
                        catch (Exception) { /* a note is a nicety */ }
                    return member.Identifier;
                }

                /// <summary>
                /// A patch of space in the model big enough for one test assembly with no
                /// model object anywhere near it.
                /// </summary>
                private static TeklaPoint EmptyPlace(Model model)
                {
                    // Tries centres at 200 m, 400 m, 800 m and so on along X, doubling while at
                    // most 100 km. That gives nine candidates, up to 51.2 km, each tested as a 30
                    // m cube.
                    for (var distance = 200000.0; distance <= 100000000.0; distance *= 2)
                    {
                        var origin = new TeklaPoint(distance, 0, 0);
                        var min = new TeklaPoint(distance - 15000, -15000, -15000);
                        var max = new TeklaPoint(distance + 15000, 15000, 15000);
                        var enumerator = model.GetModelObjectSelector().GetObjectsByBoundingBox(min, max);
                        // The first cube that contains no model object is used.
                        if (!enumerator.MoveNext()) return origin;
                    }
                    throw new InvalidOperationException("no empty place for the test members was found within 100 km of the origin.");
                }

                /// <summary>
                /// Drops Z and normalises; a vertical vector has no plan direction, so it falls
                /// back to +X.
                /// </summary>
                private static Vector Horizontal(Vector v)
                {
                    var flat = new Vector(v.X, v.Y, 0);
                    var length = Math.Sqrt(flat.X * flat.X + flat.Y * flat.Y);
                    return length < 1e-6 ? new Vector(1, 0, 0) : new Vector(flat.X / length, flat.Y / length, 0);
                }

                private static TeklaPoint Add(TeklaPoint origin, PluginPoint p) => new TeklaPoint(origin.X + p.X, origin.Y + p.Y, origin.Z + p.Z);
                private static TeklaPoint Add(TeklaPoint origin, double x, double y, double z) => new TeklaPoint(origin.X + x, origin.Y + y, origin.Z + z);
                /// <summary>
                /// Formats at most three decimals with invariant culture, so 2598.0762 prints as
                /// 2598.076 and 3000 as 3000.
                /// </summary>
                private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
            }

            /// <summary>An optional double: NaN (the plug-in's "unset") becomes null.</summary>
            private static double? Field(double value) => double.IsNaN(value) ? (double?)null : value;
        }
    }
}
