/*
 * Turns Markdown prompt files into MCP prompts. Load walks the folders in order, skips any that do
 * not exist, and parses each *.md file with Parse. A name already taken by an earlier file or
 * folder keeps its first definition, and broken or unreadable files are collected as problem
 * strings instead of stopping the load. Create wraps each Definition in a FilePrompt. When a
 * client asks for a prompt, its GetAsync turns the JSON arguments into strings and passes them to
 * Fill, which returns the finished body as a single user message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

using TeklaMcpServer.Config;

namespace TeklaMcpServer.Prompts;

/// <summary>
/// Builds MCP prompt templates from the .md files in the server knowledge folder's
/// prompts subfolder.
///
/// The front matter states name, description and arguments. Plain Markdown body with
/// {{argument}} markers; the server substitutes the arguments the user filled in.
/// </summary>
public static class FilePrompts
{
    /// <summary>
    /// Prompt names must start with a lower-case letter or digit and are at most 64 characters
    /// long.
    /// </summary>
    private static readonly Regex PromptName = new("^[a-z0-9][a-z0-9_-]{0,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whitespace inside the braces is allowed, so "{{ part }}" and "{{part}}" both match; group 1
    /// holds the bare argument name.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{\{\s*([A-Za-z0-9_-]+)\s*\}\}", RegexOptions.CultureInvariant);

    /// <summary>The shipped prompts folder: knowledge/prompts beside the installed DLL.</summary>
    public static string ShippedFolder => Path.Combine(ServerPaths.InstallFolder, "knowledge", "prompts");

    /// <summary>The consultant's own folder: the server knowledge folder's prompts subfolder.</summary>
    public static string UserFolder => Path.Combine(ServerPaths.KnowledgeFolder, "prompts");

    /// <summary>
    /// Loads the prompts from the user folder, then the shipped folder; a prompt
    /// defined in the user folder with the same name as a shipped one wins.
    /// </summary>
    public static IReadOnlyList<Definition> Load(out IReadOnlyList<string> problems)
        => Load(new[] { UserFolder, ShippedFolder }, out problems);

    /// <summary>Loads the prompts from the given folders, in order, first wins on a name clash.</summary>
    public static IReadOnlyList<Definition> Load(IEnumerable<string> folders, out IReadOnlyList<string> problems)
    {
        // Names are compared case-insensitively, so a user file named "Review" hides a shipped
        // "review".
        var prompts = new Dictionary<string, Definition>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();

        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // Sorting the files makes the winner between two files in one folder that share a name
            // the same on every run.
            foreach (var file in Directory.GetFiles(folder, "*.md").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var prompt = Parse(File.ReadAllText(file), file);
                    // A later duplicate is dropped without any entry in problems.
                    if (!prompts.ContainsKey(prompt.Name))
                    {
                        prompts[prompt.Name] = prompt;
                    }
                }
                catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
                {
                    errors.Add(Path.GetFileName(file) + ": " + ex.Message);
                }
            }
        }

        problems = errors;
        return prompts.Values.OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Parses one prompt file. Throws FormatException if the format is broken.</summary>
    public static Definition Parse(string text, string path)
    {
        // CRLF is normalised first so the "---" checks and the body join see the same lines on any
        // platform.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != "---")
        {
            throw new FormatException("the file must start with a '---' front matter block");
        }

        // The search starts at index 1 so the opening "---" is not also taken as the closing one.
        var close = Array.FindIndex(lines, 1, l => l.Trim() == "---");
        if (close < 0)
        {
            throw new FormatException("the front matter block is not closed with '---'");
        }

        string? name = null, description = null;
        var arguments = new List<PromptArgument>();
        PromptArgument? current = null;

        for (var i = 1; i < close; i++)
        {
            var raw = lines[i];
            if (raw.Trim().Length == 0)
            {
                continue;
            }

            var line = raw.TrimStart();
            // A "- " item starts a new argument, and the rest of that line is read as its first
            // field, e.g. "- name: part".
            var dash = line.StartsWith("- ", StringComparison.Ordinal);
            if (dash)
            {
                current = new PromptArgument { Name = string.Empty };
                arguments.Add(current);
                line = line.Substring(2).TrimStart();
            }

            // The first colon splits the line, so a value may itself contain colons; a colon at
            // position 0 (an empty key) is rejected.
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                // i is zero-based and lines[0] is the file's first line, so i + 1 gives the line
                // number the user sees.
                throw new FormatException(string.Format("line {0} is not 'key: value'", i + 1));
            }

            var key = line.Substring(0, colon).Trim();
            var value = Unquote(line.Substring(colon + 1).Trim());
            var indented = (raw.Length > 0 && char.IsWhiteSpace(raw[0])) || dash;

            if (indented)
            {
                if (current == null)
                {
                    throw new FormatException(string.Format("line {0}: an argument field outside an 'arguments' list item", i + 1));
                }

                // Unknown argument keys are ignored.
                switch (key)
                {
                    case "name":
                        current.Name = value;
                        break;
                    case "description":
                        current.Description = value;
                        break;
                    case "required":
                        // Any value other than "true", in any letter case, makes the argument
                        // optional.
                        current.Required = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                }
                continue;
            }

            // A top-level key ends the current item, so an indented line after it, with no new "-
            // ", throws the error above.
            current = null;
            switch (key)
            {
                case "name":
                    name = value;
                    break;
                case "description":
                    description = value;
                    break;
                case "arguments":
                    // Only a bare "arguments:" or "arguments: []" is accepted; items must follow
                    // as "- " lines.
                    if (value.Length > 0 && value != "[]")
                    {
                        throw new FormatException("'arguments' takes a list of items or []");
                    }
                    break;
            }
        }

        // A repeated top-level "name" overwrites the earlier one, so the last value is the one
        // validated.
        if (name == null || !PromptName.IsMatch(name))
        {
            throw new FormatException("'name' is missing or not lower-case letters, digits, '-' and '_'");
        }

        foreach (var a in arguments)
        {
            if (!Regex.IsMatch(a.Name ?? string.Empty, @"^[A-Za-z0-9_-]+$"))
            {
                throw new FormatException("an argument has no valid 'name'");
            }
        }

        // The body is every line after the closing "---", trimmed at both ends.
        var body = string.Join("\n", lines.Skip(close + 1)).Trim();
        if (body.Length == 0)
        {
            throw new FormatException("the prompt has no body");
        }

        // Every placeholder must name a declared argument, matched case-sensitively; a declared
        // argument that the body never uses is allowed.
        foreach (Match m in Placeholder.Matches(body))
        {
            if (!arguments.Any(a => string.Equals(a.Name, m.Groups[1].Value, StringComparison.Ordinal)))
            {
                throw new FormatException("the body uses {{" + m.Groups[1].Value + "}}, which is not a declared argument");
            }
        }

        return new Definition(name, description, arguments, body, path);
    }

    /// <summary>The body with the given arguments filled in; a missing optional one reads "(not given)".</summary>
    public static string Fill(Definition definition, IReadOnlyDictionary<string, string>? values)
    {
        foreach (var arg in definition.Arguments)
        {
            // A required argument that is absent, empty or whitespace-only is rejected before any
            // substitution happens.
            if (arg.Required == true && (values == null || !values.TryGetValue(arg.Name, out var v) || string.IsNullOrWhiteSpace(v)))
            {
                throw new McpProtocolException(
                    "The prompt '" + definition.Name + "' needs the argument '" + arg.Name + "': " + arg.Description,
                    McpErrorCode.InvalidParams);
            }
        }

        // For example, the body "Check {{ part }}" with part = "  B-1 " gives "Check B-1"; if part
        // is optional and not given, it gives "Check (not given)".
        return Placeholder.Replace(definition.Body, m =>
        {
            return values != null && values.TryGetValue(m.Groups[1].Value, out var v) && !string.IsNullOrWhiteSpace(v)
                ? v.Trim()
                : "(not given)";
        });
    }

    /// <summary>One MCP prompt per definition.</summary>
    public static IEnumerable<McpServerPrompt> Create(IEnumerable<Definition> definitions)
        => definitions.Select(d => (McpServerPrompt)new FilePrompt(d));

    /// <summary>
    /// Strips one matching pair of outer quotes only; a value that opens with ' and closes with "
    /// is left as it is.
    /// </summary>
    private static string Unquote(string value)
        => value.Length >= 2 && ((value[0] == '"' && value[value.Length - 1] == '"') || (value[0] == '\'' && value[value.Length - 1] == '\''))
            ? value.Substring(1, value.Length - 2)
            : value;

    /// <summary>
    /// Adapts one parsed Definition to the MCP server's prompt type; the prompt text is filled in
    /// again on every request.
    /// </summary>
    private sealed class FilePrompt : McpServerPrompt
    {
        private readonly Definition definition;

        public FilePrompt(Definition d)
        {
            definition = d;
            // The prompt's name, description and argument list are fixed when the prompt is
            // constructed.
            ProtocolPrompt = new Prompt
            {
                Name = d.Name,
                Description = d.Description,
                Arguments = d.Arguments.ToList()
            };
            Metadata = Array.Empty<object>();
        }

        public override Prompt ProtocolPrompt { get; }
        public override IReadOnlyList<object> Metadata { get; }

        public override ValueTask<GetPromptResult> GetAsync(RequestContext<GetPromptRequestParams> request, CancellationToken cancellationToken = default)
        {
            // A non-string JSON value is passed on as its raw JSON text, e.g. 3 becomes "3". Keys
            // are matched case-sensitively. With no arguments at all, supplied is null and Fill
            // treats every argument as missing.
            var supplied = request.Params?.Arguments?.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? kv.Value.GetString() ?? string.Empty
                    : kv.Value.ToString(),
                StringComparer.Ordinal);

            // A missing required argument surfaces to the client as an InvalidParams protocol
            // error.
            var text = FilePrompts.Fill(definition, supplied);

            return new ValueTask<GetPromptResult>(new GetPromptResult
            {
                Description = definition.Description,
                Messages = new List<PromptMessage>
                {
                    new PromptMessage
                    {
                        Role = Role.User,
                        Content = new TextContentBlock { Text = text }
                    }
                }
            });
        }
    }

    /// <summary>A prompt file, parsed: front matter plus body.</summary>
    public sealed record Definition(string Name, string? Description, IReadOnlyList<PromptArgument> Arguments, string Body, string Path);
}
