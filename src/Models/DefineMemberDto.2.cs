namespace TeklaMcpServer.Models;

/// <summary>
/// Every field is nullable with a null default, so a member can be described by any subset of its
/// attributes and the rest stay unset.
/// </summary>
public sealed record DefineMemberDto(
    string? Name = null,
    string? Class = null,
    string? Grade = null,
    string? Finish = null,
    string? Profile = null,
    int? Percentage = null,
    int? StubType = null,
    string? SecPosType = null,
    string? SecId = null,
    string? Description = null,
    string? Note = null,
    string? Code = null,
    string? Category = null,
    double? ItemWeight = null,
    bool? ByPeopleUnit = null,
    int? PositionType = null);
