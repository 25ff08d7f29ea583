namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// Where a saved tool is written and read: a scope (<c>user</c>, <c>project</c>,
    /// <c>office</c>, <c>company</c> or <c>example</c>) and its folder.
    /// </summary>
    public sealed record SavedToolLocation(string Scope, string Project, string Folder)
    {
        /// <summary>
        /// The scope is compared as an exact, case-sensitive string. Any unknown scope is described
        /// as "user".
        /// </summary>
        public bool IsProject { get { return Scope == "project"; } }
        public bool IsOffice { get { return Scope == "office"; } }
        public bool IsCompany { get { return Scope == "company"; } }
        /// <summary>
        /// The folder the entries were actually read from, when it differs from Folder.
        /// </summary>
        public string ReadFolder { get; init; }
        /// <summary>True when the listed entries are copies and the live folder is not reachable now.</summary>
        public bool Offline { get; init; }
        /// <summary>A note shown while the location is offline.</summary>
        public string OfflineNote { get; init; }
        /// <summary>The folder listed entries come from: ReadFolder when offline or set, otherwise Folder.</summary>
        public string ListFolder { get { return Offline ? ReadFolder : ReadFolder ?? Folder; } }
        public string Describe()
        {
            return IsProject ? "project '" + Project + "'" : IsOffice ? "office" : IsCompany ? "company" : "user";
        }
    }

    /// <summary>One tool found on disk, with the load error if it could not be read.</summary>
    public sealed class SavedToolEntry
    {
        public SavedToolEntry(SavedToolLocation location, string path, SavedToolDefinition definition, string loadError)
        {
            Location = location;
            Path = path;
            Definition = definition;
            LoadError = loadError;
            // An unreadable entry gets an empty hash. That hash matches no approval record and
            // produces no copy path.
            ContentHash = definition == null ? string.Empty : SavedToolValidation.ContentHash(definition);
        }

        public SavedToolLocation Location { get; }
        public string Path { get; }
        public SavedToolDefinition Definition { get; }
        public string LoadError { get; }

        /// <summary>
        /// Content hash of the definition, computed once: listing, approval and enforcement all
        /// read it per call.
        /// </summary>
        public string ContentHash { get; }

        /// <summary>
        /// An unreadable entry falls back to the file name without its extension, so it can still
        /// be listed and matched by name.
        /// </summary>
        public string Name { get { return Definition?.Name ?? System.IO.Path.GetFileNameWithoutExtension(Path); } }
        /// <summary>
        /// True when this entry was read from an offline copy.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool FromCopy { get { return Location.Offline; } }
        [System.Text.Json.Serialization.JsonIgnore]
        public string McpToolName { get { return SavedToolStore.McpToolName(Location.Scope, Name); } }
    }
}
