/*
 * Draws and saves a picture for a connection library entry in one of two ways. FromDryRunAsync
 * reruns the caller's tool with its own arguments, minus the commit-related keys, as a sketching
 * dry run, then saves the first picture in the result as "planned". FromJoint reads the joint
 * between two members from the model, declines when it holds no details, bolts or welds, then
 * renders and saves it as "built". When no picture is made, both return a reason text instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;
using Sketch = TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Tools
{
    // The library tools keep what they have drafted: after a connection is recorded or
    // sketches the joint it built, a picture of that is kept with the definition.
    internal static class ConnectionPictureCapture
    {
        // Reruns the call as a dry run with sketch=true and saves the picture it draws.
        public static async Task<string> FromDryRunAsync(RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams> context, ModelContextProtocol.Server.McpServerTool target, IReadOnlyDictionary<string, JsonElement> arguments, ConnectionStoreLocation location, ConnectionLibraryEntry entry, string model, string primaryProfile, string secondaryProfile, CancellationToken cancellationToken)
        {
            // Keys compare case-sensitively, so only exact spellings are dropped.
            Dictionary<string, JsonElement> dryRun = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, JsonElement> argument in arguments)
            {
                // Drops the caller's commit message, preview, commit, confirm, dryRun and sketch,
                // so only the values forced below reach the tool.
                if (!(argument.Key == "commitMessage" || argument.Key == "preview" || argument.Key == "commit" || argument.Key == "confirm" || argument.Key == "dryRun" || argument.Key == "sketch"))
                {
                    dryRun[argument.Key] = argument.Value;
                }
            }
            dryRun["dryRun"] = JsonSerializer.SerializeToElement(true);
            dryRun["sketch"] = JsonSerializer.SerializeToElement(true);
            // allowExisting is added only when the tool's schema lists it, so other tools are not
            // given an argument they lack.
            if (HasParameter(target, "allowExisting"))
            {
                dryRun["allowExisting"] = JsonSerializer.SerializeToElement(true);
            }
            ModelContextProtocol.Protocol.CallToolResult result;
            try
            {
                // The new context reuses the server and JSON-RPC request but names the target tool
                // and carries the rewritten arguments.
                result = await target.InvokeAsync(
                    new RequestContext<ModelContextProtocol.Protocol.CallToolRequestParams>(context.Server, context.JsonRpcRequest,
                        new ModelContextProtocol.Protocol.CallToolRequestParams { Name = target.ProtocolTool.Name, Arguments = dryRun }),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation still propagates; any other exception becomes a refusal text.
                return "the builder's dry run was refused: " + ex.Message;
            }
            if (result.IsError == true)
            {
                // The reason is the first text block of the error result, or "no reason given".
                return "the builder's dry run was refused: " + (result.Content?.OfType<ModelContextProtocol.Protocol.TextContentBlock>()
                    .Select(t => t.Text).FirstOrDefault() ?? "no reason given");
            }
            // The sketch store comes from the request's services; without one, sketch links are
            // not resolved.
            byte[] picture = FirstPicture(result, context.Services?.GetService<SketchStore>());
            return picture == null
                ? "the builder's dry run drew no picture"
                : ConnectionPictures.Save(location, entry, picture, "planned", "Planned " + entry.Name, model, primaryProfile, secondaryProfile);
        }

        // Whether the tool takes a sketch argument.
        public static bool TakesSketch(ModelContextProtocol.Server.McpServerTool target) => HasParameter(target, "sketch");

        private static bool HasParameter(ModelContextProtocol.Server.McpServerTool target, string name)
        {
            try
            {
                // True only when the input schema has a properties object naming the parameter.
                // Any exception while reading the schema, such as properties not being an object,
                // gives false.
                var schema = target.ProtocolTool.InputSchema;
                return schema.TryGetProperty("properties", out var properties) && properties.TryGetProperty(name, out _);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string FromJoint(TeklaModelService modelService, ConnectionStoreLocation location, ConnectionLibraryEntry entry, string primary, string secondary, string model, ILogger logger)
        {
            try
            {
                // A null input means the joint could not be read.
                var input = ReadJoint(modelService, primary, secondary);
                if (input == null)
                {
                    return "the joint could not be read";
                }
                if (HoldsOnlyTheMembers(input))
                {
                    return "the joint holds nothing but its two members";
                }
                var picture = Sketch.JointPicture.Render(input);
                return ConnectionPictures.Save(location, entry, picture.Png, "built", picture.Caption, model, entry.PrimaryProfile, entry.SecondaryProfile);
            }
            catch (Exception ex)
            {
                // Failures are logged at information level, and the exception message is returned
                // as the result.
                logger?.LogInformation("The sketch of saved connection {Name} was not drawn: {Message}", entry.Name, ex.Message);
                return ex.Message;
            }
        }

        internal static bool HoldsOnlyTheMembers(Sketch.JointPictureInput input)
            => input.DetailIds.Count == 0 && input.Scene.Bolts.Count == 0 && input.Scene.Welds.Count == 0;

        /// <summary>
        /// Runs inside modelService.Execute, asks DescribeWithPicture about both members, and keeps
        /// only the second item of its result.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Sketch.JointPictureInput ReadJoint(TeklaModelService modelService, string primary, string secondary)
            => modelService.Execute("connection sketch", model => JointOperations.DescribeWithPicture(model, [primary, secondary], true).Item2);

        // The first picture in the result: an image block, or a sketch resource link
        // whose sketch is found in the store.
        internal static byte[] FirstPicture(ModelContextProtocol.Protocol.CallToolResult result, SketchStore store)
        {
            foreach (var block in result.Content ?? [])
            {
                // Blocks are scanned in order and the first usable one wins; any other kind of
                // block is skipped.
                if (block is ModelContextProtocol.Protocol.ImageContentBlock image)
                {
                    return image.DecodedData.ToArray();
                }
                if (block is ModelContextProtocol.Protocol.ResourceLinkBlock link && store != null
                    && link.Uri != null && link.Uri.StartsWith("tekla://sketch/", StringComparison.Ordinal)
                    && store.Find(link.Uri.Substring("tekla://sketch/".Length)) is { } stored)
                {
                    return stored.Data;
                }
            }
            return null;
        }
    }
}
