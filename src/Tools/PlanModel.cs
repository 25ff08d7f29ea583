using System.Collections.Generic;
using System.Text.Json;

namespace TeklaMcpServer.Tools {
    /// <summary>A tool a plan step may call: its name, its input schema, whether it only reads, and its group.</summary>
    internal sealed record PlanToolInfo(string Name, JsonElement InputSchema, bool ReadOnly, string Group) {
        /// <summary>The schema of the parameter <paramref name="name"/>, or null when the input schema has none.</summary>
        public JsonElement? Parameter(string name) {
            // A schema that is not an object, has no "properties" object, or lacks this name all
            // give null, so a caller cannot tell an unknown parameter from a schema without
            // properties.
            if (InputSchema.ValueKind != JsonValueKind.Object
                || !InputSchema.TryGetProperty("properties", out JsonElement properties)
                || properties.ValueKind != JsonValueKind.Object
                || !properties.TryGetProperty(name, out JsonElement parameter)) {
                return null;
            }
            return parameter;
        }

        /// <summary>Whether the tool's input schema has the parameter <paramref name="name"/>.</summary>
        public bool Has(string name) => Parameter(name) != null;

        /// <summary>
        /// The default is true, so a tool built without setting Destructive counts as destructive.
        /// </summary>
        public bool Destructive { get; init; } = true;
    }

    /// <summary>One step of a plan: its position, id, tool, arguments, notes on renamed arguments, and the steps it depends on.</summary>
    internal sealed record PlanStep(int Index, string Id, PlanToolInfo Tool, Dictionary<string, JsonElement> Args, IReadOnlyList<string> AliasNotes, IReadOnlyList<string> DependsOn) {
        /// <summary>
        /// Anything not marked ReadOnly counts as a write, including tools whose Destructive is
        /// false.
        /// </summary>
        public bool Writes => !Tool.ReadOnly;

        public string Label => Id + " (" + Tool.Name + ")";
    }
}
