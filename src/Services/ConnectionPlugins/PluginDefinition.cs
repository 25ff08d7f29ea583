using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ConnectionPlugins;

/// <summary>
/// The declaration of a connection or detail plugin: its inputs, parameters, tabs, engineering basis,
/// rules, worked tests, catalog needs, lineage and provenance.
/// </summary>
public sealed class PluginDefinition
{
    public string Name { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>connection or detail.</summary>
    public string Kind { get; set; } = "connection";

    public string PositionType { get; set; } = "COLLISION_PLANE";

    /// <summary>
    /// Nullable, unlike the lists below it, so a declaration can leave its inputs out instead of
    /// giving an empty list.
    /// </summary>
    public List<PluginInput>? Inputs { get; set; }

    public string Primary { get; set; } = string.Empty;

    public List<string> Secondaries { get; set; } = new();

    public List<PluginParameter> Parameters { get; set; } = new();

    /// <summary>The tab groups in the order the dialog shows them. Empty means none.</summary>
    public List<string> Tabs { get; set; } = new();

    /// <summary>
    /// The names this plugin was saved under before, kept in the order given.
    /// </summary>
    public List<string> RenamedFrom { get; set; } = new();

    public PluginEngineering? Engineering { get; set; }

    public List<string>? Rules { get; set; }

    public List<PluginTestCase>? Tests { get; set; }

    /// <summary>The profiles, materials and shapes the plugin needs in the catalog.</summary>
    public PluginCatalogNeeds? Catalog { get; set; }

    /// <summary>The saved plugin revision this one was adapted from.</summary>
    public PluginBasedOn? BasedOn { get; set; }

    public List<PluginSource>? Sources { get; set; }

    /// <summary>
    /// Defaults to 0 when not given.
    /// </summary>
    public int Revision { get; set; }

    public DateTime? CreatedUtc { get; set; }

    public DateTime? UpdatedUtc { get; set; }

    public string? Owner { get; set; }

    public string? OwnerName { get; set; }

    public string? Author { get; set; }
}

/// <summary>The catalog declaration of a plugin: the materials it names and the shapes it defines.</summary>
public sealed class PluginCatalogNeeds
{
    public List<PluginMaterialNeed>? Materials { get; set; }

    public List<PluginShapeNeed>? Shapes { get; set; }

    /// <summary>
    /// Kept out of JSON because it is computed from the two lists and would otherwise be written
    /// back on save. True only when at least one material or shape is declared; two null lists
    /// count as none.
    /// </summary>
    [JsonIgnore]
    public bool Any => (Materials?.Count ?? 0) + (Shapes?.Count ?? 0) > 0;
}

/// <summary>One material a plugin names.</summary>
public sealed class PluginMaterialNeed
{
    public string Name { get; set; } = string.Empty;

    public string? From { get; set; }

    public string? Type { get; set; }

    public double? ProfileDensity { get; set; }

    public double? PlateDensity { get; set; }

    public double? Modulus { get; set; }

    public double? Poisson { get; set; }

    public double? Thermal { get; set; }
}

/// <summary>One shape a plugin defines.</summary>
public sealed class PluginShapeNeed
{
    public string Name { get; set; } = string.Empty;

    public PluginShapeSolid? Solid { get; set; }
}

/// <summary>A shape's solid.</summary>
public sealed class PluginShapeSolid
{
    /// <summary>'box', 'cylinder' or 'polyhedron'.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Box: the three edge lengths.</summary>
    public double? X { get; set; }

    public double? Y { get; set; }

    public double? Z { get; set; }

    /// <summary>Cylinder: the diameter, the length and the number of facets.</summary>
    public double? Diameter { get; set; }

    public double? Length { get; set; }

    public int? Facets { get; set; }

    /// <summary>Polyhedron: the face outline and the depth it is extruded to.</summary>
    public List<double[]>? Outline { get; set; }

    /// <summary>Polyhedron: any holes cut out of that outline.</summary>
    public List<List<double[]>>? Holes { get; set; }

    public double? Depth { get; set; }
}
