/*
 * Declares positional records for work-point results and split points. WorkPointsResultDto nests
 * lists of member and pair records plus an optional node, which holds offset records and member
 * ids. Node, Message and each pair's station and end fields are nullable.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record WorkPointPairDto(int A, int B, double AngleDeg, double Eccentricity,
        bool Parallel, PointDto WorkPoint, double? AStation, double? BStation,
        string? ANearEnd, string? BNearEnd, double? ABeyondEnd, double? BBeyondEnd);
    public sealed record WorkPointNodeDto(PointDto Point, IReadOnlyList<WorkPointOffsetDto> Offsets, IReadOnlyList<int> OffMembers);
    public sealed record WorkPointOffsetDto(int Member, double Offset);
    public sealed record WorkPointsResultDto(string Line, double Tolerance, IReadOnlyList<WorkPointMemberDto> Members,
        IReadOnlyList<WorkPointPairDto> Pairs, WorkPointNodeDto? Node, string? Message);
    public sealed record SplitPointDto(double Along, PointDto Point, string Source, double OffLine);
}
