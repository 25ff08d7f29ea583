// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the objects of a drawing view, their enumerators, boxes and visibility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public interface IAxisAlignedBoundingBox { RectangleBoundingBox GetAxisAlignedBoundingBox(); }
    public interface IObjectAlignedBoundingBox { RectangleBoundingBox GetObjectAlignedBoundingBox(); }
    public interface IHideable { Hideable Hideable { get; } }

    /// <summary>Whether an object shows in its view and in the drawing.</summary>
    public class Hideable
    {
        private readonly DrawingObject owner;
        internal Hideable(DrawingObject owner) { this.owner = owner; }

        public bool IsHidden { get; private set; }
        public bool IsHiddenInDrawing { get; private set; }

        public bool HideFromDrawing() => Set(true, true);
        public bool HideFromDrawingView() => Set(true, false);
        public bool ShowInDrawing() => Set(false, false);
        public bool ShowInDrawingView() => Set(false, IsHiddenInDrawing);

        private bool Set(bool hidden, bool inDrawing)
        {
            IsHidden = hidden;
            IsHiddenInDrawing = inDrawing;
            DrawingStore.Touch(owner);
            return true;
        }
    }

    /// <summary>An object drawn in a view (or on the sheet, whose owner is the sheet).</summary>
    public class DrawingObject : DatabaseObject
    {
        internal ViewBase OwnerView;
        /// <summary>The object that holds this one when it is not its view, such as a dimension set for its segments.</summary>
        internal DrawingObject Container;
        internal readonly List<DrawingObject> Children = new List<DrawingObject>();
        internal readonly List<DrawingObject> Related = new List<DrawingObject>();
        private Hideable hideable;

        protected DrawingObject() { }
        internal DrawingObject(ViewBase view) { OwnerView = view; }

        internal virtual Drawing OwnerDrawing => OwnerView?.OwnerDrawing;

        public Hideable Hideable => hideable ??= new Hideable(this);

        public ViewBase GetView() => OwnerView;

        internal override bool DoInsert()
        {
            DrawingObject parent = Container ?? OwnerView;
            if (IsStored || parent == null || !parent.IsStored) return false;
            Id = new Identifier(DrawingStore.NextId()) { GUID = Guid.NewGuid() };
            Deleted = false;
            parent.Children.Add(this);
            OnInserted();
            DrawingStore.Touch(this);
            return true;
        }

        internal virtual void OnInserted() { }

        internal override bool DoDelete()
        {
            DrawingStore.Touch(this);
            (Container ?? OwnerView)?.Children.Remove(this);
            foreach (var other in Related) other.Related.Remove(this);
            Related.Clear();
            MarkDeleted();
            return true;
        }

        private void MarkDeleted()
        {
            Deleted = true;
            lock (DrawingStore.Sync) DrawingStore.SelectedObjects.Remove(this);
            foreach (var child in Children.ToList()) child.MarkDeleted();
        }

        public DrawingObjectEnumerator GetRelatedObjects() => new DrawingObjectEnumerator(Related.Where(r => r.IsStored).ToList());

        public DrawingObjectEnumerator GetRelatedObjects(Type[] types) =>
            new DrawingObjectEnumerator(Related.Where(r => r.IsStored && types.Any(t => t.IsInstanceOfType(r))).ToList());

        /// <summary>Links two objects, such as a mark and the part it labels.</summary>
        internal static void Relate(DrawingObject a, DrawingObject b)
        {
            if (a == null || b == null) return;
            if (!a.Related.Contains(b)) a.Related.Add(b);
            if (!b.Related.Contains(a)) b.Related.Add(a);
        }

        /// <summary>Moves the object by a vector in its view's coordinates.</summary>
        public bool MoveObjectRelative(Vector vector)
        {
            if (!IsStored || vector == null) return false;
            Translate(vector);
            DrawingStore.Touch(this);
            return true;
        }

        internal virtual void Translate(Vector vector) { }

        /// <summary>The points of the object in its view's coordinates, for its boxes.</summary>
        internal virtual IEnumerable<Point> Outline() => Enumerable.Empty<Point>();

        /// <summary>The lines a plot draws for the object, in its view's coordinates.</summary>
        internal virtual IEnumerable<List<Point>> Lines() => new[] { Outline().ToList() };

        public RectangleBoundingBox GetAxisAlignedBoundingBox() => RectangleBoundingBox.Around(Outline());

        public RectangleBoundingBox GetObjectAlignedBoundingBox() => GetAxisAlignedBoundingBox();

        /// <summary>This object and every object inside it.</summary>
        internal IEnumerable<DrawingObject> AllDescendants()
        {
            foreach (var child in Children.ToList())
            {
                if (!child.IsStored) continue;
                yield return child;
                foreach (var inner in child.AllDescendants()) yield return inner;
            }
        }
    }

    /// <summary>The enumerators of the drawing database.</summary>
    public abstract class DrawingEnumeratorBase
    {
        /// <summary>Whether enumerators read their objects ahead in one go; the stand-in's objects are always at hand.</summary>
        public static bool AutoFetch { get; set; }
    }

    /// <summary>Walks a snapshot of drawing objects.</summary>
    public class DrawingObjectEnumerator : DrawingEnumeratorBase, IEnumerator, IEnumerable
    {
        private readonly List<DrawingObject> items;
        private int index = -1;

        internal DrawingObjectEnumerator(List<DrawingObject> items) { this.items = items; }

        /// <summary>Whether the enumerator reads each object in full as it goes; the stand-in always has it at hand.</summary>
        public bool SelectInstances { get; set; } = true;

        public DrawingObject Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
        public int GetSize() => items.Count;
        public IEnumerator GetEnumerator() => this;
    }

    /// <summary>A rectangle of a view, with its corners; the stand-in keeps it aligned to the axes.</summary>
    public class RectangleBoundingBox
    {
        public RectangleBoundingBox(Point lowerLeft, Point upperRight)
        {
            MinPoint = new Point(Math.Min(lowerLeft.X, upperRight.X), Math.Min(lowerLeft.Y, upperRight.Y), 0);
            MaxPoint = new Point(Math.Max(lowerLeft.X, upperRight.X), Math.Max(lowerLeft.Y, upperRight.Y), 0);
        }

        public Point MinPoint { get; }
        public Point MaxPoint { get; }
        public Point LowerLeft => new Point(MinPoint.X, MinPoint.Y, 0);
        public Point LowerRight => new Point(MaxPoint.X, MinPoint.Y, 0);
        public Point UpperLeft => new Point(MinPoint.X, MaxPoint.Y, 0);
        public Point UpperRight => new Point(MaxPoint.X, MaxPoint.Y, 0);
        public double Width => MaxPoint.X - MinPoint.X;
        public double Height => MaxPoint.Y - MinPoint.Y;
        public double AngleToAxis => 0.0;

        internal static RectangleBoundingBox Around(IEnumerable<Point> points)
        {
            var list = points.Where(p => p != null).ToList();
            if (list.Count == 0) return new RectangleBoundingBox(new Point(), new Point());
            return new RectangleBoundingBox(
                new Point(list.Min(p => p.X), list.Min(p => p.Y), 0),
                new Point(list.Max(p => p.X), list.Max(p => p.Y), 0));
        }
    }

    /// <summary>A width and height in paper millimetres.</summary>
    public class Size
    {
        public Size() { }
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>A list of points, as the drawing calls take them.</summary>
    public class PointList : List<Point>
    {
        public PointList() { }
        public PointList(IEnumerable<Point> points) : base(points) { }
    }
}

namespace Tekla.Structures.Drawing
{
    /// <summary>A collection of the drawing database (named by the callers' usings).</summary>
    public interface ICollection : IEnumerable
    {
        int Count { get; }
    }
}
