using System;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer.Services;

/// <summary>
/// Raw snapshot of Numbering.NumberingSettings parsed from the host-reported
/// value string. Each Boolean is surfaced as 0 (false) / 1 (true) to match
/// the host's own ToString() convention.
/// </summary>
public sealed record NumberingSettingsRaw(
    int OldNumberUse,
    int NewCompareToOld,
    int ModifiedCompareToOld,
    int KeepNumberIfPossible,
    int WithScrewHoles,
    int WithRebars,
    int WithEmbeds,
    int WithSurfacings,
    int WithPartName,
    int WithAssemblyName,
    int WithWelds,
    int BeamOrientation,
    int ColumnOrientation,
    int Phase,
    int UseStandardParts,
    int SaveBeforeNumbering,
    int SaveAfterNumbering,
    int AutomaticCloning,
    int SwitchMultiNumber,
    int NumberRebarSetTaperedGroups,
    double Tolerance,
    double SteelTolerance,
    double ConcreteTolerance,
    double RebarTolerance)
{
    /// <summary>
    /// True when any tolerance is greater than zero, the cheapest signal
    /// that the values were read from the live host.
    /// </summary>
    public bool LooksRead =>
        Tolerance > 0 ||
        SteelTolerance > 0 ||
        ConcreteTolerance > 0 ||
        RebarTolerance > 0;
}
