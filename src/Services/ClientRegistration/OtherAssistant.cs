using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>The settings to point an assistant that is not in the list at this program.</summary>
    public sealed class OtherAssistantSettings
    {
        [JsonPropertyName("command")]
        public string Command { get; set; } = "";

        /// <summary>The entry as an mcpServers JSON object.</summary>
        [JsonPropertyName("json")]
        public string Json { get; set; } = "";

        /// <summary>The instructions as the user reads them.</summary>
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";
    }

    /// <summary>Another assistant: nothing is connected; the settings it needs are described.</summary>
    public static class OtherAssistant
    {
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static OtherAssistantSettings Describe(RegistrationContext context)
        {
            if (string.IsNullOrWhiteSpace(context.ExePath))
            {
                throw new InvalidOperationException("MibeTia is not installed at " + InstallLocation.ExePath(context.LocalAppData) +
                    "; install it with the setup, or name the program with --exe <path>.");
            }

            ServerEntry entry = ServerEntry.For(context.ExePath, null);
            string json = new JsonObject { ["mcpServers"] = new JsonObject { [ClaudeDesktopClient.ExtensionName] = entry.ToJson() } }.ToJsonString(WriteOptions);
            string text =
                "Add MibeTia to the assistant as an MCP server that it starts over stdio:\n" +
                "  name: " + ClaudeDesktopClient.ExtensionName + "\n" +
                "  command: " + context.ExePath + "\n" +
                "  arguments: none\n\n" +
                "An assistant that reads an mcpServers file takes this entry:\n" + json + "\n";
            return new OtherAssistantSettings { Command = context.ExePath, Json = json, Text = text };
        }
    }
}
