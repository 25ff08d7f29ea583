namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One clash row. <see cref="OverlapSource"/>, <see cref="LikelyExpected"/>
    /// and <see cref="Reason"/> are optional.
    /// </summary>
    public sealed record ClashDto(
        string           Type,
        double?          OverlapMm,
        int              Object1Id,
        int              Object2Id,
        int              OccurrencesOfPair,
        ClashLocationDto Location,
        string           OverlapSource      = null,
        bool?            LikelyExpected     = null,
        string           Reason             = null);

    /// <summary>Spatial info for where the clash happened.</summary>
    public sealed record ClashLocationDto(
        PointDto       Centre,
        BoundingBoxDto Box,
        int            VolumeCount,
        string         Source);

    /// <summary>Projection of one of the two clashing objects.</summary>
    public sealed record ClashObjectDto(
        int    Id,
        string Guid,
        string ObjectType,
        string Name,
        string Profile,
        string Material,
        string PartPosition,
        string AssemblyPosition);

    /// <summary>(clash type → count) row.</summary>
    public sealed record ClashTypeCountDto(string Type, int Count);

    /// <summary>(object types → count) row.</summary>
    public sealed record ClashObjectTypesCountDto(string ObjectTypes, int Count);

    /// <summary>(object id → clash count) row.</summary>
    public sealed record ClashObjectCountDto(int Id, int Clashes);
}
