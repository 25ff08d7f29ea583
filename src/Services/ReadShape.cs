using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One object as read back after a write: its kind, whether it was missing, its label and
    /// profile, its placement points and bounding box, and for a bolt group its bolt positions,
    /// the normal of its plane and its bolt length.
    /// </summary>
    internal sealed record ReadShape(
        string Id,
        string Kind,
        bool Missing,
        string Label,
        string? Profile,
        IReadOnlyList<PointDto>? Points,
        PointDto? Min,
        PointDto? Max,
        IReadOnlyList<PointDto>? Bolts,
        PointDto? Normal,
        double? BoltLength);
}
