using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The rules.md and skills.md files people write for the assistant, one of each per scope:
    /// the model's project folder, the shared project folder, the office share, the company pack
    /// (read-only) and the user's own folder. They are read, most specific scope first, and merged
    /// into one Markdown document per kind (tekla://rules/{model}, tekla://skills/{model}); the
    /// monitor lists them and creates a starter file. The server itself never writes them.
    /// </summary>
    public static class RulesFiles
    {
        /// <summary>The two kinds of file, each its own resource.</summary>
        public static readonly IReadOnlyList<string> Kinds = new[] { "rules", "skills" };

        /// <summary>A file larger than this is skipped with a problem, not merged.</summary>
        public const int MaxChars = 50000;

        private static readonly Regex Comments = new Regex("<!--.*?(-->|$)", RegexOptions.Singleline);

        /// <summary>One scope a rules file may live in: where it is written (Folder) and read (ReadFolder, the offline copy of a shared folder).</summary>
        public sealed record ScopeLocation(string Scope, string Label, string? Folder, string? ReadFolder)
        {
            public string? Name { get; init; }
            public bool ReadOnly { get; init; }
            public bool Shared { get; init; }
            public bool Offline { get; init; }
            /// <summary>Why the scope has no folder, or why it is offline.</summary>
            public string? Note { get; init; }
            public bool Present => Folder != null;
            public string? PathOf(string kind) => Folder == null ? null : System.IO.Path.Combine(Folder, FileNameOf(kind));
            public string? ReadPathOf(string kind) => (ReadFolder ?? Folder) is { } read ? System.IO.Path.Combine(read, FileNameOf(kind)) : null;
            /// <summary>The scope as a document's parts and the knowledge list name it.</summary>
            public string Tag(string? writtenBy) => Label + (Offline ? " (offline copy)" : string.Empty) + (writtenBy == null ? string.Empty : ", written by " + writtenBy);
        }

        /// <summary>One file at one scope: whether it exists, what it says, and why it was skipped (Problem).</summary>
        public sealed record RulesFile(ScopeLocation Location, string Kind, string? Path, bool Exists, string? Text, long Length,
            DateTime? WrittenUtc, string? WrittenBy, string? Problem)
        {
            /// <summary>The lines that say something: the text without comments and blank lines.</summary>
            public IReadOnlyList<string> Lines => Text == null ? Array.Empty<string>() : NonBlank(Body(Text)).ToList();
            public bool Usable => Exists && Problem == null;
        }

        /// <summary>The files of every scope, most specific first.</summary>
        public sealed class Gathered
        {
            public Gathered(IReadOnlyList<RulesFile> files) { Files = files; }
            public IReadOnlyList<RulesFile> Files { get; }
            public IReadOnlyList<RulesFile> Of(string kind) => Files.Where(f => f.Kind == kind).ToList();
        }

        public static string FileNameOf(string kind) => kind + ".md";

        public static string UriFor(string kind, string model) => "tekla://" + kind + "/" + Uri.EscapeDataString(model);

        /// <summary>The text without its HTML comments (the starter's guidance), trimmed at the ends of lines.</summary>
        public static string Body(string text) =>
            string.Join("\n", Comments.Replace(text.Replace("\r\n", "\n"), string.Empty).Split('\n').Select(l => l.TrimEnd()));

        /// <summary>The rule lines of a rules.md: every line of the body that is not blank and not a heading.</summary>
        public static IReadOnlyList<string> RuleLines(string? text) =>
            NonBlank(Body(text ?? string.Empty)).Where(l => !l.TrimStart().StartsWith("#", StringComparison.Ordinal)).ToList();

        /// <summary>The recipes of a skills.md: its second-level headings.</summary>
        public static IReadOnlyList<string> SkillTitles(string? text) =>
            NonBlank(Body(text ?? string.Empty)).Where(l => l.StartsWith("## ", StringComparison.Ordinal)).Select(l => l.Substring(3).Trim()).ToList();

        private static IEnumerable<string> NonBlank(string body) => body.Split('\n').Where(l => l.Trim().Length > 0);

        /// <summary>A new file's text: guidance in a comment only, so it is empty until someone writes in it.</summary>
        public static string Starter(string kind, string label) => kind == "skills"
            ? "<!-- skills.md of the " + label + " scope: how-to recipes for the assistant. Start each recipe with a '## ' heading, then its steps.\n"
              + "     The model, project, office, company and user files are merged, most specific first. This comment is not read. -->\n"
            : "<!-- rules.md of the " + label + " scope: rules the assistant follows, one a line (e.g. '- Plates are S355 unless noted.').\n"
              + "     The model, project, office, company and user files are merged, most specific first. This comment is not read. -->\n";

        public static ScopeLocation ModelLocation(ConnectionLibrarySettings settings, string model, string modelPath)
        {
            string folder = ConnectionLibrary.ProjectFolderFor(settings, model, modelPath ?? string.Empty);
            return new ScopeLocation("model", "model " + model, folder, folder) { Name = model };
        }

        public static ScopeLocation SharedProjectLocation(string key, string folder, SharingSettings? sharing)
        {
            SharedReadRoot read = SharedMirror.ReadRoot(folder, sharing);
            return new ScopeLocation("project", "project " + key, folder, read.Folder) { Name = key, Shared = true, Offline = read.Offline, Note = read.OfflineNote };
        }

        public static ScopeLocation OfficeLocation(SharingSettings? sharing)
        {
            sharing ??= SharingSettings.Current;
            string? folder = sharing.FolderFor(SharingSettings.RulesKind);
            if (folder == null)
                return new ScopeLocation("office", "office", null, null) { Shared = true, Note = "No shared office folder is set (sharing.folder in config.json)." };
            SharedReadRoot read = SharedMirror.ReadRoot(folder, sharing);
            return new ScopeLocation("office", "office", folder, read.Folder) { Shared = true, Offline = read.Offline, Note = read.OfflineNote };
        }

        public static ScopeLocation CompanyLocation() => CompanyPack.Current == null
            ? new ScopeLocation("company", "company", null, null) { ReadOnly = true, Note = "This build carries no company pack." }
            : new ScopeLocation("company", "company", CompanyPack.Folder, CompanyPack.Folder) { ReadOnly = true };

        public static ScopeLocation UserLocation() => new ScopeLocation("user", "user", ServerPaths.Home, ServerPaths.Home);

        /// <summary>Reads one kind at one scope; a missing file is a row that does not exist, an unreadable or too large one carries its problem.</summary>
        public static RulesFile ReadFile(ScopeLocation location, string kind)
        {
            string? read = location.ReadPathOf(kind);
            string? path = location.PathOf(kind) ?? read;
            if (read == null || !File.Exists(read))
                return new RulesFile(location, kind, path, false, null, 0, null, null, null);
            try
            {
                var info = new FileInfo(read);
                if (info.Length > MaxChars * 4L)
                    return new RulesFile(location, kind, path, true, null, info.Length, info.LastWriteTimeUtc, null, "larger than " + MaxChars.ToString("N0", CultureInfo.InvariantCulture) + " characters; skipped");
                string text = File.ReadAllText(read, Encoding.UTF8);
                string? problem = text.Length > MaxChars ? "larger than " + MaxChars.ToString("N0", CultureInfo.InvariantCulture) + " characters; skipped" : null;
                return new RulesFile(location, kind, path, true, problem == null ? text : null, info.Length, info.LastWriteTimeUtc, null, problem);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new RulesFile(location, kind, path, true, null, 0, null, null, "unreadable: " + ex.Message);
            }
        }

        /// <summary>The scopes of a model, most specific first: the model, its shared project, office, company, user.</summary>
        private static List<ScopeLocation> Scopes(ConnectionLibrarySettings settings, string? modelName, string? modelPath, SharingSettings? sharing, bool local)
        {
            var scopes = new List<ScopeLocation>();
            if (!string.IsNullOrWhiteSpace(modelName))
            {
                scopes.Add(ModelLocation(settings, modelName!, modelPath ?? string.Empty));
                if (!local)
                {
                    SharedProjectResult shared = ProjectFolders.FromCache(settings, modelName!, modelPath ?? string.Empty).Shared;
                    if (shared.Folder != null) scopes.Add(SharedProjectLocation(shared.Key ?? modelName!, shared.Folder, sharing));
                }
            }
            if (!local) scopes.Add(OfficeLocation(sharing));
            scopes.Add(CompanyLocation());
            scopes.Add(UserLocation());
            return scopes;
        }

        /// <summary>Every scope's file of each kind for a model (or none), most specific first.</summary>
        public static Gathered Gather(ConnectionLibrarySettings settings, string? modelName, string? modelPath, SharingSettings? sharing)
        {
            var files = new List<RulesFile>();
            foreach (ScopeLocation location in Scopes(settings, modelName, modelPath, sharing, false).Where(l => l.Present))
                foreach (string kind in Kinds)
                    files.Add(ReadFile(location, kind));
            return new Gathered(files);
        }

        /// <summary>The merged document of one kind: a first line that says how to read it, then each scope's text under its tag.</summary>
        public static string Document(string kind, Gathered gathered)
        {
            var parts = gathered.Of(kind).Where(f => f.Usable && f.Lines.Count > 0).ToList();
            var text = new StringBuilder();
            text.Append("<!-- ").Append(FileNameOf(kind)).Append(" written by people, merged from ").Append(parts.Count)
                .Append(" scope(s), most specific first: where two parts disagree, the earlier one wins. -->\n");
            if (parts.Count == 0)
                text.Append("\nNo ").Append(FileNameOf(kind)).Append(" has been written in any scope yet.\n");
            foreach (RulesFile file in parts)
                text.Append("\n## ").Append(file.Location.Tag(file.WrittenBy)).Append("\n\n").Append(Body(file.Text!).Trim()).Append('\n');
            foreach (RulesFile skipped in gathered.Of(kind).Where(f => f.Exists && f.Problem != null))
                text.Append("\n<!-- ").Append(skipped.Location.Label).Append(": ").Append(skipped.Problem).Append(" -->\n");
            return text.ToString();
        }

        /// <summary>A stamp of the local (not shared) files of a kind, so a listing changes when one does; null when none exists.</summary>
        public static string? LocalStamp(string kind, ConnectionLibrarySettings settings, string? modelName, string? modelPath, SharingSettings? sharing = null)
        {
            var stamp = new StringBuilder();
            foreach (ScopeLocation location in Scopes(settings, modelName, modelPath, sharing, true))
            {
                string? path = location.ReadPathOf(kind);
                if (path == null || !File.Exists(path)) continue;
                var info = new FileInfo(path);
                stamp.Append(location.Scope).Append(':').Append(info.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)).Append('|');
            }
            return stamp.Length == 0 ? null : stamp.ToString();
        }
    }
}
