using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One validated item of a part batch (PartKinds.Validate): its index and kind, its point locations, the
    /// section and properties, the resolved position and how it was given, the end offsets, point chamfers
    /// and an orient.
    /// </summary>
    public sealed record BatchPartSpec(
        int Index,
        string Kind,
        IReadOnlyList<LocationDto> Locations,
        double? Height,
        string Profile,
        string Material,
        string Class,
        string Name,
        string Finish,
        PartPositionDto Position,
        // A slab whose depth was not given: it is put below its outline.
        bool SlabBelowOutline,
        OffsetPatch StartOffset,
        OffsetPatch EndOffset,
        IReadOnlyList<PointChamfer> Chamfers,
        OrientSpec Orient,
        // position.rotation as the caller gave it; null when left out.
        string GivenRotation,
        bool DepthGiven,
        bool PlaneRotationDefault);
}
