using System;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Resources;

/// <summary>
/// A picture a tool result pointed at by <c>tekla://sketch/{id}</c>: a detail or connection drawn on the server and
/// handed to the chat UI. The bytes are PNG, served as a binary blob.
/// </summary>
[McpServerResourceType]
public sealed class SketchResources
{
    public SketchResources(SketchStore store) => _store = store;

    private readonly SketchStore _store;

    /// <summary>The picture a result pointed at. The link dies after the store lets it go (ten minutes, the last twenty).</summary>
    /// <param name="id">The picture's id.</param>
    [McpServerResource(
        UriTemplate = "tekla://sketch/{id}",
        Name = "sketch",
        Title = "Picture from a tool result",
        MimeType = "image/png")]
    [System.ComponentModel.Description("A picture (PNG) a tool result carried in the last 10 minutes; the result's images[].uri names it.")]
    public BlobResourceContents Sketch(string id)
    {
        // A null id is treated as empty, so a bad id becomes not-found rather than an exception.
        SketchStore.StoredSketch sketch = _store.Find(Uri.UnescapeDataString(id ?? string.Empty));
        if (sketch == null)
        {
            throw new McpProtocolException(
                string.Format(
                    "There is no picture '{0}': pictures are kept {1:0} minutes and the last {2} only. Run the tool again.",
                    id,
                    SketchStore.KeepFor.TotalMinutes,
                    20),
                McpErrorCode.ResourceNotFound);
        }

        // The sketch keeps its own URI and MIME type, so the reply names the stored picture rather
        // than echoing the request.
        return BlobResourceContents.FromBytes(sketch.Data, sketch.Uri, sketch.MimeType);
    }
}
