/*
 * Carries the outcome of setting user properties on one drawing, including dry-run state, commit,
 * save and reopen steps, read-back entries, notes and a message.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;
public sealed record SetDrawingUserPropertiesResultDto(string DrawingHandle, string Mark, bool DryRun, bool Success, bool Committed, bool Saved, bool Reopened, IReadOnlyList<SetUserPropertyResultEntryDto> Properties, IReadOnlyList<SetUserPropertyResultEntryDto> VerifiedAfterReopen, IReadOnlyList<UdaResolutionDto> Resolved, IReadOnlyList<string> Notes, string Message);
