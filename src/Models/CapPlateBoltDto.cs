/*
 * Immutable data record holding a row, a column, two offsets, a point, three distances and a text
 * label.
 */
namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Equality compares the nine fields member by member, using each field's own equality.
    /// </summary>
    public sealed record CapPlateBoltDto(
        int Row,
        int Column,
        double Along,
        double Across,
        PointDto Point,
        double EdgeDistance,
        double MemberEdge,
        double ClearanceToColumn,
        string Relative);
}
