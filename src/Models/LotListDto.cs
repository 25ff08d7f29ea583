using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Summary of the model's assemblies grouped by lot, with counts and a note.
    /// </summary>
    public sealed record LotListDto(
        IReadOnlyList<LotRowDto> Lots,
        int AssembliesWithoutLot,
        double WeightWithoutLotKg,
        int AssembliesRead,
        int AssembliesTotal,
        bool Truncated,
        string Note);
}
