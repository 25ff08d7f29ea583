// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the sheet of a drawing and its views. A view's (0,0) lies at its Origin on the
// sheet, and a view point maps to the sheet as Origin + point / Scale.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public abstract class ViewBase : DrawingObject, IAxisAlignedBoundingBox
    {
        protected ViewBase() { }
        internal ViewBase(ViewBase owner) : base(owner) { }

        public Point Origin { get; set; } = new Point();
        public virtual Vector FrameOrigin => new Vector(0, 0, 0);
        public virtual double Width { get; set; }
        public virtual double Height { get; set; }
        public virtual bool IsSheet => false;
        internal virtual double PaperScale => 1.0;

        public DrawingObjectEnumerator GetAllObjects() => new DrawingObjectEnumerator(AllDescendants().ToList());

        public DrawingObjectEnumerator GetAllObjects(Type type) => GetAllObjects(new[] { type });

        public DrawingObjectEnumerator GetAllObjects(Type[] types) =>
            new DrawingObjectEnumerator(AllDescendants().Where(o => types.Any(t => t.IsInstanceOfType(o))).ToList());

        public DrawingObjectEnumerator GetModelObjects() =>
            new DrawingObjectEnumerator(AllDescendants().OfType<ModelObject>().Cast<DrawingObject>().ToList());

        public DrawingObjectEnumerator GetModelObjects(Identifier modelIdentifier) =>
            new DrawingObjectEnumerator(AllDescendants().OfType<ModelObject>()
                .Where(m => modelIdentifier != null && m.ModelIdentifier != null && m.ModelIdentifier.ID == modelIdentifier.ID)
                .Cast<DrawingObject>().ToList());

        internal override IEnumerable<Point> Outline()
        {
            var lowerLeft = new Point(Origin.X + FrameOrigin.X, Origin.Y + FrameOrigin.Y, 0);
            return new[] { lowerLeft, new Point(lowerLeft.X + Width, lowerLeft.Y + Height, 0) };
        }

        internal override void Translate(Vector vector) => Origin = new Point(Origin.X + vector.X, Origin.Y + vector.Y, Origin.Z);
    }

    /// <summary>The sheet of a drawing (or a container of views on it).</summary>
    public class ContainerView : ViewBase
    {
        private Drawing drawing;

        internal ContainerView(Drawing drawing) { this.drawing = drawing; }

        internal void MoveTo(Drawing owner) => drawing = owner;

        internal override Drawing OwnerDrawing => drawing ?? OwnerView?.OwnerDrawing;
        public override bool IsSheet => drawing != null;
        public override double Width
        {
            get => drawing != null ? drawing.Layout.SheetSize.Width : base.Width;
            set { if (drawing != null) drawing.Layout.SheetSize.Width = value; else base.Width = value; }
        }
        public override double Height
        {
            get => drawing != null ? drawing.Layout.SheetSize.Height : base.Height;
            set { if (drawing != null) drawing.Layout.SheetSize.Height = value; else base.Height = value; }
        }

        internal void InsertAsSheet()
        {
            Id = new Identifier(DrawingStore.NextId()) { GUID = Guid.NewGuid() };
            Deleted = false;
        }

        internal void Resize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        internal override bool DoDelete() => false;
    }

    /// <summary>A view of model objects: those listed when it is made (with the bolt groups that bolt them), or those inside its restriction box (given in the view coordinate system).</summary>
    public class View : ViewBase, IObjectAlignedBoundingBox
    {
        public enum ViewTypes
        {
            UnknownViewType, FrontView, TopView, BackView, BottomView, EndView, SectionView, DetailView, _3DView, ModelView,
        }
        public enum ShorteningCutPartType { X_Direction, Y_Direction, BothDirections }
        public enum VerticalLabelPosition { Top, Bottom }
        public enum HorizontalLabelPosition { LeftAlignedByViewFrame, CenteredByViewFrame, RightAlignedByViewFrame }

        /// <summary>How the parts of a view are shortened.</summary>
        public class ShorteningAttributes
        {
            public bool CutParts { get; set; }
            public ShorteningCutPartType CutPartType { get; set; } = ShorteningCutPartType.X_Direction;
            public double MinimumLength { get; set; } = 500;
            public double Offset { get; set; } = 10;
            public bool CutSkewParts { get; set; }

            internal ShorteningAttributes Copy() => (ShorteningAttributes)MemberwiseClone();
        }

        public class TagAttributes
        {
            public ContainerElement TagContent { get; set; } = new ContainerElement();
        }

        public class TagsAttributes
        {
            public TagAttributes TagA1 { get; set; } = new TagAttributes();
        }

        /// <summary>The settings of a view, loaded from a named settings file or set one by one.</summary>
        public class ViewAttributes
        {
            public ViewAttributes() { }
            public ViewAttributes(string attributesFile) { LoadAttributes(attributesFile); }

            public double Scale { get; set; } = 1.0;
            private ShorteningAttributes shortening = new ShorteningAttributes();
            /// <summary>A copy of the shortening settings: a change counts once it is set back.</summary>
            public ShorteningAttributes Shortening { get => shortening.Copy(); set => shortening = value?.Copy() ?? new ShorteningAttributes(); }
            public bool FixedViewPlacing { get; set; }
            public VerticalLabelPosition LabelPositionVertical { get; set; } = VerticalLabelPosition.Bottom;
            public HorizontalLabelPosition LabelPositionHorizontal { get; set; } = HorizontalLabelPosition.CenteredByViewFrame;
            public TagsAttributes TagsAttributes { get; set; } = new TagsAttributes();
            public bool ReflectedView { get; set; }
            public bool UndeformedView { get; set; }
            public double ViewExtensionForNeighbourParts { get; set; }

            internal ViewAttributes Copy() => (ViewAttributes)MemberwiseClone();

            /// <summary>Loads a settings file by name; the stand-in knows only its standard settings.</summary>
            public bool LoadAttributes(string attributesFile) => DrawingSettings.Exists(attributesFile);
        }

        private readonly List<Identifier> shownObjects = new List<Identifier>();
        /// <summary>A section or detail view: the view it is cut from, and what it keeps of that view in its own coordinates (a section
        /// the slab between its depths, a detail the square about its circle).</summary>
        internal View CutFrom;
        private AABB region;

        public View(ContainerView sheet, CoordinateSystem viewCoordinateSystem, CoordinateSystem displayCoordinateSystem, AABB restrictionBox)
            : base(sheet)
        {
            ViewCoordinateSystem = viewCoordinateSystem ?? new CoordinateSystem();
            DisplayCoordinateSystem = displayCoordinateSystem ?? new CoordinateSystem();
            RestrictionBox = restrictionBox;
        }

        public View(ContainerView sheet, CoordinateSystem viewCoordinateSystem, CoordinateSystem displayCoordinateSystem, ArrayList modelObjectIdentifiers)
            : this(sheet, viewCoordinateSystem, displayCoordinateSystem, (AABB)null)
        {
            foreach (var item in modelObjectIdentifiers ?? new ArrayList())
                if (item is Identifier id) shownObjects.Add(id);
        }

        internal View(ViewBase parent, ViewTypes type, ViewAttributes attributes) : base(parent)
        {
            ViewType = type;
            this.attributes = attributes?.Copy() ?? new ViewAttributes();
        }

        public string Name { get; set; } = string.Empty;
        public ViewTypes ViewType { get; internal set; } = ViewTypes.FrontView;
        private ViewAttributes attributes = new ViewAttributes();
        /// <summary>A copy of the view's settings: a change counts once it is set back and the view modified.</summary>
        public ViewAttributes Attributes { get => attributes.Copy(); set => attributes = value?.Copy() ?? new ViewAttributes(); }
        public CoordinateSystem ViewCoordinateSystem { get; internal set; } = new CoordinateSystem();
        public CoordinateSystem DisplayCoordinateSystem { get; internal set; } = new CoordinateSystem();
        private AABB restrictionBox;

        /// <summary>The box given when the view was made, else the box of the model objects it shows; in the view coordinate system.</summary>
        public AABB RestrictionBox
        {
            get
            {
                if (restrictionBox != null) return restrictionBox;
                var toView = MatrixFactory.ToCoordinateSystem(ViewCoordinateSystem);
                var points = shownObjects.SelectMany(ModelLink.Points).Select(Clip).Select(p => toView.Transform(new Point(p))).ToList();
                return points.Count == 0 ? null : new AABB(new Point(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                    new Point(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
            }
            set => restrictionBox = value;
        }
        internal override double PaperScale => attributes.Scale > 0 ? attributes.Scale : 1.0;

        /// <summary>The content of the view in its own coordinates, or a small square when it is empty.</summary>
        private RectangleBoundingBox Content()
        {
            var points = Children.Where(c => c.IsStored && !(c is ViewBase)).SelectMany(c => c.Outline()).ToList();
            if (points.Count == 0 && restrictionBox != null)
            {
                var toGlobal = MatrixFactory.FromCoordinateSystem(ViewCoordinateSystem);
                points.AddRange(new[] { RestrictionBox.MinPoint, RestrictionBox.MaxPoint }.Select(p => ToView(toGlobal.Transform(new Point(p)))));
            }
            if (points.Count == 0) points.AddRange(new[] { new Point(-50, -50, 0), new Point(50, 50, 0) });
            return RectangleBoundingBox.Around(points);
        }

        private const double FrameMargin = 5.0;

        public override Vector FrameOrigin
        {
            get
            {
                var content = Content();
                return new Vector(content.MinPoint.X / PaperScale - FrameMargin, content.MinPoint.Y / PaperScale - FrameMargin, 0);
            }
        }

        public override double Width { get => Content().Width / PaperScale + 2 * FrameMargin; set { } }
        public override double Height { get => Content().Height / PaperScale + 2 * FrameMargin; set { } }

        /// <summary>Whether a model object reaches into what the view keeps: a section's slab, a detail's circle; other views keep all.</summary>
        internal bool Keeps(Identifier id)
        {
            if (region == null) return true;
            var toView = MatrixFactory.ToCoordinateSystem(ViewCoordinateSystem);
            var points = ModelLink.Points(id).Select(p => toView.Transform(new Point(p))).ToList();
            if (ViewType != ViewTypes.DetailView || points.Count == 0) return ModelLink.Reaches(points, region);
            double radius = (region.MaxPoint.X - region.MinPoint.X) / 2, x = region.MinPoint.X + radius, y = region.MinPoint.Y + radius;
            double dx = x - Math.Max(points.Min(p => p.X), Math.Min(x, points.Max(p => p.X)));
            double dy = y - Math.Max(points.Min(p => p.Y), Math.Min(y, points.Max(p => p.Y)));
            return dx * dx + dy * dy <= radius * radius;
        }

        /// <summary>A model point moved into what the view keeps, so that a detail draws what its circle holds, not its parts whole.</summary>
        internal Point Clip(Point global)
        {
            if (region == null) return global;
            var p = MatrixFactory.ToCoordinateSystem(ViewCoordinateSystem).Transform(new Point(global));
            double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(max, v));
            return MatrixFactory.FromCoordinateSystem(ViewCoordinateSystem).Transform(new Point(Clamp(p.X, region.MinPoint.X, region.MaxPoint.X),
                Clamp(p.Y, region.MinPoint.Y, region.MaxPoint.Y), Clamp(p.Z, region.MinPoint.Z, region.MaxPoint.Z)));
        }

        /// <summary>A model point in the view's own coordinates.</summary>
        internal Point ToView(Point global) => MatrixFactory.ToCoordinateSystem(DisplayCoordinateSystem).Transform(new Point(global));

        /// <summary>Turns the content of the view on the sheet about the view's z axis, counterclockwise for positive degrees (its axes turn the other way).</summary>
        public bool RotateViewOnDrawingPlane(double degrees)
        {
            if (!IsStored) return false;
            var turn = MatrixFactory.Rotate(-degrees * Math.PI / 180.0, Vector.Cross(DisplayCoordinateSystem.AxisX, DisplayCoordinateSystem.AxisY));
            var cs = DisplayCoordinateSystem;
            DisplayCoordinateSystem = new CoordinateSystem(cs.Origin, new Vector(turn.Transform(cs.AxisX)), new Vector(turn.Transform(cs.AxisY)));
            DrawingStore.Touch(this);
            return true;
        }

        internal override void OnInserted()
        {
            if (shownObjects.Count == 0 && restrictionBox != null)
                shownObjects.AddRange(ModelLink.ObjectsIn(ViewCoordinateSystem, RestrictionBox));
            else
                shownObjects.AddRange(ModelLink.BoltsOf(shownObjects).Where(b => !shownObjects.Any(s => s.ID == b.ID)).Where(Keeps).ToList());
            foreach (var id in shownObjects)
                ModelLink.CreateDrawingObject(this, id)?.Insert();
            if (attributes.Scale == 1.0 && OwnerView != null && ViewType != ViewTypes.SectionView && ViewType != ViewTypes.DetailView)
                FitScale(OwnerView.Width, OwnerView.Height);
        }

        /// <summary>Draws what the view should show and does not yet: the parts and bolt groups now inside its box, else those it was made
        /// of and the given members, with the bolt groups that bolt them, those a section or detail keeps; model objects that are gone are left out.</summary>
        internal void ShowNew(IEnumerable<Identifier> members)
        {
            var ids = restrictionBox != null ? ModelLink.ObjectsIn(ViewCoordinateSystem, restrictionBox) : shownObjects.Concat(members).ToList();
            if (restrictionBox == null) ids.AddRange(ModelLink.BoltsOf(ids));
            foreach (var id in ids.Where(i => i != null && ModelLink.State(i).Exists && Keeps(i)).GroupBy(i => i.ID).Select(g => g.First()).ToList())
            {
                if (Children.OfType<ModelObject>().Any(m => m.IsStored && m.ModelIdentifier?.ID == id.ID)) continue;
                if (!shownObjects.Any(s => s.ID == id.ID)) shownObjects.Add(id);
                ModelLink.CreateDrawingObject(this, id)?.Insert();
            }
        }

        private static readonly double[] Scales = { 1, 2, 5, 10, 15, 20, 25, 50, 100, 200, 500 };

        /// <summary>Takes the next common scale; false when it has the last one.</summary>
        internal bool ScaleUp()
        {
            double next = Scales.FirstOrDefault(s => s > attributes.Scale);
            if (next == 0) return false;
            attributes.Scale = next;
            return true;
        }

        /// <summary>A view whose settings give no scale takes the first common scale at which it fits 80% of the sheet.</summary>
        internal void FitScale(double sheetWidth, double sheetHeight)
        {
            foreach (double scale in Scales)
            {
                attributes.Scale = scale;
                if (Width <= 0.8 * sheetWidth && Height <= 0.8 * sheetHeight) break;
            }
        }

        /// <summary>A section of the view: seen square to the section line (given in the view's coordinates) with the model's z axis up the
        /// page where it can be (a section of a plan or of an elevation stands upright), else the view's depth axis, showing those model
        /// objects of the view that reach into the slab depthDown behind and depthUp before the line.</summary>
        public static bool CreateSectionView(View view, Point startPoint, Point endPoint, Point insertionPoint, double depthUp, double depthDown,
            ViewAttributes viewAttributes, SectionMarkBase.SectionMarkAttributes markAttributes, out View sectionView, out SectionMark sectionMark)
        {
            sectionMark = null;
            sectionView = null;
            if (view == null || startPoint == null || endPoint == null) return false;
            var toGlobal = MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem);
            Point start = toGlobal.Transform(new Point(startPoint));
            Vector along = new Vector(toGlobal.Transform(new Point(endPoint)) - start);
            Vector depth = Vector.Cross(view.DisplayCoordinateSystem.AxisX, view.DisplayCoordinateSystem.AxisY).GetNormal();
            if (along.GetLength() < 1e-9) return false;
            Vector look = Vector.Cross(along, depth).GetNormal();
            Vector up = new Vector(0, 0, 1) - look * look.Z;
            if (up.GetLength() < 1e-9) up = depth;
            var section = new CoordinateSystem(start, Vector.Cross(up, look), up);
            sectionView = Child(view, ViewTypes.SectionView, viewAttributes, insertionPoint, section,
                new AABB(new Point(-1e9, -1e9, -depthDown), new Point(1e9, 1e9, depthUp)));
            if (sectionView == null) return false;
            sectionMark = new SectionMark(view, startPoint, endPoint, markAttributes);
            return sectionMark.Insert();
        }

        public static bool CreateCurvedSectionView(View view, Point startPoint, Point middlePoint, Point endPoint, Point insertionPoint,
            double depthUp, double depthDown, ViewAttributes viewAttributes, SectionMarkBase.SectionMarkAttributes markAttributes,
            out View sectionView, out SectionMark sectionMark)
            => CreateSectionView(view, startPoint, endPoint, insertionPoint, depthUp, depthDown, viewAttributes, markAttributes, out sectionView, out sectionMark);

        /// <summary>A detail of the view, seen as the view is, showing those of its objects that reach into the circle about the centre
        /// through the boundary point (both in the view's coordinates).</summary>
        public static bool CreateDetailView(View view, Point centerPoint, Point boundaryPoint, Point labelPoint, Point insertionPoint,
            ViewAttributes viewAttributes, DetailMark.DetailMarkAttributes markAttributes, out View detailView, out DetailMark detailMark)
        {
            detailMark = null;
            detailView = null;
            if (view == null || centerPoint == null || boundaryPoint == null) return false;
            double radius = Math.Sqrt(Math.Pow(boundaryPoint.X - centerPoint.X, 2) + Math.Pow(boundaryPoint.Y - centerPoint.Y, 2));
            detailView = Child(view, ViewTypes.DetailView, viewAttributes, insertionPoint, view.DisplayCoordinateSystem,
                new AABB(new Point(centerPoint.X - radius, centerPoint.Y - radius, -1e9), new Point(centerPoint.X + radius, centerPoint.Y + radius, 1e9)));
            if (detailView == null) return false;
            detailMark = new DetailMark(view, centerPoint, boundaryPoint, labelPoint, markAttributes);
            return detailMark.Insert();
        }

        /// <summary>A new view on the sheet of the parent, in the given coordinate system, showing those model objects of the parent that reach into
        /// the region (in that system) it keeps.</summary>
        private static View Child(View parent, ViewTypes type, ViewAttributes attributes, Point insertionPoint, CoordinateSystem system, AABB region)
        {
            var sheet = parent?.OwnerDrawing?.GetSheet();
            if (sheet == null || !parent.IsStored) return null;
            var child = new View(sheet, type, attributes)
            {
                ViewCoordinateSystem = system,
                DisplayCoordinateSystem = system,
                Origin = insertionPoint != null ? new Point(insertionPoint) : new Point(parent.Origin),
                CutFrom = parent,
                region = region,
            };
            child.shownObjects.AddRange(parent.AllDescendants().OfType<ModelObject>().Select(m => m.ModelIdentifier).Where(child.Keeps));
            return child.Insert() ? child : null;
        }
    }
}
