using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Finds the storeys of a building, from tekla.get_structure's members and the grid levels.
    ///
    /// A storey is a group of flat members at one height that forms a deck: several
    /// parallel lines covering enough of the plan the columns describe. Flat groups lying
    /// on the roof's slope or in its band are the roof; the others are landings, when
    /// they lie beside a stair, or platforms. Sloped members are stairs, braces or the
    /// roof's pitch, and are never a level.
    /// </summary>
    public static class StoreyClassifier
    {
        /// <summary>Up to this many degrees off flat a member is horizontal.</summary>
        public const double FlatDegrees = 3.0;

        /// <summary>From this many degrees off flat a member is a column, never a floor.</summary>
        public const double VerticalDegrees = 70.0;

        /// <summary>Horizontal members within this of the next one belong to one level.</summary>
        public const double ClusterMm = 250.0;

        /// <summary>A level spans at most this much height.</summary>
        public const double MaxLevelSpanMm = 1000.0;

        /// <summary>The columns' plan must be at least this long on each side to describe one.</summary>
        public const double MinColumnPlanSideMm = 1000.0;

        /// <summary>A point within this of a column is at the column.</summary>
        public const double ColumnPassMm = 500.0;

        /// <summary>Columns need this many members near a level to describe the plan.</summary>
        public const int MinColumnsForPlan = 3;

        /// <summary>Steeper than this, with both ends at columns, a sloped member is a brace.</summary>
        public const double BraceMinDegrees = 30.0;

        public const double BraceColumnReachMm = 500.0;

        /// <summary>
        /// This is the distance in mm within which an end counts as at a level, or a point as on a
        /// sloped member.
        /// </summary>
        public const double OnSlopeMm = 400.0;

        /// <summary>A deck covers at least this much of the plan to be a storey.</summary>
        public const double StoreyAreaShare = 0.35;

        /// <summary>A deck at a grid level needs only this share of the plan to be a storey.</summary>
        public const double GridStoreyAreaShare = 0.2;

        /// <summary>A level on the grid framed in over this share of the plan, and off the roof, is a storey.</summary>
        public const double GridFramedShare = 0.6;

        /// <summary>Levels within this of the roof's plan are part of the roof.</summary>
        public const double RoofNearMm = 1000.0;

        /// <summary>A deck carries this many parallel lines in one direction.</summary>
        public const int MinParallelLines = 3;

        /// <summary>Members whose offsets across their direction round to the same multiple of this lie in one line.</summary>
        public const double LineOffsetMm = 200.0;

        /// <summary>Horizontal members' directions are rounded to buckets this wide, so a member a degree off still books with its line.</summary>
        public const double DirectionBucketDegrees = 10.0;

        /// <summary>A level within this of a grid level is on it.</summary>
        public const double GridMatchMm = 300.0;

        /// <summary>Storeys within this of a ground level or the column bases read as the ground floor.</summary>
        public const double GroundReachMm = 1200.0;

        /// <summary>
        /// Stair members slope 20 to 50 degrees, rise at most 4.5 m and run at most 6 m in plan.
        /// </summary>
        public const double StairMinDegrees = 20.0;
        public const double StairMaxDegrees = 50.0;
        public const double StairMaxRiseMm = 4500.0;
        public const double StairMaxRunMm = 6000.0;
        public const double StairEndReachMm = 400.0;

        /// <summary>Sloped members this close in plan belong to one stair.</summary>
        public const double StairGroupReachMm = 1500.0;

        /// <summary>A stair covers at most this share of the building's plan.</summary>
        public const double StairMaxPlanShare = 0.25;

        /// <summary>A flight has two stringers side by side this far apart.</summary>
        public const double StringerPairMinMm = 500.0;
        public const double StringerPairMaxMm = 2500.0;

        /// <summary>
        /// Sloped members starting more than this below the top floor are not roof, and levels more
        /// than this above the columns may lie on the slope.
        /// </summary>
        public const double RoofBelowTopMm = 500.0;

        /// <summary>Levels within this of the eaves or the ridge are in the roof's band.</summary>
        public const double RoofBandMm = 300.0;

        public const double RoofAboveColumnsMm = 500.0;

        /// <summary>The roof is suggested as a storey when its eaves are at least this above the top storey.</summary>
        public const double RoofStoreyMinMm = 1000.0;

        /// <summary>
        /// Id lists in the result are cut to this many.
        /// </summary>
        public const int MaxIds = 50;

        public static StoreyResult Classify(IEnumerable<StoreyMember> members, IEnumerable<LevelInfo> gridLevels, Func<double[], double[], string> place = null, bool scoped = false)
        {
            var result = new StoreyResult();
            // Grid levels with NaN or infinite heights are dropped before any matching.
            var grid = gridLevels
                .Where(l => !double.IsNaN(l.Z) && !double.IsInfinity(l.Z))
                .OrderBy(l => l.Z).ToList();

            var all = members
                .Where(m => m.Start != null && m.Start.Length == 3 && m.End != null && m.End.Length == 3)
                .ToList();
            // With no usable member, an empty result with empty text is returned.
            if (all.Count == 0)
            {
                result.Text = string.Empty;
                return result;
            }

            var area = Box.Empty;
            foreach (var m in all) { area.Add(m.Start); area.Add(m.End); }
            double buildingArea = area.Area;

            var columns = new List<StoreyMember>();
            var horizontals = new List<Horizontal>();
            var purlins = new List<Horizontal>();
            var sloped = new List<(StoreyMember M, double Degrees)>();
            var truss = new List<StoreyMember>();
            // Truss members belong to the roof; braces, rods, hangers, fly braces and crane
            // girders are never a level.
            foreach (var m in all)
            {
                var role = m.Role ?? string.Empty;
                if (StructureRoles.IsTrussMember(role))
                {
                    truss.Add(m);
                    continue;
                }

                if (StructureRoles.IsBraceLike(role) || role == "rod" || role == "hanger" || role == "fly brace" || role == "crane girder")
                    continue;
                double degrees = Slope(m);
                if (role == "column" || degrees >= VerticalDegrees)
                    columns.Add(m);
                else if (degrees <= FlatDegrees)
                {
                    var h = new Horizontal
                    {
                        M = m,
                        Z = m.TopZ ?? ((m.Start[2] + m.End[2]) / 2.0),
                        Angle = Math.Atan2(m.End[1] - m.Start[1], m.End[0] - m.Start[0]) * 180.0 / Math.PI % 180.0,
                    };
                    // Atan2 returns -180 to 180, and % keeps the sign, so negative angles are
                    // moved into 0 to 180. For example, -30 becomes 150, which is the same
                    // undirected line.
                    if (h.Angle < 0) h.Angle += 180.0;
                    // A member's direction is snapped to a bucket, so members a little out of
                    // line still count as one line.
                    h.Angle = Math.Round(h.Angle / DirectionBucketDegrees) * DirectionBucketDegrees % 180.0;
                    double theta = h.Angle * Math.PI / 180.0;
                    double mx = (m.Start[0] + m.End[0]) / 2.0;
                    double my = (m.Start[1] + m.End[1]) / 2.0;
                    // Offset is the midpoint's distance across the member's bucketed direction,
                    // counted in 200 mm steps. For example, at angle 0 a midpoint at y = 3050
                    // gives 15.25, which rounds to 15. Members that share both angle and offset
                    // count as one line.
                    h.Offset = Math.Round((-Math.Sin(theta) * mx + Math.Cos(theta) * my) / LineOffsetMm);
                    (role == "purlin" ? purlins : horizontals).Add(h);
                }
                else
                {
                    sloped.Add((m, degrees));
                    continue;
                }
            }

            // The densest band of column bases is the foundation, and the highest column end
            // is the top of the frame.
            double? columnBand = columns.Count > 0 ? (double?)DensestColumnStart(columns) : null;
            double? columnTop = columns.Count > 0 ? (double?)columns.Max(c => Math.Max(c.Start[2], c.End[2])) : null;

            // The highest deck caps how far up a stair may run.
            var groups = Cluster(horizontals, grid, buildingArea, columns);
            double? deckTop = groups.Where(g => g.Deck).Select(g => (double?)g.Z).Max();

            // Every level any member asks for, a grid level or an estimate, so a stair's end
            // reads off the level it stands on.
            var levelZs = groups.Select(g => g.Z)
                .Concat(groups.SelectMany(g => g.Members.Select(h => h.Z))).ToList();
            if (columnBand.HasValue) levelZs.Add(columnBand.Value);

            // A stair is a group of sloped members running between two levels, at least two of
            // them stringers side by side, over a small share of the building's plan.
            var stairs = GroupByPlan(sloped
                .Where(s =>
                {
                    if (s.M.Role == "rafter") return false;
                    if (s.Degrees < StairMinDegrees || s.Degrees > StairMaxDegrees) return false;
                    if (Rise(s.M) > StairMaxRiseMm || PlanLength(s.M) > StairMaxRunMm) return false;
                    double lower = Math.Min(s.M.Start[2], s.M.End[2]);
                    double upper = Math.Max(s.M.Start[2], s.M.End[2]);
                    // Both ends at a level, and not running up past the top deck.
                    return AtALevel(lower, levelZs) && AtALevel(upper, levelZs)
                        && (!deckTop.HasValue || upper <= deckTop.Value + OnSlopeMm);
                })
                .Select(s => s.M)
                .ToList(), StairGroupReachMm)
                .Where(g => g.Count >= 2
                            && PlanBox(g).Area <= StairMaxPlanShare * buildingArea
                            && HasStringerPair(g))
                .ToList();
            // Stair members are left out of the roof plane and brace tests.
            var inStairs = new HashSet<int>(stairs.SelectMany(g => g.Select(m => m.Id)));

            var plane = sloped
                .Where(s => !inStairs.Contains(s.M.Id))
                .ToList();
            MarkOnSlope(groups, plane.Select(s => s.M).ToList(), columnTop);

            var floors = groups.Where(g => g.Deck && !g.OnSlope).ToList();
            double? floorTop = floors.Select(g => (double?)g.Z).Max();
            var floorZs = floors.Select(g => g.Z).ToList();
            if (columnBand.HasValue) floorZs.Add(columnBand.Value);
            var columnGrid = new ColumnGrid(columns);

            var braces = new HashSet<int>(plane
                .Where(s => s.M.Role != "rafter"
                            && IsBrace(s.M, s.Degrees, floorZs, columnGrid))
                .Select(s => s.M.Id));

            var roofSloped = plane
                .Where(s => !braces.Contains(s.M.Id))
                // Well below the top floor is a gangway, bracing or a platform, never the roof.
                .Where(s => s.M.Role == "rafter"
                            || floorTop == null
                            || Math.Min(s.M.Start[2], s.M.End[2]) >= floorTop.Value - RoofBelowTopMm)
                .ToList();
            // OtherSloped is what remains after stairs and roof members. Braces are among these,
            // so Braces never exceeds it.
            result.OtherSloped = sloped.Count - inStairs.Count - roofSloped.Count;
            result.Braces = braces.Count;

            // The roof is the sloped members left over and the truss members: the eaves are
            // their lowest point, the ridge their highest.
            RoofInfo roof = null;
            Box roofBox = Box.Empty;
            if (roofSloped.Count > 0 || truss.Count > 0)
            {
                // The roof's box comes from its sloped and truss members. Purlins added below do
                // not widen it.
                var fitted = roofSloped.Select(s => s.M).Concat(truss).ToList();
                foreach (var m in fitted) { roofBox.Add(m.Start); roofBox.Add(m.End); }
                // The eaves are taken from the sloped members when there are any, so truss chords
                // below them do not lower the eaves.
                double eavesZ = roofSloped.Count > 0
                    ? roofSloped.Min(s => Math.Min(s.M.Start[2], s.M.End[2]))
                    : truss.Min(m => Math.Min(m.Start[2], m.End[2]));
                double ridgeZ = fitted.Max(m => Math.Max(m.Start[2], m.End[2]));
                roof = new RoofInfo
                {
                    Shape = roofSloped.Count == 0 ? "truss" : RisesBothWays(roofSloped.Select(s => s.M).ToList()) ? "pitched" : "mono-pitch",
                    SlopedMembers = roofSloped.Count,
                    TrussMembers = truss.Count,
                    EavesZ = Math.Round(eavesZ),
                    RidgeZ = Math.Round(ridgeZ),
                    Eaves = GridLocator.Metres(eavesZ),
                    Ridge = GridLocator.Metres(ridgeZ),
                    PitchDegrees = roofSloped.Count > 0
                        ? Math.Round(Median(roofSloped.Select(s => s.Degrees).ToList()), 1)
                        : (double?)null,
                    Ids = fitted.Select(m => m.Id).ToList(),
                };
            }

            if (roof != null)
            {
                roof.HorizontalMembers += purlins.Count;
                roof.Ids.AddRange(purlins.Select(p => p.M.Id));
            }
            else if (purlins.Count > 0)
            {
                // With no sloped roof, purlins are read as levels like the other horizontal
                // members.
                horizontals.AddRange(purlins);
                // Adding purlins changes the clusters, so the groups are rebuilt and marked
                // against the slope again.
                groups = Cluster(horizontals, grid, buildingArea, columns);
                MarkOnSlope(groups, plane.Select(s => s.M).ToList(), columnTop);
            }

            // What each group is, before the storeys are named.
            foreach (var g in groups)
            {
                // A level is in the roof band when it is between eaves and ridge, widened by 300
                // mm. Near the eaves it also has to lie within 1 m of the roof's plan.
                bool aboveColumns = roof != null && g.Z >= roof.EavesZ - RoofBandMm && g.Z <= roof.RidgeZ + RoofBandMm
                    && (g.Z > roof.EavesZ + RoofBandMm || g.Box.Near(roofBox, RoofNearMm));
                // A level on a grid line needs only a 0.2 share of the plan instead of 0.35.
                double quarter = g.GridLevel != null ? GridStoreyAreaShare : StoreyAreaShare;
                // A level on a grid line that is framed in over most of the plan is a storey
                // even when it does not read as a deck.
                bool framedUnderOneAbove = g.GridLevel != null && g.Lines >= 2
                    && g.Share >= GridFramedShare && !aboveColumns && !g.OnSlope;
                if ((g.Deck && !g.OnSlope && g.Share >= quarter) || framedUnderOneAbove)
                    g.Kind = "storey";
                else if (aboveColumns || (roof != null && g.OnSlope))
                {
                    g.Kind = "roof";
                    if (roof != null)
                    {
                        roof.HorizontalMembers += g.Members.Count;
                        roof.Ids.AddRange(g.Members.Select(h => h.M.Id));
                    }
                }
                else
                {
                    // A level beside a stair and within its height is a landing.
                    bool stair = stairs.Any(s =>
                    {
                        var b = PlanBox(s);
                        double lo = s.Min(m => Math.Min(m.Start[2], m.End[2]));
                        double hi = s.Max(m => Math.Max(m.Start[2], m.End[2]));
                        // The landing test and the stair's landing count use the same 400 mm
                        // height margin, so each landing found here is also counted on its stair.
                        return g.Box.Near(b, StairGroupReachMm) && g.Z >= lo - 400.0 && g.Z <= hi + 400.0;
                    });
                    g.Kind = stair ? "landing" : "platform";
                }
            }

            var storeyGroups = groups.Where(g => g.Kind == "storey").OrderBy(g => g.Z).ToList();
            var named = storeyGroups.Select(g => (elevation: g.GridLevel?.Z ?? g.Z, gridLevel: Label(g.GridLevel), source: "floor beams", group: g)).ToList();

            // Column bases well below the lowest floor are a storey of their own.
            if (!scoped && columnBand.HasValue)
            {
                double band = columnBand.Value;
                // The column bases become a storey when there is no storey at all, or when the
                // lowest one is over 1200 mm above them.
                if (named.Count == 0 || named[0].elevation - band > GroundReachMm)
                {
                    var under = Nearest(grid, band, GridMatchMm);
                    // The base storey takes a grid level within 300 mm of the bases when there is
                    // one.
                    named.Insert(0, (elevation: under?.Z ?? band, gridLevel: Label(under), source: "column bases", group: null));
                }
            }

            // The ground floor is the storey at a grid level labelled as ground, else at zero,
            // else at the column bases; the storeys below it are basements.
            int groundIndex = GroundIndex(named.Select(s => s.elevation).ToList(), grid, columns);
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < named.Count; i++)
            {
                var (elevation, gridLevel, source, group) = named[i];
                string baseName = gridLevel ?? (scoped ? "Storey " + GridLocator.Metres(elevation)
                    : i == groundIndex ? "Ground floor"
                    : i < groundIndex ? ("Basement " + (groundIndex - i).ToString(CultureInfo.InvariantCulture))
                    : ("Level " + (i - groundIndex).ToString(CultureInfo.InvariantCulture)));
                string name = baseName;
                // A repeated name gets its elevation appended, so names in Levels stay unique.
                if (!taken.Add(name)) { name = baseName + " (" + GridLocator.Metres(elevation) + ")"; taken.Add(name); }

                var info = new StoreyInfo
                {
                    Name = name,
                    Elevation = Math.Round(elevation),
                    Level = GridLocator.Metres(elevation),
                    Label = gridLevel ?? Trimmed(group?.GridLevel?.Label),
                    Source = source,
                    Beams = group?.Members.Count ?? 0,
                    PlanShare = Math.Round(group?.Share ?? 0.0, 2),
                };
                result.Storeys.Add(info);
                result.Levels[name] = (info.Level, info.Elevation, "storey");

                if (group != null)
                {
                    group.Name = name;
                    foreach (var h in group.Members) result.LevelOf[h.M.Id] = name;
                }
            }

            foreach (var g in groups.Where(g => g.Kind == "landing" || g.Kind == "platform").OrderBy(g => g.Z))
            {
                string kind = g.Kind;
                var place1 = place != null ? place(new double[] { g.Box.MinX, g.Box.MinY, g.Z },
                                                   new double[] { g.Box.MaxX, g.Box.MaxY, g.Z }) : null;
                var minor = new MinorLevelInfo
                {
                    Kind = kind,
                    Elevation = Math.Round(g.Z),
                    Level = GridLocator.Metres(g.Z),
                    Beams = g.Members.Count,
                    At = place1,
                    Between = BetweenStoreys(result.Storeys, g.Z),
                    Ids = g.Members.Select(h => h.M.Id).OrderBy(i => i).Take(MaxIds).ToList(),
                };
                result.MinorLevels.Add(minor);
                string name = kind + " " + minor.Level;
                g.Name = name;
                result.Levels[name] = (minor.Level, minor.Elevation, kind);
                foreach (var h in g.Members) result.LevelOf[h.M.Id] = name;
            }

            // Each stair counts its distinct flights and the landings within its height.
            foreach (var run in stairs)
            {
                var box = PlanBox(run);
                double lo = run.Min(m => Math.Min(m.Start[2], m.End[2]));
                double hi = run.Max(m => Math.Max(m.Start[2], m.End[2]));
                // Flights are distinct pairs of low and high ends rounded to 100 mm. Stringers of
                // one flight therefore count once.
                int flights = run.Select(m =>
                    (Math.Round(Math.Min(m.Start[2], m.End[2]) / 100.0),
                     Math.Round(Math.Max(m.Start[2], m.End[2]) / 100.0))).Distinct().Count();
                string atLo = StoreyAt(result.Storeys, lo), atHi = StoreyAt(result.Storeys, hi);
                result.Stairs.Add(new StairInfo
                {
                    At = place != null ? place(new double[] { box.MinX, box.MinY, lo },
                                               new double[] { box.MaxX, box.MaxY, hi }) : null,
                    From = GridLocator.Metres(lo),
                    To = GridLocator.Metres(hi),
                    Storeys = atLo != null && atHi != null && atLo != atHi ? atLo + " to " + atHi : null,
                    Stringers = run.Count,
                    Flights = flights,
                    Landings = result.MinorLevels.Count(l => l.Kind == "landing"
                                                             && l.Elevation >= lo - 400.0
                                                             && l.Elevation <= hi + 400.0),
                    Ids = run.Select(m => m.Id).OrderBy(i => i).Take(MaxIds).ToList(),
                });
            }

            result.Roof = roof;
            // Ids can repeat once purlins and roof levels are added, so they are de-duplicated,
            // sorted, and capped at 50.
            if (roof != null) roof.Ids = roof.Ids.Distinct().OrderBy(i => i).Take(MaxIds).ToList();

            result.Suggested = result.Storeys.Select(s => new SuggestedStorey { Name = s.Name, Elevation = s.Elevation }).ToList();
            // The roof is suggested only when its eaves are at least 1 m above the top storey, or
            // when there is no storey, and only when no storey is already named Roof.
            if (roof != null && (result.Storeys.Count == 0 || roof.EavesZ - result.Storeys[result.Storeys.Count - 1].Elevation >= RoofStoreyMinMm)
                && !taken.Contains("Roof"))
                result.Suggested.Add(new SuggestedStorey { Name = "Roof", Elevation = roof.EavesZ });

            result.Text = Sentence(result);
            return result;
        }

        /// <summary>tekla.get_structure's kept members as findable floor members.</summary>
        public static List<StoreyMember> FromGraph(IEnumerable<StructureNode> members)
        {
            return members
                .Where(n => n.Kind == "member" && n.Start != null && n.Start.Length == 3 && n.End != null && n.End.Length == 3)
                .Select(n => new StoreyMember { Id = n.Id, Role = n.Role, Start = n.Start, End = n.End, TopZ = n.TopZ })
                .ToList();
        }

        internal static string Sentence(StoreyResult r)
        {
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            if (r.Storeys.Count > 0)
                parts.Add("Storeys (" + r.Storeys.Count.ToString(inv) + "): " +
                          string.Join(", ", r.Storeys.Take(12).Select(s => s.Name + " " + s.Level +
                              (s.Beams > 0 ? " (" + s.Beams.ToString(inv) + " beams)" : " (column bases)"))) +
                          (r.Storeys.Count > 12 ? ", ..." : string.Empty));
            else
                parts.Add("No storey found (no group of horizontal beams covers the plan as a floor does)");

            var minor = new List<string>();
            foreach (var kind in new[] { "landing", "platform" })
            {
                var levels = r.MinorLevels.Where(l => l.Kind == kind).ToList();
                if (levels.Count == 0) continue;
                string where = string.Join(", ", levels.Take(4).Select(l => l.Level)) + (levels.Count > 4 ? ", ..." : string.Empty);
                minor.Add(levels.Count.ToString(inv) + " " + kind + (levels.Count == 1 ? string.Empty : "s") + " (" + where + ")");
            }
            if (minor.Count > 0) parts.Add("minor levels: " + string.Join(", ", minor));

            var roof = r.Roof;
            if (roof != null)
            {
                string pitch = roof.PitchDegrees == null ? string.Empty
                    : ", about " + Math.Round(roof.PitchDegrees.Value).ToString("0", inv) + " degrees";
                var members = new List<string>();
                if (roof.SlopedMembers > 0) members.Add(roof.SlopedMembers.ToString(inv) + " sloped members");
                if (roof.TrussMembers > 0) members.Add(roof.TrussMembers.ToString(inv) + " truss members");
                if (roof.HorizontalMembers > 0) members.Add(roof.HorizontalMembers.ToString(inv) + " purlins and eaves beams");
                parts.Add("roof: " + roof.Shape + pitch + ", eaves " + roof.Eaves + ", ridge " + roof.Ridge +
                          " (" + string.Join(", ", members) + ")");
            }

            foreach (var s in r.Stairs.Take(3))
                parts.Add("stair" + (string.IsNullOrEmpty(s.At) ? string.Empty : " at " + s.At) + " (" + s.From + " to " + s.To +
                          (s.Storeys != null ? ", " + s.Storeys : string.Empty) +
                          ", " + s.Flights.ToString(inv) + " flight" + (s.Flights == 1 ? string.Empty : "s") +
                          ", " + s.Stringers.ToString(inv) + " stringers)");
            if (r.Stairs.Count > 3) parts.Add((r.Stairs.Count - 3).ToString(inv) + " more stairs");
            if (r.OtherSloped > 0)
                parts.Add(r.OtherSloped.ToString(inv) + " other sloped member" + (r.OtherSloped == 1 ? string.Empty : "s")
                          + (r.Braces > 0 ? " (" + r.Braces.ToString(inv) + " of them brace" + (r.Braces == 1 ? string.Empty : "s") + "; never a level)" : " (never a level)"));

            return string.Join("; ", parts);
        }

        static List<Group> Cluster(List<Horizontal> horizontals, List<LevelInfo> levels, double buildingArea, List<StoreyMember> columns)
        {
            var groups = new List<Group>();
            var bySerialiser = horizontals.OrderBy(h => h.Z).ToList();
            for (int i = 0; i < bySerialiser.Count;)
            {
                int j = i;
                // The chain grows while each next member is within 250 mm of the previous one and
                // within 1000 mm of the first. A slow ramp of small steps is therefore still cut
                // into several levels.
                while (j + 1 < bySerialiser.Count
                       && bySerialiser[j + 1].Z - bySerialiser[j].Z <= ClusterMm
                       && bySerialiser[j + 1].Z - bySerialiser[i].Z <= MaxLevelSpanMm) j++;
                var g = new Group { Members = bySerialiser.GetRange(i, j - i + 1), Box = Box.Empty };
                // The median height keeps one stray member from pulling the level's height.
                g.Z = Median(g.Members.Select(h => h.Z).ToList());
                foreach (var h in g.Members) { g.Box.Add(h.M.Start); g.Box.Add(h.M.End); }
                g.GridLevel = Nearest(levels, g.Z, GridMatchMm);
                // The share is measured against the columns' plan at this height. Without enough
                // columns it falls back to the bounding box of the whole model.
                double ofPlan = ColumnPlanArea(columns, g.Z) ?? buildingArea;
                // The share is capped at 1 because a deck may overhang the columns. A zero plan
                // gives a share of 0, never a division by zero.
                g.Share = ofPlan > 0 ? Math.Min(1.0, g.Box.Area / ofPlan) : 0.0;

                var buckets = g.Members.GroupBy(h => h.Angle)
                    .Select(d => d.Select(h => h.Offset).Distinct().Count()).OrderByDescending(c => c).ToList();
                // It is a deck with at least 3 distinct lines in one direction, or at least 2
                // lines in each of two directions, as in a two-way grid of beams.
                g.Deck = buckets.Count > 0 && (buckets[0] >= MinParallelLines || (buckets.Count >= 2 && buckets[1] >= 2));
                // Lines is the count of the busiest direction only. The grid-framed storey test
                // reads it.
                g.Lines = buckets.Count > 0 ? buckets[0] : 0;
                groups.Add(g);
                i = j + 1;
            }
            return groups;
        }

        /// <summary>The area inside the columns at a level, where enough lie in plan to describe one.</summary>
        static double? ColumnPlanArea(List<StoreyMember> columns, double z)
        {
            var box = Box.Empty;
            int inPlan = 0;
            foreach (var c in columns)
            {
                double low = Math.Min(c.Start[2], c.End[2]), high = Math.Max(c.Start[2], c.End[2]);
                // A column counts at a level when its height range reaches within 500 mm of it.
                if (low > z + 500.0 || high < z - 500.0) continue;
                box.Add(c.Start); box.Add(c.End); inPlan++;
            }
            // Fewer than 3 columns, or a column box under 1 m on either side, describes no plan,
            // so the caller uses the building's area.
            if (inPlan < MinColumnsForPlan || box.IsEmpty || box.MaxX - box.MinX < MinColumnPlanSideMm
                || box.MaxY - box.MinY < MinColumnPlanSideMm) return null;
            return box.Area;
        }

        /// <summary>Marks the levels that lie on sloped members, which are part of a sloped plane rather than a floor.</summary>
        static void MarkOnSlope(List<Group> groups, List<StoreyMember> sloped, double? maxColumnTop = null)
        {
            if (sloped.Count == 0) return;
            var slopedMembers = sloped.Select(m =>
                (M: m, Low: Math.Min(m.Start[2], m.End[2]) - 400.0, High: Math.Max(m.Start[2], m.End[2]) + 400.0)).ToList();

            foreach (var g in groups)
            {
                // The group's full height range, not its median, is matched against the sloped
                // members, each widened by 400 mm at both ends.
                double low = g.Members.Min(h => Math.Min(h.M.Start[2], h.M.End[2]));
                double high = g.Members.Max(h => Math.Max(h.M.Start[2], h.M.End[2]));
                var near = slopedMembers.Where(b => b.Low <= high && b.High >= low).Select(b => b.M).ToList();
                if (near.Count == 0) continue;
                // A level well above the columns that sloped members rise to from below lies
                // on the slope.
                if (maxColumnTop.HasValue && low > maxColumnTop.Value + RoofBelowTopMm
                    && near.Any(m => Math.Min(m.Start[2], m.End[2]) < low - RoofBelowTopMm))
                    g.OnSlope = true;
                else
                {
                    // Otherwise the level lies on the slope when at least half its members end
                    // on a sloped member.
                    int ends = g.Members.Count(h => near.Any(s => OnMember(h.M.Start, s) || OnMember(h.M.End, s)));
                    // Half or more is enough. For example, 2 of 4 members ending on the slope
                    // marks the level.
                    g.OnSlope = ends * 2 >= g.Members.Count;
                }
            }
        }

        static bool OnMember(double[] p, StoreyMember m)
        {
            double dx = m.End[0] - m.Start[0], dy = m.End[1] - m.Start[1], dz = m.End[2] - m.Start[2];
            double l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Members shorter than 1200 mm are never treated as a slope a level can lie on.
            if (l < GroundReachMm) return false;
            // t is the distance in mm along the member from its start to the point's projection.
            double t = ((p[0] - m.Start[0]) * dx + (p[1] - m.Start[1]) * dy + (p[2] - m.Start[2]) * dz) / l;
            // Points within 400 mm of either end are ignored, so a beam that only meets a sloped
            // member at its joint does not count as lying on it.
            if (t <= OnSlopeMm || t >= l - OnSlopeMm) return false;
            double ex = m.Start[0] + dx * t / l - p[0], ey = m.Start[1] + dy * t / l - p[1], ez = m.Start[2] + dz * t / l - p[2];
            return Math.Sqrt(ex * ex + ey * ey + ez * ez) <= OnSlopeMm;
        }

        /// <summary>
        /// A sloped member whose ends are at two different floor levels, or that is steep
        /// with both ends at columns, is bracing.
        /// </summary>
        static bool IsBrace(StoreyMember m, double degrees, List<double> floorZs, ColumnGrid columns)
        {
            double lo = Math.Min(m.Start[2], m.End[2]), hi = Math.Max(m.Start[2], m.End[2]);
            var ends = floorZs.Where(z => Math.Abs(z - lo) <= OnSlopeMm).ToList();
            var atHi = floorZs.Where(z => Math.Abs(z - hi) <= OnSlopeMm).ToList();
            // A brace is a member whose low end is at one floor and whose high end is at another
            // floor more than 250 mm away. A sloped member that both starts and ends at the same
            // floor is not caught here.
            if (ends.Any(a => atHi.Any(b => Math.Abs(b - a) > ClusterMm))) return true;
            // Otherwise it is a brace only when it is steeper than 30 degrees and both ends are at
            // a column.
            return degrees > BraceMinDegrees && columns.Has(m.Start) && columns.Has(m.End);
        }

        /// <summary>Which of the named levels is the ground floor.</summary>
        static int GroundIndex(List<double> storeyZs, List<LevelInfo> levels, List<StoreyMember> columns)
        {
            int? NearestTo(double z)
            {
                // This gives the index of the storey within 1200 mm of z that lies closest to it,
                // or null when none is that close.
                return storeyZs.Select((s, i) => new { Z = s, I = i }).Where(x => Math.Abs(x.Z - z) <= GroundReachMm)
                    .OrderBy(x => Math.Abs(x.Z - z)).Select(x => (int?)x.I).FirstOrDefault();
            }

            // With no storeys, index 0 is returned. No storey is named from it, and the loop over
            // named does not run.
            if (storeyZs.Count == 0) return 0;
            foreach (var level in levels)
            {
                if (!IsGroundLabel(level.Label)) continue;
                int? found = NearestTo(level.Z);
                if (found.HasValue) return found.Value;
            }
            int? atZero = NearestTo(0);
            if (atZero.HasValue) return atZero.Value;
            if (columns.Count > 0)
            {
                var bases = columns.Select(c => Math.Min(c.Start[2], c.End[2])).OrderBy(z => z).ToList();
                double dense = DensestColumnStart(columns);
                int? atDense = NearestTo(dense);
                if (atDense.HasValue) return atDense.Value;
                double lowestBase = bases[0];
                // As a last resort, the lowest storey no more than 1200 mm below the lowest column
                // base is taken as ground.
                int? lowest = storeyZs.Select((z, i) => new { Z = z, I = i })
                    .Where(x => x.Z >= lowestBase - GroundReachMm).OrderBy(x => x.Z).Select(x => (int?)x.I).FirstOrDefault();
                if (lowest.HasValue) return lowest.Value;
            }
            return 0;
        }

        /// <summary>The start of the tightest band of column bases, which is the foundation.</summary>
        static double DensestColumnStart(List<StoreyMember> columns)
        {
            var starts = columns.Select(c => Math.Min(c.Start[2], c.End[2])).OrderBy(z => z).ToList();
            // Each base counts the bases within 250 mm of it. The busiest wins, and ties go to the
            // lowest height.
            var bands = starts.Select(z => (Z: z, Count: starts.Count(o => Math.Abs(o - z) <= ClusterMm)));
            return bands.OrderByDescending(x => x.Count).ThenBy(x => x.Z).First().Z;
        }

        public static bool IsGroundLabel(string label)
        {
            string s = (label ?? string.Empty).Trim();
            if (s.Length == 0) return false;
            if (GroundNumber.IsMatch(s)) return true;
            string u = s.ToUpperInvariant();
            // The label is compared in upper case, so "gf" and "Ground Floor" both match.
            return u == "GF" || u == "G" || u == "EG" || u == "RDC" || u == "G.F." || u.Contains("GROUND");
        }

        /// <summary>The connected components of the members' plans, each ordered by element id.</summary>
        static List<List<StoreyMember>> GroupByPlan(List<StoreyMember> members, double reach)
        {
            var groups = new List<(Box Box, List<StoreyMember> Members)>();
            foreach (var m in members)
            {
                var box = Box.Empty;
                box.Add(m.Start); box.Add(m.End);
                var hit = groups.Where(g => g.Box.Near(box, reach)).ToList();
                var merged = (Box: box, Members: new List<StoreyMember> { m });
                foreach (var g in hit)
                {
                    groups.Remove(g);
                    merged.Members.AddRange(g.Members);
                    // Only the plan corners are merged. The box holds X and Y only.
                    merged.Box.Add(new[] { g.Box.MinX, g.Box.MinY });
                    merged.Box.Add(new[] { g.Box.MaxX, g.Box.MaxY });
                }
                groups.Add(merged);
            }
            // Members within each group, and the groups themselves, are ordered by id, so the
            // result does not depend on input order.
            return groups.Select(g => g.Members.OrderBy(m => m.Id).ToList()).OrderBy(g => g[0].Id).ToList();
        }

        /// <summary>A stair has two stringers side by side.</summary>
        static bool HasStringerPair(List<StoreyMember> group)
        {
            for (int i = 0; i < group.Count; i++)
                for (int j = i + 1; j < group.Count; j++)
                    if (SideBySide(group[i], group[j])) return true;
            return false;
        }

        static bool SideBySide(StoreyMember a, StoreyMember b)
        {
            var fa = PlanDirection(a); var fb = PlanDirection(b);
            // The dot product of 0.95 keeps pairs whose plan directions differ by at most about 18
            // degrees, both measured rising.
            if (fa.Ux * fb.Ux + fa.Uy * fb.Uy < 0.95) return false;
            double rx = fb.P0[0] - fa.P0[0], ry = fb.P0[1] - fa.P0[1];
            double across = Math.Abs(-fa.Uy * rx + fa.Ux * ry);
            double along = fa.Ux * rx + fa.Uy * ry;
            // The pair must be 500 to 2500 mm apart across the run and must overlap along it.
            return across >= StringerPairMinMm && across <= StringerPairMaxMm
                && along < fa.L && along + fb.L > 0.0;
        }

        static Box PlanBox(IEnumerable<StoreyMember> members)
        {
            var box = Box.Empty;
            foreach (var m in members) { box.Add(m.Start); box.Add(m.End); }
            return box;
        }

        static bool AtALevel(double z, List<double> levelZs)
        {
            return levelZs.Any(l => Math.Abs(l - z) <= OnSlopeMm);
        }

        static double PlanLength(StoreyMember m)
        {
            return Math.Sqrt(Math.Pow(m.End[0] - m.Start[0], 2) + Math.Pow(m.End[1] - m.Start[1], 2));
        }

        static double Rise(StoreyMember m)
        {
            return Math.Abs(m.End[2] - m.Start[2]);
        }

        static double Slope(StoreyMember m)
        {
            return Math.Atan2(Rise(m), PlanLength(m)) * 180.0 / Math.PI;
        }

        static bool RisesBothWays(List<StoreyMember> sloped)
        {
            var dirs = sloped.Select(m =>
            {
                double[] a, b;
                if (m.Start[2] <= m.End[2]) { a = m.Start; b = m.End; }
                else { a = m.End; b = m.Start; }
                return Math.Atan2(b[1] - a[1], b[0] - a[0]);
            }).ToList();
            // A cosine below -0.7 means two members rise in roughly opposite plan directions, more
            // than about 134 degrees apart. That reads as a pitched roof rather than a mono-pitch
            // one.
            return dirs.Any(a => dirs.Any(b => Math.Cos(a - b) < -0.7));
        }

        static LevelInfo Nearest(List<LevelInfo> levels, double z, double reach)
        {
            return levels.Where(l => Math.Abs(l.Z - z) <= reach).OrderBy(l => Math.Abs(l.Z - z)).FirstOrDefault();
        }

        static string Label(LevelInfo level)
        {
            string s = Trimmed(level?.Label);
            // A label without a letter, such as a bare elevation, is not used as a storey name.
            return s != null && s.Any(char.IsLetter) ? s : null;
        }

        static string Trimmed(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        static string StoreyAt(List<StoreyInfo> storeys, double z)
        {
            // A stair end names a storey within 700 mm of it, which is 1.75 times the 400 mm
            // reach.
            var nearest = storeys.Where(s => Math.Abs(s.Elevation - z) <= StairEndReachMm * 1.75).OrderBy(s => Math.Abs(s.Elevation - z)).FirstOrDefault();
            return nearest?.Name;
        }

        /// <summary>Where a level lies among the storeys.</summary>
        static string BetweenStoreys(List<StoreyInfo> storeys, double z)
        {
            // The storeys are in ascending elevation, so the last one at or below the height and
            // the first one above it bracket it.
            var below = storeys.LastOrDefault(s => s.Elevation <= z);
            var above = storeys.FirstOrDefault(s => s.Elevation > z);
            if (below != null && above != null) return "between " + below.Name + " and " + above.Name;
            if (below != null) return "above " + below.Name;
            return above != null ? "below " + above.Name : null;
        }

        static double Median(List<double> values)
        {
            // An empty list gives 0.
            if (values.Count == 0) return 0;
            var sorted = values.OrderBy(v => v).ToList();
            int n = sorted.Count;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        }

        /// <summary>
        /// This matches a zero elevation, optionally signed, such as "0", "+0.000", "±0" or
        /// "-0,00".
        /// </summary>
        static readonly Regex GroundNumber = new Regex(@"^(\+-|\+/-|-\+|±|\+|-)?\s*0+([.,]0+)?$", RegexOptions.CultureInvariant);

        /// <summary>A member's low end, its unit direction in plan, and its plan length.</summary>
        internal static (double[] P0, double Ux, double Uy, double L) PlanDirection(StoreyMember m)
        {
            double[] lo, hi;
            if (m.Start[2] <= m.End[2]) { lo = m.Start; hi = m.End; }
            else { lo = m.End; hi = m.Start; }
            // The floor of 1e-6 keeps a member that is vertical in plan from dividing by zero.
            double l = Math.Max(1e-6, Math.Sqrt(Math.Pow(hi[0] - lo[0], 2) + Math.Pow(hi[1] - lo[1], 2)));
            return (lo, (hi[0] - lo[0]) / l, (hi[1] - lo[1]) / l, l);
        }

        sealed class Horizontal { public StoreyMember M; public double Z; public double Angle; public double Offset; }

        sealed class Group
        {
            public double Z;
            public LevelInfo GridLevel;
            public double Share;
            public bool Deck;
            public int Lines;
            public Box Box;
            public List<Horizontal> Members = new List<Horizontal>();
            public bool OnSlope;
            public string Kind = string.Empty;
            public string Name = string.Empty;
        }

        struct Box
        {
            public double MinX, MinY, MaxX, MaxY;

            /// <summary>
            /// The bounds start inverted, so the first Add sets them and IsEmpty holds until then.
            /// </summary>
            public static Box Empty => new Box
            {
                MinX = double.MaxValue, MinY = double.MaxValue,
                MaxX = double.MinValue, MaxY = double.MinValue,
            };

            public bool IsEmpty => MinX > MaxX;

            public void Add(double[] p)
            {
                MinX = Math.Min(MinX, p[0]); MinY = Math.Min(MinY, p[1]);
                MaxX = Math.Max(MaxX, p[0]); MaxY = Math.Max(MaxY, p[1]);
            }

            /// <summary>
            /// Each side counts as at least 1 mm, so a group of collinear members still has an
            /// area. For example, a 6000 by 0 box gives 6000.
            /// </summary>
            public double Area => IsEmpty ? 0.0 : Math.Max(MaxX - MinX, 1.0) * Math.Max(MaxY - MinY, 1.0);

            public bool Near(Box o, double reach)
            {
                if (IsEmpty || o.IsEmpty) return false;
                return MinX - reach <= o.MaxX && o.MinX - reach <= MaxX
                    && MinY - reach <= o.MaxY && o.MinY - reach <= MaxY;
            }
        }

        internal sealed class ColumnGrid
        {
            readonly Dictionary<(long, long), List<StoreyMember>> _cells = new Dictionary<(long, long), List<StoreyMember>>();

            public ColumnGrid(List<StoreyMember> columns)
            {
                foreach (var c in columns)
                {
                    var key = Cell(c.Start[0], c.Start[1]);
                    List<StoreyMember> list;
                    if (!_cells.TryGetValue(key, out list)) _cells[key] = list = new List<StoreyMember>();
                    list.Add(c);
                }
            }

            /// <summary>
            /// Cells are as wide as the reach. Any column base within 500 mm of a point therefore
            /// lies in the point's cell or one of its eight neighbours.
            /// </summary>
            static (long, long) Cell(double x, double y) => ((long)Math.Floor(x / ColumnPassMm), (long)Math.Floor(y / ColumnPassMm));

            public bool Has(double[] p)
            {
                var (cx, cy) = Cell(p[0], p[1]);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        List<StoreyMember> list;
                        if (!_cells.TryGetValue((cx + dx, cy + dy), out list)) continue;
                        foreach (var c in list)
                        {
                            if (Math.Sqrt(Math.Pow(c.Start[0] - p[0], 2) + Math.Pow(c.Start[1] - p[1], 2)) > ColumnPassMm) continue;
                            // The point must also be within the column's height, give or take 500
                            // mm.
                            if (p[2] < Math.Min(c.Start[2], c.End[2]) - ColumnPassMm || p[2] > Math.Max(c.Start[2], c.End[2]) + ColumnPassMm) continue;
                            return true;
                        }
                    }
                return false;
            }
        }
    }
}
