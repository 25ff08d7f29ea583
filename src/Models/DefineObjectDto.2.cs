namespace TeklaMcpServer.Models;

/// <summary>
/// All fields default to null, so one record can carry either start and end coordinates or a single
/// X, Y, Z point, plus an optional address.
/// </summary>
public sealed record DefineObjectDto(
    string? Id = null,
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
