using System.Collections.Generic;

namespace TeklaMcpServer.Memory
{
    /// <summary>
    /// A model and the folder it was opened from.
    /// </summary>
    public sealed record MemoryModel(string Name, string Folder)
    {
        /// <summary>
        /// Computed again on each read, so the folder lookup, which may migrate, runs every time
        /// this is read.
        /// </summary>
        public string ProjectFile => MemoryPaths.ProjectFile(Name, Folder);

        public string DesignProfileFile => MemoryPaths.DesignProfileFile(Name, Folder);
    }

    /// <summary>
    /// One entry with its score.
    /// </summary>
    public sealed record MemoryHit(MemoryEntry Entry, double Score);

    /// <summary>
    /// What a client is given to orient itself.
    /// </summary>
    public sealed record MemoryBriefing(string Text, int Included, int LeftOut, IReadOnlyList<string> Notes);
}
