using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Resources
{
    /// <summary>
    /// The detailing knowledge base as resources, one Markdown topic each.
    /// </summary>
    [McpServerResourceType]
    public sealed class KnowledgeResources {
        [McpServerResource(UriTemplate = "tekla://knowledge/{topic}", Name = "knowledge", Title = "Detailing knowledge topic", MimeType = "text/markdown")]
        [Description("A topic of the steel-detailing knowledge base (Markdown, with its reviewer in the front matter). resources/list names every topic.")]
        public static TextResourceContents Knowledge(string topic) {
            // A null topic becomes an empty name, and percent-escapes such as %20 are decoded
            // before the lookup.
            string name = Uri.UnescapeDataString(topic ?? string.Empty);
            (KnowledgeBase.Topic found, string text)? read;
            try { read = KnowledgeBase.Read(name); }
            catch (ArgumentException ex) { throw new McpProtocolException(ex.Message, McpErrorCode.InvalidParams); }
            if (!read.HasValue) {
                var names = KnowledgeBase.List().Select(t => t.Name).ToList();
                throw new McpProtocolException("There is no knowledge topic '" + name + "'."
                    + (names.Count == 0 ? " No topics are installed." : " Topics: " + string.Join(", ", names) + "."),
                    (McpErrorCode)(-32002));     // resource_not_found
            }
            // The returned Uri comes from the found topic rather than from the request text.
            return new TextResourceContents { Uri = read.Value.found.Uri, MimeType = "text/markdown", Text = read.Value.text };
        }
    }
}
