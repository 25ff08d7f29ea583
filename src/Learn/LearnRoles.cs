using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Learn
{
    public static class LearnRoles
    {
        public const string TopChord = "top chord";
        public const string BottomChord = "bottom chord";
        public const string TrussVertical = "truss vertical";
        public const string TrussDiagonal = "truss diagonal";
        public const string Purlin = "purlin";
        public const string Rafter = "rafter";
        public const string PlanBrace = "plan brace";
        public static readonly string[] NamedRoles =
        {
            TopChord, BottomChord, TrussVertical, TrussDiagonal, Purlin, Rafter, PlanBrace
        };

        // An assembly with more beams than this is too large to run the truss read on safely.
        public const int MaxAssemblyBeams = 300;

        // Trusted named roles (the structure read's "Named roles") are baked into assignment;
        // this marks that override in the learn read's notes.
        public const string StructureRolesNote = "member(s) were named as the structure read of this model named them";

        public static int Assign(LearnInput input, JointScan scan)
        {
            // Duplicate part ids keep their first entry, so ToDictionary cannot throw on a
            // repeated id.
            var parts = input.Parts.GroupBy(p => p.Id).Select(g => g.First()).ToDictionary(p => p.Id);
            var roles = new Dictionary<int, string>();
            var memberIds = scan.MemberIds;

            // Beams with full end points, grouped by the assembly they belong to.
            var layouts = new Dictionary<string, List<LearnPart>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parts.Values)
            {
                // Start and End must both be three-coordinate points, because the truss read and
                // the geometry helpers below index all three.
                if (p.Kind != "Beam" || p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3)
                    continue;
                if (DesignRules.IsPlateProfile(p.Profile, p.ProfileType))
                    continue;
                string assembly;
                if (!scan.AssemblyKey.TryGetValue(p.Id, out assembly) || string.IsNullOrWhiteSpace(assembly))
                    continue;
                List<LearnPart> group;
                if (!layouts.TryGetValue(assembly, out group))
                    layouts[assembly] = group = new List<LearnPart>();
                group.Add(p);
            }
            // Truss roles come from the same single-click read that places the planes, so a
            // word-less drawing names its chords exactly as the structure read would. An
            // assembly big enough to hold a building is never run; its web members are
            // named by the stray-beam rules alone.
            foreach (var kv in layouts.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                // Fewer than five beams cannot form a truss read, and over MaxAssemblyBeams the
                // read is skipped; those members fall through to the rafter, purlin and plan-brace
                // rules.
                if (kv.Value.Count < 5 || kv.Value.Count > MaxAssemblyBeams) continue;
                var scanParts = kv.Value.OrderBy(p => p.Id).Select(
                    p => new HintLine { Id = p.Id, Start = p.Start, End = p.End }).ToList();
                foreach (var m in scanParts)
                {
                    // Only scanned members get a role, though every beam of the assembly stays in
                    // scanParts as geometry for the read.
                    if (!memberIds.Contains(m.Id)) continue;
                    var tRole = TrussHint.RoleIn(m.Id, scanParts);
                    if (tRole != null) roles[m.Id] = tRole;
                }
            }

            // Joints that could not stand unsupported. A "resting on" line names its part; any
            // other line is placed under whichever of the two its own node sits against, so a
            // stray brace stub ending on a beam is never mistaken for a kicker crossing it.
            var supports = new List<(int Up, int Down)>();
            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind == "crossing"))
            {
                if (j.Type == "resting on")
                    supports.Add((j.PrimaryId, j.SecondaryId.Value));
                else if (j.Point != null && j.Point.Length == 3 &&
                         parts.TryGetValue(j.PrimaryId, out var up) && parts.TryGetValue(j.SecondaryId.Value, out var down))
                {
                    // The two calls give each part a turn as the beam on top; when neither
                    // orientation holds, the crossing is left out of supports.
                    if (Above(down, up, j.Point)) supports.Add((up.Id, down.Id));
                    else if (Above(up, down, j.Point)) supports.Add((down.Id, up.Id));
                }
            }
            var hasOver = new HashSet<int>(supports.Where(x => parts.TryGetValue(x.Down, out var d) && DesignRules.RoleOf(d) == "beam").Select(x => x.Up));

            // Rafters: an I or channel brace that lies shallow, or a steeper one that is named a
            // rafter or carries a beam.
            foreach (var id in memberIds.Where(i => !roles.ContainsKey(i)).OrderBy(i => i))
            {
                LearnPart p;
                if (!parts.TryGetValue(id, out p) || DesignRules.RoleOf(p) != "brace") continue;
                if (!IsRafterSection(p) || (Slope(p) > 30 && (p.Name ?? string.Empty).IndexOf("RAFTER", StringComparison.OrdinalIgnoreCase) < 0 && !hasOver.Contains(id))) continue;
                roles[id] = Rafter;
            }

            // A named truss purlin is a beam and stays one. Elsewhere a beam resting on a rafter is the purlin.
            foreach (var id in memberIds.Where(i => !roles.ContainsKey(i)).OrderBy(i => i))
            {
                LearnPart p;
                if (!parts.TryGetValue(id, out p) || DesignRules.RoleOf(p) != "beam") continue;
                // A beam named as a purlin keeps that name here and is never reconsidered by the
                // support rule below.
                if ((p.Name ?? string.Empty).IndexOf("PURLIN", StringComparison.OrdinalIgnoreCase) >= 0) { roles[id] = Purlin; continue; }
            }
            foreach (var (up, down) in supports)
            {
                string supporter;
                // Skips a carried part that already has a role and a carrier that has none, so
                // inferred and named roles are not overwritten.
                if (roles.ContainsKey(down) || !roles.TryGetValue(up, out supporter)) continue;
                if (supporter != TopChord && supporter != Rafter) continue;
                LearnPart carried, carrier;
                if (!parts.TryGetValue(down, out carried)) continue;
                var carrierRole = DesignRules.RoleOf(carried);
                if (carrierRole != "beam" && carrierRole != "brace") continue;
                // Angle sections resting on a chord or rafter are not taken as purlins, whether
                // the type says L or the profile parses as an angle.
                if (string.Equals(carried.ProfileType?.Trim(), "L", StringComparison.OrdinalIgnoreCase) ||
                    SectionShape.Parse(carried.Profile).Shape == "angle") continue;
                // A part running the same way in plan as its carrier rests along it, not across
                // it, so it is no purlin.
                if (!parts.TryGetValue(up, out carrier) || AlongInPlan(carried, carrier)) continue;
                roles[down] = Purlin;
            }

            // Members in plan that do not stand up: plan bracing.
            var partners = new Dictionary<int, List<int>>();
            foreach (var j in scan.Joints.Where(j => j.SecondaryId.HasValue && j.Kind == "crossing"))
            {
                Partner(partners, j.PrimaryId, j.SecondaryId.Value);
                Partner(partners, j.SecondaryId.Value, j.PrimaryId);
            }
            foreach (var id in memberIds.Where(i => !roles.ContainsKey(i) && partners.ContainsKey(i)).OrderBy(i => i))
            {
                LearnPart p;
                if (!parts.TryGetValue(id, out p) || DesignRules.RoleOf(p) != "beam" && DesignRules.RoleOf(p) != "brace") continue;
                // Rafter-shaped sections, cladding and anything sloping more than 20 degrees are
                // not plan bracing.
                if (IsRafterSection(p) || PartRoles.RoleOf(p) == "cladding" || Slope(p) > 20) continue;
                // At least one crossing partner must meet it between 15 and 75 degrees in plan.
                if (!partners[id].Any(o => { LearnPart q; return parts.TryGetValue(o, out q) && DiagonalInPlan(p, q); })) continue;
                roles[id] = PlanBrace;
            }

            // A named structure read outranks every inference above: truss element, rafter,
            // purlin, and plan brace names are the model author's record of what the part
            // is; "not a structural member" clears a stray that nothing else explained.
            OverlayStructureRoles(input, memberIds, roles, scan);
            // Name reads DisplayRoles after this, so the roles must be stored before RolesAssigned
            // is set.
            scan.DisplayRoles = roles;
            scan.RolesAssigned = true;
            return roles.Count;
        }

        // Apply the structure read's named roles over the inference results, counting how
        // many members the names settled differently.
        private static void OverlayStructureRoles(LearnInput input, HashSet<int> memberIds,
                                                  Dictionary<int, string> roles, JointScan scan)
        {
            var names = input.StructureRoles;
            if (names == null || names.Count == 0) return;
            int overruled = 0;
            foreach (var id in memberIds.OrderBy(i => i))
            {
                string raw;
                if (!names.TryGetValue(id, out raw)) continue;
                string mapped;
                switch (raw)
                {
                    case TopChord: mapped = TopChord; break;
                    case BottomChord: mapped = BottomChord; break;
                    case TrussVertical:
                    // "truss end post" is shown as a truss vertical.
                    case "truss end post": mapped = TrussVertical; break;
                    case TrussDiagonal: mapped = TrussDiagonal; break;
                    case Rafter: mapped = Rafter; break;
                    case Purlin: mapped = Purlin; break;
                    default: mapped = null; break;
                }
                if (mapped != null)
                {
                    string prior;
                    // Counts a change only when the named role differs from the inferred one or
                    // adds a role where none was inferred.
                    if (!roles.TryGetValue(id, out prior) || prior != mapped) overruled++;
                    roles[id] = mapped;
                }
                else if (roles.TryGetValue(id, out var prior2) && prior2 != PlanBrace)
                {
                    roles.Remove(id);
                    overruled++;
                }
            }
            var note = overruled.ToString(CultureInfo.InvariantCulture) + " " +
                       StructureRolesNote + " (truss members, rafters, purlins).";
            // The note is added once, even if assignment runs again on the same scan.
            if (overruled > 0 && !scan.Notes.Any(n => n.Contains(StructureRolesNote)))
                scan.Notes.Add(note);
        }

        /// <summary>
        /// Falls back to the direction role when the scan is null or has no display role for the
        /// id.
        /// </summary>
        public static string Name(JointScan scan, int id, string directionRole)
        {
            string placed;
            return scan != null && scan.DisplayRoles.TryGetValue(id, out placed) ? placed : directionRole;
        }

        public static bool IsTrussRole(string role)
        {
            return role == TopChord || role == BottomChord || role == TrussVertical || role == TrussDiagonal;
        }

        /// <summary>
        /// Named roles rank just after a brace, in NamedRoles order; for example the top chord is
        /// Rank("brace") + 0.1 and plan brace is Rank("brace") + 0.7.
        /// </summary>
        public static double MemberRank(string role)
        {
            var named = Array.IndexOf(NamedRoles, role);
            return named < 0 ? PartRoles.Rank(role)
                             : PartRoles.Rank("brace") + 0.1 * (named + 1);
        }

        public static List<RoleStats> Entries(MembersSection members, string role)
        {
            if (members == null) return new List<RoleStats>();
            // Entries whose own role matches come first, then entries that hold the role only
            // among their direction roles.
            return members.Roles.Where(r => r.Role == role)
                .Concat(members.Roles.Where(r => r.Role != role && r.DirectionRoles != null
                    && r.DirectionRoles.Any(v => v.Value == role))).ToList();
        }

        public static RoleStats Combined(MembersSection members, string role)
        {
            var entries = Entries(members, role);
            // With zero or one entry there is nothing to merge; zero gives null.
            if (entries.Count <= 1) return entries.FirstOrDefault();
            return new RoleStats
            {
                Role = role,
                Count = entries.Sum(e => e.Count),
                TotalLengthM = entries.Sum(e => e.TotalLengthM),
                Profiles = entries.SelectMany(e => e.Profiles).ToList(),
                Materials = entries.SelectMany(e => e.Materials).GroupBy(m => m.Value).Select(g => new ValueCount
                {
                    Value = g.Key, Count = g.Sum(m => m.Count)
                }).OrderByDescending(m => m.Count).ToList(),
                Classes = entries.SelectMany(e => e.Classes).ToList(),
                Names = entries.SelectMany(e => e.Names).ToList()
            };
        }

        private static bool IsRafterSection(LearnPart p)
        {
            var shape = SectionShape.Parse(p.Profile).Shape;
            return shape == "I-section" || shape == "channel" ||
                (shape.Length == 0 && ((p.ProfileType ?? string.Empty).Trim().ToUpperInvariant() == "I" || (p.ProfileType ?? string.Empty).Trim().ToUpperInvariant() == "U"));
        }

        // True when the first part sits above the second at its point, its underside to
        // the second's top: only then may the second be what stands the first up.
        private static bool Above(LearnPart upper, LearnPart lower, double[] at)
        {
            double u, l;
            // The test applies only to a beam over a brace; any other pair never counts as
            // supported.
            if (DesignRules.RoleOf(upper) != "beam" || DesignRules.RoleOf(lower) != "brace") return false;
            var zu = ZAt(upper, at); if (!zu.HasValue) return false; u = zu.Value;
            var zl = ZAt(lower, at); if (!zl.HasValue) return false; l = zl.Value;
            // The brace's vertical depth grows as 1/cos of its slope, and the cosine is floored at
            // 0.1 so a near-vertical brace cannot divide toward zero.
            var cos = Math.Max(0.1, Math.Cos(Slope(lower) * Math.PI / 180));
            // Half the sum of the two half-depths is enough. For example a 300 beam over a flat
            // 200 brace needs a centreline gap of 0.5 * (150 + 100) = 125.
            return u - l >= 0.5 * ((upper.Height ?? 0) / 2 + (lower.Height ?? 0) / (2 * cos));
        }

        // Height at a point along the part itself, so an on-level cross-beam and a
        // slope-ended brace are compared where they actually are.
        private static double? ZAt(LearnPart p, double[] at)
        {
            if (p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3) return null;
            var dx = p.End[0] - p.Start[0]; var dy = p.End[1] - p.Start[1];
            var l2 = dx * dx + dy * dy;
            // The point is projected onto the plan line and clamped to the part's ends; a part
            // with almost no plan length (under 1e-3 in plan) is read at its midpoint.
            var t = l2 < 1e-6 ? 0.5 : Math.Max(0, Math.Min(1, ((at[0] - p.Start[0]) * dx + (at[1] - p.Start[1]) * dy) / l2));
            return p.Start[2] + (p.End[2] - p.Start[2]) * t;
        }

        // Slope in degrees from horizontal from a part's start/end.
        private static double Slope(LearnPart p)
        {
            // A part without full end points counts as vertical, so every slope limit above
            // excludes it.
            if (p.Start == null || p.Start.Length != 3 || p.End == null || p.End.Length != 3) return 90;
            var h = Math.Sqrt((p.End[0] - p.Start[0]) * (p.End[0] - p.Start[0]) + (p.End[1] - p.Start[1]) * (p.End[1] - p.Start[1]));
            // The plan length is floored at 1e-9, so a plumb member gives 90 degrees rather than
            // dividing by zero.
            return Math.Atan2(Math.Abs(p.End[2] - p.Start[2]), Math.Max(h, 1e-9)) * 180 / Math.PI;
        }

        // True when two members meet at a slant in plan, between 15 and 75 degrees apart.
        private static bool DiagonalInPlan(LearnPart a, LearnPart b)
        {
            if (a.Start == null || a.Start.Length != 3 || a.End == null || a.End.Length != 3 ||
                b.Start == null || b.Start.Length != 3 || b.End == null || b.End.Length != 3)
                return false;
            var ax = a.End[0] - a.Start[0]; var ay = a.End[1] - a.Start[1];
            var bx = b.End[0] - b.Start[0]; var by = b.End[1] - b.Start[1];
            var la = Math.Sqrt(ax * ax + ay * ay); var lb = Math.Sqrt(bx * bx + by * by);
            // Parts under one unit long in plan have no usable direction and never count as
            // diagonal.
            if (la < 1 || lb < 1) return false;
            // The absolute dot product makes the test blind to which end is the start.
            var cos = Math.Abs(ax * bx + ay * by) / (la * lb);
            return cos < Math.Cos(15 * Math.PI / 180) && cos > Math.Cos(75 * Math.PI / 180);
        }

        private static void Partner(Dictionary<int, List<int>> map, int a, int b)
        {
            List<int> list;
            if (!map.TryGetValue(a, out list)) map[a] = list = new List<int>();
            list.Add(b);
        }

        // True when two members run the same way in plan (within 20 degrees), the way a part
        // rests along the part it is carried on rather than crossing it.
        private static bool AlongInPlan(LearnPart a, LearnPart b)
        {
            // Callers pass only parts with full end points; the indexing here does not check them.
            var ax = a.End[0] - a.Start[0]; var ay = a.End[1] - a.Start[1];
            var bx = b.End[0] - b.Start[0]; var by = b.End[1] - b.Start[1];
            var la = Math.Sqrt(ax * ax + ay * ay); var lb = Math.Sqrt(bx * bx + by * by);
            // Either part under one unit long in plan never counts as running along the other.
            return la > 1 && lb > 1 && Math.Abs(ax * bx + ay * by) / (la * lb) > Math.Cos(20 * Math.PI / 180);
        }
    }
}
