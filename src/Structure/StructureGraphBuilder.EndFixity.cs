/*
 * Judges how fixed a beam end or column base is, from two sources. The end-plate path reads plate
 * numbers and bolt rows and checks thickness against 0.36 d sqrt(fub/fy), stiffness limits and
 * whether a bolt row sits in an extension. Yield strength comes from PlateGrade and bolt strength
 * from BoltGrade, and either falls back to an assumed range with a note. ApplyAnalysisEnds then
 * overrides edge fixities with the analysis model's end releases, which ClassifyAnalysisEnd reads
 * from the fifth and sixth degrees of freedom, and it keeps the detail reading where the two
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// Judges the fixity of a beam end that an end plate holds, from the plate's extension past
        /// the flanges, its thickness and grade and the bolts through it (EN 1993-1-8).
        /// </summary>
        internal static (string Fixity, string Reason) JudgeEndPlate(
            JointRecipe recipe, RecipeDetail plate)
        {
            // A missing Numbers dictionary or a missing key both give null, so an unmeasured value
            // is never read as zero.
            double? Num(string key) =>
                plate.Numbers != null && plate.Numbers.TryGetValue(key, out var n) ? (double?)n : null;
            var t = Num("extensionAbove"); // how far the plate shows above / below the beam end
            var u = Num("extensionBelow");
            var length = Num("height");
            double thickness = plate.Thickness ?? 0;
            // Bolts whose Parts mention the end plate are preferred, and when none do, every bolt
            // group that is not holes-only is used instead.
            var bolts = recipe.Bolts.Where(b => !b.HolesOnly
                && b.Parts.IndexOf("end plate", StringComparison.Ordinal) >= 0).ToList();
            if (bolts.Count == 0) bolts = recipe.Bolts.Where(b => !b.HolesOnly).ToList();
            // Each group counts Bolts times Groups, with Groups under 1 treated as 1: 4 bolts in 0
            // groups count 4, and 4 bolts in 2 groups count 8.
            int count = bolts.Sum(b => b.Bolts * Math.Max(1, b.Groups));
            // The diameter and bolt standard come from the group with the most bolts, not from an
            // average over all groups.
            var grip = bolts.OrderByDescending(b => b.Bolts * Math.Max(1, b.Groups)).FirstOrDefault();
            double diameter = grip != null ? grip.Size : 0;
            // Web depth is the plate height minus both extensions, for example 500 - 80 - 30 =
            // 390; without all three numbers it falls back to the frame's secondary height, or to
            // 0.
            double depth = length.HasValue && t != null && u != null ? length.Value - t.Value - u.Value
                : recipe.Frame != null ? recipe.Frame.SecondaryHeight : 0;
            string rows = DesignRules.BoltsText(bolts, 2, " ");
            string described = "end plate " + DesignRules.F(thickness)
                + (rows.Length > 0 ? " with " + rows : string.Empty);
            var missing = new List<string>();
            if (thickness <= 0) missing.Add("the plate thickness");
            if (count == 0 || diameter <= 0) missing.Add("the bolts");
            if (t == null || u == null) missing.Add("how far the plate reaches past the flanges");
            // The thickness, the bolts and both extensions are each required; any gap returns
            // unknown with the gaps named, before any grade is looked up.
            if (missing.Count > 0) return (FixityUnknown, described + ": " + JoinAnd(missing) + " not read");
            var (lowFy, highFy, plateGradeNote) = PlateGrade(plate.Material, thickness);
            var (fub, boltGradeNote) = BoltGrade(grip.Standard);
            // The weaker fy gives the higher limit. For d 20, bolt class 8.8 and an unread grade
            // with fy 235 to 355: 0.36·20·sqrt(800/355) ≈ 10.8 and 0.36·20·sqrt(800/235) ≈ 13.3.
            double limitLow = 0.36 * diameter * Math.Sqrt(fub / highFy);
            double limitHigh = 0.36 * diameter * Math.Sqrt(fub / lowFy);
            // The range text appears only when the two limits differ by more than 0.05, so a named
            // plate grade prints a single value.
            string limitText = "0.36 d sqrt(fub/fy) = " + DesignRules.F(DesignRules.Round(limitLow, 1))
                + (limitHigh - limitLow > 0.05 ? " to " + DesignRules.F(DesignRules.Round(limitHigh, 1)) : string.Empty)
                + GradeNote(plateGradeNote, boltGradeNote);
            // An extension over 20 on either side makes the plate extended, but it is only judged
            // as extended when a bolt row is found in that extension or could fit there.
            if (Math.Max(t.Value, u.Value) > 20)
            {
                var (rowsRead, rowOutside) = RowOutside(bolts, t.Value, u.Value, length, depth);
                bool room = Math.Max(t.Value, u.Value) >= ExtensionRoomDiameters * diameter;
                string relation = plate.Relation != null && plate.Relation.Length > 0 ? " (" + plate.Relation + ")" : string.Empty;
                // Rows were located and none lies past a flange, so the plate is judged as a flush
                // plate.
                if (rowsRead && !rowOutside)
                    return FlushPlate(described + relation + ", no bolt row in the extension", thickness, diameter, count, limitLow, limitHigh, limitText);
                // With rows unlocated, an extension shorter than ExtensionRoomDiameters times d is
                // taken as too short to hold a row, so no judgement is made.
                if (!rowsRead && !room)
                    return (FixityUnknown, "extended " + described + relation
                        + ": the bolt rows were not read and " + DesignRules.F(Math.Max(t.Value, u.Value))
                        + " is little room for a row outside the flange (under "
                        + DesignRules.F(ExtensionRoomDiameters) + " d)");
                string rowsKnown = rowsRead ? string.Empty : ", bolt rows not read (the extension has room for one)";
                // Fewer than four bolts in total leaves an extended plate undecided, however thick
                // it is.
                if (count < 4)
                    return (FixityUnknown, "extended " + described + relation + rowsKnown + ": only "
                        + count.ToString(CultureInfo.InvariantCulture) + " bolt(s)");
                // Moment needs the plate to be thicker than the highest limit, so it holds
                // whichever grade in the range applies.
                if (thickness > limitHigh)
                    return (FixityMoment, "extended " + described + relation + rowsKnown);
                if (thickness <= limitLow)
                    return (FixitySemiRigid, "extended " + described + relation + rowsKnown
                        + ": thin for its bolts (t <= " + limitText
                        + "), the plate bends first: semi-rigid at most");
                return (FixityUnknown, "extended " + described + relation + rowsKnown
                    + ": thin or not for its bolts depends on the plate grade (t against " + limitText + ")");
            }
            // A negative extension means the plate ends inside the beam depth; the 5 allows for
            // small offsets before it is called part-depth.
            if (Math.Min(t.Value, u.Value) < -5) // the plate stops short of a flange: a part-depth plate
                return ("pinned", "partial-depth " + described + " (short of a flange): a simple joint");
            return FlushPlate("flush " + described, thickness, diameter, count, limitLow, limitHigh, limitText);
        }

        /// <summary>The judgement for a plate within the flange line (EN 1993-1-8 6.4.2(2), 5.2.2).</summary>
        private static (string Fixity, string Reason) FlushPlate(string described, double t, double d,
            int bolts, double limitLow, double limitHigh, string limitText)
        {
            // Flexible against even the lowest limit makes a simple joint; stiff needs both t ≥
            // StiffPlateDiameters·d and at least six bolts.
            if (t <= limitLow)
                return ("pinned", described + ": flexible for its bolts (t <= " + limitText
                    + ", EN 1993-1-8 6.4.2(2)): a simple joint");
            if (t >= StiffPlateDiameters * d && bolts >= 6)
                return (FixitySemiRigid, described + ": stiff for its bolts (t >= " + DesignRules.F(StiffPlateDiameters)
                    + " d): semi-rigid at most");
            // Between the two limits the grade decides flexibility; above the upper limit the
            // plate is not flexible, yet it is still not stiff enough.
            string side = t <= limitHigh ? "flexible or not depending on the plate grade" : "neither flexible";
            return (FixityUnknown, described + ": " + side + " (t <= " + limitText + ") nor stiff (t >= "
                + DesignRules.F(StiffPlateDiameters) + " d with " + 6.ToString(CultureInfo.InvariantCulture)
                + " bolts or more); its stiffness decides (EN 1993-1-8 5.2.2), not calculated");
        }

        /// <summary>
        /// Whether the bolt rows could be placed against the plate's extensions, and whether a row
        /// sits in an extension. Bolt positions are used where known, otherwise the rows measured
        /// from the top of the plate.
        /// </summary>
        private static (bool Read, bool Outside) RowOutside(
            List<RecipeBolt> bolts, double above, double below, double? height, double depth)
        {
            // When the lower extension is 20 or less, or the web depth is known, the rows count as
            // read even if none is found outside.
            bool noTopRuns = below <= 20 || depth > 0;
            var placed = bolts.SelectMany(b => b.Places ?? new List<RecipeBoltPlace>())
                .SelectMany(p => p.Positions).Where(p => p.Length >= 2).Select(p => p[1]).ToList();
            if (placed.Count > 0)
            {
                bool a = above > 20 && placed.Any(u => u > 5);
                bool b2 = below > 20 && depth > 0 && placed.Any(u => u < -depth - 5);
                return (a || b2 || noTopRuns, a || b2);
            }
            // Without positions, rows measured from the top are used: with above 80 a row at 40 is
            // in the upper part (40 < 75), and with height 500 and below 80 a row past 425 is in
            // the lower part.
            var rows = bolts.SelectMany(b => b.RowsFromTop ?? new List<double>()).ToList();
            // No positions and no rows means nothing could be placed, which reports not read and
            // not outside.
            if (rows.Count == 0) return (false, false);
            bool first = above > 20 && rows.Any(r => r < above - 5);
            bool last = below > 20 && height.HasValue && rows.Any(r => r > height.Value - below + 5);
            return (first || last || below <= 20 || height.HasValue, first || last);
        }

        /// <summary>
        /// The yield range of the plate grade (EN 10025-2), read from its material name and
        /// reduced for thicker plates; S235 to S355 when no grade is named.
        /// </summary>
        internal static (double Low, double High, string Note) PlateGrade(string material, double t)
        {
            // Thicker plates lose yield strength: 0 up to 16, 10 up to 40 and 20 beyond, so a
            // named S355 plate of 20 gives 345.
            int reduce = t <= 16 ? 0 : t <= 40 ? 10 : 20;
            if (material != null)
            {
                var match = SteelGrade.Match(material);
                // A parsed number outside 185 to 960 is ignored as a grade and the assumed range
                // is used instead.
                if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out double grade) && grade >= 185 && grade <= 960)
                    return (grade - reduce, grade - reduce, null);
            }
            // An unread grade gives a range and not a value; a plate of 20 without a grade gives
            // 225 to 345.
            return (235 - reduce, 355 - reduce, "plate grade not read: S235 to S355");
        }

        /// <summary>
        /// The ultimate strength of the bolt class from the bolt standard's own name ("8.8"), 8.8 when not named.
        /// </summary>
        internal static (double Fub, string Note) BoltGrade(string standard)
        {
            if (standard != null)
            {
                var match = BoltClass.Match(standard);
                // The captured whole number is taken as hundreds of MPa, so 8 gives 800 and 10
                // gives 1000; values outside 4 to 12 fall back to 800.
                if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int nine) && nine >= 4 && nine <= 12)
                    return ((double)nine * 100, null);
            }
            return (800, "bolt class not named: 8.8 assumed");
        }

        /// <summary>
        /// Either note or both may be null; with both null the limit text gets no suffix.
        /// </summary>
        private static string GradeNote(string plate, string bolt)
        {
            var notes = new[] { plate, bolt }.Where(n => n != null).ToList();
            return notes.Count > 0 ? "; " + string.Join(", ", notes) : string.Empty;
        }

        /// <summary>
        /// Three items give "a, b and c", one gives just that item, and none gives an empty string.
        /// </summary>
        private static string JoinAnd(List<string> items) => items.Count > 1
            ? string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1]
            : string.Join(string.Empty, items);

        /// <summary>
        /// Applies the end conditions of the analysis model to the graph: supported column ends
        /// set the column base fixity, released beam ends set the joint fixity, keeping the
        /// details' own reading where it differs.
        /// </summary>
        private static void ApplyAnalysisEnds(StructureGraph graph, AnalysisEnds ends)
        {
            // The summary note is added only when the model has parts, so an empty or missing
            // model leaves the graph as it was.
            if (ends == null || ends.Parts.Count == 0) return;
            string source = "analysis model '" + ends.ModelName + "'";
            int changed = 0, bases = 0;
            foreach (var edge in graph.Edges)
            {
                // Column bases use only supported ends, while beam joints below use only released
                // ends; a supported beam end is skipped.
                if (edge.Target == 0 && edge.Type == "column base")
                {
                    var end = EndOf(ends, edge.PrimaryId, edge.PrimaryEnd);
                    if (end == null || !end.Supported) continue;
                    var base_ = ClassifyAnalysisEnd(end);
                    // A base without measured plate details gets a new record. Moment maps to
                    // fixed, pinned stays pinned, and semi-rigid or unknown becomes undetermined.
                    if (base_ == null) continue;
                    (edge.Base ?? (edge.Base = new BaseFixityInfo { Summary = "no base plate measured" }))
                        .Fixity = base_.Value.Fixity == FixityMoment ? BaseFixed
                            : base_.Value.Fixity == "pinned" ? "pinned" : BaseUndetermined;
                    // The analysis reason leads, and any earlier detail reason is appended to it
                    // rather than replaced.
                    edge.Base.Reason = source + ": " + base_.Value.Reason
                        + (edge.Base.Reason.Length > 0 ? "; the details: " + edge.Base.Reason : string.Empty);
                    edge.Base.Source = source;
                    bases++;
                    continue;
                }
                // Only edges that already carry a fixity and a secondary part are considered, so
                // unjudged joints gain nothing from the model.
                if (edge.Fixity == null || edge.SecondaryId == null) continue;
                var beam = EndOf(ends, edge.SecondaryId.Value, edge.SecondaryEnd);
                if (beam == null || beam.Supported) continue;
                var classified = ClassifyAnalysisEnd(beam);
                if (classified == null) continue;
                // the details' own reading is kept where the analysis model disagrees
                if (classified.Value.Fixity != edge.Fixity)
                {
                    edge.DetailFixity = edge.Fixity;
                    edge.DetailFixityReason = edge.FixityReason;
                }
                edge.Fixity = classified.Value.Fixity;
                edge.FixityReason = source + ": " + classified.Value.Reason;
                edge.FixitySource = source;
                // FixityFrom is cleared because the fixity now comes from the model, and
                // MomentLike follows the new fixity.
                edge.FixityFrom = null;
                edge.MomentLike = edge.Fixity == FixityMoment;
                changed++;
            }
            graph.Notes.Add("Fixity from " + source + "'s end conditions: " + changed.ToString(CultureInfo.InvariantCulture)
                + " joint(s) and " + bases.ToString(CultureInfo.InvariantCulture) + " column base(s); the details judge the rest (learn.analysisReleases).");
        }

        private static AnalysisEndCondition EndOf(AnalysisEnds ends, int partId, string end)
        {
            if (!ends.Parts.TryGetValue(partId, out var part)) return null;
            // Any end name other than start or end yields null, so such edges are skipped.
            return end == "start" ? part.Start : end == "end" ? part.End : null;
        }

        /// <summary>
        /// Reads one end condition's two bending degrees of freedom (the fifth and sixth) as a
        /// fixity: both fixed is moment, both free pinned, a spring or partial release semi-rigid.
        /// </summary>
        internal static (string Fixity, string Reason)? ClassifyAnalysisEnd(AnalysisEndCondition c)
        {
            // Anything other than six degrees of freedom cannot be classified, and the caller then
            // leaves the edge unchanged.
            if (c.Dof.Length != 6) return null;
            string a = c.Dof[4], b = c.Dof[5];
            // The same value reads as restrained or free on a support and as fixed or released on
            // a member end.
            string held = c.Supported ? "restrained" : BaseFixed, loose = c.Supported ? "free" : "released";
            string Word(string dof) => dof == BaseFixed ? held : dof == "free" ? loose : dof;
            string desc = "Ry " + Word(a) + ", Rz " + Word(b) + (c.Supported ? " (support)" : string.Empty);
            if (a == BaseFixed && b == BaseFixed) return (FixityMoment, desc);
            if (a == "free" && b == "free") return ("pinned", desc);
            // A spring or partial release on either bending axis makes the joint semi-rigid, and
            // the spring values are shown only when all six are given.
            if (a == "spring" || a == "partial" || b == "spring" || b == "partial")
                return (FixitySemiRigid, desc + (c.Springs != null && c.Springs.Length == 6
                    ? " (springs " + DesignRules.F(c.Springs[4]) + ", " + DesignRules.F(c.Springs[5]) + ")" : string.Empty));
            // A mix such as one axis fixed and the other free stays unknown, because the axes are
            // not matched to the frame plane.
            return (FixityUnknown, desc + ": one bending axis fixed and the other not; which is the frame's plane was not checked");
        }
    }
}
