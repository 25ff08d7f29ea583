/*
 * Verifies what a saved plan built, turns saved connection entries into result objects and finds
 * or lists them across the library's scopes. VerifyPlan takes the created IDs from a plan result
 * and reads them back from the model through ExecutePlanSignature. It then compares them with the
 * signature expected from the saved steps. Lookup loads every scope in InOrder, picks the matching
 * entry and builds the names on offer. ListEverywhere reads the index of all projects on this PC,
 * filters and sorts it, and shapes each entry with ToDto.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;
using Tekla.Structures.Model;
namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// Returns null, meaning no verification, when the result has no "created" array or the
        /// arguments carry no "steps". Otherwise it compares the model's read-back signature with
        /// the one derived from the steps and reports whether they match.
        /// </summary>
        private ComponentVerificationDto VerifyPlan(JsonObject result, IReadOnlyDictionary<string, JsonElement> arguments, string targetProfiles, string referenceProfiles)
        {
            var created = Prop(result, "created") as JsonArray;
            if (created is null || !arguments.TryGetValue("steps", out JsonElement stepsValue)) return null;
            // Blank IDs are dropped, so ids.Count in the message below counts only the non-blank
            // ones.
            var ids = created.Select(JointPlans.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t).ToList();
            var steps = JsonNode.Parse(stepsValue.GetRawText());
            var expected = JointPlans.ExpectedSignature(steps);
            try
            {
                (ComponentChildrenSignature actual, int unread) = ExecutePlanSignature(ids);
                // Cutters that the steps delete cannot be read back, so they are not counted as
                // failures, and the result is clamped at zero. For example, 3 unread with 2
                // deleted cutters gives 1; 1 unread with 2 deleted cutters gives 0.
                unread = Math.Max(0, unread - JointPlans.DeletedCutters(steps));
                (bool matches, List<string> issues) = ComponentChildrenCheck.Compare(expected, actual, null, targetProfiles, referenceProfiles);
                if (unread > 0)
                {
                    // Put first so it leads the list, e.g. "1 of the 5 created object(s) could not
                    // be read back". Any unread object forces matches to false even when the
                    // signatures agree.
                    issues.Insert(0, unread + " of the " + ids.Count + " created object(s) could not be read back");
                    matches = false;
                }
                // The shared summary text speaks of a reference instance; here the comparison is
                // against the saved steps, so that phrase is swapped.
                return new ComponentVerificationDto(null, null, null, actual, expected, matches, issues,
                    ComponentChildrenCheck.Summary(matches, issues, actual, true).Replace("the reference instance", "the saved steps"));
            }
            catch (Exception ex)
            {
                // Any failure while reading back is logged and turned into a failed verification
                // that still carries the expected signature but no actual one.
                _logger.LogInformation("obdedor_apply_connection: what the plan built was not read back: {Message}", ex.Message);
                return new ComponentVerificationDto(null, null, null, null, expected, false, new[] { "reading it back failed: " + ex.Message }, "CHECK IT: what the plan built could not be read back.");
            }
        }

        /// <summary>
        /// Runs the read-back inside the model service under the apply tool's name. The second
        /// value is the count that VerifyPlan treats as objects not read back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private (ComponentChildrenSignature Signature, int Unread) ExecutePlanSignature(IReadOnlyList<string> ids) =>
            _modelService.Execute("obdedor_apply_connection", model => JointPlanCapture.Signature(model, ids));

        internal static string ApplyHint(string name, bool singleMember)
        {
            // singleMember picks the wording for an entry applied at one member's saved end,
            // otherwise for one applied to selected members or joints.
            return singleMember
                ? $"Apply it to one member: obdedor_apply_connection(name: '{name}', primary: <member GUID or ID>), or to many at once: obdedor_apply_connection(name: '{name}', allJoints: true, guids: [the members]) or with them selected; each gets it at the saved end."
                : $"Apply it with obdedor_apply_connection(name: '{name}') on the selected members, or with allJoints=true on every joint among them (obdedor_find_joints lists the joints first).";
        }

        internal static string PendingNote(bool dryRun, bool succeeded, bool commit)
        {
            // The note is non-empty only for a real run that succeeded without commit; any dry
            // run, failure or commit=true yields an empty string.
            return (dryRun || !succeeded || commit)
                ? string.Empty
                : " NOT committed yet: the joint is built but pending in the model. Call obdedor_commit_changes to commit it as one undo step (or pass commit=true on the apply).";
        }

        /// <summary>
        /// Either part may be null when the item lacks or has an unusable ID or GUID field.
        /// </summary>
        internal static (int? Id, string Guid) InsertedComponent(JsonObject item) =>
            (IntOf(Prop(item, InsertedIdField)), TextOf(Prop(item, InsertedGuidField)));

        private static JsonElement Json<T>(T value)
        {
            // The value is serialized and parsed back to get a JsonElement. Clone is needed
            // because the document is disposed when the method returns.
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(value));
            return document.RootElement.Clone();
        }

        private static string Optional(string value)
        {
            // Null, empty and whitespace-only values all become null; others are trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Saved steps can be long: with compactSteps the entry carries a rundown of what they would run instead.
        /// </summary>
        internal static ConnectionEntryDto ToDto(ConnectionLibraryEntry e, bool checkAuthor = false, bool compactSteps = false)
        {
            var steps = compactSteps ? CompactArguments(e) : e.Arguments;
            // The author word is computed only when asked for and when author, revision and stored
            // path are all present, and never for a file named connections.json.
            string author = !checkAuthor || e.Author is null || e.Revision is null || e.StoredPath is null
                                || e.StoredPath.EndsWith("connections.json", StringComparison.OrdinalIgnoreCase)
                ? null
                : AuthorCheck.Word(AuthorCheck.Verify(e.StoredPath, e.Author));
            return new ConnectionEntryDto(
                e.Name, e.Description, e.Tool, e.PrimaryProfile, e.SecondaryProfile,
                e.Source, e.SavedUtc, steps, e.Scope,
                SharedOwnership.EffectiveOwner(e.Owner, e.Author), e.OwnerName, e.Revision, author, e.BasedOn, null, null);
        }

        internal static IReadOnlyDictionary<string, JsonElement> CompactArguments(ConnectionLibraryEntry e)
        {
            // Only obdedor_run_plan entries whose steps are a JSON array are compacted; anything
            // else returns the original arguments unchanged.
            if (e.Tool != "obdedor_run_plan" || !e.Arguments.TryGetValue("steps", out JsonElement steps)
                || steps.ValueKind != JsonValueKind.Array)
            {
                return e.Arguments;
            }
            // Each step becomes "id (tool)", with "?" for a missing part or a non-object step. For
            // example, [{"id":"a","tool":"x"}, 5] gives "a (x), ?", so the summary begins "2
            // step(s): a (x), ?".
            var names = steps.EnumerateArray().Select(s => s.ValueKind != JsonValueKind.Object ? "?"
                : (s.TryGetProperty("id", out var id) ? id.ToString() : "?") + " (" + (s.TryGetProperty("tool", out var tool) ? tool.ToString() : "?") + ")").ToList();
            string summary = $"{names.Count} step(s): {string.Join(", ", names)} (details=true, or a query naming only this entry, shows them)";
            // Every other argument is kept as is; only "steps" is replaced, and its new value is a
            // JSON string.
            var compact = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var pair in e.Arguments)
            {
                compact[pair.Key] = pair.Key == "steps" ? JsonSerializer.SerializeToElement(summary) : pair.Value;
            }
            return compact;
        }

        /// <summary>
        /// A null entry gives a null origin; a missing scope is reported as "project".
        /// </summary>
        internal static ConnectionOriginDto Origin(ConnectionLibraryEntry e) =>
            e is null ? null
            : new ConnectionOriginDto(e.Scope ?? "project", SharedOwnership.EffectiveOwner(e.Owner, e.Author), e.OwnerName, e.Revision);

        private string Location => _settings.InModelFolder ? "model" : "server";
        /// <summary>
        /// Null means no base revision was given and passes through. A given value must be at least
        /// 1 and is allowed only together with overwrite.
        /// </summary>
        private static int? CheckBaseRevision(int? baseRevision, bool overwrite)
        {
            if (baseRevision is null) return null;
            if (baseRevision < 1) throw new ArgumentException("baseRevision is the revision you read (1 or more).");
            if (!overwrite) throw new ArgumentException("baseRevision goes with overwrite=true: it is the revision of the entry you replace.");
            return baseRevision;
        }

        /// <summary>The scopes in the order a question is asked in, the entry that applied, the file it
        /// came from, the names at offer and an account of everything that was not loaded.</summary>
        internal static LibraryLookup Lookup(LibraryScopes scopes, string name) => Lookup(scopes, name, null);
        /// <summary>
        /// The match and the location it came from come from ConnectionStore.FindInOrder over all
        /// loaded scopes.
        /// </summary>
        internal static LibraryLookup Lookup(LibraryScopes scopes, string name, ConnectionLibrarySettings everywhere)
        {
            var all = new List<KeyValuePair<ConnectionStoreLocation, List<ConnectionLibraryEntry>>>();
            foreach (var location in scopes.InOrder)
            {
                all.Add(new KeyValuePair<ConnectionStoreLocation, List<ConnectionLibraryEntry>>(location, ConnectionStore.Load(location, null)));
            }
            var found = ConnectionStore.FindInOrder(all, name, out ConnectionStoreLocation foundIn);
            // Names of the first scope are offered plainly. Later scopes add only names not
            // already seen, case-insensitively, tagged with their scope. For example, project
            // "Base" with office "base" and "Knee" offers "Base" and "Knee (office)".
            var seen = new HashSet<string>(all[0].Value.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            var offered = all[0].Value.Select(e => (string)e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var later in all.Skip(1))
            {
                var mine = later.Value.Select(e => e.Name).Where(n => !seen.Contains(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                offered.AddRange(mine.Select(n => n + " (" + later.Key.Scope + ")"));
                seen.UnionWith(mine);
            }
            int total = all.Sum(l => l.Value.Count);
            // The reported file falls back from the entry's own path to the path of the scope it
            // was found in, then to the project path.
            string storedIn = found?.StoredPath ?? foundIn?.Path ?? scopes.Project.Path;
            // Load notes cover only the scope that supplied the entry, or every scope when nothing
            // was found.
            var notes = scopes.Notes(foundIn is null ? scopes.InOrder : new[] { foundIn });
            return new LibraryLookup(found, storedIn, offered,
                found is not null ? null : NoEntry(total, scopes.Project.Path, name, offered) + SavedElsewhereNote(everywhere, name), notes);
        }

        /// <summary>
        /// The drawing under a result that names one entry. Where there are several matches, each carries its own
        /// picture, so there is nothing to show here.
        /// </summary>
        private static IReadOnlyList<ToolImage> OnePicture(ConnectionListResultDto list)
        {
            // A picture is returned only when there is exactly one connection, it has a picture
            // and its file exists.
            if (list.Connections.Count != 1 || list.Connections[0].Picture is not { } picture || !File.Exists(picture.File))
            {
                return Array.Empty<ToolImage>();
            }
            try
            {
                // When the picture is not current, the caption says the entry changed after
                // drawing. A read or conversion failure yields no picture instead of an error.
                return new[] { ToolImages.FromPng(File.ReadAllBytes(picture.File),
                    "Saved connection " + list.Connections[0].Name + (picture.Current ? string.Empty : " (the entry was changed after this was drawn)")) };
            }
            catch (Exception)
            {
                return Array.Empty<ToolImage>();
            }
        }

        /// <summary>
        /// Lists the connections saved in every project on this PC that match the text and the owner, those of the
        /// current scopes first.
        /// </summary>
        internal static ConnectionListResultDto ListEverywhere(LibraryScopes scopes,
            ConnectionLibrarySettings settings, string query, string owner, string location)
        {
            // Read failures are collected here rather than thrown, and at most five of them are
            // appended to the note.
            var failures = new List<string>();
            // Every saved connection on this PC, read together.
            var indexed = ConnectionLibraryIndex.ReadAll(settings, failures);
            // Paths of the current scopes, used to sort their entries ahead of other projects'.
            var here = scopes.InOrder.Select(s => s.Path).ToList();
            // A null query matches everything. Otherwise it is a case-insensitive substring search
            // over name, description, both profiles, source and project.
            var matches = indexed
                .Where(c => query is null || new[] { c.Entry.Name, c.Entry.Description, c.Entry.PrimaryProfile,
                    c.Entry.SecondaryProfile, c.Entry.Source, c.Project }.Any(t => t is not null && t.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .Where(c => SharingIdentity.Matches(SharedOwnership.EffectiveOwner(c.Entry.Owner, c.Entry.Author), c.Entry.OwnerName, owner))
                .OrderBy(c => here.Contains(c.Location.Path, StringComparer.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(c => c.Project, StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => c.Entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A wide listing shows only a rundown of each entry's steps.
            bool compact = matches.Count > 1;
            // Steps are compacted only when more than one entry matches, so a single match shows
            // its full steps.
            var shown = matches.Select(c => ToDto(c.Entry, compactSteps: compact) with { Project = c.Project, Picture = PictureOf(c.Location, c.Entry) }).ToList();
            // The note distinguishes an empty index, no match among the indexed entries, and
            // matches, which it follows with how to apply or copy them.
            string note = indexed.Count == 0
                ? "No connection is saved in any project on this PC yet."
                : matches.Count == 0
                    ? $"None of the {indexed.Count} saved connection(s) in {indexed.Select(c => c.Project).Distinct(StringComparer.OrdinalIgnoreCase).Count()} project(s) match '{query}'."
                    : "An entry of this project or the office applies by name with obdedor_apply_connection. One of another project: obdedor_save_connection fromLibrary=\"Project:Name\" copies it here first.";
            if (failures.Count > 0) note += " " + string.Join(" ", failures.Take(5));
            // The location is reported as "shared" whenever the folders are shared, whatever
            // location was passed in.
            return new ConnectionListResultDto(scopes.Project.Path, scopes.Folders.IsShared ? "shared" : location,
                ConnectionStore.Exists(scopes.Project), indexed.Count, shown, note, scopes.Office?.Path, scopes.Folders.Shared.Key);
        }
    }
}
