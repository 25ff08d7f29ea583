using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TeklaMcpServer.Services;

/// <summary>
/// One pair of profiles that has produced a connection before, and how many
/// times.
/// </summary>
public sealed class ConnectionRepeatRecord
{
    public string Signature { get; set; } = string.Empty;
    public string Tool { get; set; } = string.Empty;
    public string PrimaryProfile { get; set; } = string.Empty;
    public string? SecondaryProfile { get; set; }

    /// <summary>How many times it has been made, including the first.</summary>
    public int Count { get; set; }

    public DateTime FirstUtc { get; set; }
    public DateTime LastUtc { get; set; }

    /// <summary>
    /// The repeat count at which the client was last asked to save.
    /// </summary>
    public int AskedAtCount { get; set; }

    /// <summary>Where it was saved, once it was.</summary>
    public string? SavedAs { get; set; }
}

/// <summary>
/// This is the shape of the repeat log file; FormatVersion lets a later reader tell the layout
/// apart.
/// </summary>
internal sealed class ConnectionRepeatFile
{
    public int FormatVersion { get; set; } = 1;
    public List<ConnectionRepeatRecord> Repeats { get; set; } = new();
}
