namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using TeklaMcpServer.Structure;

/// <summary>
/// Internal result of a general-arrangement plan run: the placed views with
/// their drawing coordinate extents, plus the facts the tool reports.
/// </summary>
internal sealed record GaPlan(
    string ModelPath,
    int Objects,
    IReadOnlyList<(int MarkNumber, string Designator)> Identifiers,
    IReadOnlyList<GaViewPlan> Views,
    bool WorkPlaneIsGlobal,
    bool? NumberingUpToDate,
    IReadOnlyList<string> Warnings,
    string Orientation,
    string? SplitValue = null,
    GaAnnotationData? Annotation = null,
    IReadOnlyList<ErectionDetailGroup>? Details = null,
    // Groups the detail logic found before its DetailLimit cut (the count the
    // limit note phrases as NOTE), so the report stays accurate under a limit.
    int DetailGroupsFound = 0,
    // The honest note when the detail logic could not run; null when it ran
    // (a run with no eligible parts carries its truthful empty result).
    string? DetailNote = null,
    // The composite model's own (xmin, ymin, xmax, ymax) view extent — the
    // extent the drawing fit to read as composed, which the bake scales its
    // finite dxf_extent to. Null on the result variants with no composite.
    double[]? Extent = null);
