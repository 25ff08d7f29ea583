// Stand-in for the ACadSharp library (see Document.cs): the entities the program maps, with the
// members it reads. Angles are in radians, as the callers expect.
using System.Collections.Generic;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>
    /// Entities here carry only a layer and a handle. ACadSharp's entities also carry colour, line
    /// type and line weight.
    /// </summary>
    public abstract class Entity
    {
        public abstract string ObjectName { get; }
        public Layer Layer { get; set; }
        public ulong Handle { get; set; }
    }

    public sealed class Line : Entity
    {
        public override string ObjectName => "LINE";
        public XYZ StartPoint { get; set; }
        public XYZ EndPoint { get; set; }
    }

    public sealed class Point : Entity
    {
        public override string ObjectName => "POINT";
        public XYZ Location { get; set; }
    }

    public class Circle : Entity
    {
        public override string ObjectName => "CIRCLE";
        public XYZ Center { get; set; }
        public double Radius { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
    }

    public sealed class Arc : Circle
    {
        public override string ObjectName => "ARC";
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    public sealed class LwPolyline : Entity
    {
        public override string ObjectName => "LWPOLYLINE";
        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public bool IsClosed { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Elevation { get; set; }

        public sealed class Vertex
        {
            public XY Location { get; set; }
            public double Bulge { get; set; }
        }
    }

    [System.Flags]
    public enum VertexFlags
    {
        Default = 0,
        ExtraVertex = 1,
        CurveFitTangent = 2,
        SplineVertex = 8,
        SplineFrameControlPoint = 16,
        PolylineVertex3D = 32,
        PolygonMesh = 64,
        PolyfaceMeshVertex = 128,
    }

    public sealed class Vertex
    {
        public XYZ Location { get; set; }
        public double Bulge { get; set; }
        public VertexFlags Flags { get; set; }
    }

    /// <summary>The old-style POLYLINE with its VERTEX entities.</summary>
    public abstract class Polyline : Entity
    {
        public override string ObjectName => "POLYLINE";
        public List<Vertex> Vertices { get; } = new List<Vertex>();
        public bool IsClosed { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public double Elevation { get; set; }
    }

    public sealed class Polyline2D : Polyline { }

    public sealed class Polyline3D : Polyline { }

    public sealed class PolyfaceMesh : Polyline { }

    public sealed class PolygonMesh : Polyline { }

    public enum TextHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Aligned = 3,
        Middle = 4,
        Fit = 5,
    }

    public enum TextVerticalAlignment
    {
        Baseline = 0,
        Bottom = 1,
        Middle = 2,
        Top = 3,
    }

    public class TextEntity : Entity
    {
        public override string ObjectName => "TEXT";
        public string Value { get; set; } = string.Empty;
        public double Height { get; set; }
        public double Rotation { get; set; }
        public XYZ InsertPoint { get; set; }
        public XYZ AlignmentPoint { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignment VerticalAlignment { get; set; }
    }

    public sealed class AttributeDefinition : TextEntity
    {
        public override string ObjectName => "ATTDEF";
        public string Tag { get; set; } = string.Empty;
    }

    /// <summary>
    /// In ACadSharp an attribute is a text entity with a position, a height and a layer. In this
    /// stub it holds only its tag and value.
    /// </summary>
    public sealed class AttributeEntity
    {
        public string Tag { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public sealed class MText : Entity
    {
        public override string ObjectName => "MTEXT";
        public string Value { get; set; } = string.Empty;
        public double Height { get; set; }
        public double Rotation { get; set; }
        public XYZ InsertPoint { get; set; }
        /// <summary>The text direction (group 11).</summary>
        public XYZ AlignmentPoint { get; set; }
    }

    public sealed class Insert : Entity
    {
        public override string ObjectName => "INSERT";
        public BlockRecord Block { get; set; }
        public XYZ InsertPoint { get; set; }
        public double XScale { get; set; } = 1;
        public double YScale { get; set; } = 1;
        public double Rotation { get; set; }
        public ushort ColumnCount { get; set; } = 1;
        public ushort RowCount { get; set; } = 1;
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
        public XYZ Normal { get; set; } = XYZ.AxisZ;
        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();
    }

    [System.Flags]
    public enum DimensionType
    {
        Linear = 0,
        Aligned = 1,
        Angular = 2,
        Diameter = 3,
        Radius = 4,
        Angular3Point = 5,
        Ordinate = 6,
        BlockReference = 32,
        OrdinateTypeX = 64,
        TextUserDefinedLocation = 128,
    }

    public abstract class Dimension : Entity
    {
        public override string ObjectName => "DIMENSION";
        public BlockRecord Block { get; set; }
        public DimensionType Flags { get; set; }
        public XYZ DefinitionPoint { get; set; }
        public XYZ TextMiddlePoint { get; set; }
        public string Text { get; set; }
    }

    public class DimensionAligned : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
    }

    public sealed class DimensionLinear : DimensionAligned
    {
        public double Rotation { get; set; }
    }

    public sealed class DimensionAngular2Line : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public XYZ AngleVertex { get; set; }
        public XYZ DimensionArc { get; set; }
    }

    public sealed class DimensionAngular3Pt : Dimension
    {
        public XYZ FirstPoint { get; set; }
        public XYZ SecondPoint { get; set; }
        public XYZ AngleVertex { get; set; }
    }

    public sealed class DimensionRadius : Dimension
    {
        public XYZ AngleVertex { get; set; }
    }

    public sealed class DimensionDiameter : Dimension
    {
        public XYZ AngleVertex { get; set; }
    }

    public sealed class DimensionOrdinate : Dimension
    {
        public XYZ FeatureLocation { get; set; }
        public XYZ LeaderEndpoint { get; set; }
    }
}
