/*
 * Answers DXF read requests by loading a parsed drawing and building the requested views from it.
 * The parsed drawing is kept in a one-entry cache keyed by path, length and UTC write time. A
 * per-request Runner expands model-space block inserts depth-first into world items, then builds
 * each requested kind as a filtered, paged list. Every expansion in one request, including the
 * block listing's local expansions, draws on one shared ExpandContext, so the step budget, wall
 * clock and item cap apply to the whole request. Output coordinates are (DXF minus origin) times
 * scale, rounded to two decimals. Cap records totals and truncated kinds, and these feed the
 * notes, the message and nextOffset, so AddNotes and Message run after all lists are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Dxf
{
    /// <summary>The DXF reader behind the read tool: a structured, filterable summary of a DXF file -
    /// layers, lines (model space with block inserts expanded), polylines with bulges, arcs and circles,
    /// block inserts and definitions, dimensions, texts, plate outlines with a plate list grouped by
    /// size, and member centre lines - in world coordinates, past the requested origin and scale.
    /// Parsed drawings are cached per path, length and last-write time.</summary>
    internal static class DxfReadOperations
    {
        // what kinds (accepted by the parameter whole; "all" is everything)
        public const string Summary = "summary";
        public const string Lines = "lines";
        public const string Polylines = "polylines";
        public const string Circles = "circles";
        public const string Inserts = "inserts";
        public const string BlocksKind = "blocks";
        public const string Dimensions = "dimensions";
        public const string Texts = "texts";
        public const string Plates = "plates";
        public const string MembersKind = "members";
        /// <summary>
        /// The canonical kind names, in output order. ParseWhat returns this array whole for "all"
        /// and lists it in its error message, so a new kind must be added here as well as to
        /// ParseWhat's switch.
        /// </summary>
        public static readonly string[] AllKinds =
        {
            Summary, Lines, Polylines, Circles, Inserts, BlocksKind, Dimensions, Texts, Plates, MembersKind,
        };

        // safeguards: nested inserts multiply expansions, so the item count alone is not enough: a step
        // budget is the real cap, with a wall-clock guard. Both fail safe: what was expanded is returned,
        // with a note explaining the rest.
        private const int MaxDepth = 8;
        /// <summary>
        /// Cap on world items produced by all expansions of one request. Expand checks it before
        /// each add and sets Capped, which stops every enclosing loop.
        /// </summary>
        private const int MaxExpandedItems = 300000;
        /// <summary>Placements plus entity visits tolerated per file. A visit costs roughly as much as
        /// producing an item, so this bounds both halves of the walk uniformly.</summary>
        internal const long MaxExpandSteps = 1000000;
        /// <summary>
        /// Wall-clock limit in seconds. ExpandContext.Spend checks it only on every 4096th step.
        /// </summary>
        internal const int MaxExpandSeconds = 20;
        /// <summary>
        /// Vertex and bulge lists of one polyline item are cut to this many entries; the length and
        /// extents are still computed from the whole polyline.
        /// </summary>
        private const int MaxVerticesPerItem = 200;

        // whole-file summaries must stay usable: block definitions in the summary and plate vertex lists
        // are capped.
        private const int MaxSummaryBlocks = 50;
        /// <summary>
        /// A plate lists its vertices only when it has at most this many; beyond that the vertex
        /// list is null and only the count is reported.
        /// </summary>
        private const int MaxPlateVertices = 64;

        // read cache: one file answers many requests in a row, so the parsed drawing is kept for as long
        // as the path, length and last-write time hold.
        private static (string Path, long Length, DateTime Time, DxfDocument Doc)? _cache;
        private static readonly object CacheGate = new object();

        /// <summary>
        /// Accepts a comma-, semicolon-, space-, pipe- or plus-separated list of kinds and their
        /// aliases, case-insensitively, and returns the canonical names without duplicates in
        /// first-seen order. For example, "lines, holes+dims" gives lines, circles, dimensions.
        /// </summary>
        public static IReadOnlyCollection<string> ParseWhat(string what)
        {
            var kinds = new List<string>();
            // Null or blank input means the summary alone.
            foreach (var part in (string.IsNullOrWhiteSpace(what) ? Summary : what)
                         .Split(new[] { ',', ';', ' ', '|', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string kind;
                switch (part.Trim().ToLowerInvariant())
                {
                    case "all":
                    case "everything": kind = "all"; break;
                    case Summary:
                    case "overview":
                    case "layers": kind = Summary; break;
                    case "line":
                    case Lines: kind = Lines; break;
                    case "polyline":
                    case "lwpolyline":
                    case "outlines":
                    case Polylines:
                    case "lwpolylines": kind = Polylines; break;
                    case "arc":
                    case "arcs":
                    case Circles:
                    case "circle":
                    case "holes": kind = Circles; break;
                    case "insert":
                    case Inserts:
                    case "blockrefs":
                    case "references": kind = Inserts; break;
                    case "block":
                    case BlocksKind: kind = BlocksKind; break;
                    case "dimension":
                    case "dimensions":
                    case "dim":
                    case "dims": kind = Dimensions; break;
                    case "text":
                    case Texts:
                    case "mtext":
                    case "labels": kind = Texts; break;
                    case "plate":
                    case Plates:
                    case "rectangles": kind = Plates; break;
                    case "member":
                    case MembersKind:
                    case "truss":
                    case "centrelines":
                    case "centerlines": kind = MembersKind; break;
                    default: kind = null; break;
                }
                // Any unknown word fails the whole call with an ArgumentException that names the
                // offending part.
                if (kind == null)
                {
                    throw new ArgumentException("what: '" + part + "' is not one of "
                                                + string.Join(", ", AllKinds) + " (or all).");
                }
                // "all" returns every kind at once, and any parts after it are not examined.
                if (kind == "all")
                {
                    return AllKinds;
                }
                if (!kinds.Contains(kind))
                {
                    kinds.Add(kind);
                }
            }
            // Input made only of separators, such as ",;", splits into nothing and falls back to
            // the summary.
            return kinds.Count > 0 ? kinds : new List<string> { Summary };
        }

        /// <summary>
        /// Returns the cached document when the path (compared case-insensitively), length and UTC
        /// last-write time all match; otherwise it parses the file again.
        /// </summary>
        public static DxfDocument Load(string path)
        {
            var info = new FileInfo(path);
            // The lock only guards reading and replacing the tuple. The parse itself runs outside
            // it, so two concurrent calls for an uncached file can both parse, and the later store
            // replaces the earlier one.
            lock (CacheGate)
            {
                if (_cache.HasValue
                    && string.Equals(_cache.Value.Path, path, StringComparison.OrdinalIgnoreCase)
                    && _cache.Value.Length == info.Length
                    && _cache.Value.Time == info.LastWriteTimeUtc)
                {
                    return _cache.Value.Doc;
                }
            }
            var doc = DxfReader.Read(path, 2000000);
            // Drawings over 20 MiB are not cached, so each request for them parses the file again.
            if (info.Length <= 20 * 1024 * 1024)
            {
                lock (CacheGate)
                {
                    _cache = (path, info.Length, info.LastWriteTimeUtc, doc);
                }
            }
            return doc;
        }

        /// <summary>
        /// Parses (or takes from cache) the file named in the request, then queries it.
        /// </summary>
        public static DxfReadResultDto Read(DxfReadRequest request)
        {
            return Query(Load(request.Path), request);
        }

        /// <summary>The filtered answer for a drawing already parsed. Filters, paging and scaling all
        /// live here; <see cref="Load"/> only makes the parse cheap across repeated requests.</summary>
        public static DxfReadResultDto Query(DxfDocument doc, DxfReadRequest request)
        {
            var runner = new Runner(doc, request);
            return runner.Run();
        }

        /// <summary>
        /// One drawable item in world (DXF) coordinates. Block is null for model-space entities and
        /// otherwise holds the slash-joined block path. Insert is the index of the model-space
        /// insert it came from, or -1 for a block's local expansion.
        /// </summary>
        private sealed record WorldItem(DxfEntity Source, DxfGeom Geom, string Layer, string Block, int? Insert);

        /// <summary>Shared across every expansion of one read, so nested inserts and block repetition
        /// count once against the budget instead of restarting it per definition or level.</summary>
        private sealed class ExpandContext
        {
            /// <summary>
            /// World items produced so far, checked against MaxExpandedItems.
            /// </summary>
            public int Items;
            /// <summary>
            /// Set once the item cap is hit. Expand and its loops then stop adding.
            /// </summary>
            public bool Capped;
            public bool BudgetSpent;
            public long Steps;
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public int DepthCut;
            /// <summary>
            /// Names of blocks referenced but not defined, collected for one note (at most ten are
            /// shown).
            /// </summary>
            public readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>One unit of work (a block entity or an array placement). False stops the walk:
            /// the step budget is dealt out, or the wall clock has spoken for this request.</summary>
            public bool Spend()
            {
                if (BudgetSpent)
                {
                    return false;
                }
                // && binds tighter than ||: the step limit is checked on every call, the clock
                // only when Steps is a multiple of 4096. The step that trips either limit is
                // counted but not done, which is why AddNotes reports Steps - 1.
                if (++Steps > MaxExpandSteps || Steps % 4096 == 0 && Clock.Elapsed.TotalSeconds > MaxExpandSeconds)
                {
                    BudgetSpent = true;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Holds one request's state. It is created per Query, and its counters, notes and block
        /// scales must not be shared between requests.
        /// </summary>
        private sealed class Runner
        {
            private DxfDocument doc;
            private DxfReadRequest req;
            private readonly ExpandContext _ctx;
            private readonly List<string> _notes;
            private readonly Dictionary<string, int> _counts;
            private readonly List<string> _truncated;
            private readonly Regex[] _blockPatterns;
            /// <summary>
            /// Magnification of the first model-space insert of each block, filled by
            /// ComputeBlockUse and read by BlockDto to choose local precision.
            /// </summary>
            private Dictionary<string, double> _insertScale;
            /// <summary>
            /// Blocks reachable from model space through inserts, direct or nested, filled by
            /// ComputeBlockUse.
            /// </summary>
            private HashSet<string> _usedBlocks;
            /// <summary>
            /// Decimal places used by L. BlockDto sets it before it expands and lists each block,
            /// so its value belongs to the block being listed at the time.
            /// </summary>
            private int _localDecimals;
            private readonly HashSet<string> _layers;
            public Runner(DxfDocument doc, DxfReadRequest req)
            {
                this.doc = doc;
                this.req = req;
                _ctx = new ExpandContext();
                _notes = new List<string>();
                _counts = new Dictionary<string, int>(StringComparer.Ordinal);
                _truncated = new List<string>();
                // Null when no block filter was given, which BlockWanted reads as every block.
                _blockPatterns = req.Blocks?.Select(Wildcard).ToArray();
                _insertScale = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                _usedBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _localDecimals = 2;
                // Null means every layer. Names are matched case-insensitively.
                _layers = req.Layers == null ? null : new HashSet<string>(req.Layers, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>Model space in: expanded blocks, everything in world coordinates (past the origin
            /// and scale); each requested kind filtered by layer and region, then paged.</summary>
            public DxfReadResultDto Run()
            {
                // Plain model-space geometry: not inserts, not dimensions.
                var direct = new List<WorldItem>();
                // Each model-space insert with its position among the inserts, its expanded world
                // items and their box. All inserts are expanded here regardless of filters, so
                // their boxes exist for the summary and the insert list.
                var inserts = new List<(DxfEntity E, int Index, List<WorldItem> Items, Box2 Box)>();
                var dims = new List<DxfEntity>();
                foreach (var e in doc.Entities)
                {
                    if (e.Insert != null)
                    {
                        var items = new List<WorldItem>();
                        // This index is the stable insert number carried by every item the insert
                        // produced and reported by InsertDto, independent of later filters.
                        var index = inserts.Count;
                        if (doc.Blocks.TryGetValue(e.Insert.Block, out var block))
                        {
                            // One placement per array cell. Each placement costs a budget step, so
                            // a large array cannot bypass the step limit.
                            foreach (var placement in e.Insert.Placements(block.Base))
                            {
                                if (!_ctx.Spend())
                                {
                                    break;
                                }
                                // An ACAD_TABLE model entity is expanded in text-only mode, so
                                // only its text items are kept.
                                Expand(block, placement, e.Layer, block.Name, index, 1, items, IsTable(e));
                            }
                        }
                        else
                        {
                            _ctx.Missing.Add(e.Insert.Block);
                        }
                        var box = Box2.Empty;
                        foreach (var it in items)
                        {
                            box.Add(it.Geom.Box());
                        }
                        // An insert that produced nothing (undefined or empty block, or budget
                        // spent) still gets a point box at its insert position, so region filters
                        // and the summary can place it.
                        if (box.IsEmpty)
                        {
                            box.Add(e.Insert.Position);
                        }
                        inserts.Add((e, index, items, box));
                    }
                    else if (e.Dimension != null)
                    {
                        dims.Add(e);
                    }
                    else if (e.Geometry != null)
                    {
                        direct.Add(new WorldItem(e, e.Geometry, e.Layer, null, null));
                    }
                }
                // Must run before the summary and block list, which both read _insertScale and
                // _usedBlocks.
                ComputeBlockUse(inserts.Select(i => i.E).ToList());

                var world = new List<WorldItem>(direct);
                // With ExpandBlocks off, block content never enters the lines, polylines, circles,
                // texts, plates or members lists; the inserts are still listed with their boxes.
                if (req.ExpandBlocks)
                {
                    foreach (var it in inserts)
                    {
                        if (BlockWanted(it.E.Insert.Block))
                        {
                            world.AddRange(it.Items);
                        }
                    }
                }

                // What arrives already parsed into canonical kind names (see ParseWhat).
                var wants = new HashSet<string>(req.What, StringComparer.Ordinal);

                // The summary counts inserts as single entities with their boxes and does not use
                // the expanded world items.
                DxfSummaryDto summary = wants.Contains(Summary)
                    ? BuildSummary(direct, inserts.Select(i => (i.E, i.Box)).ToList(), dims)
                    : null;

                var lines = wants.Contains(Lines)
                    ? Cap(Lines, world.Where(w => w.Geom is GLine && Wanted(w.Layer, w.Geom.Box())).Select(LineDto))
                    : null;
                var polys = wants.Contains(Polylines)
                    ? Cap(Polylines, world.Where(w => w.Geom is GPoly && Wanted(w.Layer, w.Geom.Box())).Select(PolyDto))
                    : null;
                var circles = wants.Contains(Circles)
                    ? Cap(Circles, world.Where(w => w.Geom is GArc && Wanted(w.Layer, w.Geom.Box())).Select(ArcDto))
                    : null;
                var insertDtos = wants.Contains(Inserts)
                    ? Cap(Inserts, inserts.Where(i => BlockWanted(i.E.Insert.Block) && Wanted(i.E.Layer, i.Box)).Select(i => InsertDto(i.E, i.Index, i.Box)))
                    : null;
                // The block list applies the block filter only. Layer and region do not narrow
                // definitions.
                var blocks = wants.Contains(BlocksKind) ? BlockList(inserts.Select(i => i.E).ToList()) : null;
                var dimDtos = wants.Contains(Dimensions)
                    ? Cap(Dimensions, dims.Select((d, i) => (E: d, Index: i)).Where(x => Wanted(x.E.Layer, DimBox(x.E.Dimension))).Select(x => DimensionDto(x.E, x.Index)))
                    : null;
                var texts = wants.Contains(Texts)
                    ? Cap(Texts, world.Where(w => w.Geom is GText && (w.Block == null || w.Source.Type != "ATTDEF") && Wanted(w.Layer, w.Geom.Box())).Select(TextDto))
                    : null;
                List<DxfPlateDto> plates = null;
                List<DxfPlateSizeDto> plateSizes = null;
                if (wants.Contains(Plates))
                {
                    // Plates come from world items, so block content counts only when expanded and
                    // its block is wanted; the region test uses each plate's own world box.
                    var hits = FindPlates(world).Where(p => Wanted(p.Layer, p.Box)).ToList();
                    // Groups by shape plus the formatted size. A 300 by 200 rectangle gives the
                    // key "300 x 200". The groups are ordered by count, then by size text, and the
                    // full set of hits is counted before Cap pages the plate list itself.
                    plateSizes = hits.GroupBy(p => (p.Dto.Shape, Fmt(p.Dto.Length) + " x " + Fmt(p.Dto.Breadth)))
                        .Select(g => new DxfPlateSizeDto(g.Key.Item2, g.Key.Item1, g.Count()))
                        .OrderByDescending(s => s.Count).ThenBy(s => s.Size, StringComparer.Ordinal).ToList();
                    plates = Cap(Plates, hits.Select(p => p.Dto));
                }
                List<DxfMemberDto> members = null;
                List<DxfUnpairedDto> unpaired = null;
                IReadOnlyList<double> memberWidths = null;
                if (wants.Contains(MembersKind))
                {
                    (members, unpaired, memberWidths) = FindMembers(world);
                }
                var sheets = SheetPdfs.Find(doc.Path);
                // The PDF hint is only added when the summary was asked for.
                AddNotes(sheets, wants.Contains(Summary));
                var file = FileInfo(doc.Entities.Count, sheets);
                return new DxfReadResultDto(true, Message(file, summary), file, summary, lines, polys, circles,
                    insertDtos, blocks, dimDtos, texts, plates, plateSizes,
                    _counts.Count == 0 ? null : _counts,
                    _truncated.Count == 0 ? null : _truncated,
                    _notes.Count == 0 ? null : _notes,
                    members, unpaired, memberWidths,
                    _truncated.Count == 0 ? (int?)null : req.Offset + req.Limit);
            }

            private static bool IsTable(DxfEntity e)
            {
                return e.Type == "ACAD_TABLE";
            }

            /// <summary>Depth-first insert walk. A block entity on layer 0 takes the insert's layer;
            /// anything else keeps its own. Placements are composed down the levels, and the depth cap
            /// guards against recursive inserts.</summary>
            private void Expand(DxfBlock block, Affine2 m, string parentLayer, string path, int insertIndex,
                int depth, List<WorldItem> sink, bool textOnly = false)
            {
                foreach (var e in block.Entities)
                {
                    if (_ctx.Capped || !_ctx.Spend())
                    {
                        break;
                    }
                    // Layer-0 inheritance chains down: the resolved layer is passed as the parent
                    // of nested inserts, so a layer-0 entity two levels deep takes the nearest
                    // non-0 layer above it.
                    var layer = e.Layer == "0" ? parentLayer : e.Layer;
                    if (e.Insert != null)
                    {
                        if (!doc.Blocks.TryGetValue(e.Insert.Block, out var child))
                        {
                            _ctx.Missing.Add(e.Insert.Block);
                            continue;
                        }
                        // Run calls at depth 1, so nested inserts are expanded down to depth 8. An
                        // insert met at depth 8 is skipped and counted in DepthCut.
                        if (depth >= MaxDepth)
                        {
                            _ctx.DepthCut++;
                            continue;
                        }
                        foreach (var placement in e.Insert.Placements(child.Base))
                        {
                            if (_ctx.Capped)
                            {
                                break;
                            }
                            if (!_ctx.Spend())
                            {
                                break;
                            }
                            // once inside a table, only its text is kept (the border lines would flood
                            // the lists)
                            Expand(child, m.Compose(placement), layer, path + "/" + child.Name, insertIndex,
                                depth + 1, sink, textOnly || IsTable(e));
                        }
                        continue;
                    }
                    // Entities without geometry are dropped, and in text-only mode so is
                    // everything that is not text.
                    if (e.Geometry == null || textOnly && !(e.Geometry is GText))
                    {
                        continue;
                    }
                    // The cap is checked before the add. Hitting it sets Capped and returns at
                    // once; the callers' loops then see Capped and stop too.
                    if (_ctx.Items >= MaxExpandedItems)
                    {
                        _ctx.Capped = true;
                        return;
                    }
                    _ctx.Items++;
                    // The geometry is transformed into the caller's frame: world for Run, the
                    // block's own frame for Local.
                    sink.Add(new WorldItem(e, e.Geometry.Transform(m), layer, path, insertIndex));
                }
            }

            /// <summary>One block definition expanded in the block's own frame, with nested inserts and
            /// their arrays exploded - no origin, scale or filters.</summary>
            private List<WorldItem> Local(DxfBlock block)
            {
                var items = new List<WorldItem>();
                // Identity transform, layer "0", insert index -1. It uses the same ExpandContext
                // as Run, so listing blocks spends the same budget and item cap as the model-space
                // expansion.
                Expand(block, Affine2.Identity, "0", block.Name, -1, 1, items);
                return items;
            }

            private bool LayerWanted(string layer)
            {
                return _layers == null || _layers.Contains(layer);
            }

            private bool BlockWanted(string block)
            {
                // Any one matching pattern is enough.
                return _blockPatterns == null || _blockPatterns.Any(r => r.IsMatch(block));
            }

            /// <summary>Layer list and region: an item counts when it intersects the query box, or with
            /// RegionInside when it lies fully within it.</summary>
            private bool Wanted(string layer, Box2 worldBox)
            {
                if (!LayerWanted(layer))
                {
                    return false;
                }
                if (req.Region == null)
                {
                    return true;
                }
                // The region is given in output coordinates, so the item's box goes through origin
                // and scale before the test. An item with an empty box goes to OutBox unchanged.
                var box = OutBox(worldBox);
                return req.RegionInside ? box.Inside(req.Region.Value) : box.Intersects(req.Region.Value);
            }

            /// <summary>'*' and '?' as wildcards, matched case-insensitively against the whole name.</summary>
            private static Regex Wildcard(string pattern)
            {
                // Escaping first and then turning the escaped "\*" and "\?" back into ".*" and "."
                // leaves every other character literal. For example, "BEAM*" matches "beam-01" but
                // not "xbeam".
                return new Regex("^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            /// <summary>Pages one kind: skip offset, take limit, count everything so truncation is visible.</summary>
            private List<T> Cap<T>(string kind, IEnumerable<T> items)
            {
                var taken = new List<T>();
                int total = 0;
                foreach (var item in items)
                {
                    total++;
                    // Items are counted from 1. With offset 10 and limit 5 over 30 items, items 11
                    // to 15 are taken, counts records 30, and since 30 is more than 15 the kind is
                    // marked truncated.
                    if (total > req.Offset && taken.Count < req.Limit)
                    {
                        taken.Add(item);
                    }
                }
                _counts[kind] = total;
                // Truncated only when items exist past the returned page; items skipped before the
                // offset do not count.
                if (total > req.Offset + taken.Count)
                {
                    _truncated.Add(kind);
                }
                return taken;
            }

            private static double R(double v)
            {
                var r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
                // -0.0 equals 0.0, so this returns a positive zero and no "-0" reaches the output.
                return r == 0.0 ? 0.0 : r;
            }

            private DxfXYDto Out(DxfVec p)
            {
                // Output point: (DXF minus origin) times scale, rounded to 2 decimals.
                return new DxfXYDto(R((p.X - req.Origin.X) * req.Scale), R((p.Y - req.Origin.Y) * req.Scale));
            }

            private DxfVec OutRaw(DxfVec p)
            {
                // The same mapping as Out without rounding, for boxes and for member segments that
                // are measured further.
                return new DxfVec((p.X - req.Origin.X) * req.Scale, (p.Y - req.Origin.Y) * req.Scale);
            }

            private Box2 OutBox(Box2 box)
            {
                if (box.IsEmpty)
                {
                    return box;
                }
                var b = Box2.Empty;
                // Only the two corners are mapped. Box2.Add orders them, so a negative scale that
                // swaps min and max still gives a valid box.
                b.Add(OutRaw(new DxfVec(box.MinX, box.MinY)));
                b.Add(OutRaw(new DxfVec(box.MaxX, box.MaxY)));
                return b;
            }

            private DxfExtentsDto Extents(Box2 worldBox)
            {
                // An empty box gives null extents, not zeros.
                if (worldBox.IsEmpty)
                {
                    return null;
                }
                var box = OutBox(worldBox);
                return new DxfExtentsDto(new DxfXYDto(R(box.MinX), R(box.MinY)),
                    new DxfXYDto(R(box.MaxX), R(box.MaxY)), R(box.Width), R(box.Height));
            }

            /// <summary>Precision matched to a block's scale: at a small insert scale, 2 decimals would
            /// round a block's local coordinates to zero.</summary>
            private double L(double v)
            {
                // Rounds with the current _localDecimals, so its results depend on which block
                // BlockDto is listing.
                var r = Math.Round(v, _localDecimals, MidpointRounding.AwayFromZero);
                return r == 0.0 ? 0.0 : r;
            }

            private DxfExtentsDto LocalExtents(Box2 box)
            {
                return box.IsEmpty ? null : new DxfExtentsDto(new DxfXYDto(L(box.MinX), L(box.MinY)),
                    new DxfXYDto(L(box.MaxX), L(box.MaxY)), L(box.Width), L(box.Height));
            }

            private static string Fmt(double v)
            {
                // At most two decimals with trailing zeros dropped, in invariant culture: 12.50
                // becomes "12.5", 300.004 becomes "300".
                return R(v).ToString("0.##", CultureInfo.InvariantCulture);
            }

            /// <summary>Direction in degrees: 0 = East, counter-clockwise.</summary>
            private static double Direction(DxfVec v)
            {
                // Atan2 gives radians in -pi..pi, which are converted to degrees and passed to
                // NormalizeDegrees. For example, (0, -1) gives -90 before normalization.
                return R(DxfMath.NormalizeDegrees(Math.Atan2(v.Y, v.X) / (Math.PI / 180)));
            }

            private DxfItemDto LineDto(WorldItem w)
            {
                return ItemDto(w, false);
            }

            private DxfItemDto PolyDto(WorldItem w)
            {
                return ItemDto(w, false);
            }

            private DxfItemDto ArcDto(WorldItem w)
            {
                return ItemDto(w, false);
            }

            /// <summary>One geometry item in world coordinates, or in the block's own frame for the
            /// block listing (<paramref name="local"/>).</summary>
            private DxfItemDto ItemDto(WorldItem w, bool local)
            {
                // Local output uses L precision and block coordinates with no origin or scale.
                // World output uses R and Out, and multiplies lengths by the request scale.
                Func<double, double> round = local ? L : (Func<double, double>)R;
                Func<DxfVec, DxfXYDto> pointOut = local ? p => new DxfXYDto(L(p.X), L(p.Y)) : (Func<DxfVec, DxfXYDto>)Out;
                double lengthScale = local ? 1.0 : req.Scale;
                // Entities inside a block are the definition's own entities, reused by every
                // insert, so their handle is left out for expanded items.
                var handle = w.Block == null ? w.Source.Handle : null;
                // A nullable comparison with null is false, so null stays null. The -1 of local
                // expansions also becomes null.
                var insert = w.Insert >= 0 ? w.Insert : null;
                switch (w.Geom)
                {
                    case GLine line:
                    {
                        return new DxfItemDto("line", w.Layer, pointOut(line.A), pointOut(line.B),
                            round((line.B - line.A).Length * lengthScale), Direction(line.B - line.A),
                            null, null, null, null, null, null, null, null, null, w.Block, insert, handle);
                    }
                    case GPoly poly:
                    {
                        var vertices = poly.V.Take(MaxVerticesPerItem).Select(pointOut).ToList();
                        // Bulges are rounded to 6 places and cut at the same 200 entries as the
                        // vertices.
                        var bulges = poly.HasBulges ? poly.Bulges.Take(MaxVerticesPerItem).Select(b => Math.Round(b, 6)).ToList() : null;
                        var box = poly.Box();
                        return new DxfItemDto(w.Source.Type == "LWPOLYLINE" ? "lwpolyline" : "polyline", w.Layer,
                            null, null,
                            round(poly.Length() * lengthScale), null, vertices, bulges, poly.Closed, null,
                            null, null, null, null, local ? LocalExtents(box) : Extents(box), w.Block, insert, handle);
                    }
                    // An arc that is not a full circle. Its length is sweep in degrees times
                    // pi/180 times R times scale: R 10 over 90 degrees at scale 1 gives 15.71.
                    case GArc arc when !arc.Full:
                    {
                        return new DxfItemDto("arc", w.Layer,
                            pointOut(Point(arc, arc.StartDeg)), pointOut(Point(arc, arc.EndDeg)),
                            round(DxfMath.SweepDegrees(arc.StartDeg, arc.EndDeg) * (Math.PI / 180) * arc.R * lengthScale),
                            null, null, null, null, pointOut(arc.C), round(arc.R * lengthScale),
                            round(2.0 * arc.R * lengthScale), round(arc.StartDeg), round(arc.EndDeg),
                            null, w.Block, insert, handle);
                    }
                    // Full arcs are reported as circles, with centre, radius and diameter only.
                    case GArc arc:
                    {
                        return new DxfItemDto("circle", w.Layer, null, null,
                            null, null,
                            null, null, null, pointOut(arc.C), round(arc.R * lengthScale), round(2.0 * arc.R * lengthScale),
                            null, null, null, w.Block, insert, handle);
                    }
                    case GText text:
                    {
                        // The item kind carries the entity type in lower case and the text, such
                        // as "text: A1".
                        return new DxfItemDto(w.Source.Type.ToLowerInvariant() + ": " + text.Text, w.Layer,
                            pointOut(text.At), null,
                            null, null, null, null, null, null, null, null, null, null,
                            null, w.Block, insert, handle);
                    }
                    case GPoint point:
                    {
                        return new DxfItemDto("point", w.Layer, pointOut(point.At), null,
                            null, null, null, null, null, null, null, null, null, null,
                            null, w.Block, insert, handle);
                    }
                    default:
                    {
                        return new DxfItemDto(w.Source.Type.ToLowerInvariant(), w.Layer, null, null,
                            null, null, null, null, null, null, null, null, null, null,
                            null, w.Block, insert, handle);
                    }
                }
            }

            /// <summary>Point of an arc at a given angle.</summary>
            private static DxfVec Point(GArc a, double deg)
            {
                // Angle in degrees measured counter-clockwise from the +X axis.
                return a.C + new DxfVec(Math.Cos(deg * (Math.PI / 180)), Math.Sin(deg * (Math.PI / 180))) * a.R;
            }

            private DxfTextDto TextDto(WorldItem w)
            {
                var t = (GText)w.Geom;
                // Text height is scaled like a length. Rotation is not, since scale applies evenly
                // to both axes.
                return new DxfTextDto(w.Source.Type, t.Text, w.Layer, Out(t.At), R(t.Height * req.Scale),
                    R(t.RotationDeg), w.Block, w.Insert >= 0 ? w.Insert : null);
            }

            private DxfInsertDto InsertDto(DxfEntity e, int index, Box2 box)
            {
                var d = e.Insert;
                // The sign of OCS determinant times ScaleX times ScaleY marks a mirrored insert.
                // ScaleX -1 with ScaleY 1 under a positive determinant gives a negative product,
                // so mirrored is true.
                var det = d.Ocs.Determinant * d.ScaleX * d.ScaleY;
                // Columns and rows are reported only for an array of more than one cell.
                var arrayed = d.Columns > 1 || d.Rows > 1;
                return new DxfInsertDto(index, d.Block, e.Layer, Out(d.Position),
                    R(DxfMath.NormalizeDegrees(d.Rotation)), Math.Round(d.ScaleX, 6), Math.Round(d.ScaleY, 6),
                    det < 0, Extents(box),
                    arrayed ? (int?)d.Columns : null, arrayed ? (int?)d.Rows : null,
                    d.Attributes is { Count: > 0 } ? d.Attributes : null, e.Handle,
                    IsFarFromPoint(box, d.Position) ? (bool?)true : null);
            }

            private static bool IsFarFromPoint(Box2 box, DxfVec point)
            {
                if (box.IsEmpty)
                {
                    return false;
                }
                // Distance from the point to the box, zero when the point is inside. Each axis
                // takes the larger overshoot, clamped at 0.
                var dx = Math.Max(Math.Max(box.MinX - point.X, point.X - box.MaxX), 0.0);
                var dy = Math.Max(Math.Max(box.MinY - point.Y, point.Y - box.MaxY), 0.0);
                var distance = Math.Sqrt(dx * dx + dy * dy);
                var diag = Math.Sqrt(box.Width * box.Width + box.Height * box.Height);
                // Far means more than the box diagonal and more than 1 unit away. A 10 by 10 box
                // at the origin has diagonal 14.14, so the point (30, 5) lies 20 away and counts
                // as far.
                return distance > Math.Max(diag, 1e-6) && distance > 1.0;
            }

            /// <summary>Which blocks the drawing draws (the model-space placements and what they
            /// include) and the magnification of the first model-space placement of each - computed
            /// once per read.</summary>
            private void ComputeBlockUse(List<DxfEntity> modelInserts)
            {
                // Both sets are rebuilt from scratch, which replaces the empty ones the
                // constructor made.
                _insertScale = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                _usedBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<string>();
                foreach (var e in modelInserts)
                {
                    var d = e.Insert;
                    // Only the first model-space insert of each block sets its magnification, the
                    // geometric mean of the two scales: ScaleX 2 with ScaleY 8 gives 4.
                    if (!_insertScale.ContainsKey(d.Block))
                    {
                        _insertScale[d.Block] = Math.Sqrt(Math.Abs(d.ScaleX * d.ScaleY));
                    }
                    if (_usedBlocks.Add(d.Block))
                    {
                        queue.Enqueue(d.Block);
                    }
                }
                // Breadth-first over nested inserts. HashSet.Add returning false stops cycles and
                // repeats, and undefined blocks are skipped while their name still counts as used.
                while (queue.Count > 0)
                {
                    if (!doc.Blocks.TryGetValue(queue.Dequeue(), out var block))
                    {
                        continue;
                    }
                    foreach (var child in block.Entities.Where(e => e.Insert != null).Select(e => e.Insert.Block))
                    {
                        if (_usedBlocks.Add(child))
                        {
                            queue.Enqueue(child);
                        }
                    }
                }
            }

            /// <summary>Block definitions other than layouts and dimension graphics.</summary>
            private IEnumerable<DxfBlock> UserBlocks()
            {
                return doc.Blocks.Values.Where(b => !b.IsLayout && !b.IsDimensionGraphics);
            }

            private DxfBlockDto BlockDto(DxfBlock block, Dictionary<string, int> insertCounts, bool withEntities)
            {
                // the reading precision follows the block's insert scale, so small-scale blocks do not
                // round to zero
                var local = (_insertScale.TryGetValue(block.Name, out var factor) && factor > 0 ? factor : 1.0) * req.Scale;
                // Decimals are 2 plus the ceiling of log10 of the magnification times the request
                // scale, clamped to 2..8. A factor of 1000 gives 5 decimals, 1 gives 2, and 0.001
                // gives -1, which is raised to 2.
                _localDecimals = Math.Min(8, Math.Max(2, 2 + (int)Math.Ceiling(Math.Log10(Math.Max(local, 1e-9)))));
                // Must come after _localDecimals is set, since ItemDto and LocalExtents below
                // round with L.
                var items = Local(block);
                var box = Box2.Empty;
                foreach (var it in items)
                {
                    box.Add(it.Geom.Box());
                }
                // Counts the definition's own entities by type, with nested inserts as single
                // entities.
                var entities = block.Entities.GroupBy(e => e.Type, StringComparer.Ordinal)
                    .OrderBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count());
                var nested = block.Entities.Where(e => e.Insert != null).Select(e => e.Insert.Block).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                List<DxfItemDto> bodyEntities = null;
                if (withEntities)
                {
                    // Body entities are the first limit items of the local expansion. Offset is
                    // not applied here; a note below reports how many were left out.
                    bodyEntities = items.Take(req.Limit).Select(w => ItemDto(w, true)).ToList();
                    if (items.Count > req.Limit)
                    {
                        _notes.Add("Block " + block.Name + ": " + items.Count + " entities, the first " + req.Limit
                                   + " listed (raise limit for more).");
                    }
                }
                // A block never inserted in model space leaves the count at 0.
                insertCounts.TryGetValue(block.Name, out var inserts);
                // a block drawn far from its own base point also reports where it is drawn, relative to
                // the base
                var far = IsFarFromPoint(box, block.Base);
                DxfExtentsDto offset = null;
                if (far)
                {
                    var off = Box2.Empty;
                    // The offset box is the local box shifted so the base point is the origin.
                    off.Add(new DxfVec(box.MinX - block.Base.X, box.MinY - block.Base.Y));
                    off.Add(new DxfVec(box.MaxX - block.Base.X, box.MaxY - block.Base.Y));
                    offset = LocalExtents(off);
                }
                return new DxfBlockDto(block.Name, block.Entities.Count, entities, inserts,
                    new DxfXYDto(L(block.Base.X), L(block.Base.Y)), LocalExtents(box),
                    nested.Count == 0 ? null : nested, bodyEntities,
                    _usedBlocks.Contains(block.Name) ? (bool?)null : false,
                    far ? (bool?)true : null, offset,
                    Math.Abs(local - 1.0) > 1e-9 ? (double?)Math.Round(local, 6) : null);
            }

            /// <summary>The block definitions: without a pattern the user blocks, with one every
            /// non-layout block it names (then with their entities); the most inserted first, then the
            /// ones the drawing draws, then by name; paged.</summary>
            private List<DxfBlockDto> BlockList(List<DxfEntity> modelInserts)
            {
                var insertCounts = modelInserts.GroupBy(e => e.Insert.Block, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                // With a block pattern, dimension-graphics blocks that match are listed too, and
                // each comes with its entities. Without one, only user blocks are listed and no
                // entities are included.
                var named = _blockPatterns != null;
                IEnumerable<DxfBlock> defined = named ? doc.Blocks.Values.Where(b => !b.IsLayout && BlockWanted(b.Name)) : UserBlocks();
                // Most model-space inserts first, then drawn before undrawn, then by name
                // case-insensitively.
                var ordered = defined.OrderByDescending(b => insertCounts.TryGetValue(b.Name, out var n) ? n : 0)
                    .ThenByDescending(b => _usedBlocks.Contains(b.Name)).ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase);
                // BlockDto runs lazily inside Cap, so every definition in the ordered list is
                // expanded, including those outside the returned page.
                return Cap(BlocksKind, ordered.Select(b => BlockDto(b, insertCounts, named)));
            }

            private DxfSummaryDto BuildSummary(List<WorldItem> direct, List<(DxfEntity E, Box2 Box)> inserts, List<DxfEntity> dims)
            {
                var all = new List<(DxfEntity E, Box2 Box)>();
                all.AddRange(direct.Select(w => (w.Source, w.Geom.Box())));
                all.AddRange(inserts);
                all.AddRange(dims.Select(d => (d, DimBox(d.Dimension))));
                // Model-space entities with no geometry, insert or dimension are counted with
                // empty boxes.
                all.AddRange(doc.Entities.Where(e => e.Geometry == null && e.Insert == null && e.Dimension == null)
                    .Select(e => (e, Box2.Empty)));
                // The layer filter always applies. With a region, boxless entities are dropped and
                // the rest must pass the region test.
                var modelItems = all.Where(x => LayerWanted(x.E.Layer) && (req.Region == null
                    || !x.Box.IsEmpty && Wanted(x.E.Layer, x.Box))).ToList();

                var box = Box2.Empty;
                foreach (var x in modelItems)
                {
                    box.Add(x.Box);
                }
                // Layers referenced by the model but never defined in LAYER still count
                var layerNames = doc.Layers.Select(l => l.Name).ToList();
                foreach (var name in modelItems.Select(x => x.E.Layer))
                {
                    if (!layerNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        layerNames.Add(name);
                    }
                }
                var layers = new List<DxfLayerDto>();
                foreach (var name in layerNames)
                {
                    if (!LayerWanted(name))
                    {
                        continue;
                    }
                    var items = modelItems.Where(x => string.Equals(x.E.Layer, name, StringComparison.OrdinalIgnoreCase)).ToList();
                    var b = Box2.Empty;
                    foreach (var x in items)
                    {
                        b.Add(x.Box);
                    }
                    var meta = doc.Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
                    var entities = items.GroupBy(x => x.E.Type, StringComparer.Ordinal)
                        .OrderBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count());
                    // Off and frozen are reported only when true. Colour and those flags exist
                    // only for table layers, so an undefined layer has neither.
                    layers.Add(new DxfLayerDto(name, items.Count, entities, Extents(b), meta?.Color,
                        meta != null && meta.Off ? (bool?)true : null, meta != null && meta.Frozen ? (bool?)true : null));
                }

                // Counts per block among inserts that passed the filters, most-inserted first.
                var instances = modelItems.Where(x => x.E.Insert != null).Select(x => x.E).ToList()
                    .GroupBy(e => e.Insert.Block, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                // Counts over every model-space insert, unfiltered. These order the definitions
                // and fill their insert counts.
                var allInsertCounts = inserts.GroupBy(e => e.E.Insert.Block, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                var defs = UserBlocks().Where(b => BlockWanted(b.Name))
                    .OrderByDescending(b => allInsertCounts.TryGetValue(b.Name, out var n) ? n : 0)
                    .ThenByDescending(b => _usedBlocks.Contains(b.Name)).ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // The summary lists at most the smaller of limit and 50 definitions, and a flag
                // tells whether more exist.
                var blockCount = Math.Min(req.Limit, MaxSummaryBlocks);
                var blocks = defs.Take(blockCount).Select(b => BlockDto(b, allInsertCounts, false)).ToList();

                return new DxfSummaryDto(modelItems.GroupBy(x => x.E.Type, StringComparer.Ordinal).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count()),
                    Extents(box), layers, instances, defs.Count, blocks, defs.Count > blockCount,
                    defs.Count(b => !_usedBlocks.Contains(b.Name)));
            }
            private (List<DxfMemberDto> Members, List<DxfUnpairedDto> Unpaired, IReadOnlyList<double> Widths) FindMembers(List<WorldItem> world)
            {
                var segments = new List<DxfSegment>();
                int index = 0;
                foreach (var w in world)
                {
                    if (!Wanted(w.Layer, w.Geom.Box()))
                    {
                        continue;
                    }
                    // index counts only items that passed the layer and region test, since skipped
                    // items continue before the increment.
                    int item = index;
                    // A model-space item with a handle gets the handle as its id, for example "H",
                    // or "H.3" for the third edge of a polyline. Block items and items without a
                    // handle get "#" plus their running index.
                    string IdOf(int part) => w.Block == null && w.Source.Handle is { Length: > 0 } handle
                        ? part > 0 ? handle + "." + part : handle
                        : "#" + item + (part > 0 ? "." + part : string.Empty);
                    if (w.Geom is GLine line)
                    {
                        // Segments are in output coordinates (origin and scale applied) and left
                        // unrounded.
                        segments.Add(new DxfSegment(OutRaw(line.A), OutRaw(line.B), w.Layer, IdOf(0)));
                    }
                    else if (w.Geom is GPoly poly && !poly.Closed && !poly.HasBulges)
                    {
                        // each edge of an open, straight polyline is a segment of its own
                        for (int i = 0; i + 1 < poly.V.Length; i++)
                        {
                            segments.Add(new DxfSegment(OutRaw(poly.V[i]), OutRaw(poly.V[i + 1]), w.Layer, IdOf(i + 1)));
                        }
                    }
                    index++;
                }
                var widths = req.Widths is { Count: > 0 }
                    ? (IReadOnlyList<double>)req.Widths
                    : null;
                // Without widths, the pair width is 20 and the merge gap 400. With widths [100,
                // 150], the pair width is max(1, 50) = 50 and the merge gap is 600 unless MergeGap
                // is given.
                double pairWidth = widths != null ? Math.Max(1.0, 0.5 * widths.Min()) : 20.0;
                double mergeGap = req.MergeGap ?? (widths != null ? 4.0 * widths.Max() : 400.0);
                var found = DxfMemberFinder.Find(segments, widths, pairWidth, mergeGap);
                if (found.SegmentsCapped)
                {
                    _notes.Add("members: " + segments.Count + " segments, only the first 5000 were used; narrow with region or layers.");
                }
                if (widths == null)
                {
                    // Without widths, the note either lists the widths detected from the drawing
                    // or says none repeated.
                    _notes.Add(found.DetectedWidths.Count == 0
                        ? "members: no profile width repeats between parallel lines; pass widths [..] (result units) to name the profiles."
                        : "members: widths detected from the drawing (gaps between overlapping parallel lines seen 3+ times): "
                          + string.Join(", ", found.DetectedWidths) + ". Pass widths to fix them.");
                }
                _notes.Add("members: " + found.Members.Count + " centre lines from " + found.SegmentsUsed
                           + " segments; collinear segments up to " + Fmt(mergeGap) + " apart are merged (mergeGap), "
                           + found.Unpaired.Count + " merged line(s) found no partner (unpairedLines).");
                var members = Cap(MembersKind, found.Members);
                // Unpaired lines are cut to the smaller of limit and 100; they are not paged or
                // counted.
                var unpaired = found.Unpaired.Take(Math.Min(req.Limit, 100)).ToList();
                // The returned widths are the caller's own or, failing those, the detected ones.
                return (members, unpaired, widths ?? found.DetectedWidths);
            }

            /// <summary>Bounding box of a dimension: the definition point plus the stored points 13, 14
            /// and 15 - enough for region filters and the summary.</summary>
            private static Box2 DimBox(DxfDimensionData d)
            {
                var box = Box2.Empty;
                box.Add(d.DefPoint);
                // Each optional point widens the box only when present; the definition point is
                // always in it.
                if (d.P13 is DxfVec p13)
                {
                    box.Add(p13);
                }
                if (d.P14 is DxfVec p14)
                {
                    box.Add(p14);
                }
                if (d.P15 is DxfVec p15)
                {
                    box.Add(p15);
                }
                return box;
            }

            /// <summary>
            /// The DXF dimension-type codes 0 to 6. Any other value, including a code with flag
            /// bits still set, reads as unknown.
            /// </summary>
            private static string KindName(int kind)
            {
                switch (kind)
                {
                    case 0: return "linear";
                    case 1: return "aligned";
                    case 2: return "angular";
                    case 3: return "diameter";
                    case 4: return "radius";
                    case 5: return "angular3point";
                    case 6: return "ordinate";
                    default: return "unknown";
                }
            }

            private static bool IsAngular(int kind)
            {
                return kind == 2 || kind == 5;
            }

            /// <summary>Geometry-derived measurement in drawing units (degrees for angular kinds), for
            /// dimensions whose stored value is missing or contradicted by the geometry. A linear
            /// dimension's measured length is its projection on the dimension-line direction.</summary>
            internal static double? Computed(DxfDimensionData d)
            {
                switch (d.Kind)
                {
                    // A linear dimension measures along the dimension-line angle. With P13 (0,0),
                    // P14 (30,40) and angle 0 the result is 30; the aligned kind below gives the
                    // straight distance, 50.
                    case 0:
                        if (d.P13 is DxfVec a13 && d.P14 is DxfVec a14)
                        {
                            var u = new DxfVec(Math.Cos(d.Angle * (Math.PI / 180.0)), Math.Sin(d.Angle * (Math.PI / 180.0)));
                            return Math.Abs(DxfVec.Dot(a14 - a13, u));
                        }
                        return null;
                    case 1:
                        if (d.P13 is DxfVec s13 && d.P14 is DxfVec s14)
                        {
                            return (s14 - s13).Length;
                        }
                        return null;
                    case 2:
                        // Two-line angular: the first line runs P13 to P14, the second from the
                        // definition point to P15.
                        if (d.P13 is DxfVec v1a && d.P14 is DxfVec v1b && d.P15 is DxfVec v2)
                        {
                            return AngleBetween(v1b - v1a, v2 - d.DefPoint);
                        }
                        return null;
                    case 5:
                        // Three-point angular: P15 is the vertex, and P13 and P14 are the points
                        // on the two arms.
                        if (d.P13 is DxfVec v1 && d.P14 is DxfVec v0 && d.P15 is DxfVec va)
                        {
                            return AngleBetween(v1 - va, v0 - va);
                        }
                        return null;
                    case 3:
                    case 4:
                        // Diameter and radius both measure from the definition point to P15.
                        if (d.P15 is DxfVec pc)
                        {
                            return (pc - d.DefPoint).Length;
                        }
                        return null;
                    case 6:
                        if (d.P13 is DxfVec f)
                        {
                            // DXF ordinate bit 64 set measures along X, otherwise along Y, from
                            // the definition point to P13.
                            return (d.Flags & 64) != 0 ? Math.Abs(f.X - d.DefPoint.X) : Math.Abs(f.Y - d.DefPoint.Y);
                        }
                        return null;
                    default:
                        return null;
                }
            }

            private static double AngleBetween(DxfVec u, DxfVec v)
            {
                var nu = u.Length;
                var nv = v.Length;
                // A zero-length direction gives 0 degrees rather than dividing by zero.
                if (nu < 1e-12 || nv < 1e-12)
                {
                    return 0.0;
                }
                var cos = DxfVec.Dot(u, v) / (nu * nv);
                // Clamping keeps rounding drift past plus or minus 1 from making Acos return NaN.
                cos = Math.Max(-1.0, Math.Min(1.0, cos));
                return Math.Acos(cos) / (Math.PI / 180.0);
            }

            private DxfDimensionDto DimensionDto(DxfEntity e, int index)
            {
                var d = e.Dimension;
                var angular = IsAngular(d.Kind);
                // The stored value is used when it is finite, unless it is 0 while the geometry
                // measures something nonzero. Angular stored values are converted from radians to
                // degrees.
                var value = d.Actual is double actual && !double.IsNaN(actual) && !double.IsInfinity(actual)
                                && !(actual == 0.0 && Computed(d) is double computed && computed != 0.0)
                    ? (double?)(angular ? actual / (Math.PI / 180.0) : actual) : null;
                var source = value == null ? "computed" : "stored";
                if (value == null)
                {
                    value = Computed(d);
                }
                // Scale applies to lengths only; angles stay in degrees.
                if (value != null && !angular)
                {
                    value *= req.Scale;
                }
                string dimStyle = null;
                // dimStyle holds the texts drawn in the dimension's graphics block, joined by
                // spaces, when any are non-empty.
                if (d.Block != null && doc.Blocks.TryGetValue(d.Block, out var dimBlock))
                {
                    var dimTexts = dimBlock.Entities.Select(x => x.Geometry).OfType<GText>()
                        .Select(t => t.Text).Where(t => t.Length > 0).ToList();
                    if (dimTexts.Count > 0)
                    {
                        dimStyle = string.Join(" ", dimTexts);
                    }
                }
                var overrideText = string.IsNullOrEmpty(d.Override) ? null : DxfText.PlainMText(d.Override);
                if (dimStyle == null && overrideText != null && value != null)
                {
                    // Without graphics text, the override is used with its "<>" replaced by the
                    // formatted measured value, which is where DXF puts the measured value in an
                    // override.
                    dimStyle = overrideText.Replace("<>", Fmt(value.Value));
                }
                return new DxfDimensionDto(index, KindName(d.Kind), e.Layer, value == null ? (double?)null : R(value.Value),
                    source, dimStyle, overrideText,
                    d.P13 is DxfVec p13 ? Out(p13) : null, d.P14 is DxfVec p14 ? Out(p14) : null, Out(d.DefPoint),
                    d.TextMid is DxfVec tm ? Out(tm) : null, d.Kind == 0 ? (double?)R(d.Angle) : null, e.Handle);
            }
            /// <summary>
            /// Lazy: region filtering and grouping in Run pull plates one by one.
            /// </summary>
            private IEnumerable<PlateHit> FindPlates(List<WorldItem> world)
            {
                // closed polylines first, then rectangles drawn as four bare lines
                foreach (var w in world)
                {
                    if (!(w.Geom is GPoly poly))
                    {
                        continue;
                    }
                    // Only polylines that come back to their start survive Outline; the rest are
                    // skipped.
                    var outline = Outline(poly);
                    if (outline.HasValue)
                    {
                        var kind = w.Source.Type == "LWPOLYLINE" ? "closed lwpolyline" : "closed polyline";
                        yield return Plate(outline.Value.V, outline.Value.Bulges, kind, w);
                    }
                }
                foreach (var line in LineRectangles(world))
                {
                    yield return line;
                }
            }

            /// <summary>The outline proper (without a repeated closing vertex; a polyline that does not
            /// come back to its start is an open piece of geometry, no plate); segments shorter than
            /// the outline's own tolerance go, then the vertices no straight line needs (two nodes
            /// riding one edge).</summary>
            private static (List<DxfVec> V, List<double> Bulges)? Outline(GPoly p)
            {
                var v = p.V.ToList();
                var bulges = p.Bulges.ToList();
                // Missing bulges are padded as 0 so that both lists have one entry per vertex.
                while (bulges.Count < v.Count)
                {
                    bulges.Add(0.0);
                }
                var box = p.Box();
                // Tolerance is 1e-7 of the larger box side, at least 1e-9: a 5000-unit outline
                // uses 0.0005.
                var tol = Math.Max(1e-9, 1e-7 * Math.Max(box.Width, box.Height));
                bool closed = p.Closed;
                // A repeated closing vertex is dropped and makes the outline closed even when the
                // polyline's flag is not set.
                if (v.Count >= 3 && (v[v.Count - 1] - v[0]).Length <= tol)
                {
                    v.RemoveAt(v.Count - 1);
                    bulges.RemoveAt(bulges.Count - 1);
                    closed = true;
                }
                if (!closed)
                {
                    return null;
                }
                // the bulge at v[i-1] ends exactly where v[i] begins: removing v[i] must keep it
                for (int i = v.Count - 1; i >= 1; i--)
                {
                    if ((v[i] - v[i - 1]).Length <= tol)
                    {
                        v.RemoveAt(i);
                        bulges.RemoveAt(i - 1);
                    }
                }
                bool changed = true;
                // A vertex goes when both neighbouring segments are straight and run on in the
                // same direction. The scan restarts after each removal and never goes below three
                // vertices.
                while (changed && v.Count > 3)
                {
                    changed = false;
                    for (int i = 0; i < v.Count && v.Count > 3; i++)
                    {
                        int prev = (i - 1 + v.Count) % v.Count;
                        int next = (i + 1) % v.Count;
                        if (Math.Abs(bulges[prev]) > 1e-12 || Math.Abs(bulges[i]) > 1e-12)
                        {
                            continue;
                        }
                        var before = v[i] - v[prev];
                        var after = v[next] - v[i];
                        // The cross product near zero means collinear, and a positive dot product
                        // means the path continues forward rather than doubling back in a spike.
                        if (Math.Abs(DxfVec.Cross(before, after)) <= 1e-9 * before.Length * after.Length
                            && DxfVec.Dot(before, after) > 0)
                        {
                            v.RemoveAt(i);
                            bulges.RemoveAt(i);
                            changed = true;
                            break;
                        }
                    }
                }
                // Fewer than three vertices left means no area, so no plate.
                return v.Count >= 3 ? (v, bulges) : ((List<DxfVec> V, List<double> Bulges)?)null;
            }

            private PlateHit Plate(List<DxfVec> v, List<double> bulges, string source, WorldItem w)
            {
                bool hasArcs = bulges.Any(b => Math.Abs(b) > 1e-12);
                var box = DxfMath.PolylineBox(v, bulges, true);
                // Area scales with the square of the request scale.
                var area = Math.Abs(DxfMath.SignedArea(v, bulges)) * req.Scale * req.Scale;
                string shape;
                double length, breadth, angle;
                if (!hasArcs && v.Count == 4 && IsRectangle(v))
                {
                    var e1 = v[1] - v[0];
                    var e2 = v[2] - v[1];
                    var longEdge = e1.Length >= e2.Length ? e1 : e2;
                    shape = "rectangle";
                    // For a rectangle, the long side is the length and the short side the breadth.
                    // The angle of the long edge, after normalisation, is folded with % 180 so an
                    // edge and its reverse read alike, for example 270 becomes 90.
                    length = Math.Max(e1.Length, e2.Length) * req.Scale;
                    breadth = Math.Min(e1.Length, e2.Length) * req.Scale;
                    angle = DxfMath.NormalizeDegrees(Math.Atan2(longEdge.Y, longEdge.X) / (Math.PI / 180.0)) % 180.0;
                }
                else
                {
                    shape = hasArcs ? "outline with arcs" : "polygon";
                    if (!hasArcs)
                    {
                        (length, breadth, angle) = MinRectangle(v);
                    }
                    else
                    {
                        // with arcs, the drawn box gives the sides, and the angle is 0 or 90
                        var longSide = Math.Max(box.Width, box.Height);
                        var shortSide = Math.Min(box.Width, box.Height);
                        var dir = box.Width >= box.Height ? 0.0 : 90.0;
                        angle = dir;
                        breadth = shortSide;
                        length = longSide;
                    }
                    length *= req.Scale;
                    breadth *= req.Scale;
                }
                // The width, height and corners are reported in output coordinates, while the box
                // kept for region filtering stays in world coordinates.
                var wbox = OutBox(box);
                var dto = new DxfPlateDto(source, w.Layer, shape, R(wbox.Width), R(wbox.Height),
                    R(length), R(breadth), R(angle), R(area), Out(box.Centre),
                    new DxfXYDto(R(wbox.MinX), R(wbox.MinY)), new DxfXYDto(R(wbox.MaxX), R(wbox.MaxY)),
                    v.Count, hasArcs, v.Count <= MaxPlateVertices ? v.Select(Out).ToList() : null, w.Block,
                    w.Insert >= 0 ? w.Insert : null, w.Block == null ? w.Source.Handle : null);
                return new PlateHit(dto, w.Layer, box);
            }

            private static bool IsRectangle(IReadOnlyList<DxfVec> v)
            {
                for (int i = 0; i < 4; i++)
                {
                    var e1 = v[(i + 1) % 4] - v[i];
                    var e2 = v[(i + 2) % 4] - v[(i + 1) % 4];
                    // Each corner must be within about 0.0115 degrees of square (cosine of at most
                    // 0.0002), and no edge may have zero length.
                    if (e1.Length < 1e-12 || e2.Length < 1e-12 || Math.Abs(DxfVec.Dot(e1, e2)) > 0.0002 * e1.Length * e2.Length)
                    {
                        return false;
                    }
                }
                var a = (v[1] - v[0]).Length;
                var b = (v[3] - v[2]).Length;
                // Opposite edges must agree to within 0.01 percent plus 1e-9.
                return Math.Abs(a - b) <= 0.0001 * Math.Max(a, b) + 1e-9;
            }

            /// <summary>Minimum-area bounding rectangle over the outline's own edge directions (a
            /// rotating caliper): the long side, the breadth, and how the long side lies against the
            /// drawing's X axis, folded to 0..180.</summary>
            private static (double Length, double Breadth, double Angle) MinRectangle(IReadOnlyList<DxfVec> v)
            {
                (double Area, double Length, double Breadth, double Angle) best = (double.MaxValue, 0, 0, 0);
                for (int i = 0; i < v.Count; i++)
                {
                    var edge = v[(i + 1) % v.Count] - v[i];
                    var en = edge.Length;
                    if (en < 1e-12)
                    {
                        continue;
                    }
                    // Each edge direction u and its normal w frame a candidate rectangle;
                    // projecting every vertex on both gives its sides.
                    var u = edge * (1.0 / en);
                    var w = new DxfVec(-u.Y, u.X);
                    double minU = double.MaxValue, maxU = double.MinValue, minW = double.MaxValue, maxW = double.MinValue;
                    foreach (var p in v)
                    {
                        var pu = DxfVec.Dot(p, u);
                        var pw = DxfVec.Dot(p, w);
                        minU = Math.Min(minU, pu);
                        maxU = Math.Max(maxU, pu);
                        minW = Math.Min(minW, pw);
                        maxW = Math.Max(maxW, pw);
                    }
                    var longSide = maxU - minU;
                    var shortSide = maxW - minW;
                    // The small margin keeps the first of equal-area candidates.
                    if (longSide * shortSide < best.Area - 1e-9)
                    {
                        var angle = DxfMath.NormalizeDegrees(Math.Atan2(u.Y, u.X) / (Math.PI / 180.0));
                        // The length is always the longer side. When the long side lies along the
                        // normal, the angle turns by 90 before folding to 0..180.
                        best = longSide >= shortSide ? (longSide * shortSide, longSide, shortSide, angle % 180.0) : (longSide * shortSide, shortSide, longSide, (angle + 90.0) % 180.0);
                    }
                }
                return (best.Length, best.Breadth, best.Angle);
            }

            /// <summary>Plates drawn as bare LINEs: lines are linked by shared endpoints (snapped to a
            /// tolerance), and four lines meeting at right angles that close on themselves and form a
            /// rectangle are a plate. Crowded nodes are no corners.</summary>
            private IEnumerable<PlateHit> LineRectangles(List<WorldItem> world)
            {
                // Zero-length lines are left out; fewer than four usable lines cannot close a
                // rectangle.
                var lines = world.Where(w => w.Geom is GLine g && (g.B - g.A).Length > 1e-9).ToList();
                if (lines.Count < 4)
                {
                    yield break;
                }
                var boxAll = Box2.Empty;
                foreach (var w in lines)
                {
                    boxAll.Add(w.Geom.Box());
                }
                // The snap tolerance is 1e-6 of the lines' overall extent: over 10000 units it is
                // 0.01.
                var tol = Math.Max(1e-9, 1e-6 * Math.Max(boxAll.Width, boxAll.Height));
                var ends = new (DxfVec A, DxfVec B, (long X, long Y) KeyA, (long X, long Y) KeyB)[lines.Count];
                var adjacency = new Dictionary<(long X, long Y), List<int>>();
                for (int i = 0; i < lines.Count; i++)
                {
                    var g = (GLine)lines[i].Geom;
                    ends[i] = (g.A, g.B, Key(g.A), Key(g.B));
                    foreach (var key in new[] { ends[i].KeyA, ends[i].KeyB })
                    {
                        if (!adjacency.TryGetValue(key, out var list))
                        {
                            adjacency[key] = list = new List<int>();
                        }
                        list.Add(i);
                    }
                }
                (long X, long Y) Key(DxfVec p)
                {
                    // Endpoints snap to a grid of step tol and lines sharing a grid cell are
                    // linked. At tol 0.01, x = 5.004 gives key 500, while two points either side
                    // of a cell boundary can still fall apart.
                    return ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol));
                }
                (long X, long Y) Other(int line, (long X, long Y) at)
                {
                    // Returns the far end of a line as seen from the given end.
                    return ends[line].KeyA.Equals(at) ? ends[line].KeyB : ends[line].KeyA;
                }
                DxfVec Dir(int line)
                {
                    return ends[line].B - ends[line].A;
                }
                bool HasRightAngle(int x, int y)
                {
                    var dx = Dir(x);
                    var dy = Dir(y);
                    // The same square test as IsRectangle, applied to the two lines' directions.
                    return Math.Abs(DxfVec.Dot(dx, dy)) <= 0.0002 * dx.Length * dy.Length;
                }
                List<int> Neighbors((long X, long Y) key)
                {
                    // nodes connecting more than 12 lines are not taken as corners
                    return adjacency.TryGetValue(key, out var list) && list.Count <= 12 ? list : new List<int>();
                }
                DxfVec Corner(int line, (long X, long Y) key)
                {
                    // Returns the unsnapped endpoint at a key, so the plate keeps exact
                    // coordinates.
                    return ends[line].KeyA.Equals(key) ? ends[line].A : ends[line].B;
                }
                var used = new HashSet<(int A, int B, int C, int D)>();
                int found = 0;
                // Search stops after 20000 rectangles found.
                for (int a0 = 0; a0 < lines.Count && found < 20000; a0++)
                {
                    var p0 = ends[a0].KeyA;
                    var p1 = ends[a0].KeyB;
                    // A line whose two ends snap to one key cannot be an edge.
                    if (p0.Equals(p1))
                    {
                        continue;
                    }
                    foreach (var a1 in Neighbors(p1))
                    {
                        if (a1 == a0 || !HasRightAngle(a0, a1))
                        {
                            continue;
                        }
                        var p2 = Other(a1, p1);
                        foreach (var a2 in Neighbors(p2))
                        {
                            if (a2 == a0 || a2 == a1 || !HasRightAngle(a1, a2))
                            {
                                continue;
                            }
                            var p3 = Other(a2, p2);
                            // A third corner landing on the first or second would close a triangle
                            // or fold back, so the path is dropped.
                            if (p3.Equals(p0) || p3.Equals(p1))
                            {
                                continue;
                            }
                            foreach (var a3 in Neighbors(p3))
                            {
                                if (a3 == a0 || a3 == a1 || a3 == a2)
                                {
                                    continue;
                                }
                                var closing = Other(a3, p3);
                                if (!closing.Equals(p0) || !HasRightAngle(a2, a3))
                                {
                                    continue;
                                }
                                int[] set = { a0, a1, a2, a3 };
                                Array.Sort(set);
                                // The same four lines found from another start or direction give
                                // the same sorted set and are reported once.
                                if (!used.Add((set[0], set[1], set[2], set[3])))
                                {
                                    continue;
                                }
                                // The corners run in order around the path: both ends of the first
                                // line, then the far ends of the second and third.
                                var v = new List<DxfVec> { Corner(a0, p0), Corner(a0, p1), Corner(a1, p2), Corner(a2, p3) };
                                if (!IsRectangle(v))
                                {
                                    continue;
                                }
                                found++;
                                var outline = Plate(v, new List<double> { 0.0, 0.0, 0.0, 0.0 },
                                    lines[a0].Block != null ? "4 lines in block " + lines[a0].Block : "4 lines", lines[a0]);
                                yield return outline;
                                // Only one closing line is taken per three-line path.
                                break;
                            }
                        }
                    }
                }
            }
            private DxfFileInfoDto FileInfo(int modelSpaceEntities, IReadOnlyList<string> pdfs)
            {
                DxfExtentsDto extents = null;
                // Header extents are used only when both points are present and ordered; otherwise
                // the extents stay null.
                if (doc.ExtMin is DxfVec min && doc.ExtMax is DxfVec max && max.X >= min.X && max.Y >= min.Y)
                {
                    var box = Box2.Empty;
                    box.Add(min);
                    box.Add(max);
                    extents = Extents(box);
                }
                return new DxfFileInfoDto(doc.Path, doc.SizeBytes, DxfDocument.VersionName(doc.Version),
                    doc.CodePage, doc.EncodingName, DxfDocument.UnitsName(doc.InsUnits), doc.InsUnits,
                    extents, new DxfXYDto(req.Origin.X, req.Origin.Y), req.Scale,
                    modelSpaceEntities, doc.PaperSpaceEntities, doc.SourceFormat,
                    pdfs.Count > 0 ? pdfs : null);
            }

            private void AddNotes(IReadOnlyList<string> pdfs, bool firstLook)
            {
                // Notes from the parsed document come first, ahead of this request's notes.
                _notes.InsertRange(0, doc.Notes);
                if (pdfs.Count > 0 && firstLook)
                {
                    _notes.Add("This sheet is also a PDF (file.pdfs): read the PDF for the layout, notes and"
                               + " callouts, and ask this tool only for the exact numbers the PDF lacks, narrowed"
                               + " with what, region and layers.");
                }
                if (doc.PaperSpaceEntities > 0)
                {
                    _notes.Add(doc.PaperSpaceEntities + " paper-space (layout) entities were skipped; only model space is read.");
                }
                if (_ctx.Missing.Count > 0)
                {
                    _notes.Add("Inserts of undefined blocks were skipped: " + string.Join(", ", _ctx.Missing.Take(10)) + ".");
                }
                if (_ctx.DepthCut > 0)
                {
                    _notes.Add("Blocks nested deeper than " + MaxDepth + " levels were not expanded (" + _ctx.DepthCut + " inserts).");
                }
                if (_ctx.BudgetSpent)
                {
                    // The budget note reports Steps - 1 because the step that tripped the budget
                    // was counted but not done.
                    _notes.Add("This drawing has more block instances than can be expanded (stopped after " + (_ctx.Steps - 1)
                               + " block entities and array placements; "
                               + "nested arrays of inserts multiply). Narrow the call with region, layers or blocks.");
                }
                if (_ctx.Capped)
                {
                    _notes.Add("Block expansion stopped at " + MaxExpandedItems + " items; narrow the call with region, layers or blocks.");
                }
                // DXF $INSUNITS codes: 1 inches, 2 feet, 5 centimetres, 6 metres and 14 decimetres
                // each map to a factor to millimetres. The hint appears only when the units are
                // neither 0 (unitless) nor 4 (millimetres) and the scale is still 1; other codes
                // give no hint.
                if (doc.InsUnits is int iu && iu != 4 && iu != 0 && req.Scale == 1.0)
                {
                    string factor = iu == 1 ? "25.4" : iu == 2 ? "304.8" : iu == 5 ? "10" : iu == 6 ? "1000" : iu == 14 ? "100" : null;
                    if (factor != null)
                    {
                        _notes.Add("The drawing's units are " + DxfDocument.UnitsName(iu) + "; pass scale " + factor + " to read millimetres.");
                    }
                }
                if (_truncated.Count > 0)
                {
                    _notes.Add("Lists cut at limit " + req.Limit + ": " + string.Join(", ", _truncated)
                               + " (counts holds the totals). Read on with offset (nextOffset), or narrow with region, layers or blocks.");
                }
            }

            /// <summary>The text a chat says first: what was read, where it came from, how coordinates
            /// can be read. The structured answer is <see cref="DxfReadResultDto"/>.</summary>
            private string Message(DxfFileInfoDto file, DxfSummaryDto summary)
            {
                var name = Path.GetFileName(doc.Path);
                var units = file.Units ?? "units not stated";
                // The message states the coordinate mapping only when the origin or scale differs
                // from the default.
                var read = req.Origin.X != 0 || req.Origin.Y != 0 || req.Scale != 1
                    ? "Coordinates are (DXF - origin " + Fmt(req.Origin.X) + ", " + Fmt(req.Origin.Y) + ") x " + Fmt(req.Scale) + "."
                    : "Coordinates are the drawing's own.";
                // Counts appear in the order the kinds were capped, as "12 lines".
                var counted = _counts.Count == 0 ? string.Empty
                    : " Found: " + string.Join(", ", _counts.Select(c => string.Format("{0} {1}", c.Value, c.Key))) + ".";
                var model = summary == null ? string.Empty
                    : string.Format(" {0} layer(s), {1} block(s) defined.", summary.Layers.Count, summary.BlocksDefined);
                return string.Format("Read {0} ({1}, {2}): {3} model-space entities.{4}{5} {6}",
                    name, file.Version, units, file.ModelSpaceEntities, model, counted, read);
            }

            /// <summary>
            /// Layer and world box sit alongside the DTO so Run can apply layer and region filters
            /// before paging.
            /// </summary>
            private sealed record PlateHit(DxfPlateDto Dto, string Layer, Box2 Box);
        }
    }
}
