/*
 * Immutable record holding model name, path, north direction, phase and sharing flags.
 */
namespace TeklaMcpServer.Models;

public sealed record ModelInfoDto(
    string ModelName,
    string ModelPath,
    double NorthDirection,
    int CurrentPhase,
    bool SharedModel,
    bool SingleUserModel);
