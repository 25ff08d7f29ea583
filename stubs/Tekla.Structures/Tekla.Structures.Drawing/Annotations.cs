// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: marks, texts and their content, placing and fonts. A label's box is measured
// from its text: each character is 0.7 of the font height wide, each line one height tall.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public enum FrameTypes { None, Rectangular, Line, Round, Circle, Diamond, Hexagon, Triangle, Sharpened }

    public class Frame
    {
        public Frame(FrameTypes type, DrawingColors color) { Type = type; Color = color; }
        public FrameTypes Type { get; set; }
        public DrawingColors Color { get; set; }
    }

    public class FontAttributes
    {
        public FontAttributes() { }
        public FontAttributes(DrawingColors color, double height, string name, bool italic, bool bold)
        {
            Color = color; Height = height; Name = name; Italic = italic; Bold = bold;
        }
        public string Name { get; set; } = "Arial";
        public double Height { get; set; } = 2.5;
        public DrawingColors Color { get; set; } = DrawingColors.Black;
        public bool Italic { get; set; }
        public bool Bold { get; set; }
    }

    /// <summary>Where a label sits: at its point, or at the end of a leader line from a point.</summary>
    public abstract class PlacingBase { }
    public class PointPlacing : PlacingBase { }
    public class LeaderLinePlacing : PlacingBase
    {
        public LeaderLinePlacing(Point startPoint) { StartPoint = startPoint; }
        public Point StartPoint { get; set; }
    }

    public class PlacingAttributes
    {
        public bool IsFixed { get; set; }
    }

    /// <summary>Settings that load from a named settings file; the stand-in knows its standard settings and the files of the model's attributes folder.</summary>
    public abstract class LoadableAttributes
    {
        /// <summary>
        /// The file's values are never read: this only reports whether the named settings exist and
        /// leaves every property at its default. Tekla loads the file's settings into the object.
        /// </summary>
        public bool LoadAttributes(string attributesFile) => DrawingSettings.Exists(attributesFile);
    }

    // ---- mark content ------------------------------------------------------------------------

    public abstract class ElementBase
    {
        internal virtual string Render(ModelObject labelled) => string.Empty;
    }

    public class ContainerElement : ElementBase, IEnumerable
    {
        private readonly List<ElementBase> elements = new List<ElementBase>();
        public void Add(ElementBase element) { if (element != null) elements.Add(element); }
        public void Clear() => elements.Clear();
        public int Count => elements.Count;
        public IEnumerator GetEnumerator() => elements.GetEnumerator();
        internal override string Render(ModelObject labelled) => string.Concat(elements.Select(e => e.Render(labelled)));
    }

    public class TextElement : ElementBase
    {
        public TextElement(string value) : this(value, new FontAttributes()) { }
        public TextElement(string value, FontAttributes font) { Value = value; Font = font; }
        public string Value { get; set; }
        public FontAttributes Font { get; set; }
        internal override string Render(ModelObject labelled) => Value ?? string.Empty;
    }

    public class NewLineElement : ElementBase
    {
        internal override string Render(ModelObject labelled) => "\n";
    }

    public class SpaceElement : ElementBase
    {
        internal override string Render(ModelObject labelled) => " ";
    }

    public class PropertyElement : ElementBase
    {
        /// <summary>A property a mark shows, named as the model's report property.</summary>
        public class PropertyElementType
        {
            internal PropertyElementType(string kind, string name) { Kind = kind; Name = name; }
            internal string Kind { get; }
            internal string Name { get; }
            public override string ToString() => Kind + "." + Name;

            public static class PartMarkPropertyElementTypes
            {
                private static PropertyElementType P(string name) => new PropertyElementType("PartMark", name);
                public static PropertyElementType AssemblyPosition() => P("ASSEMBLY_POS");
                public static PropertyElementType Camber() => P("CAMBER");
                public static PropertyElementType CenterToCenterDistance() => P("CENTER_TO_CENTER");
                public static PropertyElementType Class() => P("CLASS");
                public static PropertyElementType FaceDirection() => P("FACE_DIRECTION");
                public static PropertyElementType Finish() => P("FINISH");
                public static PropertyElementType FittingsNsFs() => P("FITTINGS");
                public static PropertyElementType GageOfOutstandingLeg() => P("GAGE");
                public static PropertyElementType Length() => P("LENGTH");
                public static PropertyElementType Material() => P("MATERIAL");
                public static PropertyElementType Name() => P("NAME");
                public static PropertyElementType PartPosition() => P("PART_POS");
                public static PropertyElementType Profile() => P("PROFILE");
                public static PropertyElementType RotationAngle() => P("ROTATION_ANGLE");
                public static PropertyElementType Size() => P("SIZE");
            }
        }

        public PropertyElement(PropertyElementType type) { PropertyType = type; Font = new FontAttributes(); }

        public PropertyElementType PropertyType { get; }
        public string Name => PropertyType?.Name;
        /// <summary>The value last shown for the labelled object.</summary>
        public string Value { get; private set; }
        public FontAttributes Font { get; set; }

        internal override string Render(ModelObject labelled)
        {
            Value = labelled?.ModelIdentifier == null ? string.Empty : ModelLink.ReportProperty(labelled.ModelIdentifier, Name);
            return Value;
        }
    }

    // ---- marks -------------------------------------------------------------------------------

    public abstract class MarkBase : DrawingObject, IAxisAlignedBoundingBox, IObjectAlignedBoundingBox, IHideable
    {
        protected MarkBase() { }
        internal MarkBase(ViewBase view) : base(view) { }

        public Point InsertionPoint { get; set; } = new Point();
        public PlacingBase Placing { get; set; } = new PointPlacing();

        internal virtual string Label() => string.Empty;
        internal virtual double FontHeight => 2.5;

        internal override IEnumerable<Point> Outline()
        {
            var lines = Label().Split('\n');
            double scale = OwnerView?.PaperScale ?? 1.0;
            // The box is estimated from the text, not from drawn glyphs as in Tekla: 0.7 font
            // height per character of the longest line, one height per line. For example, "B12" at
            // height 2.5 and paper scale 1 gives a box 5.25 wide and 2.5 tall.
            double width = Math.Max(1, lines.Max(l => l.Length)) * FontHeight * 0.7 * scale;
            double height = lines.Length * FontHeight * scale;
            var at = InsertionPoint ?? new Point();
            return new[] { new Point(at.X, at.Y, 0), new Point(at.X + width, at.Y + height, 0) };
        }

        internal override void Translate(Vector vector) =>
            InsertionPoint = new Point(InsertionPoint.X + vector.X, InsertionPoint.Y + vector.Y, InsertionPoint.Z);
    }

    public class Mark : MarkBase
    {
        public class MarkAttributes : LoadableAttributes
        {
            public MarkAttributes() { }
            public MarkAttributes(string attributesFile) { LoadAttributes(attributesFile); }
            public ContainerElement Content { get; set; } = DefaultContent();
            public PlacingAttributes PlacingAttributes { get; set; } = new PlacingAttributes();
            public Frame Frame { get; set; } = new Frame(FrameTypes.None, DrawingColors.Black);

            private static ContainerElement DefaultContent()
            {
                var content = new ContainerElement();
                content.Add(new PropertyElement(PropertyElement.PropertyElementType.PartMarkPropertyElementTypes.AssemblyPosition()));
                return content;
            }
        }

        private readonly ModelObject labelled;

        public Mark(ModelObject modelObject) : base(modelObject?.OwnerView)
        {
            labelled = modelObject;
            var outline = modelObject?.Outline().ToList();
            if (outline != null && outline.Count > 0) InsertionPoint = RectangleBoundingBox.Around(outline).UpperRight;
        }

        public MarkAttributes Attributes { get; set; } = new MarkAttributes();
        /// <summary>
        /// This is always false in this stub, whatever the mark labels. In Tekla it tells whether
        /// the mark is an associative note.
        /// </summary>
        public bool IsAssociativeNote => false;

        internal override string Label() => Attributes?.Content?.Render(labelled) ?? string.Empty;
        internal override double FontHeight => Attributes?.Content?.OfType<TextElement>().Select(t => t.Font.Height).DefaultIfEmpty(2.5).Max() ?? 2.5;

        internal override void OnInserted() => Relate(this, labelled);
    }

    public class WeldMark : MarkBase
    {
        internal WeldMark(ViewBase view, Identifier weld) : base(view) { ModelIdentifier = weld; }
        public Identifier ModelIdentifier { get; }
    }

    public abstract class SectionMarkBase : MarkBase
    {
        public class SectionMarkAttributes : LoadableAttributes
        {
            public string MarkName { get; set; } = "A";
        }

        internal SectionMarkBase(ViewBase view, Point left, Point right, SectionMarkAttributes attributes) : base(view)
        {
            LeftPoint = left; RightPoint = right;
            Attributes = attributes ?? new SectionMarkAttributes();
            InsertionPoint = left != null ? new Point(left) : new Point();
        }

        public Point LeftPoint { get; set; }
        public Point RightPoint { get; set; }
        public SectionMarkAttributes Attributes { get; set; }
        internal override string Label() => Attributes?.MarkName ?? string.Empty;

        internal override IEnumerable<Point> Outline() => new[] { LeftPoint, RightPoint }.Where(p => p != null).Concat(base.Outline());
    }

    public class SectionMark : SectionMarkBase
    {
        public SectionMark(ViewBase view, Point leftPoint, Point rightPoint, SectionMarkAttributes attributes)
            : base(view, leftPoint, rightPoint, attributes) { }
    }

    public class DetailMark : MarkBase
    {
        public class DetailMarkAttributes : LoadableAttributes
        {
            public string MarkName { get; set; } = "A";
        }

        public DetailMark(ViewBase view, Point centerPoint, Point boundaryPoint, Point labelPoint, DetailMarkAttributes attributes) : base(view)
        {
            CenterPoint = centerPoint; BoundaryPoint = boundaryPoint;
            InsertionPoint = labelPoint != null ? new Point(labelPoint) : new Point();
            Attributes = attributes ?? new DetailMarkAttributes();
        }

        public Point CenterPoint { get; set; }
        public Point BoundaryPoint { get; set; }
        public DetailMarkAttributes Attributes { get; set; }
        internal override string Label() => Attributes?.MarkName ?? string.Empty;
    }

    public class LevelMark : MarkBase
    {
        public enum LevelMarkType
        {
            OrthogonalLeaderLine, InclinedLeaderLine, ArrowWithoutLeaderLine, NoArrowNoLeaderLine, RH_OrthogonalLeaderLine,
        }

        public class LevelMarkAttributes : LoadableAttributes
        {
            public LevelMarkAttributes() { }
            public LevelMarkAttributes(string attributesFile) { LoadAttributes(attributesFile); }
            public FontAttributes Font { get; set; } = new FontAttributes();
            public string Prefix { get; set; } = string.Empty;
            public string Postfix { get; set; } = string.Empty;
        }

        public LevelMark(ViewBase view, Point insertionPoint, Point basePoint) : this(view, insertionPoint, basePoint, new PointPlacing(), null, new LevelMarkAttributes()) { }

        public LevelMark(ViewBase view, Point insertionPoint, Point basePoint, PlacingBase placing, ModelObject modelObject, LevelMarkAttributes attributes)
            : base(view)
        {
            InsertionPoint = insertionPoint != null ? new Point(insertionPoint) : new Point();
            BasePoint = basePoint != null ? new Point(basePoint) : new Point();
            Placing = placing ?? new PointPlacing();
            ModelObjectIdentifier = modelObject?.ModelIdentifier;
            related = modelObject;
            Attributes = attributes ?? new LevelMarkAttributes();
        }

        private readonly ModelObject related;

        public Point BasePoint { get; set; }
        public LevelMarkType SubType { get; set; } = LevelMarkType.OrthogonalLeaderLine;
        public Identifier ModelObjectIdentifier { get; }
        public LevelMarkAttributes Attributes { get; set; }
        internal override double FontHeight => Attributes?.Font?.Height ?? 2.5;

        /// <summary>The level shown: the base point's height in the model.</summary>
        internal override string Label()
        {
            var view = OwnerView as View;
            var global = view == null || BasePoint == null ? BasePoint : MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem).Transform(new Point(BasePoint));
            double level = global?.Z ?? 0;
            return Attributes?.Prefix + (level >= 0 ? "+" : string.Empty) + (level / 1000.0).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + Attributes?.Postfix;
        }

        internal override void OnInserted() => Relate(this, related);
    }

    // ---- text --------------------------------------------------------------------------------

    public class Text : DrawingObject, IAxisAlignedBoundingBox, IObjectAlignedBoundingBox, IHideable
    {
        public class TextAttributes : LoadableAttributes
        {
            public TextAttributes() { }
            public TextAttributes(string attributesFile) { LoadAttributes(attributesFile); }
            public FontAttributes Font { get; set; } = new FontAttributes();
            public Frame Frame { get; set; } = new Frame(FrameTypes.None, DrawingColors.Black);
            public double Angle { get; set; }
            public PlacingAttributes PlacingAttributes { get; set; } = new PlacingAttributes();
        }

        public Text(ViewBase view, Point insertionPoint, string textString) : this(view, insertionPoint, textString, new PointPlacing(), new TextAttributes()) { }
        public Text(ViewBase view, Point insertionPoint, string textString, PlacingBase placing) : this(view, insertionPoint, textString, placing, new TextAttributes()) { }
        public Text(ViewBase view, Point insertionPoint, string textString, TextAttributes attributes) : this(view, insertionPoint, textString, new PointPlacing(), attributes) { }

        public Text(ViewBase view, Point insertionPoint, string textString, PlacingBase placing, TextAttributes attributes) : base(view)
        {
            InsertionPoint = insertionPoint != null ? new Point(insertionPoint) : new Point();
            TextString = textString ?? string.Empty;
            Placing = placing ?? new PointPlacing();
            Attributes = attributes ?? new TextAttributes();
        }

        public Point InsertionPoint { get; set; }
        public string TextString { get; set; }
        public PlacingBase Placing { get; set; }
        public TextAttributes Attributes { get; set; }

        internal override IEnumerable<Point> Outline()
        {
            var lines = (TextString ?? string.Empty).Split('\n');
            double scale = OwnerView?.PaperScale ?? 1.0;
            double height = Attributes?.Font?.Height ?? 2.5;
            double width = Math.Max(1, lines.Max(l => l.Length)) * height * 0.7 * scale;
            double tall = lines.Length * height * scale;
            return new[] { new Point(InsertionPoint.X - width / 2, InsertionPoint.Y, 0), new Point(InsertionPoint.X + width / 2, InsertionPoint.Y + tall, 0) };
        }

        internal override void Translate(Vector vector) =>
            InsertionPoint = new Point(InsertionPoint.X + vector.X, InsertionPoint.Y + vector.Y, InsertionPoint.Z);
    }
}
