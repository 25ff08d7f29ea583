#nullable enable
namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Informational slot geometry attached to each brace end.
    /// </summary>
    /// <param name="FromBraceEnd">Distance from brace end, mm (negative = outside)</param>
    /// <param name="ToBraceEnd">Distance from brace end, mm (negative = outside)</param>
    /// <param name="Thickness">Gusset thickness, mm</param>
    /// <param name="CutterWidth">Cutter body width, mm</param>
    /// <param name="GussetPenetration">
    /// Distance the cutter extends into the gusset, mm. Reported (not derived from
    /// body-width subtraction) because the cutter body length equals the footprint
    /// length and thus over-reports the penetration by exactly 1 x thickness.
    /// </param>
    /// <param name="BooleanGuid">Tekla Boolean Guid</param>
    public sealed record GussetSlotDto(
        double FromBraceEnd,
        double ToBraceEnd,
        PointDto Start,
        PointDto End,
        double Thickness,
        double CutterWidth,
        double GussetPenetration,
        string? BooleanGuid);
}
