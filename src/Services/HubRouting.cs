using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// How the MCP server picks which running Tekla Structures model a tool
    /// call talks to. The hub gives every tool a <c>teklaModel</c>
    /// parameter: a Tekla Structures model name, a Tekla pid, or a model
    /// folder. This class holds the parameter contract, the request
    /// rewriting, and the reads over the live instance set: whether a
    /// server's model channel still holds the right instance, and whether
    /// a Tekla instance looks like the same model.
    /// </summary>
    public static class HubRouting
    {
        /// <summary>The hub's own tools, which never get the teklaModel parameter.</summary>
        public static readonly IReadOnlyCollection<string> AlwaysPrimaryTools =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "obdedor_find_tools", "obdedor_find_attributes", "obdedor_client_features", "obdedor_report_gap", "obdedor_tool_groups",
            };

        /// <summary>The one parameter name.</summary>
        public const string ParameterName = "teklaModel";

        /// <summary>
        /// The description string itself, one constant, used for every tool
        /// that receives the parameter.
        /// </summary>
        public const string ParameterDescription =
            "Model name or Tekla pid; default: current.";

        /// <summary>The hub tool names the request rewriting has to recognise.</summary>
        public const string ToolGroupsTool = "obdedor_tool_groups";
        public const string CallTool = "obdedor_call_tool";
        public const string BindTool = "obdedor_bind_instance";
        public const string StatusTool = "obdedor_get_connection_status";

        /// <summary>
        /// The one marker on _meta. Set by the hub when it rewrote a request
        /// that named a model.
        /// </summary>
        public const string RoutedByModelKey = "teklaMcp/routedByModel";

        /// <summary>
        /// The JSON-RPC invalid-request code.
        /// </summary>
        public const int InvalidRequestCode = -32600;

        /// <summary>
        /// Parses one line as a JSON object; null when it is not valid JSON
        /// or not an object.
        /// </summary>
        public static JsonObject ParseObject(byte[] line)
        {
            try
            {
                // Any parse failure, including invalid UTF-8 or a non-JSON line, ends in the catch
                // and gives null rather than an exception.
                var node = JsonNode.Parse(line);
                if (node is not JsonObject obj)
                {
                    return null;
                }
                // Every node is visited once here, so any problem in a nested value surfaces
                // inside the try and is reported as null.
                Walk(obj);
                return obj;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Walk(JsonNode node)
        {
            if (node is JsonObject obj)
            {
                foreach (var kv in obj)
                {
                    Walk(kv.Value);
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var child in arr)
                {
                    Walk(child);
                }
            }
        }

        public static byte[] ToBytes(JsonNode node)
        {
            // The relaxed encoder keeps characters such as quotes in model names or non-ASCII text
            // unescaped in the forwarded line.
            return Encoding.UTF8.GetBytes(node.ToJsonString(Relaxed));
        }

        /// <summary>The tool a request calls on the hub, and, when that tool is obdedor_call_tool, the expanded tool it was asked for (trimmed); otherwise the target is the tool name itself.</summary>
        public static string ToolName(JsonObject request, out string target)
        {
            target = null;
            var p = request["params"] as JsonObject;
            // A missing or non-string name gives null for both the return value and the target.
            var name = (p?["name"] as JsonValue)?.TryGetValue<string>(out var n) == true ? n : null;
            target = name;
            if (name == CallTool)
            {
                var args = p?["arguments"] as JsonObject;
                if (args != null && args["tool"] is JsonValue tv && tv.TryGetValue<string>(out var t))
                {
                    // A non-string tool argument leaves the target as obdedor_call_tool itself.
                    target = t.Trim();
                }
            }
            return name;
        }

        /// <summary>
        /// The selector text a bind call names: exactly one of pid, model,
        /// path or session in the arguments of obdedor_bind_instance, called
        /// directly or through obdedor_call_tool. Null when none or several are
        /// given, or when the request is no bind call.
        /// </summary>
        public static string BindSelector(JsonObject request)
        {
            var tool = ToolName(request, out var target);
            if (!(request["params"] is JsonObject p && p["arguments"] is JsonObject args))
            {
                return null;
            }
            if (tool == CallTool)
            {
                // A obdedor_call_tool that wraps another tool, or has no nested arguments object,
                // is no bind call.
                if (target != BindTool || args["arguments"] is not JsonObject inner)
                {
                    return null;
                }
                args = inner;
            }
            else if (tool != BindTool)
            {
                return null;
            }
            var groups = new List<string>();
            foreach (var name in new[] { "pid", "model", "path", "session" })
            {
                var node = args[name] as JsonValue;
                // A pid may arrive as a string or as a whole JSON number; other value kinds are
                // ignored.
                var text = node?.TryGetValue<string>(out var s) == true ? s
                    : node?.TryGetValue<long>(out var n) == true ? n.ToString(CultureInfo.InvariantCulture) : null;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    groups.Add(name + ":" + text.Trim());
                }
            }
            // With two selectors present, for example pid and model, the call is ambiguous and
            // yields null.
            return groups.Count == 1 ? groups[0] : null;
        }

        /// <summary>
        /// The instance the named selector resolves to over the host's
        /// instance set, or null for an empty or auto selector.
        /// </summary>
        public static TeklaInstance ResolveBind(string selector, IReadOnlyList<TeklaInstance> instances)
        {
            // The parse error text is dropped; an unparsable selector is handled like an auto one
            // and returns null.
            var spec = string.IsNullOrWhiteSpace(selector) ? null : InstanceSelector.Parse(selector, out _);
            if (spec == null || spec.IsAuto)
            {
                return null;
            }
            return InstanceSelector.Resolve(spec, instances).Instance;
        }

        /// <summary>
        /// Pulls teklaModel out of the request's arguments, and on
        /// obdedor_call_tool also out of the expanded tool's own arguments one
        /// level deeper. given is whether a value was present; value is its
        /// raw node. Returns true whenever the key was removed somewhere.
        /// </summary>
        public static bool TakeTeklaModel(JsonObject request, out JsonNode value, out bool given)
        {
            value = null;
            given = false;
            var removed = false;
            if (!(request["params"] is JsonObject p && p["arguments"] is JsonObject args))
            {
                return false;
            }
            if (args.ContainsKey(ParameterName))
            {
                given = true;
                value = args[ParameterName];
                args.Remove(ParameterName);
                removed = true;
            }
            // The nested arguments are only searched when the hub tool is obdedor_call_tool,
            // whatever tool it names.
            if (ToolName(request, out _) == CallTool
                && args["arguments"] is JsonObject inner
                && inner.ContainsKey(ParameterName))
            {
                // The outer value wins if both carry it.
                if (!given)
                {
                    given = true;
                    value = inner[ParameterName];
                }
                inner.Remove(ParameterName);
                removed = true;
            }
            // An explicit JSON null is treated as not given, yet the key is still removed, so the
            // return value can be true while given is false.
            if (given && value == null)
            {
                given = false;
            }
            return removed;
        }

        /// <summary>
        /// Removes any routed-by-model flag a caller put on _meta, and sets it
        /// again when routed. Returns true when routed; otherwise whether a
        /// flag was removed. Requests without params are never flagged.
        /// </summary>
        public static bool MarkRoutedByModel(JsonObject request, bool routed)
        {
            if (!(request["params"] is JsonObject p))
            {
                return false;
            }
            var planted = false;
            // Keys are matched case-insensitively, so "_META" or "_Meta" keys are searched as
            // well; the list is copied first because the loop removes entries from p.
            foreach (var name in p.Select(kv => kv.Key).Where(k => string.Equals(k, "_meta", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (!(p[name] is JsonObject md))
                {
                    continue;
                }
                // Every case variant of the flag is removed, so a caller cannot slip
                // "TeklaMcp/RoutedByModel" past the check.
                var flags = md.Select(kv => kv.Key).Where(k => string.Equals(k, RoutedByModelKey, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var flag in flags)
                {
                    md.Remove(flag);
                    planted = true;
                }
                // An object left empty by removing the flag goes as well.
                if (md.Count == 0 && flags.Count > 0)
                {
                    p.Remove(name);
                }
            }
            if (!routed)
            {
                return planted;
            }
            JsonObject meta;
            // Only the exact "_meta" key is reused when setting the flag; a differently cased
            // _meta that survived the removal stays beside it.
            if (!(p["_meta"] is JsonObject existing))
            {
                meta = new JsonObject();
                p["_meta"] = meta;
            }
            else
            {
                meta = existing;
            }
            meta[RoutedByModelKey] = true;
            return true;
        }

        public static bool IsRoutedByModel(JsonObject meta)
        {
            return meta != null
                && meta[RoutedByModelKey] is JsonValue v
                && v.TryGetValue<bool>(out var b)
                && b;
        }

        /// <summary>
        /// The model name as a string: a string goes through trimmed, with
        /// surrounding double quotes dropped, a whole number is the pid in its
        /// decimal text, anything else is not a model. Null with a reason.
        /// </summary>
        public static string TeklaModelText(JsonNode value, out string problem)
        {
            problem = null;
            if (value is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s))
                {
                    // Whitespace is trimmed before quotes, so a value like "\"Bridge\"" comes
                    // through as Bridge; quotes are trimmed from both ends independently.
                    var trimmed = s.Trim().Trim('"');
                    if (trimmed.Length > 0)
                    {
                        return trimmed;
                    }
                    problem = "teklaModel is empty: give a model name, a Tekla pid or a model folder, or leave it out for the current model.";
                    return null;
                }
                if (v.TryGetValue<long>(out var l))
                {
                    return l.ToString(CultureInfo.InvariantCulture);
                }
                // A pid written as a floating-point JSON number that is whole.
                if (v.TryGetValue<double>(out var d)
                    && d == Math.Floor(d) && d > 0 && d < int.MaxValue)
                {
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                }
            }
            problem = "teklaModel must be a model name, a Tekla pid or a model folder (text, or a whole number for a pid).";
            return null;
        }

        /// <summary>
        /// Resolves one model value: all digits is a pid, a path shape is the
        /// model folder, anything else is a model name. A folder path that
        /// matches nothing is tried again by its leaf name, keeping only
        /// instances at that path. Exactly one bindable match wins; otherwise
        /// the result carries the refusal text.
        /// </summary>
        public static HubModelResolution ResolveModel(string text, IReadOnlyList<TeklaInstance> instances)
        {
            var value = text.Trim();
            // Digits win over path shape, so "123" is always a pid; any backslash, slash or colon
            // makes a path, so "C:\Models\Bridge" is a path and "Bridge" a model name. An empty
            // string also counts as all digits, which makes it a pid selector.
            string kind = value.All(char.IsDigit) ? "pid" : value.IndexOf('\\') >= 0 || value.IndexOf('/') >= 0 || value.IndexOf(':') >= 0 ? "path" : "model";
            var spec = new InstanceSelectorSpec(kind, value);
            var matched = instances.Where(spec.Matches).ToList();
            if (kind == "path" && matched.Count == 0)
            {
                // A folder path: match the folder's leaf name as a model name,
                // and keep only instances whose path is that folder.
                var trimmed = value.TrimEnd('\\', '/');
                var lastSep = trimmed.LastIndexOfAny(new[] { '\\', '/' });
                // The leaf must be non-empty after trimming trailing separators:
                // "C:\Models\Bridge\" gives "Bridge", while "C:" or "Bridge/" with nothing before
                // the separator skip the retry.
                if (lastSep >= 0 && lastSep < trimmed.Length - 1)
                {
                    var byName = new InstanceSelectorSpec("model", trimmed.Substring(lastSep + 1));
                    // An instance with no reported path still counts here, so a name match alone
                    // can satisfy a folder when the path is unknown.
                    matched = instances.Where(i => byName.Matches(i) && (i.ModelPath == null || TeklaInstances.SamePath(i.ModelPath, value))).ToList();
                }
            }
            // Only bindable matches take part in the choice; a single bindable one wins even when
            // other matched instances are not bindable.
            var bindable = matched.Where(i => i.Bindable).ToList();
            if (bindable.Count == 1)
            {
                return new HubModelResolution(bindable[0], null);
            }
            if (bindable.Count > 1)
            {
                // The refusal names the first bindable instance's model and suggests its pid;
                // Pid.Value is read on every bindable instance in the list.
                var named = ModelOf(bindable[0]) ?? value;
                return new HubModelResolution(null, (bindable.Count == 2 ? "Two" : bindable.Count.ToString(CultureInfo.InvariantCulture)) + " Tekla Structures instances have model " + named + " open (pids " + string.Join(", ", bindable.Select(i => i.Pid.Value.ToString(CultureInfo.InvariantCulture))) + "): pass the pid as teklaModel (\"" + bindable[0].Pid.Value.ToString(CultureInfo.InvariantCulture) + "\"). Nothing was run.");
            }
            if (matched.Count > 0)
            {
                // Matched but not bindable: WhyNotBindable's reason.
                var instance = matched[0];
                // Only the first matched instance is explained, even when several matched and none
                // is bindable.
                var reason = InstanceSelector.WhyNotBindable(instance, instances, DateTime.UtcNow)?.Item2 ?? "it cannot be bound";
                return new HubModelResolution(null, "teklaModel '" + value + "' names " + instance.Describe() + ", but " + reason + "." + RunningList(instances) + " Nothing was run.");
            }
            return new HubModelResolution(null, "teklaModel '" + value + "' is not open in any Tekla Structures instance" + RunningList(instances, parenthesis: true) + ". Nothing was run.");
        }

        /// <summary>The model an instance has open: the first known of verified name, name, verified path and path.</summary>
        public static string ModelOf(TeklaInstance instance)
        {
            return new[] { instance.VerifiedModelName, instance.ModelName, instance.VerifiedModelPath, instance.ModelPath }
                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
        }

        /// <summary>
        /// Whether a bindable instance, other than the server's own Tekla and
        /// not one seen beside it, now holds the server's model channel:
        /// either on the same channel session, or on a pid-suffixed channel
        /// with the same base whose process started after the server's Tekla.
        /// </summary>
        public static bool TookChannel(
            string serverSession,
            int? serverTeklaPid,
            TeklaInstance instance,
            DateTime? serverTeklaStartUtc = default,
            IReadOnlyCollection<SeenBeside> seenBeside = null)
        {
            // A null server session never reports a takeover, and neither does the server's own
            // pid or an unbindable instance.
            if (serverSession == null || !instance.Bindable || instance.Pid == serverTeklaPid)
            {
                return false;
            }
            // An instance noted earlier beside the server's Tekla, with the same pid and start, is
            // excluded even if it now sits on the server's channel.
            if (WasBeside(seenBeside, instance))
            {
                return false;
            }
            // The pid-suffixed case also needs a later process start, so an older instance that
            // shares the channel base is not taken for a restart.
            return string.Equals(instance.ChannelSession, serverSession, StringComparison.Ordinal)
                || (instance.PidSuffixed && InstanceRestart.SameChannelBase(serverSession, serverTeklaPid, instance.ChannelSession, instance.Pid)
                    && InstanceRestart.StartedAfter(instance.ProcessStartUtc, serverTeklaStartUtc));
        }

        /// <summary>
        /// Whether an instance with this pid and the same start was noted
        /// beside the server's Tekla (see NoteBeside).
        /// </summary>
        public static bool WasBeside(IReadOnlyCollection<SeenBeside> seenBeside, TeklaInstance instance)
            => seenBeside != null && seenBeside.Count > 0
                && instance.Pid is int pid
                && seenBeside.Any(s => s.Pid == pid && InstanceSelector.SameStart(s.StartUtc, instance.ProcessStartUtc));

        /// <summary>
        /// While the server's own Tekla is live with the expected start,
        /// remembers the other live Tekla instances that answer on a different
        /// channel, so the healing read does not later take them for the
        /// server's instance. Returns how many of this call's instances were
        /// added, for the log.
        /// </summary>
        public static int NoteBeside(
            ICollection<SeenBeside> seen,
            string serverSession,
            int? serverTeklaPid,
            DateTime? serverTeklaStartUtc,
            IReadOnlyList<TeklaInstance> instances)
        {
            // Nothing is noted unless the server's own Tekla is live with the expected start, so a
            // restarted or missing server instance can never make others look like bystanders.
            if (serverTeklaPid == null || !instances.Any(i => i.Pid == serverTeklaPid && i.Live && InstanceSelector.SameStart(i.ProcessStartUtc, serverTeklaStartUtc)))
            {
                return 0;
            }
            var added = 0;
            // Only live instances with a pid other than the server's and a non-empty channel
            // different from the server's are candidates.
            foreach (var item in instances.Where(i =>
                i.Live
                && i.Pid is int pid && pid != serverTeklaPid
                && !string.IsNullOrEmpty(i.ChannelSession)
                && !string.Equals(i.ChannelSession, serverSession, StringComparison.Ordinal)))
            {
                // The "as" cast yields null for a collection that is not also read-only, and
                // WasBeside then answers false, so such a collection gets an entry on every call.
                if (!WasBeside(seen as IReadOnlyCollection<SeenBeside>, item))
                {
                    seen.Add(new SeenBeside(item.Pid.Value, item.ProcessStartUtc));
                    added++;
                }
            }
            return added;
        }

        /// <summary>One Tekla instance seen beside the server's own Tekla (see NoteBeside).</summary>
        public sealed record SeenBeside(int Pid, DateTime? StartUtc);

        /// <summary>
        /// How many instances this host works with: the bindable ones, or the
        /// running count when that is higher.
        /// </summary>
        public static int InstanceCount(IReadOnlyList<TeklaInstance> instances)
        {
            // Taking the maximum keeps the count from dropping below the number of running
            // instances when some cannot be bound.
            return Math.Max(instances.Count(i => i.Bindable), InstanceSelector.RunningCount(instances));
        }

        /// <summary>
        /// Whether an instance looks like the server's model, comparing the
        /// instance's verified name and path where known, else its reported
        /// ones.
        /// </summary>
        public static bool SameModel(string serverModel, string serverModelPath, TeklaInstance instance)
        {
            return InstanceRestart.SameModel(
                serverModel,
                serverModelPath,
                instance.VerifiedModelName ?? instance.ModelName,
                instance.VerifiedModelPath ?? instance.ModelPath);
        }

        /// <summary>The live Tekla instances, named for a refusal.</summary>
        public static string RunningList(IReadOnlyList<TeklaInstance> instances, bool parenthesis = false)
        {
            var running = instances.Where(i => i.Live).ToList();
            var listed = running.Count == 0
                ? "no Tekla Structures instance runs in this session"
                : "running: " + string.Join("; ", running.Select(i => "pid " + i.Pid.Value.ToString(CultureInfo.InvariantCulture) + " model " + (ModelOf(i) ?? "unknown")));
            // Without parenthesis the list becomes its own sentence, capitalised and ended with a
            // full stop, for example " Running: pid 12 model Bridge."; listed is never empty, so
            // listed[0] is safe to read.
            return parenthesis ? " (" + listed + ")" : " " + char.ToUpperInvariant(listed[0]) + listed.Substring(1) + ".";
        }

        /// <summary>
        /// Adds the optional teklaModel parameter to every tool's inputSchema
        /// in a tool-list result, except the AlwaysPrimaryTools. A schema that
        /// already declares the name is left alone. Returns the number of
        /// tools that received it.
        /// </summary>
        public static int InjectTeklaModel(JsonObject response)
        {
            if (!(response["result"] is JsonObject result && result["tools"] is JsonArray tools))
            {
                return 0;
            }
            var added = 0;
            foreach (var node in tools)
            {
                // Entries that are not objects or have no string name are skipped and not counted.
                if (!(node is JsonObject tool) || !(tool["name"] is JsonValue nv && nv.TryGetValue<string>(out var name)))
                {
                    continue;
                }
                if (AlwaysPrimaryTools.Contains(name))
                {
                    continue;
                }
                var schema = tool["inputSchema"] as JsonObject;
                if (schema == null)
                {
                    // A tool with no schema gets a minimal object schema, so the parameter can
                    // still be advertised.
                    schema = new JsonObject { ["type"] = "object" };
                    tool["inputSchema"] = schema;
                }
                var props = schema["properties"] as JsonObject;
                if (props == null)
                {
                    props = new JsonObject();
                    schema["properties"] = props;
                }
                // A tool that already declares teklaModel keeps its own definition and is not
                // counted.
                if (props.ContainsKey(ParameterName))
                {
                    continue;
                }
                props[ParameterName] = new JsonObject { ["type"] = "string", ["description"] = ParameterDescription };
                added++;
            }
            return added;
        }

        /// <summary>The reason given when the host stops after the configured idle minutes (instances.idleMinutes).</summary>
        public static string IdleStopReason(int minutes)
        {
            return "no call for " + minutes.ToString(CultureInfo.InvariantCulture) + (minutes == 1 ? " minute" : " minutes") + " (instances.idleMinutes)";
        }

        private static JsonSerializerOptions _relaxed;

        /// <summary>
        /// Lazy creation without a lock may build the options twice under a race; both copies are
        /// equivalent.
        /// </summary>
        private static JsonSerializerOptions Relaxed
            => _relaxed ?? (_relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        /// <summary>The message with its id replaced by the given raw JSON id; null when the line is not a JSON object.</summary>
        public static byte[] WithId(byte[] line, string rawId)
        {
            var obj = ParseObject(line);
            if (obj == null)
            {
                return null;
            }
            // rawId must be valid JSON text, such as 7 or "\"abc\"", or Parse throws here.
            obj["id"] = JsonNode.Parse(rawId);
            return ToBytes(obj);
        }

        /// <summary>A notifications/cancelled message with params.requestId replaced by the given raw JSON id; null when the line has no params object.</summary>
        public static byte[] WithCancelledId(byte[] line, string rawId)
        {
            var obj = ParseObject(line);
            if (obj == null || !(obj["params"] is JsonObject p))
            {
                return null;
            }
            p["requestId"] = JsonNode.Parse(rawId);
            return ToBytes(obj);
        }

        /// <summary>A tool-call result flagged isError, carrying the failure as text.</summary>
        public static byte[] ToolError(string rawId, string tool, string message)
        {
            // Serialising the whole message produces a quoted, escaped JSON string, so the text
            // can be spliced into the envelope.
            var text = JsonSerializer.Serialize("An error occurred invoking '" + tool + "': " + message, Relaxed);
            return Encoding.UTF8.GetBytes(
                "{\"jsonrpc\":\"2.0\",\"id\":" + rawId
                + ",\"result\":{\"content\":[{\"type\":\"text\",\"text\":" + text + "}],\"isError\":true}}");
        }

        /// <summary>A JSON-RPC error response with the given code, by default the internal-error code.</summary>
        public static byte[] RpcError(string rawId, string message, int code = -32603)
        {
            var text = JsonSerializer.Serialize(message, Relaxed);
            return Encoding.UTF8.GetBytes(
                "{\"jsonrpc\":\"2.0\",\"id\":" + rawId
                + ",\"error\":{\"code\":" + code.ToString(CultureInfo.InvariantCulture)
                + ",\"message\":" + text + "}}");
        }
    }
}
