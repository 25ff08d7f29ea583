/*
 * Groups the inputs for placing stiffeners on one member into one immutable value: stations, plate
 * settings, clearance, weld options and flags.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Record equality covers all fourteen fields, but At is compared by list reference, not item
    /// by item.
    /// </summary>
    public sealed record StiffenerSpec(
        string Member,
        IReadOnlyList<StiffenerStationDto> At,
        double Thickness,
        string Material,
        string Name,
        string Class,
        string Sides,
        double? Clip,
        double EdgeClearance,
        double WeldSize,
        string WeldMode,
        double Tolerance,
        bool AllowExisting,
        bool Preview);
}
