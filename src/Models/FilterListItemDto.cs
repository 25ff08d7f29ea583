/*
 * Immutable record pairing a filter name with its source folders and a built-in flag.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    public sealed record FilterListItemDto(string Name, IReadOnlyList<string> SourceFolders, bool BuiltIn);
}
