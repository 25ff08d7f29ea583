using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>Position of a single anchor rod on a base plate.</summary>
    public sealed record BasePlateRodPosition(double Along, double Across);

    /// <summary>
    /// Rod pattern extracted or supplied for a base plate.
    /// Layout distinguishes grid/ring patterns from explicit positions.
    /// </summary>
    public sealed record BasePlateRodPattern(
        int Rows,
        int Columns,
        double PitchAlong,
        double PitchAcross,
        double Size,
        string Standard,
        double Length,
        double ProjectionAbove,
        double OffsetAlong,
        double OffsetAcross,
        string BoltType,
        BoltOptionsDto BoltOptions,
        string Layout = "grid",
        IReadOnlyList<BasePlateRodPosition> Positions = null)
    {
        public int Count
        {
            get
            {
                // Layout is matched case-sensitively.
                switch (this.Layout)
                {
                    case "positions":
                        // Explicit layouts ignore Rows and Columns; missing positions count as
                        // zero rods.
                        return this.Positions?.Count ?? 0;
                    // A ring keeps only the perimeter of the grid: 5 rows by 4 columns gives
                    // 2*(5+4)-4 = 14 rods, the four corners counted once.
                    case "ring" when this.Rows > 2 && this.Columns > 2:
                        return 2 * (this.Rows + this.Columns) - 4;
                    // A ring with 2 or fewer rows or columns has no interior, so it counts as the
                    // full grid, as does any unrecognised layout.
                    default:
                        return this.Rows * this.Columns;
                }
            }
        }
    }

    /// <summary>
    /// Stiffener specification for one base plate.
    /// </summary>
    public sealed record BasePlateStiffenerSpec(
        string Position,
        string Side,
        double Thickness,
        double Height,
        double Width,
        double Chamfer = 0,
        double Offset = 0);
}
