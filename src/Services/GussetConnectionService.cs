using System.Collections.Generic;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services {
    /// <summary>
    /// Immutable input for one gusset connection; defaulted members let callers omit them. Nullable
    /// lengths let a caller leave a length unset instead of forcing a fixed number.
    /// </summary>
    public sealed record GussetConnectionSpec(
        string Primary,
        string Brace,
        double GussetThickness,
        double? BaseLength,
        double BraceEdgeOffset,
        double BraceEndFromFace,
        double BraceEndClearance,
        double BeyondSlot,
        double? SlotLength,
        double SlotClearance,
        double SlotEndClearance,
        double WeldSize,
        bool BraceWeldShop,
        string PlateMaterial,
        bool AllowExisting,
        double MaxEccentricity,
        bool Preview = false,
        bool Sketch = false,
        string Face = "auto",
        double? GussetEdge = null,
        GussetKnifePlateSpec KnifePlate = null,
        IReadOnlyList<string> Braces = null,
        GussetCrossingSpec Crossing = null,
        VectorDto KnifeSideToward = null,
        bool EdgeOffsetDefault = false,
        double? FaceAt = null);

    /// <summary>
    /// Settings for where two crossing braces overlap; LapLength is nullable, so it can be left
    /// unset.
    /// </summary>
    public sealed record GussetCrossingSpec(double Gap, double? LapLength, double EdgeInset);

    /// <summary>
    /// The knife plate between the gusset and the brace, and its bolts: how many along the brace at
    /// which pitch, and for an I/H brace how many rows at which gauge; insertion (in the brace),
    /// firstBolt (from the work point), endDistance (bolt to the knife plate's end),
    /// gussetEndDistance (bolt to the gusset's free edge), braceGap (gusset edge to brace end), width.
    /// </summary>
    public sealed record GussetKnifePlateSpec(
        double Thickness,
        int BoltCount,
        double Pitch,
        double BoltSize,
        string BoltStandard,
        string BoltType,
        int Rows = 1,
        double Gauge = 0,
        BoltOptionsDto BoltOptions = null,
        double? Insertion = null,
        double? FirstBolt = null,
        double EndDistance = 35,
        double GussetEndDistance = 30,
        double BraceGap = 20,
        double? Width = null);
}
