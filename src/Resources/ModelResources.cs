using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Services;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Resources
{
    /// <summary>
    /// The open model described in words as a resource (tekla://model/current), kept for a short while so that
    /// reading it again does not describe the model again.
    /// </summary>
    [McpServerResourceType]
    public sealed class ModelResources {
        /// <summary>
        /// Also the UriTemplate of Current and the key the refusal checks name.
        /// </summary>
        public const string Uri = "tekla://model/current";

        /// <summary>
        /// Passed to StructureFactsFit as the character budget for the whole resource.
        /// </summary>
        public const int ResourceMaxChars = 60000;

        /// <summary>
        /// How long the narrative is kept before it is described again.
        /// </summary>
        public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

        private static readonly object CacheLock = new object();
        // When the text was made, the model it was made for, and the state of the model it describes (the writes of
        // its relations and the models opened at the time).
        private static (DateTime At, string Text, string Key, long Writes, long ModelOpens)? cached;

        // The key of the open model, so the cached text is only used for the model it was built for.
        internal static string CurrentKey() {
            // An empty key means no open model name; a cache entry with an empty key is never
            // served.
            var info = TeklaConnectionState.Current;
            return string.IsNullOrEmpty(info.ModelName) ? string.Empty
                : ModelFolderKey.CacheKey(info.ModelName, info.ModelPath);
        }

        private readonly TeklaModelService model;
        private readonly LearnSettings settings;
        private readonly ILogger<ModelResources> log;

        public ModelResources(TeklaModelService modelService, LearnSettings settings, ILogger<ModelResources> logger) {
            model = modelService;
            this.settings = settings;
            log = logger;
        }

        [McpServerResource(
            UriTemplate = Uri, Name = "model-current", Title = "The open model in words",
            MimeType = "text/markdown")]
        [Description("The open Tekla model described as an engineer would: levels and grids, member lines, " +
                     "framing, stability per direction, connections in use and what looks unfinished " +
                     "(obdedor_describe_structure on the whole model; cached 60 s). Read-only.")]
        public TextResourceContents Current(RequestContext<ReadResourceRequestParams> context) {
            using IDisposable call = ToolCallContext.Enter(context.Server, context.Params?.ProgressToken,
                null, "resource " + Uri);

            // The terms and licence refusals come before the cache, so a cached text is never
            // returned once either refuses.
            string terms = TermsAcceptance.Refusal("resource " + Uri);
            if (terms != null)
                throw new McpProtocolException(terms, McpErrorCode.InvalidRequest);
            string licence = Services.Licensing.Licence.Refusal("resource " + Uri);
            if (licence != null)
                throw new McpProtocolException(licence, McpErrorCode.InvalidRequest);

            lock (CacheLock) {
                // A cached text is reused only if it is under 60 s old, for the same model, and
                // neither the relation writes nor the model-open count moved since it was built.
                if (cached != null && DateTime.UtcNow - cached.Value.At < CacheFor
                    && cached.Value.Key.Length > 0
                    && string.Equals(cached.Value.Key, CurrentKey(), StringComparison.Ordinal)
                    && cached.Value.Writes == StructureGraphCache.Writes
                    && cached.Value.ModelOpens == ModelChangeWatcher.ModelOpens)
                    return new TextResourceContents { Uri = Uri, MimeType = "text/markdown", Text = cached.Value.Text };
            }
            // Checked after the cache lookup, so turning learn mode off still lets a fresh cached
            // text be served until it expires.
            if (!settings.Enabled)
                throw new McpProtocolException(
                    "The structure narrative uses design learn mode, which is turned off (learn.enabled / TEKLA_MCP_LEARN).",
                    McpErrorCode.InvalidRequest);

            // The counters are read before describing, so a write during Describe leaves the entry
            // stale and it is rebuilt on the next read.
            long writes = StructureGraphCache.Writes;
            long modelOpens = ModelChangeWatcher.ModelOpens;
            StructureDescription description;
            // An ArgumentException becomes a request error; any other non-MCP error is logged and
            // reported as an internal error.
            try { description = Describe(); }
            catch (ArgumentException ex) { throw new McpProtocolException(ex.Message, McpErrorCode.InvalidRequest); }
            catch (Exception ex) when (ex is not McpException) {
                log.LogWarning(ex, "{Uri} could not be read.", Uri);
                throw new McpProtocolException("The open model could not be described: " + ex.Message, McpErrorCode.InternalError);
            }
            // 600 characters are reserved for the heading and footer around the narrative.
            string fit = StructureFactsFit.Fit(description.Structure, ResourceMaxChars, description.Text.Length + 600);
            string text = new StringBuilder().AppendLine("# The open model in words").AppendLine()
                .AppendLine(description.Text).AppendLine()
                .AppendLine("Read " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + ". Judged from geometry and details, not from an analysis. Ask what carries a member with obdedor_get_structure_graph.")
                .AppendLine(TeklaEditions.Line(TeklaConfiguration.Dto(TeklaConfiguration.Read(null)))).Append(fit == null ? string.Empty : Environment.NewLine + fit.Replace(
                    "raise maxChars (up to 400000)", "obdedor_describe_structure with a larger maxChars") + Environment.NewLine).AppendLine()
                .AppendLine("```json").AppendLine(JsonSerializer.Serialize(description.Structure, Tools.ToolJson.Options)).AppendLine("```").ToString();
            // The key is read again here, so a model switched during Describe stores the new key,
            // although the text and counters belong to the earlier model.
            lock (CacheLock) {
                cached = (DateTime.UtcNow, text, CurrentKey(), writes, modelOpens);
            }
            return new TextResourceContents { Uri = Uri, MimeType = "text/markdown", Text = text };
        }

        // Kept apart from Current and never inlined.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private StructureDescription Describe() {
            // Runs the description through the model service under the resource's name. The lambda takes
            // locals, so that it is not a method of this type: registering the resources reads every method
            // of the type, which under Mono loads the host types their signatures name.
            var (learn, logger) = (settings, log);
            return model.Execute("resource " + Uri, m => StructureOperations.DescribeModel(m, learn, logger));
        }
    }
}
