namespace TeklaMcpServer.Models;

/// <summary>The objects an <c>add_*</c> <c>define</c> clause creates, reported individually. <b>Field-name authority:</b>
/// the <c>add_*</c> dispatch contract (`docs/superpowers/specs/2026-05-12-agentic-designer-add-op.md`) names this record and its
/// fields verbatim, including the nullable <see cref="Use"/>. The model handle's identity is the topology-tier
/// <c>IdentityRecord.Guid</c>; <see cref="Id"/> is the model-session-bound handle (not durable across sessions).</summary>
public sealed record DefineMemberDto(
    string? Use,
    string Guid,
    int Id,
    string ModelObjectType,
    string? Profile,
    string? Role,
    string? At);
