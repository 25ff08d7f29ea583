using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Passive Tekla component metadata.
    /// </summary>
    public sealed record ComponentLibrarySnapshot(
        string Guid,
        int Id,
        string Type,
        string Name,
        int Number,
        IReadOnlyList<ComponentAttributeDto> Attributes,
        string PrimaryGuid,
        string PrimaryProfile,
        IReadOnlyList<string> SecondaryGuids,
        IReadOnlyList<string> SecondaryProfiles,
        string PositionType,
        string AutoDirectionType,
        PointDto UpVector,
        IReadOnlyList<string> Notes,
        LibraryComponentInfo Component = null);
}
