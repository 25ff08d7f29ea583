using System.Collections.Generic;

namespace TeklaMcpServer.Learn {
    /// <summary>index.json inside one library folder, so the model and the monitor can see, without
    /// opening the parts, what a library entry holds and where each part came from. It is rebuilt (never
    /// appended to) whenever a part is saved, so it always tells the truth about the parts.</summary>
    public sealed class LibraryIndex {
        /// <summary>1 from this DetailForge onward. A future breaking change bumps it and the reader knows.</summary>
        public int FormatVersion { get; set; } = 1;
        /// <summary>
        /// The library name this index belongs to, as passed to WriteIndex; it matches the folder
        /// name the index sits in.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>When the index was last rebuilt, UTC ("yyyy-MM-dd'T'HH:mm:ss'Z'").</summary>
        public string UpdatedUtc { get; set; } = string.Empty;
        /// <summary>
        /// One line per part file found when the index was rebuilt, in ordinal name order; an
        /// unreadable part still gets a line.
        /// </summary>
        public List<LibraryIndexPart> Parts { get; set; } = new List<LibraryIndexPart>();
    }

    /// <summary>One part's line in a library's index.json: where the part came from (the model, when, how
    /// many parts that scan covered).</summary>
    public sealed class LibraryIndexPart {
        /// <summary>
        /// The part name is the file name without ".json".
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Only the file name, not a path, so the index stays valid when the library folder is
        /// renamed or moved.
        /// </summary>
        public string File { get; set; } = string.Empty;
        /// <summary>The model the part was learned from, or null when no profile could be read.</summary>
        public string? Model { get; set; }
        /// <summary>When the part was learned, round trip UTC, or null.</summary>
        public string? LearnedUtc { get; set; }
        /// <summary>
        /// Zero both when the profile says so and when it could not be read; Error tells the two
        /// apart.
        /// </summary>
        public int PartsScanned { get; set; }
        /// <summary>What the scan covered, when the profile carries it.</summary>
        public ProfileScope? Scope { get; set; }
        /// <summary>Why the part could not be read, or null when it can.</summary>
        public string? Error { get; set; }
    }
}
