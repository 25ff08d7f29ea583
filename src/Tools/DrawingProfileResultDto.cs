/*
 * Holds the result of a drawing-profile action: a required success flag, action name and message,
 * plus optional counts, readouts, comparison lists, suggestions and findings.
 */
using System;
using System.Collections.Generic;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Every parameter after Message defaults to null, so a caller sets only the fields its action
    /// fills in; the positional record gives value equality and init-only properties.
    /// </summary>
    public sealed record DrawingProfileResultDto(
        bool Success, string Action, string Message,
        string Status = null,
        int? DrawingsTotal = null,
        int? DrawingsRead = null,
        int? ReadThisCall = null,
        string ProfileFile = null,
        IReadOnlyList<string> Summary = null,
        DrawingReadout Drawing = null,
        DrawingProfile Profile = null,
        IReadOnlyList<string> Same = null,
        IReadOnlyList<string> Different = null,
        IReadOnlyList<string> Library = null,
        IReadOnlyList<DrawingSuggestion> Suggestions = null,
        IReadOnlyList<DrawingFinding> Findings = null,
        int? FindingsLeftOut = null,
        IReadOnlyList<string> Notes = null);
}
