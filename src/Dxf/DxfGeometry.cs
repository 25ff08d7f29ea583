/*
 * Base shape record with a transform and a bounding box, plus a line segment that implements both.
 */
namespace TeklaMcpServer.Dxf
{
    /// <summary> A shape on one layer. </summary>
    internal abstract record DxfGeom
    {
        /// <summary>
        /// Returns a new shape; records are not changed in place.
        /// </summary>
        public abstract DxfGeom Transform(Affine2 m);
        public abstract Box2 Box();
    }

    internal sealed record GLine(DxfVec A, DxfVec B) : DxfGeom
    {
        public override DxfGeom Transform(Affine2 m) => new GLine(m.Apply(A), m.Apply(B));
        public override Box2 Box()
        {
            // Starts empty and grows to cover both endpoints.
            var box = Box2.Empty;
            box.Add(A);
            box.Add(B);
            return box;
        }
    }
}
