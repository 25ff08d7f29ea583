/*
 * Runs a command-line probe that creates a GA drawing and inserts the same front view of one part
 * twice: once with the work plane set to global, once with a rotated work plane. It then compares
 * the coordinate systems each view reads back. Run parses the part argument and collects report
 * lines. RunCore drives the steps in order through the model and drawing services, and a shared
 * ProbeState carries the user's work plane, part ID, front system, drawing and views between the
 * separate callbacks. Work plane restore and drawing cleanup sit in finally blocks, so they run
 * even when a step throws. The report is written by DrawingProbe.Emit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TeklaMcpServer.Models;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// <c>--probe-ga-drawing=&lt;part ID or GUID&gt;</c>: a throwaway check.
    /// It creates a GA drawing,
    /// inserts two front views of one part (one with the global work plane, one
    /// with a rotated work plane), runs PlaceViews, saves, closes, and deletes
    /// the drawing again.
    ///
    /// <para>It answers whether a Tekla drawing view reads/sets its coordinate
    /// systems in the model's CURRENT work plane - the reason for the
    /// work-plane refusal in obdedor_create_ga_drawing.</para>
    ///
    /// <para>It WRITES: a drawing is created and deleted; run it on scratch
    /// models only (close every drawing first).</para>
    /// </summary>
    public static class GaDrawingProbe
    {
        /// <summary>
        /// Run reads only what follows the first '=' in its argument, so the flag name itself is
        /// not checked there.
        /// </summary>
        public const string Flag = "--probe-ga-drawing";

        public static int Run(TeklaModelService modelService, TeklaDrawingService drawingService, string argument)
        {
            // Example: "--probe-ga-drawing= 123 " yields "123". "--probe-ga-drawing=" has its '='
            // as the last character, so part stays null and the usage text is printed.
            int separator = argument.IndexOf('=');
            string part = separator >= 0 && separator < argument.Length - 1
                ? argument.Substring(separator + 1).Trim() : null;
            if (part == null || !ModelEditValidation.IsWellFormedIdentifier(part))
            {
                Console.Error.WriteLine(
                    $"Usage: {Flag}=<part ID or GUID>. " +
                    "WRITES: creates and deletes a GA drawing; scratch models only; close every drawing first.");
                // Exit code 2 marks bad usage, apart from 1 for a probe that threw.
                return 2;
            }

            var lines = new List<string>
            {
                $"WRITES. GA drawing probe (drawing-design §8, P-D): creates a GA drawing, inserts two front views of one part (one with the global work plane, one with a rotated work plane), runs PlaceViews, then saves, closes and DELETES the drawing. Scratch models only.",
            };

            try
            {
                RunCore(modelService, drawingService, part, lines);
            }
            catch (Exception exception)
            {
                // The partial report is still emitted with the exception appended, and 1 is
                // returned in place of Emit's result.
                lines.Add(string.Empty);
                lines.Add("PROBE FAILED: " + exception);
                DrawingProbe.Emit(lines, "ga-drawing");
                return 1;
            }

            return DrawingProbe.Emit(lines, "ga-drawing");
        }

        /// <summary>
        /// NoInlining keeps RunCore a separate method at run time, so the Tekla types it uses are
        /// resolved when it is called inside Run's try rather than when Run itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunCore(
            TeklaModelService modelService, TeklaDrawingService drawingService, string part, List<string> lines)
        {
            string openMark = drawingService.Execute(
                "probe-ga-drawing.check", GaDrawingOperations.OpenDrawingMark);
            // This check runs before anything is changed; on an open drawing the probe writes
            // nothing and Run returns whatever Emit returns.
            if (openMark != null)
            {
                lines.Add("A drawing ('" + openMark + "') is open in the drawing editor; Tekla cannot create " +
                          "drawings while one is open. Close it and run again.");
                return;
            }

            // Each service callback fills fields that later callbacks and both finally blocks
            // read, so the steps must keep this order.
            var state = new ProbeState();
            try
            {
                // 1. Resolve the part and keep the user's work plane.
                modelService.Execute(
                    "probe-ga-drawing.global",
                    model =>
                    {
                        WorkPlaneHandler handler = model.GetWorkPlaneHandler();
                        // Saved before switching to global. RestorePlane acts only when this is
                        // set, so a failure before this line leaves nothing to restore.
                        state.OriginalPlane = handler.GetCurrentTransformationPlane();
                        lines.Add($"1. user's work plane: IsGlobal={GaDrawingOperations.IsGlobal(state.OriginalPlane)}");
                        lines.Add(
                            $"   SetCurrentTransformationPlane(global) = {handler.SetCurrentTransformationPlane(new TransformationPlane())}");

                        // Resolve gives null with an error text, or an object that may not be a
                        // part; either case throws, and the finally finds no drawing to clean up.
                        Tekla.Structures.Model.ModelObject found = ModelEditOperations.Resolve(model, part, out string error);
                        Tekla.Structures.Model.Part parsed = found as Tekla.Structures.Model.Part
                            ?? throw new InvalidOperationException(found == null
                                ? $"part '{part}': {error}"
                                : $"'{part}' is {ModelEditOperations.NotAPart(found)}.");
                        state.PartId = parsed.Identifier.ID;

                        CoordinateSystem partCs = parsed.GetCoordinateSystem();
                        // The same Front system is requested as both view and display system for
                        // both views, so any difference read back can only come from the work
                        // plane.
                        state.Front = GaDrawingOperations.FrontCs(partCs);
                        lines.Add(
                            $"   part {state.PartId} ({parsed.GetType().Name}) coordinate system: {Cs(partCs)}");
                        lines.Add(
                            $"   requested front view CS (BasicViews math): {Cs(state.Front)}");
                        return 0;
                    });

                // 2. A drawing, hidden, with a global-plane part view.
                drawingService.Execute(
                    "probe-ga-drawing.view1",
                    handler =>
                    {
                        string mark = "MCP probe GA " + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                        var drawing = new GADrawing(mark, "standard");
                        bool inserted = drawing.Insert();
                        lines.Add(string.Empty);
                        lines.Add($"2. GADrawing('{mark}', 'standard').Insert() = {inserted}");
                        if (!inserted)
                        {
                            throw new InvalidOperationException(
                                "GADrawing.Insert returned false: " + DrawingWrites.DescribeFailure(drawing, "Insert"));
                        }

                        // Stored only after Insert succeeded, so cleanup only deletes a drawing
                        // that exists.
                        state.Drawing = drawing;
                        lines.Add($"   mark='{Try(() => drawing.Mark)}' id={Try(() => DrawingIndex.GetId(drawing).ToString(CultureInfo.InvariantCulture))}");

                        // The drawing is opened hidden. Open tells Cleanup whether PlaceViews and
                        // a close are needed before the delete.
                        state.Open = handler.SetActiveDrawing(drawing, false);
                        lines.Add($"   SetActiveDrawing(hidden) = {state.Open}");
                        if (!state.Open)
                        {
                            throw new InvalidOperationException("The new drawing could not be opened hidden.");
                        }

                        state.First = InsertView(drawing, state, "probe front (global plane)", lines);
                        return 0;
                    });

                // 3. The same front view with the work plane rotated 30 degrees
                //    about the vertical axis - the entire test of the probe.
                try
                {
                    modelService.Execute(
                        "probe-ga-drawing.rotate",
                        model =>
                        {
                            // Pi/6 is 30 degrees, so the axes are X = (0.866, 0.5, 0) and Y =
                            // (-0.5, 0.866, 0). The origin is also moved, so the plane differs
                            // from global in both rotation and position.
                            const double rad = System.Math.PI / 6.0;
                            var rotated = new TransformationPlane(new CoordinateSystem(
                                new Point(1000.0, 2000.0, 500.0),
                                new Vector(System.Math.Cos(rad), System.Math.Sin(rad), 0.0),
                                new Vector(-System.Math.Sin(rad), System.Math.Cos(rad), 0.0)));
                            lines.Add(string.Empty);
                            lines.Add($"3. rotated plane (30 deg about Z, origin 1000,2000,500): IsGlobal={GaDrawingOperations.IsGlobal(rotated)} (must be False)");
                            lines.Add($"   SetCurrentTransformationPlane(rotated) = {model.GetWorkPlaneHandler().SetCurrentTransformationPlane(rotated)}");
                            return 0;
                        });

                    drawingService.Execute(
                        "probe-ga-drawing.view2",
                        handler =>
                        {
                            // Same drawing and same requested system as the first view; only the
                            // current work plane differs.
                            state.Second = InsertView(state.Drawing, state, "probe front (rotated plane)", lines);
                            return 0;
                        });
                }
                finally
                {
                    // Restored before the verdict, so Compare reads both views under the same
                    // plane. The outer finally then finds OriginalPlane cleared and does nothing.
                    RestorePlane(modelService, state, lines);
                }

                lines.Add(string.Empty);
                lines.Add("4. VERDICT (does View.Insert depend on the current work plane?):");
                // A null view means its insert returned false, and one result alone cannot answer
                // the question.
                if (state.First == null || state.Second == null)
                {
                    lines.Add("   Not decided: a view did not insert (see above).");
                }
                else
                {
                    drawingService.Execute(
                        "probe-ga-drawing.compare",
                        handler =>
                        {
                            Compare(state.First, state.Second, lines);
                            return 0;
                        });
                }
            }
            finally
            {
                // Covers failures in steps 1 and 2, which never reach the inner finally; this call
                // does nothing when the plane was already restored.
                RestorePlane(modelService, state, lines);
                if (state.Drawing != null)
                {
                    drawingService.Execute(
                        "probe-ga-drawing.cleanup",
                        handler =>
                        {
                            Cleanup(handler, state, lines);
                            return 0;
                        });
                }
            }
        }

        private static View InsertView(Drawing drawing, ProbeState state, string name, List<string> lines)
        {
            // The view is given only the one resolved part as its objects.
            var objects = new System.Collections.ArrayList { new Tekla.Structures.Identifier(state.PartId) };
            var view = new View(drawing.GetSheet(), state.Front, state.Front, objects) { Name = name };
            bool inserted = view.Insert();
            lines.Add(
                $"   '{name}': View.Insert() = {inserted}" +
                $"{(inserted ? string.Empty : " " + DrawingWrites.DescribeFailure(view, "Insert"))} " +
                $"id={DrawingViews.TryGetId(view)}");
            if (!inserted)
            {
                // A null view tells the verdict step that the question cannot be decided.
                return null;
            }

            // Select reloads the view from the database, so the systems below are the stored
            // values rather than the ones just requested.
            lines.Add("   Select() = " + Try(() => ((DatabaseObject)view).Select().ToString()));
            lines.Add("   read back ViewCoordinateSystem:    " + Try(() => Cs(view.ViewCoordinateSystem)));
            lines.Add("   read back DisplayCoordinateSystem: " + Try(() => Cs(view.DisplayCoordinateSystem)));
            lines.Add("   requested (both):                  " + Cs(state.Front));
            // Each read goes through Try, so a throwing property ends up in the report instead of
            // aborting the insert step.
            lines.Add("   model objects shown (GetModelObjects count): " +
                      Try(() => Count(view.GetModelObjects()).ToString(CultureInfo.InvariantCulture)));
            return view;
        }

        /// <summary>
        /// Counts by walking the enumerator to its end, which uses it up.
        /// </summary>
        private static int Count(System.Collections.IEnumerator enumerator)
        {
            int count = 0;
            while (enumerator.MoveNext())
            {
                count++;
            }

            return count;
        }

        private static void Compare(View first, View second, List<string> lines)
        {
            // Both views are reloaded first, so the comparison sees stored values read under the
            // same, restored plane.
            try
            {
                ((DatabaseObject)first).Select();
                ((DatabaseObject)second).Select();
                string viewDelta = Difference(first.ViewCoordinateSystem, second.ViewCoordinateSystem);
                string displayDelta = Difference(first.DisplayCoordinateSystem, second.DisplayCoordinateSystem);
                lines.Add("   ViewCoordinateSystem difference:    " + viewDelta);
                lines.Add("   DisplayCoordinateSystem difference: " + displayDelta);
                // The verdict is NO only when both the view and the display systems compare as
                // SAME.
                bool sameView = viewDelta.StartsWith("SAME", StringComparison.Ordinal)
                                && displayDelta.StartsWith("SAME", StringComparison.Ordinal);
                lines.Add(sameView
                    ? "   => NO: both views read back the same systems, so View.Insert does NOT depend on the current work plane. The work-plane refusal in obdedor_create_ga_drawing can be lifted."
                    : "   => YES: the view inserted under the rotated plane differs, so View.Insert reads its systems in the CURRENT work plane. Keep the refusal (or set the global plane around the insert).");
            }
            catch (Exception exception)
            {
                lines.Add("   comparison THREW " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static string Difference(CoordinateSystem a, CoordinateSystem b)
        {
            // Origins are compared in model units. Axis vectors are compared as points and scaled
            // by 1000, so a small change of direction weighs like a visible origin shift.
            double origin = Distance(a.Origin, b.Origin);
            double axes = System.Math.Max(
                System.Math.Max(Distance((Point)a.AxisX, (Point)b.AxisX), Distance((Point)a.AxisY, (Point)b.AxisY)) * 1000.0,
                origin);
            // Example: equal origins with axis X off by 0.0001 gives 0.1, which is DIFFERENT; an
            // axis offset of 1e-7 gives 1e-4, below 1e-3, which is SAME.
            return axes < 1e-3 ? "SAME" : "DIFFERENT (max origin/axis deviation " + F(axes) + "; axis deviations scaled x1000) " + Cs(a) + " vs " + Cs(b);
        }

        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static void RestorePlane(TeklaModelService modelService, ProbeState state, List<string> lines)
        {
            // Nothing to do when the plane was never saved or has already been restored.
            if (state.OriginalPlane == null)
            {
                return;
            }

            try
            {
                modelService.Execute(
                    "probe-ga-drawing.restore",
                    model =>
                    {
                        bool restored = model.GetWorkPlaneHandler().SetCurrentTransformationPlane(state.OriginalPlane);
                        lines.Add($"   user's work plane restored: {restored}");
                        return 0;
                    });
                // Cleared only after the callback returned without throwing, so a failed restore
                // leaves it set and the outer finally tries again.
                state.OriginalPlane = null;
            }
            catch (Exception exception)
            {
                // The failure is reported, not rethrown, so the drawing cleanup that follows still
                // runs.
                lines.Add($"   RESTORING THE USER'S WORK PLANE FAILED ({exception.Message}): set it back in Tekla.");
            }
        }

        private static void Cleanup(DrawingHandler handler, ProbeState state, List<string> lines)
        {
            Drawing drawing = state.Drawing;
            lines.Add(string.Empty);
            lines.Add("5. PlaceViews, close with save, delete:");
            // PlaceViews and the close apply only to an open drawing; the delete is attempted in
            // either case.
            if (state.Open)
            {
                try
                {
                    lines.Add($"   PlaceViews() = {drawing.PlaceViews()}");
                    foreach (ViewBase view in DrawingViews.GetViews(drawing, out _))
                    {
                        lines.Add(
                            $"   {DrawingViews.Describe(view)}: Origin=({Try(() => P(view.Origin))}) frame={Try(() => Box(view.GetAxisAlignedBoundingBox()))} scale={Try(() => DrawingViews.TryGetScale(view)?.ToString("0.###", CultureInfo.InvariantCulture) ?? "n/a")}");
                    }
                }
                catch (Exception exception)
                {
                    lines.Add("   PlaceViews/read THREW " + exception.GetType().Name + ": " + exception.Message);
                }

                try
                {
                    bool closed = handler.CloseActiveDrawing(true);
                    // Open stays true when the close returns false.
                    state.Open = !closed;
                    lines.Add($"   CloseActiveDrawing(save) = {closed}");
                }
                catch (Exception exception)
                {
                    lines.Add("   CloseActiveDrawing THREW " + exception.GetType().Name + ": " + exception.Message);
                }
            }

            // Each stage has its own try, so a throwing PlaceViews or close does not stop the
            // delete.
            try
            {
                lines.Add($"   Delete() = {((DatabaseObject)drawing).Delete()}");
            }
            catch (Exception exception)
            {
                lines.Add("   Delete THREW " + exception.GetType().Name + ": " + exception.Message +
                          ". Delete the drawing '" + Try(() => drawing.Mark) + "' by hand.");
            }
        }

        /// <summary>
        /// Turns any exception from the read into report text, so one failed property cannot end
        /// the report.
        /// </summary>
        private static string Try(Func<string> read)
        {
            try
            {
                return read();
            }
            catch (Exception exception)
            {
                return "<threw " + exception.GetType().Name + ": " + exception.Message + ">";
            }
        }

        /// <summary>
        /// Invariant culture, at most three decimals, no trailing zeros: 1.5 gives "1.5", 2.0 gives
        /// "2" and 0.12345 gives "0.123".
        /// </summary>
        private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static string P(Point p) => F(p.X) + ", " + F(p.Y) + ", " + F(p.Z);

        private static string Cs(CoordinateSystem cs) =>
            $"origin=({P(cs.Origin)}) x=({F(cs.AxisX.X)}, {F(cs.AxisX.Y)}, {F(cs.AxisX.Z)}) y=({F(cs.AxisY.X)}, {F(cs.AxisY.Y)}, {F(cs.AxisY.Z)})";

        private static string Box(RectangleBoundingBox box) =>
            "(" + F(box.MinPoint.X) + ", " + F(box.MinPoint.Y) + ") .. (" + F(box.MaxPoint.X) + ", " + F(box.MaxPoint.Y) + ")";

        /// <summary>
        /// Mutable state shared by RunCore's callbacks, RestorePlane and Cleanup. Fields stay null,
        /// zero or false until their step succeeds.
        /// </summary>
        private sealed class ProbeState
        {
            public TransformationPlane OriginalPlane;
            public CoordinateSystem Front;
            public int PartId;
            public Drawing Drawing;
            public bool Open;
            public View First;
            public View Second;
        }
    }
}
