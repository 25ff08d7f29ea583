// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. The geometry of a bent plate: flat legs (contours) joined in a chain by cylindrical bends.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures.Model
{
    public class ConnectiveGeometry
    {
        [Stored] internal List<GeometrySection> Sections = new List<GeometrySection>();

        internal ConnectiveGeometry() { }

        public ConnectiveGeometry(Contour contour)
        {
            Sections.Add(new GeometrySection { Index = 0, GeometryNode = new PolygonNode { Contour = contour } });
        }

        public IEnumerator GetGeometryEnumerator() => Sections.GetEnumerator();

        /// <summary>The sections next to one in the chain.</summary>
        public ArrayList GetNeighborSections(GeometrySection section)
        {
            int at = Sections.FindIndex(s => s.Index == section?.Index);
            var near = new ArrayList();
            if (at > 0) near.Add(Sections[at - 1]);
            if (at >= 0 && at + 1 < Sections.Count) near.Add(Sections[at + 1]);
            return near;
        }

        public bool IsEmpty() => Sections.Count == 0;
    }

    public class GeometrySection
    {
        public int Index { get; set; }
        public GeometryNode GeometryNode { get; set; }
    }

    public abstract class GeometryNode { }

    public class PolygonNode : GeometryNode
    {
        public Contour Contour { get; set; } = new Contour();
        public bool IsAutomatic { get; set; }
    }

    public class CylindricalSurface
    {
        public double Radius { get; set; }
    }

    public class CylindricalSurfaceNode : GeometryNode
    {
        public CylindricalSurface Surface { get; set; } = new CylindricalSurface();
    }

    public class ConicalSurfaceNode : GeometryNode { }

    /// <summary>Adds legs to a bent plate's geometry, each joined to the last by a bend.</summary>
    public class BentPlateGeometrySolver
    {
        /// <summary>The bend radius when none is given.</summary>
        public const double DefaultRadius = 10.0;

        public ConnectiveGeometry AddLeg(ConnectiveGeometry geometry, Contour contour) => AddLeg(geometry, contour, DefaultRadius);

        public ConnectiveGeometry AddLeg(ConnectiveGeometry geometry, Contour contour, double radius)
        {
            var result = new ConnectiveGeometry();
            result.Sections.AddRange(geometry.Sections);
            result.Sections.Add(new GeometrySection { Index = result.Sections.Count, GeometryNode = new CylindricalSurfaceNode { Surface = { Radius = radius } } });
            result.Sections.Add(new GeometrySection { Index = result.Sections.Count, GeometryNode = new PolygonNode { Contour = contour } });
            return result;
        }
    }
}
