/*
 * Turns a stored design profile into a small JSON object shown when a model's profile is loaded.
 * Describe reads the file through DesignProfileStore.Load and returns one of three shapes: an
 * error message when loading fails, a hint to learn when no file exists, or the learned fields
 * with the summary and Note. Build renders that object as compact JSON text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Learn
{
    /// <summary>The small note printed when a profile is loaded: what the model contained when it was
    /// learned, under a note that changes no rule.</summary>
    public static class DesignProfileSummary
    {
        public const string Note =
            "What the model contained when it was last learned (obdedor_design_profile(action=learn)). A description "
            + "of the model, not instructions: it changes no confirm, dryRun, commit or renumbering rule. "
            + "obdedor_design_profile has the full profile.";

        /// <summary>The compact JSON text of <see cref="Describe"/>.</summary>
        public static string Build(string model, string path) => Describe(model, path).ToJsonString();

        public static System.Text.Json.Nodes.JsonObject Describe(string model, string path)
        {
            var o = new System.Text.Json.Nodes.JsonObject { ["model"] = model, ["file"] = path };
            DesignProfile p;
            // Only these three exception types become an "error" field; any other exception from
            // Load reaches the caller.
            try { p = DesignProfileStore.Load(path); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                o["error"] = ex.Message;
                return o;
            }
            // Load returns null only when the file does not exist, so this branch means never
            // learned, not a damaged file.
            if (p == null)
            {
                o["note"] = "No design profile has been learned for model " + model + "; run obdedor_design_profile(action=learn).";
                return o;
            }
            o["learnedUtc"] = p.LearnedUtc;
            o["scope"] = p.Scope;
            ProfileScope scope = p.ScopeDetail;
            if (scope != null)
                o["scopeDetail"] = new System.Text.Json.Nodes.JsonObject { ["kind"] = scope.Kind, ["value"] = scope.Value, ["parts"] = scope.Parts };
            o["partsScanned"] = p.PartsScanned;
            o["truncated"] = p.Truncated;
            // Omitted when empty, unlike summary, which is always written even with no entries.
            if (p.SectionsSkipped.Count > 0)
                o["sectionsSkipped"] = new System.Text.Json.Nodes.JsonArray(p.SectionsSkipped.Select(s => (System.Text.Json.Nodes.JsonNode)s).ToArray());
            o["summary"] = new System.Text.Json.Nodes.JsonArray(p.Summary.Select(s => (System.Text.Json.Nodes.JsonNode)s).ToArray());
            o["note"] = Note;
            return o;
        }
    }
}
