using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>One planar face boundary: outer loop plus its true internal hole loops.</summary>
public sealed class SketchFace {
    /// <summary>
    /// Outer and hole loops share the face's plane; holes are internal openings only.
    /// </summary>
    public List<PointDto> Outer { get; set; } = new();
    public List<List<PointDto>> Holes { get; set; } = new();
}

/// <summary>
/// One drawable, labelable object in the topology. A part, a catalog detail,
/// or one bolt group — never a single bolt hole. GUIDs arrive as strings here.
/// </summary>
public sealed class SketchPart {
    public string Id { get; set; } = string.Empty;
    public string? Guid { get; set; }
    public string Label { get; set; } = string.Empty;
    public string? Role { get; set; }
    public string? Profile { get; set; }

    /// <summary>"member", "detail" or "weld" — one glyph language per kind.</summary>
    public string Kind { get; set; } = "member";

    /// <summary>
    /// Model millimetres. Carried for the local composer and tag payloads.
    /// </summary>
    public List<SketchFace> Faces { get; set; } = new();
    /// <summary>
    /// Names where Faces came from; defaults to "solid".
    /// </summary>
    public string GeometrySource { get; set; } = "solid";

    /// <summary>Straight line for a beam/detail; null for a plate.</summary>
    public List<PointDto>? ReferenceLine { get; set; }

    /// <summary>Constant cross-section loops for swept profile minipictures.</summary>
    public List<List<PointDto>>? SectionLoops { get; set; }

    /// <summary>Lower label priority is more essential.</summary>
    public int? LabelPriority { get; set; }

    /// <summary>True for a labelled selection or context.sel entry. This is not authority to draw structure.</summary>
    public bool Highlight { get; set; }
}

public sealed class SketchBolt {
    public string? Guid { get; set; }
    public string GroupId { get; set; } = string.Empty;
    public PointDto Position { get; set; } = new(0, 0, 0);
    public PointDto? Axis { get; set; }
    /// <summary>
    /// Default diameter is 20 when none is supplied.
    /// </summary>
    public double Diameter { get; set; } = 20;
    public double? Length { get; set; }
    public string? GroupLabel { get; set; }

    /// <summary>True for holes/cutouts with no fastener.</summary>
    public bool HolesOnly { get; set; }

    /// <summary>Shared nominal size for a hole occurrence.</summary>
    public double? HoleDiameter { get; set; }

    /// <summary>Collapse count and nominal diameter into one chip.</summary>
    public static string HolesLabel(int count, double holeDiameter) =>
        $"{count} {(count == 1 ? "hole" : "holes")} Ø{holeDiameter.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}";
}

public sealed class SketchWeld {
    public string Id { get; set; } = string.Empty;
    public string? Guid { get; set; }
    public List<PointDto> Points { get; set; } = new();
    public string? Label { get; set; }

    public string? TypeAbove { get; set; }
    public string? TypeBelow { get; set; }
    public double SizeAbove { get; set; }
    public double SizeBelow { get; set; }

    /// <summary>MainObject Identifier GUID; null when the weld has no owning members.</summary>
    public string? MainId { get; set; }
    /// <summary>
    /// Secondary member GUID, paired with MainId.
    /// </summary>
    public string? SecondaryId { get; set; }

    public bool SymbolOff { get; set; }

    /// <summary>
    /// Returns a copy carrying the new points and every other field; the original weld is left
    /// unchanged. A field added to SketchWeld must also be copied here or it is lost.
    /// </summary>
    public SketchWeld WithPoints(List<PointDto> points) {
        return new SketchWeld {
            Id = Id,
            Guid = Guid,
            Points = points,
            Label = Label,
            TypeAbove = TypeAbove,
            TypeBelow = TypeBelow,
            SizeAbove = SizeAbove,
            SizeBelow = SizeBelow,
            MainId = MainId,
            SecondaryId = SecondaryId,
            SymbolOff = SymbolOff,
        };
    }
}

public sealed class SketchGridLine {
    public string Label { get; set; } = string.Empty;
    public PointDto A { get; set; } = new(0, 0, 0);
    public PointDto B { get; set; } = new(0, 0, 0);
}

public sealed class SketchLevel {
    public string Label { get; set; } = string.Empty;
    public double Z { get; set; }
}

public sealed class SketchDimension {
    /// <summary>
    /// Dimension tier; points are the measured stations along the given direction, drawn on the
    /// named side.
    /// </summary>
    public int Tier { get; set; }
    public List<PointDto> Points { get; set; } = new();
    public string Direction { get; set; } = "vertical";
    public string Side { get; set; } = "right";
}

public sealed class SketchScene {
    public List<SketchPart> Parts { get; set; } = new();
    public List<SketchBolt> Bolts { get; set; } = new();
    public List<SketchWeld> Welds { get; set; } = new();
    public List<SketchGridLine> GridLines { get; set; } = new();
    public List<SketchLevel> Levels { get; set; } = new();
    public List<SketchDimension> Dimensions { get; set; } = new();
    public List<SketchOmitted> Omitted { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

public sealed class SketchView {
    /// <summary>
    /// View kind, "iso" by default; the axes span the page plane from Origin.
    /// </summary>
    public string Kind { get; set; } = "iso";
    public PointDto Origin { get; set; } = new(0, 0, 0);
    public PointDto AxisX { get; set; } = new(1, 0, 0);
    public PointDto AxisY { get; set; } = new(0, 1, 0);
    public bool Cut { get; set; }

    /// <summary>
    /// Depth limits in front of and behind the view plane; null leaves that side unbounded by these
    /// fields.
    /// </summary>
    public double? DepthFront { get; set; }
    public double? DepthBehind { get; set; }

    /// <summary>
    /// Frame selects which part of the scene the view covers; "all" by default.
    /// </summary>
    public string Frame { get; set; } = "all";
    public bool BeyondLighter { get; set; } = true;
    public string Description { get; set; } = string.Empty;
}

public sealed class SketchOptions {
    /// <summary>
    /// Output width in pixels; height is capped at MaxHeightPx.
    /// </summary>
    public int WidthPx { get; set; } = 1200;
    public int MaxHeightPx { get; set; } = 1600;
    public bool Labels { get; set; } = true;
    public bool Grids { get; set; } = true;
    public bool Levels { get; set; } = true;
    public bool Bolts { get; set; } = true;
    public bool Welds { get; set; } = true;
    public bool HiddenLines { get; set; } = true;
    public bool Decorations { get; set; } = true;

    /// <summary>Server-only diagnostic; not a public tool parameter.</summary>
    public bool WeldSymbols { get; set; }
    /// <summary>Server-only browser preference; not a public tool parameter.</summary>
    public bool LabelEachOnce { get; set; }
    /// <summary>Server-only browser label cap; not a public tool parameter.</summary>
    public int MaxLabels { get; set; }
    /// <summary>
    /// Fixed scale when set; null lets the renderer choose one.
    /// </summary>
    public double? PxPerMm { get; set; }
}

public sealed class SketchOmitted {
    public string Id { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string? Label { get; set; }
}

public sealed class SketchLegendItem {
    public string Id { get; set; } = string.Empty;
    public string? Guid { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Role { get; set; }
    public string? Profile { get; set; }
    /// <summary>
    /// DrawnAs takes "visible" or "cut" among its values, and SketchLegendCap ranks visible first,
    /// cut second, any other value last.
    /// </summary>
    public string DrawnAs { get; set; } = "visible";
    /// <summary>
    /// A null LabelX means no label was placed; SketchLegendCap drops such items first.
    /// </summary>
    public int? LabelX { get; set; }
    public int? LabelY { get; set; }
    public int AnchorX { get; set; }
    public int AnchorY { get; set; }
    public bool LabelMoved { get; set; }
    public string? View { get; set; }
}

public sealed class SketchFrameInfo {
    public string Kind { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public PointDto Origin { get; set; } = new(0, 0, 0);
    public PointDto AxisX { get; set; } = new(1, 0, 0);
    public PointDto AxisY { get; set; } = new(0, 1, 0);
    /// <summary>
    /// Unit direction toward the viewer, completing the frame with AxisX and AxisY.
    /// </summary>
    public PointDto TowardViewer { get; set; } = new(0, 0, 1);
    public double OriginPxX { get; set; }
    public double OriginPxY { get; set; }
    public string Frame { get; set; } = "all";
    public double? CutAt { get; set; }

    /// <summary>
    /// Page-frame extents of the cropped view window, in model millimetres,
    /// so a caller can map a pixel back to a model point.
    /// </summary>
    public double UMin { get; set; }
    /// <summary>
    /// UMax and VMax bound the window together with UMin and VMin; the pixel origin is given by
    /// OriginPxX and OriginPxY.
    /// </summary>
    public double UMax { get; set; }
    public double VMin { get; set; }
    public double VMax { get; set; }

    public double? DepthFront { get; set; }
    public double? DepthBehind { get; set; }
}

public sealed class SketchLegend {
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double PxPerMm { get; set; }
    public int ScaleOneTo { get; set; }
    /// <summary>
    /// These three stay null unless SketchLegendCap trims the legend, and are then omitted from the
    /// serialized output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ItemsNotListed { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ItemCounts { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OmittedNotListed { get; set; }
    /// <summary>
    /// Time spent rendering, in milliseconds.
    /// </summary>
    public long RenderMs { get; set; }
    /// <summary>
    /// Size of the PNG in bytes.
    /// </summary>
    public int ImageBytes { get; set; }
    public List<SketchFrameInfo> Views { get; set; } = new();
    public List<SketchLegendItem> Items { get; set; } = new();
    public List<SketchOmitted> Omitted { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Key for this legend; empty by default.
    /// </summary>
    public string Key { get; set; } = string.Empty;
}

public sealed class SketchImage {
    /// <summary>
    /// Encoded PNG bytes; empty array by default, never null on construction.
    /// </summary>
    public byte[] Png { get; set; } = Array.Empty<byte>();
    public SketchLegend Legend { get; set; } = new();
}
