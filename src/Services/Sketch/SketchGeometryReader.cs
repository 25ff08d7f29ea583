/*
 * Reads Tekla parts, bolt groups and welds into a SketchScene of plain coordinates, along with the
 * view to draw them in. Read does all the work inside GlobalPlane.Run. ResolveScope chooses the
 * parts from a box, a radius around one part, given identifiers, the current selection or the
 * whole model, and InRegion narrows a box or radius scope by solid bounds. Each part then becomes
 * faces, or an oriented box as a fallback, and afterwards the view, levels, grid lines, section
 * loops and fittings are attached in that order. Objects that cannot be drawn go to scene.Omitted,
 * and problems that stop nothing become warnings returned with the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using PartOps = TeklaMcpServer.Services.PartSectionOperations;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>obdedor_sketch's reading: the model into a neutral <see cref="SketchScene"/> of plain
    /// coordinates over the ModelEditOperations selection contract. Runs under the model's global
    /// plane, so every coordinate belongs to one frame. Budget 90 s: remaining parts are reported
    /// unread.</summary>
    internal static class SketchGeometryReader
    {
        /// <summary>
        /// Checked only before each part in the main loop, so a part already being read when 90 s
        /// pass still finishes; grids, sections and fittings are not timed.
        /// </summary>
        private static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Face and vertex caps are both tested before each face in ReadFaces, so a part can end
        /// slightly above the vertex cap: at 39,990 vertices, a further face of 20 is still read,
        /// giving 40,010.
        /// </summary>
        private const int MaxFacesPerPart = 3000;
        private const int MaxVerticesPerPart = 40000;
        /// <summary>
        /// Applies after the region filter, per identifier while scope resolves, and to the
        /// whole-model count.
        /// </summary>
        private const int MaxSketchParts = 500;
        /// <summary>
        /// A looser limit on raw bounding-box hits before the solid test; a hit count between 500
        /// and 2000 passes here, and InRegion then enforces 500 on what actually overlaps.
        /// </summary>
        private const int MaxBoxQueryParts = 2000;

        /// <summary>
        /// Returns the scene, the chosen view, counts of parts, bolt groups and welds read, elapsed
        /// milliseconds and warnings. Throws ModelEditValidationException when the scope is invalid
        /// or nothing in it has drawable geometry.
        /// </summary>
        public static SketchRead Read(Model model, SketchRequest request, ILogger logger)
        {
            return GlobalPlane.Run(model, () =>
            {
                var sw = Stopwatch.StartNew();
                var warnings = new List<string>();
                var scene = new SketchScene();

                (var parts, var bolts, var welds, var region) = ResolveScope(model, request, scene, warnings);
                if (region.HasValue)
                    parts = InRegion(parts, region.Value, request.Box != null ? "box" : "radius");

                // Geometry model: each part keeps its coordinate bounds for the section test.
                var geometry = new List<(Part Part, SketchPart Sketch, Vec3 Min, Vec3 Max)>();
                foreach (Part part in parts)
                {
                    // The unread count is parts minus the entries in geometry so far, so it also
                    // counts any part already sent to scene.Omitted.
                    if (sw.Elapsed > ReadBudget)
                    {
                        warnings.Add($"Reading stopped after {ReadBudget.TotalSeconds:0} s: " +
                                      $"{parts.Count - geometry.Count} part(s) were not read and are not drawn. Sketch fewer parts.");
                        break;
                    }
                    SketchPart sketch = ReadPart(model, part, request.Labels, scene);
                    // A null sketch means ReadPart already recorded the part in scene.Omitted.
                    if (sketch == null) continue;
                    (var min, var max) = Bounds(sketch);
                    geometry.Add((part, sketch, min, max));
                }
                // Reached when every part was omitted or the budget ran out before the first part
                // was read.
                if (geometry.Count == 0)
                    throw new ModelEditValidationException("Nothing to sketch: no part with readable geometry" +
                        (region.HasValue ? " lies in the box (obdedor_get_grids lists the grid lines and levels)." : " among the objects given."));

                // World bounds are the union of per-part bounds; for parts spanning X 0..6000, the
                // centre's X is 3000.
                Vec3 wMin = new Vec3(geometry.Min(r => r.Min.X), geometry.Min(r => r.Min.Y), geometry.Min(r => r.Min.Z));
                Vec3 wMax = new Vec3(geometry.Max(r => r.Max.X), geometry.Max(r => r.Max.Y), geometry.Max(r => r.Max.Z));
                Vec3 centre = (wMin + wMax) * 0.5;
                // Levels are read once and used both to resolve a plan's level label and as scene
                // context.
                var levels = SafeLevels(model, warnings);

                var view = PlanView(model, request, centre, wMin, wMax, levels);

                // Context, always attached: grid lines and levels let a reader bracket a detail
                // without a second query.
                foreach (var level in levels) scene.Levels.Add(new SketchLevel { Label = level.Label, Z = level.Z });
                ReadGrids(model, scene, warnings);

                // The real shape on a cut: the solid's intersection with the section plane.
                if (view.Cut)
                {
                    Vec3 planePoint = Vec3.From(view.Origin);
                    // The plane normal is AxisX × AxisY; for AxisX (1,0,0) and AxisY (0,0,1) it is
                    // (0,-1,0), so the plane faces along -Y.
                    Vec3 planeNormal = (Vec3.From(view.AxisX).Normalized().Cross(Vec3.From(view.AxisY).Normalized())).Normalized();
                    SectionPlane plane = SectionGeometry.PlaneFromNormal(planePoint, planeNormal);
                    foreach ((Part part, SketchPart sketch, Vec3 min, Vec3 max) in geometry)
                    {
                        // The cheap bounding-box straddle test means only parts crossing the plane
                        // by more than one unit on each side are solid-cut.
                        if (!Crosses(min, max, planePoint, planeNormal)) continue;
                        try
                        {
                            var solid = part.GetSolid(Solid.SolidCreationTypeEnum.FITTED);
                            if (solid == null || !solid.IsValid()) continue;
                            SectionCut cut = PartOps.Cut(solid, plane);
                            // Section loops are set only when the cut found some; otherwise the
                            // part keeps just its faces.
                            if (cut.Loops.Count > 0)
                                sketch.SectionLoops = cut.Loops.Select(l => l.Points3.Select(p => p.ToPoint()).ToList()).ToList();
                        }
                        catch (Exception ex) { logger.LogDebug(ex, "obdedor_sketch: section of {Id} failed; the renderer slices the faces instead.", sketch.Id); }
                    }
                }

                // Fittings: the request's own list plus the connections of the drawn parts.
                var boltGroupIds = new HashSet<int>();
                var weldIds = new HashSet<int>();
                // These count groups and welds drawn, not individual bolts.
                int boltPartCount = 0, weldPartCount = 0;
                if (request.Options.Bolts)
                    foreach (BoltGroup group in bolts.Concat(geometry.SelectMany(r => Children<BoltGroup>(r.Part.GetBolts))))
                        if (boltGroupIds.Add(group.Identifier.ID) && ReadBolts(group, scene)) boltPartCount++;
                if (request.Options.Welds)
                    foreach (BaseWeld weld in welds.Concat(geometry.SelectMany(r => Children<BaseWeld>(r.Part.GetWelds))))
                        if (weldIds.Add(weld.Identifier.ID) && ReadWeld(weld, scene)) weldPartCount++;

                // Parts are added after the fittings, in the order they were read.
                scene.Parts.AddRange(geometry.Select(r => r.Sketch));
                // The boxed parts are counted here and reported, so the caller never infers the
                // fidelity from the geometrySource values.
                int boxed = scene.Parts.Count(p => p.GeometrySource == "box");
                if (boxed > 0)
                    warnings.Add($"{boxed} part(s) had no readable solid and are drawn as their oriented box " +
                                  "(geometrySource 'box' in the legend).");
                logger.LogInformation("obdedor_sketch: read {Parts} part(s), {Bolts} bolt group(s), {Welds} weld(s) in {Ms} ms.",
                    scene.Parts.Count, boltPartCount, weldPartCount, sw.ElapsedMilliseconds);

                // Only parts that reached geometry are counted; omitted objects travel in
                // scene.Omitted.
                return new SketchRead(scene, view, scene.Parts.Count, boltPartCount, weldPartCount, sw.ElapsedMilliseconds, warnings);
            });
        }

        // ---------- scope ----------

        private static (List<Part> parts, List<BoltGroup> bolts, List<BaseWeld> welds, (Vec3 min, Vec3 max)? region) ResolveScope(
            Model model, SketchRequest request, SketchScene scene, List<string> warnings)
        {
            // Bolts and welds are filled only from explicit identifiers; the box and radius path
            // returns them empty.
            var parts = new List<Part>();
            var bolts = new List<BoltGroup>();
            var welds = new List<BaseWeld>();
            // Deduplicates parts by model ID across the anchor, box hits, assemblies, components
            // and parts joined by explicit fittings.
            var seen = new HashSet<int>();
            void AddPart(Part p) { if (seen.Add(p.Identifier.ID)) parts.Add(p); }

            // When both are given, the box wins and Around is ignored.
            if (request.Box != null || request.Around != null)
            {
                Vec3 min, max;
                if (request.Box != null)
                {
                    // DesignLearn's own box contract, its message reworded for a sketch; an
                    // unlimited height is clamped.
                    (double[] mn, double[] mx) box;
                    // The reworded message keeps DesignLearn's wording apart from its final
                    // sentence.
                    try { box = DesignLearnScopeReader.ResolveBox(model, request.Box); }
                    catch (ModelEditValidationException ex) { throw new ModelEditValidationException(ex.Message.Replace(" Nothing was learned.", " Nothing was sketched.")); }
                    // Z is clamped to ±1e7 so that an open-ended height becomes a finite box for
                    // the bounding-box query.
                    min = new Vec3(box.mn[0], box.mn[1], Math.Max(box.mn[2], -1e7));
                    max = new Vec3(box.mx[0], box.mx[1], Math.Min(box.mx[2], 1e7));
                }
                else
                {
                    var anchor = ModelEditOperations.Resolve(model, request.Around, out string reason) as Part;
                    // An empty reason means Resolve found an object that is not a part.
                    if (anchor == null) throw new ModelEditValidationException("around: " + (reason.Length > 0 ? reason : request.Around + " is not a part."));
                    Solid s = anchor.GetSolid(Solid.SolidCreationTypeEnum.FITTED);
                    if (s == null || !s.IsValid()) throw new ModelEditValidationException($"around: part {request.Around} has no valid solid, so its surroundings cannot be measured.");
                    // The anchor's solid bounds grow by Radius on every axis: bounds
                    // (0,0,0)..(300,300,3000) with radius 1000 become
                    // (-1000,-1000,-1000)..(1300,1300,4000).
                    min = SolidProbe.ToVec3(s.MinimumPoint) - new Vec3(request.Radius, request.Radius, request.Radius);
                    max = SolidProbe.ToVec3(s.MaximumPoint) + new Vec3(request.Radius, request.Radius, request.Radius);
                    // The anchor is added before the hits, so it is always first in parts.
                    AddPart(anchor);
                }

                ModelObjectEnumerator hits = model.GetModelObjectSelector()
                    .GetObjectsByBoundingBox(SolidProbe.ToPoint(min), SolidProbe.ToPoint(max));
                while (hits.MoveNext()) if (hits.Current is Part p) AddPart(p);

                // This counts raw query hits plus the anchor, before InRegion's finer test.
                if (parts.Count > MaxBoxQueryParts)
                    throw new ModelEditValidationException(
                        $"Tekla's box query returned {parts.Count} parts for the {(request.Box != null ? "box" : "radius")}, far more than the {MaxSketchParts} a sketch draws. " +
                        "Narrow it (a smaller grid box, levels, a smaller radius) or give guids; nothing was cut off silently.");
                return (parts, bolts, welds, (min, max));
            }

            // No scope named: a model that fits is sketched whole; anything larger refuses with
            // a sentence rather than silent truncation.
            List<string> guids = request.Guids;
            // The whole model is considered only when no identifiers were given and nothing is
            // selected in the Tekla UI.
            if (guids == null && !new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects().MoveNext())
            {
                var partSelector = model.GetModelObjectSelector();
                int partCount = DesignLearnScopeReader.CountIds(() => partSelector.GetAllObjectsWithType(new[] { typeof(Part) }));
                if (partCount > MaxSketchParts)
                    throw new ModelEditValidationException(SketchValidation.WholeModelTooLarge(partCount));
                // When the count is within 500 but WholeModelFits is false, guids stays null and
                // the choice is left to ResolveGuidsOrSelection.
                if (SketchValidation.WholeModelFits(partCount))
                {
                    // Model IDs are turned into invariant-culture strings so they pass through the
                    // same Resolve path as identifiers.
                    guids = DesignLearnScopeReader.Ids(() => partSelector.GetAllObjectsWithType(new[] { typeof(Part) })).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
                    warnings.Add(SketchValidation.WholeModelNote(partCount));
                }
            }
            // The result is capped at MaxSketchParts identifiers, drawn from the given guids or
            // else the selection.
            List<string> ids = ModelEditOperations.ResolveGuidsOrSelection(model, guids, MaxSketchParts, "sketch", "guids", null);
            var unresolved = new List<string>();
            foreach (string guid in ids)
            {
                ModelObject obj = ModelEditOperations.Resolve(model, guid, out string reason);
                switch (obj)
                {
                    case Part part: AddPart(part); break;
                    // An assembly expands recursively into its main part, its secondaries and its
                    // sub-assemblies' parts; a component contributes only the parts among its
                    // direct children.
                    case Assembly assembly: foreach (Part p in AssemblyParts(assembly)) AddPart(p); break;
                    case BoltGroup group: bolts.Add(group); break;
                    case BaseWeld weld: welds.Add(weld); break;
                    case BaseComponent comp: foreach (Part p in Children<Part>(() => ((ModelObject)comp).GetChildren())) AddPart(p); break;
                    // A null object records its identifier with Resolve's reason for the warning
                    // below.
                    case null: unresolved.Add(guid + ": " + reason); break;
                    default: scene.Omitted.Add(new SketchOmitted { Id = guid, Reason = "a " + obj.GetType().Name + ", which a sketch does not draw" }); break;
                }
                // Tested after each identifier, so an oversized scope is refused as soon as it
                // passes the limit.
                if (parts.Count > MaxSketchParts)
                    throw new ModelEditValidationException($"The objects given hold more than {MaxSketchParts} parts " +
                        "(assemblies and components count as their parts). Sketch fewer; nothing was cut off silently.");
            }
            // The warning gives the full count but lists at most 10 reasons.
            if (unresolved.Count > 0)
                warnings.Add($"{unresolved.Count} identifier(s) not found: {string.Join("; ", unresolved.Take(10))}");

            // Explicit bolts and welds bring the parts they join into scope.
            foreach (BoltGroup group in bolts)
                foreach (Part p in new[] { SafePart(() => group.PartToBoltTo), SafePart(() => group.PartToBeBolted) })
                    if (p != null) AddPart(p);
            foreach (BaseWeld weld in welds)
                foreach (Part p in new[] { SafePart(() => weld.MainObject as Part), SafePart(() => weld.SecondaryObject as Part) })
                    if (p != null) AddPart(p);
            return (parts, bolts, welds, null);
        }

        /// <summary>
        /// A part is kept when its solid's bounds overlap the region; a part whose solid is null,
        /// invalid or throws is kept as well. For a region at Z 0..3000, a part whose solid spans Z
        /// 3500..4000 is dropped.
        /// </summary>
        private static List<Part> InRegion(List<Part> candidates, (Vec3 min, Vec3 max) region, string what)
        {
            var inside = new List<Part>();
            foreach (Part p in candidates)
            {
                try
                {
                    Solid s = p.GetSolid(Solid.SolidCreationTypeEnum.FITTED);
                    if (s != null && s.IsValid() && !Overlaps(SolidProbe.ToVec3(s.MinimumPoint), SolidProbe.ToVec3(s.MaximumPoint), region.min, region.max)) continue;
                }
                catch { }
                inside.Add(p);
            }
            // The limit applies only to parts that survive the overlap test.
            if (inside.Count > MaxSketchParts)
                throw new ModelEditValidationException(
                    $"{inside.Count} parts lie in the {what}, more than the {MaxSketchParts} a sketch draws. Narrow it (a smaller grid box, " +
                    "levels, a smaller radius) or give guids; nothing was cut off silently.");
            return inside;
        }

        private static Part SafePart(Func<Part> read) { try { return read(); } catch { return null; } }

        /// <summary>
        /// Collects the main part, the secondaries and, recursively, each sub-assembly's parts; if
        /// any read throws, the parts gathered so far are returned.
        /// </summary>
        private static IEnumerable<Part> AssemblyParts(Assembly assembly)
        {
            var parts = new List<Part>();
            try
            {
                if (assembly.GetMainPart() is Part main) parts.Add(main);
                // A null list from the API is replaced by an empty ArrayList so the loop simply
                // does nothing.
                foreach (object secondary in assembly.GetSecondaries() ?? new ArrayList()) if (secondary is Part p) parts.Add(p);
                foreach (object sub in assembly.GetSubAssemblies() ?? new ArrayList()) if (sub is Assembly child) parts.AddRange(AssemblyParts(child));
            }
            catch { }
            return parts;
        }

        /// <summary>
        /// Keeps the enumerated objects of type T; if creating or walking the enumerator throws,
        /// the items gathered before the failure are returned.
        /// </summary>
        private static List<T> Children<T>(Func<ModelObjectEnumerator> create) where T : ModelObject
        {
            var list = new List<T>();
            try
            {
                ModelObjectEnumerator e = create();
                while (e.MoveNext()) if (e.Current is T t) list.Add(t);
            }
            catch { }
            return list;
        }

        // ---------- view ----------

        private static SketchView PlanView(Model model, SketchRequest request, Vec3 centre, Vec3 gMin, Vec3 gMax, List<GridOperations.GridLevelPlane> levels)
        {
            switch (request.Kind)
            {
                case "plan":
                {
                    // The level is resolved only when a label was given; otherwise the plan has no
                    // level.
                    double? level = request.Level != null ? ModelViewPlanner.ResolveLevel(request.Level, levels.Select(l => (l.Label, l.Z)).ToList()) : (double?)null;
                    // The plan's eye point sits 10 units above the highest part, over the centre
                    // of the parts.
                    return SketchViewPlanner.Plan(new Vec3(centre.X, centre.Y, gMax.Z + 10), level, request.Level, request.DepthBehind);
                }
                case "elevation":
                {
                    if (request.GridLine != null)
                    {
                        GridOperations.GridLinePlane grid = ModelViewPlanner.ResolveGridLine(request.GridLine, GridOperations.GetVerticalGridPlanesEveryLabel(model));
                        Vec3 lookFrom = ModelViewPlanner.ElevationViewer(grid, request.LookFrom);
                        // m normalises the grid's plane normal. The plane point is the foot of the
                        // perpendicular: for N (2,0) and D 6000, m is 2 and the point's X is 1 ×
                        // 3000 = 3000.
                        double m = Math.Sqrt(grid.Nx * grid.Nx + grid.Ny * grid.Ny);
                        Vec3 plane = new Vec3(grid.Nx / m * grid.D / m, grid.Ny / m * grid.D / m, centre.Z);
                        Vec3 normal = new Vec3(grid.Nx / m, grid.Ny / m, 0);
                        // The centre is projected onto the grid plane along its normal, so a
                        // centre at X 3500 becomes X 3000 while keeping its Y and Z.
                        Vec3 onPlane = centre - normal * (centre - plane).Dot(normal);
                        return SketchViewPlanner.Elevation(onPlane, lookFrom, $"on grid line '{grid.Label}' ({ModelViewPlanner.DescribePlane(grid)})",
                            request.DepthFront ?? 1000, request.DepthBehind ?? 1000);
                    }
                    // Without a grid line, the default look direction is (0,-1,0).
                    Vec3 lookThrough = request.LookFrom.GetValueOrDefault(new Vec3(0, -1, 0));
                    return SketchViewPlanner.Elevation(centre, lookThrough, "of the parts", request.DepthFront, request.DepthBehind);
                }
                case "section":
                {
                    var (point, warning) = GridOperations.Resolve(model, new[] { request.Through })[0];
                    // A null point from GridOperations.Resolve means the Through reference could
                    // not be placed; its warning becomes the message.
                    if (point == null) throw new ModelEditValidationException($"through: {warning}");
                    return SketchViewPlanner.Section(Vec3.From(point), request.Normal.Value, request.DepthBehind, request.Frame);
                }
            }
            return SketchViewPlanner.Iso(centre);
        }

        /// <summary>
        /// A failure becomes a warning and an empty list, so the scene has no levels and a plan
        /// level cannot be resolved by label.
        /// </summary>
        private static List<GridOperations.GridLevelPlane> SafeLevels(Model model, List<string> warnings)
        {
            try { return GridOperations.GetLevels(model); }
            catch (Exception ex) { warnings.Add($"Grid levels could not be read ({ex.Message})."); return new List<GridOperations.GridLevelPlane>(); }
        }

        /// <summary>Every vertical grid line as a straight line through the foot of the
        /// perpendicular from the origin; both axes, every label, so a reader sees the system a
        /// detail sits between.</summary>
        private static void ReadGrids(Model model, SketchScene scene, List<string> warnings)
        {
            try
            {
                var lines = ModelViewPlanner.MergeSamePlaneLabels(GridOperations.GetVerticalGridPlanesEveryLabel(model));
                foreach (GridOperations.GridLinePlane line in lines)
                {
                    // quad is |N|². The foot is N·D/|N|², and a normal that is practically zero is
                    // skipped because it has no direction.
                    double quad = line.Nx * line.Nx + line.Ny * line.Ny;
                    if (quad < 1e-12) continue;
                    var foot = new Vec3(line.Nx * line.D / quad, line.Ny * line.D / quad, 0);
                    var along = new Vec3(-line.Ny, line.Nx, 0).Normalized();
                    // Each line is 2000 units long, centred on its foot, at Z 0. For N (0,1) and D
                    // 4000, the foot is (0,4000,0), along is (-1,0,0), and the ends are
                    // (1000,4000,0) and (-1000,4000,0).
                    scene.GridLines.Add(new SketchGridLine { Label = line.Label, A = (foot - along * 1000).ToPoint(), B = (foot + along * 1000).ToPoint() });
                }
            }
            catch (Exception ex) { warnings.Add($"Grid lines could not be read ({ex.Message})."); }
        }

        // ---------- parts ----------

        private static SketchPart ReadPart(Model model, Part part, string labels, SketchScene scene)
        {
            // An empty GUID is left null rather than written as all zeros; Kind comes from the
            // type alone, while Role uses the richer test below.
            int id = part.Identifier.ID;
            string guid = part.Identifier.GUID == Guid.Empty ? null : part.Identifier.GUID.ToString("D");
            string profile = Safe<string>(() => part.Profile?.ProfileString) ?? string.Empty;
            SketchPart sketch = new SketchPart
            {
                Id = id.ToString(CultureInfo.InvariantCulture), Guid = guid, Profile = profile,
                Kind = part is ContourPlate ? "plate" : (part is Beam || part is PolyBeam ? "member" : "other"),
                Role = Role(part), Label = Label(part, labels, profile),
            };

            List<SketchFace> faces = null;
            try
            {
                Solid solid = part.GetSolid(Solid.SolidCreationTypeEnum.FITTED);
                if (solid != null && solid.IsValid()) faces = ReadFaces(solid);
            }
            catch { faces = null; }

            // The oriented box is the fallback when the fitted solid is missing, invalid, throws
            // or yields no faces; if the box also fails, the part is omitted and null is returned.
            if (faces == null || faces.Count == 0)
            {
                OrientedBoxResult box = SolidProbe.OrientedBox(model, part, Solid.SolidCreationTypeEnum.FITTED);
                if (box == null)
                {
                    scene.Omitted.Add(new SketchOmitted { Id = sketch.Id, Label = sketch.Label, Reason = "no readable solid and no coordinate system" });
                    return null;
                }
                faces = SketchShapes.OrientedBox(box.Origin.ToPoint(), box.AxisX.ToPoint(), box.AxisY.ToPoint(), box.AxisZ.ToPoint(), box.LocalMin.ToPoint(), box.LocalMax.ToPoint());
                sketch.GeometrySource = "box";
            }
            sketch.Faces = faces;

            try
            {
                // The reference line is optional: it is kept only with at least two points, and
                // any failure leaves it unset.
                ArrayList line = part.GetReferenceLine(false);
                if (line != null)
                {
                    var points = line.OfType<Point>().Select(p => SolidProbe.ToVec3(p).ToPoint()).ToList();
                    if (points.Count >= 2) sketch.ReferenceLine = points;
                }
            }
            catch { }
            return sketch;
        }

        /// <summary>Faces of the solid, each loop a vertex ring, so a face can carry holes. The
        /// largest loop is the outer profile, the rest are holes.</summary>
        private static List<SketchFace> ReadFaces(Solid solid)
        {
            var faces = new List<SketchFace>();
            int vertices = 0;
            FaceEnumerator fit = solid.GetFaceEnumerator();
            // Stops at the first cap reached; the faces read so far are returned as they are.
            while (fit.MoveNext() && faces.Count < MaxFacesPerPart && vertices < MaxVerticesPerPart)
            {
                Face face = fit.Current;
                if (face == null) continue;
                var loops = new List<List<Vec3>>();
                LoopEnumerator lit = face.GetLoopEnumerator();
                while (lit.MoveNext())
                {
                    Loop loop = lit.Current;
                    if (loop == null) continue;
                    var ring = new List<Vec3>();
                    VertexEnumerator vit = loop.GetVertexEnumerator();
                    while (vit.MoveNext()) { Point p = vit.Current; if (p != null) ring.Add(SolidProbe.ToVec3(p)); }
                    // Clean runs before the three-vertex test, so a ring that collapses below
                    // three points after cleaning is dropped.
                    ring = SectionGeometry.Clean(ring);
                    if (ring.Count >= 3) { loops.Add(ring); vertices += ring.Count; }
                }
                if (loops.Count == 0) continue;
                var areas = loops.Select(l => SectionGeometry.Newell(l).Length).ToList();
                // The Newell vector's length grows with a loop's area, so the largest one marks
                // the outer ring; on a tie, IndexOf takes the first.
                int outer = areas.IndexOf(areas.Max());
                var face2 = new SketchFace { Outer = loops[outer].Select(v => v.ToPoint()).ToList() };
                for (int i = 0; i < loops.Count; i++) if (i != outer) face2.Holes.Add(loops[i].Select(v => v.ToPoint()).ToList());
                faces.Add(face2);
            }
            return faces;
        }

        /// <summary>The classifier's tag, else this process's own classification, else the
        /// angular test for beams, else "plate" or "polybeam" by type.</summary>
        private static string Role(Part part)
        {
            string tag = null;
            try
            {
                tag = ObjectSummaries.RoleOf(part, null);
                // These three tags are returned at once; any other tag is kept as a fallback in
                // case no own classification is cached.
                if (tag == "plate" || tag == "rod" || tag == "cladding") return tag;
                // A member may still carry this process's own classification, so the sketch's
                // Role agrees with obdedor_get_parts.
                string ours = Structure.StructureRoleCache.Find(TeklaConnectionState.Current.ModelName, part.Identifier.ID);
                if (ours != null) return ours;
            }
            catch (Exception) { /* tag presence unverified: let the fallback classify */ }
            // When RoleOf throws, tag stays null; when only the cache lookup throws, the tag read
            // before it is still used.
            if (tag != null) return tag;
            if (part is ContourPlate) return "plate";
            if (part is Beam beam)
            {
                try
                {
                    Vec3 d = (SolidProbe.ToVec3(beam.EndPoint) - SolidProbe.ToVec3(beam.StartPoint)).Normalized();
                    double zz = Math.Abs(d.Z);
                    // Near vertical (|dz| > cos 5° ≈ 0.996) is a column, near horizontal (|dz| <
                    // sin 5° ≈ 0.087) is a beam, and anything between is a brace. From (0,0,0) to
                    // (0,1000,3000), |dz| ≈ 0.949, so it is a brace.
                    return zz > Math.Cos(5 * Math.PI / 180) ? "column" : (zz < Math.Sin(5 * Math.PI / 180) ? "beam" : "brace");
                }
                catch { return null; }
            }
            return part is PolyBeam ? "polybeam" : null;
        }

        private static string Label(Part part, string mode, string profile)
        {
            switch (mode)
            {
                case "none": return string.Empty;
                case "profile": return profile;
                case "name":
                    string name = Safe<string>(() => part.Name);
                    return string.IsNullOrEmpty(name) ? profile : name;
                // Any other mode, including null, prefixes a cleaned position mark to the profile
                // when one exists and is not a placeholder; otherwise the profile alone is used.
                default:
                    string pos = string.Empty;
                    try { part.GetReportProperty("PART_POS", ref pos); } catch { pos = string.Empty; }
                    pos = NumberingMarks.Clean(pos);
                    return pos.Length > 0 && !NumberingMarks.IsPlaceholder(pos) ? pos + " " + profile : profile;
            }
        }

        private static T Safe<T>(Func<T> read) where T : class { try { return read(); } catch { return null; } }

        private static (Vec3 min, Vec3 max) Bounds(SketchPart part)
        {
            // Only outer rings are read, since holes lie within their face's outer ring. For a
            // boxed part, the box's corners bound it.
            var points = part.Faces.SelectMany(f => f.Outer).ToList();
            return (new Vec3(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Vec3(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        /// <summary>
        /// The test is inclusive on every axis, so boxes that only touch count as overlapping.
        /// </summary>
        private static bool Overlaps(Vec3 aMin, Vec3 aMax, Vec3 bMin, Vec3 bMax) =>
            aMin.X <= bMax.X && aMax.X >= bMin.X && aMin.Y <= bMax.Y && aMax.Y >= bMin.Y && aMin.Z <= bMax.Z && aMax.Z >= bMin.Z;

        private static bool Crosses(Vec3 min, Vec3 max, Vec3 origin, Vec3 n)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            // All eight corners are projected onto the normal to get the box's signed distance
            // range from the plane.
            foreach (double x in new[] { min.X, max.X }) foreach (double y in new[] { min.Y, max.Y }) foreach (double z in new[] { min.Z, max.Z })
            {
                double d = (new Vec3(x, y, z) - origin).Dot(n);
                lo = Math.Min(lo, d); hi = Math.Max(hi, d);
            }
            // The one-unit margin means a box resting on the plane does not count: with a plane at
            // z 0 with normal (0,0,1) and a box at Z 0..500, lo is 0, so it does not cross.
            return lo < -1 && hi > 1;   // straddles, not merely touches
        }

        // ---------- fittings ----------

        private static bool ReadBolts(BoltGroup group, SketchScene scene)
        {
            List<Point> positions = DetailOperations.ReadPositions(group);
            // A group with no readable positions is recorded as omitted and not counted.
            if (positions == null || positions.Count == 0)
            {
                scene.Omitted.Add(new SketchOmitted { Id = group.Identifier.ID.ToString(CultureInfo.InvariantCulture), Reason = "bolt group whose positions could not be read" });
                return false;
            }
            Vec3? axis = BoltLayoutEditOperations.CoordinateSystemAxis(group);
            double length = 0;
            try { group.GetReportProperty("LENGTH", ref length); } catch { length = 0; }
            // When the group reports no bolt size, 20 is used.
            double diameter = group.BoltSize > 0 ? group.BoltSize : 20;
            bool holesOnly = false; double? hole = null;
            // The hole is the diameter plus a tolerance, with a negative tolerance treated as 0.
            // If reading Bolt throws, the group is drawn as bolts and hole stays null.
            try { holesOnly = !group.Bolt; hole = diameter + Math.Max(0, group.Tolerance); } catch { }
            string label = holesOnly
                ? SketchBolt.HolesLabel(positions.Count, hole.GetValueOrDefault(diameter))
                : string.Format(CultureInfo.InvariantCulture, "{0} M{1:0.#} {2}", positions.Count, diameter, group.BoltStandard ?? string.Empty).Trim();
            string guid = group.Identifier.GUID == Guid.Empty ? null : group.Identifier.GUID.ToString("D");
            string groupId = group.Identifier.ID.ToString(CultureInfo.InvariantCulture);
            // One SketchBolt is written per position, all sharing the group's ID, axis, diameter
            // and label; a length of 0 or less is written as null.
            foreach (Point p in positions)
                scene.Bolts.Add(new SketchBolt { GroupId = groupId, Guid = guid, Position = SolidProbe.ToVec3(p).ToPoint(), Axis = axis?.ToPoint(), Diameter = diameter, Length = length > 0 ? length : (double?)null, GroupLabel = label, HolesOnly = holesOnly, HoleDiameter = hole });
            return true;
        }

        /// <summary>Every solid vertex, capped at about 600: the last resort for a weld whose
        /// outline is unreadable. The caller orders the points.</summary>
        private static List<Vec3> ReadVertices(Solid solid)
        {
            var vertices = new List<Vec3>();
            FaceEnumerator fit = solid.GetFaceEnumerator();
            // The 600 cap is tested only between faces, so the result can exceed it by one face's
            // vertices. Vertices shared by faces appear once per loop that lists them.
            while (fit.MoveNext() && vertices.Count < 600)
            {
                Face face = fit.Current;
                if (face == null) continue;
                LoopEnumerator lit = face.GetLoopEnumerator();
                while (lit.MoveNext())
                {
                    Loop loop = lit.Current;
                    if (loop == null) continue;
                    VertexEnumerator vit = loop.GetVertexEnumerator();
                    while (vit.MoveNext()) { Point p = vit.Current; if (p != null) vertices.Add(SolidProbe.ToVec3(p)); }
                }
            }
            return vertices;
        }

        private static bool ReadWeld(BaseWeld weld, SketchScene scene)
        {
            string guid = weld.Identifier.GUID == Guid.Empty ? null : weld.Identifier.GUID.ToString("D");
            // The label uses the larger of the two sizes, so sizes of 6 above and 0 below give
            // "w6"; with no size, there is no label.
            double size = Math.Max(weld.SizeAbove, weld.SizeBelow);
            string label = size > 0 ? "w" + size.ToString("0.#", CultureInfo.InvariantCulture) : null;

            // Three carriers, tried in order, every failure caught per step:
            //  1. PolygonWeld.Polygon.Points: the polygon weld's own outline;
            //  2. the solid's vertices ordered into a path by WeldPath;
            //  3. the axis-aligned box's long side: two endpoints on that axis about the centre.
            List<PointDto> pts = null;
            if (weld is PolygonWeld polygon)
            {
                try
                {
                    pts = polygon.Polygon.Points.OfType<Point>().Select(p => SolidProbe.ToVec3(p).ToPoint()).ToList();
                }
                catch { pts = null; }
            }
            if (pts == null || pts.Count < 2)
            {
                Solid s = DetailOperations.SafeSolid(weld);
                if (s != null)
                {
                    try
                    {
                        // Step 2's ordered path, else step 3's long side of the box.
                        List<Vec3> vertices = ReadVertices(s);
                        List<Vec3> path = WeldPath.FromVertices(vertices);
                        if (path != null && path.Count >= 2) pts = path.Select(v => v.ToPoint()).ToList();
                        else
                        {
                            Vec3 mn = SolidProbe.ToVec3(s.MinimumPoint), mx = SolidProbe.ToVec3(s.MaximumPoint);
                            Vec3 ext = mx - mn; Vec3 c0 = (mn + mx) * 0.5;
                            // The box fallback draws a segment along the axis of greatest extent
                            // through the centre: an extent of (200,10,10) around (100,0,0) gives
                            // endpoints (0,0,0) and (200,0,0).
                            Vec3 half = ext.X >= ext.Y && ext.X >= ext.Z ? new Vec3(ext.X / 2, 0, 0) : (ext.Y >= ext.Z ? new Vec3(0, ext.Y / 2, 0) : new Vec3(0, 0, ext.Z / 2));
                            pts = new List<PointDto> { (c0 - half).ToPoint(), (c0 + half).ToPoint() };
                        }
                    }
                    catch { pts = null; }
                }
            }
            // Every path that fails leaves pts null or short, so the weld is omitted and not
            // counted.
            if (pts == null || pts.Count < 2) { scene.Omitted.Add(new SketchOmitted { Id = weld.Identifier.ID.ToString(CultureInfo.InvariantCulture), Label = label, Reason = "weld without readable geometry" }); return false; }

            scene.Welds.Add(new SketchWeld
            {
                Id = weld.Identifier.ID.ToString(CultureInfo.InvariantCulture), Guid = guid, Points = pts, Label = label,
                MainId = SafePart(() => weld.MainObject as Part)?.Identifier.ID.ToString(CultureInfo.InvariantCulture),
                SecondaryId = SafePart(() => weld.SecondaryObject as Part)?.Identifier.ID.ToString(CultureInfo.InvariantCulture),
                TypeAbove = WeldTypeWord(weld.TypeAbove.ToString()), TypeBelow = WeldTypeWord(weld.TypeBelow.ToString()),
                SizeAbove = weld.SizeAbove, SizeBelow = weld.SizeBelow,
            });
            return true;
        }

        /// <summary>Tekla's weld enum word, lower-cased, underscores read as spaces: the token a
        /// designer writes for a weld symbol ("double bevel" / "double fillet"). A blank name or
        /// "none" gives null.</summary>
        internal static string WeldTypeWord(string tekla)
        {
            // A null name is treated as empty. The prefix is removed and underscores become
            // spaces, so "WELD_TYPE_X_Y" becomes "x y".
            string w = (tekla ?? string.Empty).Replace("WELD_TYPE_", string.Empty).Replace('_', ' ').Trim().ToLowerInvariant();
            return w.Length == 0 || w == "none" ? null : w;
        }
    }
}
