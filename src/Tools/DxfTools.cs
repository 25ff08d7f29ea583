using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Dxf;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// The obdedor_read_dxf MCP tool: reads a DXF or DWG file on disk, so the agent can copy exact sizes off a reference drawing instead of estimating them
/// from a picture. Tekla is needed only to attach profile candidates to members.
/// </summary>
[McpServerToolType]
public sealed class DxfTools
{
    private readonly ILogger<DxfTools> _logger;
    private readonly TeklaModelService _modelService;

    /// <summary>
    /// Name the tool is registered under.
    /// </summary>
    public const string ToolName = "obdedor_read_dxf";

    /// <summary>
    /// Largest drawing file read, 50 MB.
    /// </summary>
    public const long MaxFileBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Most CAD entities a list may hold; also the largest paging offset.
    /// </summary>
    public const int MaxCadEntities = 2000000;

    /// <summary>
    /// Items per list when the caller gives no limit.
    /// </summary>
    public const int DefaultLimit = 200;

    /// <summary>
    /// Most items per list one call may ask for.
    /// </summary>
    public const int MaxLimit = 2000;

    /// <summary>
    /// Creates the tool with its DI dependencies.
    /// </summary>
    /// <param name="logger">Logger for the tool's diagnostic messages.</param>
    /// <param name="modelService">Opens the model for profile candidates; an error there leaves the file reading untouched.</param>
    public DxfTools(ILogger<DxfTools> logger, TeklaModelService modelService)
    {
        _logger = logger;
        _modelService = modelService;
    }

    /// <summary>
    /// Reads entities from a DXF or DWG file through the MCP transport.
    /// </summary>
    /// <param name="path">Absolute path of the .dxf or .dwg file, e.g. C:\Users\me\Downloads\design.dxf.</param>
    /// <param name="what">Comma-separated lists: summary, plates, members, dimensions, lines, polylines, circles, inserts, blocks, texts, or all. Default summary.</param>
    /// <param name="origin">{x, y} in DXF units, subtracted from every coordinate; 0,0 when omitted.</param>
    /// <param name="scale">Multiplies coordinates after the origin shift (1000 for metres to mm).</param>
    /// <param name="region">{minX, minY, maxX, maxY} in result coordinates: only items inside it.</param>
    /// <param name="regionMode">touching (default) or inside (wholly within the region).</param>
    /// <param name="layers">Only these layers (case-insensitive); omit for every layer.</param>
    /// <param name="blocks">Only these blocks and wildcards; filters inserts, blocks and block geometry.</param>
    /// <param name="expandBlocks">Also return block geometry expanded in place.</param>
    /// <param name="limit">Most items per list, 1 to 2000.</param>
    /// <param name="offset">Items to skip in every list so page 2 reads on.</param>
    /// <param name="widths">With what=members, profile widths in result units (the gap between a member's two lines); omit to detect.</param>
    /// <param name="mergeGap">With what=members, collinear segments this far apart merge into one run.</param>
    /// <returns>Page metadata envelope; the page carries the lists.</returns>
    [McpServerTool(Name = ToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), ToolSearchTerms("read a dxf, open a dxf file, read the design drawing, measure the design drawing, plate sizes from dxf, base plate size from the drawing, dimensions in a dxf, read a dwg, open a dwg file, cad drawing, autocad file, copy sizes from the architect's drawing, reference drawing, blocks and inserts in a dxf, layers of a dxf, bolt holes from dxf, read a drawing file instead of a picture")]
    [Description("Reads a reference drawing saved as DXF or DWG (AutoCAD R14 or newer) so you copy exact sizes instead of estimating them from a picture. Tekla is not needed. When the sheet is also a PDF, read the PDF first and ask this tool only for numbers it lacks (file.pdfs names it); a 3D view is skipped. what picks the lists (default summary: units, extents, layers with entity counts, blocks and insert counts). plates are closed outlines and 4-line rectangles (width x height, area, centre; plateSizes groups equal ones). members are a truss or frame drawn as pairs of parallel lines: centre lines with ends, width, angle, source line ids and, when Tekla runs, profileCandidates (catalog sections of that width). origin is subtracted from every coordinate, then scale multiplies (1000 for a drawing in metres): take a column centre or grid intersection as origin so results read as model coordinates. region is in those result coordinates. Lists are paged: limit items from offset, fewer when the answer would pass about 60,000 characters (counts, truncated, nextOffset). Workflow: tekla://knowledge/reading-dxf.")]
    public DxfReadResultDto ReadDxf(
        [Description("Absolute path of the .dxf or .dwg file, e.g. C:\\Users\\me\\Downloads\\design.dxf. Network (UNC) paths are refused unless config allows the share.")] string path,
        [Description("Comma-separated lists: summary, plates, dimensions (value and text shown), lines, polylines, circles (holes, arcs), inserts (block placements), blocks (definitions; name them in blocks for their geometry), texts, members, or all. Default summary.")] string? what = null,
        [Description("{x, y} in DXF drawing units, subtracted from every coordinate (e.g. a column centre and ground level). Default 0, 0.")] DxfPointInputDto? origin = null,
        [Description("Multiplies coordinates and lengths after the origin shift (1000 for a drawing in metres, 1 for mm). Default 1.")] double scale = 1,
        [Description("{minX, minY, maxX, maxY}: only items in this box, in RESULT coordinates (after origin and scale). Omit for the whole drawing.")] DxfRegionInputDto? region = null,
        [Description("touching (default): items whose extents meet the region; inside: items wholly inside it.")] string? regionMode = null,
        [Description("Only these layers (case-insensitive). Omit for every layer.")] IReadOnlyList<string>? layers = null,
        [Description("Only these blocks (names, * and ? wildcards): filters inserts, blocks and expanded geometry; with what=blocks it also returns their geometry.")] IReadOnlyList<string>? blocks = null,
        [Description("Also list the geometry inside block inserts (lines, outlines, circles, texts) in result coordinates, tagged with the block and insert. Default false.")] bool expandBlocks = false,
        [Description("Most items per list (default 200, max 2000); counts gives the totals.")] int limit = 200,
        [Description("Items to skip in every list: pass nextOffset to read on.")] int offset = 0,
        [Description("With what=members: profile widths in RESULT units, e.g. [100, 50] (the gap between the two lines of a member). Omit to detect.")] IReadOnlyList<double>? widths = null,
        [Description("With what=members: collinear segments this far apart (result units) merge into one run. Default 4 x the largest width, 400 when detecting.")] double? mergeGap = null)
    {
        // Validation, reading, catalog lookup and paging all run inside the runner, so an
        // ArgumentException from any step comes back as the tool's error.
        return OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // Offset is validated apart from the other parameters and set on the record with a
            // with-expression.
            DxfReadRequest request = DxfToolValidation.Request(path, what, origin, scale, region, regionMode, layers, blocks, expandBlocks, limit, widths, mergeGap)
                with { Offset = DxfToolValidation.Offset(offset) };
            // Profile candidates are attached before fitting, so the character budget counts them
            // and a cut page keeps the candidates of the members it holds.
            return DxfAnswerFit.Fit(WithProfileCandidates(DxfReadOperations.Read(request)), offset, DxfAnswerFit.MaxChars);
        });
    }

    /// <summary>
    /// Attaches Tekla's profile catalog of the same width to member runs; an unavailable connection or error leaves the reading untouched.
    /// </summary>
    /// <param name="result">The overview the reader built.</param>
    /// <returns>The overview, with profile candidates when a member run came out and the catalog could be read.</returns>
    private DxfReadResultDto WithProfileCandidates(DxfReadResultDto result)
    {
        // Without a member run no catalog is needed, so Tekla is never contacted for a plain plate
        // or dimension read.
        if (result.Members is not { Count: > 0 })
        {
            return result;
        }

        // 60-second negative-cached connection state: when Tekla is not connected there is no catalog, so a truss drawing does not attempt a connection
        // per call just to learn that. Only positive absence short-circuits (CheckedUtc set and Connected false); unknown still attempts.
        TeklaConnectionState.Snapshot connection = TeklaConnectionState.Current;
        // Example: a failed check 30 s ago skips the connection with a note; one 90 s ago, or a
        // state never checked, tries again.
        if (connection.Connected == false && connection.CheckedUtc is { } checkedUtc && DateTime.UtcNow - checkedUtc < TimeSpan.FromSeconds(60))
        {
            return DxfProfileCandidates.Attach(result, _ => Array.Empty<string>(), "Tekla Structures is not connected, so the catalog was not read");
        }

        // Any failure here, connection or catalog, is turned into a note, so the file reading is
        // still returned.
        try
        {
            (Func<double, IReadOnlyList<string>> candidatesFor, int shapesRead) = ReadCandidateCatalog(DxfProfileCandidates.DistinctWidths(result.Members));
            return DxfProfileCandidates.Attach(result, candidatesFor, null, shapesRead);
        }
        catch (Exception exception)
        {
            // Logged at debug level only, since the caller already gets the reason in the note.
            _logger.LogDebug(exception, "obdedor_read_dxf: profile candidates left out.");
            return DxfProfileCandidates.Attach(result, _ => Array.Empty<string>(), "the catalog could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Kept out of line so Tekla model types are bound only when member runs need a catalog.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private (Func<double, IReadOnlyList<string>> CandidatesFor, int ShapesRead) ReadCandidateCatalog(List<double> widths) =>
        _modelService.Execute(ToolName, model => DxfProfileCandidates.FromCatalog(model, widths));
}

/// <summary>
/// Validation for the obdedor_read_dxf parameters.
/// </summary>
internal static class DxfToolValidation
{
    /// <summary>
    /// Cap on the layers and blocks lists, each checked separately.
    /// </summary>
    private const int MaxNames = 100;

    /// <summary>
    /// Assembles the tool parameters into a request, validating each one. The path must be an absolute .dxf or .dwg that exists on disk.
    /// </summary>
    /// <param name="path">Absolute path of the .dxf or .dwg file.</param>
    /// <param name="what">Comma-separated lists: summary, plates, dimensions, lines, polylines, circles, inserts, blocks, texts, members, or all.</param>
    /// <param name="origin">{x, y} in DXF units, subtracted from every coordinate; 0,0 when omitted.</param>
    /// <param name="scale">Multiplies coordinates after the origin shift.</param>
    /// <param name="region">{minX, minY, maxX, maxY} in result coordinates: only items inside it.</param>
    /// <param name="regionMode">touching (default) or inside.</param>
    /// <param name="layers">Only these layers (case-insensitive); omit for every layer.</param>
    /// <param name="blocks">Only these block names and wildcards.</param>
    /// <param name="expandBlocks">Also expand block inserts into outlines, lines, circles and texts.</param>
    /// <param name="limit">Most items per list.</param>
    /// <param name="widths">With what=members, profile widths in result units (the gap between a member's two lines); omit to detect them.</param>
    /// <param name="mergeGap">With what=members, collinear segments this far apart merge into one run.</param>
    /// <returns>The request, with names trimmed.</returns>
    public static DxfReadRequest Request(string path, string? what, DxfPointInputDto? origin, double scale, DxfRegionInputDto? region, string? regionMode, IReadOnlyList<string>? layers, IReadOnlyList<string>? blocks, bool expandBlocks, int limit, IReadOnlyList<double>? widths = null, double? mergeGap = null)
    {
        string file = RequireDxfFile(path);
        IReadOnlyCollection<string> lists = DxfReadOperations.ParseWhat(what);
        // Default origin is 0,0, so without an origin result coordinates equal drawing coordinates
        // times scale.
        DxfVec origin2 = new(0, 0);
        if (origin is not null)
        {
            ModelEditValidation.RejectUnknownKeys(origin.UnknownKeys, "origin", "x, y (drawing units)");
            // A half-given origin is refused rather than filled with 0, which would silently shift
            // only one axis.
            if (origin.X is null || origin.Y is null)
            {
                throw new ArgumentException("origin needs both x and y (drawing units), e.g. {\"x\": 5605.3, \"y\": -1887.9}.");
            }

            RequireFinite(origin.X.Value, "origin.x");
            RequireFinite(origin.Y.Value, "origin.y");
            origin2 = new(origin.X.Value, origin.Y.Value);
        }

        // Zero or negative scale is refused because it would collapse or mirror the drawing; the
        // upper bound 1e6 matches the widths and mergeGap limits.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0 || scale > 1e6)
        {
            throw new ArgumentException($"scale must be a positive number up to 1000000 (1 for a drawing in mm, 1000 for one in metres); got {scale}.");
        }

        Box2? box = null;
        if (region is not null)
        {
            ModelEditValidation.RejectUnknownKeys(region.UnknownKeys, "region", "minX, minY, maxX, maxY");
            // All four corners are required; a partial box is refused instead of left open on one
            // side.
            if (region.MinX is null || region.MinY is null || region.MaxX is null || region.MaxY is null)
            {
                throw new ArgumentException("region needs minX, minY, maxX and maxY (result coordinates, after origin and scale).");
            }

            RequireFinite(region.MinX.Value, "region.minX");
            RequireFinite(region.MinY.Value, "region.minY");
            RequireFinite(region.MaxX.Value, "region.maxX");
            RequireFinite(region.MaxY.Value, "region.maxY");
            // An inverted box is refused; equal min and max are allowed, which gives a zero-width
            // line or point region.
            if (region.MinX.Value > region.MaxX.Value || region.MinY.Value > region.MaxY.Value)
            {
                throw new ArgumentException("region: minX must not exceed maxX, nor minY maxY.");
            }

            // Built from Empty by adding both corners, so the box holds exactly the given extent.
            Box2 boxValue = Box2.Empty;
            boxValue.Add(new DxfVec(region.MinX.Value, region.MinY.Value));
            boxValue.Add(new DxfVec(region.MaxX.Value, region.MaxY.Value));
            box = boxValue;
        }

        // Null, empty and whitespace all mean touching; comparison is case-insensitive after
        // trimming.
        string mode = (regionMode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode is not ("" or "touching" or "inside"))
        {
            throw new ArgumentException($"regionMode '{regionMode}' is not one of: touching, inside.");
        }

        if (limit is < 1 or > DxfTools.MaxLimit)
        {
            throw new ArgumentException($"limit must be 1 to {DxfTools.MaxLimit}; got {limit}.");
        }

        if (widths is not null)
        {
            // Empty widths is refused rather than taken as "detect": omit the list to detect.
            if (widths.Count == 0 || widths.Count > 12)
            {
                throw new ArgumentException("widths: 1 to 12 profile widths (result units), e.g. [100, 50]; omit it to detect them.");
            }

            foreach (double width in widths)
            {
                if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0 || width > 1e6)
                {
                    throw new ArgumentException($"widths must be positive numbers; got {width}.");
                }
            }
        }

        // A mergeGap of 0 is allowed and means only touching collinear segments merge.
        if (mergeGap is { } gap && (double.IsNaN(gap) || double.IsInfinity(gap) || gap < 0 || gap > 1e6))
        {
            throw new ArgumentException($"mergeGap must be 0 to 1000000 (result units); got {gap}.");
        }

        // Only the string "inside" sets the inside flag; "" and "touching" both give touching.
        return new DxfReadRequest(file, lists, origin2, scale, box, mode == "inside", Names(layers, "layers"), Names(blocks, "blocks"), expandBlocks, limit, widths, mergeGap);
    }

    /// <summary>
    /// Validates the paging offset: any number of pages may be read, one DXF call each.
    /// </summary>
    /// <param name="offset">Items to skip per list.</param>
    /// <returns>The offset.</returns>
    public static int Offset(int offset)
    {
        // Offset has the entity cap as its upper bound, so any page of a list within that cap can
        // be reached.
        if (offset is < 0 or > DxfTools.MaxCadEntities)
        {
            throw new ArgumentException($"offset must be 0 to {DxfTools.MaxCadEntities}; got {offset}.");
        }

        return offset;
    }

    /// <summary>
    /// Checks the path is an existing .dxf or .dwg file, trimmed and backslash-normalized.
    /// </summary>
    /// <param name="path">Absolute path the caller passed.</param>
    /// <returns>The normalized path.</returns>
    public static string RequireDxfFile(string path)
    {
        // Trims spaces, then surrounding quotes, then spaces again, so a pasted "  \"C:\\a.dxf\"
        // " reduces to C:\\a.dxf.
        string trimmed = (path ?? string.Empty).Trim().Trim('"').Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("path is required: the absolute path of the .dxf or .dwg file.");
        }

        // Forward slashes become backslashes before the absolute-path check, so C:/x/a.dxf and
        // C:\\x\\a.dxf are treated alike.
        string full = OutputPathValidation.RequireAbsolute(trimmed.Replace('/', Path.DirectorySeparatorChar), nameof(path));
        string extension = Path.GetExtension(full);
        if (!string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"path must be a .dxf or .dwg file; got '{extension}'.");
        }

        // A folder named like a.dxf passes the extension check, so it is refused here with its own
        // message.
        if (Directory.Exists(full))
        {
            throw new ArgumentException($"'{full}' is a folder, not a drawing file.");
        }

        if (!File.Exists(full))
        {
            throw new ArgumentException($"There is no file at '{full}'.");
        }

        // The size check runs before any read; the message rounds down, so a 50.9 MB file reports
        // 50 MB.
        long length = new FileInfo(full).Length;
        if (length > DxfTools.MaxFileBytes)
        {
            throw new ArgumentException($"'{Path.GetFileName(full)}' is {length / (1024 * 1024)} MB; this tool reads files up to {DxfTools.MaxFileBytes / (1024 * 1024)} MB. Export only the part of the drawing you need.");
        }

        return full;
    }

    /// <summary>
    /// Rejects a value that is not a finite number within a sane drawing range (|x| at most 1e12).
    /// </summary>
    /// <param name="value">The number given.</param>
    /// <param name="name">Parameter name for the message.</param>
    private static void RequireFinite(double value, string name)
    {
        // The 1e12 bound keeps coordinates where doubles still hold sub-millimetre precision after
        // shifting and scaling.
        if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e12)
        {
            throw new ArgumentException($"{name} must be a finite number; got {value}.");
        }
    }

    private static IReadOnlyList<string>? Names(IReadOnlyList<string>? names, string parameter)
    {
        if (names is null)
        {
            return null;
        }

        // An empty list is refused, not taken as "no filter", so the caller is told to omit it for
        // all.
        if (names.Count == 0)
        {
            throw new ArgumentException($"{parameter} is an empty list; omit it for all {parameter}.");
        }

        if (names.Count > MaxNames)
        {
            throw new ArgumentException($"{parameter}: at most {MaxNames} names; got {names.Count}.");
        }

        List<string> trimmed = [];
        foreach (string name in names)
        {
            // Blank names are refused; each kept name is trimmed, and duplicates stay as given.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException($"{parameter} contains an empty name.");
            }

            trimmed.Add(name.Trim());
        }

        return trimmed;
    }
}

/// <summary>
/// Keeps a obdedor_read_dxf overview under an answer budget by returning page 1 of the lists and telling the caller to page on.
/// </summary>
internal static class DxfAnswerFit
{
    /// <summary>
    /// The serialized overview stays under this many characters.
    /// </summary>
    public const int MaxChars = 60000;

    /// <summary>
    /// A page keeps at least this many items per list, however many pages that takes (never a silent drop).
    /// </summary>
    public const int MinItems = 20;

    /// <param name="result">The full overview the reader built.</param>
    /// <param name="offset">Items skipped per list by the call; the next offset is this plus the returned page size.</param>
    /// <param name="maxChars">Serialized character budget.</param>
    /// <returns>The overview unchanged, or page 1 of every list with counts, truncated lists and a next offset filled in.</returns>
    public static DxfReadResultDto Fit(DxfReadResultDto result, int offset, int maxChars)
    {
        // An answer already within budget is returned whole, with no truncation note or next
        // offset.
        if (Size(result) <= maxChars)
        {
            return result;
        }

        int largest = (new[] { result.Lines?.Count, result.Polylines?.Count, result.Circles?.Count, result.Inserts?.Count, result.Blocks?.Count, result.Dimensions?.Count, result.Texts?.Count, result.Plates?.Count, result.Members?.Count }.Max()).GetValueOrDefault();
        // When no list exceeds MinItems, cutting cannot help, so the answer is returned even over
        // budget.
        if (largest <= MinItems)
        {
            return result;
        }

        // Largest page size whose cut overview fits the budget, never below MinItems.
        int low = MinItems;
        // Upper bound is largest-1: any page of largest or more would cut nothing, which was
        // already over budget.
        int high = largest - 1;
        while (low < high)
        {
            // Rounding up keeps the search moving when low and high differ by one; low only ever
            // holds a size that fits, or MinItems.
            int middle = (low + high + 1) / 2;
            if (Size(Cut(result, middle)) <= maxChars)
            {
                low = middle;
            }
            else
            {
                // Example: MinItems 20, largest 500; if 260 is too big, high becomes 259 and the
                // search narrows until low is the largest fitting size.
                high = middle - 1;
            }
        }

        // If even MinItems items do not fit, the page stays at MinItems and the answer goes over
        // budget rather than dropping items.
        int page = low;
        DxfReadResultDto cut = Cut(result, page);
        List<string> truncated = new(result.Truncated ?? Array.Empty<string>());
        void AddName(string name, int? count)
        {
            // A list is marked only if it has items beyond this page; names already set by the
            // reader are not added twice.
            if (count > page && !truncated.Contains(name, StringComparer.Ordinal))
            {
                truncated.Add(name);
            }
        }

        AddName("lines", result.Lines?.Count);
        AddName("polylines", result.Polylines?.Count);
        AddName("circles", result.Circles?.Count);
        AddName("inserts", result.Inserts?.Count);
        AddName("blocks", result.Blocks?.Count);
        AddName("dimensions", result.Dimensions?.Count);
        AddName("texts", result.Texts?.Count);
        AddName("plates", result.Plates?.Count);
        AddName("members", result.Members?.Count);

        // Example: offset 200 with page 150 gives nextOffset 350, the same for every list since
        // each is cut to the same size.
        int nextOffset = offset + page;
        List<string> notes = new(result.Notes ?? Array.Empty<string>())
        {
            string.Format(CultureInfo.InvariantCulture, "This page holds at most {0} items per list so the answer stays near {1:N0} characters; nothing is left out: call again with offset {2} for the next page (truncated names the lists that go on, counts holds the totals), or narrow with region, layers, blocks or what.", page, maxChars, nextOffset),
        };
        return cut with { Truncated = truncated, Notes = notes, NextOffset = nextOffset };
    }

    /// <summary>
    /// Size is the character count of the same JSON the tool returns, so the budget tracks the real
    /// answer.
    /// </summary>
    private static int Size(DxfReadResultDto result) => JsonSerializer.Serialize(result, ToolJson.Options).Length;

    private static DxfReadResultDto Cut(DxfReadResultDto result, int page) => result with
    {
        Lines = First(result.Lines, page),
        Polylines = First(result.Polylines, page),
        Circles = First(result.Circles, page),
        Inserts = First(result.Inserts, page),
        Blocks = First(result.Blocks, page),
        Dimensions = First(result.Dimensions, page),
        Texts = First(result.Texts, page),
        Plates = First(result.Plates, page),
        Members = First(result.Members, page),
    };

    private static IReadOnlyList<T>? First<T>(IReadOnlyList<T>? list, int page)
    {
        // A list at or below the page size is returned as is, keeping its instance and any null.
        if (list is not null && list.Count > page)
        {
            return list.Take(page).ToList();
        }

        return list;
    }
}
