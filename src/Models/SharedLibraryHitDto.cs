namespace TeklaMcpServer.Models;

using System;

/// <summary>A single hit from a shared-library search.</summary>
public sealed record SharedLibraryHitDto(string Name, string Kind, string OwnerName, string Use);

/// <summary>Outcome of a shared-library sync run.</summary>
public sealed class SharedLibrarySyncDto
{
    public bool Ran { get; set; }
    public bool Reachable { get; set; }
    public int Copied { get; set; }
    public int Removed { get; set; }
    public int Unchanged { get; set; }
    /// <summary>
    /// Null when no copy time is recorded; a null value means none was recorded, not a zero or
    /// default time.
    /// </summary>
    public DateTime? CopyUtc { get; set; }
    /// <summary>
    /// Null when the run produced no error message.
    /// </summary>
    public string? Error { get; set; }
    public bool PeopleFileWritten { get; set; }
}
