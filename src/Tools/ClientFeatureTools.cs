/*
 * Reports which optional features the connected MCP client declared, and how the server behaves
 * with each one; the model is never touched. The tool first lets the shared feature tracker
 * observe the current server session, then reads one snapshot and builds five fixed entries whose
 * texts depend on the tracker's flags. Sketch store settings add folder details to the image
 * entry, and its current list size becomes the number of pictures kept.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;
#pragma warning disable CS1591

namespace TeklaMcpServer.Tools;

/// <summary>What the client declared at initialize, and what this server does with each capability.</summary>
public sealed record ClientFeatureDto(
    string Feature,
    bool Available,
    string ServerUses);

/// <summary>The client's capabilities and how the server's two input paths work with them.</summary>
public sealed record ClientFeaturesResultDto(
    bool Success,
    string Message,
    string? Client,
    string? ProtocolVersion,
    bool Known,
    IReadOnlyList<ClientFeatureDto> Features,
    IReadOnlyList<string> Experimental,
    int PicturesKept);

[McpServerToolType]
public sealed class ClientFeatureTools
{
    /// <summary>
    /// Used both as the tool's registered name and as the runner's label, so the two cannot drift
    /// apart.
    /// </summary>
    public const string ToolName = "obdedor_client_features";

    /// <summary>
    /// Shared capability tracker; Observe has to run before Current is read for the snapshot to
    /// include this session.
    /// </summary>
    private readonly ClientFeatures _features;
    /// <summary>
    /// Read only here, for its output folder settings and the number of stored pictures.
    /// </summary>
    private readonly SketchStore _sketches;
    private readonly ILogger<ClientFeatureTools> _logger;

    public ClientFeatureTools(ClientFeatures features, SketchStore sketches, ILogger<ClientFeatureTools> logger)
    {
        _features = features;
        _sketches = sketches;
        _logger = logger;
    }

    [ToolSearchTerms("what can this client do, does the client support elicitation, can the server ask me directly, are images shown, sampling support, client capabilities, why no picture")]
    [McpServerTool(Name = ToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Shows what this MCP client declared it can do (elicitation, sampling, roots, experimental features) and what the server does with each: questions through elicitation or an askUser field in the result, pictures as image blocks or as links to tekla://sketch/<id>. Never touches Tekla.")]
    public ClientFeaturesResultDto ClientFeaturesInfo(RequestContext<CallToolRequestParams> context)
    {
        return OutputToolRunner.Run(_logger, ToolName, () =>
        {
            // Observing first means that a client whose capabilities were not recorded yet can be
            // reported as known on this same call.
            _features.Observe(context.Server);
            var snapshot = _features.Current;

            // The list always has five entries in a fixed order; progress is reported as available
            // for every client because it depends on the progress token of each call, not on a
            // declaration. The image text mentions an output folder only when one is set, and an
            // ignored folder only when one was rejected.
            var list = new List<ClientFeatureDto>
            {
                new("elicitation", _features.CanElicit,
                    _features.CanElicit
                        ? "Questions that need the user's answer (yes/no, a choice, a number) are asked directly through the client; an answer the user gives MAY satisfy a confirm gate and is recorded in the activity history."
                        : "Questions come back in the result (askUser) and a write that needs the user's agreement needs confirm=true; the model asks the user in the chat."),
                new("sampling", _features.CanSample,
                    _features.CanSample
                        ? "The server may ask the client's model to read something (a drawing region) and then checks the answer with its own code; it never acts on the answer directly."
                        : "The server never asks the client's model; the model reads drawings itself and passes what it read to the checking tools."),
                new("roots", _features.HasRoots,
                    _features.HasRoots ? "Declared; the server does not use roots yet." : "Not declared; the server does not use roots."),
                new("images", _features.Images,
                    _features.Images
                        ? $"Pictures (sketches, previews) are sent as image blocks next to the JSON ({_features.ImagesSource}); each is also kept 10 minutes as tekla://sketch/<id>."
                        : $"Pictures are NOT sent as image blocks ({_features.ImagesSource}): the JSON links them as tekla://sketch/<id> (kept 10 minutes)" + (_sketches.OutputFolder is null ? "." : $" and they are written to {_sketches.OutputFolder}.")
                          + (_sketches.IgnoredOutputFolder is null ? string.Empty : $" output.folder {_sketches.IgnoredOutputFolder} is not used: pictures are written only to a rooted local folder, not a relative path or a network share.")),
                new("progress", true,
                    "Long tools (clash check, model audit, design learning, scripts) send progress notifications when the call carries a progress token."),
            };

            // Null when the client gave no name; a null version interpolates as empty, and Trim
            // removes the trailing space, so name "X" with no version gives "X".
            var clientName = snapshot.ClientName is null ? null : $"{snapshot.ClientName} {snapshot.ClientVersion}".Trim();
            // Success is always true; the message is chosen by Known, and PicturesKept is the
            // store's count at the moment of the call.
            return new ClientFeaturesResultDto(
                true,
                snapshot.Known ? $"{clientName ?? "The client"} declared: {ClientFeatures.Describe(snapshot)}." : "The client's capabilities are not known yet (no request after initialize was seen).",
                clientName,
                snapshot.ProtocolVersion,
                snapshot.Known,
                list,
                snapshot.Experimental,
                _sketches.List().Count);
        });
    }
}
