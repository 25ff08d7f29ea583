using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The connections library: where it lives, the joint a saved connection is applied to, and the
    /// members a saved detail goes on.
    /// <para>
    /// A connection is applied to a JOINT - one main member and the members framing into it - or, for
    /// a single-member connection, to one member (most often the column a base plate goes under).
    /// </para>
    /// </summary>
    public static class ConnectionLibraryOperations
    {
        /// <summary>
        /// How far a framing member's end may lie from the main member's solid and still meet it at
        /// the joint.
        /// </summary>
        private const double MaxEndDistance = 50;

        /// <summary>
        /// Where the connection library lives for this model, from the settings the server started
        /// with, and any legacy library migrated for it.
        /// </summary>
        public static LibraryLocation LibraryPath(Model model, ConnectionLibrarySettings settings)
        {
            // An unnamed model gives an empty name rather than null, so the path and migration
            // calls always get a string.
            var modelName = model.GetInfo()?.ModelName ?? string.Empty;
            var modelPath = ModelOutputOperations.GetModelPath(model);
            var path      = ConnectionLibrary.PathFor(settings, modelName, modelPath);
            // Migration runs on every lookup, so it has to be a no-op when there is nothing legacy
            // left to move.
            var legacy    = ConnectionLibrary.MigrateLegacy(settings, modelName, modelPath, "connections.json");
            return new LibraryLocation(path, modelName, legacy);
        }

        /// <summary>
        /// The libraries this machine reads for the model: the project one, with its scope resolved,
        /// and the office one.
        /// </summary>
        internal static LibraryScopes Scopes(Model model, ConnectionLibrarySettings settings)
        {
            var scope   = ProjectScopeOperations.Resolve(model, settings);
            var project = scope.Folders;
            return new LibraryScopes(
                project.ModelName,
                project,
                ConnectionStore.Project(project),
                ConnectionStore.Office(null),
                scope.Note);
        }

        /// <summary>
        /// The joint a saved connection is applied to: the named members, or the members selected in
        /// Tekla.
        /// <para>
        /// From the selection, the main member is the one whose ends lie furthest from every other
        /// member - the others frame into it - and every other member must have an end within
        /// <see cref="MaxEndDistance"/> mm of it.
        /// </para>
        /// </summary>
        /// <param name="maxSecondaries">The most framing members the target accepts; 0 is a
        /// single-member connection.</param>
        public static LibraryJoint ResolveJoint(Model model, string? primary, IReadOnlyList<string>? secondaries, int maxSecondaries)
        {
            // All measuring happens inside the global plane, so the coordinates compared against
            // MaxEndDistance share one frame.
            return GlobalPlane.Run(model, () =>
            {
                // A single-member target never reads the selection as a joint; it goes straight to
                // the column lookup.
                if (maxSecondaries == 0)
                    return ResolveSingleMember(model, primary, secondaries);

                // A primary with no secondaries is refused rather than falling back to the
                // selection, so a named member is never silently swapped for whatever is selected.
                if (primary != null && secondaries == null)
                    throw new ModelEditValidationException(
                        "Give both primary and secondaries, or omit both to use the members selected in Tekla.");

                // Named: measure them exactly as the component will see them.
                if (primary != null && secondaries != null)
                {
                    var mainMember = Measure(model, primary, "primary");
                    var namedFraming = secondaries
                        .Select((id, i) => Measure(model, id, $"secondaries[{i}]"))
                        .ToList();
                    // The same member on both sides would make a joint with itself, so it is
                    // refused before anything is built.
                    if (namedFraming.Any(f => f.Id == mainMember.Id))
                        throw new ModelEditValidationException("The primary is also listed as a secondary.");
                    return new LibraryJoint(Member(mainMember),
                        namedFraming.Select(Member).ToList(), FromSelection: false);
                }

                // From the selection: keep every member, then read the joint from them.
                var guids = new List<string>();
                var selector = new ModelObjectSelector();
                var enumerator = selector.GetSelectedObjects();
                // Reading stops one past the limit: enough to know there are too many, without
                // walking a large selection.
                while (enumerator.MoveNext() && guids.Count <= maxSecondaries + 1)
                {
                    // Only beams and columns count; other selected objects are passed over here,
                    // not counted against the limit.
                    if (enumerator.Current is not Beam member) continue;
                    guids.Add(member.Identifier.GUID.ToString());
                }

                // A joint needs a main member and at least one framing member. With maxSecondaries
                // 2, between 2 and 3 beams are accepted.
                if (guids.Count < 2 || guids.Count > maxSecondaries + 1)
                    throw new ModelEditValidationException(
                        "Select the members to connect in Tekla - the main member plus " +
                        $"{(maxSecondaries == 1 ? "the one" : $"1-{maxSecondaries}")} framing into it " +
                        $"({guids.Count} beam/column(s) selected) - or pass primary and secondaries.");

                var frames = guids.Select(g => Measure(model, g, $"selected member {g}")).ToList();
                // Every member needs a box before any distance is measured, because EndDistance
                // reads boxes for both sides.
                var boxes = frames.ToDictionary(f => f.Id,
                    f => SolidProbe.BoxOf(f.Part)
                        ?? throw new ModelEditValidationException($"{f.Guid} has no solid."));

                // How close the nearer end of one member comes to another member's solid.
                double EndDistance(MemberFrame m, MemberFrame to) =>
                    Math.Min(MemberFrameOperations.DistanceToBox(m.StartFace, boxes[to.Id]),
                        MemberFrameOperations.DistanceToBox(m.EndFace, boxes[to.Id]));

                // The main member is the one whose ends are furthest from all the others.
                var primaryFrame = frames
                    .OrderByDescending(m => frames.Where(o => o.Id != m.Id).Min(o => EndDistance(m, o)))
                    .First();
                // The main member's identity is settled by the ordering above. Every framing
                // member is then checked against it alone, not against each other.
                var framing = frames
                    .Where(f => f.Id != primaryFrame.Id)
                    .ToList();
                // Take a column with two beams. The column's ends are far from both beams, so it
                // is picked as main. A beam whose nearer end is 80 mm from the column's solid is
                // more than 50 away and fails the whole selection.
                var strays = framing.Where(o => EndDistance(o, primaryFrame) > MaxEndDistance).ToList();
                if (strays.Count > 0)
                    throw new ModelEditValidationException(
                        $"Could not tell the joint from the selection: taking the {primaryFrame.Profile} ({primaryFrame.Id}) as the main member, " +
                        string.Join(", ", strays.Select(a => string.Format(CultureInfo.InvariantCulture,
                            "the {0} ({1}) has no end within {2} mm of it", a.Profile, a.Id, MaxEndDistance))) +
                        ". Select only the members that meet at one joint, or pass primary and secondaries.");

                return new LibraryJoint(Member(primaryFrame),
                    framing.Select(Member).ToList(), FromSelection: true);
            });
        }

        /// <summary>
        /// The single member a one-member saved connection gets: the named column, or the column
        /// selected in Tekla. Secondaries are refused rather than ignored.
        /// </summary>
        private static LibraryJoint ResolveSingleMember(Model model, string? primary, IReadOnlyList<string>? secondaries)
        {
            if (secondaries is { Count: > 0 })
                throw new ModelEditValidationException(
                    "This saved connection takes ONE member (the column): pass it as primary, or select it, " +
                    "and leave secondaries out.");

            var column = BasePlateConnectionOperations.ResolveColumn(model, primary);
            // An explicit primary counts as named even though the column lookup could have come
            // from the selection.
            return new LibraryJoint(Member(column), Array.Empty<LibraryMember>(), FromSelection: primary == null);
        }

        /// <summary>
        /// The joint the selection names, or null when it cannot be read.
        /// </summary>
        public static LibraryJoint? TryResolveSelection(Model model, int maxSecondaries)
        {
            // Only validation failures mean the selection cannot be read; any other exception
            // still propagates.
            try { return ResolveJoint(model, null, null, maxSecondaries); }
            catch (ModelEditValidationException) { return null; }
        }

        /// <summary>
        /// The members a detail should go on - the named ones or the selection - and what is
        /// skipped or left out, and why.
        /// </summary>
        public static DetailMembersPlan PlanDetailMembers(Model model, List<string>? members,
            LibraryDetailPlacement? placement, string? componentName, int? componentNumber, bool includeAlreadyPlaced,
            Func<string, int, string?>? profileProblem)
        {
            return GlobalPlane.Run(model, () =>
            {
                var fromSelection = members == null;
                var guids = ModelEditOperations.ResolveGuidsOrSelection(model, members,
                    JointFinderOperations.MaxMembers, "apply the connection to", "guids");
                // This is reached only when nothing is selected, or an empty list is passed, since
                // ResolveGuidsOrSelection already caps the count.
                if (guids.Count == 0)
                    throw new ModelEditValidationException(
                        "Nothing is selected: select the members (e.g. the columns) in Tekla, or pass guids.");

                // The grid is looked up once for the whole batch, not once per member.
                var grid = TryGrid(model);
                var targets = new List<DetailMemberTarget>();
                var skipped = new List<BulkSkippedJointDto>();
                // What was left out: named when asked for by guid, counted by type from a selection.
                var ignored = new List<IgnoredObjectDto>();
                var ignoredTypes = new Dictionary<string, int>(StringComparer.Ordinal);
                var seen = new HashSet<int>();
                foreach (var guid in guids)
                {
                    var modelObject = ModelEditOperations.Resolve(model, guid, out var failure);
                    if (modelObject is not Beam column)
                    {
                        Exclude(guid, modelObject?.GetType().Name ?? "not found",
                            modelObject is null ? failure! : "not a beam or column");
                        continue;
                    }

                    MemberFrame member;
                    try { member = MemberFrameOperations.Measure(model, column, $"member {guid}"); }
                    catch (ModelEditValidationException ex)
                    {
                        Exclude(guid, "Beam", ex.Message);
                        continue;
                    }
                    // A member reached twice, through two guids for the same object, is planned
                    // only once. The second is dropped silently and does not count as ignored.
                    if (!seen.Add(member.Id)) continue;

                    // Stated before the profile check: a plate is not a member.
                    if (string.Equals(member.ProfileType?.Trim(), "B", StringComparison.OrdinalIgnoreCase))
                    {
                        Exclude(guid, "plate", $"{member.Profile} is a plate, not a member");
                        continue;
                    }

                    var applied = new AppliedMemberDto(member.Guid, member.Id, member.Profile);
                    // With no placement, every member is planned at its bottom end.
                    var end = placement?.End ?? "bottom";

                    // A profile the component cannot take is skipped in the same list as any other.
                    var wrongProfile = profileProblem?.Invoke(member.Profile, member.Id);
                    // The profile check runs before any inventory read, so a wrong profile is
                    // reported even on a member whose details cannot be read.
                    if (wrongProfile != null)
                    {
                        skipped.Add(new BulkSkippedJointDto(applied, null, end, "profile", wrongProfile));
                        continue;
                    }

                    TeklaMcpServer.Models.PointDto? endAnchor = null;
                    Vec3 at;
                    if (placement != null)
                    {
                        // The placement's point on the member, which is also its end anchor.
                        at = DetailPlacementMath.PointOn(placement, member.StartFace, member.Along,
                            member.Up, member.Side, member.Length);
                        endAnchor = at.ToPoint();

                        // A detail of the same component already at this end is not built again.
                        if (componentName != null && !includeAlreadyPlaced)
                        {
                            // This check only runs with a placement, because the duplicate test
                            // needs a named end to compare against.
                            var existing = DetailsOn(model, member);
                            // An inventory that cannot be read is stated, never taken for a clean member.
                            if (existing == null)
                            {
                                skipped.Add(new BulkSkippedJointDto(applied, null, end, "unchecked",
                                    "The details already on this member could not be read, so it was not built " +
                                    "blind. Run again, or pass it as primary alone."));
                                continue;
                            }
                            var dup = DetailBatch.AlreadyAtEnd(existing, componentName, componentNumber, end);
                            if (dup != null)
                            {
                                skipped.Add(new BulkSkippedJointDto(applied, null, end, "alreadyConnected",
                                    DetailBatch.AlreadyText(dup, end)));
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // Without a placement: the member's lower end face.
                        at = member.StartFace.Z <= member.EndFace.Z ? member.StartFace : member.EndFace;
                    }

                    // The grid label is descriptive only: a failure leaves it blank.
                    string? gridLabel = null;
                    // 300 is passed to the grid lookup alongside the point.
                    try { gridLabel = grid?.Where(new[] { at.X, at.Y, at.Z }, 300); }
                    catch (Exception ex) when (ex is not WorkPlaneRestoreException) { }
                    targets.Add(new DetailMemberTarget(
                        new JointMemberRefDto(member.Guid, member.Id, member.Profile), end, endAnchor, gridLabel));
                }

                // Selection exclusions are turned into one entry per type here, after the loop,
                // once all the counts are known.
                ignored.AddRange(ignoredTypes
                    .Select(kv => new IgnoredObjectDto(null, kv.Key, kv.Value, "not a beam or column")));

                return new DetailMembersPlan(fromSelection, guids.Count, targets, skipped, ignored);

                // This is a local function, so it can reach fromSelection and the two lists
                // without passing them in.
                void Exclude(string id, string type, string reason)
                {
                    // From the selection this is filtering: counted by type, never named.
                    if (fromSelection)
                    {
                        ignoredTypes[type] = ignoredTypes.TryGetValue(type, out var n) ? n + 1 : 1;
                        return;
                    }

                    // From guids the caller asked about it, so it is named with the reason.
                    ignored.Add(new IgnoredObjectDto(id, type, 1, reason));
                }
            });
        }

        /// <summary>The details already on one member - null when they cannot be read.</summary>
        private static List<ExistingDetail>? DetailsOn(Model model, MemberFrame frame)
        {
            try
            {
                var found = new List<ExistingDetail>();
                var components = frame.Part.GetComponents();
                // No more than 200 details are read. A member with more may miss a duplicate among
                // the ones that were not read.
                while (components != null && components.MoveNext() && found.Count < 200)
                {
                    if (components.Current is not Detail component) continue;
                    var primary = component.GetPrimaryObject();
                    // Details where this member is only a secondary are left out; only ones whose
                    // primary is this member count.
                    if (primary == null || primary.Identifier.ID != frame.Id) continue;

                    // Its reference point, read back into the end of the member it sits at.
                    var point = component.GetReferencePoint();
                    // A detail without a reference point is still listed, with no end, so it
                    // cannot match a duplicate at a given end.
                    var end = point == null
                        ? null
                        : DetailPlacementMath.From(frame.StartFace, frame.Along, frame.Up, frame.Side,
                            frame.Length, new Vec3(point.X, point.Y, point.Z), null).End;
                    found.Add(new ExistingDetail(component.Name, component.Number, component.Identifier.ID, end));
                }

                return found;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The grid locator, or nothing when the model has no grid or levels.</summary>
        private static GridLocator? TryGrid(Model model)
        {
            try
            {
                var locator = StructureLocation.TryLocator(model);
                // A locator with neither grid nor levels could give no label, so it is treated as
                // absent.
                return locator == null || (!locator.HasGrid && locator.Levels.Count == 0) ? null : locator;
            }
            catch (Exception ex) when (ex is not WorkPlaneRestoreException)
            {
                // The grid is a label, never a reason to refuse - but a plane-restore failure stays loud.
                return null;
            }
        }

        private static MemberFrame Measure(Model model, string id, string role)
        {
            var modelObject = ModelEditOperations.Resolve(model, id, out var failure)
                ?? throw new ModelEditValidationException($"{role}: {failure}");
            return MemberFrameOperations.Measure(model, modelObject, role);
        }

        private static LibraryMember Member(MemberFrame frame) => new(frame.Guid, frame.Id, frame.Profile);
    }
}
