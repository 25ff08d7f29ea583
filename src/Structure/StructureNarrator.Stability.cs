/*
 * For each grid direction, the code works out what could keep the structure stable along it and
 * returns a StabilityFacts for each direction with counts, lists and a one-line text. Brace-like
 * members and beam-to-column joints are assigned to whichever grid direction is nearest their plan
 * direction, while the column base edges are read from the whole graph. Positive findings
 * (bracing, possible moment frames, cantilever columns) go into t, and joints or bases that could
 * not be judged go into notDetermined. A System label is then chosen by precedence, and Text joins
 * both lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Stability: where the braces are and which direction that leaves the structure able to
    /// take.
    /// </summary>
    public static partial class StructureNarrator
    {
        /// <summary>
        /// Builds the facts for each direction name returned by
        /// StructureGraphBuilder.GridDirections(grid), in ordinal order, and has no other side
        /// effects on its arguments.
        /// </summary>
        private static List<StabilityFacts> Stability(StructureGraph graph, List<StructureNode> members, GridLocator grid)
        {
            var gridDirections = StructureGraphBuilder.GridDirections(grid);
            var results = new List<StabilityFacts>();

            // Sorting the names ordinally makes the output order independent of the order
            // GridDirections returns them in.
            foreach (var d in gridDirections.Select(x => x.Item1).OrderBy(x => x, StringComparer.Ordinal))
            {
                // A brace counts toward d only when d is its nearest grid direction, so an
                // inclined brace is not counted twice across directions.
                var braces = members.Where(m => StructureRoles.IsBraceLike(m.Role) && StructureGraphBuilder.NearestDirection(m.PlanDirection, gridDirections) == d).ToList();
                var facts = new StabilityFacts { Direction = d };

                // Where the braces are, by the bay between the two grid lines each sits between.
                // A brace off the lines is counted as such rather than inventing a bay for it.
                var byBay = new Dictionary<string, int>(StringComparer.Ordinal);
                int off = 0;
                foreach (var m in braces)
                {
                    // A null result from grid.Bay, with the 300d argument passed as given, means
                    // the brace could not be placed between two grid lines and is tallied in off.
                    var bay = grid.Bay(m.Start, m.End, 300d);
                    if (bay is { } b)
                    {
                        string key = "grid " + b.Item1 + ", " + b.Item2;
                        // Starts a bay at 1 and adds 1 for each further brace in the same bay.
                        byBay[key] = byBay.TryGetValue(key, out int n) ? n + 1 : 1;
                    }
                    else off++;
                }
                // The most-braced bays come first, and ties fall back to ordinal key order, so two
                // bays with 3 braces each are listed alphabetically.
                var bays = byBay.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
                facts.BracedBays = bays.Select(kv => kv.Key).ToList();
                // BracedBays keeps every bay, while the prose below names only four; for example,
                // six bays with counts 5, 4, 3, 2, 2, 1 print four bays plus "3 in 2 other
                // bay(s)".
                if (off > 0) facts.BracedBays.Add(off + " brace(s) off the grid lines");

                var parts = bays.Take(4)
                    .Select(kv => kv.Value + " in " + kv.Key)
                    .ToList();
                if (bays.Count > 4)
                    parts.Add(bays.Skip(4).Sum(kv => kv.Value) + " in " + (bays.Count - 4) + " other bay(s)");
                if (off > 0) parts.Add(off + " off the grid lines");

                // Joint fixity of the beam-to-column joints whose beam runs along this direction.
                var beamColumnJoints = graph.Edges.Where(e => StructureGraphBuilder.IsBeamToColumn(e.Type)
                    && StructureGraphBuilder.NearestDirection(BeamOf(graph, e)?.PlanDirection, gridDirections) == d).ToList();
                // The fixity values are compared as exact, case-sensitive strings.
                var momentJoints = beamColumnJoints.Where(e => e.Fixity == "moment").ToList();
                var semiRigidJoints = beamColumnJoints.Where(e => e.Fixity == "semi-rigid").ToList();
                var pinnedEndPlateJoints = beamColumnJoints.Where(e => e.Fixity == "pinned" && IsEndPlateReason(e.FixityReason)).ToList();
                var unknownEndPlateJoints = beamColumnJoints.Where(e => e.Fixity == "unknown").ToList();
                // The extended end plate joints are picked out of the unknown ones by this exact
                // reason prefix, so a reworded reason would move them into plainUnknownJoints.
                var extensionEndPlateJoints = unknownEndPlateJoints.Where(e => (e.FixityReason ?? string.Empty).StartsWith(
                    "end plate component, plate not measured: extended with a bolt row outside the flange would resist moment, flush usually not",
                    StringComparison.Ordinal)).ToList();
                var plainUnknownJoints = unknownEndPlateJoints.Except(extensionEndPlateJoints).ToList();
                facts.MomentJoints = momentJoints.Count;
                facts.SemiRigidJoints = semiRigidJoints.Count;
                facts.PinnedEndPlateJoints = pinnedEndPlateJoints.Count;
                facts.UnmeasuredEndPlateJoints = extensionEndPlateJoints.Count;
                // UnknownJoints counts every unknown joint, including the unmeasured end plate
                // ones that are also counted in UnmeasuredEndPlateJoints.
                facts.UnknownJoints = unknownEndPlateJoints.Count;
                // Each moment joint gives a FrameLines label, and "off grid" is one of the
                // possible labels, as the next block shows.
                facts.FrameLines = momentJoints.Select(e => FrameLines(graph, e, grid))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList();

                var t = new List<string>();
                if (braces.Count > 0)
                    t.Add("braced (" + braces.Count.ToString(CultureInfo.InvariantCulture) + " brace(s): " + string.Join("; ", parts) + ")");

                if (momentJoints.Count > 0)
                {
                    string reason = Dominant(momentJoints.Select(e => e.FixityReason ?? e.Connection), out _, out _);
                    // Names at most five grid lines; for the labels A, B and "off grid" this reads
                    // "on A, B and off the grid lines".
                    var lines = facts.FrameLines.Where(l => l != "off grid").Take(5).ToList();
                    string where = (lines.Count > 0 ? "on " + string.Join(", ", lines) : string.Empty)
                        + (facts.FrameLines.Contains("off grid") ? (lines.Count > 0 ? " and " : string.Empty) + "off the grid lines" : string.Empty);
                    var frameLines = new HashSet<string>(facts.FrameLines, StringComparer.Ordinal);
                    // Non-moment beam-to-column joints whose label matches a moment-frame line
                    // show that the frame on that line may be broken by a weaker joint.
                    var notMomentJoints = beamColumnJoints
                        .Where(e => e.Fixity != "moment" && frameLines.Contains(FrameLines(graph, e, grid)))
                        .ToList();
                    facts.FrameJointsNotMoment = notMomentJoints.Count;
                    string tail = notMomentJoints.Count != 0
                        ? "; " + notMomentJoints.Count.ToString(CultureInfo.InvariantCulture) + " more beam-to-column joint(s) on these lines are not (" + Counts(notMomentJoints) + "), so a frame may not be continuous"
                        : string.Empty;
                    t.Add("possibly moment frames " + where + " (" + momentJoints.Count.ToString(CultureInfo.InvariantCulture) + " beam-to-column joint(s), " + reason + tail + "; " + FixityBasis(momentJoints) + ")");
                }

                // The column bases.
                var baseEdges = graph.Edges.Where(e => e.Type == "column base" && e.Base is not null).ToList();
                var fixedBaseEdges = baseEdges.Where(e => StructureGraphBuilder.IsFixedBase(e.Base)).ToList();
                var undeterminedBaseEdges = baseEdges.Where(e => e.Base.Fixity == "undetermined").ToList();
                facts.JudgedBases = baseEdges.Count;
                facts.UndeterminedBases = undeterminedBaseEdges.Count;

                // Cantilever columns: no braces, no moment frame, and at least half the bases fixed.
                bool cantileverContext = braces.Count == 0 && momentJoints.Count == 0;
                // Requires at least half the bases to be fixed: 3 fixed of 6 gives 6 >= 6 and
                // qualifies, while 2 of 5 gives 4 < 5 and does not.
                if (cantileverContext && fixedBaseEdges.Count > 0 && fixedBaseEdges.Count * 2 >= baseEdges.Count)
                {
                    // FixedBases is only assigned inside this branch, which the System label and
                    // unstableColumns below both rely on.
                    facts.FixedBases = fixedBaseEdges.Count;
                    string summary = Dominant(fixedBaseEdges.Select(e => e.Base.Summary), out _, out _);
                    // Say how many of the bases this covers when it is not all of them.
                    string judged = fixedBaseEdges.Count >= baseEdges.Count
                        ? string.Empty
                        : fixedBaseEdges.Count + " of " + baseEdges.Count + " column bases, ";
                    // fromModel holds only when every fixed base carries a Source. A mix of bases
                    // with and without one gives the middle wording.
                    bool fromModel = fixedBaseEdges.All(e => e.Base.Source is not null);
                    string basis = fromModel
                        ? "from the analysis model's supports"
                        : fixedBaseEdges.Any(e => e.Base.Source is not null)
                            ? "judged from the details and the analysis model's supports"
                            : "judged from the details, not from an analysis";
                    t.Add("cantilever columns (" + (fromModel ? "fixed" : "probably fixed") + " bases: " + judged + summary + "; " + basis + ")");
                }

                // Lists what could not be settled: partial or nominal joint fixity, unmeasured
                // plates, unknown joints, disputed joints and undetermined bases.
                var notDetermined = new List<string>();
                if (semiRigidJoints.Count > 0)
                    notDetermined.Add(semiRigidJoints.Count + " beam-to-column joint(s) semi-rigid at most (" + Dominant(semiRigidJoints.Select(e => e.FixityReason ?? e.Connection), out _, out _) + ")");
                if (pinnedEndPlateJoints.Count > 0)
                    notDetermined.Add(pinnedEndPlateJoints.Count + " beam-to-column joint(s) with a simple end plate (" + Dominant(pinnedEndPlateJoints.Select(e => e.Connection), out _, out _) + "), nominally pinned");
                if (extensionEndPlateJoints.Count > 0)
                    notDetermined.Add(extensionEndPlateJoints.Count + " end plate component joint(s) whose plate was not measured (extended with a bolt row outside the flange would resist moment, flush usually not)");
                if (plainUnknownJoints.Count > 0)
                    notDetermined.Add(plainUnknownJoints.Count + " beam-to-column joint(s) of unknown fixity (" + Dominant(plainUnknownJoints.Select(e => e.FixityReason ?? e.Connection), out _, out _) + ")");

                // Joints where the analysis model and the details disagree, one line.
                var disputedJoints = beamColumnJoints.Where(e => e.FixitySource is not null && e.DetailFixity is { } detail && detail != "unknown" && e.Fixity != "unknown").ToList();
                if (disputedJoints.Count > 0)
                    notDetermined.Add(disputedJoints.Count + " joint(s) where the analysis model and the details disagree (e.g. " + disputedJoints[0].Name + ": " + disputedJoints[0].Fixity + " in the analysis model, " + disputedJoints[0].DetailFixity + " by its details)");

                // Flags undetermined bases only where nothing else gives stability and no
                // fixed-base verdict was made; for example, 0 fixed and 2 undetermined of 4 bases
                // gives 4 >= 4 and is reported.
                bool unstableColumns = cantileverContext && facts.FixedBases == 0
                                    && undeterminedBaseEdges.Count > 0
                                    && (fixedBaseEdges.Count + undeterminedBaseEdges.Count) * 2 >= baseEdges.Count;
                if (unstableColumns)
                    notDetermined.Add(undeterminedBaseEdges.Count + " of " + baseEdges.Count + " column base(s) undetermined (" + Dominant(undeterminedBaseEdges.Select(e => e.Base.Missing ?? e.Base.Reason), out _, out _) + ")");

                // True only when nothing positive was found but some joint or base could not be
                // judged, which separates "not determined" from "none found".
                bool prosesUnked = t.Count == 0 && (unknownEndPlateJoints.Count > 0 || unstableColumns);

                // Bracing and moment frames take precedence over cantilever columns, and "not
                // determined" is chosen only when no positive finding exists.
                facts.System = braces.Count > 0 && momentJoints.Count > 0 ? "braced and moment frames"
                             : braces.Count > 0 ? "braced"
                             : momentJoints.Count > 0 ? "moment frames (judged from the details)"
                             : facts.FixedBases > 0 ? "cantilever columns (judged from the details)"
                             : prosesUnked ? "not determined"
                             : "none found";
                // The not-determined clauses are appended even when a positive system was found,
                // so a braced direction can still report unknown joints.
                facts.Text = "Stability along " + d + ": "
                    + (t.Count > 0 ? string.Join("; ", t) : prosesUnked ? "not determined (no bracing found and nothing proven to resist moment, but some joints or bases could not be judged)" : "none found (no bracing and no moment-resisting beam-to-column joint)")
                    + (notDetermined.Count == 0 ? string.Empty : "; " + string.Join("; ", notDetermined));
                results.Add(facts);
            }

            return results;
        }
    }
}
