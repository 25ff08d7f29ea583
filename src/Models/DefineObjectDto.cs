namespace TeklaMcpServer.Models;

/// <summary>One created object of a plate/feature/weld op. <b>Field-name authority:</b> the <c>DefineObject</c> shape of
/// the plate/feature/weld op contract, which reuses the <c>add_*</c> <c>define</c>
/// lifecycle and result shapes. A plate/feature/weld op defines <c>define_object</c> objects — these may be
/// <b>intermediates</b> (a layout plate, a joint's feature carrier) the output never references, which is exactly why
/// this is not named <c>DefineMemberDto</c> even though the members are identical today. <see cref="Guid"/> is the
/// topology-tier <c>IdentityRecord.Guid</c>; <see cref="Id"/> is the model-session-bound handle; <see cref="Profile"/>
/// is <c>"THICK<n>"</c> for a plate, a profile string for a beam feature/joint, or <c>null</c> (weld, cut plane);
/// the textual <see cref="At"/>/<see cref="JointRole"/> are echoes for the before/undo round-trip;
/// <see cref="ModelObjectType"/> is the <c>M.ModelObject</c> type name (<c>Plate</c>/<c>Fitting</c>/
/// <c>CutPlane</c>/<c>Joint</c>/<c>BaseWeld</c>), which on the editless create+de-thickness path is the one reliable
/// post-<c>Insert()</c> handle (the identity record is stale then).</summary>
public sealed record DefineObjectDto(
    string Guid,
    int Id,
    string Kind,
    string ModelObjectType,
    string? Profile,
    string? Role,
    string? At,
    string? JointRole,
    // The fields below default to null, so one record can carry either start and end coordinates or a
    // single X, Y, Z point, plus an optional address.
    string? Prefix = null,
    string? Identifier = null,
    DefineComponentAddressDto? Address = null,
    double? StartX = null,
    double? StartY = null,
    double? StartZ = null,
    double? EndX = null,
    double? EndY = null,
    double? EndZ = null,
    double? X = null,
    double? Y = null,
    double? Z = null);
