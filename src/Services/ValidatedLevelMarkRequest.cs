/*
 * Positional record with value equality, bundling part identifiers, placement, optional view ID,
 * paper-millimetre offsets and mark text options.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Services;

public sealed record ValidatedLevelMarkRequest(
    IReadOnlyList<string> Parts,
    string At,
    int? ViewId,
    double OffsetXPaperMm,
    double OffsetYPaperMm,
    string SubType,
    string Settings,
    string Prefix,
    string Postfix
);
