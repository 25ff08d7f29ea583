using System.IO;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// One design profile file under a project (or the user library) root,
    /// with the few values the grid shows.
    /// </summary>
    internal sealed record DesignProfileRow(
        bool IsLibrary,
        string Name,
        string Path,
        string Model,
        string LearnedUtc,
        int? Parts,
        long SizeBytes,
        string Error,
        int Pictures = 0)
    {
        /// <summary>Case-insensitive key of the file path.</summary>
        public string Key => Path.ToLowerInvariant();

        /// <summary>"Library" | "Model".</summary>
        public string Kind => IsLibrary ? "Library" : "Model";
    }
}
