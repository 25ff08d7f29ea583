using System;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// `lmstudio://add_mcp?name=<name>&config=<url-encoded
    /// base64 of the {command,args,env?} object>`. The base64 alphabet contains `/` and `+`, so
    /// the whole `config=` value is escaped - LM Studio decodes the raw query value as
    /// one token, an unencoded `+` would turn into a space. The object has to be exactly the chosen
    /// variant (D4.1): LM Studio registers it silently on its own.
    /// </summary>
    public static class LmStudioAddLink
    {
        static readonly JsonSerializerOptions Compact = new JsonSerializerOptions
        {
            // relaxed escaping: characters such as + < > & are written as they are
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// Example: a name "my server" becomes my%20server; '+', '/' and '=' in the base64 become
        /// %2B, %2F and %3D.
        /// </summary>
        public static string For(string name, ServerEntry entry)
        {
            var json = entry.ToJson().ToJsonString(Compact);
            // UTF-8 without a BOM, so the decoded text starts directly with the JSON object.
            var config = Convert.ToBase64String(new UTF8Encoding(false).GetBytes(json));
            return "lmstudio://add_mcp?name=" + Uri.EscapeDataString(name) + "&config=" + Uri.EscapeDataString(config);
        }
    }
}
