namespace TeklaMcpServer.Learn;

using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Structure;

// One plate, washer or pin, captured once and referred to by joints — a part a joint
// shares is read once and no longer written out per connection. Role is "plate",
// "flat", "angle", "section" or "other" — the same grouping the document view uses.
public sealed class ScanDetail
{
    public int Id { get; set; }
    /// <summary>
    /// Kind holds one of the JointRecipeRoles Kind strings and defaults to plate.
    /// </summary>
    public string Kind { get; set; } = "plate";
    public string Profile { get; set; } = "";
    public string ProfileType { get; set; }

    // The structural component behind the plate's assembly — the same identifier the joint
    // rows have always carried as ComponentId, now read on the plate too, so the wave can
    // keep to one component. Null when the lookup fails.
    public int? ComponentId { get; set; }

    /// <summary>
    /// Chamfer count; ChamferSize stays null when there is none to report.
    /// </summary>
    public int Chamfers { get; set; }
    public double? ChamferSize { get; set; }
    public string Material { get; set; } = "";
    public double? Thickness { get; set; }
    public double[] Centre { get; set; } = new double[3];
    /// <summary>
    /// Normal and Axis stay null until set; Outline holds 3-D corner points.
    /// </summary>
    public double[] Normal { get; set; }
    public double[] Axis { get; set; }
    public List<double[]> Outline { get; set; } = new List<double[]>();
    /// <summary>
    /// Null for parts with no leg breakdown; used for angles and channels.
    /// </summary>
    public List<ScanLeg> Legs { get; set; }
    public double? Length { get; set; }
    public double? Weight { get; set; }
    public string Name { get; set; } = "";

    /// <summary>
    /// True when the geometry was read from the part's solid.
    /// </summary>
    public bool FromSolid { get; set; }

    // Where a composite controlling part drew itself along a bent course, rather than as
    // the flat over-sized slab its SimpleVolume is: the course's 3-D points. Null for every
    // ordinary plate, and for a composite when the read could not be trusted.
    public List<double[]> Path { get; set; }
}

// One leg of a part's cross-section, for outlines — angles and channels.
public sealed class ScanLeg
{
    public double[] Normal { get; set; } = new double[] { 0, 0, 1 };
    public double Width { get; set; }
}
