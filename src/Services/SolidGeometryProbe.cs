/*
 * Runs a read-only diagnostic on one to five parts named on the command line and reports what the
 * Tekla Structures solid and line APIs return for each. Run parses and checks the identifiers.
 * Execute then walks each part through CheckWorkPlane in the user's current work plane, and
 * through ProbeInGlobal inside GlobalPlane.Run. Every step appends text to one shared list of
 * report lines. ProbeInGlobal calls Measure, ProbeFaces and ProbePlane in turn, and each call is
 * wrapped so an exception becomes a report line instead of ending the run. The finished list is
 * echoed to standard error and written to a timestamped text file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Solid;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services
{
    // Read-only measurements of what Tekla returns for a part's solid, lines and plane sections.
    // Usage: MibeTia.exe --probe-solid=<identifier>[,<identifier>...]
    public static class SolidGeometryProbe
    {
        /// <summary>
        /// Command-line switch that selects this probe; Run reads everything after the first '=' of
        /// the argument as the identifier list.
        /// </summary>
        public const string Flag = "--probe-solid";

        /// <summary>
        /// Upper bound on identifiers per run; Run answers six or more with the usage text.
        /// </summary>
        const int MaxParts = 5;
        /// <summary>
        /// Cap on faces counted per solid in Measure, so counts for very large solids stop here and
        /// two solids that differ only beyond this face get the same key.
        /// </summary>
        const int MaxFacesCounted = 20000;
        /// <summary>
        /// Number of leading faces of the NORMAL solid that ProbeFaces describes one by one.
        /// </summary>
        const int FacesDetailed = 8;

        /// <summary>
        /// Returns 2 after printing usage when the identifier list is empty, too long or holds a
        /// malformed identifier, and 0 otherwise, even when the probe itself failed, since failures
        /// are written into the report.
        /// </summary>
        public static int Run(TeklaModelService modelService, string argument)
        {
            int equals = argument.IndexOf('=');
            // With no '=' the list stays empty and the usage path is taken; otherwise "a, ,b,"
            // splits into "a", " " and "b", the blank entry trims to an empty string and is
            // dropped, leaving two identifiers.
            var parts = equals < 0
                ? new List<string>()
                : argument.Substring(equals + 1)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
            if (parts.Count == 0 || parts.Count > MaxParts || parts.Any(id => !ModelEditValidation.IsWellFormedIdentifier(id)))
            {
                // The usage text also names part kinds that give telling results and asks for a
                // rotated work plane, because step 1 can only report inconclusive in the global
                // plane.
                Console.Error.WriteLine(
                    string.Format("Usage: MibeTia.exe {0}=<guid|id>[,<guid|id>...]  (1-{1} parts; read-only)\n", Flag, MaxParts) +
                    "Good parts to probe: an I-beam with a cope or notch, a contour plate with bolt holes and a boolean cut, " +
                    "a bent or lofted plate. Set a ROTATED work plane in Tekla first, so the work-plane check (R1) means something.");
                return 2;
            }

            var lines = new List<string>();
            // If Execute throws, nothing from it was added, so this catch line is the whole
            // report, with the full exception text, and the file is still written.
            try { lines.AddRange(Execute(modelService, parts)); }
            catch (Exception exception) { lines.Add("Solid probe failed: " + exception); }

            foreach (string line in lines)
            {
                Console.Error.WriteLine(line);
            }

            try
            {
                // The file name handed to ServerPaths.ProbeFile carries the local time down to the
                // second.
                string path = ServerPaths.ProbeFile(string.Format("solid-{0:yyyyMMdd-HHmmss}.txt", DateTime.Now));
                // Written as UTF-8 without a byte order mark; a write failure is only reported on
                // standard error and does not change the return code.
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                Console.Error.WriteLine();
                Console.Error.WriteLine("Also written to " + path);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("(could not write the report file: " + exception.Message + ")");
            }

            return 0;
        }

        /// <summary>
        /// The whole probe runs inside one modelService.Execute call labelled probe-solid, and the
        /// line list built in the lambda is its result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<string> Execute(TeklaModelService modelService, List<string> ids)
        {
            return modelService.Execute("probe-solid", model =>
            {
                var lines = new List<string> { string.Format(
                    "Solid probe, {0:yyyy-MM-dd HH:mm:ss}, {1} part(s).", DateTime.Now, ids.Count) };
                foreach (string id in ids)
                {
                    lines.Add(string.Empty);
                    lines.Add(new string('=', 100));
                    lines.Add("part " + id);
                    lines.Add(new string('=', 100));
                    // Step 1 runs outside GlobalPlane.Run so it still sees the user's work plane;
                    // its failure is logged with the message only and does not stop the later
                    // steps for the same part.
                    try { CheckWorkPlane(model, id, lines); }
                    catch (Exception exception) { lines.Add("  step 1 failed: " + exception.Message); }
                    // The other steps run as a lambda passed to GlobalPlane.Run that appends to
                    // lines and returns 0; a failure here is logged with the full exception text,
                    // stack trace included.
                    try { GlobalPlane.Run(model, () => { ProbeInGlobal(model, id, lines); return 0; }); }
                    catch (Exception exception) { lines.Add("  probe failed: " + exception); }
                }
                return lines;
            });
        }

        // Step 1: are a beam's cached start and end points re-expressed after a work plane switch?
        // The user's plane is restored before returning.
        static void CheckWorkPlane(Model model, string id, List<string> lines)
        {
            lines.Add("[1] Work plane (R1): are cached StartPoint/EndPoint re-expressed after a plane switch?");
            WorkPlaneHandler handler = model.GetWorkPlaneHandler();
            TransformationPlane current = handler.GetCurrentTransformationPlane();
            Matrix toGlobal = current.TransformationMatrixToGlobal;
            Point origin = toGlobal.Transform(new Point(0, 0, 0));
            Point plusX = toGlobal.Transform(new Point(1000, 0, 0));
            Point plusY = toGlobal.Transform(new Point(0, 1000, 0));
            // The plane counts as global only when mapping the origin and the points 1000 along
            // local x and y moves none of them by 0.01 or more; a plane turned 90 degrees about z
            // maps (1000,0,0) to (0,1000,0) and fails the test.
            bool isGlobal = Dist(origin, new Point(0, 0, 0)) < 0.01 && Dist(plusX, new Point(1000, 0, 0)) < 0.01 && Dist(plusY, new Point(0, 1000, 0)) < 0.01;
            lines.Add("  user plane: origin " + P(origin) + ", +1000 x -> " + P(plusX) + ", +1000 y -> " + P(plusY) + (isGlobal ? "  (this IS the global plane: set a rotated work plane to test R1)" : string.Empty));

            string reason;
            // When the identifier resolves to something that is not a part the report shows its
            // type name, and when it resolves to nothing it shows the reason text from Resolve.
            ModelObject modelObject = ModelEditOperations.Resolve(model, id, out reason);
            var part = modelObject as Part;
            if (part == null) { lines.Add("  not a part: " + (modelObject?.GetType().Name ?? reason)); return; }
            CoordinateSystem beforeSwitch = part.GetCoordinateSystem();
            lines.Add("  " + part.GetType().Name + " " + part.Profile?.ProfileString + ", GetCoordinateSystem in the user plane: origin " + P(beforeSwitch.Origin) + " x " + V(beforeSwitch.AxisX) + " y " + V(beforeSwitch.AxisY));
            var beam = part as Beam;
            Point startBefore = null, endBefore = null;
            if (beam != null)
            {
                // Copies are taken so the values read in the user plane stay fixed whatever later
                // happens to the beam's own StartPoint and EndPoint objects.
                startBefore = new Point(beam.StartPoint);
                endBefore = new Point(beam.EndPoint);
                lines.Add("  read in the user plane:          start " + P(startBefore) + " end " + P(endBefore));
            }

            // A default TransformationPlane is the global plane; the finally block puts the user's
            // saved plane back even if a read below throws.
            handler.SetCurrentTransformationPlane(new TransformationPlane());
            try
            {
                CoordinateSystem afterSwitch = part.GetCoordinateSystem();
                lines.Add("  GetCoordinateSystem after switching to global: origin " + P(afterSwitch.Origin) + " x " + V(afterSwitch.AxisX) + " y " + V(afterSwitch.AxisY));
                if (beam != null)
                {
                    Point startAfter = new Point(beam.StartPoint), endAfter = new Point(beam.EndPoint);
                    lines.Add("  cached, after switching to global: start " + P(startAfter) + " end " + P(endAfter));
                    // Select() re-reads the beam from the model, now in the global plane, so its
                    // points may differ from the cached copies taken just before.
                    beam.Select();
                    lines.Add("  after Select() in global:          start " + P(beam.StartPoint) + " end " + P(beam.EndPoint));
                    // A global user plane makes the test inconclusive. Cached points that still
                    // equal the user-plane reads while Select() moves them confirm R1. Cached
                    // points that already changed mean the switch re-expressed them. Example: a
                    // start read as (1000,0,0) in a rotated plane that is still (1000,0,0) after
                    // the switch and becomes (0,1000,0) after Select() makes unchanged and
                    // movedByReselect both true.
                    bool unchanged = Dist(startAfter, startBefore) < 0.01 && Dist(endAfter, endBefore) < 0.01;
                    bool movedByReselect = Dist(beam.StartPoint, startAfter) > 0.01 || Dist(beam.EndPoint, endAfter) > 0.01;
                    lines.Add(isGlobal ? "  verdict: inconclusive (the user plane is global)"
                        : unchanged && movedByReselect ? "  verdict: R1 CONFIRMED - cached points stay in the plane they were read in; resolve or Select() inside GlobalPlane.Run"
                        : !unchanged ? "  verdict: R1 NOT reproduced - the cached points changed with the plane switch"
                        : "  verdict: unclear - cached equals user-plane values, but Select() did not change them either");
                }
            }
            finally
            {
                handler.SetCurrentTransformationPlane(current);
            }
        }

        // Steps 2-6, all in the global plane.
        static void ProbeInGlobal(Model model, string id, List<string> lines)
        {
            string identifierReason;
            // Resolve runs again here, inside the global plane, instead of reusing the part object
            // from step 1.
            ModelObject modelObject = ModelEditOperations.Resolve(model, id, out identifierReason);
            var part = modelObject as Part;
            if (part == null) { lines.Add("  not a part: " + identifierReason); return; }

            lines.Add(string.Empty);
            lines.Add("[2] Solid creation types (global plane)");
            // The key of the default GetSolid() is the baseline each creation type is compared
            // with; if that first call fails the key is null and the other rows print no
            // comparison.
            string modeledKey = Measure(lines, "GetSolid()", () => part.GetSolid(), null);
            // Iterates every value the loaded enum defines, so the rows follow the creation types
            // of the referenced assembly.
            foreach (Solid.SolidCreationTypeEnum type in Enum.GetValues(typeof(Solid.SolidCreationTypeEnum)))
            {
                Measure(lines, string.Format("GetSolid({0})", type), () => part.GetSolid(type), modeledKey);
            }

            Solid solid = null;
            // Steps 3 to 6 all use the NORMAL solid fetched here; a null or invalid result ends
            // the probe for this part after step 2.
            try { solid = part.GetSolid(Solid.SolidCreationTypeEnum.NORMAL); }
            catch (Exception exception) { lines.Add("  GetSolid(NORMAL) threw: " + exception.Message); }
            if (solid == null || !solid.IsValid())
            {
                lines.Add("  no valid NORMAL solid; steps 3-6 skipped.");
                return;
            }

            lines.Add(string.Empty);
            lines.Add(string.Format("[3] First {0} faces of NORMAL: Face.Normal vs loop 0, loop sizes, outward test", FacesDetailed));
            ProbeFaces(solid, lines);

            lines.Add(string.Empty);
            lines.Add("[4] Lines, coordinate system, oriented box");
            // Each line read is paired with its label so one loop can call it, print up to six of
            // its points and catch its exception without affecting the other three.
            var lineReads = new (string, Func<ArrayList>)[]
            {
                ("GetCenterLine(false)", new Func<ArrayList>(() => part.GetCenterLine(false))),
                ("GetCenterLine(true)", new Func<ArrayList>(() => part.GetCenterLine(true))),
                ("GetReferenceLine(false)", new Func<ArrayList>(() => part.GetReferenceLine(false))),
                ("GetReferenceLine(true)", new Func<ArrayList>(() => part.GetReferenceLine(true))),
            };
            foreach (var (name, read) in lineReads)
            {
                try
                {
                    ArrayList result = read();
                    // OfType keeps only Point entries, so the printed count ignores anything else
                    // the ArrayList holds.
                    List<Point> points = result?.OfType<Point>().ToList();
                    lines.Add(points == null ? "  " + name + ": null" : string.Format("  {0}: {1} point(s): {2}{3}", name, points.Count, string.Join(" ", points.Take(6).Select(P)), points.Count > 6 ? " ..." : string.Empty));
                }
                catch (Exception exception)
                {
                    lines.Add("  " + name + " threw: " + exception.Message);
                }
            }

            CoordinateSystem system = part.GetCoordinateSystem();
            // localZ is x cross y, normalised; with orthogonal axes it is the part's local z, and
            // the printed x.y dot is then 0.
            Vec3 localX = SolidProbe.ToVec3(system.AxisX).Normalized(), localZ = localX.Cross(SolidProbe.ToVec3(system.AxisY)).Normalized();
            lines.Add("  GetCoordinateSystem: origin " + P(system.Origin) + " axisX " + V(system.AxisX) + " axisY " + V(system.AxisY) + " (|x|=" + F(SolidProbe.ToVec3(system.AxisX).Length) + ", |y|=" + F(SolidProbe.ToVec3(system.AxisY).Length) + ", x.y=" + F(localX.Dot(SolidProbe.ToVec3(system.AxisY).Normalized())) + ")");
            OrientedBoxResult orientedBox = SolidProbe.OrientedBox(model, part, Solid.SolidCreationTypeEnum.NORMAL);
            lines.Add(orientedBox == null ? "  oriented box: null" : "  oriented box (NORMAL): lengths " + F(orientedBox.Lengths.X) + " x " + F(orientedBox.Lengths.Y) + " x " + F(orientedBox.Lengths.Z) + ", centre " + Vv(orientedBox.Centre) + ", local min " + F(orientedBox.LocalMin.X) + "," + F(orientedBox.LocalMin.Y) + "," + F(orientedBox.LocalMin.Z));

            Box? axisAligned = SolidProbe.BoxOf(solid);
            if (axisAligned.HasValue)
            {
                Box b = axisAligned.Value;
                if (orientedBox != null)
                {
                    // The axis-aligned volume is divided by the oriented box volume: a 1000 x 100
                    // x 100 part whose two boxes coincide gives 1. A zero oriented volume prints 0
                    // instead of dividing.
                    double aabbVolume = (b.MaxX - b.MinX) * (b.MaxY - b.MinY) * (b.MaxZ - b.MinZ);
                    lines.Add(string.Format("  axis-aligned box {0}, volume ratio aabb/oriented = {1}", b, F(orientedBox.Volume > 0 ? aabbVolume / orientedBox.Volume : 0)));
                }
            }

            PlateThickness thickness = null;
            // Only contour plates get a thickness measurement; the result also feeds the plate
            // sections of step 6, which are skipped when it is null.
            if (part is ContourPlate plate)
            {
                try { thickness = PartSectionOperations.MeasurePlate(plate, solid); }
                catch (Exception exception) { lines.Add("  MeasurePlate threw: " + exception.Message); }
                if (thickness != null)
                {
                    Vec3 outline = thickness.OutlineNormal;
                    // The outline normal is dotted with local x, with z cross x (local y rebuilt
                    // square to z and x) and with local z; the axis whose dot is near plus or
                    // minus 1 is the plate's normal direction.
                    lines.Add("  contour plate: outline Newell normal " + Vv(outline) + "; dot with local x " + F(localX.Dot(outline)) + ", y " + F(localZ.Cross(localX).Dot(outline)) + ", z " + F(localZ.Dot(outline)) + " (which local axis is the plate normal)");
                    lines.Add(string.Format("  thickness {0}: {1}; Position.Depth = {2}", F(thickness.Thickness), thickness.Describe(), plate.Position.Depth));
                }
                else
                {
                    lines.Add("  contour plate: thickness could not be measured along the outline normal");
                }
            }

            lines.Add(string.Empty);
            lines.Add("[5/6] Plane sections of NORMAL");
            // The section planes depend on the part type. Beams use their member frame, and plates
            // with a measured thickness use their mid-plane. Any other part uses a horizontal
            // plane through its axis-aligned box centre. Parts matching none of these get no
            // sections.
            if (part is Beam)
            {
                MemberFrame frame = null;
                try { frame = MemberFrameOperations.Measure(model, part, id); }
                catch (Exception exception) { lines.Add("  member frame failed: " + exception.Message); }
                if (frame != null)
                {
                    lines.Add("  member frame: length " + F(frame.Length) + ", height " + (frame.Height?.ToString(CultureInfo.InvariantCulture) ?? "?") + ", width " + (frame.Width?.ToString(CultureInfo.InvariantCulture) ?? "?") + ", type " + frame.ProfileType);
                    // When the profile width is unknown the measured width is used instead, so the
                    // b/4 offset below has a value.
                    double widthForMid = frame.Width ?? frame.MeasuredWidth;
                    ProbePlane(solid, new SectionPlane(frame.At(frame.Length / 2, 0, 0), frame.Side, frame.Up, frame.Along), "square to the axis at mid-length (u = side, v = up)", lines);
                    // For a 200 wide I-beam the quarter-width offset is 50 from the axis, past a
                    // centred web but inside the flanges, so the cut meets each flange once.
                    ProbePlane(solid, new SectionPlane(frame.At(frame.Length / 2, 0, widthForMid / 4), frame.Along, frame.Up, frame.Side), "normal = side at side = b/4 = " + F(widthForMid / 4) + " (should cut both flanges only: 2 regions)", lines);
                }
            }
            else if (part is ContourPlate && thickness != null)
            {
                // Either count is -1 when its enumeration throws.
                int boltGroups = Count(() => part.GetBolts()), booleanCount = Count(() => part.GetBooleans());
                lines.Add(string.Format("  plate has {0} bolt group(s) and {1} boolean(s): compare with the hole count of the mid-plane section", boltGroups, booleanCount));
                ProbePlane(solid, thickness.MidPlane, "mid-thickness plane", lines);
                SectionPlane midPlane = thickness.MidPlane;
                // Using the mid-plane's U axis as normal gives a plane standing square to the
                // plate through the mid-plane origin.
                ProbePlane(solid, SectionGeometry.PlaneFromNormal(midPlane.Origin, midPlane.U), "square to the plate through its outline centroid", lines);
            }
            else if (axisAligned.HasValue)
            {
                Box b = axisAligned.Value;
                ProbePlane(solid, SectionGeometry.PlaneFromNormal(SolidProbe.ToVec3(b.Centre), new Vec3(0, 0, 1)), "horizontal plane through the box centre", lines);
            }
        }

        /// <summary>
        /// Times GetSolid and a full face, loop and vertex walk for one creation type, then prints
        /// one row. It returns a key of the counts and bounding points, so rows can be compared by
        /// plain string equality. It returns null when the call throws, yields null or yields an
        /// invalid solid.
        /// </summary>
        static string Measure(List<string> lines, string label, Func<Solid> get, string compareWith)
        {
            Stopwatch timer = Stopwatch.StartNew();
            Solid solid;
            try { solid = get(); }
            catch (Exception exception) { lines.Add(string.Format("  {0,-44} threw: {1}", label, exception.Message)); return null; }
            // getMs is read before the validity check, so it covers only the get call; the timer
            // restarts below for the face walk.
            long getMs = timer.ElapsedMilliseconds;
            if (solid == null) { lines.Add(string.Format("  {0,-44} null ({1} ms)", label, getMs)); return null; }
            bool valid;
            try { valid = solid.IsValid(); }
            catch (Exception exception) { lines.Add(string.Format("  {0,-44} IsValid threw: {1}", label, exception.Message)); return null; }
            if (!valid) { lines.Add(string.Format("  {0,-44} INVALID ({1} ms)", label, getMs)); return null; }

            int faceCount = 0, loopCount = 0, vertexCount = 0;
            var shells = new HashSet<int>();
            var originParts = new HashSet<int>();
            timer.Restart();
            try
            {
                FaceEnumerator faces = solid.GetFaceEnumerator();
                // The cap is checked after MoveNext, so enumeration stops once 20000 non-null
                // faces have been counted.
                while (faces.MoveNext() && faceCount < MaxFacesCounted)
                {
                    Face face = faces.Current;
                    // Null faces are skipped and not counted.
                    if (face == null) { continue; }
                    faceCount++;
                    // A shell index of -1 comes from ShellIndex when the property cannot be read.
                    shells.Add(ShellIndex(face));
                    var originPart = face.OriginPartId;
                    if (originPart != null) { originParts.Add(originPart.ID); }
                    LoopEnumerator loops = face.GetLoopEnumerator();
                    while (loops.MoveNext())
                    {
                        Loop loop = loops.Current;
                        if (loop == null) { continue; }
                        loopCount++;
                        VertexEnumerator vertices = loop.GetVertexEnumerator();
                        while (vertices.MoveNext()) { vertexCount++; }
                    }
                }
            }
            catch (Exception exception)
            {
                // A throw during the walk keeps the partial counts, which still go into the key
                // and the row.
                lines.Add(string.Format("  {0,-44} face enumeration threw: {1}", label, exception.Message));
            }
            var low = solid.MinimumPoint;
            var high = solid.MaximumPoint;

            // Key example: "faces 6 loops 6 vertices 24 min (0, 0, 0) max (1000, 100, 50)"; any
            // difference in counts or bounds makes a row read "differs from GetSolid()".
            string key = string.Format("faces {0} loops {1} vertices {2} min {3} max {4}", faceCount, loopCount, vertexCount, P(low), P(high));
            // The label is padded to 44 characters so rows line up; up to eight sorted shell
            // indices and up to six origin part ids are listed.
            lines.Add(string.Format("  {0,-44} {1,4} ms get, {2,4} ms faces; {3}; shells {4} ", label, getMs, timer.ElapsedMilliseconds, key, shells.Count) + "[" + string.Join(",", shells.OrderBy(s => s).Take(8)) + "], origin parts " + originParts.Count + " [" + string.Join(",", originParts.Take(6)) + "]" + (compareWith == null ? string.Empty : compareWith == key ? "  == GetSolid()" : "  differs from GetSolid()"));
            return key;
        }

        // Step 3: is Face.Normal the loop-0 Newell normal? Is loop 0 the largest loop?
        static void ProbeFaces(Solid solid, List<string> lines)
        {
            Box? box = SolidProbe.BoxOf(solid);
            // Falls back to (0,0,0) as centre when the solid has no box, which makes the outward
            // test below relative to the origin.
            Vec3 centre = box.HasValue ? SolidProbe.ToVec3(box.Value.Centre) : new Vec3(0, 0, 0);
            var faces = solid.GetFaceEnumerator();
            int index = 0;
            while (faces.MoveNext() && index < FacesDetailed)
            {
                Face face = faces.Current;
                if (face == null) { lines.Add(string.Format("  face {0}: Current is {1}", index, faces.Current?.GetType().Name ?? "null")); index++; continue; }
                var loops = new List<List<Vec3>>();
                LoopEnumerator loopEnumerator = face.GetLoopEnumerator();
                while (loopEnumerator.MoveNext())
                {
                    var loop = new List<Vec3>();
                    Loop loopObject = loopEnumerator.Current;
                    if (loopObject != null)
                    {
                        VertexEnumerator vertices = loopObject.GetVertexEnumerator();
                        while (vertices.MoveNext()) { Point p = vertices.Current; if (p != null) { loop.Add(SolidProbe.ToVec3(p)); } }
                    }
                    // A null loop object still adds an empty list, so list positions match the
                    // face's loop order.
                    loops.Add(loop);
                }
                Vector reported = face.Normal;
                Vec3 faceNormal = reported == null ? new Vec3(0, 0, 0) : SolidProbe.ToVec3(reported);
                // Each loop's area is half the length of its Newell vector: a 1000 by 500
                // rectangle gives a Newell length of 1,000,000 and an area of 500,000. Loops with
                // fewer than three points count as area 0.
                var areas = loops.Select(l => l.Count < 3 ? 0.0 : SectionGeometry.Newell(l).Length / 2).ToList();
                string line = string.Format("  face {0}: shell {1}, origin part {2}, Face.Normal {3} (|n|={4}), ", index, ShellIndex(face), face.OriginPartId?.ID, Vv(faceNormal), F(faceNormal.Length))
                    + string.Format("{0} loop(s) vertices [{1}] areas [{2}]", loops.Count, string.Join(",", loops.Select(l => l.Count)), string.Join(",", areas.Select(a => F(a))));
                // The comparison needs a first loop of at least three points and a non-zero
                // reported normal.
                if (loops.Count > 0 && loops[0].Count >= 3 && faceNormal.Length > 1e-9)
                {
                    Vec3 newell = SectionGeometry.Newell(loops[0]).Normalized();
                    // The cosine is clamped to [-1, 1] so rounding cannot make Acos return NaN;
                    // equal directions give 0 degrees, opposite ones 180.
                    double cos = Math.Max(-1, Math.Min(1, newell.Dot(faceNormal.Normalized())));
                    Vec3 loop0Centroid = SectionGeometry.Centroid(loops[0]);
                    // Loop 0 counts as largest within 1e-6 of the maximum area. The last value is
                    // positive when the normal points from the solid's box centre towards loop 0's
                    // centroid, which is the outward sense for a face of a convex solid.
                    line += string.Format("; angle(Face.Normal, Newell loop0) = {0} deg; loop 0 largest: {1}; ", F(Math.Acos(cos) * 180 / Math.PI), areas[0] >= areas.Max() - 1e-6) + "normal . (loop0 centroid - solid centre) = " + F(faceNormal.Normalized().Dot(loop0Centroid - centre));
                }
                lines.Add(line);
                index++;
            }
        }

        // Step 6 for one plane: Intersect, IntersectAllFaces, GetAllIntersectionPoints, and the server's own section.
        static void ProbePlane(Solid solid, SectionPlane plane, string label, List<string> lines)
        {
            lines.Add("  -- plane: " + label + "; origin " + Vv(plane.Origin) + " normal " + Vv(plane.Normal));
            // The three points from ThreePoints define the plane for the three-point APIs. Each of
            // the four section methods runs in its own try so one failure does not hide the
            // others. The first three are timed separately.
            var (first, second, third) = plane.ThreePoints();
            Point point1 = SolidProbe.ToPoint(first);
            Point point2 = SolidProbe.ToPoint(second);
            Point point3 = SolidProbe.ToPoint(third);
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                ArrayList segments = solid.Intersect(point1, point2, point3);
                lines.Add(string.Format("     Intersect (deprecated): {0} ms, {1}", timer.ElapsedMilliseconds, Shape(segments, 0)));
                IList items = segments;
                if (items != null)
                {
                    // At most ten items are listed, non-list items are skipped, and "first ==
                    // last" means the point list closes within 0.01.
                    for (int index = 0; index < items.Count && index < 10; index++)
                    {
                        var item = items[index] as IList;
                        if (item == null) { continue; }
                        List<Point> points = item.OfType<Point>().ToList();
                        bool closed = points.Count > 1 && Dist(points[0], points[points.Count - 1]) < 0.01;
                        lines.Add(string.Format("       item {0}: {1} element(s), types [{2}], first == last: {3}", index, item.Count, string.Join(",", item.Cast<object>().Select(e => e?.GetType().Name ?? "null").Distinct()), closed));
                    }
                }
            }
            catch (Exception exception)
            {
                lines.Add("     Intersect threw: " + exception.Message);
            }

            timer.Restart();
            try
            {
                IEnumerator faces = solid.IntersectAllFaces(point1, point2, point3);
                var shapes = new List<string>();
                int count = 0;
                // Counting stops at 1000 items and only the first 12 are described; a null
                // enumerator gives a count of 0.
                for (; faces != null && faces.MoveNext() && count < 1000; count++)
                {
                    if (count < 12) { shapes.Add(Shape(faces.Current, 0)); }
                }
                lines.Add(string.Format("     IntersectAllFaces: {0} ms, {1} item(s) (enumerator {2})", timer.ElapsedMilliseconds, count, faces == null ? "null" : faces.GetType().Name));
                for (int index = 0; index < shapes.Count; index++)
                {
                    lines.Add(string.Format("       item {0}: {1}", index, shapes[index]));
                }
            }
            catch (Exception exception)
            {
                lines.Add("     IntersectAllFaces threw: " + exception.Message);
            }

            timer.Restart();
            try
            {
                List<Vec3> allPoints = PartSectionOperations.Points(solid.GetAllIntersectionPoints(point1, point2, point3));
                lines.Add(string.Format("     GetAllIntersectionPoints: {0} ms, {1} point(s)", timer.ElapsedMilliseconds, allPoints.Count));
            }
            catch (Exception exception)
            {
                lines.Add("     GetAllIntersectionPoints threw: " + exception.Message);
            }

            try
            {
                // The server section is not timed; up to 12 of its loops are listed, and hole
                // loops add the text from DescribeHole.
                SectionCut cut = PartSectionOperations.Cut(solid, plane);
                lines.Add(string.Format("     server section: method {0}, regions {1}, holes {2}, complete {3} (unaccounted {4} of {5})", cut.Method, cut.RegionCount, cut.HoleCount, cut.Complete, cut.Unaccounted, cut.IntersectionPoints));
                foreach (SectionLoop loop in cut.Loops.Take(12))
                {
                    lines.Add(string.Format("       {0,-5} region {1}: {2} pts, area {3}, u {4}..{5}, v {6}..{7}", loop.Role, loop.Region, loop.Points2.Count, F(loop.Area), F(loop.UMin), F(loop.UMax), F(loop.VMin), F(loop.VMax)) + (loop.Role == "hole" ? " (" + SectionGeometry.DescribeHole(loop) + ")" : string.Empty));
                }
            }
            catch (Exception exception)
            {
                lines.Add("     server section threw: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds a short type summary of a nested result. A Point shows coordinates only at the
        /// top level. A list of only points shows its count and whether it closes. Other lists show
        /// up to four children recursively, down to depth 4, after which only the type name
        /// appears. Example: an ArrayList of two closed five-point ArrayLists prints ArrayList[2:
        /// ArrayList[5: Point, first == last] | ArrayList[5: Point, first == last]].
        /// </summary>
        static string Shape(object value, int depth)
        {
            if (value == null) { return "null"; }
            if (value is Point point) { return "Point" + (depth == 0 ? " " + P(point) : string.Empty); }
            // Strings are excluded because they enumerate as characters.
            if (value is IEnumerable enumerable && !(value is string) && depth < 4)
            {
                List<object> items = enumerable.Cast<object>().ToList();
                // Handled before the all-points test because All() is true for an empty list.
                if (items.Count == 0) { return value.GetType().Name + "[0]"; }
                if (items.All(e => e is Point))
                {
                    List<Point> points = items.Cast<Point>().ToList();
                    bool closed = points.Count > 1 && Dist(points[0], points[points.Count - 1]) < 0.01;
                    return string.Format("{0}[{1}: Point{2}]", value.GetType().Name, points.Count, closed ? ", first == last" : string.Empty);
                }
                IEnumerable<string> inner = items.Take(4).Select(e => Shape(e, depth + 1));
                return string.Format("{0}[{1}: {2}{3}]", value.GetType().Name, items.Count, string.Join(" | ", inner), items.Count > 4 ? " | ..." : string.Empty);
            }
            return value.GetType().Name;
        }

        /// <summary>
        /// Reads a ShellIndex property by reflection, public or not, and returns -1 when it is
        /// absent, not an int, or throws, so callers see one sentinel for every failure.
        /// </summary>
        static int ShellIndex(Face face)
        {
            try
            {
                object value = typeof(Face).GetProperty("ShellIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(face);
                return value is int index ? index : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Counts the objects an enumerator yields; a null enumerator counts as 0 and any exception
        /// as -1, which the report prints as it stands.
        /// </summary>
        static int Count(Func<ModelObjectEnumerator> get)
        {
            try
            {
                ModelObjectEnumerator enumerator = get();
                int count = 0;
                while (enumerator != null && enumerator.MoveNext()) { count++; }
                return count;
            }
            catch
            {
                return -1;
            }
        }

        static double Dist(Point a, Point b)
        {
            // Euclidean distance; the 0.01 tolerances in this class are compared against it.
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        static string F(double value)
        {
            // At most three decimals with a dot separator whatever the machine culture: 12.34567
            // becomes 12.346 and 5.0 becomes 5.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        static string P(Point p)
        {
            // P, V and Vv format the same three coordinates for Point, Vector and Vec3
            // respectively.
            return "(" + F(p.X) + ", " + F(p.Y) + ", " + F(p.Z) + ")";
        }

        static string V(Vector v)
        {
            return "(" + F(v.X) + ", " + F(v.Y) + ", " + F(v.Z) + ")";
        }

        static string Vv(Vec3 v)
        {
            return "(" + F(v.X) + ", " + F(v.Y) + ", " + F(v.Z) + ")";
        }
    }
}
