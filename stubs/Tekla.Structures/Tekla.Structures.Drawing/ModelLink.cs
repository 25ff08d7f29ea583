// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: how the drawings read the model they show, and the settings files they load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    internal static class ModelLink
    {
        private static Tekla.Structures.Model.ModelObject Find(Identifier id)
        {
            if (id == null) return null;
            try { return new Tekla.Structures.Model.Model().SelectModelObject(id); }
            catch (Exception) { return null; }
        }

        /// <summary>The drawing object that shows a model object in a view: a bolt for a bolt group, a grid for a grid, else a part.</summary>
        internal static ModelObject CreateDrawingObject(View view, Identifier id)
        {
            if (id == null) return null;
            var found = Find(id);
            var modelId = found?.Identifier ?? id;
            if (found is Tekla.Structures.Model.BoltGroup) return new Bolt(view, modelId);
            if (found is Tekla.Structures.Model.Grid) return new Grid(view, modelId);
            return new Part(view, modelId);
        }

        /// <summary>The bolt groups that bolt the given parts, each once.</summary>
        internal static List<Identifier> BoltsOf(IEnumerable<Identifier> parts)
        {
            var bolts = new List<Identifier>();
            foreach (var part in parts.Select(Find).OfType<Tekla.Structures.Model.Part>())
            {
                try
                {
                    var found = part.GetBolts();
                    while (found.MoveNext())
                        if (found.Current is Tekla.Structures.Model.BoltGroup bolt && !bolts.Any(b => b.ID == bolt.Identifier.ID)) bolts.Add(bolt.Identifier);
                }
                catch (Exception) { }
            }
            return bolts;
        }

        /// <summary>The coordinate system of a part, or of the main part of an assembly (or cast unit); null when there is none.</summary>
        internal static CoordinateSystem Frame(Identifier id)
        {
            var found = Find(id);
            try { return ((found as Tekla.Structures.Model.Assembly)?.GetMainPart() as Tekla.Structures.Model.Part ?? found as Tekla.Structures.Model.Part)?.GetCoordinateSystem(); }
            catch (Exception) { return null; }
        }

        /// <summary>The model objects an assembly (or cast unit) drawing shows: the parts of the assembly, or the object itself.</summary>
        internal static IEnumerable<Identifier> AssemblyMembers(Identifier assembly)
        {
            var found = Find(assembly);
            if (found == null) return new[] { assembly };
            var members = new List<Identifier>();
            try
            {
                var children = found.GetChildren();
                while (children != null && children.MoveNext())
                    if (children.Current is Tekla.Structures.Model.Part part) members.Add(part.Identifier);
            }
            catch (Exception) { }
            return members.Count > 0 ? members : new List<Identifier> { found.Identifier };
        }

        /// <summary>The model points of an object in global coordinates: the corners of a part's solid box, a beam's ends, else its own origin.</summary>
        internal static IEnumerable<Point> Points(Identifier id)
        {
            var found = Find(id);
            try
            {
                var solid = (found as Tekla.Structures.Model.Part)?.GetSolid();
                if (solid != null && solid.IsValid())
                {
                    Point min = solid.MinimumPoint, max = solid.MaximumPoint;
                    return from x in new[] { min.X, max.X } from y in new[] { min.Y, max.Y } from z in new[] { min.Z, max.Z } select new Point(x, y, z);
                }
            }
            catch (Exception) { }
            if (found is Tekla.Structures.Model.Beam beam) return new[] { beam.StartPoint, beam.EndPoint };
            try
            {
                var origin = found?.GetCoordinateSystem()?.Origin;
                return origin == null ? Enumerable.Empty<Point>() : new[] { origin };
            }
            catch (Exception) { return Enumerable.Empty<Point>(); }
        }

        /// <summary>A report property of a model object as text, empty when it has none.</summary>
        internal static string ReportProperty(Identifier id, string name)
        {
            var found = Find(id);
            if (found == null || string.IsNullOrEmpty(name)) return string.Empty;
            string text = string.Empty;
            if (found.GetReportProperty(name, ref text)) return text;
            double number = 0;
            if (found.GetReportProperty(name, ref number)) return number.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            int whole = 0;
            return found.GetReportProperty(name, ref whole) ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>Whether the box around the points meets the box, both in the same coordinates.</summary>
        internal static bool Reaches(List<Point> points, AABB box) => points.Count > 0
            && points.Min(p => p.X) <= box.MaxPoint.X && points.Max(p => p.X) >= box.MinPoint.X && points.Min(p => p.Y) <= box.MaxPoint.Y
            && points.Max(p => p.Y) >= box.MinPoint.Y && points.Min(p => p.Z) <= box.MaxPoint.Z && points.Max(p => p.Z) >= box.MinPoint.Z;

        /// <summary>The parts and bolt groups of the model whose box meets a box given in a coordinate system.</summary>
        internal static List<Identifier> ObjectsIn(CoordinateSystem system, AABB box)
        {
            var found = new List<Identifier>();
            var toLocal = MatrixFactory.ToCoordinateSystem(system);
            try
            {
                var all = new Tekla.Structures.Model.Model().GetModelObjectSelector().GetAllObjects();
                while (all.MoveNext())
                {
                    var obj = all.Current;
                    if ((obj is Tekla.Structures.Model.Part || obj is Tekla.Structures.Model.BoltGroup) && Reaches(Points(obj.Identifier).Select(g => toLocal.Transform(new Point(g))).ToList(), box))
                        found.Add(obj.Identifier);
                }
            }
            catch (Exception) { }
            return found;
        }

        /// <summary>Whether the model object still exists, and when it was last changed.</summary>
        internal static (bool Exists, DateTime? Modified) State(Identifier id)
        {
            var found = Find(id);
            return (found != null, found?.ModificationTime);
        }

        /// <summary>The folder of the open model, or null.</summary>
        internal static string ModelPath()
        {
            try
            {
                var path = new Tekla.Structures.Model.Model().GetInfo()?.ModelPath;
                return string.IsNullOrEmpty(path) ? null : path;
            }
            catch (Exception) { return null; }
        }
    }

    internal static class DrawingSettings
    {
        /// <summary>
        /// Whether a settings file of that name can be loaded: "standard" always can, any other
        /// name when a file of that name lies in the attributes folder of the open model.
        /// </summary>
        internal static bool Exists(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (string.Equals(name, "standard", StringComparison.OrdinalIgnoreCase)) return true;
            var folder = ModelLink.ModelPath();
            if (folder == null) return false;
            var attributes = Path.Combine(folder, "attributes");
            return Directory.Exists(attributes) && Directory.EnumerateFiles(attributes, name + ".*").Any();
        }
    }
}
