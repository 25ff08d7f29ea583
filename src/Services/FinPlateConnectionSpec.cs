/*
 * Declares an immutable positional record that carries the inputs for one fin plate connection:
 * the two part identifiers, plate, bolt, weld, gap and cope dimensions, and optional flags and
 * option objects.
 */
using System.Collections.Generic;

using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

using TSD = Tekla.Structures.Drawing;
using TSM = Tekla.Structures.Model;
using TSG = Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Filtering.Categories;
using TeklaMcpServer.Models;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Record equality compares values member by member, but BoltRows is compared by list
    /// reference, not by contents. AllowExisting, Preview and Sketch default to false, and
    /// BoltOptions and Hanger default to null, so code reading a spec sees null for those two when
    /// they are omitted.
    /// </summary>
    public sealed record FinPlateConnectionSpec(
        string Primary,
        string Secondary,
        double PlateThickness,
        double PlateHeight,
        double PlateWidth,
        double TopOffset,
        IReadOnlyList<double> BoltRows,
        int BoltColumns,
        double BoltGauge,
        double FirstBoltLineFromFace,
        string BoltStandard,
        double BoltSize,
        string BoltType,
        double WeldSize,
        double Gap,
        string PlateSide,
        string PlateMaterial,
        double MinEdgeDistance,
        double TopCopeDepth,
        double TopCopeLength,
        double BottomCopeDepth,
        double BottomCopeLength,
        bool AllowExisting = false,
        bool Preview = false,
        BoltOptionsDto BoltOptions = null,
        bool Sketch = false,
        HangerFinOptions Hanger = null
    );
}
