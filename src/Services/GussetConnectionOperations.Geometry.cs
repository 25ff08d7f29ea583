/*
 * Turns the arguments, or the two members selected in Tekla, into a Joint of measured member
 * frames. It runs the gusset planner and copies the plan, plate profile, material and face text
 * onto the Joint. It also reads the plates around the planned gusset so the planner can set
 * gussetEdge or a face plate from them. FindFace and FindEdge replan the joint and replace its
 * checks, warnings and problems, so they run after PlanJoint and before the site check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using Model = Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

// The members of a joint, their plan, and the plates around it read from the model.
public static partial class GussetConnectionOperations
{
    private const string Scope =
        "This version builds ONE gusset welded to ONE face (a flange face or the web) of an I/H primary for ONE hollow-section brace (slotted over the gusset, or bolted through a knife plate) or TWO gussets for an I/H brace bolted through a knife plate; braces shares the gusset(s) between 2 to 4 braces at one node, and a gusset at a beam-column corner welded to both members is not supported (the gusset is clipped clear of the beam instead).";

    // ---- argument resolution ----
    private static MemberFrame Measure(Model.Model model, string id, string role)
    {
        // A resolve error is thrown with the role in front, so the caller sees which argument
        // failed.
        var member = ModelEditOperations.Resolve(model, id, out var error) ?? throw new ModelEditValidationException(role + ": " + error);
        return MemberFrameOperations.Measure(model, member, role);
    }

    // primary and brace as given, or the two selected members: the hollow one is the brace.
    private static Joint ResolveMembers(Model.Model model, GussetConnectionSpec spec)
    {
        // Explicit primary and brace take precedence, and the selection is then not read.
        if (spec.Primary is not null && spec.Brace is not null)
        {
            var primary = Measure(model, spec.Primary, "primary");
            var brace = Measure(model, spec.Brace, "brace");
            if (primary.Id == brace.Id) throw new ModelEditValidationException("primary and brace are the same part.");
            return new Joint(primary, brace);
        }
        var selected = new List<string>();
        var objects = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
        // At most three beams are collected. That is enough to see that the count is not two
        // without reading the whole selection.
        while (objects.MoveNext() && selected.Count < 3)
            if (objects.Current is Beam beam) selected.Add(beam.Identifier.GUID.ToString());
        if (selected.Count != 2)
            throw new ModelEditValidationException("Select exactly the two members in Tekla - the I/H primary and the hollow-section brace ("
                + selected.Count.ToString(CultureInfo.InvariantCulture) + " beam(s)/column(s) selected) - or pass primary and brace (primary and braces for one gusset shared by several braces). " + Scope);
        var first = Measure(model, selected[0], "selected member " + selected[0]);
        var second = Measure(model, selected[1], "selected member " + selected[1]);
        var firstHollow = IsHollow(first);
        var secondHollow = IsHollow(second);
        // Exactly one of the two members must be hollow; the other becomes the primary.
        if (firstHollow == secondHollow)
            throw new ModelEditValidationException("Could not tell the brace from the selection: " + (firstHollow ? "both" : "neither") + " of the "
                + first.Profile + " and the " + second.Profile + " is a hollow section. Pass primary and brace explicitly. " + Scope);
        return firstHollow ? new Joint(second, first) : new Joint(first, second);
    }

    private static bool IsHollow(MemberFrame f) => GussetPlanner.Classify(f.ProfileType, f.Profile) is "round" or "rectangular";

    /// <summary>
    /// Nominal height and width are preferred, with the measured values as fallback. A missing web
    /// or flange thickness becomes 0.
    /// </summary>
    private static GussetMember ToMember(MemberFrame f) => new(
        Profile: f.Profile, ProfileType: f.ProfileType, StartFace: f.StartFace, Along: f.Along, Up: f.Up, Side: f.Side,
        Length: f.Length, Depth: f.Height ?? f.MeasuredHeight, Width: f.Width ?? f.MeasuredWidth
    )
    {
        WebThickness = f.WebThickness ?? 0,
        FlangeThickness = f.FlangeThickness ?? 0,
        RefStart = ReferenceEnd(f, start: true),
        RefEnd = ReferenceEnd(f, start: false),
    };

    // Whether the part's assembly has the given member as its main part.
    private static bool InAssemblyOf(Part part, int mainId)
    {
        // Any exception counts as not in the assembly.
        try { return part.GetAssembly()?.GetMainPart() is { } main && main.Identifier.ID == mainId; }
        catch { return false; }
    }

    // The member's start or end point, when it is a beam.
    private static Vec3? ReferenceEnd(MemberFrame f, bool start)
    {
        try
        {
            // The part is read from the model again before its points are taken. A non-beam or any
            // failure gives null.
            f.Part.Select();
            var beam = f.Part as Beam;
            var point = beam is null ? null : start ? beam.StartPoint : beam.EndPoint;
            return point is null ? null : new Vec3(point.X, point.Y, point.Z);
        }
        catch
        {
            return null;
        }
    }

    // ---- gusset plate ----
    private static void PlanJoint(Joint j, GussetConnectionSpec spec)
    {
        // Appends to the joint's lists. Callers that replan clear the lists first.
        var plan = GussetPlanner.Plan(ToMember(j.Primary), ToMember(j.Brace), spec);
        j.Checks.AddRange(plan.Checks);
        j.Warnings.AddRange(plan.Warnings);
        j.Problems.AddRange(plan.Problems);
        AssignPlan(j, plan, spec);
    }

    // Points and dimensions are the plan's; profile, material, face text and the knife plate's
    // profile are the spec's.
    private static void AssignPlan(Joint j, GussetPlan plan, GussetConnectionSpec spec)
    {
        j.Plan = plan;
        j.Profile = "PL" + MemberFrameOperations.Format(spec.GussetThickness);
        j.KnifeProfile = spec.KnifePlate is { } knife ? "PL" + MemberFrameOperations.Format(knife.Thickness) : string.Empty;
        j.Material = spec.PlateMaterial ?? j.Primary.Material;
        if (plan.Face.Length > 0)
        {
            // The primary counts as a level beam with its up axis vertical when its axis is within
            // about one degree of horizontal and its up vector within about one degree of
            // vertical. Only then are flange faces called top and bottom.
            var top = Math.Abs(j.Primary.Along.Z) < 0.0175
                      && j.Primary.Up.Z > 0.9998;
            j.Face = plan.Face == "web" ? Invariant($"web (between the flanges, facing {Direction(plan.Ex)})")
                : top ? plan.FaceSign > 0 ? "top flange (outer face, facing up)" : "bottom flange (outer face, facing down)"
                : Invariant($"flange face towards {Direction(plan.Ex)}");
        }
    }

    private static string Direction(Vec3 v)
    {
        var parts = new List<string>();
        foreach (var (value, axis) in new[] { (v.X, "X"), (v.Y, "Y"), (v.Z, "Z") })
            if (Math.Abs(value) >= 0.38) parts.Add((value > 0 ? "+" : "-") + axis);
        return "global " + string.Join(string.Empty, parts);
    }

    // gussetEdge was not given: plan the gusset clear of the plates found around it.
    private static GussetConnectionSpec FindEdge(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        var (plates, guids) = ReadPlates(model, j, spec);
        // The plate the gussets stand on is not an obstacle.
        if (j.FacePlate is { } flat) plates = [.. plates.Where(p => p.Id != flat.PlateId)];
        var search = GussetPlanner.PlanClearOf(ToMember(j.Primary), ToMember(j.Brace), spec, plates);
        return AfterEdgeSearch(j, spec, search, plates.Count, guids);
    }

    private static (List<GussetObstacle> Plates, Dictionary<int, string> Guids) ReadPlates(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        // Searches the outline's box, widened by EdgeSearchMargin on every side, and examines at
        // most 500 objects.
        var (lo, hi) = GussetPlanner.OutlineBox(j.Plan, spec.GussetThickness);
        var plates = new List<GussetObstacle>();
        var guids = new Dictionary<int, string>();
        var found = model.GetModelObjectSelector().GetObjectsByBoundingBox(
            new Point(lo.X - EdgeSearchMargin, lo.Y - EdgeSearchMargin, lo.Z - EdgeSearchMargin),
            new Point(hi.X + EdgeSearchMargin, hi.Y + EdgeSearchMargin, hi.Z + EdgeSearchMargin));
        var n = 0;
        while (found.MoveNext() && n++ < 500)
        {
            if (found.Current is not Part part) continue;
            if (part.Identifier.ID == j.Primary.Id || part.Identifier.ID == j.Brace.Id) continue;
            var profile = part.Profile?.ProfileString ?? string.Empty;
            if (part is not ContourPlate && !ConnectionSiteCheck.IsPlateProfile(profile)) continue;
            // Plates of the brace's own assembly are skipped. Plates of the primary's assembly are
            // kept and flagged OwnAssembly.
            if (InAssemblyOf(part, j.Brace.Id)) continue; // the brace's own plates are not obstacles
            // The box is read from the part's solid.
            var solid = SolidProbe.BoxOf(part);
            // A part with no readable solid is skipped, because its box cannot be taken.
            if (solid is null) continue;
            var b = solid.Value;
            plates.Add(new GussetObstacle(
                $"{part.GetType().Name} {part.Identifier.ID} {profile} {part.Name}".TrimEnd(),
                new Vec3(b.MinX, b.MinY, b.MinZ), new Vec3(b.MaxX, b.MaxY, b.MaxZ))
            {
                OwnAssembly = InAssemblyOf(part, j.Primary.Id), // the primary's own other plates: connection material
                Id = part.Identifier.ID,
            });
            guids[part.Identifier.ID] = part.Identifier.GUID.ToString();
        }
        return (plates, guids);
    }

    // A web gusset of an I/H brace: a plate of the primary's assembly closing its flange tips
    // becomes the face the gussets stand on and are welded to.
    private static GussetConnectionSpec FindFace(Model.Model model, Joint j, GussetConnectionSpec spec)
    {
        // When no face plate is found, the spec comes back unchanged and the joint is not touched.
        var (plates, guids) = ReadPlates(model, j, spec);
        var (face, plate) = GussetPlanner.FaceFrom(j.Plan, ToMember(j.Primary), spec, plates);
        if (face is not double at || plate is null) return spec;
        spec = spec with { FaceAt = at };
        // Falls back to the ID as text when no GUID was read for the plate.
        j.FacePlate = (plate.Id, guids.TryGetValue(plate.Id, out var g) ? g : plate.Id.ToString(CultureInfo.InvariantCulture),
            plate.Description);
        // The joint is replanned with FaceAt set. Its lists are cleared first because PlanJoint
        // appends.
        j.Checks.Clear(); j.Warnings.Clear(); j.Problems.Clear();
        PlanJoint(j, spec);
        j.Checks.Insert(0, Invariant($"{plate.Description} of the {j.Primary.Profile}'s assembly closes its flange tips: the gussets stand on it ({at:0.#} mm from the axis) and are welded to it, not to the web."));
        return spec;
    }

    private static GussetConnectionSpec AfterEdgeSearch(
        Joint j, GussetConnectionSpec spec, GussetEdgeSearch search, int plateCount, Dictionary<int, string> guids)
    {
        // The WeldTo plates are filled only when the search found an edge.
        j.WeldTo.Clear();
        double edge;
        if (search.Edge is not null)
            foreach (var w in search.WeldTo)
                j.WeldTo.Add((w.Id, guids.TryGetValue(w.Id, out var wg) ? wg : w.Id.ToString(CultureInfo.InvariantCulture), w.Description));
        if (search.Edge is { } found1)
        {
            edge = found1;
            // With an edge found, the search's plan and its lists replace the joint's, and the
            // spec carries the edge on.
            spec = spec with { GussetEdge = edge };
            j.Plan = search.Plan;
            j.Checks.Clear(); j.Warnings.Clear(); j.Problems.Clear();
            j.Checks.AddRange(search.Plan.Checks);
            j.Warnings.AddRange(search.Plan.Warnings);
            j.Problems.AddRange(search.Plan.Problems);
        }
        else if (j.Problems.Count > 0)
        {
            // No edge and existing problems: the hint depends on whether any plate was read at
            // all.
            j.Problems.Add(plateCount == 0
                ? "No plate was found at the work point to set gussetEdge from; give gussetEdge."
                : Invariant($"None of the {plateCount} plate(s) near the gusset sits at the work point; give gussetEdge."));
        }
        // The search notes are added as warnings whether or not an edge was found.
        j.Warnings.AddRange(search.Notes);
        return spec;
    }
}
