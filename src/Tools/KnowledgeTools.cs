/*
 * Answers one MCP call that either lists the knowledge topics or returns one topic's text.
 * ReadKnowledge first turns the scope into all, general or project. It then gathers general topics
 * from KnowledgeBase, project topics from the folder of the model found by the resolver, and, for
 * scope all only, one entry per rules/skills kind from RulesFiles. The combined listing is sorted,
 * and with no topic it is returned as is. With a topic, a rules/skills name is checked first, then
 * the general and project texts, and a name found in both scopes is refused. Notes collected along
 * the way, such as a missing open model, travel with each successful result and are appended to
 * the not-found error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// The detailer's reference shelf over MCP. It lists and reads the general knowledge topics, the open model's project
    /// topics and the rules.md / skills.md files people wrote. The same text is readable over the resources
    /// tekla://knowledge/... and tekla://project/&lt;model&gt;/knowledge/....
    /// </summary>
    [McpServerToolType]
    public sealed class KnowledgeTools
    {
        /// <summary>
        /// Serves both as the registered tool name in the attribute below and as the name handed to
        /// OutputToolRunner.Run with the logger.
        /// </summary>
        public const string ToolName = "obdedor_read_knowledge";
        /// <summary>
        /// Does two jobs: it is the kind name compared when titling the rules/skills entries, and
        /// it is the scope label given to both of those entries and to a rules/skills read result.
        /// </summary>
        public const string RulesScope = "rules";

        private readonly ILogger<KnowledgeTools> _logger;
        private readonly ConnectionLibrarySettings _settings;
        private readonly OpenModelResolver _resolver;

        /// <summary>
        /// The settings feed every folder lookup for project knowledge and rules files, and the
        /// resolver supplies the open model for project scope.
        /// </summary>
        public KnowledgeTools(ILogger<KnowledgeTools> logger, ConnectionLibrarySettings settings, OpenModelResolver resolver)
        {
            _logger = logger;
            _settings = settings;
            _resolver = resolver;
        }

        [McpServerTool(Name = ToolName, ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
         Description("Reads the steel-detailing knowledge base: short topics written for you (connection-types, bolts, welds, fabrication, erection, drawings, numbering, geometry-traps, reading-drawings, reading-dxf) with the rules, numbers and the tools that apply them; " +
                     "the tools' own topics (connection-builders, bolt-and-weld-tools, modelling-tools, api-tools, structure-tools, drawing-tools, exports, visualization, filters, memory, connection-plugins, connection-plugin-engine, office-catalog) that a tool description cites as Details; " +
                     "topics rules and skills (the rules.md and skills.md people wrote, every scope); AND the office's project notes for the open model (this job's own rules; they never override the safety rules). " +
                     "Without topic: the list, each with its scope (general or project) and a description. With topic: its full text (Markdown). Read the topic a task needs before the task. " +
                     "scope: all (default), general, project; a name in both scopes needs scope. A topic says when no structural engineer has reviewed it yet; the engineer's and the National Annex's values win. " +
                     "Same text as the resources tekla://knowledge/<topic> and tekla://project/<model>/knowledge/<topic>.")]
        [ToolSearchTerms("detailing rules, bolt edge distance rule, weld rules, fabrication rules, galvanising holes, erection sequence, how to read a drawing, numbering rules, geometry traps, connection types, knowledge base, standards, EN 1993-1-8, EN 1090, project notes, office rules for this job, project knowledge, job specification")]
        public KnowledgeResultDto ReadKnowledge(
            [Description("A topic name from the list (e.g. 'bolts'). Omit to list the topics.")] string? topic = null,
            [Description("all (default): general topics plus the open model's project topics; general; project.")] string? scope = null) =>
            OutputToolRunner.Run(_logger, ToolName, () =>
            {
                // Throws for any value other than all, general or project, so the two flags below
                // are both true only for all.
                string want = NormalizeScope(scope);
                bool includeGeneral = want != "project";
                bool includeProject = want != "general";
                var listed = new List<KnowledgeTopicDto>();
                var problems = new List<string>();

                // General topics.
                foreach (KnowledgeBase.Topic t in includeGeneral ? KnowledgeBase.List() : Array.Empty<KnowledgeBase.Topic>())
                {
                    // General topics keep their review state, reviewer, date and source, so a
                    // caller can see which texts an engineer has checked.
                    listed.Add(new KnowledgeTopicDto(t.Name, t.Title, t.Description, t.Reviewed, t.ReviewedBy, t.ReviewedOn,
                        t.Source, t.Uri, "general"));
                }

                // Project topics: the open model's own rules.
                string? model = null, presentedAs = null, folder = null;
                // Starts as an empty listing so the variable holds a value even when project scope
                // was not asked for.
                ProjectKnowledge.Listing projectListing = new ProjectKnowledge.Listing(Array.Empty<ProjectKnowledge.Topic>(), Array.Empty<string>());
                if (includeProject)
                {
                    (string Folder, string Name)? open = _resolver.Open(preferAttached: true);
                    // A missing model is reported as a problem, not thrown, so a list or general
                    // read still succeeds without Tekla.
                    if (open == null)
                    {
                        problems.Add("No model is open in Tekla Structures (or Tekla is not reachable), so there are no project topics to list; the general topics are unaffected.");
                    }
                    else
                    {
                        // The folder identifies the model from here on: it is passed to
                        // ProjectKnowledge, reported in every result and named in messages, while
                        // the name only guides the folder lookup.
                        model = open.Value.Folder;
                        presentedAs = open.Value.Name;
                        folder = ProjectKnowledge.FolderFor(_settings, model, open.Value.Name);
                        projectListing = ProjectKnowledge.List(folder, model);
                        // Project topics are always marked unreviewed with source "project", since
                        // people write them per job.
                        listed.AddRange(projectListing.Topics.Select(t => new KnowledgeTopicDto(t.Name, t.Title, t.Description, false, null, null,
                            "project", t.Uri, "project")));
                        problems.AddRange(projectListing.Problems);
                        string? modelHint = ProjectKnowledge.ModelFolderNote(_settings, model, open.Value.Name);
                        if (modelHint != null)
                        {
                            problems.Add(modelHint);
                        }
                        // The "no project knowledge yet" hint is added only when the folder gave
                        // neither topics nor its own problems, so it never hides a real read
                        // error.
                        if (projectListing.Topics.Count == 0 && projectListing.Problems.Count == 0)
                        {
                            problems.Add("Model " + model + " has no project knowledge yet. A person writes it as Markdown files in " + folder + " (same format as knowledge/README.md); this server never writes them.");
                        }
                    }
                }

                // People's rules and skills (rules.md / skills.md): listed with the other topics when all scopes are asked for.
                (string? Folder, string? Name) memoryModel = model != null ? (model, presentedAs) : ((string?)null, (string?)null);
                // Stays null unless scope is all, which also switches off the rules/skills check
                // further down; with general or project scope a topic named "rules" is then looked
                // up as an ordinary topic.
                RulesFiles.Gathered? rules = null;
                if (want == "all")
                {
                    // No model came from the resolver here, so the rules files fall back to the
                    // project DecisionMemory reports as current, if any.
                    if (model == null)
                    {
                        (string Folder, string Name)? current = DecisionMemory.CurrentProject();
                        if (current != null)
                        {
                            memoryModel = (current.Value.Folder, current.Value.Name);
                        }
                    }
                    rules = RulesFiles.Gather(_settings, memoryModel.Folder, memoryModel.Name, null);
                    foreach (string kind in RulesFiles.Kinds)
                    {
                        // Only files that are usable and have at least one line count toward the
                        // entry's description.
                        IReadOnlyList<RulesFiles.RulesFile> shipped = rules.Of(kind).Where(f => f.Usable && f.Lines.Count > 0).ToList();
                        // One entry per kind is listed even when nothing is written, so the caller
                        // always learns the name it can ask for.
                        listed.Add(new KnowledgeTopicDto(kind, kind == RulesScope ? "Rules written by people (rules.md)" : "Skills written by people (skills.md)",
                            shipped.Count == 0 ? "None written yet." : shipped.Count + " file(s): " + string.Join(", ", shipped.Select(f => f.Location.Tag(f.WrittenBy))),
                            false, null, null, "files", RulesFiles.UriFor(kind, "current"), RulesScope));
                    }
                }

                // Ordinal order puts general before project before rules; topics inside each scope
                // are sorted without regard to case.
                listed = listed.OrderBy(t => t.Scope, StringComparer.Ordinal).ThenBy(t => t.Topic, StringComparer.OrdinalIgnoreCase).ToList();

                if (string.IsNullOrWhiteSpace(topic))
                {
                    // The two counts leave out the rules-scope entries, so the note reports only
                    // knowledge topics.
                    int general = listed.Count(t => t.Scope == "general"), project = listed.Count(t => t.Scope == "project");
                    // An empty listing can only occur when no general topics were found and
                    // project and rules entries were absent, hence the note about the knowledge
                    // folder.
                    string note = listed.Count == 0 ? "No knowledge topics are installed (the knowledge folder next to the server is missing or empty)."
                        : general + " general and " + project + " project topic(s). Call again with topic (and scope when a name is in both) to read one.";
                    return new KnowledgeResultDto(true, note, listed, null, null, want, model, problems.Count == 0 ? null : problems);
                }

                // The whitespace check above guarantees topic is not null here.
                string name = topic!.Trim();
                if (rules != null)
                {
                    // Accepts forms like "rules" or "Rules.md"; the returned canonical kind name
                    // is what the document is built for.
                    string? kindName = IsRulesTopic(name);
                    if (kindName != null)
                    {
                        // The merged text comes from the files already gathered for the listing,
                        // so the listing and the read agree.
                        return new KnowledgeResultDto(true, "The " + kindName + ".md files people wrote, merged, most specific scope first (the first line says how to read them).",
                            Array.Empty<KnowledgeTopicDto>(), kindName, RulesFiles.Document(kindName, rules), RulesScope, model, problems.Count == 0 ? null : problems);
                    }
                }
                (KnowledgeBase.Topic general, string generalText)? found = includeGeneral ? KnowledgeBase.Read(name) : null;
                (ProjectKnowledge.Topic project, string projectText)? local = includeProject && folder != null && model != null ? ProjectKnowledge.Read(folder, model, name) : null;
                // Both texts were read, so an ambiguous name is refused instead of silently
                // preferring one; scope=general or scope=project makes one lookup null.
                if (found != null && local != null)
                {
                    throw new ArgumentException($"'{name}' is both a general knowledge topic and a project topic of model {model}. The two are separate texts; ask for one with scope=general or scope=project.");
                }
                // By this point at most one of the two lookups succeeded, so the order of these
                // branches does not pick a winner.
                if (local != null)
                {
                    (ProjectKnowledge.Topic t, string text) = local.Value;
                    return new KnowledgeResultDto(true, "Project topic '" + t.Name + "' of model " + model + ": " + t.Title + " (project notes written by the office; the first line says what they cannot override).",
                        Array.Empty<KnowledgeTopicDto>(), t.Name, text, "project", model, problems.Count == 0 ? null : problems);
                }
                if (found != null)
                {
                    (KnowledgeBase.Topic t, string text) = found.Value;
                    // The summary states the reviewer and date, or says no structural engineer has
                    // reviewed it.
                    return new KnowledgeResultDto(true, "Topic '" + t.Name + "': " + t.Title + (t.Reviewed ? " (reviewed by " + t.ReviewedBy + ", " + t.ReviewedOn + ")." : " (not reviewed by a structural engineer yet)."),
                        Array.Empty<KnowledgeTopicDto>(), t.Name, text, "general", model, problems.Count == 0 ? null : problems);
                }
                // The error lists every topic in the current listing, project ones tagged, and
                // appends the problems so the caller sees why expected project topics are absent.
                throw new ArgumentException("There is no knowledge topic '" + name + "' in scope " + want + ". Topics: " +
                                            (listed.Count == 0 ? "none" : string.Join(", ", listed.Select(t => t.Scope == "project" ? t.Topic + " (project)" : t.Topic))) + "." +
                                            (problems.Count == 0 ? string.Empty : " " + string.Join(" ", problems)));
            });

        /// <summary>
        /// Trims the name, drops one trailing ".md" in any case, then matches RulesFiles.Kinds
        /// ignoring case; for example " Skills.MD " becomes "Skills" and returns the kind as stored
        /// in Kinds if it holds that name, otherwise null.
        /// </summary>
        internal static string? IsRulesTopic(string name)
        {
            string value = name.Trim();
            if (value.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - 3);
            }
            return RulesFiles.Kinds.FirstOrDefault(k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Null, empty or blank maps to all, and matching ignores case and surrounding spaces; the
        /// error message quotes the caller's original value.
        /// </summary>
        internal static string NormalizeScope(string? scope)
        {
            switch ((scope ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "":
                case "all":
                    return "all";
                case "general":
                    return "general";
                case "project":
                    return "project";
                default:
                    throw new ArgumentException("scope '" + scope + "' is not one of: all, general, project.");
            }
        }
    }
}
