using System;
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
    /// tekla://rules/{model} and tekla://skills/{model}: what people wrote for the assistant to follow, and the
    /// recipes they wrote to show it how, merged across scopes with the most specific first. "current" uses the
    /// model in the open Tekla session, otherwise the model the assistant last decided for, and a model name uses
    /// that model.
    /// </summary>
    [McpServerResourceType]
    public sealed class RulesResources {
        private readonly ConnectionLibrarySettings connection;
        private readonly OpenModelResolver models;

        public RulesResources(ConnectionLibrarySettings settings, OpenModelResolver resolver) {
            connection = settings;
            models = resolver;
        }

        [McpServerResource(UriTemplate = "tekla://rules/{model}", Name = "rules", Title = "Rules written by people", MimeType = "text/markdown")]
        [Description("The rules.md files people wrote for the assistant, merged from the model, project, office, company and user scopes (most specific first), each part tagged with its scope. {model} is current or a model name.")]
        public TextResourceContents Rules(string model) { return Read("rules", model); }

        [McpServerResource(UriTemplate = "tekla://skills/{model}", Name = "skills", Title = "Skills written by people", MimeType = "text/markdown")]
        [Description("The skills.md files (how-to recipes) people wrote, merged from the model, project, office, company and user scopes (most specific first), each part tagged with its scope. {model} is current or a model name.")]
        public TextResourceContents Skills(string model) { return Read("skills", model); }

        private TextResourceContents Read(string kind, string model) {
            // A null model name means neither an open nor a remembered model was found.
            var (name, project) = Locate(model);
            RulesFiles.Gathered gathered = RulesFiles.Gather(connection, name, project, null);
            return new TextResourceContents {
                Uri = RulesFiles.UriFor(kind, name == null || IsCurrent(model) ? "current" : name),
                MimeType = "text/markdown", Text = RulesFiles.Document(kind, gathered)
            };
        }

        /// <summary>
        /// Unescaped and trimmed like Locate, so "%20Current " counts as current.
        /// </summary>
        private static bool IsCurrent(string model) { return string.Equals(Uri.UnescapeDataString(model ?? string.Empty).Trim(), "current", StringComparison.OrdinalIgnoreCase); }

        // "current" reads the model in the open Tekla session, otherwise the model the assistant decided for last;
        // a name takes the project of the open or last known model when it is that model, and none otherwise.
        private (string Model, string Project) Locate(string model) {
            // An empty or whitespace-only name is refused here rather than treated as current.
            string name = Uri.UnescapeDataString(model ?? string.Empty).Trim();
            if (name.Length == 0)
                throw new McpProtocolException("The model name is empty; give a model name or 'current'.", McpErrorCode.InvalidParams);
            // Open(true) is tried first; only without an open model is the last remembered
            // decision used.
            if (IsCurrent(name)) {
                (string Model, string Project)? open = models.Open(true);
                if (open.HasValue) return (open.Value.Model, open.Value.Project);
                var remembered = DecisionMemory.CurrentProject();
                return remembered.HasValue ? (remembered.Value.Item1, remembered.Value.Item2) : (null, null);
            }
            // A name is refused if it holds characters a file name cannot, or is "." or "..",
            // since it names a model as a folder.
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
                throw new McpProtocolException("'" + name + "' is not a model name.", McpErrorCode.InvalidParams);
            (string Model, string Project)? session = models.Open(false);
            (string Model, string Project)? first = session ?? OpenModelMemory.Known();
            // The stored spelling of a matching known model is used, so case differences in the
            // request do not change the returned name.
            if (first.HasValue && string.Equals(first.Value.Model, name, StringComparison.OrdinalIgnoreCase))
                return (first.Value.Model, first.Value.Project);
            // An unknown name gets an empty project, not null, so the project scope is searched
            // with no project.
            return (name, string.Empty);
        }
    }
}
