using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// The engineering basis a detail is built on: the design properties that were checked and the
/// calculations they were checked by.
/// </summary>
public sealed class PluginEngineering
{
    public string? Basis { get; set; }

    public List<PluginEngineeringProperty>? Properties { get; set; }

    public List<PluginCalculation>? Calculations { get; set; }
}

public sealed class PluginEngineeringProperty
{
    /// <summary>What it is, in words: "Yield strength fy".</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Its value ("340", "275 MPa", "~16 mm", "1.0").</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Its unit on its own.</summary>
    public string? Unit { get; set; }

    /// <summary>Where it was taken from.</summary>
    public string? Source { get; set; }
}

/// <summary>
/// One check: the rule, written as an expression, and the note that says what it shows.
/// </summary>
public sealed class PluginCalculation
{
    public string Name { get; set; } = string.Empty;

    public string Rule { get; set; } = string.Empty;

    public string? Note { get; set; }
}
