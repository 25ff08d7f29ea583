/*
 * Judges whether a column base joint acts as a fixed or pinned support from the modelled plate,
 * anchors and stiffeners. NewBaseContext first gathers the scan's members, details and bolt
 * positions, the bolt groups per part, the welded part pairs and the usable anchor rods into one
 * BaseContext. JudgeBase then reads that context for a single base-shaped edge. It finds the base
 * plate, places the anchors and counts the stiffeners, and writes the verdict, its measures and
 * any missing evidence into the edge's Base. IsFixedBase is the read side of that verdict, and the
 * constants hold the thresholds and labels the judging compares against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public static partial class StructureGraphBuilder
    {
        /// <summary>
        /// The base verdict when plate, anchors and stiffeners all point to fixity.
        /// Base consumers ask <see cref="IsFixedBase"/>.
        /// </summary>
        public const string BaseProbablyFixed = "probably fixed";

        /// <summary>
        /// Verdict JudgeBase gives when anchor places were read but fewer than two lie outside the
        /// section, or they do not sit on opposite sides.
        /// </summary>
        public const string BasePinned = "pinned";

        /// <summary>
        /// Verdict when neither the fixed nor the pinned test passes; the reasons then go into
        /// Missing.
        /// </summary>
        public const string BaseUndetermined = "undetermined";

        /// <summary>
        /// Not assigned by JudgeBase, but IsFixedBase still counts it as a fixed base.
        /// </summary>
        public const string BaseFixed = "fixed";

        /// <summary>Grace where plate edges ride past the flanges: 5 cm.</summary>
        public const double BaseOverhangMm = 50.0;

        /// <summary>
        /// Least anchor count, and least count outside the section, for a probably fixed base.
        /// </summary>
        public const int BaseMinAnchors = 4;

        /// <summary>
        /// Least stiffener count for a probably fixed base.
        /// </summary>
        public const int BaseMinStiffeners = 2;

        internal const double CantileverMaxRatio = 0.5;

        private const double SupportMerge = 300.0;

        public const string FixityMoment = "moment";

        public const string FixitySemiRigid = "semi-rigid";

        public const string FixityPinned = "pinned";

        public const string FixityUnknown = "unknown";

        public const string NotAnalysedReason = "not analysed (outside the learn caps): no detail read";

        public const string UnmeasuredEndPlateReason = "end plate component, plate not measured: extended with a bolt row outside the flange would resist moment, flush usually not";

        public const double ExtensionRoomDiameters = 2.5;

        public const double StiffPlateDiameters = 0.8;

        public const int StiffPlateMinBolts = 6;

        public const int MomentPlateMinBolts = 4;

        /// <summary>
        /// Used by JudgeBase as the least absolute vertical component of a plate normal for the
        /// plate to count as lying flat.
        /// </summary>
        public const double InferAgreement = 0.9;

        /// <summary>
        /// JudgeBase uses this as a millimetre tolerance: how far below the plate top a stiffener
        /// may start, and how far its outline may stand from the section.
        /// </summary>
        public const double RafterMaxSlope = 30.0;

        public const string NotStructureJointsNote = "Joints not counted by the structure read";

        public const double MemberLevelSnap = 5.0;

        private const double RiseMinMm = 100.0;

        public const double PlanDiagonalMinDegrees = 10.0;

        /// <summary>How far above or below the base plate an anchor rod may end and still count as passing through it.</summary>
        public const double HangerPlaneMm = 150.0;

        public const double GroundBeamMaxAboveBase = 1000.0;

        public const double FlyBraceMaxLength = 2500.0;

        public const double CraneGirderMinDepth = 600.0;

        public const double CrossingAwayFromEnds = 300.0;

        internal const double StraightRadius = 10000000.0;

        internal const double StraightExcessTolerance = 1.0;

        internal const double NodeRadius = 1000.0;

        internal const double JoinerReach = 500.0;

        internal const double ContactTolerance = 50.0;

        internal const double OverhangMax = 1000.0;

        private const double IndexCell = 2000.0;

        /// <summary>
        /// Slack in millimetres around the base plate's plan box when testing whether a rod top
        /// lies over the plate.
        /// </summary>
        internal const double TouchTolerance = 10.0;

        private const double GapMaxSlope = 60.0;

        private const double EndAxisCos = 0.5;

        private const double PlanBoxSlack = 100.0;

        /// <summary>
        /// How far a flat plate's centre may be above or below the foot point and still be taken as
        /// the base plate.
        /// </summary>
        public const double TopLevelBand = 300.0;

        public const double ShallowerShare = 0.5;

        public static bool IsFixedBase(BaseFixityInfo b)
        {
            // A null info gives a null fixity, so the answer is then false.
            string fixity = b?.Fixity;
            return fixity == BaseProbablyFixed || fixity == BaseFixed;
        }

        private static BaseContext NewBaseContext(LearnInput input, JointScan scan,
                                                  Dictionary<int, LearnPart> parts,
                                                  IEnumerable<int> rodIds, Links links)
        {
            // Parts and Links are shared by reference; the dictionaries and lists below are filled
            // from the scan and the input.
            BaseContext c = new BaseContext { Parts = parts, Links = links };
            foreach (ScanMember m in scan.Members)
            {
                // A repeated member id overwrites, so the last one wins, while details and bolts
                // below keep the first entry.
                c.Members[m.Id] = m;
            }
            foreach (ScanDetail d in scan.Details)
            {
                if (!c.Details.ContainsKey(d.Id))
                {
                    c.Details[d.Id] = d;
                }
            }
            foreach (ScanBolt sb in scan.Bolts)
            {
                if (!c.ScanBolts.ContainsKey(sb.Id))
                {
                    c.ScanBolts[sb.Id] = sb;
                }
            }
            // Hole-only bolt groups are not anchors and are skipped; Distinct stops one group from
            // being listed twice for the same part.
            foreach (LearnBolt lb in input.Bolts.Where(b => !b.HolesOnly))
            {
                foreach (int p in lb.PartIds.Distinct())
                {
                    List<LearnBolt> mine;
                    if (!c.BoltsOfPart.TryGetValue(p, out mine))
                    {
                        c.BoltsOfPart[p] = mine = new List<LearnBolt>();
                    }
                    mine.Add(lb);
                }
            }
            foreach (LearnWeld w in input.Welds)
            {
                // Welds lacking either id are ignored; each pair is stored as (smaller, larger) so
                // a lookup finds it whichever side was main.
                if (w.MainId.HasValue && w.SecondaryId.HasValue)
                {
                    int a = w.MainId.Value, b = w.SecondaryId.Value;
                    c.WeldPairs.Add((Math.Min(a, b), Math.Max(a, b)));
                }
            }
            foreach (int id in rodIds)
            {
                LearnPart r;
                // Rods are kept only when both ends are full 3D points, because JudgeBase reads
                // their plan position and both heights.
                if (parts.TryGetValue(id, out r) && r.Start != null && r.Start.Length == 3 &&
                    r.End != null && r.End.Length == 3)
                {
                    c.Rods.Add(r);
                }
            }
            return c;
        }

        /// <summary>Judge one base-shaped joint: plate, anchors and stiffeners into its base verdict.</summary>
        private static void JudgeBase(StructureEdge e, BaseContext c)
        {
            LearnPart plate;
            // Returning early leaves e.Base untouched, so callers see no verdict for this edge.
            if (!c.Parts.TryGetValue(e.PrimaryId, out plate))
            {
                return;
            }
            ScanMember sm;
            c.Members.TryGetValue(e.PrimaryId, out sm);
            // Scanned section sizes win when positive; otherwise the part's own sizes are used,
            // and a missing size becomes 0, which stops the judging.
            double depth = sm != null && sm.Height > 0 ? sm.Height : plate.Height ?? 0.0;
            double width = sm != null && sm.Width > 0 ? sm.Width : plate.Width ?? 0.0;
            if (depth <= 0.0 || width <= 0.0 || e.Point.Length < 3)
            {
                return;
            }
            // The member's up vector is flattened to plan and normalised to give the section's
            // depth direction. If it is nearly vertical (plan length under 0.2), the Y axis is
            // used instead; for example up (0,0,1) gives ux 0, uy 1.
            double[] up = sm?.Up ?? new[] { 0.0, 1.0, 0.0 };
            double len = Math.Sqrt(up[0] * up[0] + up[1] * up[1]);
            double ux, uy;
            if (len >= 0.2)
            {
                ux = up[0] / len;
                uy = up[1] / len;
            }
            else
            {
                ux = 0.0;
                uy = 1.0;
            }
            // The across axis is the depth axis turned a quarter turn in plan.
            double vx = -uy, vy = ux;
            double[] foot = e.Point;

            (double, double) Project(double x, double y)
            {
                // Returns plan coordinates relative to the foot: Item1 along the depth axis, Item2
                // along the width axis.
                return ((x - foot[0]) * ux + (y - foot[1]) * uy,
                        (x - foot[0]) * vx + (y - foot[1]) * vy);
            }

            bool OnPlan((double, double) p)
            {
                // True when the point lies outside the section rectangle; for a 300 x 200 section,
                // (160, 0) is outside and (140, 90) is inside.
                return Math.Abs(p.Item1) > depth / 2.0 || Math.Abs(p.Item2) > width / 2.0;
            }

            double SectionGap(double[] p)
            {
                var q = Project(p[0], p[1]);
                // Plan distance from a point to the section rectangle, zero inside; for a 300 x
                // 200 section, (200, 130) gives dx 50, dy 30 and a gap of about 58.3.
                double dx = Math.Max(0.0, Math.Abs(q.Item1) - depth / 2.0);
                double dy = Math.Max(0.0, Math.Abs(q.Item2) - width / 2.0);
                return Math.Sqrt(dx * dx + dy * dy);
            }

            // The largest flat plate near the foot that covers the column's point.
            ScanDetail bestPlate = null;
            double bestX0 = 0.0, bestX1 = 0.0, bestY0 = 0.0, bestY1 = 0.0;
            foreach (int did in e.DetailIds)
            {
                ScanDetail d;
                // Only near-horizontal plates with at least three outline points, near the foot's
                // height, are candidates.
                if (!c.Details.TryGetValue(did, out d) || d.Kind != "plate" || d.Outline.Count < 3 ||
                    d.Normal == null || d.Normal.Length != 3 ||
                    Math.Abs(d.Normal[2]) < InferAgreement ||
                    Math.Abs(d.Centre[2] - foot[2]) > TopLevelBand)
                {
                    continue;
                }
                var prt = d.Outline.Select(p => Project(p[0], p[1])).ToList();
                double x0 = prt.Min(p => p.Item1), x1 = prt.Max(p => p.Item1);
                double y0 = prt.Min(p => p.Item2), y1 = prt.Max(p => p.Item2);
                // The plate's plan box must contain the foot point, the origin of the projected
                // frame.
                if (x0 > 0.0 || x1 < 0.0 || y0 > 0.0 || y1 < 0.0)
                {
                    continue;
                }
                // The box with the largest area wins; on equal areas the earlier detail stays.
                if (bestPlate == null ||
                    (x1 - x0) * (y1 - y0) > (bestX1 - bestX0) * (bestY1 - bestY0))
                {
                    bestPlate = d;
                    bestX0 = x0;
                    bestX1 = x1;
                    bestY0 = y0;
                    bestY1 = y1;
                }
            }
            if (bestPlate == null)
            {
                return;
            }
            double alongLen = bestX1 - bestX0, acrLen = bestY1 - bestY0;
            double topZ = bestPlate.Centre[2];
            // The plate must reach the margin beyond the section on all four sides; for a 300 deep
            // section that needs x0 at most -200 and x1 at least 200.
            bool larger = bestX0 <= -depth / 2.0 - BaseOverhangMm && bestX1 >= depth / 2.0 + BaseOverhangMm &&
                          bestY0 <= -width / 2.0 - BaseOverhangMm && bestY1 >= width / 2.0 + BaseOverhangMm;

            // Anchors: the plate's modelled bolts, or rods crossing the plate's level inside its outline.
            var bolts = c.BoltsOfPart.TryGetValue(bestPlate.Id, out var mine) ? mine : new List<LearnBolt>();
            int modelledBolts = bolts.Sum(b => b.Bolts);
            var anchorPts = new List<(double, double)>();
            // If any bolt group lacks enough scanned positions, every bolt position is distrusted
            // and left out below.
            bool boltsAll = bolts.Count > 0;
            foreach (LearnBolt lb in bolts)
            {
                ScanBolt sb;
                if (c.ScanBolts.TryGetValue(lb.Id, out sb) && sb.Positions.Count >= lb.Bolts)
                {
                    anchorPts.AddRange(sb.Positions.Select(p => Project(p[0], p[1])));
                }
                else
                {
                    boltsAll = false;
                }
            }
            var rodPts = new List<(double, double)>();
            var rodLabels = new List<string>();
            foreach (LearnPart r in c.Rods)
            {
                double[] top, bot;
                if (r.Start[2] <= r.End[2])
                {
                    top = r.End;
                    bot = r.Start;
                }
                else
                {
                    top = r.Start;
                    bot = r.End;
                }
                // The rod must reach into the band of HangerPlaneMm around the plate centre; its
                // top end gives its plan position.
                if (bot[2] > topZ + HangerPlaneMm || top[2] < topZ - HangerPlaneMm)
                {
                    continue;
                }
                var on = Project(top[0], top[1]);
                if (on.Item1 < bestX0 - TouchTolerance || on.Item1 > bestX1 + TouchTolerance ||
                    on.Item2 < bestY0 - TouchTolerance || on.Item2 > bestY1 + TouchTolerance)
                {
                    continue;
                }
                rodPts.Add(on);
                rodLabels.Add(r.Profile.Trim());
            }
            // The anchor count is the larger of modelled bolts and found rods. Rods are placed
            // when they are at least as many; otherwise bolt positions are used only if all were
            // read.
            int standing = Math.Max(modelledBolts, rodPts.Count);
            var arr = rodPts.Count >= modelledBolts ? rodPts
                : (boltsAll ? anchorPts : new List<(double, double)>());
            int? outside = null;
            bool both = false;
            // Places are judged only when enough were read; with 6 anchors standing, 4 places
            // suffice, but 3 leave outside null.
            if (arr.Count > 0 && arr.Count >= Math.Min(standing, BaseMinAnchors))
            {
                var set = arr.Where(OnPlan).ToList();
                outside = set.Count;
                // The anchors outside the section must lie on opposite sides along at least one of
                // the two axes.
                both = set.Any(p => p.Item2 > 0) && set.Any(p => p.Item2 < 0) ||
                       set.Any(p => p.Item1 > 0) && set.Any(p => p.Item1 < 0);
            }
            // Bolts name the anchors when they are at least as many as rods: the size carrying
            // most bolts gets an M prefix. Otherwise the most frequent rod profile is used, the
            // first seen winning ties.
            string anchorLabel = modelledBolts >= rodPts.Count && bolts.Count > 0
                ? "M" + DesignRules.F(bolts.GroupBy(b => b.Size)
                                           .OrderByDescending(g => g.Sum(b => b.Bolts)).First().Key)
                : (rodLabels.Count > 0
                    ? rodLabels.GroupBy(p => p, StringComparer.Ordinal).OrderByDescending(g => g.Count()).First().Key +
                      " anchor rods"
                    : string.Empty);

            // Stiffeners: upright plates standing on the base plate next to the section.
            double rafterTopZ = topZ + (bestPlate.Thickness ?? 0.0) / 2.0;
            bool hasWeldPairs = c.WeldPairs.Count > 0;
            int stiff = 0;
            foreach (int id in e.DetailIds)
            {
                ScanDetail d;
                // Stiffener candidates are upright plates or flats other than the base plate, with
                // a normal whose vertical component is at most 0.5.
                if (id == bestPlate.Id || !c.Details.TryGetValue(id, out d) ||
                    d.Kind != "plate" && d.Kind != "flat" ||
                    d.Outline.Count < 3 || d.Normal == null || d.Normal.Length != 3 ||
                    Math.Abs(d.Normal[2]) > 0.5)
                {
                    continue;
                }
                double lowerZ = d.Outline.Min(p => p[2]);
                // The lower edge must sit from RafterMaxSlope below to 80 mm above the plate top.
                if (lowerZ < rafterTopZ - RafterMaxSlope || lowerZ > rafterTopZ + 80.0)
                {
                    continue;
                }
                double steep = d.Outline.Min(p => SectionGap(p));
                if (steep > RafterMaxSlope)
                {
                    continue;
                }
                // When the model has any welds, a candidate counts only if it is welded to the
                // column or the base plate, or shares the column's assembly. With no weld data at
                // all, every candidate counts.
                bool atSeam = c.WeldPairs.Contains((Math.Min(id, plate.Id), Math.Max(id, plate.Id))) ||
                              c.WeldPairs.Contains((Math.Min(id, bestPlate.Id), Math.Max(id, bestPlate.Id))) ||
                              c.Links.SameAssembly(id, plate.Id);
                if (!hasWeldPairs || atSeam)
                {
                    stiff++;
                }
            }
            // A recipe listing more base plate stiffeners than were found raises the count to the
            // recipe's figure.
            int br = e.RecipeObject?.Details.Where(d => d.Role == "base plate stiffener").Sum(d => d.Count) ?? 0;
            if (br > stiff)
            {
                stiff = br;
            }
            // A null outside count compares false, so unread places never give a probably fixed
            // base.
            bool groupBase = larger && standing >= BaseMinAnchors
                && outside >= BaseMinAnchors && both && stiff >= BaseMinStiffeners;
            // Pinned is tested only after fixed; a base passing both tests is reported as probably
            // fixed.
            bool hangerBase = outside.HasValue && (outside.Value < 2 || !both);
            var recipe = e.RecipeObject?.Details.FirstOrDefault(d => d.Role == "base plate");
            // The recipe's plate size wins; otherwise the measured sides are rounded to 5 mm, so
            // 412 becomes 410.
            string label = "base plate " + (recipe?.Size ?? DesignRules.F(Math.Round(alongLen / 5) * 5)
                + " x " + DesignRules.F(Math.Round(acrLen / 5) * 5))
                + (bestPlate.Thickness.HasValue ? " x " + DesignRules.F(bestPlate.Thickness.Value) : "");
            string anchorWord = standing > 0
                ? standing + (anchorLabel.Length > 0 ? " " + anchorLabel : " anchors")
                : "no anchors read";
            var missing = new List<string>();
            // Missing reasons are written only for an undetermined base; the literal 4 and 2 match
            // BaseMinAnchors and BaseMinStiffeners.
            if (!groupBase && !hangerBase)
            {
                if (standing == 0)
                {
                    missing.Add("no anchors modelled");
                }
                else if (outside == null)
                {
                    missing.Add("the anchors' places were not read");
                }
                else
                {
                    if (!larger)
                    {
                        missing.Add("the plate is not clearly larger than the section");
                    }
                    if (outside < 4)
                    {
                        missing.Add("only " + outside + " anchors outside the section (a lever arm about one axis at most)");
                    }
                    if (stiff < 2)
                    {
                        missing.Add("no stiffeners (an unstiffened thick plate can still be a moment base)");
                    }
                }
            }

            // Reason restates the measured plate, section, anchors and stiffeners, and Summary
            // gives a short label.
            e.Base = new BaseFixityInfo
            {
                Fixity = groupBase ? BaseProbablyFixed : (hangerBase ? BasePinned : BaseUndetermined),
                Missing = missing.Count == 0 ? null : String.Join("; ", missing),
                PlateAlong = Math.Round(alongLen),
                PlateAcross = Math.Round(acrLen),
                PlateThickness = bestPlate.Thickness,
                Anchors = standing,
                AnchorLabel = anchorLabel,
                AnchorsOutside = outside,
                Stiffeners = stiff,
                Reason = "plate " + DesignRules.F(Math.Round(alongLen / 5) * 5) + " x " + DesignRules.F(Math.Round(acrLen / 5) * 5)
                    + " on a " + DesignRules.F(depth) + " x " + DesignRules.F(width) + " section"
                    + (larger ? string.Empty : " (not clearly larger)") + ", " + standing + " anchor(s)"
                    + (outside.HasValue ? " (" + outside.Value + " outside the section"
                        + (both || outside.Value == 0 ? string.Empty : ", not on both sides") + ")" : ", places not read")
                    + ", " + stiff + " stiffener(s)",
                Summary = label + ", " + anchorWord + (stiff > 0 ? ", stiffeners" : string.Empty),
            };
        }
    }
}
