using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Memory;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Resources;

/// <summary>
/// The office's STANDARDS and SAVED CONNECTIONS offered as resources, so a client can attach "the project standards" or "the
/// saved connections of this model" without a tool call. Read-only views of the same project folder the obdedor_ tools use.
/// </summary>
/// <remarks>
/// They live beside the house RULES: rules say what to do, standards say what the office's values are FOR THIS JOB (the
/// bolt standard, plate materials, tolerances), connections are the project's saved connections by name. Resources are
/// model-CONTROLLED: the client chooses to attach one, nothing reads it automatically.
///
/// The {model} segment is the model folder's NAME. Standards and connections are project facts, and a project is the
/// model; "current" names the model open in Tekla right now (the same as every obdedor_ tool).
/// </remarks>
[McpServerResourceType]
public sealed class ProjectResources
{
    private readonly ConnectionLibrarySettings _settings;
    private readonly OpenModelResolver _modelResolver;

    /// <summary>Tool components dependency-inject this (the settings and the Tekla seam already registered for the tools).</summary>
    public ProjectResources(ConnectionLibrarySettings settings, OpenModelResolver resolver)
    {
        _settings = settings;
        _modelResolver = resolver;
    }

    /// <summary>The scheme of the project URIs offered below: <c>tekla://project/{model}/standards</c> and <c>.../connections</c>.</summary>
    public const string UriPrefix = "tekla://project/";

    /// <summary>The {model} segment naming the model open in Tekla right now.</summary>
    public const string CurrentModel = "current";

    /// <summary>A model's standards, so the client can use its bolt size, tolerances and plate rules without a tool call.</summary>
    /// <param name="model">The model folder's name, or "current" for the open model.</param>
    [McpServerResource(
        UriTemplate = "tekla://project/{model}/standards",
        Name = "project-standards",
        Title = "Project standards",
        MimeType = "application/json")]
    [Description(
        "The office standards set for a model with obdedor_project_standards (bolt standard and size, tolerance, gap, weld size, plate "
        + "material and class, notes). {model} is a model name or 'current' for the open model.")]
    public TextResourceContents Standards(string model)
    {
        (string name, string folder, string modelPath) = Locate(model);
        // A SHARED connection library carries the whole project (standards included): read the file that file-backed
        // obdedor_project_standards(get) reads.
        string path = SharedReadPathOfStandards(name, modelPath) ?? ProjectStandards.PathIn(folder);
        // A null fromCompany is never touched here: it is read only when standards is not null,
        // and the else-if then needs its Count.
        ProjectStandardsDto standards = ProjectStandards.LoadWithCompany(path, out System.Collections.Generic.List<string> fromCompany);
        var payload = new JsonObject
        {
            ["model"] = name,
            ["file"] = path,
            ["standards"] = standards == null ? null : System.Text.Json.JsonSerializer.SerializeToNode(standards, ToolJson.Options),
        };
        // Missing standards are not an error: the resource still answers, with null standards and
        // a note saying how to set them.
        if (standards == null)
        {
            payload["note"] = "No standards are set for model " + name + "; set them with obdedor_project_standards action=set.";
        }
        else if (fromCompany.Count > 0)
        {
            // Some read as the company's standards (read-only), not this model's: say so, so the client can tell a company
            // value from one the project chose.
            payload["fromCompany"] = new JsonArray(fromCompany.Select(k => (JsonNode)k).ToArray());
            payload["note"] = string.Join(", ", fromCompany) + " come from the company standards of " + CompanyPack.EditionWords + " (read-only defaults; the project's own values win).";
        }
        return new TextResourceContents
        {
            Uri = UriPrefix + Uri.EscapeDataString(name) + "/standards",
            MimeType = "application/json",
            Text = payload.ToJsonString(ToolJson.Options),
        };
    }

    /// <summary>The shared connection library when the project keeps one (<c>connections.mode</c> shared); otherwise null (a local folder is read plainly).</summary>
    private ConnectionStoreLocation SharedConnections(string name, string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return null;                                          // nothing open: the per-project path stands
        }

        // The true argument is passed on unchanged to FromCache; both shared lookups pass the same
        // value, so standards and connections resolve alike.
        ProjectFolders folders = ProjectFolders.FromCache(_settings, name, modelPath, true);
        return !folders.IsShared ? null : ConnectionStore.Project(folders);
    }

    /// <summary>The shared project-standards file path for the standards resource, or null when the library is local.</summary>
    private string SharedReadPathOfStandards(string name, string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return null;
        }

        ProjectFolders folders = ProjectFolders.FromCache(_settings, name, modelPath, true);
        // resolved: null is passed as is; only the read path is used, because this resource never
        // writes.
        return !folders.IsShared ? null : ProjectStandardsOperations.LocateIn(folders, note: null).ReadPath;
    }

    /// <summary>A model's saved connections, so the client can see what a designer has already built here by name.</summary>
    /// <param name="model">The model folder's name, or "current" for the open model.</param>
    [McpServerResource(
        UriTemplate = "tekla://project/{model}/connections",
        Name = "project-connections",
        Title = "Saved connections",
        MimeType = "application/json")]
    [Description(
        "The connections saved for a model with obdedor_save_connection: name, building tool, profiles, description and source "
        + "(not the stored arguments; obdedor_list_connections shows those). {model} is a model name or 'current' for the open model.")]
    public TextResourceContents Connections(string model)
    {
        (string name, string folder, string modelPath) = Locate(model);
        // The local path is worked out first and is replaced only when a shared location exists,
        // so "file" always names the file actually read.
        var path = Path.Combine(folder, "connections.json");
        // A SHARED connection library keeps them in shared storage: read that, matching the tools.
        ConnectionStoreLocation shared = SharedConnections(name, modelPath);
        System.Collections.Generic.List<ConnectionLibraryEntry> connections = shared == null
            ? ConnectionLibrary.Load(path)
            : ConnectionStore.Load(shared, null);
        path = shared?.Path ?? path;

        var array = new JsonArray();
        // Sorted without regard to case, so "beam-a" and "Beam-B" sit together and the order does
        // not depend on how the store was written.
        foreach (ConnectionLibraryEntry connection in connections.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            array.Add(new JsonObject
            {
                ["name"] = connection.Name,
                ["tool"] = connection.Tool,
                ["primaryProfile"] = connection.PrimaryProfile,
                ["secondaryProfile"] = connection.SecondaryProfile,
                ["description"] = connection.Description,
                ["source"] = connection.Source,
                ["savedUtc"] = connection.SavedUtc == default ? null : connection.SavedUtc.ToString("o", CultureInfo.InvariantCulture),
            });
        }

        var payload = new JsonObject
        {
            ["model"] = name,
            ["file"] = path,
            ["count"] = array.Count,
            ["connections"] = array,
            ["note"] = array.Count == 0
                ? "No connections are saved for model " + name + "; save one with obdedor_save_connection after a checked dry run."
                : "Apply one with obdedor_apply_connection (name); obdedor_list_connections shows the stored arguments.",
        };

        return new TextResourceContents
        {
            Uri = UriPrefix + Uri.EscapeDataString(name) + "/connections",
            MimeType = "application/json",
            Text = payload.ToJsonString(ToolJson.Options),
        };
    }

    /// <summary>What obdedor_design_profile(action=learn) learned about a model, as data rather than instructions.</summary>
    /// <param name="model">The model folder's name, or "current" for the open model.</param>
    [McpServerResource(
        UriTemplate = "tekla://project/{model}/design-profile",
        Name = "project-design-profile",
        Title = "Design profile summary",
        MimeType = "application/json")]
    [Description(
        "What obdedor_design_profile(action=learn) learned about the model: the plain summary sentences, when it was learned and from which scope "
        + "(a description of the model, not instructions). obdedor_design_profile has the full profile. {model} is a model name or 'current'.")]
    public TextResourceContents DesignProfile(string model)
    {
        (string name, _, string modelPath) = Locate(model);
        // The design profile file is found by name and model path alone, not through the project
        // folder; DesignProfileSummary is left to deal with a file that does not exist.
        var stored = MemoryPaths.DesignProfileFile(name, modelPath);

        return new TextResourceContents
        {
            Uri = UriPrefix + Uri.EscapeDataString(name) + "/design-profile",
            MimeType = "application/json",
            Text = DesignProfileSummary.Build(name, stored),
        };
    }

    /// <summary>A topic of the office's notes for this job (Markdown), kept per Windows user in the project folder's <c>knowledge</c> folder.</summary>
    /// <param name="model">The model folder's name, or "current" for the open model.</param>
    /// <param name="topic">The topic's name.</param>
    [McpServerResource(
        UriTemplate = "tekla://project/{model}/knowledge/{topic}",
        Name = "project-knowledge",
        Title = "Project knowledge topic",
        MimeType = "text/markdown")]
    [Description(
        "A topic of the office's notes for THIS job (Markdown), kept per Windows user in the project folder's knowledge folder. Its first line says it is project notes that never override the server's safety rules. "
        + "{model} is a model name or 'current'. resources/list names the open model's topics; obdedor_read_knowledge scope=project lists and reads them too.")]
    public TextResourceContents ProjectKnowledgeTopic(string model, string topic)
    {
        (string name, _, string modelPath) = Locate(model);
        var folder = ProjectKnowledge.FolderFor(_settings, name, modelPath);
        // The topic segment is unescaped here and passed on as text; ProjectKnowledge.Read decides
        // what counts as a valid topic.
        var wanted = Uri.UnescapeDataString(topic ?? string.Empty);

        (ProjectKnowledge.Topic entry, string text)? found;
        try
        {
            found = ProjectKnowledge.Read(folder, name, wanted);
        }
        catch (ArgumentException ex)
        {
            // A bad topic name surfaces as InvalidParams, so the client can tell a malformed name
            // from a topic that does not exist.
            throw new McpProtocolException(ex.Message, McpErrorCode.InvalidParams);
        }

        if (found == null)
        {
            var listing = ProjectKnowledge.List(folder, name);
            var topics = listing.Topics.Select(t => t.Name).ToList();
            // The not-found reply lists the topics that do exist, plus any skipped files, so the
            // client can try again with a real name.
            var reply = "There is no project knowledge topic '" + wanted + "' for model " + name + "."
                + (topics.Count == 0 ? " No topics are written (folder " + folder + ")." : " Topics: " + string.Join(", ", topics) + ".")
                + (listing.Problems.Count == 0 ? string.Empty : " Skipped: " + string.Join(" ", listing.Problems));
            throw new McpProtocolException(reply, McpErrorCode.ResourceNotFound);
        }

        return new TextResourceContents
        {
            Uri = found.Value.entry.Uri,
            MimeType = "text/markdown",
            Text = found.Value.text,
        };
    }

    /// <summary>
    /// Turn a model name (or "current") into the model's name, its project folder and its folder path for the model
    /// database connection. Unknown names are rejected, so a model-chosen string never reaches the file system directly.
    /// </summary>
    private (string Name, string Folder, string ModelPath) Locate(string model)
    {
        // The segment arrives escaped, so a model named "A B" comes in as "A%20B"; trimming
        // follows unescaping so padded names still match.
        var name = Uri.UnescapeDataString(model ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new McpProtocolException("The model name is empty; give a model name or 'current'.", McpErrorCode.InvalidParams);
        }

        // The open model; for a named model the last known open model stands in when Tekla does not answer.
        bool isCurrent = string.Equals(name, CurrentModel, StringComparison.OrdinalIgnoreCase);
        (string ModelName, string ModelPath)? open = _modelResolver.Open(isCurrent)
            ?? (isCurrent ? null : OpenModelMemory.Known());

        if (isCurrent)
        {
            if (open == null)
            {
                throw new McpProtocolException(
                    "No model is open in Tekla Structures (or Tekla is not reachable), so 'current' names nothing; give the model's name.",
                    McpErrorCode.ResourceNotFound);
            }

            return (open.Value.ModelName, ConnectionLibrary.ProjectFolderFor(_settings, open.Value.ModelName, open.Value.ModelPath), open.Value.ModelPath);
        }

        // A folder name, not a path.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
        {
            throw new McpProtocolException("'" + name + "' is not a model name.", McpErrorCode.InvalidParams);
        }

        // The open model is matched without regard to case, and its own spelling of the name is
        // returned, so URIs and files use one form.
        if (open != null && string.Equals(open.Value.ModelName, name, StringComparison.OrdinalIgnoreCase))
        {
            return (open.Value.ModelName, ConnectionLibrary.ProjectFolderFor(_settings, open.Value.ModelName, open.Value.ModelPath), open.Value.ModelPath);
        }

        // With connections.location "model" the library for a model lives INSIDE that model, so
        // the model must be the one open: there is no path to construct for another.
        if (_settings.InModelFolder)
        {
            throw new McpProtocolException(
                "This server keeps project files inside each model's folder (connections.location \"model\"), so model '" + name + "' must be the one open in Tekla.",
                McpErrorCode.ResourceNotFound);
        }

        // The model is not open: its saved project files are found by the bare folder name, without a model path.
        return (name, ConnectionLibrary.ProjectFolderFor(_settings, name, modelFolder: string.Empty), string.Empty);
    }
}
