namespace TeklaMcpServer.Models;

// The selector shapes that Graphics.cs and DeleteDrawingObjects.cs name. Only what their comments state
// is written here; the rest carry no members because nothing reads any.

/// <summary>One drawing object by class (Kind: ScreenObject, CircleMark, Graphic, ...) and drawing HANDLE or
/// drawing-scoped Id; Filter ("Source kind" | "Name contains" | "Tag contains") for ScreenObject/CircleMark.</summary>
public sealed record DrawingTargetSelectorRef(string? Kind = null, string? Handle = null, int? Id = null, string? Filter = null);

/// <summary>An existing drawing object a new graphic replaces; the same selector rule as <see cref="DrawingTargetSelectorRef"/>.</summary>
public sealed record ReplacedDrawingObjectRef(string? Kind = null, string? Handle = null, int? Id = null, string? Filter = null);

/// <summary>An offset from the sheet's origin, in sheet coordinates (mm).</summary>
public sealed record SheetPointDto(double X, double Y);

/// <summary>Which drawing a request works on.</summary>
public sealed record DrawingFileSelector;

/// <summary>The tool-call options of a request.</summary>
public sealed record ToolCallOptions;

/// <summary>The tagging options of a new graphic.</summary>
public sealed record TaggingOptionsDto;

/// <summary>The component address of a defined object.</summary>
public sealed record DefineComponentAddressDto;
