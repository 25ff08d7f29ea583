using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Learn {
    /// <summary>
    /// Pick out the anchor bolts of a model. A bolt on a footing or in concrete is one, as is
    /// a bolt whose standard names an anchor, or a near-vertical bolt through plates tied to a
    /// column, sitting at that column's foot.
    /// </summary>
    public static class AnchorRods {
        static readonly string[] AnchorWords = { "ANCHOR", "ANKER", "FOUNDATION",
            "FUNDAMENT", "HOLDING DOWN", "HOLDING-DOWN" };

        /// <summary>The ids of the bolt groups of a scan judged to be anchor bolts.</summary>
        public static HashSet<int> Find(
            LearnInput input) {
            HashSet<int> anchors = new HashSet<int>();

            // With no bolts there is nothing to judge, so the part and weld maps are never built.
            if (input.Bolts.Count == 0)
                return anchors;
            Dictionary<int, LearnPart> parts = new Dictionary<int, LearnPart>();

            foreach (LearnPart p in input.Parts)
                parts[p.Id] = p;
            Dictionary<int, string> roles = new Dictionary<int, string>();
            Dictionary<int, HashSet<int>> columnsOf = new Dictionary<int, HashSet<int>>();

            // Welds are tied both ways because the main part may be either the plate or the
            // column. Tie ignores any pair that is not a plate and a column.
            foreach (LearnWeld w in input.Welds)
                if (w.MainId is int m && w.SecondaryId is int s) {
                    Tie(m, s);
                    Tie(s, m);
                }
            JointScan scan = input.JointScan;

            if (scan != null)
                foreach (KeyValuePair<int, int> link in scan.AssemblyMain)
                    Tie(link.Key, link.Value);
            Dictionary<int, ScanBolt> sbolts = new Dictionary<int, ScanBolt>();
            Dictionary<int, ScanDetail> det = new Dictionary<int, ScanDetail>();

            if (scan != null) {
                foreach (ScanBolt b in scan.Bolts)
                    sbolts[b.Id] = b;

                foreach (ScanDetail d in scan.Details)
                    det[d.Id] = d;
            }

            foreach (LearnBolt bolt in input.Bolts) {
                // Part ids not found in the input are dropped, so a bolt holding only unknown
                // parts ends up with nothing held and is skipped below.
                List<LearnPart> held = bolt.PartIds
                    .Where(parts.ContainsKey).Select(id => parts[id]).ToList();

                // A footing, concrete or anchor standard settles the matter without any geometry
                // checks.
                if (held.Any(p => IsFoot(p)) || IsAnchorStandard(bolt.Standard)) {
                    anchors.Add(bolt.Id);
                    continue;
                }
                // Only a bolt holding nothing but plates can still be an anchor.
                if (held.Count == 0 || held.Any(p => IsNotPlate(p)))
                    continue;
                // A bolt whose axis leans more than thirty degrees from vertical is no anchor.
                sbolts.TryGetValue(bolt.Id, out ScanBolt geom);

                // Bolts with no scanned axis, or an axis without three components, pass this test.
                // Only the Z component is checked, so the axis is taken to be a unit vector: cos
                // 30° ≈ 0.866, and a Z of 0.8 is rejected.
                if (geom?.Axis is { Length: 3 } sa && Math.Abs(sa[2]) < Math.Cos(30.0 * Math.PI / 180.0))
                    continue;

                foreach (LearnPart col in held) {
                    if (!columnsOf.TryGetValue(col.Id, out HashSet<int> ties))
                        continue;
                    // The bolt height is the mean Z of its three-component positions. If there are
                    // none, the column's detail centre is used instead. Positions at Z 100 and 140
                    // give 120.
                    double? z = geom is { Positions.Count: > 0 }
                        ? geom.Positions.Where(q => q.Length == 3).Select(q => q[2]).DefaultIfEmpty(double.NaN).Average()
                        : (double?)null;

                    // DefaultIfEmpty(NaN) makes Average return NaN when no position has three
                    // components. That result is turned back into "unknown" here so the detail
                    // centre can be tried.
                    if (z is double zz && double.IsNaN(zz))
                        z = null;

                    if (z == null && det.TryGetValue(col.Id, out ScanDetail dd) && dd.Centre is { Length: 3 } c)
                        z = c[2];

                    // The column ids in columnsOf were all checked against parts in Tie, so the
                    // dictionary lookup cannot miss.
                    if (ties.Any(id => AtFoot(parts[id], z))) {
                        anchors.Add(bolt.Id);
                        break;
                    }
                }
            }
            return anchors;

            string RoleOf(
                LearnPart p) {
                string r;

                // Roles are cached per part id because Tie and the checks ask for the same parts
                // many times.
                if (!roles.TryGetValue(p.Id, out r))
                    return roles[p.Id] = PartRoles.RoleOf(p);
                return r;
            }

            // Record that a column is tied to a plate.
            void Tie(
                int plate,
                int column) {
                LearnPart p, c;

                if (!parts.TryGetValue(plate, out p)
                    || !parts.TryGetValue(column, out c)
                    || RoleOf(p) != "plate"
                    || RoleOf(c) != "column")
                    return;
                HashSet<int> cs;

                if (!columnsOf.TryGetValue(plate, out cs))
                    columnsOf[plate] = cs = new HashSet<int>();
                cs.Add(column);
            }

            // A footing or a concrete part.
            bool IsFoot(
                LearnPart p) {
                return RoleOf(p) == "footing" || IsConcrete(p);
            }

            bool IsNotPlate(
                LearnPart p) {
                return RoleOf(p) != "plate";
            }
        }

        /// <summary>A word an assembly's standard carries, whatever its case.</summary>
        public static bool IsAnchorStandard(string standard) {
            string s = (standard ?? string.Empty).ToUpperInvariant();
            // The match is on a substring, so "ANCHOR" also matches inside a longer word.
            return AnchorWords.Any(w => s.Contains(w));
        }

        /// <summary>
        /// How far above a column's foot a bolt may sit and still count as at the foot.
        /// </summary>
        public const double FootToleranceMm = 300.0;

        static bool AtFoot(
            LearnPart column,
            double? z) {

            // With no height, or a column without full end points, the bolt counts as at the foot.
            // A plate tied to a column is then enough to make it an anchor.
            if (z == null || column.Start is not { Length: 3 } a || column.End is not { Length: 3 } b)
                return true;
            double foot = Math.Min(a[2], b[2]);

            double top = Math.Max(a[2], b[2]);
            // The second test keeps short members from matching everywhere. For a column running
            // from 0 to 4000 mm, a bolt at 250 passes, and one at 350 fails. For a column only 500
            // mm long, no height passes, because 200 is the top limit and 300 is the foot limit.
            return z.Value <= foot + FootToleranceMm && z.Value < top - FootToleranceMm;
        }

        /// <summary>A material type naming concrete.</summary>
        static bool IsConcrete(LearnPart p) {
            return (p.MaterialType ?? string.Empty).IndexOf("CONCRETE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Statistics of the bolts of a scan judged to be anchors.</summary>
        public static List<BoltAssemblyStats> Summarize(LearnInput input) {
            HashSet<int> ids = Find(input);
            return Stats(input.Bolts.Where(b => ids.Contains(b.Id)));
        }

        /// <summary>Collect assembly statistics for the given bolts, one per standard and size.</summary>
        internal static List<BoltAssemblyStats> Stats(
            IEnumerable<LearnBolt> bolts) {
            return bolts
                .GroupBy(b => (Std: b.Standard.Trim(), b.Size))
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key.Std, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Size)
                .Select(g => new BoltAssemblyStats {
                    Standard = g.Key.Std,
                    Size = g.Key.Size,
                    Groups = g.Count(),
                    Bolts = g.Sum(b => b.Bolts),
                    Site = g.Count(b => b.Site),
                    Shop = g.Count(b => !b.Site),
                    Tolerances = DesignRules.NumberCounts(g.Select(b => b.Tolerance), 5, 1),
                    HoleTypes = DesignRules.Counts(g.Select(b => b.HoleType), 5, true),
                    BoltsPerGroup = DesignRules.NumberCounts(g.Select(b => (double)b.Bolts), 8, 0)
                })
                .ToList();
        }

        /// <summary>The connection bolts of a scan: those that are not anchor bolts, where the section lists its anchor rods.</summary>
        public static List<BoltAssemblyStats> ConnectionBolts(
            BoltsSection bolts) {

            // When the section lists no anchor rods, every assembly is returned unchanged.
            if (bolts.AnchorRods == null)
                return bolts.Assemblies.ToList();
            List<BoltAssemblyStats> left = new List<BoltAssemblyStats>();

            foreach (BoltAssemblyStats a in bolts.Assemblies) {
                int anchors = bolts.AnchorRods
                    .Where(x => string.Equals(x.Standard.Trim(), a.Standard.Trim(), StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(x.Size - a.Size) < 0.01)
                    .Sum(x => x.Groups);

                // Anchor groups are taken off only the group count. Bolts, Site, Shop and the
                // distributions still include the anchors. An entry is dropped once no groups are
                // left.
                if (a.Groups - anchors > 0)
                    left.Add(new BoltAssemblyStats {
                        Standard = a.Standard,
                        Size = a.Size,
                        Groups = a.Groups - anchors,
                        Bolts = a.Bolts,
                        Site = a.Site,
                        Shop = a.Shop,
                        Tolerances = a.Tolerances,
                        HoleTypes = a.HoleTypes,
                        BoltsPerGroup = a.BoltsPerGroup
                    });
            }
            return left.OrderByDescending(a => a.Groups).ToList();
        }

    }
}
