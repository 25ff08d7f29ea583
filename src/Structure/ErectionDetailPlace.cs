/*
 * Holds one planned erection-detail place as a mutable data object; Label joins Title and At, and
 * Direction, PlaneNormal and Signature are left out of System.Text.Json output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Structure;

/// <summary>A place in the model that an erection detail is planned for.</summary>
public sealed class ErectionDetailPlace
{
    public string Kind { get; set; } = string.Empty;

    public double[] Point { get; set; } = new double[3];

    [JsonIgnore]
    public double[]? Direction { get; set; }

    [JsonIgnore]
    public double[]? PlaneNormal { get; set; }

    public List<int> Members { get; set; } = new();

    public string At { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Computed on each read rather than stored; a Title of "Splice" with At "A/1" reads "Splice at
    /// A/1".
    /// </summary>
    public string Label => Title + " at " + At;

    public string Why { get; set; } = string.Empty;

    [JsonIgnore]
    public string Signature { get; set; } = string.Empty;
}
