// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the drawing objects that show model objects (parts, bolts, grids) in a view.
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    /// <summary>A model object as drawn in a view; its outline is the model geometry in the view's coordinates.</summary>
    public class ModelObject : DrawingObject, IAxisAlignedBoundingBox, IObjectAlignedBoundingBox, IHideable
    {
        internal ModelObject(ViewBase view, Identifier modelIdentifier) : base(view) { ModelIdentifier = modelIdentifier; }

        public Identifier ModelIdentifier { get; }

        internal override IEnumerable<Point> Outline()
        {
            if (!(OwnerView is View view)) return Enumerable.Empty<Point>();
            return ModelLink.Points(ModelIdentifier).Select(view.Clip).Select(view.ToView).ToList();
        }

        internal override bool DoDelete() => false;

        /// <summary>Takes the object out of its view when its model object is gone.</summary>
        internal void Remove() => base.DoDelete();
    }

    public class Part : ModelObject
    {
        internal Part(ViewBase view, Identifier modelIdentifier) : base(view, modelIdentifier) { }
    }

    public class Bolt : ModelObject
    {
        public enum Representation { Symbol, Solid, Exact, ExactSolid, Symbol2, Symbol3, DINSymbol, UserDefined }

        public class BoltAttributes
        {
            public Representation Representation { get; set; } = Representation.Symbol;
        }

        internal Bolt(ViewBase view, Identifier modelIdentifier) : base(view, modelIdentifier) { }

        public BoltAttributes Attributes { get; set; } = new BoltAttributes();
    }

    public class Grid : ModelObject
    {
        internal Grid(ViewBase view, Identifier modelIdentifier) : base(view, modelIdentifier) { }
    }
}
