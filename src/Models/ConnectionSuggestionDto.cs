using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>A component recommended for a given primary + member GUID pair.</summary>
public sealed record ConnectionSuggestionDto(
    int Number,
    string Kind,
    string Name,
    string Key,
    string Joint,
    string PrimaryGuid,
    IReadOnlyList<string> SecondaryGuids,
    string Why);
