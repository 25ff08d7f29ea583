using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The validated, typed form of the model_view argument bag. Grouping the parameters into
/// one record keeps the signatures that take it stable as the options grow.
/// </summary>
internal sealed record ValidatedModelView(
    string Kind, string Name, bool Replace,
    string Representation, string Filter, bool Show, bool DryRun,
    double DepthUp, double DepthDown, string Level,
    string GridLine, Vec3? LookFrom, LocationDto Through,
    Vec3? Normal, List<string> Guids, double Margin, string Direction,
    ViewCamera3d Camera = null, bool HideGrids = false);

/// <summary>
/// An arbitrary 3D orthographic camera (azimuth + elevation), expanded into its depth (X)
/// and right (Y) basis vectors.
/// </summary>
internal sealed record ViewCamera3d(double Azimuth, double Elevation, Vec3 X, Vec3 Y)
{
    /// <summary>Expand an azimuth/elevation pair (degrees) into its basis vectors.</summary>
    public static ViewCamera3d From(double azimuth, double elevation)
    {
        // Only depth and right are kept; the up vector is dropped, so anything needing it has to
        // take it from CameraAxes again rather than from this record.
        var (depth, right, up) = ModelViewPlanner.CameraAxes(azimuth, elevation);
        // The azimuth is stored normalized while the axes are built from the raw value, so the
        // stored angle can differ from the one passed in.
        return new ViewCamera3d(ModelViewPlanner.NormalizeAzimuth(azimuth), elevation, depth, right);
    }

    /// <summary>
    /// Built on every read from the stored angles, so it always matches Azimuth and Elevation.
    /// </summary>
    public string Description => ModelViewPlanner.DescribeCamera(Azimuth, Elevation);
}
