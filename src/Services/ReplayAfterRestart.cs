using System;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Services {
    /// <summary>
    /// Marks the tool calls that change the model so the hub replays them after a restart.
    /// </summary>
    public static class ReplayAfterRestart {
        /// <summary>
        /// The _meta key. The hub looks for it inside the call's result.
        /// </summary>
        public const string MetaKey = "teklaMcp/replayAfterRestart";

        /// <summary>
        /// Seconds the hub waits before replaying a marked call.
        /// </summary>
        public const int WaitSeconds = 15;

        /// <summary>Marks a call's result so the hub replays the call if Tekla restarts mid-call.</summary>
        public static CallToolResult Mark(CallToolResult result) {
            // Other _meta entries on the result are kept; only this key is set.
            JsonObject meta = result.Meta ?? new JsonObject();
            meta[MetaKey] = true;
            result.Meta = meta;
            return result;
        }

        /// <summary>Checks a response line for the mark, without parsing anything else.</summary>
        public static bool IsMarked(byte[] line) {
            // Byte-level check before parsing: this runs for every response line the server emits.
            if (IndexOf(line, KeyBytes) < 0) return false;
            JsonObject o = HubRouting.ParseObject(line);
            JsonObject result = o == null ? null : o["result"] as JsonObject;
            JsonObject meta = result == null ? null : result["_meta"] as JsonObject;
            bool value;
            // Only a JSON boolean true counts; a string "true" or any other value does not mark
            // the call.
            return meta != null && meta[MetaKey] is JsonValue v && v.TryGetValue(out value) && value;
        }

        /// <summary>Removes the mark, so the agent's copy of a replayed result does not carry it.</summary>
        public static byte[] Strip(byte[] line) {
            // Lines without the key bytes are returned as the same array, unparsed.
            if (IndexOf(line, KeyBytes) < 0) return line;
            JsonObject o = HubRouting.ParseObject(line);
            JsonObject result = o == null ? null : o["result"] as JsonObject;
            JsonObject meta = result == null ? null : result["_meta"] as JsonObject;
            // A key found only elsewhere in the line, not in result._meta, leaves the line
            // unchanged.
            if (meta == null || !meta.ContainsKey(MetaKey)) return line;
            meta.Remove(MetaKey);
            // An empty _meta is dropped so the stripped result carries no leftover empty object.
            if (meta.Count == 0) result.Remove("_meta");
            return HubRouting.ToBytes(o);
        }

        // Naive ordinal search over the line's bytes.
        private static int IndexOf(byte[] haystack, byte[] needle) {
            // An empty line or one shorter than the key returns -1 without comparing.
            for (int i = 0; i + needle.Length <= haystack.Length; i++) {
                int k = 0;
                while (k < needle.Length && haystack[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// The quotes stop the search from matching the key inside a longer string; since the key
        /// is plain ASCII, its UTF-8 bytes match its serialized form as long as the serializer
        /// leaves the slash unescaped.
        /// </summary>
        private static readonly byte[] KeyBytes = Encoding.UTF8.GetBytes("\"" + MetaKey + "\"");
    }
}
