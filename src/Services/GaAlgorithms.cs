/*
 * Immutable positional records carry labelled grid points, per-view facts, and dimension and level
 * jobs, each job tied to its view by ViewId.
 */
namespace TeklaMcpServer.Services
{
    internal sealed record GaGridPoint(string Label, double X, double Y, double Z);
    /// <summary>
    /// Record equality compares the ViewCs array by reference, so two facts holding equal
    /// coordinate values in separate arrays are unequal.
    /// </summary>
    internal sealed record GaViewFacts(int ViewId, string Kind, double[] ViewCs, GaSliceView Slice);
    internal sealed record GaDimensionJob(int ViewId, string Axis, string Side,
        System.Collections.Generic.IReadOnlyList<GaGridPoint> Points);
    internal sealed record GaLevelJob(int ViewId, string Label, double Z, int PartId, double X, double Y);
}
