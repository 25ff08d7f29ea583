using System.Collections.Generic;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// A plain tool result: the object serialized as JSON text.
    /// </summary>
    internal static class SketchResults
    {
        /// <summary>
        /// Serializes by the runtime type of the object, so properties of a derived type are
        /// included; a null argument would fail at GetType.
        /// </summary>
        public static CallToolResult Json(object json)
        {
            return new CallToolResult
            {
                Content = new List<ContentBlock>(1)
                {
                    new TextContentBlock { Text = System.Text.Json.JsonSerializer.Serialize(json, json.GetType(), ToolJson.Options) },
                },
            };
        }
    }
}
