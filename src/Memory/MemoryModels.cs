using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Memory
{
    /// <summary>One remembered thing. Plain data - what goes to memory.json is these fields verbatim.</summary>
    public sealed class MemoryEntry
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>"user", or "project" (that one follows the open model - see <see cref="Model"/>).</summary>
        public string Scope { get; set; } = MemoryScopes.User;

        public string Kind { get; set; } = MemoryKinds.Note;

        public string Text { get; set; } = string.Empty;
        public List<string> Tags { get; set; } = new();

        public string Source { get; set; } = MemorySources.Assistant;

        /// <summary>
        /// Which model a project-scoped entry belongs to. Blank for user-scoped entries.
        /// </summary>
        public string Model { get; set; }

        public string Status { get; set; } = MemoryStatuses.Active;

        /// <summary>
        /// What this entry was seen being true against. Null when there is nothing factual to point back at.
        /// </summary>
        public MemoryEvidence Evidence { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }

        public MemoryEntry Clone()
        {
            // MemberwiseClone copies the list and evidence references, so both are replaced below;
            // without that an edit to the copy's tags or evidence would show through in the
            // original.
            MemoryEntry copy = (MemoryEntry)MemberwiseClone();
            copy.Tags = Tags.ToList();
            copy.Evidence = Evidence?.Clone();
            return copy;
        }

        /// <summary>Which agent wrote this.</summary>
        public string Client { get; set; }

        /// <summary>A pinned entry never expires (see <see cref="ExpiresUtc"/>).</summary>
        public bool Pinned { get; set; }

        /// <summary>Times included in a briefing.</summary>
        public int Uses { get; set; }

        public DateTime? LastUsedUtc { get; set; }

        /// <summary>When this ceases to count at all, unless it is pinned.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// Derived from other fields, so it is kept out of memory.json and cannot disagree with
        /// them on load.
        /// </summary>
        [JsonIgnore]
        public bool IsExpired => !Pinned && ExpiresUtc is DateTime t && t < DateTime.UtcNow;

        [JsonIgnore]
        public bool IsLive => Status == MemoryStatuses.Active && !IsExpired;
    }

    /// <summary>
    /// What an entry was seen as true against, frozen in when it was remembered - so the store
    /// remembers the evidence and not only the conclusion.
    /// </summary>
    public sealed class MemoryEvidence
    {
        public List<string> CallIds { get; set; } = new();
        public List<string> Objects { get; set; } = new();
        public List<string> Refs { get; set; } = new();

        [JsonIgnore]
        public bool IsEmpty => CallIds.Count == 0 && Objects.Count == 0 && Refs.Count == 0;

        public MemoryEvidence Clone() => new()
        {
            CallIds = CallIds.ToList(),
            Objects = Objects.ToList(),
            Refs = Refs.ToList(),
        };

        /// <summary>
        /// Folds another entry's evidence in, so merged near-duplicates keep what makes the survivor checkable.
        /// </summary>
        public void MergeFrom(MemoryEvidence other)
        {
            // A null source leaves this evidence as it was.
            if (other == null)
            {
                return;
            }

            // Caps are 20 call ids, 50 objects and 10 refs; for example, 18 call ids merged with 5
            // new ones end at 20, and the last 3 are dropped.
            Merge(CallIds, other.CallIds, 20);
            Merge(Objects, other.Objects, 50);
            Merge(Refs, other.Refs, 10);
        }

        private static void Merge(List<string> into, List<string> from, int cap)
        {
            foreach (string id in from)
            {
                // The cap is checked before each add, so a list already at or over its cap takes
                // nothing more, and ids beyond the cap are dropped in the order they arrive.
                if (into.Count >= cap)
                {
                    return;
                }

                // Ids are compared ignoring case, so "A1" and "a1" count as one; the first
                // spelling seen is the one kept.
                if (!into.Contains(id, StringComparer.OrdinalIgnoreCase))
                {
                    into.Add(id);
                }
            }
        }
    }

    public sealed class MemoryFile
    {
        /// <summary>Bumped only on an incompatible change to the layout.</summary>
        public const int CurrentFormat = 1;

        /// <summary>
        /// A file written without this field reads as the current format, because the initializer
        /// runs before the JSON fills the object.
        /// </summary>
        public int FormatVersion { get; set; } = CurrentFormat;
        public List<MemoryEntry> Entries { get; set; } = new();
    }

    /// <summary>
    /// The two scopes, as strings because that is what lands in memory.json and what the client passes.
    /// </summary>
    public static class MemoryScopes
    {
        /// <summary>Survives every model, for every model on the machine.</summary>
        public const string User = "user";

        /// <summary>Follows the model open right now.</summary>
        public const string Project = "project";

        /// <summary>
        /// Tells apart the strings a client may pass; comparison against these constants is exact,
        /// case included.
        /// </summary>
        public static readonly string[] All = { User, Project };
    }

    /// <summary>
    /// What to do with it - the kind of an entry.
    /// </summary>
    public static class MemoryKinds
    {
        /// <summary>How the user wants to work.</summary>
        public const string Preference = "preference";

        public const string Decision = "decision";

        /// <summary>A finding about a model or the API.</summary>
        public const string Fact = "fact";

        /// <summary>What went wrong and the rule that avoids it.</summary>
        public const string Lesson = "lesson";

        /// <summary>Open work carried between sessions.</summary>
        public const string Handoff = "handoff";

        public const string Note = "note";

        public static readonly string[] All = { Preference, Decision, Fact, Lesson, Handoff, Note };
    }

    /// <summary>
    /// Where an entry came from.
    /// </summary>
    public static class MemorySources
    {
        public const string User = "user";
        public const string Assistant = "assistant";

        /// <summary>Mined from recorded history - a guess about how someone works, not something they said.</summary>
        public const string History = "history";

        public const string Learn = "learn";

        public static readonly string[] All = { User, Assistant, History, Learn };
    }

    /// <summary>
    /// An entry either counts (active) or is remembered but no longer offered (archived).
    /// </summary>
    public static class MemoryStatuses
    {
        public const string Active = "active";
        public const string Archived = "archived";

        public static readonly string[] All = { Active, Archived };
    }

    /// <summary>
    /// Where each scope lands - the client never passes a path, so the server is the only party that knows it.
    /// </summary>
    public static class MemoryPaths
    {
        public static string UserFile => Path.Combine(ServerPaths.Memory, "user.json");

        public static string LessonCandidatesFile => Path.Combine(ServerPaths.Memory, "lesson-candidates.json");

        public static string Library => Path.Combine(ServerPaths.Memory, "library");

        public static string ProjectFolder(string modelName, string modelFolder) =>
            ProjectFolder(modelName, modelFolder, true);

        /// <summary>
        /// With migrate false, the folder is only looked up, which suits reads that should leave
        /// the disk untouched.
        /// </summary>
        public static string ProjectFolder(string modelName, string modelFolder, bool migrate) =>
            ConnectionLibrary.ProjectFolderFor(
                new ConnectionLibrarySettings("server", Path.Combine(ServerPaths.Memory, "projects"), null),
                modelName,
                modelFolder,
                migrate);

        public static string ProjectFile(string modelName, string modelFolder) =>
            ProjectFile(modelName, modelFolder, true);

        public static string ProjectFile(string modelName, string modelFolder, bool migrate) =>
            Path.Combine(ProjectFolder(modelName, modelFolder, migrate), "memory.json");

        public static string DesignProfileFile(string modelName, string modelFolder) =>
            Path.Combine(ProjectFolder(modelName, modelFolder), "design-profile.json");
    }
}
