// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: converting points between the sheet and its views.
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing.Tools
{
    public static class DrawingCoordinateConverter
    {
        /// <summary>A point of one view's frame in another's: up to the sheet (origin plus point over scale), then down.</summary>
        public static Point Convert(ViewBase from, ViewBase to, Point point)
        {
            var sheet = ToSheet(from, new Point(point));
            return FromSheet(to, sheet);
        }

        private static Point ToSheet(ViewBase view, Point p)
        {
            for (var v = view; v != null && !v.IsSheet; v = v.GetView())
                p = new Point(v.Origin.X + p.X / v.PaperScale, v.Origin.Y + p.Y / v.PaperScale, p.Z);
            return p;
        }

        private static Point FromSheet(ViewBase view, Point p)
        {
            if (view == null || view.IsSheet) return p;
            p = FromSheet(view.GetView(), p);
            return new Point((p.X - view.Origin.X) * view.PaperScale, (p.Y - view.Origin.Y) * view.PaperScale, p.Z);
        }
    }
}
