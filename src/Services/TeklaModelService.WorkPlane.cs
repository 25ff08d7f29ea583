/*
 * Turns a command-line argument into a Tekla work plane and applies it to the running model. Run
 * takes the text after the first '=' and maps "global" to a null spec and "rotated" to a preset
 * nine-number spec; anything else is parsed as nine comma-separated numbers. A spec that fits none
 * of these gets a usage line and exit code 2. Set builds the plane inside modelService.Execute,
 * and Run writes the message it returns to standard error.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    public static class WorkPlaneSetter
    {
        public const string Flag = "--set-work-plane";

        public static int Run(TeklaModelService modelService, string argument)
        {
            // With no '=' the spec is empty, which ParseNine rejects, so the usage line is
            // printed.
            var eq = argument.IndexOf('=');
            var spec = eq < 0 ? string.Empty : argument.Substring(eq + 1).Trim();

            // "rotated": origin (1000, 500, 0) with the X axis turned 30 degrees in the XY plane.
            double[]? nine = spec.Equals("global", StringComparison.OrdinalIgnoreCase) ? null
                : spec.Equals("rotated", StringComparison.OrdinalIgnoreCase) ? new double[] { 1000, 500, 0, 0.8660254, 0.5, 0, -0.5, 0.8660254, 0 }
                : ParseNine(spec);
            // A null array means the default plane only when the spec really was global; otherwise
            // it marks a parse failure.
            if (nine == null && !spec.Equals("global", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Usage: MibeTia.exe --set-work-plane=global|rotated|ox,oy,oz,xx,xy,xz,yx,yy,yz  (sets Tekla's work plane and leaves it set)");
                return 2;
            }
            // Exit code 0 follows whenever Set returns, including with its refusal message; only
            // an exception gives 1.
            try { Console.Error.WriteLine(Set(modelService, nine)); return 0; }
            catch (Exception e) { Console.Error.WriteLine("Setting the work plane failed: " + e.Message); return 1; }
        }

        private static double[]? ParseNine(string value)
        {
            var parts = value.Split(',');
            // Exactly nine values are needed: the origin, then the X axis, then the Y axis, so
            // "1,2,3" returns null.
            if (parts.Length != 9) return null;
            var result = new double[9];
            for (var i = 0; i < 9; i++)
            {
                // One unparseable value rejects the whole spec, and invariant culture keeps '.' as
                // the decimal point on any locale.
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result[i])) return null;
            }
            return result;
        }

        /// <summary>
        /// Sets the work plane of the running Tekla session and <b>leaves it set</b>;
        /// put it back by running <c>global</c>, which sets a default TransformationPlane.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Set(TeklaModelService modelService, double[]? n) =>
            modelService.Execute("set-work-plane", model =>
            {
                var plane = n == null
                    ? new TransformationPlane()
                    : new TransformationPlane(new Point(n[0], n[1], n[2]), new Vector(n[3], n[4], n[5]), new Vector(n[6], n[7], n[8]));

                var handler = model.GetWorkPlaneHandler();
                if (!handler.SetCurrentTransformationPlane(plane))
                {
                    return "Tekla refused the work plane (SetCurrentTransformationPlane returned false).";
                }

                // The matrix is read back from the handler, so the message shows the plane Tekla
                // now holds.
                return "Work plane set; to global:\n" + handler.GetCurrentTransformationPlane().TransformationMatrixToGlobal;
            });
    }
}
