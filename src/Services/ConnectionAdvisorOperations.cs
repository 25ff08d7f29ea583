using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Looks at what a part is really doing and suggests what should connect it, answering from the model
/// rather than guessing from profile names.
///
/// Only members whose START or END lies at the part count as arriving at it. Parts that a component
/// created (plates, stiffeners) are skipped. What is already there is taken from the part's components
/// plus the components that own parts found at the joint.
///
/// Each suggestion carries a primary part, its secondaries, a component number and key, and its insert
/// kind. A detail inserts onto ONE part, so its secondaries are empty.
///
/// The same number can name a different component in a different installation, so each suggestion
/// states the number AND the key. Its name and kind are taken from this installation's catalogue where
/// that catalogue lists the same pair.
/// </summary>
public static class ConnectionAdvisorOperations
{
    /// <summary>
    /// How long the measuring loop may run, in seconds (connections.suggestSeconds). The budget only
    /// applies once one joint has been found, so the first measurement always finishes.
    /// </summary>
    private static int MeasureSeconds => TeklaMcpServer.Config.JointLimits.SuggestSeconds;

    /// <summary>
    /// How many joints one call measures (connections.suggestMaxJoints).
    /// </summary>
    private static int MaxJoints => TeklaMcpServer.Config.JointLimits.SuggestMaxJoints;

    /// <summary>Direction is judged by where the axis points. A column is taken to be anything that runs
    /// at least this share of its length on the vertical, which also treats raked columns as vertical.</summary>
    private const double VerticalShare = 0.8;

    /// <summary>At or below this share of its length on the vertical an axis is horizontal; between this
    /// and VerticalShare it is a diagonal (a brace).</summary>
    private const double HorizontalShare = 0.2;

    /// <summary>Two members are taken to be in line when their axes are within about 18 degrees.</summary>
    private const double CollinearDot = 0.95;

    /// <summary>How many existing connections are described; more is noted rather than listed.</summary>
    private const int MaxExistingConnections = 20;

    public static ConnectionAdviceResultDto Suggest(Model model, string guid, string secondaryGuid, double tolerance)
    {
        return GlobalPlane.Run(model, () =>
        {
            var resolved = ModelEditOperations.Resolve(model, guid, out var notFound);
            var target = resolved as Part
                ?? throw new ModelEditValidationException(resolved is null
                    ? notFound
                    : $"Object {guid} is {ModelEditOperations.NotAPart(resolved)}.");

            var located = ConnectedPartsOperations.FindConnectedParts(model, guid, tolerance);
            var axis = AxisOf(target);
            var orientation = OrientationOf(axis, target);

            var joints = new List<MeasuredJointDto>();
            var skippedComponentParts = 0;
            var measured = 0;
            var limited = false;
            var cap = MaxJoints;

            // Only parts that actually arrive at this one are candidates: their START or END is at it.
            // FindConnectedParts alone answers "everything that touches", which for a column foot
            // means every slab, beam and base plate sitting near it.
            //
            // The loop stops when the time budget (MeasureSeconds) is spent rather than being left for
            // the host to kill. Any member found gets a suggestion first, so the budget cannot produce
            // "nothing found" when there IS something.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var part in located.Parts)
            {
                // The cap check comes before the time check, so reaching MaxJoints leaves limited
                // false and the cap note names the setting connections.suggestMaxJoints rather
                // than the time budget.
                if (joints.Count >= cap)
                {
                    measured = cap;
                    break;
                }
                // The time check needs at least one joint, so a slow first measurement still
                // yields a suggestion instead of an empty answer caused by the budget alone.
                if (joints.Count > 0 && stopwatch.Elapsed.TotalSeconds >= MeasureSeconds)
                {
                    measured = joints.Count;
                    limited = true;
                    break;
                }

                if (!string.IsNullOrWhiteSpace(secondaryGuid) &&
                    !string.Equals(part.Guid, secondaryGuid.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Only a member whose START or END is at this part counts; one this part merely
                // runs past or sits on is not a joint here.
                if (part.Relation is not ("start-at" or "end-at"))
                {
                    continue;
                }

                var other = ModelEditOperations.Resolve(model, part.Guid, out _) as Part;
                // Parts that a component created are counted rather than measured, so a plate from
                // an existing connection is never offered a connection of its own.
                if (other?.GetFatherComponent() is not null)
                {
                    skippedComponentParts++;
                    continue;
                }

                var otherAxis = other is null ? null : AxisOf(other);
                var otherOrientation = OrientationOf(otherAxis, other);
                joints.Add(Classify(target, orientation, axis, part, otherOrientation, otherAxis));
            }

            // Every vertical member gets column-base advice, even with no joints measured, because
            // an unsupported foot needs a base as much as one bearing on something.
            if (orientation == "vertical")
            {
                // Looked up in all connected parts, not only the measured ones, so the base advice does
                // not depend on the part under the foot having been measured.
                var below = located.Parts.FirstOrDefault(p => p.ContactSide == "PLUS_Z"
                    && (ModelEditOperations.Resolve(model, p.Guid, out _) as Part)?.GetFatherComponent() is null);
                if (below is not null)
                {
                    // The base advice below replaces the measured foot joint for the same part, so
                    // that part is not suggested twice under two joint types.
                    joints.RemoveAll(j => j.JointType == "member-under-column-foot"
                        && j.SecondaryGuids.Contains(below.Guid));
                }

                var options = new List<Candidate>
                {
                    new(4, "j_Base_plate",
                        "The usual column base: a base plate with anchor bolts, inserted as a detail on the column."),
                    new(14, "j_Stiffened_base_plat",
                        "Use instead when the base carries moment or the column is heavy: the plate is stiffened with gussets."),
                };
                // The bearing plate is offered only when something lies under the foot, since it
                // needs a support to bear on.
                if (below is not null)
                {
                    options.Add(new Candidate(44, "j_US_BearingPlate",
                        "A bearing plate, where the column bears on concrete or masonry (a footing)."));
                }

                joints.Add(new MeasuredJointDto(
                    "column-base",
                    below is null
                        ? "This is a vertical member and no part meets its underside, so its foot is unsupported: it needs a base."
                        : $"This is a vertical member bearing on {below.Name ?? below.ObjectType} {below.Profile} ({below.Detail}), so its foot needs a base unless one is already there - obdedor_list_components on this part shows whether a base component exists.",
                    target.Identifier.GUID.ToString(),
                    Array.Empty<string>(),
                    Resolve(options, target.Identifier.GUID.ToString(), Array.Empty<string>(), "column-base")));
            }

            var sidesNote = skippedComponentParts == 0
                ? string.Empty
                : $" {skippedComponentParts} part(s) that a component already created (plates, stiffeners) were skipped: they are part of a connection here, not members arriving at one.";

            var existing = ReadExistingConnections(model, target, located, secondaryGuid, out var existingNote);
            // One existing component is worded as the joint's and several as the part's; an empty
            // list adds nothing to the message.
            var existingNote2 = existing.Count == 0 ? string.Empty :
                " " + (existing.Count == 1 ? "This joint already carries " : "This part already carries ")
                + string.Join("; ", existing.Select(e => e.Description)) + ".";

            // measured stays 0 unless a limit stopped the loop, so a complete run adds no cap
            // note.
            var capNote = measured == 0 ? string.Empty
                : limited
                    ? $" Only the first {measured} members arriving at this part were measured in {MeasureSeconds} s (connections.suggestSeconds); more may meet it: pass secondaryGuid for one of them, or raise the setting."
                    : $" Only the first {measured} members arriving at this part were measured; more may meet it (raise connections.suggestMaxJoints in config.json, up to 2000).";

            var message = (joints.Count == 0
                ? (existing.Count == 0
                    ? $"No joint to connect was found at this part within {tolerance:0.#} mm. " +
                      "obdedor_find_connected_parts shows everything that touches it; only a member whose START or END is at this part is treated as a joint here."
                    : existingNote2.TrimStart() +
                      $" No UNCONNECTED joint was found within {tolerance:0.#} mm: a member fitted back behind " +
                      "a connection's plate lies outside that search. To change the connection use obdedor_modify_component " +
                      "(its attributes) or obdedor_get_component to read it; to replace it, obdedor_remove_components first.")
                : $"{joints.Count} joint(s), measured from the solids. Each suggestion carries the number and kind for " +
                  "obdedor_insert_component and the GUIDs in the order it expects. Check the dialog fields first with " +
                  "obdedor_describe_component_type, and the office's saved settings with its settings=true. " +
                  "THESE ARE SUGGESTIONS, NOT A DESIGN: which connection a joint needs depends on its forces, the " +
                  "fabricator's standards and the local code, none of which this server can see. Nothing was inserted."
                  + existingNote2)
                + sidesNote + capNote;
            // existingNote is only set when the list was cut at MaxExistingConnections or reading
            // threw, so in both cases the partial list is explained.
            if (existingNote is not null) message += " " + existingNote;

            return new ConnectionAdviceResultDto(
                target.Identifier.GUID.ToString(), target.Name, target.Profile.ProfileString,
                orientation, joints, existing, message);
        });
    }

    /// <summary>The connections already on this part, read from its components and from the components
    /// that own the parts touching it. When a secondary part is given, only components that include it
    /// are listed.</summary>
    private static List<ExistingConnectionDto> ReadExistingConnections(Model model, Part target,
        ConnectedPartsResultDto connected, string secondaryGuid, out string? note)
    {
        note = null;
        var found = new List<ExistingConnectionDto>();
        // Components are collected both from the part and from the owners of touching parts, so
        // the same component can appear more than once; seen keeps one entry per ID.
        var seen = new HashSet<int>();
        var targetId = target.Identifier.ID;
        // A secondary GUID that does not resolve leaves wanted null, and then every component is
        // listed rather than none.
        var wanted = string.IsNullOrWhiteSpace(secondaryGuid) ? (int?)null
            : ModelEditOperations.Resolve(model, secondaryGuid, out _)?.Identifier.ID;

        try
        {
            var components = new List<BaseComponent>();
            var enumerator = target.GetComponents();
            while (enumerator is not null && enumerator.MoveNext())
                if (enumerator.Current is BaseComponent component) components.Add(component);

            foreach (var part in connected.Parts)
            {
                if (ModelEditOperations.Resolve(model, part.Guid, out _) is not Part attached) continue;
                if (attached.GetFatherComponent() is { } owner) components.Add(owner);
            }

            foreach (var component in components)
            {
                if (!seen.Add(component.Identifier.ID)) continue;
                // The limit is tested after the duplicate check, so repeats never use up the
                // MaxExistingConnections budget.
                if (found.Count >= MaxExistingConnections)
                {
                    note = $"Only the first {MaxExistingConnections} existing components are listed; obdedor_list_components shows them all.";
                    break;
                }

                var (primary, secondaries) = MembersOf(component);
                var members = new List<ObjectSummaryDto>();
                if (primary is not null) members.Add(primary);
                members.AddRange(secondaries);
                var others = members.Where(m => m.Id != targetId).ToList();
                // The filter runs after the members are read, so a component without the given
                // secondary is dropped from the list even though its members were already looked
                // up.
                if (wanted is not null && members.All(m => m.Id != wanted.Value)) continue;

                var identifierGuid = component.Identifier.GUID;
                var kindName = component.GetType().Name;
                var componentName = string.IsNullOrWhiteSpace(component.Name) ? kindName : component.Name!;
                // Where only this part is a member, such as a detail on it, the text says "on this
                // part". Where this part is not a member at all, as for an owner found through a
                // touching part, the text is empty.
                var joint = others.Count == 0
                    ? (members.Any(m => m.Id == targetId) ? " on this part" : string.Empty)
                    : " between this part and " + string.Join(" and ", others.Select(DescribeMember));

                found.Add(new ExistingConnectionDto(
                    identifierGuid == Guid.Empty ? null : identifierGuid.ToString(),
                    component.Identifier.ID, kindName, component.Name, component.Number,
                    primary, secondaries, others,
                    $"{componentName} ({component.Number}, id {component.Identifier.ID}){joint}"));
            }
        }
        catch (Exception ex)
        {
            note = $"Existing connections could not be read fully: {ex.Message}";
        }

        return found;
    }

    /// <summary>A component's primary and secondary members, where its class exposes them.</summary>
    private static (ObjectSummaryDto? Primary, IReadOnlyList<ObjectSummaryDto> Secondaries) MembersOf(BaseComponent component) =>
        component switch
        {
            Connection connection => (
                connection.GetPrimaryObject() is { } primary ? ObjectSummaries.From(primary) : null,
                (connection.GetSecondaryObjects() ?? new System.Collections.ArrayList())
                    .OfType<ModelObject>().Select(ObjectSummaries.From).ToList()),
            Detail detail => (
                detail.GetPrimaryObject() is { } primary ? ObjectSummaries.From(primary) : null,
                Array.Empty<ObjectSummaryDto>()),
            _ => (null, Array.Empty<ObjectSummaryDto>()),
        };

    private static string DescribeMember(ObjectSummaryDto member) =>
        $"{member.Name ?? member.ModelObjectType}{(member.Profile is null ? string.Empty : " " + member.Profile)} (id {member.Id})";

    /// <summary>What a member that runs into another one means here.</summary>
    private static MeasuredJointDto Classify(Part target, string targetOrientation, Vector? targetAxis,
        ConnectedPartDto other, string otherOrientation, Vector? otherAxis)
    {
        var primary = target.Identifier.GUID.ToString();
        var collinear = IsCollinear(targetAxis, otherAxis);
        var side = other.TargetFace ?? "unmeasured";
        var hollow = IsHollow(other.Profile) || IsHollow(target.Profile.ProfileString);

        // Splices are tested first, so two in-line vertical members count as a column splice even
        // when one sits on the other's foot. Unknown orientations are excluded because two
        // unknowns would otherwise match.
        if (collinear && targetOrientation == otherOrientation && targetOrientation != "unknown")
        {
            var column = targetOrientation == "vertical";
            return Joint(
                column ? "column-splice" : "beam-splice",
                Describe(other) + " Both members run on the same line, so this is a splice between them.",
                primary, other,
                column
                    ? [new(132, "j_Column_Splice", "The standard column splice: web and flange plates joining one column length to the next."),
                       new(137, "j_ColSiteWeldSplice", "Use when the splice is welded on site; it adds erection plates for alignment.")]
                    : [new(77, "j_US_SpliceJoint", "Bolted beam splice with web and flange plates."),
                       new(14, "j_Joining_plates", "Simpler alternative: joining plates over the joint.")]);
        }

        // A diagonal arriving member is a brace whatever this part's direction, so a brace is
        // never treated as a beam.
        if (otherOrientation == "diagonal")
        {
            return Joint(
                "brace",
                Describe(other) + " It runs diagonally, so it is a brace arriving at this part.",
                primary, other,
                hollow
                    ? [new(20, "j_Tube_gusset", "The brace or this part is a hollow section: a gusset slotted into and welded to the tube."),
                       new(11, "j_Bolted_gusset", "Alternative with a bolted gusset plate, if the brace end can be bolted.")]
                    : [new(11, "j_Bolted_gusset", "Bolted gusset plate for a brace framing into a joint."),
                       new(58, "j_Wraparoud_gusset", "Use when the brace arrives at a beam-to-column corner: the gusset wraps around it."),
                       new(10, "j_Welded_gusset", "Use when the gusset is welded rather than bolted.")]);
        }

        // Axial contact is tested before the beam-to-column case, so a horizontal member landing
        // on a column top is a seating rather than a flange connection.
        if (targetOrientation == "vertical" && IsAxialContact(other.ContactSide, targetAxis))
        {
            // MINUS_Z contact is taken as the other part's being above this one, at its top; every
            // other axial side is taken as the foot.
            var top = other.ContactSide == "MINUS_Z";
            return Joint(
                top ? "member-on-column-top" : "member-under-column-foot",
                Describe(other) + " It meets this member along its own axis, at its " + (top ? "top" : "foot") + " rather than at a flange or web.",
                primary, other,
                top
                    ? [new(39, "j_Column_seating", "A seating on the column carrying the member that lands on it."),
                       new(2, "j_Endplate_detail", "A cap plate closing the column top, inserted as a detail on the column.")]
                    : [new(4, "j_Base_plate", "A base plate with anchor bolts between the column foot and what it bears on."),
                       new(44, "j_US_BearingPlate", "A bearing plate, where the member bears on concrete or masonry.")]);
        }

        if (targetOrientation == "vertical" && otherOrientation == "horizontal")
        {
            // The face "recessed" is read as the web between the flanges; any other measured face
            // is read as the outer flange face.
            var web = side == "recessed";
            return Joint(
                web ? "beam-to-column-web" : "beam-to-column-flange",
                Describe(other) + " This part is vertical and the other is horizontal, so it is a beam framing into a column" +
                (side == "unmeasured" ? "." : web ? ", meeting the web between its flanges." : ", meeting its outer face (a flange)."),
                primary, other,
                web
                    ? [new(146, "j_ShearPlateSimple", "Fin plate welded to the column web and bolted to the beam web: the usual simple connection at a web."),
                       new(141, "j_Angle_cleat_2", "Bolted angle cleat, when no site welding is wanted."),
                       new(142, "j_TwoSidedEndPlate", "Use when a second beam frames into the opposite side of the same column: one connection for both.")]
                    : [new(144, "j_End_Plate", "Bolted end plate on the beam end: the default simple beam-to-column connection."),
                       new(146, "j_ShearPlateSimple", "Fin plate alternative, welded to the column and bolted to the beam web."),
                       new(141, "j_Angle_cleat_2", "Bolted angle cleat alternative, with no welding on site."),
                       new(134, "j_BoltedMomentC", "Use instead if the joint must carry MOMENT: an extended end plate with bolts outside the flanges."),
                       new(40, "j_Haunch", "Use for a portal frame eaves joint: a haunched moment connection between column and rafter.")]);
        }

        if (targetOrientation == "horizontal" && otherOrientation == "horizontal")
        {
            return Joint(
                "beam-to-beam",
                Describe(other) + " Both members are horizontal and not on the same line, so it is a beam framing into a girder.",
                primary, other,
                [new(146, "j_ShearPlateSimple", "Fin plate welded to the girder web and bolted to the beam web."),
                 new(141, "j_Angle_cleat_2", "Bolted angle cleat on the beam web."),
                 new(147, "j_WeldedToTopFlange", "Use when the beam sits on the girder's top flange rather than framing into its web.")]);
        }

        return Joint(
            "other",
            Describe(other) + " The members' directions (" + targetOrientation + " and " + otherOrientation + ") do not match a joint type this tool recognises, so these are general-purpose candidates.",
            primary, other,
            [new(144, "j_End_Plate", "Bolted end plate on the arriving member's end."),
             new(146, "j_ShearPlateSimple", "Fin plate welded to this part and bolted to the other.")]);
    }

    private static MeasuredJointDto Joint(string jointType, string description, string primaryGuid,
        ConnectedPartDto other, Candidate[] candidates)
    {
        var secondaries = new[] { other.Guid };
        return new MeasuredJointDto(jointType, description, primaryGuid, secondaries,
            Resolve(candidates, primaryGuid, secondaries, jointType));
    }

    /// <summary>
    /// Say exactly how to start each candidate: the number AND the key, because a number can name a
    /// different component in a different office. The name and insert kind come from this installation's
    /// catalogue where it lists the same number and key.
    /// </summary>
    private static IReadOnlyList<ConnectionSuggestionDto> Resolve(IReadOnlyList<Candidate> candidates,
        string primaryGuid, IReadOnlyList<string> secondaries, string jointType)
    {
        var root = ComponentDialogCatalog.RootFromBinPath(TeklaRuntimeDiagnostics.TeklaBinPath);
        IReadOnlyList<ComponentDefinition> definitions = Array.Empty<ComponentDefinition>();
        if (root is not null && System.IO.Directory.Exists(root))
        {
            // A missing or unreadable catalogue is tolerated. Each suggestion then falls back to
            // its key as the name and to the joint-type rule for the kind.
            try { definitions = ComponentDialogCatalog.Definitions(root); } catch { definitions = Array.Empty<ComponentDefinition>(); }
        }

        var result = new List<ConnectionSuggestionDto>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // Both number and key must match, because the same number can name a different
            // component in another installation.
            var definition = definitions.FirstOrDefault(d =>
                d.Number == candidate.Number && string.Equals(d.Key, candidate.Key, StringComparison.OrdinalIgnoreCase));
            var guide = ConnectionGuide.For(candidate.Number, candidate.Key);

            // A detail is inserted onto one part and has no secondaries. When the catalogue does not say
            // which kind a component is, a column base is taken as a detail and everything else as a
            // connection between a primary and its secondaries.
            var kind = definition?.InsertKind ?? (jointType == "column-base" ? "detail" : "connection");
            var isDetail = kind == "detail";

            result.Add(new ConnectionSuggestionDto(
                candidate.Number,
                kind,
                definition?.Name ?? candidate.Key,
                candidate.Key,
                guide?.Joint ?? string.Empty,
                primaryGuid,
                isDetail
                    ? Array.Empty<string>()
                    : secondaries,
                candidate.Why));
        }
        return result;
    }

    private static string Describe(ConnectedPartDto other) =>
        (other.Name ?? other.ObjectType) + ' ' + other.Profile + " (" + (other.Kind?.ToLowerInvariant() ?? "part") + ") meets this part: " + other.Detail;

    /// <summary>The axis of a straight stick, from its two points. Null for anything that has none.</summary>
    private static Vector? AxisOf(Part part)
    {
        if (part is not Beam beam) return null;
        var axis = new Vector(beam.EndPoint - beam.StartPoint);
        // Axes shorter than 1 in length are treated as having no axis, so a degenerate beam falls
        // back to its type when its direction is judged.
        return axis.GetLength() < 1 ? null : axis;
    }

    private static string OrientationOf(Vector? axis, Part part)
    {
        if (axis is null)
        {
            // Without an axis, only a beam typed COLUMN is taken as vertical; everything else is
            // unknown and matches no specific joint rule.
            return part is Beam { Type: Beam.BeamTypeEnum.COLUMN } ? "vertical" : "unknown";
        }
        // The share of the length on the vertical: an axis of (3, 0, 4) gives 4/5 = 0.8, so it is
        // vertical. An axis of (4, 0, 3) gives 0.6, so it is diagonal.
        var vertical = Math.Abs(axis.Z) / axis.GetLength();
        if (vertical >= VerticalShare)
        {
            return "vertical";
        }
        return vertical <= HorizontalShare ? "horizontal" : "diagonal";
    }

    /// <summary>
    /// True when the contact side lies along the axis's dominant direction, i.e. the other part meets
    /// this one at an end rather than at a side.
    /// </summary>
    private static bool IsAxialContact(string side, Vector? axis)
    {
        // An empty side, or a side that does not end in an axis letter, is never axial.
        if (axis is null || side.Length == 0) return false;
        var x = Math.Abs(axis.X);
        var y = Math.Abs(axis.Y);
        var z = Math.Abs(axis.Z);
        // Ties go to X, then Y. An axis of (1, 0, 1) is therefore dominant in X, and a contact on
        // Z does not count as axial.
        var dominant = x >= y && x >= z ? "X" : (y >= z ? "Y" : "Z");
        return side.EndsWith(dominant, StringComparison.Ordinal);
    }

    /// <summary>True when the two axes lie on one line, judged by angle (CollinearDot).</summary>
    private static bool IsCollinear(Vector? a, Vector? b)
    {
        if (a is null || b is null) return false;
        var product = a.GetLength() * b.GetLength();
        // The absolute value makes opposite directions count as in line. 0.95 is cos of about 18
        // degrees, so unit axes 18 degrees apart give about 0.951 and pass.
        return product > 0 && Math.Abs(a.Dot(b)) / product >= CollinearDot;
    }

    /// <summary>Hollow sections are recognised from their profile name, the same way Tekla names them.</summary>
    private static bool IsHollow(string? profile)
    {
        if (string.IsNullOrWhiteSpace(profile)) return false;
        var text = profile.Trim().ToUpperInvariant();
        return text.StartsWith("CHS", StringComparison.Ordinal)
            || text.StartsWith("RHS", StringComparison.Ordinal)
            || text.StartsWith("SHS", StringComparison.Ordinal)
            || text.StartsWith("TUBE", StringComparison.Ordinal)
            || text.StartsWith("HSS", StringComparison.Ordinal)
            || text.StartsWith("PIPE", StringComparison.Ordinal);
    }

    /// <summary>A catalogue number together with its key and what it is for, looked up in the
    /// installation's catalogue when it is offered (a number alone is not safe across installations).</summary>
    private sealed record Candidate(int Number, string Key, string Why);
}
