/*
 * Backs three MCP tools: two rank catalog entries (server tools, then the installation's
 * attributes) for a plain-language query, and one resolves any registered tool by name to describe
 * or invoke it. Find-tools marks each hit as advertised or not and gathers the groups of
 * unadvertised hits into the next steps its message offers. Find-attributes checks an optional
 * object type against the catalog's own list before searching. Call-tool resolves the name through
 * the group registry and turns its arguments into a dictionary. It then applies the alias, schema,
 * licence and edition checks in that order, invokes the target with a new request context and
 * reshapes the result. Invocation failures come back as McpException, keeping a nested
 * McpException's message for the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Semantic;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Licensing;
using TeklaMcpServer.Services.OfficeCatalog;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Semantic discovery over the server's tools and the installation's attributes.
/// obdedor_find_tools ranks tools by meaning and says which group holds each one and whether it is
/// advertised; obdedor_find_attributes ranks exact Tekla attribute names read from the installation's
/// environment files; obdedor_call_tool describes or invokes any registered tool by name, applying the
/// same argument, licence and edition checks a direct call gets.
/// </summary>
[McpServerToolType]
public sealed class SemanticSearchTools
{
    /// <summary>
    /// Bounds for the limit argument of both search tools; a value outside them is clamped, not
    /// refused.
    /// </summary>
    private const int MinLimit = 1;
    private const int MaxLimit = 25;

    private readonly ToolSearchService _toolSearch;
    private readonly AttributeSearchService _attributeSearch;
    /// <summary>
    /// Used to ask whether a tool is advertised, to resolve a name to an invocable tool and its
    /// group, to list every tool name, and to ask whether groups can be enabled at runtime.
    /// </summary>
    private readonly ToolGroupRegistry _registry;
    /// <summary>
    /// Applied to every result that call-tool gets back from an invoked tool, together with that
    /// tool's name and arguments.
    /// </summary>
    private readonly ViewAutoFit _viewAutoFit;
    /// <summary>
    /// The three settings objects are read only to build the shared-library sources for find-tools.
    /// </summary>
    private readonly ConnectionPluginSettings _pluginSettings;
    private readonly OfficeCatalogSettings _catalogSettings;
    private readonly ConnectionLibrarySettings _librarySettings;
    private readonly ILogger<SemanticSearchTools> _logger;

    public SemanticSearchTools(
        ToolSearchService toolSearch,
        AttributeSearchService attributeSearch,
        ToolGroupRegistry registry,
        ViewAutoFit viewAutoFit,
        ConnectionPluginSettings pluginSettings,
        OfficeCatalogSettings catalogSettings,
        ConnectionLibrarySettings librarySettings,
        ILogger<SemanticSearchTools> logger)
    {
        _toolSearch = toolSearch;
        _attributeSearch = attributeSearch;
        _registry = registry;
        _viewAutoFit = viewAutoFit;
        _pluginSettings = pluginSettings;
        _catalogSettings = catalogSettings;
        _librarySettings = librarySettings;
        _logger = logger;
    }

    [McpServerTool(Name = "obdedor_find_tools", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Finds tools by described job without loading their definitions. " +
                 "Say what you want in plain language ('export drawings to PDF', 'how much steel is " +
                 "in the model') and it returns matching tool names, what each does and THE GROUP THAT " +
                 "HOLDS EACH ONE. Use it first whenever you need a tool you have not been given: only " +
                 "some tools are advertised (all of them cost ~410 KB of context per request). A result " +
                 "with loaded=false is still usable: obdedor_call_tool(tool, describe=true) for its schema, " +
                 "then obdedor_call_tool(tool, arguments). Matching is by meaning, so describe the goal, not a " +
                 "tool name; results are ranked advice, read each summary. Common write-tool parameters: " +
                 "dryRun validates and changes nothing; commit=false leaves changes pending (not drawn in " +
                 "views, not an undo step) until commit=true or obdedor_commit_changes; guids omitted means " +
                 "the current Tekla selection. Runs nothing in Tekla.")]
    public ToolSearchResultDto FindTools(
        [Description("What you want to do, in plain language, e.g. 'export drawings to PDF'.")] string query,
        [Description("How many results to return, 1-25. Default 8.")] int limit = 8)
    {
        return OutputToolRunner.Run(_logger, "obdedor_find_tools", () =>
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentException("query is required: describe what you want to do, e.g. 'export drawings to PDF'.");

            // For example, a limit of 0 becomes 1, 40 becomes 25, and the default 8 passes through
            // unchanged.
            var clamped = limit < MinLimit ? MinLimit : limit > MaxLimit ? MaxLimit : limit;
            var hits = _toolSearch.Search(query, clamped);

            // The logged query is cut to 200 characters plus an ellipsis, and the first hit's
            // score is formatted to three decimals in the invariant culture, or shown as '-' when
            // there are no hits.
            _logger.LogInformation(
                "obdedor_find_tools query \"{Query}\": {Count} hit(s), top {Top} (score {Score}).",
                query.Length > 200 ? query.Substring(0, 200) + "..." : query,
                hits.Count,
                hits.Count > 0 ? hits[0].Item.Name : "none",
                hits.Count > 0 ? Math.Round((double)hits[0].Score, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "-");

            var dtos = new List<ToolSearchHitDto>(hits.Count);
            // Holds groups in first-seen order without duplicates; for example, hits in groups A
            // (advertised), B, B and C give [B, C].
            var groupsToEnable = new List<string>();
            foreach (var hit in hits)
            {
                // This flag becomes Loaded in the result, so loaded=false means the tool can be
                // reached only through call-tool or by enabling its group.
                var advertised = _registry.IsToolAdvertised(hit.Item.Name);

                // Searching a spec that is already advertised must not register as a request for it.
                if (!advertised && !groupsToEnable.Contains(hit.Item.Group))
                    groupsToEnable.Add(hit.Item.Group);

                dtos.Add(new ToolSearchHitDto(
                    Tool: hit.Item.Name,
                    Group: hit.Item.Group,
                    Loaded: advertised,
                    Summary: hit.Item.Summary,
                    Score: Math.Round(hit.Score, 3)));
            }

            // The gap hint is appended whichever case BuildMessage picked, including the no-match
            // case.
            var message = BuildMessage(dtos, groupsToEnable) + " None does the job? obdedor_report_gap records it.";

            // Before the generic result, so it survives the assistant skipping past the envelope; it is
            // about the results, which are already in hand.
            var retired = RetiredTools.NoteForQuery(query);
            if (retired is not null) message = retired + " " + message;

            // Empty while sharing is off.
            var shared = SharingSettings.Current.Enabled
                ? SharedLibrarySearch.QuickHits(
                    new SharedLibrarySources(_pluginSettings, _catalogSettings, _librarySettings),
                    query,
                    3)
                : new List<SharedLibraryHitDto>();
            // Appended last, so the message reads: retired note, generic guidance, gap hint, then
            // the shared-library count, which uses 'entry' only when the count is exactly one.
            if (shared.Count > 0)
                message += $" Shared by colleagues: {shared.Count} " +
                           $"{(shared.Count == 1 ? "entry" : "entries")} in sharedLibrary; " +
                           "obdedor_shared_library action=search lists more.";

            // SharedLibrary is null rather than an empty list both when sharing is off and when
            // nothing matched.
            return new ToolSearchResultDto(
                Query: query,
                Results: dtos,
                CatalogSize: _toolSearch.CatalogSize,
                GroupsToEnable: groupsToEnable,
                Message: message,
                SharedLibrary: shared.Count == 0 ? null : shared);
        });
    }

    [McpServerTool(Name = "obdedor_find_attributes", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Finds the exact Tekla attribute name for something described in plain language. " +
                 "Almost every property, takeoff, filter and report tool on this server needs an exact " +
                 "name — WEIGHT_NET, BOLT_FULL_NAME, CAST_UNIT_POS — so USE THIS INSTEAD OF GUESSING one. " +
                 "Ask for what you want ('net weight excluding coating', 'bolt name from the catalog', " +
                 "'the mark of a precast unit') and it returns ranked names with their data type, what they " +
                 "measure and the unit, plus the object types each is defined for. Narrow with objectType " +
                 "(PART, ASSEMBLY, BOLT, CAST_UNIT, REBAR, WELD, DRAWING, PROJECT, ...) when you know what " +
                 "you are reading from. The list comes from THIS Tekla installation's own environment files, " +
                 "so every name returned really exists here — but a name existing does not guarantee the " +
                 "open model has a value for it. Matching is by meaning, so results are ranked advice: read " +
                 "the description and unit before choosing. Reads files only; runs nothing in Tekla and needs " +
                 "no model open.")]
    public AttributeSearchResultDto FindAttributes(
        [Description("What you are looking for, in plain language, e.g. 'net weight excluding coating'.")] string query,
        [Description("How many results to return, 1-25. Default 10.")] int limit = 10,
        [Description("Optional content type to restrict to, e.g. 'PART', 'ASSEMBLY', 'BOLT'.")] string? objectType = null)
    {
        return OutputToolRunner.Run(_logger, "obdedor_find_attributes", () =>
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentException("query is required: describe the value you want, e.g. 'net weight excluding coating'.");

            // Same clamping as find-tools, but the default here is 10.
            var clamped = limit < MinLimit ? MinLimit : limit > MaxLimit ? MaxLimit : limit;
            // A whitespace-only objectType counts as omitted; otherwise it is trimmed, so ' bolt '
            // becomes 'bolt'. It is checked case-insensitively against the catalog's types but
            // passed to Search in the caller's casing.
            var type = string.IsNullOrWhiteSpace(objectType) ? null : objectType.Trim();

            // An unknown type is a caller's mistake, not an empty catalog: naming the real types is the
            // whole recovery.
            if (type is not null && type.Length > 0 &&
                !_attributeSearch.ObjectTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"Unknown objectType '{type}'. This installation defines: {string.Join(", ", _attributeSearch.ObjectTypes)}.");

            // Each hit's score is rounded to three decimals, for example 0.81274 becomes 0.813.
            var hits = _attributeSearch
                .Search(query, clamped, type)
                .Select(hit => new AttributeSearchHitDto(
                    Attribute: hit.Item.Name,
                    DataType: hit.Item.DataType,
                    UnitType: hit.Item.UnitType,
                    Unit: hit.Item.Unit,
                    ObjectTypes: hit.Item.ObjectTypes,
                    Description: hit.Item.Description,
                    Score: Math.Round(hit.Score, 3)))
                .ToList();

            // Picks one of three messages: no hits without a type, no hits with a type (suggesting
            // the type be dropped), or guidance that names are exact.
            var message = hits.Count == 0
                ? type is null
                    ? "No attribute matched. Try describing the value differently."
                    : $"No attribute matched for objectType '{type}'. Try without objectType, or describe the value differently."
                : "Pass the chosen attribute name to the tool that needs it. Names are exact and case-sensitive to Tekla.";

            // CatalogSize counts every attribute in the catalog, not only those defined for the
            // requested object type.
            return new AttributeSearchResultDto(
                Query: query,
                ObjectType: type,
                Results: hits,
                CatalogSize: _attributeSearch.Catalog.Attributes.Count,
                Message: message);
        });
    }

    [McpServerTool(Name = "obdedor_call_tool", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true)]
    [Description("Calls ANY tool on this server, including ones missing from your tool list. " +
                 "This is how you use a tool that obdedor_find_tools reported with loaded=false: you do NOT need " +
                 "it to be loaded, and you do NOT need the server reconfigured or restarted. " +
                 "Two steps. First call obdedor_call_tool(tool='<name>', describe=true) to get that tool's full " +
                 "description and JSON input schema — do this before calling any tool you have not been given, " +
                 "because the summary from obdedor_find_tools does not list its parameters. Then call " +
                 "obdedor_call_tool(tool='<name>', arguments={...}) with arguments matching that schema, and you " +
                 "get exactly what the tool itself would return. Every rule of the underlying tool still " +
                 "applies unchanged: dry runs, confirm flags, per-call caps and macro guards are enforced " +
                 "here too, so this grants no permission you did not already have. For a tool that IS in your " +
                 "list, call it directly — this only adds a round trip. " +
                 "As on a direct call, 'guid' for a tool that takes 'guids' (and a one-item 'guids' for a " +
                 "tool that takes 'guid'), and 'limit' for 'maxResults' either way, are read as the tool's " +
                 "own name and reported in the result's argumentAliases; other unknown names are refused.")]
    public async Task<CallToolResult?> CallTool(
        RequestContext<CallToolRequestParams> context,
        [Description("The exact tool name, e.g. 'obdedor_insert_component'. Get it from obdedor_find_tools.")] string? tool = null,
        [Description("Arguments matching the tool's input schema. Omit when describe is true.")] JsonElement? arguments = null,
        [Description("True returns the tool's description and input schema instead of calling it. Do this first.")] bool describe = false,
        [Description("Up to 10 names, with describe, instead of tool.")] List<string?>? tools = null,
        CancellationToken cancellationToken = default)
    {
        // The batch form is taken whenever tools is non-null, even for an empty list, which the
        // count check then refuses.
        if (tools is not null)
        {
            // Describes several tools in one call. One name that fails does not fail the call:
            // an unresolved entry carries its refusal beside the names that did resolve.
            if (!describe || arguments is not null || tool is not null)
                throw new McpException("tools is only for describe=true, without tool or arguments.");
            // For example, eleven names are refused outright rather than describing the first ten.
            if (tools.Count == 0 || tools.Count > 10)
                throw new McpException($"tools needs 1 to 10 names (got {tools.Count}).");

            var described = new List<object>(tools.Count);
            foreach (var entry in tools)
            {
                // A null entry becomes an empty name and is resolved like any other, so it gets
                // its own row instead of stopping the batch.
                var trimmed = (entry ?? string.Empty).Trim();
                try
                {
                    // Only McpException is caught per entry. ResolveTool throws that type for a
                    // self-call, a retired name and an unknown name, while any other exception
                    // still fails the whole call.
                    var resolved = ResolveTool(trimmed).Description;
                    described.Add(new ToolDescriptionRow(trimmed, resolved.Tool, resolved.Group, resolved.Advertised, resolved.Description, resolved.InputSchema, null));
                }
                catch (McpException ex)
                {
                    // A failed row keeps the trimmed name and the refusal text; its other fields
                    // are null, so DescribeOptions leaves them out.
                    described.Add(new ToolDescriptionRow(trimmed, null, null, null, null, null, ex.Message));
                }
            }

            // Rows are wrapped under a 'tools' property in the order the names were given, with
            // duplicates kept.
            return Describe(new { tools = described });
        }

        if (string.IsNullOrWhiteSpace(tool))
            throw new McpException("tool is required (or tools with describe=true). Get names from obdedor_find_tools.");
        // The name is trimmed before resolution, so ' obdedor_x ' resolves as 'obdedor_x'.
        string name = tool.Trim();
        // Resolution throws before anything runs when the name is call-tool itself, retired or
        // unknown, so describing a bad name fails as well.
        var (description, target, group) = ResolveTool(name);
        bool advertised = description.Advertised;

        if (describe)
        {
            _logger.LogDebug("obdedor_call_tool described {Tool} (group {Group}, advertised={Advertised}).", name, group, advertised);

            // Describe returns before any argument handling, so arguments passed alongside
            // describe=true are ignored.
            return Describe(new ToolDescriptionDto(
                Tool: target.ProtocolTool.Name,
                Group: group,
                Advertised: advertised,
                Description: target.ProtocolTool.Description ?? "",
                InputSchema: target.ProtocolTool.InputSchema));
        }

        _logger.LogInformation("obdedor_call_tool -> {Tool} (group {Group}, advertised={Advertised}).", name, group, advertised);

        if (arguments is { } raw)
        {
            // The raw JSON goes only to the debug log, cut to its first 4,000 characters.
            string rawText = raw.GetRawText();
            _logger.LogDebug("obdedor_call_tool {Tool} arguments: {Arguments}", name,
                rawText.Length <= 4_000 ? rawText : rawText.Substring(0, 4_000) + "...");
        }

        // Receives the note for a string-wrapped object; alias notes are added after it.
        var notes = new List<string>(capacity: 1);
        IDictionary<string, JsonElement>? innerArguments = ToArgumentDictionary(arguments, notes);

        // Apply gets the target's protocol name, its schema and the dictionary; a non-null Refusal
        // stops the call before the schema, licence and edition checks and before invocation.
        var paramAliases = ToolArgumentAliases.Apply(target.ProtocolTool.Name, target.ProtocolTool.InputSchema, innerArguments);
        if (paramAliases.Refusal is not null)
            throw new McpException(paramAliases.Refusal + " Call obdedor_call_tool(tool='" + name + "', describe=true) for the schema.");

        // These notes are what Annotate attaches to the result; the log line below also includes
        // paramAliases.All.
        var allNotes = notes.Count == 0 ? paramAliases.Notes : notes.Concat(paramAliases.Notes).ToList();
        if (paramAliases.All.Count > 0 || notes.Count > 0)
            _logger.LogInformation("obdedor_call_tool -> {Tool}: {Notes}", name, string.Join(" ", notes.Concat(paramAliases.All)));

        // Only the argument names are checked, not their values; with no arguments the key set
        // passed is null.
        var problem = ToolArgumentCheck.FindProblem(target, innerArguments?.Keys);
        if (problem is not null)
            throw new McpException(problem + " Call obdedor_call_tool(tool='" + name + "', describe=true) for the schema.");

        // The invocation path invokes a tool directly rather than through the advertised pipeline,
        // so every check that pipeline applies has to be applied here too.
        var licenceRefusal = Licence.FeatureRefusal(target.ProtocolTool.Name);
        // The licence refusal comes before the edition gate, so an unlicensed call never sets the
        // edition scope.
        if (licenceRefusal is not null) throw new McpException(licenceRefusal);

        // Tools gated by edition read the scope inside their own body, so it is set before the
        // invocation, as it is for every directly advertised tool.
        if (TeklaEditions.AnyGate(target.ProtocolTool.Name, innerArguments))
            EditionGateScope.Set(TeklaConfiguration.Refusal(target.ProtocolTool.Name, innerArguments));

        // The inner request carries the resolved protocol name rather than the caller's typed
        // name, together with the converted dictionary.
        var innerRequest = new CallToolRequestParams
        {
            Name = target.ProtocolTool.Name,
            Arguments = innerArguments,
        };

        // The outer server and JSON-RPC request are reused with the new parameters, so the target
        // runs within the same client request.
        var innerContext = new RequestContext<CallToolRequestParams>(context.Server, context.JsonRpcRequest, innerRequest);

        try
        {
            var result = await target.InvokeAsync(innerContext, cancellationToken).ConfigureAwait(false);
            // ViewAutoFit sees the same arguments the tool received and may replace the result
            // before the notes are attached.
            result = _viewAutoFit.After(target.ProtocolTool.Name, innerArguments, result);

            // Annotating the outer result keeps the reshape out of the inner tool's
            // structuredContent.
            return ToolArgumentAliases.Annotate(result, allNotes);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A bad input is a caller mistake, not a server fault: keep it as the message the
            // caller can act on rather than logging an error and burying it in a wrapper.
            var refusal = FirstMcpException(ex);
            // A refusal is logged at debug level only, while an unexpected failure is logged as an
            // error with the exception.
            if (refusal is not null)
            {
                _logger.LogDebug("obdedor_call_tool: {Tool} refused: {Message}", name, refusal.Message);
            }
            else
            {
                _logger.LogError(ex, "obdedor_call_tool: {Tool} failed.", name);
            }

            // A nested refusal is rethrown with its own message, without the call-tool prefix, and
            // with the original exception kept as inner.
            var argumentProblem = refusal;
            if (argumentProblem is not null)
                throw new McpException(argumentProblem.Message, ex);

            // An assembly load failure is described in full; anything else reports its innermost message.
            var text = TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex)
                ? TeklaRuntimeDiagnostics.Describe(ex)
                : Unwrap(ex).Message;
            // Other failures are prefixed with the tool name, for example "obdedor_x (called
            // through obdedor_call_tool) failed: <innermost message>".
            throw new McpException(name + " (called through obdedor_call_tool) failed: " + text, ex);
        }
    }

    /// <summary>
    /// Follows InnerException links from the outermost exception inward and returns the first
    /// McpException it meets. An AggregateException is followed only through its InnerException,
    /// which is its first inner exception.
    /// </summary>
    private static McpException? FirstMcpException(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is McpException mcpEx)
            {
                return mcpEx;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the deepest exception in the InnerException chain, or the exception itself when it
    /// has no inner one.
    /// </summary>
    private static Exception Unwrap(Exception exception)
    {
        var current = exception;
        while (current.InnerException is { } inner)
        {
            current = inner;
        }

        return current;
    }

    /// <summary>
    /// Names the closest catalog entries for a name that matched nothing.
    /// </summary>
    /// <remarks>
    /// A candidate qualifies when it shares a case-insensitive prefix of at least eight characters
    /// with the name, or contains the name; the three with the longest shared prefix are returned.
    /// </remarks>
    internal static IReadOnlyList<string> Closest(string name, IReadOnlyList<string> known)
    {
        // Returning early also stops the containment test from matching every candidate, since
        // IndexOf of an empty string returns 0.
        if (string.IsNullOrEmpty(name))
        {
            return Array.Empty<string>();
        }

        // For the name 'export_pdf', the candidate 'obdedor_export_pdf' shares no prefix but
        // contains the name, so it qualifies with Shared 0. The ordering is stable, so candidates
        // with equal Shared keep their catalog order.
        return known
            .Select(candidate => (Candidate: candidate, Shared: SharedPrefixLength(name, candidate)))
            .Where(candidate => candidate.Shared >= 8 ||
                                candidate.Candidate.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(candidate => candidate.Shared)
            .Take(3)
            .Select(candidate => candidate.Candidate)
            .ToList();
    }

    /// <summary>
    /// Counts matching leading characters ignoring case; for 'obdedor_export' and
    /// 'OBDEDOR_EXPORT_PDF' it is 15, the length of the shorter one.
    /// </summary>
    private static int SharedPrefixLength(string a, string b)
    {
        // Comparing 'Obdedor_A' with 'obdedor_b' gives 8: the first eight characters match
        // ignoring case, then 'a' and 'b' differ.
        var limit = Math.Min(a.Length, b.Length);
        var index = 0;

        while (index < limit && char.ToLowerInvariant(a[index]) == char.ToLowerInvariant(b[index]))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// obdedor_call_tool's arguments as the dictionary the inner request carries. A whole-object JSON
    /// string is read as that object and noted; anything else that is not an object is refused.
    /// </summary>
    private static IDictionary<string, JsonElement>? ToArgumentDictionary(
        JsonElement? arguments,
        List<string> notes)
    {
        // Missing, undefined or JSON null arguments give a null dictionary, so the tool is invoked
        // with no arguments rather than an empty object.
        if (arguments is null ||
            arguments.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        JsonElement root = arguments.Value;
        // A string whose content is a whole JSON object, such as "{\"limit\":5}", is unwrapped
        // once, and a note is recorded so the caller learns it was converted.
        if (root.ValueKind == JsonValueKind.String && ToolArgumentAliases.TryReadObjectString(root, out JsonElement inner))
        {
            root = inner;
            notes.Add(ToolArgumentAliases.ObjectStringNote("arguments"));
        }

        // Arrays, numbers, booleans and strings that are not whole objects are refused, and the
        // message names the kind that was received.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new McpException("arguments must be a JSON object of parameter names to values, but was " + root.ValueKind + "." + ToolArgumentAliases.NotAnObjectHint("arguments", root.ValueKind) + " Call obdedor_call_tool(tool='...', describe=true) to see the expected schema.");
        }

        // Keys are case-sensitive, and a name repeated in the JSON keeps its last value because
        // the indexer overwrites.
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            result[property.Name] = property.Value;
        }

        return result;
    }

    /// <summary>
    /// Every path other than a registry hit throws McpException, so a caller either gets all three
    /// values or an explanation it can pass on.
    /// </summary>
    private (ToolDescriptionDto Description, McpServerTool Target, string Group) ResolveTool(string name)
    {
        // Calling the invoker by name would be undefined, and refusing it is cheaper than finding out.
        if (string.Equals(name, "obdedor_call_tool", StringComparison.OrdinalIgnoreCase))
            throw new McpException("obdedor_call_tool cannot call itself. Pass the name of the tool you actually want.");

        // The registry lookup comes before the retired check, so a registered tool wins over a
        // retired entry with the same name.
        if (_registry.TryGetTool(name, out var target, out var group, out var advertised))
            return (new ToolDescriptionDto(target.ProtocolTool.Name, group, advertised, target.ProtocolTool.Description ?? string.Empty, target.ProtocolTool.InputSchema), target, group);

        // A retired name is logged as a warning with its replacement and refused with the text
        // RetiredTools builds for it.
        if (RetiredTools.TryGet(name, out var retired))
        {
            _logger.LogWarning("obdedor_call_tool: retired tool {Tool} requested; replacement is {Replacement}.", name, retired.Replacement);
            throw new McpException(RetiredTools.Refusal(name, retired));
        }

        // The unknown-name message gives the total count from AllToolNames and, when any qualify,
        // up to three neighbours from Closest.
        var known = _registry.AllToolNames();
        var neighbours = Closest(name, known);

        // Guided rather than a bare unknown-tool error: it names likely neighbours or points at discovery.
        throw new McpException(
            $"No tool named '{name}'. " +
            (neighbours.Count > 0
                ? "Did you mean: " + string.Join(", ", neighbours) + "?"
                : "Call obdedor_find_tools with a description of what you want to do to find the right name.") +
            $" This server knows {known.Count} tools.");
    }

    /// <summary>
    /// Built once and shared by every describe response.
    /// </summary>
    private static readonly JsonSerializerOptions DescribeOptions = DescribeOptionsFor();

    private static JsonSerializerOptions DescribeOptionsFor()
    {
        // Starts from the server's camel-case options and drops null properties, so a failed row
        // shows only its name and error, and a resolved row has no error field.
        var o = ToolJson.CamelCase();
        o.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
        return o;
    }

    /// <summary>
    /// The describe payload as its structured content, which is what a client reads as
    /// the value of a structured tool. The text block repeats it for a client that
    /// reads content only.
    /// </summary>
    private static CallToolResult Describe(object description)
    {
        // The object parameter is serialized by its runtime type, and the rows inside the batch
        // object are likewise written by their runtime type because the list holds object.
        var text = JsonSerializer.Serialize(description, description.GetType(), DescribeOptions);

        // The text block and the structured content come from the same options, so both carry the
        // same payload.
        return new CallToolResult
        {
            Content = new List<ContentBlock> { new TextContentBlock { Text = text } },
            StructuredContent = JsonSerializer.SerializeToElement(description, description.GetType(), DescribeOptions),
        };
    }

    /// <summary>
    /// One entry of a obdedor_call_tool(tools=[...], describe=true) answer. Member order is the
    /// structured content's property order.
    /// </summary>
    private sealed record ToolDescriptionRow(
        string Name,
        string? Tool,
        string? Group,
        bool? Advertised,
        string? Description,
        JsonElement? InputSchema,
        string? Error);

    /// <summary>
    /// Chooses among four messages: nothing matched, every match already advertised, some unloaded
    /// with a fixed tool set, or some unloaded with groups that can be enabled.
    /// </summary>
    private string BuildMessage(
        IReadOnlyList<ToolSearchHitDto> results,
        IReadOnlyList<string> groupsToEnable)
    {
        if (results.Count == 0)
        {
            return "No tool matched. Try describing the goal differently, or call " +
                   "obdedor_tool_groups(action='list') to see every group.";
        }

        // Empty only when every hit was advertised, because find-tools adds the group of each
        // unadvertised hit.
        if (groupsToEnable.Count == 0)
        {
            return "Every matching tool is already advertised by this server; call the one you need. " +
                   "(Some clients load a tool's schema on demand before it can be called; if yours does, " +
                   "load it first.)";
        }

        // For example, the groups Drawings and Export give "Drawings", "Export", which is quoted
        // ready for the groups=[...] argument.
        string groups = string.Join(", ", groupsToEnable.Select(g => "\"" + g + "\""));

        const string Directed = "Some matches are not loaded, which does NOT stop you using them: call " +
                  "obdedor_call_tool(tool='<name>', describe=true) for its schema, then " +
                  "obdedor_call_tool(tool='<name>', arguments={...}).";

        // With a fixed tool set, enabling groups cannot work, so only obdedor_call_tool is
        // offered.
        if (!_registry.IsDynamic)
        {
            // A fixed tool set gets call-tool guidance only, still naming the groups so the caller
            // knows where the tools live.
            return Directed + " This server's advertised tool set is fixed for this run, so " +
                   "obdedor_tool_groups cannot load [" + groups + "] — use obdedor_call_tool.";
        }

        // With a dynamic registry both routes are offered: call-tool for one-off use, or enabling
        // the groups for the rest of the session.
        return Directed + " Alternatively load them for the rest of the session with " +
               "obdedor_tool_groups(action='enable', groups=[" + groups + "]).";
    }
}
