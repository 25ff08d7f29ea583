using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Writes a short, plain-English summary of a structure, read from <see cref="StructureFacts"/>
    /// and the grid: the members by role, the grid and levels, the main member lines, trusses,
    /// concrete, storeys, framing, stability, plan bracing, connections, unfinished ends and how
    /// many joints were analysed in full.
    /// </summary>
    public static partial class StructureNarrator
    {

        /// <summary>
        /// The whole message as one readable paragraph, the most useful pieces first and kept
        /// within <see cref="MaxTextChars"/>, then written in their own order.
        /// </summary>
        private static string Text(StructureFacts f, GridLocator grid)
        {
            var pieces = new List<(int Order, int Priority, string Text)>();

            // The members by role, one count each.
            var c = f.Counts;
            var roles = new List<string>();
            void AddRole(int count, string one, string many)
            {
                if (count > 0)
                {
                    roles.Add(count.ToString(CultureInfo.InvariantCulture) + " " + (count == 1 ? one : many));
                }
            }
            AddRole(c.Columns, "column", "columns");
            AddRole(c.PrimaryBeams, "primary beam", "primary beams");
            // Other beams are the beams left after taking away every named beam role; a negative
            // or zero result prints nothing, because AddRole skips counts below one.
            AddRole(c.Beams - c.PrimaryBeams - c.SecondaryBeams - c.Purlins - c.Rafters - c.CraneGirders, "other beam", "other beams");
            AddRole(c.SecondaryBeams, "secondary beam", "secondary beams");
            AddRole(c.Rafters, "rafter", "rafters");
            AddRole(c.CraneGirders, "crane girder", "crane girders");
            AddRole(c.Purlins, "purlin", "purlins");
            AddRole(c.Braces, "brace", "braces");
            AddRole(c.RodBraces, "rod brace", "rod braces");
            AddRole(c.FlyBraces, "fly brace", "fly braces");
            AddRole(c.Hangers, "hanger", "hangers");
            AddRole(c.Rods, "rod", "rods");
            if (c.Trusses > 0)
            {
                roles.Add(c.Trusses.ToString(CultureInfo.InvariantCulture) + " truss" + (c.Trusses == 1 ? string.Empty : "es") + " of " + c.TrussChords.ToString(CultureInfo.InvariantCulture) + " chord and " + c.TrussWebs.ToString(CultureInfo.InvariantCulture) + " web members");
            }

            // With a single sheet, DeckSheets decides whether it is called a cladding sheet or a
            // deck sheet; with several, any deck sheet at all makes the text name both deck and
            // cladding and give the deck count.
            string extra = c.CladdingMembers == 0 ? string.Empty
                : c.CladdingMembers == 1 && c.DeckSheets == 0 ? "; 1 cladding sheet modelled as a member (left out)"
                : c.CladdingMembers == 1 ? "; 1 deck sheet modelled as a member (left out of the joint check: deck fixings are not modelled)"
                : c.DeckSheets == 0 ? "; " + c.CladdingMembers.ToString(CultureInfo.InvariantCulture) + " cladding sheets modelled as members (left out)"
                : "; " + c.CladdingMembers.ToString(CultureInfo.InvariantCulture) + " deck/cladding sheets modelled as members (left out of the joint check: " + c.DeckSheets.ToString(CultureInfo.InvariantCulture) + " deck sheet(s) by a wide, flat section or a deck profile; their fixings are not modelled)";
            // Order 0 and priority 0 keep the headline counts first in the text and first in line
            // for space.
            pieces.Add((0, 0, "'" + f.Model + "' (" + f.Scope + "): " + c.Members.ToString(CultureInfo.InvariantCulture) + " members"
                + (roles.Count > 0 ? " (" + string.Join(", ", roles) + ")" : string.Empty)
                + extra + ", " + c.DetailParts.ToString(CultureInfo.InvariantCulture) + " other parts, " + c.BoltGroups.ToString(CultureInfo.InvariantCulture) + " bolt groups, "
                + c.Welds.ToString(CultureInfo.InvariantCulture) + " welds, " + c.Components.ToString(CultureInfo.InvariantCulture) + " components."));
            if (f.Grid.Count > 0)
            {
                string vertical = GridText(f.Grid);
                string levels = grid.Levels.Count == 0 ? string.Empty
                    : "; levels " + string.Join(", ", grid.Levels.Take(8).Select(l => GridLocator.Metres(l.Z)));
                pieces.Add((1, 1, "Grid " + vertical + levels + "."));
            }
            else
            {
                // No grid lines: say once that places are given in millimetres.
                pieces.Add((1, 1, "No grid lines, so places are given in mm."));
            }
            if (f.Truncated)
            {
                // Priority 0 keeps this warning even when nearly everything else must be left out.
                pieces.Add((2, 0, "INCOMPLETE: the time budget ran out, so this describes only what was read."));
            }
            // What the building is made of, when it is known.
            string systems = f.Systems;
            if (systems != null)
            {
                pieces.Add((5, 1, systems));
            }

            // The member lines to show: one per role (the most massive of each, then the most
            // numerous), then lines of a named kind to fill up to eight.
            int order = 10;
            // Untyped lines give one line per role: the one with the most mass, and on a tie the
            // one with the highest count. Lines of a named kind then fill the rest, up to eight in
            // all.
            var shown = f.MemberLines.Where(l => l.Kind == null).GroupBy(l => l.Role)
                .Select(g => g.OrderByDescending(l => l.Mass).ThenByDescending(l => l.Count).First())
                .Take(8).ToList();
            shown.AddRange(f.MemberLines.Where(l => l.Kind != null).Take(8 - shown.Count));
            // The first place of each line in the shown list sets its priority (3 plus that
            // place), so earlier lines win when space is short. Any repeats keep the first place.
            var share = new Dictionary<MemberLineFacts, int>();
            for (int i = 0; i < shown.Count; i++)
            {
                if (!share.ContainsKey(shown[i]))
                {
                    share[shown[i]] = i;
                }
            }
            // The shown lines are written in the order of f.MemberLines, not in the order they
            // were picked.
            foreach (var line in f.MemberLines.Where(l => share.ContainsKey(l)))
            {
                pieces.Add((order++, 3 + share[line], line.Text + "."));
            }
            // The largest truss families, at most three, in their own order.
            var families = f.Trusses.OrderByDescending(t => t.Count).ThenBy(t => f.Trusses.IndexOf(t)).Take(3).ToList();
            foreach (var fam in families.OrderBy(t => f.Trusses.IndexOf(t)))
            {
                // When there are more than three families, only the largest keeps priority 2 and
                // the others drop to 8. When there are three or fewer, all of them stay at 2.
                pieces.Add((order++, f.Trusses.Count <= 3 || fam == families[0] ? 2 : 8, fam.Text + "."));
            }
            // The concrete, when there is any.
            if (f.Concrete != null)
            {
                pieces.Add((order++, 3, f.Concrete.Text + "."));
            }
            // Whether the top is all at one level or stepped or raked.
            if (f.Storeys != null && !string.IsNullOrEmpty(f.Storeys.Text))
            {
                pieces.Add((order++, 2, f.Storeys.Text + "."));
            }
            // The spans at each storey level that has beams, at most four.
            foreach (var level in f.Levels.Where(l => l.Beams > 0 && l.Kind == "storey").Take(4))
            {
                // Priority 20 makes the storey spans among the first pieces dropped when space
                // runs out.
                pieces.Add((order++, 20, "At " + level.Name + " (" + level.Level + "): " + string.Join("; ", level.Spans) + "."));
            }
            // The framing, at most three.
            foreach (var fr in f.Framing.Take(3))
            {
                pieces.Add((order++, 5, fr.Text + "."));
            }
            // The ways the structure is held stable.
            foreach (var stab in f.Stability)
            {
                pieces.Add((order++, 4, stab.Text + "."));
            }
            // The plan bracing, at most three.
            foreach (var pb in f.PlanBracing.Take(3))
            {
                pieces.Add((order++, 4, pb.Text + "."));
            }
            // How members are joined: components and connections made by hand, kept short.
            var cannedConnections = new List<string>();
            int cannedChars = 0;
            foreach (var use in f.Connections.Where(u => u.Kind == "component" || u.Kind == "by hand").Take(10))
            {
                string s = use.Label + " x" + use.Count.ToString(CultureInfo.InvariantCulture)
                    + (use.Kind == "by hand" ? (use.Analysed is int a1 ? " (" + a1.ToString(CultureInfo.InvariantCulture) + " analysed, the rest alike)" : string.Empty) : " (component)");
                // At least five connection labels are always kept. After that, a label is added
                // only while the running total stays within 500 characters. At most ten are ever
                // read.
                if (cannedConnections.Count >= 5 && cannedChars + s.Length > 500)
                {
                    break;
                }
                cannedConnections.Add(s);
                // Two extra characters count the "; " separator between labels.
                cannedChars += s.Length + 2;
            }
            if (cannedConnections.Count > 0)
            {
                pieces.Add((order++, 6, "Connections (by hand unless a component): " + string.Join("; ", cannedConnections) + "."));
            }
            // Unfinished member ends, with bracing crossings and cantilevers noted as not unfinished.
            {
                string crossings = f.BracingCrossings > 0
                    ? " Not unfinished: " + f.BracingCrossings.ToString(CultureInfo.InvariantCulture) + " place(s) where bracing passes another member with nothing joining them" + (f.BracingCrossingsMost != null ? " (" + f.BracingCrossingsMost + ")." : ".")
                    : string.Empty;
                // Crossings and cantilevers are added after either the unfinished or the finished
                // sentence, so they appear whichever case holds.
                string note = f.CantileversText == null ? crossings : crossings + " Not unfinished: " + f.CantileversText + ", free beyond their last support by at most half the back-span.";
                if (f.UnfinishedCount > 0)
                {
                    pieces.Add((order++, 2, "Looks unfinished (" + f.UnfinishedCount.ToString(CultureInfo.InvariantCulture) + "): "
                        + string.Join("; ", f.UnfinishedGroups.Select(g => g.Text)) + ". Detail in structure.unfinishedGroups." + note));
                }
                else
                {
                    pieces.Add((order++, 2, "Nothing looks unfinished: every member end at another member is connected and every column base has a detail." + note));
                }
            }
            // Member ends that continue outside the scope, or were not checked at its edge;
            // neither counts as unfinished.
            var boundary = new List<string>();
            if (f.EndsOutsideScope > 0)
            {
                boundary.Add(f.EndsOutsideScope.ToString(CultureInfo.InvariantCulture) + " member end(s) continue outside the scope (they meet parts not read here; not counted as unfinished)");
            }
            if (f.EndsOutsideScopeUnchecked > 0)
            {
                boundary.Add(f.EndsOutsideScopeUnchecked.ToString(CultureInfo.InvariantCulture) + " member end(s) at the scope's edge were not checked and may continue outside it");
            }
            if (boundary.Count > 0)
            {
                pieces.Add((order++, 2, string.Join("; ", boundary) + "."));
            }
            // How many of the joints found were analysed in full.
            if (f.JointsAnalysed < f.JointsFound)
            {
                // This sentence appears only when some joints were not analysed in full. At
                // priority 30 it is the first piece dropped when space is short.
                pieces.Add((order++, 30, f.JointsAnalysed.ToString(CultureInfo.InvariantCulture) + " of " + f.JointsFound.ToString(CultureInfo.InvariantCulture) + " joints were analysed in full."));
            }

            // Most useful first, kept short.
            var kept = new List<(int Order, int Priority, string Text)>();
            int chars = 0;
            bool more = false;
            // Pieces are kept by priority (lower first), then by order, and a piece that does not
            // fit is skipped rather than ending the loop, so a shorter piece of lower priority can
            // still fill the space left.
            foreach (var p in pieces.OrderBy(s => s.Priority).ThenBy(s => s.Order))
            {
                // One extra character counts the space that joins this piece to the next one.
                int length = p.Text.Length + 1;
                // Room for the closing " More in structure." is always kept, so adding it later
                // never pushes the paragraph past MaxTextChars.
                if (chars + length + " More in structure.".Length > MaxTextChars)
                {
                    more = true;
                    continue;
                }
                kept.Add(p);
                chars += length;
            }
            // The kept pieces go back into their Order, so the paragraph reads in a fixed sequence
            // whatever their priorities were.
            string text = string.Join(" ", kept.OrderBy(s => s.Order).Select(s => s.Text)) + (more ? " More in structure." : string.Empty);
            // This cut applies only when the first piece alone is longer than the limit; any other
            // paragraph already fits.
            return text.Length > MaxTextChars ? text.Substring(0, MaxTextChars) : text;
        }

        // The order in which kinds of unfinished member ends are listed.
        private static readonly string[] UnfinishedKindOrder =
        {
            "noConnection", "noBase", "freeBeamEnd", "freeBraceEnd", "isolated"
        };

        // A length in metres as millimetres ("3.5" -> 3500).
        internal static double? MetresToMillimetres(string text)
        {
            double m;
            // Parsing uses the invariant culture, so "3.5" means 3.5 m in any locale and gives
            // 3500. Surrounding spaces are trimmed, and text that does not parse gives null.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m)
                ? (double?)(m * 1000d) : null;
        }

        // What a connection says it joins, with "nothing" read as "no connection".
        internal static string ConnectionText(string v)
        {
            return v == "nothing" ? "no connection" : v;
        }

        // Whether an end is connected by hand only, with no component.
        internal static bool IsByHandOnly(StructureEdge e)
        {
            // The connection must be marked connected, have no components, and have text that
            // starts with "by hand", compared case-sensitively.
            return e.Components.Count == 0 && e.Connected && e.Connection.StartsWith("by hand", StringComparison.Ordinal);
        }
    }
}
