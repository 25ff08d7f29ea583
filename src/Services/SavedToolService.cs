using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.SavedTools;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Runs the user's saved tools: C# scripts kept in the open model's project folder, the user's own
    /// folder, an office folder and a company folder. The user turns them on (config scripts.enabled /
    /// TEKLA_MCP_SCRIPTS_ENABLED); tools that write the model turn on separately (scripts.allowWrites /
    /// TEKLA_MCP_SCRIPTS_ALLOW_WRITES). A tool runs by name or as its own MCP tool (mcpToolName), and
    /// only after the user approved it (monitor window, "Saved tools" tab). It runs in the Tekla session
    /// with a timeout, and reports what it wrote; Tekla has no rollback.
    /// </summary>
    public sealed class SavedToolService
    {
        private readonly ScriptSettings _settings;
        private readonly TeklaGate _gate;
        private readonly TeklaModelService _modelService;
        private readonly ConnectionLibrarySettings _connections;
        private readonly ILogger<SavedToolService> _logger;

        public SavedToolService(
            ScriptSettings settings,
            TeklaGate gate,
            TeklaModelService modelService,
            ConnectionLibrarySettings connections,
            ILogger<SavedToolService> logger)
        {
            _settings = settings;
            _gate = gate;
            _modelService = modelService;
            _connections = connections;
            _logger = logger;
        }

        /// <summary>The script settings in effect.</summary>
        public ScriptSettings Settings { get { return _settings; } }

        /// <summary>The connection library settings in effect.</summary>
        public ConnectionLibrarySettings Connections { get { return _connections; } }

        /// <summary>Throws unless saved tools are turned on. Saved tools are C#, and the user decides whether to run C# here.</summary>
        public void RequireEnabled(string tool)
        {
            if (!_settings.Enabled)
            {
                throw new ModelEditValidationException(
                    tool + " is disabled: saved tools are C# scripts, which run only when the user turned scripts on. " +
                    "Only the user can do that: add \"scripts\": { \"enabled\": true } to " + _settings.ConfigFilePath +
                    " (or set TEKLA_MCP_SCRIPTS_ENABLED=true in the MCP client's env block) and restart the server; " +
                    "tools that write the model also need \"allowWrites\": true (TEKLA_MCP_SCRIPTS_ALLOW_WRITES). " +
                    "See docs/configuration.md.");
            }
        }

        /// <summary>The project tool folder of a Tekla model given its name and folder, without needing the open model.</summary>
        public static SavedToolLocation ProjectLocationFor(ConnectionLibrarySettings settings, string modelName, string modelFolder)
        {
            var name = modelName ?? string.Empty;
            // A trailing .db1 is removed case-insensitively, so "Bridge.db1" becomes "Bridge".
            if (name.EndsWith(".db1", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            // With no usable name, the last folder segment is used. For example,
            // "C:\Models\Bridge\" gives "Bridge" after the trailing separator is trimmed.
            if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName((modelFolder ?? string.Empty).TrimEnd('\\', '/'));
            // The raw model name goes on unchanged alongside the derived display name.
            return ProjectFolders.SavedToolsLocation(settings, modelName ?? string.Empty, modelFolder ?? string.Empty, name);
        }

        /// <summary>The open model's project tool folder from the latest connection state (tool list), or null without a live model (never moves Tekla).</summary>
        public SavedToolLocation ProjectLocationFromState()
        {
            var state = TeklaConnectionState.Current;
            // A null Connected counts as not connected. No call to Tekla is made here.
            if (!state.Connected.GetValueOrDefault() || string.IsNullOrWhiteSpace(state.ModelPath)) return null;
            try
            {
                return ProjectLocationFor(_connections, state.ModelName ?? string.Empty, state.ModelPath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The open model's project tool folder, reading the connection on the Tekla thread; null (with the reason) without a model.</summary>
        public SavedToolLocation TryProjectLocation(string operation, out string problem)
        {
            try
            {
                problem = null;
                return ReadProjectLocation(operation);
            }
            catch (Exception error)
            {
                // Assembly load failures get a descriptive text from the diagnostics helper; any
                // other error passes its own message on.
                problem = TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(error) ? TeklaRuntimeDiagnostics.Describe(error) : error.Message;
                _logger.LogInformation("{Operation}: project tools folder not available: {Problem}", operation, problem);
                return null;
            }
        }

        // JIT-isolated: references the model API only inside this method.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private SavedToolLocation ReadProjectLocation(string operation)
        {
            return _modelService.Execute(operation, (model) =>
                SavedToolProjectLocator.FromModel(model, _connections));
        }

        /// <summary>The locations a scope selects: project, user, office, company or all (the default).</summary>
        public List<SavedToolLocation> Locations(string scope, string operation, out string projectNote)
        {
            projectNote = null;
            var locations = new List<SavedToolLocation>();
            if (scope == null || scope == "project")
            {
                var project = TryProjectLocation(operation, out string why);
                if (project != null) locations.Add(project);
                else
                {
                    // An explicit project scope fails hard. With the default scope the search goes
                    // on without the project folder and leaves a note.
                    if (scope == "project")
                        throw new ModelEditValidationException("scope=project needs the open Tekla model (project tools live next to its connections.json), and it could not be read: " + why + " Use scope='user' for a tool that should work in every model.");
                    projectNote = "Project tools could not be listed: the open model could not be read (" + why + "). Only user tools were searched.";
                }
            }
            if (scope == null || scope == "user")
                locations.Add(SavedToolStore.UserLocation);
            if (scope == null || scope == "office")
                locations.AddRange(OfficeLocations(scope == "office"));
            if (scope == null || scope == "company")
                locations.AddRange(CompanyLocations(scope == "company"));
            return locations;
        }

        /// <summary>The company folder as a location list (one entry, or none when no company pack is installed; throws with the install hint when the scope was asked for explicitly).</summary>
        public static List<SavedToolLocation> CompanyLocations(bool required)
        {
            var location = SavedToolStore.CompanyLocation();
            if (location != null) return new List<SavedToolLocation> { location };
            if (required) throw new ModelEditValidationException(SavedToolStore.NoCompanyScopeNote);
            return new List<SavedToolLocation>();
        }

        /// <summary>The office folder as a location list (one entry, or none when the fixed per-machine setting is unset; throws with the setting hint when the scope was asked for explicitly).</summary>
        public static List<SavedToolLocation> OfficeLocations(bool required)
        {
            var location = SavedToolStore.OfficeLocation();
            if (location != null) return new List<SavedToolLocation> { location };
            if (required) throw new ModelEditValidationException(SavedToolStore.NoOfficeScopeNote);
            return new List<SavedToolLocation>();
        }

        /// <summary>Normalizes a scope argument; null/empty is the default (all for listing, rejected for running).</summary>
        public static string NormalizeScope(string scope, bool allowAll)
        {
            var value = (scope ?? string.Empty).Trim().ToLowerInvariant();
            switch (value)
            {
                // An empty scope means every folder. "all" is accepted only when allowAll is set;
                // otherwise it falls through to the throw below.
                case "": return null;
                case "all":
                    if (allowAll) return null;
                    break;
                case "project":
                case "user":
                case "office":
                case "company":
                    return value;
            }
            throw new ModelEditValidationException("scope '" + scope + "' must be " + (allowAll ? "all, " : string.Empty) + "project, user, office or company.");
        }

        /// <summary>Validates and returns a tool name (3-40 chars of a-z, 0-9, _, starting with a letter).</summary>
        public static string RequireName(string name)
        {
            var value = (name ?? string.Empty).Trim();
            if (!SavedToolValidation.NamePattern.IsMatch(value))
                throw new ModelEditValidationException(
                    string.Format("name '{0}' is not a saved tool name (3-40 characters of a-z, 0-9 and _, starting with a letter, at most {1} for a new tool; without the project_/user_/office_ prefix).", name, 31));
            return value;
        }

        /// <summary>Finds a tool by name under the chosen scope; when every folder is searched, the open model's project tool shadows a user tool of the same name, a user tool shadows an office tool, and a company tool is shadowed by every other copy.</summary>
        public SavedToolEntry Find(string name, string scope, string operation, out string projectNote)
        {
            string shadowNote;
            return Find(name, scope, operation, out projectNote, out shadowNote);
        }

        /// <summary>Like Find, and also returns the note that a project tool with this name exists but is not approved yet, so the user tool with the same name runs instead (null when that is not the case).</summary>
        public SavedToolEntry Find(string name, string scope, string operation, out string projectNote, out string shadowNote)
        {
            return Choose(Locations(scope, operation, out projectNote), name, out shadowNote);
        }

        /// <summary>Precedence when scopes collide: project over user over office over company; a project tool only shadows when it is approved and readable.</summary>
        public static SavedToolEntry Choose(IEnumerable<SavedToolLocation> locations, string name, out string shadowNote)
        {
            SavedToolEntry project = null, user = null, office = null, company = null;
            foreach (var location in locations)
            {
                // Each location is searched on its own so that the first hit per scope is kept. A
                // later folder of the same scope never replaces an earlier one.
                var entry = SavedToolStore.Find(new[] { location }, name);
                if (location.IsProject)
                {
                    if (project == null) project = entry;
                }
                else if (location.IsOffice)
                {
                    if (office == null) office = entry;
                }
                else if (location.IsCompany)
                {
                    if (company == null) company = entry;
                }
                else if (user == null) user = entry;
            }
            // Project and user are resolved first with the approval rule, and office and company
            // are used only when neither exists. For example, an unapproved project tool plus a
            // user tool gives the user tool and a shadow note; an office tool plus a company tool
            // gives the office tool.
            return ChooseEntry(project, user, out shadowNote) ?? office ?? company;
        }

        /// <summary>The project-over-user rule for two candidates: the project tool wins, or the user one when the project one is not approved.</summary>
        public static SavedToolEntry ChooseEntry(SavedToolEntry project, SavedToolEntry user, out string shadowNote)
        {
            shadowNote = null;
            if (project == null) return user;
            // The project tool wins if there is no user tool at all, even when it is unapproved or
            // unreadable; it only gives way to an existing user tool.
            if (user == null || Shadows(project)) return project;
            shadowNote = NotShadowingNote(project);
            return user;
        }

        /// <summary>True when a project tool takes over by name: readable and approved (a readable tool the user has not approved does NOT take over).</summary>
        public static bool Shadows(SavedToolEntry project)
        {
            // An unreadable project file (null Definition) never shadows, whatever its approval
            // state.
            return project.Location.IsProject && project.Definition != null
                && SavedToolApprovals.State(project) == SavedToolApprovalState.Approved;
        }

        /// <summary>The warning for a project tool that exists but does not shadow: why it does not, and that it will once approved.</summary>
        public static string NotShadowingNote(SavedToolEntry project)
        {
            // An unreadable file is reported before the approval state is looked at, because its
            // state cannot be judged without content.
            var why = project.Definition == null
                ? "unreadable (" + project.LoadError + ")"
                : SavedToolApprovals.State(project) == SavedToolApprovalState.Changed
                    ? "changed since the user approved it"
                    : "waiting for the user's approval";
            return "A project tool file named '" + project.Name + "' exists (" + project.Path + ") but is " + why
                + ", so it does NOT shadow the user tool of the same name: a call by name runs " + SavedToolStore.McpToolName("user", project.Name)
                + ". Once the user approves the project tool it takes over.";
        }

        /// <summary>True when two folder paths are the same folder (case-insensitive, trailing separator ignored).</summary>
        public static bool SameFolder(string a, string b)
        {
            return string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>How a row's approval state is worded in the result.</summary>
        public static string StateText(SavedToolApprovalState state)
        {
            return state.ToString().ToLowerInvariant();
        }

        /// <summary>The " written by X" suffix for a note about a tool's approval, naming the author when one is known (empty for the user's own tool).</summary>
        public static string WrittenBy(SavedToolEntry entry)
        {
            var who = AuthorWho(entry);
            return who == null ? string.Empty : ", written by " + who;
        }

        /// <summary>"Name (who)" for someone else's tool; null for this user's tool.</summary>
        public static string AuthorWho(SavedToolEntry entry)
        {
            // Unreadable tools and the user's own tools name no author.
            if (entry.Definition == null || !SavedToolApprovals.IsSomeoneElses(entry)) return null;
            var definition = entry.Definition;
            var author = SavedToolStore.AuthorOf(entry);
            // The author's display name is used only when the author is the one in the definition;
            // otherwise the owner's display name goes with that identity.
            var name = string.Equals(author, definition.Author, StringComparison.OrdinalIgnoreCase)
                ? definition.AuthorName : definition.OwnerName;
            return SharingIdentity.Describe(author, name);
        }

        /// <summary>How a row's content is worded in the result.</summary>
        public static string RowState(SavedToolEntry entry, SavedToolApprovalState state)
        {
            if (entry.Definition == null) return "unreadable";
            switch (state)
            {
                // An approved tool loaded from a copy is reported as an offline copy rather than
                // usable.
                case SavedToolApprovalState.Approved: return entry.FromCopy ? "offline copy" : "usable";
                case SavedToolApprovalState.Changed: return "changed since approval";
                default: return "waiting for approval";
            }
        }

        /// <summary>Assembles obdedor_list_saved_tools from the folders to search, keeping only the given owner's tools and noting what each folder could not provide.</summary>
        public static ListSavedToolsResultDto BuildList(
            IReadOnlyList<SavedToolLocation> locations,
            string ownerFilter,
            Func<string, bool> isRegistered)
        {
            var result = new ListSavedToolsResultDto();
            var shadowingProject = new Dictionary<string, SavedToolEntry>(StringComparer.Ordinal);
            var officeNames = new Dictionary<string, string>(StringComparer.Ordinal);
            var shadowNotes = new List<string>();
            var notes = new List<string>();
            foreach (var location in locations)
            {
                result.Folders.Add(LocationDto(location, null));
                if (location.Offline)
                {
                    var note = location.OfflineNote;
                    // Offline notes are deduplicated because several locations can share the same
                    // note.
                    if (note != null && !notes.Contains(note)) notes.Add(note);
                }
                List<SavedToolEntry> entries;
                try { entries = SavedToolStore.List(location); }
                catch (Exception error)
                {
                    // A folder that cannot be listed adds a note and is skipped, so one bad folder
                    // does not hide the others.
                    notes.Add("The " + location.Describe() + " tools could not be read (" + error.Message + ").");
                    continue;
                }
                foreach (var entry in entries)
                {
                    string shadowedBy = null;
                    // Company rows are checked against names already seen in project, user and
                    // office folders, so any earlier copy hides the company tool. This depends on
                    // company locations coming last, which is the order Locations builds.
                    if (location.IsCompany)
                    {
                        shadowedBy = officeNames.TryGetValue(entry.Name, out var taken) ? taken : null;
                    }
                    else if (!officeNames.ContainsKey(entry.Name))
                    {
                        officeNames[entry.Name] = entry.McpToolName;
                    }
                    // A project entry is remembered before the user folder is read. This relies on
                    // Locations adding the project location ahead of the user one.
                    if (location.IsProject) shadowingProject[entry.Name] = entry;
                    else if (!location.IsOffice && !location.IsCompany && shadowingProject.TryGetValue(entry.Name, out var project))
                    {
                        if (Shadows(project)) shadowedBy = project.McpToolName;
                        else shadowNotes.Add(NotShadowingNote(project));
                    }
                    // The owner filter is applied after the shadow bookkeeping, so a filtered-out
                    // row still hides or reports same-named tools in later folders.
                    var owner = SavedToolStore.OwnerOf(entry);
                    if (!SharingIdentity.Matches(owner.Item1, owner.Item2, ownerFilter)) continue;
                    var definition = entry.Definition;
                    var state = SavedToolApprovals.State(entry);
                    var author = SavedToolStore.AuthorOf(entry);
                    result.Tools.Add(new SavedToolSummaryDto
                    {
                        Name = entry.Name,
                        McpToolName = entry.McpToolName,
                        Scope = location.Scope,
                        Title = definition?.Title,
                        Category = definition?.Category,
                        Writes = definition?.Writes ?? false,
                        Approval = StateText(state),
                        State = RowState(entry, state),
                        Owner = owner.Item1,
                        OwnerName = owner.Item2,
                        Author = author != null && !string.Equals(author, owner.Item1, StringComparison.OrdinalIgnoreCase) ? author : null,
                        AuthorCheck = location.IsOffice || location.IsProject ? AuthorCheck.Word(SavedToolStore.CheckAuthor(entry)) : null,
                        Revision = definition?.Revision,
                        UpdatedUtc = definition?.UpdatedUtc,
                        Inputs = DescribeInputs(definition),
                        Location = LocationDto(location, entry.Path),
                        Registered = isRegistered(entry.McpToolName),
                        ShadowedBy = shadowedBy,
                        BasedOn = definition?.BasedOn,
                        LoadError = entry.LoadError,
                        WaitingFor = state == SavedToolApprovalState.Approved || AuthorWho(entry) == null ? null : "your approval; written by " + AuthorWho(entry),
                    });
                }
            }
            // These counts compare against StateText output, which is the lowercased enum name;
            // renaming an enum member changes these matches.
            var approved = result.Tools.Count(t => t.Approval == "approved");
            var pending = result.Tools.Count(t => t.Approval == "pending");
            var changed = result.Tools.Count(t => t.Approval == "changed");
            var ownedBy = string.IsNullOrWhiteSpace(ownerFilter) ? string.Empty : " owned by " + ownerFilter.Trim();
            result.Message = result.Tools.Count == 0
                ? "No saved tools" + ownedBy + ". Save a working script with obdedor_save_tool."
                : string.Format("{0} saved tool(s){1}: {2} approved, {3} pending, {4} changed since approval. Approved tools run with ", result.Tools.Count, ownedBy, approved, pending, changed)
                    + "obdedor_run_saved_tool(name, arguments) or as their own tool (mcpToolName); "
                    + "pending and changed ones wait for the user's approval in the monitor's \"Saved tools\" tab."
                    + (result.Tools.Any(t => t.WaitingFor != null) ? " A tool someone else wrote (waitingFor) is not offered or run until you approve it." : string.Empty)
                    + (result.Tools.Any(t => t.ShadowedBy != null && t.Scope != "company") ? " A user tool with shadowedBy set is hidden by the approved project tool of the same name: a call by name runs the project tool (scope=user reaches it)." : string.Empty)
                    + (result.Tools.Any(t => t.Scope == "company") ? " Tools of scope company come with " + CompanyPack.EditionWords + ": ready to run without approval, read-only (save a copy with scope user or project to change one)" + (result.Tools.Any(t => t.ShadowedBy != null && t.Scope == "company") ? "; a company tool with shadowedBy set is replaced by your own tool of the same name (scope=company reaches it)." : ".") : string.Empty)
                    + (shadowNotes.Count == 0 ? string.Empty : " " + string.Join(" ", shadowNotes));
            if (notes.Count > 0)
            {
                result.Notes = notes;
                result.Message += " " + string.Join(" ", notes);
            }
            return result;
        }

        /// <summary>Someone else's tool a copy is based on: their tool of the same name, failing that the first of theirs with the same script (null: none found).</summary>
        public static SharedBasedOn FindCopySource(IEnumerable<SavedToolLocation> others, SavedToolDefinition definition)
        {
            SavedToolEntry sameScript = null;
            foreach (var location in others)
            {
                List<SavedToolEntry> entries;
                try { entries = SavedToolStore.List(location); }
                catch (Exception) { continue; }
                foreach (var entry in entries.Where(e => e.Definition != null))
                {
                    var owner = SavedToolStore.OwnerOf(entry).Item1;
                    // Tools without an owner, and the user's own tools, are never taken as a copy
                    // source.
                    if (owner == null || SharingIdentity.IsMe(owner)) continue;
                    // A same-name match ends the search at once. A same-script match is kept only
                    // as a fallback, and only the first one found.
                    if (string.Equals(entry.Name, definition.Name, StringComparison.Ordinal))
                        return BasedOnOf(entry, owner);
                    if (sameScript == null && string.Equals(entry.Definition.Script, definition.Script, StringComparison.Ordinal))
                        sameScript = entry;
                }
            }
            return sameScript == null ? null : BasedOnOf(sameScript, SavedToolStore.OwnerOf(sameScript).Item1);
        }

        private static SharedBasedOn BasedOnOf(SavedToolEntry entry, string owner)
        {
            return SharedOwnership.BasedOn(entry.Location.Scope, entry.Name, owner, entry.Definition?.Revision ?? 0, entry.ContentHash);
        }

        /// <summary>A folder as the result shows it: its scope, project and folder, and the file's own path when one is given.</summary>
        public static SavedToolLocationDto LocationDto(SavedToolLocation location, string path)
        {
            return new SavedToolLocationDto(location.Scope, location.Project, location.Folder, path);
        }

        /// <summary>What a tool's inputs are for the caller: name, type, whether required, default and limits (empty when it takes none).</summary>
        public static List<string> DescribeInputs(SavedToolDefinition definition)
        {
            var lines = new List<string>();
            foreach (var p in definition?.Parameters ?? new List<SavedToolParameter>())
            {
                var detail = new List<string> { p.Type };
                if (p.Required) detail.Add("required");
                if (p.Default.HasValue) detail.Add("default " + p.Default.Value.GetRawText());
                // Open ends are shown as infinities. For example, Minimum 0 with no Maximum gives
                // "0..inf".
                if (p.Minimum.HasValue || p.Maximum.HasValue) detail.Add((Number(p.Minimum) ?? "-inf") + ".." + (Number(p.Maximum) ?? "inf"));
                if (p.Enum != null && p.Enum.Count > 0) detail.Add("one of " + string.Join("|", p.Enum));
                if (!string.IsNullOrWhiteSpace(p.Unit)) detail.Add(p.Unit);
                lines.Add(p.Name + " (" + string.Join(", ", detail) + ")");
            }
            return lines;
        }

        private static string Number(double? value)
        {
            // The invariant culture keeps 2.5 from being written as "2,5" on machines with a comma
            // decimal separator.
            return value.HasValue ? value.Value.ToString("G", CultureInfo.InvariantCulture) : null;
        }

        private static readonly string[] ArgsReadMethods = { "Number", "Integer", "Objects", "Text", "Flag", "List", "Has" };

        /// <summary>The static cross-check of the "save" review warnings: the Args reads of the script against its declared inputs and the other way round.</summary>
        public static List<string> CheckArgsUse(SavedToolDefinition definition)
        {
            var warnings = new List<string>();
            var read = new HashSet<string>(StringComparer.Ordinal);
            var dynamicReads = 0;
            try
            {
                // The script is parsed as a script, not a regular file, since saved tools are
                // top-level statements. Only syntax is parsed; nothing is compiled.
                foreach (var call in CSharpSyntaxTree.ParseText(definition.Script, new CSharpParseOptions(LanguageVersion.Latest, DocumentationMode.Parse, SourceCodeKind.Script))
                    .GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // Only calls shaped like Args.Method(...) with a name from ArgsReadMethods
                    // count. A call through an alias or another receiver is not seen.
                    if (!(call.Expression is MemberAccessExpressionSyntax access)
                        || !(access.Expression is IdentifierNameSyntax receiver) || receiver.Identifier.ValueText != "Args"
                        || Array.IndexOf(ArgsReadMethods, access.Name.Identifier.ValueText) < 0) continue;
                    // Only a string literal as the first argument gives a known input name.
                    // Anything else, including an interpolated string or a constant, counts as a
                    // computed read.
                    if (call.ArgumentList.Arguments.FirstOrDefault()?.Expression is LiteralExpressionSyntax literal
                        && literal.IsKind(SyntaxKind.StringLiteralExpression))
                        read.Add(literal.Token.ValueText);
                    else dynamicReads++;
                }
            }
            catch (Exception parse)
            {
                warnings.Add("The Args reads could not be checked: " + parse.Message);
                return warnings;
            }
            // Parameter names are compared case-sensitively, matching how the reads are collected.
            var declared = new HashSet<string>(definition.Parameters.Select(p => p.Name), StringComparer.Ordinal);
            var unknown = read.Where(n => !declared.Contains(n)).OrderBy(n => n, StringComparer.Ordinal).ToList();
            if (unknown.Count > 0)
                warnings.Add("The script reads Args " + string.Join(", ", unknown.Select(n => "'" + n + "'")) + ", which " + (unknown.Count == 1 ? "is not an input" : "are not inputs") + " of the tool: such a read throws at run time (a run only passes declared inputs). Add the input or fix the name.");
            // Unread inputs are reported only when every read has a literal name, because a
            // computed read could be reading any of them.
            if (dynamicReads == 0)
            {
                var unread = definition.Parameters.Where(p => !read.Contains(p.Name)).Select(p => p.Name).ToList();
                if (unread.Count > 0)
                    warnings.Add("Input" + (unread.Count == 1 ? string.Empty : "s") + " " + string.Join(", ", unread.Select(n => "'" + n + "'")) + " " + (unread.Count == 1 ? "is" : "are") + " never read by the script (no Args.Number/Integer/Text/Flag/Objects/List/Has call names " + (unread.Count == 1 ? "it" : "them") + ").");
            }
            else warnings.Add(string.Format("{0} Args read(s) use a computed name, so which inputs the script reads was not fully checked.", dynamicReads));
            return warnings;
        }

        /// <summary>The parameter names a tool may not declare: they would collide with the run's own arguments.</summary>
        public static readonly string[] ReservedInputNames = new[]
        {
            "dryRun", "confirm", "commit", "commitMessage",
        };

        private static string Truncate(string text, int max)
        {
            // Truncate keeps max characters and then appends "...". For example, 400 characters
            // with max 300 give 303.
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }

        /// <summary>Runs one saved tool in the Tekla session and reports what it wrote. <paramref name="toolLabel"/> names the caller's tool (obdedor_run_saved_tool or the tool's own obdedor_tool_*) in results and logs. <paramref name="registered"/> is the folder, content hash and project the caller's tool was
        /// listed from: when the model or the file has changed by the time the call runs, the call refuses with a reason
        /// instead of running the wrong tool (the caller re-lists the tools).</summary>
        public ScriptRunResultDto Run(string toolLabel, string name, string scope, IReadOnlyDictionary<string, JsonElement> arguments, bool dryRun, bool confirm, bool commit, string commitMessage, int timeoutSeconds, int maxOutputChars, CancellationToken cancellationToken, (string Folder, string Hash, string Project)? registered = null)
        {
            RequireEnabled(toolLabel);
            name = RequireName(name);
            // Timeout bounds are 1 to 120 seconds, and output bounds are 100 to 100000 characters;
            // values outside them are refused before any folder is searched.
            if (timeoutSeconds < 1 || timeoutSeconds > 120)
                throw new ModelEditValidationException(string.Format("timeoutSeconds must be 1-{0}, not {1}.", 120, timeoutSeconds));
            if (maxOutputChars < 100 || maxOutputChars > 100000)
                throw new ModelEditValidationException(string.Format("maxOutputChars must be 100-{0:N0}, not {1}.", 100000, maxOutputChars));
            // A commit message without commit=true is refused rather than ignored.
            if (commitMessage != null && !commit)
                throw new ModelEditValidationException("commitMessage is only accepted with commit=true.");

            var entry = Find(name, scope, toolLabel, out var projectNote, out var shadowNote);
            // A call made through a tool's own listed MCP tool must still resolve to the same
            // folder and content. This check comes before the not-found error so the caller learns
            // that the tool list is stale.
            if (registered.HasValue)
                CheckStillAsListed(toolLabel, name, entry, registered.Value);
            if (entry == null)
                throw new ModelEditValidationException("No saved tool named '" + name + "'" + (scope == null ? string.Empty : " in the " + scope + " tools") + ". " + (projectNote == null ? string.Empty : projectNote + " ") + "obdedor_list_saved_tools lists them; obdedor_save_tool saves one.");
            var definition = entry.Definition
                ?? throw new ModelEditValidationException("The saved tool file " + entry.Path + " could not be read: " + entry.LoadError + ". Fix or re-save it.");
            // a hand-edited file can carry a null input or no script
            if (definition.Parameters == null || definition.Parameters.Any(p => p == null) || definition.Script == null)
                throw new ModelEditValidationException("The saved tool file " + entry.Path + " is not a valid saved tool (no script, or a missing or null input). Fix or re-save it.");
            var approved = SavedToolApprovals.State(entry);
            // Pending and changed states get different texts. Neither state lets the caller
            // approve the tool.
            if (approved != SavedToolApprovalState.Approved)
                throw new ModelEditValidationException(approved == SavedToolApprovalState.Pending
                    ? string.Format("Saved tool '{0}' ({1}, revision {2}{3}) is waiting for the user's approval and cannot run. ", name, entry.Location.Describe(), definition.Revision, WrittenBy(entry))
                        + "Ask the user to review and approve it in the monitor window (MibeTia.exe --monitor, \"Saved tools\" tab). You cannot approve it."
                    : string.Format("Saved tool '{0}' ({1}) changed since the user approved it (now revision {2}), so it cannot run ", name, entry.Location.Describe(), definition.Revision)
                        + "until the user approves the new content in the monitor window (\"Saved tools\" tab). You cannot approve it.");
            if (definition.Writes && !_settings.AllowWrites)
                throw new ModelEditValidationException("Saved tool '" + name + "' writes to the model, and model writes from scripts are disabled in this server's configuration (scripts.allowWrites is false in " + _settings.ConfigFilePath + "). Only the user can enable them (TEKLA_MCP_SCRIPTS_ALLOW_WRITES=true, then a restart).");
            // Commit is refused for read-only tools, so a run can never commit the model for a
            // tool that declares no writes.
            if (commit && !definition.Writes)
                throw new ModelEditValidationException("commit=true is only accepted for a tool that writes; '" + name + "' does not.");

            var argumentsJson = SavedToolArguments.Build(definition, arguments, out var problems);
            if (problems.Count > 0)
                throw new ModelEditValidationException("The arguments do not fit saved tool '" + name + "': " + string.Join("; ", problems.Select(p => p.TrimEnd('.', ' '))) + ". Inputs: " + (definition.Parameters.Count == 0 ? "none." : string.Join("; ", DescribeInputs(definition)) + "."));

            // A dry run counts as confirmed for validation, since it never runs the script.
            var request = ScriptTools.Validate(_settings, definition.Script, dryRun, definition.Writes, confirm || dryRun, commit, commitMessage, timeoutSeconds, maxOutputChars, true);
            request.ArgumentsJson = argumentsJson;
            var approval = SavedToolApprovals.Get(entry);
            JsonElement? argumentsForLog;
            // The root element is cloned because the document is disposed at the end of the using
            // block, and the logged arguments must outlive it.
            using (var argumentsDocument = JsonDocument.Parse(argumentsJson))
                argumentsForLog = argumentsDocument.RootElement.Clone();
            var info = new SavedToolRunInfoDto(
                name, entry.McpToolName, entry.Location.Scope, entry.Location.Project, definition.Revision, entry.ContentHash,
                approval?.ApprovedUtc, approval?.ApprovedBy, argumentsForLog);

            var reviewed = ScriptTools.Review(request, dryRun);
            reviewed.SavedTool = info;
            if (projectNote != null) reviewed.Warnings.Add(projectNote);
            if (shadowNote != null) reviewed.Warnings.Add(shadowNote);
            // A dry run and a failed review both return here, so the write confirmation below is
            // only asked for a run that would actually go ahead.
            if (dryRun || !reviewed.Success)
            {
                reviewed.Message = reviewed.Success
                    ? string.Format("Saved tool '{0}' ({1}, revision {2}) is approved, its arguments fit and it compiles ", name, entry.Location.Describe(), definition.Revision) + "and passes the source review; nothing was run (dryRun)."
                    : "Saved tool '" + name + "' cannot run: " + reviewed.Message;
                _logger.LogInformation("{Tool} {Mode}: saved tool {Name} ({Scope}) rev {Revision} hash {Hash} -> {Success}: {Message}", toolLabel, dryRun ? "dry run" : "refused before running", name, entry.Location.Scope, definition.Revision, entry.ContentHash, reviewed.Success, reviewed.Message);
                return reviewed;
            }
            // A writing tool without confirm=true throws unless ConfirmedByUser covers this
            // action. The exception carries the question shown to the user, with the arguments cut
            // to 300 characters.
            if (definition.Writes && !confirm && !ConfirmedByUser.Covers("runSavedToolWrites", 1))
                throw new ConfirmRequiredException(
                    "Saved tool '" + name + "' writes to the model: run it with confirm=true (Tekla has no rollback; what it writes before a failure stays in the model). dryRun=true checks the arguments and compiles it without running.",
                    "runSavedToolWrites",
                    1,
                    "Run a saved tool that writes",
                    string.Format("Run the saved tool '{0}' ({1}, revision {2}, approved by the user), which WRITES to the Tekla model", name, entry.Location.Describe(), definition.Revision) + (commit ? " and COMMITS the model afterwards" : ", without a commit") + "? Arguments: " + Truncate(argumentsJson, 300) + ". " + ScriptTools.WriteQuestionDetail(reviewed, definition.Script) + Environment.NewLine + "Tekla has no rollback: whatever it writes before a failure stays in the model.");
            // The file is read again after the confirmation step because the user may take a while
            // to answer, and the file or its approval can change meanwhile. Both the new content
            // hash and the hash the approval was given for must still equal the hash that was
            // validated above; otherwise the call is refused before anything reaches Tekla.
            var recheck = SavedToolStore.Read(entry.Location, entry.Path);
            var recheckApproval = SavedToolApprovals.Get(recheck);
            if (recheck.Definition == null || !string.Equals(recheck.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase)
                || recheckApproval == null || !string.Equals(recheckApproval.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new ModelEditValidationException("Saved tool '" + name + "' changed (or lost its approval) while it was being prepared; it was NOT run. Run it again: if its content changed, the user has to approve it again in the monitor first.");
            // The identity takes its approval time and approver from the recheck, so it records
            // the approval that was in force when the run was accepted.
            var identity = (name, entry.Location.Scope, entry.Location.Project, entry.Path, definition.Revision, entry.ContentHash, recheckApproval.ApprovedUtc, recheckApproval.ApprovedBy);
            // Right before the run, the queue checks that the file still holds what was validated here.
            var validatedHash = entry.ContentHash;
            // RunInHost receives a recheck callback so the same file check happens once more right
            // before the queued run starts. A call that waited behind other work is refused if the
            // file or its approval changed during the wait.
            reviewed = ScriptTools.RunInHost(_settings, _gate, _logger, request, reviewed, toolLabel, identity, cancellationToken,
                () => RecheckBeforeRun(entry.Location, entry.Path, validatedHash));
            reviewed.SavedTool = info;
            reviewed.Message = string.Format("Saved tool '{0}' ({1}, revision {2}): {3}", name, entry.Location.Describe(), definition.Revision, reviewed.Message);
            return reviewed;
        }

        /// <summary>The queued half of Run's file check: the file and its approval right before the call's turn comes up, so a file changed under a call that waited in the queue is refused rather than run. Null when the run may go on.</summary>
        public static string RecheckBeforeRun(SavedToolLocation location, string path, string validatedHash)
        {
            try
            {
                var file = SavedToolStore.Read(location, path);
                if (file.Definition == null)
                    return "It was NOT run: while the call waited for its turn its file stopped being readable (" + file.LoadError + ").";
                if (!string.Equals(file.ContentHash, validatedHash, StringComparison.OrdinalIgnoreCase))
                    return "It was NOT run: its file changed while the call waited for its turn. Run it again; if its content changed, the user has to approve it again in the monitor first.";
                if (SavedToolApprovals.State(file) != SavedToolApprovalState.Approved)
                    return "It was NOT run: its approval was revoked while the call waited for its turn. Only the user can approve it again (monitor window, \"Saved tools\" tab); you cannot.";
                return null;
            }
            catch (Exception error)
            {
                return "It was NOT run: its file and approval could not be re-checked right before running (" + error.Message + ").";
            }
        }

        /// <summary>Refuses a tool call whose tool changed since it was listed: the tool the caller holds may then point at another folder or file, which is never run silently; the caller re-lists the tools instead.</summary>
        private static void CheckStillAsListed(string toolLabel, string name, SavedToolEntry entry, (string Folder, string Hash, string Project) listed)
        {
            // Folders are compared through Canonical, so a difference in case or a trailing
            // separator does not count as a change of model.
            if (entry == null || !SameFolder(entry.Location.Folder, listed.Folder))
            {
                var now = entry == null ? "it finds no tool of that name there" : "the tool now found is in " + entry.Location.Folder;
                throw new ModelEditValidationException(toolLabel
                    + " was NOT run: the open model changed since this tool was listed (it was listed from " + listed.Folder
                    + (listed.Project == null ? string.Empty : ", project '" + listed.Project + "'")
                    + "; " + now + "). List the tools again (obdedor_list_saved_tools, or wait a few seconds"
                    + " for the tool list to update) and call the tool listed for the open model, or use "
                    + "obdedor_run_saved_tool with name '" + name + "'.");
            }
            // The hash is compared case-insensitively, in the same way as the rechecks in Run.
            if (!string.Equals(entry.ContentHash, listed.Hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ModelEditValidationException(toolLabel
                    + " was NOT run: saved tool '" + name + "' changed since this tool was listed (its file now holds other content). List the tools again ("
                    + "obdedor_list_saved_tools); a changed tool runs only after the user approves the new content in the monitor.");
            }
        }

        /// <summary>A folder path made comparable: full path, no trailing separator.</summary>
        internal static string Canonical(string folder)
        {
            // GetFullPath throws on malformed paths; the fallback compares the trimmed raw text
            // instead.
            try { return Path.GetFullPath(folder ?? string.Empty).TrimEnd('\\', '/'); }
            catch (Exception) { return (folder ?? string.Empty).TrimEnd('\\', '/'); }
        }
    }
}
