/*
 * Runs a diagnostic against parts of the open Tekla model, checking how each part reacts when its
 * geometry handles are edited and then put back. Run parses and checks the part identifiers and
 * prints the report, also saving it to a file; Execute walks the parts inside the model service.
 * ProbePart sends contour plates and polybeams to ProbeContour and beams to ProbeBeam. Each step
 * follows the same order: select the part again, edit it, call Modify(), take a fresh Snap with
 * Take, and diff it against the original Snap with Compare. The Cmp results of each step are then
 * condensed into verdict lines that Execute adds after all the per-part detail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Config;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Diagnostic probe for contour point and beam end point edits (<c>--probe-part-handles=</c>).
    /// For each named part of the open model it edits a stored contour point in place
    /// (<c>Contour.ContourPoints[i]</c> followed by <c>Modify()</c>), replaces the contour with a
    /// new contour of copies, or moves a beam's <c>EndPoint</c>, then restores the part and
    /// reports whether the GUID, the chamfers and the attached objects survive each edit.
    /// It changes the open model (nothing committed) and the output names the parts acted on.
    /// </summary>
    public static class PartHandlesProbe
    {
        /// <summary>
        /// Command-line flag. After the <c>=</c> separator, comma-separated
        /// identifiers (model GUID or integer id) of the parts to exercise:
        /// one to five parts.
        /// </summary>
        public const string Flag = "--probe-part-handles";
        /// <summary>
        /// Upper bound on the identifiers Run accepts; six or more identifiers get the usage text
        /// instead of a probe.
        /// </summary>
        private const int MaxParts = 5;
        /// <summary>
        /// Distance in mm that a contour point is pushed along its edge at each of steps 2a and 2b,
        /// so two successful edits add up to 10 mm.
        /// </summary>
        private const double ContourMove = 5.0;
        /// <summary>
        /// Distance in mm that a beam's EndPoint is pushed outward along its axis.
        /// </summary>
        private const double BeamMove = 10.0;
        /// <summary>
        /// Distance in mm above which two points count as different in Compare; for example a 0.005
        /// mm drift counts as the same point and a 5 mm move does not.
        /// </summary>
        private const double Tol = 0.01;

        /// <summary>
        /// Runs the probe against the model service.
        /// </summary>
        /// <param name="modelService">Tekla model service.</param>
        /// <param name="argument">Command-line argument, for example <c>--probe-part-handles=1001,1002,1003</c>.</param>
        /// <returns>Zero when the probe ran; a non-zero exit code when the usage text was printed.</returns>
        /// <remarks>Logic-API only: changes the open model (nothing committed); scratch models only.</remarks>
        public static int Run(TeklaModelService modelService, string argument)
        {
            // With no '=' in the argument the identifier list stays empty, which leads to the
            // usage text below.
            int separator = argument.IndexOf('=');
            // Empty entries and entries that are only whitespace are dropped. For example "=1001,
            // ,1002," yields ["1001", "1002"].
            var ids = separator < 0
                ? new List<string>()
                : argument.Substring(separator + 1)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();

            // Rejects an empty list, more than MaxParts entries, or any entry that fails
            // ModelEditValidation.IsWellFormedIdentifier, before the model is touched at all.
            if (ids.Count == 0 || ids.Count > MaxParts || ids.Any(id => !ModelEditValidation.IsWellFormedIdentifier(id)))
            {
                Console.Error.WriteLine(
                    "Usage: MibeTia.exe " + Flag + "=<guid|id>[,<guid|id>...]  (1-" + MaxParts + " parts)\n" +
                    "Changes the open model (nothing committed); scratch models only. Good parts: " +
                    "a contour plate with a chamfered corner, bolts, a weld and a boolean; " +
                    "a beam with a fitting at its end and a bolt group; a polybeam.");
                // Exit code 2 marks a usage error; a probe that ran, even one whose parts all
                // failed, returns 0.
                return 2;
            }

            var lines = new List<string>();
            // A failure anywhere in Execute becomes one more report line, so whatever was gathered
            // is still printed and written to the file.
            try
            {
                lines.AddRange(Execute(modelService, ids));
            }
            catch (Exception ex)
            {
                lines.Add("Part handles probe failed: " + ex);
            }

            foreach (string line in lines)
            {
                Console.Error.WriteLine(line);
            }

            try
            {
                // The file name carries a local timestamp down to the second, so two runs in the
                // same second would produce the same name.
                string path = ServerPaths.ProbeFile(
                    string.Format(CultureInfo.InvariantCulture, "part-handles-{0:yyyyMMdd-HHmmss}.txt", DateTime.Now));
                // UTF-8 is written without a byte-order mark.
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                Console.Error.WriteLine();
                Console.Error.WriteLine("Also written to " + path);
            }
            catch (Exception ex)
            {
                // A failed file write is reported only on stderr and does not change the exit
                // code.
                Console.Error.WriteLine("(could not write the report file: " + ex.Message + ")");
            }

            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> Execute(TeklaModelService modelService, List<string> ids)
        {
            // Hands the whole walk to the model service under the name "probe-part-handles"; the
            // report lines the lambda returns become Execute's result.
            return modelService.Execute("probe-part-handles", model =>
            {
                var lines = new List<string>
                {
                    string.Format("Part handles probe, {0:yyyy-MM-dd HH:mm:ss}, {1} part(s).", DateTime.Now, ids.Count),
                    "Changes the open model (nothing committed); scratch models only."
                };
                // Verdicts are gathered apart from the detail lines so they can be appended as one
                // summary block after every part.
                var verdicts = new List<string>();

                foreach (string id in ids)
                {
                    lines.Add(string.Empty);
                    lines.Add(new string('=', 100));
                    lines.Add("part " + id);
                    lines.Add(new string('=', 100));
                    // Each part gets its own try, so an exception on one part adds a PROBE FAILED
                    // verdict and the loop moves on to the next part.
                    try
                    {
                        // The probe for each part runs through GlobalPlane.Run, which takes a
                        // function that returns a value, so the lambda returns a dummy 0.
                        GlobalPlane.Run(model, () => { ProbePart(model, id, lines, verdicts); return 0; });
                    }
                    catch (Exception ex)
                    {
                        lines.Add("  probe failed: " + ex);
                        verdicts.Add(id + ": PROBE FAILED: " + ex.Message);
                    }
                }

                lines.Add(string.Empty);
                lines.Add(new string('=', 100));
                lines.Add("VERDICTS");
                lines.AddRange(verdicts);
                return lines;
            });
        }

        /// <summary>
        /// State of one part as read by Take, meant to be diffed by Compare. If the part cannot be
        /// selected, every field keeps its default: the GUID is empty, the id is 0 and the lists
        /// are empty.
        /// </summary>
        private sealed class Snap
        {
            public string Guid = string.Empty;
            public int Id;
            public string Type = string.Empty;
            /// <summary>
            /// The stored contour points in contour order, each with its chamfer formatted as text
            /// (compared as strings by Compare) and a flag for arc chamfers.
            /// </summary>
            public List<(double X, double Y, double Z, string Chamfer, bool IsArc)> Points = new List<(double, double, double, string, bool)>();
            /// <summary>
            /// The polygon produced by Contour.CalculatePolygon; it stays empty when there is no
            /// contour or the calculation fails.
            /// </summary>
            public List<Point> Outline = new List<Point>();
            public string OutlineError;
            /// <summary>
            /// Keys have the form "kind:TypeName:id", so the same object found through two
            /// different getters, such as a bolt group reached by both "bolt" and "child", gets two
            /// entries.
            /// </summary>
            public Dictionary<string, string> Attached = new Dictionary<string, string>();
            /// <summary>
            /// Bolt positions per bolt group key; Fittings below holds the plane origin per fitting
            /// key.
            /// </summary>
            public Dictionary<string, List<Point>> Bolts = new Dictionary<string, List<Point>>();
            public Dictionary<string, Point> Fittings = new Dictionary<string, Point>();
            /// <summary>
            /// Start and End are set only for beams that are not polybeams, and stay null
            /// otherwise; Compare uses a null Start to skip the endpoint check.
            /// </summary>
            public Point Start;
            public Point End;
        }

        /// <summary>
        /// Outcome of one Compare call, read by the verdict lines of ProbeContour and ProbeBeam.
        /// </summary>
        private sealed class Cmp
        {
            public bool GuidSame;
            public bool AttachedSame;
            public bool AllPointsSame;
            /// <summary>
            /// Starts out true and is only ever cleared, either when the point count changes or
            /// when any chamfer text differs.
            /// </summary>
            public bool ChamferSame = true;
            public int PointsMoved;
            public int BoltGroupsMoved;
            public int FittingsMoved;
            public bool EndMoved;
            public bool StartMoved;
        }

        private static Snap Take(Model model, Identifier identifier, List<string> lines, string label)
        {
            var snap = new Snap();
            // Each snapshot selects the part again by identifier, so what it reads is the model's
            // stored state and not an object edited in memory.
            var selected = model.SelectModelObject(identifier);
            var part = selected as Part;
            if (part == null)
            {
                // An empty Snap is returned, so a later Compare reports the GUID/id as changed.
                lines.Add("  [" + label + "] could not select the part again");
                return snap;
            }

            snap.Guid = part.Identifier.GUID.ToString();
            snap.Id = part.Identifier.ID;
            snap.Type = part.GetType().Name;
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "  [{0}] {1} id {2} guid {3} {4} {5}",
                label, snap.Type, snap.Id, snap.Guid, part.Profile?.ProfileString, part.Name).TrimEnd());

            // stored contour points (ContourPlate and PolyBeam)
            try
            {
                // Only contour plates and polybeams yield a contour; other parts skip straight to
                // the endpoint and attachment reads.
                var contour = ContourOf(part);
                if (contour != null)
                {
                    foreach (var raw in contour.ContourPoints)
                    {
                        // Entries that are not ContourPoint instances are skipped, which would
                        // make the count in Snap differ from ContourPoints.Count.
                        var point = raw as ContourPoint;
                        if (point == null)
                        {
                            continue;
                        }

                        snap.Points.Add((point.X, point.Y, point.Z,
                            ChamferText(point.Chamfer),
                            IsArc(point.Chamfer)));
                    }

                    for (int i = 0; i < snap.Points.Count; i++)
                    {
                        var p = snap.Points[i];
                        lines.Add(string.Format(CultureInfo.InvariantCulture,
                            "    stored point {0}: ({1}, {2}, {3}) chamfer {4}",
                            i, F(p.X), F(p.Y), F(p.Z), p.Chamfer));
                    }

                    try
                    {
                        // A false return and a null polygon are both treated as a failed
                        // calculation and recorded in OutlineError.
                        if (contour.CalculatePolygon(out Polygon polygon) && polygon != null)
                        {
                            // Each polygon point is copied into a new Point, so the snapshot holds
                            // its own values.
                            snap.Outline = polygon.Points.OfType<Point>().Select(p => new Point(p)).ToList();
                            lines.Add(
                                string.Format(CultureInfo.InvariantCulture, "    evaluated outline ({0}): ", snap.Outline.Count)
                                + string.Join(" ", snap.Outline.Select(P)));
                        }
                        else
                        {
                            snap.OutlineError = "CalculatePolygon returned false";
                            lines.Add("    evaluated outline: CalculatePolygon returned false");
                        }
                    }
                    catch (Exception ex)
                    {
                        snap.OutlineError = ex.Message;
                        lines.Add("    evaluated outline failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                lines.Add("    stored points failed: " + ex.Message);
            }

            // beam endpoints
            var beam = part as Beam;
            // A PolyBeam is excluded explicitly, so only straight beams record start and end
            // points.
            if (beam != null && !(part is PolyBeam))
            {
                snap.Start = new Point(beam.StartPoint);
                snap.End = new Point(beam.EndPoint);
                lines.Add("    start " + P(snap.Start) + " end " + P(snap.End));
            }

            // attached objects
            Collect(snap, "bolt", () => part.GetBolts(), lines);
            // Each attachment kind is read on its own, so a failure reading welds does not stop
            // the reads of booleans, surface treatments or children.
            Collect(snap, "weld", () => part.GetWelds(), lines);
            Collect(snap, "boolean", () => part.GetBooleans(), lines);
            Collect(snap, "surface", () => part.GetSurfaceTreatments(), lines);
            Collect(snap, "child", () => part.GetChildren(), lines);
            return snap;
        }

        private static Contour ContourOf(Part part)
        {
            if (part is ContourPlate contourPlate)
            {
                return contourPlate.Contour;
            }

            if (part is PolyBeam polyBeam)
            {
                return polyBeam.Contour;
            }

            return null;
        }

        /// <summary>
        /// Enumerates one kind of attached object, records each under its "kind:Type:id" key with a
        /// readable detail string, and then prints every entry recorded for that kind.
        /// </summary>
        private static void Collect(Snap snap, string kind, Func<ModelObjectEnumerator> get, List<string> lines)
        {
            try
            {
                var enumerator = get();
                while (enumerator.MoveNext())
                {
                    var child = enumerator.Current;
                    string key = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", kind, child.GetType().Name, child.Identifier.ID);
                    string detail = key;
                    try
                    {
                        // BoltGroup.Select() is called before BoltPositions is read; when
                        // BoltPositions is not an ArrayList, an empty position list is stored.
                        if (child is BoltGroup group)
                        {
                            group.Select();
                            var points = (group.BoltPositions as ArrayList)?.OfType<Point>().Select(p => new Point(p)).ToList() ?? new List<Point>();
                            snap.Bolts[key] = points;
                            // The detail shows at most the first six bolt positions, followed by "
                            // ..." when there are more.
                            detail += string.Format(" {0} {1}, {2} bolt(s)", group.BoltSize, group.BoltStandard, points.Count)
                                      + (points.Count > 0 ? ": " + string.Join(" ", points.Take(6).Select(P)) + (points.Count > 6 ? " ..." : string.Empty) : string.Empty);
                        }
                        else if (child is Tekla.Structures.Model.Weld weld)
                        {
                            detail += string.Format(CultureInfo.InvariantCulture, " main {0} secondary {1} ", weld.MainObject?.Identifier.ID, weld.SecondaryObject?.Identifier.ID)
                                      + string.Format(CultureInfo.InvariantCulture, "size above {0} type above {1} position {2} direction {3}",
                                          F(weld.SizeAbove), weld.TypeAbove, weld.Position, weld.Direction);
                        }
                        else if (child is Fitting fitting)
                        {
                            var plane = fitting.Plane;
                            if (plane != null)
                            {
                                var origin = new Point(plane.Origin);
                                // A fitting whose Plane is null is still listed as attached but
                                // gets no origin, so Compare cannot report it as moved.
                                snap.Fittings[key] = origin;
                                detail += " plane origin " + P(origin) + " x " + V(plane.AxisX) + " y " + V(plane.AxisY);
                            }
                        }
                        else if (child is BooleanPart boolean)
                        {
                            detail += string.Format(CultureInfo.InvariantCulture, " type {0} operative {1} {2}",
                                boolean.Type, boolean.OperativePart?.GetType().Name, boolean.OperativePart?.Identifier.ID);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed detail read is noted in the text, and the object is still
                        // recorded in Attached so the set comparison stays complete.
                        detail += " (details failed: " + ex.Message + ")";
                    }

                    snap.Attached[key] = detail;
                }
            }
            catch (Exception ex)
            {
                // When enumeration fails partway, entries already added stay in Attached but none
                // of this kind is printed, because of the early return.
                lines.Add("    " + kind + " read failed: " + ex.Message);
                return;
            }

            // Attached holds every kind read so far, so the "kind:" prefix filter prints only the
            // entries added by this call.
            foreach (var pair in snap.Attached.Where(kv => kv.Key.StartsWith(kind + ":", StringComparison.Ordinal)))
            {
                lines.Add("    " + pair.Value);
            }
        }

        private static Cmp Compare(Snap from, Snap to, List<string> lines, string label)
        {
            // The GUID and the integer id must both match for the identity to count as kept.
            var cmp = new Cmp { GuidSame = from.Guid == to.Guid && from.Id == to.Id };
            lines.Add("  compare " + label + ":");
            lines.Add("    GUID/id same: " + (cmp.GuidSame
                ? "yes"
                : string.Format(CultureInfo.InvariantCulture, "NO ({0}/{1} -> {2}/{3})", from.Guid, from.Id, to.Guid, to.Id)));

            // When the point count differs, positions cannot be paired by index, so the per-point
            // checks are skipped and the chamfers are counted as changed.
            if (from.Points.Count != to.Points.Count)
            {
                cmp.ChamferSame = false;
                lines.Add(string.Format(CultureInfo.InvariantCulture, "    stored point count changed: {0} -> {1}", from.Points.Count, to.Points.Count));
            }
            else
            {
                for (int i = 0; i < from.Points.Count; i++)
                {
                    var a = from.Points[i];
                    var b = to.Points[i];
                    // Straight-line distance between the stored points at the same index, computed
                    // the same way as Dist.
                    double d = Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)) + ((a.Z - b.Z) * (a.Z - b.Z)));
                    // For example a point moved 5 mm along x gives d = 5 > 0.01 and is counted,
                    // while numeric noise under 0.01 mm is not.
                    if (d > Tol)
                    {
                        cmp.PointsMoved++;
                        lines.Add(string.Format(CultureInfo.InvariantCulture,
                            "    point {0} moved {1} mm: ({2}, {3}, {4}) -> ({5}, {6}, {7})", i, F(d), F(a.X), F(a.Y), F(a.Z), F(b.X), F(b.Y), F(b.Z)));
                    }

                    // Chamfers are compared by their formatted text, so differences below the
                    // third decimal place do not show.
                    if (a.Chamfer != b.Chamfer)
                    {
                        cmp.ChamferSame = false;
                        lines.Add(string.Format(CultureInfo.InvariantCulture, "    point {0} chamfer changed: {1} -> {2}", i, a.Chamfer, b.Chamfer));
                    }
                }
            }

            // A changed point count also makes AllPointsSame false, even though PointsMoved stays
            // 0 in that case.
            cmp.AllPointsSame = cmp.PointsMoved == 0 && from.Points.Count == to.Points.Count;
            lines.Add("    chamfers: " + (cmp.ChamferSame ? "all identical" : "DIFFERENT (see above)"));

            // Outlines are compared only when at least one side has them, so beams without a
            // contour print no outline line.
            if (from.Outline.Count > 0 || to.Outline.Count > 0)
            {
                // The outline is unchanged only if the point counts match and every pair at the
                // same index lies within Tol.
                bool outlineSame = from.Outline.Count == to.Outline.Count
                                   && from.Outline.Zip(to.Outline, (p, q) => Dist(p, q)).All(d => d <= Tol);
                lines.Add("    evaluated outline: " + (outlineSame ? "unchanged" : $"changed ({from.Outline.Count} -> {to.Outline.Count} points)"));
            }

            // Only Start is tested for null, relying on Take setting Start and End together.
            if (from.Start != null && to.Start != null)
            {
                cmp.StartMoved = Dist(from.Start, to.Start) > Tol;
                cmp.EndMoved = Dist(from.End, to.End) > Tol;
                lines.Add("    start " + P(from.Start) + " -> " + P(to.Start) + " (" + (cmp.StartMoved ? "moved " + F(Dist(from.Start, to.Start)) : "same") + "); "
                          + "end " + P(from.End) + " -> " + P(to.End) + " (" + (cmp.EndMoved ? "moved " + F(Dist(from.End, to.End)) : "same") + ")");
            }

            // Attachments are matched by key alone, so an object that stays attached but whose
            // details changed still counts as the same set.
            var lostAttachments = from.Attached.Keys.Except(to.Attached.Keys).ToList();
            var newAttachments = to.Attached.Keys.Except(from.Attached.Keys).ToList();
            cmp.AttachedSame = lostAttachments.Count == 0 && newAttachments.Count == 0;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "    attached objects (by id): {0} -> {1}", from.Attached.Count, to.Attached.Count)
                      + (cmp.AttachedSame ? ", same set" : ", MISSING [" + string.Join(", ", lostAttachments) + "] NEW [" + string.Join(", ", newAttachments) + "]"));

            foreach (var pair in from.Bolts)
            {
                // Bolt groups that disappeared are skipped here; they already show as MISSING in
                // the attachment set line.
                if (!to.Bolts.TryGetValue(pair.Key, out var after))
                {
                    continue;
                }

                // A group counts as moved when its bolt count changed or any bolt pair at the same
                // index is farther apart than Tol.
                bool moved = pair.Value.Count != after.Count
                             || pair.Value.Zip(after, (p, q) => Dist(p, q)).Any(d => d > Tol);
                if (moved)
                {
                    cmp.BoltGroupsMoved++;
                    // With equal, non-zero counts, only the first bolt's displacement is reported
                    // as a sample; otherwise the count change is shown.
                    string detail = pair.Value.Count == after.Count && pair.Value.Count > 0
                        ? ", first bolt moved " + F(Dist(pair.Value[0], after[0])) + " mm"
                        : string.Format(CultureInfo.InvariantCulture, ", count {0} -> {1}", pair.Value.Count, after.Count);
                    lines.Add("    " + pair.Key + ": bolt positions CHANGED" + detail);
                }
                else
                {
                    lines.Add("    " + pair.Key + ": bolt positions unchanged");
                }
            }

            foreach (var pair in from.Fittings)
            {
                // A fitting that is absent after the edit leaves after null and so prints nothing
                // here; it appears in the MISSING list instead.
                if (to.Fittings.TryGetValue(pair.Key, out var after) && Dist(pair.Value, after) > Tol)
                {
                    cmp.FittingsMoved++;
                    lines.Add("    " + pair.Key + ": plane origin MOVED " + F(Dist(pair.Value, after)) + " mm: " + P(pair.Value) + " -> " + P(after));
                }
                else if (after != null)
                {
                    lines.Add("    " + pair.Key + ": plane origin unchanged");
                }
            }

            return cmp;
        }

        private static void ProbePart(Model model, string id, List<string> lines, List<string> verdicts)
        {
            // ModelEditOperations.Resolve turns the text identifier into a model object and gives
            // back a resolution message, which is printed when the result is not a Part.
            var target = ModelEditOperations.Resolve(model, id, out string resolution) as Part;
            if (target == null)
            {
                lines.Add("  not a part: " + resolution);
                verdicts.Add(id + ": not a part");
                return;
            }

            // The identifier is kept so every later step can select the part again from the model.
            var identifier = target.Identifier;
            lines.Add("[1] Original state (global plane)");
            var original = Take(model, identifier, lines, "original");

            // Contour parts are tested before Beam, so a polybeam always takes the contour route
            // and never the endpoint route.
            if (target is ContourPlate || target is PolyBeam)
            {
                ProbeContour(model, identifier, original, id, lines, verdicts);
                return;
            }

            if (target is Beam)
            {
                ProbeBeam(model, identifier, original, id, lines, verdicts);
                return;
            }

            // Any other part type is only snapshotted and gets a "skipped" verdict, without being
            // edited.
            lines.Add("  " + target.GetType().Name + ": no handle edit probed (contour plates, polybeams, beams and columns only)");
            verdicts.Add(id + ": " + target.GetType().Name + " skipped");
        }

        private static void ProbeContour(Model model, Identifier identifier, Snap original, string id, List<string> lines, List<string> verdicts)
        {
            int count = original.Points.Count;
            // The first point without an arc chamfer is the one moved, so an arc definition is
            // never shifted.
            int moved = original.Points.FindIndex(p => !p.IsArc);
            // At least three stored points are required, and at least one of them must be a
            // non-arc point.
            if (count < 3 || moved < 0)
            {
                lines.Add("  no usable stored point (fewer than 3 points or all arc points)");
                verdicts.Add(id + ": no usable stored point");
                return;
            }

            var p0 = original.Points[moved];
            // The move follows the edge toward the next point, wrapping from the last point to the
            // first. For example p0 (0,0,0) and p1 (100,0,0) give edge (1,0,0) and a move of
            // (5,0,0).
            var p1 = original.Points[(moved + 1) % count];
            var edge = new Vector(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
            // When the next point coincides with p0, the edge from the previous point is used
            // instead; adding count before the modulo keeps the index valid for moved = 0, which
            // gives count - 1.
            if (edge.GetLength() < 1e-6)
            {
                edge = new Vector(p0.X - original.Points[(moved + count - 1) % count].X,
                                  p0.Y - original.Points[(moved + count - 1) % count].Y,
                                  p0.Z - original.Points[(moved + count - 1) % count].Z);
            }

            edge.Normalize();
            var move = new Vector(edge.X * ContourMove, edge.Y * ContourMove, edge.Z * ContourMove);

            lines.Add(string.Empty);
            lines.Add(string.Format(CultureInfo.InvariantCulture, "[2a] Edit the stored point in place: point {0} by +{1} mm along its edge {2}, then Modify()",
                moved, F(ContourMove), V(edge)));
            // These stay at their defaults when step 2a throws, which the verdicts show as "n/a"
            // or "?".
            bool inPlaceModify = false;
            Cmp inPlace = null;
            try
            {
                var part = (Part)model.SelectModelObject(identifier);
                var contour = ContourOf(part);
                // The ContourPoint inside the selected part's contour is changed directly, without
                // building a new contour; the step checks whether Modify() persists such an edit.
                var point = (ContourPoint)contour.ContourPoints[moved];
                point.X += move.X;
                point.Y += move.Y;
                point.Z += move.Z;
                inPlaceModify = part.Modify();
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Modify() returned {0}", inPlaceModify));
                // Compare always measures against the original snapshot, not against the previous
                // step.
                var afterInPlace = Take(model, identifier, lines, "after in-place edit, fresh select");
                inPlace = Compare(original, afterInPlace, lines, "original -> in-place edit");
            }
            catch (Exception ex)
            {
                lines.Add("  step 2a failed: " + ex);
            }

            lines.Add(string.Empty);
            lines.Add(string.Format(CultureInfo.InvariantCulture, "[2b] Replace Contour with a new Contour of copies, point {0} by a further +{1} mm, then Modify()", moved, F(ContourMove)));
            Cmp swap = null;
            try
            {
                // The part is selected again, so the points copied below already include the 2a
                // move if Modify() stored it; adding another ContourMove makes about 10 mm in
                // total from the original, or 5 mm if 2a did not persist.
                var part = (Part)model.SelectModelObject(identifier);
                var points = ContourOf(part).ContourPoints;
                var contour = new Contour();
                for (int i = 0; i < points.Count; i++)
                {
                    var raw = (ContourPoint)points[i];
                    // Each point and its chamfer is rebuilt as a new object, so the new Contour
                    // shares no points or chamfers with the one read from the part.
                    var copy = new ContourPoint(new Point(raw.X, raw.Y, raw.Z), CopyChamfer(raw.Chamfer));
                    if (i == moved)
                    {
                        copy.X += move.X;
                        copy.Y += move.Y;
                        copy.Z += move.Z;
                    }

                    contour.AddContourPoint(copy);
                }

                // The new contour is assigned through SetContour, which handles the two part types
                // that carry a contour.
                SetContour(part, contour);
                bool modified = part.Modify();
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Modify() returned {0}", modified));
                var afterSwap = Take(model, identifier, lines, "after Contour replacement, fresh select");
                swap = Compare(original, afterSwap, lines, "original -> Contour replacement (expect 10 mm total)");
            }
            catch (Exception ex)
            {
                lines.Add("  step 2b failed: " + ex);
            }

            lines.Add(string.Empty);
            lines.Add("[2c] Restore the original points, then Modify()");
            Cmp restored = null;
            try
            {
                var part = (Part)model.SelectModelObject(identifier);
                var contour = ContourOf(part);
                // Coordinates are restored in place only when the point count still matches the
                // original; otherwise they are left as they are.
                if (contour.ContourPoints.Count == count)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var point = (ContourPoint)contour.ContourPoints[i];
                        var saved = original.Points[i];
                        point.X = saved.X;
                        point.Y = saved.Y;
                        point.Z = saved.Z;
                    }

                    // Only X, Y and Z are written back, so a chamfer changed by 2a or 2b would
                    // stay changed, and the RESTORED verdict would report NO.
                    lines.Add("  restored coordinates in place (chamfers untouched)");
                }
                else
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "  point count is {0}, not {1}: cannot restore in place", contour.ContourPoints.Count, count));
                }

                // Modify() runs even when the in-place restore was skipped, and the snapshot that
                // follows shows the result either way.
                bool modified = part.Modify();
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Modify() returned {0}", modified));
                var afterRestore = Take(model, identifier, lines, "after restore, fresh select");
                restored = Compare(original, afterRestore, lines, "original -> restored");
            }
            catch (Exception ex)
            {
                lines.Add("  step 2c failed: " + ex);
            }

            verdicts.Add(string.Format(CultureInfo.InvariantCulture, "{0} (contour part, point {1} moved {2} mm):", id, moved, F(ContourMove)));
            // The Modify() result is shown only when the whole 2a step finished, since
            // inPlaceModify alone cannot tell a false return from a step that threw before the
            // call.
            verdicts.Add("  MODIFY RETURNED (in-place edit): " + (inPlace == null ? "n/a (step failed)" : inPlaceModify.ToString()));
            verdicts.Add("  GUID KEPT: in-place " + YesNo(inPlace?.GuidSame) + ", Contour replacement " + YesNo(swap?.GuidSame));
            verdicts.Add("  POINT MOVED: in-place " + (inPlace == null ? "?" : inPlace.PointsMoved + " point(s) differ") + ", Contour replacement " + (swap == null ? "?" : swap.PointsMoved + " point(s) differ"));
            verdicts.Add("  CHAMFER KEPT: in-place " + YesNo(inPlace?.ChamferSame) + ", Contour replacement " + YesNo(swap?.ChamferSame));
            verdicts.Add("  ATTACHED FOLLOW: objects still there: in-place " + YesNo(inPlace?.AttachedSame)
                         + ", replacement " + YesNo(swap?.AttachedSame)
                         + "; bolt groups whose positions changed: in-place " + (inPlace != null ? inPlace.BoltGroupsMoved.ToString() : "?")
                         + ", replacement " + (swap != null ? swap.BoltGroupsMoved.ToString() : "?"));
            // RESTORED is yes only when identity, every stored point, every chamfer and the
            // attachment set match the original and no bolt group moved; a failed 2c step gives
            // "?".
            verdicts.Add("  RESTORED: " + (restored == null ? "?" : (restored.GuidSame && restored.AllPointsSame && restored.ChamferSame && restored.AttachedSame && restored.BoltGroupsMoved == 0) ? "yes" : "NO (see [2c])"));
        }

        private static void ProbeBeam(Model model, Identifier identifier, Snap original, string id, List<string> lines, List<string> verdicts)
        {
            if (original.Start == null || original.End == null)
            {
                lines.Add("  no start/end read");
                verdicts.Add(id + ": no start/end");
                return;
            }

            // The axis runs from start to end, so adding it to the end point lengthens the beam.
            var axis = new Vector(original.End.X - original.Start.X, original.End.Y - original.Start.Y, original.End.Z - original.Start.Z);
            // A beam whose start and end coincide has no direction to move along, so it is
            // reported and left unedited.
            if (axis.GetLength() < 1e-6)
            {
                lines.Add("  zero-length beam");
                verdicts.Add(id + ": zero-length beam");
                return;
            }

            axis.Normalize();
            lines.Add(string.Empty);
            lines.Add("[3] Move EndPoint by +" + F(BeamMove) + " mm along the axis " + V(axis) + ", then Modify()");
            bool modified = false;
            Cmp cmp = null;
            try
            {
                var beam = (Beam)model.SelectModelObject(identifier);
                // The new end is computed from the original snapshot, not from the live object.
                // For example start (0,0,0) and end (1000,0,0) give axis (1,0,0) and a new end of
                // (1010,0,0).
                beam.EndPoint = new Point(
                    original.End.X + (axis.X * BeamMove),
                    original.End.Y + (axis.Y * BeamMove),
                    original.End.Z + (axis.Z * BeamMove));
                modified = beam.Modify();
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Modify() returned {0}", modified));
                var after = Take(model, identifier, lines, "after EndPoint move, fresh select");
                cmp = Compare(original, after, lines, "original -> EndPoint moved");
            }
            catch (Exception ex)
            {
                lines.Add("  step 3 failed: " + ex);
            }

            lines.Add(string.Empty);
            lines.Add("[3r] Restore the original EndPoint, then Modify()");
            Cmp restored = null;
            try
            {
                var beam = (Beam)model.SelectModelObject(identifier);
                // The saved end is copied into a new Point before it is assigned back.
                beam.EndPoint = new Point(original.End);
                bool restoreModified = beam.Modify();
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  Modify() returned {0}", restoreModified));
                var after = Take(model, identifier, lines, "after restore, fresh select");
                restored = Compare(original, after, lines, "original -> restored");
            }
            catch (Exception ex)
            {
                lines.Add("  step 3r failed: " + ex);
            }

            verdicts.Add(id + " (beam, EndPoint moved " + F(BeamMove) + " mm):");
            verdicts.Add("  MODIFY RETURNED: " + (cmp == null ? "n/a (step failed)" : modified.ToString()));
            verdicts.Add("  GUID KEPT: " + YesNo(cmp?.GuidSame));
            // START UNCHANGED inverts StartMoved, so it is yes when the start stayed within Tol.
            verdicts.Add("  END MOVED: " + YesNo(cmp?.EndMoved) + ", START UNCHANGED: " + (cmp == null ? "?" : YesNo(!cmp.StartMoved)));
            verdicts.Add("  ATTACHED FOLLOW: objects still there: " + YesNo(cmp?.AttachedSame)
                         + "; bolt groups whose positions changed: " + (cmp != null ? cmp.BoltGroupsMoved.ToString() : "?")
                         + "; fittings whose plane moved: " + (cmp != null ? cmp.FittingsMoved.ToString() : "?"));
            // RESTORED requires unmoved start and end points, the same attachment set, and no
            // moved bolt groups or fittings.
            verdicts.Add("  RESTORED: " + (restored == null ? "?" : (restored.GuidSame && !restored.StartMoved && !restored.EndMoved && restored.AttachedSame && restored.BoltGroupsMoved == 0 && restored.FittingsMoved == 0) ? "yes" : "NO (see [3r])"));
        }

        /// <summary>
        /// Writes a contour back to a contour plate or a polybeam; for any other part the call does
        /// nothing.
        /// </summary>
        private static void SetContour(Part part, Contour contour)
        {
            if (part is ContourPlate contourPlate)
            {
                contourPlate.Contour = contour;
            }
            else if (part is PolyBeam polyBeam)
            {
                polyBeam.Contour = contour;
            }
        }

        private static Chamfer CopyChamfer(Chamfer c)
        {
            if (c == null)
            {
                return null;
            }

            // Copies X, Y, Type, DZ1 and DZ2 into a new Chamfer; a null chamfer stays null.
            return new Chamfer(c.X, c.Y, c.Type) { DZ1 = c.DZ1, DZ2 = c.DZ2 };
        }

        private static string ChamferText(Chamfer c)
        {
            if (c == null)
            {
                return "null";
            }

            // This text is both printed and used by Compare as the equality key for chamfers, with
            // every value rounded by F.
            return string.Format(CultureInfo.InvariantCulture, "{0} x={1} y={2} dz1={3} dz2={4}", c.Type, F(c.X), F(c.Y), F(c.DZ1), F(c.DZ2));
        }

        private static bool IsArc(Chamfer c)
        {
            // Counts as an arc when the chamfer type's name contains "ARC" in any letter case; a
            // null chamfer is not an arc.
            return c != null && c.Type.ToString().AsSpan().Contains("ARC".AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        private static string YesNo(bool? value)
        {
            // null maps to "?", which the verdicts use for steps that failed before producing a
            // Cmp.
            return value.HasValue ? (value.Value ? "yes" : "NO") : "?";
        }

        private static double Dist(Point a, Point b)
        {
            return Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)) + ((a.Z - b.Z) * (a.Z - b.Z)));
        }

        /// <summary>
        /// Formats with at most three decimals using the invariant culture, for example 5.0 becomes
        /// "5" and 1.23456 becomes "1.235".
        /// </summary>
        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static string P(Point p) => "(" + F(p.X) + ", " + F(p.Y) + ", " + F(p.Z) + ")";

        private static string V(Vector v) => "(" + F(v.X) + ", " + F(v.Y) + ", " + F(v.Z) + ")";
    }
}
