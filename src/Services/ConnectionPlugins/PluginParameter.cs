using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>One value the plugin exposes to edit.</summary>
public sealed class PluginParameter
{
    public string Name { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Raw JSON, so a default can be a number, text or other value matching Type.
    /// </summary>
    public JsonElement? Default { get; set; }

    public string? Auto { get; set; }

    /// <summary>
    /// Min and Max are independently optional; either bound can be absent.
    /// </summary>
    public double? Min { get; set; }

    public double? Max { get; set; }

    /// <summary>The closed set of choices the parameter takes, where it has one.</summary>
    public List<PluginOption>? Options { get; set; }

    /// <summary>The tab the parameter is shown on, one of the plugin's declared <see cref="PluginDefinition.Tabs"/>.</summary>
    public string? Tab { get; set; }

    public string? Tag { get; set; }
}

/// <summary>One of a parameter's <see cref="PluginParameter.Options"/>.</summary>
public sealed class PluginOption
{
    /// <summary>
    /// Options are stored as integers, not by their label text.
    /// </summary>
    public int Value { get; set; }

    public string Label { get; set; } = string.Empty;
}
