using System.Collections.Generic;
using System.Text.Json;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TS = Tekla.Structures;
using TSMUI = Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    // -------------------------------------------------------------------
    //  BASE PLATE CONNECTION — pure model
    // -------------------------------------------------------------------

    /// <summary>A requested base plate connection: the column it goes
    /// under, the plate's size, offsets, material and top level, the
    /// anchor rod pattern, weld size and stiffeners, plus the
    /// allow-existing, preview and sketch switches.</summary>
    public sealed record BasePlateConnectionSpec(
        string Column, double PlateThickness, double PlateLength, double PlateWidth,
        double OffsetAlong, double OffsetAcross, string PlateMaterial,
        double? PlateTopLevel, double MaxFit, BasePlateRodPattern Rods,
        double WeldSize, IReadOnlyList<BasePlateStiffenerSpec> Stiffeners,
        bool AllowExisting = false, bool Preview = false, bool Sketch = false,
        double? PlateTopOffset = null);

    /// <summary>The assessed column: its profile name, section
    /// dimensions and the Z of its base face.</summary>
    internal sealed record BasePlateColumn(
        string Profile, double H, double B, double Tf, double Tw, double R,
        double BottomZ);

    /// <summary>One planned anchor rod: row/column index, along-plate A
    /// and across-plate C coordinates, its edge distances along and
    /// across the plate, its clearance and where it sits relative to
    /// the column.</summary>
    internal sealed record PlannedRod(
        int Row, int Column, double A, double C,
        double EdgeAlong, double EdgeAcross, double Clearance, string Relative);
}
