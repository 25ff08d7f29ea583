using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The pure planning layer of obdedor_modify_connection_library: a saved connection is read as
    /// the recipe it is — its arguments, its documentation name and description, its profiles
    /// — and edited arguments by argument. NO JOINT EVER IS REBUILT: an edit changes the
    /// recipe the user reads and reuses, never the joints already in any model. Deliberately
    /// under the Tekla live-object wall — no Model types cross this boundary; the tool adapter
    /// owns the workspace (connections are per model) and the operation lock, as
    /// save_connection does.
    /// </summary>
    internal static class ConnectionLibraryEdit
    {
        public const int MaxPaths = 100;

        // Kept as one constant so the tool layer can recognise this refusal.
        public const string DeleteConfirmRefusal =
            "Refused: delete=true removes the saved connection from the library and needs " +
            "confirm=true (or dryRun=true to see what would go).";

        // `deferDeleteConfirm` lets a caller that makes its own test for a confirm-less delete
        // skip the confirm refusal here.
        public static void ValidateRequest(ConnectionEditRequest request, bool deferDeleteConfirm = false)
        {
            ConnectionLibrary.NormalizeName(request.Name);
            // Undefined and null both mean set was not given; any kind other than an object is
            // refused rather than ignored.
            int setCount = request.Set is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null }
                ? (request.Set.Value.ValueKind == JsonValueKind.Object
                    ? request.Set.Value.EnumerateObject().Count()
                    : throw new ArgumentException("set must be an object of argument paths to new values, " +
                                                  "e.g. {\"boltSize\": 20, \"plates[1].thickness\": 15}."))
                : 0;
            int removeCount = request.Remove?.Count ?? 0;
            // Each list is limited on its own, so one call can hold up to 100 set paths and 100
            // remove paths.
            if (setCount > MaxPaths || removeCount > MaxPaths)
                throw new ArgumentException($"At most {MaxPaths} paths in set and in remove per call.");
            bool hasProfiles = request.Profiles is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null };
            bool anything = setCount > 0 || removeCount > 0 || request.Rename != null ||
                            request.Description != null || hasProfiles;
            if (request.CopyTo != null)
            {
                ConnectionLibrary.NormalizeName(request.CopyTo);
                // A copy starts from the saved entry under a new name, so deleting or renaming the
                // source in the same call is refused.
                if (request.Delete || request.Rename != null)
                    throw new ArgumentException("copyTo saves a copy under a new name: it cannot be combined " +
                                                "with delete or rename.");
                anything = true;
            }
            // Only a revision below 1 is refused here; null means no revision was given.
            if (request.BaseRevision is < 1)
                throw new ArgumentException("baseRevision is the revision you read (1 or more).");
            if (request.Delete)
            {
                // A delete must stand alone, so the written list never mixes a removal with edits
                // of the same entry.
                if (anything)
                    throw new ArgumentException("delete=true removes the whole entry and cannot be combined with " +
                                                "set, remove, rename, description or profiles.");
                if (!request.Confirm && !request.DryRun && !deferDeleteConfirm)
                    throw new ArgumentException(DeleteConfirmRefusal);
            }
            else if (!anything)
                throw new ArgumentException("Nothing to do: give at least one of set, remove, rename, copyTo, " +
                                            "description, profiles, or delete=true (with confirm=true).");

            var setPaths = new List<string>();
            if (setCount > 0)
            {
                foreach (var property in request.Set!.Value.EnumerateObject())
                {
                    // Every set path is parsed now, so a malformed path fails the request before
                    // anything is read or written.
                    var key = ParsePath(property.Name);
                    if (property.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                        throw new ArgumentException($"set '{property.Name}': null is not a value; use remove to " +
                                                    "delete the argument.");
                    // Paths are compared in canonical form, so "a.b" and "a .b" differ but two
                    // spellings that parse to the same segments are caught as one path.
                    setPaths.Add(PathText(key));
                }
            }
            foreach (var path in request.Remove ?? Array.Empty<string>())
            {
                var normalized = PathText(ParsePath(path));
                // A path in both set and remove is refused, because applying set first and then
                // remove would silently drop the new value.
                if (setPaths.Contains(normalized, StringComparer.Ordinal))
                    throw new ArgumentException($"'{normalized}' is in both set and remove.");
            }
            // Profiles are parsed only to throw on bad input; the result is read again in Plan.
            if (hasProfiles) ReadProfiles(request.Profiles!.Value);
        }

        // --------------------------------------------------------------- argument paths
        // Dots name object keys and [n] names a zero-based array item. A key is any run of
        // characters other than '.', '[' and ']'; an index has at most six digits.
        public static List<ConnectionPathSegment> ParsePath(string path)
        {
            string text = path ?? string.Empty;
            ArgumentException Bad(string why) => new($"Bad argument path '{text}': {why}. Use dots for objects " +
                $"and [n] for array items, e.g. boltOptions.washer1 or plates[1].thickness.");

            var segments = new List<ConnectionPathSegment>();
            int i = 0;
            // An empty or null path is refused before the loop, so every parsed path has at least
            // one segment.
            if (text.Length == 0) throw Bad("it is empty");
            while (i < text.Length)
            {
                if (text[i] == '[')
                {
                    int close = text.IndexOf(']', i);
                    // A path starting with '[' has no argument to index, so an index always
                    // follows a key.
                    if (close < 0 || segments.Count == 0)
                        throw Bad(segments.Count == 0 ? "it must start with an argument name"
                                                      : "a '[' is not closed");
                    string digits = text.Substring(i + 1, close - i - 1);
                    // At most six digits keeps the index below 1,000,000, so int.Parse never
                    // overflows and the index is never negative.
                    if (digits.Length == 0 || digits.Length > 6 ||
                        !digits.All(c => c is >= '0' and <= '9'))
                        throw Bad($"'[{digits}]' is not an array index");
                    segments.Add(new ConnectionPathSegment(null,
                        int.Parse(digits, CultureInfo.InvariantCulture)));
                    i = close + 1;
                    continue;
                }
                if (segments.Count > 0)
                {
                    // After the first segment every key must be preceded by a dot; "a.b" parses to
                    // keys a and b, "a[1].b" to a, [1], b.
                    if (text[i] != '.') throw Bad($"expected '.' or '[' at position {i}");
                    i++;
                }
                int start = i;
                while (i < text.Length && text[i] is not ('.' or '[' or ']')) i++;
                // This also catches a trailing dot and a stray ']', e.g. "a." or "a]".
                if (i == start) throw Bad("an empty name between dots");
                segments.Add(new ConnectionPathSegment(text.Substring(start, i - start), null));
            }
            return segments;
        }

        public static string PathText(IReadOnlyList<ConnectionPathSegment> segments, int count = -1)
        {
            var sb = new StringBuilder();
            // A negative count renders the whole path; a smaller count renders a prefix, e.g.
            // count 2 of "plates[1].thickness" gives "plates[1]".
            int n = count < 0 ? segments.Count : count;
            for (int i = 0; i < n; i++)
            {
                var segment = segments[i];
                if (segment.Index is int index)
                    sb.Append('[').Append(index.ToString(CultureInfo.InvariantCulture)).Append(']');
                else
                    sb.Append(i > 0 ? "." : string.Empty).Append(segment.Key);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- planning

        /// <summary>
        /// Resolve one entry and amend it; EVERYTHING is validated before anything is
        /// returned to be written, so a bad argument fails the whole edit. For a plan recipe the
        /// reference child-count is recounted when the amended steps no longer match it.
        /// `validateEntry` gets the AMENDED entry (only when its arguments changed) so the tool
        /// layer can run the same doc_auto verdict it shows at save time.
        /// </summary>
        public static ConnectionEditPlan Plan(
            IReadOnlyList<ConnectionLibraryEntry> existing,
            ConnectionEditRequest request,
            Func<ConnectionLibraryEntry, string> validateEntry)
        {
            ValidateRequest(request);
            var entries = existing.ToList();
            ConnectionLibraryEntry? current = ConnectionLibrary.Find(entries, request.Name);
            if (current == null)
                throw new ArgumentException(entries.Count == 0
                    ? "No connections are saved for this model."
                    : $"No saved connection named '{request.Name.Trim()}'. Saved: " +
                      string.Join(", ", entries.Select(e => e.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) + ".");

            // The before image is taken before any edit, so a preview can show both sides even for
            // a delete.
            var before = Clone(current);

            if (request.Delete)
            {
                // Removal is by reference, so only the entry Find returned goes, even if another
                // entry's name differs only in case.
                entries.Remove(current);
                return new ConnectionEditPlan(before, null,
                    new[] { $"delete {current.Name}" }, true, null, entries);
            }

            var after = Clone(current);
            var changed = new List<string>();

            // ---------------------------------------------------------- arguments
            // Edited as a tree: the arguments are re-read as raw JSON, the changed paths
            // replaced, and the result turned back into the entry's arguments; positional lists
            // inside travel as lists. Reporting is per canonical path, so two syntaxes for one
            // slot are one edit.
            var tree = (JsonObject)JsonNode.Parse(
                JsonSerializer.Serialize(current.Arguments, Compact))!;
            bool argumentsTouched = false;
            if (request.Set is { ValueKind: JsonValueKind.Object })
                foreach (var property in request.Set.Value.EnumerateObject())
                {
                    // Paths are parsed again from the request; ValidateRequest already refused the
                    // bad ones.
                    var path = ParsePath(property.Name);
                    var value = JsonNode.Parse(property.Value.GetRawText())!;
                    if (SetPath(tree, path, value))
                    {
                        changed.Add($"arguments.{PathText(path)}");
                        argumentsTouched = true;
                    }
                }
            foreach (var path in request.Remove ?? Array.Empty<string>())
            {
                var segments = ParsePath(path);
                // Remove throws when the path is not saved, so removing an absent argument fails
                // the whole edit.
                RemovePath(tree, segments);
                changed.Add($"arguments.{PathText(segments)}");
                argumentsTouched = true;
            }
            if (argumentsTouched)
            {
                // Each top-level argument becomes its own cloned JsonElement, so the disposed
                // JsonDocument does not invalidate it; a key whose value was removed to null is
                // written back as JSON null.
                var rebuilt = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                foreach (var pair in tree)
                    using (var doc = JsonDocument.Parse((pair.Value?.ToJsonString() ?? "null")))
                        rebuilt[pair.Key] = doc.RootElement.Clone();
                after.Arguments = rebuilt;
            }

            if (request.Rename != null)
            {
                string newName = ConnectionLibrary.NormalizeName(request.Rename);
                // A rename to the same normalized name is not reported as a change.
                if (!string.Equals(newName, current.Name, StringComparison.Ordinal))
                {
                    // The clash test ignores case, matching how Find resolves names, so two
                    // entries never differ only by case after a rename; a case-only rename of the
                    // same entry is allowed because it skips itself.
                    ConnectionLibraryEntry? clash = entries.FirstOrDefault(e => !ReferenceEquals(e, current)
                        && string.Equals(e.Name, newName, StringComparison.OrdinalIgnoreCase));
                    if (clash != null)
                        throw new ArgumentException($"Cannot rename to '{newName}': a connection named '{clash.Name}' already exists.");
                    after.Name = newName;
                    changed.Add("name");
                }
            }
            if (request.Description != null)
            {
                // Blank or whitespace text clears the description to null; other text is trimmed
                // before comparing, so re-sending the same text is no edit.
                string? description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
                if (!string.Equals(description, after.Description, StringComparison.Ordinal))
                {
                    after.Description = description;
                    changed.Add("description");
                }
            }
            if (request.Profiles is { ValueKind: JsonValueKind.Object })
            {
                var (hasPrimary, primary, hasSecondary, secondary) = ReadProfiles(request.Profiles.Value);
                if (hasPrimary && !string.Equals(primary, after.PrimaryProfile, StringComparison.Ordinal))
                {
                    after.PrimaryProfile = primary;
                    changed.Add("primaryProfile");
                }
                if (hasSecondary && !string.Equals(secondary, after.SecondaryProfile, StringComparison.Ordinal))
                {
                    after.SecondaryProfile = secondary;
                    changed.Add("secondaryProfile");
                }
            }

            // --------------------------------- the doc_auto verdict, on the amended entry
            string? warning = argumentsTouched ? validateEntry(after) : null;
            // Runs after the doc_auto check and before the copy branch, so both an in-place edit
            // and a copy carry a child-count that matches their amended steps.
            RecountPlanChildren(after, changed);

            if (request.CopyTo != null)
            {
                // The copy's name replaces any name set above; rename is refused with copyTo in
                // ValidateRequest, so only the arguments, description and profiles edits survive
                // into the copy.
                after.Name = ConnectionLibrary.NormalizeName(request.CopyTo);
                // BasedOn records the source as read, with its name, revision and content hash,
                // and a missing revision becomes 0.
                after.BasedOn = SharedOwnership.BasedOn(current.Scope ?? "project", current.Name,
                    SharedOwnership.EffectiveOwner(current.Owner, current.Author),
                    current.Revision.GetValueOrDefault(), ConnectionStore.ContentHash(current));
                // A shared entry's peer view is NOT the copy's content: the fresh bare copy is
                // this user's own draft, stamped (and gated) again in the governed save that
                // adds it — without this clear that save would inherit the share's fingerprint
                // and be mistaken for a save against an unseen change.
                after.Owner = null;
                after.OwnerName = null;
                after.Author = null;
                after.Revision = null;
                after.UpdatedUtc = null;
                after.StoredPath = null; // the source's path describes ITS file, not the copy's
                // The copy is stamped as saved now; the source's save time stays on the source.
                after.SavedUtc = DateTime.UtcNow;
                changed.Add($"copyTo {after.Name}");
                entries.Add(after);
                return new ConnectionEditPlan(before, after, changed, false, warning, entries, Copied: true);
            }

            // An in-place edit keeps the entry's position in the list; the clone replaces the
            // original object.
            entries[entries.IndexOf(current)] = after;
            return new ConnectionEditPlan(before, after, changed, false, warning, entries);
        }

        // --------------------------------------------------------------- plan children

        /// <summary>
        /// Amend a plan recipe's REFERENCE child-count when an edit changed the expectation
        /// frozen at save time. Recomputed when — and only when — the amended steps really
        /// produce a different child signature (compared by its description).
        /// </summary>
        internal static void RecountPlanChildren(ConnectionLibraryEntry after, List<string> changed)
        {
            // Only run_plan recipes with plan info and a steps argument have a reference
            // child-count; every other entry is left untouched.
            if (after.Tool != "obdedor_run_plan" || after.Plan is not { } info
                || !after.Arguments.TryGetValue("steps", out var steps)) return;
            var amended = JointPlans.ExpectedSignature(JsonNode.Parse(steps.GetRawText())!);
            // Compared by description text, so an edit that leaves the expected children the same
            // adds no change, even when the steps text changed.
            if (info.ReferenceChildren?.Describe() == amended.Describe()) return;
            // A serialize round-trip gives a separate LibraryPlanInfo, because Clone shares Plan
            // by reference and setting it in place would also alter the before image.
            var withChildren = JsonSerializer.Deserialize<LibraryPlanInfo>(
                JsonSerializer.Serialize(info))!;
            withChildren.ReferenceChildren = amended;
            after.Plan = withChildren;
            changed.Add("plan.referenceChildren");
        }

        // ---------------------------------------------------------------- profiles

        /// <summary>Which of the two keys are present, with the trimmed value (null/"" = clear).</summary>
        private static (bool hasPrimary, string? primary, bool hasSecondary, string? secondary)
            ReadProfiles(JsonElement profiles)
        {
            if (profiles.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("profiles must be an object {\"primary\": \"IPE270\", " +
                                            "\"secondary\": \"IPE140\"}; an empty string or null clears one.");
            bool hasPrimary = false, hasSecondary = false;
            string? primary = null, secondary = null;
            foreach (var property in profiles.EnumerateObject())
            {
                // Only text or null is allowed; null and blank text both clear the profile.
                if (property.Value.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
                    throw new ArgumentException($"profiles.{property.Name} must be a profile name (text), " +
                                                "or null/\"\" to clear it.");
                string? value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null;
                string? normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                switch (property.Name)
                {
                    case "primary": hasPrimary = true; primary = normalized; break;
                    case "secondary": hasSecondary = true; secondary = normalized; break;
                    default:
                        throw new ArgumentException($"profiles has an unknown key '{property.Name}'; the keys are " +
                                                    "primary and secondary.");
                }
            }
            // An empty profiles object is refused rather than treated as no change.
            if (!hasPrimary && !hasSecondary)
                throw new ArgumentException("profiles is empty; give primary and/or secondary.");
            return (hasPrimary, primary, hasSecondary, secondary);
        }

        /// <summary>Create the slot's segment when its parent exists (an "unset" slot a library
        /// applier had to default); an array is created only whole. True when the value moved.</summary>
        private static bool SetPath(JsonObject root, IReadOnlyList<ConnectionPathSegment> segments, JsonNode value)
        {
            JsonNode current = root;
            // Every segment but the last must resolve to a container; the last one is written.
            for (int i = 0; i < segments.Count - 1; i++)
            {
                var child = Child(current, segments, i);
                if (child == null)
                {
                    // A missing intermediate object is created so a default that was never saved
                    // can be set, but a missing array is refused: an index into a fresh array
                    // would always be out of range.
                    if (segments[i + 1].Index != null)
                        throw new ArgumentException(
                            $"set '{PathText(segments)}': '{PathText(segments, i + 1)}' does not exist, and an " +
                            $"array is never created by an edit (set the whole array instead, e.g. " +
                            $"{{\"plates\": [...]}}).");
                    // Created only for a key segment, since the next segment being an index was
                    // refused above.
                    child = new JsonObject();
                    ((JsonObject)current)[segments[i].Key!] = child;
                }
                current = child;
            }
            var last = segments[segments.Count - 1];
            if (last.Key != null)
            {
                var target = RequireObject(current, segments, segments.Count - 1);
                target.TryGetPropertyValue(last.Key, out var existing);
                // The comparison is on compact JSON text, so 20 and 20.0 count as different values
                // and both report a change, while re-sending the same value is not reported as an
                // edit.
                bool moved = existing == null || !existing.ToJsonString().Equals(value.ToJsonString());
                target[last.Key] = value;
                return moved;
            }
            var array = RequireArray(current, segments, segments.Count - 1);
            int index = last.Index!.Value;
            // Replacing an item never grows the array; an index at or past Count is refused.
            RequireIndex(array, index, segments, segments.Count);
            var old = array[index];
            // As for a key, an item rewritten with identical JSON text is not reported; the write
            // still happens but leaves the tree as it was.
            bool changed = old == null || !old.ToJsonString().Equals(value.ToJsonString());
            array[index] = value;
            return changed;
        }

        private static void RemovePath(JsonObject root, IReadOnlyList<ConnectionPathSegment> segments)
        {
            JsonNode current = root;
            // A missing intermediate is refused, since removing below it would remove nothing.
            for (int i = 0; i < segments.Count - 1; i++)
                current = Child(current, segments, i)
                    ?? throw new ArgumentException(
                        $"remove '{PathText(segments)}': '{PathText(segments, i + 1)}' is not in the saved arguments.");
            var last = segments[segments.Count - 1];
            if (last.Key != null)
            {
                if (!RequireObject(current, segments, segments.Count - 1).Remove(last.Key))
                    throw new ArgumentException($"remove '{PathText(segments)}': not in the saved arguments.");
                return;
            }
            var array = RequireArray(current, segments, segments.Count - 1);
            RequireIndex(array, last.Index!.Value, segments, segments.Count);
            // Removing an array item shifts later items down by one, so a later path in the same
            // remove list that indexes this array sees the shifted positions.
            array.RemoveAt(last.Index.Value);
        }

        private static JsonNode? Child(JsonNode current, IReadOnlyList<ConnectionPathSegment> segments, int i)
        {
            var segment = segments[i];
            if (segment.Key != null)
            {
                var map = RequireObject(current, segments, i);
                map.TryGetPropertyValue(segment.Key, out var child);
                return child;
            }
            var array = RequireArray(current, segments, i);
            RequireIndex(array, segment.Index!.Value, segments, i + 1);
            return array[segment.Index.Value];
        }

        private static JsonObject RequireObject(JsonNode node, IReadOnlyList<ConnectionPathSegment> segments, int i)
            => node as JsonObject ?? throw new ArgumentException(
                $"'{PathText(segments, i)}' is not an object in the saved arguments, so " +
                $"'{segments[i].Key}' cannot be a name inside it.");

        private static JsonArray RequireArray(JsonNode node, IReadOnlyList<ConnectionPathSegment> segments, int i)
            => node as JsonArray ?? throw new ArgumentException(
                $"'{PathText(segments, i)}' is not an array in the saved arguments, so " +
                $"'[{segments[i].Index}]' cannot index it.");

        private static void RequireIndex(JsonArray array, int index, IReadOnlyList<ConnectionPathSegment> segments, int upTo)
        {
            // Only the upper bound is checked, since ParsePath never yields a negative index.
            if (index >= array.Count)
                throw new ArgumentException($"'{PathText(segments, upTo)}' is out of range: the array has " +
                                            $"{array.Count} item(s) (indexes 0-{Math.Max(0, array.Count - 1)}). " +
                                            "An edit never adds an array item; set the whole array instead.");
        }

        // ------------------------------------------------------------------ copy

        // Arguments is a fresh dictionary, so an edit that replaces an argument never touches
        // the original entry; everything else is copied by reference and only ever replaced.
        public static ConnectionLibraryEntry Clone(ConnectionLibraryEntry e) => new()
        {
            Name = e.Name,
            Description = e.Description,
            Tool = e.Tool,
            Arguments = new Dictionary<string, JsonElement>(e.Arguments, StringComparer.Ordinal),
            PrimaryProfile = e.PrimaryProfile,
            SecondaryProfile = e.SecondaryProfile,
            Source = e.Source,
            SavedUtc = e.SavedUtc,
            Component = e.Component,
            Plan = e.Plan,
            Owner = e.Owner,
            OwnerName = e.OwnerName,
            Author = e.Author,
            Revision = e.Revision,
            UpdatedUtc = e.UpdatedUtc,
            BasedOn = e.BasedOn,
            Scope = e.Scope,
            StoredPath = e.StoredPath,
        };

        /// <summary>Fingerprint of the file at <paramref name="path"/> — compared at apply time;
        /// a library changed since the tool read it is refused, never written over.</summary>
        public static string Fingerprint(string path)
        {
            // A missing file gets a fixed marker rather than a hash, so a library deleted or
            // created between read and apply also fails the compare.
            if (!File.Exists(path)) return "missing";
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }

        private static readonly JsonSerializerOptions Compact = new();

        /// <summary>The fingerprint re-read and the file written inside ONE file lock — the read is only
        /// worth something if no other server can change the file between it and the write.</summary>
        public static void SaveIfUnchanged(string path, List<ConnectionLibraryEntry> entries, string fingerprintRead)
        {
            // The lock is held across both compare and write, and is waited for up to 10000 ms.
            LocalFileLock.Run(path, () =>
            {
                // Any difference, including a file that appeared or vanished, refuses the write
                // and leaves the file as it was.
                if (!string.Equals(Fingerprint(path), fingerprintRead, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        $"The connection library {path} changed on disk while the edit was prepared " +
                        "(another save or edit?). Nothing was written; run the edit again.");
                ConnectionLibrary.Save(path, entries);
            }, 10000);
        }

        /// <summary>A canonical one-line rendering of an entry's arguments sorted by name, for previews.</summary>
        public static string ArgumentsJson(ConnectionLibraryEntry e)
            => string.Join("|", e.Arguments
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + JsonNode.Parse(p.Value.GetRawText())?.ToJsonString()));
    }
}
