using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// What the model does at an intersection between two members, when the firm welds
    /// and bolts those: the weld size and face, the end preparation, the plate thicknesses,
    /// the bolt layout, the anti-slip area.
    /// </summary>
    public sealed class JointRecipesSection
    {
        public int JointsFound { get; set; }
        public List<ValueCount> JointsByType { get; set; } = new List<ValueCount>();
        /// <summary>How many joints the detail details were taken from - <c>null</c> on the
        /// faster pass, which reads none and only counts them.</summary>
        public int? JointsChosen { get; set; }
        public int JointsAnalysed { get; set; }
        public int JointsCounted { get; set; }
        public int RecipeCount { get; set; }
        public List<JointRecipe> Recipes { get; set; } = new List<JointRecipe>();
        public double? MsPerJoint { get; set; }
        public double? ReadSeconds { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
        public List<JointGroup> Groups { get; set; }

        public static string CapSentence(JointRecipesSection joints, JointScan scan)
        {
            // Nothing is said when the joint caps are off; a cap of zero or less means every joint
            // was read, so there is nothing to qualify.
            if (joints == null || scan == null || scan.CapPerGroup <= 0) return string.Empty;
            // Placeholder {4} comes last in the argument list but sits right after "read in full";
            // it appears only when fewer joints were measured than were chosen.
            return string.Format(CultureInfo.InvariantCulture,
                " Joints: {0} of {1} read in full{4} (analysed at most {2} joints per group and {3} in all, "
                + "learn.jointsPerGroup and learn.jointsMax; the rest are counted).",
                joints.JointsAnalysed, joints.JointsFound, scan.CapPerGroup, scan.CapTotal,
                joints.JointsChosen != null && joints.JointsChosen != joints.JointsAnalysed
                    ? string.Format(CultureInfo.InvariantCulture,
                        ", {0} chosen, the time running out before the rest were measured",
                        joints.JointsChosen)
                    : string.Empty);
        }

        /// <summary>
        /// Two scans of one model summed — same recipes, same joints, recounted. The time
        /// per joint is recomputed from the totals, weighted by the joints each scan measured.
        /// </summary>
        public static JointRecipesSection Merge(JointRecipesSection a, JointRecipesSection b)
        {
            // A missing scan leaves the other untouched; two nulls give null.
            if (a == null || b == null) return a ?? b;
            JointRecipesSection r = new JointRecipesSection {
                JointsFound = a.JointsFound + b.JointsFound,
                JointsChosen = a.JointsChosen != null || b.JointsChosen != null
                    ? (a.JointsChosen ?? a.JointsAnalysed) + (b.JointsChosen ?? b.JointsAnalysed)
                    : (int?)null,
                JointsAnalysed = a.JointsAnalysed + b.JointsAnalysed,
                JointsCounted = a.JointsCounted + b.JointsCounted,
                JointsByType = MergeCounts(a.JointsByType, b.JointsByType),
                ReadSeconds = Sum(a.ReadSeconds, b.ReadSeconds),
                Notes = a.Notes.Concat(b.Notes).Distinct(StringComparer.Ordinal).Take(20).ToList()
            };
            // Weighted by the joints each scan measured, not by what each found. For example, 10
            // joints at 4 ms and 30 joints at 2 ms give (40 + 60) / 40 = 2.5 ms.
            int imeasured = a.JointsAnalysed + b.JointsAnalysed;
            // With no joints analysed in either scan the time per joint is null rather than a
            // division by zero.
            r.MsPerJoint = imeasured != 0
                ? DesignRules.Round(((a.MsPerJoint ?? 0.0) * a.JointsAnalysed
                    + (b.MsPerJoint ?? 0.0) * b.JointsAnalysed) / imeasured, 2)
                : (double?)null;

            Dictionary<string, JointRecipe> merged = new Dictionary<string, JointRecipe>(StringComparer.Ordinal);
            foreach (JointRecipe rec in a.Recipes.Concat(b.Recipes))
            {
                JointRecipe into;
                // The first recipe seen under a signature is copied, so adding the second scan's
                // counts never changes the section it came from.
                if (!merged.TryGetValue(rec.Signature, out into)) { merged[rec.Signature] = JointRecipe.Copy(rec); continue; }
                into.Count += rec.Count;
                into.GroupJoints += rec.GroupJoints;
                // Examples are kept in arrival order, a's before b's, and cut at five; they are
                // not deduplicated.
                into.Examples = into.Examples.Concat(rec.Examples).Take(5).ToList();
                // Variations are deduplicated and capped at eight, with the first-seen ones
                // winning.
                into.Variations = into.Variations.Concat(rec.Variations).Distinct(StringComparer.Ordinal).Take(8).ToList();
            }
            // Share is recomputed from the summed counts instead of averaging the two shares. For
            // example, 3 of 4 and 5 of 12 give 8 / 16 = 0.5. A recipe with no group joints gets 0.
            foreach (JointRecipe rec in merged.Values)
                rec.Share = rec.GroupJoints > 0 ? DesignRules.Round(rec.Count / (double)rec.GroupJoints, 2) : 0.0;
            // A scan may have reported more recipes than it listed, so the count never drops below
            // either scan's own figure, even when the list is cut to 150.
            r.RecipeCount = Math.Max(merged.Count, Math.Max(a.RecipeCount, b.RecipeCount));
            // Ordered by count, then by signature, so the top 150 are chosen the same way whatever
            // order the scans were merged in.
            r.Recipes = merged.Values.OrderByDescending(rec => rec.Count).ThenBy(rec => rec.Signature, StringComparer.Ordinal)
                .Take(150).ToList();
            r.Groups = JointGroup.Merge(a.Groups, b.Groups);
            return r;
        }

        /// <summary>
        /// Counts are summed per value with an ordinal, case-sensitive key, then ordered by count
        /// descending with ties broken by value. MemberPatterns relies on the first entry being the
        /// most common one.
        /// </summary>
        internal static List<ValueCount> MergeCounts(IEnumerable<ValueCount> a, IEnumerable<ValueCount> b)
        {
            return a.Concat(b).GroupBy(v => v.Value, StringComparer.Ordinal)
                .Select(g => new ValueCount { Value = g.Key, Count = g.Sum(v => v.Count) })
                .OrderByDescending(v => v.Count).ThenBy(v => v.Value, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The result is null only when both inputs are null; a single missing side counts as zero.
        /// </summary>
        private static double? Sum(double? a, double? b)
        {
            return a != null || b != null ? (double?)DesignRules.Round((a ?? 0.0) + (b ?? 0.0), 2) : null;
        }
    }

    /// <summary>One kind of joint. Everything that before cost a Get call per joint now
    /// sits here once.</summary>
    public sealed class JointRecipe
    {
        public string Signature { get; set; } = string.Empty;
        public string JointType { get; set; } = string.Empty;
        public string PrimaryRole { get; set; } = string.Empty;
        public string PrimaryProfile { get; set; } = string.Empty;
        public string SecondaryRole { get; set; } = string.Empty;
        public string SecondaryProfile { get; set; } = string.Empty;
        /// <summary>The assembly component the part sits in on both sides — "column", "wall post" — when it has one.</summary>
        public string Component { get; set; } = string.Empty;
        public int Count { get; set; }
        public int GroupJoints { get; set; }
        public double Share { get; set; }
        public string Description { get; set; } = string.Empty;
        /// <summary>Weld by weld, clip by clip, bolt group by bolt group, in detail order, each with the
        /// drawings the firm uses for it. Empty where the recipe came from the fast pass.</summary>
        public List<RecipeDetail> Details { get; set; } = new List<RecipeDetail>();
        public List<RecipeWeld> Welds { get; set; } = new List<RecipeWeld>();
        public List<RecipeBolt> Bolts { get; set; } = new List<RecipeBolt>();
        public List<RecipeExample> Examples { get; set; } = new List<RecipeExample>();
        public List<string> Variations { get; set; } = new List<string>();
        public RecipeJointFrame Frame { get; set; }

        /// <summary>
        /// A copy of a recipe — the same signature may come from two scans, or from the
        /// finer grain, and the first must not be mutated by the merge of the second.
        /// </summary>
        internal static JointRecipe Copy(JointRecipe r)
        {
            return new JointRecipe {
                Signature = r.Signature, JointType = r.JointType, PrimaryRole = r.PrimaryRole,
                PrimaryProfile = r.PrimaryProfile, SecondaryRole = r.SecondaryRole,
                SecondaryProfile = r.SecondaryProfile, Component = r.Component, Count = r.Count,
                GroupJoints = r.GroupJoints, Share = r.Share, Description = r.Description,
                Details = new List<RecipeDetail>(r.Details), Welds = new List<RecipeWeld>(r.Welds),
                Bolts = new List<RecipeBolt>(r.Bolts), Examples = new List<RecipeExample>(r.Examples),
                Variations = new List<string>(r.Variations), Frame = r.Frame
            };
        }
    }

    /// <summary>
    /// The intersection resolved against its two parts: where they cross, how they are
    /// turned, what they are off. The joint and the joint area of the two are kept in one
    /// system, so the relative geometry — the skew above all — survives; numbers are
    /// <c>null</c> where the parts could not be read.
    /// </summary>
    public sealed class RecipeJointFrame
    {
        public int Version { get; set; } = 1;
        public string Face { get; set; } = string.Empty;
        public double SkewDegrees { get; set; }
        /// <summary>"end" or "across" — the secondary end the joint sits at.</summary>
        public string SecondaryEnd { get; set; } = "end";
        /// <summary>The secondary's distance past the joint, mm.</summary>
        public double SecondaryEndOut { get; set; }
        /// <summary>"I", "U", "rect", "round" — reading cross-sections across, anything else.</summary>
        public string SecondaryShape { get; set; } = string.Empty;
        public double SecondaryHeight { get; set; }
        public double SecondaryWidth { get; set; }
        public double SecondaryFlange { get; set; }
        public double SecondaryWeb { get; set; }
        /// <summary>"I", "U" or "tube" for the frame the joint is held in.</summary>
        public string PrimaryShape { get; set; } = string.Empty;
        public double PrimaryHeight { get; set; }
        public double PrimaryWidth { get; set; }
        public double PrimaryFlange { get; set; }
        public double PrimaryWeb { get; set; }
        public double[] PrimaryCentre { get; set; }
        public string PrimaryAxis { get; set; } = string.Empty;
        public double[] SecondaryCentre { get; set; }
        public double[] SecondaryAxis { get; set; }
    }


    public sealed class RecipePart
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>"prism" for a solid, "curved" for anything with an arc in it.</summary>
        public string Kind { get; set; } = string.Empty;
        public double[] Min { get; set; } = new double[3];
        public double[] Max { get; set; } = new double[3];
        /// <summary>
        /// For a "straight" plate, and only then: the plate in the joint's own frame — the
        /// u axis along the part's edge toward the secondary, the v axis through the joint,
        /// in mm from the joint. The points reduced to
        /// shape, at most ninety-eight of them, the ends of long edges kept. v does not have
        /// to be the face normal: plates that slope across the seam keep the slope.
        /// </summary>
        public List<double[]> Outline { get; set; }
        /// <summary>
        /// For a curved member: the axis as it rides the arc — the chord, reversed where it
        /// begins at the far joint, from the secondary.
        /// </summary>
        public double[] From { get; set; }
        public double[] To { get; set; }
        public List<double[]> Path { get; set; }
        public string Profile { get; set; }
        public string Normal { get; set; }
    }

    public sealed class RecipeBoltPlace
    {
        /// <summary>"x", "y" or "z" for a row across a part, "grid" for a 2D array, "" for a hand-placed group.</summary>
        public string Axis { get; set; } = string.Empty;
        public List<double[]> Positions { get; set; } = new List<double[]>();
        /// <summary>
        /// One entry per drilled hole; index-aligned with <see cref="Positions"/> when possible.
        /// Empty means "every position is drilled solid" (no <c>AddBoltPosHole</c> records on this instance);
        /// a per-hole ITP code marks deliberate oversize / slot holes inside an otherwise solid group.
        /// </summary>
        public List<string> Through { get; set; } = new List<string>();
        /// <summary>Unit vector of the burn (width × length). Only for machined bolts.</summary>
        public double[] Direction { get; set; }
    }

    public sealed class RecipeDetail
    {
        /// <summary>"clip", "plate", "angle", "T".</summary>
        public string Role { get; set; } = string.Empty;
        public string On { get; set; } = string.Empty;
        public int Count { get; set; }
        public double? Thickness { get; set; }
        /// <summary>E.g. "150x130x10".</summary>
        public string Size { get; set; }
        /// <summary>The profile the plate was cut from — e.g. "UFLG_200-14x180-20" for a web doubler.</summary>
        public string Profile { get; set; }
        public string Material { get; set; }
        /// <summary>"twin-vertical", "single", "transposed-right", …</summary>
        public string Arrangement { get; set; }
        /// <summary>"6x14mm" — the recurring weld, or the angle's leg length.</summary>
        public string Fixing { get; set; }
        /// <summary>One line the most recurring weld between the two, nothing for a clip.</summary>
        public string Relation { get; set; }
        public string RelationKey { get; set; }
        /// <summary>The geometry number by number — a plate's extent, an angle's legs and its position along the
        /// joint, a clip's offset from both members' axes. Reviewed against these two; <c>null</c> where nothing
        /// was learned.</summary>
        public Dictionary<string, double> Numbers { get; set; }
        /// <summary>"arc" / "t" for curved clips (MakeCurvedClip2's two modes); empty when nothing said either.</summary>
        public string Clips { get; set; }
        /// <summary>How a flat double plate's attribute thickness compares with the one in its name — the
        /// attribute counted where nothing weighs the plate. Set only where the two differ.</summary>
        public string ThicknessRatio { get; set; }
        /// <summary>Every face of a detail built as separate parts — an L's two legs, a shear tab's sides, each
        /// one's rectangle in the joint's own frame the way a plate's lies — and a curved plate's two edges and
        /// the spine between them, each edge in its own frame the way a plate reads. Only where it adds something
        /// a single plate does not already say.</summary>
        public List<RecipePart> Parts { get; set; }
    }

    public sealed class RecipeWeld
    {
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public double Size { get; set; }
        public bool BothSides { get; set; }
        public bool Shop { get; set; }
        public int Count { get; set; }
        public string LengthClass { get; set; } = "unknown";
        public List<List<string>> Between { get; set; }
    }

    public sealed class RecipeBolt
    {
        public string Parts { get; set; } = string.Empty;
        public string Standard { get; set; } = string.Empty;
        public double Size { get; set; }
        public int Bolts { get; set; }
        public int Groups { get; set; } = 1;
        public int Rows { get; set; }
        public int Columns { get; set; }
        public List<double> RowsFromTop { get; set; }
        public List<double> Pitch { get; set; } = new List<double>();
        public List<double> Gauge { get; set; } = new List<double>();
        public double? FirstLineFromFace { get; set; }
        /// <summary>The edge distance of the rows' ends — the smallest from either end of the vertical layout
        /// and of each line, the number an engineering clause is checked against.</summary>
        public double? EdgeMin { get; set; }
        public bool Site { get; set; }
        public string HoleType { get; set; } = string.Empty;
        public bool HolesOnly { get; set; }
        public double? Tolerance { get; set; }
        public List<RecipeBoltPlace> Places { get; set; }
        /// <summary>
        /// For a bolt group bolted straight through a gusset, and then only: whether the nuts sit on this side
        /// of the plate (<c>true</c>) or the far one (<c>false</c>). <c>null</c> where the group has no gusset,
        /// or no straight path to measure along.
        /// </summary>
        public bool? Direct { get; set; }
        /// <summary>The middle of the path between the gusset's two faces, along it, mm. <c>null</c> where the
        /// group has no gusset.</summary>
        public double? EndDistance { get; set; }
    }

    public sealed class RecipeExample
    {
        public int PrimaryId { get; set; }
        public int? SecondaryId { get; set; }
        public int? ComponentId { get; set; }
        public string Level { get; set; }
        /// <summary>The details the joint defines, in the detail order the parts took — for an examiner to
        /// recompute each from the other, rather than quote back the figures that were read off it.</summary>
        public List<int> DetailIds { get; set; } = new List<int>();
    }
}
