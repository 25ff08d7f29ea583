/*
 * Declares two immutable positional records that only hold values; they are set at construction
 * and compared by value.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The last six parameters are optional: the flags default to false and the reference-typed
    /// ones to null. PlateHeight and SidePlateHeight still have to be passed, even when null.
    /// </summary>
    public sealed record BeamToBeamConnectionSpec(
        string Primary,
        string Secondary,
        double PlateThickness,
        double PlateWidth,
        double ExtensionAbove,
        double ExtensionBelow,
        double? PlateHeight,
        double SidePlateThickness,
        double SidePlateLength,
        double? SidePlateHeight,
        string PlateMaterial,
        string BoltStandard,
        double BoltSize,
        double BoltGauge,
        IReadOnlyList<double> BoltRows,
        string BoltType,
        double EndPlateWeldSize,
        double SidePlateWeldSize,
        bool AllowExisting = false,
        bool Preview = false,
        BoltOptionsDto BoltOptions = null,
        bool Sketch = false,
        string AtPrimaryEnd = null,
        SeatStiffenerSpec SeatStiffener = null);

    /// <summary>
    /// Internal, so it is visible only within this assembly.
    /// </summary>
    internal sealed record BoltCatalogProblem(string Kind, string Standard, double Size, string Text, string Pattern, string PatternText);
}
