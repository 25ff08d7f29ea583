/*
 * Immutable record pairing a Guid string with a Reason string.
 */
using System;

namespace TeklaMcpServer.Models
{
    public sealed record AssemblyResolutionIssueDto(string Guid, string Reason);
}
