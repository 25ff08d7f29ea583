using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch
{
    /// <summary>
    /// Frames the picture of a connection the model made on the joint.
    ///
    /// A clip of the whole scene can be thousands of millimetres across, of which
    /// the joint is a small fraction. The frame is the joint: the geometry the call
    /// made, wide enough to leave a clean margin, and cut off at its faces so the
    /// members read as open sections.
    /// </summary>
    public static class WritePictureFrame
    {
        /// <summary>Clearance each side of the made geometry.</summary>
        public const double Margin = 1000;

        /// <summary>
        /// The tools whose result is a joint, so the joint is the frame. Anything
        /// else keeps its own framing.
        /// </summary>
        public static readonly IReadOnlyCollection<string> JointTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "obdedor_apply_connection", "obdedor_build_end_plate_connection", "obdedor_build_beam_to_beam_connection",
            "obdedor_build_fin_plate_connection", "obdedor_build_plate_connection", "obdedor_build_splice_connection",
            "obdedor_build_gusset_connection", "obdedor_build_base_plate_connection", "obdedor_build_cap_plate_connection",
        };

        /// <summary>
        /// Tool names are compared case-sensitively.
        /// </summary>
        public static bool FramesJoint(string tool) => JointTools.Contains(tool);

        /// <summary>
        /// The lowest and highest corners of everything the call made: the parts it
        /// added or flagged, the bolts it groups, and the welds it made.
        /// </summary>
        public static (double[] min, double[] max)? BoxOf(SketchScene scene, IEnumerable<string> created)
        {
            // Starting from the extreme values means any single point replaces them.
            var min = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new[] { double.MinValue, double.MinValue, double.MinValue };
            bool any = false;
            void Add(PointDto p)
            {
                var v = new[] { p.X, p.Y, p.Z };
                for (int i = 0; i < 3; i++) { min[i] = Math.Min(min[i], v[i]); max[i] = Math.Max(max[i], v[i]); }
                any = true;
            }

            // Ids are matched ignoring case, unlike tool names.
            var made = new HashSet<string>(created, StringComparer.OrdinalIgnoreCase);
            // An empty or null id or guid never matches, so an unnamed object is not taken for one
            // the call made.
            bool ours(string id, string guid) =>
                (id is { Length: > 0 } && made.Contains(id)) ||
                (guid is { Length: > 0 } && made.Contains(guid));

            // Highlighted parts count too, even ones the call did not create.
            foreach (var p in scene.Parts.Where(p => p.Highlight || ours(p.Id, p.Guid)))
                foreach (var f in p.Faces)
                    foreach (var c in f.Outer) Add(c);

            foreach (var b in scene.Bolts.Where(b => ours(b.GroupId, b.Guid)))
                Add(b.Position);

            foreach (var w in scene.Welds.Where(w => ours(w.Id, w.Guid)))
                foreach (var p in w.Points) Add(p);

            // Null when nothing matched, so the caller keeps its own framing.
            return any ? (min, max) : null;
        }

        /// <summary>
        /// The scene clipped to a box around what the call made, padded by a clean
        /// margin, with a note saying how big the frame was and what it cut.
        ///
        /// Returns the scene unchanged when there is nothing to frame or it is
        /// already inside the box, so the emitted picture carries no clip note.
        /// </summary>
        public static (SketchScene Scene, string Note) Frame(
            SketchScene scene, IReadOnlyCollection<string> created, double margin = Margin)
        {
            var box = BoxOf(scene, created);
            if (box == null) return (scene, null);

            var min = new double[3];
            var max = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // The margin is added on all six sides, so each axis grows by twice the margin: a
                // box 400 wide becomes 2400.
                min[i] = box.Value.min[i] - margin;
                max[i] = box.Value.max[i] + margin;
            }
            // If nothing sticks out of the padded box, clipping would change nothing, so no clip
            // note is added.
            if (AllInside(scene, min, max)) return (scene, null);

            var clipped = LearnPictureClip.ToBox(scene, min, max);

            // The clipped parts take their highlight, label priority and section
            // loops from the original parts of the same id.
            var byId = new Dictionary<string, SketchPart>(StringComparer.Ordinal);
            foreach (var p in scene.Parts)
            {
                // Where ids repeat, the first part with that id is the one copied from.
                if (!byId.ContainsKey(p.Id)) byId[p.Id] = p;
            }
            foreach (var p in clipped.Parts)
            {
                // The clip does not carry these display fields over, so they are taken from the
                // source part of the same id.
                if (byId.TryGetValue(p.Id, out var original))
                {
                    p.Highlight = original.Highlight;
                    p.LabelPriority = original.LabelPriority;
                    p.SectionLoops = original.SectionLoops;
                }
            }

            // The frame size is shown in whole millimetres using the invariant culture, so the
            // note does not change with locale.
            string size = string.Join(" x ", Enumerable.Range(0, 3)
                .Select(i => (max[i] - min[i]).ToString("0", CultureInfo.InvariantCulture)));
            string note = "Framed on the joint: what was made plus "
                + margin.ToString("0", CultureInfo.InvariantCulture) + " mm each way ("
                + size + " mm); the members are cut at the frame, open at the cut.";
            clipped.Notes.Add(note);
            return (clipped, note);
        }

        static bool AllInside(SketchScene scene, double[] min, double[] max)
        {
            bool inside(PointDto p) =>
                p.X >= min[0] && p.X <= max[0] && p.Y >= min[1] && p.Y <= max[1] && p.Z >= min[2] && p.Z <= max[2];

            // Only outer loops are checked; any hole loop lies inside its face's outer loop.
            if (!scene.Parts.All(p => p.Faces.All(f => f.Outer.All(inside)))) return false;
            if (!scene.Bolts.All(b => inside(b.Position))) return false;
            if (!scene.Welds.All(w => w.Points.All(inside))) return false;
            return true;
        }
    }
}
