using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Frames the sketch of a connection test on what the plug-in built.
    /// </summary>
    public static class ConnectionTestPicture
    {
        /// <summary>What is shown either side of what was built, in millimetres.</summary>
        public const double Margin = 400.0;

        /// <summary>The scene cut to <paramref name="margin"/> either side of what the plug-in built, and the note that frames it.</summary>
        /// <remarks>
        /// <c>null</c> for the note means nothing was built, so the scene is
        /// returned unchanged rather than framed on nothing.
        /// </remarks>
        public static (SketchScene Scene, string Note) Frame(
            SketchScene scene,
            IReadOnlyCollection<string> builtGuids,
            double margin = Margin)
        {
            // Guids are matched ignoring case.
            var built = new HashSet<string>(builtGuids, StringComparer.OrdinalIgnoreCase);
            // Starts inverted so the first included point sets both bounds.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            var any = false;

            void Include(PointDto p)
            {
                var v = new[] { p.X, p.Y, p.Z };
                for (var k = 0; k < 3; k++)
                {
                    min[k] = Math.Min(min[k], v[k]);
                    max[k] = Math.Max(max[k], v[k]);
                }
                any = true;
            }

            // Only the outer loops of faces count; bolts count by their position alone.
            foreach (var p in scene.Parts.Where(p => p.Guid != null && built.Contains(p.Guid)))
                foreach (var f in p.Faces)
                    foreach (var v in f.Outer) Include(v);
            foreach (var b in scene.Bolts.Where(b => b.Guid != null && built.Contains(b.Guid)))
                Include(b.Position);

            // Nothing built leaves the scene whole rather than framing an inverted box.
            if (!any) return (scene, null);

            for (var k = 0; k < 3; k++) { min[k] -= margin; max[k] += margin; }
            var framed = LearnPictureClip.ToBox(scene, min, max);
            // The size includes the margin: a 200 mm part with a 400 mm margin reads 1000.
            var size = string.Join(" x ", Enumerable.Range(0, 3).Select(k => (max[k] - min[k]).ToString("0", CultureInfo.InvariantCulture)));
            var text = "Framed on the joint: what the plug-in built plus " + margin.ToString("0", CultureInfo.InvariantCulture) +
                " mm each way (" + size + " mm); the test members are cut at the frame, open at the cut.";
            framed.Notes.Add(text);
            return (framed, text);
        }
    }
}
