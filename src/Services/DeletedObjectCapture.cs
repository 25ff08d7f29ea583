using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads an object before a delete, so `undo last mutation` can put it back.
    ///
    /// A Tekla undo re-creates a part, a bolt group, a weld and a boolean cutter
    /// from the data they were created from, in the same place and of the same kind, under a NEW
    /// identifier. What it will not do is put back WHAT IS MADE OF the part: a part a component
    /// made comes with the component again, and bringing the component back too makes two. So
    /// <see cref="Before"/> reads every listed object together with what it carried first, and
    /// keeps a record only for a kind the undo does re-create and a part no component made.
    /// </summary>
    public static class DeletedObjectCapture
    {
        /// <summary>
        /// Most points read from one contour, one polygon weld or one polygon input,
        /// so an odd object cannot fill the plan file.
        /// </summary>
        public const int MaxPoints = 1000;

        /// <summary>
        /// Most bolt positions read from one bolt group.
        /// </summary>
        public const int MaxBoltPositions = 50;

        /// <summary>
        /// What the active change needs from an object before it goes.
        /// </summary>
        public sealed class Pending
        {
            /// <summary>
            /// The captured deletable objects: the listed roots and what is attached to a listed part.
            /// </summary>
            internal List<PlanHistoryDeleted> Records { get; } = new List<PlanHistoryDeleted>();

            /// <summary>
            /// One note per object that matched the list but could not go back: what it is and
            /// why the undo cannot put it back.
            /// </summary>
            /// <remarks>Keyed by the identifier of the object. Only the notes of objects that are gone
            /// after the delete are written, and the one keyed "*" always.</remarks>
            internal Dictionary<string, string> Notes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Identifiers already read in this call, compared without case like Notes.
            /// </summary>
            internal HashSet<string> Seen { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Number of readable objects dropped because Records already held 5000.
            /// </summary>
            internal int OverCap { get; set; }
        }

        /// <summary>
        /// Reads the listed objects before they are deleted, together with the booleans, bolts, welds
        /// and components attached to a listed part. What cannot be read is left as a note.
        /// </summary>
        public static Pending Before(global::Tekla.Structures.Model.Model model, IReadOnlyList<string> identifiers, ILogger logger)
        {
            var pending = new Pending();
            try
            {
                // All reading runs inside GlobalPlane.Run, so every point is in the coordinates
                // that GlobalPlane sets.
                GlobalPlane.Run(model, () =>
                {
                    foreach (var identifier in identifiers)
                    {
                        var obj = ModelEditOperations.Resolve(model, identifier, out _);
                        // An identifier that resolves to nothing is skipped with no note.
                        if (obj == null) continue;
                        Add(model, pending, obj, logger);
                        // Attached objects are read only for parts, and only one level deep.
                        if (obj is Part part)
                            foreach (var cut in Attached(part)) Add(model, pending, cut, logger);
                    }
                    return true;
                });
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "delete: reading what is deleted for the change history failed.");
                // The "*" note is always written, whatever else is gone.
                pending.Notes["*"] = $"what it deleted could not be read before the delete ({ex.Message})";
            }
            return pending;
        }

        /// <summary>
        /// Write what is now gone, with what could not be put back, into the change just written.
        /// </summary>
        public static void Record(global::Tekla.Structures.Model.Model model, Pending pending, ILogger logger)
        {
            var (gone, notes) = Gone(model, pending, logger);
            HistoryCapture.AddDeleted(gone, notes);
        }

        /// <summary>
        /// What of <paramref name="pending"/> is gone now, and what could not be checked.
        /// </summary>
        public static (List<PlanHistoryDeleted>, List<string>) Gone(global::Tekla.Structures.Model.Model model, Pending pending, ILogger logger)
        {
            var gone = new List<PlanHistoryDeleted>();
            var notes = new List<string>();
            try
            {
                // A record is kept only when its object no longer resolves, so an object the
                // delete left in place is not reported as deleted.
                foreach (var r in pending.Records)
                    if (ModelEditOperations.Resolve(model, r.Guid, out _) == null) gone.Add(r);
                foreach (var n in pending.Notes)
                    if (n.Key == "*" || ModelEditOperations.Resolve(model, n.Key, out _) == null) notes.Add(n.Value);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "delete: checking what went for the change history failed.");
                // When this check fails, the records already found gone are still returned along
                // with this note.
                notes.Add($"what went could not be checked after the delete ({ex.Message})");
            }
            if (pending.OverCap > 0)
                notes.Add($"{pending.OverCap} object(s) over the {5000} read per call were not captured");
            return (gone, notes);
        }

        /// <summary>
        /// Children of a part which are deleted with it.
        /// </summary>
        private static IEnumerable<ModelObject> Attached(Part part)
        {
            var found = new List<ModelObject>();
            void Collect(Func<ModelObjectEnumerator> read)
            {
                try
                {
                    var it = read();
                    // Each enumerator is read up to 200 found objects in all, so once the booleans
                    // fill 200, the bolts, welds and components add nothing.
                    while (it.MoveNext() && found.Count < 200)
                        if (it.Current != null) found.Add(it.Current);
                }
                catch (Exception) { }
            }
            Collect(part.GetBooleans);
            Collect(part.GetBolts);
            Collect(part.GetWelds);
            // Components come last, after booleans, bolts and welds.
            Collect(part.GetComponents);
            return found;
        }

        /// <summary>
        /// Reads one object of the list into <see cref="Pending"/>, and keeps it for the change the
        /// restore works from: only what its undo puts back. Other objects leave a note instead,
        /// saying what they are and why, which is written into the plan file.
        /// </summary>
        private static void Add(global::Tekla.Structures.Model.Model model, Pending pending, ModelObject listed, ILogger logger)
        {
            // The object is read again from the model by its identifier, so the record holds its
            // current values; when that read gives nothing, the listed instance is used.
            var obj = listed.Identifier is { } id ? model.SelectModelObject(id) : listed;
            obj ??= listed;
            var guid = GuidOf(obj);
            // An object without an identifier is skipped, and one reached twice, once listed and
            // once attached to a listed part, is read only once.
            if (guid.Length == 0 || !pending.Seen.Add(guid)) return;
            try
            {
                var why = Why(obj);
                // An object the undo cannot put back leaves a note under its identifier and no
                // record.
                if (why != null) { pending.Notes[guid] = $"{obj.GetType().Name} {guid}: {why}"; return; }
                // The cap of 5000 applies only to records; notes are never capped, and each record
                // over the cap is only counted, for Gone to report.
                if (pending.Records.Count >= 5000) { pending.OverCap++; return; }
                pending.Records.Add(Snapshot(model, obj));
            }
            catch (Exception ex)
            {
                // the delete itself goes on: what could not be read is absent, and only absent
                logger.LogDebug(ex, "delete: capturing {Type} {Guid} for the change history threw.",
                    obj.GetType().Name, guid);
                // A failed read leaves a note in place of a record, so the delete goes on with
                // that object missing from the history.
                pending.Notes[guid] = $"{obj.GetType().Name} {guid}: could not be read ({ex.Message})";
            }
        }

        /// <summary>
        /// Why an object is left out of what the change takes back, or null when its undo puts it back.
        /// </summary>
        /// <remarks>
        /// Left out are an assembly, a seam, a kind not in the list below, and an object a component made,
        /// which comes back only with that component.
        /// </remarks>
        private static string? Why(ModelObject obj)
        {
            // Assembly is checked first, before any kind is accepted below.
            if (obj is Assembly) return "an assembly is not re-created as such: its parts are re-created by an undo, each in an assembly of its own";
            if (obj is BaseComponent
                || obj is Beam || obj is PolyBeam || obj is ContourPlate || obj is BentPlate || obj is LoftedPlate
                || obj is Fitting || obj is CutPlane || obj is BooleanPart || obj is BoltGroup || obj is BaseWeld
                || obj is SurfaceTreatment)
            {
                // Seam is tested inside the accepted kinds because it passes the BaseComponent
                // test, but is still left out.
                if (obj is Seam) return "a seam is not re-created by an undo";
                // A component itself is never left out for having a father; only the objects it
                // made are.
                if (obj is not BaseComponent && FatherComponent(obj) is { } made)
                    return $"made by component {made.Name} {made.Number.ToString(CultureInfo.InvariantCulture)}: it comes back only with that component";
                return null;
            }
            return "this kind of object is not re-created by an undo";
        }

        /// <summary>
        /// The component the model reports as made this object, or none when it reports an error.
        /// </summary>
        private static BaseComponent? FatherComponent(ModelObject obj)
        {
            // An error from the model counts as having no father component, so the object is
            // treated as one the undo puts back.
            try { return obj.GetFatherComponent(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// What the plan file says of one object: its kind, its identifier, its shape, the objects it
        /// refers to, its properties and its user defined attributes.
        /// </summary>
        internal static PlanHistoryDeleted Snapshot(global::Tekla.Structures.Model.Model model, ModelObject obj)
        {
            // Id stays null unless the identifier is positive, so a record never carries an ID of
            // 0 or below.
            var rec = new PlanHistoryDeleted { Guid = GuidOf(obj), Id = obj.Identifier?.ID is > 0 and var id ? id : null, Type = obj.GetType().Name };
            // every object the restored item is attached to, whatever its key below is called.
            var refs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            void AddRef(string key, ModelObject? target)
            {
                if (target == null) return;
                var guid = GuidOf(target);
                if (guid == null || guid.Length == 0) return;
                if (!refs.TryGetValue(key, out var named)) refs[key] = named = new List<string>();
                named.Add(guid);
            }
            var props = ObjectProperties.Read(obj);
            var notes = new List<string>();
            switch (obj)
            {
                // the bodies
                case Beam beam: props["Type"] = JsonSerializer.SerializeToElement(beam.Type.ToString()); break;
                case PolyBeam poly: props["Type"] = JsonSerializer.SerializeToElement(poly.Type.ToString()); (rec.Points, rec.Chamfers) = Contour(poly.Contour?.ContourPoints, notes); break;
                case ContourPlate contour: (rec.Points, rec.Chamfers) = Contour(contour.Contour?.ContourPoints, notes); break;
                // the plates
                case BentPlate bent: rec.Legs = Legs(bent, notes); rec.Extent = Extent(bent, notes); break;
                case LoftedPlate lofted: rec.Curves = Curves(lofted, notes); rec.Extent = Extent(lofted, notes); break;
                case Fitting fitting: AddRef("father", fitting.Father); break;
                case CutPlane cut: AddRef("father", cut.Father); break;
                // the surface treatment: its polygon, chamfers included
                case SurfaceTreatment painting: AddRef("father", painting.Father); (rec.Points, rec.Chamfers) = Contour(painting.Polygon?.ContourPoints, notes); break;
                // the booleans and the bolts
                case global::Tekla.Structures.Model.BooleanPart boolean:
                    AddRef("father", boolean.Father);
                    // The cutting part is recorded inside the boolean, without its user defined
                    // attributes.
                    if (boolean.OperativePart is { } operative) { rec.Operative = Snapshot(model, operative); rec.Operative.Udas = null; }
                    else notes.Add("its cutting part could not be read");
                    break;
                case global::Tekla.Structures.Model.BoltGroup bolt:
                    AddRef("partToBoltTo", bolt.PartToBoltTo);
                    AddRef("partToBeBolted", bolt.PartToBeBolted);
                    foreach (var extra in bolt.GetOtherPartsToBolt()?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                        AddRef("otherParts", extra);
                    var where = bolt.GetCoordinateSystem();
                    rec.Frame = new List<double[]> { Xyz(where.Origin), Xyz(where.AxisX), Xyz(where.AxisY) };
                    // Bolt positions are capped at MaxBoltPositions, 50, without a note.
                    rec.Positions = bolt.BoltPositions?.OfType<Point>().Take(MaxBoltPositions).Select(Xyz).ToList();
                    switch (bolt)
                    {
                        case global::Tekla.Structures.Model.BoltArray array:
                            // Spacing is read only for an array or an XY list; other bolt groups
                            // keep only frame and positions.
                            rec.SpacingX = BoltLayoutEditOperations.Distances(array.GetBoltDistXCount(), array.GetBoltDistX);
                            rec.SpacingY = BoltLayoutEditOperations.Distances(array.GetBoltDistYCount(), array.GetBoltDistY);
                            break;
                        case global::Tekla.Structures.Model.BoltXYList list:
                            rec.SpacingX = BoltLayoutEditOperations.Distances(list.GetBoltDistXCount(), list.GetBoltDistX);
                            rec.SpacingY = BoltLayoutEditOperations.Distances(list.GetBoltDistYCount(), list.GetBoltDistY);
                            break;
                    }
                    break;
                // a weld, with the parts it refers to and, when drawn with a polygon, its points
                case global::Tekla.Structures.Model.BaseWeld weld:
                    AddRef("main", weld.MainObject);
                    AddRef("secondary", weld.SecondaryObject);
                    if (weld is PolygonWeld polygon) rec.Points = polygon.Polygon?.Points?.OfType<Point>().Take(MaxPoints).Select(Xyz).ToList();
                    break;
                // the connections and the details own a primary and secondary objects
                case global::Tekla.Structures.Model.Connection connection:
                    AddRef("primary", connection.GetPrimaryObject());
                    foreach (var secondary in connection.GetSecondaryObjects()?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                        AddRef("secondaries", secondary);
                    rec.Attributes = Attributes(connection);
                    break;
                case global::Tekla.Structures.Model.Detail detail:
                    AddRef("primary", detail.GetPrimaryObject());
                    if (detail.GetReferencePoint() is { } at) rec.ReferencePoint = Xyz(at);
                    rec.Attributes = Attributes(detail);
                    break;
                // a real component owns inputs, and every object among them too
                case global::Tekla.Structures.Model.Component component:
                    rec.Inputs = Inputs(component, AddRef, notes);
                    rec.Attributes = Attributes(component);
                    break;
            }
            // Any part gets an assembly link, whatever case it matched above.
            if (obj is Part partObject) rec.Assembly = AssemblyLink(partObject, notes);
            // A component is left without Udas here because its attributes go into Attributes.
            if (obj is not BaseComponent) { var udas = ComponentEditOperations.ReadAttributes(obj, true); rec.Udas = udas.Count == 0 ? null : udas.Select(u => new ComponentAttributeDto(u.Name, u.Value, u.Type)).ToList(); }
            rec.Properties = props.Count == 0 ? null : props;
            rec.Refs = refs.Count == 0 ? null : refs;
            rec.Notes = notes.Count == 0 ? null : notes;
            return rec;
        }

        /// <summary>
        /// The main part of the assembly this part belongs to, or, when the part is that main part itself,
        /// the main part of the parent assembly marked as a sub-assembly; null when neither is found.
        /// </summary>
        private static PlanHistoryAssemblyLink? AssemblyLink(global::Tekla.Structures.Model.Part part, List<string> notes)
        {
            try
            {
                if (part.GetAssembly() is not Assembly assembly) return null;
                // Comparing IDs stops a part that is its own assembly's main part from linking to
                // itself.
                if (assembly.GetMainPart() is Part main && main.Identifier.ID != part.Identifier.ID)
                {
                    var guid = GuidOf(main);
                    return guid?.Length > 0 ? new PlanHistoryAssemblyLink { Main = guid } : null;
                }
                // Only when the part is the main part is the parent assembly tried, and the parent
                // must differ from the assembly and its main part from the part.
                if (assembly.GetAssembly() is Assembly parent && parent.Identifier.ID != assembly.Identifier.ID
                    && parent.GetMainPart() is Part parentMain && parentMain.Identifier.ID != part.Identifier.ID
                    && GuidOf(parentMain) is { Length: > 0 } parentGuid)
                    return new PlanHistoryAssemblyLink { Main = parentGuid, SubAssembly = true };
            }
            catch (Exception ex) { notes.Add($"its assembly could not be read ({ex.Message})"); }
            return null;
        }

        /// <summary>
        /// The flat legs of a bent plate, gone through from one flat leg to its neighbours.
        /// </summary>
        /// <remarks>
        /// Each leg after the first carries the radius of the cylindrical bend reached before it.
        /// </remarks>
        private static List<PlanHistoryLeg>? Legs(global::Tekla.Structures.Model.BentPlate plate, List<string> notes)
        {
            var geometry = plate.Geometry;
            if (geometry == null) { notes.Add("its geometry could not be read"); return null; }
            var sections = new List<GeometrySection>();
            var it = geometry.GetGeometryEnumerator();
            while (it.MoveNext()) if (it.Current is GeometrySection s) sections.Add(s);
            var start = sections.FirstOrDefault(s => s.GeometryNode is PolygonNode { IsAutomatic: false }) ?? sections.FirstOrDefault(s => s.GeometryNode is PolygonNode);
            if (start == null) { notes.Add("it has no flat leg"); return null; }
            var legs = new List<PlanHistoryLeg>();
            // Sections are marked visited when queued, not when dequeued, so a section touching
            // two others is queued only once.
            var visited = new HashSet<int> { start.Index };
            var queue = new Queue<(GeometrySection, double?)>();
            queue.Enqueue((start, null));
            while (queue.Count > 0)
            {
                // The radius travels with each queued section, so a bend reached from a leg hands
                // its radius on to the leg found beyond it.
                var (current, out_) = queue.Dequeue();
                // An automatic flat section is taken as a leg only when it is the start, which
                // happens when the plate has no flat section that is not automatic.
                if (current.GeometryNode is PolygonNode flat && (!flat.IsAutomatic || current == start))
                {
                    var (points, chamfers) = Contour(flat.Contour?.ContourPoints, notes);
                    // One unreadable leg contour drops every leg, so the plate is not recorded
                    // with a gap in its legs.
                    if (points == null) return null;
                    legs.Add(new PlanHistoryLeg { Points = points, Chamfers = chamfers, Radius = legs.Count == 0 ? null : out_ });
                    // Cleared after a leg, so the radius of one bend is not carried past the next
                    // leg.
                    out_ = null;
                }
                else if (current.GeometryNode is CylindricalSurfaceNode cylinder)
                    // kept until the next leg is drawn, whichever way it was reached
                    out_ ??= cylinder.Surface?.Radius;
                else if (current.GeometryNode is ConicalSurfaceNode)
                    notes.Add("a conical bend comes back with the default radius");
                foreach (var touching in geometry.GetNeighborSections(current).OfType<GeometrySection>())
                    if (visited.Add(touching.Index)) queue.Enqueue((touching, out_));
            }
            // A bent plate is rebuilt from at least two legs; with fewer, the note says why and no
            // legs are kept.
            return legs.Count < 2 ? Missing(notes, "it has fewer than two flat legs") : legs;
        }

        private static List<PlanHistoryLeg>? Missing(List<string> notes, string why) { notes.Add(why); return null; }

        /// <summary>
        /// The base curves a lofted plate is drawn with, or null when there are fewer than two or one
        /// is neither a line nor an arc.
        /// </summary>
        private static List<PlanHistoryCurve>? Curves(LoftedPlate plate, List<string> notes)
        {
            var result = new List<PlanHistoryCurve>();
            foreach (var part in plate.BaseCurves?.OfType<ICurve>() ?? Array.Empty<ICurve>())
            {
                // Only the first curve of a polycurve is recorded for that base curve.
                ICurve? inner = part is Polycurve poly ? poly.OfType<ICurve>().FirstOrDefault() : part;
                switch (inner)
                {
                    case LineSegment line:
                        result.Add(new PlanHistoryCurve { Kind = "line", Points = new List<double[]> { Xyz(line.StartPoint), Xyz(line.EndPoint) } });
                        break;
                    case Arc arc:
                        result.Add(new PlanHistoryCurve { Kind = "arc", Points = new List<double[]> { Xyz(arc.StartPoint), Xyz(arc.EndPoint), Xyz(arc.ArcMiddlePoint) } });
                        break;
                    default:
                        notes.Add($"a base curve of kind {inner?.GetType().Name ?? "none"} is not recorded");
                        // One curve of another kind drops all curves, not just that one.
                        return null;
                }
            }
            // Fewer than two curves give null without a note.
            return result.Count < 2 ? null : result;
        }

        private static double[]? Extent(global::Tekla.Structures.Model.Part part, List<string> notes)
        {
            try
            {
                return part.GetSolid() is { } solid ? new[] { solid.MinimumPoint.X, solid.MinimumPoint.Y, solid.MinimumPoint.Z, solid.MaximumPoint.X, solid.MaximumPoint.Y, solid.MaximumPoint.Z } : null;
            }
            catch (Exception ex) { notes.Add($"its solid could not be read ({ex.Message})"); return null; }
        }

        /// <summary>
        /// The attributes of a component, connection or detail that have a name.
        /// </summary>
        private static List<ComponentAttributeDto> Attributes(BaseComponent component)
            => ComponentEditOperations.ReadAttributes(component, true).Where(a => a.Name.Trim().Length > 0)
                .Select(a => new ComponentAttributeDto(a.Name, a.Value, a.Type)).ToList();

        /// <summary>
        /// The inputs of a component: points, point lists and polygons as coordinates, and objects as
        /// references kept under a key of their own.
        /// </summary>
        private static List<PlanHistoryComponentInput> Inputs(Component component, Action<string, ModelObject?> addRef, List<string> notes)
        {
            var inputs = new List<PlanHistoryComponentInput>();
            var all = component.GetComponentInput();
            if (all == null) { notes.Add("its inputs could not be read"); return inputs; }
            foreach (var obj in all)
            {
                if (obj is not InputItem item) continue;
                // The key comes from the number of inputs already kept, so "input.0" is the first;
                // an item that is not an InputItem takes no number.
                var key = "input." + inputs.Count.ToString(CultureInfo.InvariantCulture);
                switch (item.GetInputType())
                {
                    case InputItem.InputTypeEnum.INPUT_1_POINT:
                        inputs.Add(new PlanHistoryComponentInput { Kind = "point", Points = item.GetData() is Point point ? new List<double[]> { Xyz(point) } : new List<double[]>() });
                        break;
                    case InputItem.InputTypeEnum.INPUT_2_POINTS:
                        inputs.Add(new PlanHistoryComponentInput { Kind = "points", Points = item.GetData() is System.Collections.ArrayList points ? points.OfType<Point>().Select(Xyz).ToList() : new List<double[]>() });
                        break;
                    // Every input type not named in another case is read as a polygon, or failing
                    // that as a list of points, capped at MaxPoints.
                    default:
                        var polygon = item.GetData() as global::Tekla.Structures.Model.Polygon;
                        IEnumerable<Point>? many = polygon?.Points?.OfType<Point>()
                                                   ?? (item.GetData() as System.Collections.ArrayList)?.OfType<Point>();
                        inputs.Add(new PlanHistoryComponentInput { Kind = "polygon", Points = many?.Take(MaxPoints).Select(Xyz).ToList() ?? new List<double[]>() });
                        break;
                    case InputItem.InputTypeEnum.INPUT_1_OBJECT:
                        // Object inputs go into the references under their own key, and the input
                        // keeps only that key.
                        addRef(key, item.GetData() as ModelObject);
                        inputs.Add(new PlanHistoryComponentInput { Kind = "object", Ref = key });
                        break;
                    case InputItem.InputTypeEnum.INPUT_N_OBJECTS:
                        foreach (var o in (item.GetData() as System.Collections.ArrayList)?.OfType<ModelObject>() ?? Array.Empty<ModelObject>())
                            addRef(key, o);
                        inputs.Add(new PlanHistoryComponentInput { Kind = "objects", Ref = key });
                        break;
                }
            }
            return inputs;
        }

        /// <summary>
        /// The points of a contour, cut at <see cref="MaxPoints"/>, with the chamfer of each point; the
        /// chamfers are null when no point has one.
        /// </summary>
        private static (List<double[]>? Points, List<double[]>? Chamfers) Contour(System.Collections.ArrayList? contour, List<string> notes)
        {
            if (contour == null) { notes.Add("its contour could not be read"); return (null, null); }
            var points = new List<double[]>();
            var chamfers = new List<double[]>();
            foreach (var entry in contour)
            {
                if (entry is not Point p) continue;
                if (points.Count >= MaxPoints) { notes.Add($"its contour has more than {MaxPoints} points"); break; }
                // A contour over the cap keeps its first MaxPoints points and notes the cut; with
                // MaxPoints 1000, a 1200 point contour keeps 1000, so the record is a shorter
                // shape rather than none.
                points.Add(Xyz(p));
                // The chamfer list stays the same length as the points, one entry per point and
                // null where a point has no chamfer, so index i of both lists belongs to the same
                // point.
                chamfers.Add(entry is ContourPoint { Chamfer: { Type: not Chamfer.ChamferTypeEnum.CHAMFER_NONE } chamfer }
                    ? new double[] { (int)chamfer.Type, chamfer.X, chamfer.Y, chamfer.DZ1, chamfer.DZ2 }
                    : null);
            }
            // When no point has a chamfer the whole list is dropped, so a plain contour records
            // only its points.
            return (points, chamfers.Any(c => c != null) ? chamfers : null);
        }

        /// <summary>
        /// Returns the GUID text, or else a positive ID as text, or else the empty string.
        /// </summary>
        internal static string? GuidOf(ModelObject obj)
        {
            var id = obj.Identifier;
            // An empty GUID falls back to the numeric ID.
            if (id.GUID != Guid.Empty) return id.GUID.ToString();
            return id.ID > 0 ? id.ID.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        internal static double[] Xyz(Point p) => new[] { p.X, p.Y, p.Z };
    }
}
