/*
 * Plans and creates Tekla Structures GA drawings of chosen model objects. PlanSheets resolves the
 * given ids or the selection, expands assemblies and components into their member objects, picks
 * the views' axes from the orientation parameter, and splits the objects into groups. Each group
 * becomes one GaPlan: the model objects it shows, one view plan per requested view, and the shared
 * warnings. Create turns one plan into a drawing: it inserts a GADrawing, opens it hidden, inserts
 * and tags each view, places, saves and closes it, and deletes it again when no view went in.
 * DryRun builds the same result shape from a plan without touching the drawing editor. The basic
 * views' axes all come from one horizontal direction, derived from the chosen coordinate system
 * and the global up vector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.Operations;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using MDoc = Tekla.Structures.Model;
using GeomMatrix = Tekla.Structures.Geometry3d.Matrix;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Creates GA (general arrangement) drawings of chosen model objects: each
    /// sheet holds views (top, front, end, 3D, or plan and elevation slices) of
    /// one group of those objects. <see cref="PlanSheets"/> resolves the objects
    /// and plans the sheets, <see cref="Create"/> inserts one drawing from a
    /// plan, and <see cref="DryRun"/> reports what would be created.
    /// </summary>
    internal static class GaDrawingOperations
    {
        /// <summary>Tool name, for error messages.</summary>
        public const string ToolName = "obdedor_create_ga_drawing";

        /// <summary>One warning string, used in several places.</summary>
        public const string WorkPlaneNote =
            "The current work plane in Tekla is not the global one. "
            + "View.Insert does not depend on it (verified live with --probe-ga-drawing: a "
            + "view inserted under a rotated, offset plane read back the same coordinate "
            + "systems), so the drawing is created anyway; the view systems were computed "
            + "under the global plane.";

        /// <summary>
        /// Resolves the given (or selected) objects, reads the work plane and
        /// the numbering state, and plans one sheet per group of objects:
        /// <c>splitBy</c> groups them by level, grid line or phase, or keeps
        /// them on one sheet. The planning runs under the global work plane.
        /// </summary>
        public static List<GaPlan> PlanSheets(MDoc.Model model, List<string> objects, GaRequest request,
            string orientation)
        {
            // Read once and stored on every plan; Create later hands it to DrawingIndex.BeginCall.
            string modelPath = ModelOutputOperations.GetModelPath(model);

            // The same list is passed to every plan built by this call, so a warning raised while
            // planning appears on every sheet; Create and DryRun copy it before adding their own.
            var warnings = new List<string>();
            // Read before GlobalPlane.Run switches the plane, so it reflects the user's own work
            // plane. It is only reported later through WorkPlaneNote and never blocks creation.
            bool planeIsGlobal = IsGlobal(model.GetWorkPlaneHandler().GetCurrentTransformationPlane());

            // Three states: true, false, or null when unreadable. Only false produces the
            // stale-marks warning in Create and DryRun.
            bool? numbering = null;
            try
            {
                numbering = Operation.IsNumberingUpToDateAll();
            }
            catch (Exception)
            {
                // Left null when the numbering state cannot be read.
            }

            // Gives the ids to plan from, either the passed objects or the current selection,
            // capped at 60000. An empty or failing resolution is left to that call.
            List<string> given = ModelEditOperations.ResolveGuidsOrSelection(model, objects, 60000,
                "create a GA drawing of", "objects", null);

            // Every geometry read below runs inside this call, so points and axes come back in
            // global coordinates.
            return GlobalPlane.Run<List<GaPlan>>(model, () =>
            {
                // identifiers and found are parallel lists with one entry per distinct model
                // object, in the order added. Group members, and the boxes list, use these same
                // indexes.
                var identifiers = new List<(int, string)>();
                List<MDoc.ModelObject> found = new List<MDoc.ModelObject>();
                HashSet<int> seen = new HashSet<int>();
                CoordinateSystem cs = null;
                string label = null;
                // Skips null objects and any ID already seen, so an object reached twice (for
                // example given directly and also through its assembly) is listed once. The limit
                // is checked after adding, so the 60001st distinct object aborts the whole call.
                Action<MDoc.ModelObject> add = obj =>
                {
                    if (obj == null || !seen.Add(obj.Identifier.ID))
                        return;
                    // An empty GUID is stored as an empty string; the ID is the part that
                    // ToIdentifierList uses later.
                    identifiers.Add((obj.Identifier.ID, obj.Identifier.GUID == Guid.Empty
                        ? string.Empty
                        : obj.Identifier.GUID.ToString("D")));
                    found.Add(obj);
                    if (identifiers.Count > 60000)
                        throw new ArgumentException(string.Format(
                            "The objects expand to more than {0} model objects (assemblies and components count "
                            + "their parts), the limit for one GA drawing. Pass fewer objects. Nothing was created.",
                            60000));
                };
                // A part adds itself, an assembly adds its main object and secondaries, and a
                // component adds its children. cs and label come from the first given object that
                // yields one; later objects never replace them.
                foreach (string id in given)
                {
                    // An id that does not resolve aborts the whole planning with its failure
                    // reason.
                    MDoc.ModelObject obj = ModelEditOperations.Resolve(model, id, out string failReason)
                                           ?? throw new ArgumentException("objects: '" + id + "': " + failReason
                                               + " Nothing was created.");
                    if (obj is MDoc.Part p)
                    {
                        add(p);
                        if (cs == null)
                            cs = p.GetCoordinateSystem();
                        if (label == null)
                            label = SafePartMark(p);
                    }
                    else if (obj is MDoc.Assembly a)
                    {
                        MDoc.ModelObject main = a.GetMainObject();
                        add(main);
                        // A null secondaries list is treated as empty. Items that are not
                        // ModelObjects become null through the cast, and add skips them.
                        foreach (object sec in a.GetSecondaries() ?? new ArrayList())
                            add(sec as MDoc.ModelObject);
                        if (cs == null)
                            cs = (main as MDoc.Part)?.GetCoordinateSystem();
                        if (label == null)
                            label = "assembly " + obj.Identifier.ID.ToString(CultureInfo.InvariantCulture);
                    }
                    else if (obj is MDoc.BaseComponent c)
                    {
                        // The enumerator is walked to its end; a null enumerator adds nothing.
                        var e = c.GetChildren();
                        while (e != null && e.MoveNext())
                            add(e.Current);
                        if (cs == null)
                            cs = c.GetCoordinateSystem();
                        if (label == null)
                            label = c.Name;
                    }
                    else
                    {
                        // Any other type aborts the call, even when earlier ids were valid.
                        throw new ArgumentException("objects: '" + id + "' is a " + obj.GetType().Name
                            + ". A GA drawing's views are built from parts, assemblies and components. Nothing "
                            + "was created.");
                    }
                }
                // Reached when every given object expanded to nothing, for example an assembly
                // with no main object and no secondaries.
                if (identifiers.Count == 0)
                    throw new ArgumentException("The objects contain no model objects to show (an empty "
                        + "assembly or component?). Nothing was created.");

                // The views' axes: the global axes ("global"), the first object's
                // own system ("firstObject"), or the system of a named object,
                // placed at the first object's origin.
                string systemLabel;
                // Comparisons are ordinal, so "Global" is not this case and falls through to being
                // resolved as an object identifier. The global axes are placed at the first
                // object's origin when one was read.
                if (string.Equals(orientation, "global", StringComparison.Ordinal))
                {
                    cs = GlobalAxesAt(cs?.Origin);
                    systemLabel = "global axes (top: looking down -Z, X right, Y up; front: looking along +Y; end: looking along -X)";
                }
                else if (!string.Equals(orientation, "firstObject", StringComparison.Ordinal))
                {
                    // The first object's origin is captured before cs is replaced. The named
                    // object's axes are moved to that origin; when none was read, the named
                    // object's own origin stays.
                    Point origin = cs?.Origin;
                    cs = OrientationObjectCs(model, orientation, out systemLabel);
                    if (origin != null)
                        cs = new CoordinateSystem(new Point(origin), cs.AxisX, cs.AxisY);
                }
                else
                {
                    systemLabel = "first object's basic views"
                                  + (label == null ? string.Empty : " (" + label + ")");
                    // Without any coordinate system from the objects, a default CoordinateSystem
                    // is used and the label is replaced to say so.
                    if (cs == null)
                    {
                        warnings.Add("No coordinate system could be read from the first object; the views use "
                            + "the global axes.");
                        cs = new CoordinateSystem();
                        systemLabel = "global axes (no coordinate system could be read from the first object)";
                    }
                }

                // Other reads, taken once: each object's global bounding box, the
                // model's gridline planes and grid levels, and the main parts.
                IReadOnlyList<string> annotate = request.Annotate;
                // These reads happen only when a slice view, a level or grid-line split, or a
                // level or grid annotation needs them. Otherwise boxes is a list of nulls of the
                // same length as found, so the indexes still line up.
                bool reads = request.Views.Any(v => v.IsSlice) || request.SplitBy == "level"
                    || request.SplitBy == "gridLine" || annotate.Contains("levelMarks")
                    || annotate.Contains("gridDimensions");
                List<double[]> boxes = reads ? ReadBoxes(model, found) : found.Select(_ => (double[])null).ToList();
                List<GridOperations.GridLinePlane> everyLabel = reads
                    ? GridOperations.GetVerticalGridPlanesEveryLabel(model)
                    : new List<GridOperations.GridLinePlane>();
                List<(string label, double z)> levels = reads
                    ? GridOperations.GetLevels(model).Select(l => (l.Label, l.Z)).ToList()
                    : new List<(string, double)>();
                // Planes that share one plane are merged for annotation. everyLabel keeps the
                // unmerged labels for splitting and for resolving a slice view's grid line. When
                // reads is false both are empty.
                List<(string label, double nx, double ny, double d)> planes = ModelViewPlanner
                    .MergeSamePlaneLabels(everyLabel)
                    .Select(l => (l.Label, l.Nx, l.Ny, l.D)).ToList();
                // Read only for the assemblyMarks annotation; otherwise no object counts as a main
                // part.
                HashSet<int> mainParts = annotate.Contains("assemblyMarks")
                    ? ReadMainParts(model, found)
                    : new HashSet<int>();

                // The groups. splitBy=none is one group holding every object;
                // otherwise each group holds the objects that fall on one level /
                // along one grid line / in one phase.
                List<GaSplitGroup> groups;
                switch (request.SplitBy)
                {
                    case "phase":
                        // PHASE is read once for all objects. Objects whose phase could not be
                        // read are counted in noPhase and left off every sheet.
                        groups = GaSpecs.ByPhase(JointRecipeReader.Ints(model, found,
                            found.Select(o => o.Identifier).ToList(), "PHASE"), out int noPhase);
                        if (noPhase > 0)
                            warnings.Add(noPhase + " object(s) have no phase that could be read and are on no "
                                + "sheet.");
                        break;
                    case "level":
                        if (levels.Count == 0)
                            throw new ArgumentException("splitBy=level: the model has no grid levels. Nothing "
                                + "was created.");
                        GaViewSpec plan = request.Views.FirstOrDefault(v => v.Kind == "plan");
                        // The plan view's own depths decide which objects fall on a level. Without
                        // a plan view they default to 500 up and 1000 down.
                        groups = GaSpecs.ByLevel(levels, boxes, plan?.DepthUp ?? 500, plan?.DepthDown ?? 1000);
                        break;
                    case "gridLine":
                        GaViewSpec elevation = request.Views.FirstOrDefault(v => v.Kind == "elevation");
                        // The larger of the elevation's two depths, each defaulting to 1000. For
                        // example, DepthUp 300 and DepthDown 800 give 800; with no elevation view
                        // the result is 1000.
                        double depth = Math.Max(elevation?.DepthUp ?? 1000, elevation?.DepthDown ?? 1000);
                        // Uses the unmerged labels. A label naming several planes is returned in
                        // ambiguous and no split is made on it.
                        groups = GaSpecs.ByGridLine(everyLabel.Select(l => (l.Label, l.Nx, l.Ny, l.D)).ToList(),
                            boxes, depth, out List<string> ambiguous);
                        if (ambiguous.Count > 0)
                            warnings.Add("Grid line label(s) " + string.Join(", ", ambiguous)
                                + " name several planes, so no sheet was split on them.");
                        break;
                    // Covers a null splitBy and any other value: one group with an empty value and
                    // no level or grid line, holding every index from 0 to found.Count - 1.
                    default:
                        groups = new List<GaSplitGroup>
                        {
                            new GaSplitGroup(string.Empty, null, null,
                                Enumerable.Range(0, found.Count).ToList()),
                        };
                        break;
                }
                // Possible with any real split, for example when no object's phase could be read
                // or no box lies near any level.
                if (groups.Count == 0)
                    throw new ArgumentException("splitBy=" + request.SplitBy + ": none of the objects falls on any "
                        + request.SplitBy + ", so there is no sheet to create. Nothing was created.");
                // At most 100 sheets per run; 101 groups abort before anything is planned.
                if (groups.Count > 100)
                    throw new ArgumentException(string.Format("splitBy={0} gives {1} sheets; at most {2} are made in one ",
                        request.SplitBy, groups.Count.ToString(CultureInfo.InvariantCulture), 100)
                        + "run. Pass fewer objects. Nothing was created.");
                // The union of every box that was read. It is null when no box was read, and then
                // slice views cannot be built.
                double[] union = GaSpecs.Union(boxes);

                var plans = new List<GaPlan>();
                foreach (GaSplitGroup group in groups)
                {
                    IReadOnlyList<int> members = group.Members;
                    // A slice view's extent is this group's objects' union, or all
                    // the objects' union when none of the group's boxes was read.
                    double[] box = GaSpecs.Union(members.Select(i => boxes[i])) ?? union;
                    // Each requested view is built for this group. A slice view that cannot be
                    // resolved throws and aborts the planning of every sheet.
                    List<GaViewPlan> views = request.Views
                        .Select(spec => BuildAnyView(spec, cs, label, group, box, levels, everyLabel)).ToList();
                    // Null when no annotation was asked for. Otherwise it holds this group's
                    // main-part ids, the merged planes, the levels, the group's readable boxes,
                    // and the extent used for its slice views.
                    GaAnnotationData data = annotate.Count == 0
                        ? null
                        : new GaAnnotationData(
                            members.Where(i => mainParts.Contains(found[i].Identifier.ID)).Select(i => found[i].Identifier.ID).ToList(),
                            planes, levels,
                            members.Where(i => boxes[i] != null)
                                .Select(i => (found[i].Identifier.ID, boxes[i])).ToList(),
                            box);
                    // given.Count is the number of given or selected objects, not the expanded
                    // count. The group value is recorded only when splitBy was passed. The last
                    // argument is the group's own box union, which, unlike box, can be null.
                    plans.Add(new GaPlan(modelPath, given.Count, members.Select(i => identifiers[i]).ToList(),
                        views, planeIsGlobal, numbering, warnings, systemLabel,
                        request.SplitBy == null ? null : group.Value,
                        data, null, 0, null, GaSpecs.Union(members.Select(i => boxes[i]))));
                }
                return plans;
            });
        }

        /// <summary>
        /// One plan from <see cref="GaSpecs.Views"/> or <see cref="GaSpecs.PlanSlice"/>
        /// - a full view of the objects, or a slice view (a level-wide plan slice,
        /// an elevation along a gridline) - with its name. <paramref name="stripBox"/>
        /// is the objects' own extent, needed by the slice views.
        /// </summary>
        private static GaViewPlan BuildAnyView(GaViewSpec spec, CoordinateSystem objectCs, string label,
            GaSplitGroup group, double[] stripBox, List<(string label, double z)> levels,
            List<GridOperations.GridLinePlane> planes)
        {
            // Top, front, end and 3D views go to BuildView with the shared axis system. Only the
            // slice kinds need the extent and the grid data.
            if (!spec.IsSlice)
                return BuildView(spec.Kind, objectCs, label);
            // stripBox is null only when no box was read for any object, since PlanSheets falls
            // back to the union of all boxes.
            if (stripBox == null)
                throw new ArgumentException("A " + spec.Kind + " view needs the extent of the objects, and "
                    + "no part box could be read (bolts or welds alone?). Give parts, assemblies or "
                    + "components. Nothing was created.");
            GaSliceView view;
            double[] cs;
            if (spec.Kind == "plan")
            {
                // An explicit level in the view spec wins over the group's value. Otherwise the
                // group's value (the level label under splitBy=level) names the level, and its
                // stored LevelZ is preferred over resolving the name again.
                string levelName = spec.Level ?? group.Value;
                double z = spec.Level != null
                    ? ModelViewPlanner.ResolveLevel(levelName, levels)
                    : group.LevelZ ?? ModelViewPlanner.ResolveLevel(levelName, levels);
                view = GaSpecs.PlanSlice(levelName, z, spec.DepthUp, spec.DepthDown, stripBox);
            }
            else
            {
                // The view's own grid line wins, then the group's grid line, then the group's
                // value.
                GridOperations.GridLinePlane line = ModelViewPlanner.ResolveGridLine(
                    spec.GridLine ?? group.GridLine ?? group.Value, planes);
                // With no lookFrom, null is passed and ElevationViewer chooses the side to look
                // from.
                Vec3 viewer = ModelViewPlanner.ElevationViewer(line,
                    spec.LookFrom == null ? (Vec3?)null : GaSpecs.LookFromVector(spec.LookFrom));
                view = GaSpecs.ElevationSlice(line.Label, line.Nx, line.Ny, line.D, viewer,
                    spec.DepthUp, spec.DepthDown, stripBox);
            }
            // The slice's axes at the origin serve as both the view and the display system. Create
            // uses the slice's Min and Max as the view's box.
            cs = new[] { 0, 0, 0, view.AxisX[0], view.AxisX[1], view.AxisX[2],
                         view.AxisY[0], view.AxisY[1], view.AxisY[2] };
            return new GaViewPlan(spec.Kind, view.Name, cs, cs, view);
        }

        /// <summary>Each object's global bounding box, in <c>found</c>
        /// order (null where it could not be read), for a slice view's extent
        /// and the per-object rows. One read per corner over all the parts.</summary>
        private static List<double[]> ReadBoxes(MDoc.Model model, List<MDoc.ModelObject> found)
        {
            // Starts with one null per object, so objects that are not parts, and parts whose box
            // is rejected, stay null.
            List<double[]> boxes = found.Select(_ => (double[])null).ToList();
            // Each part keeps its index into found, so its box can be written back to the right
            // slot.
            var parts = found.Select((o, i) => (o, i)).Where(x => x.o is MDoc.Part).ToList();
            if (parts.Count == 0)
                return boxes;
            List<MDoc.ModelObject> objects = parts.Select(p => p.o).ToList();
            var ids = objects.Select(o => o.Identifier).ToList();
            var corners = new[] { "BOUNDING_BOX_MIN_X", "BOUNDING_BOX_MIN_Y", "BOUNDING_BOX_MIN_Z",
                "BOUNDING_BOX_MAX_X", "BOUNDING_BOX_MAX_Y", "BOUNDING_BOX_MAX_Z" };
            // Six columns, one per bounding-box property, each read once over all the parts. Entry
            // k of each column is taken to belong to parts[k].
            var cols = corners.Select(property => DesignLearnOperations.Doubles(model, objects, ids, property))
                .ToList();
            for (int k = 0; k < parts.Count; k++)
            {
                // A column shorter than the part list gives null here, which rejects that part's
                // box.
                var v = cols.Select(c => k < c.Count ? c[k] : (double?)null).ToList();
                // A box is kept only when all six values are finite and min is at most max on each
                // axis, in the order [minX, minY, minZ, maxX, maxY, maxZ]. For example, minX 0
                // with maxX -5 leaves that object's box null.
                if (v.All(x => x.HasValue && !double.IsNaN(x.Value) && !double.IsInfinity(x.Value))
                    && v[0] <= v[3] && v[1] <= v[4] && v[2] <= v[5])
                {
                    boxes[parts[k].i] = v.Select(x => x.Value).ToArray();
                }
            }
            return boxes;
        }

        /// <summary>The ids among the parts whose MAIN_PART value is 1,
        /// for the assembly marking.</summary>
        private static HashSet<int> ReadMainParts(MDoc.Model model, List<MDoc.ModelObject> found)
        {
            // Only parts are read. The loop below stops at the shorter of the two lists, so
            // missing values count as not main.
            List<MDoc.ModelObject> parts = found.Where(o => o is MDoc.Part).ToList();
            List<int?> values = JointRecipeReader.Ints(model, parts,
                parts.Select(o => o.Identifier).ToList(), "MAIN_PART");
            var set = new HashSet<int>();
            for (int k = 0; k < parts.Count && k < values.Count; k++)
            {
                if (values[k] == 1)
                    set.Add(parts[k].Identifier.ID);
            }
            return set;
        }

        /// <summary>
        /// The names of the GA drawings the model already holds, listed
        /// through <see cref="DrawingIndex.ListDrawings"/>, so a name
        /// collision can be caught.
        /// </summary>
        public static HashSet<string> ExistingGaNames(DrawingHandler handler)
        {
            // Ordinal, so names differing only in case are separate entries.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var enumerator = DrawingIndex.ListDrawings(handler);
            while (enumerator.MoveNext())
            {
                // Only GA drawings are collected; other drawing types cannot collide with a GA
                // name here.
                if (enumerator.Current is GADrawing g)
                {
                    try
                    {
                        names.Add(g.Name);
                    }
                    catch (Exception)
                    {
                        // An unreadable name counts as no collision.
                    }
                }
            }
            return names;
        }

        /// <summary>
        /// The global axes at an existing origin (null: the global origin) -
        /// the "global" value of the orientation parameter.
        /// </summary>
        private static CoordinateSystem GlobalAxesAt(Point origin)
        {
            return new CoordinateSystem(
                origin == null ? new Point(0, 0, 0) : new Point(origin),
                new Vector(1, 0, 0),
                new Vector(0, 1, 0));
        }

        /// <summary>
        /// The coordinate system of a named model object, for the orientation
        /// parameter: a part's own, an assembly's main part's, or a
        /// component's, with a description of where it came from.
        /// </summary>
        private static CoordinateSystem OrientationObjectCs(MDoc.Model model, string identifier, out string description)
        {
            // A failed resolution aborts the planning, just as an unresolvable object id does.
            MDoc.ModelObject obj = ModelEditOperations.Resolve(model, identifier, out string failure)
                                   ?? throw new ArgumentException("orientation: '" + identifier + "': " + failure
                                       + " Nothing was created.");
            CoordinateSystem result;
            string owner;
            switch (obj)
            {
                case MDoc.Part p:
                    result = p.GetCoordinateSystem();
                    string mark = SafePartMark(p);
                    // Uses the part's mark when it has one, otherwise the type name.
                    owner = mark != null ? "part " + mark : obj.GetType().Name;
                    break;
                case MDoc.Assembly a:
                    // A main object that is not a Part gives null here, which then aborts below.
                    result = (a.GetMainObject() as MDoc.Part)?.GetCoordinateSystem();
                    owner = "assembly (its main part)";
                    break;
                case MDoc.BaseComponent c:
                    result = c.GetCoordinateSystem();
                    owner = "component " + c.Name;
                    break;
                default:
                    throw new ArgumentException("orientation: '" + identifier + "' is a "
                        + obj.GetType().Name + "; give a part, an assembly or a component, \"global\" or "
                        + "\"firstObject\". Nothing was created.");
            }
            if (result == null)
                throw new ArgumentException("orientation: no coordinate system could be read from '"
                    + identifier + "'. Nothing was created.");
            // For example: "basic views of component X, id 123".
            description = "basic views of " + owner + ", id "
                          + obj.Identifier.ID.ToString(CultureInfo.InvariantCulture);
            return result;
        }

        /// <summary>
        /// A part's mark, or null when it has none or cannot be read.
        /// </summary>
        private static string SafePartMark(MDoc.Part part)
        {
            try
            {
                // A blank mark is treated the same as no mark, and so is an exception while
                // reading it.
                string mark = part.GetPartMark();
                return string.IsNullOrWhiteSpace(mark) ? null : mark;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the work plane is the global one: false when any probe
        /// point moves under the plane's transformation, or when the plane
        /// cannot be read.
        /// </summary>
        internal static bool IsGlobal(MDoc.TransformationPlane plane)
        {
            try
            {
                // Four probes, the origin and 1000 along each axis, catch both an offset and a
                // rotation. Any coordinate moving more than 1e-6 means not global; for example, a
                // plane offset by 10 in X maps the origin to (10,0,0).
                GeomMatrix matrix = plane.TransformationMatrixToGlobal;
                var probes = new[]
                {
                    new Point(0, 0, 0), new Point(1000, 0, 0), new Point(0, 1000, 0),
                    new Point(0, 0, 1000)
                };
                foreach (Point probe in probes)
                {
                    Point g = matrix.Transform(probe);
                    if (Math.Abs(g.X - probe.X) > 1e-6 || Math.Abs(g.Y - probe.Y) > 1e-6
                        || Math.Abs(g.Z - probe.Z) > 1e-6)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One basic-view plan, with its name: "Top view", "End view",
        /// "3D view" or "Front view", each suffixed with what it shows.
        /// </summary>
        internal static GaViewPlan BuildView(string kind, CoordinateSystem objectCs, string label)
        {
            // For example, label "B12" gives "Top view of B12"; a blank label gives just "Top
            // view".
            string suffix = string.IsNullOrWhiteSpace(label) ? string.Empty : " of " + label;
            // "front" and any unrecognised kind both end up in the default branch and get the
            // front view.
            switch (kind)
            {
                case "top":
                    CoordinateSystem top = TopCs(objectCs);
                    return new GaViewPlan(kind, "Top view" + suffix, Flatten(top), Flatten(top), null);
                case "end":
                    CoordinateSystem end = EndCs(objectCs);
                    return new GaViewPlan(kind, "End view" + suffix, Flatten(end), Flatten(end), null);
                case "3d":
                    CoordinateSystem front = FrontCs(objectCs);
                    // The 3D view keeps the front view's system as its view system and shows it
                    // through the rotated display axes.
                    return new GaViewPlan(kind, "3D view" + suffix, Flatten(front), Flatten(RotatedDisplay(front)), null);
                default:
                    CoordinateSystem front2 = FrontCs(objectCs);
                    return new GaViewPlan(kind, "Front view" + suffix, Flatten(front2), Flatten(front2), null);
            }
        }

        /// <summary>
        /// A horizontal direction across the object: the reversed X axis
        /// crossed with up, or the Y axis crossed with up when X is vertical.
        /// </summary>
        private static Vector Horizontal(CoordinateSystem cs)
        {
            // For AxisX (1,0,0): (-1,0,0) × (0,0,1) = (0,1,0). The result is not normalised here;
            // callers normalise it. Its length falls under 1e-9 only when X is vertical, and then,
            // for example, Y (0,1,0) gives (1,0,0).
            var h = (new Vector(cs.AxisX) * -1).Cross(Up);
            if (h.GetLength() < 1e-9)
                h = new Vector(cs.AxisY).Cross(Up);
            return h;
        }

        /// <summary>
        /// Front: X = h × Up, and Y is global up. With global axes, h = (0,1,0) gives X (1,0,0), Y
        /// (0,0,1) and normal X × Y = (0,-1,0), so the viewer looks along +Y.
        /// </summary>
        internal static CoordinateSystem FrontCs(CoordinateSystem cs)
        {
            Vector h = Horizontal(cs);
            return new CoordinateSystem(new Point(cs.Origin), h.Cross(Up).GetNormal(), new Vector(Up));
        }

        /// <summary>
        /// Top: X = h × Up and Y = h. With global axes that is X (1,0,0), Y (0,1,0) and normal
        /// (0,0,1), looking down -Z.
        /// </summary>
        internal static CoordinateSystem TopCs(CoordinateSystem cs)
        {
            Vector h = Horizontal(cs);
            return new CoordinateSystem(new Point(cs.Origin), h.Cross(Up).GetNormal(), h.GetNormal());
        }

        /// <summary>
        /// End: X = h and Y is up. With global axes that is X (0,1,0), Y (0,0,1) and normal
        /// (1,0,0), looking along -X.
        /// </summary>
        internal static CoordinateSystem EndCs(CoordinateSystem cs)
        {
            Vector h = Horizontal(cs);
            return new CoordinateSystem(new Point(cs.Origin), h.GetNormal(), new Vector(Up));
        }

        /// <summary>
        /// The 3D view's display axes: the front view's axes turned 20 degrees
        /// about its X axis combined with 30 degrees about its Y axis, at the
        /// origin.
        /// </summary>
        internal static CoordinateSystem RotatedDisplay(CoordinateSystem front)
        {
            // Both rotations use the front view's own axes, and their product is applied to the
            // two axes. The display origin is always the global origin.
            GeomMatrix tilt = MatrixFactory.Rotate(Math.PI * 20 / 180.0, front.AxisX);
            GeomMatrix turn = MatrixFactory.Rotate(Math.PI * 30 / 180.0, front.AxisY);
            GeomMatrix rot = tilt * turn;
            return new CoordinateSystem(
                new Point(0, 0, 0),
                new Vector(rot.Transform(new Point(front.AxisX))),
                new Vector(rot.Transform(new Point(front.AxisY))));
        }

        /// <summary>(origin xyz, axisX xyz, axisY xyz) of a coordinate
        /// system.</summary>
        internal static double[] Flatten(CoordinateSystem cs)
        {
            // Gives the nine-number layout that ToCs reads back: origin, then AxisX, then AxisY.
            return ChosenView.Flatten(cs);
        }

        /// <summary>
        /// Reads the layout that Flatten produces, so at least nine values are expected.
        /// </summary>
        internal static CoordinateSystem ToCs(double[] v)
        {
            return new CoordinateSystem(new Point(v[0], v[1], v[2]), new Vector(v[3], v[4], v[5]),
                new Vector(v[6], v[7], v[8]));
        }

        /// <summary>The identifiers as a list of Tekla identifiers built from
        /// their ids.</summary>
        internal static ArrayList ToIdentifierList(IReadOnlyList<(int id, string guid)> identifiers)
        {
            // Only the numeric ids are used; the GUID strings are ignored.
            var list = new ArrayList();
            foreach (var (id, _) in identifiers)
                list.Add(new Tekla.Structures.Identifier(id));
            return list;
        }

        /// <summary>
        /// Flattens a coordinate system to the result's axes form, rounding
        /// away floating-point noise.
        /// </summary>
        internal static DrawingViewAxesDto Axes(double[] cs)
        {
            // Both axes are normalised and rounded first, and the normal is their cross product,
            // which points towards the viewer. For example, x (2,0,0) and y (0,0,3) give (1,0,0),
            // (0,0,1) and normal (0,-1,0).
            VectorDto leadingEdge = Unit(cs[3], cs[4], cs[5]);
            VectorDto top = Unit(cs[6], cs[7], cs[8]);
            VectorDto normal = Unit(leadingEdge.Y * top.Z - leadingEdge.Z * top.Y,
                                    leadingEdge.Z * top.X - leadingEdge.X * top.Z,
                                    leadingEdge.X * top.Y - leadingEdge.Y * top.X);
            return new DrawingViewAxesDto(leadingEdge, top, normal);
        }

        private static VectorDto Unit(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            // A zero-length input gives (0,0,0) instead of dividing by zero.
            return length < 1e-12 ? new VectorDto(0, 0, 0)
                : new VectorDto(Round(x / length), Round(y / length), Round(z / length));
        }

        private static double Round(double value)
        {
            double rounded = Math.Round(value, 6);
            // -0.0 compares equal to 0.0, so a negative zero after rounding comes back as plain 0.
            return rounded == 0.0 ? 0.0 : rounded;
        }

        /// <summary>
        /// Creates one GA drawing from a plan: refuses while a drawing is open,
        /// inserts the drawing, opens it hidden to add and tag the views, places
        /// them, saves and closes it, deletes it again when no view could be
        /// inserted, reads the views back and optionally opens the drawing.
        /// </summary>
        public static CreateGaDrawingResultDto Create(DrawingHandler handler, GaPlan plan, string name,
            string settings, bool openAfterCreate)
        {
            // A copy, so the warnings added for this drawing do not reach the list shared with the
            // other plans.
            var warnings = new List<string>(plan.Warnings);
            if (!plan.WorkPlaneIsGlobal)
                warnings.Add(WorkPlaneNote);
            // Every row starts as "Not inserted." with its planned display axes. Each view's
            // outcome replaces its row by index, so rows stay in plan.Views order.
            var rows = plan.Views.Select(v => new GaViewRowDto(v.Kind, v.Name, false, "Not inserted.", null, null,
                null, Axes(v.DisplayCs), null, null)).ToList();

            // The context is used again for Register, after Insert, and for Evict, after a delete.
            DrawingCallContext context = DrawingIndex.BeginCall(handler, plan.ModelPath);
            Drawing busy = handler.GetActiveDrawing();
            if (busy != null)
            {
                // Checked before Insert: no drawing is created while one is open.
                return Fail(name, plan, rows, warnings, "A drawing ('" + busy.Mark
                    + "') is open in the drawing editor; Tekla cannot create drawings while one is open. Save/close it first (obdedor_active_drawing action=close, which saves). Nothing was created.");
            }

            // When Insert fails, nothing exists yet, so a plain failure result is returned.
            var drawing = new GADrawing(name, settings);
            if (!drawing.Insert())
                return Fail(name, plan, rows, warnings,
                    "GADrawing.Insert returned false: no drawing was created. " + DrawingWrites.DescribeFailure(drawing, "Insert"));
            // Both may stay null when the read-back throws; the drawing exists all the same, and
            // the warning points to the find tool.
            string handle = null;
            string mark2 = null;
            try
            {
                handle = DrawingIndex.Register(context, drawing);
                mark2 = drawing.Mark;
            }
            catch (Exception ex)
            {
                warnings.Add("The drawing was created but reading it back failed (" + ex.Message
                    + "); call obdedor_find_drawings for its handle.");
            }
            // The tag result is reported at the end; failing to tag does not stop creation.
            bool tagged = DrawingProvenance.TryTag(drawing, out string tagError);

            // Null means the step was never reached; the result passes these through as they
            // stand.
            bool? place = null;
            bool? committed = null;
            bool? closed = null;
            // True while the drawing is open in the background, so the finally block knows to
            // close it.
            bool hiddenOpen = false;
            try
            {
                if (!DrawingWrites.Activate(handler, drawing, false))
                {
                    warnings.Add("The new drawing could not be opened (hidden) to add views: "
                        + "SetActiveDrawing returned false.");
                }
                else
                {
                    hiddenOpen = true;
                    ContainerView sheet = drawing.GetSheet();
                    // Every non-slice view gets all of the plan's objects.
                    var identifiers = ToIdentifierList(plan.Identifiers);
                    for (int i = 0; i < plan.Views.Count; i++)
                    {
                        GaViewPlan spec = plan.Views[i];
                        try
                        {
                            // Slice views are limited by the slice's box instead of by the list of
                            // objects.
                            View built = spec.Slice != null
                                ? new View(sheet, ToCs(spec.ViewCs), ToCs(spec.DisplayCs),
                                    new AABB(new Point(spec.Slice.Min[0], spec.Slice.Min[1], spec.Slice.Min[2]),
                                        new Point(spec.Slice.Max[0], spec.Slice.Max[1], spec.Slice.Max[2])))
                                { Name = spec.Name }
                                : new View(sheet, ToCs(spec.ViewCs), ToCs(spec.DisplayCs), identifiers)
                                { Name = spec.Name };
                            // A failed view records its error and the loop moves on to the next
                            // view.
                            if (!built.Insert())
                            {
                                rows[i] = rows[i] with
                                {
                                    Error = DrawingWrites.DescribeFailure(built, "View.Insert")
                                };
                                continue;
                            }
                            // Each inserted view is tagged on its own; a failed tag is recorded in
                            // its row and does not undo the view.
                            bool viewTagged = DrawingProvenance.TryTag(built, out string viewTagError);
                            rows[i] = rows[i] with
                            {
                                Success = true, Error = null, ViewId = DrawingViews.TryGetId(built),
                                Tagged = viewTagged, TagError = viewTagError
                            };
                        }
                        catch (Exception ex)
                        {
                            rows[i] = rows[i] with
                            {
                                Error = "Inserting the view threw: " + ex.Message
                            };
                        }
                    }
                    // With at least one view inserted, the views are placed, the drawing is
                    // committed and saved, and it is closed with saving. hiddenOpen stays true
                    // when the close is not confirmed, so the finally block tries again.
                    if (rows.Any(r => r.Success))
                    {
                        place = drawing.PlaceViews();
                        if (place == false)
                            warnings.Add("Drawing.PlaceViews returned false: the views may overlap or lie "
                                + "off the sheet; arrange them in Tekla.");
                        committed = DrawingWrites.CommitAndSave(handler, drawing, ToolName, false).Committed;
                        closed = handler.CloseActiveDrawing(true);
                        hiddenOpen = closed != true;
                    }
                    else
                    {
                        // No view went in: close without saving, and leave hiddenOpen true only
                        // when the close fails.
                        hiddenOpen = !handler.CloseActiveDrawing(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception hiddenOpen may still be true, and the finally block then
                // closes the drawing with saving.
                warnings.Add("Adding the views stopped with an error: " + ex.Message);
            }
            finally
            {
                if (hiddenOpen)
                {
                    try
                    {
                        closed = handler.CloseActiveDrawing(true);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add("Closing the hidden drawing failed (" + ex.Message
                            + "); it may still be open in the background: close it in Tekla.");
                    }
                }
            }

            // Also reached when the hidden open failed, since no row can then have succeeded.
            if (!rows.Any(r => r.Success))
            {
                // Remove the empty drawing rather than leave a sheet without views.
                bool deleted = false;
                // Taken before Delete; the index entry is evicted only when the delete succeeded
                // and the id is positive.
                int id = DrawingIndex.GetId(drawing);
                try
                {
                    deleted = drawing.Delete();
                }
                catch (Exception ex)
                {
                    warnings.Add("Deleting the empty drawing threw: " + ex.Message);
                }
                if (deleted && id > 0)
                    DrawingIndex.Evict(context, id);
                // A deleted drawing gives a failure result with no handle. An undeletable one goes
                // through AbortResult, which reports success with the handle and mark, so the
                // leftover drawing can be found.
                return deleted
                    ? Create(false, null, null, name, plan, rows, null, null, null, tagged, tagError, null,
                        warnings, "No view could be inserted, so the empty "
                        + "drawing was deleted again. Nothing was left behind. See each view's error.")
                    : AbortResult(handle, mark2, name, plan, rows, warnings, closed, tagged, tagError,
                        "No view could be inserted AND the empty drawing '" + mark2 + "' could not be "
                        + "deleted: delete it in Tekla (or with "
                        + "obdedor_delete_drawings). See each view's error.");
            }

            // Read the saved views back: their scales and sheet frames.
            ReadBackViews(drawing, rows, warnings);

            // Open the drawing in the editor when asked.
            string openError = null;
            // Opening failures are reported in openError; the drawing stays created.
            if (openAfterCreate)
            {
                try
                {
                    if (!DrawingWrites.Activate(handler, drawing, true))
                        openError = "SetActiveDrawing returned false; the drawing was created but not opened.";
                }
                catch (Exception ex)
                {
                    openError = "The drawing was created but opening it failed: " + ex.Message;
                }
            }

            // Counted after every view attempt, for the summary message.
            int viewsWritten = rows.Count(r => r.Success);
            if (!tagged)
                warnings.Add("The drawing could not be given the MCP_CREATED provenance tag (" + tagError
                    + "); it was created anyway.");
            // Only a confirmed false warns; an unreadable numbering state (null) stays silent.
            if (plan.NumberingUpToDate == false)
                warnings.Add("The model's numbering is NOT up to date, so position marks on this GA may be "
                    + "stale: run obdedor_run_numbering, then obdedor_update_or_issue_drawings (action=update) on it.");
            // The message states whether the close was confirmed; closed can be null or false here
            // without the call failing.
            return Create(true, handle, mark2, name, plan, rows, place, committed, closed, tagged, tagError,
                openError, warnings, "Created the GA drawing '" + name + "' (" + mark2 + ") with "
                + viewsWritten.ToString(CultureInfo.InvariantCulture) + " of " + rows.Count.ToString(CultureInfo.InvariantCulture)
                + " view(s) of " + plan.Identifiers.Count.ToString(CultureInfo.InvariantCulture) + " model object(s)"
                + (closed == true ? "; saved and closed" : "; it could NOT be confirmed saved and closed")
                + ". The drawingHandle works with the other drawing tools (obdedor_get_drawing_views lists the views).");
        }

        /// <summary>The mark of the drawing the editor has open, or null
        /// when none is open.</summary>
        public static string OpenDrawingMark(DrawingHandler handler)
        {
            // A drawing that is open but has an unreadable mark gives "?", which is still
            // non-null, so DryRun still warns about it.
            Drawing active = handler.GetActiveDrawing();
            if (active == null)
                return null;
            try
            {
                return active.Mark;
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// The dry run's result: the planned rows with their display axes,
        /// and the warnings a real run would give.
        /// </summary>
        public static CreateGaDrawingResultDto DryRun(GaPlan plan, string name, string openDrawingMark)
        {
            // Raises the same warnings a real run would, without touching the drawing editor.
            // Every row is marked successful with no error.
            var warnings = new List<string>(plan.Warnings);
            if (!plan.WorkPlaneIsGlobal)
                warnings.Add(WorkPlaneNote);
            if (openDrawingMark != null)
                warnings.Add("A drawing ('" + openDrawingMark + "') is open in the drawing editor: a real "
                    + "run would be refused until it is saved and closed.");
            if (plan.NumberingUpToDate == false)
                warnings.Add("The model's numbering is NOT up to date, so position marks on the GA would be "
                    + "stale: run obdedor_run_numbering first.");
            var rows = plan.Views
                .Select(v => new GaViewRowDto(v.Kind, v.Name, true, null, null, null, null, Axes(v.DisplayCs), null, null))
                .ToList();
            // The second flag is true here and false in the Create helper, which marks the result
            // as a dry run. No handle, mark or step results are given.
            return new CreateGaDrawingResultDto(true, true, null, null, name, plan.Objects,
                plan.Identifiers.Count, rows, null, null, null, null, null,
                plan.NumberingUpToDate, null, warnings.Count == 0 ? null : warnings,
                "DRY RUN: nothing was created. A GA drawing '" + name + "' would get "
                + rows.Count.ToString(CultureInfo.InvariantCulture) + " view(s) ("
                + string.Join(", ", plan.Views.Select(v => v.Kind)) + ") of "
                + plan.Identifiers.Count.ToString(CultureInfo.InvariantCulture) + " model object(s) from "
                + plan.Objects.ToString(CultureInfo.InvariantCulture) + " given or selected object(s); "
                + "displayAxes say which global directions each view's x, y and normal "
                + "(towards the viewer) point.",
                null, null, null, null);
        }

        /// <summary>
        /// Reads the added views back from the saved drawing: each one's
        /// paper scale and sheet frame.
        /// </summary>
        private static void ReadBackViews(Drawing drawing, List<GaViewRowDto> rows, List<string> warnings)
        {
            try
            {
                // Views with no readable id are keyed 0. A repeated key makes ToDictionary throw,
                // and the outer catch turns that into the read-back warning.
                Dictionary<int, ViewBase> views = DrawingViews.GetViews(drawing, out bool _)
                    .ToDictionary(v => DrawingViews.TryGetId(v) ?? 0);
                bool boxUnknown = false;
                for (int i = 0; i < rows.Count; i++)
                {
                    // Only rows whose inserted view was found again get a scale and a frame; the
                    // others keep what Create wrote.
                    if (rows[i].ViewId is int id && views.TryGetValue(id, out ViewBase view))
                    {
                        DrawingBoxDto frame = null;
                        try
                        {
                            frame = DrawingViews.SheetFrame(view);
                            if (frame == null)
                                boxUnknown = true;
                        }
                        catch (Exception)
                        {
                            // Unreadable: no frame.
                        }
                        rows[i] = rows[i] with
                        {
                            Scale = DrawingViews.TryGetScale(view),
                            SheetFrame = frame
                        };
                    }
                }
                // One warning covers every view with a null frame.
                if (boxUnknown)
                    warnings.Add("sheetFrame is null for the views read back after the drawing was closed: the view's paper frame has no size (a closed drawing reports a zero box for every view; on an open drawing a zero box is a view Tekla does not print) (obdedor_get_drawing_views on the open drawing shows them).");
            }
            catch (Exception ex)
            {
                warnings.Add("The views could not be read back after saving (" + ex.Message
                    + "); obdedor_get_drawing_views shows them.");
            }
        }

        /// <summary>
        /// Shared builder for real runs: the dry-run flag is false, the last four fields are null,
        /// and warnings become null when there are none.
        /// </summary>
        private static CreateGaDrawingResultDto Create(bool success, string handle, string mark, string name, GaPlan plan,
            List<GaViewRowDto> rows, bool? place, bool? committed, bool? closed, bool? tagged,
            string tagError, string openError, List<string> warnings, string message)
        {
            return new CreateGaDrawingResultDto(success, false, handle, mark, name,
                plan.Objects, plan.Identifiers.Count, rows, place, committed, closed, tagged, tagError,
                plan.NumberingUpToDate, openError, warnings.Count == 0 ? null : warnings, message, null,
                null, null, null);
        }

        /// <summary>
        /// A failure before any drawing exists: no handle, mark or step results.
        /// </summary>
        private static CreateGaDrawingResultDto Fail(string name, GaPlan plan, List<GaViewRowDto> rows,
            List<string> warnings, string message)
        {
            return Create(false, null, null, name, plan, rows, null, null, null, null, null, null,
                warnings, message);
        }

        /// <summary>
        /// Reports success with the handle and mark of a drawing that was left behind, with no
        /// place or commit result.
        /// </summary>
        private static CreateGaDrawingResultDto AbortResult(string handle, string mark, string name,
            GaPlan plan, List<GaViewRowDto> rows, List<string> warnings, bool? closed, bool? tagged,
            string tagError, string message)
        {
            return Create(true, handle, mark, name, plan, rows, null, null, closed, tagged, tagError, null,
                warnings, message);
        }

        /// <summary>
        /// Global +Z. Horizontal and the front and end views use it as "up".
        /// </summary>
        private static readonly Vector Up = new Vector(0, 0, 1);
    }
}
