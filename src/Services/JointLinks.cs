using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services {
    /// <summary>
    /// How two members meet AT A JOINT — read from the model, so the answer
    /// names the welds, the bolts, and above all THE PLATES THAT LINK THEM.
    /// </summary>
    internal sealed class JointLinks {
        // One part's links cost one backend query; a plate at a busy joint
        // can carry hundreds of welds, all but a handful of them unrelated.
        private const int MaxLinksPerPart = 600;
        // A detail is short: gusset, cleat, fin, bracket. A longer "plate"
        // running along the wall is not one.
        private const double DetailMaxLength = 1000.0;

        private readonly Stopwatch _clock;
        private readonly Dictionary<int, Dictionary<int, Neighbour>> _cache;
        private TimeSpan _budget;

        public JointLinks(TimeSpan budget) {
            _clock  = Stopwatch.StartNew();
            _cache  = new Dictionary<int, Dictionary<int, Neighbour>>();
            _budget = budget;
        }

        /// <summary>
        /// True once the budget is spent: no new neighbours are looked up
        /// after that, though what is already known still answers.
        /// </summary>
        public bool OutOfTime => _clock.Elapsed > _budget;

        /// <summary>
        /// Restart the clock and give it a new budget.
        /// </summary>
        public void Restart(TimeSpan newBudget) {
            // The cache is kept across restarts; only the time budget is reset.
            _budget = newBudget;
            _clock.Restart();
        }

        /// <summary>
        /// The plates that run the force from one member to the other, with
        /// how each end of it is made. Null when nothing links them or the
        /// model could not be read.
        /// </summary>
        public ThroughLink? Between(Part first, Part second) {
            try {
                var a = NeighboursOf(first);
                var b = NeighboursOf(second);
                if (a == null || b == null) return null;
                // Either member's list is enough to prove direct contact.
                var direct = a.ContainsKey(second.Identifier.ID)
                          || b.ContainsKey(first.Identifier.ID);

                // The other member is excluded even when it is short enough to count as a detail,
                // so it never shows up as its own connecting plate.
                var oneSide = a.Values.Where(n => n.Part.Identifier.ID != second.Identifier.ID && IsDetail(n.Part)).ToList();
                var otherSide = b.Values.Where(n => n.Part.Identifier.ID != first.Identifier.ID && IsDetail(n.Part)).ToList();

                // A detail both members touch: three parts in line.
                var chain = new List<LinkedPlate>();
                foreach (var x in oneSide) {
                    if (b.TryGetValue(x.Part.Identifier.ID, out var y) && IsDetail(y.Part)) {
                        chain.Add(Plate(x.Part, How(x), How(y)));
                    }
                }

                // walk holds the side with fewer details; forward, the other side, is indexed by
                // ID so each neighbour found from walk is checked in constant time. Ties walk the
                // second member's side.
                var walkTheLonger = otherSide.Count <= oneSide.Count;
                var walk = walkTheLonger ? otherSide : oneSide;
                var forward = walkTheLonger ? oneSide : otherSide;
                var forwardAt = forward.ToDictionary(n => n.Part.Identifier.ID);

                if (chain.Count == 0) {
                    // Two details, one on each member, that touch each other.
                    foreach (var x in walk.Take(32)) {
                        if (OutOfTime) break;
                        var here = NeighboursOf(x.Part);
                        if (here == null) continue;
                        foreach (var v in here.Values) {
                            if (v.Part.Identifier.ID == x.Part.Identifier.ID) continue;
                            if (!forwardAt.TryGetValue(v.Part.Identifier.ID, out var f)) continue;
                            Neighbour primary;
                            Neighbour secondary;
                            // Plates are always reported from the first member's side to the
                            // second's, whichever list was walked.
                            if (!walkTheLonger) { primary = x; secondary = f; }
                            else { primary = f; secondary = x; }
                            chain.Add(Plate(primary.Part, How(primary), Via(secondary.Part, v)));
                            chain.Add(Plate(secondary.Part, Via(primary.Part, v), How(secondary)));
                            // The first match wins; the search for other paths stops here.
                            return new ThroughLink(chain, direct);
                        }
                    }
                }
                if (chain.Count == 0) {
                    // Two details, one on each member, with a third between them.
                    var ends = new HashSet<int>(oneSide.Concat(otherSide)
                        .Select(n => n.Part.Identifier.ID)) { first.Identifier.ID, second.Identifier.ID };
                    foreach (var x in walk.Take(32)) {
                        if (OutOfTime) break;
                        var here = NeighboursOf(x.Part);
                        if (here == null) continue;
                        // Up to 16 middle plates per detail. Parts already on either side, and the
                        // two members themselves, are left out so a path cannot fold back on
                        // itself.
                        foreach (var v in here.Values.Where(v => !ends.Contains(v.Part.Identifier.ID) && IsDetail(v.Part)).Take(16)) {
                            if (OutOfTime) break;
                            var beyond = NeighboursOf(v.Part);
                            if (beyond == null) continue;
                            foreach (var w in beyond.Values) {
                                if (w.Part.Identifier.ID == x.Part.Identifier.ID) continue;
                                if (!forwardAt.TryGetValue(w.Part.Identifier.ID, out var f)) continue;
                                Neighbour primary;
                                Neighbour secondary;
                                Neighbour toPrimary;
                                Neighbour toSecondary;
                                // Same orientation rule as the two-plate case: primary is on the
                                // first member's side. The middle plate's two links are swapped to
                                // match.
                                if (!walkTheLonger) { primary = x; secondary = f; toPrimary = v; toSecondary = w; }
                                else { primary = f; secondary = x; toPrimary = w; toSecondary = v; }
                                chain.Add(Plate(primary.Part, How(primary), Via(v.Part, toPrimary)));
                                chain.Add(Plate(v.Part, Via(primary.Part, toPrimary), Via(secondary.Part, toSecondary)));
                                chain.Add(Plate(secondary.Part, Via(v.Part, toSecondary), How(secondary)));
                                return new ThroughLink(chain, direct);
                            }
                        }
                    }
                }
                string? assemblyOf = null;
                if (chain.Count == 0 && !direct) {
                    // Through a member of one side's own assembly.
                    var through = ThroughAssembly(second, first, b, ownIsPrimary: false);
                    if (through != null) {
                        chain.AddRange(through);
                        assemblyOf = "secondary";
                    } else {
                        through = ThroughAssembly(first, second, a, ownIsPrimary: true);
                        if (through != null) {
                            chain.AddRange(through);
                            assemblyOf = "primary";
                        }
                    }
                }
                if (chain.Count > 0) return new ThroughLink(chain, direct) { AssemblyOf = assemblyOf };
                // No plate between them: they touch each other directly, or
                // nothing was found.
                return direct ? new ThroughLink(Array.Empty<LinkedPlate>(), true) : null;
            }
            catch (Exception ex) when (ex is not WorkPlaneRestoreException) { return null; }
        }

        private int? AssemblyOf(Part part) {
            var key = part.Identifier.ID;
            if (_assemblyOf.TryGetValue(key, out var known)) return known;
            int? id;
            try { id = part.GetAssembly()?.Identifier.ID; }
            catch (Exception ex) when (ex is not WorkPlaneRestoreException) { id = null; }
            // A failed assembly read is stored as null too, so it is never asked again.
            _assemblyOf[key] = id;
            return id;
        }

        private readonly Dictionary<int, int?> _assemblyOf = new();

        /// <summary>
        /// Connect <paramref name="other"/> through a member of
        /// <paramref name="own"/>'s assembly: that member meets the other one
        /// directly, or by a plate between them. Asked only once the main walk
        /// has nothing, so the common joints keep their price.
        /// </summary>
        private List<LinkedPlate>? ThroughAssembly(
            Part own, Part other, Dictionary<int, Neighbour> ownNeighbours, bool ownIsPrimary) {
            var joining = ownNeighbours.Values
                .Where(n => n.Part.Identifier.ID != other.Identifier.ID && !IsDetail(n.Part))
                .Take(16).ToList();
            // When both members are in the same assembly this path adds nothing, so it returns
            // null.
            if (joining.Count == 0 || AssemblyOf(own) is not int asm
                || AssemblyOf(other) == asm) return null;
            foreach (var mate in joining) {
                if (OutOfTime) return null;
                if (AssemblyOf(mate.Part) != asm) continue;
                var mateNeighbours = NeighboursOf(mate.Part);
                if (mateNeighbours == null) continue;
                if (mateNeighbours.TryGetValue(other.Identifier.ID, out var direct)) {
                    // The assembly mate touches the other member itself, so no extra plate sits
                    // between them.
                    return OneDown(mate, How(direct), null, ownIsPrimary);
                }
                foreach (var x in mateNeighbours.Values.Where(v => v.Part.Identifier.ID != own.Identifier.ID
                            && v.Part.Identifier.ID != other.Identifier.ID && IsDetail(v.Part)).Take(16)) {
                    var xNeighbours = NeighboursOf(x.Part);
                    if (xNeighbours == null
                        || !xNeighbours.TryGetValue(other.Identifier.ID, out var y)) continue;
                    // A plate's first link always points toward the primary member, so the order
                    // of the two strings depends on which side owns the assembly.
                    var via = ownIsPrimary ? Plate(x.Part, Via(mate.Part, x), How(y))
                                           : Plate(x.Part, How(y), Via(mate.Part, x));
                    return OneDown(mate, Via(x.Part, x), via, ownIsPrimary);
                }
            }
            return null;
        }

        private static List<LinkedPlate> OneDown(Neighbour mate, string mateToOther, LinkedPlate? via, bool ownIsPrimary) {
            var ownWay = How(mate) + " (the same assembly)";
            var plates = new List<LinkedPlate> {
                ownIsPrimary ? Plate(mate.Part, ownWay, mateToOther) : Plate(mate.Part, mateToOther, ownWay)
            };
            if (via != null) plates.Add(via);
            return plates;
        }

        /// <summary>
        /// Welded and Bolted are never both false, because add always sets one of them, so "bolted"
        /// is the only case left here.
        /// </summary>
        private static string How(Neighbour n) => n.Welded && n.Bolted ? "welded and bolted"
                                                : !n.Bolted ? "welded"
                                                : "bolted";

        private static string Describe(Part p)
            => (p.Profile?.ProfileString ?? "plate").Trim();

        private static string Via(Part p, Neighbour link) => "via " + Describe(p) + " (" + How(link) + ")";

        private static LinkedPlate Plate(Part p, string toPrimary, string toSecondary)
            => new LinkedPlate(p.Identifier.ID, p.Identifier.GUID.ToString(), Describe(p), toPrimary, toSecondary);

        /// <summary>
        /// The part is a plate or a detail — a gusset, a cleat, a fin —
        /// rather than a member of the structure. Judged by length: a
        /// member of the structure is long, a detail is short.
        /// </summary>
        internal static bool IsDetail(Part p) {
            // Anything that is not a beam, such as a contour plate, counts as a detail.
            if (p is not Beam b) return true; // a plate object is a plate
            // A beam modelled with a plate profile is a plate whatever its length.
            if (Learn.DesignRules.IsPlateProfile(b.Profile?.ProfileString)) return true;
            var dx = b.EndPoint.X - b.StartPoint.X;
            var dy = b.EndPoint.Y - b.StartPoint.Y;
            var dz = b.EndPoint.Z - b.StartPoint.Z;
            // Length is measured straight from start to end. A beam from (0,0,0) to (600,800,0) is
            // 1000 long, which still counts as a detail because the limit is inclusive.
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= DetailMaxLength;
        }

        /// <summary>
        /// The parts welded or bolted to this one, and whether each is
        /// welded, bolted, or both — gathered once and kept for the rest of
        /// the run, because a joint is walked from both sides.
        /// </summary>
        private Dictionary<int, Neighbour>? NeighboursOf(Part part) {
            var id = part.Identifier.ID;
            if (_cache.TryGetValue(id, out var cached)) return cached;
            // Cached answers still come back after the budget is spent; only new lookups stop.
            if (OutOfTime) return null;

            var found = new Dictionary<int, Neighbour>();
            void add(ModelObject? other, bool welded) {
                if (other is not Part p || p.Identifier.ID == id) return;
                var key = p.Identifier.ID;
                // One pair can be joined by both a weld and a bolt group, so the flags are OR-ed
                // together rather than overwritten. Every entry has at least one flag set.
                found[key] = found.TryGetValue(key, out var n)
                    ? n with { Welded = n.Welded || welded, Bolted = n.Bolted || !welded }
                    : new Neighbour(p, welded, !welded);
            }

            try {
                var welds = part.GetWelds();
                var wn = 0;
                // MoveNext comes first, so the count only caps how many welds are taken, at about
                // MaxLinksPerPart; the rest of a busy plate's welds are never read.
                while (welds != null && welds.MoveNext() && wn++ < MaxLinksPerPart)
                    if (welds.Current is BaseWeld w)
                        add(w.MainObject?.Identifier.ID == id ? w.SecondaryObject : w.MainObject, true);

                var bolts = part.GetBolts();
                var bn = 0;
                while (bolts != null && bolts.MoveNext() && bn++ < MaxLinksPerPart) {
                    if (bolts.Current is not BoltGroup b) continue;
                    add(b.PartToBeBolted, false);
                    add(b.PartToBoltTo, false);
                    foreach (var extra in b.OtherPartsToBolt?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                        add(extra, false);
                }
            }
            catch (Exception ex) when (ex is not WorkPlaneRestoreException) {
                // A failed read is remembered as null, so the next request for this part hits the
                // cache and returns null again without another backend query.
                _cache[id] = null!;
                return null;
            }

            _cache[id] = found;
            return found;
        }

        private sealed record Neighbour(Part Part, bool Welded, bool Bolted);
    }
}
