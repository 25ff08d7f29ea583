namespace TeklaMcpServer.Models;

/// <summary>The objects an <c>add_*</c> <c>define</c> clause creates, reported individually. <b>Field-name authority:</b>
/// the <c>add_*</c> dispatch contract names this record and its
/// fields verbatim, including the nullable <see cref="Use"/>. The model handle's identity is the topology-tier
/// <c>IdentityRecord.Guid</c>; <see cref="Id"/> is the model-session-bound handle (not durable across sessions).</summary>
public sealed record DefineMemberDto(
    string? Use,
    string Guid,
    int Id,
    string ModelObjectType,
    string? Profile,
    string? Role,
    string? At,
    // The fields below are nullable with a null default, so a member can also be described by any
    // subset of its attributes and the rest stay unset.
    string? Name = null,
    string? Class = null,
    string? Grade = null,
    string? Finish = null,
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
